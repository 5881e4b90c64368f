/*
 * Selects the slab import mode; new sessions start with LargeSlab.
 */
namespace FemBeam.Import.Models
{
    public enum TeklaSlabImportModel
    {
        SlabElement = 0,
        LargeSlab = 1
    }
}
