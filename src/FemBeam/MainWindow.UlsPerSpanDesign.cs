/*
 * Computes ultimate-limit-state checks for each span of a beam and keeps each span's section
 * classification and material in step with the advanced design view.
 * UpdateDesignUls_PerSpanProfiles solves each chosen load combination and finds the bending and
 * shear critical points inside every span. It builds a utilization row for each point, keeps the
 * worst row per span, and copies the governing span into the single-value design properties.
 * Before that it refreshes all span classifications as one batch, whose flags let the batch owner
 * queue a single live recalculation instead of one per span. Classification edits from the editor
 * are pushed to every span showing the same section, and property setters notify through a
 * reflection lookup of a Raise or OnPropertyChanged method.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ComponentModel;
using System.Data;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Media.Media3D.Converters;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using FemBeam.Design;
using FemBeam.FrameEngine;
using FemBeam.TemporaryStructures;

using System.Windows.Threading;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using CoreBeamKind = FemBeam.CoreModel.BeamMaterialKind;
using CoreBeamDesignDescriptor = FemBeam.Design.MaterialDesignModuleDescriptor;
using CoreBeamDesignFactory = FemBeam.Design.MaterialDesignModuleFactory;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace FemBeam
{
    public partial class MainWindow : Window, FemBeam.Design.IJointsShearProvider, System.ComponentModel.INotifyPropertyChanged
    {
// ===================== Advanced (per-span) Design — ULS per span =====================

private void UpdateDesignUls_PerSpanProfiles()
{
    // Skipped while auto-update is suppressed or a project snapshot is being applied, so the
    // tables are not rebuilt from half-applied state.
    if (_suppressDesignAutoUpdate || _isApplyingProjectSnapshot)
        return;

    // Tolerance handed to IsEmpty to decide which combinations count as empty and are left out of
    // the evaluation.
    const double tol = 1e-12;


    // Classifications are refreshed first so that TryGetEffectiveSectionClassForSpan below reads
    // current classes; any failure is swallowed and the check runs with whatever classes the rows
    // already hold.
    try { RefreshAllSpanSectionClassifications(); }
    catch { }

    // Preview refresh stays suspended for the whole rebuild; the finally block ends it and
    // refreshes the summary box and overlay once, on the early returns as well.
    BeginDesignPreviewRefreshSuspend();
    try
    {
        // Clear UI
        if (DesignUlsSpanChecks == null)
            DesignUlsSpanChecks = new System.Collections.ObjectModel.ObservableCollection<DesignUlsSpanRow>();
        else
            DesignUlsSpanChecks.Clear();

        // Span lengths in order; span n runs from the sum of the lengths before it to that sum
        // plus its own length (see GetSpanRange).
        var spansLocal = GetSpanLengths_ForAdvancedDesign();
        if (spansLocal == null || spansLocal.Count == 0)
        {
            DesignUlsGoverningInfo = "No spans defined.";
            return;
        }

        // Build evaluation combinations list
        System.Collections.Generic.List<CoreModel.LoadCombination> evalCombos;
        // Envelope mode evaluates every non-empty combination. Otherwise only the selected
        // combination is used, falling back to the first non-empty one when nothing usable is
        // selected.
        if (DesignUseEnvelope)
        {
            evalCombos = (LoadCombinations ?? new System.Collections.ObjectModel.ObservableCollection<CoreModel.LoadCombination>())
                         .Where(c => c != null && !c.IsEmpty(tol))
                         .ToList();
        }
        else
        {
            evalCombos = new System.Collections.Generic.List<CoreModel.LoadCombination>();
            if (DesignSelectedCombination != null && !DesignSelectedCombination.IsEmpty(tol))
                evalCombos.Add(DesignSelectedCombination);
            else
                evalCombos = (LoadCombinations ?? new System.Collections.ObjectModel.ObservableCollection<CoreModel.LoadCombination>())
                             .Where(c => c != null && !c.IsEmpty(tol))
                             .Take(1)
                             .ToList();
        }

        // Reached only when no non-empty combination exists; the span table has already been
        // cleared at this point.
        if (evalCombos == null || evalCombos.Count == 0)
        {
            DesignUlsGoverningInfo = "No combinations available.";
            return;
        }
       

        // Project yield strength, passed to GetEffectiveFykForSpan as its default for each span.
        double fyDefaultMPa = DesignFy_MPa;
        double gammaM0 = DesignGammaM0;

        // Per span best result
        var bestBySpan = new System.Collections.Generic.Dictionary<int, DesignUlsSpanRow>();

        // Local builder for one check point. It picks the moment side from MEd, looks up the
        // span's section class for that side, and returns either an unusable row with infinite
        // utilization or a full row with bending, shear and lateral-torsional ratios. Because
        // EtaMax is infinite for an unusable class, such a row outranks any finite candidate when
        // rows are compared below.
        DesignUlsSpanRow BuildCandidateForSpan(int spanIndex, string governing, double xEd, string combName,
                                               BeamGeometry.SteelProfile profile, string profileName,
                                               string materialName, double fySpan,
                                               double mEd_kNm, double vEd_kN, double vRd_kN)
        {
            var designMoment = GetMomentSide(mEd_kNm);
            Design.Eurocode3.SectionClass classUsed;
            string classSource;
            // The out values carry the class and a source text shown in the row and in the
            // governing summary.
            bool sectionClassUsable = TryGetEffectiveSectionClassForSpan(spanIndex, designMoment, out classUsed, out classSource);
            // Class 4 is treated as unusable: the row then reports infinite utilization and keeps
            // the class source with a note appended.
            if (sectionClassUsable && classUsed == FemBeam.Design.Eurocode3.SectionClass.Class4)
            {
                sectionClassUsable = false;
                classSource = (classSource ?? "Class 4") + "; effective Class 4 properties are not implemented.";
            }

            // Shear ratio is |VEd| / VRd, e.g. VEd = −120 kN and VRd = 400 kN give 0.3; a
            // near-zero resistance yields infinity instead of a division by zero.
            double etaV = (vRd_kN > 1e-12) ? (Math.Abs(vEd_kN) / vRd_kN) : double.PositiveInfinity;

            // With no usable class, no bending resistance is computed. MRd is 0, and EtaM and
            // EtaMax are infinite, while the shear ratio is still reported. An empty class source
            // becomes a prompt naming the moment side to calculate or override.
            if (!sectionClassUsable)
            {
                return new DesignUlsSpanRow
                {
                    SpanIndex = spanIndex,
                    Governing = governing,
                    XEd_m = xEd,
                    CombinationName = combName,
                    ProfileName = profileName,
                    MaterialName = materialName,
                    MaterialKindText = CoreBeamKind.Steel.ToString(),
                    DesignModuleKey = CoreBeamDesignFactory.GetModuleKey(CoreBeamKind.Steel),
                    IsSteelDesignSpan = true,
                    IsDesignImplemented = true,
                    DesignStatusText = CoreBeamDesignFactory.GetStatusText(CoreBeamKind.Steel),
                    Fy_MPa = fySpan,
                    MomentSide = designMoment,
                    SectionClassText = "—",
                    SectionClassSource = string.IsNullOrWhiteSpace(classSource) ? "Unavailable. Calculate or override " + (designMoment == CoreModel.MomentSide.Negative_M_minus ? "Class M−." : "Class M+.") : classSource,
                    HasUsableSectionClass = false,
                    MEd_kNm = mEd_kNm,
                    MRd_kNm = 0.0,
                    MbRd_kNm = null,
                    EtaM = double.PositiveInfinity,
                    EtaLT = null,
                    VEd_kN = vEd_kN,
                    VRd_kN = vRd_kN,
                    EtaV = etaV,
                    EtaMax = double.PositiveInfinity
                };
            }

            double mNcRadMPa, mzEMPa, vefMPa; string geomCitationM2s;
            // Bending resistance for the chosen class, reduced for the shear VEd at the same
            // point; the same VEd also drives the shear ratio.
            double mRd = FemBeam.Design.Eurocode3.BendingResistance_WithShearReduction_MRd_kNm(profile, fySpan, gammaM0, classUsed, vEd_kN, out mNcRadMPa, out mzEMPa, out vefMPa, out geomCitationM2s);
            // Bending ratio |MEd| / MRd, e.g. MEd = −150 kNm with MRd = 200 kNm gives 0.75; a
            // near-zero resistance gives infinity.
            double etaM = (mRd > 1e-12) ? (Math.Abs(mEd_kNm) / mRd) : double.PositiveInfinity;

            double? mbRd = null;
            double? etaLT = null;

            // When HasLtbDataAvailable is true, the lateral-torsional result mirrors the
            // cross-section check: Mb,Rd takes MRd and ηLT takes ηM, each left null when not
            // finite. Otherwise the live LTB routine fills both for this span, combination and
            // point.
            if (HasLtbDataAvailable(mEd_kNm))
            {
                mbRd = (mRd > 1e-12) ? mRd : (double?)null;
                etaLT = (double.IsInfinity(etaM) || double.IsNaN(etaM)) ? (double?)null : etaM;
            }
            else
            {
                PopulateAdvancedLtbLiveResultForSpan(spanIndex, combName, governing, mEd_kNm, out mbRd, out etaLT);
            }
            // ηLT raises the maximum only when it has a finite value, e.g. ηM = 0.75, ηV = 0.3 and
            // ηLT = 0.9 give 0.9, while a null ηLT leaves 0.75.
            double etaMax = Math.Max(etaM, etaV);
            if (IsFiniteValue(etaLT))
                etaMax = Math.Max(etaMax, etaLT.Value);

            return new DesignUlsSpanRow
            {
                SpanIndex = spanIndex,
                Governing = governing,
                XEd_m = xEd,
                CombinationName = combName,
                ProfileName = profileName,
                MaterialName = materialName,
                MaterialKindText = CoreBeamKind.Steel.ToString(),
                DesignModuleKey = CoreBeamDesignFactory.GetModuleKey(CoreBeamKind.Steel),
                IsSteelDesignSpan = true,
                IsDesignImplemented = true,
                DesignStatusText = CoreBeamDesignFactory.GetStatusText(CoreBeamKind.Steel),
                Fy_MPa = fySpan,

                MomentSide = designMoment,
                SectionClassText = classUsed.ToString(),
                SectionClassSource = classSource,
                HasUsableSectionClass = true,

                MEd_kNm = mEd_kNm,
                MRd_kNm = mRd,
                MbRd_kNm = mbRd,
                EtaM = etaM,
                EtaLT = etaLT,

                VEd_kN = vEd_kN,
                VRd_kN = vRd_kN,
                EtaV = etaV,

                EtaMax = etaMax
            };
        }

        // γM1 appears only in the governing summary text below.
        double gammaM1 = DesignGammaM1;

        // Each combination is solved on its own; one that fails to solve is skipped without
        // stopping the others.
        for (int ci = 0; ci < evalCombos.Count; ci++)
        {
            var comb = evalCombos[ci];
            if (!TrySolveCombination_ForAdvancedDesign(comb, out var beam) || beam == null)
                continue;

            // Blank names appear as "(n/a)" in the rows and the summary.
            string combName = NormalizeCombinationName(comb.Name);

            // Span numbers are 1-based here, matching SpanNo in the span rows.
            for (int si = 1; si <= spansLocal.Count; si++)
            {
                // E.g. lengths [4, 6, 5] and si = 2 give x0 = 4 and x1 = 10.
                GetSpanRange(spansLocal, si, out double x0, out double x1);

                // Important: include x at endpoints only once.
                bool includeRightEnd = (si == 1);

                // Official policy: section from bending forces; coupled V at same x
                var crit = FemBeam.Design.AdvancedDesignPipeline.FindCriticalPairs(
                    beam, x0, x1, isFirstSpan: includeRightEnd);

                // Profile and material are resolved per span, so the spans of one beam can differ
                // in section and grade.
                var profile = GetEffectiveDesignProfileForSpan(si);
                var material = GetEffectiveMaterialForSpan(si);
                string materialName = material != null ? material.Name : null;
                // The row label prefers the designation, then the series, then a placeholder.
                string profileName = profile != null ? (profile.Profile ?? profile.Series ?? "(profile)") : "(profile)";
                // A span with no material resolves as steel through GetDesignMaterialKind.
                var materialKind = GetDesignMaterialKind(material);
                bool isSteelSpan = materialKind == CoreBeamKind.Steel;
                // Only steel I-type library sections get the steel checks; any other section takes
                // the analysis-only path below.
                bool profileUsableAsSection = profile != null && profile.MaterialType == ZennoDor.SectionLibrary.SectionMaterialType.SteelI;

                // A span without a profile produces no row for this combination.
                if (profile == null)
                    continue;

                // Non-steel module contract: diagrams/forces remain available,
                // but no ULS design ratio is produced until the module exists.
                if (!isSteelSpan || !profileUsableAsSection)
                {
                    // Analysis-only rows never displace a design row: one is written only when the
                    // span has no row yet or its current row is also analysis-only.
                    var analysisOnly = BuildAnalysisOnlyCandidate(si, combName, profile, profileName, material, crit);
                    if (!bestBySpan.TryGetValue(si, out var existingAnalysisOnly) || !existingAnalysisOnly.IsDesignImplemented)
                        bestBySpan[si] = analysisOnly;
                    continue;
                }

                // A span with a non-positive yield strength or a non-positive γM0 gets no steel
                // row for this combination.
                double fySpan = GetEffectiveFykForSpan(si, profile, fyDefaultMPa);
                if (fySpan <= 1e-9) continue;
                if (gammaM0 <= 1e-9) continue;

                // Shear resistance is computed once per span and shared by both candidates; a
                // missing or near-zero result skips the span.
                double? vRd = FemBeam.Design.Eurocode3.ShearResistance_VRd_kN(profile, fySpan, gammaM0, out string omegaNoteV);
                if (vRd == null || vRd.Value <= 1e-12) continue;

                // Two candidates per span: the maximum-moment point with its coupled shear, and
                // the maximum-shear point with its coupled moment.
                DesignUlsSpanRow candidateM = BuildCandidateForSpan(si, "Mmax", crit.X_at_Mmax, combName,
                                                                    profile, profileName, materialName, fySpan,
                                                                    crit.Mmax_kNm, crit.V_at_Mmax_kN, vRd.Value);

                DesignUlsSpanRow candidateV = BuildCandidateForSpan(si, "Vmax", crit.X_at_Vmax, combName,
                                                                   profile, profileName, materialName, fySpan,
                                                                   crit.M_at_Vmax_kNm, crit.Vmax_kN, vRd.Value);

                // The larger EtaMax wins, and ties go to the moment candidate.
                var candidate = (candidateV.EtaMax > candidateM.EtaMax) ? candidateV : candidateM;

                // Across combinations the larger EtaMax is kept. A design row also replaces an
                // analysis-only row left by an earlier combination even if its ratio is not
                // larger, because analysis-only rows carry EtaMax = 0.
                if (!bestBySpan.TryGetValue(si, out var prevBest) ||
                    candidate.EtaMax > prevBest.EtaMax ||
                    !prevBest.IsDesignImplemented)
                    bestBySpan[si] = candidate;
            }
        }

        // Finalize list sorted by span
        var finalRows = bestBySpan.OrderBy(p => p.Key).Select(p => p.Value).ToList();
        // The collection is replaced rather than refilled, so bindings see one property change
        // carrying the sorted rows.
        DesignUlsSpanChecks = new System.Collections.ObjectModel.ObservableCollection<DesignUlsSpanRow>(finalRows);

        // Governing across spans
        var govRow = finalRows
            .Where(r => r != null && r.IsDesignImplemented)
            .OrderByDescending(r => r.EtaMax)
            .FirstOrDefault();

        // No row has a design result, either because every span is analysis-only or because no row
        // was produced. The single-value fields are cleared so no steel result from an earlier run
        // stays on screen.
        if (govRow == null)
        {
            DesignUlsGoverningInfo = "No implemented design state. Concrete/timber/generic spans are currently analysis only.";
            DesignMEd_kNm = null;
            DesignVEd_kN = null;
            DesignMRd_kNm = null;
            DesignVRd_kN = null;
            DesignEta_M = null;
            DesignEta_V = null;
            DesignPass_ULS = null;
            DesignPass_Shear = null;
            return;
        }

        {
            // The point label follows which candidate won for the governing span.
            string pointLabel = string.Equals(govRow.Governing ?? string.Empty, "Vmax", StringComparison.OrdinalIgnoreCase) ? "|V|max" : "|M|max";
            string etaLTText = govRow.EtaLT.HasValue ? govRow.EtaLT.Value.ToString("0.###", CultureInfo.InvariantCulture) : "N/A";
            string sectionText = govRow.HasUsableSectionClass
                ? govRow.MomentSideText + " " + govRow.SectionClassText + " [" + (govRow.SectionClassSource ?? "n/a") + "]"
                : govRow.MomentSideText + " class unavailable";
            // The LTB note is appended only when the governing row has no LTB result.
            string ltInfo = (govRow.HasLtbResult) ? string.Empty : "  LTB: not performed (Mb,Rd/ηLT = N/A).";

            // Invariant culture keeps decimal points in the summary independent of the user's
            // locale.
            DesignUlsGoverningInfo = string.Format(CultureInfo.InvariantCulture,
                "Governing: Span {0}, Profile {1}, Material {2}, Comb {3}, Point {4} (x={5:0.###}), {6}, ηmax={7:0.###} (ηM={8:0.###}, ηV={9:0.###}, ηLT={10}). γM0={11:0.###}, γM1={12:0.###}.{13}",
                govRow.SpanIndex,
                govRow.ProfileName,
                string.IsNullOrWhiteSpace(govRow.MaterialName) ? "N/A" : govRow.MaterialName,
                govRow.CombinationName,
                pointLabel,
                govRow.XEd_m,
                sectionText,
                govRow.EtaMax,
                govRow.EtaM,
                govRow.EtaV,
                etaLTText,
                gammaM0,
                gammaM1,
                ltInfo);
        }

        // Populate design table from the governing span
        DesignMEd_kNm = govRow.MEd_kNm;
        DesignVEd_kN = govRow.VEd_kN;
        DesignMRd_kNm = govRow.MRd_kNm;
        DesignVRd_kN = govRow.VRd_kN;
        DesignEta_M = govRow.EtaM;
        DesignEta_V = govRow.EtaV;
        // The thresholds let a ratio exceed 1 by a tiny amount to absorb floating-point rounding.
        // The ULS pass also needs a usable section class, whereas the shear pass depends on ηV
        // alone.
        DesignPass_ULS = govRow.HasUsableSectionClass && govRow.EtaMax <= 1.000000001;
        DesignPass_Shear = (govRow.EtaV <= 1.000000001);

        // keep reference length tied to governing member
        if (govRow.SpanIndex >= 1 && govRow.SpanIndex <= spansLocal.Count)
            DesignSpanRef_m = spansLocal[govRow.SpanIndex - 1];

        // Sources
        DesignMEd_Source = string.Equals(govRow.Governing ?? string.Empty, "Vmax", StringComparison.OrdinalIgnoreCase)
            ? "Moment coupled to the governing shear location (|V|max)."
            : "Moment from |M|max location.";

        // The source texts state which force was a maximum and which was the coupled value at the
        // other maximum's location.
        DesignVEd_Source = string.Equals(govRow.Governing ?? string.Empty, "Vmax", StringComparison.OrdinalIgnoreCase)
            ? "Shear from |V|max location."
            : "Shear at the same x as |M|max (coupled V).";

        // Describes how the governing point was chosen, worded for envelope or single-combination
        // mode.
        DesignMomentSourceInfo =
            DesignUseEnvelope
                ? ("Envelope: governing span utilization across all combinations at " +
                   (string.Equals(govRow.Governing ?? string.Empty, "Vmax", StringComparison.OrdinalIgnoreCase) ? "|V|max" : "|M|max") + ".")
                : ("Single combination: governing span utilization at " +
                   (string.Equals(govRow.Governing ?? string.Empty, "Vmax", StringComparison.OrdinalIgnoreCase) ? "|V|max" : "|M|max") + ".");
    }
    finally
    {
        // Runs on every exit path, early returns included. Each of the two refreshes is guarded,
        // so a failure in either cannot escape the update.
        EndDesignPreviewRefreshSuspend();
        try { UpdateDesignSummaryBox(); } catch { }
        try { RefreshDesignPreviewOverlayFromTablesSafe(); } catch { }
    }
}

/// <summary>
/// Start and end coordinates of a 1-based span, found by summing the lengths before it.
/// Out-of-range indices clamp to the first or last span, e.g. index 0 gives span 1 and index 9 of
/// three spans gives span 3. A null or empty list gives 0 to 0.
/// </summary>
private static void GetSpanRange(System.Collections.Generic.List<double> spans, int spanIndex1based, out double x0, out double x1)
{
    x0 = 0.0; x1 = 0.0;
    if (spans == null || spans.Count == 0) return;
    int i = spanIndex1based - 1;
    if (i < 0) i = 0;
    if (i > spans.Count - 1) i = spans.Count - 1;

    for (int k = 0; k < i; k++) x0 += spans[k];
    x1 = x0 + spans[i];
}

/// <summary>
/// Trims names and replaces null or blank ones with a fixed placeholder.
/// </summary>
private static string NormalizeCombinationName(string name)
{
    if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
    return "(n/a)";
}

/// <summary>
/// A missing material counts as steel, so spans without an assignment follow the steel path.
/// </summary>
private static CoreModel.BeamMaterialKind GetDesignMaterialKind(CoreModel.SteelMaterial material)
    => material == null ? CoreModel.BeamMaterialKind.Steel : material.Kind;

/// <summary>
/// Builds the row for spans whose material has no design module or whose section is not a steel I.
/// It keeps the moment and coupled shear at the moment maximum for display, and takes the module
/// key and status from the factory descriptor. All ratios are zero and IsDesignImplemented is
/// false, so the row is never chosen as governing.
/// </summary>
private DesignUlsSpanRow BuildAnalysisOnlyCandidate(
    int spanIndex,
    string combName,
    BeamGeometry.SteelProfile profile,
    string profileName,
    CoreModel.SteelMaterial material,
    Design.AdvancedDesignPipeline.CritPairs critical)
{
    var kind = GetDesignMaterialKind(material);
    var descriptor = CoreBeamDesignFactory.GetDescriptor(kind);

    return new DesignUlsSpanRow
    {
        SpanIndex = spanIndex,
        Governing = "Analysis",
        XEd_m = critical.X_at_Mmax,
        CombinationName = combName,
        ProfileName = profileName,
        MaterialName = material?.Name,
        MaterialKindText = kind.ToString(),
        DesignModuleKey = descriptor.DesignModuleKey,
        IsSteelDesignSpan = false,
        IsDesignImplemented = false,
        DesignStatusText = descriptor.StatusText,
        Fy_MPa = 0.0,
        MomentSide = GetMomentSide(critical.Mmax_kNm),
        SectionClassText = "—",
        SectionClassSource = descriptor.StatusText,
        HasUsableSectionClass = false,
        MEd_kNm = critical.Mmax_kNm,
        MRd_kNm = 0.0,
        MbRd_kNm = null,
        EtaM = 0.0,
        EtaLT = null,
        VEd_kN = critical.V_at_Mmax_kN,
        VRd_kN = 0.0,
        EtaV = 0.0,
        EtaMax = 0.0
    };
}


// Public collection (bind your DataGrid here)
public System.Collections.ObjectModel.ObservableCollection<DesignUlsSpanRow> DesignUlsSpanChecks
{
    get => _designUlsSpanChecks;
    private set
    {
        // Null is replaced by an empty collection, so bindings and the Clear call in the update
        // never meet a null collection.
        _designUlsSpanChecks = value ?? new System.Collections.ObjectModel.ObservableCollection<DesignUlsSpanRow>();
        NotifyPropChanged(nameof(DesignUlsSpanChecks));
    }
}

// Public single line for the design box (governing summary)
public string DesignUlsGoverningInfo
{
    get => _designUlsGoverningInfo;
    set
    {
        // Stores the text and raises the change through NotifyPropChanged so bound text elements
        // refresh.
        _designUlsGoverningInfo = value;
        NotifyPropChanged(nameof(DesignUlsGoverningInfo));
    }
}


/// <summary>
/// Central UI notify method (MainWindow version).
/// Tries common implementations: Raise(string), OnPropertyChanged(string).
/// Safe if no method with the expected name exists.
/// </summary>
private void NotifyPropChanged(string propName)
{
    // Blank property names are ignored and nothing is raised.
    if (string.IsNullOrWhiteSpace(propName))
        return;

    // 1) Prefer an existing Raise(string) (or any one-parameter method named Raise)
    if (InvokeVoidIfExists(this, "Raise", propName))
        return;

    // 2) Fallback to common MVVM pattern
    if (InvokeVoidIfExists(this, "OnPropertyChanged", propName))
        return;
}

/// <summary>
/// Calls the first method with the given name and the same number of parameters.
/// </summary>
private static bool InvokeVoidIfExists(object target, string methodName, params object[] args)
{
    // Returns true only when a method was found and invoked without throwing. Matching uses the
    // exact name and the parameter count alone, so the first such method in reflection order is
    // called whatever its parameter types; an exception from it is swallowed and reported as
    // false.
    if (target == null || string.IsNullOrWhiteSpace(methodName))
        return false;

    try
    {
        var type = target.GetType();
        // Public and non-public instance methods; private methods declared on base classes are not
        // returned by GetMethods.
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        foreach (var m in type.GetMethods(flags))
        {
            if (!string.Equals(m.Name, methodName, StringComparison.Ordinal))
                continue;

            var ps = m.GetParameters();
            // Null args counts as zero parameters.
            if (ps.Length != (args?.Length ?? 0))
                continue;

            m.Invoke(target, args);
            return true;
        }
    }
    catch
    {
        // Don't break the UI flow if reflection fails
    }

    return false;
}

#region Section classification

/// <summary>
/// Refreshes one span's section classification and marks the design dirty when it changed.
/// </summary>
public void RefreshSpanSectionClassification(int spanNo1Based)
{
    // Entry guard: ignore re-entrant calls and invalid span indices.
    if (_refreshingSpanSectionClassification || spanNo1Based < 1)
        return;

    // Resolve the editable row plus the advanced-design section profile actually used by this span.
    var row = SpanProfiles != null ? SpanProfiles.FirstOrDefault(x => x != null && x.SpanNo == spanNo1Based) : null;

    // Spans without a row in SpanProfiles are ignored.
    if (row == null)
        return;

    var designSectionProfile = GetEffectiveDesignProfileForSpan(spanNo1Based);
    // Cross-section geometry used for the automatic classification.
    var classGeometryProfile = SectionClassificationGeometryResolver.Resolve(designSectionProfile);
    string materialName = GetEffectiveMaterialNameForSpan(spanNo1Based);
    // Same yield-strength resolution as the ULS check, so classification and resistance use the
    // same strength.
    double yieldStrength_MPa = GetEffectiveFykForSpan(spanNo1Based, designSectionProfile, DesignFy_MPa);

    if (row.SectionClassification == null)
        row.SectionClassification = new FemBeam.CoreModel.SectionClassificationAssignment();

    // Calculated and used classes for both sides, plus material name and yield strength, are
    // snapshotted to detect a change after recalculation.
    var before = row.SectionClassification;
    var oldCalculatedPlus = before.CalculatedMPlus;
    var oldCalculatedMinus = before.CalculatedMMinus;
    var oldUsedPlus = before.UsedMPlus;
    var oldUsedMinus = before.UsedMMinus;
    var oldMaterialName = before.MaterialName;
    var oldFy = before.Fy_MPa;

    CoreModel.SectionClassificationCalculation calc = null;
    try
    {
        // Set before any work, so a nested call triggered while classifying returns at the entry
        // guard.
        _refreshingSpanSectionClassification = true;

        // Step 1: apply the current manual selections before calculating.
        designSectionProfile?.ApplySectionClassOverrides(before);

        // Step 2: calculate both signed-moment classifications via the central core law.
        calc = CoreModel.SectionClassificationService.Calculate(
            classGeometryProfile,
            yieldStrength_MPa,
            materialName);

        // Step 3: store the core result.
        before.ApplyCalculation(calc);

        // Step 4: let manual overrides win again.
        designSectionProfile?.ApplySectionClassOverrides(before);
    }
    finally
    {
        // Cleared even when the calculation throws; the exception still propagates to the caller.
        _refreshingSpanSectionClassification = false;
    }

    // A change in any snapshotted value counts, using an ordinal string comparison and exact
    // double equality.
    bool changed =
        oldCalculatedPlus != before.CalculatedMPlus ||
        oldCalculatedMinus != before.CalculatedMMinus ||
        oldUsedPlus != before.UsedMPlus ||
        oldUsedMinus != before.UsedMMinus ||
        !string.Equals(oldMaterialName, before.MaterialName, StringComparison.Ordinal) ||
        oldFy != before.Fy_MPa;

    if (changed)
    {
        // Read by the batch owner in RefreshAllSpanSectionClassifications to decide whether to
        // queue a recalculation.
        _classificationChangedInBatch = true;
        try { MarkDesignDirty(true); } catch { }
    }

    // Inside a batch the grid refresh is left to the batch owner, so the grid refreshes once
    // rather than once per span.
    if (!_refreshingAllSpanSectionClassifications)
    {
        try { SpansGrid?.Items.Refresh(); } catch { }
    }
}

/// <summary>
/// Refreshes the classifications of all spans in one batch.
/// </summary>
public void RefreshAllSpanSectionClassifications()
{
    // Without a span list there is nothing to classify and no batch is started.
    if (SpanProfiles == null)
        return;

    // Nested calls join the outer batch. Only the outermost call resets the change flag, refreshes
    // the grid at the end and may queue the recalculation.
    bool ownsBatch = !_refreshingAllSpanSectionClassifications;
    if (ownsBatch)
    {
        _refreshingAllSpanSectionClassifications = true;
        _classificationChangedInBatch = false;
    }

    try
    {
        foreach (var row in SpanProfiles)
        {
            if (row == null)
                continue;

            RefreshSpanSectionClassification(row.SpanNo);
        }
    }
    finally
    {
        if (ownsBatch)
        {
            _refreshingAllSpanSectionClassifications = false;
            try { SpansGrid?.Items.Refresh(); } catch { }

            // One batch may rewrite many spans.
            // Queue one centralized design/LTB refresh after the batch.
            if (_classificationChangedInBatch && IsLoaded && !_uiInitializing && !_isApplyingProjectSnapshot && !_suppressDesignAutoUpdate)
            {
                // A forced live recalculation is queued only when something changed and the window
                // is loaded, not initializing, not applying a snapshot and not suppressed.
                try { QueueEnsureAdvancedDesignLtbLive(forceRecalc: true); }
                catch { }
            }
        }
    }
}

/// <summary>
/// Gets a copy of one span's section classification with the profile's overrides applied.
/// </summary>
public FemBeam.CoreModel.SectionClassificationAssignment GetSectionClassificationForSpan(int spanNo1Based)
{
    // A missing row or assignment yields a new default assignment; the span profile's overrides
    // are then applied on top.
    var row = SpanProfiles != null ? SpanProfiles.FirstOrDefault(x => x != null && x.SpanNo == spanNo1Based) : null;
    var assignment = row != null && row.SectionClassification != null
        ? row.SectionClassification.Clone()
        : new FemBeam.CoreModel.SectionClassificationAssignment();

    var profile = GetEffectiveDesignProfileForSpan(spanNo1Based);
    profile?.ApplySectionClassOverrides(assignment);

    return assignment;
}

/// <summary>
/// Saves edited section classifications on the selected profile and applies them to every
/// span that uses the same section.
/// </summary>
public void ApplySectionClassificationFromEditor(int spanNo1Based, FemBeam.CoreModel.SectionClassificationAssignment assignment)
{
    // Null input leaves everything unchanged.
    if (assignment == null) return;

    // The profile selected in the list box wins over the span's own profile.
    var profile = GetSelectedClassificationProfile(spanNo1Based);
    if (profile == null) return;

    // Overrides are stored on that profile first and then pushed to every span whose profile
    // matches it.
    profile.CaptureSectionClassOverrides(assignment);

    // The right-hand editor is the library source of truth. Apply it to the selected library
    // profile and every span profile that represents the same DSTV/section profile, so the
    // bottom spans rows cannot keep stale/wrong classification.
    var affected = new List<SpanProfileRow>();
    // The given span is included only if its own profile matches the selected one.
    if (SpanProfiles != null)
    {
        foreach (var row in SpanProfiles)
        {
            if (row == null) continue;

            var rowProfile = GetEffectiveDesignProfileForSpan(row.SpanNo);
            if (ProfilesRepresentSameSection(profile, rowProfile))
                affected.Add(row);
        }
    }

    // Each matching row takes the profile's overrides and is then recalculated, and the
    // recalculation reapplies them after the core calculation.
    for (int i = 0; i < affected.Count; i++)
    {
        var row = affected[i];
        if (row.SectionClassification == null)
            row.SectionClassification = new FemBeam.CoreModel.SectionClassificationAssignment();

        profile.ApplySectionClassOverrides(row.SectionClassification);
        RefreshSpanSectionClassification(row.SpanNo);
    }

    // Project and design are marked dirty even when no span matched. If queueing the live
    // recalculation throws, the design is updated directly without LTB.
    try { MarkProjectDirty(); } catch { }
    try { MarkDesignDirty(true); } catch { }
    try { SpansGrid?.Items.Refresh(); } catch { }
    try { QueueEnsureAdvancedDesignLtbLive(forceRecalc: true); }
    catch { try { PerformDesignUpdate(runLtb: false); } catch { } }
}

private FemBeam.BeamGeometry.SteelProfile GetSelectedClassificationProfile(int spanNo1Based)
{
    try
    {
        // The list selection is used only when it is a steel profile; any other selection or an
        // exception falls back to the span's profile.
        var selected = ProfilesListBox?.SelectedItem as FemBeam.BeamGeometry.SteelProfile;
        if (selected != null)
            return selected;
    }
    catch
    {
    }

    return GetEffectiveDesignProfileForSpan(spanNo1Based);
}

/// <summary>
/// Identity is tested in order of precedence: same reference, then matching nonzero Profilnr when
/// both have one, then LibrarySectionId when both have one. Last comes trimmed, case-insensitive
/// equality of series, dimension and designation. When a stronger identity is present on both sides
/// its answer is final, and two profiles with all three strings blank compare as the same section.
/// </summary>
private static bool ProfilesRepresentSameSection(FemBeam.BeamGeometry.SteelProfile left, FemBeam.BeamGeometry.SteelProfile right)
{
    if (left == null || right == null) return false;
    if (ReferenceEquals(left, right)) return true;

    // Imported DSTV/Tekla profiles are the cleanest identities. A nonzero Profilnr identifies
    // the active #DST# row independently of the span's copied display strings.
    if (left.Profilnr != 0 && right.Profilnr != 0)
        return left.Profilnr == right.Profilnr;

    // The NSA selector stores a full composite identity in the profile. Prefer it over
    // Series/Dim/Profile, because those display/source strings can be imprecise for #MASS
    // and #WCH overrides.
    if (!string.IsNullOrWhiteSpace(left.LibrarySectionId) && !string.IsNullOrWhiteSpace(right.LibrarySectionId))
        return string.Equals(left.LibrarySectionId, right.LibrarySectionId, StringComparison.OrdinalIgnoreCase);

    // Library-selected sections identify themselves by series + dimension + profile designation.
    if (string.Equals((left.Series ?? string.Empty).Trim(), (right.Series ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals((left.Dim ?? string.Empty).Trim(), (right.Dim ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals((left.Profile ?? string.Empty).Trim(), (right.Profile ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
        return true;

    return false;
}
#endregion


#region Advanced Design per-span material resolution


/// <summary>
/// Creates a span material assignment that follows the project default material.
/// </summary>
public FemBeam.CoreModel.SpanMaterialAssignment CreateProjectDefaultMaterialAssignment()
{
    // The key is built from the project material's name; with no project material, both the key
    // and the name are null.
    var project = GetProjectDefaultMaterial();
    var assignment = new FemBeam.CoreModel.SpanMaterialAssignment();
    assignment.SetProjectDefault(
        project != null ? BuildMaterialKey(project.Name) : null,
        project != null ? project.Name : null);
    return assignment;
}

/// <summary>
/// Returns the material used for the given span: the project default material, or the
/// span's own assignment when it resolves.
/// </summary>
public FemBeam.CoreModel.SteelMaterial GetEffectiveMaterialForSpan(int spanNo1Based)
{
    // Null when the span has no row, which then counts as using the project default.
    var row = FindSpanProfileRow(spanNo1Based);

    // A missing assignment or one that follows the project default uses the project material.
    var assignment = row?.MaterialAssignment;
    var project = GetProjectDefaultMaterial();
    // A missing assignment or one flagged as project default returns the project material without
    // resolving anything.
    if (assignment == null || assignment.UseProjectDefault)
        return project;

    // An assignment that does not resolve falls back to the project material, which may itself be
    // null.
    return ResolveMaterialAssignment(assignment) ?? project;
}

public string GetEffectiveMaterialNameForSpan(int spanNo1Based)
    => GetEffectiveMaterialForSpan(spanNo1Based)?.Name;

/// <summary>
/// Without an active span, the project default material's name is shown.
/// </summary>
public string ActiveSpanMaterialName => ActiveSpanNo.HasValue
    ? GetEffectiveMaterialNameForSpan(ActiveSpanNo.Value)
    : GetProjectDefaultMaterial()?.Name;

public bool ActiveSpanUsesProjectDefaultMaterial
{
    get
    {
        var row = ActiveSpanNo.HasValue ? FindSpanProfileRow(ActiveSpanNo.Value) : null;
        // No active span, no row or no assignment all count as using the project default.
        return row == null || row.MaterialAssignment == null || row.MaterialAssignment.UseProjectDefault;
    }
}
#endregion
    }
}
