/*
 * Builds the floor-to-beam loads editor around its view model. The constructor turns span lengths
 * into support positions, creates the VM from the initial floor model and restores editor values
 * kept from earlier openings in this session. It then wires model and property changes to redraws,
 * editor refreshes and the debounced live update. Edits in the side panels reach the selected
 * slab, load or beam through the SourceUpdated handlers, which raise the VM's model change. Tool
 * modes and keys decide how canvas clicks act, and OK captures a report snapshot before the
 * Output* properties are read back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FemBeam.FloorLoads;

namespace FemBeam.Views
{
    /// <summary>
    /// The floor-to-beam loads editor: slabs, transverse beams and point, line and area floor loads drawn in plan
    /// beside the main beam, and the loads they put on it. MainWindow opens it with the floor model it keeps and
    /// reads the edited model back from the Output* properties.
    /// </summary>
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>
        /// Static, so the slab info text setting carries over to later editors in the same session;
        /// it is written when ShowSlabInfoText changes and read by RestoreSharedEditorValues.
        /// </summary>
        private static bool? _persistedShowSlabInfoText;

        /// <summary>
        /// The slab multi-selection; a change of VM.SelectedSlab replaces it with that one slab
        /// unless _suppressSlabSelectionSync is set.
        /// </summary>
        private readonly List<SlabSetVm> _selectedSlabs = new List<SlabSetVm>();
        /// <summary>
        /// Vertices of an area load polygon being drawn; SetMode clears it, and Enter finishes the
        /// draft only while it holds points.
        /// </summary>
        private readonly List<Point> _areaLoadDraftPoints = new List<Point>();
        private readonly List<GlobalDistSeg> _overlayDist = new List<GlobalDistSeg>();
        private readonly List<GlobalPointLoad> _overlayPts = new List<GlobalPointLoad>();
        private readonly List<OverlayTextTag> _overlayTextTags = new List<OverlayTextTag>();

        private double _zoom = 1.0;
        private GridDisplayMode _gridDisplayMode = GridDisplayMode.Full;
        private bool _showCanvasLoads = true;
        private bool _showSelectedAreaLoadEquivalentLoads = true;
        private bool _showSelectedAreaLoadPlanePointLabels = true;
        private bool _showSelectedAreaLoadVertexCoordinates = true;

        /// <summary>
        /// -1 means nothing is being dragged.
        /// </summary>
        private int _dragVertexIndex = -1;
        private int _dragEdgeIndex = -1;
        private int _dragAreaVertexIndex = -1;
        private int _dragAreaEdgeIndex = -1;
        private int _dragAreaPlanePointIndex;

        /// <param name="L_span">Length of the main beam [m].</param>
        /// <param name="span_m">Span lengths [m]; the supports stand at their running sums.</param>
        public FloorToBeamLoadsWindow(
            double L_span,
            IList<double> span_m,
            IEnumerable<FloorSlabModel> initialSlabs,
            IEnumerable<TransverseBeamModel> initialGirders,
            IEnumerable<FloorPointLoadModel> initialPointLoads,
            IEnumerable<FloorLineLoadModel> initialLineLoads,
            IEnumerable<FloorAreaLoadModel> initialAreaLoads,
            bool initialReplaceExistingLoads,
            bool initialShowEquivalentLoads)
        {
            // Supports stand at 0 and at the running sums of the positive spans: spans {5, 0, 4}
            // give supports {0, 5, 9}, and zero or negative spans are skipped.
            _supportXs = new List<double> { 0.0 };
            if (span_m != null)
            {
                foreach (double span in span_m.Where(s => s > 0.0))
                    _supportXs.Add(_supportXs[_supportXs.Count - 1] + span);
            }

            // A positive L_span wins; otherwise the length is the last support. With no positive
            // span a second support is added at the total length, so L_span 6 and no spans give
            // {0, 6}.
            _Ltot = L_span > 0.0 ? L_span : _supportXs[_supportXs.Count - 1];
            if (_supportXs.Count < 2)
                _supportXs.Add(_Ltot);

            // The VM and its restored values exist before InitializeComponent and DataContext, so
            // the controls first bind to the restored values.
            _vm = new VM(_Ltot, initialSlabs, initialGirders, initialPointLoads, initialLineLoads, initialAreaLoads);
            _vm.ReplaceExistingLoads = initialReplaceExistingLoads;
            _vm.ShowEquivalentLoads = initialShowEquivalentLoads;
            RestoreSharedEditorValues();

            InitializeComponent();
            DataContext = _vm;

            // A 300 ms debounce for live updates; TryPushLiveUpdate restarts it on each change.
            _liveUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _liveUpdateTimer.Tick += LiveUpdateTimer_Tick;

            _vm.ModelChanged += Vm_ModelChanged;
            _vm.PropertyChanged += Vm_PropertyChanged;
            InitializeCanvasPersistenceAfterConstruction();

            // Work that needs the built visual tree runs on Loaded; the grid mode combo is synced
            // at Background priority, after pending higher-priority dispatcher work has run.
            Loaded += (s, e) =>
            {
                RefreshSlabEditorFromSelection();
                RefreshEquivalentLoadRows();
                ApplyEquivalentLoadsGridGrouping();
                Redraw();
                Dispatcher.BeginInvoke(new Action(SyncGridModeCombo), DispatcherPriority.Background);
            };
        }

        /// <summary>The slabs, one per load type (G always, Q and S where not zero), each with its outline and load set.</summary>
        public List<FloorSlabModel> OutputSlabs
        {
            get
            {
                // Slabs with fewer than three outline points are left out. A slab with G 3, Q 2
                // and S 0 kN/m² gives two models, G and Q; G is output even when zero.
                var slabs = new List<FloorSlabModel>();
                foreach (SlabSetVm s in _vm.Slabs)
                {
                    if (s == null || s.Poly == null || s.Poly.Count < 3)
                        continue;

                    AddOutputSlab(slabs, s, "G", s.Gk_kNpm2, true);
                    AddOutputSlab(slabs, s, "Q", s.Qk_kNpm2, false);
                    AddOutputSlab(slabs, s, "S", s.Sk_kNpm2, false);
                }

                return slabs;
            }
        }

        public List<TransverseBeamModel> OutputTransverseBeams
        {
            get { return _vm.TransverseBeams.Where(b => b != null).Select(b => b.CloneModel()).ToList(); }
        }

        public List<FloorPointLoadModel> OutputPointLoads
        {
            get
            {
                // New model objects are built on each read, so changes the caller makes to them do
                // not reach the editor's loads.
                return _vm.PointLoads.Where(p => p != null).Select(p => new FloorPointLoadModel
                {
                    Name = p.Name,
                    Position = p.Position,
                    Side = p.Side,
                    Gk_kN = p.Gk_kN,
                    Qk_kN = p.Qk_kN,
                    Sk_kN = p.Sk_kN,
                    DistributionFactor = p.DistributionFactor
                }).ToList();
            }
        }

        public List<FloorLineLoadModel> OutputLineLoads
        {
            get
            {
                return _vm.LineLoads.Where(l => l != null).Select(l => new FloorLineLoadModel
                {
                    Name = l.Name,
                    Start = l.Start,
                    End = l.End,
                    Side = l.Side,
                    GkStart_kN = l.GkStart_kN,
                    QkStart_kN = l.QkStart_kN,
                    SkStart_kN = l.SkStart_kN,
                    GkEnd_kN = l.GkEnd_kN,
                    QkEnd_kN = l.QkEnd_kN,
                    SkEnd_kN = l.SkEnd_kN,
                    DistributionFactor = l.DistributionFactor
                }).ToList();
            }
        }

        public List<FloorAreaLoadModel> OutputAreaLoads
        {
            get { return _vm.AreaLoads.Where(a => a != null).Select(a => a.CloneModel()).ToList(); }
        }

        /// <summary>Whether the generated loads replace the floor loads the beam already has.</summary>
        public bool ReplaceExistingLoads
        {
            get { return _vm.ReplaceExistingLoads; }
        }

        public bool ShowEquivalentLoads
        {
            get { return _vm.ShowEquivalentLoads; }
        }

        /// <summary>Whether each change is handed to <see cref="LiveUpdateSink"/> while the editor is open.</summary>
        public bool LiveUpdateEnabled { get; private set; }

        /// <summary>Called (debounced) after changes while <see cref="LiveUpdateEnabled"/> is on.</summary>
        public Action LiveUpdateSink { get; set; }

        /// <summary>The floor layout as drawn when the editor was closed with OK, for the report.</summary>
        public BitmapSource ReportLayoutSnapshot { get; private set; }

        public void SetInitialLiveUpdate(bool enabled)
        {
            // The check box may not exist yet, hence the null test; the flag is set either way.
            LiveUpdateEnabled = enabled;
            if (LiveUpdateCheck != null)
                LiveUpdateCheck.IsChecked = enabled;
        }

        private static void AddOutputSlab(List<FloorSlabModel> slabs, SlabSetVm s, string type, double load_kNpm2, bool always)
        {
            // Q and S loads within LineLoadSymbolZeroTolerance of zero produce no slab, while G is
            // always written.
            if (!always && Math.Abs(load_kNpm2) <= LineLoadSymbolZeroTolerance)
                return;

            slabs.Add(new FloorSlabModel
            {
                Type = type,
                Side = s.Side,
                SurfaceLoad_kNpm2 = load_kNpm2,
                TransferMode = s.TransferMode,
                ShareToMain = s.ShareToMain,
                LoadSetName = s.LoadSetName,
                SlabPropName = s.SlabPropName,
                Poly = s.Poly.Select(p => new Point(p.X, p.Y)).ToList()
            });
        }

        // The new-slab values and presets the editor had when it was last closed in this session.
        private void RestoreSharedEditorValues()
        {
            // Only values stored from an earlier editor overwrite the VM's defaults; unset ones
            // leave them.
            if (_persistedSharedB_m.HasValue) _vm.NewSlabB_m = _persistedSharedB_m.Value;
            if (_persistedSharedL_m.HasValue) _vm.NewSlabL_m = _persistedSharedL_m.Value;
            if (_persistedSharedL1_m.HasValue) _vm.NewSlabL1_m = _persistedSharedL1_m.Value;
            if (_persistedSharedL2_m.HasValue) _vm.NewSlabL2_m = _persistedSharedL2_m.Value;
            if (_persistedSharedShareToMain.HasValue) _vm.NewSlabShareToMain = _persistedSharedShareToMain.Value;
            if (_persistedSharedIsRectangular.HasValue) _vm.NewSlabIsRectangular = _persistedSharedIsRectangular.Value;
            if (_persistedSharedTransferMode.HasValue) _vm.NewSlabTransferMode = _persistedSharedTransferMode.Value;
            if (_persistedShowSlabInfoText.HasValue) _vm.ShowSlabInfoText = _persistedShowSlabInfoText.Value;

            // Presets are found again by name first, because the new-slab loads derived next
            // depend on the selected presets; the displayed loads are refreshed last.
            TrySelectSharedLoadSetByName(_persistedSharedLoadSetName);
            TrySelectSharedSlabPropByName(_persistedSharedSlabPropName);
            UpdateNewSlabDerivedLoadsFromSharedPresets();
            RefreshEditorDisplayedLoads();
        }

        private void Vm_ModelChanged()
        {
            // Order: equivalent load rows, the canvas, selection overlays, then the previews of
            // the selected point and line loads; the live update is queued last so it follows a
            // complete refresh.
            RefreshEquivalentLoadRows();
            Redraw();
            RefreshSelectionOverlayVisuals();

            if (_vm.SelectedPointLoad != null)
                _vm.SelectedPointLoadEquivalentPreview = BuildSelectedPointLoadEquivalentPreview(_vm.SelectedPointLoad);
            if (_vm.SelectedLineLoad != null)
                _vm.SelectedLineLoadEquivalentPreview = BuildSelectedLineLoadEquivalentPreview(_vm.SelectedLineLoad);

            TryPushLiveUpdate();
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(VM.SelectedSlab):
                    // While suppression is on, the multi-selection is left as it is; otherwise the
                    // new single selection replaces it.
                    if (!_suppressSlabSelectionSync)
                    {
                        _selectedSlabs.Clear();
                        if (_vm.SelectedSlab != null)
                            _selectedSlabs.Add(_vm.SelectedSlab);
                    }

                    RefreshSlabEditorFromSelection();
                    SyncSelectedExistingLoadSetSelection();
                    SyncSelectedSlabPropSelection();
                    RefreshEditorDisplayedLoads();
                    UpdateEquivalentLoadHighlights();
                    break;

                case nameof(VM.SelectedLoadSet):
                case nameof(VM.SelectedSlabProp):
                    // With preset sync suspended, nothing runs for a load set or slab prop change,
                    // including the refresh of displayed loads.
                    if (_suspendSharedPresetSelectionSync)
                        break;

                    // Derives the new-slab loads, remembers the choice for later editors, then
                    // applies the presets to the selected slab.
                    UpdateNewSlabDerivedLoadsFromSharedPresets();
                    RememberCurrentSharedPresetSelections();
                    AutoApplySharedPresetsToSelectedSlab();
                    RefreshEditorDisplayedLoads();
                    break;

                case nameof(VM.SelectedPointLoad):
                    RefreshPointLoadEditorFromSelection();
                    UpdateEquivalentLoadHighlights();
                    break;

                case nameof(VM.SelectedLineLoad):
                    RefreshLineLoadEditorFromSelection();
                    UpdateEquivalentLoadHighlights();
                    break;

                case nameof(VM.SelectedAreaLoad):
                    RefreshAreaLoadEditorFromSelection();
                    UpdateEquivalentLoadHighlights();
                    break;

                case nameof(VM.ShowEquivalentLoads):
                case nameof(VM.ShowSlabInfoText):
                case nameof(VM.SelectedSlabColorMode):
                    // Only ShowSlabInfoText is kept across editors; all three cases redraw.
                    if (e.PropertyName == nameof(VM.ShowSlabInfoText))
                        _persistedShowSlabInfoText = _vm.ShowSlabInfoText;
                    Redraw();
                    break;

                case nameof(VM.SelectedEquivalentLoadGroupingMode):
                    ApplyEquivalentLoadsGridGrouping();
                    break;
            }
        }

        // The editor panels write back to the selected object only when the user edits them
        // (Binding.SourceUpdated), not when they are refreshed from a new selection.

        private void SlabLoadsEditor_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            // Writes the editor's G, Q and S only to VM.SelectedSlab, not to every slab of a
            // multi-selection.
            SlabSetVm slab = _vm.SelectedSlab;
            if (slab == null)
                return;

            slab.Gk_kNpm2 = _vm.EditorGk_kNpm2;
            slab.Qk_kNpm2 = _vm.EditorQk_kNpm2;
            slab.Sk_kNpm2 = _vm.EditorSk_kNpm2;
            _vm.RaiseModelChanged();
        }

        private void ExistingSlabLoadSet_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            FloorLoadSet set = _vm.SelectedExistingSlabLoadSet;
            List<SlabSetVm> slabs = GetSelectedSlabsSnapshot();
            if (set == null || slabs.Count == 0)
                return;

            // Every selected slab gets the set, then its loads are recomputed with its own slab
            // properties, found by name.
            foreach (SlabSetVm slab in slabs)
            {
                ApplyLoadSetToSlab(slab, set);
                RecomputeSlabLoadsFromSelections(slab, set, FindSlabPropByName(slab.SlabPropName));
            }

            RefreshEditorDisplayedLoads();
            _vm.RaiseModelChanged();
        }

        private void BeamEditor_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            if (_vm.SelectedBeam != null)
                _vm.RaiseModelChanged();
        }

        private void PointLoadEditor_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            PointLoadVm load = _vm.SelectedPointLoad;
            if (load == null)
                return;

            // Load values are always written. The position changes only when a slab lies under the
            // new point; otherwise the load keeps its old position and side.
            load.Gk_kN = _vm.NewPointLoadG_kN;
            load.Qk_kN = _vm.NewPointLoadQ_kN;
            load.Sk_kN = _vm.NewPointLoadS_kN;
            load.DistributionFactor = _vm.NewPointLoadDistributionFactor;

            // x is clamped to the beam, [0, _Ltot], then both coordinates are snapped to the grid:
            // with _Ltot 10, a typed x of 12.3 becomes 10 before snapping.
            var position = new Point(SnapToStep(Clamp(_vm.NewPointLoadX_m, 0.0, _Ltot), GridStep_m), SnapToStep(_vm.NewPointLoadY_m, GridStep_m));
            SlabSetVm host = FindSlabUnderPoint(position);
            if (host != null)
            {
                load.Position = position;
                load.Side = host.Side;
            }

            // Refreshing from the selection puts the stored position back in the editor when the
            // move was refused.
            RefreshPointLoadEditorFromSelection();
            _vm.RaiseModelChanged();
        }

        private void LineLoadEditor_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            LineLoadVm load = _vm.SelectedLineLoad;
            if (load == null)
                return;

            load.GkStart_kN = _vm.NewLineLoadGStart_kN;
            load.QkStart_kN = _vm.NewLineLoadQStart_kN;
            load.SkStart_kN = _vm.NewLineLoadSStart_kN;
            load.GkEnd_kN = _vm.NewLineLoadGEnd_kN;
            load.QkEnd_kN = _vm.NewLineLoadQEnd_kN;
            load.SkEnd_kN = _vm.NewLineLoadSEnd_kN;
            load.DistributionFactor = _vm.NewLineLoadDistributionFactor;

            var start = new Point(SnapToStep(Clamp(_vm.NewLineLoadStartX_m, 0.0, _Ltot), GridStep_m), SnapToStep(_vm.NewLineLoadStartY_m, GridStep_m));
            var end = new Point(SnapToStep(Clamp(_vm.NewLineLoadEndX_m, 0.0, _Ltot), GridStep_m), SnapToStep(_vm.NewLineLoadEndY_m, GridStep_m));
            List<LineSlabClipPart> parts;
            string reason;
            // Both endpoints move only when the line can be placed on slabs on its side; otherwise
            // the reason goes to the status text and the old endpoints stay.
            if (TryResolveLineLoadHostParts(start, end, load.Side, out parts, out reason))
            {
                load.Start = start;
                load.End = end;
            }
            else if (!string.IsNullOrWhiteSpace(reason))
            {
                _vm.StatusText = reason;
            }

            RefreshLineLoadEditorFromSelection();
            _vm.RaiseModelChanged();
        }

        private void AreaLoadEditor_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            AreaLoadVm area = _vm.SelectedAreaLoad;
            if (area == null)
                return;

            area.DistributionFactor = _vm.NewAreaLoadDistributionFactor;
            area.LockPlanePointsToFirstThreeVertices = _vm.NewAreaLoadLockPlanePointsToFirstThreeVertices;
            area.P1.Gk_kNpm2 = _vm.NewAreaP1G_kNpm2;
            area.P1.Qk_kNpm2 = _vm.NewAreaP1Q_kNpm2;
            area.P1.Sk_kNpm2 = _vm.NewAreaP1S_kNpm2;
            area.P2.Gk_kNpm2 = _vm.NewAreaP2G_kNpm2;
            area.P2.Qk_kNpm2 = _vm.NewAreaP2Q_kNpm2;
            area.P2.Sk_kNpm2 = _vm.NewAreaP2S_kNpm2;
            area.P3.Gk_kNpm2 = _vm.NewAreaP3G_kNpm2;
            area.P3.Qk_kNpm2 = _vm.NewAreaP3Q_kNpm2;
            area.P3.Sk_kNpm2 = _vm.NewAreaP3S_kNpm2;
            // Called after the lock flag and plane point loads are copied, so it works on the
            // updated values.
            SyncLockedAreaPlanePoints(area);
            _vm.RaiseModelChanged();
        }

        private void ToolMode_Checked(object sender, RoutedEventArgs e)
        {
            ToolMode mode;
            // The mode != _mode test ends the loop when SetMode itself checks this radio button,
            // which raises Checked again. Enum.TryParse here is case sensitive.
            if (sender is RadioButton rb && rb.Tag is string tag && Enum.TryParse(tag, out mode) && mode != _mode)
                SetMode(mode);
        }

        private void SetMode(ToolMode mode)
        {
            // The apply-presets mode is left first; any line or area load being placed is then
            // dropped.
            if (_isApplySharedPresetsMode)
                ExitApplySharedPresetsMode();

            _mode = mode;
            _isPlacingLineLoad = false;
            _lineLoadStartSlab = null;
            _areaLoadDraftPoints.Clear();
            _isPlacingAreaLoad = false;

            if (ToolModePanel != null)
            {
                // Keeps the radio buttons in step when the mode is set from code, for example by
                // Escape.
                foreach (RadioButton rb in ToolModePanel.Children.OfType<RadioButton>())
                {
                    if (string.Equals(rb.Tag as string, mode.ToString(), StringComparison.Ordinal) && rb.IsChecked != true)
                        rb.IsChecked = true;
                }
            }

            switch (mode)
            {
                case ToolMode.PlaceRect:
                    _vm.StatusText = "Click beside the main beam to place a slab (size and transfer from the slab panel).";
                    break;
                case ToolMode.AddTransBeam:
                    _vm.StatusText = "Click beside the main beam to place a transverse beam (minimum spacing 0.5 m).";
                    break;
                case ToolMode.AddPointLoad:
                    _vm.StatusText = "Click inside a slab to place a point load.";
                    break;
                case ToolMode.AddLineLoad:
                    _vm.StatusText = "Click the start, then the end of a line load inside slabs. Esc cancels.";
                    break;
                case ToolMode.AddAreaLoad:
                    _vm.StatusText = _vm.NewAreaLoadUseSlabGeometry
                        ? "Click a slab to load it with an area load of its outline."
                        : "Click the polygon points inside slabs. Double-click or Enter to finish, Esc cancels.";
                    break;
                default:
                    _vm.StatusText = "Select/drag. Middle mouse = pan. Drag on empty space to rectangle-select slabs. Side edges stay perpendicular to main beam.";
                    break;
            }

            Redraw();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys typed into a text box or combo box keep their editing meaning, so Delete there
            // never deletes a canvas object.
            if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox)
                return;

            if (e.Key == Key.Escape)
            {
                // Escape undoes one thing at a time: it leaves preset mode, else cancels a
                // placement by re-entering the same mode, else returns to Select. In Select with
                // nothing pending, the key is left unhandled.
                if (_isApplySharedPresetsMode)
                    ExitApplySharedPresetsMode();
                else if (_isPlacingLineLoad || _isPlacingAreaLoad)
                    SetMode(_mode);
                else if (_mode != ToolMode.Select)
                    SetMode(ToolMode.Select);
                else
                    return;

                e.Handled = true;
            }
            else if (e.Key == Key.Enter && _mode == ToolMode.AddAreaLoad && _areaLoadDraftPoints.Count > 0)
            {
                FinishAreaLoadPolygonDraft();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                // Marked handled even when nothing was selected.
                DeleteSelection();
                e.Handled = true;
            }
        }

        private void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelection();
        }

        // Removes the selected load, or else the selected transverse beam, or else the selected slabs.
        private void DeleteSelection()
        {
            // Removes one kind per call, in the order point load, line load, area load, transverse
            // beam, slabs; a second Delete removes the next selected kind.
            if (_vm.SelectedPointLoad != null)
            {
                _vm.PointLoads.Remove(_vm.SelectedPointLoad);
                _vm.SelectedPointLoad = null;
            }
            else if (_vm.SelectedLineLoad != null)
            {
                _vm.LineLoads.Remove(_vm.SelectedLineLoad);
                _vm.SelectedLineLoad = null;
            }
            else if (_vm.SelectedAreaLoad != null)
            {
                _vm.AreaLoads.Remove(_vm.SelectedAreaLoad);
                _vm.SelectedAreaLoad = null;
            }
            else if (_vm.SelectedBeam != null)
            {
                _vm.TransverseBeams.Remove(_vm.SelectedBeam);
                _vm.SelectedBeam = null;
            }
            else
            {
                List<SlabSetVm> slabs = GetSelectedSlabsSnapshot();
                if (slabs.Count == 0)
                    return;

                // The selection is cleared before the slabs are removed; with no slab selected,
                // the method returns without raising a model change.
                ClearSlabSelection();
                foreach (SlabSetVm slab in slabs)
                    _vm.Slabs.Remove(slab);
            }

            _vm.RaiseModelChanged();
        }

        private void LiveUpdateCheck_Changed(object sender, RoutedEventArgs e)
        {
            // Turning it on pushes the current state through the debounce at once; turning it off
            // stops a pending tick.
            LiveUpdateEnabled = LiveUpdateCheck.IsChecked == true;
            if (LiveUpdateEnabled)
                TryPushLiveUpdate();
            else
                _liveUpdateTimer.Stop();
        }

        // Hands the edited model to MainWindow once the changes have paused.
        private void TryPushLiveUpdate()
        {
            if (!LiveUpdateEnabled || LiveUpdateSink == null || _liveUpdateTimer == null)
                return;

            // Stop then Start restarts the interval, so the sink runs once 300 ms after the last
            // change: changes at 0, 200 and 400 ms give one call near 700 ms.
            _liveUpdatePending = true;
            _liveUpdateTimer.Stop();
            _liveUpdateTimer.Start();
        }

        private void LiveUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so each burst of changes gives a single call; the checks cover live
            // update being switched off or the sink removed in the meantime.
            _liveUpdateTimer.Stop();
            if (!_liveUpdatePending || !LiveUpdateEnabled || LiveUpdateSink == null)
                return;

            _liveUpdatePending = false;
            LiveUpdateSink();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The timer is stopped so the sink does not run after the dialog closes. The snapshot
            // is taken before DialogResult closes the window, while the canvas still has its size.
            _liveUpdateTimer.Stop();
            CaptureSharedSlabEditorValuesFromUi();
            RememberCurrentSharedPresetSelections();
            ReportLayoutSnapshot = CaptureLayoutSnapshot();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _liveUpdateTimer.Stop();
            DialogResult = false;
        }

        // The layout without selection marks, as drawn on the editor canvas.
        private BitmapSource CaptureLayoutSnapshot()
        {
            // Null when the canvas has no laid-out size, for example before it was shown.
            if (EditorCanvas == null || EditorCanvas.ActualWidth < 1.0 || EditorCanvas.ActualHeight < 1.0)
                return null;

            // Clearing the selection keeps selection marks out of the bitmap; UpdateLayout makes
            // sure the redraw is measured and arranged before rendering.
            ClearSlabSelection();
            _vm.SelectedBeam = null;
            _vm.SelectedPointLoad = null;
            _vm.SelectedLineLoad = null;
            _vm.SelectedAreaLoad = null;
            Redraw();
            EditorCanvas.UpdateLayout();

            int w = (int)Math.Ceiling(EditorCanvas.ActualWidth);
            int h = (int)Math.Ceiling(EditorCanvas.ActualHeight);
            var rect = new Rect(0, 0, w, h);
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // A white background goes first, so areas the canvas leaves transparent come out
                // white; the VisualBrush, with no stretch and aligned top-left, draws the canvas
                // at 1:1.
                dc.DrawRectangle(Brushes.White, null, rect);
                dc.DrawRectangle(new VisualBrush(EditorCanvas) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, rect);
            }

            // At 96 dpi one pixel equals one device-independent unit, so w and h match the canvas
            // size. Freezing makes the bitmap read-only and usable from other threads.
            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
