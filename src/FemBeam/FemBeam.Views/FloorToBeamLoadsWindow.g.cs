namespace FemBeam.Views {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using System.Windows.Shapes;
    
    
    /// <summary>
    /// FloorToBeamLoadsWindow
    /// </summary>
    public partial class FloorToBeamLoadsWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        private bool IsValidAreaLoad(FemBeam.FloorLoads.FloorAreaLoadModel load, out string error)
        {
            error = null;
            if (load == null)
            {
                error = "Area load is null.";
                return false;
            }
            if (load.Polygon == null || load.Polygon.Count < 3)
            {
                error = "Area load polygon must have at least 3 points.";
                return false;
            }
            if (Math.Abs(SignedArea2(load.Polygon)) < LineLoadSymbolZeroTolerance)
            {
                error = "Area load polygon has zero area.";
                return false;
            }
            if (!IsSimplePolygon(load.Polygon))
            {
                error = "Area load polygon is self-intersecting.";
                return false;
            }
            if (!IsPointInPolygon(load.Polygon, load.PlaneP1.Position))
            {
                error = "Plane point P1 must lie inside the area polygon.";
                return false;
            }
            if (!IsPointInPolygon(load.Polygon, load.PlaneP2.Position))
            {
                error = "Plane point P2 must lie inside the area polygon.";
                return false;
            }
            if (!IsPointInPolygon(load.Polygon, load.PlaneP3.Position))
            {
                error = "Plane point P3 must lie inside the area polygon.";
                return false;
            }

            ScalarPlane2D gPlane;
            ScalarPlane2D qPlane;
            ScalarPlane2D sPlane;
            if (!TryBuildAreaLoadPlanes(load, out gPlane, out qPlane, out sPlane))
            {
                error = "Plane points P1, P2, P3 must not be collinear.";
                return false;
            }

            return true;
        }
        private bool IsValidAreaPolygon(
    AreaLoadVm area,
    IList<Point> poly)
        {
            if (area == null || poly == null || poly.Count < 3)
                return false;

            if (Math.Abs(SignedArea2(poly)) < LineLoadSymbolZeroTolerance)
                return false;

            if (!IsSimplePolygon(poly))
                return false;

            List<AreaSlabClipPart> parts;
            FemBeam.FloorLoads.FloorSide side;
            string err;
            if (!TryResolveAreaPolygonHosts(poly, out parts, out side, out err))
                return false;

            return true;
        }

        private SlabSetVm FindSlabContainingPolygon(IList<Point> poly)
        {
            if (_vm == null || poly == null || poly.Count < 3)
                return null;

            for (int i = 0; i < _vm.Slabs.Count; i++)
            {
                SlabSetVm slab = _vm.Slabs[i];
                if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
                    continue;

                bool allInside = true;
                for (int j = 0; j < poly.Count; j++)
                {
                    if (!IsPointInPolygon(slab.Poly.ToList(), poly[j]))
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

        private bool TryResolveAreaLoadHosts(
    AreaLoadVm area,
    out List<AreaSlabClipPart> parts,
    out FemBeam.FloorLoads.FloorSide side,
    out string error)
        {
            parts = new List<AreaSlabClipPart>();
            side = FemBeam.FloorLoads.FloorSide.Left;
            error = null;

            if (area == null)
            {
                error = "Area load is null.";
                return false;
            }

            return TryResolveAreaPolygonHosts(area.Polygon, out parts, out side, out error);
        }
        private bool TryResolveAreaPolygonHosts(
    IList<Point> poly,
    out List<AreaSlabClipPart> parts,
    out FemBeam.FloorLoads.FloorSide side,
    out string error)
        {
            parts = new List<AreaSlabClipPart>();
            side = FemBeam.FloorLoads.FloorSide.Left;
            error = null;

            if (_vm == null || _vm.Slabs == null || poly == null || poly.Count < 3)
            {
                error = "No slabs available.";
                return false;
            }

            double areaTarget = 0.5 * Math.Abs(SignedArea2(poly));
            if (areaTarget <= LineLoadSymbolZeroTolerance)
            {
                error = "Area polygon has zero area.";
                return false;
            }

            FemBeam.FloorLoads.FloorSide? chosenSide = null;
            double coveredArea = 0.0;

            for (int i = 0; i < _vm.Slabs.Count; i++)
            {
                SlabSetVm slab = _vm.Slabs[i];
                if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
                    continue;

                List<Point> part = ClipPolygonByConvexPolygon(poly, slab.Poly);
                double partArea = 0.5 * Math.Abs(SignedArea2(part));

                if (partArea <= 1e-8)
                    continue;

                if (!chosenSide.HasValue)
                    chosenSide = slab.Side;
                else if (chosenSide.Value != slab.Side)
                {
                    error = "Area load cannot cross from left side to right side.";
                    return false;
                }

                parts.Add(new AreaSlabClipPart
                {
                    Slab = slab,
                    Polygon = part
                });

                coveredArea += partArea;
            }

            if (parts.Count == 0)
            {
                error = "Area load must lie inside one or more slabs.";
                return false;
            }

            double tol = Math.Max(1e-4, areaTarget * 1e-3);
            if (Math.Abs(coveredArea - areaTarget) > tol)
            {
                error = "Area load polygon is not fully covered by slabs.";
                return false;
            }

            side = chosenSide.Value;
            return true;
        }
        private static List<Point> ClipPolygonByConvexPolygon(
    IList<Point> subjectPoly,
    IList<Point> clipPoly)
        {
            List<Point> output = ClonePolygonPoints(subjectPoly);
            List<Point> clip = EnsureCounterClockwise(clipPoly);

            if (output.Count < 3 || clip.Count < 3)
                return new List<Point>();

            for (int i = 0; i < clip.Count; i++)
            {
                Point a = clip[i];
                Point b = clip[(i + 1) % clip.Count];
                List<Point> input = output;
                output = new List<Point>();

                if (input.Count == 0)
                    break;

                Point s = input[input.Count - 1];
                bool sInside = IsInsideClipEdge(s, a, b);

                for (int j = 0; j < input.Count; j++)
                {
                    Point e = input[j];
                    bool eInside = IsInsideClipEdge(e, a, b);

                    if (eInside)
                    {
                        if (!sInside)
                        {
                            Point ip;
                            if (TryIntersectLines(s, e, a, b, out ip))
                                output.Add(ip);
                        }
                        output.Add(e);
                    }
                    else if (sInside)
                    {
                        Point ip;
                        if (TryIntersectLines(s, e, a, b, out ip))
                            output.Add(ip);
                    }

                    s = e;
                    sInside = eInside;
                }

                output = CleanupPolygon(output);
            }

            output = CleanupPolygon(output);

            if (output.Count >= 3 && SignedArea2(output) < 0.0)
                output.Reverse();

            return output;
        }

        private static List<Point> ClonePolygonPoints(IList<Point> poly)
        {
            List<Point> result = new List<Point>();
            if (poly == null) return result;

            for (int i = 0; i < poly.Count; i++)
                result.Add(poly[i]);

            return result;
        }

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
            if (poly == null) return result;

            for (int i = 0; i < poly.Count; i++)
            {
                Point p = poly[i];
                if (result.Count == 0 || (result[result.Count - 1] - p).Length > LineLoadSymbolZeroTolerance)
                    result.Add(p);
            }

            while (result.Count >= 2 &&
                   (result[0] - result[result.Count - 1]).Length <= LineLoadSymbolZeroTolerance)
            {
                result.RemoveAt(result.Count - 1);
            }

            if (result.Count < 3)
                return result;

            bool changed = true;
            while (changed && result.Count >= 3)
            {
                changed = false;

                for (int i = 0; i < result.Count; i++)
                {
                    Point prev = result[(i - 1 + result.Count) % result.Count];
                    Point cur = result[i];
                    Point next = result[(i + 1) % result.Count];

                    Vector a = cur - prev;
                    Vector b = next - cur;

                    if (a.Length <= LineLoadSymbolZeroTolerance || b.Length <= LineLoadSymbolZeroTolerance)
                    {
                        result.RemoveAt(i);
                        changed = true;
                        break;
                    }

                    double cross = a.X * b.Y - a.Y * b.X;
                    if (Math.Abs(cross) <= LineLoadSymbolZeroTolerance)
                    {
                        result.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }

            return result;
        }

        private static bool IsInsideClipEdge(Point p, Point a, Point b)
        {
            return (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X) >= -1e-9;
        }

        private static bool TryIntersectLines(
            Point p1, Point p2,
            Point q1, Point q2,
            out Point intersection)
        {
            intersection = default(Point);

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
                p1.Y + t * dy1
            );

            return true;
        }
        private static bool TryBuildAreaLoadPlanes(
    AreaLoadVm load,
    out ScalarPlane2D gPlane,
    out ScalarPlane2D qPlane,
    out ScalarPlane2D sPlane)
        {
            gPlane = null;
            qPlane = null;
            sPlane = null;

            if (load == null) return false;

            if (!TryBuildPlane(
                    load.P1.Position, load.P1.Gk_kNpm2,
                    load.P2.Position, load.P2.Gk_kNpm2,
                    load.P3.Position, load.P3.Gk_kNpm2,
                    out gPlane))
                return false;

            if (!TryBuildPlane(
                    load.P1.Position, load.P1.Qk_kNpm2,
                    load.P2.Position, load.P2.Qk_kNpm2,
                    load.P3.Position, load.P3.Qk_kNpm2,
                    out qPlane))
                return false;

            if (!TryBuildPlane(
                    load.P1.Position, load.P1.Sk_kNpm2,
                    load.P2.Position, load.P2.Sk_kNpm2,
                    load.P3.Position, load.P3.Sk_kNpm2,
                    out sPlane))
                return false;

            return true;
        }

        private static bool TryEvalAreaLoadAtPoint(AreaLoadVm load, double x, double y, out double g, out double q, out double s)
        {
            g = 0;
            q = 0;
            s = 0;

            ScalarPlane2D gPlane;
            ScalarPlane2D qPlane;
            ScalarPlane2D sPlane;
            if (!TryBuildAreaLoadPlanes(load, out gPlane, out qPlane, out sPlane))
                return false;

            g = gPlane.Eval(x, y);
            q = qPlane.Eval(x, y);
            s = sPlane.Eval(x, y);
            return true;
        }

        private static bool TryEvalAreaLoadAtPoint(FemBeam.FloorLoads.FloorAreaLoadModel load, double x, double y, out double g, out double q, out double s)
        {
            g = 0;
            q = 0;
            s = 0;

            ScalarPlane2D gPlane;
            ScalarPlane2D qPlane;
            ScalarPlane2D sPlane;
            if (!TryBuildAreaLoadPlanes(load, out gPlane, out qPlane, out sPlane))
                return false;

            g = gPlane.Eval(x, y);
            q = qPlane.Eval(x, y);
            s = sPlane.Eval(x, y);
            return true;
        }
        private bool TryTranslateAreaPolygon(
    AreaLoadVm area,
    IList<Point> sourcePoly,
    Vector delta,
    out List<Point> movedPoly)
        {
            movedPoly = null;
            if (area == null || sourcePoly == null || sourcePoly.Count < 3)
                return false;

            List<Point> poly = new List<Point>(sourcePoly.Count);
            for (int i = 0; i < sourcePoly.Count; i++)
            {
                Point p = sourcePoly[i];
                poly.Add(new Point(
                    SnapToStep(Clamp(p.X + delta.X, 0.0, _Ltot), GridStep_m),
                    SnapToStep(p.Y + delta.Y, GridStep_m)));
            }

            if (!IsValidAreaPolygon(area, poly))
                return false;

            movedPoly = poly;
            return true;
        }
        private static Point LerpPoint(Point a, Point b, double t)
        {
            return new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        private static double LerpValue(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        private static double Cross2(Vector a, Vector b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        private static bool TrySegmentSegmentIntersectionParam(
            Point p0, Point p1,
            Point q0, Point q1,
            out double tOnP)
        {
            tOnP = 0.0;

            Vector r = p1 - p0;
            Vector s = q1 - q0;
            Vector qp = q0 - p0;

            double den = Cross2(r, s);
            if (Math.Abs(den) <= 1e-12)
                return false;

            double tP = Cross2(qp, s) / den;
            double uQ = Cross2(qp, r) / den;

            if (tP < -1e-9 || tP > 1.0 + 1e-9) return false;
            if (uQ < -1e-9 || uQ > 1.0 + 1e-9) return false;

            tOnP = tP;
            return true;
        }

        private static bool IsPointOnSegmentWorld(Point p, Point a, Point b, double tol = 1e-6)
        {
            double minX = Math.Min(a.X, b.X) - tol;
            double maxX = Math.Max(a.X, b.X) + tol;
            double minY = Math.Min(a.Y, b.Y) - tol;
            double maxY = Math.Max(a.Y, b.Y) + tol;

            if (p.X < minX || p.X > maxX || p.Y < minY || p.Y > maxY)
                return false;

            Vector ap = p - a;
            Vector ab = b - a;

            double cross = Math.Abs(Cross2(ap, ab));
            if (cross > tol * Math.Max(1.0, ab.Length))
                return false;

            double dot = ap.X * ab.X + ap.Y * ab.Y;
            if (dot < -tol)
                return false;

            double len2 = ab.X * ab.X + ab.Y * ab.Y;
            if (dot > len2 + tol)
                return false;

            return true;
        }
        private static bool IsPointInsideOrOnPolygonWorld(Point p, IList<Point> poly)
        {
            if (poly == null || poly.Count < 3) return false;

            for (int i = 0; i < poly.Count; i++)
            {
                Point a = poly[i];
                Point b = poly[(i + 1) % poly.Count];
                if (IsPointOnSegmentWorld(p, a, b, 1e-6))
                    return true;
            }

            return IsPointInPolygon(poly, p);
        }

        private List<LineSlabClipPart> BuildLineLoadClipPartsForSlab(
    Point start,
    Point end,
    SlabSetVm slab)
        {
            List<LineSlabClipPart> result = new List<LineSlabClipPart>();
            if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
                return result;

            List<double> splitTs = new List<double>();
            splitTs.Add(0.0);
            splitTs.Add(1.0);

            for (int i = 0; i < slab.Poly.Count; i++)
            {
                Point a = slab.Poly[i];
                Point b = slab.Poly[(i + 1) % slab.Poly.Count];

                double tHit;
                if (TrySegmentSegmentIntersectionParam(start, end, a, b, out tHit))
                    splitTs.Add(tHit);
            }

            splitTs = splitTs
                .Select(t => Math.Max(0.0, Math.Min(1.0, t)))
                .OrderBy(t => t)
                .ToList();

            List<double> uniqueTs = new List<double>();
            for (int i = 0; i < splitTs.Count; i++)
            {
                if (uniqueTs.Count == 0 || Math.Abs(splitTs[i] - uniqueTs[uniqueTs.Count - 1]) > 1e-6)
                    uniqueTs.Add(splitTs[i]);
            }

            for (int i = 0; i < uniqueTs.Count - 1; i++)
            {
                double t0 = uniqueTs[i];
                double t1 = uniqueTs[i + 1];

                if (t1 <= t0 + LineLoadSymbolZeroTolerance)
                    continue;

                double tm = 0.5 * (t0 + t1);
                Point mid = LerpPoint(start, end, tm);

                if (!IsPointInsideOrOnPolygonWorld(mid, slab.Poly))
                    continue;

                result.Add(new LineSlabClipPart
                {
                    Slab = slab,
                    Start = LerpPoint(start, end, t0),
                    End = LerpPoint(start, end, t1),
                    T0 = t0,
                    T1 = t1
                });
            }

            return result;
        }

        private bool TryResolveLineLoadHostParts(
            Point start,
            Point end,
            FemBeam.FloorLoads.FloorSide side,
            out List<LineSlabClipPart> parts,
            out string error)
        {
            parts = new List<LineSlabClipPart>();
            error = null;

            Vector lineVec = end - start;
            if (lineVec.Length <= LineLoadSymbolZeroTolerance)
            {
                error = "Line load length is too small.";
                return false;
            }

            var sideSlabs = _vm.Slabs
                .Where(s => s != null && s.Side == side && s.Poly != null && s.Poly.Count >= 3)
                .ToList();

            List<LineSlabClipPart> raw = new List<LineSlabClipPart>();
            for (int i = 0; i < sideSlabs.Count; i++)
            {
                List<LineSlabClipPart> clip = BuildLineLoadClipPartsForSlab(start, end, sideSlabs[i]);
                for (int j = 0; j < clip.Count; j++)
                    raw.Add(clip[j]);
            }

            raw = raw
                .OrderBy(p => p.T0)
                .ThenBy(p => p.T1)
                .ToList();

            if (raw.Count == 0)
            {
                error = "The line load must lie inside one or more slabs on the same side.";
                return false;
            }

            List<LineSlabClipPart> merged = new List<LineSlabClipPart>();
            LineSlabClipPart current = null;

            for (int i = 0; i < raw.Count; i++)
            {
                LineSlabClipPart next = raw[i];

                if (current == null)
                {
                    current = next;
                    continue;
                }

                if (next.T1 <= current.T1 + 1e-6)
                    continue;

                if (next.T0 < current.T1 - 1e-6)
                {
                    error = "Line load overlaps multiple slabs on the same interval.";
                    return false;
                }

                if (object.ReferenceEquals(current.Slab, next.Slab) &&
                    Math.Abs(current.T1 - next.T0) <= 1e-6)
                {
                    current.End = next.End;
                    current.T1 = next.T1;
                }
                else
                {
                    merged.Add(current);
                    current = next;
                }
            }

            if (current != null)
                merged.Add(current);

            if (merged.Count == 0)
            {
                error = "The line load must lie inside one or more slabs on the same side.";
                return false;
            }

            if (merged[0].T0 > 1e-6)
            {
                error = "The line load starts outside slabs.";
                return false;
            }

            for (int i = 0; i < merged.Count - 1; i++)
            {
                if (merged[i + 1].T0 > merged[i].T1 + 1e-6)
                {
                    error = "The line load passes through a gap between slabs.";
                    return false;
                }
            }

            if (merged[merged.Count - 1].T1 < 0.999999)
            {
                error = "The line load ends outside slabs.";
                return false;
            }

            parts = merged;
            return true;
        }
        private static double LerpLineValue(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        private static void AddEquivalentLineSeg(
            List<FemBeam.FloorLoads.GlobalDistSeg> globalDist,
            double x0,
            double x1,
            double q0,
            double q1,
            string type)
        {
            if (globalDist == null) return;
            if (Math.Abs(q0) <= LineLoadSymbolZeroTolerance && Math.Abs(q1) <= LineLoadSymbolZeroTolerance)
                return;

            if (x1 < x0)
            {
                double tmpX = x0;
                x0 = x1;
                x1 = tmpX;

                double tmpQ = q0;
                q0 = q1;
                q1 = tmpQ;
            }

            if (x1 <= x0 + LineLoadSymbolZeroTolerance)
                return;

            globalDist.Add(new FemBeam.FloorLoads.GlobalDistSeg
            {
                X0_m = x0,
                X1_m = x1,
                Q0_kNpm = q0,
                Q1_kNpm = q1,
                Type = type
            });
        }
        private void AppendCollapsedProjectedLinePartEquivalentAsPointLoads(
    LineLoadVm ll,
    LineSlabClipPart part,
    List<FemBeam.FloorLoads.GlobalPointLoad> globalPts)
        {
            if (ll == null || part == null || part.Slab == null || globalPts == null)
                return;

            Vector v = part.End - part.Start;
            double segLen = v.Length;
            if (segLen <= LineLoadSymbolZeroTolerance)
                return;

            // UWAGA:
            // to jest generator równoważnych obciążeń FEM dla odcinka przekolapsowanego do belki,
            // a nie rysowanie grafiki.

            int targetSegsRaw = (int)Math.Ceiling(segLen / GridStep_m);
            int targetSegs = targetSegsRaw;
            if (targetSegs < 4) targetSegs = 4;
            if (targetSegs > LineLoadSymbolMaxSegments) targetSegs = LineLoadSymbolMaxSegments;

            double subLen = segLen / targetSegs;

            double effDistributionFactor = ll.DistributionFactor > 0.0 ? ll.DistributionFactor : 1.0;

            double weightedXNumerator = 0.0;
            double weightedLengthSum = 0.0;

            double sumG = 0.0;
            double sumQ = 0.0;
            double sumS = 0.0;

            for (int i = 0; i < targetSegs; i++)
            {
                double tm = (i + 0.5) / targetSegs;
                double t = part.T0 + (part.T1 - part.T0) * tm;

                double xx = ll.Start.X + (ll.End.X - ll.Start.X) * t;
                double yy = ll.Start.Y + (ll.End.Y - ll.Start.Y) * t;

                double xBeam;
                double factor;
                if (!TryProjectEditorPointLoadToMainBeam(part.Slab, xx, yy, out xBeam, out factor))
                    continue;

                factor *= effDistributionFactor;

                double gSeg = LerpLineValue(ll.GkStart_kN, ll.GkEnd_kN, t);
                double qSeg = LerpLineValue(ll.QkStart_kN, ll.QkEnd_kN, t);
                double sSeg = LerpLineValue(ll.SkStart_kN, ll.SkEnd_kN, t);

                double gEq = gSeg * factor * subLen;
                double qEq = qSeg * factor * subLen;
                double sEq = sSeg * factor * subLen;

                sumG += gEq;
                sumQ += qEq;
                sumS += sEq;

                weightedXNumerator += xBeam * subLen;
                weightedLengthSum += subLen;
            }

            if (weightedLengthSum <= 1e-12)
                return;

            double equivalentX = weightedXNumerator / weightedLengthSum;

            if (Math.Abs(sumG) > LineLoadSymbolZeroTolerance)
            {
                globalPts.Add(new FemBeam.FloorLoads.GlobalPointLoad
                {
                    X_m = equivalentX,
                    P_kN = sumG,
                    Type = "G"
                });
            }

            if (Math.Abs(sumQ) > LineLoadSymbolZeroTolerance)
            {
                globalPts.Add(new FemBeam.FloorLoads.GlobalPointLoad
                {
                    X_m = equivalentX,
                    P_kN = sumQ,
                    Type = "Q"
                });
            }

            if (Math.Abs(sumS) > LineLoadSymbolZeroTolerance)
            {
                globalPts.Add(new FemBeam.FloorLoads.GlobalPointLoad
                {
                    X_m = equivalentX,
                    P_kN = sumS,
                    Type = "S"
                });
            }
        }
    }
}
