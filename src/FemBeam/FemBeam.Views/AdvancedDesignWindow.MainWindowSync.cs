/*
 * Keeps the advanced design window's per-span lateral-torsional buckling inputs in step with the
 * main window and pushes the user's span choices back to it. SyncSpanLtbInputs builds and
 * reconciles one SpanLtbInput per span from the span lengths and the main window's per-span
 * profile, material and section-class data. User edits arrive in SpanInput_PropertyChanged, which
 * decides whether a profile choice counts as manual before a refresh runs. RefreshNow runs the
 * design engine and reloads the grids, while ApplyProfilesAndClassesToMainWindow writes manual
 * profiles and section classes back through reflection inside a begin/end bracket. The
 * _suspendAutoRefresh field and each input's SuppressManualFlags mute the change handler during
 * programmatic writes, and _ltbRefreshQueued merges queued refreshes into one.
 */
using FemBeam.Design;
using static FemBeam.Design.Eurocode3;
using FemBeam.CoreModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FemBeam.BeamGeometry;


namespace FemBeam.Views
{
    public partial class AdvancedDesignWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Writes window-level settings and one snapshot per span into the cache object from
        /// GetOrCreateCache; when that returns null nothing is saved.
        /// </summary>
        private void SaveToCache()
        {
            var c = GetOrCreateCache();
            if (c == null) return;

            // global checkboxes / states
            c.TopFlangeRestrained = TopFlangeRestrained_SaggingNoLTB;
            // Blank or whitespace text is stored as a fixed default and other text is trimmed, so
            // a cleared selection is restored later as "ULS/ALS only" or "All".
            c.CombinationSetName = string.IsNullOrWhiteSpace(SelectedCombinationSet) ? "ULS/ALS only" : SelectedCombinationSet.Trim();
            c.SelectedSpan = string.IsNullOrWhiteSpace(SelectedSpan) ? "All" : SelectedSpan.Trim();

            c.UseStationRows = UseStationRows;
            // A blank station step is stored as "0.5" rather than as an empty string.
            c.StationStepText = string.IsNullOrWhiteSpace(StationStepText) ? "0.5" : StationStepText.Trim();
            c.IncludeSolverNodesAsStations = IncludeSolverNodesAsStations;
            c.IncludeCriticalStations = IncludeCriticalStations;

            // per-span LTB inputs
            var gp = GetGlobalProfileFallback();

            // The span list is replaced rather than merged, so snapshots of spans that no longer
            // exist are dropped; with no inputs the cache keeps an empty list.
            c.Spans = new List<SpanLtbSnapshot>();
            if (SpanLtbInputs == null) return;

            foreach (var x in SpanLtbInputs)
            {
                if (x == null) continue;

                // The automatic profile is the main window's profile for this span, or the global
                // fallback profile; it is only used to decide whether the override is worth
                // storing.
                var autoEff = GetSpanProfileFromMainWindow(x.SpanIndex, gp) ?? gp;
                int autoNr = autoEff?.Profilnr ?? 0;

                // Only a manual choice that differs from the automatic profile is stored. For
                // example, with automatic number 42, choosing 42 stores null and choosing 57
                // stores 57; with no automatic profile (0), any manual choice is stored.
                int? ovNr = null;
                if (x.ProfileManuallyOverridden && x.ProfileOverride != null)
                {
                    var chosenNr = x.ProfileOverride.Profilnr;
                    if (autoNr == 0 || chosenNr != autoNr)
                        ovNr = chosenNr;
                }

                // Nullable enum overrides are stored as their names through ToString, or as null
                // when unset.
                c.Spans.Add(new SpanLtbSnapshot
                {
                    SpanIndex = x.SpanIndex,
                    Lb_m = x.Lb_m,
                    UseSegments = x.UseSegments,
                    RestraintsRelText = x.RestraintsRelText ?? string.Empty,
                    ProfilnrOverride = ovNr,
                    BucklingCurve = x.BucklingCurve,
                    EditMaterialEG = x.EditMaterialEG,
                    E_MPa = x.E_MPa,
                    G_MPa = x.G_MPa,
                    kLTB = x.kLTB,
                    kw = x.kw,
                    PsiOverride = x.PsiOverride,
                    C1Override = x.C1Override,
                    C2Override = x.C2Override,
                    C3Override = x.C3Override,
                    LoadPoint = x.LoadPoint,
                    CustomZg_mm = x.CustomZg_mm,
                    CustomZj_mm = x.CustomZj_mm,
                    CFactorMethod = x.CFactorMethodOverride?.ToString(),
                    DefaultC2Mode = x.DefaultC2ModeOverride?.ToString(),
                    PsiRaw = x.PsiRaw,
                    ManualC1 = x.ManualC1Raw,
                    ManualC2 = x.ManualC2Raw,
                    ManualC3 = x.ManualC3Raw,
                    AnnexIMomentsManuallyOverridden = x.AnnexIMomentsManuallyOverridden,
                    MmaxSigned_kNm = x.MmaxSigned_kNm,
                    M025_kNm = x.M025_kNm,
                    M05_kNm = x.M05_kNm,
                    M075_kNm = x.M075_kNm,
                    McrUsed_kNm = x.McrUsed_kNm,
                    MuCrUsed = x.MuCrUsed,
                    KappaWtUsed = x.KappaWtUsed,
                    ZetaGUsed = x.ZetaGUsed,
                    ZetaJUsed = x.ZetaJUsed
                });
            }
        }

