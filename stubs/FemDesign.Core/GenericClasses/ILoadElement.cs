// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a load of a model.
namespace FemDesign.GenericClasses
{
    public interface ILoadElement
    {
    }
}
