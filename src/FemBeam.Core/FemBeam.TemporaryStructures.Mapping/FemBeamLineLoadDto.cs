namespace FemBeam.TemporaryStructures.Mapping
{
    /// <summary>A linearly varying line load on the main beam from X1 to X2 (m), q in kN/m, Z up.</summary>
    public sealed class FemBeamLineLoadDto
    {
        public double X1_m { get; set; }

        public double X2_m { get; set; }

        public double Qx1_kNpm { get; set; }

        public double Qx2_kNpm { get; set; }

        public double Qz1_kNpm { get; set; }

        public double Qz2_kNpm { get; set; }

        public string LoadCase { get; set; } = string.Empty;
    }
}
