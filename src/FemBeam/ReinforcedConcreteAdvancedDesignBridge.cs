/*
 * Connects the main window's beam model with the Advanced Design module in both directions.
 * BuildAdvancedDesignContext gathers span lengths, the profile table, load combinations, the last
 * solved result, material factors and lookup callbacks for the module, and
 * BuildDefaultAdvancedDesignInputsFromMainWindow builds one default input per span. Results come
 * back through ApplyAdvancedDesignResult(s) and the Push methods, which fill the LTB and report
 * caches. ApplyAdvancedDesignSpanSelections writes chosen profiles and section classes into
 * SpanProfiles while _applyingFromAdvancedDesign is held true. RefreshAfterAdvancedDesignApply
 * then reruns checks and redraws, and almost every step swallows its own exceptions so one failure
 * does not stop the rest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FemBeam.AdvancedDesign;

namespace FemBeam
{
    /// <summary>
    /// Bridge methods between MainWindow and Advanced Design.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Builds the Advanced Design context from the current main window state.
        /// </summary>
        public AdvancedDesignContext BuildAdvancedDesignContext(IList<AdvancedDesignSpanInput> spanInputs, AdvancedDesignSettings settings)
        {
            // Null span inputs or settings become empty or default objects, and ToList makes the
            // context hold its own lists rather than the callers'. E and G are fixed at 210000 and
            // 81000 MPa here. SolveCombination turns a failed
            // TrySolveCombination_ForAdvancedDesign into null. IsCantileverSpanFunc always passes
            // null as the fourth argument. The span callbacks below read SpanProfiles and
            // SteelProfiles each time they are called, so they see the window state at call time,
            // not at build time.
            return new AdvancedDesignContext
            {
                SpanLengths_m = GetSpanLengths_ForAdvancedDesign(),
                SpanInputs = (spanInputs ?? new List<AdvancedDesignSpanInput>()).ToList(),

                // Existing profile table and load combinations.
                ProfileOptions = SteelProfiles?.ToList() ?? new List<FemBeam.BeamGeometry.SteelProfile>(),
                Combinations = LoadCombinations?.ToList() ?? new List<FemBeam.CoreModel.LoadCombination>(),
                SolvedResult = _lastResult,

                // Material and partial factors.
                Fy_MPa = DesignFy_MPa,
                E_MPa = 210000.0,
                G_MPa = 81000.0,
                GammaM0 = DesignGammaM0,
                GammaM1 = DesignGammaM1,
                GammaM2 = DesignGammaM2,
                MaterialName = SelectedMaterial?.Name,
                Settings = settings ?? new AdvancedDesignSettings(),

                SolveCombination = comb => TrySolveCombination_ForAdvancedDesign(comb, out var solved) ? solved : null,

                IsCantileverSpanFunc = (res, x0, x1) => IsCantileverSpan(res, x0, x1, null),

                GetSpanProfileFunc = spanNo =>
                {
                    // Finds the span row by SpanNo, then resolves its profile by number and,
                    // failing that, by label. No row, no match, or any exception yields null.
                    try
                    {
                        var row = SpanProfiles.FirstOrDefault(x => x != null && x.SpanNo == spanNo);
                        if (row == null)
                        {
                            return null;
                        }

                        // The profile number wins when it is set and matches. If it is set but no
                        // profile has that number, the lookup falls through to the label.
                        if (row.Profilnr.HasValue)
                        {
                            // The (object) casts compare references, so any overloaded == or != on
                            // SteelProfile is bypassed.
                            var byNumber = SteelProfiles.FirstOrDefault(p => (object)p != null && p.Profilnr == row.Profilnr.Value);
                            if ((object)byNumber != null)
                            {
                                return byNumber;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(row.ProfileLabel))
                        {
                            // Labels are compared ignoring case, so a label that differs from the
                            // profile name only in letter case still matches.
                            var byLabel = SteelProfiles.FirstOrDefault(p => (object)p != null && string.Equals(p.Profile, row.ProfileLabel, StringComparison.OrdinalIgnoreCase));
                            if ((object)byLabel != null)
                            {
                                return byLabel;
                            }
                        }
                    }
                    catch
                    {
                    }

                    return null;
                },

                GetSpanSectionClassFunc = spanNo =>
                {
                    // Reports the section class stored on the span's row.
                    try
                    {
                        var row = SpanProfiles.FirstOrDefault(x => x != null && x.SpanNo == spanNo);
                        if (row != null)
                        {
                            return row.SectionClass;
                        }
                    }
                    catch
                    {
                    }

                    // A missing row or any exception gives Class1 rather than null, so the caller
                    // cannot tell a missing span from a Class 1 span.
                    return FemBeam.Design.Eurocode3.SectionClass.Class1;
                },

                GetMaterialDefaultsFunc = () => (210000.0, 81000.0)
            };
        }

        /// <summary>
        /// Stores the Advanced Design result caches and reruns the design update.
        /// </summary>
        public void ApplyAdvancedDesignResult(AdvancedDesignApplyResult result)
        {
            // A null result leaves both caches untouched and skips the design update.
            if (result == null)
            {
                return;
            }

            // Both caches are filled before PerformDesignUpdate runs, so the update sees the new
            // rows. Null lists are passed on as empty lists.
            UpdateAdvancedDesignLtbCache(result.LtbRows ?? new List<AdvancedDesignLtbRow>());
            UpdateAdvancedDesignReportCache(
                result.ReportRows ?? new List<AdvancedDesignReportRow>(),
                result.SpanSnapshots ?? new List<AdvancedDesignSpanLtbInputSnapshot>());

            // Any exception from the design update is swallowed, so the caches stay updated even
            // when the rerun fails.
            try
            {
                PerformDesignUpdate(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshes only the LTB cache. No design update or redraw follows, and a null list is
        /// passed on as an empty one.
        /// </summary>
        public void PushAdvancedDesignLtbRows(List<AdvancedDesignLtbRow> rows)
        {
            try
            {
                UpdateAdvancedDesignLtbCache(rows ?? new List<AdvancedDesignLtbRow>());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshes the report rows and span snapshots together without rerunning the design.
        /// Nulls become empty lists.
        /// </summary>
        public void PushAdvancedDesignReportingCaches(List<AdvancedDesignReportRow> rows, List<AdvancedDesignSpanLtbInputSnapshot> spans)
        {
            try
            {
                UpdateAdvancedDesignReportCache(
                    rows ?? new List<AdvancedDesignReportRow>(),
                    spans ?? new List<AdvancedDesignSpanLtbInputSnapshot>());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the profile and section class chosen in Advanced Design back into the span profile rows.
        /// </summary>
        public void ApplyAdvancedDesignSpanSelections(List<AdvancedDesignSpanLtbInputSnapshot> spanSnapshots)
        {
            // A null or empty list returns before the flag is touched, so no state changes.
            if (spanSnapshots == null || spanSnapshots.Count == 0)
            {
                return;
            }

            try
            {
                // The flag stays true for every row edit below. The finally block clears it,
                // including on the early return when SpanProfiles is null.
                _applyingFromAdvancedDesign = true;
            }
            catch
            {
            }

            try
            {
                if (SpanProfiles == null)
                {
                    return;
                }

                // Snapshots are matched to rows by SpanIndex equal to SpanNo. Null snapshots and
                // snapshots without a matching row are skipped.
                for (int i = 0; i < spanSnapshots.Count; i++)
                {
                    var snapshot = spanSnapshots[i];
                    if (snapshot == null)
                    {
                        continue;
                    }

                    var row = SpanProfiles.FirstOrDefault(x => x != null && x.SpanNo == snapshot.SpanIndex);
                    if (row == null)
                    {
                        continue;
                    }

                    // Each field is written in its own try, so a failure on one field does not
                    // skip the others for the same span.
                    try
                    {
                        // The profile number is overwritten only when the snapshot has one;
                        // otherwise the row keeps its current number.
                        if (snapshot.Profilnr.HasValue)
                        {
                            row.Profilnr = snapshot.Profilnr.Value;
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The label is resolved again against the profile table after the number
                        // may have changed, so the label follows the number.
                        row.ResolveProfileLabel(SteelProfiles);
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The section class is always copied, whether or not the profile changed.
                        row.SectionClass = snapshot.SectionClass;
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // The active span profile and the sketch are refreshed once, after all rows
                    // are edited, and still while the flag is set.
                    UpdateActiveSpanProfile();
                }
                catch
                {
                }

                try
                {
                    RedrawBeamSketch();
                }
                catch
                {
                }
            }
            finally
            {
                try
                {
                    _applyingFromAdvancedDesign = false;
                }
                catch
                {
                }
            }
        }

        public void ApplyAdvancedDesignResults(List<AdvancedDesignLtbRow> ltbRows, List<AdvancedDesignReportRow> reportRows, List<AdvancedDesignSpanLtbInputSnapshot> spanSnapshots)
        {
            // Wraps the three lists into one result. Each non-null snapshot is copied field by
            // field into a span input, with CantileverLoad turned into its ToString text (or null)
            // and LoadPoint into its ToString text. Null lists become empty ones before
            // ApplyAdvancedDesignResult runs.
            ApplyAdvancedDesignResult(new AdvancedDesignApplyResult
            {
                SpanInputs = (spanSnapshots ?? new List<AdvancedDesignSpanLtbInputSnapshot>())
                    .Where(s => s != null)
                    .Select(s => new AdvancedDesignSpanInput
                    {
                        SpanIndex = s.SpanIndex,
                        Profilnr = s.Profilnr,
                        ProfileName = s.ProfileName,
                        SectionClass = s.SectionClass,

                        HasSectionClassMPlus = s.HasSectionClassMPlus,
                        SectionClassMPlus = s.SectionClassMPlus,
                        SectionClassMPlusSource = s.SectionClassMPlusSource,

                        HasSectionClassMMinus = s.HasSectionClassMMinus,
                        SectionClassMMinus = s.SectionClassMMinus,
                        SectionClassMMinusSource = s.SectionClassMMinusSource,

                        BucklingCurve = s.BucklingCurve,

                        Lspan_m = s.Lspan_m,
                        Lb_m = s.Lb_m,
                        LbManuallyOverridden = s.LbManuallyOverridden,
                        LbEff_m = s.LbEff_m,

                        UseSegments = s.UseSegments,
                        Segs = s.Segs,
                        RestraintsRelText = s.RestraintsRelText,

                        IsCantilever = s.IsCantilever,
                        CantileverManuallyOverridden = s.CantileverManuallyOverridden,
                        CantileverLoad = s.CantileverLoad != null ? s.CantileverLoad.ToString() : null,

                        EditMaterialEG = s.EditMaterialEG,
                        E_MPa = s.E_MPa,
                        G_MPa = s.G_MPa,
                        kLTB = s.kLTB,
                        kw = s.kw,

                        PsiLT = s.PsiLT,
                        PsiOverride = s.PsiOverride,
                        C1Used = s.C1Used,
                        C2Used = s.C2Used,
                        C3Used = s.C3Used,
                        C1Override = s.C1Override,
                        C2Override = s.C2Override,
                        C3Override = s.C3Override,

                        LoadPoint = s.LoadPoint.ToString(),
                        Zg_mm = s.Zg_mm,
                        Zj_mm = s.Zj_mm
                    })
                    .ToList(),
                LtbRows = ltbRows ?? new List<AdvancedDesignLtbRow>(),
                ReportRows = reportRows ?? new List<AdvancedDesignReportRow>(),
                SpanSnapshots = spanSnapshots ?? new List<AdvancedDesignSpanLtbInputSnapshot>()
            });
        }

        /// <summary>
        /// Refreshes the design tables, summary and drawing after Advanced Design results were applied.
        /// </summary>
        public void RefreshAfterAdvancedDesignApply()
        {
            // The steps run in order: LTB values go into the current ULS table without solving,
            // then per-span ULS checks, serviceability checks and per-span profile design, then
            // the summary, then the redraw. Each step is in its own try so later steps still run.
            try
            {
                ApplyAdvancedDesignLtbToCurrentUlsTable_NoSolve();
            }
            catch
            {
            }

            try
            {
                // These three methods are found by name at run time. If no method has that name,
                // the step is skipped silently. Overloads sharing the name (ambiguous match) or a
                // method that needs arguments (Invoke passes none) throw, and the exception is
                // swallowed.
                var method = GetType().GetMethod(
                    "RecomputeUlsPerSpanChecks",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

                if (method != null)
                {
                    method.Invoke(this, null);
                }
            }
            catch
            {
            }

            try
            {
                var method = GetType().GetMethod(
                    "RecomputeServiceabilityChecks",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

                if (method != null)
                {
                    method.Invoke(this, null);
                }
            }
            catch
            {
            }

            try
            {
                var method = GetType().GetMethod(
                    "UpdateDesignUls_PerSpanProfiles",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

                if (method != null)
                {
                    method.Invoke(this, null);
                }
            }
            catch
            {
            }

            try
            {
                // The summary box is updated after the recomputations so it reflects their
                // results.
                UpdateDesignSummaryBox();
            }
            catch
            {
            }

            try
            {
                Redraw(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Converts arbitrary LTB result rows into Advanced Design LTB rows.
        /// </summary>
        public List<AdvancedDesignLtbRow> BuildAdvancedDesignLtbRows(IEnumerable rows)
        {
            // Maps a governing text to "Mmax" or "Vmax" after trimming and ignoring case; anything
            // else becomes empty. For example, " vmax " becomes "Vmax".
            string NormalizeGov(string gov)
            {
                if (string.IsNullOrWhiteSpace(gov))
                {
                    return string.Empty;
                }

                gov = gov.Trim();

                if (string.Equals(gov, "Mmax", StringComparison.OrdinalIgnoreCase))
                {
                    return "Mmax";
                }

                if (string.Equals(gov, "Vmax", StringComparison.OrdinalIgnoreCase))
                {
                    return "Vmax";
                }

                return string.Empty;
            }

            // A null input gives an empty list, never null.
            var outRows = new List<AdvancedDesignLtbRow>();

            if (rows == null)
            {
                return outRows;
            }

            // Rows are read by property name through reflection, so any row type with properties
            // named like these can be converted.
            foreach (var row in rows)
            {
                if (row == null)
                {
                    continue;
                }

                try
                {
                    var type = row.GetType();
                    // Looks up public and non-public instance properties. A missing property or a
                    // getter that throws gives null.
                    object GetProp(string name)
                    {
                        try
                        {
                            var pi = type.GetProperty(
                                name,
                                System.Reflection.BindingFlags.Instance |
                                System.Reflection.BindingFlags.Public |
                                System.Reflection.BindingFlags.NonPublic);

                            return pi != null ? pi.GetValue(row, null) : null;
                        }
                        catch
                        {
                            return null;
                        }
                    }

                    // These defaults stand when a property is missing or fails to convert; a span
                    // index left at 0 drops the row below.
                    int spanIndex = 0;
                    string combinationName = null;
                    string governing = null;
                    double? mbRd = null;
                    double? etaLT = null;

                    try
                    {
                        object spanObj = GetProp("SpanIndex");
                        if (spanObj != null)
                        {
                            // Convert.ToInt32 accepts numbers and numeric strings; a double 2.6
                            // becomes 3. A value that cannot be converted throws, is caught, and
                            // leaves 0.
                            spanIndex = Convert.ToInt32(spanObj, CultureInfo.InvariantCulture);
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        object combObj = GetProp("CombinationName");
                        // Missing values stay null; other values are turned into text with the
                        // invariant culture.
                        combinationName = combObj == null ? null : Convert.ToString(combObj, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                    }

                    try
                    {
                        object govObj = GetProp("Governing");
                        governing = govObj == null ? null : Convert.ToString(govObj, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                    }

                    try
                    {
                        object mbObj = GetProp("MbRd_kNm");
                        if (mbObj != null)
                        {
                            // Numeric strings are parsed with the invariant culture, so "1.5"
                            // gives 1.5 regardless of the user's locale.
                            mbRd = Convert.ToDouble(mbObj, CultureInfo.InvariantCulture);
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        object etaObj = GetProp("EtaLT");
                        if (etaObj != null)
                        {
                            etaLT = Convert.ToDouble(etaObj, CultureInfo.InvariantCulture);
                        }
                    }
                    catch
                    {
                    }

                    // Only positive span numbers are kept, matching the 1-based SpanNo used by the
                    // span rows.
                    if (spanIndex <= 0)
                    {
                        continue;
                    }

                    // Rows whose governing value is not Mmax or Vmax are dropped.
                    string g = NormalizeGov(governing);
                    if (string.IsNullOrWhiteSpace(g))
                    {
                        continue;
                    }

                    // A row is kept when at least one of MbRd or EtaLT passes its check. Each
                    // value that fails is stored as null rather than dropping the row.
                    bool hasMeaningfulMb = IsMeaningfulMb(mbRd);
                    bool hasMeaningfulEta = IsValidNumber(etaLT);

                    if (!hasMeaningfulMb && !hasMeaningfulEta)
                    {
                        continue;
                    }

                    // A blank combination name is stored as an empty string; otherwise it is
                    // trimmed.
                    outRows.Add(new AdvancedDesignLtbRow
                    {
                        SpanIndex = spanIndex,
                        CombinationName = string.IsNullOrWhiteSpace(combinationName) ? string.Empty : combinationName.Trim(),
                        Governing = g,
                        MbRd_kNm = hasMeaningfulMb ? mbRd : null,
                        EtaLT = hasMeaningfulEta ? etaLT : null
                    });
                }
                catch
                {
                }
            }

            return outRows;
        }

        /// <summary>
        /// Creates one input per span length, with span numbers starting at 1. A null list gives an
        /// empty result.
        /// </summary>
        private List<AdvancedDesignSpanInput> BuildDefaultAdvancedDesignInputsFromMainWindow(IList<double> spans)
        {
            // Reads public instance properties by name, ignoring case. A value that is not a
            // string, a missing property, or an exception gives null.
            string TryGetStringProperty(object obj, string propName)
            {
                try
                {
                    if (obj == null || string.IsNullOrWhiteSpace(propName))
                    {
                        return null;
                    }

                    var pi = obj.GetType().GetProperty(
                        propName,
                        System.Reflection.BindingFlags.IgnoreCase |
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public);

                    if (pi == null)
                    {
                        return null;
                    }

                    return pi.GetValue(obj, null) as string;
                }
                catch
                {
                    return null;
                }
            }

            // Picks the curve from the first letter of the profile's Y_Y or Z_Z text, ignoring
            // case; for example "c" gives curve c. A null profile, blank text, or any other first
            // letter gives curve b.
            FemBeam.Design.LateralTorsionalBuckling.BucklingCurve DefaultCurveFromProfileForMw(FemBeam.BeamGeometry.SteelProfile profile, bool majorAxis)
            {
                var fallback = FemBeam.Design.LateralTorsionalBuckling.BucklingCurve.b;
                if ((object)profile == null)
                {
                    return fallback;
                }

                string propName = majorAxis ? "Y_Y" : "Z_Z";
                string curveText = TryGetStringProperty(profile, propName);
                if (string.IsNullOrWhiteSpace(curveText))
                {
                    return fallback;
                }

                switch (char.ToUpperInvariant(curveText.Trim()[0]))
                {
                    case 'A':
                        return FemBeam.Design.LateralTorsionalBuckling.BucklingCurve.a;
                    case 'B':
                        return FemBeam.Design.LateralTorsionalBuckling.BucklingCurve.b;
                    case 'C':
                        return FemBeam.Design.LateralTorsionalBuckling.BucklingCurve.c;
                    case 'D':
                        return FemBeam.Design.LateralTorsionalBuckling.BucklingCurve.d;
                    default:
                        return fallback;
                }
            }

            var result = new List<AdvancedDesignSpanInput>();
            if (spans == null)
            {
                return result;
            }

            for (int spanIndex = 0; spanIndex < spans.Count; spanIndex++)
            {
                int spanNo = spanIndex + 1;
                // The profile is found only by number here, not by label; a row without a number
                // leaves the profile null.
                var row = SpanProfiles != null ? SpanProfiles.FirstOrDefault(x => x != null && x.SpanNo == spanNo) : null;
                // A missing row, number or match leaves primary null, which makes Profilnr and
                // ProfileName null and the buckling curve b.
                var primary = row != null && row.Profilnr.HasValue && SteelProfiles != null
                    ? SteelProfiles.FirstOrDefault(p => p != null && p.Profilnr == row.Profilnr.Value)
                    : null;

                // The defaults are an unbraced length and effective length equal to the span, no
                // segments, not a cantilever, no psi or C overrides, kLTB and kw of 1.0, and the
                // load at the top flange stored as the enum name. E and G use per-span values,
                // with 210000 and 80769 MPa as the fallbacks.
                var input = new AdvancedDesignSpanInput
                {
                    SpanIndex = spanNo,

                    Profilnr = (object)primary != null ? primary.Profilnr : (int?)null,
                    ProfileName = (object)primary != null ? primary.Profile : null,

                    MaterialName = GetEffectiveMaterialNameForSpan(spanNo),
                    MaterialSource = GetMaterialSourceForAdvancedDesign(spanNo),
                    Fy_MPa = GetEffectiveFykForSpan(spanNo, primary, DesignFy_MPa),

                    SectionClass = GetEffectiveSectionClassForSpan(spanNo),

                    HasSectionClassMPlus = HasDirectionalSectionClassForAdvancedDesign(spanNo, FemBeam.CoreModel.MomentSide.Plus),
                    SectionClassMPlus = GetDirectionalSectionClassForAdvancedDesign(spanNo, FemBeam.CoreModel.MomentSide.Plus),
                    SectionClassMPlusSource = GetDirectionalSectionClassSourceForAdvancedDesign(spanNo, FemBeam.CoreModel.MomentSide.Plus),

                    HasSectionClassMMinus = HasDirectionalSectionClassForAdvancedDesign(spanNo, FemBeam.CoreModel.MomentSide.Minus),
                    SectionClassMMinus = GetDirectionalSectionClassForAdvancedDesign(spanNo, FemBeam.CoreModel.MomentSide.Minus),
                    SectionClassMMinusSource = GetDirectionalSectionClassSourceForAdvancedDesign(spanNo, FemBeam.CoreModel.MomentSide.Minus),

                    // Major-axis buckling curve of the assigned profile.
                    BucklingCurve = DefaultCurveFromProfileForMw(primary, true),

                    Lspan_m = spans[spanIndex],
                    Lb_m = spans[spanIndex],
                    LbManuallyOverridden = false,
                    LbEff_m = spans[spanIndex],

                    UseSegments = false,
                    Segs = 0,
                    RestraintsRelText = null,

                    IsCantilever = false,
                    CantileverManuallyOverridden = false,
                    CantileverLoad = null,

                    PsiLT = null,
                    PsiOverride = null,
                    C1Used = null,
                    C2Used = null,
                    C3Used = null,
                    C1Override = null,
                    C2Override = null,
                    C3Override = null,
                    kLTB = 1.0,
                    kw = 1.0,

                    EditMaterialEG = false,
                    E_MPa = GetEffectiveMaterialE_MPaForSpan(spanNo, 210000.0),
                    G_MPa = GetEffectiveMaterialG_MPaForSpan(spanNo, 80769.0),

                    LoadPoint = FemBeam.Design.LoadApplicationPoint.TopFlange.ToString(),
                    Zg_mm = null,
                    Zj_mm = null
                };

                // One entry is added per span even when no profile is assigned, so the result
                // always has as many items as there are spans.
                result.Add(input);
            }

            return result;
        }
    }
}
