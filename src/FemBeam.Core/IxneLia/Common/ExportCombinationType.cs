/*
 * Kinds of load combination an export can carry; None means none.
 */
namespace IxneLia.Common
{
    public enum ExportCombinationType
    {
        None = 0,
        Uls = 1,
        Als = 2,
        SlsCharacteristic = 3,
        SlsFrequent = 4,
        SlsQuasiPermanent = 5,
    }
}
