// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: temperature units.
namespace ETABSv1
{
    public enum eTemperature
    {
        F = 1,
        C = 2,
    }
}
