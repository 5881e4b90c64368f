namespace IxneLia.Common
{
    /// <summary>
    /// HATT section [m]: top width Bt, bottom flange Bb x Tbf with cantilevers C1/C2, height H,
    /// top plate Ttf set down by D, side plates Ts1/Ts2.
    /// </summary>
    public sealed class HattParams
    {
        public string Name { get; set; }
        public double Bt { get; set; }
        public double Bb { get; set; }
        public double H { get; set; }
        public double D { get; set; }
        public double Ttf { get; set; }
        public double Tbf { get; set; }
        public double Ts1 { get; set; }
        public double Ts2 { get; set; }
        public double C1 { get; set; }
        public double C2 { get; set; }
    }
}
