namespace IxneLia.Common
{
    /// <summary>A support at a node; Kz [kN/m] and Kr [kNm/rad] hold the springs of an elastic support.</summary>
    public sealed class ExportSupport
    {
        public string NodeId { get; set; }
        public ExportSupportKind Kind { get; set; }
        public bool IsElastic { get; set; }
        public double Kz { get; set; }
        public double Kr { get; set; }
    }
}
