/*
 * Lists the kinds an imported support can take, with Unknown as zero.
 */
namespace FemBeam.Import.Models
{
    public enum SupportKind
    {
        Unknown = 0,
        Pinned = 1,
        Fixed = 2,
        Roller = 3,
        Internal = 4,
        Custom = 5,
        Ignored = 6,
        PointSupport = 7
    }
}
