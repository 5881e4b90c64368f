using FemBeam.CoreModel;

namespace FemBeam
{
    // Moved out of MainWindow: the advanced design engine (FemBeam.Core) returns it.
    public sealed class AdvancedDesignReportRow
    {
        public int SpanIndex { get; set; }
        public string Governing { get; set; }
        public string CombinationName { get; set; }
        public int? StationNo { get; set; }
        public double? XLocal_m { get; set; }
        public double? XGlobal_m { get; set; }
        public double MEd_kNm { get; set; }
        public double VEd_kN { get; set; }
        public double EtaM { get; set; }
        public double EtaV { get; set; }
        public double EtaMax { get; set; }
        public double? Lb_m { get; set; }
        public double? ChiLT { get; set; }
        public double? EtaLT { get; set; }
        public double? MbRd_kNm { get; set; }
        public double? Mcr_kNm { get; set; }
        public MomentSide MomentSide { get; set; }
        public string MomentSideText { get; set; }
        public string SectionClass { get; set; }
        public string SectionClassSource { get; set; }
        public bool HasUsableSectionClass { get; set; }
        public string CheckText { get; set; }
        public string Note { get; set; }
    }
}
