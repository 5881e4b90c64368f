// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: length units.
namespace ETABSv1
{
    public enum eLength
    {
        inch = 1,
        mm = 4,
        m = 6,
    }
}
