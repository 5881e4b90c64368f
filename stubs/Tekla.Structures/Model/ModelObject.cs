// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Model.ModelObject): an object of
// the model file that the stand-in serves, known by its Identifier.
namespace Tekla.Structures.Model
{
    public abstract class ModelObject
    {
        protected ModelObject()
        {
            Identifier = new Identifier();
        }

        public Identifier Identifier { get; set; }
    }
}
