namespace FemBeam
{
    // Moved out of MainWindow: the advanced design engine (FemBeam.Core) returns it.
    public sealed class AdvancedDesignSpanLtbInputSnapshot
    {
        /// <summary>
        /// Always false, so serializers that follow the ShouldSerialize{Property} pattern leave
        /// SectionClass out. The M+ and M− classes with their Has flags carry the classification.
        /// </summary>
        public bool ShouldSerializeSectionClass()
        {
            return false;
        }

        public int SpanIndex { get; set; }
        public int? Profilnr { get; set; }
        public string ProfileName { get; set; }
        public string MaterialName { get; set; }
        public string MaterialSource { get; set; }
        public double? Fy_MPa { get; set; }
        public FemBeam.Design.Eurocode3.SectionClass SectionClass { get; set; }
        /// <summary>
        /// Each Has flag tells whether the class beside it holds a value.
        /// </summary>
        public bool HasSectionClassMPlus { get; set; }
        public FemBeam.Design.Eurocode3.SectionClass SectionClassMPlus { get; set; }
        public string SectionClassMPlusSource { get; set; }
        public bool HasSectionClassMMinus { get; set; }
        public FemBeam.Design.Eurocode3.SectionClass SectionClassMMinus { get; set; }
        public string SectionClassMMinusSource { get; set; }
        public FemBeam.Design.LateralTorsionalBuckling.BucklingCurve BucklingCurve { get; set; }
        public double Lspan_m { get; set; }
        public double? Lb_m { get; set; }
        /// <summary>
        /// Tells whether Lb_m was entered by hand rather than derived.
        /// </summary>
        public bool LbManuallyOverridden { get; set; }
        public double LbEff_m { get; set; }
        public bool UseSegments { get; set; }
        public int Segs { get; set; }
        public string RestraintsRelText { get; set; }
        public bool IsCantilever { get; set; }
        public bool CantileverManuallyOverridden { get; set; }
        public string CantileverLoad { get; set; }
        public bool EditMaterialEG { get; set; }
        public double E_MPa { get; set; }
        public double G_MPa { get; set; }
        public double kLTB { get; set; }
        public double kw { get; set; }
        public double? PsiLT { get; set; }
        public double? PsiOverride { get; set; }
        public double? C1Used { get; set; }
        public double? C2Used { get; set; }
        public double? C3Used { get; set; }
        /// <summary>
        /// The Override values sit beside the Used values: they record what was entered apart from
        /// what the calculation applied.
        /// </summary>
        public double? C1Override { get; set; }
        public double? C2Override { get; set; }
        public double? C3Override { get; set; }
        public FemBeam.Design.LoadApplicationPoint LoadPoint { get; set; }
        public double? Zg_mm { get; set; }
        public double? Zj_mm { get; set; }
        public string CFactorMethod { get; set; }
        public string DefaultC2Mode { get; set; }
        public double? PsiRaw { get; set; }
        public double? ManualC1 { get; set; }
        public double? ManualC2 { get; set; }
        public double? ManualC3 { get; set; }
        public bool AnnexIMomentsManuallyOverridden { get; set; }
        /// <summary>
        /// The signed maximum moment and the moments at the quarter, half and three-quarter points
        /// of the span.
        /// </summary>
        public double? MmaxSigned_kNm { get; set; }
        public double? M025_kNm { get; set; }
        public double? M05_kNm { get; set; }
        public double? M075_kNm { get; set; }
    }
}
