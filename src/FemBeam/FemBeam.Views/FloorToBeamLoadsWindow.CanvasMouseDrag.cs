/*
 * Handles mouse movement and left-button release on the floor-to-beam load editor canvas, and
 * supplies the hit tests used to pick slabs, vertices, edges, transverse beams, point loads and
 * area loads. The move handler reads shared state flags in a fixed priority: panning, rubber-band
 * selection, placement tools, a pending whole-slab drag, then whichever drag target field is set
 * (point load, line load, area load, beam end, transverse beam, slab vertex, slab edge, whole
 * slab). Geometry drags build a candidate from the snapshot taken at drag start, commit it only if
 * it passes validation, then raise the model change and push a live update. Button-up either
 * resolves the selection rectangle or clears every drag flag and snapshot and releases mouse
 * capture. TryBeginAreaInteraction is the entry point that fills the area-load drag fields that
 * the move handler later consumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FemBeam.FloorLoads;

namespace FemBeam.Views;

public partial class FloorToBeamLoadsWindow
{
    // -------------------- Mouse handlers --------------------

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        // Without the canvas there is no frame for GetPosition or the screen/world conversions, so
        // the move is ignored.
        if (EditorCanvas == null) return;

        var screen = e.GetPosition(EditorCanvas);

        // --- PAN mode ---
        if (_isPanning)
        {
            // Pan is recomputed from the pan values saved at pan start rather than added up per
            // event, so rounding does not accumulate over a long drag.
            var dx_px = screen.X - _panStartScreen.X;
            var dy_px = screen.Y - _panStartScreen.Y;

            // Pixel offsets become metres by dividing by the scale; Math.Max keeps a zero scale
            // from dividing by zero. Example: a 50 px drag right at ScaleX 100 px/m moves the pan
            // origin 0.5 m left. Y uses the opposite sign from X, matching the flipped vertical
            // axis between screen and world.
            _panX_m = _panStartX_m - (dx_px / Math.Max(1e-12, ScaleX));
            _panY_m = _panStartY_m + (dy_px / Math.Max(1e-12, ScaleY));

            Redraw();
            RefreshSelectionOverlayVisuals();
            return;
        }

        // While rubber-band selecting only the moving corner is stored and the overlay redrawn;
        // the selection itself is resolved on button-up.
        if (_isRectSelecting)
        {
            _rectSelectCurrentScreen = screen;
            RefreshSelectionOverlayVisuals();
            return;
        }

        // w is the raw world point; the vertex, edge and beam branches below snap it themselves,
        // while the load drags use the separately snapped dragCanvasWorld.
        var w = ScreenToWorld(screen);

        // Preview whole-slab drag start only after threshold, so click without movement
        // does not change selection and only keeps existing selected slabs.
        if (!_isDragging)
        {
            // In placement tools and the shared-presets mode a move only redraws, so no drag can
            // start from these modes.
            if (_isApplySharedPresetsMode || _mode == ToolMode.PlaceRect || _mode == ToolMode.AddTransBeam || _mode == ToolMode.AddPointLoad || _mode == ToolMode.AddLineLoad || _mode == ToolMode.AddAreaLoad)
            {
                Redraw();
                return;
            }

            // TryBeginPendingWholeSlabDrag returning false means the threshold is not yet passed
            // and nothing else is done for this move.
            if (_pendingWholeSlabDrag)
            {
                if (!TryBeginPendingWholeSlabDrag(screen))
                    return;
            }
        }

        // Reached also after a pending drag was started; if no drag flag is set at this point
        // there is nothing to move.
        if (!_isDragging) return;

        var dragCanvasWorld = GetSnappedCanvasWorld(screen);

        // A point load follows the snapped pointer only while that point lies over a slab, and it
        // takes that slab's side, so dragging it across the main beam switches its side; over
        // empty space it stays at the last accepted position.
        if (_dragPointLoad != null)
        {
            var targetSlab = FindSlabUnderPoint(dragCanvasWorld);
            if (targetSlab != null)
            {
                _dragPointLoad.Position = dragCanvasWorld;
                _dragPointLoad.Side = targetSlab.Side;

                RefreshPointLoadEditorFromSelection();
                _vm.RaiseModelChanged();
                Redraw();
                TryPushLiveUpdate();
            }

            return;
        }

        if (_dragLineLoad != null)
        {
            var moved = false;

            // Only the first set flag among whole, start and end is honoured; a whole move is
            // measured from the mouse-down point held in _origLineMouseDownWorld.
            if (_dragLineWhole)
                moved = TryMoveLineLoadWhole(_dragLineLoad, _origLineMouseDownWorld, dragCanvasWorld);
            else if (_dragLineStart)
                moved = TryMoveLineLoadEnd(_dragLineLoad, moveStart: true, dragCanvasWorld);
            else if (_dragLineEnd)
                moved = TryMoveLineLoadEnd(_dragLineLoad, moveStart: false, dragCanvasWorld);

            // Editor refresh, model change and redraw happen only when the line-load helper
            // accepted the move.
            if (moved)
            {
                RefreshLineLoadEditorFromSelection();
                _vm.RaiseModelChanged();
                Redraw();
                TryPushLiveUpdate();
            }

            return;
        }

        // --- Drag Area Load polygon / vertex / edge ---
        if (_dragAreaLoad != null)
        {
            var dragAreaWorld = dragCanvasWorld;

            // Plane point indices are 1 to 3; they are set without a validity check, and any other
            // index changes nothing but still raises a model change.
            if (_dragAreaPlanePoint)
            {
                if (_dragAreaPlanePointIndex == 1) _dragAreaLoad.P1.Position = dragAreaWorld;
                else if (_dragAreaPlanePointIndex == 2) _dragAreaLoad.P2.Position = dragAreaWorld;
                else if (_dragAreaPlanePointIndex == 3) _dragAreaLoad.P3.Position = dragAreaWorld;

                _vm.RaiseModelChanged();
                Redraw();
                TryPushLiveUpdate();
                return;
            }

            // The candidate starts from the polygon captured at drag start, so each event replaces
            // just the dragged vertex relative to that original; an index past the end leaves the
            // candidate as the original.
            if (_dragAreaVertex && _dragAreaVertexIndex >= 0)
            {
                var candidate = ClonePointsList(_origAreaPoly);
                if (_dragAreaVertexIndex < candidate.Count)
                    candidate[_dragAreaVertexIndex] = dragAreaWorld;

                // An invalid candidate is dropped and the load keeps its last accepted polygon
                // until a later move yields a valid one.
                if (IsValidAreaPolygon(_dragAreaLoad, candidate))
                {
                    _dragAreaLoad.Polygon.Clear();
                    for (var i = 0; i < candidate.Count; i++)
                        _dragAreaLoad.Polygon.Add(candidate[i]);

                    // Called after the polygon has been rewritten so it works on the edited
                    // vertices.
                    SyncLockedAreaPlanePoints(_dragAreaLoad);
                    _vm.RaiseModelChanged();
                    Redraw();
                    TryPushLiveUpdate();
                }

                return;
            }

            if (_dragAreaEdge && _dragAreaEdgeIndex >= 0)
            {
                // The edge runs from vertex i0 to the next one, wrapping at the end: with 4
                // vertices, edge 3 joins vertex 3 and vertex 0.
                var n = _origAreaPoly.Count;
                var i0 = _dragAreaEdgeIndex;
                var i1 = (i0 + 1) % n;

                var p0 = _origAreaPoly[i0];
                var p1 = _origAreaPoly[i1];

                var candidate = ClonePointsList(_origAreaPoly);

                // The edge is classified from its original endpoints with a 1e-6 tolerance:
                // vertical edges take the snapped mouse X, horizontal edges the snapped mouse Y
                // clamped to the load's side, and slanted edges are shifted by the snapped mouse
                // offset from mouse-down.
                var dragAreaVerticalEdge = Math.Abs(p0.X - p1.X) <= 1e-6;
                var dragAreaHorizontalEdge = Math.Abs(p0.Y - p1.Y) <= 1e-6;

                if (dragAreaVerticalEdge)
                {
                    // X is clamped to the beam length before snapping; with _Ltot 6 m a pointer at
                    // X 6.4 m gives 6 m.
                    var snappedX = SnapToStep(Clamp(w.X, 0, _Ltot), GridStep_m);
                    candidate[i0] = new Point(snappedX, p0.Y);
                    candidate[i1] = new Point(snappedX, p1.Y);
                }
                else if (dragAreaHorizontalEdge)
                {
                    var snappedY = ClampAreaYToSide(
                        SnapToStep(w.Y, GridStep_m),
                        _dragAreaLoad.Side);

                    candidate[i0] = new Point(p0.X, snappedY);
                    candidate[i1] = new Point(p1.X, snappedY);
                }
                else
                {
                    var dragAreaDeltaX = SnapToStep(w.X - _origAreaMouseDownWorld.X, GridStep_m);
                    var dragAreaDeltaY = SnapToStep(w.Y - _origAreaMouseDownWorld.Y, GridStep_m);

                    // Each endpoint is clamped and snapped on its own, so an endpoint held at a
                    // boundary can end up shifted less than the other.
                    var newP0 = new Point(
                        SnapToStep(Clamp(p0.X + dragAreaDeltaX, 0, _Ltot), GridStep_m),
                        ClampAreaYToSide(SnapToStep(p0.Y + dragAreaDeltaY, GridStep_m), _dragAreaLoad.Side));
                    var newP1 = new Point(
                        SnapToStep(Clamp(p1.X + dragAreaDeltaX, 0, _Ltot), GridStep_m),
                        ClampAreaYToSide(SnapToStep(p1.Y + dragAreaDeltaY, GridStep_m), _dragAreaLoad.Side));
                    candidate[i0] = newP0;
                    candidate[i1] = newP1;
                }

                // Acceptance and committing are left to TryApplyAreaPolygonEdit; the live update
                // is pushed whatever its outcome.
                TryApplyAreaPolygonEdit(_dragAreaLoad, candidate);
                TryPushLiveUpdate();
                return;
            }

            if (_dragAreaWhole)
            {
                // The translation offset is unsnapped here; TryTranslateAreaPolygon builds the
                // moved polygon from the original snapshot and can refuse the move.
                var delta = dragAreaWorld - _origAreaMouseDownWorld;

                if (TryTranslateAreaPolygon(_dragAreaLoad, _origAreaPoly, delta, out var moved))
                {
                    _dragAreaLoad.Polygon.Clear();
                    for (var i = 0; i < moved.Count; i++)
                        _dragAreaLoad.Polygon.Add(moved[i]);

                    // Locked plane points are rebuilt from the moved vertices; free plane points
                    // are shifted by the same offset from their drag-start positions, each clamped
                    // to [0, _Ltot] and to the load's side.
                    if (_dragAreaLoad.LockPlanePointsToFirstThreeVertices)
                    {
                        SyncLockedAreaPlanePoints(_dragAreaLoad);
                    }
                    else
                    {
                        var newP1 = new Point(
                            SnapToStep(Clamp(_origAreaP1.X + delta.X, 0, _Ltot), GridStep_m),
                            ClampAreaYToSide(SnapToStep(_origAreaP1.Y + delta.Y, GridStep_m), _dragAreaLoad.Side));

                        var newP2 = new Point(
                            SnapToStep(Clamp(_origAreaP2.X + delta.X, 0, _Ltot), GridStep_m),
                            ClampAreaYToSide(SnapToStep(_origAreaP2.Y + delta.Y, GridStep_m), _dragAreaLoad.Side));

                        var newP3 = new Point(
                            SnapToStep(Clamp(_origAreaP3.X + delta.X, 0, _Ltot), GridStep_m),
                            ClampAreaYToSide(SnapToStep(_origAreaP3.Y + delta.Y, GridStep_m), _dragAreaLoad.Side));

                        _dragAreaLoad.P1.Position = newP1;
                        _dragAreaLoad.P2.Position = newP2;
                        _dragAreaLoad.P3.Position = newP3;
                    }

                    _vm.RaiseModelChanged();
                    Redraw();
                    TryPushLiveUpdate();
                }

                return;
            }
        }

        // edit already-selected beam end
        if (_dragBeamEnd && _vm.SelectedBeam != null)
        {
            // The beam length is the pointer's distance from the main-beam axis on the beam's own
            // side, at least one grid step. Example: a Bottom beam with the pointer at Y -2.3 m
            // asks for 2.3 m; a pointer on the wrong side gives one grid step.
            var curSelBeam = _vm.SelectedBeam;
            var desiredLenRaw = curSelBeam.Side == FloorSide.Top
                ? Math.Max(GridStep_m, w.Y)
                : Math.Max(GridStep_m, -w.Y);

            curSelBeam.Length_m = SnapToStep(desiredLenRaw, GridStep_m);

            _vm.RaiseModelChanged();
            TryPushLiveUpdate();
            return;
        }

        // drag existing selected transverse beam along X
        if (_vm.SelectedBeam != null && _vm.SelectedSlab == null)
        {
            // Runs only when a beam is selected and no slab is, so slab edits take precedence over
            // moving a beam.
            var desired = SnapPlacementX_GridOnly(Clamp(w.X, 0, _Ltot), screen);
            // The grid-snapped X is adjusted to respect minimum spacing to other beams on the same
            // side; if no position can be found the beam stays where it is.
            if (TryResolveTransverseBeamXWithMinSpacing(desired, _vm.SelectedBeam.Side, _vm.SelectedBeam, out var resolved))
                desired = resolved;
            else
                return;

            // A position coinciding with another beam on the same side is rejected even after
            // spacing resolution.
            if (FindExistingTransverseBeamExcept(desired, _vm.SelectedBeam.Side, _vm.SelectedBeam) != null)
                return;

            _vm.SelectedBeam.XOnMain_m = desired;
            _vm.RaiseModelChanged();
            TryPushLiveUpdate();
            return;
        }

        // All slab drags need both a selected slab and the polygon snapshot taken at drag start.
        if (_vm.SelectedSlab == null || _origPoly == null) return;

        var s = _vm.SelectedSlab;
        var origSide = s.Side;

        // drag vertex (independent from other vertices / beam vertices)
        if (_dragVertex && _dragVertexIndex >= 0)
        {
            // isBeamVertex reads the lock flags captured at drag start; an index beyond the lock
            // array counts as unlocked.
            var cand = ClonePoints(_origPoly);

            var isBeamVertex = _origLocked != null && _dragVertexIndex < _origLocked.Length && _origLocked[_dragVertexIndex];

            // Connected endpoint on the same beam-side edge.
            // Horizontal vs vertical move is decided from the current mouse delta:
            //   |ΔX| clearly larger than |ΔY| → horizontal move: both edge points share the same new X.
            //   otherwise                      → vertical move: single point Y edit
            //                                    (beam-locked point keeps Y = 0).
            var connectedIdx = FindConnectedVertexOnSameSideEdge(_origPoly, _origLocked, _dragVertexIndex);
            var hasPair = connectedIdx >= 0;

            var deltaMouseWorld = w - _mouseDownWorld;
            // A move is horizontal only when |ΔX| exceeds both 0.03 m and 1.5×|ΔY|. Example: ΔX
            // 0.4, ΔY 0.2 gives 0.4 > 0.3, horizontal; ΔX 0.4, ΔY 0.3 gives 0.4 < 0.45, vertical.
            var isHorizontalMove = Math.Abs(deltaMouseWorld.X) > Math.Max(0.03, 1.5 * Math.Abs(deltaMouseWorld.Y));

            if (hasPair)
            {
                // both edge endpoints move to the same X
                var orig = _origPoly[_dragVertexIndex];
                var origX = orig.X;

                if (isHorizontalMove)
                {
                    // The endpoints' Y values come from the snapshot copy, not the pointer, so a
                    // horizontal move only re-clamps them.
                    var newX = SnapX(Clamp(w.X, 0, _Ltot), screen, s);

                    var a = cand[_dragVertexIndex];
                    var b = cand[connectedIdx];

                    a.X = newX;
                    b.X = newX;

                    // Y for each endpoint follows its own current Y, clamped to the slab range,
                    // beam-locked endpoints keep Y = 0.
                    var aLocked = _origLocked != null && _dragVertexIndex < _origLocked.Length && _origLocked[_dragVertexIndex];
                    var bLocked = _origLocked != null && connectedIdx < _origLocked.Length && _origLocked[connectedIdx];

                    if (aLocked)
                        a.Y = 0.0;
                    else
                        a.Y = ClampEditableSlabY(a.Y, origSide, s.TransferMode);

                    if (bLocked)
                        b.Y = 0.0;
                    else
                        b.Y = ClampEditableSlabY(b.Y, origSide, s.TransferMode);

                    cand[_dragVertexIndex] = a;
                    cand[connectedIdx] = b;
                }
                else
                {
                    // vertical move: keep X of the selected endpoint unchanged,
                    // move only the selected endpoint in Y
                    var a = cand[_dragVertexIndex];
                    // The connected vertex stays at its original position in the vertical case.
                    a.X = origX;

                    if (isBeamVertex)
                        a.Y = 0.0;
                    else
                        a.Y = ClampEditableSlabY(w.Y, origSide, s.TransferMode);

                    cand[_dragVertexIndex] = a;
                }
            }
            else
            {
                // free vertex OR beam-locked vertex without a connected pair on the same
                // beam-side edge: standard single-point move; beam-locked vertex keeps Y = 0 exactly
                var p = w;
                p.X = SnapX(Clamp(p.X, 0, _Ltot), screen, s);

                if (isBeamVertex)
                    p.Y = 0.0;
                else
                    p.Y = ClampEditableSlabY(p.Y, origSide, s.TransferMode);

                cand[_dragVertexIndex] = p;
            }

            // Lock enforcement runs on every candidate before validation, so locked vertices
            // cannot leave the axis whichever branch built them.
            EnforceBeamLockedVertices(cand, _origLocked);

            // Validation uses the side and transfer mode from before the drag; an invalid
            // candidate leaves the slab at its last accepted shape.
            if (IsValidEditablePolygon(cand, origSide, s.TransferMode))
            {
                ReplacePoly(s.Poly, cand);
                _vm.RaiseModelChanged();
                TryPushLiveUpdate();
            }
            return;
        }

        // drag edge (move edge perpendicular, keep edge direction; beam edge stays on X axis)
        if (_dragEdge && _dragEdgeIndex >= 0)
        {
            // Edge indices wrap exactly as in the area-load edge drag.
            var n = _origPoly.Count;

            var i0 = _dragEdgeIndex;
            var i1 = (i0 + 1) % n;

            var p0 = _origPoly[i0];
            var p1 = _origPoly[i1];

            var cand = ClonePoints(_origPoly);

            var origLocked0 = _origLocked != null && i0 < _origLocked.Length && _origLocked[i0];
            var origLocked1 = _origLocked != null && i1 < _origLocked.Length && _origLocked[i1];

            var isVerticalEdge = Math.Abs(p0.X - p1.X) <= 1e-6;
            var isHorizontalEdge = Math.Abs(p0.Y - p1.Y) <= 1e-6;

            if (isVerticalEdge)
            {
                // translate edge horizontally only
                var newX = SnapX(Clamp(w.X, 0, _Ltot), screen, s);

                // Locked endpoints are forced to Y = 0 even when only the X of the edge is meant
                // to change.
                cand[i0] = new Point(newX, origLocked0 ? 0.0 : p0.Y);
                cand[i1] = new Point(newX, origLocked1 ? 0.0 : p1.Y);
            }
            else if (isHorizontalEdge)
            {
                // translate edge vertically only
                var newY = w.Y;

                // If either endpoint is locked the whole edge is put on the axis, so an edge
                // touching the beam cannot be lifted off it by a vertical drag.
                if (origLocked0 || origLocked1)
                    newY = 0.0;
                else
                    newY = ClampEditableSlabY(newY, origSide, s.TransferMode);

                cand[i0] = new Point(p0.X, origLocked0 ? 0.0 : newY);
                cand[i1] = new Point(p1.X, origLocked1 ? 0.0 : newY);
            }
            else
            {
                // fallback: move edge in Y, keep beam-locked points on axis exactly
                var moveDeltaY = w.Y - _mouseDownWorld.Y;
                moveDeltaY = SnapToStep(moveDeltaY, GridStep_m);

                var newY0 = origLocked0 ? 0.0 : (p0.Y + moveDeltaY);
                var newY1 = origLocked1 ? 0.0 : (p1.Y + moveDeltaY);

                if (!origLocked0)
                    newY0 = ClampEditableSlabY(newY0, origSide, s.TransferMode);

                if (!origLocked1)
                    newY1 = ClampEditableSlabY(newY1, origSide, s.TransferMode);

                var np0 = new Point(p0.X, newY0);
                var np1 = new Point(p1.X, newY1);

                cand[i0] = np0;
                cand[i1] = np1;
            }

            EnforceBeamLockedVertices(cand, _origLocked);

            if (IsValidEditablePolygon(cand, origSide, s.TransferMode))
            {
                ReplacePoly(s.Poly, cand);
                _vm.RaiseModelChanged();
                TryPushLiveUpdate();
            }
            return;
        }

        // drag whole polygon (translate) — X always via snap + clamping, Y drag; transfer-mode and side aware
        var wholeDelta = w - _mouseDownWorld;
        var deltaX = wholeDelta.X;

        // clamp within beam: polygon x must stay within [0, L]
        var curMinX = _origPoly.Min(p => p.X);
        var curMaxX = _origPoly.Max(p => p.X);

        var desiredMinX = curMinX + deltaX;
        var desiredMaxX = curMaxX + deltaX;

        // A polygon wider than the beam gets both corrections; the per-vertex clamp further down
        // still keeps each vertex inside.
        if (desiredMinX < 0)
            deltaX += (0 - desiredMinX);

        if (desiredMaxX > _Ltot)
            deltaX -= (desiredMaxX - _Ltot);

        deltaX = SnapToStep(deltaX, GridStep_m);

        // vertical translation is mode dependent
        var wholeDeltaY = w.Y - _mouseDownWorld.Y;
        // The vertical offset is not used in direct-to-main-beam mode, where Y is derived from the
        // target side.
        wholeDeltaY = SnapToStep(wholeDeltaY, GridStep_m);

        var isDirectMode = s.TransferMode == FloorLoadTransferMode.DirectToMainBeam;

        // direct-to-main-beam slabs may switch between top/bottom:
        // the mouse position picks the target side (mouse Y >= 0 → Top), the span is
        // limited to the maximum slab length.
        var wholeTargetSide = isDirectMode
            ? (w.Y >= 0 ? FloorSide.Top : FloorSide.Bottom)
            : s.Side;

        var cand2 = new List<Point>(_origPoly.Count);
        for (var i = 0; i < _origPoly.Count; i++)
        {
            var p = _origPoly[i];

            var origLocked = _origLocked != null && i < _origLocked.Length && _origLocked[i];

            // Each vertex is clamped and snapped again after the shared offset, so vertices pushed
            // past a bound collapse onto it.
            var nx = p.X + deltaX;
            nx = SnapToStep(Clamp(nx, 0, _Ltot), GridStep_m);

            double ny;

            if (origLocked)
            {
                ny = 0.0;
            }
            else if (isDirectMode)
            {
                // In direct mode each free vertex keeps its distance from the axis, capped at
                // MaxSlabLength_m, and is mirrored to the target side. Example: Y 2.0 on Top with
                // the pointer at Y -0.1 becomes -2.0 on Bottom.
                var span = Math.Abs(p.Y);
                span = Math.Min(MaxSlabLength_m, span);

                ny = wholeTargetSide == FloorSide.Top ? span : -span;
            }
            else
            {
                // Otherwise the offset Y is snapped and then clamped to the slab's own side via
                // ApplySideClamp.
                ny = SnapY(p.Y + wholeDeltaY);
                ny = ApplySideClamp(new Point(nx, ny), wholeTargetSide).Y;
            }

            cand2.Add(new Point(nx, ny));
        }

        EnforceBeamLockedVertices(cand2, _origLocked);

        // The candidate is validated against the target side, and Side is assigned together with
        // the polygon only when it passes, so a rejected move never leaves them mismatched.
        if (IsValidEditablePolygon(cand2, wholeTargetSide, s.TransferMode))
        {
            ReplacePoly(s.Poly, cand2);
            s.Side = wholeTargetSide;

            _vm.RaiseModelChanged();
            TryPushLiveUpdate();
        }
    }

    private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isRectSelecting)
        {
            _isRectSelecting = false;
            // The last pointer position is read again here so the final rectangle uses the release
            // point.
            _rectSelectCurrentScreen = e.GetPosition(EditorCanvas);

            var finalRect = GetNormalizedScreenRect(
                _rectSelectStartScreen,
                _rectSelectCurrentScreen);

            // A rectangle under 4 px in both width and height is treated as a click, not a
            // selection box.
            var tinyDrag =
                finalRect.Width < 4 &&
                finalRect.Height < 4;

            if (!tinyDrag)
            {
                var idsInRect = GetSlabsIntersectingScreenRect(finalRect);

                // Additive selection keeps the existing order and appends only ids not already
                // present, so duplicates are skipped.
                if (_rectSelectAdditive)
                {
                    var mergedIds = GetSelectedSlabsSnapshot();
                    for (var i = 0; i < idsInRect.Count; i++)
                    {
                        if (!mergedIds.Contains(idsInRect[i]))
                            mergedIds.Add(idsInRect[i]);
                    }

                    ReplaceSlabSelection(mergedIds);
                }
                else
                {
                    ReplaceSlabSelection(idsInRect);
                }
            }
            else if (!_rectSelectAdditive)
            {
                _vm.SelectedPointLoad = null;
                _vm.SelectedLineLoad = null;
                _vm.SelectedBeam = null;
                _vm.SelectedAreaLoad = null;
                ClearSlabSelection();
            }

            _rectSelectAdditive = false;
            EditorCanvas.ReleaseMouseCapture();
            RefreshSlabEditorFromSelection();
            Redraw();
            RefreshSelectionOverlayVisuals();
            e.Handled = true;
            return;
        }

        // A pending whole-slab drag that never passed the threshold only clears the pending state,
        // so a click leaves the current slab selection in place.
        if (_pendingWholeSlabDrag && !_isDragging)
        {
            ResetPendingWholeSlabDrag();
            EditorCanvas.ReleaseMouseCapture();
            RefreshSlabEditorFromSelection();
            RefreshSelectionOverlayVisuals();
            e.Handled = true;
            return;
        }

        if (!_isDragging)
            return;

        // Every drag flag and snapshot is cleared so the next move finds no active target; indices
        // return to -1 so the index guards fail, and plane index 0 matches none of the 1 to 3
        // cases.
        _isDragging = false;

        // reset state
        _dragVertex = false;
        _dragVertexIndex = -1;
        _dragEdge = false;
        _dragEdgeIndex = -1;
        _dragBeamEnd = false;
        _origPoly = null;
        _origLocked = null;

        // reset Area Load drag state
        _dragAreaVertex = false;
        _dragAreaVertexIndex = -1;
        _dragAreaEdge = false;
        _dragAreaEdgeIndex = -1;
        _dragAreaPlanePoint = false;
        _dragAreaPlanePointIndex = 0;
        _dragAreaLoad = null;
        _origAreaPoly = null;
        _dragAreaWhole = false;
        _origAreaMouseDownWorld = default;

        _dragPointLoad = null;
        _origPointLoadPosition = default;

        _dragLineLoad = null;
        _dragLineStart = false;
        _dragLineEnd = false;
        _dragLineWhole = false;
        _origLineStart = default;
        _origLineEnd = default;
        _origLineMouseDownWorld = default;
        ResetPendingWholeSlabDrag();

        EditorCanvas.ReleaseMouseCapture();
        RefreshSlabEditorFromSelection();
        Redraw();
        RefreshSelectionOverlayVisuals();

        e.Handled = true;
    }

    // -------------------- Dragging / hit-testing helpers --------------------

    private bool IsNearSelectedArea(AreaLoadVm area, Point screen)
    {
        // Tests run in order of plane points and vertices (16 px), edges (14 px), then inside or
        // within 14 px of the outline; polygons with fewer than 3 points never hit.
        if (area == null || area.Polygon == null || area.Polygon.Count < 3)
            return false;

        if (HitTestAreaPlanePoint(area, screen, 16) > 0)
            return true;

        if (HitTestAreaLoadVertex(area, screen, 16) >= 0)
            return true;

        if (HitTestAreaLoadEdge(area, screen, 14) >= 0)
            return true;

        var pts = area.Polygon.Select(WorldToScreen).ToList();
        return IsPointInPolygon(screen, pts) || IsPointNearPolygon(screen, pts, 14);
    }

    /// <summary>
    /// Selects the hit area load as the only selection, then sets exactly one drag mode. Priority:
    /// a plane point when plane points are not locked to the first three vertices, then a vertex,
    /// then an edge (both only when the load does not use slab geometry), else a whole move. Every
    /// branch snapshots the polygon, the three plane points and the mouse-down point and captures
    /// the mouse, and any non-null load returns true.
    /// </summary>
    private bool TryBeginAreaInteraction(AreaLoadVm hitAreaLoad, Point screen, Point w)
    {
        if (hitAreaLoad == null)
            return false;

        ClearSlabSelection();

        _vm.SelectedAreaLoad = hitAreaLoad;
        _vm.SelectedPointLoad = null;

        _vm.SelectedLineLoad = null;
        _vm.SelectedBeam = null;

        RefreshAreaLoadEditorFromSelection();

        // HitTestAreaPlanePoint reports a hit as a positive index, which is stored as the plane
        // point index the move handler reads.
        var areaPlanePoint = HitTestAreaPlanePoint(hitAreaLoad, screen, 16);
        if (areaPlanePoint > 0 && !hitAreaLoad.LockPlanePointsToFirstThreeVertices)
        {
            _isDragging = true;
            _dragAreaPlanePoint = true;
            _dragAreaPlanePointIndex = areaPlanePoint;
            _dragAreaLoad = hitAreaLoad;
            _origAreaPoly = ClonePointsList(hitAreaLoad.Polygon);
            _origAreaP1 = hitAreaLoad.P1.Position;
            _origAreaP2 = hitAreaLoad.P2.Position;
            _origAreaP3 = hitAreaLoad.P3.Position;
            _origAreaMouseDownWorld = w;
            EditorCanvas.CaptureMouse();
            Redraw();
            return true;
        }

        var areaVertex = HitTestAreaLoadVertex(hitAreaLoad, screen, 16);
        if (!hitAreaLoad.UseSlabGeometry && areaVertex >= 0)
        {
            _isDragging = true;
            _dragAreaVertex = true;
            _dragAreaVertexIndex = areaVertex;
            _dragAreaLoad = hitAreaLoad;
            _origAreaPoly = ClonePointsList(hitAreaLoad.Polygon);
            _origAreaP1 = hitAreaLoad.P1.Position;
            _origAreaP2 = hitAreaLoad.P2.Position;
            _origAreaP3 = hitAreaLoad.P3.Position;
            _origAreaMouseDownWorld = w;
            EditorCanvas.CaptureMouse();
            Redraw();
            return true;
        }

        var areaEdge = HitTestAreaLoadEdge(hitAreaLoad, screen, 14);
        if (!hitAreaLoad.UseSlabGeometry && areaEdge >= 0)
        {
            _isDragging = true;
            _dragAreaEdge = true;
            _dragAreaEdgeIndex = areaEdge;
            _dragAreaLoad = hitAreaLoad;
            _origAreaPoly = ClonePointsList(hitAreaLoad.Polygon);
            _origAreaP1 = hitAreaLoad.P1.Position;
            _origAreaP2 = hitAreaLoad.P2.Position;
            _origAreaP3 = hitAreaLoad.P3.Position;
            _origAreaMouseDownWorld = w;
            EditorCanvas.CaptureMouse();
            Redraw();
            return true;
        }

        {
            _isDragging = true;
            _dragAreaWhole = true;
            _dragAreaLoad = hitAreaLoad;
            _origAreaPoly = ClonePointsList(hitAreaLoad.Polygon);
            _origAreaP1 = hitAreaLoad.P1.Position;
            _origAreaP2 = hitAreaLoad.P2.Position;
            _origAreaP3 = hitAreaLoad.P3.Position;
            _origAreaMouseDownWorld = w;
            EditorCanvas.CaptureMouse();
            Redraw();
            return true;
        }
    }

    /// <summary>
    /// Creates an area load from the draft points once they form a usable polygon. On any rejection
    /// a message is shown and the draft points and placing mode are left as they were.
    /// </summary>
    private void FinishAreaLoadPolygonDraft()
    {
        if (_vm == null)
            return;

        if (_areaLoadDraftPoints.Count < 3)
        {
            MessageBox.Show(
                "Area load polygon must have at least 3 points.",
                "Area load",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var pts = ClonePointsList(_areaLoadDraftPoints);

        // Rejects self-intersecting outlines and near-zero area, checked on twice the signed area
        // against LineLoadSymbolZeroTolerance.
        if (!IsSimplePolygon(pts) || Math.Abs(SignedArea2(pts)) < LineLoadSymbolZeroTolerance)
        {
            MessageBox.Show(
                "Polygon is invalid.",
                "Area load",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Host resolution supplies the load's side, or a reason that is shown when not blank.
        if (!TryResolveAreaPolygonHosts(pts, out _, out var side, out var reason))
        {
            MessageBox.Show(
                string.IsNullOrWhiteSpace(reason)
                    ? "Area load polygon is not valid over the current slabs."
                    : reason,
                "Area load",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var a = new AreaLoadVm
        {
            Side = side,
            UseSlabGeometry = false,
            DistributionFactor = _vm.NewAreaLoadDistributionFactor
        };

        for (var i = 0; i < pts.Count; i++)
            a.Polygon.Add(pts[i]);

        // New loads have their plane points locked to and placed on the first three vertices, with
        // G, Q and S values per plane point taken from the view model's defaults.
        a.LockPlanePointsToFirstThreeVertices = true;
        a.P1.Position = pts[0];
        a.P2.Position = pts[1];
        a.P3.Position = pts[2];

        a.P1.Gk_kNpm2 = _vm.NewAreaP1G_kNpm2;
        a.P1.Qk_kNpm2 = _vm.NewAreaP1Q_kNpm2;
        a.P1.Sk_kNpm2 = _vm.NewAreaP1S_kNpm2;

        a.P2.Gk_kNpm2 = _vm.NewAreaP2G_kNpm2;
        a.P2.Qk_kNpm2 = _vm.NewAreaP2Q_kNpm2;
        a.P2.Sk_kNpm2 = _vm.NewAreaP2S_kNpm2;

        a.P3.Gk_kNpm2 = _vm.NewAreaP3G_kNpm2;
        a.P3.Qk_kNpm2 = _vm.NewAreaP3Q_kNpm2;
        a.P3.Sk_kNpm2 = _vm.NewAreaP3S_kNpm2;

        _vm.AreaLoads.Add(a);
        _vm.SelectedAreaLoad = a;

        _areaLoadDraftPoints.Clear();
        _isPlacingAreaLoad = false;

        _vm.RaiseModelChanged();
        Redraw();
    }

    /// <summary>
    /// Scans from the end of Slabs so later entries win where slabs overlap; null or degenerate
    /// slabs are skipped and a 14 px margin around the outline also counts.
    /// </summary>
    private SlabSetVm HitTestSlab(Point screen)
    {
        for (var i = _vm.Slabs.Count - 1; i >= 0; i--)
        {
            var s = _vm.Slabs[i];
            if (s == null || s.Poly == null || s.Poly.Count < 3) continue;

            var ptsS = s.Poly.Select(WorldToScreen).ToList();
            if (IsPointInPolygon(screen, ptsS) || IsPointNearPolygon(screen, ptsS, 14))
                return s;
        }

        return null;
    }

    /// <summary>
    /// Returns the first vertex in index order within 8 px, not necessarily the nearest.
    /// </summary>
    private int HitTestVertex(SlabSetVm slab, Point screen)
    {
        for (var i = 0; i < slab.Poly.Count; i++)
        {
            var v = WorldToScreen(slab.Poly[i]);
            if (Dist(v, screen) <= 8) return i;
        }

        return -1;
    }

    /// <summary>
    /// Picks the nearest edge overall and accepts it within 8 px; ties keep the lower index because
    /// the comparison is strict. isBeamEdge is true when both endpoints are flagged locked by
    /// ComputeEditableBeamLocked.
    /// </summary>
    private int HitTestEdge(SlabSetVm slab, Point screen, out bool isBeamEdge)
    {
        // returns edge index (edge between i and i+1) or -1
        isBeamEdge = false;

        var n = slab.Poly.Count;
        if (n < 3) return -1;

        var locked = ComputeEditableBeamLocked(slab, slab.Poly);

        var best = -1;
        var bestD = double.MaxValue;
        var bestBeam = false;

        for (var i = 0; i < n; i++)
        {
            var j = (i + 1) % n;

            var edgeIsBeam = locked[i] && locked[j];

            var a = WorldToScreen(slab.Poly[i]);
            var b = WorldToScreen(slab.Poly[j]);

            var d = DistPointToSegment(screen, a, b);
            if (d < bestD)
            {
                bestD = d;
                best = i;
                bestBeam = edgeIsBeam;
            }
        }

        if (bestD <= 8)
        {
            isBeamEdge = bestBeam;
            return best;
        }

        return -1;
    }

    /// <summary>
    /// Each beam is tested as a segment from the axis to its end, at least one grid step long, with
    /// a 6 px tolerance; the last beam in the list is checked first.
    /// </summary>
    private TransBeamVm HitTestBeam(Point screen)
    {
        for (var i = _vm.TransverseBeams.Count - 1; i >= 0; i--)
        {
            var b = _vm.TransverseBeams[i];

            var x = Clamp(b.XOnMain_m, 0, _Ltot);
            var endY = b.Side == FloorSide.Top ? Math.Max(GridStep_m, b.Length_m) : -Math.Max(GridStep_m, b.Length_m);

            var p0 = WorldToScreen(new Point(x, 0));
            var p1 = WorldToScreen(new Point(x, endY));

            var d = DistPointToSegment(screen, p0, p1);
            if (d <= 6) return b;
        }

        return null;
    }

    /// <summary>
    /// Only the far end of the beam, within 8 px, counts as its end handle.
    /// </summary>
    private bool HitTestBeamEndHandle(TransBeamVm b, Point screen)
    {
        var x = Clamp(b.XOnMain_m, 0, _Ltot);
        var endY = b.Side == FloorSide.Top ? Math.Max(GridStep_m, b.Length_m) : -Math.Max(GridStep_m, b.Length_m);

        var p1 = WorldToScreen(new Point(x, endY));
        return Dist(p1, screen) <= 8;
    }

    /// <summary>
    /// Point loads can only be hit while canvas loads are shown; the 16 px radius is compared on
    /// squared distances, and later loads in the list win.
    /// </summary>
    private PointLoadVm HitTestPointLoad(Point screen)
    {
        if (!_showCanvasLoads)
            return null;

        if (_vm == null || _vm.PointLoads == null)
            return null;

        for (var i = _vm.PointLoads.Count - 1; i >= 0; i--)
        {
            var p = _vm.PointLoads[i];
            if (p == null) continue;

            var sp = WorldToScreen(p.Position);
            var dx = sp.X - screen.X;
            var dy = sp.Y - screen.Y;

            if (dx * dx + dy * dy <= 16 * 16)
                return p;
        }

        return null;
    }
}
