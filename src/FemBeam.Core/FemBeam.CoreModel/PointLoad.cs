namespace FemBeam.CoreModel
{
    /// <summary>Point load on one element, kN downward positive, at XLocal (m) from the element start.</summary>
    public class PointLoad
    {
        public int ElementIndex { get; set; }
        public double XLocal { get; set; }
        public double P { get; set; }
        public string Type { get; set; }
    }
}
