namespace FemBeam
{
    // Moved out of MainWindow: the advanced design engine (FemBeam.Core) returns it.
    public sealed class AdvancedDesignLtbRow
    {
        public int SpanIndex { get; set; }
        public string CombinationName { get; set; }
        public string Governing { get; set; }
        public double? MbRd_kNm { get; set; }
        public double? EtaLT { get; set; }
    }
}
