// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the unit displacements are read in.
namespace FemDesign.Results
{
    public enum Displacement
    {
        mm = 0,
    }
}
