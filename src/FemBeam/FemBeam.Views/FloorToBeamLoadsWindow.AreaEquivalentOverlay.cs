/*
 * Redraws the floor-to-beam editor canvas and builds the equivalent-load overlay for a selected
 * area load. Redraw clears the canvas and adds its layers in a fixed order: grid, geometry, loads,
 * dimensions, the preview for the active tool, then the overlay. The lists _overlayDist and
 * _overlayPts are shared state: the overlay steps add to them and DrawEquivalentLoadOverlay reads
 * them. Each slab part under the selected area load is either integrated strip by strip straight
 * onto the main beam, or cut into temporary slab patches that FloorToBeamLoadCalculator.Generate
 * passes through the transverse beams. Contiguous collinear distributed segments are then merged.
 * Polygon intersection helpers, the point-load placement preview and line-load symbol sizing
 * helpers support this work.
 */
using FemBeam.FloorLoads;
using FemBeam.CoreModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow : Window
    {
        /// <summary>
        /// Rebuilds the whole canvas from the view model on every call. The canvas draws children
        /// in insertion order, so the call order below is the stacking order: later shapes appear
        /// on top of earlier ones.
        /// </summary>
        private void Redraw()
        {
            EnsureAreaLoadNames();
            EnsureAreaEditorCanvasHooks();

            // The two Ensure calls above run before this guard, so they still run when the canvas
            // or view model is missing.
            if (EditorCanvas == null || _vm == null)
                return;

            // Every shape is recreated from scratch, so nothing drawn by an earlier pass survives
            // a redraw.
            EditorCanvas.Children.Clear();

            // Сетка должна быть первой, чтобы всё рисовалось поверх
            DrawGridLines();

            DrawMainBeam();
            DrawSupportsTicksAndLabels();
            DrawTransverseBeams();
            DrawSlabs();

            // When canvas loads are hidden, only the currently selected point, line and area load
            // are drawn, so the selection stays visible.
            if (_showCanvasLoads)
            {
                foreach (var a in _vm.AreaLoads)
                    DrawAreaLoad(a);

                foreach (var l in _vm.LineLoads)
                    DrawLineLoad(l);

                foreach (var p in _vm.PointLoads)
                    DrawPointLoad(p);
            }
            else
            {
                if (_vm != null && _vm.SelectedPointLoad != null)
                    DrawPointLoad(_vm.SelectedPointLoad);

                if (_vm != null && _vm.SelectedLineLoad != null)
                    DrawLineLoad(_vm.SelectedLineLoad);

                // A selected area load that takes its shape from slab geometry is not drawn here;
                // only a free-polygon area load gets its own outline.
                if (_vm != null && _vm.SelectedAreaLoad != null && !_vm.SelectedAreaLoad.UseSlabGeometry)
                    DrawAreaLoad(_vm.SelectedAreaLoad);
            }

            DrawLoadDirectionSymbolForAllSlabs();
            DrawDimensionLabels();

            // The shared-presets preview and the tool-mode previews are drawn after the loads, so
            // they sit above them.
            if (_isApplySharedPresetsMode)
            {
                DrawApplySharedPresetsPreview();
            }
            // Предпросмотр при рисовании
            if (_mode == ToolMode.PlaceRect)
                DrawPlacePreview();
            else if (_mode == ToolMode.AddTransBeam)
                DrawTransBeamPreview();
            else if (_mode == ToolMode.AddPointLoad)
                DrawPointLoadPreview();
            else if (_mode == ToolMode.AddLineLoad)
                DrawLineLoadPreview();
            else if (_mode == ToolMode.AddAreaLoad)
                DrawAreaLoadPreview();

            // The order matters. The selection overlay is built first, the selected area load's
            // equivalents are then added to the same lists, and only then are the lists drawn.
            BuildOverlayLoadsForSelection();
            AppendSelectedAreaLoadEquivalentOverlay();
            DrawEquivalentLoadOverlay();
        }
        /// <summary>
        /// Highlights the slab under the mouse while shared presets are being applied. It marks
        /// where the preset would be applied and labels it with the selected load set and slab
        /// property names.
        /// </summary>
        private void DrawApplySharedPresetsPreview()
        {
            if (!_isApplySharedPresetsMode || EditorCanvas == null || _vm == null)
                return;

            Point m = Mouse.GetPosition(EditorCanvas);
            // No preview appears unless the cursor is over a slab that has at least three
            // vertices.
            SlabSetVm s = HitTestSlab(m);
            if (s == null || s.Poly == null || s.Poly.Count < 3)
                return;

            // 1) Подсветка плиты-приёмника пунктиром
            Polygon frame = new Polygon
            {
                Stroke = Brushes.DodgerBlue,
                StrokeThickness = 2.6,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new SolidColorBrush(Color.FromArgb(28, 30, 144, 255)),
                IsHitTestVisible = false
            };

            for (int i = 0; i < s.Poly.Count; i++)
                frame.Points.Add(WorldToScreen(s.Poly[i]));

            EditorCanvas.Children.Add(frame);

            // 2) Позиция точки приложения
            var box = GetSlabBox(s);
            // The marker sits at the horizontal middle of the slab's bounding box and 35% of the
            // way from its near edge to its far edge. For example, with yNear=0 and yFar=4, the
            // marker is at y=1.4.
            double xMid = 0.5 * (box.xMin + box.xMax);
            double y = box.yNear + (box.yFar - box.yNear) * 0.35;
            Point p = WorldToScreen(new Point(xMid, y));

            Brush col = Brushes.DodgerBlue;

            Ellipse c = new Ellipse
            {
                Width = LineLoadSymbolSpacingPx,
                Height = LineLoadSymbolSpacingPx,
                Stroke = col,
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(40, 30, 144, 255)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(c, p.X - SnapRadiusPx);
            Canvas.SetTop(c, p.Y - SnapRadiusPx);
            EditorCanvas.Children.Add(c);

            AddLine(new Point(p.X - 6, p.Y), new Point(p.X + 6, p.Y), col, 2);
            AddLine(new Point(p.X, p.Y - 6), new Point(p.X, p.Y + 6), col, 2);

            // A missing or blank name is shown as "-", so the label always has two fields.
            string lsName = (_vm.SelectedLoadSet != null && !string.IsNullOrWhiteSpace(_vm.SelectedLoadSet.Name))
                ? _vm.SelectedLoadSet.Name : "-";

            string spName = (_vm.SelectedSlabProp != null && !string.IsNullOrWhiteSpace(_vm.SelectedSlabProp.Name))
                ? _vm.SelectedSlabProp.Name : "-";

            DrawText(
                "Apply LS + SP" + Environment.NewLine +
                string.Format(CultureInfo.InvariantCulture, "LS={0}  SP={1}", lsName, spName),
                new Point(p.X + 16, p.Y - 18),
                col);
        }
        /// <summary>
        /// Picks the floor side that drives the overlay sign. The order of priority is selected
        /// area load, then line load, then point load, then slab, then beam, and Left if nothing is
        /// selected.
        /// </summary>
        private FloorSide GetEquivalentOverlaySide()
        {
            if (_vm == null)
                return FloorSide.Left;

            if (_vm.SelectedAreaLoad != null)
                return _vm.SelectedAreaLoad.Side;

            if (_vm.SelectedLineLoad != null)
            {
                // For line and point loads, the side of the slab under the load (the start point
                // for a line) takes precedence. The load's own Side is used only when no slab is
                // found there.
                SlabSetVm host = FindSlabUnderPoint(_vm.SelectedLineLoad.Start);
                return host != null ? host.Side : _vm.SelectedLineLoad.Side;
            }

            if (_vm.SelectedPointLoad != null)
            {
                SlabSetVm host = FindSlabUnderPoint(_vm.SelectedPointLoad.Position);
                return host != null ? host.Side : _vm.SelectedPointLoad.Side;
            }

            if (_vm.SelectedSlab != null)
                return _vm.SelectedSlab.Side;

            if (_vm.SelectedBeam != null)
                return _vm.SelectedBeam.Side;

            return FloorSide.Left;
        }

        /// <summary>
        /// Maps the overlay side to a world sign: Left gives +1 and any other side gives -1.
        /// </summary>
        private double GetEquivalentWorldSign()
        {
            FloorSide side = GetEquivalentOverlaySide();
            return side == FloorSide.Left ? 1.0 : -1.0;
        }

        /// <summary>
        /// Returns the opposite of the world sign, so for the Left side it returns -1.
        /// </summary>
        private double GetEquivalentScreenSign()
        {
            return -GetEquivalentWorldSign();
        }
        /// <summary>
        /// Draws the accumulated overlay lists only when equivalent loads are switched on.
        /// Distributed segments and point loads get different brushes.
        /// </summary>
        private void DrawEquivalentLoadOverlay()
        {
            if (_vm == null || !_vm.ShowEquivalentLoads)
                return;

            DrawDistributedLoads(_overlayDist, Brushes.MediumVioletRed);
            DrawPointLoads(_overlayPts, Brushes.DarkCyan);

            // Подпись у границ распределённых участков
            DrawOverlayTextTags();
        }
        /// <summary>
        /// Adds the main-beam equivalent of the selected area load to the overlay lists. It runs
        /// only when equivalent loads are shown in general and for the selected area load in
        /// particular.
        /// </summary>
        private void AppendSelectedAreaLoadEquivalentOverlay()
        {
            if (_vm == null || !_vm.ShowEquivalentLoads || !_showSelectedAreaLoadEquivalentLoads)
                return;

            AreaLoadVm area = _vm.SelectedAreaLoad;
            if (area == null || area.Polygon == null || area.Polygon.Count < 3)
                return;

            List<AreaSlabClipPart> parts;
            FloorSide side;
            string diag;
            // Splits the area polygon into parts, one per host slab. If the hosts cannot be
            // resolved, nothing is added.
            if (!TryResolveAreaLoadHosts(area, out parts, out side, out diag))
                return;

            for (int pi = 0; pi < parts.Count; pi++)
            {
                AreaSlabClipPart part = parts[pi];
                if (part == null || part.Slab == null || part.Polygon == null || part.Polygon.Count < 3)
                    continue;

                // The transfer mode of each part's host slab chooses the path. DirectToMainBeam
                // integrates the part straight onto the main beam; any other mode routes it
                // through the transverse beams.
                if (part.Slab.TransferMode == FloorLoadTransferMode.DirectToMainBeam)
                    AppendSelectedAreaPartDirectToMain(area, part.Slab, part.Polygon);
                else
                    AppendSelectedAreaPartViaTransverse(area, part.Slab, part.Polygon);
            }

            // Runs once after all parts are added, so segments from neighbouring strips and parts
            // can be merged into longer runs.
            NormalizeOverlayDistributedLoads();
        }
        /// <summary>
        /// Integrates the part onto the main beam in 0.25 m strips along x. Each strip becomes a
        /// linear distributed segment for each of G, Q and S.
        /// </summary>
        private void AppendSelectedAreaPartDirectToMain(
            AreaLoadVm area,
            SlabSetVm host,
            IList<Point> polygon)
        {
            if (area == null || host == null || polygon == null || polygon.Count < 3)
                return;

            double xMin = polygon.Min(z => z.X);
            double xMax = polygon.Max(z => z.X);

            // Clamps the part's extent to the beam length [0, _Ltot]. A part lying fully outside
            // the beam collapses to zero width and returns at the next check.
            xMin = Math.Max(0.0, Math.Min(_Ltot, xMin));
            xMax = Math.Max(0.0, Math.Min(_Ltot, xMax));

            if (xMax <= xMin + LineLoadSymbolZeroTolerance)
                return;

            // Worked example: xMin=0.1 and xMax=0.7 give the strips [0.1,0.35], [0.35,0.6] and
            // [0.6,0.7]. The last strip is shortened by the Math.Min below.
            double step = 0.25;

            for (double x0 = xMin; x0 < xMax - LineLoadSymbolZeroTolerance; x0 += step)
            {
                double x1 = Math.Min(x0 + step, xMax);
                if (x1 <= x0 + LineLoadSymbolZeroTolerance)
                    continue;

                // Samples a hair inside each strip end (at most 1e-6, and at most a quarter of the
                // strip width) so that vertices and vertical edges sitting exactly on x0 or x1 are
                // not sampled. A strip too narrow for two points is sampled once at its middle.
                double eps = Math.Min(1e-6, 0.25 * (x1 - x0));
                double xa = x0 + eps;
                double xb = x1 - eps;
                if (xb < xa)
                {
                    double xm = 0.5 * (x0 + x1);
                    xa = xb = xm;
                }

                double gA, qA, sA;
                double gB, qB, sB;

                // The intensity at the two sampled ends gives the start and end value of a linear
                // segment across the strip.
                bool okA = TryComputeSelectedAreaLineIntensityToMain(
                    area, host, polygon, xa,
                    out gA, out qA, out sA);

                bool okB = TryComputeSelectedAreaLineIntensityToMain(
                    area, host, polygon, xb,
                    out gB, out qB, out sB);

                // If either end fails to project or evaluate, the whole strip is skipped and
                // leaves a gap in the overlay rather than a partial value.
                if (!okA || !okB)
                    continue;

                // ВАЖНО:
                // НЕ умножаем здесь на DF повторно.
                // TryComputeSelectedAreaLineIntensityToMain() уже применяет area.DistributionFactor,
                // поэтому здесь только суммируем по сегментам.
                AppendOverlayLineSeg(x0, x1, gA, gB, "G");
                AppendOverlayLineSeg(x0, x1, qA, qB, "Q");
                AppendOverlayLineSeg(x0, x1, sA, sB, "S");
            }
        }

        /// <summary>
        /// Returns the line intensity on the main beam at station x. It integrates the surface load
        /// along the vertical cuts through the polygon at x using the midpoint rule, weighting each
        /// slice by the projection factor and the distribution factor.
        /// </summary>
        private bool TryComputeSelectedAreaLineIntensityToMain(
            AreaLoadVm area,
            SlabSetVm host,
            IList<Point> polygon,
            double x,
            out double gLine_kNpm,
            out double qLine_kNpm,
            out double sLine_kNpm)
        {
            gLine_kNpm = 0.0;
            qLine_kNpm = 0.0;
            sLine_kNpm = 0.0;

            if (area == null || host == null || polygon == null || polygon.Count < 3)
                return false;

            // If x misses the polygon there are no intervals, and the method returns true with all
            // three intensities at zero.
            var intervals = GetAreaPolygonVerticalIntervals(polygon, x);
            if (intervals.Count == 0)
                return true;

            // A distribution factor of zero or less is treated as 1.
            double df = area.DistributionFactor > 0.0 ? area.DistributionFactor : 1.0;

            for (int i = 0; i < intervals.Count; i++)
            {
                double yA = intervals[i].Item1;
                double yB = intervals[i].Item2;
                if (yB <= yA + 1e-12)
                    continue;

                // The slice count follows the grid step and is clamped to 2..40. For example, an
                // interval 3 m long with a 0.5 m grid gives n=6 and dy=0.5. A 100 m interval is
                // capped at 40 slices.
                int n = (int)Math.Ceiling((yB - yA) / GridStep_m);
                if (n < 2) n = 2;
                if (n > 40) n = 40;

                double dy = (yB - yA) / n;

                for (int k = 0; k < n; k++)
                {
                    double yTrib = yA + (k + 0.5) * dy;

                    double xProj, dyProj;
                    if (!TryProjectEditorPointLoadToMainBeam(host, x, yTrib, out xProj, out dyProj))
                        return false;

                    double gA_kNpm2, qA_kNpm2, sA_kNpm2;
                    if (!TryEvalAreaLoadAtPoint(area, x, yTrib, out gA_kNpm2, out qA_kNpm2, out sA_kNpm2))
                        return false;

                    // Each slice adds surface load × projection factor × slice height × DF. With 5
                    // kN/m², dyProj=0.8, dy=0.5 and DF=1, one slice adds 2 kN/m.
                    gLine_kNpm += gA_kNpm2 * dyProj * dy * df;
                    qLine_kNpm += qA_kNpm2 * dyProj * dy * df;
                    sLine_kNpm += sA_kNpm2 * dyProj * dy * df;
                }
            }

            return true;
        }
        /// <summary>
        /// Routes a part through the transverse beams. The part is cut into temporary slab patches
        /// and run through the shared calculator together with copies of the current transverse
        /// beams. The resulting segments and point loads are added to the overlay lists.
        /// </summary>
        private void AppendSelectedAreaPartViaTransverse(
            AreaLoadVm area,
            SlabSetVm host,
            IList<Point> polygon)
        {
            List<FloorSlabModel> tempSlabs =
                ConvertSelectedAreaPartToTemporarySlabPatches(area, host, polygon, 0.25);

            if (tempSlabs == null || tempSlabs.Count == 0)
                return;

            // Builds fresh beam models from the view models and skips null entries. An absent beam
            // collection gives an empty list.
            List<TransverseBeamModel> tempTransverseBeams =
                (_vm.TransverseBeams ?? new ObservableCollection<TransBeamVm>())
                .Where(b => b != null)
                .Select(b => new TransverseBeamModel
                {
                    XOnMain_m = b.XOnMain_m,
                    Side = b.Side,
                    Length_m = b.Length_m,
                    ReactionShareToMain = b.ReactionShareToMain
                })
                .ToList();

            List<GlobalDistSeg> tempDist;
            List<GlobalPointLoad> tempPts;
            // The patches already include the distribution factor, so the calculator output is
            // added to the overlay without further scaling.
            FloorToBeamLoadCalculator.Generate(
                tempSlabs,
                tempTransverseBeams,
                _Ltot,
                out tempDist,
                out tempPts);

            // These results are appended, not merged, at this point. The merging happens once the
            // caller has processed all parts.
            if (tempDist != null)
            {
                for (int i = 0; i < tempDist.Count; i++)
                    _overlayDist.Add(tempDist[i]);
            }

            if (tempPts != null)
            {
                for (int i = 0; i < tempPts.Count; i++)
                    _overlayPts.Add(tempPts[i]);
            }
        }
        /// <summary>
        /// Cuts the polygon into vertical strips and turns each strip into a quadrilateral with one
        /// constant surface load. Each strip produces up to three patches, one per load type.
        /// </summary>
        private List<FloorSlabModel> ConvertSelectedAreaPartToTemporarySlabPatches(
            AreaLoadVm area,
            SlabSetVm host,
            IList<Point> polygon,
            double stripWidth_m)
        {
            List<FloorSlabModel> patches = new List<FloorSlabModel>();

            if (area == null || host == null || polygon == null || polygon.Count < 3)
                return patches;

            // A strip width of almost zero would make the loop below never advance, so it falls
            // back to 0.25.
            if (stripWidth_m <= 1e-6)
                stripWidth_m = 0.25;

            double xMin = polygon.Min(p => p.X);
            double xMax = polygon.Max(p => p.X);

            for (double x0 = xMin; x0 < xMax - LineLoadSymbolZeroTolerance; x0 += stripWidth_m)
            {
                double x1 = Math.Min(x0 + stripWidth_m, xMax);
                double xc = 0.5 * (x0 + x1);

                // The crossings are taken at both strip edges and at the centre. A strip where any
                // of these cuts meets fewer than two edges is dropped.
                var leftInt = GetAreaPolygonVerticalIntersections(polygon, x0);
                var rightInt = GetAreaPolygonVerticalIntersections(polygon, x1);
                var midInt = GetAreaPolygonVerticalIntersections(polygon, xc);

                if (leftInt.Count < 2 || rightInt.Count < 2 || midInt.Count < 2)
                    continue;

                // The lists are sorted ascending, so First is the lowest crossing and Last the
                // highest. The quadrilateral spans between these two at each edge.
                double yInnerLeft = leftInt.First();
                double yOuterLeft = leftInt.Last();

                double yInnerRight = rightInt.First();
                double yOuterRight = rightInt.Last();

                // The load is sampled at the strip centre, halfway between the lowest and highest
                // crossing there, and that one value is used for the whole patch.
                double yMid = 0.5 * (midInt.First() + midInt.Last());

                double g, q, s;
                bool ok = TryEvalAreaLoadAtPoint(area, xc, yMid, out g, out q, out s);

                if (!ok)
                    continue;

                // DF is applied here to the surface load. A value of zero or less counts as 1.
                double df = area.DistributionFactor > 0.0 ? area.DistributionFactor : 1.0;
                g *= df;
                q *= df;
                s *= df;

                // The vertices go bottom-left, bottom-right, top-right, top-left, so the
                // quadrilateral's outline does not cross itself.
                List<Point> polyPatch = new List<Point>
        {
            new Point(x0, yInnerLeft),
            new Point(x1, yInnerRight),
            new Point(x1, yOuterRight),
            new Point(x0, yOuterLeft)
        };

                AddSelectedAreaPatch(patches, area.Side, host, polyPatch, g, "G");
                AddSelectedAreaPatch(patches, area.Side, host, polyPatch, q, "Q");
                AddSelectedAreaPatch(patches, area.Side, host, polyPatch, s, "S");
            }

            return patches;
        }
        /// <summary>
        /// Adds one typed slab patch. It takes the side from the caller and the share and transfer
        /// mode from the host slab. Loads that are near zero are skipped, so a pure-G area adds no
        /// Q or S patches.
        /// </summary>
        private static void AddSelectedAreaPatch(
            List<FloorSlabModel> patches,
            FloorSide side,
            SlabSetVm host,
            List<Point> patchPoly,
            double surfaceLoad,
            string type)
        {
            if (patches == null || host == null || patchPoly == null || patchPoly.Count < 3)
                return;

            if (Math.Abs(surfaceLoad) <= LineLoadSymbolZeroTolerance)
                return;

            patches.Add(new FloorSlabModel
            {
                Side = side,
                ShareToMain = host.ShareToMain,
                TransferMode = host.TransferMode,
                Type = type,
                SurfaceLoad_kNpm2 = surfaceLoad,
                Poly = patchPoly.Select(p => new Point(p.X, p.Y)).ToList()
            });
        }
        /// <summary>
        /// Pairs the sorted crossings of the vertical line at x into inside intervals (y0, y1).
        /// </summary>
        private static List<Tuple<double, double>> GetAreaPolygonVerticalIntervals(
            IList<Point> poly,
            double x)
        {
            List<Tuple<double, double>> result = new List<Tuple<double, double>>();

            List<double> ys = GetAreaPolygonVerticalIntersections(poly, x);
            if (ys == null || ys.Count < 2)
                return result;

            // A shared vertex or a vertical edge yields the same y more than once, so near-equal
            // neighbours are collapsed first. For the square (0,0)-(2,0)-(2,3)-(0,3) at x=0, the
            // raw list is [0,0,3,3], which cleans to [0,3] and gives the interval (0,3).
            List<double> clean = new List<double>();
            for (int i = 0; i < ys.Count; i++)
            {
                double yy = ys[i];
                if (clean.Count == 0 || Math.Abs(clean[clean.Count - 1] - yy) > LineLoadSymbolZeroTolerance)
                    clean.Add(yy);
            }

            // After cleaning, the values are taken in consecutive pairs as entry and exit; an odd
            // last value is ignored.
            for (int i = 0; i + 1 < clean.Count; i += 2)
            {
                double y0 = clean[i];
                double y1 = clean[i + 1];
                if (y1 > y0 + LineLoadSymbolZeroTolerance)
                    result.Add(Tuple.Create(y0, y1));
            }

            return result;
        }
        /// <summary>
        /// Returns the y values where the vertical line at x meets each polygon edge, sorted
        /// ascending. Duplicates are kept.
        /// </summary>
        private static List<double> GetAreaPolygonVerticalIntersections(
            IList<Point> poly,
            double x)
        {
            List<double> ys = new List<double>();

            if (poly == null || poly.Count < 3)
                return ys;

            for (int i = 0; i < poly.Count; i++)
            {
                Point a = poly[i];
                Point b = poly[(i + 1) % poly.Count];

                double minX = Math.Min(a.X, b.X);
                double maxX = Math.Max(a.X, b.X);

                // Edges whose x range misses x by more than the tolerance are skipped. The
                // tolerance lets a line that lands exactly on a vertex still pick it up.
                if (x < minX - LineLoadSymbolZeroTolerance || x > maxX + LineLoadSymbolZeroTolerance)
                    continue;

                // A vertical edge has no single crossing, so both of its endpoints are added.
                if (Math.Abs(a.X - b.X) <= 1e-12)
                {
                    ys.Add(a.Y);
                    ys.Add(b.Y);
                    continue;
                }

                // t is the position along the edge. The small slack on [0,1] keeps crossings at
                // the endpoints despite rounding.
                double t = (x - a.X) / (b.X - a.X);
                if (t < -1e-9 || t > 1.0 + 1e-9)
                    continue;

                double y = a.Y + t * (b.Y - a.Y);
                ys.Add(y);
            }

            // Sorting is what lets callers read First/Last as the lowest and highest y and pair
            // values as intervals.
            ys.Sort();
            return ys;
        }
        /// <summary>
        /// Adds one linear segment to the overlay. Zero-length segments and segments whose two ends
        /// are both effectively zero are dropped.
        /// </summary>
        private void AppendOverlayLineSeg(
            double x0,
            double x1,
            double q0,
            double q1,
            string type)
        {
            if (x1 <= x0 + LineLoadSymbolZeroTolerance)
                return;

            if (Math.Abs(q0) <= 1e-12 && Math.Abs(q1) <= 1e-12)
                return;

            _overlayDist.Add(new GlobalDistSeg
            {
                X0_m = x0,
                X1_m = x1,
                Q0_kNpm = q0,
                Q1_kNpm = q1,
                Type = type
            });
        }
        /// <summary>
        /// Relative tolerance for merging: 0.1% of the larger magnitude, never below 0.1% of 1, and
        /// never below MinArea_m2. For 50 and 49.98 the scale is 50, which allows a difference of
        /// up to 0.05.
        /// </summary>
        private static double GetOverlayMergeTolerance(double a, double b)
        {
            double scale = Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
            return Math.Max(MinArea_m2, 0.001 * scale);
        }
        /// <summary>
        /// Merges adjacent distributed segments that continue the same straight line, so
        /// strip-by-strip results show up as long runs.
        /// </summary>
        private void NormalizeOverlayDistributedLoads()
        {
            if (_overlayDist == null || _overlayDist.Count <= 1)
                return;

            // Sorting by type (ignoring case) and then by left end puts the candidates for merging
            // next to each other. Null entries are dropped.
            var src = _overlayDist
                .Where(s => s != null)
                .OrderBy(s => s.Type ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => Math.Min(s.X0_m, s.X1_m))
                .ToList();

            var merged = new List<GlobalDistSeg>();
            GlobalDistSeg cur = null;

            for (int i = 0; i < src.Count; i++)
            {
                var seg = src[i];

                // Each segment is rewritten left to right, and its end values swap with it, so
                // reversed input still merges. The copies leave the original objects untouched.
                double x0 = Math.Min(seg.X0_m, seg.X1_m);
                double x1 = Math.Max(seg.X0_m, seg.X1_m);
                double q0 = (x0 == seg.X0_m) ? seg.Q0_kNpm : seg.Q1_kNpm;
                double q1 = (x1 == seg.X1_m) ? seg.Q1_kNpm : seg.Q0_kNpm;

                var s = new GlobalDistSeg
                {
                    X0_m = x0,
                    X1_m = x1,
                    Q0_kNpm = q0,
                    Q1_kNpm = q1,
                    Type = seg.Type
                };

                if (cur == null)
                {
                    cur = s;
                    continue;
                }

                bool sameType = string.Equals(cur.Type ?? "", s.Type ?? "", StringComparison.OrdinalIgnoreCase);
                // Segments count as contiguous only if the end of one meets the start of the next
                // within 1e-6. Overlapping or gapped segments stay separate.
                bool contiguous = Math.Abs(cur.X1_m - s.X0_m) <= 1e-6;

                double curLen = Math.Max(1e-12, cur.X1_m - cur.X0_m);
                double sLen = Math.Max(1e-12, s.X1_m - s.X0_m);

                double curSlope = (cur.Q1_kNpm - cur.Q0_kNpm) / curLen;
                double sSlope = (s.Q1_kNpm - s.Q0_kNpm) / sLen;

                // A merge needs the same type, touching ends, a continuous value at the joint and
                // matching slopes. For G on 0–0.25 m from 2 to 3 and on 0.25–0.5 m from 3 to 4,
                // both slopes are 4 and the two become 0–0.5 m from 2 to 4.
                bool sameLine =
                    sameType &&
                    contiguous &&
                    Math.Abs(cur.Q1_kNpm - s.Q0_kNpm) <= GetOverlayMergeTolerance(cur.Q1_kNpm, s.Q0_kNpm) &&
                    Math.Abs(curSlope - sSlope) <= GetOverlayMergeTolerance(curSlope, sSlope);

                // Extending the current segment keeps its start value and takes the later end. The
                // slope stays the same because the slopes were checked to match.
                if (sameLine)
                {
                    cur.X1_m = s.X1_m;
                    cur.Q1_kNpm = s.Q1_kNpm;
                }
                else
                {
                    merged.Add(cur);
                    cur = s;
                }
            }

            if (cur != null)
                merged.Add(cur);

            // The list is refilled in place rather than replaced, so anything holding a reference
            // to _overlayDist sees the merged result.
            _overlayDist.Clear();
            for (int i = 0; i < merged.Count; i++)
                _overlayDist.Add(merged[i]);
        }
        /// <summary>
        /// Previews a new point load under the cursor and its projection onto the main beam, with
        /// the scaled G/Q/S values shown at the beam.
        /// </summary>
        private void DrawPointLoadPreview()
        {
            if (EditorCanvas == null || _vm == null)
                return;

            Point m = Mouse.GetPosition(EditorCanvas);
            Point q = ScreenToWorld(m);

            // x is clamped to the beam length before snapping, and both coordinates are snapped to
            // the grid step, so the preview matches where a click would place the load.
            double x = SnapToStep(Clamp(q.X, 0, _Ltot), GridStep_m);
            double y = SnapToStep(q.Y, GridStep_m);
            Point world = new Point(x, y);

            SlabSetVm host = FindSlabUnderPoint(world);
            // No preview appears off the slabs.
            if (host == null)
                return;

            Point p = WorldToScreen(world);

            Brush col = Brushes.OrangeRed;

            Ellipse c = new Ellipse
            {
                Width = 16,
                Height = 16,
                Stroke = col,
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(40, 255, 120, 0)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(c, p.X - 8);
            Canvas.SetTop(c, p.Y - 8);
            EditorCanvas.Children.Add(c);

            Line l1 = new Line
            {
                X1 = p.X - 4,
                Y1 = p.Y - 4,
                X2 = p.X + 4,
                Y2 = p.Y + 4,
                Stroke = col,
                StrokeThickness = 2,
                IsHitTestVisible = false
            };
            EditorCanvas.Children.Add(l1);

            Line l2 = new Line
            {
                X1 = p.X - 4,
                Y1 = p.Y + 4,
                X2 = p.X + 4,
                Y2 = p.Y - 4,
                Stroke = col,
                StrokeThickness = 2,
                IsHitTestVisible = false
            };
            EditorCanvas.Children.Add(l2);

            // The cursor label is drawn before the projection is tried, so it still appears when
            // the projection fails.
            string t = string.Format(CultureInfo.InvariantCulture,
                "X={0:0.###} Y={1:0.###}  G={2:0.##} Q={3:0.##} S={4:0.##}  DF={5:0.##}",
                world.X, world.Y,
                _vm.NewPointLoadG_kN, _vm.NewPointLoadQ_kN, _vm.NewPointLoadS_kN, _vm.NewPointLoadDistributionFactor);

            DrawText(t, new Point(p.X + SnapRadiusPx, p.Y - 18), col);

            double xProj, dyProj;
            if (!TryProjectEditorPointLoadToMainBeam(host, world.X, world.Y, out xProj, out dyProj))
            {
                return;
            }

            // The projection factor is multiplied by DF (1 if DF is zero or less). For example,
            // G=10 kN with dyProj=0.6 and DF=1 is shown as G=6 at the beam.
            double df = _vm.NewPointLoadDistributionFactor > 0.0 ? _vm.NewPointLoadDistributionFactor : 1.0;
            dyProj *= df;

            double g = _vm.NewPointLoadG_kN * dyProj;
            double qLive = _vm.NewPointLoadQ_kN * dyProj;
            double s = _vm.NewPointLoadS_kN * dyProj;

            Point beamPt = WorldToScreen(new Point(xProj, 0.0));
            Line proj = new Line
            {
                X1 = p.X,
                Y1 = p.Y,
                X2 = beamPt.X,
                Y2 = beamPt.Y,
                Stroke = col,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = false
            };
            EditorCanvas.Children.Add(proj);

            // The arrow base is offset by the symbol spacing above or below the beam point: -1 on
            // the Left side, +1 otherwise.
            double overlayWorldSign = (host.Side == FloorSide.Left) ? -1.0 : 1.0;

            Point arrowBase = new Point(beamPt.X, beamPt.Y + overlayWorldSign * LineLoadSymbolSpacingPx);
            AddLine(arrowBase, beamPt, col, 2.2);

            // dir points from the base towards the tip, so both head strokes run back from the tip
            // towards the base. If the two points coincide, it falls back to +1.
            double dir = Math.Sign(beamPt.Y - arrowBase.Y);
            if (Math.Abs(dir) < LineLoadSymbolZeroTolerance)
                dir = 1.0;

            AddLine(beamPt, new Point(beamPt.X - 6.0, beamPt.Y - 6.0 * dir), col, 2.2);
            AddLine(beamPt, new Point(beamPt.X + 6.0, beamPt.Y - 6.0 * dir), col, 2.2);

            string txt = string.Format(CultureInfo.InvariantCulture,
                "x={0:0.###}  G={1:0.##} Q={2:0.##} S={3:0.##}",
                xProj, g, qLive, s);

            DrawText(txt, new Point(arrowBase.X + 6, arrowBase.Y - 10), col);
        }

        /// <summary>
        /// Picks how many symbol segments to draw along a line on screen: the length divided by the
        /// spacing, rounded up and clamped between 5 and LineLoadSymbolMaxSegments. With a 100 px
        /// line and a 12 px spacing, ceil(8.33) gives 9.
        /// </summary>
        private int GetLineLoadSymbolSegmentCount(Point p0, Point p1)
        {
            double screenLen = (p1 - p0).Length;
            if (screenLen <= LineLoadSymbolZeroTolerance)
                return 5;

            int n = (int)Math.Ceiling(screenLen / Math.Max(1.0, LineLoadSymbolSpacingPx));
            if (n < 5) n = 5;
            if (n > LineLoadSymbolMaxSegments) n = LineLoadSymbolMaxSegments;
            return n;
        }

        /// <summary>
        /// The symbol size uses the plain sum of the three components, with no combination factors.
        /// </summary>
        private static double GetLineLoadSymbolTotal(double g, double q, double s)
        {
            return g + q + s;
        }

        /// <summary>
        /// A null line load gives 0 for both its start and end totals.
        /// </summary>
        private static double GetLineLoadSymbolTotalStart(LineLoadVm lineLoad)
        {
            if (lineLoad == null)
                return 0.0;

            return GetLineLoadSymbolTotal(lineLoad.GkStart_kN, lineLoad.QkStart_kN, lineLoad.SkStart_kN);
        }

        private static double GetLineLoadSymbolTotalEnd(LineLoadVm lineLoad)
        {
            if (lineLoad == null)
                return 0.0;

            return GetLineLoadSymbolTotal(lineLoad.GkEnd_kN, lineLoad.QkEnd_kN, lineLoad.SkEnd_kN);
        }

        /// <summary>
        /// Interpolates linearly from start to end at t and divides by the larger end magnitude, so
        /// the result lies in [-1, 1]. With qStart=2, qEnd=-4 and t=0.5, the result is (2-3)/4 =
        /// -0.25. If both ends are near zero, it returns 0 and avoids dividing by zero.
        /// </summary>
        private static double GetLineLoadSymbolNormalizedMagnitude(double qStart, double qEnd, double t)
        {
            double max = Math.Max(Math.Abs(qStart), Math.Abs(qEnd));
            if (max <= LineLoadSymbolZeroTolerance)
                return 0.0;

            return (qStart + (qEnd - qStart) * t) / max;
        }
    }
}
