/*
 * Converts floor area loads into temporary slab patches and provides the geometry and load-row
 * helpers used around that conversion. An area load's polygon is split into the parts that
 * GetAreaLoadHostParts returns. Each part is cut into vertical strips, and each strip becomes a
 * trapezoid carrying G, Q and S values. Those values come from planes fitted through the load's
 * three reference points. Polygons can be clipped against a convex polygon, edge by edge, in the
 * Sutherland–Hodgman manner. The row helpers work on the shared _distLoadInputs, _pointLoadInputs
 * and _simpleUdlInputs lists: they remove generated rows, merge full-span constant rows into
 * simple UDLs, sum and collapse those, split global linear loads per span, and test whether linear
 * segments can join one run.
 */
using FemBeam.CoreModel;
using FemBeam.FloorLoads;
using FemBeam.TemporaryStructures;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;

namespace FemBeam
{
    public partial class MainWindow
    {
        /// <summary>
        /// The subject polygon may have any shape, but the clip polygon must be convex, because
        /// every clip edge is treated as a half-plane. Either input having fewer than three points
        /// gives an empty list, and a non-empty result is reordered to counter-clockwise.
        /// </summary>
        private static List<Point> ClipPolygonByConvexPolygon(IList<Point> subjectPoly, IList<Point> clipPoly)
        {
            var output = ClonePolygonPoints(subjectPoly);
            // The clip polygon is brought to counter-clockwise order first, so the same side test
            // fits every edge it walks.
            var clip = EnsureCounterClockwise(clipPoly);

            if (output.Count < 3 || clip.Count < 3)
                return new List<Point>();

            // Each clip edge takes the polygon left by the previous edge and cuts away the part
            // lying outside that edge.
            for (int ci = 0; ci < clip.Count; ci++)
            {
                Point ca = clip[ci];
                Point cb = clip[(ci + 1) % clip.Count];

                var input = output;
                output = new List<Point>();

                // Once a pass leaves nothing, later edges cannot add points back, so the loop
                // stops.
                if (input.Count == 0)
                    break;

                // Starting with s as the last vertex makes the closing edge (last to first) the
                // first edge tested.
                Point s = input[input.Count - 1];
                bool sInside = IsInsideClipEdge(s, ca, cb);

                for (int i = 0; i < input.Count; i++)
                {
                    Point e = input[i];
                    bool eInside = IsInsideClipEdge(e, ca, cb);

                    // There are four cases per edge s→e. Inside to inside adds e. Outside to
                    // inside adds the crossing, then e. Inside to outside adds only the crossing.
                    // Outside to outside adds nothing. For example, against the edge x ≥ 0, the
                    // segment (-1,0)→(1,0) adds (0,0) and then (1,0).
                    if (eInside)
                    {
                        if (!sInside && TryIntersectLines(s, e, ca, cb, out var ip))
                            output.Add(ip);

                        output.Add(e);
                    }
                    else if (sInside)
                    {
                        // If TryIntersectLines reports no intersection, for instance on a parallel
                        // edge, no crossing point is added for this step.
                        if (TryIntersectLines(s, e, ca, cb, out var ip))
                            output.Add(ip);
                    }

                    s = e;
                    sInside = eInside;
                }

                // Cleanup runs after every pass, so points produced by one edge do not pile up
                // into later passes.
                output = CleanupPolygon(output);
            }

            output = CleanupPolygon(output);

            // The sign test needs at least three points. Reversing a clockwise result keeps the
            // output orientation fixed at counter-clockwise.
            if (output.Count >= 3 && SignedArea2(output) < 0.0)
                output.Reverse();

            return output;
        }

        /// <summary>
        /// Returns an empty list for a null load or for a polygon with fewer than three points.
        /// Otherwise the patches from each valid host part are concatenated in the order the parts
        /// come back. Each part inherits the share and transfer mode of its own host slab.
        /// </summary>
        public List<FloorSlabModel> ConvertAreaLoadToTemporarySlabPatches(
    FloorAreaLoadModel areaLoad,
    double stripWidth_m)
        {
            var result = new List<FloorSlabModel>();

            if (areaLoad == null)
                return result;

            if (areaLoad.Polygon == null || areaLoad.Polygon.Count < 3)
                return result;

            // The host list is built from _floorSlabs, so this method depends on the instance's
            // current slab state.
            var hostSlabs = BuildUniqueHostSlabList(_floorSlabs);
            var parts = GetAreaLoadHostParts(areaLoad, hostSlabs);

            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                // Parts with no slab or fewer than three points are skipped silently instead of
                // ending the whole conversion.
                if (part == null || part.Slab == null || part.Polygon == null || part.Polygon.Count < 3)
                    continue;

                result.AddRange(
                    ConvertAreaPolygonToTemporarySlabPatches(
                        areaLoad,
                        part.Slab,
                        part.Polygon,
                        stripWidth_m));
            }

