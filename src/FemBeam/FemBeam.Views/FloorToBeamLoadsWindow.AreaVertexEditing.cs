/*
 * Handles three kinds of canvas input: starting a whole-slab drag only after the pointer has moved
 * a few pixels from the press, panning with the middle mouse button, and editing one vertex of an
 * area load through a small modal dialog opened by right-click. The fields are shared state for
 * the other handlers of this window. A right-click first tries the selected area load, then the
 * others from last to first. The dialog parses, clamps and snaps the typed coordinates and passes
 * a copy of the polygon to TryApplyAreaPolygonEdit. That method validates the copy before it
 * rewrites the real polygon, raises the model change and redraws.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;

using Newtonsoft.Json;

using FL = FemBeam.FloorLoads;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow : Window
    {
        /// <summary>
        /// A pressed slab becomes a whole-slab drag only when TryBeginPendingWholeSlabDrag sees
        /// enough pointer travel; until then these fields hold the press in screen and world
        /// coordinates.
        /// </summary>
        private bool _pendingWholeSlabDrag;
        private SlabSetVm _pendingWholeSlabDragSlab;
        private Point _pendingWholeSlabDragStartScreen;
        private Point _pendingWholeSlabDragStartWorld;
        /// <summary>
        /// This is the Euclidean distance in screen pixels: a move of (5, 5) is about 7.07 px and
        /// stays pending, while (6, 6) is about 8.49 px and starts the drag.
        /// </summary>
        private const double WholeSlabDragStartTolerancePx = 8.0;
        /// <summary>
        /// Prevents EnsureAreaEditorCanvasHooks from subscribing the right-button handler more than
        /// once.
        /// </summary>
        private bool _areaEditorCanvasHooksAttached;
        private bool _dragAreaEdge;

        private MainWindow _canvasPersistenceOwner;
        private bool _canvasPersistenceHooksInstalled;
        private bool _editorCanvasPersistenceHooksInstalled;
        private bool _canvasPersistenceVmHooksInstalled;
        private bool _canvasPersistencePushQueued;
        private bool _canvasPersistenceRestoring;
        /// <summary>
        /// Because this is static, it is shared by every instance of this window for the life of
        /// the process.
        /// </summary>
        private static MainWindow.FloorLayoutCanvasStateDto _lastSessionFloorCanvasState;

        private const double SlabSymbolBodyFactor = 0.28;
        private const double SlabSymbolOffsetFactor = 0.18;
        private const double SlabSymbolHeadPx = 4.0;
        private const double SlabInfoFontSize = 11.0;
        private const double LineLoadSymbolSpacingPx = 24.0;
        private const int LineLoadSymbolMaxSegments = 80;
        private const double LineLoadSymbolMaxHeight_m = 0.45;
        private const double LineLoadSymbolZeroTolerance = 1e-9;

        private readonly VM _vm;
        /// <summary>
        /// Upper bound for a vertex X in the area vertex dialog, which clamps X to the range [0,
        /// _Ltot] before snapping.
        /// </summary>
        private readonly double _Ltot;
        private readonly List<double> _supportXs;

        /// <summary>
        /// Coordinates typed into the vertex dialog are passed to SnapToStep with this step.
        /// </summary>
        private const double GridStep_m = 0.1;
        private const double GridStrong_m = 1.0;
        private const double MarginPx = 44.0;
        private const double HandleRadiusPx = 6.0;
        /// <summary>
        /// Also used as the pixel offset of the vertex dialog from the clicked point.
        /// </summary>
        private const double SnapRadiusPx = 12.0;
        private const double EdgeHitPx = 8.0;
        private const double MinEdgeLen_m = 0.05;
        private const double MinArea_m2 = 0.01;
        private const double BeamLockTol_m = 0.001;
        private const double DuplicateBeamTol_m = 0.001;
        private const double MinTransBeamSpacing_m = 0.5;
        private const double MaxSlabLength_m = 30.0;
        private const string EquivalentLoadGroupByTypeLabel = "By load type";
        private const string EquivalentLoadGroupByObjectLabel = "By load object";

        private double _panX_m;
        private double _panY_m;
        private double _viewYMax_m;
        private bool _isPanning;
        /// <summary>
        /// Snapshots taken when the middle button goes down; _panStartX_m and _panStartY_m hold the
        /// pan offsets at that moment.
        /// </summary>
        private Point _panStartScreen;
        private double _panStartX_m;
        private double _panStartY_m;

        private bool _isPlacingLineLoad;
        private Point _lineLoadStartWorld;
        private SlabSetVm _lineLoadStartSlab;
        private bool _isPlacingAreaLoad;

        private ToolMode _mode;
        private bool _isDragging;
        private bool _dragVertex;
        private bool _dragEdge;
        private bool _dragBeamEnd;
        private Point _mouseDownWorld;
        private List<Point> _origPoly;
        private bool[] _origLocked;

        private bool _dragAreaVertex;
        private AreaLoadVm _dragAreaLoad;
        private bool _dragAreaWhole;
        private Point _origAreaMouseDownWorld;
        private bool _dragAreaPlanePoint;
        private List<Point> _origAreaPoly;
        private Point _origAreaP1;
        private Point _origAreaP2;
        private Point _origAreaP3;

        private PointLoadVm _dragPointLoad;
        private Point _origPointLoadPosition;

        private LineLoadVm _dragLineLoad;
        private bool _dragLineStart;
        private bool _dragLineEnd;
        private bool _dragLineWhole;
        private Point _origLineStart;
        private Point _origLineEnd;
        private Point _origLineMouseDownWorld;

        /// <summary>
        /// These are static, so the shared preset values outlive any single window instance.
        /// </summary>
        private static string _persistedSharedLoadSetName;
        private static string _persistedSharedSlabPropName;
        private static double? _persistedSharedB_m;
        private static double? _persistedSharedL_m;
        private static double? _persistedSharedL1_m;
        private static double? _persistedSharedL2_m;
        private static double? _persistedSharedShareToMain;
        private static bool? _persistedSharedIsRectangular;
        private static FL.FloorLoadTransferMode? _persistedSharedTransferMode;

        private bool _isApplySharedPresetsMode;
        private bool _suspendSharedPresetAutoApply;
        private bool _suspendSharedPresetSelectionSync;
        private bool _suppressSlabSelectionSync;

        private bool _isRectSelecting;
        private bool _rectSelectAdditive;
        private Point _rectSelectStartScreen;
        private Point _rectSelectCurrentScreen;
        private const double RectSelectionMinSizePx = 4.0;

        private DispatcherTimer _liveUpdateTimer;
        private bool _liveUpdatePending;
        private bool _suppressEquivalentGridSelectionSync;

        /// <summary>
        /// Returns false when the named checkbox is not found, is unchecked, or is indeterminate
        /// (IsChecked null).
        /// </summary>
        private bool IsWholeSlabDragEnabled()
        {
            if (FindName("WholeSlabDragCheckBox") is CheckBox cb)
                return cb.IsChecked == true;

            return false;
        }

        private void ResetPendingWholeSlabDrag()
        {
            _pendingWholeSlabDrag = false;
            _pendingWholeSlabDragSlab = null;
            _pendingWholeSlabDragStartScreen = default(Point);
            _pendingWholeSlabDragStartWorld = default(Point);
        }

        /// <summary>
        /// Returns true only when a press is pending with a slab, the pointer has moved at least
        /// the tolerance, and the slab polygon has three or more points. A move below the tolerance
        /// returns false but leaves the press pending for the next move.
        /// </summary>
        private bool TryBeginPendingWholeSlabDrag(Point currentScreen)
        {
            if (!_pendingWholeSlabDrag || _pendingWholeSlabDragSlab == null)
                return false;

            if ((currentScreen - _pendingWholeSlabDragStartScreen).Length < WholeSlabDragStartTolerancePx)
                return false;

            // A degenerate polygon cancels the pending press instead of leaving it to retry on
            // every move.
            if (_pendingWholeSlabDragSlab.Poly == null || _pendingWholeSlabDragSlab.Poly.Count < 3)
            {
                ResetPendingWholeSlabDrag();
                return false;
            }

            _isDragging = true;
            // The press-time world point is the anchor, so the displacement includes the movement
            // made inside the tolerance and the slab does not jump.
            _mouseDownWorld = _pendingWholeSlabDragStartWorld;
            // The original polygon and its lock flags are snapshotted so the drag can be computed
            // from the starting shape.
            _origPoly = ClonePoints(_pendingWholeSlabDragSlab.Poly);
            _origLocked = ComputeEditableBeamLocked(_pendingWholeSlabDragSlab, _origPoly);

            // Clears the pending state so later moves during this drag do not restart it.
            ResetPendingWholeSlabDrag();
            return true;
        }

private void LoadsVisibilityToggle_Checked(object sender, RoutedEventArgs e)
{
    _showCanvasLoads = true;
    Redraw();
}

private void LoadsVisibilityToggle_Unchecked(object sender, RoutedEventArgs e)
{
    // Clearing the flag alone would leave hidden loads still selected, so the selections are
    // cleared below.
    _showCanvasLoads = false;

    // Hide existing load markers and deselect them.
    if (_vm != null)
    {
        _vm.SelectedPointLoad = null;
        _vm.SelectedLineLoad = null;
        _vm.SelectedAreaLoad = null;
    }

    Redraw();
}
        /// <summary>
        /// Subscribes to the tunnelling Preview event, so Canvas_MouseRightButtonDown runs before
        /// children of the canvas see the right-click. The flag keeps it from being attached twice,
        /// which would open the dialog twice.
        /// </summary>
        private void EnsureAreaEditorCanvasHooks()
        {
            if (_areaEditorCanvasHooksAttached || EditorCanvas == null)
                return;

            EditorCanvas.PreviewMouseRightButtonDown += Canvas_MouseRightButtonDown;
            _areaEditorCanvasHooksAttached = true;
        }

        private void Canvas_MouseMiddleButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (EditorCanvas == null)
                return;

            if (e.ChangedButton != MouseButton.Middle)
                return;

            _isPanning = true;
            _panStartScreen = e.GetPosition(EditorCanvas);
            _panStartX_m = _panX_m;
            _panStartY_m = _panY_m;

            // Capturing the mouse makes the button-up reach the canvas even when it is released
            // outside it. Mouse.OverrideCursor changes the cursor for the whole application until
            // the up handler resets it.
            EditorCanvas.CaptureMouse();
            Mouse.OverrideCursor = Cursors.ScrollAll;
            e.Handled = true;
        }

        private void Canvas_MouseMiddleButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle)
                return;

            // _isPanning is only set by the down handler after its EditorCanvas null check, so
            // EditorCanvas is non-null below.
            if (!_isPanning)
                return;

            _isPanning = false;
            EditorCanvas.ReleaseMouseCapture();
            Mouse.OverrideCursor = null;
            e.Handled = true;
        }

        private void Canvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The first right-click attaches the preview hook, so later right-clicks come through
            // PreviewMouseRightButtonDown.
            EnsureAreaEditorCanvasHooks();

            if (EditorCanvas == null || _vm == null)
                return;

            // A right-click during a drag or pan is ignored so the vertex dialog cannot interrupt
            // it.
            if (_isDragging || _isPanning)
                return;

            // Placement tools keep right-click for themselves; vertex editing is only offered in
            // the other modes.
            if (_mode == ToolMode.PlaceRect || _mode == ToolMode.AddTransBeam || _mode == ToolMode.AddPointLoad || _mode == ToolMode.AddLineLoad)
                return;

            Point screen = e.GetPosition(EditorCanvas);

            AreaLoadVm area;
            int vertexIndex;
            // Uses a 16 px hit radius, wider than HandleRadiusPx, to make the right-click target
            // easier to hit.
            if (!TryHitTestAreaVertexForEditing(screen, 16.0, out area, out vertexIndex))
                return;

            if (area == null || area.UseSlabGeometry)
                return; // slab-geometry areas are not edited here.

            // Selection, the editor panel and the redraw are updated before the modal dialog
            // opens, so the chosen area is shown selected while the dialog is up.
            ClearSlabSelection();
            _vm.SelectedAreaLoad = area;
            _vm.SelectedPointLoad = null;
            _vm.SelectedLineLoad = null;
            _vm.SelectedBeam = null;
            RefreshAreaLoadEditorFromSelection();
            Redraw();

            ShowAreaVertexEditorDialog(screen, area, vertexIndex);
            e.Handled = true;
        }

        /// <summary>
        /// Sets area to null and vertexIndex to -1 on a miss, and relies on HitTestAreaLoadVertex
        /// returning a negative index when no vertex is within tolPx.
        /// </summary>
        private bool TryHitTestAreaVertexForEditing(Point screen, double tolPx, out AreaLoadVm area, out int vertexIndex)
        {
            area = null;
            vertexIndex = -1;

            if (_vm == null || _vm.AreaLoads == null)
                return false;

            // The selected area is tried first, so its vertex wins where it overlaps another area.
            // This branch does not filter UseSlabGeometry; the caller rejects such areas
            // afterwards.
            if (_vm.SelectedAreaLoad != null)
            {
                int selectedVertex = HitTestAreaLoadVertex(_vm.SelectedAreaLoad, screen, tolPx);
                if (selectedVertex >= 0)
                {
                    area = _vm.SelectedAreaLoad;
                    vertexIndex = selectedVertex;
                    return true;
                }
            }

            // Walks from the last area to the first and skips null and slab-geometry areas, so
            // among overlapping vertices the last-added area wins.
            for (int i = _vm.AreaLoads.Count - 1; i >= 0; i--)
            {
                AreaLoadVm vm = _vm.AreaLoads[i];
                if (vm == null || vm.UseSlabGeometry)
                    continue;

                int idx = HitTestAreaLoadVertex(vm, screen, tolPx);
                if (idx < 0)
                    continue;

                area = vm;
                vertexIndex = idx;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing for an out-of-range vertexIndex. The text boxes start with the current
        /// vertex in invariant "0.###" format, so 2.34567 shows as "2.346".
        /// </summary>
        private void ShowAreaVertexEditorDialog(Point screen, AreaLoadVm area, int vertexIndex)
        {
            if (EditorCanvas == null || area == null || area.Polygon == null)
                return;

            if (vertexIndex < 0 || vertexIndex >= area.Polygon.Count)
                return;

            Point p = area.Polygon[vertexIndex];
            // PointToScreen turns the canvas-relative click into screen coordinates, and the
            // dialog opens just below and to the right of it.
            Point s = EditorCanvas.PointToScreen(screen);

            Window win = new Window
            {
                Owner = this,
                Title = "Area vertex",
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = s.X + SnapRadiusPx,
                Top = s.Y + SnapRadiusPx
            };

            var grid = new Grid { Margin = new Thickness(10) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var lblX = new TextBlock { Text = "X:", Margin = new Thickness(0, 0, 8, 6), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(lblX, 0); Grid.SetColumn(lblX, 0);
            grid.Children.Add(lblX);

            var boxX = new TextBox
            {
                Width = 90,
                Margin = new Thickness(0, 0, 0, 6),
                Text = p.X.ToString("0.###", CultureInfo.InvariantCulture)
            };
            Grid.SetRow(boxX, 0); Grid.SetColumn(boxX, 1);
            grid.Children.Add(boxX);

            var lblY = new TextBlock { Text = "Y:", Margin = new Thickness(0, 0, 8, 8), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(lblY, 1); Grid.SetColumn(lblY, 0);
            grid.Children.Add(lblY);

            var boxY = new TextBox
            {
                Width = 90,
                Margin = new Thickness(0, 0, 0, 8),
                Text = p.Y.ToString("0.###", CultureInfo.InvariantCulture)
            };
            Grid.SetRow(boxY, 1); Grid.SetColumn(boxY, 1);
            grid.Children.Add(boxY);

            var panelButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsDefault makes Enter press Apply, and IsCancel on the other button makes Esc press
            // Cancel.
            var btnApply = new Button { Content = "Apply", MinWidth = 70, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
            var btnCancel = new Button { Content = "Cancel", MinWidth = 70, IsCancel = true };
            panelButtons.Children.Add(btnApply);
            panelButtons.Children.Add(btnCancel);
            Grid.SetRow(panelButtons, 2); Grid.SetColumnSpan(panelButtons, 2);
            grid.Children.Add(panelButtons);

            btnApply.Click += (o, args) =>
            {
                double x;
                // Commas become dots before parsing, so "1,5" reads as 1.5. A parse failure shows
                // a message and keeps the dialog open.
                if (!double.TryParse((boxX.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out x))
                {
                    MessageBox.Show("Invalid X value.", "Area vertex", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                double y;
                if (!double.TryParse((boxY.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out y))
                {
                    MessageBox.Show("Invalid Y value.", "Area vertex", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // X is clamped first, so -0.4 becomes 0 before snapping. Y is snapped first and
                // then forced to the area's side: for a Top area a negative result becomes 0, and
                // for any other side a positive result becomes 0.
                x = SnapToStep(Clamp(x, 0.0, _Ltot), GridStep_m);
                y = ClampAreaYToSide(SnapToStep(y, GridStep_m), area.Side);

                // Only a copy is edited, so a rejected edit leaves area.Polygon unchanged.
                var trial = ClonePointsList(area.Polygon);
                trial[vertexIndex] = new Point(x, y);

                // On failure the dialog stays open with the typed values, so the user can correct
                // them.
                if (!TryApplyAreaPolygonEdit(area, trial))
                {
                    MessageBox.Show("The edited vertex produces an invalid polygon or leaves uncovered slab area.", "Area vertex", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                RefreshAreaLoadEditorFromSelection();
                win.DialogResult = true;
                win.Close();
            };

            // Cancel closes without applying anything and without setting DialogResult.
            btnCancel.Click += (o, args) => win.Close();

            win.Content = grid;
            win.ShowDialog();
        }

        /// <summary>
        /// Top areas keep y ≥ 0 and every other side keeps y ≤ 0, so y = 0 is allowed on both.
        /// </summary>
        private double ClampAreaYToSide(double y, FL.FloorSide side)
        {
            return side == FL.FloorSide.Top ? Math.Max(0.0, y) : Math.Min(0.0, y);
        }

        /// <summary>
        /// Returns false without changing anything when the trial is null or fails
        /// IsValidAreaPolygon. Otherwise it rewrites the existing Polygon with Clear and Add
        /// instead of assigning a new list, so anything holding that collection sees the new
        /// vertices.
        /// </summary>
        private bool TryApplyAreaPolygonEdit(AreaLoadVm area, List<Point> trial)
        {
            if (area == null || trial == null)
                return false;

            if (!IsValidAreaPolygon(area, trial))
                return false;

            area.Polygon.Clear();
            for (int i = 0; i < trial.Count; i++)
                area.Polygon.Add(trial[i]);

            // Runs after the polygon is rewritten, so the plane points are synced against the new
            // vertices and not the old ones.
            SyncLockedAreaPlanePoints(area);

            // The model change is raised only after both the polygon and the plane points are
            // updated.
            _vm.RaiseModelChanged();
            Redraw();
            return true;
        }
    }
}
