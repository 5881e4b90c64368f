namespace FemBeam.TemporaryStructures.Mapping
{
    /// <summary>A support of the main beam at X (m) with its fixed and elastic directions.</summary>
    public sealed class FemBeamSupportDto
    {
        public double X_m { get; set; }

        public bool FixX { get; set; }

        public bool FixZ { get; set; }

        public bool FixRotation { get; set; }

        public bool ElasticZ { get; set; }

        public double Kz_kNpm { get; set; }

        public bool ElasticRotation { get; set; }

        public double Kr_kNmPerRad { get; set; }
    }
}
