// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Identifier), which no package
// registry serves: the id of an object in the model file that the stand-in serves.
namespace Tekla.Structures
{
    public class Identifier
    {
        public int ID { get; set; }
    }
}
