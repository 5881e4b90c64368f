/*
 * Defines the row types behind the report's tables: section previews with name/value lists,
 * floor-layout items, material, combination and section data, per-span design and
 * lateral-torsional buckling inputs, and the directional ULS/LTB audit. Every type is a sealed
 * class of auto-properties with no logic, so values arrive already computed and, for the many
 * string properties, already formatted. ReportData holds several of them in its collections, such
 * as UsedSections, FloorLayoutSlabs, SpanLtbInputs and the directional audit lists. Units sit in
 * the property suffixes and differ between types, so a value moved across types needs converting.
 */
using FemBeam.Design;
using static FemBeam.Design.Eurocode3;
using static FemBeam.Design.LateralTorsionalBuckling;
using System;
using System.Windows.Media.Imaging;

namespace FemBeam.Reporting
{
    public sealed class SectionPreviewReportRow
    {
        public string Profile { get; set; }
        public int? Profilnr { get; set; }
        public string Series { get; set; }
        public string ShapeType { get; set; }
        public BitmapSource PreviewImage { get; set; }
        /// <summary>
        /// Name/value pairs rather than typed fields, so a preview can list whatever inputs and
        /// properties its shape has; both stay null until assigned.
        /// </summary>
        public System.Collections.Generic.IEnumerable<SectionKeyValueRow> GeometryInputs { get; set; }
        public System.Collections.Generic.IEnumerable<SectionKeyValueRow> SectionProperties { get; set; }
    }

    public sealed class SectionKeyValueRow
    {
        public string Name { get; set; }
        /// <summary>
        /// Text rather than a number, so units and rounding are fixed by whatever fills the row.
        /// </summary>
        public string Value { get; set; }
    }

    public sealed class FloorLayoutSlabReportRow
    {
        public int ItemNo { get; set; }
        public string Side { get; set; }
        public string LoadSet { get; set; }
        public string FloorType { get; set; }
        public string TransferMode { get; set; }
        /// <summary>
        /// Gk, Qk and Sk here are per square metre, while point-load rows carry kN and line-load
        /// rows carry text, so values from the three floor tables cannot be added without bringing
        /// them to a common unit.
        /// </summary>
        public double ShareToMain { get; set; }
        public double Gk_kNpm2 { get; set; }
        public double Qk_kNpm2 { get; set; }
        public double Sk_kNpm2 { get; set; }
        public string Outline { get; set; }
    }

    public sealed class FloorTransverseBeamReportRow
    {
        public int ItemNo { get; set; }
        public string Side { get; set; }
        public double XOnMain_m { get; set; }
        public double Length_m { get; set; }
        public double ReactionShareToMain { get; set; }
    }

    public sealed class FloorPointLoadReportRow
    {
        public int ItemNo { get; set; }
        public string Name { get; set; }
        public string Side { get; set; }
        public string LoadSet { get; set; }
        public string FloorType { get; set; }
        public double X_m { get; set; }
        public double Y_m { get; set; }
        public double Gk_kN { get; set; }
        public double Qk_kN { get; set; }
        public double Sk_kN { get; set; }
        public double DistributionFactor { get; set; }
    }

    public sealed class FloorLineLoadReportRow
    {
        public int ItemNo { get; set; }
        public string Name { get; set; }
        public string Side { get; set; }
        public string LoadSet { get; set; }
        public string FloorType { get; set; }
        /// <summary>
        /// Points and loads are stored as display text, so this row cannot be used to recompute
        /// anything; DistributionFactor and ItemNo are its only numbers.
        /// </summary>
        public string StartPoint { get; set; }
        public string EndPoint { get; set; }
        public string StartLoad { get; set; }
        public string EndLoad { get; set; }
        public double DistributionFactor { get; set; }
    }

    public sealed class FloorAreaLoadReportRow
    {
        public int ItemNo { get; set; }
        public string Name { get; set; }
        public string Side { get; set; }
        public string LoadSet { get; set; }
        public string FloorType { get; set; }
        public string Source { get; set; }
        public double DistributionFactor { get; set; }
        public string PlaneDefinition { get; set; }
        public string Outline { get; set; }
    }

