using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Runtime.CompilerServices;
using System.Xaml;
using System.Timers;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Input;

using Newtonsoft.Json.Linq;


using FemBeam.CoreModel;
using FemBeam.Design;
using FemBeam.TemporaryStructures;
using FemBeam.Views;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider
    {
        #region Full-analysis invoke helpers

        /// <summary>
        /// Runs a queued recalculation followed by the design refresh. The individual steps are
        /// invoked by name so that a missing hook does not break the chain.
        /// </summary>
        private void ProcessPendingRecalcAndDesignRefresh()
        {
            // Drop the scheduled flag BEFORE running the refresh so any new request that
            // arrives mid-run can re-schedule a subsequent pass.
            _recalcAndDesignRefreshQueued = false;

            // Never refresh while calculation is blocked.
            if (ShouldBlockCalculationNow()) return;

            // Nothing pending → nothing to do.
            if (!_pendingRecalcAndDesignRefresh) return;
            // The pending flag is cleared before the chain runs, so a request raised during the
            // refresh sets it again and the re-queue check at the end picks it up.
            _pendingRecalcAndDesignRefresh = false;

            try
            {
                TryCommitCommonEdits_Safe();
                SyncAnalysisSectionFromDesign_Safe();

                // A null checkbox counts as manual mode, which always takes the Calculate path.
                bool autoRecalcEnabled = AutoUpdateCheckBox?.IsChecked == true;

                if (autoRecalcEnabled)
                {
                    // Prefer the explicit hook if it exists; otherwise reuse the exact
                    // same recalc path that the Calculate button uses.
                    if (!TryInvokeMethod(this, "RequestAutoRecalc", null))
                    {
                        TryInvokeMethod(this, nameof(CalculateButton_Click),
                                        new object[] { this, new RoutedEventArgs() });
                    }
                }
                else
                {
                    // Manual mode: recalculate via the Calculate path.
                    TryInvokeMethod(this, nameof(CalculateButton_Click),
                                    new object[] { this, new RoutedEventArgs() });
                }

                // The design refresh runs only when a result exists and is marked current; a
                // failed or skipped recalc leaves both the design refresh and the LTB publish
                // undone.
                bool canContinue = _lastResult != null && _analysisResultsCurrentForManualDisplay;

                if (canContinue && !autoRecalcEnabled)
                {
                    // Manual mode: queue the advanced LTB inputs so they are live for the design refresh.
                    _ltbRefreshPending = true;
                    try
                    {
                        QueueEnsureAdvancedDesignLtbLive(true);
                    }
                    catch
                    {
                        // If queueing throws, reset the flag so it does not claim a refresh that
                        // was never queued.
                        _ltbRefreshPending = false;
                    }
                }

                if (canContinue)
                {
                    // In manual mode this is always true, whatever _designPreviewActive holds.
                    bool designPreviewActive = _designPreviewActive || !autoRecalcEnabled;

                    // Prefer PerformDesignUpdate(bool) when it exists.
                    if (!TryInvokeMethod(this, nameof(PerformDesignUpdate), new object[] { !autoRecalcEnabled }))
                    {
                        // Fallback: PerformDesignUpdate() then hand-rolled refresh path.
                        if (TryInvokeMethod(this, nameof(PerformDesignUpdate), null))
                        {
                            // Always refresh the design summary, even with Auto Update off.
                            TryInvokeMethod(this, nameof(RecomputeServiceabilityChecks), null);
                            TryInvokeMethod(this, nameof(UpdateDesignAnalysis), new object[] { designPreviewActive });
                            TryInvokeMethod(this, nameof(UpdateDesignUls_PerSpanProfiles), null);
                            TryInvokeMethod(this, nameof(UpdateDesignSummaryBox), null);
                        }
                        else
                        {
                            // Never silently skip the summary pass.
                            TryInvokeMethod(this, nameof(RecomputeServiceabilityChecks), null);
                            TryInvokeMethod(this, nameof(UpdateDesignAnalysis), new object[] { designPreviewActive });
                            TryInvokeMethod(this, nameof(UpdateDesignUls_PerSpanProfiles), null);
                            TryInvokeMethod(this, nameof(UpdateDesignSummaryBox), null);
                        }
                    }

                    // Runs after whichever design-update branch succeeded, and only when
                    // canContinue holds.
                    ScheduleAdvancedDesignLtbPublishToUls(!autoRecalcEnabled);
                }

            }
            catch (Exception ex)
            {
                // The error is shown, but the re-queue check below still runs.
                MessageBox.Show("Recalc/design refresh error: " + ex.Message);
            }

            // Re-entrancy: if something inside the refresh chain re-queued the flag again,
            // request one more pass.
            if (_pendingRecalcAndDesignRefresh && !_recalcAndDesignRefreshQueued)
                RequestRecalcAndDesignRefresh();
        }

        /// <summary>
        /// Returns a position in [HingeMinClearance_m, spanLen - HingeMinClearance_m]. hardClamped
        /// is set only for NaN, infinity or input outside [0, spanLen]. For example, -1 gives
        /// HingeMinClearance_m with the flag set, while an input just inside a clearance zone is
        /// pulled in silently.
        /// </summary>
        internal static double ClampHingePosition(double dUI, double spanLen, out bool hardClamped)
        {
            hardClamped = false;

            if (double.IsNaN(dUI) || double.IsInfinity(dUI))
            {
                hardClamped = true;
                return HingeMinClearance_m;
            }

            if (dUI < 0.0)
            {
                hardClamped = true;
                dUI = 0.0;
            }

            if (dUI > spanLen)
            {
                hardClamped = true;
                dUI = spanLen;
            }

            // The exact ends, including values just clamped there, move inward by the clearance.
            if (dUI <= 0.0) return HingeMinClearance_m;
            if (dUI >= spanLen) return spanLen - HingeMinClearance_m;

            double minD = HingeMinClearance_m;
            double maxD = spanLen - HingeMinClearance_m;

            if (dUI < minD) return minD;
            if (dUI > maxD) return maxD;
            return dUI;
        }

        #endregion Full-analysis invoke helpers

        #region Load combination helpers

        /// <summary>
        /// A combination counts as empty when it is null or unnamed, has no factors, or has all
        /// factors within 1e-12 of zero. For example, {G: 0, Q: 1e-13} is empty.
        /// </summary>
        internal static bool IsEmptyLoadCombination(LoadCombination c)
        {
            if (c == null) return true;
            if (string.IsNullOrWhiteSpace(c.Name)) return true;
            if (c.Factors == null || c.Factors.Count == 0) return true;

            foreach (KeyValuePair<string, double> factor in c.Factors)
            {
                if (Math.Abs(factor.Value) > 1e-12) return false;
            }

            return true;
        }

        #endregion Load combination helpers

        #region File menu + drag/drop handlers

        public static readonly RoutedUICommand ExportCommand = new RoutedUICommand(
            "Export", "ExportCommand", typeof(MainWindow));

        #endregion File menu + drag/drop handlers
    }
}
