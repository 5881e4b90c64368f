/*
 * Handles a left mouse press on the floor-load editor canvas. The active tool mode is checked
 * first: applying shared presets, placing a slab, and adding a transverse beam, point load, line
 * load or area load each consume the click and return. Otherwise existing objects are hit-tested
 * in priority order: point loads, line loads, the selected area load, any area load, the selected
 * beam's end handle, the selected slab's vertices and then its edges, beams, slabs, and finally an
 * empty-space rubber-band selection. Drags are only begun here. Drag flags and original geometry
 * go into shared fields, and the mouse is captured so the later move and release handlers can work
 * from them.
 */
using FemBeam.FloorLoads;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        private void Canvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            EnsureAreaEditorCanvasHooks();
            if (EditorCanvas == null)
                return;
            // A press while panning is ignored and left unhandled, so it never starts a selection
            // or placement.
            if (_isPanning) return;
         
            // Any whole-slab drag armed by an earlier press is discarded, so only a slab hit
            // further down this method can arm a new one.
            ResetPendingWholeSlabDrag();
            // Gives the canvas keyboard focus on every press that gets past the guards above.
            EditorCanvas.Focus();

            // p is in canvas screen coordinates and is used for hit tests. w is the world-space
            // equivalent and is used for placement and drag origins.
            System.Windows.Point p = e.GetPosition(EditorCanvas);
            System.Windows.Point w = ScreenToWorld(p);
            // A double click in freeform area-load mode appends the snapped point and closes the
            // polygon. This check runs before the preset-mode check, so it takes precedence over
            // it.
            if (_mode == ToolMode.AddAreaLoad && !_vm.NewAreaLoadUseSlabGeometry && e.ClickCount >= 2)
            {
                System.Windows.Point snappedByClickCount = GetAreaLoadDraftPointFromScreen(p);
                TryAppendAreaLoadDraftPoint(snappedByClickCount);
                FinishAreaLoadPolygonDraft();
                e.Handled = true;
                return;
            }
            // In preset-apply mode every click is swallowed. A slab hit gets the presets and
            // becomes the only selected slab, and a miss does nothing but still blocks all other
            // tools.
            if (_isApplySharedPresetsMode)
            {
                SlabSetVm hitSlab = HitTestSlab(p);
                if (hitSlab != null)
                {
                    ApplyCurrentSharedPresetsToSlab(hitSlab);
                    SetSingleSlabSelection(hitSlab);
                    RefreshSlabEditorFromSelection();
                    _vm.RaiseModelChanged();
                    Redraw();
                    RefreshSelectionOverlayVisuals();
                    e.Handled = true;
                    return;
                }

                e.Handled = true;
                return;
            }

                   // --- Add new slab by single click (PlaceRect) ---
            if (_mode == ToolMode.PlaceRect)
            {
                // The side follows the sign of world Y: Y >= 0 gives Kikuli and negative Y gives
                // Dzuri, so a click exactly on Y = 0 counts as Kikuli.
                var side = (w.Y >= 0) ? FloorSide.Kikuli : FloorSide.Dzuri;
                TryPlaceNewSlab(p, side);
                e.Handled = true;
                return;
            }
            


            if (_mode == ToolMode.AddTransBeam)
            {
                // The position is clamped to the main beam's span before snapping. For example,
                // with _Ltot = 6 a click at X = -0.3 becomes 0 and X = 6.4 becomes 6.
                double xOnMain = Clamp(w.X, 0, _Ltot);
                xOnMain = SnapPlacementX_GridOnly(xOnMain, p);

                FloorSide side = (w.Y >= 0) ? FloorSide.Kikuli : FloorSide.Dzuri;
                // Clicking where a transverse beam already exists on the same side selects that
                // beam instead of adding a duplicate.
                TransBeamVm existingTransBeam = FindExistingTransverseBeam(xOnMain, side);
                if (existingTransBeam != null)
                {
                    ClearSlabSelection();
                    _vm.SelectedBeam = existingTransBeam;
                    Redraw();
                    e.Handled = true;
                    return;
                }

                double guardedX;
                // The resolver may shift the snapped x to keep the minimum spacing. When it finds
                // no valid position, the user is told and nothing is added.
                if (!TryResolveTransverseBeamXWithMinSpacing(xOnMain, side, null, out guardedX))
                {
                    System.Windows.MessageBox.Show("No space left for a new transverse beam with minimum spacing 0.5 m.", "Transverse beam", MessageBoxButton.OK, MessageBoxImage.Information);
                    e.Handled = true;
                    return;
                }

                xOnMain = guardedX;

                // The shifted x is checked again because it can land on a beam that did not match
                // the original position.
                TransBeamVm existingAfterGuard = FindExistingTransverseBeam(xOnMain, side);
                if (existingAfterGuard != null)
                {
                    ClearSlabSelection();
                    _vm.SelectedBeam = existingAfterGuard;
                    Redraw();
                    e.Handled = true;
                    return;
                }

                // New transverse beams start with fixed defaults: 3.0 m long, passing a 0.5
                // reaction share to the main beam.
                TransBeamVm beam = new TransBeamVm(new TransverseBeamModel
                {
                    XOnMain_m = xOnMain,
                    Side = side,
                    Length_m = 3.0,
                    ReactionShareToMain = 0.5
                });

                _vm.TransverseBeams.Add(beam);

                ClearSlabSelection();
                _vm.SelectedBeam = beam;

                _vm.RaiseModelChanged();
                e.Handled = true;
                return;
            }

            if (_mode == ToolMode.AddPointLoad)
            {
                // X is clamped to the span and then snapped, while Y is only snapped. With a 0.5
                // step, a click at (2.26, -1.1) becomes (2.5, -1.0).
                double x = SnapToStep(Clamp(w.X, 0, _Ltot), GridStep_m);
                double y = SnapToStep(w.Y, GridStep_m);
                System.Windows.Point snappedWorld = new System.Windows.Point(x, y);

                // Place point load only if it falls inside a slab
                SlabSetVm hostSlab = FindSlabUnderPoint(snappedWorld);
                if (hostSlab == null)
                {
                    System.Windows.MessageBox.Show("Click inside a slab to place a point load.", "Point load", MessageBoxButton.OK, MessageBoxImage.Information);
                    e.Handled = true;
                    return;
                }

                // Keep the New point load panel position in sync with the click location
                _vm.NewPointLoadX_m = snappedWorld.X;
                _vm.NewPointLoadY_m = snappedWorld.Y;

                // The load's side comes from the slab that contains it, not from the sign of Y.
                // Its magnitudes and factor are copied from the New point load panel.
                PointLoadVm load = new PointLoadVm
                {
                    Position = snappedWorld,
                    Side = hostSlab.Side,
                    Gk_kN = _vm.NewPointLoadG_kN,
                    Qk_kN = _vm.NewPointLoadQ_kN,
                    Sk_kN = _vm.NewPointLoadS_kN,
                    DistributionFactor = _vm.NewPointLoadDistributionFactor
                };

                _vm.PointLoads.Add(load);
                _vm.RaiseModelChanged();
                Redraw();
                e.Handled = true;
                return;
            }


              // Line loads take two clicks, tracked by _isPlacingLineLoad. The first click stores
              // the start point and its host slab, and the second click validates and creates the
              // load.
              if (_mode == ToolMode.AddLineLoad)
            {
                double x = SnapToStep(Clamp(w.X, 0, _Ltot), GridStep_m);
                double y = SnapToStep(w.Y, GridStep_m);
                System.Windows.Point snapped = new System.Windows.Point(x, y);

                SlabSetVm hostSlab = FindSlabUnderPoint(snapped);

                // First click: must start inside a slab
                if (!_isPlacingLineLoad)
                {
                    if (hostSlab == null)
                    {
                        System.Windows.MessageBox.Show(
                            "Click inside a slab to place a line load.",
                            "Line load",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        e.Handled = true;
                        return;
                    }

                    _isPlacingLineLoad = true;
                    _lineLoadStartWorld = snapped;
                    _lineLoadStartSlab = hostSlab;

                    // The panel's end is set equal to the start, so it shows a zero-length line
                    // until the second click.
                    _vm.NewLineLoadStartX_m = snapped.X;
                    _vm.NewLineLoadStartY_m = snapped.Y;
                    _vm.NewLineLoadEndX_m = snapped.X;
                    _vm.NewLineLoadEndY_m = snapped.Y;

                    Redraw();
                    e.Handled = true;
                    return;
                }

                // Second click: apply ortho snap and validate
                System.Windows.Point end = ApplyLineLoadOrtho(_lineLoadStartWorld, snapped);

                List<LineSlabClipPart> clippedParts;
                string rejectReason;
                // Validation uses the start slab's side, so the whole line must stay within slabs
                // on that side. After a rejection, _isPlacingLineLoad stays true, so the next
                // click retries the end point from the same start.
                if (!TryResolveLineLoadHostParts(_lineLoadStartWorld, end, _lineLoadStartSlab.Side, out clippedParts, out rejectReason))
                {
                    System.Windows.MessageBox.Show(
                        string.IsNullOrWhiteSpace(rejectReason) ? "The line load must stay inside one or more slabs on the same side." : rejectReason,
                        "Line load",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    e.Handled = true;
                    return;
                }

                _vm.NewLineLoadEndX_m = end.X;
                _vm.NewLineLoadEndY_m = end.Y;

                // Start and end magnitudes are read from the panel separately, so a new line load
                // can vary along its length.
                LineLoadVm line = new LineLoadVm
                {
                    Start = _lineLoadStartWorld,
                    End = end,
                    Side = _lineLoadStartSlab.Side,
                    GkStart_kN = _vm.NewLineLoadGStart_kN,
                    QkStart_kN = _vm.NewLineLoadQStart_kN,
                    SkStart_kN = _vm.NewLineLoadSStart_kN,
                    GkEnd_kN = _vm.NewLineLoadGEnd_kN,
                    QkEnd_kN = _vm.NewLineLoadQEnd_kN,
                    SkEnd_kN = _vm.NewLineLoadSEnd_kN,
                    DistributionFactor = _vm.NewLineLoadDistributionFactor
                };

                _vm.LineLoads.Add(line);

                // Make it selected right away and load it into the editor fields
                _vm.SelectedLineLoad = line;
                _vm.SelectedPointLoad = null;
                _vm.SelectedSlab = null;
                _vm.SelectedBeam = null;
                _vm.SelectedAreaLoad = null;

                // _lineLoadStartWorld is not cleared here. It is overwritten by the next first
                // click.
                _isPlacingLineLoad = false;
                _lineLoadStartSlab = null;

                RefreshLineLoadEditorFromSelection();
                _vm.RaiseModelChanged();
                Redraw();
                TryPushLiveUpdate();
                e.Handled = true;
                return;
            }

// Area-load mode clears every selection up front. It then either copies a clicked slab's outline
// or adds one vertex to a freeform draft.
if (_mode == ToolMode.AddAreaLoad)
            {
                _vm.SelectedPointLoad = null;
                _vm.SelectedLineLoad = null;
                _vm.SelectedBeam = null;
                ClearSlabSelection();
                _vm.SelectedAreaLoad = null;

                if (_vm.NewAreaLoadUseSlabGeometry)
                {
                    SlabSetVm hostSlab = HitTestSlab(p);
                    // A slab whose outline is missing or has fewer than 3 vertices cannot define
                    // an area and is treated as a miss.
                    if (hostSlab == null || hostSlab.Poly == null || hostSlab.Poly.Count < 3)
                    {
                        System.Windows.MessageBox.Show(
                            "Click a slab to create an area load using slab geometry.",
                            "Area load",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        e.Handled = true;
                        return;
                    }

                    // Copying a slab outline discards any freeform draft still in progress.
                    _areaLoadDraftPoints.Clear();
                    _isPlacingAreaLoad = false;
                    CreateAreaLoadFromSlabGeometry(hostSlab);
                    Redraw();
                    e.Handled = true;
                    return;
                }

                System.Windows.Point areaSnapped = GetAreaLoadDraftPointFromScreen(p);
                // Only the first vertex must lie inside a slab, and a miss there is swallowed
                // without a message. Later vertices can fall anywhere.
                if (_areaLoadDraftPoints.Count == 0 &&
                    FindSlabUnderPoint(areaSnapped) == null)
                {
                    e.Handled = true;
                    return;
                }

                TryAppendAreaLoadDraftPoint(areaSnapped);
                // Placement counts as in progress only once the draft holds at least one point. If
                // the first point is rejected by the append, the flag stays false.
                _isPlacingAreaLoad = (_areaLoadDraftPoints != null && _areaLoadDraftPoints.Count > 0);
                Redraw();
                e.Handled = true;
                return;
            }


// The world-space press point is recorded only for clicks that reach the hit tests, not for the
// placement tools above.
_mouseDownWorld = w;

            
            // Point loads are tested first, so they win over any line, area, beam or slab beneath
            // them.
            PointLoadVm pl = HitTestPointLoad(p);
            if (pl != null)
            {
                ClearSlabSelection();
                _vm.SelectedPointLoad = pl;
                _vm.SelectedLineLoad = null;
                _vm.SelectedBeam = null;
                _vm.SelectedAreaLoad = null;

                _isDragging = true;
                _dragPointLoad = pl;
                // The pre-drag position is kept beside the dragged load, so the move and release
                // handlers can compute from or restore it.
                _origPointLoadPosition = pl.Position;            

                RefreshPointLoadEditorFromSelection();
                EditorCanvas.CaptureMouse();
                Redraw();
                e.Handled = true;
                return;
            }


            LineLoadVm ll = HitTestLineLoad(p);
            if (ll != null)
            {
                ClearSlabSelection();
                _vm.SelectedLineLoad = ll;
                _vm.SelectedPointLoad = null;
                _vm.SelectedBeam = null;
                _vm.SelectedAreaLoad = null;

                // Always start a drag when clicking on an existing line load
                _isDragging = true;

                // All three drag-kind flags are reset before one is chosen, so a flag left over
                // from an earlier drag cannot carry over.
                _dragLineLoad = ll;
                _dragLineStart = false;
                _dragLineEnd = false;
                _dragLineWhole = false;

                _origLineStart = ll.Start;
                _origLineEnd = ll.End;
                _origLineMouseDownWorld = w;

                // Handle 1 drags the start point, handle 2 drags the end point, and any other
                // value moves the whole line. The whole-line move works from the stored original
                // endpoints and press point.
                int h = HitTestLineLoadHandle(ll, p);
                if (h == 1) _dragLineStart = true;
                else if (h == 2) _dragLineEnd = true;
                else _dragLineWhole = true;

                RefreshLineLoadEditorFromSelection();
                EditorCanvas.CaptureMouse();
                Redraw();
                e.Handled = true;
                return;
            }


            // The selected area load is tested first when the click is near it, so its handles win
            // over another area load that overlaps it.
            if (_vm.SelectedAreaLoad != null && IsNearSelectedArea(_vm.SelectedAreaLoad, p) && TryBeginAreaInteraction(_vm.SelectedAreaLoad, p, w))
            {
                e.Handled = true;
                return;
            }

            // The area-load hit result goes straight to TryBeginAreaInteraction, which decides
            // whether an interaction actually starts.
            if (TryBeginAreaInteraction(HitTestAreaLoad(p), p, w))
            {
                e.Handled = true;
                return;
            }


                        // If a beam is selected and the click is on its end handle, start moving the end
            if (!IsAreaEditingLocked() && _vm.SelectedBeam != null && HitTestBeamEndHandle(_vm.SelectedBeam, p))
            {
                _isDragging = true;
                // _dragBeamEnd marks an end-handle drag. The plain beam hit further down sets it
                // false to move the whole beam.
                _dragBeamEnd = true;
                EditorCanvas.CaptureMouse();
                e.Handled = true;
                return;
            }


            // If a slab is selected, clicking a vertex starts polygon editing
            if (!IsAreaEditingLocked() && _vm.SelectedSlab != null)
            {
                int vIdx = HitTestVertex(_vm.SelectedSlab, p);
                if (vIdx >= 0)
                {
                    _isDragging = true;
                    _dragVertex = true;
                    _dragVertexIndex = vIdx;
                    // The polygon and its locked state are snapshotted before a vertex drag, so
                    // the drag works against the pre-drag shape.
                    _origPoly = ClonePoints(_vm.SelectedSlab.Poly);
                    _origLocked = ComputeEditableBeamLocked(_vm.SelectedSlab, _origPoly);
                    EditorCanvas.CaptureMouse();
                    e.Handled = true;
                    return;
                }
            }

            // If slab is selected, allow dragging a non-support edge
            if (!IsAreaEditingLocked() && _vm.SelectedSlab != null)
            {
                bool isSupportEdge;
                int eIdx = HitTestEdge(_vm.SelectedSlab, p, out isSupportEdge);
                // Support edges cannot be dragged. A hit on one falls through to the beam and slab
                // checks below.
                if (eIdx >= 0 && !isSupportEdge)
                {
                    _isDragging = true;
                    _dragEdge = true;
                    _dragEdgeIndex = eIdx;
                    _origPoly = ClonePoints(_vm.SelectedSlab.Poly);
                    _origLocked = ComputeEditableBeamLocked(_vm.SelectedSlab, _origPoly);
                    EditorCanvas.CaptureMouse();
                    e.Handled = true;
                    return;
                }
            }


            if (!IsAreaEditingLocked())
            {
                // Check beam hit-test before slab (beams are small and on top)
                TransBeamVm b = HitTestBeam(p);
                if (b != null)
                {
                    ClearSlabSelection();
                    _vm.SelectedBeam = b;
                    _vm.SelectedPointLoad = null;
                    _vm.SelectedLineLoad = null;
                    _vm.SelectedAreaLoad = null;
                    RefreshPointLoadEditorFromSelection();

                    _isDragging = true;
                    _dragBeamEnd = false;
                    EditorCanvas.CaptureMouse();
                    Redraw();
                    e.Handled = true;
                    return;
                }

                // Select slab near click; Ctrl+click toggles slab selection without resetting other slabs
                SlabSetVm hit = HitTestSlab(p);
                if (hit != null)
                {
                    // Ctrl is read at press time. With Ctrl held, the slab's selection is toggled
                    // and no whole-slab drag is armed.
                    bool toggleSelection = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

                    _vm.SelectedPointLoad = null;
                    _vm.SelectedLineLoad = null;
                    _vm.SelectedBeam = null;
                    _vm.SelectedAreaLoad = null;

                    if (toggleSelection)
                    {
                        ToggleSlabSelection(hit);
                        RefreshPointLoadEditorFromSelection();
                        RefreshSlabEditorFromSelection();
                        RefreshSelectionOverlayVisuals();
                        e.Handled = true;
                        return;
                    }

                    // Without Ctrl, the hit slab replaces the whole slab selection.
                    SetSingleSlabSelection(hit);
                    RefreshPointLoadEditorFromSelection();
                    RefreshSlabEditorFromSelection();
                    RefreshSelectionOverlayVisuals();

                    // The whole-slab drag is only armed here, with the screen and world start
                    // points stored. Capturing the mouse keeps the later move events coming even
                    // if the cursor leaves the canvas.
                    if (IsWholeSlabDragEnabled())
                    {
                        _pendingWholeSlabDrag = true;
                        _pendingWholeSlabDragSlab = hit;
                        _pendingWholeSlabDragStartScreen = p;
                        _pendingWholeSlabDragStartWorld = w;
                        EditorCanvas.CaptureMouse();                   
                    }

                    e.Handled = true;
                    return;
                }
            }


            // Blank click: rubber-band selection (Ctrl adds to current selection)
            _rectSelectAdditive = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            _vm.SelectedPointLoad = null;
            _vm.SelectedLineLoad = null;
            _vm.SelectedBeam = null;
            _vm.SelectedAreaLoad = null;

            // Non-additive rubber band clears the current slab set.
            if (!_rectSelectAdditive) ClearSlabSelection();

            // The rectangle starts with zero size at the press point and grows as the current
            // corner is updated.
            _isRectSelecting = true;
            _rectSelectStartScreen = p;
            _rectSelectCurrentScreen = p;
            EditorCanvas.CaptureMouse();

            // The slab editor and overlay are refreshed after selection changes, so they reflect
            // the cleared or kept slab set.
            RefreshSlabEditorFromSelection();
            Redraw();
            RefreshSelectionOverlayVisuals();
            e.Handled = true;
        }
    }
}
