// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: finds or starts an ETABS instance.
namespace ETABSv1
{
    public interface cHelper
    {
        cOAPI GetObject(string typeName);

        cOAPI CreateObject(string fullPath);

        cOAPI CreateObjectProgID(string progID);
    }
}
