namespace IxneLia.Common
{
    /// <summary>Welded I section [m]: height H, flange widths (B, or BTop/BBottom), flange Tf, web Tw, weld/root R.</summary>
    public sealed class WeldedIParams
    {
        public string Name { get; set; }
        public double H { get; set; }
        public double B { get; set; }
        public double BTop { get; set; }
        public double BBottom { get; set; }
        public double Tf { get; set; }
        public double Tw { get; set; }
        public double R { get; set; }
    }
}