        /// <summary>
        /// Makes SpanLtbInputs match the span list one to one. Surplus rows are removed from the
        /// end, missing rows are appended with defaults, and then every row is refreshed from the
        /// main window while manual overrides are kept. A null list leaves the inputs untouched.
        /// </summary>
        private void SyncSpanLtbInputs(List<double> spans)
        {
            if (spans == null) return;

            var matDef = GetMaterialDefaultsOrFallback();
            var gp = GetGlobalProfileFallback();

            // Auto propagation must not be treated as manual editing.
            _suspendAutoRefresh = true;
            // The finally block clears the suspend flag even if a main-window lookup throws, so
            // later user edits are not ignored for good.
            try
            {
                // Rows are removed from the end so the remaining rows keep their positions and
                // their 1-based SpanIndex values.
                while (SpanLtbInputs.Count > spans.Count)
                {
                    SpanLtbInput ins = SpanLtbInputs[SpanLtbInputs.Count - 1];
                    // The handler is detached so a row removed from the grid no longer triggers
                    // refreshes.
                    if (ins != null)
                        ins.PropertyChanged -= SpanInput_PropertyChanged;
                    SpanLtbInputs.RemoveAt(SpanLtbInputs.Count - 1);
                }

                // New rows get 1-based indexes that follow the existing count. For example, with 3
                // spans and 1 input, rows 2 and 3 are added with lengths spans[1] and spans[2].
                while (SpanLtbInputs.Count < spans.Count)
                {
                    int idx = SpanLtbInputs.Count + 1;
                    double L = spans[idx - 1];

                    var globalProfile = GetSpanProfileFromMainWindow(idx, gp) ?? gp;

                    var sc = GetSpanSectionClassFromMainWindow(idx);

                    // SuppressManualFlags stays true while defaults are assigned, so none of these
                    // writes is recorded as a manual override.
                    var ins = new SpanLtbInput
                    {
                        SuppressManualFlags = true,
                        SpanIndex = idx,
                        Lspan_m = L,

                        Lb_m = null,
                        LbManuallyOverridden = false,
                        UseSegments = false,
                        RestraintsRelText = "",
                        Segs = 0,

                        ProfileOverride = globalProfile,
                        ProfileManuallyOverridden = false,

                        SectionClass = sc
                    };

                    RefreshDirectionalClassesFromMainWindow(ins, idx);
                    ins.MaterialName = GetSpanMaterialNameFromMainWindow(idx);
                    ins.MaterialSource = GetSpanMaterialSourceFromMainWindow(idx);
                    // Fy is taken from the span's effective yield strength for the profile just
                    // chosen, or null when the main window has none.
                    ins.Fy_MPa = GetSpanFyFromMainWindow(idx, globalProfile);

                    var useProfile = ins.ProfileOverride ?? gp;
                    ins.BucklingCurve = DefaultCurveFromProfile(useProfile, true);

                    ins.EditMaterialEG = false;

                    // The span's own E and G come from the main window, starting from the material
                    // defaults.
                    var segMat = GetSpanMaterialEGFromMainWindow(idx);
                    ins.E_MPa = segMat.E_MPa;
                    ins.G_MPa = segMat.G_MPa;

                    ins.kLTB = 1.0;
                    ins.kw = 1.0;
                    ins.IsCantilever = false;
                    ins.CantileverManuallyOverridden = false;

                    ins.PsiOverride = null;
                    ins.PsiLT = null;
                    ins.HasHoggingEnd = false;
                    ins.C1Used = null;
                    ins.C2Used = null;
                    ins.C3Used = null;
                    ins.C1Override = null;
                    ins.C2Override = null;
                    ins.C3Override = null;
                    ins.LoadPoint = LoadApplicationPoint.TopFlange;
                    ins.CustomZg_mm = 0.0;
                    ins.CustomZj_mm = 0.0;
                    ins.Info = "";

                    // Flags are restored and the handler attached only after all defaults are set,
                    // so building the row raises no refresh.
                    ins.SuppressManualFlags = false;

                    ins.PropertyChanged += SpanInput_PropertyChanged;
                    SpanLtbInputs.Add(ins);
                }

                // Reconciles every row with the current spans; new rows from the loop above pass
                // through here as well.
                for (int i = 0; i < spans.Count; i++)
                {
                    var ins = SpanLtbInputs[i];
                    if (ins == null) continue;

                    int idx = i + 1;
                    double L = spans[i];

                    // Suppression covers all programmatic writes below, and the finally block
                    // restores it per row even if one row fails.
                    ins.SuppressManualFlags = true;
                    try
                    {
                        ins.SpanIndex = idx;
                        ins.Lspan_m = L;

                        // An automatic Lb is always cleared to null. A manual Lb that is missing
                        // or not positive (for example 0) is reset to automatic and loses its
                        // manual flag.
                        if (!ins.LbManuallyOverridden)
                        {
                            if (ins.Lb_m != null) ins.Lb_m = null;
                        }
                        else if (ins.Lb_m == null || ins.Lb_m.Value <= 1e-9)
                        {
                            ins.Lb_m = null;
                            ins.LbManuallyOverridden = false;
                        }

                        // Without manual E/G editing the values are reset to the material
                        // defaults; with editing, only non-positive values are repaired.
                        if (!ins.EditMaterialEG)
                        {
                            ins.E_MPa = matDef.E_MPa;
                            ins.G_MPa = matDef.G_MPa;
                        }
                        else
                        {
                            if (ins.E_MPa <= 1e-6) ins.E_MPa = matDef.E_MPa;
                            if (ins.G_MPa <= 1e-6) ins.G_MPa = matDef.G_MPa;
                        }

                        // Rows without a manual profile follow the main window's span profile, and
                        // their buckling curve is recomputed from it about the major axis.
                        if (!ins.ProfileManuallyOverridden)
                        {
                            var spanEff = GetSpanProfileFromMainWindow(idx, gp) ?? gp;
                            ins.ProfileOverride = spanEff;

                            if (ins.ProfileOverride != null)
                                ins.BucklingCurve = DefaultCurveFromProfile(ins.ProfileOverride, majorAxis: true);
                        }

                        ins.SectionClass = GetSpanSectionClassFromMainWindow(idx);
                        RefreshDirectionalClassesFromMainWindow(ins, idx);
                        ins.MaterialName = GetSpanMaterialNameFromMainWindow(idx);
                        ins.MaterialSource = GetSpanMaterialSourceFromMainWindow(idx);
                        // Fy is looked up with the main window's span profile, not with the row's
                        // ProfileOverride, so a manual profile does not change Fy here.
                        ins.Fy_MPa = GetSpanFyFromMainWindow(idx, GetSpanProfileFromMainWindow(idx, gp));

                        // When E/G are not edited, span-specific material values replace the
                        // defaults written above.
                        if (!ins.EditMaterialEG)
                        {
                            var segMat = GetSpanMaterialEGFromMainWindow(idx);
                            ins.E_MPa = segMat.E_MPa;
                            ins.G_MPa = segMat.G_MPa;
                        }

                        // An enum value outside LoadApplicationPoint's defined members, for
                        // example one restored from stored data, falls back to TopFlange.
                        if (!Enum.IsDefined(typeof(LoadApplicationPoint), ins.LoadPoint))
                            ins.LoadPoint = LoadApplicationPoint.TopFlange;
                        if (ins.CustomZg_mm == null) ins.CustomZg_mm = 0.0;
                        if (ins.CustomZj_mm == null) ins.CustomZj_mm = 0.0;

                        // cant is fixed to false, so a row counts as a cantilever only when the
                        // user has set that flag manually.
                        bool cant = false;
                        if (!ins.CantileverManuallyOverridden)
                            ins.IsCantilever = cant;
                        bool effCant = ins.CantileverManuallyOverridden
                            ? ins.IsCantilever
                            : cant;

                        // A factor counts as "at default" when it equals 1 within 1e-9 or is not
                        // positive.
                        bool lb1 = Math.Abs(ins.kLTB - 1.0) < 1e-9 || ins.kLTB <= 1e-9;
                        bool lw1 = Math.Abs(ins.kw - 1.0) < 1e-9 || ins.kw <= 1e-9;

                        // For a cantilever, default factors become 2.0 while user values are kept;
                        // for example kLTB 1.0 becomes 2.0 and kLTB 1.5 stays 1.5.
                        if (effCant)
                        {
                            if (lb1) ins.kLTB = 2.0;
                            if (lw1) ins.kw = 2.0;
                        }
                        else
                        {
                            // For other spans only non-positive factors are reset to 1.0; a value
                            // of 2.0 left from an earlier cantilever setting is kept.
                            if (ins.kLTB <= 1e-9) ins.kLTB = 1.0;
                            if (ins.kw <= 1e-9) ins.kw = 1.0;
                        }
                    }
                    finally
                    {
                        ins.SuppressManualFlags = false;
                    }

                    // Detaching before attaching leaves exactly one subscription per row, whether
                    // the row is new or old.
                    ins.PropertyChanged -= SpanInput_PropertyChanged;
                    ins.PropertyChanged += SpanInput_PropertyChanged;
                }
            }
            finally
            {
                _suspendAutoRefresh = false;
            }
        }


