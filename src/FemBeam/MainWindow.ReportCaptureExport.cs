/*
 * Reads values from loosely typed objects by reflection, captures the plot canvas as a report
 * bitmap, and handles report export, preview and options. The reader helpers look up a member by
 * one or more candidate names and coerce the result to a string, int, bool or double, turning
 * missing or unconvertible values into null or a fallback. The capture selects the tab that holds
 * the canvas, resets the viewport matrix to identity, optionally forces the envelope view,
 * redraws, pumps the dispatcher, captures, and then in a finally block restores the matrix,
 * envelope flag, checkbox and tab. Export and preview share one pipeline: commit grid edits,
 * prepare directional state, build a report snapshot, enrich it, then pass it to ReportExporter.
 * The options dialog edits a ReportOptions object, and its values are copied back to the window
 * only when the dialog returns true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FemBeam.CoreModel;
using FemBeam.Design;
using FemBeam.Reporting;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider, INotifyPropertyChanged
    {
        /// <summary>
        /// Tries to coerce a value to the target type and reports success instead of throwing. A
        /// null target type fails. A null value succeeds only for reference types or
        /// Nullable&lt;T&gt;, and converted stays null. A value already of the effective type
        /// passes through unchanged. Enum strings are parsed case-insensitively, and other enum
        /// inputs go through Convert.ToInt32, so 2.0 becomes the enum member with value 2.
        /// Everything else uses Convert.ChangeType with the invariant culture, so "1.5" becomes 1.5
        /// for double whatever the UI culture is.
        /// </summary>
        private static bool DirectionalAuditTryConvertArgument(object supplied, Type targetType, out object converted)
        {
            converted = null;
            if (targetType == null) return false;
            // For int? this gives int, so checks and conversions below target the underlying type
            // while null stays allowed.
            Type nullable = Nullable.GetUnderlyingType(targetType);
            Type effective = nullable ?? targetType;
            if (supplied == null) return !targetType.IsValueType || nullable != null;
            if (effective.IsInstanceOfType(supplied)) { converted = supplied; return true; }
            try
            {
                if (effective.IsEnum)
                {
                    if (supplied is string s) converted = Enum.Parse(effective, s, true);
                    else converted = Enum.ToObject(effective, Convert.ToInt32(supplied, CultureInfo.InvariantCulture));
                    return true;
                }
                converted = Convert.ChangeType(supplied, effective, CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null when no member matches or its value is not enumerable; a string member
        /// counts as enumerable because string implements IEnumerable.
        /// </summary>
        private static System.Collections.IEnumerable DirectionalAuditGetEnumerableMember(object target, params string[] names)
        {
            return DirectionalAuditGetMember(target, names) as System.Collections.IEnumerable;
        }

        /// <summary>
        /// Tries each name in order, checking for a property first and then a field. Lookups ignore
        /// case and cover public and non-public instance members. The first match wins even when
        /// its value is null, so later names are not tried in that case. Lookup or getter
        /// exceptions, including ambiguous matches caused by IgnoreCase, are swallowed and the
        /// search moves on. Returns null for a null target, a null name array, or when nothing
        /// matches; blank names are skipped.
        /// </summary>
        private static object DirectionalAuditGetMember(object target, params string[] names)
        {
            if (target == null || names == null) return null;
            Type type = target.GetType();
            for (int ni = 0; ni < names.Length; ni++)
            {
                string name = names[ni];
                if (string.IsNullOrWhiteSpace(name)) continue;
                try
                {
                    PropertyInfo pi = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    // Indexers are excluded because GetValue without index arguments cannot read
                    // them.
                    if (pi != null && pi.GetIndexParameters().Length == 0) return pi.GetValue(target, null);
                }
                catch { }
                try
                {
                    FieldInfo fi = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    if (fi != null) return fi.GetValue(target);
                }
                catch { }
            }
            return null;
        }

        private static string DirectionalAuditGetString(object target, params string[] names)
        {
            return DirectionalAuditConvertString(DirectionalAuditGetMember(target, names));
        }

        /// <summary>
        /// Whitespace-only text and conversion failures become null, and other text is trimmed, so
        /// " A1 " becomes "A1".
        /// </summary>
        private static string DirectionalAuditConvertString(object value)
        {
            if (value == null) return null;
            try
            {
                string s = Convert.ToString(value, CultureInfo.InvariantCulture);
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the fallback when the member is missing or not convertible. For example "12"
        /// gives 12 and "abc" gives the fallback. A double such as 2.6 is rounded by
        /// Convert.ToInt32 to 3, and 2.5 rounds to even, giving 2.
        /// </summary>
        private static int DirectionalAuditGetInt(object target, int fallback, params string[] names)
        {
            object value = DirectionalAuditGetMember(target, names);
            if (value == null) return fallback;
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        /// <summary>
        /// Same conversion as DirectionalAuditGetInt, but a missing or unconvertible value yields
        /// null instead of a fallback.
        /// </summary>
        private static int? DirectionalAuditGetNullableInt(object target, params string[] names)
        {
            object value = DirectionalAuditGetMember(target, names);
            if (value == null) return null;
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        private static bool DirectionalAuditGetBool(object target, bool fallback, params string[] names)
        {
            bool? value = DirectionalAuditGetNullableBool(target, names);
            return value.HasValue ? value.Value : fallback;
        }

        /// <summary>
        /// Accepts a real bool, case-insensitive "true"/"false" text, or integer text where any
        /// nonzero value is true. For example "0" gives false and 2 gives true. "1.5" fails both
        /// parses and yields null.
        /// </summary>
        private static bool? DirectionalAuditGetNullableBool(object target, params string[] names)
        {
            object value = DirectionalAuditGetMember(target, names);
            if (value == null) return null;
            if (value is bool b) return b;
            try
            {
                string s = Convert.ToString(value, CultureInfo.InvariantCulture);
                bool parsed;
                if (bool.TryParse(s, out parsed)) return parsed;
                int n;
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n != 0;
            }
            catch { }
            return null;
        }

        private static double? DirectionalAuditGetNullableDouble(object target, params string[] names)
        {
            return DirectionalAuditConvertNullableDouble(DirectionalAuditGetMember(target, names));
        }

        private static double? DirectionalAuditConvertNullableDouble(object value)
        {
            if (value == null) return null;
            try
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d)) return null;
                return d;
            }
            catch { return null; }
        }

        /// <summary>
        /// Report-only snapshot of the live plot without the envelope. The normal plot is
        /// restored in the finally block of the capture.
        /// </summary>
        private BitmapSource CapturePlotCanvasOriginalScaleForReport(double dpi)
        {
            // Passing false forces the envelope off for the capture only; the caller's envelope
            // setting is restored afterwards.
            return CapturePlotCanvasFullExtentForReport(dpi, false);
        }

        /// <summary>
        /// A null forceEnvelope keeps the current envelope setting, while true or false overrides
        /// it for the capture. Returns null when there is no canvas. The matrix, envelope flag,
        /// checkbox state and tab selection are saved first so the finally block can restore each
        /// of them.
        /// </summary>
        private BitmapSource CapturePlotCanvasFullExtentForReport(double dpi, bool? forceEnvelope)
        {
            if (PlotCanvas == null) return null;

            Matrix oldMatrix = _canvasMatrix;
            bool oldShowEnvelope = _showEnvelope;
            bool? oldShowEnvelopeCheck = ShowEnvelopeCheck?.IsChecked;
            TabItem oldReportCaptureTab = null;
            TabControl oldReportCaptureTabControl = null;
            object oldReportCaptureSelectedItem = null;
            bool restoreReportCaptureTab = false;

            try
            {
                // Make sure the tab holding the plot canvas is selected so the
                // capture uses the live canvas rather than a hidden inactive tab.
                try
                {
                    oldReportCaptureTab = FindReportCaptureAncestor<TabItem>(PlotCanvas);
                    oldReportCaptureTabControl = oldReportCaptureTab != null ? FindReportCaptureAncestor<TabControl>(oldReportCaptureTab) : null;
                    // Switches tabs only when the plot's tab is not already selected, and
                    // restoreReportCaptureTab records that a switch happened. This lets the
                    // finally block put the user's selected tab back only when the selection was
                    // actually changed.
                    if (oldReportCaptureTabControl != null && oldReportCaptureTab != null && !ReferenceEquals(oldReportCaptureTabControl.SelectedItem, oldReportCaptureTab))
                    {
                        oldReportCaptureSelectedItem = oldReportCaptureTabControl.SelectedItem;
                        oldReportCaptureTabControl.SelectedItem = oldReportCaptureTab;
                        restoreReportCaptureTab = true;
                        // Flushes layout and rendering so the newly selected tab's content is
                        // realized before the redraw below.
                        FlushPlotCanvasForReportCapture();
                    }
                }
                catch { }
                // Capture deliberately in WORLD/model coordinates. The current viewport matrix
                // zooms and pans the visible beam; temporarily resetting it here makes capture
                // independent of the user's current view.
                SetReportCaptureMatrixIdentity();
                // The checkbox is compared before it is assigned, so its state is only written
                // when it differs from the forced value.
                if (forceEnvelope.HasValue)
                {
                    _showEnvelope = forceEnvelope.Value;
                    if (ShowEnvelopeCheck != null && ShowEnvelopeCheck.IsChecked != forceEnvelope.Value)
                        ShowEnvelopeCheck.IsChecked = forceEnvelope.Value;
                }

                RedrawPlotForReportCapture(_showEnvelope);
                // Identity is applied both before and after the redraw, so the matrix in effect at
                // capture time is identity whatever state the redraw leaves behind.
                SetReportCaptureMatrixIdentity();
                FlushPlotCanvasForReportCapture();
                return CaptureForReport(PlotCanvas, dpi, true);
            }
            finally
            {
                // The restore order is: identity first, then the old envelope flag and checkbox, a
                // redraw in that mode, and finally the user's matrix and a flush. If any step
                // throws, the catch still reapplies the saved matrix so the view is not left at
                // identity.
                try
                {
                    // Preserve the user's actual pan/zoom. Re-render the restored matrix after
                    // the off-screen capture so no blank/stale plot is left behind.
                    SetReportCaptureMatrixIdentity();
                    _showEnvelope = oldShowEnvelope;
                    if (ShowEnvelopeCheck != null && ShowEnvelopeCheck.IsChecked != oldShowEnvelopeCheck)
                        ShowEnvelopeCheck.IsChecked = oldShowEnvelopeCheck;
                    RedrawPlotForReportCapture(oldShowEnvelope);
                    ApplyReportCaptureMatrix(oldMatrix);
                    FlushPlotCanvasForReportCapture();
                }
                catch
                {
                    ApplyReportCaptureMatrix(oldMatrix);
                }

                // The tab is restored only if it was switched. The empty Render-priority Invoke
                // returns only after queued work of higher priority has run.
                if (restoreReportCaptureTab && oldReportCaptureTabControl != null)
                {
                    try
                    {
                        oldReportCaptureTabControl.SelectedItem = oldReportCaptureSelectedItem;
                        // Waiting here lets the restored tab be laid out and rendered before the
                        // capture result reaches the caller.
                        this.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// For the envelope mode, envelopes are computed first and then the envelope-aware redraw
        /// runs, with a plain Redraw(true) as the fallback. The plain mode tries Redraw(true) first
        /// and falls back to the envelope path. Every failure is swallowed, so the capture
        /// continues with whatever the canvas currently shows.
        /// </summary>
        private void RedrawPlotForReportCapture(bool showEnvelope)
        {
            if (showEnvelope)
            {
                try { EnsureEnvelopesComputed(); } catch { }
                try { RedrawEnvelopeOrNormal(); } catch { try { Redraw(true); } catch { } }
            }
            else
            {
                try { Redraw(true); } catch { try { RedrawEnvelopeOrNormal(); } catch { } }
            }
        }

        private void SetReportCaptureMatrixIdentity()
        {
            ApplyReportCaptureMatrix(Matrix.Identity);
        }

        /// <summary>
        /// Uses ApplyCanvasMatrix normally. If that throws, it stores the matrix in _canvasMatrix
        /// and pushes it to _canvasTransform directly.
        /// </summary>
        private void ApplyReportCaptureMatrix(Matrix matrix)
        {
            try
            {
                ApplyCanvasMatrix(matrix);
            }
            catch
            {
                _canvasMatrix = matrix;
                try { _canvasTransform.Matrix = _canvasMatrix; } catch { }
            }
        }

        /// <summary>
        /// Runs a layout pass, then empty dispatcher invokes at Loaded and then Render priority,
        /// each of which returns after pending higher-priority work has run. A second layout pass
        /// picks up anything queued by that work. Errors at each step are ignored independently.
        /// </summary>
        private void FlushPlotCanvasForReportCapture()
        {
            try { PlotCanvas.UpdateLayout(); } catch { }
            try { this.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded); } catch { }
            try { this.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render); } catch { }
            try { PlotCanvas.UpdateLayout(); } catch { }
        }

        /// <summary>
        /// Returns the source itself when it already is a T. Otherwise it walks upward, falling
        /// back to the logical parent when the visual parent is null, which covers elements not
        /// connected in the visual tree. Returns null when the root is reached without a match.
        /// </summary>
        private static T FindReportCaptureAncestor<T>(DependencyObject source) where T : DependencyObject
        {
            DependencyObject current = source;
            while (current != null)
            {
                if (current is T expected) return expected;
                DependencyObject parent = null;
                try { parent = VisualTreeHelper.GetParent(current); } catch { }
                if (parent == null)
                {
                    try { parent = LogicalTreeHelper.GetParent(current); } catch { }
                }
                current = parent;
            }
            return null;
        }


        /// <summary>
        /// When fields already exist, only the change handlers are attached. Otherwise six default
        /// keys are added with empty values, except the date field, which gets today's date in
        /// invariant yyyy-MM-dd format. HookReportMetaFieldChanges runs on both paths, so existing
        /// and new fields are both hooked.
        /// </summary>
        private void InitReportMetaDefaults()
        {
            if (ReportMetaFields.Count > 0)
            {
                HookReportMetaFieldChanges();
                return;
            }

            ReportMetaFields.Add(new ReportMetaField { Key = "Project number", Value = "" });
            ReportMetaFields.Add(new ReportMetaField { Key = "Project name", Value = "" });
            ReportMetaFields.Add(new ReportMetaField { Key = "Description of the calculation", Value = "" });
            ReportMetaFields.Add(new ReportMetaField { Key = "Designed by", Value = "" });
            ReportMetaFields.Add(new ReportMetaField { Key = "Controlled by", Value = "" });
            ReportMetaFields.Add(new ReportMetaField { Key = "Date", Value = System.DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
            HookReportMetaFieldChanges();
        }

        /// <summary>
        /// Storing a snapshot marks both the project and the report dirty. The getter returns the
        /// same reference, which may be null if nothing was stored.
        /// </summary>
        internal void SetAdvancedDesignReportSnapshot(FemBeam.Reporting.AdvancedDesignSnapshot snap)
        {
            _advancedDesignReportSnapshot = snap;
            MarkProjectAndReportDirty(true);
        }

        internal FemBeam.Reporting.AdvancedDesignSnapshot GetAdvancedDesignReportSnapshot()
        {
            return _advancedDesignReportSnapshot;
        }

        /// <summary>
        /// Pending grid edits are committed first so the snapshot sees them. Cancelling the dialog
        /// returns with nothing changed. Any failure, including an unsupported extension, is
        /// reported in a message box rather than propagated.
        /// </summary>
        private void ExportReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                try { TryCommitAllGridsEdits_NoThrow(); } catch { }
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export report",
                    Filter = "PDF (*.pdf)|*.pdf|Word Document (*.docx)|*.docx",
                    FileName = "FemBeam_Report"
                };

                if (!dlg.ShowDialog(this).GetValueOrDefault())
                    return;

                // The extension is lower-cased, so "Report.PDF" still takes the PDF branch. A
                // missing extension becomes an empty string and ends in the unsupported-format
                // exception.
                string ext = (System.IO.Path.GetExtension(dlg.FileName) ?? "").ToLowerInvariant();
                // Directional state is prepared before the snapshot is built, and both enrich
                // steps run on the finished snapshot. The export passes 192.0 where the preview
                // passes 144.0.
                PrepareDirectionalClassReportState();
                ReportData data = BuildReportDataSnapshot(192.0, true);
                EnrichDirectionalClassReportData(data);
                EnrichSimplifiedReportData(data);

                if (ext == ".pdf")
                {
                    // PDF output goes through a FlowDocument, while Word output is built directly
                    // from the report data.
                    var doc = FemBeam.Reporting.ReportExporter.BuildFlowDocument(data);
                    FemBeam.Reporting.ReportExporter.ExportFlowDocumentToPdf(doc, dlg.FileName);
                }
                else if (ext == ".docx")
                {
                    FemBeam.Reporting.ReportExporter.ExportToWord(data, dlg.FileName);
                }
                else
                {
                    throw new System.InvalidOperationException("Unsupported export format: " + ext);
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Export failed: " + ex.Message,
                    "Export",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the same pipeline as export with 144.0, then converts the FlowDocument into a fixed
        /// document at the same value for the viewer. The dirty flag is cleared on success even
        /// when no viewer exists, and it is set again on failure so the preview stays marked stale.
        /// </summary>
        private void PreviewReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                try { TryCommitAllGridsEdits_NoThrow(); } catch { }
                PrepareDirectionalClassReportState();
                ReportData data = BuildReportDataSnapshot(144.0, true);
                EnrichDirectionalClassReportData(data);
                EnrichSimplifiedReportData(data);

                var flow = FemBeam.Reporting.ReportExporter.BuildFlowDocument(data);
                var fixedDoc = FemBeam.Reporting.ReportExporter.BuildFixedDocumentForPreview(flow, 144.0);
                if (ReportPreviewViewer != null)
                    ReportPreviewViewer.Document = fixedDoc;
                _reportPreviewDirty = false;
            }
            catch (System.Exception ex)
            {
                _reportPreviewDirty = true;
                System.Windows.MessageBox.Show(
                    "Preview failed: " + ex.Message,
                    "Preview",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private void ReportRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Delegates entirely to RefreshReportPreviewNow, so the refresh button and any other
            // caller share one refresh path.
            RefreshReportPreviewNow();
        }

        /// <summary>
        /// Copies the current report settings into a ReportOptions object and lets the dialog edit
        /// it. Values are written back and the project marked dirty only when the dialog returns
        /// true, so cancelling leaves everything untouched. The joint options have no controls in
        /// the dialog, so they pass through the object unchanged.
        /// </summary>
        private void ReportOptions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var opts = new FemBeam.Reporting.ReportOptions
                {
                    DetailLevel = this.ReportDetailLevel,
                    SummaryVisual = this.ReportSummaryVisualPreference,
                    CombinationNameStyle = this.ReportCombinationNameStyle,
                    NewPagePerChapter = this.ReportNewPagePerChapter,
                    IncludeZeroFactorTermsInCombinationExpression = this.ReportIncludeZeroFactorTermsInExpressions,
                    ShowCombinationBestEffortNote = this.ReportShowCombinationBestEffortNote,
                    IncludeJointDesignSummary = this.ReportIncludeJointDesignSummary,
                    IncludeDetailedJointCalculations = this.ReportIncludeDetailedJointCalculations
                };
                if (!TryShowReportOptionsDialog(opts))
                    return;
                this.ReportDetailLevel = opts.DetailLevel;
                this.ReportSummaryVisualPreference = opts.SummaryVisual;
                this.ReportCombinationNameStyle = opts.CombinationNameStyle;
                this.ReportNewPagePerChapter = opts.NewPagePerChapter;
                this.ReportIncludeZeroFactorTermsInExpressions = opts.IncludeZeroFactorTermsInCombinationExpression;
                this.ReportShowCombinationBestEffortNote = opts.ShowCombinationBestEffortNote;
                this.ReportIncludeJointDesignSummary = opts.IncludeJointDesignSummary;
                this.ReportIncludeDetailedJointCalculations = opts.IncludeDetailedJointCalculations;
                MarkProjectAndReportDirty(true);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Could not open report options: " + ex.Message, "Report Options", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the dialog entirely in code. A null options object returns false without showing
        /// anything.
        /// </summary>
        private bool TryShowReportOptionsDialog(FemBeam.Reporting.ReportOptions options)
        {
            // A null label becomes empty text, and the Tag holds the enum value that the selected
            // item stands for.
            ComboBoxItem MakeComboItem(string textValue, object tag)
            {
                return new ComboBoxItem
                {
                    Content = textValue ?? string.Empty,
                    Tag = tag,
                    HorizontalContentAlignment = HorizontalAlignment.Left
                };
            }

            if (options == null) return false;
            var dlg = new Window
            {
                Title = "Report Options",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                MinWidth = 520,
                Background = Brushes.White,
                ShowInTaskbar = false
            };

            var cmbReportType = new ComboBox
            {
                Margin = new Thickness(0, 4, 0, 0),
                MinWidth = 300,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            cmbReportType.Items.Add(MakeComboItem("Full report", ReportDetailLevel.Full));
            cmbReportType.Items.Add(MakeComboItem("Summary report (1-2 pages)", ReportDetailLevel.Summary));
            // Any detail level other than Summary preselects the "Full report" item at index 0.
            cmbReportType.SelectedIndex = options.DetailLevel == ReportDetailLevel.Summary ? 1 : 0;

            var cmbSummaryVisual = new ComboBox
            {
                Margin = new Thickness(0, 4, 0, 0),
                MinWidth = 300,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            cmbSummaryVisual.Items.Add(MakeComboItem("Auto", SummaryVisualPreference.Auto));
            cmbSummaryVisual.Items.Add(MakeComboItem("Beam sketch", SummaryVisualPreference.BeamSketch));
            cmbSummaryVisual.Items.Add(MakeComboItem("Floor layout", SummaryVisualPreference.FloorLayout));
            cmbSummaryVisual.Items.Add(MakeComboItem("Both", SummaryVisualPreference.Both));
            // Values that match none of the listed preferences fall back to the "Auto" item at
            // index 0.
            cmbSummaryVisual.SelectedIndex =
                options.SummaryVisual == SummaryVisualPreference.BeamSketch ? 1 :
                options.SummaryVisual == SummaryVisualPreference.FloorLayout ? 2 :
                options.SummaryVisual == SummaryVisualPreference.Both ? 3 : 0;

            var chkFullName = new CheckBox { Content = "Full combination name", IsChecked = options.FullCombinationName, Margin = new Thickness(0, 10, 0, 0) };
            var chkNewPagePerChapter = new CheckBox { Content = "Start each chapter on a new page (full report only)", IsChecked = options.NewPagePerChapter, Margin = new Thickness(0, 10, 0, 0) };
            var chkIncludeZeroFactorTerms = new CheckBox { Content = "Include zero-factor terms in combination expressions (for example 0*Q1)", IsChecked = options.IncludeZeroFactorTermsInCombinationExpression, Margin = new Thickness(0, 8, 0, 0) };
            var chkShowBestEffortNote = new CheckBox { Content = "Show note that combination expressions are best-effort", IsChecked = options.ShowCombinationBestEffortNote, Margin = new Thickness(0, 8, 0, 0) };
            var txtSummaryHelp = new TextBlock
            {
                Text = "Summary report uses the first page for both project information and executive summary.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = Brushes.DimGray,
                FontSize = 11
            };

            // single, aligned placement of report-type controls
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var lblReportType = new TextBlock { Text = "Report type", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 12, 0), FontWeight = FontWeights.SemiBold };
            Grid.SetRow(lblReportType, 0);
            Grid.SetColumn(lblReportType, 0);
            grid.Children.Add(lblReportType);

            Grid.SetRow(cmbReportType, 0);
            Grid.SetColumn(cmbReportType, 1);
            grid.Children.Add(cmbReportType);

            var lblSummaryVisual = new TextBlock { Text = "Summary visual", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 12, 12, 0), FontWeight = FontWeights.SemiBold };
            Grid.SetRow(lblSummaryVisual, 1);
            Grid.SetColumn(lblSummaryVisual, 0);
            grid.Children.Add(lblSummaryVisual);

            // Replaces the margin set when the combo box was created, so this row's top spacing is
            // set here.
            cmbSummaryVisual.Margin = new Thickness(0, 10, 0, 0);
            Grid.SetRow(cmbSummaryVisual, 1);
            Grid.SetColumn(cmbSummaryVisual, 1);
            grid.Children.Add(cmbSummaryVisual);

            // The summary-visual label and combo are enabled only for the summary report type. The
            // new-page-per-chapter option is enabled only for the full type, and the help text is
            // shown only for summary.
            Action updateSummaryOptions = () =>
            {
                ReportDetailLevel level = vt<ReportDetailLevel>(cmbReportType, ReportDetailLevel.Full);
                bool summary = level == ReportDetailLevel.Summary;
                lblSummaryVisual.IsEnabled = summary;
                cmbSummaryVisual.IsEnabled = summary;
                chkNewPagePerChapter.IsEnabled = !summary;
                txtSummaryHelp.Visibility = summary ? Visibility.Visible : Visibility.Collapsed;
            };
            cmbReportType.SelectionChanged += (s, args) => updateSummaryOptions();
            // Called once immediately so the enabled states match the preselected report type
            // before any selection change.
            updateSummaryOptions();

            var btnOk = new Button { Content = "OK", Width = 90, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            var btnCancel = new Button { Content = "Cancel", Width = 90, IsCancel = true };
            // Setting DialogResult on this modal window ends ShowDialog with that result.
            // IsDefault and IsCancel bind Enter and Esc to these buttons.
            btnOk.Click += (s, args) => { dlg.DialogResult = true; dlg.Close(); };
            btnCancel.Click += (s, args) => { dlg.DialogResult = false; dlg.Close(); };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            buttons.Children.Add(btnOk);
            buttons.Children.Add(btnCancel);

            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(grid);
            root.Children.Add(txtSummaryHelp);
            root.Children.Add(chkFullName);
            root.Children.Add(chkNewPagePerChapter);
            root.Children.Add(chkIncludeZeroFactorTerms);
            root.Children.Add(chkShowBestEffortNote);
            root.Children.Add(buttons);
            dlg.Content = root;

            // A false or null result returns false and leaves options unmodified.
            bool? result = dlg.ShowDialog();
            if (!result.GetValueOrDefault())
                return false;

            // Values are read back even from disabled controls. This keeps a summary-visual choice
            // while the full report type is selected.
            options.DetailLevel = vt<ReportDetailLevel>(cmbReportType, ReportDetailLevel.Full);
            options.SummaryVisual = vt<SummaryVisualPreference>(cmbSummaryVisual, SummaryVisualPreference.Auto);
            options.FullCombinationName = chkFullName.IsChecked.GetValueOrDefault();
            options.NewPagePerChapter = chkNewPagePerChapter.IsChecked.GetValueOrDefault();
            options.IncludeZeroFactorTermsInCombinationExpression = chkIncludeZeroFactorTerms.IsChecked.GetValueOrDefault();
            options.ShowCombinationBestEffortNote = chkShowBestEffortNote.IsChecked.GetValueOrDefault();
            return true;
        }

    }
}
