/*
 * Computes section properties from a SectionDefinition: contour edges stored as JSON arrays are
 * parsed into line and arc segments, greedily stitched end to end into chains, tessellated into
 * polygons, and integrated with Green's-theorem formulas into area, centroid, inertia and elastic
 * and plastic moduli. When no polygon loop survives, ParametricSectionMath is tried; if that also
 * fails, or anything throws, a zero-area record with method "Unavailable" is returned. One
 * warnings list per call is passed through every stage and ends up on the returned record. Holes
 * are handled by forcing each loop's signed area to the contour's material sign, so their moments
 * subtract.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ZennoDor.SectionLibrary
{
    /// <summary>
    /// Defaults: 2° maximum arc step, 0.01 mm maximum chord deviation, 0.02 mm endpoint matching
    /// distance, 4096 points per arc.
    /// </summary>
    public sealed class SectionPropertyCalculatorOptions
    {
        public double MaximumArcStepRadians { get; set; } = 2d * Math.PI / 180d;
        public double MaximumArcChordErrorMm { get; set; } = 0.010d;
        public double EdgeStitchToleranceMm { get; set; } = 0.020d;
        /// <summary>
        /// Applied after the step calculation, so reaching the cap lets the actual chord error
        /// exceed MaximumArcChordErrorMm.
        /// </summary>
        public int MaximumArcSegments { get; set; } = 4096;
    }

    public sealed class SectionPropertyCalculator
    {
        public const string CalculatorVersion = "ZennoDor.SectionPropertiesOffline/2.0.0";
        private readonly SectionPropertyCalculatorOptions _options;

        public SectionPropertyCalculator() : this(new SectionPropertyCalculatorOptions()) { }
        public SectionPropertyCalculator(SectionPropertyCalculatorOptions options) { _options = options ?? new SectionPropertyCalculatorOptions(); }

        /// <summary>
        /// The hash is computed outside the try block, so an exception from SectionGeometryHash
        /// reaches the caller instead of yielding an invalid record. Contours take precedence over
        /// parametric dimensions whenever at least one loop is built.
        /// </summary>
        public SectionProperties Calculate(SectionDefinition section)
        {
            if (section == null) throw new ArgumentNullException("section");
            string hash = SectionGeometryHash.Compute(section);
            List<string> warnings = new List<string>();
            try
            {
                List<PolygonLoop> loops = CompactGeometryBuilder.BuildLoops(section, _options, warnings);
                SectionProperties result;
                if (loops.Count > 0)
                {
                    result = PolygonSectionMath.Calculate(loops, warnings);
                    result.CalculationMethod = "Exact contours (arc tessellation)";
                    // Called only on the contour path, after integration and after the method
                    // label is set.
                    KnownFamilyPropertySupplement.Apply(section, loops, result, warnings);
                }
                else if (ParametricSectionMath.TryCalculate(section, warnings, out result)) result.CalculationMethod = "Parametric dimensions";
                else return Invalid(section, hash, "No usable contours or supported parametric dimensions were available.", warnings);
                // Warnings receives the same list instance that collected messages during the
                // calculation, possibly empty.
                result.GeometryHash = hash;
                result.CalculatorVersion = CalculatorVersion;
                result.Source = "OfflineCalculated";
                result.Warnings = warnings;
                return result;
            }
            catch (Exception ex)
            {
                warnings.Add(ex.GetType().Name + ": " + ex.Message);
                return Invalid(section, hash, "Section-property calculation failed.", warnings);
            }
        }

        /// <summary>
        /// All numeric members stay at their defaults, so AreaMm2 is 0 and IsValid is false; the
        /// message is appended to the caller's list before it is attached.
        /// </summary>
        private static SectionProperties Invalid(SectionDefinition section, string geometryHash, string message, List<string> warnings)
        {
            if (!string.IsNullOrWhiteSpace(message)) warnings.Add(message);
            return new SectionProperties { CalculationMethod = "Unavailable", CalculatorVersion = CalculatorVersion, GeometryHash = geometryHash, Warnings = warnings ?? new List<string>() };
        }
    }

    internal struct Point2D { public readonly double X, Y; public Point2D(double x, double y) { X=x; Y=y; } }
    /// <summary>
    /// MaterialSign is forced to +1 or -1 (0 becomes +1) and is the sign the loop's area must carry
    /// during integration, -1 for holes.
    /// </summary>
    internal sealed class PolygonLoop { public List<Point2D> Points; public int MaterialSign; public PolygonLoop(List<Point2D> points, int materialSign) { Points=points; MaterialSign=materialSign>=0?1:-1; } }
    /// <summary>
    /// A line uses only P0 and P1; an arc also has Center, Radius and angles in radians, with P0
    /// and P1 holding the points at StartAngle and StartAngle + SweepAngle.
    /// </summary>
    internal sealed class CurveSegment2D
    {
        public CurveKind Kind; public Point2D P0, P1, Center; public double Radius, StartAngle, SweepAngle;
        /// <summary>
        /// A reversed arc starts at the old end angle with the sweep negated, so it covers the same
        /// points in opposite order; start 0, sweep π/2 becomes start π/2, sweep -π/2.
        /// </summary>
        public CurveSegment2D Reverse()
        {
            if (Kind == CurveKind.Line) return new CurveSegment2D { Kind=CurveKind.Line, P0=P1, P1=P0 };
            return new CurveSegment2D { Kind=CurveKind.Arc, Center=Center, Radius=Radius, StartAngle=StartAngle+SweepAngle, SweepAngle=-SweepAngle, P0=P1, P1=P0 };
        }
    }

    internal static class CompactGeometryBuilder
    {
        /// <summary>
        /// Each non-empty contour is handled on its own: readable edges are stitched into one or
        /// more chains, and each chain with at least three distinct points becomes a loop with the
        /// contour's hole sign, so one contour can yield several loops. Unreadable edges are
        /// silently dropped.
        /// </summary>
        public static List<PolygonLoop> BuildLoops(SectionDefinition section, SectionPropertyCalculatorOptions options, List<string> warnings)
        {
            List<PolygonLoop> loops = new List<PolygonLoop>();
            if (section == null || section.Contours == null) return loops;
            for (int ci = 0; ci < section.Contours.Count; ci++)
            {
                CompactContour contour = section.Contours[ci];
                if (contour == null || contour.Edges == null || contour.Edges.Count == 0) continue;
                List<CurveSegment2D> segments = new List<CurveSegment2D>();
                for (int ei = 0; ei < contour.Edges.Count; ei++) { CurveSegment2D segment; if (TryReadSegment(contour.Edges[ei], out segment)) segments.Add(segment); }
                List<List<CurveSegment2D>> stitched = StitchSegments(segments, options.EdgeStitchToleranceMm, warnings, section.Name);
                for (int si = 0; si < stitched.Count; si++)
                {
                    List<Point2D> pts = Tessellate(stitched[si], options);
                    // Collapses points closer than a tenth of the stitch tolerance, 0.002 mm with
                    // defaults.
                    RemoveConsecutiveDuplicates(pts, options.EdgeStitchToleranceMm * 0.1d);
                    if (pts.Count >= 3) loops.Add(new PolygonLoop(pts, contour.Hole ? -1 : 1));
                }
            }
            return loops;
        }

        /// <summary>
        /// Accepts ["L", x0, y0, x1, y1] or ["A", cx, cy, r, start, sweep] with a case-insensitive
        /// tag; extra entries are ignored, a negative radius is taken as positive, and zero-length
        /// lines or zero-radius or zero-sweep arcs are rejected.
        /// </summary>
        private static bool TryReadSegment(JArray edge, out CurveSegment2D segment)
        {
            segment = null;
            if (edge == null || edge.Count == 0) return false;
            string type = Convert.ToString(edge[0], CultureInfo.InvariantCulture);
            if (string.Equals(type, "L", StringComparison.OrdinalIgnoreCase) && edge.Count >= 5)
            {
                Point2D a = new Point2D(Number(edge[1]), Number(edge[2]));
                Point2D b = new Point2D(Number(edge[3]), Number(edge[4]));
                if (Distance(a,b) <= 1e-12) return false;
                segment = new CurveSegment2D { Kind=CurveKind.Line, P0=a, P1=b };
                return true;
            }
            if (string.Equals(type, "A", StringComparison.OrdinalIgnoreCase) && edge.Count >= 6)
            {
                Point2D center = new Point2D(Number(edge[1]), Number(edge[2]));
                double radius = Math.Abs(Number(edge[3]));
                double start = Number(edge[4]);
                double sweep = Number(edge[5]);
                if (radius <= 1e-12 || Math.Abs(sweep) <= 1e-12) return false;
                Point2D p0 = PointOnArc(center, radius, start);
                Point2D p1 = PointOnArc(center, radius, start + sweep);
                segment = new CurveSegment2D { Kind=CurveKind.Arc, Center=center, Radius=radius, StartAngle=start, SweepAngle=sweep, P0=p0, P1=p1 };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Greedy chaining: take the first remaining segment, then keep appending the segment whose
        /// start or end lies nearest the current end within tolerance, reversing it when its end
        /// matched. A chain stops when it returns to its start, when nothing is close enough, or
        /// after input.Count + 5 steps. Unclosed chains are kept with a warning, since the polygon
        /// integration wraps from the last point to the first anyway.
        /// </summary>
        private static List<List<CurveSegment2D>> StitchSegments(List<CurveSegment2D> input, double tolerance, List<string> warnings, string sectionName)
        {
            List<CurveSegment2D> remaining = new List<CurveSegment2D>(input);
            List<List<CurveSegment2D>> chains = new List<List<CurveSegment2D>>();
            while (remaining.Count > 0)
            {
                CurveSegment2D first = remaining[0]; remaining.RemoveAt(0);
                List<CurveSegment2D> chain = new List<CurveSegment2D> { first };
                Point2D startTarget = first.P0;
                Point2D end = first.P1;
                int guard = input.Count + 5;
                while (remaining.Count > 0 && guard-- > 0)
                {
                    if (Near(end, startTarget, tolerance)) break;
                    int bestIndex = -1; bool reverse = false; double best = double.MaxValue;
                    for (int i = 0; i < remaining.Count; i++)
                    {
                        double d0 = Distance(end, remaining[i].P0);
                        // Strict < keeps the first candidate on ties; a P1 match replaces a P0
                        // match only when strictly closer.
                        if (d0 <= tolerance && d0 < best) { best=d0; bestIndex=i; reverse=false; }
                        double d1 = Distance(end, remaining[i].P1);
                        if (d1 <= tolerance && d1 < best) { best=d1; bestIndex=i; reverse=true; }
                    }
                    if (bestIndex < 0) break;
                    CurveSegment2D next = remaining[bestIndex]; remaining.RemoveAt(bestIndex);
                    if (reverse) next = next.Reverse();
                    chain.Add(next); end = next.P1;
                }
                if (!Near(end, startTarget, tolerance)) warnings.Add("Contour in '" + (sectionName ?? "section") + "' was not exactly closed; the final gap was closed numerically (" + Distance(end,startTarget).ToString("G6", CultureInfo.InvariantCulture) + " mm).");
                chains.Add(chain);
            }
            return chains;
        }

        /// <summary>
        /// Begins with the first segment's P0 and appends only each segment's end side, relying on
        /// stitching to make every segment start where the previous one ended. Arcs add count
        /// points at equal angle steps, excluding their start. A last point within 1e-8 of the
        /// first is dropped because closure is implicit.
        /// </summary>
        private static List<Point2D> Tessellate(List<CurveSegment2D> segments, SectionPropertyCalculatorOptions options)
        {
            List<Point2D> result = new List<Point2D>();
            if (segments == null || segments.Count == 0) return result;
            result.Add(segments[0].P0);
            for (int si = 0; si < segments.Count; si++)
            {
                CurveSegment2D segment = segments[si];
                if (segment.Kind == CurveKind.Line) result.Add(segment.P1);
                else
                {
                    int count = ArcSegmentCount(segment.Radius, segment.SweepAngle, options);
                    for (int s = 1; s <= count; s++)
                    {
                        double angle = segment.StartAngle + segment.SweepAngle * ((double)s / count);
                        result.Add(PointOnArc(segment.Center, segment.Radius, angle));
                    }
                }
            }
            if (result.Count > 1 && Near(result[0], result[result.Count-1], 1e-8)) result.RemoveAt(result.Count-1);
            return result;
        }

        /// <summary>
        /// The step is the smaller of MaximumArcStepRadians and 2·acos(1 − tol/r), the angle whose
        /// chord deviates from the arc by tol. With defaults, r = 100 mm gives 2·acos(0.9999) ≈
        /// 0.0283 rad, below 2° (0.0349 rad), so a 1.5708 rad quarter circle needs ceil(55.5) = 56
        /// segments; r = 10 mm gives ≈ 0.0894 rad, so the 2° limit governs.
        /// </summary>
        private static int ArcSegmentCount(double radius, double sweep, SectionPropertyCalculatorOptions options)
        {
            // A near-zero or negative configured step falls back to 2° so the division below stays
            // finite.
            double step = options.MaximumArcStepRadians; if (step <= 1e-8) step = 2d * Math.PI / 180d;
            double tol = options.MaximumArcChordErrorMm;
            // When r ≤ tol the formula would allow steps of π or more, so only the angle limit is
            // used.
            if (tol > 0d && radius > tol)
            {
                double cos = 1d - tol / radius; if (cos < -1d) cos=-1d; if (cos>1d) cos=1d;
                double dtheta = 2d * Math.Acos(cos);
                if (dtheta > 1e-8) step = Math.Min(step, dtheta);
            }
            int n = (int)Math.Ceiling(Math.Abs(sweep) / step);
            if (n < 1) n=1; if (n > options.MaximumArcSegments) n=options.MaximumArcSegments;
            return n;
        }

        /// <summary>
        /// Walks backwards so removals do not shift indices still to be visited; the closing-point
        /// check keeps at least two points.
        /// </summary>
        private static void RemoveConsecutiveDuplicates(List<Point2D> points, double tolerance)
        {
            if (points == null || points.Count < 2) return;
            for (int i = points.Count-1; i>0; i--) if (Near(points[i], points[i-1], tolerance)) points.RemoveAt(i);
            if (points.Count > 2 && Near(points[0], points[points.Count-1], tolerance)) points.RemoveAt(points.Count-1);
        }

        private static Point2D PointOnArc(Point2D center, double radius, double angle) { return new Point2D(center.X + radius*Math.Cos(angle), center.Y + radius*Math.Sin(angle)); }
        /// <summary>
        /// A missing token reads as 0; numeric strings convert with invariant culture, and a
        /// non-scalar token throws, which Calculate turns into an invalid result.
        /// </summary>
        private static double Number(JToken token) { return token == null ? 0d : Convert.ToDouble(((JValue)token).Value, CultureInfo.InvariantCulture); }
        internal static bool Near(Point2D a, Point2D b, double tolerance) { return Distance(a,b) <= tolerance; }
        internal static double Distance(Point2D a, Point2D b) { double dx=a.X-b.X, dy=a.Y-b.Y; return Math.Sqrt(dx*dx+dy*dy); }
    }

    /// <summary>
    /// Integrals about the origin: area, ∫x dA, ∫y dA, ∫y² dA (SecondAboutX), ∫x² dA (SecondAboutY)
    /// and ∫xy dA; Add sums field by field so loops and clipped pieces combine by superposition.
    /// </summary>
    internal struct RawMoments
    {
        public double Area, FirstX, FirstY, SecondAboutX, SecondAboutY, ProductXY;
        public void Add(RawMoments other) { Area+=other.Area; FirstX+=other.FirstX; FirstY+=other.FirstY; SecondAboutX+=other.SecondAboutX; SecondAboutY+=other.SecondAboutY; ProductXY+=other.ProductXY; }
    }

    internal static class PolygonSectionMath
    {
        /// <summary>
        /// Sums origin-based moments of all loops and shifts them to the centroid by the
        /// parallel-axis rule: a 100 × 200 rectangle at the origin has ∫y² dA = 100·200³/3 ≈
        /// 2.667e8 and yc = 100, so Iy = 2.667e8 − 20000·100² ≈ 6.667e7 = bh³/12. Bounds include
        /// hole points. An area of at most 1e-9 throws, which Calculate turns into an invalid
        /// result.
        /// </summary>
        public static SectionProperties Calculate(List<PolygonLoop> loops, List<string> warnings)
        {
            if (loops == null || loops.Count == 0) throw new InvalidOperationException("No polygon loops were supplied.");
            RawMoments total = new RawMoments();
            double minX=double.PositiveInfinity, maxX=double.NegativeInfinity, minY=double.PositiveInfinity, maxY=double.NegativeInfinity;
            for (int i = 0; i < loops.Count; i++)
            {
                PolygonLoop loop = loops[i]; if (loop == null || loop.Points == null || loop.Points.Count < 3) continue;
                RawMoments raw = ComputeLoopMoments(loop.Points, loop.MaterialSign); total.Add(raw);
                for (int j=0;j<loop.Points.Count;j++) { Point2D p=loop.Points[j]; if(p.X<minX)minX=p.X; if(p.X>maxX)maxX=p.X; if(p.Y<minY)minY=p.Y; if(p.Y>maxY)maxY=p.Y; }
            }
            if (total.Area <= 1e-9) throw new InvalidOperationException("Calculated section area is zero or negative.");
            double xc = total.FirstX/total.Area, yc=total.FirstY/total.Area;
            double iy = total.SecondAboutX - total.Area*yc*yc;
            double iz = total.SecondAboutY - total.Area*xc*xc;
            double iyz = total.ProductXY - total.Area*xc*yc;
            iy=ClampSmallNegative(iy); iz=ClampSmallNegative(iz);
            double maxAboutY=maxY-yc, minAboutY=yc-minY, maxAboutX=maxX-xc, minAboutX=xc-minX;
            // Each elastic modulus divides by the larger centroid-to-extreme-fibre distance; for
            // the rectangle above, wy = 6.667e7 / 100 ≈ 6.667e5.
            double wy=iy/Math.Max(maxAboutY,minAboutY), wz=iz/Math.Max(maxAboutX,minAboutX);
            double? wpy = CalculatePlasticModulus(loops, false, minY, maxY, total.Area, total.FirstY, warnings);
            double? wpz = CalculatePlasticModulus(loops, true, minX, maxX, total.Area, total.FirstX, warnings);
            return new SectionProperties { AreaMm2=total.Area, CentroidXmm=xc, CentroidYmm=yc, IyMm4=iy, IzMm4=iz, IyzMm4=iyz, WyMm3=wy, WzMm3=wz, WpyMm3=wpy, WpzMm3=wpz, MinXmm=minX, MaxXmm=maxX, MinYmm=minY, MaxYmm=maxY };
        }

        /// <summary>
        /// Forces the loop's area sign to desiredSign whatever its winding: a clockwise outer loop
        /// (natural -1, desired +1) is scaled by -1, as is a counter-clockwise hole, and every
        /// moment is scaled with the area. Degenerate loops contribute nothing.
        /// </summary>
        private static RawMoments ComputeLoopMoments(List<Point2D> points, int desiredSign)
        {
            RawMoments raw=ComputeRaw(points);
            if (Math.Abs(raw.Area) <= 1e-12) return new RawMoments();
            int natural=raw.Area>=0?1:-1; double scale=(double)desiredSign/natural;
            raw.Area*=scale; raw.FirstX*=scale; raw.FirstY*=scale; raw.SecondAboutX*=scale; raw.SecondAboutY*=scale; raw.ProductXY*=scale;
            return raw;
        }
        /// <summary>
        /// Green's theorem over the closed polygon, wrapping last to first via (i + 1) % n; all
        /// sums are positive for counter-clockwise winding.
        /// </summary>
        private static RawMoments ComputeRaw(List<Point2D> points)
        {
            RawMoments raw=new RawMoments(); int n=points.Count;
            for(int i=0;i<n;i++) { Point2D p0=points[i], p1=points[(i+1)%n]; double cross=p0.X*p1.Y-p1.X*p0.Y;
                raw.Area+=0.5*cross; raw.FirstX+=(p0.X+p1.X)*cross/6d; raw.FirstY+=(p0.Y+p1.Y)*cross/6d;
                raw.SecondAboutX+=(p0.Y*p0.Y+p0.Y*p1.Y+p1.Y*p1.Y)*cross/12d;
                raw.SecondAboutY+=(p0.X*p0.X+p0.X*p1.X+p1.X*p1.X)*cross/12d;
                raw.ProductXY+=(2d*p0.X*p0.Y+p0.X*p1.Y+p1.X*p0.Y+2d*p1.X*p1.Y)*cross/24d;
            }
            return raw;
        }

        /// <summary>
        /// Bisects for the cut leaving half the area on the side with coordinate ≤ cut; 80 halvings
        /// go below double precision. The modulus is ∫|c − cut| dA = (cut·A1 − S1) + (S2 − cut·A2).
        /// For the rectangle above along y: cut = 100, A1 = 10000, S1 = 5e5, S2 = 1.5e6, giving 5e5
        /// + 5e5 = 1e6 = bh²/4. A degenerate extent or area gives null; a non-positive or
        /// non-finite result warns and gives null.
        /// </summary>
        private static double? CalculatePlasticModulus(List<PolygonLoop> loops, bool useXCoordinate, double minimum, double maximum, double totalArea, double totalFirstMoment, List<string> warnings)
        {
            if (maximum - minimum <= 1e-9 || totalArea <= 1e-9) return null;
            double halfArea = 0.5*totalArea;
            double low=minimum, high=maximum;
            for (int it=0; it<80; it++)
            {
                double cut=0.5*(low+high);
                RawMoments part=ComputeClippedMoments(loops,useXCoordinate,cut);
                if (part.Area < halfArea) low=cut; else high=cut;
            }
            double halfCut=0.5*(low+high);
            RawMoments first=ComputeClippedMoments(loops,useXCoordinate,halfCut);
            double firstComponent=useXCoordinate?first.FirstX:first.FirstY;
            double remainingArea=totalArea-first.Area;
            double remainingFirst=totalFirstMoment-firstComponent;
            double plastic=(halfCut*first.Area-firstComponent)+(remainingFirst-halfCut*remainingArea);
            if (plastic <= 0d || double.IsNaN(plastic) || double.IsInfinity(plastic)) { warnings.Add("Plastic modulus could not be calculated reliably."); return null; }
            return plastic;
        }
        /// <summary>
        /// Each loop is clipped separately and keeps its material sign, so holes reduce the clipped
        /// area as they reduce the total.
        /// </summary>
        private static RawMoments ComputeClippedMoments(List<PolygonLoop> loops, bool useXCoordinate, double cut)
        {
            RawMoments total=new RawMoments();
            for(int i=0;i<loops.Count;i++) {
                PolygonLoop loop=loops[i];
                List<Point2D> clipped=ClipLessOrEqual(loop.Points,useXCoordinate,cut);
                if (clipped.Count>=3) total.Add(ComputeLoopMoments(clipped,loop.MaterialSign));
            }
            return total;
        }
        /// <summary>
        /// Single-plane Sutherland–Hodgman clip keeping coordinate ≤ cut with 1e-10 slack: inside
        /// vertices are kept and crossing edges add their intersection point. A non-convex loop may
        /// come out with zero-width bridges along the cut, which add no area.
        /// </summary>
        private static List<Point2D> ClipLessOrEqual(List<Point2D> polygon, bool useXCoordinate, double cut)
        {
            List<Point2D> output=new List<Point2D>(); if (polygon==null||polygon.Count<3) return output;
            Point2D previous=polygon[polygon.Count-1]; bool previousInside=Coordinate(previous,useXCoordinate)<=cut+1e-10;
            for(int i=0;i<polygon.Count;i++) {
                Point2D current=polygon[i]; bool currentInside=Coordinate(current,useXCoordinate)<=cut+1e-10;
                if (currentInside) { if (!previousInside) output.Add(Intersection(previous,current,useXCoordinate,cut)); output.Add(current); }
                else if (previousInside) output.Add(Intersection(previous,current,useXCoordinate,cut));
                previous=current; previousInside=currentInside;
            }
            return output;
        }
        /// <summary>
        /// t is clamped to [0, 1]; an edge parallel to the cut returns a.
        /// </summary>
        private static Point2D Intersection(Point2D a, Point2D b, bool useXCoordinate, double cut)
        {
            double ca=Coordinate(a,useXCoordinate), cb=Coordinate(b,useXCoordinate);
            double denom=cb-ca; double t=Math.Abs(denom)<=1e-18?0d:(cut-ca)/denom; if(t<0d)t=0d; if(t>1d)t=1d;
            return new Point2D(a.X+(b.X-a.X)*t,a.Y+(b.Y-a.Y)*t);
        }
        private static double Coordinate(Point2D p, bool useXCoordinate) { return useXCoordinate?p.X:p.Y; }
        private static double ClampSmallNegative(double value) { return value < 0d && value > -1e-7 ? 0d : value; }
        /// <summary>
        /// A null loop leaves the bounds at +∞ and −∞.
        /// </summary>
        internal static void GetBounds(PolygonLoop loop, out double minX, out double maxX, out double minY, out double maxY)
        {
            minX=double.PositiveInfinity; maxX=double.NegativeInfinity; minY=double.PositiveInfinity; maxY=double.NegativeInfinity;
            if(loop==null||loop.Points==null) return;
            for(int i=0;i<loop.Points.Count;i++){ Point2D p=loop.Points[i]; if(p.X<minX)minX=p.X; if(p.X>maxX)maxX=p.X; if(p.Y<minY)minY=p.Y; if(p.Y>maxY)maxY=p.Y; }
        }
        /// <summary>
        /// Absolute area regardless of winding; 0 for null or fewer than three points.
        /// </summary>
        internal static double SignedAreaMagnitude(PolygonLoop loop) { return loop==null || loop.Points==null || loop.Points.Count<3 ? 0d : Math.Abs(ComputeRaw(loop.Points).Area); }
    }
}
