/*
 * Holds the resolved data of one span for output: profile and material names with their source
 * texts, partial factors, the M+ and M− section classes, the section constants, and the resulting
 * moment and shear resistances. Every numeric value is nullable, so a value that was never filled
 * in reads as null rather than zero.
 */
namespace FemBeam.AdvancedDesign
{
    /// <summary>Section properties and resistances of one span, as the advanced design engine used them.</summary>
    public sealed class AdvancedDesignSectionPropsRow
    {
        public int SpanIndex { get; set; }
        public string ProfileName { get; set; }
        public string Material { get; set; }
        public string MaterialSource { get; set; }
        public double? Fy_MPa { get; set; }
        public double? E_MPa { get; set; }
        public double? G_MPa { get; set; }
        public double? GammaM0 { get; set; }
        public double? GammaM1 { get; set; }
        public double? GammaM2 { get; set; }
        public string ClassMPlus { get; set; }
        public string ClassMMinus { get; set; }
        /// <summary>
        /// Section constants here use the mm-based units in their names (mm², mm⁴, mm⁶, mm³),
        /// matching SteelProfile's mm readers rather than its m-unit ones.
        /// </summary>
        public double? A_mm2 { get; set; }
        public double? Avy_mm2 { get; set; }
        public double? Avz_mm2 { get; set; }
        public double? Iy_mm4 { get; set; }
        public double? Iz_mm4 { get; set; }
        public double? It_mm4 { get; set; }
        public double? Iw_mm6 { get; set; }
        public double? Wy_mm3 { get; set; }
        public double? Wz_mm3 { get; set; }
        public double? Wyp_mm3 { get; set; }
        public double? Wzp_mm3 { get; set; }
        public string ShapeFamily { get; set; }
        public bool RequiresLTB { get; set; }
        public string Class { get; set; }
        public string Curve { get; set; }
        /// <summary>
        /// Moment resistances are kept separately for sagging (M+) and hogging (M−) next to a
        /// single MRd_kNm, all in kNm.
        /// </summary>
        public double? MRd_MPlus_kNm { get; set; }
        public double? MRd_MMinus_kNm { get; set; }
        public double? MRd_kNm { get; set; }
        public double? VRd_kN { get; set; }
        public string AvSource { get; set; }
    }
}
