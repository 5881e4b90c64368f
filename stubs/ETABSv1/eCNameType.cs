// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: what a combination entry names: a load case or another combination.
namespace ETABSv1
{
    public enum eCNameType
    {
        LoadCase = 0,
        LoadCombo = 1,
    }
}