        /// <summary>
        /// Receives one span's profile pushed from the main window and applies it unless the user
        /// set this span's profile manually. Span numbers below 1, missing inputs, unknown spans
        /// and the same profile instance are ignored. All exceptions are swallowed.
        /// </summary>
        public void ApplySpanProfileFromMainWindow(int spanNo1Based, SteelProfile profile)
        {
            try
            {
                if (spanNo1Based < 1)
                    return;

                if (SpanLtbInputs == null)
                    return;

                // The row is found by SpanIndex rather than by list position.
                var ins = SpanLtbInputs.FirstOrDefault(x => x != null && x.SpanIndex == spanNo1Based);
                if (ins == null)
                    return;

                // Respekter brukerens manuelle valg i Advanced Design
                if (ins.ProfileManuallyOverridden)
                    return;

                // Ingen endring
                if (ReferenceEquals(ins.ProfileOverride, profile))
                    return;

                // Viktig: dette kommer fra eksternt -> skal ikke bli "manuelt" i UI
                _suspendAutoRefresh = true;
                try
                {
                    // The comparison above checks object identity, so a different instance with
                    // the same profile number is still assigned here.
                    ins.ProfileOverride = profile;

                    // behold kurve heuristikk også ved ekstern auto-propagering
                    if (ins.ProfileOverride != null)
                        ins.BucklingCurve = DefaultCurveFromProfile(ins.ProfileOverride, majorAxis: true);
                }
                finally
                {
                    _suspendAutoRefresh = false;
                }

                // The refresh is queued only after the flag is cleared, because
                // QueueRefreshAfterUiIdle returns at once while refreshes are suspended.
                QueueRefreshAfterUiIdle();
            }
            catch
            {
                // Advanced Design må aldri krasje pga propagering
            }
        }


