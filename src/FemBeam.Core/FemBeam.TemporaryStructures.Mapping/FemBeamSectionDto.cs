namespace FemBeam.TemporaryStructures.Mapping
{
    /// <summary>Stiffness of a beam or prop section: E in kN/m2, A in m2, I in m4.</summary>
    public sealed class FemBeamSectionDto
    {
        public string ProfileName { get; set; } = string.Empty;

        public double E_kNpm2 { get; set; }

        public double A_m2 { get; set; }

        public double I_m4 { get; set; }
    }
}
