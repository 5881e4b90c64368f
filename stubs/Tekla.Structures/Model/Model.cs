// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Model.Model): the open model is the
// model file named by the TEKLA_STANDIN_MODEL_FILE setting (see ModelFile.cs). It is connected while
// that file can be read; CommitChanges saves the changes that Modify made back to the file.
namespace Tekla.Structures.Model
{
    public class Model
    {
        public bool GetConnectionStatus()
        {
            try
            {
                return ModelFile.Connect() != null;
            }
            catch
            {
                return false;
            }
        }

        public ModelObject SelectModelObject(Identifier id)
        {
            ModelFile file = ModelFile.Connect();
            return file == null || id == null ? null : file.Create(id.ID);
        }

        public bool CommitChanges()
        {
            ModelFile file = ModelFile.Connect();
            if (file == null)
                return false;

            file.Save();
            return true;
        }
    }
}