        /// <summary>
        /// Returns the main window's material name for the span, or null if the lookup throws.
        /// </summary>
        private string GetSpanMaterialNameFromMainWindow(int spanIndex1Based)
        {
            try
            {
                return _mw.GetEffectiveMaterialNameForSpan(spanIndex1Based);
            }
            catch
            {
                return null;
            }
        }

        private string GetSpanMaterialSourceFromMainWindow(int spanIndex1Based)
        {
            try
            {
                // The label says whether the span has its own material assignment or uses the
                // project default; it is null if the lookup throws.
                return _mw.IsExplicitMaterialAssignmentForSpan(spanIndex1Based)
                    ? "Span material"
                    : "Project default";
            }
            catch
            {
                return null;
            }
        }

        private double? GetSpanFyFromMainWindow(int spanIndex1Based, SteelProfile profile)
        {
            try
            {
                // The main window's design Fy is passed as the fallback value for spans without a
                // specific value.
                double effFy = _mw.GetEffectiveFykForSpan(
                    spanIndex1Based,
                    profile,
                    _mw.DesignFy_MPa);

                // Values not above 1e-6 become null; for example 0 gives null and 355 gives 355.
                return effFy > 1e-6 ? (double?)effFy : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Starts from the material defaults and asks the main window for span-specific E and G,
        /// passing each default as its fallback. If the E lookup throws, G is not requested and the
        /// defaults remain.
        /// </summary>
        private MaterialEG GetSpanMaterialEGFromMainWindow(int spanIndex1Based)
        {
            var m = GetMaterialDefaultsOrFallback();

            try
            {
                m.E_MPa = _mw.GetEffectiveMaterialE_MPaForSpan(spanIndex1Based, m.E_MPa);
                m.G_MPa = _mw.GetEffectiveMaterialG_MPaForSpan(spanIndex1Based, m.G_MPa);
            }
            catch
            {
            }

            return m;
        }

        /// <summary>
        /// Copies the effective section class and its source label for positive and for negative
        /// moment, each with its own found flag. Exceptions from the main window are not caught
        /// here.
        /// </summary>
        private void RefreshDirectionalClassesFromMainWindow(SpanLtbInput input, int spanIndex1Based)
        {
            if (input == null || _mw == null)
                return;

            input.HasSectionClassMPlus = _mw.TryGetEffectiveSectionClassForSpan(
                spanIndex1Based,
                MomentSide.Positive,
                out SectionClass sectionClassMPlus,
                out string sectionClassMPlusSource);
            input.SectionClassMPlus = sectionClassMPlus;
            input.SectionClassMPlusSource = sectionClassMPlusSource;

            input.HasSectionClassMMinus = _mw.TryGetEffectiveSectionClassForSpan(
                spanIndex1Based,
                MomentSide.Negative,
                out SectionClass sectionClassMMinus,
                out string sectionClassMMinusSource);
            input.SectionClassMMinus = sectionClassMMinus;
            input.SectionClassMMinusSource = sectionClassMMinusSource;
        }

        /// <summary>
        /// If the lookup throws, Class2 is returned.
        /// </summary>
        private SectionClass GetSpanSectionClassFromMainWindow(int spanIndex1Based)
        {
            try
            {
                return _mw.GetEffectiveSectionClassForSpan(spanIndex1Based);
            }
            catch
            {
                return SectionClass.Class2;
            }
        }

        /// <summary>
        /// Looks up GetEffectiveDesignProfileForSpan by reflection, including non-public members,
        /// and calls it with the 1-based span number. A missing method, a null or non-profile
        /// result, or any exception gives globalProfile.
        /// </summary>
        private SteelProfile GetSpanProfileFromMainWindow(int spanIndex1Based, SteelProfile globalProfile)
        {
            try
            {
                var mi = _mw.GetType().GetMethod("GetEffectiveDesignProfileForSpan",
                                      System.Reflection.BindingFlags.Instance |
                                      System.Reflection.BindingFlags.Public |
                                      System.Reflection.BindingFlags.NonPublic);
                if (mi != null)
                {
                    var res = mi.Invoke(_mw, new object[] { spanIndex1Based }) as SteelProfile;
                    if (res != null) return res;
                }
            }
            catch
            {
            }

            return globalProfile;
        }

        /// <summary>
        /// Reacts to edits of a span row. Programmatic writes are skipped through
        /// _suspendAutoRefresh, and profile and cantilever changes are also checked against
        /// SuppressManualFlags. All other property changes simply mark the data dirty and refresh.
        /// </summary>
        private void SpanInput_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_suspendAutoRefresh) return;
            if (e == null || string.IsNullOrEmpty(e.PropertyName))
                return;

            // A sender that is not a SpanLtbInput still causes a refresh, but no override flags
            // are touched.
            var si = sender as SpanLtbInput;
            if (si == null)
            {
                MarkDirtyAndRefresh();
                return;
            }

            if (e.PropertyName == nameof(SpanLtbInput.ProfileOverride))
            {
                if (si.SuppressManualFlags)
                    return;

                var gp = GetGlobalProfileFallback();
                var autoEff = GetSpanProfileFromMainWindow(si.SpanIndex, gp) ?? gp;

                // Profiles are compared by Profilnr, and a missing profile counts as 0. For
                // example, automatic 42 and chosen 42 count as "back to automatic".
                int autoNr = autoEff?.Profilnr ?? 0;
                int chosenNr = si.ProfileOverride?.Profilnr ?? 0;

                // Clearing the profile reverts the row to the automatic profile and curve; both
                // suppressions keep this write from being handled again as a user edit.
                if (si.ProfileOverride == null)
                {
                    _suspendAutoRefresh = true;
                    try
                    {
                        si.SuppressManualFlags = true;
                        try
                        {
                            si.ProfileManuallyOverridden = false;
                            si.ProfileOverride = autoEff;

                            if (si.ProfileOverride != null)
                                si.BucklingCurve = DefaultCurveFromProfile(si.ProfileOverride, majorAxis: true);
                        }
                        finally { si.SuppressManualFlags = false; }
                    }
                    finally { _suspendAutoRefresh = false; }

                    MarkDirtyAndRefresh();
                    return;
                }

                // Choosing the number the main window would pick anyway is not a manual override,
                // so the row is reset to the automatic instance and its curve.
                if (autoNr != 0 && chosenNr == autoNr)
                {
                    _suspendAutoRefresh = true;
                    try
                    {
                        si.SuppressManualFlags = true;
                        try
                        {
                            si.ProfileManuallyOverridden = false;
                            si.ProfileOverride = autoEff;

                            if (si.ProfileOverride != null)
                                si.BucklingCurve = DefaultCurveFromProfile(si.ProfileOverride, majorAxis: true);
                        }
                        finally { si.SuppressManualFlags = false; }
                    }
                    finally { _suspendAutoRefresh = false; }

                    MarkDirtyAndRefresh();
                    return;
                }

                // Any other choice is recorded as manual, and the buckling curve the user may have
                // set is left unchanged.
                si.ProfileManuallyOverridden = true;
                MarkDirtyAndRefresh();
                return;
            }
            else
            if (e.PropertyName == nameof(SpanLtbInput.IsCantilever))
            {
                // A cantilever flag written by SyncSpanLtbInputs under suppression is not treated
                // as a user choice.
                if (si.SuppressManualFlags)
                    return;
                
                // bruker har valgt konsoll manuelt på denne spennet
                si.CantileverManuallyOverridden = true;

                MarkDirtyAndRefresh();
                return;
            }
            else if (e.PropertyName == nameof(SpanLtbInput.CantileverLoad))
            {
                // Changing the cantilever load also marks the cantilever setting as manual, so
                // SyncSpanLtbInputs stops resetting IsCantilever.
                if (si.SuppressManualFlags)
                    return;

                // bruker har valgt konsoll manuelt på denne spennet
                si.CantileverManuallyOverridden = true;

                MarkDirtyAndRefresh();
                return;
            }
            
            // Any other named property only marks the data dirty and refreshes.
            MarkDirtyAndRefresh();
        }

