/*
 * Keeps the main window's advanced-design caches, picks and runs the beam solver, queues UI
 * refreshes and turns span hinge settings into solver inputs. Snapshots computed elsewhere take
 * missing dialog values from the cached span LTB inputs, and compute settings are stored and
 * handed out as copies. SolveBeamWithSelectedSolver sends the load case to the Euler-Bernoulli or
 * Timoshenko solver, and on the Timoshenko path it builds per-element shear areas from span or
 * startup profiles first. Refresh work goes through the WPF Dispatcher with flags that stop
 * duplicate queueing, and hinge positions come from span lengths plus per-span offsets before they
 * are mapped to interior solver nodes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using FemBeam.Solver;
using FemBeam.Views;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider, INotifyPropertyChanged
    {
        private static void CopyRawLtbDialogStateIfMissing(
            AdvancedDesignSpanLtbInputSnapshot target,
            AdvancedDesignSpanLtbInputSnapshot source)
        {
            // With either snapshot null there is nothing to merge, so the call does nothing.
            if (target == null || source == null)
                return;

            if (!target.HasSectionClassMPlus && source.HasSectionClassMPlus)
            {
                target.HasSectionClassMPlus = true;
                target.SectionClassMPlus = source.SectionClassMPlus;
                target.SectionClassMPlusSource = source.SectionClassMPlusSource;
            }

            if (!target.HasSectionClassMMinus && source.HasSectionClassMMinus)
            {
                target.HasSectionClassMMinus = true;
                target.SectionClassMMinus = source.SectionClassMMinus;
                target.SectionClassMMinusSource = source.SectionClassMMinusSource;
            }

            if (string.IsNullOrWhiteSpace(target.CFactorMethod))
                target.CFactorMethod = source.CFactorMethod;

            if (string.IsNullOrWhiteSpace(target.DefaultC2Mode))
                target.DefaultC2Mode = source.DefaultC2Mode;

            if (!target.PsiRaw.HasValue && source.PsiRaw.HasValue)
                target.PsiRaw = source.PsiRaw;

            if (!target.ManualC1.HasValue && source.ManualC1.HasValue)
                target.ManualC1 = source.ManualC1;

            if (!target.ManualC2.HasValue && source.ManualC2.HasValue)
                target.ManualC2 = source.ManualC2;

            if (!target.ManualC3.HasValue && source.ManualC3.HasValue)
                target.ManualC3 = source.ManualC3;

            if (!target.AnnexIMomentsManuallyOverridden && source.AnnexIMomentsManuallyOverridden)
                target.AnnexIMomentsManuallyOverridden = true;

            if (!target.MmaxSigned_kNm.HasValue && source.MmaxSigned_kNm.HasValue)
                target.MmaxSigned_kNm = source.MmaxSigned_kNm;

            if (!target.M025_kNm.HasValue && source.M025_kNm.HasValue)
                target.M025_kNm = source.M025_kNm;

            if (!target.M05_kNm.HasValue && source.M05_kNm.HasValue)
                target.M05_kNm = source.M05_kNm;

            if (!target.M075_kNm.HasValue && source.M075_kNm.HasValue)
                target.M075_kNm = source.M075_kNm;
        }

        /// <summary>
        /// Fills missing dialog state on freshly computed span snapshots from the currently cached
        /// span LTB inputs. The items are changed in place, so the returned list holds the same
        /// snapshot objects as computed, minus any null entries.
        /// </summary>
        private List<AdvancedDesignSpanLtbInputSnapshot> MergeRawLtbDialogStateIntoComputedSnapshots(
            IList<AdvancedDesignSpanLtbInputSnapshot> computed)
        {
            // A null input gives an empty list, never null.
            List<AdvancedDesignSpanLtbInputSnapshot> result = new List<AdvancedDesignSpanLtbInputSnapshot>();
            if (computed == null)
                return result;

            // If the cache holds several entries for one SpanIndex, only the first is used. For
            // example, cached spans 0, 1, 1 give a dictionary with keys 0 and 1, taken from the
            // first and second entries.
            Dictionary<int, AdvancedDesignSpanLtbInputSnapshot> cachedBySpan =
                (GetAdvancedDesignSpanLtbInputsCache() ?? new List<AdvancedDesignSpanLtbInputSnapshot>())
                    .Where(x => x != null)
                    .GroupBy(x => x.SpanIndex)
                    .ToDictionary(g => g.Key, g => g.First());

            for (int i = 0; i < computed.Count; i++)
            {
                AdvancedDesignSpanLtbInputSnapshot item = computed[i];
                if (item == null)
                    continue;

                AdvancedDesignSpanLtbInputSnapshot cached;
                // A computed span with no cached counterpart is added unchanged.
                if (cachedBySpan.TryGetValue(item.SpanIndex, out cached))
                    CopyRawLtbDialogStateIfMissing(item, cached);

                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Parses a station step with the invariant culture and rejects anything that is not a
        /// usable positive length. For example, "0.25" gives 0.25, while "abc", "0", "-1" and
        /// "1e-12" all return fallback.
        /// </summary>
        private static double ParseStationStepTextOrDefault(string text, double fallback)
        {
            double value;
            if (!double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                value = fallback;

            // The 1e-9 floor also catches tiny positive steps, which would otherwise produce an
            // enormous number of stations.
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 1e-9)
                value = fallback;

            return value;
        }

        /// <summary>
        /// Stores the settings and passes the top-flange sagging rule on. Any exception is
        /// swallowed, so a caller pushing settings is never interrupted.
        /// </summary>
        public void PushAdvancedDesignComputeSettings(AdvancedDesignComputeSettingsSnapshot settings)
        {
            try
            {
                UpdateAdvancedDesignComputeSettingsCache(settings);

                // A null settings object still resets the cache to defaults, but the top-flange
                // rule is left as it was.
                if (settings != null)
                    UpdateAdvancedDesignTopFlangeRule(settings.TopFlangeRestrainedSaggingNoLtb);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores a normalized copy rather than the caller's object, so later edits to settings do
        /// not reach the cache. Blank text fields are replaced by defaults and other text is
        /// trimmed.
        /// </summary>
        public void UpdateAdvancedDesignComputeSettingsCache(AdvancedDesignComputeSettingsSnapshot settings)
        {
            if (settings == null)
            {
                // Null resets the cache to a default snapshot, so the getter below never sees null
                // after this call.
                _advancedDesignComputeSettingsCache = new AdvancedDesignComputeSettingsSnapshot();
                return;
            }

            _advancedDesignComputeSettingsCache = new AdvancedDesignComputeSettingsSnapshot
            {
                CombinationSetName = string.IsNullOrWhiteSpace(settings.CombinationSetName)
                    ? "ULS/ALS only"
                    : settings.CombinationSetName.Trim(),
                SelectedSpan = string.IsNullOrWhiteSpace(settings.SelectedSpan)
                    ? "All"
                    : settings.SelectedSpan.Trim(),
                UseStationRows = settings.UseStationRows,
                StationStepText = string.IsNullOrWhiteSpace(settings.StationStepText)
                    ? "0.5"
                    : settings.StationStepText.Trim(),
                IncludeSolverNodesAsStations = settings.IncludeSolverNodesAsStations,
                IncludeCriticalStations = settings.IncludeCriticalStations,
                TopFlangeRestrainedSaggingNoLtb = settings.TopFlangeRestrainedSaggingNoLtb
            };
        }

        /// <summary>
        /// Returns a new copy on every call, so callers can change the result without affecting the
        /// cache. If the cache is null, the copy is taken from a default snapshot.
        /// </summary>
        public AdvancedDesignComputeSettingsSnapshot GetAdvancedDesignComputeSettingsCache()
        {
            AdvancedDesignComputeSettingsSnapshot source = _advancedDesignComputeSettingsCache
                ?? new AdvancedDesignComputeSettingsSnapshot();

            return new AdvancedDesignComputeSettingsSnapshot
            {
                CombinationSetName = source.CombinationSetName,
                SelectedSpan = source.SelectedSpan,
                UseStationRows = source.UseStationRows,
                StationStepText = source.StationStepText,
                IncludeSolverNodesAsStations = source.IncludeSolverNodesAsStations,
                IncludeCriticalStations = source.IncludeCriticalStations,
                TopFlangeRestrainedSaggingNoLtb = source.TopFlangeRestrainedSaggingNoLtb
            };
        }

        /// <summary>
        /// Replaces both report caches and stamps the current UTC time. Both lists are cleared
        /// first, so passing null empties the matching cache instead of keeping its old contents.
        /// </summary>
        public void UpdateAdvancedDesignReportCache(
            List<AdvancedDesignReportRow> rows,
            List<AdvancedDesignSpanLtbInputSnapshot> spanInputs)
        {
            _advancedDesignReportRowsCache.Clear();
            if (rows != null)
                _advancedDesignReportRowsCache.AddRange(rows);

            _advancedDesignSpanLtbInputsCache.Clear();
            if (spanInputs != null)
                _advancedDesignSpanLtbInputsCache.AddRange(spanInputs);

            _advancedDesignCacheUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the backing list itself, not a copy. Later Update or Set calls therefore change
        /// what earlier callers hold.
        /// </summary>
        public IReadOnlyList<AdvancedDesignReportRow> GetAdvancedDesignReportRowsCache()
        {
            return _advancedDesignReportRowsCache;
        }

        /// <summary>
        /// Also returns the live backing list. MergeRawLtbDialogStateIntoComputedSnapshots reads it
        /// through this method.
        /// </summary>
        public IReadOnlyList<AdvancedDesignSpanLtbInputSnapshot> GetAdvancedDesignSpanLtbInputsCache()
        {
            return _advancedDesignSpanLtbInputsCache;
        }

        public DateTime GetAdvancedDesignReportCacheUtc()
        {
            return _advancedDesignCacheUtc;
        }

        /// <summary>
        /// True when either cache has at least one entry, so a cache with LTB inputs but no report
        /// rows still counts.
        /// </summary>
        public bool HasAdvancedDesignReportCache()
        {
            return (_advancedDesignReportRowsCache != null && _advancedDesignReportRowsCache.Count > 0)
                || (_advancedDesignSpanLtbInputsCache != null && _advancedDesignSpanLtbInputsCache.Count > 0);
        }

        /// <summary>
        /// Alternate name that returns the same span LTB cache.
        /// </summary>
        public IReadOnlyList<AdvancedDesignSpanLtbInputSnapshot> GetAdvancedDesignLtbInputsCache()
        {
            return GetAdvancedDesignSpanLtbInputsCache();
        }

        /// <summary>
        /// Alternate name that returns the same timestamp as GetAdvancedDesignReportCacheUtc.
        /// </summary>
        public DateTime GetAdvancedDesignCacheTimestampUtc()
        {
            return GetAdvancedDesignReportCacheUtc();
        }

        /// <summary>
        /// Unlike UpdateAdvancedDesignReportCache, this leaves the LTB inputs and the timestamp
        /// untouched. Callers that restore a cache should also call
        /// SetAdvancedDesignCacheTimestampUtc.
        /// </summary>
        public void SetAdvancedDesignReportRowsCache(List<AdvancedDesignReportRow> rows)
        {
            _advancedDesignReportRowsCache.Clear();
            if (rows != null)
                _advancedDesignReportRowsCache.AddRange(rows);
        }

        public void SetAdvancedDesignLtbInputsCache(List<AdvancedDesignSpanLtbInputSnapshot> spanInputs)
        {
            _advancedDesignSpanLtbInputsCache.Clear();
            if (spanInputs != null)
                _advancedDesignSpanLtbInputsCache.AddRange(spanInputs);
        }

        /// <summary>
        /// Normalizes the stored time to Utc kind.
        /// </summary>
        public void SetAdvancedDesignCacheTimestampUtc(DateTime utc)
        {
            // A Local time is shifted to UTC. An Unspecified time keeps its clock value and is
            // only relabelled as UTC, which assumes it was already UTC.
            if (utc.Kind == DateTimeKind.Local)
                utc = utc.ToUniversalTime();

            if (utc.Kind == DateTimeKind.Unspecified)
                utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);

            _advancedDesignCacheUtc = utc;
        }

        /// <summary>
        /// Index 1 of the combo box selects Timoshenko. Any other index, including -1 for no
        /// selection or a combo box not yet created, gives Euler-Bernoulli.
        /// </summary>
        private FemBeam.Solver.BeamSolverOption SelectedBeamSolverOption
        {
            get
            {
                return (BeamSolverComboBox != null && BeamSolverComboBox.SelectedIndex == 1)
                    ? FemBeam.Solver.BeamSolverOption.Timoshenko
                    : FemBeam.Solver.BeamSolverOption.EulerBernoulli;
            }
        }

        public string CurrentBeamSolverDisplayName
        {
            get
            {
                return (SelectedBeamSolverOption == FemBeam.Solver.BeamSolverOption.Timoshenko)
                    ? "Timoshenko (bending + shear deformation)"
                    : "Euler-Bernoulli (bending deformation)";
            }
        }

        /// <summary>
        /// Shows the shear-area note from the last Timoshenko solve, or a generic note when none
        /// has been recorded yet.
        /// </summary>
        private void RefreshBeamSolverDescription()
        {
            if (BeamSolverDescriptionTextBlock == null)
                return;

            if (SelectedBeamSolverOption == FemBeam.Solver.BeamSolverOption.Timoshenko)
            {
                // The 0.30 in the generic text matches the E / 2.6 used for G in
                // SolveBeamWithSelectedSolver, since 2(1 + 0.30) = 2.6.
                string shearInfo = string.IsNullOrWhiteSpace(_lastTimoshenkoShearAreaInfo)
                    ? "Uses G = E / [2(1 + 0.30)] and the section's Az shear area for each span."
                    : _lastTimoshenkoShearAreaInfo;
                BeamSolverDescriptionTextBlock.Text = "Includes bending and elastic shear deformation. " + shearInfo;
            }
            else
            {
                BeamSolverDescriptionTextBlock.Text = "Existing solver. Includes bending deformation and neglects shear deformation.";
            }
        }

        /// <summary>
        /// Opens the solver dialog with the current choice. The combo box is changed only when the
        /// dialog returns true, and the selection-changed handler then does the invalidation and
        /// recalculation.
        /// </summary>
        private void OpenSolverSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SolverSettingsWindow(SelectedBeamSolverOption == FemBeam.Solver.BeamSolverOption.Timoshenko);
            dlg.Owner = this;
            bool? result = dlg.ShowDialog();
            if (!(result.HasValue && result.Value))
                return;

            if (BeamSolverComboBox != null)
                BeamSolverComboBox.SelectedIndex = dlg.UseTimoshenko ? 1 : 0;
        }

        /// <summary>
        /// Clears the stored shear note and updates the description and the bound display name on
        /// every change, including during startup.
        /// </summary>
        private void BeamSolverComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _lastTimoshenkoShearAreaInfo = string.Empty;
            RefreshBeamSolverDescription();
            Raise("CurrentBeamSolverDisplayName");

            // While the window is loading, initializing, applying a project snapshot or
            // suppressing design updates, only the text is refreshed. Results are not invalidated
            // and nothing is recalculated.
            if (!IsLoaded || _uiInitializing || _isApplyingProjectSnapshot || _suppressDesignAutoUpdate)
                return;

            // The displayed results were produced by the previous solver, so they are flagged as
            // no longer current.
            _analysisResultsCurrentForManualDisplay = false;

            // Each side effect is in its own try block, so one failure does not stop the later
            // steps from running.
            try { InvalidateEnvelopeCache(); } catch { }
            try { MarkDesignDirty(false); } catch { }
            try
            {
                SaveUserPrefsSafe();
            }
            catch { }
            // With auto-update on, a recalculation is requested. Otherwise only a redraw is done,
            // and the old results stay flagged as stale.
            if (AutoUpdateCheckBox?.IsChecked == true)
            {
                try { RequestAutoRecalc(true); } catch { }
            }
            else
            {
                // 해석 수행과 무관하게 솔버만 별도 화면상에 도식화를 표현한다.
                try { Redraw(false); } catch { }
            }
        }

        /// <summary>
        /// Runs the chosen solver on one load case. The Euler-Bernoulli path does not use spans.
        /// The Timoshenko path also needs per-element shear areas and G, and it records a note on
        /// where the shear areas came from.
        /// </summary>
        private FemBeam.CoreModel.BeamResult SolveBeamWithSelectedSolver(
            IList<double> spans,
            double L1,
            double L2,
            double E_kNpm2,
            double[] Ielem_m4,
            double P_kN,
            double q1_kNpm,
            double q2_kNpm,
            double[] nodeX,
            List<FemBeam.CoreModel.PointLoad> pointLoads,
            List<FemBeam.CoreModel.DistLoad> distLoads,
            FemBeam.CoreModel.BeamBoundary boundary,
            System.Collections.Generic.IList<int> hingeNodes)
        {
            if (SelectedBeamSolverOption == FemBeam.Solver.BeamSolverOption.EulerBernoulli)
            {
                // The Timoshenko note is cleared so the description does not show data left over
                // from a previous solve.
                _lastTimoshenkoShearAreaInfo = string.Empty;
                RefreshBeamSolverDescription();
                return FemBeam.Solver.BeamSolver.SolveBeam(
                    L1, L2, E_kNpm2, Ielem_m4,
                    P_kN, q1_kNpm, q2_kNpm,
                    nodeX, pointLoads, distLoads, boundary, hingeNodes);
            }

            string shearAreaInfo;
            List<double> spanShearAreas;
            try
            {
                // Startup recovery keeps Timoshenko selectable even if SpanProfiles
                // is still being rebuilt from a restored project.
                try { EnsureStartupSpanProfilesHaveValidSection(); } catch { }
                // Only InvalidOperationException is caught below. Other exception types propagate
                // to the caller.
                spanShearAreas = GetSpanShearArea_m2_WithFallback(spans, out shearAreaInfo);
            }
            catch (InvalidOperationException ex)
            {
                // If no startup profile can supply a shear area either, the solve falls back to
                // Euler-Bernoulli even though Timoshenko is selected.
                if (!TryBuildStartupFallbackShearAreas(spans, out spanShearAreas, out shearAreaInfo))
                {
                    _lastTimoshenkoShearAreaInfo = string.Empty;
                    RefreshBeamSolverDescription();
                    return FemBeam.Solver.BeamSolver.SolveBeam(
                        L1, L2, E_kNpm2, Ielem_m4,
                        P_kN, q1_kNpm, q2_kNpm,
                        nodeX, pointLoads, distLoads, boundary, hingeNodes);
                }
                // The exception message is appended so the description shows why the fallback was
                // used.
                shearAreaInfo = shearAreaInfo + " " + ex.Message;
            }

            // Span shear areas are spread onto elements by position, then scaled per span using
            // the same E passed to the solver.
            double[] Ashear_m2 = BuildElementShearArea_m2(nodeX, spans, spanShearAreas);
            Ashear_m2 = ApplySpanMaterialStiffnessScaling(nodeX, spans, Ashear_m2, E_kNpm2);
            // G = E / [2(1 + ν)] with ν = 0.30 gives E / 2.6. For example, E = 210e6 kN/m² gives G
            // ≈ 80.77e6 kN/m².
            double G_kNpm2 = E_kNpm2 / 2.6;
            _lastTimoshenkoShearAreaInfo = shearAreaInfo;
            RefreshBeamSolverDescription();

            return FemBeam.Solver.TimoshenkoBeamSolver.SolveBeam(
                L1, L2, E_kNpm2, G_kNpm2, Ielem_m4, Ashear_m2,
                P_kN, q1_kNpm, q2_kNpm,
                nodeX, pointLoads, distLoads, boundary, hingeNodes);
        }
        /// <summary>
        /// Builds one shear area per span from a single startup profile. It is used when span
        /// sections cannot yet supply their own values.
        /// </summary>
        private bool TryBuildStartupFallbackShearAreas(IList<double> spans, out List<double> spanShearAreas, out string shearAreaInfo)
        {
            spanShearAreas = null;
            shearAreaInfo = string.Empty;

            if (spans == null || spans.Count == 0)
                return false;

            // The startup default profile is tried first and the selected design profile second.
            // Exceptions from either lookup are ignored.
            SteelProfile source = null;
            try { source = FindStartupDefaultProfile(); }
            catch { }

            if (source == null)
            {
                try { source = SelectedProfileDesign; }
                catch { }
            }

            if (!IsStartupAnalysisSafeProfile(source))
                return false;

            // Takes the largest of the area values the profile provides. For example, Az = 0.004
            // and Ay = 0.006 give 0.006.
            double az = 0.0;
            if (source.Az_m2.HasValue)
                az = Math.Max(az, source.Az_m2.Value);
            if (source.Ay_m2.HasValue)
                az = Math.Max(az, source.Ay_m2.Value);
            if (source.Ax_m2.HasValue)
                az = Math.Max(az, source.Ax_m2.Value);

            // A profile with no positive area gives no fallback, and the caller then falls back to
            // Euler-Bernoulli.
            if (az <= 1e-12)
                return false;

            // Every span gets the same area, so the list length matches spans.Count.
            spanShearAreas = new List<double>();
            for (int i = 0; i < spans.Count; i++)
                spanShearAreas.Add(az);

            string profileName = string.IsNullOrWhiteSpace(source.Profile) ? "default section" : source.Profile;
            shearAreaInfo = "Startup fallback: using shear area from " + profileName + " until span sections are fully initialized.";
            return true;
        }

        /// <summary>
        /// Marks a refresh as pending and queues at most one dispatcher callback. While
        /// _recalcAndDesignRefreshQueued stays true, further calls only set the pending flag.
        /// </summary>
        public void RequestRecalcAndDesignRefresh()
        {
            _pendingRecalcAndDesignRefresh = true;

            if (_recalcAndDesignRefreshQueued)
                return;

            _recalcAndDesignRefreshQueued = true;
            Dispatcher.BeginInvoke(new Action(DrainPendingRecalcAndDesignRefreshCore), DispatcherPriority.Background);
        }

        /// <summary>
        /// Queues the LTB publish chain at ApplicationIdle, so it runs after input and rendering
        /// work. The steps are called by name in a fixed order: caches, LTB, reporting, ULS table,
        /// apply, summary.
        /// </summary>
        private void ScheduleAdvancedDesignLtbPublishToUls(bool forceDiagrams)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        TryInvokeMethod(this, "RefreshAdvancedDesignCachesFromMainWindowState", null);
                        TryInvokeMethod(this, "EnsureAdvancedDesignLtbLiveNow", null);
                        TryInvokeMethod(this, "TryPushAdvancedDesignReportingCaches", null);
                        TryInvokeMethod(this, "UpdateDesignUls_PerSpanProfiles", null);
                        TryInvokeMethod(this, "ApplyAdvancedDesignLtbToCurrentUlsTable_NoSolve", null);
                        TryInvokeMethod(this, "RefreshAfterAdvancedDesignApply", null);
                        TryInvokeMethod(this, "UpdateDesignSummaryBox", null);

                        // Diagrams are redrawn only on request, after all the publish steps.
                        if (forceDiagrams)
                        {
                            try { RedrawBeamSketch(); } catch { }
                            try { Redraw(true); } catch { }
                        }
                    }
                    catch
                    {
                        // 화면 갱신만 수행한다. 이미 제출 가능한 해석 단계의 성공 처리를 흔들지 않는다.
                    }
                }), DispatcherPriority.ApplicationIdle);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Queues one full startup pass. The flag blocks a second queue until the callback starts.
        /// </summary>
        private void QueueStartupFullRefresh()
        {
            if (_startupFullRefreshQueued)
                return;

            _startupFullRefreshQueued = true;

            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    // The flag is cleared at the start of the callback, so a call made during the
                    // refresh can queue another pass.
                    _startupFullRefreshQueued = false;

                    // Pending grid edits are committed first, so span lengths read below include
                    // the user's latest input.
                    try { TryCommitAllGridsEdits_NoThrow(); } catch { }

                    bool hasSpans = false;
                    try
                    {
                        List<double> startupSpans = GetSpanLengths();
                        if (startupSpans != null)
                        {
                            for (int i = 0; i < startupSpans.Count; i++)
                            {
                                if (startupSpans[i] > 1e-9)
                                {
                                    hasSpans = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }

                    // With no span longer than 1e-9, no calculation is run and only the sketch and
                    // diagrams are redrawn.
                    if (!hasSpans)
                    {
                        try { RedrawBeamSketch(); } catch { }
                        try { Redraw(true); } catch { }
                        return;
                    }

                    // Calculation, design, LTB and publish run in this order because each step
                    // uses the results of the one before it.
                    try { CalculateButton_Click(this, new RoutedEventArgs()); } catch { }
                    try { UpdateDesignAnalysis(false); } catch { }
                    try { QueueEnsureAdvancedDesignLtbLive(forceDiagrams: true); } catch { }
                    ScheduleAdvancedDesignLtbPublishToUls(forceDiagrams: true);

                    // This is queued at the same ApplicationIdle priority after the publish
                    // callback, so the dispatcher runs it after that callback.
                    Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            try { UpdateDesignSummaryBox(); } catch { }
                            try { RedrawBeamSketch(); } catch { }
                            try { Redraw(true); } catch { }
                        }),
                        DispatcherPriority.ApplicationIdle);
                }),
                DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Checks the span rows first and the parsed span lengths second. Either source with one
        /// span longer than 1e-9 is enough, and a parse failure counts as no spans.
        /// </summary>
        private bool HasUsableSpansForCalculation()
        {
            if (_spans != null)
            {
                for (int i = 0; i < _spans.Count; i++)
                {
                    SpanItem si = _spans[i];
                    if (si != null && si.Length > 1e-9)
                        return true;
                }
            }

            try
            {
                List<double> spansNow = GetSpanLengths();
                if (spansNow != null)
                {
                    for (int i = 0; i < spansNow.Count; i++)
                    {
                        if (spansNow[i] > 1e-9)
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Calculation is blocked during UI initialization, suppressed design updates and project
        /// snapshot loading, or when no span has a usable length.
        /// </summary>
        private bool ShouldBlockCalculationNow()
        {
            return _uiInitializing
                || _suppressDesignAutoUpdate
                || _isApplyingProjectSnapshot
                || !HasUsableSpansForCalculation();
        }

        /// <summary>
        /// Largest absolute end shear over all elements, using both ends of each element. A null
        /// result or null element array gives 0.
        /// </summary>
        private static double GetMaxAbsShear(FemBeam.CoreModel.BeamResult res)
        {
            double m = 0.0;
            FemBeam.CoreModel.ElementForces[] el = res?.Elements;

            if (el == null)
                return 0.0;

            for (int i = 0; i < el.Length; i++)
            {
                var e = el[i];
                double a1 = Math.Abs(e.V1);
                double a2 = Math.Abs(e.V2);

                if (a1 > m)
                    m = a1;
                if (a2 > m)
                    m = a2;
            }
            return m;
        }

        /// <summary>
        /// Largest absolute deflection over the whole beam, multiplied by 1000. For example,
        /// -0.0125 gives 12.5.
        /// </summary>
        private static double GetMaxAbsDeflectionMm(FemBeam.CoreModel.BeamResult res)
        {
            if (res == null)
                return 0.0;

            // Timoshenko results are searched with their own method across the full node range. If
            // that search fails, the result is 0 rather than falling back to the generic search.
            if (TimoshenkoBeamSolver.IsTimoshenkoResult(res) &&
                res.NodeX != null && res.NodeX.Length >= 2)
            {
                double xWorst, yWorst;
                if (TimoshenkoBeamSolver.TryFindMaxAbsDeflection(
                        res,
                        res.NodeX[0], res.NodeX[res.NodeX.Length - 1],
                        out xWorst, out yWorst))
                {
                    return Math.Abs(yWorst) * 1000.0;
                }

                return 0.0;
            }

            return Math.Abs(FindMaxDeflection(res).Item2) * 1000.0;
        }

        /// <summary>
        /// Chooses the in-range deflection search by result type. A failed Timoshenko search
        /// returns (xStart, 0.0).
        /// </summary>
        private (double worstX, double worstY) FindMaxAbsDeflectionInRangeCompatible(FemBeam.CoreModel.BeamResult res, double xStart, double xEnd)
        {
            if (!TimoshenkoBeamSolver.IsTimoshenkoResult(res))
                return FindMaxAbsDeflectionInRange(res, xStart, xEnd);

            double x, y;
            if (TimoshenkoBeamSolver.TryFindMaxAbsDeflection(res, xStart, xEnd, out x, out y))
                return (x, y);

            return (xStart, 0.0);
        }

        /// <summary>
        /// Puts hinges exactly at span ends without offsets. Only the first min(_spans.Count,
        /// spans.Count) spans are used. A hinge at the end of span i and one at the start of span
        /// i+1 give the same x twice.
        /// </summary>
        private List<double> BuildHingeXFromSpans(List<double> spans)
        {
            List<double> hingeX = new List<double>();
            if (_spans == null || spans == null)
                return hingeX;

            int n = Math.Min(_spans.Count, spans.Count);
            if (n <= 0)
                return hingeX;

            double x = 0.0;
            for (int i = 0; i < n; i++)
            {
                double x0 = x;
                double L = spans[i];
                double x1 = x + L;

                if (_spans[i].StartHinge) hingeX.Add(x0);
                if (_spans[i].EndHinge) hingeX.Add(x1);

                x = x1;
            }

            return hingeX;
        }

        /// <summary>
        /// Maps hinge positions to solver node indices. Positions are clamped to [0, Ltot], and
        /// hinges that land on the first or last node are dropped, so only interior nodes become
        /// hinges. The set removes duplicates, for example when two hinges map to the same node.
        /// </summary>
        private List<int> BuildHingeNodesFromHingeX(double[] nodeX, List<double> hingeX, double Ltot)
        {
            HashSet<int> hingeNodeSet = new HashSet<int>();

            if (nodeX == null || nodeX.Length < 2 || hingeX == null || hingeX.Count == 0)
                return hingeNodeSet.ToList();

            int lastNodeIndex = nodeX.Length - 1;

            for (int ih = 0; ih < hingeX.Count; ih++)
            {
                double xh = hingeX[ih];
                if (xh < 0.0) xh = 0.0;
                if (xh > Ltot) xh = Ltot;

                int node = FindNodeIndexAtX(nodeX, xh);
                if (node > 0 && node < lastNodeIndex)
                    hingeNodeSet.Add(node);
            }

            return hingeNodeSet.ToList();
        }
        /// <summary>
        /// Computes hinge x positions along the beam from per-span hinge offsets. Start offsets are
        /// measured from the span start and end offsets from the span end. Each result is kept at
        /// least HingeMinClearance_m inside its span. For example, a 6 m span starting at 10 m with
        /// an end offset of 1.5 gives x = 14.5.
        /// </summary>
        private List<double> BuildHingeXFromSpans_WithOffsets(List<double> spans, out bool anyClamped, out string clampMessage)
        {
            anyClamped = false;
            clampMessage = null;

            List<double> hingeX = new List<double>();
            if (spans == null || spans.Count == 0) return hingeX;

            // UI SpanProfiles 기준으로 오프셋을 적용한다.
            if (_spans == null || _spans.Count == 0) return hingeX;

            int clampedCount = 0;
            int clampedSpanCount = 0;

            double spanStart = 0.0;

            for (int i = 0; i < spans.Count && i < _spans.Count; i++)
            {
                double Li = spans[i];

                // Zero-length spans add nothing to spanStart. They are still skipped explicitly so
                // they never reach the offset logic.
                if (Li <= 1e-12)
                {
                    spanStart += Li;
                    continue;
                }

                // Spans up to 20 mm still advance spanStart, so hinges on later spans stay at the
                // correct positions.
                if (Li <= 2e-2)
                {
                    // 20 mm 이하 초단경간(지점판 포함)은 힌지 위치 계산 대상에서 제외한다.
                    spanStart += Li;
                    continue;
                }

                SpanItem si = _spans[i];

                bool spanClamped = false;

                if (si.StartHinge)
                {
                    bool clamped;
                    // Offsets outside the span are clamped and the clamp is counted. anyClamped is
                    // reported to the caller.
                    double off0 = ClampHingeOffset_m(si.StartHingeOffset_m, Li, out clamped);
                    if (clamped) { anyClamped = true; clampedCount++; spanClamped = true; }

                    double x0 = spanStart + off0;
                    // Even an offset of 0 puts the hinge HingeMinClearance_m inside the span, not
                    // on the support.
                    x0 = Math.Max(spanStart + HingeMinClearance_m, Math.Min(spanStart + Li - HingeMinClearance_m, x0));
                    hingeX.Add(x0);
                }

                if (si.EndHinge)
                {
                    bool clamped;
                    double off1 = ClampHingeOffset_m(si.EndHingeOffset_m, Li, out clamped);
                    if (clamped) { anyClamped = true; clampedCount++; spanClamped = true; }

                    double x1 = (spanStart + Li) - off1;
                    x1 = Math.Max(spanStart + HingeMinClearance_m, Math.Min(spanStart + Li - HingeMinClearance_m, x1));
                    hingeX.Add(x1);
                }

                if (spanClamped) clampedSpanCount++;

                spanStart += Li;
            }

            // 중복 제거
            hingeX.Sort();
            // Walks backwards so that RemoveAt does not shift entries that have not been checked
            // yet. Sorted positions within 1e-6 of each other are merged into one.
            for (int i = hingeX.Count - 1; i >= 1; i--)
            {
                if (Math.Abs(hingeX[i] - hingeX[i - 1]) <= 1e-6)
                    hingeX.RemoveAt(i);
            }

            if (anyClamped)
            {
                clampMessage = "Hinge distance was outside the span (negative or longer than span). It was interpreted as 0 or L. (0 and L are allowed and shown in the UI.)";
            }

            return hingeX;
        }

        /// <summary>
        /// Same positions without clamp reporting, for callers that do not show messages.
        /// </summary>
        private List<double> BuildHingeXFromSpans_WithOffsets_Silent(List<double> spans)
        {
            bool changed;
            string _;
            return BuildHingeXFromSpans_WithOffsets(spans, out changed, out _);
        }

        /// <summary>
        /// Writes clamped hinge offsets back into the SpanProfiles rows, so the UI shows the values
        /// that are used. Returns whether any row was changed, and returns false on any exception.
        /// </summary>
        private bool ClampHingeOffsetsInUi(bool showMessage)
        {
            try
            {
                List<double> spans = GetSpanLengths();
                if (spans == null || spans.Count == 0) return false;
                if (SpanProfiles == null || SpanProfiles.Count == 0) return false;

                bool changed = false;
                bool anyClamped = false;

                int n = Math.Min(spans.Count, SpanProfiles.Count);
                for (int i = 0; i < n; i++)
                {
                    double L = spans[i];
                    // Spans of zero length are skipped, so their offsets are left as entered.
                    if (L <= 1e-12)
                        continue;

                    SpanProfileRow r = SpanProfiles[i];
                    if (r == null) continue;

                    if (r.StartHinge)
                    {
                        double cur = r.StartHingeOffset_m;
                        double v = cur;

                        // Negative values become 0 and values beyond L become L. For example, with
                        // L = 5, an offset of 7 becomes 5 and -0.2 becomes 0.
                        if (double.IsNaN(v) || double.IsInfinity(v)) { v = 0.0; anyClamped = true; }
                        if (v < 0.0) { v = 0.0; anyClamped = true; }
                        if (v > L) { v = L; anyClamped = true; }

                        // Only real changes are written, so rows without a change do not get a
                        // redundant assignment.
                        if (Math.Abs(v - cur) > 1e-12)
                        {
                            r.StartHingeOffset_m = v;
                            changed = true;
                        }
                    }

                    if (r.EndHinge)
                    {
                        double cur = r.EndHingeOffset_m;
                        double v = cur;

                        if (double.IsNaN(v) || double.IsInfinity(v)) { v = 0.0; anyClamped = true; }
                        if (v < 0.0) { v = 0.0; anyClamped = true; }
                        if (v > L) { v = L; anyClamped = true; }

                        if (Math.Abs(v - cur) > 1e-12)
                        {
                            r.EndHingeOffset_m = v;
                            changed = true;
                        }
                    }
                }

                // The message depends on anyClamped, not on changed, so it is shown whenever a
                // value was found out of range.
                if (showMessage && anyClamped)
                {
                    MessageBox.Show(
                        "Hinge distance was outside the span (negative or longer than span). It was clamped to 0 or L.",
                        "Hinge distance corrected",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return changed;
            }
            catch
            {
                return false;
            }
        }
    }
}
