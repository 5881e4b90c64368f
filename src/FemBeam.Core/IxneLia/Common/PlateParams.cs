namespace IxneLia.Common
{
    /// <summary>Flat plate section [m]: height H, thickness T.</summary>
    public sealed class PlateParams
    {
        public string Name { get; set; }
        public double H { get; set; }
        public double T { get; set; }
    }
}
