/*
 * Geometry helpers that build a local cross-section frame for a member axis and measure shell
 * panel corners in it, used to place a member relative to slab panels. ComputeOffsetAxes yields a
 * lateral direction (ey) and a vertical direction (ez). The range helpers project panel corners
 * onto the axis and onto that frame. TryComputeXOnlyFallbackOffsetFromSlabs combines them: it
 * picks the panel segment nearest along the axis and returns the centre of that segment's corner
 * spread as a global offset vector.
 */
using System;
using System.Collections.Generic;
using Geometry = FemDesign.Geometry;
using Materials = FemDesign.Materials;
using IxneLia.Common;
using IxneLia.Shells;
using GenericClasses = FemDesign.GenericClasses;
using Sections = FemDesign.Sections;
using Loads = FemDesign.Loads;
using Calculate = FemDesign.Calculate;
using Results = FemDesign.Results;

namespace IxneLia.FemDesign
{
    public sealed partial class FemDesignExporter : IExporter
    {
        /// <summary>
        /// Plain three-value coordinate holder with no behaviour.
        /// </summary>
        private struct SectionPoint3
        {
            public double X;
            public double Y;
            public double Z;

            public SectionPoint3(double x, double y, double z)
            {
                X = x;
                Y = y;
                Z = z;
            }
        }

        /// <summary>
        /// Pairs two lookups keyed by string id, one for bars and one for nodes.
        /// </summary>
        private struct ExportTopologyBuckets
        {
            public Dictionary<string, ExportBar> barById;
            public Dictionary<string, ExportNode> nodeById;
        }
        private enum SectionProjection
        {
            XY = 0,
            XZ = 1,
            YZ = 2
        }

        /// <summary>
        /// Takes ez as the component of global Z perpendicular to the axis and sets ey = ez × axis,
        /// then recomputes ez = axis × ey so all three are mutually perpendicular. For axis (1,0,0)
        /// this gives ez = (0,0,1) and ey = (0,1,0). For a vertical axis (0,0,1) the Z projection
        /// vanishes and +Y is used, giving ez = (0,1,0) and ey = (1,0,0).
        /// </summary>
        internal static void ComputeOffsetAxes(Geometry.Vector3d axisDir, out Geometry.Vector3d ey, out Geometry.Vector3d ez)
        {
            Geometry.Vector3d axis = Normalize(axisDir);
            // A zero or near-zero direction gives no usable frame, so global X is used instead.
            if (Math.Sqrt(Dot(axis, axis)) <= 1e-12) axis = new Geometry.Vector3d(1, 0, 0);

            // Stable local frame: first try global +Z as web/depth direction and project away
            // the member axis. If that is nearly parallel to the axis, fall back to +Y or +X.
            Geometry.Vector3d up;
            double dot;
            Geometry.Vector3d tmp;

            up = new Geometry.Vector3d(0, 0, 1);
            dot = Dot(up, axis);
            tmp = new Geometry.Vector3d(up.X - axis.X * dot, up.Y - axis.Y * dot, up.Z - axis.Z * dot);
            // The projection length is near zero only when the candidate is nearly parallel to the
            // axis, so the next global direction is tried.
            if (Math.Sqrt(Dot(tmp, tmp)) <= 1e-10)
            {
                up = new Geometry.Vector3d(0, 1, 0);
                dot = Dot(up, axis);
                tmp = new Geometry.Vector3d(up.X - axis.X * dot, up.Y - axis.Y * dot, up.Z - axis.Z * dot);
            }
            if (Math.Sqrt(Dot(tmp, tmp)) <= 1e-10)
            {
                up = new Geometry.Vector3d(1, 0, 0);
                dot = Dot(up, axis);
                tmp = new Geometry.Vector3d(up.X - axis.X * dot, up.Y - axis.Y * dot, up.Z - axis.Z * dot);
            }

            ez = Normalize(tmp);
            ey = Normalize(Cross(ez, axis));
            ez = Normalize(Cross(axis, ey));
        }

        /// <summary>
        /// Dot product of the offset from axisStart with axisDir, giving the position along the
        /// member in lengths of axisDir. It is a true distance when axisDir has unit length.
        /// </summary>
        internal static double LongitudinalCoordinate(ShellPoint3 p, Geometry.Point3d axisStart, Geometry.Vector3d axisDir)
        {
            return (p.X - axisStart.X) * axisDir.X + (p.Y - axisStart.Y) * axisDir.Y + (p.Z - axisStart.Z) * axisDir.Z;
        }

        internal static void UpdateAlongRange(ShellPoint3 p, Geometry.Point3d axisStart, Geometry.Vector3d axisDir, ref double xmin, ref double xmax)
        {
            double x = LongitudinalCoordinate(p, axisStart, axisDir);
            if (x < xmin) xmin = x;
            if (x > xmax) xmax = x;
        }

        internal static void PanelAlongRange(ShellPanel p, Geometry.Point3d axisStart, Geometry.Vector3d axisDir, out double xmin, out double xmax)
        {
            // Starting at the infinities lets the four corners set both bounds. A NaN coordinate
            // never passes the comparisons and leaves an infinite bound, which callers test for.
            xmin = double.PositiveInfinity;
            xmax = double.NegativeInfinity;
            UpdateAlongRange(p.A, axisStart, axisDir, ref xmin, ref xmax);
            UpdateAlongRange(p.B, axisStart, axisDir, ref xmin, ref xmax);
            UpdateAlongRange(p.C, axisStart, axisDir, ref xmin, ref xmax);
            UpdateAlongRange(p.D, axisStart, axisDir, ref xmin, ref xmax);
        }

