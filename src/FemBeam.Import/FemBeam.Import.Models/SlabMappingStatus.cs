/*
 * Records how a slab mapping was resolved: by name, thickness, both, or default.
 */
namespace FemBeam.Import.Models
{
    public enum SlabMappingStatus
    {
        Unresolved = 0,
        ResolvedByExactNameAndThickness = 1,
        ResolvedByNamePatternAndThickness = 2,
        ResolvedByExactName = 3,
        ResolvedByThickness = 4,
        ResolvedByDefault = 5
    }
}
