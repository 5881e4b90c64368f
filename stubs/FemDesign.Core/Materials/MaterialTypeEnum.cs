// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the kind of a material.
namespace FemDesign.Materials
{
    public enum MaterialTypeEnum
    {
        SteelRolled = 0,
        SteelWelded = 1,
        Concrete = 2,
        Timber = 3,
    }
}
