/*
 * Holds settable data for a design check, with no logic of its own. One class records values
 * computed for a single span. The other gathers span lengths and inputs, profile options, load
 * combinations, an optional solved result, material values, settings and optional callback
 * delegates, all set and read by outside code.
 */
using System;
using System.Collections.Generic;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using static FemBeam.Design.Eurocode3;

namespace FemBeam.AdvancedDesign;

public sealed class AdvancedDesignSpanComputedState
{
    public int SpanIndex { get; set; }
    /// <summary>
    /// Nullable values stay null until something assigns them, so readers must check HasValue
    /// before use.
    /// </summary>
    public double? LbEff_m { get; set; }
    public bool HasHoggingEnd { get; set; }
    public bool IsCantilever { get; set; }
    public double? PsiLT { get; set; }
    public double? MmaxSigned_kNm { get; set; }
    public double? M025_kNm { get; set; }
    public double? M05_kNm { get; set; }
    public double? M075_kNm { get; set; }
    public int Segs { get; set; }

    public double? CustomZg_mm { get; set; }
    public double? CustomZj_mm { get; set; }
    public double? C1Used { get; set; }
    public double? C2Used { get; set; }
    public double? C3Used { get; set; }
    public double? McrUsed_kNm { get; set; }
    public double? MuCrUsed { get; set; }
    public double? KappaWtUsed { get; set; }
    public double? ZetaGUsed { get; set; }
    public double? ZetaJUsed { get; set; }
}

public sealed class AdvancedDesignContext
{
    public IReadOnlyList<double> SpanLengths_m { get; set; }
    public IReadOnlyList<AdvancedDesignSpanInput> SpanInputs { get; set; }
    public IReadOnlyList<SteelProfile> ProfileOptions { get; set; }
    public IReadOnlyList<LoadCombination> Combinations { get; set; }
    /// <summary>
    /// Stays null until a solved result is assigned.
    /// </summary>
    public BeamResult? SolvedResult { get; set; }

    /// <summary>
    /// Material values are plain doubles with no range checks here.
    /// </summary>
    public double Fy_MPa { get; set; }
    public double E_MPa { get; set; }
    public double G_MPa { get; set; }
    public double GammaM0 { get; set; }
    public double GammaM1 { get; set; }
    public double GammaM2 { get; set; }
    public string MaterialName { get; set; }

    public AdvancedDesignSettings Settings { get; set; }

    /// <summary>
    /// Each delegate is nullable, so call it only after a null check.
    /// </summary>
    public Func<LoadCombination, BeamResult>? SolveCombination { get; set; }
    public Func<BeamResult, double, double, bool>? IsCantileverSpanFunc { get; set; }
    public Func<int, SteelProfile?>? GetSpanProfileFunc { get; set; }
    public Func<int, FemBeam.Design.Eurocode3.SectionClass>? GetSpanSectionClassFunc { get; set; }
    public Func<(double fy, double e)>? GetMaterialDefaultsFunc { get; set; }
}
