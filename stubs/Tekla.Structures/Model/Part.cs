// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Model.Part): a part of the model
// file with its name, class, profile, material and solid. Modify writes a changed profile into the
// open model; Model.CommitChanges saves it to the file.
namespace Tekla.Structures.Model
{
    public abstract class Part : ModelObject
    {
        protected Part()
        {
            Name = string.Empty;
            Class = string.Empty;
            Profile = new Profile();
            Material = new Material();
        }

        public string Name { get; set; }

        public string Class { get; set; }

        public Profile Profile { get; set; }

        public Material Material { get; set; }

        public Solid GetSolid()
        {
            return BuildSolid();
        }

        public bool Modify()
        {
            ModelFile file = ModelFile.Connect();
            return file != null && Profile != null && file.SetProfile(Identifier.ID, Profile.ProfileString);
        }

        internal abstract Solid BuildSolid();
    }
}
