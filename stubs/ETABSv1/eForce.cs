// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: force units.
namespace ETABSv1
{
    public enum eForce
    {
        kip = 2,
        kN = 4,
    }
}
