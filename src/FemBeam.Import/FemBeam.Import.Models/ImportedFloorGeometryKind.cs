/*
 * Classifies an imported floor element's geometry, with Unknown as zero.
 */
namespace FemBeam.Import.Models
{
    public enum ImportedFloorGeometryKind
    {
        Unknown = 0,
        Rectangular = 1,
        Polygonal = 2,
        SimpleRect = 3
    }
}
