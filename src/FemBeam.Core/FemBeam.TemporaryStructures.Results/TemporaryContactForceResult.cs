/*
 * One row per prop column and load combination: where the column stands, its drawing length and
 * profile, the largest end forces from its analysis segments, and the check of that axial force
 * against a catalogue design capacity.
 */
namespace FemBeam.TemporaryStructures.Results
{
    public sealed class TemporaryContactForceResult
    {
        public string CombinationName { get; set; } = string.Empty;

        public double X_m { get; set; }

        public int TopNodeId { get; set; }

        public int ColumnMemberId { get; set; }

        public string Profile { get; set; } = string.Empty;

        public double PropLength_m { get; set; }

        /// <summary>
        /// Største absolutte aksialkraft i stands-ben for lastkombinationen.
        /// </summary>
        public double AxialCompression_kN { get; set; }

        /// <summary>
        /// Stays NaN when no capacity is found, and DesignCapacityText then gives an empty string.
        /// </summary>
        public double DesignCapacity_kN { get; set; } = double.NaN;

        public string DesignCapacityText
        {
            get { return double.IsNaN(DesignCapacity_kN) ? string.Empty : DesignCapacity_kN.ToString("0.###"); }
        }

        /// <summary>
        /// Bæreevne-udnyttelse: AxialCompression_kN / DesignCapacity_kN.
        /// NaN betyder at dimensioneringsværdien ikke kunne findes.
        /// </summary>
        public double Utilization { get; set; } = double.NaN;

        public string UtilizationText
        {
            get { return double.IsNaN(Utilization) ? string.Empty : Utilization.ToString("0.###"); }
        }

        public string CapacityStatus { get; set; } = string.Empty;

        /// <summary>
        /// False when utilization is NaN, so a missing capacity never counts as exceeded, and a
        /// utilization of exactly 1.0 passes.
        /// </summary>
        public bool IsCapacityExceeded
        {
            get { return !double.IsNaN(Utilization) && Utilization > 1.0; }
        }

        public double EndShearAbs_kN { get; set; }

        public double EndMomentAbs_kNm { get; set; }
    }
}
