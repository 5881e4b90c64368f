// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: load pattern types.
namespace ETABSv1
{
    public enum eLoadPatternType
    {
        Dead = 1,
        Live = 3,
        Other = 8,
    }
}
