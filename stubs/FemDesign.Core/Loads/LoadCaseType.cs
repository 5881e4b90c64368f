// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the type of a load case.
namespace FemDesign.Loads
{
    public enum LoadCaseType
    {
        DeadLoad = 0,
        Static_Linear_G = 1,
        Static_Linear_Q = 2,
    }
}
