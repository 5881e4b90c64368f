// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the orthotropy of a plate; a plate given none is isotropic.
namespace FemDesign.Shells
{
    public sealed class ShellOrthotropy
    {
    }
}
