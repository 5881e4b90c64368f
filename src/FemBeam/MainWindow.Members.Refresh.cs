using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace FemBeam
{
    /// <summary>MainWindow: the recalculation, refresh and dirty-flag members the slices call.</summary>
    public partial class MainWindow
    {
        private bool _autoRecalcRunning;

        /// <summary>
        /// Re-runs the analysis after an input change (the Calculate path), then the design update.
        /// With the analyzer (Auto update) off it only marks the shown results as stale, unless
        /// <paramref name="forceWhenAnalyzerOff"/> asks for the run anyway.
        /// </summary>
        /// <param name="force">Run even while automatic design updates are suppressed.</param>
        /// <param name="redrawIfAllowed">Let the design update redraw the diagrams; with the analyzer off, redraw the model.</param>
        /// <param name="forceWhenAnalyzerOff">Run although Auto update is off (geometry edits).</param>
        /// <param name="skipBackgroundEnvelope">Do not prebuild the combination envelope at idle time.</param>
        public void RequestAutoRecalc(bool force = false, bool redrawIfAllowed = false, bool forceWhenAnalyzerOff = false, bool skipBackgroundEnvelope = false)
        {
            if (_uiInitializing || _isApplyingProjectSnapshot)
                return;

            bool autoOn = AutoUpdateCheckBox?.IsChecked == true;
            if (!autoOn && !forceWhenAnalyzerOff)
            {
                // The diagrams keep the last result, but it no longer matches the input.
                _analysisResultsCurrentForManualDisplay = false;
                if (redrawIfAllowed)
                {
                    try { Redraw(false); } catch { }
                }
                return;
            }

            if (!HasUsableSpansForCalculation())
                return;
            if (_suppressDesignAutoUpdate && !force)
                return;
            if (_autoRecalcRunning)
                return;

            _autoRecalcRunning = true;
            try
            {
                // Solve, show the results and redraw (the same path as the Calculate button).
                CalculateButton_Click(this, new RoutedEventArgs());

                if (_lastResult == null || !_analysisResultsCurrentForManualDisplay)
                    return;

                PerformDesignUpdate(force: force, redrawIfAllowed: redrawIfAllowed || autoOn);

                if (!skipBackgroundEnvelope && !_showEnvelope)
                {
                    // Build the envelope at idle time so switching it on shows it at once.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { EnsureEnvelopesComputed(); } catch { }
                    }), DispatcherPriority.ApplicationIdle);
                }
            }
            finally
            {
                _autoRecalcRunning = false;
            }
        }

        /// <summary>Runs the queued recalculation and design refresh (RequestRecalcAndDesignRefresh).</summary>
        private void DrainPendingRecalcAndDesignRefreshCore()
        {
            ProcessPendingRecalcAndDesignRefresh();
        }

        /// <summary>Loads-system refresh after a loads-grid change: commit, filter, dirty flags, recalc or redraw.</summary>
        private void RunLoadsSystemRefreshNow(bool affectsLtb)
        {
            _pendingLoadsRefresh = true;
            _pendingLoadsRefreshAffectsLtb = affectsLtb;
            ProcessPendingLoadsRefresh();
        }

        /// <summary>Drops every solved-combination result (they no longer match the model).</summary>
        private void ClearCombinationResultCacheSafe()
        {
            try { _comboCache.Clear(); } catch { }
            try { _combDeflCache.Clear(); } catch { }
        }

        /// <summary>Captures the spans and supports of the model (the state a rollback restores).</summary>
        private bool TryCaptureState(out AnalysisSnapshot snapshot)
        {
            try
            {
                snapshot = CaptureAnalysisSnapshot();
                return snapshot != null;
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// After a committed edit the pending rollback snapshots of finished span/hinge edits are no
        /// longer needed: the committed state is the new baseline.
        /// </summary>
        private void DrainPendingRedoSnapshots()
        {
            if (!_spanEditInProgress)
                _pendingSpanEditSnapshot = null;

            _pendingHingeSnapshot = null;
        }

        /// <summary>The whole-beam flag of a UDL row changed: renormalise the rows and refresh.</summary>
        private void SimpleUdlWholeBeam_Refresh()
        {
            int spanCount = 0;
            try { spanCount = GetSpanLengths()?.Count ?? 0; } catch { }

            NormalizeAllSimpleUdls(spanCount);
            OnSimpleUdlInputsChanged();
        }

        // ---------------------------------------------------------------------
        // Dirty flags and the window title
        // ---------------------------------------------------------------------

        /// <summary>The project differs from its file: title gets a star, the report preview is stale.</summary>
        public void MarkProjectDirty()
        {
            if (_uiInitializing || _isApplyingProjectSnapshot)
                return;

            _reportPreviewDirty = true;
            SetFbdDirty(true);
        }

        /// <summary>Marks the project and the report preview dirty; refreshes a shown preview shortly after.</summary>
        private void MarkProjectAndReportDirty(bool refreshShownPreview)
        {
            MarkProjectDirty();
            _reportPreviewDirty = true;

            if (!refreshShownPreview || ReportPreviewViewer == null || ReportPreviewViewer.Document == null)
                return;

            if (_reportPreviewRefreshTimer == null)
            {
                _reportPreviewRefreshTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(600)
                };
                _reportPreviewRefreshTimer.Tick += (s, e) =>
                {
                    _reportPreviewRefreshTimer.Stop();
                    if (_reportPreviewDirty)
                        RefreshReportPreviewNow();
                };
            }

            _reportPreviewRefreshTimer.Stop();
            _reportPreviewRefreshTimer.Start();
        }

        private void SetFbdDirty(bool dirty)
        {
            if (_fbdDirty == dirty)
                return;

            _fbdDirty = dirty;
            UpdateWindowTitle();
        }

        /// <summary>"FemBeam – file name" with a star while the project has unsaved changes.</summary>
        private void UpdateWindowTitle()
        {
            string name = string.IsNullOrWhiteSpace(_currentFbdPath)
                ? "Untitled"
                : Path.GetFileName(_currentFbdPath);

            Title = "FemBeam – " + name + (_fbdDirty ? " *" : string.Empty);
        }

        /// <summary>Rebuilds the report preview from the current model.</summary>
        private void RefreshReportPreviewNow()
        {
            PreviewReport_Click(this, new RoutedEventArgs());
        }

        // ---------------------------------------------------------------------
        // Exact-arity forms. The design tab, the combination editor, the load-case manager and the
        // refresh chain call these members by reflection with exactly this many arguments, so the
        // fuller declarations (named options) keep these short forms beside them.
        // ---------------------------------------------------------------------

        public void PerformDesignUpdate()
        {
            PerformDesignUpdate(false);
        }

        public void PerformDesignUpdate(bool forceDiagrams)
        {
            PerformDesignUpdate(forceDiagrams, updateControlsFromProfiles: true);
        }

        public void MarkDesignDirty(bool affectsLtb)
        {
            MarkDesignDirty(affectsLtb, clearSummary: false);
        }

        public void QueueEnsureAdvancedDesignLtbLive(bool affectsLtb)
        {
            QueueEnsureAdvancedDesignLtbLive(affectsLtb, forceRecalc: false);
        }

        /// <summary>
        /// Brings the Advanced Design LTB results up to date now: the pass that QueueEnsureAdvancedDesignLtbLive
        /// runs at idle time, without waiting. False when it could not run (the Design rows are then updated alone).
        /// </summary>
        public bool EnsureAdvancedDesignLtbLiveNow()
        {
            if (_silentAdwDialogRunningMainWindow)
                return false;

            TryCommitAllGridsEdits_NoThrow();
            _silentAdwDialogRunningMainWindow = true;
            try
            {
                if (RefreshAdvancedDesignCachesFromMainWindowState())
                    return true;

                _ltbRefreshPending = false;
                try { PerformDesignUpdate(false); } catch { }
                return false;
            }
            finally
            {
                _silentAdwDialogRunningMainWindow = false;
            }
        }

        private void Redraw()
        {
            Redraw(false);
        }

        private void Redraw(bool forceOverlays)
        {
            Redraw(forceOverlays, makeUndoSnapshot: false);
        }
    }
}
