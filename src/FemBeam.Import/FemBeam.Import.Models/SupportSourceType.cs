/*
 * Identifies which kind of source an imported support came from.
 */
namespace FemBeam.Import.Models
{
    public enum SupportSourceType
    {
        Unknown = 0,
        Column = 1,
        Beam = 2,
        Wall = 3,
        Point = 4,
        PointPicked = 5
    }
}
