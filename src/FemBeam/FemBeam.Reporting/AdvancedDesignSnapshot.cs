/*
 * Plain row and snapshot classes that carry report data as settable properties, with no behaviour
 * of their own. AdvancedDesignSnapshot gathers lists of SpanSectionRow, AdvancedDesignSpanInputRow
 * and AdvancedDesignDetailRow, while the other row types stand alone. Nullable numbers let a row
 * leave a value empty. Non-nullable strings start out null until a caller sets them. Boolean flags
 * start false, except UlsPerSpanRow.IsSteelDesignSpan, which starts true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using FemBeam.Import;
using FemBeam.Import.Common;

namespace FemBeam.Reporting
{
/// <summary>
/// Only Name is a non-nullable string and every numeric value is nullable, so a row can name a
/// material without E, G, Nu, Fy or partial factors.
/// </summary>
public sealed class MaterialRow
{
    public string Name { get; set; }
    public string? Grade { get; set; }
    public double? E_MPa { get; set; }
    public double? G_MPa { get; set; }
    public double? Nu { get; set; }
    public double? Fy_MPa { get; set; }

    // Material partial factors
    public double? GammaM0 { get; set; }
    public double? GammaM1 { get; set; }
    public double? GammaM2 { get; set; }
}

public sealed class CombinationRow
{
    public string Name { get; set; }
    public string LimitState { get; set; }
    public string Expression { get; set; }
    public string? Notes { get; set; }
}

public sealed class DesignBasisReportRow
{
    public string Item { get; set; }
    public string Value { get; set; }
}

/// <summary>
/// Per-span section data, where Span is an integer span number. All section properties and
/// resistances are nullable, so a row can be filled with only the values at hand.
/// </summary>
public sealed class SpanSectionRow
{
    public int Span { get; set; }
    public string Profile { get; set; }
    public string Material { get; set; }
    public string MaterialKindText { get; set; }
    public string DesignModuleKey { get; set; }
    public bool IsSteelDesignSpan { get; set; } = false;

    public string ShapeFamily { get; set; }

    public bool RequiresLTB { get; set; } = false;

    // Classification / buckling curve
    public string Class { get; set; }
    public string Curve { get; set; }

    // Snapshot properties so Section Check can display profiles used per span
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

    public double? MRd_kNm { get; set; }
    public double? VRd_kN { get; set; }

    public string? AvSource { get; set; }
}


/// <summary>
/// Per-span input row. Several quantities come in pairs: a computed or used value (PsiComputed,
/// C1Used to C3Used) and a nullable override (PsiOverride, C1Override to C3Override), so both can
/// be shown side by side.
/// </summary>
public sealed class AdvancedDesignSpanInputRow
{
    public int SpanIndex { get; set; }
    public string ProfileName { get; set; }
    public string Material { get; set; }
    public string MaterialKindText { get; set; }
    public string DesignModuleKey { get; set; }
    public bool IsSteelDesignSpan { get; set; } = false;
    public double Lspan_m { get; set; }
    public double LbEff_m { get; set; }
    public bool UseSegments { get; set; } = false;
    public int Segments { get; set; }
    public string RestraintsRelText { get; set; }
    public bool IsCantilever { get; set; } = false;
    public string CantileverLoad { get; set; }
    public bool HasHoggingEnd { get; set; } = false;
    public double? PsiComputed { get; set; }
    public double? PsiOverride { get; set; }
    public string SectionClass { get; set; }
    public string BucklingCurve { get; set; }
    public bool EditMaterialEG { get; set; } = false;
    public double E_MPa { get; set; }
    public double G_MPa { get; set; }
    public double kLTB { get; set; }
    public double kw { get; set; }
    public string LoadPoint { get; set; }
    /// <summary>
    /// Zg_mm and Zj_mm default to 0.0 rather than null, so an unset row reports zero offsets.
    /// </summary>
    public double Zg_mm { get; set; } = 0.0;
    public double Zj_mm { get; set; } = 0.0;
    public double? C1Used { get; set; }
    public double? C2Used { get; set; }
    public double? C3Used { get; set; }
    public double? C1Override { get; set; }
    public double? C2Override { get; set; }
    public double? C3Override { get; set; }
    public double? McrUsed_kNm { get; set; }
    public double? MuCrUsed { get; set; }
    public double? KappaWtUsed { get; set; }
    public double? ZetaGUsed { get; set; }
    public double? ZetaJUsed { get; set; }
    public double? MmaxSigned_kNm { get; set; }
    public double? M025_kNm { get; set; }
    public double? M05_kNm { get; set; }
    public double? M075_kNm { get; set; }
}

/// <summary>
/// StationNo, XLocal_m and XGlobal_m are nullable, so a row need not be tied to a station, whereas
/// MEd, VEd and the three Eta values are always present as numbers.
/// </summary>
public sealed class AdvancedDesignDetailRow
{
    public int SpanIndex { get; set; }
    public string Governing { get; set; }
    public string CombinationName { get; set; }
    public string Material { get; set; }
    public string MaterialKindText { get; set; }
    public string DesignModuleKey { get; set; }
    public bool IsSteelDesignSpan { get; set; } = false;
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
    public string CheckText { get; set; }
    public string Note { get; set; }
}

/// <summary>
/// GeneratedUtc is stamped with DateTime.UtcNow when the object is constructed, not when its lists
/// are filled. The three lists start empty, so a fresh snapshot can be iterated without null checks
/// unless a caller assigns null.
/// </summary>
public sealed class AdvancedDesignSnapshot
{
    public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;
    public string? CombinationSet { get; set; }
    public bool TopFlangeRestrained_SaggingNoLTB { get; set; } = false;
    public List<SpanSectionRow> SpanSections { get; set; } = new();
    public List<AdvancedDesignSpanInputRow> SpanInputs { get; set; } = new();
    public List<AdvancedDesignDetailRow> Rows { get; set; } = new();
}

/// <summary>
/// The Psi and Gamma factors are plain doubles with no explicit default, so an unset factor reads
/// as zero.
/// </summary>
public sealed class LoadCaseRow
{
    public string Key { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public bool Primary { get; set; }
    public double Psi0 { get; set; }
    public double Psi1 { get; set; }
    public double Psi2 { get; set; }
    public double GammaUlsUnfav { get; set; }
    public double GammaUlsFav { get; set; }
    public double GammaSls { get; set; }
}

public sealed class PointLoadRow
{
    public string CaseKey { get; set; }
    public int Beam { get; set; }
    public double X { get; set; }
    public double PkN { get; set; }
    public string Type { get; set; }
}

/// <summary>
/// Distributed load row holding a start and end position and a value at each end. Beam is an
/// integer here, unlike SimpleUdlRow.Beam, which is text.
/// </summary>
public sealed class DistLoadRow
{
    public string CaseKey { get; set; }
    public int Beam { get; set; }
    public double XStart { get; set; }
    public double XEnd { get; set; }
    public double QStart { get; set; }
    public double QEnd { get; set; }
    public string Type { get; set; }
}



/// <summary>
/// MaxElem_m is nullable so a span row can omit it, while L_m is always a number.
/// </summary>
public sealed class SpanGeometryRow
{
    public int Span { get; set; }
    public double L_m { get; set; }
    public string Profile { get; set; }
    public double? MaxElem_m { get; set; }
}

public sealed class SupportRow
{
    public double X_m { get; set; }
    public string Type { get; set; }
    public bool Interior { get; set; }
}

public sealed class SimpleUdlRow
{
    public string Beam { get; set; }
    public double Q_kNpm { get; set; }
    public string LoadType { get; set; }
    public string LoadCase { get; set; }
    public bool WholeBeam { get; set; }
}

/// <summary>
/// MbRd_kNm and EtaLT are nullable, so a span without that check can still fill MRd, EtaM and the
/// shear values.
/// </summary>
public sealed class UlsPerSpanRow
{
    public int SpanIndex { get; set; }
    public string ProfileName { get; set; }
    public string CombinationName { get; set; }
    public string MaterialKindText { get; set; }
    public string DesignModuleKey { get; set; }
    /// <summary>
    /// Defaults to true here, whereas the other row types with this flag default to false, so an
    /// unset UlsPerSpanRow counts as a steel design span.
    /// </summary>
    public bool IsSteelDesignSpan { get; set; } = true;
    public string DesignStatusText { get; set; }

    public double MEd_kNm { get; set; }
    public double MRd_kNm { get; set; }
    public double? MbRd_kNm { get; set; }
    public double EtaM { get; set; }
    public double? EtaLT { get; set; }

    public double VEd_kN { get; set; }
    public double VRd_kN { get; set; }
    public double EtaV { get; set; }
    public double EtaMax { get; set; }
    public string Result { get; set; }
}
}
