// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: what an assignment applies to.
namespace ETABSv1
{
    public enum eItemType
    {
        /// <summary>
        /// Only Objects is defined here; ETABS also has Group and SelectedObjects.
        /// </summary>
        Objects = 0,
    }
}
