/*
 * Adds thin "weld" plates between edges of different shell panels that are nearly parallel and a
 * small distance apart. Panels are grouped per bar, or taken as one group, and may be split
 * further by segment index. Each pair of edges from different panels in a group is tested by
 * direction and gap, and each pair that passes becomes a quadrilateral WeldPlate spanning the gap.
 * New plates are only collected during the search and are appended to Panels and PanelsByBarId
 * afterwards, so plates made in a call are never used as sources in that same call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxneLia.Shells
{
    public static class ShellWeldPlateBuilder
    {
        /// <summary>
        /// MinWeldGap and MaxEdgeGap bound the accepted gap between edges, and ParallelAngleTolDeg
        /// becomes a cosine threshold on the absolute dot product of the edge directions.
        /// </summary>
        public sealed class Options
        {
            public double MaxEdgeGap { get; set; } = 0.03;
            public double ParallelAngleTolDeg { get; set; } = 5.0;
            public double MinWeldGap { get; set; } = 1e-5;
            public bool UseMinThicknessOfConnectedPlates { get; set; } = true;
            public double WeldThickness { get; set; }
            public bool IncludeSupportStiffeners { get; set; } = true;
            public bool RestrictToSameSegment { get; set; } = true;
            public bool AllowWeldPlateAsSource { get; set; }
            public bool IncludeWebFlangePairs { get; set; } = true;
        }

        public static void AddWeldPlates(ShellModel shellModel, Options opt)
        {
            if (shellModel == null)
                throw new ArgumentNullException(nameof(shellModel));
            if (opt == null)
                opt = new Options();
            if (shellModel.Panels == null || shellModel.Panels.Count == 0)
                return;

            var maxGap = opt.MaxEdgeGap;
            // A MaxEdgeGap of zero or less turns weld creation off entirely.
            if (maxGap <= 0)
                return;

            // Example: 5 degrees gives cosTol of about 0.9962, so edges more than about 5 degrees
            // away from parallel or antiparallel are rejected.
            var cosTol = Math.Cos(opt.ParallelAngleTolDeg * Math.PI / 180.0);
            // Gaps are never negative, so a clamped minGap of 0 rejects no pair, while the default
            // 1e-5 rejects edges that touch or coincide.
            var minGap = opt.MinWeldGap < 0 ? 0.0 : opt.MinWeldGap;

            var newPanels = new List<ShellPanel>();

            // Gap pozostaje poprawne także przy kilku prętach, więc parowanie wykonujemy per pręt.
            if (shellModel.PanelsByBarId != null && shellModel.PanelsByBarId.Count > 0)
            {
                // Pairing never crosses bars, and panels that are in Panels but in none of the
                // dictionary lists are not paired in this branch.
                foreach (var kv in shellModel.PanelsByBarId)
                {
                    var barId = kv.Key;
                    var panels = kv.Value;
                    AddWeldPlatesForPanelList(barId, panels, opt, cosTol, maxGap, minGap, newPanels);
                }
            }
            else
            {
                // An empty bar id here means ids fall back to "BAR" unless the source panel has
                // its own SourceBarId.
                AddWeldPlatesForPanelList("", shellModel.Panels, opt, cosTol, maxGap, minGap, newPanels);
            }

            if (newPanels.Count == 0)
                return;

            // Append weld plates.
            for (var i = 0; i < newPanels.Count; i++)
                shellModel.Panels.Add(newPanels[i]);

            // Keep dictionary consistent.
            if (shellModel.PanelsByBarId != null && shellModel.PanelsByBarId.Count > 0)
            {
                // Each new plate also goes into the list for its trimmed SourceBarId, with a list
                // created when it is missing; plates with a blank id are added only to Panels.
                for (var i = 0; i < newPanels.Count; i++)
                {
                    var p = newPanels[i];
                    if (p == null)
                        continue;

                    var id = (p.SourceBarId ?? "").Trim();
                    if (id.Length == 0)
                        continue;

                    List<ShellPanel> list;
                    if (!shellModel.PanelsByBarId.TryGetValue(id, out list) || list == null)
                    {
                        list = new List<ShellPanel>();
                        shellModel.PanelsByBarId[id] = list;
                    }

                    list.Add(p);
                }
            }
        }

        private static void AddWeldPlatesForPanelList(
            string barId,
            List<ShellPanel> panels,
            Options opt,
            double cosTol,
            double maxGap,
            double minGap,
            List<ShellPanel> outNewPanels)
        {
            // At least two panels are needed to form a pair.
            if (panels == null || panels.Count < 2)
                return;

            // Panels are grouped by SegmentIndex, so only panels of the same segment are paired.
            // The same kind filters run again in AddWeldPlatesForSegment, which the unrestricted
            // branch also relies on.
            if (opt.RestrictToSameSegment)
            {
                var bySeg = new Dictionary<int, List<ShellPanel>>();
                for (var i = 0; i < panels.Count; i++)
                {
                    var p = panels[i];
                    if (p == null)
                        continue;
                    if (!opt.AllowWeldPlateAsSource && p.Kind == ShellPlateKind.WeldPlate)
                        continue;
                    if (!opt.IncludeSupportStiffeners && p.Kind == ShellPlateKind.SupportStiffener)
                        continue;

                    List<ShellPanel> list;
                    if (!bySeg.TryGetValue(p.SegmentIndex, out list))
                    {
                        list = new List<ShellPanel>();
                        bySeg[p.SegmentIndex] = list;
                    }
                    list.Add(p);
                }

                foreach (var kv in bySeg)
                    AddWeldPlatesForSegment(barId, kv.Key, kv.Value, opt, cosTol, maxGap, minGap, outNewPanels);
            }
            else
            {
                // Passing -1 makes each weld plate take its segment index from the panel of its
                // first edge.
                AddWeldPlatesForSegment(barId, -1, panels, opt, cosTol, maxGap, minGap, outNewPanels);
            }
        }

        private static void AddWeldPlatesForSegment(
            string barId,
            int segmentIndex,
            List<ShellPanel> segPanels,
            Options opt,
            double cosTol,
            double maxGap,
            double minGap,
            List<ShellPanel> outNewPanels)
        {
            if (segPanels == null || segPanels.Count < 2)
                return;

            // Krawędzie: (parent panel, start, end, dir, len).
            var edges = new List<EdgeRef>(segPanels.Count * 4);
            for (var i = 0; i < segPanels.Count; i++)
            {
                var p = segPanels[i];
                if (p == null)
                    continue;
                if (!opt.AllowWeldPlateAsSource && p.Kind == ShellPlateKind.WeldPlate)
                    continue;
                if (!opt.IncludeSupportStiffeners && p.Kind == ShellPlateKind.SupportStiffener)
                    continue;

                AddEdges(p, edges);
            }

            if (edges.Count < 2)
                return;

            // Proste O(N^2).
            var seq = 0;
            // Each unordered pair is tested once because j starts after i, so the work grows with
            // the square of the edge count.
            for (var i = 0; i < edges.Count; i++)
            {
                var ei = edges[i];
                if (ei.Len <= 1e-9)
                    continue;

                for (var j = i + 1; j < edges.Count; j++)
                {
                    var ej = edges[j];
                    if (ej.Len <= 1e-9)
                        continue;

                    // Ta sama płyta nie paruje sama ze sobą.
                    if (ReferenceEquals(ei.Parent, ej.Parent))
                        continue;

                    if (!opt.IncludeWebFlangePairs && IsWebFlangePair(ei.Parent, ej.Parent))
                        continue;

                    // Taking the absolute value lets antiparallel edges pass as well as parallel
                    // ones.
                    var dot = Math.Abs(ShellGeom.Dot(ei.Dir, ej.Dir));
                    if (dot < cosTol)
                        continue;

                    var gap = SegmentToSegmentGap(ei.P0, ei.P1, ej.P0, ej.P1);
                    if (gap > maxGap)
                        continue;
                    if (gap < minGap)
                        continue;

                    // Utwórz czworokąt: wybierz orientację p1->p1' jako najkrótsze połączenie.
                    var a0 = ei.P0;
                    var a1 = ei.P1;
                    var b0 = ej.P0;
                    var b1 = ej.P1;

                    // Example: a0=(0,0,0), a1=(1,0,0), b0=(1,0.01,0), b1=(0,0.01,0) give da≈2.0001
                    // and db=0.02, so b0 and b1 are swapped and each corner joins its near
                    // neighbour across the gap.
                    var da = Dist(a0, b0) + Dist(a1, b1);
                    var db = Dist(a0, b1) + Dist(a1, b0);
                    if (db < da)
                    {
                        var tmp = b0;
                        b0 = b1;
                        b1 = tmp;
                    }

                    // Grubość.
                    var t = opt.UseMinThicknessOfConnectedPlates
                        ? Math.Min(SafeThick(ei.Parent), SafeThick(ej.Parent))
                        : (opt.WeldThickness > 1e-12 ? opt.WeldThickness : Math.Min(SafeThick(ei.Parent), SafeThick(ej.Parent)));

                    var wp = new ShellPanel();
                    wp.Kind = ShellPlateKind.WeldPlate;
                    wp.SubKind = ShellPlateSubKind.None;
                    wp.SourceBarId = FirstNonEmpty(ei.Parent.SourceBarId, barId);
                    wp.SegmentIndex = segmentIndex >= 0 ? segmentIndex : ei.Parent.SegmentIndex;
                    wp.MaterialName = FirstNonEmpty(ei.Parent.MaterialName, ej.Parent.MaterialName);
                    wp.SectionName = "WELD";
                    wp.Thickness = t;
                    // A topology value of 0 counts as unset and falls back to the second panel's
                    // value.
                    wp.SectionTopology = ei.Parent.SectionTopology != 0 ? ei.Parent.SectionTopology : ej.Parent.SectionTopology;

                    // The order A=a0, B=a1, C=b1, D=b0 walks round the quadrilateral, so its
                    // outline does not cross itself.
                    wp.A = a0;
                    wp.B = a1;
                    wp.C = b1;
                    wp.D = b0;

                    // Geometria referencyjna: długość krawędzi źródłowej, szerokość jako średnia odległość (orientacyjnie).
                    wp.Length = Dist(a0, a1);
                    // Length uses only the first edge, and Width is the mean of the two cross-gap
                    // corner distances.
                    wp.Width = 0.5 * (Dist(a0, b0) + Dist(a1, b1));

                    // Example: bar "B 1", segment 3 and seq 7 give "WELD_B_1_S003_W0007"; seq
                    // restarts at 0 in every call of this method.
                    wp.Id = string.Format(CultureInfo.InvariantCulture,
                        "WELD_{0}_S{1:000}_W{2:0000}",
                        SafeId(wp.SourceBarId), wp.SegmentIndex, seq++);

                    outNewPanels.Add(wp);
                }
            }
        }

        /// <summary>
        /// True only for a web paired with a top or bottom flange, in either order.
        /// </summary>
        private static bool IsWebFlangePair(ShellPanel a, ShellPanel b)
        {
            if (a == null || b == null)
                return false;
            var aWeb = a.Kind == ShellPlateKind.Web;
            var bWeb = b.Kind == ShellPlateKind.Web;
            var aFlange = a.Kind == ShellPlateKind.TopFlange || a.Kind == ShellPlateKind.BottomFlange;
            var bFlange = b.Kind == ShellPlateKind.TopFlange || b.Kind == ShellPlateKind.BottomFlange;
            return (aWeb && bFlange) || (bWeb && aFlange);
        }

        /// <summary>
        /// Dir holds a unit direction and Len the edge length, computed once per edge so the pair
        /// loop does not recompute them.
        /// </summary>
        private struct EdgeRef
        {
            public readonly ShellPanel Parent;
            public readonly ShellPoint3 P0;
            public readonly ShellPoint3 P1;
            public readonly ShellVector3 Dir;
            public readonly double Len;

            public EdgeRef(ShellPanel parent, ShellPoint3 p0, ShellPoint3 p1, ShellVector3 dir, double len)
            {
                Parent = parent;
                P0 = p0;
                P1 = p1;
                Dir = dir;
                Len = len;
            }
        }

        private static void AddEdges(ShellPanel p, List<EdgeRef> edges)
        {
            // ABCD: AB, BC, CD, DA.
            AddEdge(p, p.A, p.B, edges);
            AddEdge(p, p.B, p.C, edges);
            AddEdge(p, p.C, p.D, edges);
            AddEdge(p, p.D, p.A, edges);
        }

        private static void AddEdge(ShellPanel parent, ShellPoint3 p0, ShellPoint3 p1, List<EdgeRef> edges)
        {
            var v = p1 - p0;
            var len = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            // Edges of near-zero length are dropped, which also avoids dividing by zero in the
            // normalisation below.
            if (len <= 1e-12)
                return;
            var dir = new ShellVector3(v.X / len, v.Y / len, v.Z / len);
            edges.Add(new EdgeRef(parent, p0, p1, dir, len));
        }

        private static double SafeThick(ShellPanel p)
        {
            if (p == null)
                return 0.0;
            if (p.Thickness > 1e-12)
                return p.Thickness;
            return 0.0;
        }

        /// <summary>
        /// Returns the first non-blank value after trimming, or an empty string when both are blank
        /// or null.
        /// </summary>
        private static string FirstNonEmpty(string a, string b)
        {
            a = (a ?? "").Trim();
            if (a.Length > 0)
                return a;
            b = (b ?? "").Trim();
            return b.Length > 0 ? b : "";
        }

        private static string SafeId(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0)
                return "BAR";
            return s.Replace(" ", "_");
        }

        private static double Dist(ShellPoint3 a, ShellPoint3 b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            var dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // Przybliżona minimalna odległość między 2 odcinkami w 3D.
        private static double SegmentToSegmentGap(ShellPoint3 a0, ShellPoint3 a1, ShellPoint3 b0, ShellPoint3 b1)
        {
            // Dla szczelin rzędu mm wystarczy heurystyka jak niżej:
            // 1) odległość punktu końcowego A od odcinka B + odległość końców odwrotnie
            // 2) minimum.
            var d1 = PointToSegmentDistance(a0, b0, b1);
            var d2 = PointToSegmentDistance(a1, b0, b1);
            var d3 = PointToSegmentDistance(b0, a0, a1);
            var d4 = PointToSegmentDistance(b1, a0, a1);
            return Math.Min(Math.Min(d1, d2), Math.Min(d3, d4));
        }

        /// <summary>
        /// Projects p onto line ab and clamps t to [0,1], so the nearest point stays on the
        /// segment. Example: p=(2,1,0), a=(0,0,0), b=(1,0,0) give t=2, which is clamped to 1, so
        /// the distance is √2. A degenerate segment falls back to the distance to a.
        /// </summary>
        private static double PointToSegmentDistance(ShellPoint3 p, ShellPoint3 a, ShellPoint3 b)
        {
            var ab = b - a;
            var denom = ShellGeom.Dot(ab, ab);
            if (denom <= 1e-18)
                return Dist(p, a);

            var t = ShellGeom.Dot(p - a, ab) / denom;
            if (t < 0)
                t = 0;
            else if (t > 1)
                t = 1;

            var closest = new ShellPoint3(a.X + ab.X * t, a.Y + ab.Y * t, a.Z + ab.Z * t);
            return Dist(p, closest);
        }
    }
}
