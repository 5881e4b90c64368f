namespace FemBeam.TemporaryStructures.Mapping
{
    /// <summary>The section of the main beam from X1 to X2 (m).</summary>
    public sealed class FemBeamSectionZoneDto
    {
        public double X1_m { get; set; }

        public double X2_m { get; set; }

        public FemBeamSectionDto Section { get; set; }
    }
}
