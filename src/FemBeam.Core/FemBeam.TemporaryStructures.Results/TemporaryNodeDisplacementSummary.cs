/*
 * One row per analysis node and combination: node coordinates in metres, translations converted to
 * millimetres and rotation left in radians.
 */
namespace FemBeam.TemporaryStructures.Results
{
    public sealed class TemporaryNodeDisplacementSummary
    {
        public string CombinationName { get; set; } = string.Empty;

        public int NodeId { get; set; }

        public double X_m { get; set; }

        public double Z_m { get; set; }

        public double Ux_mm { get; set; }

        public double Uz_mm { get; set; }

        public double Ry_rad { get; set; }
    }
}
