// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: material types.
namespace ETABSv1
{
    public enum eMatType
    {
        Steel = 1,
        Concrete = 2,
        NoDesign = 3,
    }
}
