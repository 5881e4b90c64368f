// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the connection along a plate's edges; a plate given none is connected rigidly.
namespace FemDesign.Shells
{
    public sealed class EdgeConnection
    {
    }
}
