/*
 * Manages the floor editor's slab selection, the geometry queries on slab outlines, and the slab
 * overlays and symbols on the canvas. The multi-selection lives in _selectedSlabs, and
 * ReplaceSlabSelection is the one place that rewrites it. That method copies the last selected
 * slab into _vm.SelectedSlab and refreshes the equivalent-load highlights, so the clear, single
 * and toggle helpers all go through it. Geometry works in world metres, with x along the main beam
 * from 0 to _Ltot and y across it: Left slabs lie at y >= 0 and Right slabs at y <= 0.
 * WorldToScreen converts to pixels for hit tests and drawing, and the shapes built here are not
 * hit-test visible, so they never catch the mouse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using FemBeam.FloorLoads;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        // ---------------- slab selection (several slabs; the VM's SelectedSlab is the one the editor shows) ----------------

        private List<SlabSetVm> GetSelectedSlabsSnapshot()
        {
            // Drops null entries and slabs no longer in _vm.Slabs, for example after a delete,
            // then returns a copy so callers can add or remove items without touching the stored
            // selection.
            _selectedSlabs.RemoveAll(s => s == null || !_vm.Slabs.Contains(s));
            return new List<SlabSetVm>(_selectedSlabs);
        }

        private void ClearSlabSelection()
        {
            // Goes through ReplaceSlabSelection so that SelectedSlab becomes null and the
            // highlights update as well.
            ReplaceSlabSelection(new List<SlabSetVm>());
        }

        private void SetSingleSlabSelection(SlabSetVm slab)
        {
            // A null slab is treated as an empty selection.
            ReplaceSlabSelection(slab == null ? new List<SlabSetVm>() : new List<SlabSetVm> { slab });
        }

        private void ToggleSlabSelection(SlabSetVm slab)
        {
            // Null is ignored and the selection stays as it is.
            if (slab == null)
                return;

            List<SlabSetVm> slabs = GetSelectedSlabsSnapshot();
            // Remove returns false when the slab was absent, so one call both tests and removes; a
            // slab that is added goes to the end and so becomes SelectedSlab.
            if (!slabs.Remove(slab))
                slabs.Add(slab);

            ReplaceSlabSelection(slabs);
        }

        private void ReplaceSlabSelection(List<SlabSetVm> slabs)
        {
            // Nulls and duplicates are skipped and the input order is kept, so the last distinct
            // slab decides SelectedSlab; a null list just clears the selection.
            _selectedSlabs.Clear();
            if (slabs != null)
            {
                foreach (SlabSetVm s in slabs)
                {
                    if (s != null && !_selectedSlabs.Contains(s))
                        _selectedSlabs.Add(s);
                }
            }

            // The flag is true only while SelectedSlab is assigned, so a property-change reaction
            // can tell that this call caused it; finally resets it even if a handler throws.
            _suppressSlabSelectionSync = true;
            try
            {
                // Example: the selection [A, B] shows B in the editor, and an empty selection sets
                // null.
                _vm.SelectedSlab = _selectedSlabs.Count > 0 ? _selectedSlabs[_selectedSlabs.Count - 1] : null;
            }
            finally
            {
                _suppressSlabSelectionSync = false;
            }

            // Highlights are refreshed on every selection change, including a change to an empty
            // selection.
            UpdateEquivalentLoadHighlights();
        }

        private static Rect GetNormalizedScreenRect(Point a, Point b)
        {
            // Builds the rectangle from two drag corners in any order; for example, (10,5) and
            // (2,8) give X=2, Y=5, Width=8, Height=3.
            return new Rect(new Point(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)), new Point(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
        }

        private List<SlabSetVm> GetSlabsIntersectingScreenRect(Rect rect)
        {
            var hits = new List<SlabSetVm>();
            // The corners run around the rectangle, so corners[k] to corners[(k+1)%4] walks its
            // four edges.
            Point[] corners = { rect.TopLeft, rect.TopRight, rect.BottomRight, rect.BottomLeft };

            foreach (SlabSetVm s in _vm.Slabs)
            {
                // Outlines with fewer than three points are never hit.
                if (s == null || s.Poly == null || s.Poly.Count < 3)
                    continue;

                // The test runs in screen pixels because the band rectangle is in screen
                // coordinates.
                List<Point> pts = s.Poly.Select(WorldToScreen).ToList();
                // The two containment tests catch a slab vertex inside the band and a band lying
                // wholly inside the slab; the edge loop below catches outlines that cross without
                // either being true.
                bool hit = pts.Any(rect.Contains) || corners.Any(c => IsPointInPolygon(c, pts));

                for (int i = 0; i < pts.Count && !hit; i++)
                {
                    for (int k = 0; k < 4 && !hit; k++)
                        hit = SegmentsIntersect(pts[i], pts[(i + 1) % pts.Count], corners[k], corners[(k + 1) % 4]);
                }

                if (hit)
                    hits.Add(s);
            }

            return hits;
        }

        // The selected slabs outlined, and the rubber band while one is dragged.
        private void RefreshSelectionOverlayVisuals()
        {
            // Returns at once when called before the canvas or the view model is set.
            if (SelectionOverlayCanvas == null || _vm == null)
                return;

            // The overlay is rebuilt from scratch on each call, so the outlines of deselected
            // slabs disappear.
            SelectionOverlayCanvas.Children.Clear();

            // The snapshot also prunes deleted slabs, so no outline is drawn for a slab that has
            // left _vm.Slabs.
            foreach (SlabSetVm s in GetSelectedSlabsSnapshot())
            {
                if (s.Poly == null || s.Poly.Count < 3)
                    continue;

                var outline = new Polygon
                {
                    Stroke = Brushes.DodgerBlue,
                    StrokeThickness = 2.0,
                    StrokeDashArray = new DoubleCollection { 5, 3 },
                    Fill = new SolidColorBrush(Color.FromArgb(30, 30, 144, 255)),
                    IsHitTestVisible = false
                };

                foreach (Point p in s.Poly)
                    outline.Points.Add(WorldToScreen(p));

                SelectionOverlayCanvas.Children.Add(outline);
            }

            // The band is drawn only while a rectangle drag is in progress, spanning from its
            // start point to the current cursor point.
            if (_isRectSelecting)
            {
                Rect r = GetNormalizedScreenRect(_rectSelectStartScreen, _rectSelectCurrentScreen);
                var band = new Rectangle
                {
                    Width = r.Width,
                    Height = r.Height,
                    Stroke = Brushes.DodgerBlue,
                    StrokeThickness = 1.0,
                    StrokeDashArray = new DoubleCollection { 3, 2 },
                    Fill = new SolidColorBrush(Color.FromArgb(24, 30, 144, 255)),
                    IsHitTestVisible = false
                };

                // Rectangle has no position properties of its own, so it is placed with the Canvas
                // attached properties.
                Canvas.SetLeft(band, r.X);
                Canvas.SetTop(band, r.Y);
                SelectionOverlayCanvas.Children.Add(band);
            }
        }

        // ---------------- slab geometry ----------------

        private SlabSetVm FindSlabUnderPoint(Point world)
        {
            // Searches from the end of _vm.Slabs, so where slabs overlap the one later in the list
            // is returned; the 1e-6 tolerance counts a point on an edge as inside.
            for (int i = _vm.Slabs.Count - 1; i >= 0; i--)
            {
                SlabSetVm s = _vm.Slabs[i];
                if (s != null && s.Poly != null && s.Poly.Count >= 3 && IsPointInsideOrOnPolygon(world, s.Poly, 1e-6))
                    return s;
            }

            return null;
        }

        private SlabBox GetSlabBox(SlabSetVm slab)
        {
            // Bounding box whose yNear lies on the main-beam side: Right slabs lie at negative y,
            // so their near edge is yMax. Example: a Right slab spanning y -4 to 0 gives yNear 0
            // and yFar -4. A null or empty outline returns a default box.
            var box = new SlabBox();
            if (slab == null || slab.Poly == null || slab.Poly.Count == 0)
                return box;

            box.xMin = slab.Poly.Min(p => p.X);
            box.xMax = slab.Poly.Max(p => p.X);
            double yMin = slab.Poly.Min(p => p.Y);
            double yMax = slab.Poly.Max(p => p.Y);
            box.yNear = slab.Side == FloorSide.Right ? yMax : yMin;
            box.yFar = slab.Side == FloorSide.Right ? yMin : yMax;
            return box;
        }

        // The slab's depth across the main beam at its left (L1) and right (L2) end.
        private double GetLeftEndLength(SlabSetVm slab)
        {
            // L1 is the slab's extent across the beam, measured on the vertical line through its
            // leftmost x.
            return GetSlabExtentAtX(slab, GetSlabBox(slab).xMin);
        }

        private double GetRightEndLength(SlabSetVm slab)
        {
            return GetSlabExtentAtX(slab, GetSlabBox(slab).xMax);
        }

        private static double GetSlabExtentAtX(SlabSetVm slab, double x)
        {
            if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
                return 0.0;

            // Collects every y where the outline meets the vertical line at x: vertices within
            // 1e-6 of x, and interpolated points on edges that strictly straddle x. Near-vertical
            // edges are skipped because their end vertices are already counted.
            var ys = new List<double>();
            for (int i = 0; i < slab.Poly.Count; i++)
            {
                Point a = slab.Poly[i];
                Point b = slab.Poly[(i + 1) % slab.Poly.Count];

                if (Math.Abs(a.X - x) <= 1e-6)
                    ys.Add(a.Y);
                else if (Math.Abs(b.X - a.X) > 1e-12 && x > Math.Min(a.X, b.X) && x < Math.Max(a.X, b.X))
                    ys.Add(a.Y + (x - a.X) / (b.X - a.X) * (b.Y - a.Y));
            }

            // The extent is the highest hit minus the lowest. Example: the trapezoid
            // (0,0),(4,0),(4,3),(0,2) gives 2 at x=0 and 3 at x=4; at x=2 the hits 0 and 2.5 give
            // 2.5. No hits returns 0.
            return ys.Count == 0 ? 0.0 : ys.Max() - ys.Min();
        }

        private static List<Point> ClonePoints(IList<Point> pts)
        {
            return ClonePointsList(pts);
        }

        /// <summary>
        /// Copies in place, so the target list object keeps its identity for anything holding it;
        /// if either argument is null the target is left unchanged.
        /// </summary>
        private static void ReplacePoly(IList<Point> target, IList<Point> source)
        {
            if (target == null || source == null)
                return;

            target.Clear();
            foreach (Point p in source)
                target.Add(p);
        }

        // Vertices of a slab that bears directly on the main beam and lie on it stay on it while the slab is edited.
        private static bool[] ComputeEditableBeamLocked(SlabSetVm slab, IList<Point> poly)
        {
            // Returns one flag per vertex. Only DirectToMainBeam slabs lock vertices, and a vertex
            // locks when its y lies within BeamLockTol_m of the beam line y=0; other modes and a
            // null slab get all false.
            var locked = new bool[poly == null ? 0 : poly.Count];
            if (slab == null || slab.TransferMode != FloorLoadTransferMode.DirectToMainBeam)
                return locked;

            for (int i = 0; i < locked.Length; i++)
                locked[i] = Math.Abs(poly[i].Y) <= BeamLockTol_m;

            return locked;
        }

        private static void EnforceBeamLockedVertices(List<Point> poly, bool[] locked)
        {
            if (poly == null || locked == null)
                return;

            // Locked vertices are pinned to exactly y=0, which removes drift inside the tolerance;
            // the loop stops at the shorter of the two lengths.
            for (int i = 0; i < poly.Count && i < locked.Length; i++)
            {
                if (locked[i])
                    poly[i] = new Point(poly[i].X, 0.0);
            }
        }

        // The other end of the side edge (across the main beam, same x) the vertex lies on, or -1.
        private static int FindConnectedVertexOnSameSideEdge(List<Point> poly, bool[] locked, int index)
        {
            if (poly == null || poly.Count < 3 || index < 0 || index >= poly.Count)
                return -1;

            // Checks the previous neighbour, then the next, and returns the first one at the same
            // x within 1e-6, which is the partner across a side edge. An edge whose two ends are
            // both locked lies on the beam and is not counted as a side edge. Example: in
            // (0,0),(4,0),(4,3),(0,3), index 1 returns 2.
            int n = poly.Count;
            foreach (int j in new[] { (index + n - 1) % n, (index + 1) % n })
            {
                bool beamEdge = locked != null && index < locked.Length && j < locked.Length && locked[index] && locked[j];
                if (!beamEdge && Math.Abs(poly[j].X - poly[index].X) <= 1e-6)
                    return j;
            }

            return -1;
        }

        private static double ClampEditableSlabY(double y, FloorSide side, FloorLoadTransferMode transferMode)
        {
            // Snaps to GridStep_m first, then keeps the result on the slab's side and no farther
            // than MaxSlabLength_m from the beam: Right values land in [-MaxSlabLength_m, 0] and
            // Left values in [0, MaxSlabLength_m].
            double snapped = SnapToStep(y, GridStep_m);
            return side == FloorSide.Right ? Clamp(snapped, -MaxSlabLength_m, 0.0) : Clamp(snapped, 0.0, MaxSlabLength_m);
        }

        private static Point ApplySideClamp(Point p, FloorSide side)
        {
            // Only y changes: a point dragged across the beam is pulled back onto y=0, never to
            // the other side.
            return new Point(p.X, side == FloorSide.Right ? Math.Min(0.0, p.Y) : Math.Max(0.0, p.Y));
        }

        private static double SnapY(double y)
        {
            return SnapToStep(y, GridStep_m);
        }

        // x snapped to a support, a transverse beam or another slab's end on the slab's side within SnapRadiusPx,
        // else to the grid.
        private double SnapX(double x, Point screen, SlabSetVm slab)
        {
            // The default result is the clamped, grid-snapped x; a candidate replaces it only when
            // it lies strictly closer than SnapRadiusPx on screen.
            double best = SnapToStep(Clamp(x, 0.0, _Ltot), GridStep_m);
            double bestPx = SnapRadiusPx;

            // Candidates are the support positions, both beam ends, the transverse beams on the
            // slab's side, and the x ends of other slabs on that side; a null slab uses the Left
            // side.
            var candidates = new List<double>(_supportXs) { 0.0, _Ltot };
            FloorSide side = slab != null ? slab.Side : FloorSide.Left;
            candidates.AddRange(_vm.TransverseBeams.Where(b => b != null && b.Side == side).Select(b => b.XOnMain_m));
            foreach (SlabSetVm other in _vm.Slabs)
            {
                // The edited slab itself is excluded so it cannot snap to its own ends.
                if (other == null || ReferenceEquals(other, slab) || other.Side != side || other.Poly == null || other.Poly.Count < 3)
                    continue;

                SlabBox box = GetSlabBox(other);
                candidates.Add(box.xMin);
                candidates.Add(box.xMax);
            }

            foreach (double c in candidates)
            {
                // Distance is measured in screen pixels from the cursor's screen x, not from the
                // world x argument, so the snap radius stays the same at any zoom.
                double px = Math.Abs(WorldToScreen(new Point(c, 0.0)).X - screen.X);
                if (px < bestPx)
                {
                    bestPx = px;
                    best = c;
                }
            }

            // Clamped again because the candidates are not checked against [0, _Ltot].
            return Clamp(best, 0.0, _Ltot);
        }

        private double SnapPlacementX_GridOnly(double x, Point screen)
        {
            // Grid snap only, with no feature candidates.
            return SnapToStep(Clamp(x, 0.0, _Ltot), GridStep_m);
        }

        // A slab on the main beam reaches at most MaxSlabLength_m from it; a slab on transverse beams is at most
        // that deep across the beam.
        private static bool SlabLengthsWithinLimit(IList<Point> poly, FloorSide side, FloorLoadTransferMode transferMode)
        {
            if (poly == null || poly.Count == 0)
                return false;

            double yMin = poly.Min(p => p.Y);
            double yMax = poly.Max(p => p.Y);
            // Direct slabs count their reach from the beam line: -yMin on the Right and yMax on
            // the Left. Other modes count their own depth, yMax - yMin. Example: a Left outline
            // with y from 1 to 5 gives 5 when direct and 4 otherwise. The 1e-6 allowance lets a
            // slab exactly at the limit pass; a null or empty outline fails.
            double length = transferMode == FloorLoadTransferMode.DirectToMainBeam
                ? (side == FloorSide.Right ? -yMin : yMax)
                : yMax - yMin;

            return length <= MaxSlabLength_m + 1e-6;
        }

        // The signed y of the slab's edge nearest the main beam.
        private static double GetNearEdgeOffsetFromMainBeam(IList<Point> poly, FloorSide side)
        {
            if (poly == null || poly.Count == 0)
                return 0.0;

            // The near edge is the y closest to the beam: the largest y on the Right, where values
            // are negative, and the smallest y on the Left; an empty outline gives 0.
            return side == FloorSide.Right ? poly.Max(p => p.Y) : poly.Min(p => p.Y);
        }

        private static void ShiftPolygonY(List<Point> poly, double dy)
        {
            if (poly == null)
                return;

            // Point is a struct, so each vertex is replaced rather than modified in place.
            for (int i = 0; i < poly.Count; i++)
                poly[i] = new Point(poly[i].X, poly[i].Y + dy);
        }

        private static double DistanceToNearest(List<double> xs, double x0, double x1)
        {
            // With no positions the result is 999; otherwise it is the smallest DistToInterval
            // value over all positions.
            if (xs == null || xs.Count == 0)
                return 999.0;

            return xs.Min(x => DistToInterval(x, x0, x1));
        }

        private double DistanceToNearestTransBeam(double x0, double x1, FloorSide side)
        {
            // Only transverse beams on the given side are considered.
            return DistanceToNearest(_vm.TransverseBeams.Where(b => b != null && b.Side == side).Select(b => b.XOnMain_m).ToList(), x0, x1);
        }

        // ---------------- drawing ----------------

        private Brush ResolveSlabFillBrush(SlabSetVm slab, bool isSelected)
        {
            string hex = null;
            // Mode strings are matched exactly and case-sensitively. Any other mode, a missing
            // load set or slab type, or an unparseable ColorHex falls back to the defaults below.
            if (string.Equals(_vm.SelectedSlabColorMode, "By LoadSet", StringComparison.Ordinal))
                hex = FindLoadSetByName(slab.LoadSetName)?.ColorHex;
            else if (string.Equals(_vm.SelectedSlabColorMode, "By SlabProp", StringComparison.Ordinal))
                hex = FindSlabPropByName(slab.SlabPropName)?.ColorHex;

            Color c;
            if (!TryParseColorHex(hex, out c))
            {
                // Defaults: orange when selected; otherwise SteelBlue for slabs that pass their
                // load via transverse beams and ForestGreen for the rest.
                if (isSelected)
                    c = Colors.Orange;
                else
                    c = slab.TransferMode == FloorLoadTransferMode.ViaTransverseBeams ? Colors.SteelBlue : Colors.ForestGreen;
            }

            // Only the RGB channels are kept. Alpha is 80 when selected and 48 otherwise, so the
            // fill stays translucent whatever alpha the hex carried.
            return new SolidColorBrush(Color.FromArgb(isSelected ? (byte)80 : (byte)48, c.R, c.G, c.B));
        }

        private static bool TryParseColorHex(string hex, out Color color)
        {
            // WPF's ColorConverter also accepts named colours. Format and unsupported-value errors
            // return false with Transparent; any other exception propagates.
            color = Colors.Transparent;
            if (string.IsNullOrWhiteSpace(hex))
                return false;

            try
            {
                color = (Color)ColorConverter.ConvertFromString(hex.Trim());
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is NotSupportedException)
            {
                return false;
            }
        }

        // Each slab's span direction (across the main beam when it bears on it, along it when it spans between
        // transverse beams) as a double arrow, and its load set, slab type and loads when ShowSlabInfoText is on.
        private void DrawLoadDirectionSymbolForAllSlabs()
        {
            if (EditorCanvas == null || _vm == null)
                return;

            foreach (SlabSetVm s in _vm.Slabs)
            {
                if (s == null || s.Poly == null || s.Poly.Count < 3)
                    continue;

                SlabBox box = GetSlabBox(s);
                bool direct = s.TransferMode == FloorLoadTransferMode.DirectToMainBeam;
                // Highlighting follows the view model's single SelectedSlab, not the whole
                // multi-selection.
                bool selected = ReferenceEquals(s, _vm.SelectedSlab);
                Brush brush = selected ? Brushes.OrangeRed : Brushes.DarkSlateGray;

                double xMid = 0.5 * (box.xMin + box.xMax);
                // depth is signed, positive for Left and negative for Right slabs, so the centre
                // moves away from the beam on both sides; SlabSymbolOffsetFactor shifts it off
                // mid-depth.
                double depth = box.yFar - box.yNear;
                Point centre = new Point(xMid, box.yNear + depth * (0.5 + SlabSymbolOffsetFactor));

                // The arrow's half-length is SlabSymbolBodyFactor times half the slab's depth for
                // direct slabs, whose arrow runs across the beam, or half its width along the beam
                // otherwise. Example: a direct Left slab with x 0..6 and y 0..4 gets a vertical
                // arrow at x=3 of length 4·SlabSymbolBodyFactor.
                double half = 0.5 * SlabSymbolBodyFactor * (direct ? Math.Abs(depth) : box.xMax - box.xMin);
                Point a = direct ? new Point(centre.X, centre.Y - Math.Sign(depth) * half) : new Point(centre.X - half, centre.Y);
                Point b = direct ? new Point(centre.X, centre.Y + Math.Sign(depth) * half) : new Point(centre.X + half, centre.Y);

                Point pa = WorldToScreen(a);
                Point pb = WorldToScreen(b);
                AddLine(pa, pb, brush, 1.6);
                // A head at each end makes the arrow two-way.
                DrawSymbolHead(pa, pb, brush);
                DrawSymbolHead(pb, pa, brush);

                if (!_vm.ShowSlabInfoText)
                    continue;

                // Invariant culture keeps a decimal point regardless of the user's locale. The
                // three lines hold the names, the G/Q/S loads, and the transfer mode, with the
                // main-beam share shown for direct slabs.
                string info = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}{1}G={2:0.##} Q={3:0.##} S={4:0.##} kN/m²{1}{5}",
                    string.IsNullOrWhiteSpace(s.LoadSetName) && string.IsNullOrWhiteSpace(s.SlabPropName)
                        ? "-"
                        : (s.LoadSetName ?? "-") + " / " + (s.SlabPropName ?? "-"),
                    Environment.NewLine,
                    s.Gk_kNpm2,
                    s.Qk_kNpm2,
                    s.Sk_kNpm2,
                    direct
                        ? string.Format(CultureInfo.InvariantCulture, "to main beam, share {0:0.##}", s.ShareToMain)
                        : "via transverse beams");

                var text = new TextBlock
                {
                    Text = info,
                    FontSize = SlabInfoFontSize,
                    Foreground = brush,
                    TextAlignment = TextAlignment.Center,
                    IsHitTestVisible = false
                };

                // The text is measured with unlimited space so DesiredSize is known before layout
                // and the text can be centred at the slab's mid-depth.
                text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Point p = WorldToScreen(new Point(xMid, box.yNear + 0.5 * depth));
                Canvas.SetLeft(text, p.X - 0.5 * text.DesiredSize.Width);
                Canvas.SetTop(text, p.Y - 0.5 * text.DesiredSize.Height);
                EditorCanvas.Children.Add(text);
            }
        }

        private void DrawSymbolHead(Point tip, Point from, Brush brush)
        {
            Vector v = tip - from;
            // This guard comes before Normalize, which would produce NaN for a zero vector.
            if (v.Length <= LineLoadSymbolZeroTolerance)
                return;

            v.Normalize();
            var n = new Vector(-v.Y, v.X);
            // Both strokes reach back 2·SlabSymbolHeadPx along the arrow and SlabSymbolHeadPx to
            // each side, in screen pixels, so the heads keep one size at any zoom.
            double l = 2.0 * SlabSymbolHeadPx;
            AddLine(tip, tip - v * l + n * SlabSymbolHeadPx, brush, 1.6);
            AddLine(tip, tip - v * l - n * SlabSymbolHeadPx, brush, 1.6);
        }

        // Where a click would put a transverse beam: on the grid, on the side of the cursor, at the minimum spacing.
        private void DrawTransBeamPreview()
        {
            if (EditorCanvas == null || _vm == null)
                return;

            Point mouse = Mouse.GetPosition(EditorCanvas);
            Point w = ScreenToWorld(mouse);
            // A cursor on or above the beam line (y >= 0) chooses the Left side; below it chooses
            // the Right.
            FloorSide side = w.Y >= 0 ? FloorSide.Left : FloorSide.Right;
            double x = SnapPlacementX_GridOnly(Clamp(w.X, 0.0, _Ltot), mouse);

            TransBeamVm existing = FindExistingTransverseBeam(x, side);
            // Short-circuit: an existing beam at this x is shown as it is. Otherwise
            // TryResolveTransverseBeamXWithMinSpacing may move x to keep the minimum spacing, and
            // false means no position fits.
            bool free = existing != null || TryResolveTransverseBeamXWithMinSpacing(x, side, null, out x);
            // A new beam is previewed at 3.0 m; an existing beam shows its own length.
            double length = existing != null ? existing.Length_m : 3.0;
            Brush brush = free ? Brushes.SteelBlue : Brushes.IndianRed;

            Point p0 = WorldToScreen(new Point(x, 0.0));
            // Left beams extend to positive y and Right beams to negative y.
            Point p1 = WorldToScreen(new Point(x, side == FloorSide.Left ? length : -length));
            EditorCanvas.Children.Add(new Line
            {
                X1 = p0.X,
                Y1 = p0.Y,
                X2 = p1.X,
                Y2 = p1.Y,
                Stroke = brush,
                StrokeThickness = 2.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = false
            });

            string text = existing != null
                ? string.Format(CultureInfo.InvariantCulture, "select beam x={0:0.##}", x)
                : free
                    ? string.Format(CultureInfo.InvariantCulture, "x={0:0.##}, L={1:0.##}", x, length)
                    : "no space (minimum spacing 0.5 m)";

            // The label sits 6 px right of the preview's far end, raised by SnapRadiusPx.
            DrawText(text, new Point(p1.X + 6, p1.Y - SnapRadiusPx), brush);
        }
    }
}
