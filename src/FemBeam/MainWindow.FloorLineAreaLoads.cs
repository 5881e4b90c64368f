/*
 * Turns floor line loads and floor area loads lying on slab polygons into loads on the main beam:
 * distributed segments, plus point loads where a line projects onto a single beam position. Each
 * line load is clipped against every slab on its side. The clipped parts are merged, must cover
 * the whole line, and are then sampled through TryProjectPointLoadToMainBeam. Each area load is
 * clipped into per-slab pieces, cut into strips along X, and integrated across Y at each strip
 * edge to get a line intensity. The G, Q and S components are carried in parallel, and the
 * geometry routines supply the intersection, containment and polygon-cleanup tests these passes
 * depend on.
 */
using FemBeam.Design;
using FemBeam.FloorLoads;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;


namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider, INotifyPropertyChanged
    {
        /// <summary>
        /// Intersects segment ab with the vertical line at x. Example: a=(0,0), b=(4,2), x=1 gives
        /// tt=0.25 and y=0.5. A vertical segment lying on the line reports the mid-height of its
        /// two ends rather than a range.
        /// </summary>
        private static bool TryIntersectSegmentWithVerticalLine_Floor(
            Point a,
            Point b,
            double x,
            out double y)
        {
            y = 0.0;

            double minX = Math.Min(a.X, b.X);
            double maxX = Math.Max(a.X, b.X);
            // A 1e-9 slack lets an x sitting exactly on an endpoint count as a hit despite
            // rounding.
            if (x < minX - 1e-9 || x > maxX + 1e-9)
                return false;

            // A vertical segment is handled before the division below, because (b.X - a.X) would
            // be about zero there.
            if (Math.Abs(a.X - b.X) <= 1e-12)
            {
                if (Math.Abs(x - a.X) <= 1e-9)
                {
                    y = 0.5 * (a.Y + b.Y);
                    return true;
                }

                return false;
            }

            double tt = (x - a.X) / (b.X - a.X);
            if (tt < -1e-9 || tt > 1.0 + 1e-9)
                return false;

            y = a.Y + tt * (b.Y - a.Y);
            return true;
        }

        /// <summary>
        /// Collapses a whole line load into one point load per component. This path is used when
        /// the line maps onto a single spot of the beam. Force is summed over length-weighted
        /// samples, and the position is the length-weighted mean of the projected X values.
        /// </summary>
        private void AppendCollapsedProjectedLineAsPointLoads(
            FloorLineLoadModel ll,
            FloorSlabModel host,
            double totalLength_m,
            List<GlobalPointLoad> globalPts)
        {
            if (ll == null || host == null || globalPts == null)
                return;

            Vector dir = ll.End - ll.Start;
            double len = dir.Length;
            if (len <= 1e-9)
                return;

            // The sample count follows line length in MinScale steps, clamped to 4..80. For
            // example, len/MinScale = 2.3 rounds up to 3 and is then raised to 4.
            int segCount = (int)Math.Ceiling(len / MinScale);
            if (segCount < 4) segCount = 4;
            if (segCount > 80) segCount = 80;

            double dL = len / segCount;
            double factor = ll.DistributionFactor > 0.0 ? ll.DistributionFactor : 1.0;

            double xW = 0.0;
            double sumW = 0.0;
            double sumG = 0.0;
            double sumQ = 0.0;
            double sumS = 0.0;

            for (int s = 0; s < segCount; s++)
            {
                // Midpoint sampling: with 4 segments, t takes the values 0.125, 0.375, 0.625 and
                // 0.875, so neither end of the line is sampled.
                double t = (s + 0.5) / segCount;

                double gx = ll.Start.X + (ll.End.X - ll.Start.X) * t;
                double gy = ll.Start.Y + (ll.End.Y - ll.Start.Y) * t;

                if (!TryProjectPointLoadToMainBeam(host, gx, gy, totalLength_m, out double xGlobal, out double unitLoad))
                    continue;

                unitLoad *= factor;

                // The start and end values are interpolated linearly in t, so a trapezoidal line
                // load is integrated slice by slice.
                double gLocal = ll.GkStart_kN + (ll.GkEnd_kN - ll.GkStart_kN) * t;
                double qLocal = ll.QkStart_kN + (ll.QkEnd_kN - ll.QkStart_kN) * t;
                double sLocal = ll.SkStart_kN + (ll.SkEnd_kN - ll.SkStart_kN) * t;

                sumG += gLocal * unitLoad * dL;
                sumQ += qLocal * unitLoad * dL;
                sumS += sLocal * unitLoad * dL;

                xW += xGlobal * dL;
                sumW += dL;
            }

            // When no sample projected, nothing is added.
            if (sumW <= 1e-12)
                return;

            double xAvg = xW / sumW;

            // Each component is added only when its total is non-negligible, so a load with only G
            // set yields one point, not three.
            if (Math.Abs(sumG) > 1e-9)
                globalPts.Add(new GlobalPointLoad { X_m = xAvg, P_kN = sumG, Type = "G" });

            if (Math.Abs(sumQ) > 1e-9)
                globalPts.Add(new GlobalPointLoad { X_m = xAvg, P_kN = sumQ, Type = "Q" });

            if (Math.Abs(sumS) > 1e-9)
                globalPts.Add(new GlobalPointLoad { X_m = xAvg, P_kN = sumS, Type = "S" });
        }

        /// <summary>
        /// Spreads area loads as piecewise-linear distributed segments. Each area load is clipped
        /// per host slab, and only pieces on slabs with DirectToMainBeam transfer are used. A
        /// piece's X extent is treated as beam coordinates, clamped to [0, totalLength_m], and
        /// walked in strips of stripWidth_m. Each strip gets intensities computed near both of its
        /// edges.
        /// </summary>
        private void AppendFloorAreaLoadsAsGlobalDistributedLoads(
            IEnumerable<FloorAreaLoadModel> floorAreaLoads,
            IEnumerable<FloorSlabModel> floorSlabs,
            double totalLength_m,
            List<GlobalDistSeg> globalDist,
            double stripWidth_m)
        {
            if (globalDist == null || floorAreaLoads == null)
                return;

            List<FloorSlabModel> hostSlabs = BuildUniqueHostSlabList(floorSlabs);

            if (stripWidth_m <= 1e-6)
                stripWidth_m = ImportedSlabSnapTol_m;

            foreach (FloorAreaLoadModel areaLoad in floorAreaLoads)
            {
                if (areaLoad == null || areaLoad.Polygon == null || areaLoad.Polygon.Count < 3)
                    continue;

                List<AreaHostPart> hostParts = GetAreaLoadHostParts(areaLoad, hostSlabs);

                for (int hp = 0; hp < hostParts.Count; hp++)
                {
                    AreaHostPart hostPart = hostParts[hp];
                    if (hostPart == null ||
                        hostPart.Slab == null ||
                        hostPart.Polygon == null ||
                        hostPart.Polygon.Count < 3)
                        continue;

                    if (hostPart.Slab.TransferMode != FloorLoadTransferMode.DirectToMainBeam)
                        continue;

                    double minX = hostPart.Polygon.Min(p => p.X);
                    double maxX = hostPart.Polygon.Max(p => p.X);

                    minX = ClampL(minX, 0.0, totalLength_m);
                    maxX = ClampL(maxX, 0.0, totalLength_m);

                    if (maxX <= minX + 1e-9)
                        continue;

                    // Example: minX=1.0, maxX=2.25 and width 0.5 give strips [1,1.5], [1.5,2] and
                    // [2,2.25]; the last strip is cut short by maxX.
                    for (double x0 = minX; x0 < maxX - 1e-9; x0 += stripWidth_m)
                    {
                        double x1 = Math.Min(x0 + stripWidth_m, maxX);
                        if (x1 <= x0 + 1e-9)
                            continue;

                        // The samples are pulled inward by at most 1e-6 so they never land exactly
                        // on a strip boundary or polygon vertex. Strips too narrow for two
                        // distinct samples are sampled once, at their centre.
                        double eps = Math.Min(1e-6, ImportedSlabSnapTol_m * (x1 - x0));
                        double xa = x0 + eps;
                        double xb = x1 - eps;
                        if (xb < xa)
                            xa = xb = 0.5 * (x0 + x1);

                        bool okA = TryComputeAreaLoadLineIntensityToMain(
                            areaLoad,
                            hostPart.Slab,
                            hostPart.Polygon,
                            xa,
                            totalLength_m,
                            out double gLineA,
                            out double qLineA,
                            out double sLineA);

                        bool okB = TryComputeAreaLoadLineIntensityToMain(
                            areaLoad,
                            hostPart.Slab,
                            hostPart.Polygon,
                            xb,
                            totalLength_m,
                            out double gLineB,
                            out double qLineB,
                            out double sLineB);

                        // When either edge fails, the whole strip is dropped for all three
                        // components, so its load is lost rather than estimated.
                        if (!okA || !okB)
                            continue;

                        // Each component becomes one segment from x0 to x1, with the A and B
                        // intensities as its end values.
                        AppendGlobalLineSeg(globalDist, x0, x1, gLineA, gLineB, "G");
                        AppendGlobalLineSeg(globalDist, x0, x1, qLineA, qLineB, "Q");
                        AppendGlobalLineSeg(globalDist, x0, x1, sLineA, sLineB, "S");
                    }
                }
            }
        }

        /// <summary>
        /// Integrates the area load across Y at a fixed X to get line intensities, per unit beam
        /// length, flowing to the main beam. Each inside span of the polygon on that vertical is
        /// split into 2..40 slices and evaluated at the slice midpoints. Each slice adds load ×
        /// transfer factor × dy × DistributionFactor.
        /// </summary>
        private bool TryComputeAreaLoadLineIntensityToMain(
            FloorAreaLoadModel areaLoad,
            FloorSlabModel host,
            IList<Point> polygon,
            double x,
            double totalLength_m,
            out double gLine_kNpm,
            out double qLine_kNpm,
            out double sLine_kNpm)
        {
            gLine_kNpm = 0.0;
            qLine_kNpm = 0.0;
            sLine_kNpm = 0.0;

            if (areaLoad == null || host == null || polygon == null || polygon.Count < 3)
                return false;

            List<Tuple<double, double>> intervals = GetPolygonVerticalIntervals(polygon, x);
            // A vertical that misses the polygon is a valid zero load, not a failure, so it
            // returns true with zero outputs.
            if (intervals.Count == 0)
                return true;

            // A DistributionFactor of zero or below falls back to 1, so the load is never scaled
            // to nothing.
            double factor = areaLoad.DistributionFactor > 0.0 ? areaLoad.DistributionFactor : 1.0;

            for (int k = 0; k < intervals.Count; k++)
            {
                double yA = intervals[k].Item1;
                double yB = intervals[k].Item2;
                if (yB <= yA + 1e-12)
                    continue;

                int n = (int)Math.Ceiling((yB - yA) / MinScale);
                if (n < 2) n = 2;
                if (n > 40) n = 40;

                double dy = (yB - yA) / n;

                for (int s = 0; s < n; s++)
                {
                    double y = yA + (s + 0.5) * dy;

                    if (!TryProjectPointLoadToMainBeam(host, x, y, totalLength_m, out _, out double unitLoad))
                        return false;

                    if (!TryEvalAreaLoadAtPoint(areaLoad, x, y, out double gArea, out double qArea, out double sArea))
                        return false;

                    gLine_kNpm += gArea * unitLoad * dy * factor;
                    qLine_kNpm += qArea * unitLoad * dy * factor;
                    sLine_kNpm += sArea * unitLoad * dy * factor;
                }
            }

            return true;
        }

        private static Point LerpPointFloor(Point a, Point b, double t)
        {
            return new Point(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t);
        }

        private static double LerpValueFloor(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// The z component of the 2D cross product: positive when b turns counterclockwise from a,
        /// and zero for parallel or antiparallel vectors.
        /// </summary>
        private static double Cross2Floor(Vector a, Vector b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        /// <summary>
        /// Solves p0 + t·r = q0 + u·s for two segments and returns t, which is the position along
        /// P. Example: P (0,0)-(4,0) and Q (1,-1)-(1,1) give denom=8, t=0.25 and u=0.5. Parallel or
        /// collinear segments return false, so an overlap along an edge produces no cut.
        /// </summary>
        private static bool TrySegmentSegmentIntersectionParamFloor(
            Point p0,
            Point p1,
            Point q0,
            Point q1,
            out double tOnP)
        {
            tOnP = 0.0;

            Vector r = p1 - p0;
            Vector s = q1 - q0;
            Vector qp = q0 - p0;

            double denom = Cross2Floor(r, s);
            if (Math.Abs(denom) <= 1e-12)
                return false;

            double t = Cross2Floor(qp, s) / denom;
            double u = Cross2Floor(qp, r) / denom;

            // Both parameters must lie within [0,1], allowing 1e-9 slack, so the crossing is on
            // both segments and not on their extensions.
            if (t < -1e-9 || t > 1.0 + 1e-9)
                return false;
            if (u < -1e-9 || u > 1.0 + 1e-9)
                return false;

            tOnP = t;
            return true;
        }

        /// <summary>
        /// First a cheap bounding-box test with tol padding, then a collinearity test, then a
        /// projection test between the ends. For |ab| ≥ 1, the cross test limits the perpendicular
        /// distance to tol; for shorter segments the limit grows to tol/|ab|. A degenerate segment
        /// with a == b matches points within the box tolerance of a.
        /// </summary>
        private static bool IsPointOnSegmentFloor(Point p, Point a, Point b, double tol = 1e-6)
        {
            double minX = Math.Min(a.X, b.X) - tol;
            double maxX = Math.Max(a.X, b.X) + tol;
            double minY = Math.Min(a.Y, b.Y) - tol;
            double maxY = Math.Max(a.Y, b.Y) + tol;

            if (p.X < minX || p.X > maxX || p.Y < minY || p.Y > maxY)
                return false;

            Vector ap = p - a;
            Vector ab = b - a;

            if (Math.Abs(Cross2Floor(ap, ab)) > tol * Math.Max(1.0, ab.Length))
                return false;

            // The dot product places p's projection within [0, |ab|²], with tol slack, measured in
            // squared-length units.
            double dot = ap.X * ab.X + ap.Y * ab.Y;
            if (dot < -tol)
                return false;

            double abLen2 = ab.X * ab.X + ab.Y * ab.Y;
            if (dot > abLen2 + tol)
                return false;

            return true;
        }

        /// <summary>
        /// Edges are checked first, so boundary points return true here whatever
        /// IsPointInsidePolygon2D reports for them.
        /// </summary>
        private static bool IsPointInsideOrOnPolygonFloor(Point p, IList<Point> poly)
        {
            if (poly == null || poly.Count < 3)
                return false;

            for (int i = 0; i < poly.Count; i++)
            {
                Point a = poly[i];
                Point b = poly[(i + 1) % poly.Count];
                if (IsPointOnSegmentFloor(p, a, b))
                    return true;
            }

            return IsPointInsidePolygon2D(p, poly);
        }

        /// <summary>
        /// Splits the line start→end at every crossing with the slab outline. Each sub-interval
        /// whose midpoint is inside or on the slab is kept, which also handles non-convex slabs.
        /// Example: a line (0,0)-(10,0) over a slab spanning x 2..6 gets cuts at 0, 0.2, 0.6 and 1.
        /// Only the middle interval's midpoint, at t=0.4, is inside, so the result is one part with
        /// T0=0.2 and T1=0.6.
        /// </summary>
        private List<FloorLineSlabClipPart> BuildFloorLineLoadClipPartsForSlab(
            Point start,
            Point end,
            FloorSlabModel slab)
        {
            List<FloorLineSlabClipPart> result = new List<FloorLineSlabClipPart>();
            if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
                return result;

            List<double> cuts = new List<double> { 0.0, 1.0 };

            for (int i = 0; i < slab.Poly.Count; i++)
            {
                Point a = slab.Poly[i];
                Point b = slab.Poly[(i + 1) % slab.Poly.Count];

                if (TrySegmentSegmentIntersectionParamFloor(start, end, a, b, out double t))
                    cuts.Add(t);
            }

            // Clamping, sorting and then merging cuts closer than 1e-6 stop a crossing at a
            // vertex, which two edges both report, from creating a zero-length piece.
            cuts = cuts
                .Select(t => Math.Max(0.0, Math.Min(1.0, t)))
                .OrderBy(t => t)
                .ToList();

            List<double> uniqueCuts = new List<double>();
            for (int i = 0; i < cuts.Count; i++)
            {
                if (uniqueCuts.Count == 0 || Math.Abs(cuts[i] - uniqueCuts[uniqueCuts.Count - 1]) > 1e-6)
                    uniqueCuts.Add(cuts[i]);
            }

            for (int i = 0; i < uniqueCuts.Count - 1; i++)
            {
                double t0 = uniqueCuts[i];
                double t1 = uniqueCuts[i + 1];
                if (t1 <= t0 + 1e-9)
                    continue;

                double tm = 0.5 * (t0 + t1);
                Point mid = LerpPointFloor(start, end, tm);

                // A piece running along a slab edge has no cut from that edge, but its midpoint
                // lies on the boundary, so it is still kept.
                if (!IsPointInsideOrOnPolygonFloor(mid, slab.Poly))
                    continue;

                result.Add(
                    new FloorLineSlabClipPart
                    {
                        Slab = slab,
                        Start = LerpPointFloor(start, end, t0),
                        End = LerpPointFloor(start, end, t1),
                        T0 = t0,
                        T1 = t1
                    });
            }

            return result;
        }

        /// <summary>
        /// Assigns every stretch of a line load to a slab on the same side. It succeeds only if the
        /// clipped parts cover t from 0 to 1 without gaps or partial overlaps. On success, parts
        /// holds the merged pieces in order along the line; otherwise the line load is not applied
        /// at all.
        /// </summary>
        private bool TryResolveFloorLineLoadHostParts(
            FloorLineLoadModel ll,
            List<FloorSlabModel> slabs,
            out List<FloorLineSlabClipPart> parts)
        {
            parts = new List<FloorLineSlabClipPart>();
            if (ll == null || slabs == null || slabs.Count == 0)
                return false;

            Vector dir = ll.End - ll.Start;
            if (dir.Length <= 1e-9)
                return false;

            List<FloorLineSlabClipPart> allClipped =
                new List<FloorLineSlabClipPart>();

            List<FloorLineSlabClipPart> ordered;
            FloorLineSlabClipPart current = null;

            for (int s = 0; s < slabs.Count; s++)
            {
                FloorSlabModel slab = slabs[s];
                if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
                    continue;

                if (slab.Side != ll.Side)
                    continue;

                List<FloorLineSlabClipPart> local =
                    BuildFloorLineLoadClipPartsForSlab(ll.Start, ll.End, slab);

                for (int i = 0; i < local.Count; i++)
                    allClipped.Add(local[i]);
            }

            // Sorting by T0 and then T1 lets the merge walk the pieces along the line. OrderBy is
            // stable, so identical pieces from two slabs keep slab-list order.
            allClipped = allClipped
                .OrderBy(p => p.T0)
                .ThenBy(p => p.T1)
                .ToList();

            if (allClipped.Count == 0)
                return false;

            ordered = new List<FloorLineSlabClipPart>();
            current = null;

            for (int i = 0; i < allClipped.Count; i++)
            {
                FloorLineSlabClipPart part = allClipped[i];

                if (current == null)
                {
                    current = part;
                    continue;
                }

                // A piece that ends within the current one is dropped, so the first slab to claim
                // a stretch keeps it.
                if (part.T1 <= current.T1 + 1e-6)
                    continue;

                // A piece that starts inside the current one but runs past it is a partial overlap
                // between slabs, which the method does not split; the whole line is rejected.
                if (part.T0 < current.T1 - 1e-6)
                {
                    return false;
                }

                // Consecutive pieces on the same slab that meet are joined. This happens where a
                // non-convex slab's cut points broke one continuous run. current is extended in
                // place.
                if (ReferenceEquals(current.Slab, part.Slab) &&
                    Math.Abs(current.T1 - part.T0) <= 1e-6)
                {
                    current.End = part.End;
                    current.T1 = part.T1;
                }
                else
                {
                    ordered.Add(current);
                    current = part;
                }
            }

            if (current != null)
                ordered.Add(current);

            if (ordered.Count == 0)
                return false;

            // A coverage check: the line must start at t=0, leave no gap wider than 1e-6 between
            // parts, and reach t=1.
            if (ordered[0].T0 > 1e-6)
                return false;

            for (int i = 0; i < ordered.Count - 1; i++)
            {
                if (ordered[i + 1].T0 > ordered[i].T1 + 1e-6)
                    return false;
            }

            if (ordered[ordered.Count - 1].T1 < 1.0 - 1e-6)
                return false;

            parts = ordered;
            return true;
        }

        /// <summary>
        /// Like AppendCollapsedProjectedLineAsPointLoads, but limited to one clipped part on its
        /// own slab. The part's local parameter is mapped back into [T0,T1], so the load values are
        /// interpolated along the whole line, not restarted at each part.
        /// </summary>
        private void AppendCollapsedProjectedLinePartAsPointLoads(
            FloorLineLoadModel ll,
            FloorLineSlabClipPart part,
            double totalLength_m,
            List<GlobalPointLoad> globalPts)
        {
            if (ll == null || part == null || part.Slab == null || globalPts == null)
                return;

            Vector dir = part.End - part.Start;
            double len = dir.Length;
            if (len <= 1e-9)
                return;

            int segCount = (int)Math.Ceiling(len / MinScale);
            if (segCount < 4) segCount = 4;
            if (segCount > 80) segCount = 80;

            double dL = len / segCount;
            double factor = ll.DistributionFactor > 0.0 ? ll.DistributionFactor : 1.0;

            double xW = 0.0;
            double sumW = 0.0;
            double sumG = 0.0;
            double sumQ = 0.0;
            double sumS = 0.0;

            for (int s = 0; s < segCount; s++)
            {
                double tLocal = (s + 0.5) / segCount;
                double t = part.T0 + (part.T1 - part.T0) * tLocal;

                double gx = ll.Start.X + (ll.End.X - ll.Start.X) * t;
                double gy = ll.Start.Y + (ll.End.Y - ll.Start.Y) * t;

                if (!TryProjectPointLoadToMainBeam(part.Slab, gx, gy, totalLength_m, out double xGlobal, out double unitLoad))
                    continue;

                unitLoad *= factor;

                double gLocal = LerpValueFloor(ll.GkStart_kN, ll.GkEnd_kN, t);
                double qLocal = LerpValueFloor(ll.QkStart_kN, ll.QkEnd_kN, t);
                double sLocal = LerpValueFloor(ll.SkStart_kN, ll.SkEnd_kN, t);

                sumG += gLocal * unitLoad * dL;
                sumQ += qLocal * unitLoad * dL;
                sumS += sLocal * unitLoad * dL;

                xW += xGlobal * dL;
                sumW += dL;
            }

            if (sumW <= 1e-12)
                return;

            double xAvg = xW / sumW;

            if (Math.Abs(sumG) > 1e-9)
                globalPts.Add(new GlobalPointLoad { X_m = xAvg, P_kN = sumG, Type = "G" });

            if (Math.Abs(sumQ) > 1e-9)
                globalPts.Add(new GlobalPointLoad { X_m = xAvg, P_kN = sumQ, Type = "Q" });

            if (Math.Abs(sumS) > 1e-9)
                globalPts.Add(new GlobalPointLoad { X_m = xAvg, P_kN = sumS, Type = "S" });
        }

        /// <summary>
        /// Projects one clipped part onto the beam as a single linear segment per component. Unlike
        /// the collapsed routine, the segCount+1 samples include both ends of the part. When the
        /// projection has almost no length, for example a line perpendicular to the beam or only
        /// one projectable sample, it falls back to point loads.
        /// </summary>
        private void AppendFloorLineLoadPartAsGlobalLoads(
            FloorLineLoadModel ll,
            FloorLineSlabClipPart part,
            double totalLength_m,
            List<GlobalDistSeg> globalDist,
            List<GlobalPointLoad> globalPts)
        {
            if (ll == null || part == null || part.Slab == null)
                return;

            Vector dir = part.End - part.Start;
            double len = dir.Length;
            if (len <= 1e-9)
                return;

            int segCount = (int)Math.Ceiling(len / MinScale);
            if (segCount < 4) segCount = 4;
            if (segCount > 80) segCount = 80;

            double factor = ll.DistributionFactor > 0.0 ? ll.DistributionFactor : 1.0;

            List<double> xSamples = new List<double>();
            List<double> gSamples = new List<double>();
            List<double> qSamples = new List<double>();
            List<double> sSamples = new List<double>();

            for (int s = 0; s <= segCount; s++)
            {
                double tLocal = (double)s / (double)segCount;
                double t = part.T0 + (part.T1 - part.T0) * tLocal;

                double gx = ll.Start.X + (ll.End.X - ll.Start.X) * t;
                double gy = ll.Start.Y + (ll.End.Y - ll.Start.Y) * t;

                if (!TryProjectPointLoadToMainBeam(part.Slab, gx, gy, totalLength_m, out double xGlobal, out double unitLoad))
                    continue;

                unitLoad *= factor;

                double gLocal = LerpValueFloor(ll.GkStart_kN, ll.GkEnd_kN, t);
                double qLocal = LerpValueFloor(ll.QkStart_kN, ll.QkEnd_kN, t);
                double sLocal = LerpValueFloor(ll.SkStart_kN, ll.SkEnd_kN, t);

                xSamples.Add(xGlobal);
                // Samples store the load value already multiplied by the transfer factor and
                // DistributionFactor, but not yet by a length.
                gSamples.Add(gLocal * unitLoad);
                qSamples.Add(qLocal * unitLoad);
                sSamples.Add(sLocal * unitLoad);
            }

            if (xSamples.Count == 0)
                return;

            double xMin = xSamples.Min();
            double xMax = xSamples.Max();
            double projectedLen = xMax - xMin;

            if (projectedLen <= 1e-6)
            {
                AppendCollapsedProjectedLinePartAsPointLoads(ll, part, totalLength_m, globalPts);
                return;
            }

            // A load per unit line length becomes a load per unit beam length: a 3 m part
            // projecting onto 1.5 m gives worldPerBeam=2, so 4 at a sample becomes 8 on the beam.
            // The Max guard only protects the division.
            double worldPerBeam = len / Math.Max(1e-9, projectedLen);

            int iMin = 0;
            int iMax = 0;
            // The end values come from the samples at the smallest and largest X, with ties going
            // to the earliest index. Samples in between only set the range, so a non-linear
            // projection is reduced to a straight line between its extremes.
            for (int i = 1; i < xSamples.Count; i++)
            {
                if (xSamples[i] < xSamples[iMin]) iMin = i;
                if (xSamples[i] > xSamples[iMax]) iMax = i;
            }

            AppendGlobalLineSeg(
                globalDist,
                xMin,
                xMax,
                gSamples[iMin] * worldPerBeam,
                gSamples[iMax] * worldPerBeam,
                "G");

            AppendGlobalLineSeg(
                globalDist,
                xMin,
                xMax,
                qSamples[iMin] * worldPerBeam,
                qSamples[iMax] * worldPerBeam,
                "Q");

            AppendGlobalLineSeg(
                globalDist,
                xMin,
                xMax,
                sSamples[iMin] * worldPerBeam,
                sSamples[iMax] * worldPerBeam,
                "S");
        }

        /// <summary>
        /// For each line load: resolve full slab coverage, then emit every part. Lines that are
        /// degenerate or not fully covered by same-side slabs are skipped without notice.
        /// </summary>
        private void AppendFloorLineLoadsAsGlobalLoads(
            IEnumerable<FloorLineLoadModel> floorLineLoads,
            IEnumerable<FloorSlabModel> floorSlabs,
            double totalLength_m,
            List<GlobalDistSeg> globalDist,
            List<GlobalPointLoad> globalPts)
        {
            if (floorLineLoads == null)
                return;

            List<FloorSlabModel> slabs = BuildUniqueHostSlabList(floorSlabs);

            foreach (FloorLineLoadModel ll in floorLineLoads)
            {
                if (ll == null)
                    continue;

                if (!TryResolveFloorLineLoadHostParts(ll, slabs, out List<FloorLineSlabClipPart> clippedParts))
                    continue;

                for (int i = 0; i < clippedParts.Count; i++)
                {
                    AppendFloorLineLoadPartAsGlobalLoads(
                        ll,
                        clippedParts[i],
                        totalLength_m,
                        globalDist,
                        globalPts);
                }
            }
        }

        /// <summary>
        /// Turns the crossings of the vertical at x into inside spans by pairing values 1-2, 3-4
        /// and so on, even-odd style. Duplicates are merged only between neighbours, so the pairing
        /// gives inside spans only when the crossings arrive sorted. Example: [0, 2, 2, 5] becomes
        /// [0, 2, 5], which yields the single span (0,2), and 5 is left unpaired.
        /// </summary>
        private static List<Tuple<double, double>> GetPolygonVerticalIntervals(IList<Point> poly, double x)
        {
            List<Tuple<double, double>> result = new List<Tuple<double, double>>();

            List<double> ys = GetPolygonVerticalIntersections(poly, x);
            if (ys == null || ys.Count < 2)
                return result;

            List<double> uniqueYs = new List<double>();
            for (int i = 0; i < ys.Count; i++)
            {
                double v = ys[i];
                if (uniqueYs.Count == 0 || Math.Abs(uniqueYs[uniqueYs.Count - 1] - v) > 1e-9)
                    uniqueYs.Add(v);
            }

            for (int i = 0; i + 1 < uniqueYs.Count; i += 2)
            {
                double a = uniqueYs[i];
                double b = uniqueYs[i + 1];
                if (b > a + 1e-9)
                    result.Add(Tuple.Create(a, b));
            }

            return result;
        }

        /// <summary>
        /// Searches from the end of the list, so the last matching slab on that side wins.
        /// </summary>
        private FloorSlabModel FindHostSlabForLinePoint(
            Point p,
            FloorSide side,
            List<FloorSlabModel> slabs)
        {
            if (slabs == null)
                return null;

            for (int i = slabs.Count - 1; i >= 0; i--)
            {
                FloorSlabModel s = slabs[i];
                if (s == null || s.Poly == null || s.Poly.Count < 3)
                    continue;
                if (s.Side != side)
                    continue;
                if (!IsPointInsidePolygon2D(p, s.Poly))
                    continue;

                return s;
            }

            return null;
        }

        /// <summary>
        /// Builds the deduplicated slab list from _floorSlabs on each call and then searches it.
        /// </summary>
        public FloorSlabModel FindHostSlabForAreaLoad(FloorAreaLoadModel areaLoad)
        {
            List<FloorSlabModel> slabs = BuildUniqueHostSlabList(_floorSlabs);
            return FindHostSlabForAreaLoad(areaLoad, slabs);
        }

        /// <summary>
        /// Returns the first slab on the load's side that contains every vertex of the load
        /// polygon. This is a whole-load match, unlike GetAreaLoadHostParts, which splits a load
        /// across slabs.
        /// </summary>
        private FloorSlabModel FindHostSlabForAreaLoad(FloorAreaLoadModel areaLoad, List<FloorSlabModel> slabs)
        {
            if (areaLoad == null || areaLoad.Polygon == null || areaLoad.Polygon.Count < 3)
                return null;

            if (slabs == null || slabs.Count == 0)
                return null;

            for (int s = 0; s < slabs.Count; s++)
            {
                FloorSlabModel slab = slabs[s];
                if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
                    continue;

                if (slab.Side != areaLoad.Side)
                    continue;

                bool allInside = true;
                for (int i = 0; i < areaLoad.Polygon.Count; i++)
                {
                    if (!IsPointInPolygon(slab.Poly, areaLoad.Polygon[i]))
                    {
                        allInside = false;
                        break;
                    }
                }

                if (allInside)
                    return slab;
            }

            return null;
        }

        /// <summary>
        /// Clips the area load against each same-side slab, so a load crossing slab borders yields
        /// one piece per slab. Load outside every slab is dropped.
        /// </summary>
        private List<AreaHostPart> GetAreaLoadHostParts(FloorAreaLoadModel areaLoad, List<FloorSlabModel> slabs)
        {
            List<AreaHostPart> parts = new List<AreaHostPart>();

            if (areaLoad == null || areaLoad.Polygon == null || areaLoad.Polygon.Count < 3)
                return parts;

            if (slabs == null || slabs.Count == 0)
                return parts;

            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < slabs.Count; i++)
            {
                FloorSlabModel slab = slabs[i];
                if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
                    continue;

                if (slab.Side != areaLoad.Side)
                    continue;

                List<Point> clipped = ClipPolygonByConvexPolygon(areaLoad.Polygon, slab.Poly);
                if (clipped == null || clipped.Count < 3)
                    continue;

                // SignedArea2 is halved here to give the area. Slivers of 1e-8 or less from
                // boundary contact are discarded.
                double area = Math.Abs(SignedArea2(clipped)) * 0.5;
                if (area <= 1e-8)
                    continue;

                // The key joins the slab geometry and the clipped outline, so two slab entries
                // with identical geometry do not load the same piece twice.
                string key =
                    BuildFloorSlabGeometryKey(slab) +
                    "|clip|" +
                    BuildPolygonKey(clipped);

                if (!seen.Add(key))
                    continue;

                parts.Add(
                    new AreaHostPart
                    {
                        Slab = slab,
                        Polygon = clipped
                    });
            }

            return parts;
        }

        /// <summary>
        /// Returns a new list, so callers can reorder it without touching the input. Point is a
        /// value type, so the list holds copies.
        /// </summary>
        private static List<Point> ClonePolygonPoints(IList<Point> poly)
        {
            List<Point> result = new List<Point>();
            if (poly == null)
                return result;

            for (int i = 0; i < poly.Count; i++)
                result.Add(poly[i]);

            return result;
        }

        /// <summary>
        /// Reverses the copy when SignedArea2 is negative, giving the non-negative orientation that
        /// IsInsideClipEdge treats as counterclockwise. Inputs with fewer than 3 points are
        /// returned unchanged.
        /// </summary>
        private static List<Point> EnsureCounterClockwise(IList<Point> poly)
        {
            List<Point> result = ClonePolygonPoints(poly);

            if (result.Count >= 3 && SignedArea2(result) < 0.0)
                result.Reverse();

            return result;
        }

        private static List<Point> CleanupPolygon(IList<Point> poly)
        {
            List<Point> result = new List<Point>();
            if (poly == null)
                return result;

            // 1) Usuń kolejne duplikaty wierzchołków
            for (int i = 0; i < poly.Count; i++)
            {
                Point p = poly[i];
                // Exact or near repeats, within 1e-9, of the previous vertex are skipped.
                if (result.Count == 0 || (result[result.Count - 1] - p).Length > 1e-9)
                    result.Add(p);
            }

            // 2) Zdejmij powtórzony punkt domykający
            while (result.Count >= 2 && (result[0] - result[result.Count - 1]).Length <= 1e-9)
                result.RemoveAt(result.Count - 1);

            if (result.Count < 3)
                return result;

            // 3) Usuń kolinearne punkty pośrednie
            bool changed = true;
            // After each removal the scan restarts from the beginning, because the neighbours of
            // the removed vertex change. The loop ends when a pass removes nothing or fewer than 3
            // points remain, so the result may have fewer than 3 points.
            while (changed && result.Count >= 3)
            {
                changed = false;

                for (int i = 0; i < result.Count; i++)
                {
                    Point prev = result[(i - 1 + result.Count) % result.Count];
                    Point cur = result[i];
                    Point next = result[(i + 1) % result.Count];

                    Vector d1 = cur - prev;
                    Vector d2 = next - cur;

                    // A removal can make neighbours coincide: a spike A, B, A collapses to two
                    // equal points. This zero-length test catches that on the next pass.
                    if (d1.Length <= 1e-9 || d2.Length <= 1e-9)
                    {
                        result.RemoveAt(i);
                        changed = true;
                        break;
                    }

                    double cross = d1.X * d2.Y - d1.Y * d2.X;
                    // Zero cross also holds for antiparallel edges, so a vertex where the outline
                    // doubles back on itself is removed along with straight-through points.
                    if (Math.Abs(cross) <= 1e-9)
                    {
                        result.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }

            return result;
        }

        // Wnętrze poprawne dla wielokąta CCW.
        // Dla CCW obszar wewnętrzny jest po lewej stronie krawędzi, więc cross >= 0.
        // Małe minusowe tolerancje pomagają przy punktach granicznych.
        private static bool IsInsideClipEdge(Point p, Point a, Point b)
        {
            // Example: edge (0,0)→(1,0) with p=(0.5,1) gives cross=1, inside. p=(0.5,-1) gives -1,
            // outside.
            double cross =
                (b.X - a.X) * (p.Y - a.Y) -
                (b.Y - a.Y) * (p.X - a.X);

            return cross >= -1e-9;
        }

        /// <summary>
        /// Intersects the two infinite lines through p1p2 and q1q2; t is not bounded, so the point
        /// may lie outside both segments. Example: (0,0)-(2,0) and (1,-1)-(1,1) give det=4, t=0.5
        /// and the point (1,0). Parallel lines return false with the default point.
        /// </summary>
        private static bool TryIntersectLines(Point p1, Point p2, Point q1, Point q2, out Point intersection)
        {
            intersection = new Point();

            double dx1 = p2.X - p1.X;
            double dy1 = p2.Y - p1.Y;
            double dx2 = q2.X - q1.X;
            double dy2 = q2.Y - q1.Y;

            double det = dx1 * dy2 - dy1 * dx2;
            if (Math.Abs(det) <= 1e-12)
                return false;

            double t = ((q1.X - p1.X) * dy2 - (q1.Y - p1.Y) * dx2) / det;

            intersection = new Point(
                p1.X + t * dx1,
                p1.Y + t * dy1);

            return true;
        }
    }
}
