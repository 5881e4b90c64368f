namespace FemBeam.CoreModel
{
    /// <summary>
    /// Linearly varying load on one element, kN/m downward positive, from XStart to XEnd (m from the
    /// element start).
    /// </summary>
    public class DistLoad
    {
        public int ElementIndex { get; set; }
        public double XStart { get; set; }
        public double XEnd { get; set; }
        public double qStart { get; set; }
        public double qEnd { get; set; }
        public string Type { get; set; }
    }
}
