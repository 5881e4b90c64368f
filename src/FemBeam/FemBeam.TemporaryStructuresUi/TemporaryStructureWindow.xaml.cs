/*
 * Hosts a window that edits a temporary-structure input, runs its analysis through the view model,
 * and draws either an input-only preview or the selected combination's analysed model on a canvas
 * the user can zoom and pan. View-model property changes are routed by name: some redraw the
 * current source, layout flags are only persisted, result properties are ignored, and all other
 * names mark the input dirty and redraw from input. _previewInputDirty decides whether a redraw
 * uses the preview model built from input or the last run's results. _suppressPreviewRefresh
 * silences the change handler during bulk updates, so each action renders once at its end. Session
 * state is restored on open and saved on OK and on close, and Render configures a lazily created
 * renderer, fills a draggable beam summary overlay and reserves top space for it before drawing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using FemBeam.FrameEngine.Analysis;
using FemBeam.FrameEngine.Core;
using FemBeam.TemporaryStructures.Mapping;
using FemBeam.TemporaryStructures.Results;

namespace FemBeam.TemporaryStructuresUi
{
    public partial class TemporaryStructureWindow : Window
    {
        private readonly TemporaryStructureViewModel _viewModel;
        /// <summary>
        /// Created on the first Render call and reused for every later draw.
        /// </summary>
        private TemporaryStructurePreviewRenderer _previewRenderer;
        /// <summary>
        /// Attached once to PreviewCanvas in the constructor; pan and zoom only replace this
        /// transform's Matrix, through ApplyPreviewMatrix.
        /// </summary>
        private readonly MatrixTransform _previewTransform = new MatrixTransform();
        /// <summary>
        /// Kept equal to the transform's matrix so zoom and pan can read the current scale and
        /// offset; Identity means no zoom and no pan.
        /// </summary>
        private Matrix _previewMatrix = Matrix.Identity;
        /// <summary>
        /// Pointer position and matrix captured when a pan starts; each mouse move offsets a copy
        /// of the start matrix by the total pointer travel, so small errors do not build up across
        /// events.
        /// </summary>
        private Point _previewPanStartPoint;
        private Matrix _previewPanStartMatrix = Matrix.Identity;
        private bool _isPreviewPanning;
        /// <summary>
        /// True when redraws must use the model built from current input instead of the last
        /// analysis result, either because input changed after the run or because no stored result
        /// was restored.
        /// </summary>
        private bool _previewInputDirty;
        /// <summary>
        /// Set around bulk view-model updates so ViewModel_PropertyChanged ignores the change
        /// events they raise; callers render once afterwards.
        /// </summary>
        private bool _suppressPreviewRefresh;
        /// <summary>
        /// Handed to the renderer by reference on every configure, so clearing it takes effect on
        /// the next draw; it is also persisted through session state.
        /// </summary>
        private Dictionary<string, Point> _labelOffsets = new Dictionary<string, Point>();
        private bool _inputPanelVisible = true;
        private bool _resultsPanelVisible = true;
        /// <summary>
        /// Sizes restored when a collapsed panel is reopened; a stored value of 1 or less falls
        /// back to 370 for the input column and 280 for the results row.
        /// </summary>
        private GridLength _lastInputColumnWidth = new GridLength(370);
        private GridLength _lastResultsRowHeight = new GridLength(280);
        private bool _isBeamSummaryDragging;
        /// <summary>
        /// Once the user drags the summary overlay, redraws no longer reset its margin, and the
        /// top-space estimate uses its actual top margin.
        /// </summary>
        private bool _beamSummaryUserPositioned;
        private Point _beamSummaryDragStartPoint;
        private Thickness _beamSummaryDragStartMargin;
        public TemporaryStructureWindow()
            : this(null, null)
        {
        }
        /// <summary>
        /// A null model falls back to the sample model. The transform is attached before any render
        /// can happen, and panel visibility is read from the view model only after the session
        /// restore has run.
        /// </summary>
        public TemporaryStructureWindow(FemBeamFrameModelDto beamDto, IEnumerable<FemBeamLoadCombinationDto> combinations)
        {
            InitializeComponent();
            PreviewCanvas.RenderTransform = _previewTransform;
            PreviewCanvas.RenderTransformOrigin = new Point(0, 0);
            _viewModel = new TemporaryStructureViewModel(beamDto ?? FemBeamFrameModelDto.CreateSample(), combinations);
            DataContext = _viewModel;
            // Subscribed before the restore, but RestoreSessionState sets _suppressPreviewRefresh,
            // so the values it applies do not trigger redraws one by one.
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            RestoreSessionState();
            ApplyPanelVisibilityFromViewModel();
            UpdateCollapseButtons();
        }

        /// <summary>
        /// Replays the last session's input, display options, label offsets and result into the
        /// window with change notifications suppressed, then draws the preview once.
        /// </summary>
        private void RestoreSessionState()
        {
            _suppressPreviewRefresh = true;
            try
            {
                FemBeam.TemporaryStructures.Input.TemporaryStructureInput lastInput = TemporaryStructureSessionState.GetLastInput();
                if (lastInput != null)
                {
                    _viewModel.ApplyInput(lastInput, TemporaryStructureSessionState.LastCombinationName);
                }

                TemporaryStructureDisplayOptions lastDisplayOptions = TemporaryStructureSessionState.GetLastDisplayOptions();
                if (lastDisplayOptions != null)
                {
                    _viewModel.ApplyDisplayOptions(lastDisplayOptions);
                }

                Dictionary<string, Point> lastOffsets = TemporaryStructureSessionState.GetLastLabelOffsets();
                if (lastOffsets != null)
                {
                    _labelOffsets = lastOffsets;
                }

                // A stored result is used only when it has results; it then drives the preview and
                // the input counts as clean. Otherwise the preview is built from the input just
                // applied and marked dirty.
                TemporaryStructureRunResult lastResult = TemporaryStructureSessionState.GetLastResult();
                if (lastResult != null && lastResult.HasResults)
                {
                    _viewModel.RestoreLastResult(lastResult);
                    _previewInputDirty = false;
                    TemporaryCombinationResult restoredCombination = _viewModel.SelectedCombinationResult;
                    if (restoredCombination != null && restoredCombination.Build != null)
                    {
                        Render(
                            restoredCombination.Build.Model,
                            restoredCombination.FrameResult,
                            restoredCombination.ContactForces,
                            restoredCombination.MemberForces);
                    }
                }
                else
                {
                    _previewInputDirty = true;
                    RenderPreviewFromInput();
                }
            }
            finally
            {
                // Reset in finally so an exception during the restore does not leave later
                // property changes silenced.
                _suppressPreviewRefresh = false;
            }
        }

        /// <summary>
        /// Called from both OK and OnClosed, so closing through OK saves twice; label offsets are
        /// saved separately from the view model's own state.
        /// </summary>
        internal void SaveStateForPersistence()
        {
            if (_viewModel != null)
            {
                _viewModel.SaveSessionState();
            }

            TemporaryStructureSessionState.SaveLabelOffsets(_labelOffsets);
        }

        /// <summary>
        /// Saving here covers every way the window can close, not only the OK button.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            SaveStateForPersistence();
            base.OnClosed(e);
        }

        private void UpdateCollapseButtons()
        {
            if (InputChevronButton != null)
            {
                InputChevronButton.Content = _inputPanelVisible ? "◀" : "▶";
            }

            if (ResultsChevronButton != null)
            {
                ResultsChevronButton.Content = _resultsPanelVisible ? "▼" : "▲";
            }
        }

        /// <summary>
        /// Routes changes by property name, and the order of checks matters: selection changes
        /// redraw the current source, result properties return early, layout flags only persist
        /// display options, display toggles redraw, and any name not in these lists counts as an
        /// input edit. For example, a ShowLoads change redraws without dirtying the preview, while
        /// an unlisted name marks it dirty and rebuilds the drawing from input.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_suppressPreviewRefresh)
            {
                return;
            }

            // Null or empty names are ignored rather than falling through to the input-edit
            // branch, which would dirty the preview and hide the shown results.
            if (e == null || string.IsNullOrEmpty(e.PropertyName))
            {
                return;
            }

            if (e.PropertyName == "SelectedResultView" || e.PropertyName == "SelectedCombinationResult")
            {
                RedrawCurrentPreview();
                return;
            }

            // Returning here keeps result properties out of the input-edit branch, which would
            // otherwise mark the preview dirty and discard the shown results.
            if (e.PropertyName == "LastResult" ||
                e.PropertyName == "ContactForces" ||
                e.PropertyName == "MemberForces" ||
                e.PropertyName == "BaseReactions" ||
                e.PropertyName == "Displacements" ||
                e.PropertyName == "Warnings" ||
                e.PropertyName == "ResultViews")
            {
                return;
            }

            // Panel expansion and visibility flags do not affect the drawing; they only persist
            // the display options.
            if (IsLayoutStateProperty(e.PropertyName))
            {
                if (_viewModel != null)
                {
                    TemporaryStructureSessionState.SaveDisplayOptions(_viewModel.BuildDisplayOptions());
                }
                return;
            }

            if (IsPreviewDisplayProperty(e.PropertyName))
            {
                RedrawCurrentPreview();
                return;
            }

            MarkPreviewInputDirtyAndRender();
        }

        /// <summary>
        /// Toggles listed here change only how the model is drawn, so they redraw the current
        /// source without marking the input dirty.
        /// </summary>
        private static bool IsPreviewDisplayProperty(string propertyName)
        {
            return propertyName == "ShowNodeLabels" ||
                   propertyName == "NodeLabelMode" ||
                   propertyName == "ShowMemberIds" ||
                   propertyName == "ShowProfiles" ||
                   propertyName == "ShowLoads" ||
                   propertyName == "ShowReactions" ||
                   propertyName == "ShowPropForces" ||
                   propertyName == "ShowBeamSummaries" ||
                   propertyName == "ShowLegend" ||
                   propertyName == "ShowAnalysisMesh";
        }

        private static bool IsLayoutStateProperty(string propertyName)
        {
            return propertyName == "TemplateExpanded" ||
                   propertyName == "TemplateParametersExpanded" ||
                   propertyName == "GeometryExpanded" ||
                   propertyName == "ConstructionStagesExpanded" ||
                   propertyName == "ProfilesExpanded" ||
                   propertyName == "ConnectionsSupportsExpanded" ||
                   propertyName == "InputPanelVisible" ||
                   propertyName == "ResultsPanelVisible";
        }

        /// <summary>
        /// Chooses what to draw: a dirty input draws the preview model; otherwise the selected
        /// combination's built model and results are drawn; with no selection or no build it falls
        /// back to the input preview.
        /// </summary>
        private void RedrawCurrentPreview()
        {
            if (_viewModel == null)
            {
                return;
            }

            if (_previewInputDirty)
            {
                RenderPreviewFromInput();
                return;
            }

            TemporaryCombinationResult selected = _viewModel.SelectedCombinationResult;
            if (selected != null && selected.Build != null)
            {
                Render(selected.Build.Model, selected.FrameResult, selected.ContactForces, selected.MemberForces);
                return;
            }

            RenderPreviewFromInput();
        }

        /// <summary>
        /// An input edit makes the shown results stale until the next run, so the preview switches
        /// to the model built from input.
        /// </summary>
        private void MarkPreviewInputDirtyAndRender()
        {
            _previewInputDirty = true;
            RenderPreviewFromInput();
        }

        /// <summary>
        /// Copies the panel flags from the view model and sizes the grid to match; a hidden panel
        /// gets zero size and Collapsed so it takes no space.
        /// </summary>
        private void ApplyPanelVisibilityFromViewModel()
        {
            if (_viewModel == null)
            {
                return;
            }

            _inputPanelVisible = _viewModel.InputPanelVisible;
            _resultsPanelVisible = _viewModel.ResultsPanelVisible;

            if (InputColumn != null && InputPanelScrollViewer != null)
            {
                if (_inputPanelVisible)
                {
                    InputColumn.Width = _lastInputColumnWidth.Value > 1.0 ? _lastInputColumnWidth : new GridLength(370);
                    InputPanelScrollViewer.Visibility = Visibility.Visible;
                }
                else
                {
                    InputColumn.Width = new GridLength(0);
                    InputPanelScrollViewer.Visibility = Visibility.Collapsed;
                }
            }

            if (ResultsRow != null && ResultsTabControl != null)
            {
                if (_resultsPanelVisible)
                {
                    ResultsRow.Height = _lastResultsRowHeight.Value > 1.0 ? _lastResultsRowHeight : new GridLength(280);
                    ResultsTabControl.Visibility = Visibility.Visible;
                }
                else
                {
                    ResultsRow.Height = new GridLength(0);
                    ResultsTabControl.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Before collapsing, the current width is remembered so reopening restores it; a width of
        /// 1 or less is replaced by 370 so the panel never reopens with no width.
        /// </summary>
        private void ToggleInputPanelButton_Click(object sender, RoutedEventArgs e)
        {
            if (InputColumn == null || InputPanelScrollViewer == null)
            {
                return;
            }

            if (_inputPanelVisible)
            {
                _lastInputColumnWidth = InputColumn.Width.Value > 1.0 ? InputColumn.Width : new GridLength(370);
                InputColumn.Width = new GridLength(0);
                InputPanelScrollViewer.Visibility = Visibility.Collapsed;
                _inputPanelVisible = false;
            }
            else
            {
                InputColumn.Width = _lastInputColumnWidth.Value > 1.0 ? _lastInputColumnWidth : new GridLength(370);
                InputPanelScrollViewer.Visibility = Visibility.Visible;
                _inputPanelVisible = true;
            }

            // Keeps the view model's flag in step with the window so it is saved with the display
            // options.
            if (_viewModel != null)
            {
                _viewModel.InputPanelVisible = _inputPanelVisible;
            }

            UpdateCollapseButtons();
        }

        /// <summary>
        /// Same collapse and restore logic as the input panel, applied to the results row, with 280
        /// as the fallback height.
        /// </summary>
        private void ToggleResultsButton_Click(object sender, RoutedEventArgs e)
        {
            if (ResultsRow == null || ResultsTabControl == null)
            {
                return;
            }

            if (_resultsPanelVisible)
            {
                _lastResultsRowHeight = ResultsRow.Height.Value > 1.0 ? ResultsRow.Height : new GridLength(280);
                ResultsRow.Height = new GridLength(0);
                ResultsTabControl.Visibility = Visibility.Collapsed;
                _resultsPanelVisible = false;
            }
            else
            {
                ResultsRow.Height = _lastResultsRowHeight.Value > 1.0 ? _lastResultsRowHeight : new GridLength(280);
                ResultsTabControl.Visibility = Visibility.Visible;
                _resultsPanelVisible = true;
            }

            if (_viewModel != null)
            {
                _viewModel.ResultsPanelVisible = _resultsPanelVisible;
            }

            UpdateCollapseButtons();
        }
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SaveStateForPersistence();
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Clears the offsets in place, so the renderer, which holds the same dictionary, sees the
        /// change on the redraw; the empty set is also persisted.
        /// </summary>
        private void ResetLabelPositionsButton_Click(object sender, RoutedEventArgs e)
        {
            _labelOffsets.Clear();
            TemporaryStructureSessionState.SaveLabelOffsets(_labelOffsets);
            RedrawCurrentPreview();
        }

        /// <summary>
        /// Applying a template changes many properties; suppressing the handler avoids one render
        /// per change, and a single dirty render follows.
        /// </summary>
        private void ApplyTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            _suppressPreviewRefresh = true;
            try
            {
                _viewModel.ApplySelectedTemplate();
            }
            finally
            {
                _suppressPreviewRefresh = false;
            }

            MarkPreviewInputDirtyAndRender();
        }

        private void AddLowerLoadButton_Click(object sender, RoutedEventArgs e)
        {
            // Commits any pending row edit first so the grid's in-progress value reaches the view
            // model before the load list changes.
            LowerLoadsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _suppressPreviewRefresh = true;
            try
            {
                _viewModel.AddManualLowerBeamLoad();
            }
            finally
            {
                _suppressPreviewRefresh = false;
            }

            MarkPreviewInputDirtyAndRender();
            LowerLoadsGrid.Items.Refresh();
        }

        private void RemoveLowerLoadButton_Click(object sender, RoutedEventArgs e)
        {
            LowerLoadsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _suppressPreviewRefresh = true;
            try
            {
                _viewModel.RemoveLastManualLowerBeamLoad();
            }
            finally
            {
                _suppressPreviewRefresh = false;
            }

            MarkPreviewInputDirtyAndRender();
            LowerLoadsGrid.Items.Refresh();
        }

        private void RunSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            Run(false);
        }

        private void RunAllButton_Click(object sender, RoutedEventArgs e)
        {
            Run(true);
        }

        /// <summary>
        /// Runs one or all combinations with notifications suppressed, then draws the selected
        /// combination with its results. Any exception is shown in a message box and the drawing is
        /// left as it was.
        /// </summary>
        private void Run(bool allCombinations)
        {
            try
            {
                _suppressPreviewRefresh = true;
                try
                {
                    _viewModel.Run(allCombinations);
                }
                finally
                {
                    _suppressPreviewRefresh = false;
                }
                // After a successful run the preview shows results, so later display toggles
                // redraw from them instead of from input.
                _previewInputDirty = false;
                TemporaryCombinationResult selected = _viewModel.SelectedCombinationResult;
                if (selected != null)
                {
                    Render(selected.Build.Model, selected.FrameResult, selected.ContactForces, selected.MemberForces);
                }
            }
            catch (Exception exception)
            {
                _suppressPreviewRefresh = false;
                MessageBox.Show(this, exception.Message, "Temporary structure analysis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Exports the model the preview currently stands for: the input model when dirty,
        /// otherwise the selected result's model. If neither exists, one run is done and the first
        /// combination's model is used, and a message is shown if there is still no model.
        /// </summary>
        private void ExportSamFrameButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FrameModel modelToExport = _previewInputDirty ? _viewModel.BuildPreviewModel() : _viewModel.GetSelectedFrameModel();
                if (modelToExport == null)
                {
                    TemporaryStructureRunResult result = _viewModel.Run(false);
                    // The new run's result now matches the shown data, so the dirty flag is
                    // cleared.
                    _previewInputDirty = false;
                    TemporaryCombinationResult first = result != null ? result.CombinationResults.FirstOrDefault() : null;
                    modelToExport = first != null && first.Build != null ? first.Build.Model : null;
                }

                if (modelToExport == null)
                {
                    MessageBox.Show(this, "No frame model is available to export.", "Export to SamFrame", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Filter = "SamFrame model (*.samframe.json)|*.samframe.json|JSON (*.json)|*.json|All files (*.*)|*.*";
                dialog.FileName = "temporary-structure.samframe.json";
                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }

                TemporaryStructureSamFrameExporter.WriteFrameModel(dialog.FileName, modelToExport);
                if (MessageBox.Show(this, "Frame model exported. Open the file now?", "Export to SamFrame", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Opens the exported file with the shell's default handler; a failure here
                        // is ignored because the export itself has already finished.
                        Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Export to SamFrame", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Each wheel step scales by 1.08 or by its inverse around the pointer; the redraw passes
        /// the new scale to the renderer as ViewportScale.
        /// </summary>
        private void PreviewBorder_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            double factor = e.Delta >= 0 ? 1.08 : 1.0 / 1.08;
            ZoomPreviewAt(e.GetPosition(PreviewBorder), factor);
            RedrawCurrentPreview();
            e.Handled = true;
        }

        /// <summary>
        /// A double left click resets the view to identity, and a middle or right press starts a
        /// pan; a single left click is not handled here, so it still reaches the canvas and the
        /// overlay.
        /// </summary>
        private void PreviewBorder_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ClickCount >= 2)
            {
                ResetPreviewView();
                e.Handled = true;
                return;
            }

            if (e.ChangedButton == MouseButton.Middle || e.ChangedButton == MouseButton.Right)
            {
                StartPreviewPan(e.GetPosition(PreviewBorder));
                e.Handled = true;
            }
        }

        /// <summary>
        /// The offset comes from the start point and start matrix, so moving 30 pixels right of the
        /// start always gives the start OffsetX plus 30, whatever moves came in between.
        /// </summary>
        private void PreviewBorder_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_isPreviewPanning)
            {
            Point p = e.GetPosition(PreviewBorder);
                Matrix m = _previewPanStartMatrix;
                m.OffsetX += p.X - _previewPanStartPoint.X;
                m.OffsetY += p.Y - _previewPanStartPoint.Y;
                ApplyPreviewMatrix(m);
                e.Handled = true;
            }
        }

        /// <summary>
        /// A left release also ends a pan, although panning starts only from the middle or right
        /// button.
        /// </summary>
        private void PreviewBorder_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isPreviewPanning)
            {
                return;
            }

            if (e.ChangedButton == MouseButton.Middle || e.ChangedButton == MouseButton.Right || e.ChangedButton == MouseButton.Left)
            {
                EndPreviewPan();
                e.Handled = true;
            }
        }
        /// <summary>
        /// Ends a pan when the pointer leaves and the border no longer holds capture, since no
        /// mouse-up would then arrive to end it.
        /// </summary>
        private void PreviewBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_isPreviewPanning && !PreviewBorder.IsMouseCaptured)
            {
                EndPreviewPan();
            }
        }

        /// <summary>
        /// Capturing the mouse keeps move and up events coming to the border while the pointer is
        /// outside it.
        /// </summary>
        private void StartPreviewPan(Point p)
        {
            _isPreviewPanning = true;
            _previewPanStartPoint = p;
            _previewPanStartMatrix = _previewMatrix;
            PreviewBorder.CaptureMouse();
            PreviewBorder.Cursor = Cursors.SizeAll;
        }
        private void EndPreviewPan()
        {
            _isPreviewPanning = false;
            if (PreviewBorder != null)
            {
                PreviewBorder.ReleaseMouseCapture();
                PreviewBorder.Cursor = Cursors.Arrow;
            }
        }
        /// <summary>
        /// Reads the current scale as the length of the (M11, M12) vector, treating degenerate
        /// values as 1, clamps the target to 0.2 to 10, and applies target over current. Example:
        /// at 9.5, a 1.08 step targets 10.26, clamps to 10, so the applied factor is about 1.0526.
        /// </summary>
        private void ZoomPreviewAt(Point p, double requestedFactor)
        {
            double current = Math.Sqrt(_previewMatrix.M11 * _previewMatrix.M11 + _previewMatrix.M12 * _previewMatrix.M12);
            if (double.IsNaN(current) || double.IsInfinity(current) || current <= 1e-09)
            {
                current = 1.0;
            }

            double target = current * requestedFactor;
            const double minimum = 0.20;
            const double maximum = 10.0;
            if (target < minimum)
            {
                target = minimum;
            }

            if (target > maximum)
            {
                target = maximum;
            }

            double factor = target / current;
            Matrix m = _previewMatrix;
            // ScaleAt keeps the point under the pointer in place while everything else scales
            // around it.
            m.ScaleAt(factor, factor, p.X, p.Y);
            ApplyPreviewMatrix(m);
        }
        private void ResetPreviewView()
        {
            ApplyPreviewMatrix(Matrix.Identity);
        }

        /// <summary>
        /// The only place that writes both the stored matrix and the live transform, which keeps
        /// the two equal.
        /// </summary>
        private void ApplyPreviewMatrix(Matrix matrix)
        {
            _previewMatrix = matrix;
            _previewTransform.Matrix = _previewMatrix;
        }

        /// <summary>
        /// Redraws the current source so the drawing follows the canvas's new size.
        /// </summary>
        private void PreviewCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RedrawCurrentPreview();
        }

        /// <summary>
        /// Draws the model built from input with no results. Any exception while building or
        /// drawing is swallowed, so an edit never raises an error from here.
        /// </summary>
        private void RenderPreviewFromInput()
        {
            if (_viewModel == null)
            {
                return;
            }

            try
            {
                FrameModel model = _viewModel.BuildPreviewModel();
                Render(model, null, null, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same scale measure as ZoomPreviewAt but with a smaller threshold; the result is passed
        /// to the renderer as ViewportScale.
        /// </summary>
        private double GetPreviewScale()
        {
            double scale = Math.Sqrt(_previewMatrix.M11 * _previewMatrix.M11 + _previewMatrix.M12 * _previewMatrix.M12);
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale < 1e-6)
            {
                return 1.0;
            }

            return scale;
        }

        /// <summary>
        /// Estimates how much space to keep clear at the top for the legend and the summary
        /// overlay, which is taken as 26 plus 15 per line below its top margin, with 12 spare.
        /// Example: legend on, overlay not dragged, 3 lines gives max(32, 34 + 26 + 45 + 12) = 117.
        /// </summary>
        private double EstimateTopOverlayHeight(FrameModel model, IEnumerable<TemporaryMemberForceSummary> memberForces)
        {
            double height = _viewModel.ShowLegend ? 32.0 : 0.0;
            if (!_viewModel.ShowBeamSummaries)
            {
                return height;
            }

            int lineCount = CountBeamSummaryLines(model, memberForces);
            if (lineCount <= 0)
            {
                return height;
            }

            double marginTop = _beamSummaryUserPositioned && BeamSummaryOverlay != null
                ? BeamSummaryOverlay.Margin.Top
                : (_viewModel.ShowLegend ? 34.0 : 8.0);

            double overlayHeight = 26.0 + lineCount * 15.0;
            return Math.Max(height, marginTop + overlayHeight + 12.0);
        }

        /// <summary>
        /// Counts the members the overlay can list: named, starting with Upper or Lower in any
        /// case, and, when forces are given, present among them. With null forces every matching
        /// member is counted, and members without end nodes are counted too, so the count can
        /// exceed the lines actually shown.
        /// </summary>
        private static int CountBeamSummaryLines(FrameModel model, IEnumerable<TemporaryMemberForceSummary> memberForces)
        {
            if (model == null || model.Members == null)
            {
                return 0;
            }

            HashSet<int> analysisMemberIds = null;
            if (memberForces != null)
            {
                analysisMemberIds = new HashSet<int>(memberForces.Select(m => m.MemberId));
            }

            int count = 0;
            foreach (FrameMember member in model.Members)
            {
                if (member == null || member.Name == null)
                {
                    continue;
                }

                if (analysisMemberIds != null && !analysisMemberIds.Contains(member.Id))
                {
                    continue;
                }

                if (member.Name.StartsWith("Upper", StringComparison.OrdinalIgnoreCase) ||
                    member.Name.StartsWith("Lower", StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Rebuilds the overlay with one line per Upper or Lower member, ordered by id, that has a
        /// force summary and both end nodes, giving peak shear, peak moment and peak vertical
        /// displacement in mm. The overlay is collapsed when summaries are off, forces or members
        /// are null, or no line results.
        /// </summary>
        private void UpdateBeamSummaryOverlay(FrameModel model, FrameResult result, IEnumerable<TemporaryMemberForceSummary> memberForces)
        {
            if (BeamSummaryOverlay == null || BeamSummaryOverlayStack == null)
            {
                return;
            }

            BeamSummaryOverlayStack.Children.Clear();
            if (!_viewModel.ShowBeamSummaries || model == null || model.Members == null || memberForces == null)
            {
                BeamSummaryOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            // Duplicate member ids in the force list keep their first entry, where ToDictionary
            // alone would throw.
            Dictionary<int, TemporaryMemberForceSummary> forcesByMember = memberForces
                .GroupBy(m => m.MemberId)
                .ToDictionary(g => g.Key, g => g.First());

            // Displacements and nodes are keyed by id, so each id must appear only once in these
            // lists.
            Dictionary<int, NodeDisplacement> displacementByNode = result != null && result.NodeDisplacements != null
                ? result.NodeDisplacements.ToDictionary(d => d.NodeId)
                : new Dictionary<int, NodeDisplacement>();

            Dictionary<int, FrameNode> nodes = model.Nodes != null
                ? model.Nodes.ToDictionary(n => n.Id)
                : new Dictionary<int, FrameNode>();

            List<string> lines = new List<string>();
            foreach (FrameMember member in model.Members.OrderBy(m => m.Id))
            {
                if (member == null || member.Name == null)
                {
                    continue;
                }

                if (!member.Name.StartsWith("Upper", StringComparison.OrdinalIgnoreCase) &&
                    !member.Name.StartsWith("Lower", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                TemporaryMemberForceSummary forces;
                FrameNode nodeA;
                FrameNode nodeB;
                if (!forcesByMember.TryGetValue(member.Id, out forces) ||
                    !nodes.TryGetValue(member.StartNodeId, out nodeA) ||
                    !nodes.TryGetValue(member.EndNodeId, out nodeB))
                {
                    continue;
                }

                double maxUzMm = ComputeMaxUzAlongMemberMm(member, nodeA, nodeB, result, displacementByNode);
                string text = "M" + member.Id.ToString() + " " + member.Name +
                              ": Vmax=" + Fmt(forces.MaxAbsV_kN) + " kN, " +
                              "Mmax=" + Fmt(forces.MaxAbsM_kNm) + " kNm, " +
                              "Uzmax=" + FmtMm(maxUzMm) + " mm";
                lines.Add(text);
            }

            if (lines.Count == 0)
            {
                BeamSummaryOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            TextBlock title = new TextBlock();
            title.Text = "Beam summaries";
            title.Foreground = Brushes.SteelBlue;
            title.FontWeight = FontWeights.SemiBold;
            title.FontSize = 11.0;
            BeamSummaryOverlayStack.Children.Add(title);

            foreach (string line in lines)
            {
                TextBlock item = new TextBlock();
                item.Text = line;
                item.Foreground = Brushes.SteelBlue;
                item.FontSize = 11.0;
                BeamSummaryOverlayStack.Children.Add(item);
            }

            // The default position sits below the legend when it is shown; a position set by
            // dragging is left alone.
            if (!_beamSummaryUserPositioned)
            {
                BeamSummaryOverlay.Margin = new Thickness(8, _viewModel.ShowLegend ? 34.0 : 8.0, 0, 0);
            }

            BeamSummaryOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Takes the largest absolute Uz among result-model nodes that lie on the straight segment
        /// from a to b within 1e-7, plus the two end nodes, scaled by 1000 into the mm value shown.
        /// Nodes without a displacement are skipped, and with none at all the result is 0. Example:
        /// Uz values of -0.0042 and 0.0031 give 4.2.
        /// </summary>
        private static double ComputeMaxUzAlongMemberMm(
            FrameMember member,
            FrameNode a,
            FrameNode b,
            FrameResult result,
            Dictionary<int, NodeDisplacement> dispByNode)
        {
            double maxAbsUzMm = 0.0;

            if (result != null && result.Model != null && result.Model.Nodes != null)
            {
                // Result-model nodes are matched by position rather than id, so intermediate nodes
                // along the member count as well as its ends.
                foreach (FrameNode meshNode in result.Model.Nodes)
                {
                    double t;
                    if (!TryPointOnSegment(meshNode.X, meshNode.Z, a.X, a.Z, b.X, b.Z, 1e-7, out t))
                    {
                        continue;
                    }

                    NodeDisplacement disp;
                    if (!dispByNode.TryGetValue(meshNode.Id, out disp))
                    {
                        continue;
                    }

                    double absUzMm = Math.Abs(disp.Uz) * 1000.0;
                    if (absUzMm > maxAbsUzMm)
                    {
                        maxAbsUzMm = absUzMm;
                    }
                }
            }

            NodeDisplacement da;
            if (dispByNode.TryGetValue(a.Id, out da))
            {
                double absUzMm = Math.Abs(da.Uz) * 1000.0;
                if (absUzMm > maxAbsUzMm)
                {
                    maxAbsUzMm = absUzMm;
                }
            }

            NodeDisplacement db;
            if (dispByNode.TryGetValue(b.Id, out db))
            {
                double absUzMm = Math.Abs(db.Uz) * 1000.0;
                if (absUzMm > maxAbsUzMm)
                {
                    maxAbsUzMm = absUzMm;
                }
            }

            return maxAbsUzMm;
        }

        /// <summary>
        /// Projects the point onto the segment to get t, rejects t outside [-tol, 1 + tol], then
        /// rejects a perpendicular distance above tol; segments shorter than tol return false.
        /// Example: segment (0,0) to (4,0) and point (1,0) give t = 4 / 16 = 0.25 and distance 0,
        /// so it returns true.
        /// </summary>
        private static bool TryPointOnSegment(double px, double pz, double x1, double z1, double x2, double z2, double tol, out double t)
        {
            t = 0.0;
            double dx = x2 - x1;
            double dz = z2 - z1;
            double len2 = dx * dx + dz * dz;
            if (len2 <= tol * tol)
            {
                return false;
            }

            t = ((px - x1) * dx + (pz - z1) * dz) / len2;
            if (t < -tol || t > 1.0 + tol)
            {
                return false;
            }

            double cx = x1 + t * dx;
            double cz = z1 + t * dz;
            double ex = px - cx;
            double ez = pz - cz;
            if (Math.Sqrt(ex * ex + ez * ez) > tol)
            {
                return false;
            }

            // A t accepted only through the tolerance is clamped so callers always get a value
            // from 0 to 1.
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            return true;
        }

        /// <summary>
        /// Uses fewer decimals for larger magnitudes with invariant separators: 1234.4 gives
        /// "1234", 12.34 gives "12.3" and 1.234 gives "1.23".
        /// </summary>
        private static string Fmt(double value)
        {
            double abs = Math.Abs(value);
            if (abs >= 1000.0)
            {
                return value.ToString("0", CultureInfo.InvariantCulture);
            }

            if (abs >= 10.0)
            {
                return value.ToString("0.0", CultureInfo.InvariantCulture);
            }

            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Like Fmt but without the whole-number band: 123.45 gives "123.5" and 4.2 gives "4.2".
        /// </summary>
        private static string FmtMm(double value)
        {
            if (Math.Abs(value) >= 10.0)
            {
                return value.ToString("0.0", CultureInfo.InvariantCulture);
            }

            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Starts dragging the overlay, measuring positions relative to PreviewBorder; the overlay
        /// counts as user-positioned from the first press, even without movement.
        /// </summary>
        private void BeamSummaryOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (BeamSummaryOverlay == null)
            {
                return;
            }

            _isBeamSummaryDragging = true;
            _beamSummaryUserPositioned = true;
            _beamSummaryDragStartPoint = e.GetPosition(PreviewBorder);
            _beamSummaryDragStartMargin = BeamSummaryOverlay.Margin;
            BeamSummaryOverlay.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Moves the overlay by the total pointer travel since the drag started; both margins are
        /// kept at 0 or more so it cannot pass the top or left edge.
        /// </summary>
        private void BeamSummaryOverlay_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isBeamSummaryDragging || BeamSummaryOverlay == null)
            {
                return;
            }

            Point p = e.GetPosition(PreviewBorder);
            double dx = p.X - _beamSummaryDragStartPoint.X;
            double dy = p.Y - _beamSummaryDragStartPoint.Y;

            BeamSummaryOverlay.Margin = new Thickness(
                Math.Max(0.0, _beamSummaryDragStartMargin.Left + dx),
                Math.Max(0.0, _beamSummaryDragStartMargin.Top + dy),
                0,
                0);
            e.Handled = true;
        }

        /// <summary>
        /// The redraw recomputes the reserved top height from the overlay's new top margin.
        /// </summary>
        private void BeamSummaryOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isBeamSummaryDragging = false;
            if (BeamSummaryOverlay != null)
            {
                BeamSummaryOverlay.ReleaseMouseCapture();
            }

            RedrawCurrentPreview();
            e.Handled = true;
        }

        /// <summary>
        /// Copies the display flags onto the renderer before each draw. The renderer's own beam
        /// summaries and legend are turned off, and it is told to reserve top space when either the
        /// legend or summaries are enabled.
        /// </summary>
        private void ConfigurePreviewRenderer()
        {
            if (_previewRenderer == null || _viewModel == null)
            {
                return;
            }

            _previewRenderer.ShowNodeLabels = _viewModel.ShowNodeLabels;
            _previewRenderer.NodeLabelMode = _viewModel.NodeLabelMode;
            _previewRenderer.ShowMemberIds = _viewModel.ShowMemberIds;
            _previewRenderer.ShowProfiles = _viewModel.ShowProfiles;
            _previewRenderer.ShowLoads = _viewModel.ShowLoads;
            _previewRenderer.LabelOffsets = _labelOffsets;
            _previewRenderer.ShowReactions = _viewModel.ShowReactions;
            _previewRenderer.ShowPropForces = _viewModel.ShowPropForces;
            _previewRenderer.ShowBeamSummaries = false;
            _previewRenderer.ShowLegend = false;
            _previewRenderer.ReserveLegendSpace = _viewModel.ShowLegend || _viewModel.ShowBeamSummaries;
            _previewRenderer.ViewportScale = GetPreviewScale();
        }
        /// <summary>
        /// Draws a model with optional results. With ShowAnalysisMesh on and a non-empty result
        /// model, that model is drawn instead, and contact and member-force data are dropped, so
        /// neither the overlay nor the renderer shows them.
        /// </summary>
        private void Render(FrameModel model, FrameResult result, IEnumerable<TemporaryContactForceResult> contactForces, IEnumerable<TemporaryMemberForceSummary> memberForces)
        {
            if (_previewRenderer == null)
            {
                _previewRenderer = new TemporaryStructurePreviewRenderer(PreviewCanvas);
            }

            ConfigurePreviewRenderer();

            FrameModel modelToDraw = model;
            IEnumerable<TemporaryContactForceResult> contactsToDraw = contactForces;
            IEnumerable<TemporaryMemberForceSummary> summariesToDraw = memberForces;

            if (_viewModel.ShowAnalysisMesh && result != null && result.Model != null && result.Model.Nodes != null && result.Model.Nodes.Count > 0)
            {
                modelToDraw = result.Model;
                contactsToDraw = null;
                summariesToDraw = null;
            }

            UpdateBeamSummaryOverlay(modelToDraw, result, summariesToDraw);
            _previewRenderer.ExternalReservedTopHeight = EstimateTopOverlayHeight(modelToDraw, summariesToDraw);
            _previewRenderer.Render(modelToDraw, result, contactsToDraw, summariesToDraw);
        }
    }
}
