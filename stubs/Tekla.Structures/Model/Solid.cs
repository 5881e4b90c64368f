// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Model.Solid): the solid of a part,
// built from its geometry in the model file as planar faces. MinimumPoint/MaximumPoint bound it in
// global coordinates; Intersect gives the points where a line segment crosses its faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class Solid
    {
        private const double Tolerance = 1e-6;

        private readonly List<Point[]> _faces;

        private Solid(List<Point[]> faces)
        {
            _faces = faces;
            List<Point> corners = faces.SelectMany(x => x).ToList();
            MinimumPoint = corners.Count == 0 ? null : new Point(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z));
            MaximumPoint = corners.Count == 0 ? null : new Point(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z));
        }

        public Point MinimumPoint { get; private set; }

        public Point MaximumPoint { get; private set; }

        public ArrayList Intersect(LineSegment line)
        {
            var hits = new List<KeyValuePair<double, Point>>();
            Point p = line.Point1;
            double[] d = Sub(line.Point2, p);

            foreach (Point[] face in _faces)
            {
                double[] n = Normal(face);
                double denominator = Dot(n, d);
                if (Math.Abs(denominator) < Tolerance)
                    continue;

                double t = Dot(n, Sub(face[0], p)) / denominator;
                if (t < -Tolerance || t > 1.0 + Tolerance)
                    continue;

                var hit = new Point(p.X + t * d[0], p.Y + t * d[1], p.Z + t * d[2]);
                if (Inside(face, n, hit) && !hits.Any(x => Math.Abs(x.Key - t) * Length(d) < 1e-3))
                    hits.Add(new KeyValuePair<double, Point>(t, hit));
            }

            return new ArrayList(hits.OrderBy(x => x.Key).Select(x => x.Value).ToList());
        }

        /// <summary>A straight member: its section (width across, height up) swept from start to end.</summary>
        internal static Solid Box(Point start, Point end, double height, double width)
        {
            // Every beam, and each PolyBeam segment, becomes a rectangular box of the given width
            // and height with flat faces. Tekla's own solid follows the outline of the part's
            // profile, such as the flanges and web of an I-section, so a line can cross faces here
            // that Tekla would not give.
            double[] x = Unit(Sub(end, start));
            double[] up = Math.Abs(x[2]) > 0.99 ? new[] { 0.0, 1.0, 0.0 } : new[] { 0.0, 0.0, 1.0 };
            double[] y = Unit(Cross(up, x));
            double[] z = Cross(x, y);
            double[][] ring =
            {
                Add(Scale(y, -0.5 * width), Scale(z, -0.5 * height)),
                Add(Scale(y, 0.5 * width), Scale(z, -0.5 * height)),
                Add(Scale(y, 0.5 * width), Scale(z, 0.5 * height)),
                Add(Scale(y, -0.5 * width), Scale(z, 0.5 * height))
            };

            return Extrude(ring.Select(r => Offset(start, r)).ToArray(), ring.Select(r => Offset(end, r)).ToArray());
        }

        /// <summary>A plate: its contour (the mid-surface) thickened by half the thickness to each side.</summary>
        internal static Solid Prism(IList<Point> contour, double thickness)
        {
            double[] n = contour.Count < 3 ? new[] { 0.0, 0.0, 1.0 } : Normal(contour.ToArray());
            double[] half = Scale(n, 0.5 * thickness);
            return Extrude(
                contour.Select(c => Offset(c, Scale(half, -1.0))).ToArray(),
                contour.Select(c => Offset(c, half)).ToArray());
        }

        internal static Solid Join(IEnumerable<Solid> solids)
        {
            return new Solid(solids.SelectMany(x => x._faces).ToList());
        }

        private static Solid Extrude(Point[] bottom, Point[] top)
        {
            var faces = new List<Point[]> { bottom, top };
            for (int i = 0; i < bottom.Length; i++)
            {
                int j = (i + 1) % bottom.Length;
                faces.Add(new[] { bottom[i], bottom[j], top[j], top[i] });
            }

            return new Solid(faces);
        }

        /// <summary>Whether a point on the face's plane lies in the face (its edges included).</summary>
        private static bool Inside(Point[] face, double[] n, Point point)
        {
            // Drop the axis the face is most nearly normal to and test in the remaining two.
            int drop = Math.Abs(n[0]) >= Math.Abs(n[1]) && Math.Abs(n[0]) >= Math.Abs(n[2]) ? 0 : Math.Abs(n[1]) >= Math.Abs(n[2]) ? 1 : 2;
            double[] q = Project(point, drop);
            bool inside = false;
            for (int i = 0, j = face.Length - 1; i < face.Length; j = i++)
            {
                double[] a = Project(face[i], drop);
                double[] b = Project(face[j], drop);
                double[] ab = { b[0] - a[0], b[1] - a[1] };
                double lengthSquared = ab[0] * ab[0] + ab[1] * ab[1];
                double s = lengthSquared < Tolerance ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((q[0] - a[0]) * ab[0] + (q[1] - a[1]) * ab[1]) / lengthSquared));
                if (Math.Abs(q[0] - a[0] - s * ab[0]) < 1e-3 && Math.Abs(q[1] - a[1] - s * ab[1]) < 1e-3)
                    return true;

                if ((a[1] > q[1]) != (b[1] > q[1]) && q[0] < a[0] + (q[1] - a[1]) * (b[0] - a[0]) / (b[1] - a[1]))
                    inside = !inside;
            }

            return inside;
        }

        private static double[] Project(Point p, int drop)
        {
            return drop == 0 ? new[] { p.Y, p.Z } : drop == 1 ? new[] { p.X, p.Z } : new[] { p.X, p.Y };
        }

        /// <summary>Unit normal of a planar polygon (Newell's method).</summary>
        private static double[] Normal(Point[] polygon)
        {
            var n = new double[3];
            for (int i = 0; i < polygon.Length; i++)
            {
                Point a = polygon[i];
                Point b = polygon[(i + 1) % polygon.Length];
                n[0] += (a.Y - b.Y) * (a.Z + b.Z);
                n[1] += (a.Z - b.Z) * (a.X + b.X);
                n[2] += (a.X - b.X) * (a.Y + b.Y);
            }

            return Length(n) < Tolerance ? new[] { 0.0, 0.0, 1.0 } : Unit(n);
        }

        private static Point Offset(Point p, double[] v)
        {
            return new Point(p.X + v[0], p.Y + v[1], p.Z + v[2]);
        }

        private static double[] Sub(Point a, Point b)
        {
            return new[] { a.X - b.X, a.Y - b.Y, a.Z - b.Z };
        }

        private static double[] Add(double[] a, double[] b)
        {
            return new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
        }

        private static double[] Scale(double[] a, double s)
        {
            return new[] { a[0] * s, a[1] * s, a[2] * s };
        }

        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        private static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        private static double Length(double[] a)
        {
            return Math.Sqrt(Dot(a, a));
        }

        private static double[] Unit(double[] a)
        {
            double length = Length(a);
            return length < Tolerance ? new[] { 1.0, 0.0, 0.0 } : Scale(a, 1.0 / length);
        }
    }
}
