/*
 * Ranks import confidence from Unknown at zero up to High.
 */
namespace FemBeam.Import.Models
{
    public enum ImportConfidence
    {
        Unknown = 0,
        Low = 1,
        Medium = 2,
        High = 3
    }
}
