// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: the model windows. The stand-in shows no window, so there is nothing to refresh.
namespace ETABSv1
{
    public sealed class cView
    {
        internal cView()
        {
        }

        public int RefreshView(int window = 0, bool zoom = true)
        {
            return 0;
        }
    }
}
