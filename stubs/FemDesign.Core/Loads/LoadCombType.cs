// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the limit state of a load combination.
namespace FemDesign.Loads
{
    public enum LoadCombType
    {
        UltimateOrdinary = 0,
        UltimateAccidental = 1,
        ServiceabilityCharacteristic = 2,
        ServiceabilityFrequent = 3,
        ServiceabilityQuasiPermanent = 4,
    }
}
