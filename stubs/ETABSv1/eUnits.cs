// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: unit sets of a new model.
namespace ETABSv1
{
    public enum eUnits
    {
        kip_in_F = 3,
    }
}