    public sealed class MaterialReportRow
    {
        public string Name { get; set; }
        /// <summary>
        /// GPa here, whereas SpanLtbInputReportRow and ProjectMaterialUsageRow use MPa: 210 GPa is
        /// 210000 MPa. Every field is nullable, so an absent value stays distinct from 0.
        /// </summary>
        public double? E_GPa { get; set; }
        public double? G_GPa { get; set; }
        public double? Nu { get; set; }
        public double? Rho_kgm3 { get; set; }
        public double? Fy_MPa { get; set; }
        public double? Fu_MPa { get; set; }
        public double? GammaM0 { get; set; }
        public double? GammaM1 { get; set; }
        public double? GammaM2 { get; set; }
    }

    public sealed class CombinationReportRow
    {
        public string Name { get; set; }
        public string LimitState { get; set; }
        public string FactorsText { get; set; }
    }

    public sealed class SectionReportRow
    {
        public string Profile { get; set; }
        public int? Profilnr { get; set; }
        /// <summary>
        /// Section values are in mm units and nullable. ReportData.Istrong_m4 uses m4, so 8.36e7
        /// mm4 becomes 8.36e-5 m4 after dividing by 1e12, and Iw in mm6 divides by 1e18 to give m6.
        /// </summary>
        public double? A_mm2 { get; set; }
        public double? Avy_mm2 { get; set; }
        public double? Avz_mm2 { get; set; }
        public double? Iy_mm4 { get; set; }
        public double? Iz_mm4 { get; set; }
        public double? It_mm4 { get; set; }
        public double? Iw_mm6 { get; set; }
        /// <summary>
        /// The directional audit rows give moduli in m3, so 5.0e5 mm3 here is 5.0e-4 m3 there after
        /// dividing by 1e9.
        /// </summary>
        public double? Wy_mm3 { get; set; }
        public double? Wz_mm3 { get; set; }
        public double? Wyp_mm3 { get; set; }
        public double? Wzp_mm3 { get; set; }
        public string ShapeFamily { get; set; }
        public bool RequiresLTB { get; set; }
    }

    public sealed class SpanSectionMapReportRow
    {
        public int SpanIndex { get; set; }
        public string Profile { get; set; }
        /// <summary>
        /// Typed enums resolved through the FemBeam.Design imports, unlike the audit rows, which
        /// carry the section class as text.
        /// </summary>
        public SectionClass SectionClass { get; set; }
        public BucklingCurve BucklingCurve { get; set; }
    }


    public sealed class AdvancedDesignReportRow
    {
        public int SpanIndex { get; set; }
        public string Governing { get; set; }
        public string CombinationName { get; set; }
        public double MEd_kNm { get; set; }
        public double VEd_kN { get; set; }
        public double EtaM { get; set; }
        public double EtaV { get; set; }
        /// <summary>
        /// The LTB fields are nullable while MEd, VEd, EtaM and EtaV are not, so a row can carry
        /// moment and shear values with no buckling values at all.
        /// </summary>
        public double? Lb_m { get; set; }
        public double? ChiLT { get; set; }
        public double? EtaLT { get; set; }
        public double? MbRd_kNm { get; set; }
        public double? Mcr_kNm { get; set; }
        public string CheckText { get; set; }
        public string Note { get; set; }
    }

    public sealed class SpanLtbInputReportRow
    {
        public int SpanIndex { get; set; }
        public string Profile { get; set; }
        public double Lspan_m { get; set; }
        public double LbEff_m { get; set; }
        public bool UseSegments { get; set; }
        public int Segs { get; set; }
        public bool IsCantilever { get; set; }
        public double E_MPa { get; set; }
        public double G_MPa { get; set; }
        public double kLTB { get; set; }
        public double kw { get; set; }
        public double? PsiLT { get; set; }
        public double? PsiOverride { get; set; }
        /// <summary>
        /// C1, C2 and C3, like psi, are each kept twice, as the value used and as an optional
        /// override, both nullable, so a used value and an unset override can sit side by side.
        /// </summary>
        public double? C1Used { get; set; }
        public double? C2Used { get; set; }
        public double? C3Used { get; set; }
        public double? C1Override { get; set; }
        public double? C2Override { get; set; }
        public double? C3Override { get; set; }
        public LoadApplicationPoint LoadPoint { get; set; }
        public double? Zg_mm { get; set; }
        public double? Zj_mm { get; set; }
    }



