namespace FemBeam.TemporaryStructures.Input
{
    /// <summary>A line load typed in for the lower beam, X along the beam (m), q in kN/m (Z up).</summary>
    public sealed class TemporaryLowerBeamLineLoadInput
    {
        public double X1_m { get; set; }

        public double X2_m { get; set; }

        public double Qx1_kNpm { get; set; }

        public double Qz1_kNpm { get; set; }

        public double Qx2_kNpm { get; set; }

        public double Qz2_kNpm { get; set; }

        public string Note { get; set; } = string.Empty;
    }
}
