/*
 * Turns MainWindow's span, profile, material and section-class state into one
 * AdvancedDesignSpanInput per span, then runs the advanced design engine and applies its results.
 * Both input builders walk the span lengths in order. For each span they combine the span's
 * profile row, effective material values and directional section classes with the cached
 * side-window LTB snapshot for that span. The merged builder also lets a profile stored in that
 * snapshot replace the span row's profile. All section-class queries go through one Try method,
 * which turns any exception into Class4 with the source "Unavailable". The refresh method builds
 * inputs, derives settings from cached compute settings, runs the engine, merges the dialog state
 * into the snapshots and applies everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using FemBeam.AdvancedDesign;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using static FemBeam.Design.Eurocode3;
using static FemBeam.Design.LateralTorsionalBuckling;
using FemBeam.FrameEngine;

namespace FemBeam
{
    public partial class MainWindow
    {
        // ------------------------------------------------------------
        // Advanced Design BRIDGE - reuses the same MainWindow source of truth
        // as the EC3 Design tab.
        // ------------------------------------------------------------
        public bool AdvancedDesignTopFlangeRestrainedSaggingNoLtb
        {
            // Besides being read by the side window, this flag is the fallback for
            // TopFlangeRestrainedSaggingNoLtb in the refresh when no cached compute settings
            // exist.
            get { return _advancedDesignTopFlangeRestrainedSaggingNoLtb; }
        }

        /// <summary>
        /// Only stores the flag; nothing is recomputed here, so the new value reaches results on
        /// the next refresh.
        /// </summary>
        public void UpdateAdvancedDesignTopFlangeRule(bool restrained)
        {
            _advancedDesignTopFlangeRestrainedSaggingNoLtb = restrained;
        }

        /// <summary>
        /// Resolves a profile by number first and by name second; the first match in SteelProfiles
        /// wins. A null list, no match or any exception gives null.
        /// </summary>
        private FemBeam.BeamGeometry.SteelProfile FindProfileByIdOrNameForAdvancedDesign(
            int? profilnr,
            string profileName)
        {
            try
            {
                if (SteelProfiles == null)
                    return null;

                // A number with no matching profile does not stop the search; it falls through to
                // the name lookup.
                if (profilnr.HasValue)
                {
                    var byId = SteelProfiles.FirstOrDefault(p => p != null && p.Profilnr == profilnr.Value);
                    if (byId != null)
                        return byId;
                }

                // The name is trimmed and compared ignoring case, so " he200a " matches a profile
                // named "HE200A".
                if (!string.IsNullOrWhiteSpace(profileName))
                {
                    var byName = SteelProfiles.FirstOrDefault(p =>
                        p != null &&
                        string.Equals(p.Profile, profileName.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (byName != null)
                        return byName;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The outputs are preset before the call so they hold defined values even when the inner
        /// lookup throws partway through.
        /// </summary>
        private bool TryGetDirectionalSectionClassForAdvancedDesign(
            int spanNo,
            MomentSide side,
            out SectionClass sectionClass,
            out string source)
        {
            sectionClass = SectionClass.Class4;
            source = "Unavailable";

            try
            {
                return TryGetEffectiveSectionClassForSpan(spanNo, side, out sectionClass, out source);
            }
            catch
            {
                // Resets both outputs because the inner call may have assigned them before
                // throwing. Class4 is the most restrictive EC3 class, so a failed lookup never
                // yields a more favourable class.
                sectionClass = SectionClass.Class4;
                source = "Unavailable";
                return false;
            }
        }

        /// <summary>
        /// Returns Class4 whenever the lookup reports failure, whatever value the out parameter
        /// holds.
        /// </summary>
        private SectionClass GetDirectionalSectionClassForAdvancedDesign(int spanNo, MomentSide side)
        {
            return TryGetDirectionalSectionClassForAdvancedDesign(
                spanNo,
                side,
                out SectionClass sectionClass,
                out _)
                ? sectionClass
                : SectionClass.Class4;
        }

        /// <summary>
        /// Returns the source text even when the lookup fails, so the caller sees "Unavailable" on
        /// an exception, or whatever the inner method set when it returned false.
        /// </summary>
        private string GetDirectionalSectionClassSourceForAdvancedDesign(int spanNo, MomentSide side)
        {
            TryGetDirectionalSectionClassForAdvancedDesign(
                spanNo,
                side,
                out _,
                out string source);
            return source;
        }

        /// <summary>
        /// Each of these three helpers runs the full lookup again, so filling in one span and one
        /// side performs it three times.
        /// </summary>
        private bool HasDirectionalSectionClassForAdvancedDesign(int spanNo, MomentSide side)
        {
            return TryGetDirectionalSectionClassForAdvancedDesign(
                spanNo,
                side,
                out _,
                out _);
        }

        /// <summary>
        /// Reports only where the material comes from, as a label; the material values themselves
        /// are read elsewhere.
        /// </summary>
        private string GetMaterialSourceForAdvancedDesign(int spanNo)
        {
            return IsExplicitMaterialAssignmentForSpan(spanNo)
                ? "Span material"
                : "Project default";
        }

        /// <summary>
        /// Builds one input per entry in spans; span numbers are 1-based. Null spans gives an empty
        /// list. Profile, material and section classes always come from MainWindow; LTB fields come
        /// from the cached snapshot when one exists for the span.
        /// </summary>
        private List<AdvancedDesignSpanInput> BuildAdvancedDesignInputsFromMainWindow(IList<double> spans)
        {
            var result = new List<AdvancedDesignSpanInput>();
            if (spans == null)
                return result;

            // Maps the first character of the profile's Y_Y text to a buckling curve. Example: " c
            // " is trimmed, so 'C' gives curve c. "x", empty text, a missing property or an
            // exception all give curve b.
            BucklingCurve DefaultCurveFromProfileForMw(FemBeam.BeamGeometry.SteelProfile p)
            {
                BucklingCurve curve = BucklingCurve.b; // Eurocode 3 default for general rolled/welded sections
                if (p == null)
                    return curve;

                try
                {
                    // The property is read by reflection with IgnoreCase, so any public instance
                    // property spelled y_y in any case is used. A non-string value becomes null
                    // through the as-cast.
                    PropertyInfo yProp = p.GetType().GetProperty("Y_Y", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    string raw = yProp?.GetValue(p) as string;
                    if (string.IsNullOrWhiteSpace(raw))
                        return curve;

                    char c = char.ToUpperInvariant(raw.Trim()[0]);
                    switch (c)
                    {
                        case 'A': return BucklingCurve.a;
                        case 'B': return BucklingCurve.b;
                        case 'C': return BucklingCurve.c;
                        case 'D': return BucklingCurve.d;
                        default: return curve;
                    }
                }
                catch
                {
                    return curve;
                }
            }

            // Latest UI state cached for the Advanced Design Side-Window.
            var savedLtbInputs = GetAdvancedDesignSpanLtbInputsCache()
                                 ?? new List<AdvancedDesignSpanLtbInputSnapshot>();

            // Span number is index + 1, matching SpanNo in SpanProfiles and SpanIndex in the
            // snapshots.
            for (int i = 0; i < spans.Count; i++)
            {
                int spanNo = i + 1;
                // With no row, no Profilnr on the row, or no profile list, prof stays null.
                // ProfileName is then null and fy falls back to DesignFy_MPa through the
                // effective-fy lookup.
                var row = SpanProfiles?.FirstOrDefault(x => x != null && x.SpanNo == spanNo);
                var prof = row != null && row.Profilnr.HasValue && SteelProfiles != null
                    ? SteelProfiles.FirstOrDefault(p => p != null && p.Profilnr == row.Profilnr.Value)
                    : null;

                // If several snapshots share a SpanIndex, only the first is used.
                var saved = savedLtbInputs.FirstOrDefault(x => x != null && x.SpanIndex == spanNo);

                // Values from the snapshot are used only when they are positive. Example: saved
                // Lb_m = 0 on a 6.0 m span gives Lb_m = null and LbEff_m = 6.0; kLTB = 0 becomes
                // 1.0. E and G come from the snapshot only when EditMaterialEG is set and the
                // value is positive; otherwise the span material is used. With no snapshot,
                // LoadPoint is the TopFlange name and the curve comes from the profile.
                AdvancedDesignSpanInput item = new AdvancedDesignSpanInput
                {
                    SpanIndex = spanNo,
                    Profilnr = prof?.Profilnr,
                    ProfileName = prof?.Profile,
                    MaterialName = GetEffectiveMaterialNameForSpan(spanNo),
                    MaterialSource = GetMaterialSourceForAdvancedDesign(spanNo),
                    Fy_MPa = GetEffectiveFykForSpan(spanNo, prof, DesignFy_MPa),

                    SectionClass = GetEffectiveSectionClassForSpan(spanNo),

                    // Span-specific directional section classes from the same MainWindow/Def source.
                    // For symmetric profiles these are usually identical; for CND they allow M+/M- evaluation.
                    HasSectionClassMPlus = HasDirectionalSectionClassForAdvancedDesign(spanNo, MomentSide.Sagging),
                    SectionClassMPlus = GetDirectionalSectionClassForAdvancedDesign(spanNo, MomentSide.Sagging),
                    SectionClassMPlusSource = GetDirectionalSectionClassSourceForAdvancedDesign(spanNo, MomentSide.Sagging),
                    HasSectionClassMMinus = HasDirectionalSectionClassForAdvancedDesign(spanNo, MomentSide.Hogging),
                    SectionClassMMinus = GetDirectionalSectionClassForAdvancedDesign(spanNo, MomentSide.Hogging),
                    SectionClassMMinusSource = GetDirectionalSectionClassSourceForAdvancedDesign(spanNo, MomentSide.Hogging),

                    BucklingCurve = saved != null
                        ? saved.BucklingCurve
                        : DefaultCurveFromProfileForMw(prof),

                    // Side-Window / span-specific LTB input values.
                    Lspan_m = spans[i],
                    Lb_m = (saved?.Lb_m ?? 0.0) > 1e-9 ? saved.Lb_m : (double?)null,
                    LbManuallyOverridden = saved?.LbManuallyOverridden ?? false,
                    LbEff_m = (saved != null && saved.LbEff_m > 1e-9) ? saved.LbEff_m : spans[i],
                    UseSegments = saved?.UseSegments ?? false,
                    Segs = saved?.Segs ?? 0,
                    RestraintsRelText = saved?.RestraintsRelText ?? null,
                    IsCantilever = saved?.IsCantilever ?? false,
                    CantileverManuallyOverridden = saved?.CantileverManuallyOverridden ?? false,
                    CantileverLoad = saved?.CantileverLoad ?? null,
                    EditMaterialEG = saved?.EditMaterialEG ?? false,
                    E_MPa = (saved != null && saved.EditMaterialEG && saved.E_MPa > 1e-9)
                        ? saved.E_MPa
                        : GetEffectiveMaterialE_MPaForSpan(spanNo, 210000.0),
                    G_MPa = (saved != null && saved.EditMaterialEG && saved.G_MPa > 1e-9)
                        ? saved.G_MPa
                        : GetEffectiveMaterialG_MPaForSpan(spanNo, 80769.0),
                    kLTB = (saved != null && saved.kLTB > 1e-9) ? saved.kLTB : 1.0,
                    kw = (saved != null && saved.kw > 1e-9) ? saved.kw : 1.0,
                    PsiLT = saved?.PsiLT ?? null,
                    PsiOverride = saved?.PsiOverride ?? null,
                    C1Used = saved?.C1Used ?? null,
                    C2Used = saved?.C2Used ?? null,
                    C3Used = saved?.C3Used ?? null,
                    C1Override = saved?.C1Override ?? null,
                    C2Override = saved?.C2Override ?? null,
                    C3Override = saved?.C3Override ?? null,
                    LoadPoint = saved?.LoadPoint.ToString()
                                ?? FemBeam.Design.LoadApplicationPoint.TopFlange.ToString(),
                    Zg_mm = saved?.Zg_mm ?? null,
                    Zj_mm = saved?.Zj_mm ?? null
                };

                // Spans are appended in index order, so result[i] belongs to spans[i].
                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Same per-span construction as the builder above, except that a profile stored in the
        /// span's snapshot can replace the span row's profile. The saved buckling curve is kept
        /// only in that case.
        /// </summary>
        private List<AdvancedDesignSpanInput> BuildMergedAdvancedDesignInputsFromMainWindow(IList<double> spans)
        {
            // Returns null for a null object, blank name, missing property, non-string value or
            // any exception, so callers need no exception handling of their own.
            string TryGetStringProperty(object obj, string propName)
            {
                try
                {
                    if (obj == null || string.IsNullOrWhiteSpace(propName))
                        return null;

                    PropertyInfo prop = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (prop == null)
                        return null;

                    return prop.GetValue(obj) as string;
                }
                catch
                {
                    return null;
                }
            }

            // majorAxis picks the Y_Y or Z_Z text; this method only calls it with true. The
            // first-letter mapping and the fallback to curve b match the earlier builder.
            BucklingCurve DefaultCurveFromProfileForMw(FemBeam.BeamGeometry.SteelProfile p, bool majorAxis)
            {
                BucklingCurve curve = BucklingCurve.b;
                if (p == null)
                    return curve;

                // No try block is needed here because the string helper already swallows
                // reflection failures.
                string raw = TryGetStringProperty(p, majorAxis ? "Y_Y" : "Z_Z");
                if (string.IsNullOrWhiteSpace(raw))
                    return curve;

                switch (char.ToUpperInvariant(raw.Trim()[0]))
                {
                    case 'A': return BucklingCurve.a;
                    case 'B': return BucklingCurve.b;
                    case 'C': return BucklingCurve.c;
                    case 'D': return BucklingCurve.d;
                    default: return curve;
                }
            }

            var result = new List<AdvancedDesignSpanInput>();
            if (spans == null)
                return result;

            var savedLtbInputs = GetAdvancedDesignSpanLtbInputsCache()
                                 ?? new List<AdvancedDesignSpanLtbInputSnapshot>();

            for (int i = 0; i < spans.Count; i++)
            {
                int spanNo = i + 1;
                var row = SpanProfiles?.FirstOrDefault(x => x != null && x.SpanNo == spanNo);
                var prof = row != null && row.Profilnr.HasValue && SteelProfiles != null
                    ? SteelProfiles.FirstOrDefault(p => p != null && p.Profilnr == row.Profilnr.Value)
                    : null;

                // The saved profile is resolved by number, then by name, through
                // FindProfileByIdOrNameForAdvancedDesign. A snapshot whose profile no longer
                // exists resolves to null and causes no override.
                var saved = savedLtbInputs.FirstOrDefault(x => x != null && x.SpanIndex == spanNo);
                FemBeam.BeamGeometry.SteelProfile savedProfile = saved != null
                    ? FindProfileByIdOrNameForAdvancedDesign(saved.Profilnr, saved.ProfileName)
                    : null;

                // Example: row profile 12 with saved profile 12 gives no override, so the row
                // profile and its own curve are used. Saved profile 15 gives an override, so
                // profile 15 and the saved curve are used. The override also applies when the span
                // has no row profile.
                bool savedProfileOverridesMainShortcut =
                    savedProfile != null &&
                    (prof == null || savedProfile.Profilnr != prof.Profilnr);

                FemBeam.BeamGeometry.SteelProfile profileForThisSpan =
                    savedProfileOverridesMainShortcut ? savedProfile : prof;

                // Only the profile fields and fy follow the chosen profile. Material name, E, G
                // and every section class still come from the span lookups, even when a saved
                // profile overrides the row.
                AdvancedDesignSpanInput item = new AdvancedDesignSpanInput
                {
                    SpanIndex = spanNo,
                    Profilnr = profileForThisSpan?.Profilnr,
                    ProfileName = profileForThisSpan?.Profile,
                    MaterialName = GetEffectiveMaterialNameForSpan(spanNo),
                    MaterialSource = GetMaterialSourceForAdvancedDesign(spanNo),
                    Fy_MPa = GetEffectiveFykForSpan(spanNo, profileForThisSpan, DesignFy_MPa),

                    SectionClass = GetEffectiveSectionClassForSpan(spanNo),

                    HasSectionClassMPlus = HasDirectionalSectionClassForAdvancedDesign(spanNo, MomentSide.Sagging),
                    SectionClassMPlus = GetDirectionalSectionClassForAdvancedDesign(spanNo, MomentSide.Sagging),
                    SectionClassMPlusSource = GetDirectionalSectionClassSourceForAdvancedDesign(spanNo, MomentSide.Sagging),
                    HasSectionClassMMinus = HasDirectionalSectionClassForAdvancedDesign(spanNo, MomentSide.Hogging),
                    SectionClassMMinus = GetDirectionalSectionClassForAdvancedDesign(spanNo, MomentSide.Hogging),
                    SectionClassMMinusSource = GetDirectionalSectionClassSourceForAdvancedDesign(spanNo, MomentSide.Hogging),

                    BucklingCurve = (savedProfileOverridesMainShortcut && saved != null)
                        ? saved.BucklingCurve
                        : DefaultCurveFromProfileForMw(profileForThisSpan, true),

                    Lspan_m = spans[i],
                    Lb_m = (saved?.Lb_m ?? 0.0) > 1e-9 ? saved.Lb_m : (double?)null,
                    LbManuallyOverridden = saved?.LbManuallyOverridden ?? false,
                    LbEff_m = (saved != null && saved.LbEff_m > 1e-9) ? saved.LbEff_m : spans[i],
                    UseSegments = saved?.UseSegments ?? false,
                    Segs = saved?.Segs ?? 0,
                    RestraintsRelText = saved?.RestraintsRelText,
                    IsCantilever = saved?.IsCantilever ?? false,
                    CantileverManuallyOverridden = saved?.CantileverManuallyOverridden ?? false,
                    CantileverLoad = saved?.CantileverLoad,
                    EditMaterialEG = saved?.EditMaterialEG ?? false,
                    E_MPa = (saved != null && saved.EditMaterialEG && saved.E_MPa > 1e-9)
                        ? saved.E_MPa
                        : GetEffectiveMaterialE_MPaForSpan(spanNo, 210000.0),
                    G_MPa = (saved != null && saved.EditMaterialEG && saved.G_MPa > 1e-9)
                        ? saved.G_MPa
                        : GetEffectiveMaterialG_MPaForSpan(spanNo, 80769.0),
                    kLTB = (saved != null && saved.kLTB > 1e-9) ? saved.kLTB : 1.0,
                    kw = (saved != null && saved.kw > 1e-9) ? saved.kw : 1.0,
                    PsiLT = saved?.PsiLT,
                    PsiOverride = saved?.PsiOverride,
                    C1Used = saved?.C1Used,
                    C2Used = saved?.C2Used,
                    C3Used = saved?.C3Used,
                    C1Override = saved?.C1Override,
                    C2Override = saved?.C2Override,
                    C3Override = saved?.C3Override,
                    LoadPoint = saved != null
                        ? saved.LoadPoint.ToString()
                        : FemBeam.Design.LoadApplicationPoint.TopFlange.ToString(),
                    Zg_mm = saved?.Zg_mm,
                    Zj_mm = saved?.Zj_mm
                };

                // As in the earlier builder, result[i] belongs to spans[i].
                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Removes a span's saved profile so the merged builder falls back to the span row's
        /// profile. When that row exists, the snapshot's SectionClass is also reset from it. Does
        /// nothing for an empty cache or an unknown span, and any exception is swallowed.
        /// </summary>
        public void ClearAdvancedDesignProfileAndClassOverrideForSpan(int spanIndex)
        {
            try
            {
                var savedLtbInputs = GetAdvancedDesignSpanLtbInputsCache();
                if (savedLtbInputs == null || savedLtbInputs.Count == 0)
                    return;

                // spanIndex is 1-based here, compared with SpanIndex just as the builders do.
                var changed = savedLtbInputs.FirstOrDefault(x => x != null && x.SpanIndex == spanIndex);
                if (changed == null)
                    return;

                changed.Profilnr = null;
                changed.ProfileName = null;

                // If the span has no row, SectionClass keeps its saved value while the profile is
                // still cleared.
                var row = SpanProfiles?.FirstOrDefault(x => x != null && x.SpanNo == spanIndex);
                if (row != null)
                    changed.SectionClass = row.SectionClass;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recomputes advanced design results from the current MainWindow state without opening the
        /// side window. Returns true once the result has been applied, and false when there are no
        /// spans or any step throws.
        /// </summary>
        public bool RefreshAdvancedDesignCachesFromMainWindowState()
        {
            try
            {
                // A null span list is treated as empty, so it also returns false.
                List<double> currentSpans = GetSpanLengths_ForAdvancedDesign() ?? new List<double>();
                if (currentSpans.Count <= 0)
                    return false;

                // Inputs come from the non-merged builder, so a saved profile override in the
                // snapshots is not used in this recompute.
                List<AdvancedDesignSpanInput> mainSpanInputs =
                    BuildAdvancedDesignInputsFromMainWindow(currentSpans);

                AdvancedDesignComputeSettingsSnapshot cachedSettings =
                    GetAdvancedDesignComputeSettingsCache();

                // 0.5 m is the station step fallback if reading the section grid step throws.
                double sectionGridStep_m = 0.5;
                try
                {
                    sectionGridStep_m = GetSectionGridStepMetersForAdvancedDesign();
                }
                catch
                {
                }

                // Each setting takes the cached value when present. Otherwise: "ULS/ALS only",
                // span "All", the MainWindow top-flange flag, segment rows, the grid step, and
                // both station inclusions on. Station rows are used only when the cache exists and
                // UseStationRows is true.
                AdvancedDesignSettings settings = new AdvancedDesignSettings
                {
                    CombinationSetName = cachedSettings != null &&
                        !string.IsNullOrWhiteSpace(cachedSettings.CombinationSetName)
                            ? cachedSettings.CombinationSetName
                            : "ULS/ALS only",
                    SelectedSpan = cachedSettings != null &&
                        !string.IsNullOrWhiteSpace(cachedSettings.SelectedSpan)
                            ? cachedSettings.SelectedSpan
                            : "All",
                    TopFlangeRestrainedSaggingNoLtb = cachedSettings != null
                        ? cachedSettings.TopFlangeRestrainedSaggingNoLtb
                        : AdvancedDesignTopFlangeRestrainedSaggingNoLtb,
                    RowMode = (cachedSettings != null && cachedSettings.UseStationRows)
                        ? AdvancedDesignRowMode.Stations
                        : AdvancedDesignRowMode.Segments,
                    StationStep_m = ParseStationStepTextOrDefault(
                        cachedSettings?.StationStepText,
                        sectionGridStep_m),
                    IncludeSolverNodesAsStations = cachedSettings?.IncludeSolverNodesAsStations ?? true,
                    IncludeCriticalStations = cachedSettings?.IncludeCriticalStations ?? true
                };

                // The context combines the span inputs with these settings; the engine result
                // supplies LTB rows, report rows and span snapshots.
                AdvancedDesignContext context = BuildAdvancedDesignContext(mainSpanInputs, settings);
                AdvancedDesignEngine engine = new AdvancedDesignEngine();
                AdvancedDesignComputeResult rawComputeResult = engine.Compute(context);

                // The engine's snapshots are merged with the raw LTB dialog state before they are
                // stored, rather than replacing it outright.
                List<AdvancedDesignSpanLtbInputSnapshot> syncedSpanSnapshots =
                    MergeRawLtbDialogStateIntoComputedSnapshots(rawComputeResult.SpanSnapshots);

                // SpanInputs is the same list that was passed to the engine, so applied inputs and
                // computed rows always match.
                AdvancedDesignApplyResult applyResult = new AdvancedDesignApplyResult
                {
                    SpanInputs = mainSpanInputs,
                    LtbRows = rawComputeResult.LtbRows,
                    ReportRows = rawComputeResult.ReportRows,
                    SpanSnapshots = syncedSpanSnapshots
                };

                // Results are applied only after every step before has succeeded; an exception
                // earlier leaves the applied state as it was.
                ApplyAdvancedDesignResult(applyResult);
                return true;
            }
            catch
            {
                // Every failure, including the engine throwing, is reduced to false with no detail
                // kept.
                return false;
            }
        }
    }
}