        internal static void UpdateProjectedRange(ShellPoint3 p, Geometry.Point3d axisStart, Geometry.Vector3d axisDir, Geometry.Vector3d ey, Geometry.Vector3d ez, ref double latMin, ref double latMax, ref double vertMin, ref double vertMax, ref int count)
        {
            double x = LongitudinalCoordinate(p, axisStart, axisDir);
            // The corner's residual from its foot point on the axis, as given by Interp, is split
            // into a lateral part along ey and a vertical part along ez. count tracks how many
            // corners were measured.
            Geometry.Point3d c = Interp(axisStart, axisDir, x);
            double rx = p.X - c.X, ry = p.Y - c.Y, rz = p.Z - c.Z;
            double lat = rx * ey.X + ry * ey.Y + rz * ey.Z;
            double vert = rx * ez.X + ry * ez.Y + rz * ez.Z;
            if (lat < latMin) latMin = lat;
            if (lat > latMax) latMax = lat;
            if (vert < vertMin) vertMin = vert;
            if (vert > vertMax) vertMax = vert;
            count++;
        }

        internal static bool TryComputeXOnlyFallbackOffsetFromSlabs(List<ShellPanel> targetPanels, Geometry.Point3d axisStart, Geometry.Vector3d axisDir, double xAlong, out Geometry.Vector3d offset)
        {
            offset = new Geometry.Vector3d(0, 0, 0);
            if (targetPanels == null || targetPanels.Count == 0) return false;

            // nEx receives the lateral ey and nEz the vertical ez.
            Geometry.Vector3d nEx, nEz;
            ComputeOffsetAxes(axisDir, out nEx, out nEz);

            // First pass: find the segment of the slab panel nearest along the axis, skipping
            // column patches. dx is zero when xAlong lies inside a panel's range, and on a tie the
            // earliest panel wins because the test is strict.
            int bestSegmentIndex = int.MinValue;
            double bestDx = double.MaxValue;
            for (int i = 0; i < targetPanels.Count; i++)
            {
                ShellPanel p = targetPanels[i];
                if (p == null || p.Kind == ShellPlateKind.ColumnPatch || p.Kind == ShellPlateKind.ColumnWallPatch) continue;
                double pxMin, pxMax;
                PanelAlongRange(p, axisStart, axisDir, out pxMin, out pxMax);
                if (double.IsNaN(pxMin) || double.IsInfinity(pxMin) || double.IsNaN(pxMax) || double.IsInfinity(pxMax)) continue;
                double dx = 0.0;
                if (xAlong < pxMin) dx = pxMin - xAlong;
                else if (xAlong > pxMax) dx = xAlong - pxMax;
                if (dx < bestDx)
                {
                    bestDx = dx;
                    bestSegmentIndex = p.SegmentIndex;
                }
            }
            if (bestSegmentIndex == int.MinValue) return false;

            // Second pass: gather the lateral and vertical spread of every corner of every
            // non-column panel in the chosen segment.
            double latMin = double.PositiveInfinity;
            double latMax = double.NegativeInfinity;
            double vertMin = double.PositiveInfinity;
            double vertMax = double.NegativeInfinity;
            int count = 0;
            for (int i = 0; i < targetPanels.Count; i++)
            {
                ShellPanel p = targetPanels[i];
                if (p == null || p.SegmentIndex != bestSegmentIndex || p.Kind == ShellPlateKind.ColumnPatch || p.Kind == ShellPlateKind.ColumnWallPatch) continue;
                UpdateProjectedRange(p.A, axisStart, axisDir, nEx, nEz, ref latMin, ref latMax, ref vertMin, ref vertMax, ref count);
                UpdateProjectedRange(p.B, axisStart, axisDir, nEx, nEz, ref latMin, ref latMax, ref vertMin, ref vertMax, ref count);
                UpdateProjectedRange(p.C, axisStart, axisDir, nEx, nEz, ref latMin, ref latMax, ref vertMin, ref vertMax, ref count);
                UpdateProjectedRange(p.D, axisStart, axisDir, nEx, nEz, ref latMin, ref latMax, ref vertMin, ref vertMax, ref count);
            }
            if (count == 0) return false;

            if (double.IsNaN(latMin) || double.IsInfinity(latMin) || double.IsNaN(latMax) || double.IsInfinity(latMax) ||
                double.IsNaN(vertMin) || double.IsInfinity(vertMin) || double.IsNaN(vertMax) || double.IsInfinity(vertMax))
                return false;

            double latRange = latMax - latMin;
            double latEps = Math.Max(1e-9, Math.Abs(latRange) * 1e-6);
            // If the panels lie on both sides of the axis laterally, no lateral shift is applied;
            // otherwise the lateral midpoint is used. For latMin -0.3 and latMax 0.3 the lateral
            // offset is 0, and for 0.1 and 0.5 it is 0.3. The vertical offset is always the
            // midpoint of the vertical spread.
            double localLateral = (latMin < -latEps && latMax > latEps) ? 0.0 : (0.5 * (latMin + latMax));
            double localVertical = 0.5 * (vertMin + vertMax);
            // The local lateral and vertical amounts are turned back into a global vector along ey
            // and ez.
            offset = new Geometry.Vector3d(
                nEx.X * localLateral + nEz.X * localVertical,
                nEx.Y * localLateral + nEz.Y * localVertical,
                nEx.Z * localLateral + nEz.Z * localVertical);
            return true;
        }
    }
}
