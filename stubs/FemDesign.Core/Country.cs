// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the national annex a model is made for.
namespace FemDesign
{
    public enum Country
    {
        N = 0,
    }
}
