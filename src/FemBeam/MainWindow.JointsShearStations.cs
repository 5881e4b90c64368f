/*
 * Converts stored HATT and Oppsveist profile dimensions into compact profile strings for the
 * connector, and checks that a connector is usable before any handoff. Handles the load-case
 * selectors on the Loads tab and saves user preferences. The largest part supplies the Joints tab
 * with shear stations. It builds one Advanced Design input per span, reads the current Advanced
 * Design settings through reflection with fixed defaults, and runs the engine in station-row mode.
 * It then reads each result row by member name, turns local X into global X, and keeps the largest
 * absolute V_Ed for each X. The reflection helpers return defaults or false when a member is
 * missing or unreadable, so an absent member never stops the extraction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using FemBeam.AdvancedDesign;
using FemBeam.BeamGeometry;
using FemBeam.Connectors.Catalog;
using FemBeam.CoreModel;
using FemBeam.Design;
using static FemBeam.Design.Eurocode3;
using static FemBeam.Design.LateralTorsionalBuckling;
using FemBeam.Licensing;
using FemBeam.Views;

namespace FemBeam
{
    /// <summary>
    /// Interaction logic for the MainWindow portion of the application.
    /// </summary>
    public partial class MainWindow : Window, FemBeam.Design.IJointsShearProvider, System.ComponentModel.INotifyPropertyChanged
    {
        // ============================================================
        // Temporary Tekla handoff for HATT / Oppsveist profiles.
        //
        // Intentional policy: only write back profile data to Tekla.
        // Do NOT create or overwrite connections, clips, bolts, or operations here.
        // ============================================================

        private bool TryBuildTeklaHsqProfileFromHatt(
            SteelProfile p,
            out string teklaProfile,
            out string err)
        {
            // The outputs are set first, so every early false return leaves an empty profile
            // string and a message in err.
            teklaProfile = string.Empty;
            err = null;

            if (p == null)
            {
                err = "HATT profile is null.";
                return false;
            }

            // Each required dimension must be present, finite and strictly positive. The first
            // field that fails returns false with err naming that field, and later fields are not
            // checked.
            double h;
            if (!TryGetPositiveMm(p.H_mm, "H_mm", out h, out err))
                return false;

            double ts1;
            if (!TryGetPositiveMm(p.Ts1_mm, "Ts1_mm", out ts1, out err))
                return false;

            double ts2;
            if (!TryGetPositiveMm(p.Ts2_mm, "Ts2_mm", out ts2, out err))
                return false;

            double bt;
            if (!TryGetPositiveMm(p.Bt_mm, "Bt_mm", out bt, out err))
                return false;

            double tt;
            if (!TryGetPositiveMm(p.Ttf_mm, "Ttf_mm", out tt, out err))
                return false;

            double tb;
            if (!TryGetPositiveMm(p.Tbf_mm, "Tbf_mm", out tb, out err))
                return false;

            double bb;
            // A positive Bb_mm is used as it is. Otherwise the bottom width is derived as Bt + C1
            // + C2, where C1 and C2 must be present but may be zero; for example Bt 200, C1 50 and
            // C2 50 give Bb 300.
            if (p.Bb_mm.HasValue && p.Bb_mm.Value > 0.0)
            {
                bb = p.Bb_mm.Value;
            }
            else
            {
                double c1, c2;
                if (!TryGetNonNegativeMm(p.C1_mm, "C1_mm", out c1, out err)) return false;
                if (!TryGetNonNegativeMm(p.C2_mm, "C2_mm", out c2, out err)) return false;
                bb = bt + c1 + c2;
            }

            if (bb <= 0.0)
            {
                err = "Could not derive Bb_mm for HATT -> HSQ conversion.";
                return false;
            }

            // Temporary Tekla-native form:
            // HSQ<H>*<Ts1>[*<Ts2>]-<Ttf>*<Bt>-<Tbf>*<Bb>
            string tube = Math.Abs(ts1 - ts2) <= 1e-9
                ? FormatMm(ts1)
                : FormatMm(ts1) + "*" + FormatMm(ts2);

            // The tube part holds a single wall thickness when Ts1 and Ts2 agree within 1e-9,
            // otherwise both joined by "*". For example, H 500, Ts1 = Ts2 = 10, Ttf 20, Bt 200,
            // Tbf 15 and Bb 300 give HSQ500*10-20*200-15*300.
            teklaProfile =
                "HSQ" + FormatMm(h) + "*" + tube +
                "-" + FormatMm(tt) + "*" + FormatMm(bt) +
                "-" + FormatMm(tb) + "*" + FormatMm(bb);

            return true;
        }

        /// <summary>
        /// Builds the HK form from the Opp_ fields. H, Tw, T and B must be positive, and C may be
        /// zero. For example, H 600, Tw 10, T 20, B 300 and C 0 give HK600-10-20*300-0. This form
        /// reads the flange thickness from Opp_T_mm, while the HI form reads it from Opp_Tf_mm.
        /// </summary>
        private bool TryBuildTeklaHkProfileFromOppsveist(
            SteelProfile p,
            out string teklaProfile,
            out string err)
        {
            teklaProfile = string.Empty;
            err = null;

            if (p == null)
            {
                err = "Oppsveist HK profile is null.";
                return false;
            }

            double h;
            if (!TryGetPositiveMm(p.Opp_H_mm, "Opp_H_mm", out h, out err))
                return false;

            double tw;
            if (!TryGetPositiveMm(p.Opp_Tw_mm, "Opp_Tw_mm", out tw, out err))
                return false;

            double tf;
            if (!TryGetPositiveMm(p.Opp_T_mm, "Opp_T_mm", out tf, out err))
                return false;

            double b;
            if (!TryGetPositiveMm(p.Opp_B_mm, "Opp_B_mm", out b, out err))
                return false;

            double tu;
            // Opp_C_mm only has to be non-negative; it becomes the trailing value after the last
            // "-".
            if (!TryGetNonNegativeMm(p.Opp_C_mm, "Opp_C_mm", out tu, out err))
                return false;

            // Temporary Tekla-native welded HK syntax:
            // HK<H>-<Tw>-<Tf>*<B>-<Tu>
            teklaProfile =
                "HK" + FormatMm(h) +
                "-" + FormatMm(tw) +
                "-" + FormatMm(tf) +
                "*" + FormatMm(b) +
                "-" + FormatMm(tu);

            return true;
        }

        /// <summary>
        /// Builds the HI form from four strictly positive Opp_ fields and has no trailing C value.
        /// For example, H 600, Tw 10, Tf 20 and B 300 give HI600-10-20*300.
        /// </summary>
        private bool TryBuildTeklaHiProfileFromOppsveist(
            SteelProfile p,
            out string teklaProfile,
            out string err)
        {
            teklaProfile = string.Empty;
            err = null;

            if (p == null)
            {
                err = "Oppsveist I profile is null.";
                return false;
            }

            double h;
            if (!TryGetPositiveMm(p.Opp_H_mm, "Opp_H_mm", out h, out err))
                return false;

            double tw;
            if (!TryGetPositiveMm(p.Opp_Tw_mm, "Opp_Tw_mm", out tw, out err))
                return false;

            double tf;
            if (!TryGetPositiveMm(p.Opp_Tf_mm, "Opp_Tf_mm", out tf, out err))
                return false;

            double b;
            if (!TryGetPositiveMm(p.Opp_B_mm, "Opp_B_mm", out b, out err))
                return false;

            // Temporary Tekla-native welded I syntax:
            // HI<H>-<Tw>-<Tf>*<B>
            teklaProfile =
                "HI" + FormatMm(h) +
                "-" + FormatMm(tw) +
                "-" + FormatMm(tf) +
                "*" + FormatMm(b);

            return true;
        }

        /// <summary>
        /// Shared validator for required dimensions. A null value is reported as missing. NaN,
        /// infinity, zero and negative values are reported as invalid, with the value written in
        /// invariant culture. mm already holds the rejected value when false is returned after the
        /// null check.
        /// </summary>
        private bool TryGetPositiveMm(
            double? value,
            string fieldName,
            out double mm,
            out string err)
        {
            mm = 0.0;
            err = null;

            if (!value.HasValue)
            {
                err = "Missing required field: " + fieldName + ".";
                return false;
            }

            mm = value.Value;
            if (double.IsNaN(mm) || double.IsInfinity(mm) || mm <= 0.0)
            {
                err = "Invalid value for " + fieldName + ": " + mm.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same checks as TryGetPositiveMm, except that zero is accepted; only values below zero,
        /// NaN and infinity are rejected.
        /// </summary>
        private bool TryGetNonNegativeMm(
            double? value,
            string fieldName,
            out double mm,
            out string err)
        {
            mm = 0.0;
            err = null;

            if (!value.HasValue)
            {
                err = "Missing required field: " + fieldName + ".";
                return false;
            }

            mm = value.Value;
            if (double.IsNaN(mm) || double.IsInfinity(mm) || mm < 0.0)
            {
                err = "Invalid value for " + fieldName + ": " + mm.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when a connector status is obtained and its CanUse is set. Without a
        /// targetVersion it asks for the preferred connector. With a targetVersion it asks for that
        /// version under the current signed licence status. In every other case it informs the user
        /// and returns false.
        /// </summary>
        private bool EnsureTeklaConnectorAvailable(string action, string targetVersion = null)
        {
            ConnectorStatusSnapshot status;
            try
            {
                status = string.IsNullOrWhiteSpace(targetVersion)
                    ? ConnectorCatalogService.GetPreferredTeklaConnector()
                    : ConnectorCatalogService.GetPreferredConnector(
                        "tekla",
                        targetVersion,
                        SignedLicenseManager.GetStatus());
            }
            catch (Exception ex)
            {
                // Failing to read the connector installation is shown as an error box, using the
                // action text or a generic phrase, and the operation is refused.
                System.Windows.MessageBox.Show(
                    this,
                    (string.IsNullOrWhiteSpace(action) ? "This Tekla operation" : action) +
                    " is not available because FemBeam could not read the connector installation.\n\n" +
                    ex.Message,
                    "Tekla Connector",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
                return false;
            }

            if (status != null && status.CanUse)
                return true;

            // A status object supplies its own blocking text. A null status falls back to a
            // generic sentence built from the action.
            string message = status != null
                ? status.BuildBlockingMessage(action)
                : (string.IsNullOrWhiteSpace(action) ? "This Tekla operation" : action) + " is not available because connector status could not be determined.";

            var answer = System.Windows.MessageBox.Show(
                this,
                message + "\n\nOpen Connectors and diagnostics?",
                "Tekla Connector",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Exclamation);

            // The diagnostics window opens modally on Yes. The method still returns false
            // afterwards, so the caller never continues in the same call.
            if (answer == System.Windows.MessageBoxResult.Yes)
            {
                var win = new ConnectorStatusWindow { Owner = this };
                win.ShowDialog();
            }

            return false;
        }

        /// <summary>
        /// Menu handler; all the work happens in PushCurrentProfileBackToTekla.
        /// </summary>
        private void FilePushProfileBackToTekla_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            PushCurrentProfileBackToTekla();
        }

        /// <summary>
        /// Writes the preferences payload as indented JSON, replacing any existing file at
        /// PrefsPath. Any exception is swallowed, so a failed save leaves the old file or no file
        /// and the refresh goes on.
        /// </summary>
        private void SaveUserPrefsSafe()
        {
            try
            {
                // The folder is created first so that the write does not fail when the preferences
                // folder does not exist yet.
                System.IO.Directory.CreateDirectory(
                    System.IO.Path.GetDirectoryName(PrefsPath));

                var payload = Newtonsoft.Json.Linq.JObject.FromObject(CreateUserPrefsPayload());

                System.IO.File.WriteAllText(
                    PrefsPath,
                    payload.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            catch
            {
                // Saving preferences should not crash the main model refresh.
            }
        }

        /// <summary>
        /// Responds to the user picking a load case on the Loads tab by setting the active case
        /// key, refreshing the filtered load list and sketches, and recalculating when auto update
        /// is on.
        /// </summary>
        private void ActiveCaseCombo_LoadsTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Set while the case/combination selectors are being synchronised in code, so that
            // programmatic selection changes do not re-enter this handler.
            if (_isSyncingCaseCombSelectors)
                return;

            // With nothing selected, the active key is cleared and the views are redrawn, but no
            // recalculation is requested.
            if (ActiveCaseCombo_LoadsTab.SelectedIndex < 0)
            {
                _activeCaseKey = string.Empty;
                ApplyLoadsFilterNowOrDefer();
                RedrawBeamSketch();
                Redraw(false);
                return;
            }

            string key = (ActiveCaseCombo_LoadsTab.SelectedValue as string ?? "").Trim();

            // A blank value and the "All" entry, compared case-insensitively, return early and
            // leave the previous active key unchanged.
            if (string.IsNullOrWhiteSpace(key))
                return;

            if (string.Equals(key, "All", StringComparison.OrdinalIgnoreCase))
                return;

            _activeCaseKey = key;

            // Choosing one specific case switches off the show-all option so that the filter shows
            // that case only.
            if (ShowAllLoadsCheckBox?.IsChecked == true)
                ShowAllLoadsCheckBox.IsChecked = false;

            ApplyLoadsFilterNowOrDefer();
            RedrawBeamSketch();
            Redraw(false);

            // Recalculation is requested only when auto update is ticked. Otherwise the views show
            // the filter change without new results.
            if (AutoUpdateCheckBox?.IsChecked == true)
                RequestAutoRecalc();
        }

        /// <summary>
        /// Reads the pattern from the active case combo's selected value, maps it to a LoadType,
        /// and assigns that type to every load case whose key has the same pattern. The combo
        /// selection and ActiveLoadType are then reapplied and the views redrawn.
        /// </summary>
        private void CaseTypeCombo_LoadsTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ActiveCaseCombo_LoadsTab == null)
                return;

            string pattern = ActiveCaseCombo_LoadsTab.SelectedValue as string;
            if (string.IsNullOrWhiteSpace(pattern))
                return;

            LoadType selectedType = LoadTypeFromPatternKey(pattern);

            // sourcePattern starts as pattern and is replaced by the combo's selected value when
            // that value is not blank. Only if both are blank does it fall back to the pattern of
            // the active case key.
            string sourcePattern = pattern;

            if (ActiveCaseCombo_LoadsTab != null)
            {
                string selectedPattern = ActiveCaseCombo_LoadsTab.SelectedValue as string;

                if (!string.IsNullOrWhiteSpace(selectedPattern))
                    sourcePattern = selectedPattern;
            }

            if (string.IsNullOrWhiteSpace(sourcePattern))
                sourcePattern = PatternOf(_activeCaseKey);

            // Null entries are skipped, and pattern matching ignores case. For example, all cases
            // whose key yields the same pattern as the selection receive the new type together.
            for (int i = 0; i < _cases.Count; i++)
            {
                LoadCase lc = _cases[i];
                if (lc == null)
                    continue;

                if (string.Equals(PatternOf(lc.Key), sourcePattern, StringComparison.OrdinalIgnoreCase))
                    lc.Type = selectedType;
            }

            // The combo is reselected and ActiveLoadType is set before the refresh, so the redrawn
            // views use the chosen pattern.
            if (ActiveCaseCombo_LoadsTab != null)
                ActiveCaseCombo_LoadsTab.SelectedValue = pattern;

            ActiveLoadType = pattern;
            RefreshLoadViews();
            RedrawBeamSketch();
            Redraw(false);
        }

        // ------------------------------------------------------------
        // Joints shear provider.
        //
        // Provides global-X interface shear stations to the Joints tab using the same
        // Advanced Design engine that fills the Advanced Design table.
        //
        // This deliberately does NOT read the solver envelope directly.
        // For every design station the Joints sheet receives the governing V_Ed
        // from Advanced Design (current Advanced Design combination settings).
        // ------------------------------------------------------------

        /// <summary>
        /// Interface used by Joints.cs. Keep as public so refreshing the sheet can ask
        /// MainWindow for the global X locations of all analysed/designed stations.
        /// </summary>
        public bool TryGetJointsShearStations(out List<JointsShearStation> stations, out string error)
        {
            // The outputs are initialised first, so every failure path returns an empty, non-null
            // list together with an error message.
            stations = new List<JointsShearStation>();
            error = null;

            try
            {
                // Without at least one span length there is nothing to evaluate, and the method
                // stops with an explanatory error.
                List<double> spans = GetSpanLengths_ForAdvancedDesign();
                if (spans == null || spans.Count == 0)
                {
                    error = "No span lengths were available for joint shear extraction.";
                    return false;
                }

                List<AdvancedDesignSpanInput> inputs = BuildJointsAdvancedDesignSpanInputs(spans);
                if (inputs == null || inputs.Count == 0)
                {
                    error = "Could not build Advanced Design span inputs for joint shear extraction.";
                    return false;
                }

                string combinationSetName;
                double stationStepM;
                bool includeSolverNodes;
                bool includeCriticalStations;
                bool topFlangeRestrained;

                // The combination set, station step and station options come from the Advanced
                // Design settings cache when it can be read, otherwise from fixed defaults.
                ReadJointsAdvancedDesignSettingsCache(
                    out combinationSetName,
                    out stationStepM,
                    out includeSolverNodes,
                    out includeCriticalStations,
                    out topFlangeRestrained);

                // SelectedSpan "All" with StationRows mode asks the engine for one row per station
                // across every span, rather than a single summary row.
                AdvancedDesignSettings settings = new AdvancedDesignSettings
                {
                    CombinationSetName = combinationSetName,
                    SelectedSpan = "All",
                    TopFlangeRestrainedSaggingNoLtb = topFlangeRestrained,
                    RowMode = AdvancedDesignRowMode.StationRows,
                    StationStep_m = stationStepM,
                    IncludeSolverNodesAsStations = includeSolverNodes,
                    IncludeCriticalStations = includeCriticalStations
                };

                AdvancedDesignContext context = BuildAdvancedDesignContext(inputs, settings);
                if (context == null)
                {
                    error = "BuildAdvancedDesignContext returned null.";
                    return false;
                }

                AdvancedDesignEngine engine = new AdvancedDesignEngine();
                // A null result or null DesignRows counts as failure. An empty row list is allowed
                // here and is reported after collapsing instead.
                AdvancedDesignComputeResult result = engine.Compute(context);
                if (result == null || result.DesignRows == null)
                {
                    error = "Advanced Design engine returned no design rows.";
                    return false;
                }

                List<JointsShearStation> raw = new List<JointsShearStation>();
                // The global profile is looked up once, and span profiles are cached in
                // profilesBySpan, so the reflection-based lookup runs at most once per span.
                SteelProfile globalProfile = GetJointsGlobalProfileFallback();
                Dictionary<int, SteelProfile> profilesBySpan = new Dictionary<int, SteelProfile>();

                // Rows are read by member name because they arrive as plain objects. A row is
                // skipped when VEd_kN or its X position is missing, unconvertible or not finite.
                foreach (object rowObj in result.DesignRows)
                {
                    if (rowObj == null)
                        continue;

                    double vEd;
                    if (!TryReadJointsDoubleMember(rowObj, "VEd_kN", out vEd))
                        continue;

                    if (!IsJointsFinite(vEd))
                        continue;

                    double xGlobal;
                    if (!TryReadAdvancedDesignRowGlobalX(rowObj, spans, out xGlobal))
                        continue;

                    if (!IsJointsFinite(xGlobal))
                        continue;

                    string combinationName = ReadJointsStringMember(rowObj, "CombinationName");
                    string governing = ReadJointsStringMember(rowObj, "Governing");
                    int? stationNo = ReadJointsNullableIntMember(rowObj, "StationNo");
                    // A missing SpanIndex reads as 0, which selects the global profile and
                    // produces the label prefix "analysis".
                    int spanIndex = ReadJointsIntMemberOrDefault(rowObj, "SpanIndex", 0);

                    SteelProfile profile = null;
                    if (spanIndex > 0)
                    {
                        if (!profilesBySpan.TryGetValue(spanIndex, out profile))
                        {
                            profile = GetJointsProfileForSpan(spanIndex, globalProfile) ?? globalProfile;
                            profilesBySpan[spanIndex] = profile;
                        }
                    }
                    else
                    {
                        profile = globalProfile;
                    }

                    // Builds a readable label such as "span 2, station 5, V" from the span index,
                    // station number and governing text.
                    string stationLabel = BuildJointsStationLabel(spanIndex, stationNo, governing);

                    raw.Add(new JointsShearStation
                    {
                        X_m = xGlobal,
                        VEd_kN = vEd,
                        SpanIndex = spanIndex,
                        Profile = profile,
                        CombinationName = combinationName,
                        StationLabel = stationLabel,
                        SourceLabel = "Advanced Design StationRows"
                    });
                }

                // Keep one station per global X, using the controlling Advanced Design VEd.
                // This gives the Joints sheet one shear check per interface location while
                // still allowing multiple spans to contribute distinct X locations.
                stations = CollapseJointsStationsToMaxAbsShearPerX(raw);

                // This is reached when every row was skipped or the engine produced no rows. The
                // message points the user at running the design and at the combination set.
                if (stations.Count == 0)
                {
                    error =
                        "Advanced Design produced no valid shear stations. " +
                        "Run analysis/design first and check that ULS/ALS combinations exist.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the lookups, reflection or the engine becomes a false return
                // with its message, and stations is reset to an empty list.
                error = "Could not get shear stations from Advanced Design engine: " + ex.Message;
                stations = new List<JointsShearStation>();
                return false;
            }
        }

        // ------------------------------------------------------------
        // Build Advanced Design inputs, mirroring the user's current Advanced Design flow
        // ------------------------------------------------------------

        private List<AdvancedDesignSpanInput> BuildJointsAdvancedDesignSpanInputs(List<double> spans)
        {
            // A null span list gives an empty input list, which the caller reports as a failure.
            List<AdvancedDesignSpanInput> result = new List<AdvancedDesignSpanInput>();
            if (spans == null)
                return result;

            SteelProfile globalProfile = GetJointsGlobalProfileFallback();

            // Span numbers are 1-based. A span whose length is not finite or not positive is
            // skipped, so the result may be shorter than spans while each entry keeps its original
            // SpanIndex.
            for (int spanNo = 1; spanNo <= spans.Count; spanNo++)
            {
                double L = spans[spanNo - 1];
                if (!IsJointsFinite(L) || L <= 0.0)
                    continue;

                // The per-span profile lookup already falls back to the global profile, and the ??
                // covers a null returned from it.
                SteelProfile profile = GetJointsProfileForSpan(spanNo, globalProfile) ?? globalProfile;

                SectionClass returnClass;
                SectionClass hoggingClass;
                string returnClassSource;
                string hoggingClassSource;
                // The sagging (castellated) class is stored as the M+ class and the hogging (web
                // opening) class as the M− class. The has-flags record whether each class was
                // found, alongside its source text.
                bool hasReturn = TryGetEffectiveSectionClassForSpan(
                    spanNo,
                    MomentSide.SaggingCastellated,
                    out returnClass,
                    out returnClassSource);

                bool hasHogging = TryGetEffectiveSectionClassForSpan(
                    spanNo,
                    MomentSide.HoggingWebOpening,
                    out hoggingClass,
                    out hoggingClassSource);

                SteelMaterial material = GetEffectiveMaterialForSpan(spanNo);
                // DesignFy_MPa is passed as the fallback yield strength when the span has no more
                // specific value.
                double fy = GetEffectiveFykForSpan(spanNo, profile, DesignFy_MPa);

                // Apart from the geometry, material and class data, each input uses fixed
                // defaults. These are: E 210000 MPa and G 81000 MPa fallbacks, no segments or
                // restraint text, no cantilever, kLTB and kw of 1, load applied at the top flange
                // with zero offsets, and an effective buckling length of max(MinScale, L).
                result.Add(new AdvancedDesignSpanInput
                {
                    SpanIndex = spanNo,
                    Profilnr = profile == null ? (int?)null : profile.Profilnr,
                    ProfileName = profile == null ? null : profile.Profile,

                    MaterialName = material == null ? null : material.Name,
                    MaterialSource = IsExplicitMaterialAssignmentForSpan(spanNo)
                        ? "Explicit span material"
                        : "Project default material",
                    Fy_MPa = fy,
                    E_MPa = GetEffectiveMaterialE_MPaForSpan(spanNo, 210000.0),
                    G_MPa = GetEffectiveMaterialG_MPaForSpan(spanNo, 81000.0),

                    SectionClass = GetEffectiveSectionClassForSpan(spanNo),

                    HasSectionClassMPlus = hasReturn,
                    SectionClassMPlus = returnClass,
                    SectionClassMPlusSource = returnClassSource,

                    HasSectionClassMMinus = hasHogging,
                    SectionClassMMinus = hoggingClass,
                    SectionClassMMinusSource = hoggingClassSource,

                    BucklingCurve = GetJointsDefaultBucklingCurve(profile),

                    Lspan_m = L,
                    Lb_m = null,
                    LbManuallyOverridden = false,
                    LbEff_m = Math.Max(MinScale, L),

                    UseSegments = false,
                    Segs = 0,
                    RestraintsRelText = "",

                    IsCantilever = false,
                    CantileverManuallyOverridden = false,
                    CantileverLoad = null,

                    EditMaterialEG = false,

                    kLTB = 1.0,
                    kw = 1.0,
                    PsiLT = null,

                    PsiOverride = null,
                    C1Used = null,
                    C2Used = null,
                    C3Used = null,
                    C1Override = null,
                    C2Override = null,
                    C3Override = null,

                    LoadPoint = "TopFlange",
                    Zg_mm = 0.0,
                    Zj_mm = 0.0
                });
            }

            return result;
        }

        /// <summary>
        /// Fills the settings with defaults and then overlays every value that can be read from the
        /// Advanced Design settings cache object. The station step is validated at the end, so it
        /// is always finite and above 1e-9.
        /// </summary>
        private void ReadJointsAdvancedDesignSettingsCache(
            out string combinationSetName,
            out double stationStep_m,
            out bool includeSolverNodes,
            out bool includeCriticalStations,
            out bool topFlangeRestrained)
        {
            // Defaults: combination set "ULS/ALS only", 0.5 m station step, and both solver nodes
            // and critical stations included.
            combinationSetName = "ULS/ALS only";
            stationStep_m = 0.5;
            includeSolverNodes = true;
            includeCriticalStations = true;

            // A failing read of the top-flange restraint option falls back to restrained (true).
            try
            {
                topFlangeRestrained = AdvancedDesignTopFlangeRestrainedSaggingNoLtb;
            }
            catch
            {
                topFlangeRestrained = true;
            }

            object cache = null;

            try
            {
                // The cache method is found by name on the runtime type, including non-public
                // members, and only a parameterless method is invoked. If it is absent, throws or
                // returns null, the defaults stand.
                MethodInfo method =
                    GetType().GetMethod(
                        "GetAdvancedDesignComputeSettingsCache",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (method != null && method.GetParameters().Length == 0)
                    cache = method.Invoke(this, null);
            }
            catch
            {
                cache = null;
            }

            if (cache == null)
                return;

            string name = ReadJointsStringMember(cache, "CombinationSetName");
            if (!string.IsNullOrWhiteSpace(name))
                combinationSetName = name.Trim();

            double step;
            // The step is kept only when the cache text parses in invariant culture to a value
            // above 1e-9; otherwise 0.5 m stays.
            string stepText = ReadJointsStringMember(cache, "StationStepText");
            if (TryParseJointsInvariant(stepText, out step) && step > 1e-9)
                stationStep_m = step;

            bool boolValue;
            // Each boolean overrides its default only when the cache member exists and reads as a
            // bool or as "true"/"false" text.
            if (TryReadJointsBoolMember(cache, "IncludeSolverNodesAsStations", out boolValue))
                includeSolverNodes = boolValue;

            if (TryReadJointsBoolMember(cache, "IncludeCriticalStations", out boolValue))
                includeCriticalStations = boolValue;

            if (TryReadJointsBoolMember(cache, "TopFlangeRestrainedSaggingNoLtb", out boolValue))
                topFlangeRestrained = boolValue;

            if (!IsJointsFinite(stationStep_m) || stationStep_m <= 1e-9)
                stationStep_m = 0.5;
        }

        /// <summary>
        /// Resolves a span's profile in three steps. It first tries a one-argument
        /// GetEffectiveDesignProfileForSpan found by reflection, then the SpanProfiles table joined
        /// to SteelProfiles by Profilnr, and finally the given global profile. An exception in
        /// either lookup moves on to the next step.
        /// </summary>
        private SteelProfile GetJointsProfileForSpan(int spanIndex, SteelProfile globalProfile)
        {
            try
            {
                MethodInfo method =
                    GetType().GetMethod(
                        "GetEffectiveDesignProfileForSpan",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                // Only a method taking exactly one parameter is invoked, with spanIndex as its
                // argument. A null result or a non-SteelProfile result falls through to the table
                // lookup.
                if (method != null && method.GetParameters().Length == 1)
                {
                    SteelProfile p = method.Invoke(this, new object[] { spanIndex }) as SteelProfile;
                    if (p != null)
                        return p;
                }
            }
            catch
            {
                // Fall through to table-based lookup.
            }

            try
            {
                if (SpanProfiles != null && SteelProfiles != null)
                {
                    // The first row for the span that has a Profilnr is used, and it is matched to
                    // the first catalogue profile with the same number.
                    SpanProfileRow row = SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == spanIndex);
                    if (row != null && row.Profilnr.HasValue)
                    {
                        int profilnr = row.Profilnr.Value;
                        SteelProfile p = SteelProfiles.FirstOrDefault(x => x != null && x.Profilnr == profilnr);
                        if (p != null)
                            return p;
                    }
                }
            }
            catch
            {
                // Fall through to global fallback.
            }

            return globalProfile;
        }

        /// <summary>
        /// Picks a fallback profile in this order: ActiveSpanProfile, then SelectedProfileDesign,
        /// both read by member name, then the first non-null entry in SteelProfiles. It returns
        /// null when all three give nothing.
        /// </summary>
        private SteelProfile GetJointsGlobalProfileFallback()
        {
            try
            {
                SteelProfile active = TryGetJointsObjectMember(this, "ActiveSpanProfile") as SteelProfile;
                if (active != null)
                    return active;
            }
            catch
            {
                // ignore
            }

            try
            {
                SteelProfile selected = TryGetJointsObjectMember(this, "SelectedProfileDesign") as SteelProfile;
                if (selected != null)
                    return selected;
            }
            catch
            {
                // ignore
            }

            try
            {
                if (SteelProfiles != null)
                    return SteelProfiles.FirstOrDefault(p => p != null);
            }
            catch
            {
                // ignore
            }

            return null;
        }

        /// <summary>
        /// Returns the span's effective section class, or Class4 when that lookup throws.
        /// </summary>
        private SectionClass GetJointsSectionClassForSpan(int spanIndex)
        {
            try
            {
                return GetEffectiveSectionClassForSpan(spanIndex);
            }
            catch
            {
                return SectionClass.Class4;
            }
        }

        /// <summary>
        /// Returns buckling curve b for every profile, including null.
        /// </summary>
        private static BucklingCurve GetJointsDefaultBucklingCurve(SteelProfile profile)
        {
            return BucklingCurve.b;
        }

        /// <summary>
        /// Prefers XGlobal_m. Otherwise it adds XLocal_m to the summed lengths of all earlier
        /// spans. For example, spans 6, 8 and 5 m with span 3 and XLocal 2 m give 6 + 8 + 2 = 16 m.
        /// A missing SpanIndex counts as 1, meaning no offset, and the sum stops at the number of
        /// known spans.
        /// </summary>
        private static bool TryReadAdvancedDesignRowGlobalX(object row, List<double> spans, out double x_m)
        {
            x_m = 0.0;

            double xGlobal;
            if (TryReadJointsDoubleMember(row, "XGlobal_m", out xGlobal))
            {
                x_m = xGlobal;
                return true;
            }

            double xLocal;
            if (!TryReadJointsDoubleMember(row, "XLocal_m", out xLocal))
                return false;

            int spanIndex = ReadJointsIntMemberOrDefault(row, "SpanIndex", 1);
            double offset = 0.0;

            if (spans != null && spanIndex > 1)
            {
                int upper = Math.Min(spanIndex - 1, spans.Count);
                for (int i = 0; i < upper; i++)
                    offset += spans[i];
            }

            x_m = offset + xLocal;
            return true;
        }

        /// <summary>
        /// Keeps one station per X and returns them sorted by ascending X. X is rounded to six
        /// decimals to form the key, so for example 3.0000001 m and 3.0000004 m share the key "3".
        /// Between stations with V_Ed of −120 and 95 kN, the −120 entry wins with its sign kept.
        /// Ties keep the first station seen. Kept entries are copied with null texts replaced by
        /// defaults.
        /// </summary>
        private static List<JointsShearStation> CollapseJointsStationsToMaxAbsShearPerX(IEnumerable<JointsShearStation> source)
        {
            Dictionary<string, JointsShearStation> best =
                new Dictionary<string, JointsShearStation>(StringComparer.OrdinalIgnoreCase);

            if (source != null)
            {
                foreach (JointsShearStation st in source)
                {
                    if (st == null)
                        continue;

                    if (!IsJointsFinite(st.X_m) || !IsJointsFinite(st.VEd_kN))
                        continue;

                    string key = Math.Round(st.X_m, 6).ToString("0.######", CultureInfo.InvariantCulture);

                    JointsShearStation current;
                    if (!best.TryGetValue(key, out current) || Math.Abs(st.VEd_kN) > Math.Abs(current.VEd_kN))
                    {
                        best[key] = new JointsShearStation
                        {
                            X_m = st.X_m,
                            VEd_kN = st.VEd_kN,
                            SpanIndex = st.SpanIndex,
                            Profile = st.Profile,
                            CombinationName = st.CombinationName ?? "",
                            StationLabel = st.StationLabel ?? "",
                            SourceLabel = st.SourceLabel ?? "Advanced Design"
                        };
                    }
                }
            }

            List<JointsShearStation> result = best.Values.ToList();
            result.Sort(delegate(JointsShearStation a, JointsShearStation b)
            {
                return a.X_m.CompareTo(b.X_m);
            });

            return result;
        }

        /// <summary>
        /// Starts with "span N", or "analysis" when spanIndex is 0 or less, then appends the
        /// station number and the trimmed governing text when present.
        /// </summary>
        private static string BuildJointsStationLabel(int spanIndex, int? stationNo, string governing)
        {
            string label = spanIndex > 0
                ? "span " + spanIndex.ToString(CultureInfo.InvariantCulture)
                : "analysis";

            if (stationNo.HasValue)
                label += ", station " + stationNo.Value.ToString(CultureInfo.InvariantCulture);

            if (!string.IsNullOrWhiteSpace(governing))
                label += ", " + governing.Trim();

            return label;
        }

        // ------------------------------------------------------------
        // Safe reflection helpers
        // ------------------------------------------------------------

        private static object TryGetJointsObjectMember(object obj, string name)
        {
            // A null object or a blank name yields null rather than an exception.
            if (obj == null || string.IsNullOrWhiteSpace(name))
                return null;

            // Only instance members are searched, public or not, so static members with the same
            // name are not found.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type t = obj.GetType();

            // A property wins over a field with the same name, and indexed properties are ignored.
            // An exception thrown by a getter reaches the caller, and every caller in this class
            // catches it.
            PropertyInfo property = t.GetProperty(name, flags);
            if (property != null && property.GetIndexParameters().Length == 0)
                return property.GetValue(obj, null);

            FieldInfo field = t.GetField(name, flags);
            if (field != null)
                return field.GetValue(obj);

            return null;
        }

        /// <summary>
        /// Missing members, null values and read failures all give an empty string, so callers only
        /// need to check for blank text.
        /// </summary>
        private static string ReadJointsStringMember(object obj, string name)
        {
            try
            {
                object value = TryGetJointsObjectMember(obj, name);
                return value == null
                    ? ""
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Conversion is handled by TryConvertJointsToDouble. Any exception, including one from the
        /// member read, gives false with value 0.
        /// </summary>
        private static bool TryReadJointsDoubleMember(object obj, string name, out double value)
        {
            value = 0.0;
            try
            {
                object raw = TryGetJointsObjectMember(obj, name);
                return TryConvertJointsToDouble(raw, out value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Substitutes the fallback whenever the nullable reader gives null, including when the
        /// member is absent or unparsable.
        /// </summary>
        private static int ReadJointsIntMemberOrDefault(object obj, string name, int fallback)
        {
            int? value = ReadJointsNullableIntMember(obj, name);
            return value.HasValue ? value.Value : fallback;
        }

        /// <summary>
        /// Integral values are converted directly. A long outside the int range throws in the
        /// checked cast and ends as null. Other values go through invariant text and integer-only
        /// parsing, so a double 7.0 (text "7") gives 7 while 7.5 gives null.
        /// </summary>
        private static int? ReadJointsNullableIntMember(object obj, string name)
        {
            try
            {
                object raw = TryGetJointsObjectMember(obj, name);
                if (raw == null)
                    return null;

                if (raw is int) return (int)raw;
                if (raw is long) return checked((int)(long)raw);
                if (raw is short) return (int)(short)raw;
                if (raw is byte) return (int)(byte)raw;

                string text = Convert.ToString(raw, CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(text))
                    return null;

                int parsed;
                if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    return parsed;
            }
            catch
            {
                // Return fallback handling below.
            }

            return null;
        }

        /// <summary>
        /// True is returned only when a value was actually read: either a boxed bool, or text that
        /// bool.TryParse accepts regardless of case, such as "True" or "false". Every other case
        /// returns false with value false.
        /// </summary>
        private static bool TryReadJointsBoolMember(object obj, string name, out bool value)
        {
            value = false;

            try
            {
                object raw = TryGetJointsObjectMember(obj, name);
                if (raw == null)
                    return false;

                if (raw is bool)
                {
                    value = (bool)raw;
                    return true;
                }

                string text = Convert.ToString(raw, CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(text))
                    return false;

                bool b;
                if (bool.TryParse(text.Trim(), out b))
                {
                    value = b;
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }
    }
}
