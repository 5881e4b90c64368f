/*
 * Nested helper types for the main window: enums for analysis mode, design situation and
 * cantilever type, plus small context classes. The context classes hold dialog controls or a
 * reference to the owning window, so event handlers and commit callbacks can run as instance
 * methods. The span, loads-grid and sketch-grid commit contexts follow a shared pattern. They
 * flush pending DataGrid edits and mark state dirty, then either run a design update or just
 * redraw, depending on the auto-update checkbox. Other helpers format and filter combination names
 * or read support reactions from the last solved result.
 */
using FemBeam.Design;
using FemBeam.Rendering;
using FemBeam.IO;
using FemBeam.Reporting;
using FemBeam.FrameEngine;
using FemBeam.AdvancedDesign;
using FemBeam.TemporaryStructures;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZennoDor.SectionLibrary;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Converters;
using FemBeam.CoreModel;
using FemBeam.FloorLoads;
using FemBeam.Import;
using Point = System.Windows.Point;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider, INotifyPropertyChanged
    {
        // ========= Analysis mode / design situation / cantilever enums =========
        private enum AnalysisMode { Case, Combination, SingleCase = Case }
        private enum DesignSituation { None, ULS, SLS_Rare, SLS_Frequent, SLS_QuasiPerm, Manual }

        public enum CantileverType { None, Exterior, Interior }

        /// <summary>
        /// Pairs an internal key with the text shown for one entry in an analysis-case selector.
        /// </summary>
        private sealed class AnalysisCaseComboItem
        {
            public string Key { get; set; }
            public string Display { get; set; }
        }

        /// <summary>
        /// Holds the report options dialog's controls so its event handlers can enable, hide or
        /// close them.
        /// </summary>
        private sealed class ReportOptionsDialogContext
        {
            public ComboBox cmbReportType;
            public ComboBox cmbSummaryVisual;
            public TextBlock txtSummaryHelp;
            public CheckBox chkNewPagePerChapter;
            public Window dlg;

            /// <summary>
            /// A Summary report enables the summary visual picker, shows its help text and disables
            /// the page-per-chapter option; every other report type does the reverse.
            /// </summary>
            internal void UpdateSummaryControls()
            {
                var isSummary = vt<ReportDetailLevel>(cmbReportType, ReportDetailLevel.Full) == ReportDetailLevel.Summary;
                cmbSummaryVisual.IsEnabled = isSummary;
                txtSummaryHelp.Visibility = isSummary ? Visibility.Visible : Visibility.Collapsed;
                chkNewPagePerChapter.IsEnabled = !isSummary;
            }

            internal void OnReportTypeChanged(object a, SelectionChangedEventArgs b) { UpdateSummaryControls(); }
            /// <summary>
            /// In WPF, setting DialogResult closes a window opened with ShowDialog and makes that
            /// call return the value.
            /// </summary>
            internal void OnOk(object a, RoutedEventArgs b) { dlg.DialogResult = true; }
            internal void OnCancel(object a, RoutedEventArgs b) { dlg.DialogResult = false; }
        }

        private sealed class CombinationNameFormatter
        {
            public bool useFullCombinationNames;
            public Dictionary<string, string> comboNameMap;

            /// <summary>
            /// Blank input gives an empty string, and short mode returns the short form. Full mode
            /// tries the map with the normalized name, then with its short form, and falls back to
            /// the normalized name. comboNameMap must be set whenever useFullCombinationNames is
            /// true.
            /// </summary>
            internal string FormatName(string name)
            {
                var normalized = FemBeam.Reporting.ReportCombinationNameHelper.Normalize(name);
                if (string.IsNullOrWhiteSpace(normalized)) return string.Empty;
                if (!useFullCombinationNames) return FemBeam.Reporting.ReportCombinationNameHelper.ToShort(normalized);
                string full;
                if (comboNameMap.TryGetValue(normalized, out full) && !string.IsNullOrWhiteSpace(full)) return full;
                var shortName = FemBeam.Reporting.ReportCombinationNameHelper.ToShort(normalized);
                if (comboNameMap.TryGetValue(shortName, out full) && !string.IsNullOrWhiteSpace(full)) return full;
                return normalized;
            }

            /// <summary>
            /// Measures the full name in Item1 or the short name in Item2, whichever form is
            /// currently displayed.
            /// </summary>
            internal int GetDisplayLength(Tuple<string, string> x) { return useFullCombinationNames ? x.Item1.Length : x.Item2.Length; }
        }

        private sealed class SpanEditCommitContext
        {
            public MainWindow owner;
            public bool affectsLtb;

            internal void Commit()
            {
                // Returns at once while span profiles are applied in bulk, so no solve or design
                // refresh runs for each span.
                if (owner._bulkApplyingSpanProfiles)
                    return;

                // If a span edit is pending, re-check the structure is still stable
                // before accepting it; otherwise revert to the last stable snapshot.
                if (owner._spanEditInProgress && owner._pendingSpanEditSnapshot != null)
                {
                    BeamResult trialResult;
                    if (!owner.TrySolveCurrentModel(out trialResult))
                    {
                        owner.RestoreAnalysisSnapshot(owner._pendingSpanEditSnapshot);
                        System.Windows.MessageBox.Show(
                            "That change makes the structure unstable. Reverted to the last stable state.",
                            "Unstable structure",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        owner._pendingSpanEditSnapshot = null;
                        owner._spanEditInProgress = false;
                        return;
                    }

                    // The trial solve succeeded, so its result becomes the current result and the
                    // pending snapshot is discarded.
                    owner._lastResult = trialResult;
                    owner._pendingSpanEditSnapshot = null;
                    owner._spanEditInProgress = false;
                }

                owner.MarkDesignDirty(affectsLtb);

                // Edits that affect LTB only mark the design dirty. Other edits refresh either the
                // whole design or just the summary box, and any exception from that refresh is
                // ignored.
                if (!affectsLtb)
                {
                    try
                    {
                        if (owner.AutoUpdateCheckBox?.IsChecked == true)
                        {
                            owner.PerformDesignUpdate(false);
                        }
                        else
                        {
                            owner.UpdateDesignSummaryBox();
                        }
                    }
                    catch { }
                }
            }
        }

        private sealed class LoadsGridCommitContext
        {
            public DataGrid dg;
            public MainWindow owner;

            /// <summary>
            /// The cell is committed before the row so the row commit includes the edited cell
            /// value. Each later step sits in its own try block, so one failure does not skip the
            /// rest.
            /// </summary>
            internal void CommitAndRefresh()
            {
                try
                {
                    dg?.CommitEdit(DataGridEditingUnit.Cell, true);
                    dg?.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch { }

                try { owner.ApplyLoadsFilterNowOrDefer(); } catch { }
                try { owner.MarkProjectDirty(); } catch { }
                try { owner.MarkDesignDirty(true); } catch { }

                // With auto-update on, the model is recalculated and the design refreshed;
                // otherwise only the sketch and view are redrawn.
                if (owner.AutoUpdateCheckBox?.IsChecked == true)
                {
                    try { owner.RequestAutoRecalc(true); } catch { }
                    try { owner.PerformDesignUpdate(false); } catch { }
                }
                else
                {
                    try { owner.RedrawBeamSketch(); } catch { }
                    try { owner.Redraw(true); } catch { }
                }
            }
        }

        private sealed class SketchGridCommitContext
        {
            public DataGrid dg;
            public MainWindow owner;

            /// <summary>
            /// Unlike the loads-grid commit, only the edit commit is guarded here, so exceptions
            /// from redrawing or recalculation propagate to the caller.
            /// </summary>
            internal void CommitAndRedraw()
            {
                try
                {
                    dg?.CommitEdit(DataGridEditingUnit.Cell, true);
                    dg?.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch { }

                owner.RedrawBeamSketch();
                owner.Redraw(false);

                if (owner.AutoUpdateCheckBox?.IsChecked == true)
                    owner.RequestAutoRecalc();
            }
        }

        /// <summary>
        /// Predicate and selector methods for filtering and ordering combination names.
        /// </summary>
        private sealed class CombinationNameFilters
        {
            internal bool HasCombinationName(FemBeam.Reporting.UlsPerSpanRow x) { return x != null && !string.IsNullOrWhiteSpace(x.CombinationName); }
            internal string GetCombinationName(FemBeam.Reporting.UlsPerSpanRow x) { return x.CombinationName; }
            internal int GetTextLength(string x) { return x.Length; }
            internal bool IsNotNull(FemBeam.CoreModel.LoadCombination c) { return c != null; }
            /// <summary>
            /// True only when both names are non-blank and differ under ordinal comparison.
            /// </summary>
            internal bool HasDistinctNames(Tuple<string, string> x) { return x != null && !string.IsNullOrWhiteSpace(x.Item1) && !string.IsNullOrWhiteSpace(x.Item2) && !string.Equals(x.Item1, x.Item2, StringComparison.Ordinal); }
        }

        /// <summary>
        /// Running sum and count, with a seed value whose presence hasSeed records.
        /// </summary>
        private struct Accum
        {
            public double sum;
            public int n;
            public double seed;
            public bool hasSeed;
        }

        private sealed class SupportReactionContext
        {
            public MainWindow owner;
            public List<double> spans;

            /// <summary>
            /// Returns 0 when there is no result, node positions or reactions, or when no node
            /// matches xSup. Reactions are stored two per node, and this reads the first of each
            /// pair; for example, node 3 reads index 6.
            /// </summary>
            internal double GetSupportReaction(double xSup)
            {
                if (owner._lastResult == null || owner._lastResult.NodeX == null || owner._lastResult.Reactions == null) return 0.0;
                int ni = owner.FindNodeIndexAtX(owner._lastResult.NodeX, xSup);
                if (ni < 0) return 0.0;

                int ridx = ni * 2;

                if (ridx < 0 || ridx >= owner._lastResult.Reactions.Length) return 0.0;

                return owner._lastResult.Reactions[ridx];
            }

            /// <summary>
            /// Sums the spans before a 1-based beam index. With spans [4, 5, 6] and beamIndex 3,
            /// max is 2, so the result is 4 + 5 = 9. An index of 1 or less returns 0, and the loop
            /// never reads past the last span.
            /// </summary>
            internal double GetSpanStartX(int beamIndex)
            {
                double x = 0.0;
                int max = Math.Min(beamIndex - 1, spans.Count);
                for (int i = 0; i < max; i++) x += spans[i];
                return x;
            }
        }
    }
}
