/*
 * Turns the part of a line load that lies on one slab into an equivalent load on the main beam and
 * formats it as text. It also places a new slab on one side of the beam and keeps transverse beams
 * apart. To place a slab, TryPlaceNewSlab reads the editor values and asks
 * TryFindPlacementForNewSlab for an x-range. That method scores candidate starts inside the free
 * gaps left by existing slabs. The slab polygon is then built, validated, added to _vm.Slabs and
 * selected. Most helpers share _vm.Slabs, _supportXs, _Ltot and GridStep_m, and clamp every x into
 * [0, _Ltot].
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using FemBeam.CoreModel;
using FemBeam.FloorLoads;
using FemBeam.Import;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow : Window
    {
        /// <summary>
        /// Samples the clipped part at evenly spaced parameters and projects each sample onto the
        /// main beam through its slab. Each sample's interpolated G/Q/S value is multiplied by the
        /// projection weight. The result is either a trapezoidal load between the lowest and
        /// highest projected x, or point loads when the projection has no width. Returns false,
        /// with info left null, on null input, a zero-length part, or when no sample projects.
        /// </summary>
        private bool TryBuildLinePartEquivalentInfo(
            LineLoadVm ll,
            LineSlabClipPart part,
            out LinePartEquivalentInfo info)
        {
            info = null;

            if (ll == null || part == null || part.Slab == null)
                return false;

            Vector p1 = part.End - part.Start;
            double lenPart = p1.Length;
            if (lenPart <= LineLoadSymbolZeroTolerance)
                return false;

            // One segment per grid step, at least 4 and at most LineLoadSymbolMaxSegments; the
            // upper clamp runs last, so it wins if that limit is below 4. With a grid step of
            // 0.25, a part 1.3 long gives ceil(5.2) = 6 segments and 7 samples.
            int segs = (int)Math.Ceiling(lenPart / GridStep_m);
            if (segs < 4) segs = 4;
            if (segs > LineLoadSymbolMaxSegments) segs = LineLoadSymbolMaxSegments;

            // A zero or negative distribution factor counts as 1.0, so it can never remove the
            // load.
            double df = ll.DistributionFactor > 0.0 ? ll.DistributionFactor : 1.0;

            List<double> xs = new List<double>();
            List<double> gWs = new List<double>();
            List<double> qWs = new List<double>();
            List<double> sWs = new List<double>();

            for (int i = 0; i <= segs; i++)
            {
                double f = (double)i / (double)segs;
                // T0 and T1 are positions on the whole line load, so tLine drives both the world
                // position and the load interpolation below with the same parameter.
                double tLine = part.T0 + (part.T1 - part.T0) * f;

                double xw = ll.Start.X + (ll.End.X - ll.Start.X) * tLine;
                double yw = ll.Start.Y + (ll.End.Y - ll.Start.Y) * tLine;

                // Samples that cannot be projected are skipped. The four lists stay aligned by
                // index but can hold fewer than segs + 1 entries.
                if (!TryProjectEditorPointLoadToMainBeam(
                        part.Slab,
                        xw,
                        yw,
                        out double xMainList,
                        out double weight))
                {
                    continue;
                }

                weight *= df;

                double gi = LerpLineValue(ll.GkStart_kN, ll.GkEnd_kN, tLine);
                double qi = LerpLineValue(ll.QkStart_kN, ll.QkEnd_kN, tLine);
                double si = LerpLineValue(ll.SkStart_kN, ll.SkEnd_kN, tLine);

                xs.Add(xMainList);
                gWs.Add(gi * weight);
                qWs.Add(qi * weight);
                sWs.Add(si * weight);
            }

            if (xs.Count == 0)
                return false;

            double xMin = xs.Min();
            double xMax = xs.Max();
            double span = xMax - xMin;

            // All samples land on the same beam x, for example when the part is perpendicular to
            // the beam. A distributed intensity has no length to spread over here, so the part is
            // rebuilt as point loads. Their x positions are averaged and their magnitudes summed
            // per type. Types are matched case-insensitively, and a null type matches none of G, Q
            // or S.
            if (span <= 1e-6)
            {
                List<GlobalPointLoad> pointLoads = new List<GlobalPointLoad>();
                AppendCollapsedProjectedLinePartEquivalentAsPointLoads(ll, part, pointLoads);
                if (pointLoads.Count == 0)
                    return false;

                info = new LinePartEquivalentInfo
                {
                    IsPoint = true,
                    XPoint = pointLoads.Average(p => p.X_m),
                    GPoint = pointLoads.Where(p => string.Equals(p.Type ?? "", "G", StringComparison.OrdinalIgnoreCase)).Sum(p => p.P_kN),
                    QPoint = pointLoads.Where(p => string.Equals(p.Type ?? "", "Q", StringComparison.OrdinalIgnoreCase)).Sum(p => p.P_kN),
                    SPoint = pointLoads.Where(p => string.Equals(p.Type ?? "", "S", StringComparison.OrdinalIgnoreCase)).Sum(p => p.P_kN)
                };

                return true;
            }

            // Rescales the weighted values from load per part length to load per beam length. A
            // uniform weighted value w on a part 4 long that projects onto 2 of beam becomes 2w,
            // so the total stays 4·w = 2·2w.
            double k = lenPart / Math.Max(LineLoadSymbolZeroTolerance, span);

            // Strict comparisons keep the first sample on ties, so equal x values resolve to the
            // earliest index.
            int iMin = 0;
            int iMax = 0;
            for (int i = 1; i < xs.Count; i++)
            {
                if (xs[i] < xs[iMin]) iMin = i;
                if (xs[i] > xs[iMax]) iMax = i;
            }

            // Left and Right follow beam x order. The Display fields follow sampling order, so the
            // display values run from right to left when the part projects backwards.
            info = new LinePartEquivalentInfo
            {
                IsPoint = false,
                XLeft = xs[iMin],
                XRight = xs[iMax],

                GLeft = gWs[iMin] * k,
                GRight = gWs[iMax] * k,

                QLeft = qWs[iMin] * k,
                QRight = qWs[iMax] * k,

                SLeft = sWs[iMin] * k,
                SRight = sWs[iMax] * k,

                XStartDisplay = xs[0],
                XEndDisplay = xs[xs.Count - 1],

                GStartDisplay = gWs[0] * k,
                GEndDisplay = gWs[gWs.Count - 1] * k,

                QStartDisplay = qWs[0] * k,
                QEndDisplay = qWs[qWs.Count - 1] * k,

                SStartDisplay = sWs[0] * k,
                SEndDisplay = sWs[sWs.Count - 1] * k
            };

            return true;
        }

        /// <summary>
        /// Returns "" when no equivalent can be built. Formatting uses the invariant culture, so
        /// the decimal separator is always '.', whatever the user's locale.
        /// </summary>
        private string BuildLinePartEquivalentDisplay(LineLoadVm ll, LineSlabClipPart part)
        {
            if (!TryBuildLinePartEquivalentInfo(ll, part, out LinePartEquivalentInfo info) || info == null)
                return "";

            if (info.IsPoint)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "pt x={0:0.###}  G={1:0.##}  Q={2:0.##}  S={3:0.##}",
                    info.XPoint, info.GPoint, info.QPoint, info.SPoint);
            }

            return string.Format(CultureInfo.InvariantCulture,
                    "dist x={0:0.###}→{1:0.###}  g={2:0.##}→{3:0.##}  q={4:0.##}→{5:0.##}  s={6:0.##}→{7:0.##}",
                    info.XStartDisplay, info.XEndDisplay,
                    info.GStartDisplay, info.GEndDisplay,
                    info.QStartDisplay, info.QEndDisplay,
                    info.SStartDisplay, info.SEndDisplay);
        }

        private void TryPlaceNewSlab(Point screen, FloorSide side)
        {
            // Runs before any _vm.NewSlab* value is read below.
            CaptureSharedSlabEditorValuesFromUi();

            // A negative width becomes 0; TryFindPlacementForNewSlab later raises it to at least
            // one grid step. Lengths are limited to [0, MaxSlabLength_m].
            double widthRequest = Math.Max(0.0, _vm.NewSlabB_m);
            double lRequest = Clamp(_vm.NewSlabL_m, 0.0, MaxSlabLength_m);
            double l1Request = Clamp(_vm.NewSlabL1_m, 0.0, MaxSlabLength_m);
            double l2Request = Clamp(_vm.NewSlabL2_m, 0.0, MaxSlabLength_m);

            Point w = ScreenToWorld(screen);
            double xClick = Clamp(w.X, 0, _Ltot);

            // When no free room on this side fits, the click does nothing and shows no message.
            if (!TryFindPlacementForNewSlab(xClick, screen, side,
                                            widthRequest, _vm.NewSlabFillSpan,
                                            out double x0, out double x1))
                return;

            List<Point> poly = BuildNewSlabPolygon(
                side,
                x0,
                x1,
                _vm.NewSlabIsRectangular,
                lRequest,
                l1Request,
                l2Request);

            // A degenerate polygon (null, too short, too shallow or not editable) stops the
            // placement before anything is added to the model.
            if (!IsValidCreatedSlabPolygon(poly, side))
                return;

            // The share to the main beam is limited to [0, 1]. The typed Gk/Qk/Sk values are set
            // here and then passed to RecomputeSlabLoadsFromSelections together with the selected
            // load set and slab property.
            var s = new SlabSetVm(new SlabSetModel
            {
                Side = side,
                ShareToMain = Clamp(_vm.NewSlabShareToMain, 0.0, 1.0),
                TransferMode = _vm.NewSlabTransferMode,
                Gk_kNpm2 = _vm.NewSlabGk_kNpm2,
                Qk_kNpm2 = _vm.NewSlabQk_kNpm2,
                Sk_kNpm2 = _vm.NewSlabSk_kNpm2,
                Poly = poly
            });

            if (_vm.SelectedLoadSet != null)
                s.LoadSetName = _vm.SelectedLoadSet.Name;

            if (_vm.SelectedSlabProp != null)
                s.SlabPropName = _vm.SelectedSlabProp.Name;

            RecomputeSlabLoadsFromSelections(s, _vm.SelectedLoadSet, _vm.SelectedSlabProp);

            // The slab is added before it is selected, and the beam selection is cleared. The
            // editor refresh and the model-changed event run last, so they see the new slab.
            _vm.Slabs.Add(s);
            _vm.SelectedSlab = s;
            _vm.SelectedBeam = null;

            RefreshSlabEditorFromSelection();
            _vm.RaiseModelChanged();
        }

        /// <summary>
        /// Picks the x-range for a new slab. With fillSpan, the candidates are the free gaps inside
        /// the support span under the click, and each gap is used whole. Otherwise the candidates
        /// are all free gaps at least MinEdgeLen_m long, and the width is limited to the gap. The
        /// lowest-scoring start wins, and the result is then clamped, snapped to the grid and
        /// checked again.
        /// </summary>
        private bool TryFindPlacementForNewSlab(
            double xClick,
            Point screen,
            FloorSide side,
            double requestedWidth,
            bool fillSpan,
            out double x0,
            out double x1)
        {
            x0 = 0.0;
            x1 = 0.0;

            // A requested width below one grid step is raised to one grid step.
            requestedWidth = Math.Max(GridStep_m, requestedWidth);

            List<Tuple<double, double>> intervals;
            if (fillSpan)
            {
                Tuple<double, double> span = GetSupportSpanAtX(xClick);
                intervals = GetFreeIntervalsInSpan(side, span.Item1, span.Item2);
            }
            else
            {
                intervals = GetFreeIntervals(side)
                    .Where(g => (g.Item2 - g.Item1) >= MinEdgeLen_m)
                    .ToList();
            }

            if (intervals.Count == 0) return false;

            List<double> anchors = BuildPlacementAnchors(xClick, screen, side);

            double bestX0 = double.NaN;
            double bestX1 = double.NaN;
            double bestScore = double.MaxValue;

            for (int i = 0; i < intervals.Count; i++)
            {
                double a = intervals[i].Item1;
                double b = intervals[i].Item2;

                double freeLen = b - a;
                if (freeLen < MinEdgeLen_m) continue;

                double w = fillSpan ? freeLen : Math.Min(requestedWidth, freeLen);
                if (w < MinEdgeLen_m) continue;

                List<double> starts = new List<double>();

                // When the width fills the gap, the gap start is the only possible start.
                if (fillSpan || w >= freeLen - LineLoadSymbolZeroTolerance)
                {
                    starts.Add(a);
                }
                else
                {
                    // Each anchor is clamped to [a, b − w], so every candidate slab stays inside
                    // its gap. The two gap ends are added as well.
                    for (int k = 0; k < anchors.Count; k++)
                        starts.Add(Clamp(anchors[k], a, b - w));

                    starts.Add(a);
                    starts.Add(b - w);
                }

                starts = DistinctXs(starts);

                for (int k = 0; k < starts.Count; k++)
                {
                    double s0 = starts[k];
                    double s1 = s0 + w;

                    double scoreX = DistToInterval(xClick, s0, s1);
                    // The score is the world distance from the click to the candidate plus 0.02
                    // per pixel of screen distance. A click inside the candidate scores 0. A click
                    // 1.0 left of it and 40 px away scores 1.0 + 0.8 = 1.8.
                    scoreX += 0.02 * DistToIntervalPx(screen.X, s0, s1);

                    // Penalises shrunken slabs. If 3 is requested but the gap allows only 2, the
                    // score grows by MinEdgeLen_m × 1, so a gap that fits the full width is
                    // preferred.
                    if (!fillSpan)
                        scoreX += MinEdgeLen_m * Math.Max(0.0, requestedWidth - w);

                    // The strict less-than keeps the earliest candidate on equal scores.
                    if (scoreX < bestScore)
                    {
                        bestScore = scoreX;
                        bestX0 = s0;
                        bestX1 = s1;
                    }
                }
            }

            if (double.IsNaN(bestX0) || double.IsNaN(bestX1))
                return false;

            // Snapping can move the edges off the gap bounds and can narrow the range. For that
            // reason the order and the minimum width are checked again afterwards.
            x0 = SnapToStep(Clamp(bestX0, 0, _Ltot), GridStep_m);
            x1 = SnapToStep(Clamp(bestX1, 0, _Ltot), GridStep_m);

            if (x1 < x0)
            {
                double t = x0;
                x0 = x1;
                x1 = t;
            }

            if ((x1 - x0) < MinEdgeLen_m)
                return false;

            return true;
        }

        /// <summary>
        /// Builds the slab outline with its first edge on the beam line y = 0. Y is positive for
        /// Top and negative for any other side. A rectangular slab reaches depth L. Otherwise the
        /// depth is L1 at x0 and L2 at x1, which gives a trapezoid, or a triangle when one of them
        /// is zero. Returns null for a zero-width range or zero depth.
        /// </summary>
        private List<Point> BuildNewSlabPolygon(
            FloorSide side,
            double x0,
            double x1,
            bool rectangular,
            double L,
            double L1,
            double L2)
        {
            if (x1 < x0)
            {
                double t = x0;
                x0 = x1;
                x1 = t;
            }

            if ((x1 - x0) < LineLoadSymbolZeroTolerance)
                return null;

            if (rectangular)
            {
                double yt = (side == FloorSide.Top) ? L : -L;
                if (Math.Abs(yt) <= LineLoadSymbolZeroTolerance)
                    return null;

                return new List<Point>
                {
                    new Point(x0, 0.0),
                    new Point(x1, 0.0),
                    new Point(x1, yt),
                    new Point(x0, yt)
                };
            }

            double yLeft = (side == FloorSide.Top) ? L1 : -L1;
            double yRight = (side == FloorSide.Top) ? L2 : -L2;

            bool leftZero = Math.Abs(yLeft) <= LineLoadSymbolZeroTolerance;
            bool rightZero = Math.Abs(yRight) <= LineLoadSymbolZeroTolerance;

            if (leftZero && rightZero)
                return null;

            // With no depth at x0, the triangle's apex stands above x1; the next branch mirrors
            // this case.
            if (leftZero)
            {
                return new List<Point>
                {
                    new Point(x0, 0.0),
                    new Point(x1, 0.0),
                    new Point(x1, yRight)
                };
            }

            if (rightZero)
            {
                return new List<Point>
                {
                    new Point(x0, 0.0),
                    new Point(x1, 0.0),
                    new Point(x0, yLeft)
                };
            }

            return new List<Point>
            {
                new Point(x0, 0.0),
                new Point(x1, 0.0),
                new Point(x1, yRight),
                new Point(x0, yLeft)
            };
        }

        /// <summary>
        /// Requires at least three points and an x-extent of at least MinEdgeLen_m. The farthest
        /// vertex on the slab's side (highest Y for Top, lowest otherwise) must be at least
        /// MinEdgeLen_m from the beam line. All coordinates must be finite. The general
        /// editable-polygon check runs last.
        /// </summary>
        private bool IsValidCreatedSlabPolygon(IList<Point> poly, FloorSide side)
        {
            if (poly == null || poly.Count < 3)
                return false;

            double xMin = poly.Min(p => p.X);
            double xMax = poly.Max(p => p.X);

            if ((xMax - xMin) < MinEdgeLen_m)
                return false;

            double maxAbsY = (side == FloorSide.Top)
                ? poly.Max(p => p.Y)
                : poly.Min(p => p.Y);

            if (Math.Abs(maxAbsY) < MinEdgeLen_m)
                return false;

            for (int i = 0; i < poly.Count; i++)
            {
                if (double.IsNaN(poly[i].X) || double.IsNaN(poly[i].Y))
                    return false;

                if (double.IsInfinity(poly[i].X) || double.IsInfinity(poly[i].Y))
                    return false;
            }

            return IsValidEditablePolygon(poly, side);
        }

        /// <summary>
        /// Collects the x-extent of each usable slab on one side, clamped to the beam, and sorts
        /// them by start. Extents that touch or overlap within tolerance are then merged. Example:
        /// [0,3], [2.5,5], [6,7] become [0,5], [6,7].
        /// </summary>
        private List<Tuple<double, double>> GetMergedOccupiedIntervals(FloorSide side)
        {
            List<Tuple<double, double>> raw = _vm.Slabs
                .Where(s => s != null && s.Side == side && s.Poly != null && s.Poly.Count >= 3)
                .Select(s =>
                {
                    var box = GetSlabBox(s);
                    return Tuple.Create(Clamp(box.xMin, 0, _Ltot), Clamp(box.xMax, 0, _Ltot));
                })
                .OrderBy(t => t.Item1)
                .ToList();

            List<Tuple<double, double>> merged = new List<Tuple<double, double>>();
            foreach (var t in raw)
            {
                double a = t.Item1;
                double b = t.Item2;

                if (merged.Count == 0)
                {
                    merged.Add(Tuple.Create(a, b));
                    continue;
                }

                var last = merged[merged.Count - 1];
                if (a <= last.Item2 + LineLoadSymbolZeroTolerance)
                    merged[merged.Count - 1] = Tuple.Create(last.Item1, Math.Max(last.Item2, b));
                else
                    merged.Add(Tuple.Create(a, b));
            }

            return merged;
        }

        /// <summary>
        /// Returns the gaps between the merged occupied ranges, including the gaps before the first
        /// and after the last. With a beam length of 8 and the example above, the result is [5,6],
        /// [7,8]. With no slabs, the whole beam is free. Gaps no wider than the tolerance are
        /// dropped.
        /// </summary>
        private List<Tuple<double, double>> GetFreeIntervals(FloorSide side)
        {
            var occ = GetMergedOccupiedIntervals(side);
            var free = new List<Tuple<double, double>>();

            if (occ.Count == 0)
            {
                free.Add(Tuple.Create(0.0, _Ltot));
                return free;
            }

            double cur = 0.0;
            for (int i = 0; i < occ.Count; i++)
            {
                double a = occ[i].Item1;
                double b = occ[i].Item2;

                if (a > cur + LineLoadSymbolZeroTolerance)
                    free.Add(Tuple.Create(cur, a));

                cur = Math.Max(cur, b);
            }

            if (cur < _Ltot - LineLoadSymbolZeroTolerance)
                free.Add(Tuple.Create(cur, _Ltot));

            return free;
        }

        /// <summary>
        /// Finds the first pair of consecutive entries in _supportXs whose range contains x, with a
        /// small tolerance. At an exact support position, the pair that ends there matches first.
        /// With fewer than two supports or no match, the whole beam is returned.
        /// </summary>
        private Tuple<double, double> GetSupportSpanAtX(double x)
        {
            if (_supportXs == null || _supportXs.Count < 2)
                return Tuple.Create(0.0, _Ltot);

            double xx = Clamp(x, 0.0, _Ltot);

            for (int i = 0; i < _supportXs.Count - 1; i++)
            {
                double a = _supportXs[i];
                double b = _supportXs[i + 1];

                if (xx >= a - LineLoadSymbolZeroTolerance && xx <= b + LineLoadSymbolZeroTolerance)
                    return Tuple.Create(a, b);
            }

            return Tuple.Create(0.0, _Ltot);
        }

        /// <summary>
        /// Cuts each free gap to the span and keeps only pieces at least MinEdgeLen_m long.
        /// </summary>
        private List<Tuple<double, double>> GetFreeIntervalsInSpan(FloorSide side, double spanX0, double spanX1)
        {
            var free = GetFreeIntervals(side);
            var res = new List<Tuple<double, double>>();

            for (int i = 0; i < free.Count; i++)
            {
                double a = Math.Max(free[i].Item1, spanX0);
                double b = Math.Min(free[i].Item2, spanX1);

                if ((b - a) >= MinEdgeLen_m)
                    res.Add(Tuple.Create(a, b));
            }

            return res;
        }

        /// <summary>
        /// Candidate slab starts: the raw click and the snapped click, every support, every grid
        /// point from 0 to _Ltot, and both edges of each slab on this side. The tolerance in the
        /// loop bound keeps the last grid point despite rounding drift. The list is clamped and
        /// deduplicated, in that order of appearance.
        /// </summary>
        private List<double> BuildPlacementAnchors(double xClick, Point screen, FloorSide side)
        {
            var anchors = new List<double>();

            anchors.Add(xClick);
            anchors.Add(SnapPlacementX_ForNewSlab(xClick, screen, side));

            for (int i = 0; i < _supportXs.Count; i++)
                anchors.Add(_supportXs[i]);

            for (double x = 0.0; x <= _Ltot + LineLoadSymbolZeroTolerance; x += GridStep_m)
                anchors.Add(x);

            for (int i = 0; i < _vm.Slabs.Count; i++)
            {
                var s = _vm.Slabs[i];
                if (s == null || s.Side != side || s.Poly == null || s.Poly.Count < 3) continue;

                var box = GetSlabBox(s);
                anchors.Add(box.xMin);
                anchors.Add(box.xMax);
            }

            return DistinctXs(anchors);
        }

        /// <summary>
        /// Snaps the click to a nearby feature by screen distance. Bias lowers the score of
        /// preferred features: slab edges on this side get −6, supports get −3 and grid points 0.
        /// The best score is accepted only up to 14, so a slab edge can pull the click from 20 px
        /// away, a support from 17 px and a grid point from 14 px. Otherwise the raw x is returned.
        /// </summary>
        private double SnapPlacementX_ForNewSlab(double xWorld, Point screen, FloorSide side)
        {
            const double targetPx = 14.0;

            double best = xWorld;
            double bestScore = double.MaxValue;

            void TryXs(double xs, double bias)
            {
                xs = Clamp(xs, 0.0, _Ltot);
                Point p = WorldToScreen(new Point(xs, 0.0));
                double dx = Math.Abs(p.X - screen.X);
                double sc = dx + bias;
                if (sc < bestScore)
                {
                    bestScore = sc;
                    best = xs;
                }
            }

            for (int i = 0; i < _vm.Slabs.Count; i++)
            {
                var s = _vm.Slabs[i];
                if (s == null || s.Poly == null || s.Poly.Count < 3 || s.Side != side) continue;

                var box = GetSlabBox(s);
                TryXs(box.xMin, -6.0);
                TryXs(box.xMax, -6.0);
            }

            for (int i = 0; i < _supportXs.Count; i++)
                TryXs(_supportXs[i], -3.0);

            for (double x = 0.0; x <= _Ltot + LineLoadSymbolZeroTolerance; x += GridStep_m)
                TryXs(x, 0.0);

            return (bestScore <= targetPx) ? best : xWorld;
        }

        /// <summary>
        /// Clamps each value to [0, _Ltot] and drops any value within 1e-6 of one already kept.
        /// First-seen order is preserved, which keeps the anchor priority used by the placement
        /// scoring.
        /// </summary>
        private List<double> DistinctXs(List<double> xs)
        {
            var outList = new List<double>();
            for (int i = 0; i < xs.Count; i++)
            {
                double x = Clamp(xs[i], 0.0, _Ltot);
                bool dup = false;

                for (int k = 0; k < outList.Count; k++)
                {
                    if (Math.Abs(outList[k] - x) <= 1e-6)
                    {
                        dup = true;
                        break;
                    }
                }

                if (!dup) outList.Add(x);
            }
            return outList;
        }

        /// <summary>
        /// Gap from x to the range [x0, x1], which must be ordered; zero when x lies inside.
        /// </summary>
        private static double DistToInterval(double x, double x0, double x1)
        {
            if (x < x0) return x0 - x;
            if (x > x1) return x - x1;
            return 0.0;
        }

        /// <summary>
        /// The same gap measured in screen pixels. The end points are ordered first because the
        /// world-to-screen mapping may reverse the x direction.
        /// </summary>
        private double DistToIntervalPx(double screenX, double x0, double x1)
        {
            Point p0 = WorldToScreen(new Point(x0, 0.0));
            Point p1 = WorldToScreen(new Point(x1, 0.0));
            double a = Math.Min(p0.X, p1.X);
            double b = Math.Max(p0.X, p1.X);

            if (screenX < a) return a - screenX;
            if (screenX > b) return screenX - b;
            return 0.0;
        }

        /// <summary>
        /// Distance to the closest support at or left of x, within tolerance. Returns 999.0 when
        /// there is none.
        /// </summary>
        private double DistanceToNearestSupportOnLeft(double x)
        {
            double best = double.MaxValue;
            for (int i = 0; i < _supportXs.Count; i++)
            {
                double sx = _supportXs[i];
                if (sx <= x + LineLoadSymbolZeroTolerance)
                    best = Math.Min(best, Math.Abs(x - sx));
            }

            if (best >= double.MaxValue)
                return 999.0;

            return best;
        }

        /// <summary>
        /// Mirror of the left-hand search; also returns 999.0 when no support lies at or right of
        /// x.
        /// </summary>
        private double DistanceToNearestSupportOnRight(double x)
        {
            double best = double.MaxValue;
            for (int i = 0; i < _supportXs.Count; i++)
            {
                double sx = _supportXs[i];
                if (sx >= x - LineLoadSymbolZeroTolerance)
                    best = Math.Min(best, Math.Abs(sx - x));
            }

            if (best >= double.MaxValue)
                return 999.0;

            return best;
        }

        /// <summary>
        /// Returns the largest support x at or left of x. Returns −1.0 when there is none, which
        /// callers test for with ≥ 0.
        /// </summary>
        private double FindNearestSupportOnLeft(double x)
        {
            double best = -1.0;
            for (int i = 0; i < _supportXs.Count; i++)
            {
                if (_supportXs[i] <= x + LineLoadSymbolZeroTolerance)
                    best = Math.Max(best, _supportXs[i]);
            }
            return best;
        }

        /// <summary>
        /// Returns the smallest support x at or right of x, or −1.0 when there is none.
        /// </summary>
        private double FindNearestSupportOnRight(double x)
        {
            double best = -1.0;
            for (int i = 0; i < _supportXs.Count; i++)
            {
                if (_supportXs[i] >= x - LineLoadSymbolZeroTolerance)
                {
                    if (best < 0.0 || _supportXs[i] < best)
                        best = _supportXs[i];
                }
            }
            return best;
        }

        /// <summary>
        /// Draws gray dimension arrows from the nearest left support to x0 and from x1 to the
        /// nearest right support. Either arrow is left out when there is no support on that side.
        /// Top previews use y = −0.18 in world units; other sides use SlabSymbolOffsetFactor.
        /// </summary>
        private void DrawPreviewSupportDistances(double x0, double x1, FloorSide side)
        {
            double y = (side == FloorSide.Top) ? -0.18 : SlabSymbolOffsetFactor;

            double left = FindNearestSupportOnLeft(x0);
            double right = FindNearestSupportOnRight(x1);

            if (left >= 0.0)
                DrawDimArrowWorld(left, x0, y, Brushes.Gray);

            if (right >= 0.0)
                DrawDimArrowWorld(x1, right, y, Brushes.Gray);
        }

        /// <summary>
        /// Draws a 1.4 px line with 7 px arrowheads that spread 0.6 of their length sideways. The
        /// heads point outward to both ends only when p0 lies left of p1 on screen.
        /// </summary>
        private void DrawDimArrowWorld(double x0, double x1, double y, Brush brush)
        {
            Point p0 = WorldToScreen(new Point(x0, y));
            Point p1 = WorldToScreen(new Point(x1, y));
            AddLine(p0, p1, brush, 1.4);

            double arrowSize = 7.0;

            AddLine(p0, new Point(p0.X + arrowSize, p0.Y - arrowSize * 0.6), brush, 1.4);
            AddLine(p0, new Point(p0.X + arrowSize, p0.Y + arrowSize * 0.6), brush, 1.4);

            AddLine(p1, new Point(p1.X - arrowSize, p1.Y - arrowSize * 0.6), brush, 1.4);
            AddLine(p1, new Point(p1.X - arrowSize, p1.Y + arrowSize * 0.6), brush, 1.4);
        }

        /// <summary>
        /// Returns the first transverse beam on the given side within 0.001 of x, or null.
        /// </summary>
        private TransBeamVm FindExistingTransverseBeam(double x, FloorSide side)
        {
            for (int i = 0; i < _vm.TransverseBeams.Count; i++)
            {
                var tb = _vm.TransverseBeams[i];
                if (tb == null) continue;

                if (tb.Side == side &&
                    Math.Abs(tb.XOnMain_m - x) <= 0.001)
                {
                    return tb;
                }
            }

            return null;
        }

        /// <summary>
        /// The same search, but it skips one instance by reference, so a beam being moved does not
        /// match itself.
        /// </summary>
        private TransBeamVm FindExistingTransverseBeamExcept(double x, FloorSide side, TransBeamVm except)
        {
            for (int i = 0; i < _vm.TransverseBeams.Count; i++)
            {
                var tb = _vm.TransverseBeams[i];
                if (tb == null) continue;
                if (object.ReferenceEquals(tb, except)) continue;

                if (tb.Side == side &&
                    Math.Abs(tb.XOnMain_m - x) <= 0.001)
                {
                    return tb;
                }
            }

            return null;
        }

        /// <summary>
        /// Transverse beams on the same side must be at least 0.5 apart. The 1e-9 margin lets a
        /// spacing of exactly 0.5 pass despite rounding.
        /// </summary>
        private bool HasTransverseBeamTooClose(double x, FloorSide side, TransBeamVm except)
        {
            for (int i = 0; i < _vm.TransverseBeams.Count; i++)
            {
                var tb = _vm.TransverseBeams[i];
                if (tb == null) continue;
                if (object.ReferenceEquals(tb, except)) continue;

                if (tb.Side == side &&
                    Math.Abs(tb.XOnMain_m - x) < 0.5 - 1e-9)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Snaps x to the grid and accepts it if the spacing rule holds. Otherwise it tries 0.5
        /// either side of each same-side beam, snapped. It keeps the candidate nearest the snapped
        /// x among those that pass the check themselves, since snapping may pull a candidate back
        /// inside the limit. With a grid dividing 0.5, a beam at 2.0 and a request at 2.2 give
        /// candidates 1.5 and 2.5, and 2.5 wins. Returns false, with resolvedX 0.0, when no
        /// candidate passes.
        /// </summary>
        private bool TryResolveTransverseBeamXWithMinSpacing(
            double x,
            FloorSide side,
            TransBeamVm except,
            out double resolvedX)
        {
            double xSnap = SnapToStep(Clamp(x, 0.0, _Ltot), GridStep_m);

            if (!HasTransverseBeamTooClose(xSnap, side, except))
            {
                resolvedX = xSnap;
                return true;
            }

            const double neighbourRadius = 0.5;

            double bestX = 0.0;
            double bestDist = double.MaxValue;
            bool found = false;

            for (int i = 0; i < _vm.TransverseBeams.Count; i++)
            {
                var tb = _vm.TransverseBeams[i];
                if (tb == null) continue;
                if (object.ReferenceEquals(tb, except)) continue;
                if (tb.Side != side) continue;

                double c1 = SnapToStep(Clamp(tb.XOnMain_m - neighbourRadius, 0.0, _Ltot), GridStep_m);
                double c2 = SnapToStep(Clamp(tb.XOnMain_m + neighbourRadius, 0.0, _Ltot), GridStep_m);

                if (!HasTransverseBeamTooClose(c1, side, except))
                {
                    double d1 = Math.Abs(c1 - xSnap);
                    if (d1 < bestDist)
                    {
                        bestDist = d1;
                        bestX = c1;
                        found = true;
                    }
                }

                if (!HasTransverseBeamTooClose(c2, side, except))
                {
                    double d2 = Math.Abs(c2 - xSnap);
                    if (d2 < bestDist)
                    {
                        bestDist = d2;
                        bestX = c2;
                        found = true;
                    }
                }
            }

            resolvedX = bestX;
            return found;
        }
    }
}
