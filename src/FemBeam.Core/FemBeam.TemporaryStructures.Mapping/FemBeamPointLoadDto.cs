namespace FemBeam.TemporaryStructures.Mapping
{
    /// <summary>A point load on the main beam at X (m): forces in kN (Z up), moment in kNm.</summary>
    public sealed class FemBeamPointLoadDto
    {
        public double X_m { get; set; }

        public double Fx_kN { get; set; }

        public double Fz_kN { get; set; }

        public double My_kNm { get; set; }

        public string LoadCase { get; set; } = string.Empty;
    }
}
