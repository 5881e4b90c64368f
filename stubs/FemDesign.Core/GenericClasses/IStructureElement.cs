// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a structural element (bar, plate, support) of a model.
namespace FemDesign.GenericClasses
{
    public interface IStructureElement
    {
    }
}
