// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the eccentricity of a plate's mid-plane; a plate given none has none.
namespace FemDesign.Shells
{
    public sealed class ShellEccentricity
    {
    }
}
