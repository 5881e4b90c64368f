namespace FemBeam.AdvancedDesign
{
    /// <summary>
    /// One design row of the advanced design engine: the forces at a point of a span for one
    /// combination and the EN 1993-1-1 utilisations (bending, shear, lateral-torsional buckling).
    /// M_other/V_other are the forces on the other side of a node the point lies on, where they differ.
    /// </summary>
    public sealed class AdvancedDesignRow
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
        public string MomentSideText { get; set; }
        public string SectionClass { get; set; }
        public string SectionClassSource { get; set; }
        public bool HasUsableSectionClass { get; set; }
        public double? M_other_kNm { get; set; }
        public double? V_other_kN { get; set; }
        public string Note { get; set; }
    }
}
