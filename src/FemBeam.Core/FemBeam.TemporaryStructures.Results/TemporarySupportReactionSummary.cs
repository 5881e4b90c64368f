/*
 * One row per supported node and combination: the solver's reactions with node coordinates, which
 * are zero when the node is missing from the analysis model.
 */
namespace FemBeam.TemporaryStructures.Results
{
    public sealed class TemporarySupportReactionSummary
    {
        public string CombinationName { get; set; } = string.Empty;

        public int NodeId { get; set; }

        public double X_m { get; set; }

        public double Z_m { get; set; }

        public double Rx_kN { get; set; }

        public double Rz_kN { get; set; }

        public double My_kNm { get; set; }
    }
}
