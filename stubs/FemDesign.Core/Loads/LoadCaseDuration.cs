// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the duration class of a load case.
namespace FemDesign.Loads
{
    public enum LoadCaseDuration
    {
        Permanent = 0,
        LongTerm = 1,
    }
}
