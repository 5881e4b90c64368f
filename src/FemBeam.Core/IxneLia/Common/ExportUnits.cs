/*
 * Unit systems of the export model; metres with kilonewtons is the only one.
 */
namespace IxneLia.Common
{
    public enum ExportUnits
    {
        MetersAndKN = 0,
    }
}
