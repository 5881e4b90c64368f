/*
 * Draws the transient preview graphics for drafting line loads and area loads on the editor
 * canvas, and turns a pending line load into beam-equivalent distributed and point loads.
 * DrawLineLoadPreview snaps the mouse to the grid. Before a start point is fixed it shows only a
 * hover marker; afterwards it writes the ortho-adjusted endpoints into the view model, draws the
 * line and its arrow symbol, resolves the slab parts that host it, and draws the resulting beam
 * loads through AppendLineLoadPartEquivalent. DrawAreaLoadPreview either outlines the hovered slab
 * or draws the committed _areaLoadDraftPoints plus a cursor point that
 * GetAreaLoadDraftPointFromScreen snaps and ortho-locks to the previous point.
 * NormalizePreviewDistributedLoads merges touching segments of one load type that continue the
 * same linear profile.
 */
using FemBeam.CoreModel;
using FemBeam.FloorLoads;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow : Window
    {
        /// <summary>
        /// Linear interpolation between the two points: t = 0 gives start, t = 1 gives end and t =
        /// 0.5 the midpoint; t outside [0, 1] extrapolates along the line.
        /// </summary>
        private static Point GetLinePointAt(Point start, Point end, double t)
        {
            return new Point(
                start.X + (end.X - start.X) * t,
                start.Y + (end.Y - start.Y) * t);
        }

        /// <summary>
        /// The tail lies straight off the head in world Y, at the maximum symbol height scaled by
        /// the normalized magnitude at t. A normalized value of 0.5 puts it half that height away.
        /// Right-side loads negate the offset, so the two sides draw their arrows in opposite world
        /// directions.
        /// </summary>
        private static Point GetLineLoadSymbolTailWorld(Point start, Point end, FloorSide side, double qStart, double qEnd, double t)
        {
            Point arrowHead = GetLinePointAt(start, end, t);
            double normalized = GetLineLoadSymbolNormalizedMagnitude(qStart, qEnd, t);
            double delta = LineLoadSymbolMaxHeight_m * normalized;
            if (side == FloorSide.Right)
                delta = -delta;

            return new Point(arrowHead.X, arrowHead.Y + delta);
        }

        private void DrawLineLoadObjectSymbol(
            Point start,
            Point end,
            FloorSide side,
            double qStart,
            double qEnd,
            Brush brush,
            double thickness)
        {
            // The segment count is derived from the screen-space endpoints, so the arrow spacing
            // follows the current zoom rather than the world length.
            Point startScreen = WorldToScreen(start);
            Point endScreen = WorldToScreen(end);
            int segments = GetLineLoadSymbolSegmentCount(startScreen, endScreen);

            bool hasPrevious = false;
            Point previousTail = default;

            // Using <= gives segments + 1 stations, so both ends of the line get an arrow.
            for (int i = 0; i <= segments; i++)
            {
                double t = (double)i / segments;

                Point arrowHeadWorld = GetLinePointAt(start, end, t);
                Point arrowTailWorld = GetLineLoadSymbolTailWorld(start, end, side, qStart, qEnd, t);

                Point arrowHeadScreen = WorldToScreen(arrowHeadWorld);
                Point arrowTailScreen = WorldToScreen(arrowTailWorld);

                // The first station has no earlier tail, so the outline joining the arrow tails
                // starts at the second station.
                if (hasPrevious)
                {
                    // The outline is drawn 0.2 px thinner than the arrows but never below 1 px;
                    // thickness 1.6 gives 1.4.
                    AddLine(previousTail, arrowTailScreen, brush, Math.Max(1.0, thickness - 0.2));
                }

                // previousTail is updated before the short-arrow check below, so the outline stays
                // continuous even where arrows are skipped.
                previousTail = arrowTailScreen;
                hasPrevious = true;

                Vector delta = arrowTailScreen - arrowHeadScreen;
                // Arrows of 3 px or less, where the load magnitude is near zero, are not drawn to
                // avoid clutter.
                if (delta.Length <= 3.0)
                    continue;

                AddLine(arrowTailScreen, arrowHeadScreen, brush, thickness);

                // Screen Y grows downward, so dir is +1 when the head lies below the tail, and the
                // barbs then go 4 px back up toward the tail. Math.Sign returns 0 for equal Y
                // values, which is forced to +1.
                double dir = Math.Sign(arrowHeadScreen.Y - arrowTailScreen.Y);
                if (Math.Abs(dir) < LineLoadSymbolZeroTolerance)
                    dir = 1.0;

                AddLine(
                    arrowHeadScreen,
                    new Point(arrowHeadScreen.X - 4.0, arrowHeadScreen.Y - 4.0 * dir),
                    brush,
                    thickness);

                AddLine(
                    arrowHeadScreen,
                    new Point(arrowHeadScreen.X + 4.0, arrowHeadScreen.Y - 4.0 * dir),
                    brush,
                    thickness);
            }
        }


        private void DrawLineLoadPreview()
        {
            if (EditorCanvas == null || _vm == null)
                return;

            // The preview is rebuilt from the live mouse position on each call rather than from
            // stored mouse state.
            Point mouseScreen = Mouse.GetPosition(EditorCanvas);
            Point mouseWorld = ScreenToWorld(mouseScreen);

            // X is clamped to the beam range [0, _Ltot] before snapping; Y is only snapped and is
            // not bounded.
            double snappedX = SnapToStep(Clamp(mouseWorld.X, 0.0, _Ltot), GridStep_m);
            double snappedY = SnapToStep(mouseWorld.Y, GridStep_m);
            Point snappedWorld = new Point(snappedX, snappedY);

            Brush previewBrush = Brushes.OrangeRed;

            // Until a start point and its slab are fixed, only a hover dot is shown, and only over
            // a slab; elsewhere nothing is drawn.
            if (!_isPlacingLineLoad || _lineLoadStartSlab == null)
            {
                var hoverSlab = FindSlabUnderPoint(snappedWorld);
                if (hoverSlab == null)
                    return;

                Point start = WorldToScreen(snappedWorld);
                Ellipse hoverDot = new Ellipse
                {
                    Width = 14,
                    Height = 14,
                    Stroke = previewBrush,
                    StrokeThickness = 2,
                    Fill = new SolidColorBrush(Color.FromArgb(35, 255, 120, 0)),
                    IsHitTestVisible = false
                };

                // The 14 px dot is centred on the point by offsetting it by half its size.
                Canvas.SetLeft(hoverDot, start.X - 7);
                Canvas.SetTop(hoverDot, start.Y - 7);
                EditorCanvas.Children.Add(hoverDot);

                DrawText(
                    string.Format(CultureInfo.InvariantCulture, "Start X={0:0.###}  Y={1:0.###}", snappedWorld.X, snappedWorld.Y),
                    new Point(start.X + 10, start.Y - 18),
                    previewBrush);

                return;
            }

            // The end point is locked horizontal or vertical when it is close to either direction
            // (see ApplyLineLoadOrtho).
            Point endWorld = ApplyLineLoadOrtho(_lineLoadStartWorld, snappedWorld);

            // The view model's pending endpoints are overwritten on every preview pass, so they
            // always reflect the current cursor.
            _vm.NewLineLoadStartX_m = _lineLoadStartWorld.X;
            _vm.NewLineLoadStartY_m = _lineLoadStartWorld.Y;
            _vm.NewLineLoadEndX_m = endWorld.X;
            _vm.NewLineLoadEndY_m = endWorld.Y;

            Point startScreen = WorldToScreen(_lineLoadStartWorld);
            Point endScreen = WorldToScreen(endWorld);

            AddLine(startScreen, endScreen, previewBrush, 2.0);
            DrawRoundMarker(startScreen, Brushes.Goldenrod, Brushes.White, 6.0, 2.0);
            DrawRoundMarker(endScreen, Brushes.DeepPink, Brushes.White, 6.0, 2.0);
            // Start and end symbol magnitudes are the combined g, q and s values from
            // GetLineLoadSymbolTotal, drawn on the start slab's side.
            DrawLineLoadObjectSymbol(
                _lineLoadStartWorld,
                endWorld,
                _lineLoadStartSlab.Side,
                GetLineLoadSymbolTotal(_vm.NewLineLoadGStart_kN, _vm.NewLineLoadQStart_kN, _vm.NewLineLoadSStart_kN),
                GetLineLoadSymbolTotal(_vm.NewLineLoadGEnd_kN, _vm.NewLineLoadQEnd_kN, _vm.NewLineLoadSEnd_kN),
                previewBrush,
                1.6);

            DrawText(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "g={0:0.##}→{1:0.##}  q={2:0.##}→{3:0.##}  s={4:0.##}→{5:0.##}  DF={6:0.##}",
                    _vm.NewLineLoadGStart_kN,
                    _vm.NewLineLoadGEnd_kN,
                    _vm.NewLineLoadQStart_kN,
                    _vm.NewLineLoadQEnd_kN,
                    _vm.NewLineLoadSStart_kN,
                    _vm.NewLineLoadSEnd_kN,
                    _vm.NewLineLoadDistributionFactor),
                new Point((startScreen.X + endScreen.X) * 0.5 + 10, (startScreen.Y + endScreen.Y) * 0.5 - 20),
                previewBrush);

            List<LineSlabClipPart> previewParts;
            string previewReason;
            // If no hosting slab parts can be resolved, the reason, when there is one, is shown in
            // red just below the value label and no equivalent loads are drawn.
            if (!TryResolveLineLoadHostParts(_lineLoadStartWorld, endWorld, _lineLoadStartSlab.Side, out previewParts, out previewReason))
            {
                if (!string.IsNullOrWhiteSpace(previewReason))
                    DrawText(previewReason, new Point((startScreen.X + endScreen.X) * 0.5 + 10, (startScreen.Y + endScreen.Y) * 0.5 + 2), Brushes.IndianRed);
                return;
            }

            var previewDist = new List<GlobalDistSeg>();
            var previewPoint = new List<GlobalPointLoad>();
            // A temporary LineLoadVm built from the pending values lets the preview use the same
            // conversion path as a placed line load.
            var previewLL = new LineLoadVm
            {
                Start = _lineLoadStartWorld,
                End = endWorld,
                Side = _lineLoadStartSlab.Side,
                GkStart_kN = _vm.NewLineLoadGStart_kN,
                QkStart_kN = _vm.NewLineLoadQStart_kN,
                SkStart_kN = _vm.NewLineLoadSStart_kN,
                GkEnd_kN = _vm.NewLineLoadGEnd_kN,
                QkEnd_kN = _vm.NewLineLoadQEnd_kN,
                SkEnd_kN = _vm.NewLineLoadSEnd_kN,
                DistributionFactor = _vm.NewLineLoadDistributionFactor
            };

            // Each clipped slab part adds its own equivalent loads to the shared preview lists.
            for (int i = 0; i < previewParts.Count; i++)
                AppendLineLoadPartEquivalent(previewLL, previewParts[i], previewDist, previewPoint);

            DrawDistributedLoadsForSide(previewDist, previewBrush, _lineLoadStartSlab.Side);
            DrawPointLoadsForSide(previewPoint, previewBrush, _lineLoadStartSlab.Side);

            WholeLineEquivalentSummary wholeSummary;
            if (TryBuildWholeLineEquivalentSummary(previewLL, out wholeSummary) && wholeSummary != null)
            {
                // The summary label sits at the point-load X, or at the middle of the distributed
                // span, on world Y = 0.
                double labelX = wholeSummary.IsPoint
                    ? wholeSummary.XPoint
                    : 0.5 * (wholeSummary.XStart + wholeSummary.XEnd);
                Point labelWorld = new Point(labelX, 0.0);
                Point labelScreen = WorldToScreen(labelWorld);
                // The screen offset is 16 px below for Left-side loads and 30 px above for
                // Right-side loads, keeping the label on the load's side.
                double labelOffsetY = _lineLoadStartSlab.Side == FloorSide.Left ? 16.0 : -30.0;

                DrawText(
                    BuildSelectedLineLoadEquivalentPreview(previewLL),
                    new Point(labelScreen.X + 8.0, labelScreen.Y + labelOffsetY),
                    Brushes.DarkGreen);
            }
        }


        /// <summary>
        /// Collapses the pending line load into one point load per type using midpoint-rule
        /// integration along the line. Each sample is projected onto the main beam and weighted by
        /// the sample length. The result is false, with every output left at zero, when the slab is
        /// missing, the line has no length, or no sample projects.
        /// </summary>
        private bool TryBuildCollapsedLinePreviewPointLoad(Point start, Point end, SlabSetVm slab, out double xPoint, out double gPoint, out double qPoint, out double sPoint)
        {
            xPoint = 0.0;
            gPoint = 0.0;
            qPoint = 0.0;
            sPoint = 0.0;

            if (slab == null)
                return false;

            Vector delta = end - start;
            double length = delta.Length;
            if (length <= LineLoadSymbolZeroTolerance)
                return false;

            int nSeg = (int)Math.Ceiling(length / GridStep_m);
            if (nSeg < 4) nSeg = 4;
            if (nSeg > LineLoadSymbolMaxSegments) nSeg = LineLoadSymbolMaxSegments;

            double dA = length / nSeg;
            // A distribution factor of zero or less is treated as 1, so the projected factor is
            // left unscaled.
            double dfScale = _vm.NewLineLoadDistributionFactor > 0 ? _vm.NewLineLoadDistributionFactor : 1.0;

            double signedMomentAboutZero = 0.0;
            double totalWeight = 0.0;

            for (int i = 0; i < nSeg; i++)
            {
                // Samples sit at segment midpoints; with nSeg = 4, t is 0.125, 0.375, 0.625 and
                // 0.875.
                double t = (i + 0.5) / nSeg;

                double x = start.X + (end.X - start.X) * t;
                double y = start.Y + (end.Y - start.Y) * t;

                // Samples that do not project onto the beam are skipped, so they add neither load
                // nor weight to the average position.
                if (!TryProjectEditorPointLoadToMainBeam(slab, x, y, out double xBeam, out double pBeam))
                    continue;

                pBeam *= dfScale;

                // Each intensity is interpolated linearly between its start and end values at the
                // sample's t, like the symbol.
                double gk = _vm.NewLineLoadGStart_kN + (_vm.NewLineLoadGEnd_kN - _vm.NewLineLoadGStart_kN) * t;
                double qk = _vm.NewLineLoadQStart_kN + (_vm.NewLineLoadQEnd_kN - _vm.NewLineLoadQStart_kN) * t;
                double sk = _vm.NewLineLoadSStart_kN + (_vm.NewLineLoadSEnd_kN - _vm.NewLineLoadSStart_kN) * t;

                // Each type accumulates intensity × projection factor × segment length,
                // approximating the integral along the line.
                gPoint += gk * pBeam * dA;
                qPoint += qk * pBeam * dA;
                sPoint += sk * pBeam * dA;

                // The resulting X is the length-weighted mean beam position of the projecting
                // samples, not a load-weighted centroid.
                signedMomentAboutZero += xBeam * dA;
                totalWeight += dA;
            }

            if (totalWeight <= 1e-12)
                return false;

            xPoint = signedMomentAboutZero / totalWeight;
            return true;
        }



        private void DrawAreaLoadPreview()
        {
            if (EditorCanvas == null || _vm == null) return;

            if (_vm.NewAreaLoadUseSlabGeometry)
            {
                Point mouseScreen = Mouse.GetPosition(EditorCanvas);
                // The slab is hit-tested in screen coordinates, and polygons with fewer than three
                // vertices are ignored.
                var hoverSlab = HitTestSlab(mouseScreen);
                if (hoverSlab == null || hoverSlab.Poly == null || hoverSlab.Poly.Count < 3)
                    return;

                Polygon preview = new Polygon
                {
                    Stroke = Brushes.SaddleBrown,
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    Fill = new SolidColorBrush(Color.FromArgb(24, 139, 69, 19)),
                    IsHitTestVisible = false
                };

                for (int i = 0; i < hoverSlab.Poly.Count; i++)
                    preview.Points.Add(WorldToScreen(hoverSlab.Poly[i]));

                EditorCanvas.Children.Add(preview);

                // The label is anchored at the slab polygon's first vertex.
                DrawText(
                    "Area load (use slab geometry)",
                    WorldToScreen(hoverSlab.Poly[0]),
                    Brushes.SaddleBrown);
                return;
            }

            Point screen = Mouse.GetPosition(EditorCanvas);
            Point world = GetAreaLoadDraftPointFromScreen(screen);
            Brush brush = Brushes.SaddleBrown;

            // With no committed points, only a start marker is shown, and only over a slab.
            if (_areaLoadDraftPoints == null || _areaLoadDraftPoints.Count == 0)
            {
                var hoverSlab = FindSlabUnderPoint(world);
                if (hoverSlab == null)
                    return;

                Point p = WorldToScreen(world);
                Ellipse hoverDot = new Ellipse
                {
                    Width = 14,
                    Height = 14,
                    Stroke = brush,
                    StrokeThickness = 2,
                    Fill = new SolidColorBrush(Color.FromArgb(35, 139, 69, 19)),
                    IsHitTestVisible = false
                };

                Canvas.SetLeft(hoverDot, p.X - 7);
                Canvas.SetTop(hoverDot, p.Y - 7);
                EditorCanvas.Children.Add(hoverDot);

                DrawText(
                    string.Format(CultureInfo.InvariantCulture, "Start X={0:0.###}  Y={1:0.###}", world.X, world.Y),
                    new Point(p.X + 10, p.Y - 18),
                    brush);

                return;
            }

            // A copy is used so the cursor point is previewed without entering the draft. It is
            // appended only if it differs from the last committed point by more than the
            // tolerance.
            var pts = new List<Point>(_areaLoadDraftPoints);
            if (pts.Count == 0 || (pts[pts.Count - 1] - world).Length > LineLoadSymbolZeroTolerance)
                pts.Add(world);

            Polyline poly = new Polyline
            {
                Stroke = brush,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = false
            };

            for (int i = 0; i < pts.Count; i++)
                poly.Points.Add(WorldToScreen(pts[i]));

            EditorCanvas.Children.Add(poly);

            // Handles are drawn for the committed points and then one for the cursor.
            for (int i = 0; i < _areaLoadDraftPoints.Count; i++)
            {
                Point sp = WorldToScreen(_areaLoadDraftPoints[i]);
                DrawHandle(sp, Brushes.White, brush);
            }

            Point cursor = WorldToScreen(world);
            DrawHandle(cursor, Brushes.White, brush);

            DrawText(
                string.Format(CultureInfo.InvariantCulture, "X={0:0.###}  Y={1:0.###}", world.X, world.Y),
                new Point(cursor.X + 10, cursor.Y - 18),
                brush);

            // The hint is anchored 36 px above the first polygon point.
            DrawText(
                "Click polygon points. Double-click or Enter to finish.",
                new Point(WorldToScreen(pts[0]).X + 10, WorldToScreen(pts[0]).Y - 36),
                brush);
        }




        /// <summary>
        /// Snaps the end to horizontal when |dx| ≥ 20·|dy|, or to vertical when |dy| ≥ 20·|dx|;
        /// otherwise end is returned unchanged. From (0,0), the point (4, 0.1) gives 4 ≥ 2 and
        /// becomes (4, 0), while (1, 0.5) is kept. Coincident points take the horizontal branch and
        /// come back unchanged.
        /// </summary>
        private Point ApplyLineLoadOrtho(Point start, Point end)
        {
            double row = Math.Abs(end.X - start.X);
            double col = Math.Abs(end.Y - start.Y);

            if (row >= 20.0 * col) return new Point(end.X, start.Y);
            if (col >= 20.0 * row) return new Point(start.X, end.Y);
            return end;
        }


        private Point GetAreaLoadDraftPointFromScreen(Point screen)
        {
            Point world = ScreenToWorld(screen);

            Point snapped = new Point(
                SnapToStep(Clamp(world.X, 0.0, _Ltot), GridStep_m),
                SnapToStep(world.Y, GridStep_m));

            // Ortho locking applies only once a point has been committed, and is always relative
            // to the last one.
            if (_areaLoadDraftPoints != null && _areaLoadDraftPoints.Count > 0)
            {
                Point last = _areaLoadDraftPoints[_areaLoadDraftPoints.Count - 1];
                snapped = ApplyLineLoadOrtho(last, snapped);
            }

            // The point is clamped and snapped again after the ortho step, so the result stays on
            // the grid and within [0, _Ltot] whatever coordinate was copied from the last point.
            snapped.X = SnapToStep(Clamp(snapped.X, 0.0, _Ltot), GridStep_m);
            snapped.Y = SnapToStep(snapped.Y, GridStep_m);

            return snapped;
        }

        /// <summary>
        /// Drops the point if it repeats the last committed point within the tolerance; repeats of
        /// earlier points are still accepted. A null list is ignored.
        /// </summary>
        private void TryAppendAreaLoadDraftPoint(Point point)
        {
            if (_areaLoadDraftPoints == null) return;

            if (_areaLoadDraftPoints.Count > 0)
            {
                Point last = _areaLoadDraftPoints[_areaLoadDraftPoints.Count - 1];
                if ((last - point).Length <= LineLoadSymbolZeroTolerance)
                    return;
            }

            _areaLoadDraftPoints.Add(point);
        }


        /// <summary>
        /// Converts one clipped part of a line load into beam-equivalent loads and adds them to the
        /// caller's lists. A part whose equivalent cannot be built adds nothing.
        /// </summary>
        private void AppendLineLoadPartEquivalent(
            LineLoadVm ll,
            LineSlabClipPart part,
            List<GlobalDistSeg> globalDist,
            List<GlobalPointLoad> globalPts)
        {
            LinePartEquivalentInfo info;
            if (!TryBuildLinePartEquivalentInfo(ll, part, out info) || info == null)
                return;

            if (info.IsPoint)
            {
                // A point equivalent adds up to three loads at the same X, one each for G, Q and
                // S. Any component whose magnitude is within the zero tolerance is left out.
                if (Math.Abs(info.GPoint) > LineLoadSymbolZeroTolerance)
                    globalPts.Add(new GlobalPointLoad { X_m = info.XPoint, P_kN = info.GPoint, Type = "G" });

                if (Math.Abs(info.QPoint) > LineLoadSymbolZeroTolerance)
                    globalPts.Add(new GlobalPointLoad { X_m = info.XPoint, P_kN = info.QPoint, Type = "Q" });

                if (Math.Abs(info.SPoint) > LineLoadSymbolZeroTolerance)
                    globalPts.Add(new GlobalPointLoad { X_m = info.XPoint, P_kN = info.SPoint, Type = "S" });

                return;
            }

            // A distributed equivalent adds one linearly varying segment per load type over the
            // same X range.
            AddEquivalentLineSeg(globalDist, info.XLeft, info.XRight, info.GLeft, info.GRight, "G");
            AddEquivalentLineSeg(globalDist, info.XLeft, info.XRight, info.QLeft, info.QRight, "Q");
            AddEquivalentLineSeg(globalDist, info.XLeft, info.XRight, info.SLeft, info.SRight, "S");
        }


        /// <summary>
        /// Relative tolerance of 0.1% of the larger magnitude, with the scale never below 1 and the
        /// result never below MinArea_m2. For 50 and 49.97 the tolerance is 0.05, so they count as
        /// equal.
        /// </summary>
        private static double GetPreviewMergeTolerance(double a, double b)
        {
            double scale = Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
            return Math.Max(MinArea_m2, 0.001 * scale);
        }

        /// <summary>
        /// Merges touching segments of the same type that continue one straight intensity line into
        /// a single segment. Null entries are dropped and an empty or null input gives an empty
        /// list.
        /// </summary>
        private List<GlobalDistSeg> NormalizePreviewDistributedLoads(List<GlobalDistSeg> segs)
        {
            var result = new List<GlobalDistSeg>();
            if (segs == null || segs.Count == 0)
                return result;

            var ordered = segs
                .Where(s => s != null)
                .Select(s =>
                {
                    double x0 = s.X0_m;
                    double x1 = s.X1_m;
                    double q0 = s.Q0_kNpm;
                    double q1 = s.Q1_kNpm;

                    // Reversed segments are flipped together with their intensities so that X0 ≤
                    // X1. New objects are built, so the caller's segments are not changed.
                    if (x1 < x0)
                    {
                        double tx = x0;
                        x0 = x1;
                        x1 = tx;

                        double tq = q0;
                        q0 = q1;
                        q1 = tq;
                    }

                    return new GlobalDistSeg
                    {
                        X0_m = x0,
                        X1_m = x1,
                        Q0_kNpm = q0,
                        Q1_kNpm = q1,
                        Type = s.Type
                    };
                })
                .OrderBy(s => s.Type ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.X0_m)
                .ToList();

            GlobalDistSeg cur = null;

            for (int i = 0; i < ordered.Count; i++)
            {
                var next = ordered[i];
                if (cur == null)
                {
                    cur = next;
                    continue;
                }

                bool sameType = string.Equals(cur.Type ?? "", next.Type ?? "", StringComparison.OrdinalIgnoreCase);
                // Segments merge only when they touch within 1e-6 m; overlapping or gapped
                // segments stay separate.
                bool touchEnd = Math.Abs(cur.X1_m - next.X0_m) <= 1e-6;

                // Spans are floored at 1e-12 so zero-length segments do not divide by zero.
                double curSpan = Math.Max(1e-12, cur.X1_m - cur.X0_m);
                double nextSpan = Math.Max(1e-12, next.X1_m - next.X0_m);
                double curSlope = (cur.Q1_kNpm - cur.Q0_kNpm) / curSpan;
                double nextSlope = (next.Q1_kNpm - next.Q0_kNpm) / nextSpan;

                // For example, 0–2 m at 10→14 kN/m and 2–3 m at 14→16 kN/m match at x = 2 with
                // slope 2 each, so they merge into 0–3 m at 10→16.
                bool sameTrapezoid =
                    sameType &&
                    touchEnd &&
                    Math.Abs(cur.Q1_kNpm - next.Q0_kNpm) <= GetPreviewMergeTolerance(cur.Q1_kNpm, next.Q0_kNpm) &&
                    Math.Abs(curSlope - nextSlope) <= GetPreviewMergeTolerance(curSlope, nextSlope);

                if (sameTrapezoid)
                {
                    // cur is extended in place; it is one of the copies made above, not an input
                    // object.
                    cur.X1_m = next.X1_m;
                    cur.Q1_kNpm = next.Q1_kNpm;
                }
                else
                {
                    result.Add(cur);
                    cur = next;
                }
            }

            // The last open run is added after the loop.
            if (cur != null)
                result.Add(cur);

            return result;
        }
    }
}
