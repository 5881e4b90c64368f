// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a row of the nodal displacement results. The stand-in calculates nothing, so it returns none.
namespace FemDesign.Results
{
    public sealed class NodalDisplacement
    {
    }
}