    public sealed class DirectionalClassSpanAuditRow
    {
        public int Span { get; set; }
        public string Profile { get; set; }
        public string Material { get; set; }
        public string MaterialSource { get; set; }
        public double? Fy_MPa { get; set; }

        public string TopFlangeClass { get; set; }
        public string BottomFlangeClass { get; set; }
        public string WebMPlusClass { get; set; }
        public string WebMMinusClass { get; set; }

        /// <summary>
        /// For each moment sign the row keeps the calculated, override and used class plus its
        /// source as text; nothing here forces Used to match either Calculated or Override.
        /// </summary>
        public string CalculatedMPlus { get; set; }
        public string CalculatedMMinus { get; set; }
        public string OverrideMPlus { get; set; }
        public string OverrideMMinus { get; set; }
        public string UsedMPlus { get; set; }
        public string UsedMMinus { get; set; }
        public string SourceMPlus { get; set; }
        public string SourceMMinus { get; set; }

        public string ModulusBasisMPlus { get; set; }
        public string ModulusBasisMMinus { get; set; }
        /// <summary>
        /// In m3, matching SectionModulusUsed_m3 in the ULS and LTB audit rows.
        /// </summary>
        public double? ModulusMPlus_m3 { get; set; }
        public double? ModulusMMinus_m3 { get; set; }
        public string Note { get; set; }
    }

    public sealed class DirectionalUlsAuditRow
    {
        public int SpanIndex { get; set; }
        public string Governing { get; set; }
        public string CombinationName { get; set; }
        /// <summary>
        /// Station number and positions are nullable, so a row need not name a location along the
        /// span.
        /// </summary>
        public int? StationNo { get; set; }
        public double? XLocal_m { get; set; }
        public double? XGlobal_m { get; set; }
        public double? XEd_m { get; set; }
        public string ProfileName { get; set; }
        public string MaterialName { get; set; }
        public double? Fy_MPa { get; set; }
        public double? MEd_kNm { get; set; }
        public double? VEd_kN { get; set; }
        public string MomentSide { get; set; }
        public string SectionClass { get; set; }
        public string SectionClassSource { get; set; }
        /// <summary>
        /// A plain bool, so it reads false when never set, whatever SectionClass holds.
        /// </summary>
        public bool HasUsableSectionClass { get; set; }
        public string SectionModulusBasis { get; set; }
        public double? SectionModulusUsed_m3 { get; set; }
        public double? MRd_kNm { get; set; }
        public double? MbRd_kNm { get; set; }
        public double? ChiLT { get; set; }
        public double? LambdaLT { get; set; }
        public double? Mcr_kNm { get; set; }
        public double? EtaM { get; set; }
        public double? EtaLT { get; set; }
        public double? EtaV { get; set; }
        /// <summary>
        /// EtaM, EtaLT and EtaV are each nullable, and nothing here derives EtaMax from them, so it
        /// holds whatever the filling code stored.
        /// </summary>
        public double? EtaMax { get; set; }
        public string Result { get; set; }
        public string Note { get; set; }
    }

    public sealed class DirectionalLtbAuditRow
    {
        public int SpanIndex { get; set; }
        public string Governing { get; set; }
        public string CombinationName { get; set; }
        public string MomentSide { get; set; }
        public string SectionClass { get; set; }
        public string SectionClassSource { get; set; }
        public string SelectionReason { get; set; }
        public string SectionModulusBasis { get; set; }
        /// <summary>
        /// Same unit and nullability as in DirectionalUlsAuditRow, so the LTB and ULS audit rows
        /// for one span can be compared value for value.
        /// </summary>
        public double? SectionModulusUsed_m3 { get; set; }
        public double? Lb_m { get; set; }
        public double? Mcr_kNm { get; set; }
        public double? LambdaLT { get; set; }
        public double? ChiLT { get; set; }
        public double? MbRd_kNm { get; set; }
        public double? EtaLT { get; set; }
        public string Result { get; set; }
        public string Note { get; set; }
    }
}
