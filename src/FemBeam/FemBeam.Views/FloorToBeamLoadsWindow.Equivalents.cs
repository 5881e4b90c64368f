/*
 * Works out how floor loads drawn on the slabs in plan reach the main beam, and builds the preview
 * text and summary values shown for the selected load. A point load's share comes from cutting its
 * host slab's outline at the load's x and comparing its distance from the beam with the slab depth
 * there. A line load is first split into parts per slab; the beam loads of those parts are then
 * reduced by type (G, Q, S) to a point result or to start and end intensities. The rest names and
 * orders load sources, and creates an area load from a slab outline using the defaults kept in
 * _vm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using FemBeam.FloorLoads;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>
        /// Where a load at (x, y) on a slab reaches the main beam and the share of it the main beam takes: the slab
        /// spans across the beam to its far edge, so the beam takes (distance from the load to the far edge) /
        /// (distance from the beam to the far edge), at the same x — as MainWindow applies floor point loads.
        /// </summary>
        private bool TryProjectEditorPointLoadToMainBeam(SlabSetVm host, double x, double y, out double xProj, out double factor)
        {
            // The cut is made at x clamped to [0, _Ltot], so a load past either end of the beam is
            // taken at that end rather than at its own x.
            xProj = Clamp(x, 0.0, _Ltot);
            factor = 0.0;

            if (host == null || host.Poly == null || host.Poly.Count < 3)
                return false;

            // Collects every y where the vertical line x = xProj meets the outline. Vertices lying
            // exactly on it are added as well; duplicates do no harm, because only the min or max
            // is used.
            var ys = new List<double>();
            for (int i = 0; i < host.Poly.Count; i++)
            {
                Point a = host.Poly[i];
                Point b = host.Poly[(i + 1) % host.Poly.Count];
                double yCut;
                if (TryIntersectSegmentWithVerticalLine(a, b, xProj, out yCut))
                    ys.Add(yCut);
                if (Math.Abs(a.X - xProj) <= 1e-9)
                    ys.Add(a.Y);
            }

            // The vertical line misses the outline, so the load lies beside the slab and gets no
            // share; factor stays 0.
            if (ys.Count == 0)
                return false;

            double toLoad;
            double beyondLoad;
            // A right-side slab lies at negative y, so its far edge is the lowest cut. A left-side
            // slab lies at positive y, so its far edge is the highest. Example, left side: y = 1
            // and far edge 4 give toLoad 1 and beyondLoad 3, so factor = 3/4 = 0.75. A load on the
            // beam gets 1, and a load at the far edge gets 0. Math.Max keeps both distances
            // non-negative.
            if (host.Side == FloorSide.Right)
            {
                toLoad = Math.Max(0.0, -y);
                beyondLoad = Math.Max(0.0, y - ys.Min());
            }
            else
            {
                toLoad = Math.Max(0.0, y);
                beyondLoad = Math.Max(0.0, ys.Max() - y);
            }

            double total = toLoad + beyondLoad;
            // A zero total means the slab has no depth at this x, with the load on the beam line.
            // Returning false here avoids dividing by zero.
            if (total <= 1e-12)
                return false;

            factor = Clamp(beyondLoad / total, 0.0, 1.0);
            return true;
        }

        private string BuildSlabEquivalentSourceName(SlabSetVm slab)
        {
            // Slabs are numbered from 1 by their place in _vm.Slabs. A set load-set name is added
            // in brackets, for example "Slab 2 (Roof)".
            string name = "Slab " + (_vm.Slabs.IndexOf(slab) + 1).ToString(CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(slab.LoadSetName) ? name : name + " (" + slab.LoadSetName + ")";
        }

        private string BuildPointLoadEquivalentSourceName(PointLoadVm load)
        {
            // A non-blank user name wins, trimmed; otherwise a default is built from the 1-based
            // position in _vm.PointLoads.
            return string.IsNullOrWhiteSpace(load.Name)
                ? "Point load " + (_vm.PointLoads.IndexOf(load) + 1).ToString(CultureInfo.InvariantCulture)
                : load.Name.Trim();
        }

        private string BuildLineLoadEquivalentSourceName(LineLoadVm load)
        {
            return string.IsNullOrWhiteSpace(load.Name)
                ? "Line load " + (_vm.LineLoads.IndexOf(load) + 1).ToString(CultureInfo.InvariantCulture)
                : load.Name.Trim();
        }

        private string BuildAreaLoadEquivalentSourceName(AreaLoadVm load)
        {
            return string.IsNullOrWhiteSpace(load.Name)
                ? "Area load " + (_vm.AreaLoads.IndexOf(load) + 1).ToString(CultureInfo.InvariantCulture)
                : load.Name.Trim();
        }

        /// <summary>
        /// Only the first letter after trimming and upper-casing counts: "qk" gives Q and "snow"
        /// gives S. Anything else, including null or empty, is treated as G.
        /// </summary>
        private static string NormalizeLoadType(string type)
        {
            string t = (type ?? "").Trim().ToUpperInvariant();
            if (t.StartsWith("Q", StringComparison.Ordinal))
                return "Q";
            if (t.StartsWith("S", StringComparison.Ordinal))
                return "S";
            return "G";
        }

        /// <summary>
        /// Orders load types G, then Q, then S.
        /// </summary>
        private static int GetLoadTypeSortKey(string type)
        {
            switch (NormalizeLoadType(type))
            {
                case "G": return 0;
                case "Q": return 1;
                default: return 2;
            }
        }

        /// <summary>
        /// Matches whole strings exactly and is case-sensitive; any unknown source type sorts after
        /// the four known ones.
        /// </summary>
        private static int GetSourceSortKey(string sourceType)
        {
            switch (sourceType)
            {
                case "Slab": return 0;
                case "Area load": return 1;
                case "Line load": return 2;
                case "Point load": return 3;
                default: return 4;
            }
        }

        private string BuildSelectedPointLoadEquivalentPreview(PointLoadVm load)
        {
            if (load == null)
                return "";

            SlabSetVm host = FindSlabUnderPoint(load.Position);
            double xProj;
            double factor;
            if (host == null || !TryProjectEditorPointLoadToMainBeam(host, load.Position.X, load.Position.Y, out xProj, out factor))
                return "Not on a slab: no load on the main beam.";

            // The geometric share is scaled by the load's own distribution factor, and a value of
            // zero or less counts as 1. Example: a share of 0.75 with DistributionFactor 0.5 gives
            // 0.375, so Gk = 10 kN shows G = 3.75.
            factor *= load.DistributionFactor > 0.0 ? load.DistributionFactor : 1.0;
            return string.Format(
                CultureInfo.InvariantCulture,
                "On main beam: x={0:0.###}  G={1:0.##}  Q={2:0.##}  S={3:0.##} kN  (factor {4:0.###})",
                xProj,
                load.Gk_kN * factor,
                load.Qk_kN * factor,
                load.Sk_kN * factor,
                factor);
        }

        private string BuildSelectedLineLoadEquivalentPreview(LineLoadVm load)
        {
            WholeLineEquivalentSummary sum;
            // With no equivalent, for example when the line lies off every slab, the preview is
            // left empty.
            if (!TryBuildWholeLineEquivalentSummary(load, out sum) || sum == null)
                return "";

            if (sum.IsPoint)
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "On main beam: point x={0:0.###}  G={1:0.##}  Q={2:0.##}  S={3:0.##} kN",
                    sum.XPoint, sum.GPoint, sum.QPoint, sum.SPoint);
            }

            string text = string.Format(
                CultureInfo.InvariantCulture,
                "On main beam: x={0:0.###}→{1:0.###}  g={2:0.##}→{3:0.##}  q={4:0.##}→{5:0.##}  s={6:0.##}→{7:0.##} kN/m",
                sum.XStart, sum.XEnd, sum.GStart, sum.GEnd, sum.QStart, sum.QEnd, sum.SStart, sum.SEnd);

            // Point loads that come alongside the distributed part are appended only when their
            // combined magnitude exceeds the zero tolerance.
            if (Math.Abs(sum.GPoint) + Math.Abs(sum.QPoint) + Math.Abs(sum.SPoint) > LineLoadSymbolZeroTolerance)
            {
                text += string.Format(
                    CultureInfo.InvariantCulture,
                    "  + points G={0:0.##} Q={1:0.##} S={2:0.##} kN",
                    sum.GPoint, sum.QPoint, sum.SPoint);
            }

            return text;
        }

        // The loads the whole line load puts on the main beam, from the equivalents of its parts over each slab.
        private bool TryBuildWholeLineEquivalentSummary(LineLoadVm load, out WholeLineEquivalentSummary summary)
        {
            summary = null;

            List<LineSlabClipPart> parts;
            string reason;
            // The reason text from TryResolveLineLoadHostParts is not used here; failure simply
            // yields no summary.
            if (load == null || !TryResolveLineLoadHostParts(load.Start, load.End, load.Side, out parts, out reason))
                return false;

            var dist = new List<GlobalDistSeg>();
            var pts = new List<GlobalPointLoad>();
            // Each slab part adds its own distributed segments and point loads to the same two
            // lists.
            for (int i = 0; i < parts.Count; i++)
                AppendLineLoadPartEquivalent(load, parts[i], dist, pts);

            if (dist.Count == 0 && pts.Count == 0)
                return false;

            // Point totals are signed sums per normalised type, so opposite loads of one type
            // cancel out.
            summary = new WholeLineEquivalentSummary
            {
                GPoint = pts.Where(p => NormalizeLoadType(p.Type) == "G").Sum(p => p.P_kN),
                QPoint = pts.Where(p => NormalizeLoadType(p.Type) == "Q").Sum(p => p.P_kN),
                SPoint = pts.Where(p => NormalizeLoadType(p.Type) == "S").Sum(p => p.P_kN)
            };

            if (dist.Count == 0)
            {
                // The resultant x is weighted by load magnitude. Example: 10 kN at x = 2 and 30 kN
                // at x = 6 give (20 + 180) / 40 = 5. When every load is near zero, the plain
                // average of the x values is used instead.
                double weight = pts.Sum(p => Math.Abs(p.P_kN));
                summary.IsPoint = true;
                summary.XPoint = weight > LineLoadSymbolZeroTolerance
                    ? pts.Sum(p => p.X_m * Math.Abs(p.P_kN)) / weight
                    : pts.Average(p => p.X_m);
                return true;
            }

            // The span runs from the smallest to the largest segment end, whichever way each
            // segment was stored.
            summary.XStart = dist.Min(d => Math.Min(d.X0_m, d.X1_m));
            summary.XEnd = dist.Max(d => Math.Max(d.X0_m, d.X1_m));

            List<GlobalDistSeg> g = dist.Where(d => NormalizeLoadType(d.Type) == "G").ToList();
            List<GlobalDistSeg> q = dist.Where(d => NormalizeLoadType(d.Type) == "Q").ToList();
            List<GlobalDistSeg> s = dist.Where(d => NormalizeLoadType(d.Type) == "S").ToList();
            // Only the intensities at the two span ends, as SumDistAt gives them for each type, go
            // into the summary, so any change between the ends does not appear in the preview.
            summary.GStart = SumDistAt(g, summary.XStart);
            summary.GEnd = SumDistAt(g, summary.XEnd);
            summary.QStart = SumDistAt(q, summary.XStart);
            summary.QEnd = SumDistAt(q, summary.XEnd);
            summary.SStart = SumDistAt(s, summary.XStart);
            summary.SEnd = SumDistAt(s, summary.XEnd);
            return true;
        }

        // A locked area load's plane points are its first three vertices.
        private static void SyncLockedAreaPlanePoints(AreaLoadVm area)
        {
            // Without the lock flag or a polygon of at least three vertices, the plane points stay
            // as they are.
            if (area == null || !area.LockPlanePointsToFirstThreeVertices || area.Polygon == null || area.Polygon.Count < 3)
                return;

            area.P1.Position = area.Polygon[0];
            area.P2.Position = area.Polygon[1];
            area.P3.Position = area.Polygon[2];
        }

        // An area load over the slab's outline, with the values of the area-load panel at its first three vertices.
        private void CreateAreaLoadFromSlabGeometry(SlabSetVm slab)
        {
            if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
                return;

            var area = new AreaLoadVm
            {
                Name = GetNextDefaultAreaLoadName(),
                Side = slab.Side,
                UseSlabGeometry = true,
                DistributionFactor = _vm.NewAreaLoadDistributionFactor,
                LockPlanePointsToFirstThreeVertices = true
            };

            // The area starts as a copy of the slab outline, vertex by vertex.
            foreach (Point p in slab.Poly)
                area.Polygon.Add(p);

            // This must run after the polygon is filled, so that P1, P2 and P3 take its first
            // three vertices before their values are set from the panel.
            SyncLockedAreaPlanePoints(area);
            area.P1.Gk_kNpm2 = _vm.NewAreaP1G_kNpm2;
            area.P1.Qk_kNpm2 = _vm.NewAreaP1Q_kNpm2;
            area.P1.Sk_kNpm2 = _vm.NewAreaP1S_kNpm2;
            area.P2.Gk_kNpm2 = _vm.NewAreaP2G_kNpm2;
            area.P2.Qk_kNpm2 = _vm.NewAreaP2Q_kNpm2;
            area.P2.Sk_kNpm2 = _vm.NewAreaP2S_kNpm2;
            area.P3.Gk_kNpm2 = _vm.NewAreaP3G_kNpm2;
            area.P3.Qk_kNpm2 = _vm.NewAreaP3Q_kNpm2;
            area.P3.Sk_kNpm2 = _vm.NewAreaP3S_kNpm2;

            // The new area load is added, made the current selection, and a model change is
            // raised.
            _vm.AreaLoads.Add(area);
            _vm.SelectedAreaLoad = area;
            _vm.RaiseModelChanged();
        }
    }
}