        /// <summary>
        /// Merges bursts of changes into one refresh that runs at ContextIdle priority, after
        /// pending input and layout work on the dispatcher.
        /// </summary>
        private void QueueRefreshAfterUiIdle()
        {
            if (_suspendAutoRefresh) return;
            if (_ltbRefreshQueued)
                return;

            // While this flag is set, further calls return early, so many edits before idle lead
            // to one RefreshNow.
            _ltbRefreshQueued = true;

            Dispatcher.BeginInvoke((Action)(() =>
            {
                // The flag is cleared before refreshing, so a change made during the refresh can
                // queue another pass.
                _ltbRefreshQueued = false;

                try
                {
                    // Pending cell and row edits in the grid are committed first so the refresh
                    // sees the values just typed; commit failures are ignored.
                    LtbGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    LtbGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch { }

                RefreshNow();
            }),
                DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Writes manually chosen profiles and the section class of every span to the main window,
        /// through methods found by name and argument types. This is an explicit apply: earlier
        /// dedicated profile overrides are cleared first.
        /// </summary>
        private void ApplyProfilesAndClassesToMainWindow()
        {
            if (_mw == null)
                return;

            var miStr = FindBestOverloadForArgs(_mw.GetType(), "SetDesignProfilesForAdvancedLtb",
                new[] { typeof(int), typeof(int?) });

            var miEnum = FindBestOverloadForArgs(_mw.GetType(), "SetSectionClassesForAdvancedLtb",
                new[] { typeof(int), typeof(SectionClass) });

            // If neither method exists, nothing is changed and the begin call is not made, so no
            // matching end call is needed.
            if (miStr == null && miEnum == null)
                return;

            // Any row with SpanIndex 0 marks the inputs as zero-based, and the result feeds
            // IndexForCall below.
            bool spanIndexIsZeroBased = false;
            try
            {
                // If inputs are 1-based, there will never be a SpanIndex = 0.
                if (SpanLtbInputs != null && SpanLtbInputs.Any(x => x != null && x.SpanIndex == 0))
                    spanIndexIsZeroBased = true;
            }
            catch
            {
                spanIndexIsZeroBased = false;
            }
            
            // Every path after this point reaches the end call through the finally block,
            // including the early return when there are no inputs.
            _mw.BeginAdvancedDesignMaterialApplyFromAdvancedWindow(true);

            try
            {
                if (SpanLtbInputs == null)
                    return;

                // Dette er en eksplisitt Apply-operasjon. Vi vil derfor nullstille tidligere
                // dedikerte overrides først, og deretter bare lagre det som brukeren har satt.
                _mw.ClearDesignProfilesForAdvancedLtb();

                foreach (var si in SpanLtbInputs)
                {
                    if (si == null)
                        continue;

                    int spanIndexForCall = IndexForCall(si.SpanIndex);

                    // Only manual overrides with a non-zero profile number are sent; after the
                    // clear above, every other span has no dedicated profile override.
                    if (miStr != null && si.ProfileManuallyOverridden)
                    {
                        int profilnr = 0;

                        if (si.ProfileOverride != null)
                            profilnr = si.ProfileOverride.Profilnr;

                        if (profilnr != 0)
                        {
                            // Sikrer at InvokeWithResolvedArgs finner riktig profil.
                            SetEditableProfileSilently(si.ProfileOverride);

                            try
                            {
                                // The profile number is boxed to match the second parameter's
                                // type, int? or int, because reflection does not convert between
                                // them.
                                var ps = miStr.GetParameters();
                                if (ps.Length == 2 && ps[1].ParameterType == typeof(int?))
                                    miStr.Invoke(_mw, new object[] { spanIndexForCall, (int?)profilnr });
                                else if (ps.Length == 2 && ps[1].ParameterType == typeof(int))
                                    miStr.Invoke(_mw, new object[] { spanIndexForCall, profilnr });
                                else
                                    miStr.Invoke(_mw, new object[] { spanIndexForCall, (int?)profilnr });
                            }
                            catch { }
                        }
                    }

                    // Section classes are sent for every span, whether or not its profile is
                    // manual; a failure for one span is ignored and the loop continues.
                    if (miEnum != null)
                    {
                        try
                        {
                            object sc = si.SectionClass;

                            var ps = miEnum.GetParameters();
                            if (ps.Length == 2)
                            {
                                var enumType = ps[1].ParameterType;
                                // If the target method takes another enum type, the value is
                                // converted by name, ignoring case. If parsing fails the original
                                // value is passed, and an invoke failure is caught.
                                if (enumType != null && enumType.IsEnum && sc != null && !enumType.IsInstanceOfType(sc))
                                {
                                    try { sc = Enum.Parse(enumType, sc.ToString(), true); }
                                    catch { sc = si.SectionClass; }
                                }

                                miEnum.Invoke(_mw, new object[] { spanIndexForCall, sc });
                            }
                            else
                            {
                                miEnum.Invoke(_mw, new object[] { spanIndexForCall, sc });
                            }
                        }
                        catch { }
                    }
                }
            }
            catch
            {
                // Catch any unexpected errors during the apply process to 
                // ensure the UI doesn't crash.
            }
            finally
            {
                // Use Dispatcher to reset AFTER the UI thread has finished processing the property changes from the reflection above.
                try
                {
                    // The end call and the refresh calls are posted at Background priority when
                    // the main window's dispatcher is still running; otherwise the bracket is
                    // closed at once without refreshing.
                    var dispatcher = _mw.Dispatcher;
                    if (dispatcher != null && !dispatcher.HasShutdownStarted)
                    {
                        dispatcher.BeginInvoke((Action)(() =>
                        {
                            _mw.EndAdvancedDesignMaterialApplyFromAdvancedWindow();

                            // IMPORTANT:
                            // Advanced Design ligger flere runder. Foreløpige motor-resultater må ikke
                            // bruke gammel SpanReportCache før eksplisitt Apply eller lukkevask når alt er stabilt.
                            // Uten denne ble Mpm,M0.25m,M0.5m,M0.75m,MCr en runde bakpå.
                            _mw.InvalidateSpanComputationCachesForModelChange();

                            _mw.FastRefreshForDimensioningFromMaterialDialog();
                        }),
                        System.Windows.Threading.DispatcherPriority.Background);
                    }
                    else
                    {
                        _mw.EndAdvancedDesignMaterialApplyFromAdvancedWindow();
                    }
                }
                catch
                {
                    // Fallback if dispatcher is unavailable (may happen during app shutdown).
                    try { _mw.EndAdvancedDesignMaterialApplyFromAdvancedWindow(); } catch { }
                }
            }
        }

        /// <summary>
        /// Calls the first instance method with this name whose parameters can accept the
        /// arguments. It returns false for a null target, a blank name, no matching overload, or
        /// any exception, including one thrown by the called method.
        /// </summary>
        private static bool TryInvoke(object target, string methodName, object[] args = null)
        {
            try
            {
                if (target == null || string.IsNullOrWhiteSpace(methodName))
                    return false;

                if (args == null)
                    args = new object[0];

                var mts = target.GetType().GetMethods(
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic)
                    .Where(m => string.Equals(m.Name, methodName, StringComparison.Ordinal))
                    .ToList();

                for (int mi = 0; mi < mts.Count; mi++)
                {
                    var mt = mts[mi];
                    var ps = mt.GetParameters();
                    if (ps.Length != args.Length)
                        continue;

                    bool ok = true;
                    object[] conv = new object[args.Length];

                    for (int i = 0; i < ps.Length; i++)
                    {
                        var pt = ps[i].ParameterType;
                        object v = args[i];

                        if (v == null)
                        {
                            // A null argument rules out a non-nullable value-type parameter but
                            // fits reference and Nullable parameters.
                            if (pt.IsValueType && Nullable.GetUnderlyingType(pt) == null)
                            {
                                ok = false;
                                break;
                            }
                            conv[i] = null;
                            continue;
                        }

                        if (pt.IsInstanceOfType(v))
                        {
                            conv[i] = v;
                            continue;
                        }

                        // Other values are converted to the parameter's underlying type with the
                        // invariant culture; for example, "3" for an int? parameter becomes 3, and
                        // "abc" rules the overload out.
                        var under = Nullable.GetUnderlyingType(pt) ?? pt;

                        try
                        {
                            conv[i] = Convert.ChangeType(v, under, CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            ok = false;
                            break;
                        }
                    }

                    if (!ok)
                        continue;

                    // The first overload that fits, in the order reflection returns them, is
                    // called and no others are tried.
                    mt.Invoke(target, conv);
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Recomputes everything from the current inputs. It normalizes overrides, sends the
        /// top-flange rule, builds the engine context from the span inputs and window settings, and
        /// runs the engine. It then applies per-span state and reloads the design rows, section
        /// properties and pending LTB rows.
        /// </summary>
        private void RefreshNow()
        {
            try
            {
                NormalizeSpanInputOverrides();

                // A failure to send the top-flange rule is ignored so the computation still runs.
                try { _mw.UpdateAdvancedDesignTopFlangeRule(TopFlangeRestrained_SaggingNoLTB); } catch { }

                // The step is read once and used both in the engine settings and in the status
                // text, so the two always match.
                double stepMeters = GetStationStepMetersForCompute();

                var inputs = BuildEngineSpanInputs();

                var ctx = _mw.BuildAdvancedDesignContext(inputs, new FemBeam.AdvancedDesign.AdvancedDesignSettings
                {
                    CombinationSetName = SelectedCombinationSet,
                    SelectedSpan = SelectedSpan,
                    TopFlangeRestrainedSaggingNoLtb = TopFlangeRestrained_SaggingNoLTB,
                    RowMode = UseStationRows
                        ? FemBeam.AdvancedDesign.AdvancedDesignRowMode.Stations
                        : FemBeam.AdvancedDesign.AdvancedDesignRowMode.GoverningRows,
                    StationStep_m = stepMeters,
                    IncludeSolverNodesAsStations = IncludeSolverNodesAsStations,
                    IncludeCriticalStations = IncludeCriticalStations
                });

                var engine = new FemBeam.AdvancedDesign.AdvancedDesignEngine();
                var result = engine.Compute(ctx);
                _lastEngineResult = result;

                // Apply synchronous spannvis fra samme bevegelsemotor som tabellene.
                // Ingen gammel _previewResults-cache og ingen frittstående Mcr-fallback.
                ApplyComputedSpanState(result.SpanComputedStates);

                LoadDesignRowsFromEngineResult(result);
                LoadSectionPropsFromEngineResult(result);
                // A null LTB row list from the engine is stored as an empty list.
                _pendingLtbPayload = result.LtbRows ?? new List<AdvancedDesignLtbRow>();

                // The prefix describes the row mode; for example, a 0.25 m step gives "Station
                // rows, step=0.25 m. " and 1.0 gives "step=1 m".
                StatusText =
                    (UseStationRows
                        ? "Station rows, step=" + stepMeters.ToString("0.###", CultureInfo.InvariantCulture) + " m. "
                        : "Governing rows. ")
                    + (result.StatusText ?? string.Empty);
            }
            catch (Exception ex)
            {
                // On any error the previous results and grids are cleared rather than left stale,
                // and the message is shown in the status text.
                _lastEngineResult = null;
                _pendingLtbPayload = new List<AdvancedDesignLtbRow>();

                DesignRows.Clear();
                RebuildDesignGridFilterOptions();
                SectionPropsRows.Clear();

                StatusText = "Advanced design error: " + ex.Message;
            }
        }
    }
}
