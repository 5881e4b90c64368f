// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Model.Profile): a part's profile name.
namespace Tekla.Structures.Model
{
    public class Profile
    {
        public Profile()
        {
            ProfileString = string.Empty;
        }

        public string ProfileString { get; set; }
    }
}
