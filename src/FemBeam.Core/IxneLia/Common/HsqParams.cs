namespace IxneLia.Common
{
    /// <summary>
    /// HSQ / HK / box section [m]: height H, top flange Bt x Tt, bottom flange Bb x Tb,
    /// web thickness S, cantilever C of an HK flange.
    /// </summary>
    public sealed class HsqParams
    {
        public string Name { get; set; }
        public double H { get; set; }
        public double Bt { get; set; }
        public double Tt { get; set; }
        public double S { get; set; }
        public double Bb { get; set; }
        public double Tb { get; set; }
        public double C { get; set; }
        public bool HasPhysicalCantilever { get; set; }
    }
}
