namespace FemBeam.BeamGeometry
{
    /// <summary>Elastic constants of a material, MPa.</summary>
    public class MaterialEG
    {
        public double E_MPa { get; set; }
        public double G_MPa { get; set; }
        public double Nu { get; set; }
    }
}
