// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Model.Material): a part's material name.
namespace Tekla.Structures.Model
{
    public class Material
    {
        public Material()
        {
            MaterialString = string.Empty;
        }

        public string MaterialString { get; set; }
    }
}
