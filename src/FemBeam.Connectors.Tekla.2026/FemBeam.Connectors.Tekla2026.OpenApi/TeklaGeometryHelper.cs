/*
 * Static geometry and property helpers that turn Tekla model objects into WPF Point3D/Vector3D
 * values and size estimates for the floor reader. Sizes come either from numbers in the profile
 * string or from the extents between the part solid's minimum and maximum points. These extents
 * are sorted so that the smallest significant one is the thickness, the middle one the width and
 * the largest the length. Depth from a beam axis is measured by crossing the part solid with long
 * horizontal lines at sampled stations and keeping the farthest hit on the requested side. Most
 * helpers return zero, empty strings, defaults or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Tekla.Structures.Model;
using Tekla.Structures.Geometry3d;

namespace FemBeam.Connectors.Tekla2026.OpenApi
{
    internal static class TeklaGeometryHelper
    {
        /// <summary>
        /// A null point becomes the origin. Callers that must tell a missing point apart from a
        /// real origin check for null before converting, as TryGetBeamEndpoints does.
        /// </summary>
        public static Point3D ToPoint3D(global::Tekla.Structures.Geometry3d.Point p)
        {
            if (p == null)
                return new Point3D();

            return new Point3D(p.X, p.Y, p.Z);
        }

        public static Vector3D ToVector3D(global::Tekla.Structures.Geometry3d.Vector v)
        {
            if (v == null)
                return new Vector3D();

            return new Vector3D(v.X, v.Y, v.Z);
        }

        /// <summary>
        /// A missing identifier and any exception while reading the ID both produce an empty
        /// string.
        /// </summary>
        public static string GetIdentifierString(ModelObject obj)
        {
            if (obj == null || obj.Identifier == null)
                return string.Empty;

            try
            {
                var id = obj.Identifier.ID;
                return id.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Objects that are not Part give empty name, profile and material. They also fail the
        /// solid-based helpers below, so their size estimates are zero.
        /// </summary>
        public static string GetPartName(ModelObject obj)
        {
            var part = obj as Part;
            if (part == null)
                return string.Empty;

            return part.Name ?? string.Empty;
        }

        public static string GetProfileString(ModelObject obj)
        {
            var part = obj as Part;
            if (part != null && part.Profile != null)
                return part.Profile.ProfileString ?? string.Empty;

            return string.Empty;
        }

        public static string GetMaterialString(ModelObject obj)
        {
            var part = obj as Part;
            if (part != null && part.Material != null)
                return part.Material.MaterialString ?? string.Empty;

            return string.Empty;
        }

        public static bool TryGetBeamEndpoints(Beam beam, out Point3D start, out Point3D end)
        {
            start = new Point3D();
            end = new Point3D();

            if (beam == null)
                return false;

            global::Tekla.Structures.Geometry3d.Point s = beam.StartPoint;
            global::Tekla.Structures.Geometry3d.Point e = beam.EndPoint;

            if (s == null || e == null)
                return false;

            start = ToPoint3D(s);
            end = ToPoint3D(e);
            return true;
        }

        /// <summary>
        /// Builds a right-handed frame whose X axis runs along the beam. Example: a beam along
        /// global X gives z = X×up = (0,-1,0) and y = z×x = (0,0,1), so the local Y axis points up.
        /// Returns false and keeps the global axes when the endpoints are missing or coincide.
        /// </summary>
        public static bool TryBuildBeamAxes(
            Beam beam,
            out Vector3D xAxis,
            out Vector3D yAxis,
            out Vector3D zAxis)
        {
            xAxis = new Vector3D(1.0, 0.0, 0.0);
            yAxis = new Vector3D(0.0, 1.0, 0.0);
            zAxis = new Vector3D(0.0, 0.0, 1.0);

            Point3D s;
            Point3D e;
            if (!TryGetBeamEndpoints(beam, out s, out e))
                return false;

            Vector3D dir = e - s;
            if (dir.Length < 1e-9)
                return false;

            dir.Normalize();
            xAxis = dir;

            Vector3D up = new Vector3D(0.0, 0.0, 1.0);
            // For a nearly vertical beam, the cross product with global Z would almost vanish, so
            // global Y is used as the reference direction instead.
            if (Math.Abs(Vector3D.DotProduct(xAxis, up)) > 0.99)
                up = new Vector3D(0.0, 1.0, 0.0);

            zAxis = Vector3D.CrossProduct(xAxis, up);
            if (zAxis.Length < 1e-9)
                zAxis = new Vector3D(0.0, 0.0, 1.0);
            else
                zAxis.Normalize();

            yAxis = Vector3D.CrossProduct(zAxis, xAxis);
            if (yAxis.Length < 1e-9)
                yAxis = new Vector3D(0.0, 1.0, 0.0);
            else
                yAxis.Normalize();

            return true;
        }

        /// <summary>
        /// Measures against the infinite 3D line through both points. Example: start (0,0,0), end
        /// (10000,0,0), point (3000,400,300) gives station 3000 and distance 500. Coinciding
        /// endpoints return double.MaxValue with station 0.
        /// </summary>
        public static double DistancePointToBeamAxisMm(Point3D beamStart, Point3D beamEnd, Point3D point, out double stationMm)
        {
            stationMm = 0.0;

            Vector3D axis = beamEnd - beamStart;
            if (axis.Length < 1e-9)
                return double.MaxValue;

            axis.Normalize();
            Vector3D v = point - beamStart;
            stationMm = Vector3D.DotProduct(v, axis);

            Point3D projected = beamStart + axis * stationMm;
            return (point - projected).Length;
        }

        public static Point3D MidPoint(Point3D a, Point3D b)
        {
            return new Point3D((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
        }

        /// <summary>
        /// The center is the midpoint of the solid's minimum and maximum points. Any exception from
        /// Tekla returns false with the origin.
        /// </summary>
        public static bool TryGetPartCenter(ModelObject obj, out Point3D center)
        {
            center = new Point3D();

            Part part = obj as Part;
            if (part == null)
                return false;

            try
            {
                var solid = part.GetSolid();
                if (solid == null)
                    return false;

                global::Tekla.Structures.Geometry3d.Point min = solid.MinimumPoint;
                global::Tekla.Structures.Geometry3d.Point max = solid.MaximumPoint;

                if (min == null || max == null)
                    return false;

                center = new Point3D(
                    (min.X + max.X) * 0.5,
                    (min.Y + max.Y) * 0.5,
                    (min.Z + max.Z) * 0.5);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Supplies the extents used by every thickness, width, length and direction estimate
        /// below.
        /// </summary>
        public static bool TryGetPartBoundingBox(ModelObject obj, out Point3D min, out Point3D max)
        {
            min = new Point3D();
            max = new Point3D();

            Part part = obj as Part;
            if (part == null)
                return false;

            try
            {
                var solid = part.GetSolid();
                if (solid == null)
                    return false;

                if (solid.MinimumPoint == null || solid.MaximumPoint == null)
                    return false;

                min = ToPoint3D(solid.MinimumPoint);
                max = ToPoint3D(solid.MaximumPoint);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A usable profile number wins. Otherwise the smallest box extent is taken, e.g. a
        /// 6000×2400×200 box gives 200. Returns 0 when neither works.
        /// </summary>
        public static double EstimateThicknessMm(ModelObject obj)
        {
            string profile = GetProfileString(obj);
            double parsed = TryParseThicknessFromProfile(profile);
            if (parsed > 0.0)
                return parsed;

            Point3D min;
            Point3D max;
            if (TryGetPartBoundingBox(obj, out min, out max))
            {
                double dx = Math.Abs(max.X - min.X);
                double dy = Math.Abs(max.Y - min.Y);
                double dz = Math.Abs(max.Z - min.Z);

                // Extents of 1 mm or less are dropped so a degenerate axis does not pass for the
                // thickness.
                var dims = new List<double> { dx, dy, dz }
                    .Where(x => x > 1.0)
                    .OrderBy(x => x)
                    .ToList();

                if (dims.Count > 0)
                    return dims[0];
            }

            return 0.0;
        }

        /// <summary>
        /// Width is the middle of the extents above 1 mm, e.g. 2400 for a 6000×2400×200 box. Fewer
        /// than two such extents give 0.
        /// </summary>
        public static double EstimateWidthMm(ModelObject obj)
        {
            Point3D min;
            Point3D max;
            if (!TryGetPartBoundingBox(obj, out min, out max))
                return 0.0;

            double dx = Math.Abs(max.X - min.X);
            double dy = Math.Abs(max.Y - min.Y);
            double dz = Math.Abs(max.Z - min.Z);

            var dims = new List<double> { dx, dy, dz }
                .Where(x => x > 1.0)
                .OrderBy(x => x)
                .ToList();

            if (dims.Count < 2)
                return 0.0;

            return dims[1];
        }

        /// <summary>
        /// The largest extent is used with no 1 mm filter, so this is non-zero whenever a box
        /// exists with any extent.
        /// </summary>
        public static double EstimateLengthMm(ModelObject obj)
        {
            Point3D min;
            Point3D max;
            if (!TryGetPartBoundingBox(obj, out min, out max))
                return 0.0;

            double dx = Math.Abs(max.X - min.X);
            double dy = Math.Abs(max.Y - min.Y);
            double dz = Math.Abs(max.Z - min.Z);

            return Math.Max(dx, Math.Max(dy, dz));
        }

        /// <summary>
        /// A Beam uses its start-to-end direction. Other parts use the axis of their largest box
        /// extent, and global X is the last fallback.
        /// </summary>
        public static Vector3D EstimateMainDirection(ModelObject obj)
        {
            Beam beam = obj as Beam;
            if (beam != null)
            {
                Point3D s;
                Point3D e;
                if (TryGetBeamEndpoints(beam, out s, out e))
                {
                    Vector3D d = e - s;
                    if (d.Length > 1e-9)
                    {
                        d.Normalize();
                        return d;
                    }
                }
            }

            Point3D min;
            Point3D max;
            if (TryGetPartBoundingBox(obj, out min, out max))
            {
                double dx = Math.Abs(max.X - min.X);
                double dy = Math.Abs(max.Y - min.Y);
                double dz = Math.Abs(max.Z - min.Z);

                // Ties prefer X, then Y. For example, a 3000×3000×200 box gives X.
                if (dx >= dy && dx >= dz)
                    return new Vector3D(1.0, 0.0, 0.0);
                if (dy >= dx && dy >= dz)
                    return new Vector3D(0.0, 1.0, 0.0);
                return new Vector3D(0.0, 0.0, 1.0);
            }

            return new Vector3D(1.0, 0.0, 0.0);
        }

        /// <summary>
        /// Builds a rectangle centered on the origin, with length along local x and width along
        /// local y, ordered counterclockwise. Example: length 6000 and width 2400 give corners at
        /// ±3000, ±1200. Returns false, leaving the list empty, when either size is zero.
        /// </summary>
        public static bool TryGetSimpleRectLocalContour(ModelObject obj, out List<System.Windows.Point> contourMm)
        {
            contourMm = new List<System.Windows.Point>();

            double width = EstimateWidthMm(obj);
            double length = EstimateLengthMm(obj);
            if (width <= 0.0 || length <= 0.0)
                return false;

            double hx = 0.5 * length;
            double hy = 0.5 * width;

            contourMm.Add(new System.Windows.Point(-hx, -hy));
            contourMm.Add(new System.Windows.Point(hx, -hy));
            contourMm.Add(new System.Windows.Point(hx, hy));
            contourMm.Add(new System.Windows.Point(-hx, hy));

            return true;
        }

        /// <summary>
        /// Takes the last number in the 40–1000 range. Example: "200*2400" yields tokens 200 and
        /// 2400; scanning from the end skips 2400 and returns 200. A profile such as "P30" returns
        /// 0, which makes the caller fall back to the box.
        /// </summary>
        public static double TryParseThicknessFromProfile(string profile)
        {
            profile = (profile ?? string.Empty).Trim().ToUpperInvariant();
            if (profile.Length == 0)
                return 0.0;

            var tokens = ExtractNumbers(profile);
            if (tokens.Count == 0)
                return 0.0;

            for (int i = tokens.Count - 1; i >= 0; i--)
            {
                double t = tokens[i];
                if (t >= 40.0 && t <= 1000.0)
                    return t;
            }

            return 0.0;
        }

        /// <summary>
        /// Splits on any character that is not a digit, dot or comma. Minus signs also split, so
        /// every extracted value is non-negative.
        /// </summary>
        private static List<double> ExtractNumbers(string s)
        {
            var result = new List<double>();
            if (string.IsNullOrWhiteSpace(s))
                return result;

            string token = string.Empty;
            foreach (char ch in s)
            {
                if ((ch >= '0' && ch <= '9') || ch == '.' || ch == ',')
                {
                    token += ch;
                }
                else
                {
                    FlushToken(result, ref token);
                }
            }

            FlushToken(result, ref token);
            return result;
        }

        /// <summary>
        /// Commas become decimal points, so "12,5" gives 12.5. Tokens that do not parse, such as
        /// "1.2.3" or a lone ".", are dropped without error.
        /// </summary>
        private static void FlushToken(List<double> result, ref string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                token = string.Empty;
                return;
            }

            double value;
            if (double.TryParse(token.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                result.Add(value);

            token = string.Empty;
        }

        /// <summary>
        /// Samples the solid 40 mm inside each end of the floor's station range, e.g. stations
        /// 0..6000 give 40 and 5960. Ranges shorter than 80 mm sample both ends at the midpoint.
        /// Stations are clamped to [0, distance between beam endpoints], and both samples must
        /// succeed.
        /// </summary>
        public static bool TryGetBeamRelativeEndDepthsFromSolid(
            ModelObject obj,
            Point3D beamStart,
            Point3D beamEnd,
            double stationStartMm,
            double stationEndMm,
            double zMm,
            bool leftSide,
            out double depthStartMm,
            out double depthEndMm)
        {
            depthStartMm = 0.0;
            depthEndMm = 0.0;

            Part part = obj as Part;
            if (part == null)
                return false;

            Vector3D beamAxis = beamEnd - beamStart;
            beamAxis.Z = 0.0;
            if (beamAxis.Length <= 1e-9)
                return false;
            beamAxis.Normalize();

            Vector3D beamLeft = new Vector3D(-beamAxis.Y, beamAxis.X, 0.0);
            if (beamLeft.Length <= 1e-9)
                return false;
            beamLeft.Normalize();

            double beamLengthMm = (beamEnd - beamStart).Length;
            double startStationMm = stationStartMm + 40.0;
            double endStationMm = stationEndMm - 40.0;

            if (endStationMm < startStationMm)
                startStationMm = endStationMm = 0.5 * (stationStartMm + stationEndMm);

            startStationMm = Math.Max(0.0, Math.Min(beamLengthMm, startStationMm));
            endStationMm = Math.Max(0.0, Math.Min(beamLengthMm, endStationMm));

            double depth1;
            if (!TrySampleSolidDepthRobust(part, beamStart, beamAxis, beamLeft, startStationMm, zMm, leftSide, out depth1))
                return false;

            double depth2;
            if (!TrySampleSolidDepthRobust(part, beamStart, beamAxis, beamLeft, endStationMm, zMm, leftSide, out depth2))
                return false;

            depthStartMm = depth1;
            depthEndMm = depth2;
            return true;
        }

        /// <summary>
        /// Reduces single-point noise by sampling at the station and 20 mm either side, dropping
        /// depths of 1e-6 or less, and taking the element at index Count/2 of the sorted list.
        /// Three samples give the middle one, two give the larger, one gives itself. Example: 2380,
        /// 2400, 2410 gives 2400.
        /// </summary>
        private static bool TrySampleSolidDepthRobust(
            Part part,
            Point3D beamStart,
            Vector3D axis,
            Vector3D left,
            double stationMm,
            double zMm,
            bool leftSide,
            out double depthMm)
        {
            depthMm = 0.0;

            var offsets = new[] { stationMm - 20.0, stationMm, stationMm + 20.0 };
            var samples = new List<double>();

            for (int i = 0; i < offsets.Length; i++)
            {
                double depth;
                if (TrySampleSolidDepthAtStation(part, beamStart, axis, left, offsets[i], zMm, leftSide, out depth))
                {
                    if (depth > 1e-6)
                        samples.Add(depth);
                }
            }

            if (samples.Count == 0)
                return false;

            samples.Sort();
            depthMm = samples[samples.Count / 2];
            return true;
        }

        /// <summary>
        /// Finds the farthest face of the solid on one side of the beam axis at a single station.
        /// </summary>
        private static bool TrySampleSolidDepthAtStation(
            Part part,
            Point3D beamStart,
            Vector3D axis,
            Vector3D left,
            double stationMm,
            double zMm,
            bool leftSide,
            out double depthMm)
        {
            depthMm = 0.0;
            if (part == null)
                return false;

            try
            {
                Solid solid = part.GetSolid();
                if (solid == null)
                    return false;

                // Lifting the axis point to zMm, the floor's center height, makes the line cross
                // the slab at mid-thickness.
                Point3D axisPoint = beamStart + axis * stationMm;
                axisPoint.Z = zMm;

                // Long line across the beam axis to get all solid intersections at this station.
                Point3D p1 = axisPoint - left * 50_000.0;
                Point3D p2 = axisPoint + left * 50_000.0;

                var ls = new global::Tekla.Structures.Geometry3d.LineSegment(
                    new global::Tekla.Structures.Geometry3d.Point(p1.X, p1.Y, p1.Z),
                    new global::Tekla.Structures.Geometry3d.Point(p2.X, p2.Y, p2.Z));

                // Only Point items among the intersection results are used; anything else is
                // skipped in the loop.
                var inters = solid.Intersect(ls);
                if (inters == null)
                    return false;

                var signed = new List<double>();

                foreach (var item in inters)
                {
                    global::Tekla.Structures.Geometry3d.Point q = item as global::Tekla.Structures.Geometry3d.Point;
                    if (q == null) continue;

                    Point3D pp = new Point3D(q.X, q.Y, q.Z);
                    Vector3D v = pp - axisPoint;
                    // A positive coordinate lies left of the beam direction, a negative one to its
                    // right.
                    double signedCoord = Vector3D.DotProduct(v, left);
                    signed.Add(signedCoord);
                }

                if (signed.Count == 0)
                    return false;

                if (leftSide)
                {
                    // Keeps hits on the left or on the axis, within 1e-6, and takes the farthest
                    // one. Example: hits at -300, 150 and 2400 give 2400.
                    double max = signed.Where(x => x >= -1e-6).DefaultIfEmpty(double.NaN).Max();
                    if (double.IsNaN(max))
                        return false;

                    depthMm = Math.Max(0.0, max);
                    return true;
                }
                else
                {
                    // Mirror of the left case: the most negative hit is negated, so a hit at -2400
                    // gives a depth of 2400.
                    double min = signed.Where(x => x <= 1e-6).DefaultIfEmpty(double.NaN).Min();
                    if (double.IsNaN(min))
                        return false;

                    depthMm = Math.Max(0.0, -min);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