            return result;
        }

        /// <summary>
        /// Slices the polygon into strips along x. Each strip is a four-point patch between the
        /// lowest and highest crossings at its left and right edges. It produces one patch per
        /// non-zero G, Q or S value, all copying the host's ShareToMain and TransferMode.
        /// </summary>
        private List<FloorSlabModel> ConvertAreaPolygonToTemporarySlabPatches(
            FloorAreaLoadModel areaLoad,
            FloorSlabModel host,
            IList<Point> polygon,
            double stripWidth_m)
        {
            var result = new List<FloorSlabModel>();

            if (areaLoad == null)
                return result;

            if (polygon == null || polygon.Count < 3)
                return result;

            if (host == null)
                return result;

            double hostShareToMain = host.ShareToMain;
            FloorLoadTransferMode hostMode = host.TransferMode;

            // A width of zero, a negative width or a near-zero width would never let the loop
            // finish, so it is replaced by ImportedSlabSnapTol_m.
            if (stripWidth_m <= 1e-6)
                stripWidth_m = ImportedSlabSnapTol_m;

            double xMin = polygon.Min(p => p.X);
            double xMax = polygon.Max(p => p.X);

            // The last strip is cut off at xMax. For example, with x from 0 to 2.5 and width 1,
            // the strips are [0,1], [1,2] and [2,2.5]. The 1e-9 margin stops a near-zero final
            // strip caused by rounding in the accumulated x0.
            for (double x0 = xMin; x0 < xMax - 1e-9; x0 += stripWidth_m)
            {
                double x1 = Math.Min(x0 + stripWidth_m, xMax);
                double xm = 0.5 * (x0 + x1);

                var yle = GetPolygonVerticalIntersections(polygon, x0);
                var yri = GetPolygonVerticalIntersections(polygon, x1);
                var ymid = GetPolygonVerticalIntersections(polygon, xm);

                // A strip is dropped unless the vertical lines at its left edge, right edge and
                // middle each cross the polygon at least twice.
                if (yle.Count < 2 || yri.Count < 2 || ymid.Count < 2)
                    continue;

                // Only the first and last sorted crossings are used, so each patch spans from the
                // lowest to the highest crossing at that x.
                double yL_0 = yle.First();
                double yL_1 = yle.Last();

                double yR_0 = yri.First();
                double yR_1 = yri.Last();

                double y0_mid = ymid.First();
                double y1_mid = ymid.Last();

                // The load is sampled once per strip, at the strip's mid x and half-way across its
                // middle section. For example, a middle section from y=1 to y=3 is sampled at y=2.
                // Each patch therefore carries a constant value.
                double yEval = 0.5 * (y0_mid + y1_mid);

                double g, q, s;
                // Evaluation fails when a plane point is missing or the three points are
                // collinear. In that case the strip gives no patches.
                if (!TryEvalAreaLoadAtPoint(areaLoad, xm, yEval, out g, out q, out s))
                    continue;

                // A zero or negative DistributionFactor is treated as 1, leaving the values
                // unscaled.
                double distFactor = areaLoad.DistributionFactor > 0 ? areaLoad.DistributionFactor : 1.0;

                g *= distFactor;
                q *= distFactor;
                s *= distFactor;

                // The corners are ordered: left lower, right lower, right upper, left upper.
                var poly = new List<Point>
                {
                    new Point(x0, yL_0),
                    new Point(x1, yR_0),
                    new Point(x1, yR_1),
                    new Point(x0, yL_1)
                };

                // Each component gets its own patch with its own copy of the corner points, so
                // patches never share a Poly list. Components within 1e-9 of zero are skipped.
                if (Math.Abs(g) > 1e-9)
                {
                    result.Add(new FloorSlabModel
                    {
                        Side = areaLoad.Side,
                        ShareToMain = hostShareToMain,
                        TransferMode = hostMode,
                        Type = "G",
                        SurfaceLoad_kNpm2 = g,
                        Poly = poly.Select(p => new Point(p.X, p.Y)).ToList()
                    });
                }

                if (Math.Abs(q) > 1e-9)
                {
                    result.Add(new FloorSlabModel
                    {
                        Side = areaLoad.Side,
                        ShareToMain = hostShareToMain,
                        TransferMode = hostMode,
                        Type = "Q",
                        SurfaceLoad_kNpm2 = q,
                        Poly = poly.Select(p => new Point(p.X, p.Y)).ToList()
                    });
                }

                if (Math.Abs(s) > 1e-9)
                {
                    result.Add(new FloorSlabModel
                    {
                        Side = areaLoad.Side,
                        ShareToMain = hostShareToMain,
                        TransferMode = hostMode,
                        Type = "S",
                        SurfaceLoad_kNpm2 = s,
                        Poly = poly.Select(p => new Point(p.X, p.Y)).ToList()
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Returns twice the signed area using the shoelace sum, positive for counter-clockwise
        /// order. For example, the square (0,0),(1,0),(1,1),(0,1) gives 2. A null or empty list
        /// gives 0.
        /// </summary>
        private static double SignedArea2(IList<Point> poly)
        {
            double a = 0.0;
            if (poly == null) return 0.0;

            for (int i = 0; i < poly.Count; i++)
            {
                int j = (i + 1) % poly.Count;
                a += poly[i].X * poly[j].Y - poly[j].X * poly[i].Y;
            }

            return a;
        }

        /// <summary>
        /// Casts a horizontal ray to the right of p and flips the result at each edge that crosses
        /// it. An odd number of crossings means inside.
        /// </summary>
        public static bool IsPointInPolygon(IList<Point> poly, Point p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                // The straddle test already excludes horizontal edges. The 1e-16 only keeps the
                // denominator from being exactly zero. Points lying exactly on an edge may be
                // reported either way.
                if (((poly[i].Y > p.Y) != (poly[j].Y > p.Y)) &&
                    (p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / ((poly[j].Y - poly[i].Y) + 1e-16) + poly[i].X))
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Returns the sorted y values where the vertical line at x meets the polygon's edges. A
        /// vertex on the line is reported by both of its edges, and a vertical edge on the line
        /// adds its midpoint. For example, the square (0,0),(2,0),(2,2),(0,2) gives [0,2] at x=1
        /// and [0,1,2] at x=0.
        /// </summary>
        private static List<double> GetPolygonVerticalIntersections(IList<Point> poly, double x)
        {
            var list = new List<double>();
            if (poly == null || poly.Count < 3)
                return list;

            for (int i = 0; i < poly.Count; i++)
            {
                Point a = poly[i];
                Point b = poly[(i + 1) % poly.Count];

                if (TryIntersectSegmentWithVerticalLineStatic(a, b, x, out double y))
                    list.Add(y);
            }

            // Sorting lets callers read the outermost crossings with First and Last.
            list.Sort();
            return list;
        }

        /// <summary>
        /// Gives the y where segment a→b meets the vertical line at x, allowing 1e-9 of slack at
        /// the ends.
        /// </summary>
        private static bool TryIntersectSegmentWithVerticalLineStatic(
    Point a,
    Point b,
    double x,
    out double y)
        {
            y = 0.0;

            double xMin = Math.Min(a.X, b.X);
            double xMax = Math.Max(a.X, b.X);

            if (x < xMin - 1e-9 || x > xMax + 1e-9)
                return false;

            // For a vertical segment, no single y exists, so its midpoint is returned when it lies
            // on the line.
            if (Math.Abs(a.X - b.X) <= 1e-12)
            {
                if (Math.Abs(x - a.X) <= 1e-9)
                {
                    y = 0.5 * (a.Y + b.Y);
                    return true;
                }
                return false;
            }

            // The ratio t runs from 0 at a to 1 at b. The range check only repeats the x-range
            // test within tolerance.
            double t = (x - a.X) / (b.X - a.X);
            if (t < -1e-9 || t > 1.0 + 1e-9)
                return false;

            y = a.Y + t * (b.Y - a.Y);
            return true;
        }

        /// <summary>
        /// Solves z = a·x + b·y + c through three points by Cramer's rule. For example, (0,0,1),
        /// (1,0,3) and (0,1,2) give det=1, a=2, b=1 and c=1, so z = 2x + y + 1. The plane stays
        /// null when the method fails.
        /// </summary>
        private static bool TryBuildPlane(
             Point p1, double z1,
             Point p2, double z2,
             Point p3, double z3,
             out ScalarPlane2D plane)
        {
            plane = null;

            double x1 = p1.X, y1 = p1.Y;
            double x2 = p2.X, y2 = p2.Y;
            double x3 = p3.X, y3 = p3.Y;

            // det is twice the signed triangle area. When it is near zero, the points are
            // collinear or coincide and no unique plane exists.
            double det = x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2);
            if (Math.Abs(det) <= 1e-12)
                return false;

            double a = (z1 * (y2 - y3) + z2 * (y3 - y1) + z3 * (y1 - y2)) / det;
            double b = (z1 * (x3 - x2) + z2 * (x1 - x3) + z3 * (x2 - x1)) / det;
            double c = (z1 * (x2 * y3 - x3 * y2) +
                        z2 * (x3 * y1 - x1 * y3) +
                        z3 * (x1 * y2 - x2 * y1)) / det;

            plane = new ScalarPlane2D
            {
                A = a,
                B = b,
                C = c
            };

            return true;
        }

        /// <summary>
        /// Fits separate G, Q and S planes through the same three positions. Because det depends
        /// only on the positions, the three fits succeed or fail together once all points are
        /// present.
        /// </summary>
        private static bool TryBuildAreaLoadPlanes(
            FloorAreaLoadModel load,
            out ScalarPlane2D gPlane,
            out ScalarPlane2D qPlane,
            out ScalarPlane2D sPlane)
        {
            gPlane = null;
            qPlane = null;
            sPlane = null;

            if (load == null || load.PlaneP1 == null || load.PlaneP2 == null || load.PlaneP3 == null)
                return false;

            // Stopping at the first failure returns false with the later planes still null.
            if (!TryBuildPlane(
                    load.PlaneP1.Position, load.PlaneP1.Gk_kNpm2,
                    load.PlaneP2.Position, load.PlaneP2.Gk_kNpm2,
                    load.PlaneP3.Position, load.PlaneP3.Gk_kNpm2,
                    out gPlane))
            {
                return false;
            }

            if (!TryBuildPlane(
                    load.PlaneP1.Position, load.PlaneP1.Qk_kNpm2,
                    load.PlaneP2.Position, load.PlaneP2.Qk_kNpm2,
                    load.PlaneP3.Position, load.PlaneP3.Qk_kNpm2,
                    out qPlane))
            {
                return false;
            }

            if (!TryBuildPlane(
                    load.PlaneP1.Position, load.PlaneP1.Sk_kNpm2,
                    load.PlaneP2.Position, load.PlaneP2.Sk_kNpm2,
                    load.PlaneP3.Position, load.PlaneP3.Sk_kNpm2,
                    out sPlane))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The planes are rebuilt on every call, which happens once per strip. On failure, all
        /// three outputs stay 0.
        /// </summary>
        private static bool TryEvalAreaLoadAtPoint(
            FloorAreaLoadModel load,
            double x,
            double y,
            out double g,
            out double q,
            out double s)
        {
            g = 0.0;
            q = 0.0;
            s = 0.0;

            ScalarPlane2D gPlane, qPlane, sPlane;
            if (!TryBuildAreaLoadPlanes(load, out gPlane, out qPlane, out sPlane))
                return false;

            g = gPlane.Eval(x, y);
            q = qPlane.Eval(x, y);
            s = sPlane.Eval(x, y);

            return true;
        }

        /// <summary>
        /// Converts y into a depth measured from the main beam. The Right side keeps the sign and
        /// any other side flips it, so y=1.5 becomes -1.5 on the left.
        /// </summary>
        private static double GetLocalDepthFromMainBeam(
            FloorSide side,
            double y)
        {
            return side == FloorSide.Right ? y : (-y);
        }

        /// <summary>
        /// Adds a linear segment only if it carries load and has length. Reversed ends are swapped
        /// together with their values.
        /// </summary>
        private void AppendGlobalLineSeg(
    List<GlobalDistSeg> globalDist,
    double x0,
    double x1,
    double q0,
    double q1,
    string type)
        {
            // A segment counts as zero load when both end values are within 1e-9 of zero.
            if (Math.Abs(q0) <= 1e-9 && Math.Abs(q1) <= 1e-9)
                return;

            // Each value moves with its own end, so x0=3,q0=5,x1=1,q1=2 becomes
            // x0=1,q0=2,x1=3,q1=5.
            if (x1 < x0)
            {
                double t = x0; x0 = x1; x1 = t;
                t = q0; q0 = q1; q1 = t;
            }

            if (x1 <= x0 + 1e-9)
                return;

            globalDist.Add(new GlobalDistSeg
            {
                X0_m = x0,
                X1_m = x1,
                Q0_kNpm = q0,
                Q1_kNpm = q1,
                Type = type
            });
        }

        private void RemoveExistingGeneratedFloorLoads(HashSet<string> baseTypes)
        {
            if (baseTypes == null || baseTypes.Count == 0)
                return;

            // The loops walk backwards so that RemoveAt never shifts a row that is still to be
            // visited.
            for (int i = _distLoadInputs.Count - 1; i >= 0; i--)
            {
                var row = _distLoadInputs[i];
                if (row == null)
                    continue;

                string baseType = NormalizeBaseType(row.Type);
                if (row.Origin == LoadOrigin.AutoGeneratedFloor && baseTypes.Contains(baseType))
                    _distLoadInputs.RemoveAt(i);
            }

            for (int i = _pointLoadInputs.Count - 1; i >= 0; i--)
            {
                var row = _pointLoadInputs[i];
                if (row == null)
                    continue;

                string baseType = NormalizeBaseType(row.Type);
                if (row.Origin == LoadOrigin.AutoGeneratedFloor && baseTypes.Contains(baseType))
                    _pointLoadInputs.RemoveAt(i);
            }

            for (int i = _simpleUdlInputs.Count - 1; i >= 0; i--)
            {
                var row = _simpleUdlInputs[i];
                if (row == null)
                    continue;

                string baseType = NormalizeBaseType(row.Type);
                if (row.Origin == LoadOrigin.AutoGeneratedFloor && baseTypes.Contains(baseType))
                    _simpleUdlInputs.RemoveAt(i);
            }
        }

        /// <summary>
        /// True only when the key, after trimming and upper-casing, is exactly G, Q or S. For
        /// example, "g " is true and "G1" is false.
        /// </summary>
        private static bool IsGeneratedFloorCaseKey(string baseKey)
        {
            if (string.IsNullOrWhiteSpace(baseKey))
                return false;

            baseKey = baseKey.Trim().ToUpperInvariant();
            return baseKey == "G" || baseKey == "Q" || baseKey == "S";
        }

        /// <summary>
        /// Unlike RemoveExistingGeneratedFloorLoads, this ignores Origin, so user rows with a
        /// matching case key are removed as well.
        /// </summary>
        private void RemoveExistingLoadsByCaseKeys(HashSet<string> keys)
        {
            if (keys == null || keys.Count == 0)
                return;

            // Distributed loads
            for (int i = _distLoadInputs.Count - 1; i >= 0; i--)
            {
                var row = _distLoadInputs[i];
                if (row == null)
                    continue;

                // A null key becomes an empty string, so a set containing "" removes rows that
                // have no key. Matching follows the set's own comparer.
                string key = (row.CaseKey ?? "").Trim();
                if (keys.Contains(key))
                    _distLoadInputs.RemoveAt(i);
            }

            // Point loads
            for (int i = _pointLoadInputs.Count - 1; i >= 0; i--)
            {
                var row = _pointLoadInputs[i];
                if (row == null)
                    continue;

                string key = (row.CaseKey ?? "").Trim();
                if (keys.Contains(key))
                    _pointLoadInputs.RemoveAt(i);
            }

            // Simple UDL
            for (int i = _simpleUdlInputs.Count - 1; i >= 0; i--)
            {
                var row = _simpleUdlInputs[i];
                if (row == null)
                    continue;

                string key = (row.CaseKey ?? "").Trim();
                if (keys.Contains(key))
                    _simpleUdlInputs.RemoveAt(i);
            }
        }

        /// <summary>
        /// Rows that fully cover their span with a constant load are merged per beam, type and case
        /// key into a single SimpleUdlInput carrying the summed value. These go out through
        /// simpleRows. All other rows are returned unchanged. For example, on beam 2 with L=4, rows
        /// of 1.5 and 2.0 over 0..4 become one simple row of 3.5.
        /// </summary>
        private List<DistLoadInput> ConvertFullSpanConstantDistToSimpleUdl(
    IList<double> spans,
    List<DistLoadInput> distRows,
    out List<SimpleUdlInput> simpleRows,
    double tol = 1e-6)
        {
            simpleRows = new List<SimpleUdlInput>();

            // With no spans, the input rows come back as they are and no simple rows are made.
            if (spans == null || spans.Count == 0)
                return distRows ?? new List<DistLoadInput>();

            if (distRows == null || distRows.Count == 0)
                return new List<DistLoadInput>();

            // The grouping ignores letter case, so keys that differ only in case merge. The merged
            // row takes the first row's type and key.
            var groups =
                distRows
                    .Where(r => r != null)
                    .GroupBy(r =>
                        r.Beam.ToString() + "|" +
                        NormalizeBaseType(r.Type) + "|" +
                        (r.CaseKey ?? "").Trim(),
                        StringComparer.OrdinalIgnoreCase);

            var kept = new List<DistLoadInput>();

            foreach (var g in groups)
            {
                var items = g.ToList();
                if (items.Count == 0)
                    continue;

                // A beam index outside 1..spans.Count cannot be checked against a length, so that
                // group is kept as distributed rows.
                int beamIndex = items[0].Beam;
                if (beamIndex < 1 || beamIndex > spans.Count)
                {
                    kept.AddRange(items);
                    continue;
                }

                double L = spans[beamIndex - 1];

                string baseType = NormalizeBaseType(items[0].Type);
                string caseKey = (items[0].CaseKey ?? "").Trim();

                bool canConvert = true;
                double sum = 0.0;

                for (int i = 0; i < items.Count; i++)
                {
                    var r = items[i];

                    double xs = r.XStart;
                    double xe = r.XEnd;
                    double qs = r.QStart;
                    double qe = r.QEnd;

                    // Reversed rows are normalized first, so a row from 4 down to 0 still counts
                    // as full span.
                    if (xe < xs)
                    {
                        double t = xs; xs = xe; xe = t;
                        t = qs; qs = qe; qe = t;
                    }

                    if (Math.Abs(xs - 0.0) > tol) { canConvert = false; break; }
                    if (Math.Abs(xe - L) > tol) { canConvert = false; break; }
                    if (Math.Abs(qs - qe) > tol) { canConvert = false; break; }

                    // Since qs and qe are equal within tol here, their mean is the row's constant
                    // value.
                    sum += 0.5 * (qs + qe);
                }

                // A single row failing the test keeps the whole group distributed. No partial
                // merge is made.
                if (!canConvert)
                {
                    kept.AddRange(items);
                    continue;
                }

                double qQ = sum;

                simpleRows.Add(new SimpleUdlInput
                {
                    Beam = beamIndex,
                    QkNpm = qQ,
                    Type = baseType,
                    CaseKey = caseKey,
                    WholeBeam = false,
                    Origin = LoadOrigin.AutoGeneratedFloor
                });
            }

            return kept;
        }

        /// <summary>
        /// Adds up QkNpm over rows that share beam, whole-beam flag, type and case key. The new row
        /// takes its fields from the first row of each group, including Origin. For example, two G
        /// rows of 1.0 and 2.5 on beam 1 give one row of 3.5.
        /// </summary>
        private static List<SimpleUdlInput> SumSimpleUdls(
    List<SimpleUdlInput> rows,
    double tol = 1e-9)
        {
            if (rows == null || rows.Count == 0)
                return new List<SimpleUdlInput>();

            var result = new List<SimpleUdlInput>();

            var groups = rows
                .Where(r => r != null)
                .GroupBy(r =>
                    r.Beam.ToString() + "|" +
                    (r.WholeBeam ? "WB" : "SP") + "|" +
                    NormalizeBaseType(r.Type) + "|" +
                    (r.CaseKey ?? "").Trim(),
                    StringComparer.OrdinalIgnoreCase);

            foreach (var g in groups)
            {
                var items = g.ToList();
                if (items.Count == 0)
                    continue;

                double sum = 0.0;
                for (int i = 0; i < items.Count; i++)
                    sum += items[i].QkNpm;

                var first = items[0];

                result.Add(new SimpleUdlInput
                {
                    Beam = first.Beam,
                    WholeBeam = first.WholeBeam,
                    Type = NormalizeBaseType(first.Type),
                    CaseKey = (first.CaseKey ?? "").Trim(),
                    QkNpm = sum,
                    Origin = first.Origin
                });
            }

            return result;
        }

        /// <summary>
        /// Replaces a group of per-span rows with one WholeBeam row on beam 1 when the group loads
        /// every span exactly once with the same value. Other rows pass through unchanged. For
        /// example, with three spans, G1, G2 and G3 of 2.0 on beams 1, 2 and 3 become one WholeBeam
        /// row with key "G1" and 2.0.
        /// </summary>
        private static List<SimpleUdlInput> CollapseSimpleUdlsToWholeBeam(
            IList<double> spans,
            List<SimpleUdlInput> rows,
            double tol = 1e-6)
        {
            // With one span or none, nothing can be collapsed, so the rows are returned as given.
            if (spans == null || spans.Count <= 1)
                return rows ?? new List<SimpleUdlInput>();

            if (rows == null || rows.Count == 0)
                return new List<SimpleUdlInput>();

            var result = new List<SimpleUdlInput>();

            // już whole-beam zostawiamy jak są
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (r == null)
                    continue;

                if (r.WholeBeam)
                    result.Add(r);
            }

            // zbierz tylko simple spans
            var simpleRows = new List<SimpleUdlInput>();
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (r == null)
                    continue;

                if (!r.WholeBeam)
                    simpleRows.Add(r);
            }

            // grupuj po możliwym case bazowym i typie:
            // np. to samo G1, Q2...
            var groups = simpleRows
                .GroupBy(r => NormalizeBaseType(r.Type) + "|" + BaseKeyFromCaseKey(r.CaseKey),
                         StringComparer.OrdinalIgnoreCase);

            foreach (var g in groups)
            {
                var items = g.Where(x => x != null).ToList();
                if (items.Count == 0)
                    continue;

                bool allCovered = true;
                // The array is indexed by 1-based beam number, so slot 0 is never used.
                bool[] used = new bool[spans.Count + 1];
                double qk = items[0].QkNpm;

                for (int i = 0; i < items.Count; i++)
                {
                    var r = items[i];
                    if (r.Beam < 1 || r.Beam > spans.Count)
                    {
                        allCovered = false;
                        break;
                    }

                    // A second row on the same beam blocks the collapse, because it would be a
                    // load that one uniform value cannot represent.
                    if (used[r.Beam])
                    {
                        allCovered = false;
                        break;
                    }

                    used[r.Beam] = true;

                    if (Math.Abs(r.QkNpm - qk) > tol)
                    {
                        allCovered = false;
                        break;
                    }
                }

                // Passing the per-row checks is not enough. Every beam from 1 to n must have been
                // seen.
                if (allCovered)
                {
                    for (int b = 1; b <= spans.Count; b++)
                    {
                        if (!used[b])
                        {
                            allCovered = false;
                            break;
                        }
                    }
                }

                if (!allCovered)
                {
                    result.AddRange(items);
                    continue;
                }

                // wszystkie przęsła mają ten sam load -> WholeBeam
                string baseType = NormalizeBaseType(items[0].Type);
                string baseKey = BaseKeyFromCaseKey(items[0].CaseKey);
                // An empty base key, such as one made only of digits, falls back to the base type.
                if (string.IsNullOrWhiteSpace(baseKey))
                    baseKey = baseType;

                result.Add(new SimpleUdlInput
                {
                    Beam = 1,
                    QkNpm = qk,
                    Type = baseType,
                    CaseKey = baseKey + "1",
                    WholeBeam = true,
                    Origin = LoadOrigin.AutoGeneratedFloor
                });
            }
            return result;
        }

        /// <summary>
        /// Strips a trailing ":part" (only when the colon is not the first character) and then any
        /// trailing digits. For example, "Q12:a" gives "Q". A key made only of digits gives "".
        /// </summary>
        private static string BaseKeyFromCaseKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return "";

            key = key.Trim();

            int colon = key.LastIndexOf(':');
            if (colon > 0)
                key = key.Substring(0, colon).Trim();

            int i = key.Length - 1;
            while (i >= 0 && char.IsDigit(key[i]))
                i--;

            if (i < 0)
                return "";

            return key.Substring(0, i + 1).Trim();
        }

        /// <summary>
        /// Returns the cumulative start of each span plus the total length, so n spans give n+1
        /// entries. For example, [4,5] gives [0,4,9]. Negative spans count as zero length.
        /// </summary>
        private static List<double> BuildSpanStarts(IList<double> spans)
        {
            var starts = new List<double>(spans.Count + 1);
            double acc = 0.0;
            starts.Add(0.0);

            for (int i = 0; i < spans.Count; i++)
            {
                acc += Math.Max(0.0, spans[i]);
                starts.Add(acc);
            }

            return starts;
        }

        /// <summary>
        /// Returns the 1-based index of the first span containing xGlobal within 1e-9. A point on
        /// an inner support therefore goes to the left span. With spans [4,5], x=4 gives 1.
        /// </summary>
        private static int FindSpanIndex(IList<double> spans, IList<double> starts, double xGlobal)
        {
            int n = spans.Count;

            for (int i = 1; i <= n; i++)
            {
                double s0 = starts[i - 1];
                double s1 = starts[i];

                if (xGlobal >= s0 - 1e-9 && xGlobal <= s1 + 1e-9)
                    return i;
            }

            // Any x outside every span, including a point before the start, falls to the last
            // span. With no spans, the result is 0.
            return n;
        }

        /// <summary>
        /// Cuts a global linear load over [x0,x1] into one row per overlapped span, interpolating
        /// the values at the cut points and converting positions to span-local coordinates. For
        /// example, with spans [4,5], x 2..6 and q 1..3 give beam 1 local 2..4 with q 1..2, and
        /// beam 2 local 0..2 with q 2..3. This needs x0 &lt; x1 and starts taken from
        /// BuildSpanStarts.
        /// </summary>
        private void SplitGlobalLinearDistIntoSpans(
    IList<double> spans,
    IList<double> starts,
    double x0,
    double x1,
    double q0,
    double q1,
    string baseType,
    List<DistLoadInput> outRows)
        {
            double L = x1 - x0;
            if (L <= 1e-12)
                return;

            for (int i = 1; i <= spans.Count; ++i)
            {
                double sStart = starts[i - 1];
                double sEnd = starts[i];

                // The overlap of the load with the current span. Spans it does not reach are
                // skipped by the check below.
                double a = Math.Max(sStart, x0);
                double b = Math.Min(sEnd, x1);

                if (b <= a + 1e-9)
                    continue;

                // The fractions are taken along the whole global segment, so the load stays one
                // straight line across span boundaries.
                double t0 = (a - x0) / L;
                double t1 = (b - x0) / L;

                double qa = q0 + (q1 - q0) * t0;
                double qb = q0 + (q1 - q0) * t1;

                double localStart = a - sStart;
                double localEnd = b - sStart;

                // Clamping keeps rounding from pushing the local ends outside 0..span length.
                localStart = ClampL(localStart, 0.0, spans[i - 1]);
                localEnd = ClampL(localEnd, 0.0, spans[i - 1]);

                if (localEnd <= localStart + 1e-9)
                    continue;

                outRows.Add(new DistLoadInput
                {
                    Beam = i,
                    XStart = localStart,
                    XEnd = localEnd,
                    QStart = qa,
                    QEnd = qb,
                    Type = baseType,
                    CaseKey = BuildSpanKeyPreferActiveCase(baseType, i),
                    Origin = LoadOrigin.AutoGeneratedFloor
                });
            }
        }

        /// <summary>
        /// Allows 0.1% of the larger magnitude (using at least 1), and never less than
        /// HingeMinClearance_m. For example, values 50 and 49.98 are compared with max(0.05, that
        /// constant).
        /// </summary>
        private static double GetLoadMergeTolerance(double a, double b)
        {
            double scale = Math.Max(
                1.0,
                Math.Max(Math.Abs(a), Math.Abs(b)));

            return Math.Max(
                MainWindow.HingeMinClearance_m,
                1e-3 * scale);
        }

        /// <summary>
        /// Compares beam, type and case key with ordinal case-insensitive matching on the raw
        /// strings. No trimming or normalizing is done, and two null strings count as equal.
        /// </summary>
        private static bool SameDistLoadFamily(DistLoadInput a, DistLoadInput b)
        {
            if (a == null || b == null)
                return false;

            if (a.Beam != b.Beam)
                return false;

            if (!string.Equals(a.Type, b.Type, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.Equals(a.CaseKey, b.CaseKey, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Straight-line value at x through (x0,q0) and (x1,q1), extending past the ends as well. A
        /// zero-length base returns q0.
        /// </summary>
        private static double EvalLinearBetween(double x0, double q0, double x1, double q1, double x)
        {
            double L = x1 - x0;
            if (Math.Abs(L) <= 1e-12)
                return q0;

            double t = (x - x0) / L;
            return q0 + (q1 - q0) * t;
        }

        /// <summary>
        /// True when next can join the run as part of one straight load. It must match the family
        /// of the first row, continue without a gap or jump after the last row, and every existing
        /// end point must lie on the line from the run's start to next's end, within
        /// GetLoadMergeTolerance. For example, a run 0..1 with q 0..1 accepts 1..2 with q 1..2, but
        /// rejects 1..2 with q 1..3.
        /// </summary>
        private static bool CanExtendLinearRun(List<DistLoadInput> run, DistLoadInput next)
        {
            if (run == null || run.Count == 0 || next == null)
                return false;

            DistLoadInput first = run[0];
            DistLoadInput last = run[run.Count - 1];

            if (!SameDistLoadFamily(first, next))
                return false;

            // połączenie musi być ciągłe przestrzennie
            if (Math.Abs(last.XEnd - next.XStart) > 1e-6)
                return false;

            // wartość na styku też musi się zgadzać
            if (Math.Abs(last.QEnd - next.QStart) > GetLoadMergeTolerance(last.QEnd, next.QStart))
                return false;

            // The candidate line is anchored at the run's first start and at next's end.
            double x0 = first.XStart;
            double q0 = first.QStart;
            double x1 = next.XEnd;
            double q1 = next.QEnd;

            if (Math.Abs(x1 - x0) <= 1e-12)
                return false;

            // sprawdź wszystkie poprzednie segmenty względem wspólnej prostej
            for (int i = 0; i < run.Count; i++)
            {
                var r = run[i];

                // Each row's end must lie on the candidate line. This also tests inner joints,
                // where rows may have drifted within tolerance.
                double qEval = EvalLinearBetween(x0, q0, x1, q1, r.XEnd);
                if (Math.Abs(qEval - r.QEnd) > GetLoadMergeTolerance(qEval, r.QEnd))
                    return false;

                // The first row's start is the line's own anchor, so only later rows need their
                // starts checked.
                if (i > 0)
                {
                    double qStartEval = EvalLinearBetween(x0, q0, x1, q1, r.XStart);
                    if (Math.Abs(qStartEval - r.QStart) > GetLoadMergeTolerance(qStartEval, r.QStart))
                        return false;
                }
            }

            // i sprawdź nowy segment
            {
                // The new row's end is the other anchor, so only its start needs checking.
                double qStartEval = EvalLinearBetween(x0, q0, x1, q1, next.XStart);
                if (Math.Abs(qStartEval - next.QStart) > GetLoadMergeTolerance(qStartEval, next.QStart))
                    return false;
            }

            return true;
        }
    }
}
