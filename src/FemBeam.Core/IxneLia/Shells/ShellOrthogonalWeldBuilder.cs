/*
 * Appends thin weld-strip shell panels where two roughly perpendicular plates of a shell model
 * meet. AddFilletWeldStrips picks the groups to scan: per bar id and then per segment index, or
 * the whole panel list. AddForSegment tests each pair of plates in a group by their kinds and by
 * the angle between their normals. AddStripsFromEdgesNearPlane turns each edge of one plate that
 * lies on the other plate's plane into a quadrilateral that crosses the corner. New panels are
 * gathered in a separate list and added to Panels and PanelsByBarId only after all pairs are
 * scanned, so the loops never see their own output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxneLia.Shells
{
    /// <summary>
    /// Автофильтные швы по ортогональным стенам.
    ///
    /// ВАЖНО: метод должен вызываться ТОЛЬКО после формирования всех пластин:
    ///   1) CREATES mesh_shell_panel_v2
    ///   2) APPENDS stiffness (ребра) + web stiffeners (если есть)
    ///   3) APPENDS orthogonal welds (этот метод)
    ///
    /// Логика: для каждой пары ортогональных пластин ищем общее ребро (их пересечение линий ~ ребро),
    /// затем строим "полосу" мембранного типа в плоскости каждой пластины поперёк ребра на расстоянии
    /// weldLeg. Каждая полоса добавляется как отдельная шелл-пластина.
    /// </summary>
    public static class ShellOrthogonalWeldBuilder
    {
        /// <summary>
        /// OrthoDotTol 0.25 accepts normals between about 75.5 and 104.5 degrees apart. MaxStripLen
        /// at or below 1e-12, including the default 0, keeps each edge as one strip.
        /// </summary>
        public sealed class Options
        {
            /// <summary>Катет углового шва.</summary>
            public double WeldLeg { get; set; } = 0.006;

            /// <summary>Допуск к плоскости для проверки "на ребре" (м).</summary>
            public double PlaneTol { get; set; } = 0.003;

            /// <summary>Порог ортогональности |dot(n1,n2)| (0..1).</summary>
            public double OrthoDotTol { get; set; } = 0.25;

            /// <summary>Добавлять скос/полосу не длиннее maxStripLen.</summary>
            public double MaxStripLen { get; set; } = 0.0;

            /// <summary>Учитывать опорные стеночки в качестве кандидатов на ортогональные стыки.</summary>
            public bool IncludeSupportStiffeners { get; set; } = true;

            /// <summary>Если true — строим швы только для пар пластин, которые относятся к одному стержню и одному сегменту.</summary>
            public bool RestrictToSameBarAndSegment { get; set; } = true;

            /// <summary>Минимальная длина ребра, чтобы имело смысл (м).</summary>
            public double MinEdgeLen { get; set; } = 1e-6;
        }

        /// <summary>
        /// A null opt falls back to defaults. An empty model or a WeldLeg of zero or less returns
        /// without changing anything. Strips are appended to the end of Panels.
        /// </summary>
        public static void AddFilletWeldStrips(ShellModel shellModel, Options opt)
        {
            if (shellModel == null) throw new ArgumentNullException(nameof(shellModel));
            if (opt == null) opt = new Options();

            if (shellModel.Panels == null || shellModel.Panels.Count == 0) return;
            if (opt.WeldLeg <= 0) return;

            var newPanels = new List<ShellPanel>();

            // When the by-bar map is missing or empty, everything is scanned as one group with an
            // empty bar id. If RestrictToSameBarAndSegment is on, AddForPanelList still splits
            // that group by SegmentIndex, so plates from different bars that share a segment index
            // can still be paired.
            if (opt.RestrictToSameBarAndSegment && shellModel.PanelsByBarId != null && shellModel.PanelsByBarId.Count > 0)
            {
                foreach (var kv in shellModel.PanelsByBarId)
                {
                    string barId = kv.Key;
                    var panels = kv.Value;
                    AddForPanelList(barId, panels, opt, newPanels);
                }
            }
            else
            {
                AddForPanelList("", shellModel.Panels, opt, newPanels);
            }

            if (newPanels.Count == 0) return;

            // Panels grows only here, after the scan, so the foreach over PanelsByBarId above is
            // never run over a changing collection.
            for (int i = 0; i < newPanels.Count; i++)
                shellModel.Panels.Add(newPanels[i]);

            // поддержать PanelsByBarId
            if (shellModel.PanelsByBarId != null && shellModel.PanelsByBarId.Count > 0)
            {
                for (int i = 0; i < newPanels.Count; i++)
                {
                    var p = newPanels[i];
                    if (p == null) continue;
                    string bid = (p.SourceBarId ?? "").Trim();
                    if (bid.Length == 0) continue;

                    List<ShellPanel> lst;
                    if (!shellModel.PanelsByBarId.TryGetValue(bid, out lst) || lst == null)
                    {
                        lst = new List<ShellPanel>();
                        shellModel.PanelsByBarId[bid] = lst;
                    }
                    lst.Add(p);
                }
            }
        }

        // ----------------- helpers -----------------

        private struct PlaneInfo
        {
            /// <summary>
            /// Plane through corner A with a unit normal from AB × AD. Corner C is not used, so the
            /// panel is taken as flat.
            /// </summary>
            public ShellPoint3 P0;
            public ShellVector3 N;
            public bool Valid;

            public static PlaneInfo FromPanel(ShellPanel p)
            {
                if (p == null) return new PlaneInfo { Valid = false };
                var ab = p.B - p.A;
                var ad = p.D - p.A;
                var n = ShellGeom.Cross(ab, ad);
                double len = n.Length();
                // AB and AD parallel or of near-zero length leave no normal, so the panel is
                // marked invalid and AddForSegment skips every pair that includes it.
                if (len <= 1e-12) return new PlaneInfo { Valid = false };
                n = n.Normalize();
                return new PlaneInfo { P0 = p.A, N = n, Valid = true };
            }

            /// <summary>
            /// N has unit length, so the result is the true distance from the plane. Its sign only
            /// tells the side, and callers take the absolute value.
            /// </summary>
            public double SignedDistance(ShellPoint3 p)
            {
                var v = p - P0;
                return ShellGeom.Dot(N, v);
            }
        }

        private static void AddForPanelList(string barId, List<ShellPanel> panels, Options opt, List<ShellPanel> outNew)
        {
            if (panels == null || panels.Count < 2) return;

            // если ограничиваемся сегментом — группируем по SegmentIndex
            if (opt.RestrictToSameBarAndSegment)
            {
                var bySeg = new Dictionary<int, List<ShellPanel>>();
                for (int i = 0; i < panels.Count; i++)
                {
                    var p = panels[i];
                    if (p == null) continue;
                    // Existing weld strips are never welded again, so running the builder twice
                    // adds no strips to strips. In the unrestricted branch this filtering is left
                    // to AddForSegment and IsOrthogonalCandidate.
                    if (p.Kind == ShellPlateKind.WeldPlate) continue; // не резать швы швами
                    if (!opt.IncludeSupportStiffeners && p.Kind == ShellPlateKind.SupportStiffener) continue;

                    List<ShellPanel> lst;
                    if (!bySeg.TryGetValue(p.SegmentIndex, out lst))
                    {
                        lst = new List<ShellPanel>();
                        bySeg[p.SegmentIndex] = lst;
                    }
                    lst.Add(p);
                }

                foreach (var kv in bySeg)
                {
                    int seg = kv.Key;
                    var segPanels = kv.Value;
                    AddForSegment(barId, seg, segPanels, opt, outNew);
                }
            }
            else
            {
                // -1 means no segment grouping. MakeWeldPanel then takes the segment index from
                // the first plate of the pair.
                AddForSegment(barId, -1, panels, opt, outNew);
            }
        }

        private static void AddForSegment(string barId, int seg, List<ShellPanel> segPanels, Options opt, List<ShellPanel> outNew)
        {
            if (segPanels == null || segPanels.Count < 2) return;

            // planes[i] belongs to segPanels[i] and is computed once, not once per pair.
            var planes = new PlaneInfo[segPanels.Count];
            for (int i = 0; i < segPanels.Count; i++)
                planes[i] = PlaneInfo.FromPanel(segPanels[i]);

            // The counter and the edge-key set are local to one group. Strip numbering starts
            // again at 0 for each group, and duplicate edges are detected only inside a group.
            int weldCounter = 0;
            var seenEdges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < segPanels.Count; i++)
            {
                var p1 = segPanels[i];
                if (p1 == null) continue;
                if (p1.Kind == ShellPlateKind.WeldPlate) continue;

                for (int j = i + 1; j < segPanels.Count; j++)
                {
                    var p2 = segPanels[j];
                    if (p2 == null) continue;
                    if (p2.Kind == ShellPlateKind.WeldPlate) continue;

                    // выбираем пары: стена-пояс / стена-стенка(если включено) / связанная с ортогональной логикой
                    if (!IsOrthogonalCandidate(p1, p2, opt.IncludeSupportStiffeners)) continue;

                    var pl1 = planes[i];
                    var pl2 = planes[j];
                    if (!pl1.Valid || !pl2.Valid) continue;

                    // The absolute value makes normal orientation irrelevant. Normals 80 degrees
                    // apart give about 0.17 and pass; 60 degrees gives 0.5 and is rejected.
                    double dot = Math.Abs(ShellGeom.Dot(pl1.N, pl2.N));
                    if (dot > opt.OrthoDotTol) continue; // не ортогональны

                    // ищем ребра первой пластины, лежащие на плоскости второй
                    AddStripsFromEdgesNearPlane(
                        owner: p1, ownerPlane: pl1,
                        other: p2, otherPlane: pl2,
                        barId: barId, seg: seg,
                        opt: opt, weldCounter: ref weldCounter, seen: seenEdges,
                        outNew: outNew);

                    // и ребра второй пластины, лежащие на плоскости первой
                    AddStripsFromEdgesNearPlane(
                        owner: p2, ownerPlane: pl2,
                        other: p1, otherPlane: pl1,
                        barId: barId, seg: seg,
                        opt: opt, weldCounter: ref weldCounter, seen: seenEdges,
                        outNew: outNew);
                }
            }
        }

        /// <summary>
        /// Symmetric in a and b. Only web–flange and support stiffener–web/flange pairs qualify.
        /// Flange–flange, web–web and stiffener–stiffener pairs, and any other kinds, are never
        /// welded.
        /// </summary>
        private static bool IsOrthogonalCandidate(ShellPanel a, ShellPanel b, bool includeStiff)
        {
            // стена<->пояс
            if (a.Kind == ShellPlateKind.Web && (b.Kind == ShellPlateKind.TopFlange || b.Kind == ShellPlateKind.BottomFlange)) return true;
            if (b.Kind == ShellPlateKind.Web && (a.Kind == ShellPlateKind.TopFlange || a.Kind == ShellPlateKind.BottomFlange)) return true;

            // стена<->стенка (стеночка) — если стеночка вынесена в пластины
            if (includeStiff && a.Kind == ShellPlateKind.SupportStiffener && (b.Kind == ShellPlateKind.Web || b.Kind == ShellPlateKind.TopFlange || b.Kind == ShellPlateKind.BottomFlange)) return true;
            if (includeStiff && b.Kind == ShellPlateKind.SupportStiffener && (a.Kind == ShellPlateKind.Web || a.Kind == ShellPlateKind.TopFlange || a.Kind == ShellPlateKind.BottomFlange)) return true;

            return false;
        }

        private static void AddStripsFromEdgesNearPlane(
            ShellPanel owner, PlaneInfo ownerPlane,
            ShellPanel other, PlaneInfo otherPlane,
            string barId, int seg,
            Options opt, ref int weldCounter,
            HashSet<string> seen,
            List<ShellPanel> outNew)
        {
            // 4 ребра в owner
            ShellPoint3[] P = new[] { owner.A, owner.B, owner.C, owner.D };
            // Edges go A→B, B→C, C→D, D→A around the quadrilateral.
            int[,] edges = new int[,]
            {
                { 0, 1 },
                { 1, 2 },
                { 2, 3 },
                { 3, 0 }
            };

            for (int e = 0; e < 4; e++)
            {
                var p0 = P[edges[e, 0]];
                var p1 = P[edges[e, 1]];
                // Also prevents normalizing a near-zero edge direction below.
                if (Dist(p0, p1) < opt.MinEdgeLen) continue;

                // ребро должно лежать на плоскости other (проверяем обе точки)
                double d0 = Math.Abs(otherPlane.SignedDistance(p0));
                double d1 = Math.Abs(otherPlane.SignedDistance(p1));
                // Only the infinite plane of other is tested, so the edge does not have to lie
                // inside other's outline. PlaneTol applies to each endpoint separately.
                if (d0 > opt.PlaneTol || d1 > opt.PlaneTol) continue;

                // уникальность
                string key = MakeEdgeKey(owner, other, p0, p1);
                // The key contains both panel ids, so the same physical edge found through a
                // different pair of plates still yields its own strip.
                if (seen.Contains(key)) continue;
                seen.Add(key);

                // направление тангенса вдоль ребра
                var t = (p1 - p0).Normalize();

                // бинормаль внутри плоскости owner: перпендикуляр к ребру и к нормали owner
                var m1 = TowardPanel(ShellGeom.Cross(ownerPlane.N, t).Normalize(), owner, p0);
                // строго по плоскости other
                var m2 = TowardPanel(ShellGeom.Cross(otherPlane.N, t).Normalize(), other, p0);

                // m1 lies in owner's plane, perpendicular to the edge and pointing into owner. m2
                // does the same in other's plane. Offsetting by leg along each gives the slanted
                // face of the fillet: for perpendicular plates and a leg of 0.006 the strip is
                // about 0.0085 wide.
                double leg = opt.WeldLeg;

                // сдвигаем ребро вдоль m1 и m2
                var P0 = p0 + m1 * leg;
                // Corners run along the owner side from p0 to p1, then back along the other side
                // from p1 to p0, so A-B-C-D goes around the strip without crossing.
                var P1 = p1 + m1 * leg;
                var P2 = p1 + m2 * leg;
                var P3 = p0 + m2 * leg;

                // если maxStripLen задан > 0 и длина ребра оказалась большой — можно резать на куски
                double edgeLen = Dist(p0, p1);
                // Example: an edge 1.0 long with MaxStripLen 0.3 gives ceil(3.33) = 4 strips, each
                // 0.25 long. In this branch P0..P3 above are not used.
                if (opt.MaxStripLen > 1e-12 && edgeLen > opt.MaxStripLen)
                {
                    int parts = Math.Max(1, (int)Math.Ceiling(edgeLen / opt.MaxStripLen));
                    for (int k = 0; k < parts; k++)
                    {
                        // t0 and t1 are fractions of the edge. Consecutive pieces share endpoints,
                        // so there are no gaps between them.
                        double t0 = (double)k / parts;
                        double t1 = (double)(k + 1) / parts;

                        var a0 = ShellGeom.Lerp(p0, p1, t0);
                        var a1 = ShellGeom.Lerp(p0, p1, t1);

                        var A0 = a0 + m1 * leg;
                        var B0 = a1 + m1 * leg;
                        var C0 = a1 + m2 * leg;
                        var D0 = a0 + m2 * leg;

                        outNew.Add(MakeWeldPanel(owner, other, barId, seg, A0, B0, C0, D0, ref weldCounter));
                    }
                }
                else
                {
                    outNew.Add(MakeWeldPanel(owner, other, barId, seg, P0, P1, P2, P3, ref weldCounter));
                }
            }
        }

        /// <summary>
        /// The key does not depend on order. Panel ids are sorted case-insensitively and endpoint
        /// strings ordinally, so (owner, other, p0, p1) and (other, owner, p1, p0) give the same
        /// string.
        /// </summary>
        private static string MakeEdgeKey(ShellPanel a, ShellPanel b, ShellPoint3 p0, ShellPoint3 p1)
        {
            // ключ по уникальным панелям + округлённым координатам ребра
            string ida = (a.Id ?? "").Trim();
            string idb = (b.Id ?? "").Trim();
            if (string.Compare(ida, idb, StringComparison.OrdinalIgnoreCase) > 0)
            {
                var t = ida; ida = idb; idb = t;
            }
            string s1 = Q(p0), s2 = Q(p1);
            if (string.CompareOrdinal(s1, s2) > 0)
            {
                var ts = s1; s1 = s2; s2 = ts;
            }
            return ida + "|" + idb + "|" + s1 + "|" + s2;
        }

        /// <summary>
        /// Scales by 1000 and rounds, so metre coordinates become whole millimetres. 1.2344 becomes
        /// 1234. Points closer than 0.5 mm usually match, but two points on either side of a
        /// rounding boundary still differ.
        /// </summary>
        private static string Q(ShellPoint3 p)
        {
            // округление до 1 мм для устойчивости ключа
            int x = (int)Math.Round(p.X * 1000.0);
            int y = (int)Math.Round(p.Y * 1000.0);
            int z = (int)Math.Round(p.Z * 1000.0);
            return x.ToString(CultureInfo.InvariantCulture) + "," + y.ToString(CultureInfo.InvariantCulture) + "," + z.ToString(CultureInfo.InvariantCulture);
        }

        private static ShellPanel MakeWeldPanel(ShellPanel p1, ShellPanel p2, string barId, int seg, ShellPoint3 A, ShellPoint3 B, ShellPoint3 C, ShellPoint3 D, ref int weldCounter)
        {
            // толщина полосы: минимум толщин основных пластин
            double t1 = SafeThick(p1);
            double t2 = SafeThick(p2);
            // Takes the smaller positive thickness, falls back to the one positive value, and uses
            // 6 mm when neither is positive. Example: 0.010 and 0 give 0.010, and 0.010 and 0.008
            // give 0.008.
            double tw = Math.Min(t1 > 0 ? t1 : t2, t2 > 0 ? t2 : t1);
            if (tw <= 1e-12) tw = Math.Max(t1, t2);
            if (tw <= 1e-12) tw = 6e-3;

            // The bar id is taken from p1, then p2, then the group key. Length is the AB side and
            // Width is the mean of the AD and BC sides, which is about leg·√2 for perpendicular
            // plates.
            var sp = new ShellPanel
            {
                Kind = ShellPlateKind.WeldPlate,
                SubKind = ShellPlateSubKind.None,
                SourceBarId = FirstNonEmpty(p1.SourceBarId, FirstNonEmpty(p2.SourceBarId, barId)),
                SegmentIndex = seg >= 0 ? seg : p1.SegmentIndex,
                MaterialName = FirstNonEmpty(p1.MaterialName, p2.MaterialName),
                SectionName = "WELD",
                Thickness = tw,
                A = A, B = B, C = C, D = D,
                Length = Dist(A, B),
                Width = 0.5 * (Dist(A, D) + Dist(B, C))
            };

            // Example: bar "BAR 3", segment 2, counter 5 gives WELD_ORTH_BAR_3_S002_W0005. The
            // counter is read and then incremented through ref, so the caller's next strip gets 6.
            sp.Id = string.Format(CultureInfo.InvariantCulture, "WELD_ORTH_{0}_S{1:000}_W{2:0000}", SafeId(sp.SourceBarId), sp.SegmentIndex, (weldCounter++));
            return sp;
        }

        /// <summary>
        /// Sums the projections of all four corners onto m, relative to the edge point o, and flips
        /// m when the corners lie mostly on its negative side. A sum of exactly zero keeps m as
        /// given.
        /// </summary>
        private static ShellVector3 TowardPanel(ShellVector3 m, ShellPanel p, ShellPoint3 o)
        {
            double s = ShellGeom.Dot(m, p.A - o) + ShellGeom.Dot(m, p.B - o) + ShellGeom.Dot(m, p.C - o) + ShellGeom.Dot(m, p.D - o);
            return s < 0 ? m * -1.0 : m;
        }

        private static double SafeThick(ShellPanel p)
        {
            // Null panels and thicknesses at or below 1e-12 count as 0, which MakeWeldPanel reads
            // as "no thickness".
            return (p != null && p.Thickness > 1e-12) ? p.Thickness : 0.0;
        }

        private static string FirstNonEmpty(string a, string b)
        {
            // Null and whitespace-only strings count as empty, and non-empty results come back
            // trimmed.
            a = (a ?? "").Trim();
            if (a.Length > 0) return a;
            b = (b ?? "").Trim();
            if (b.Length > 0) return b;
            return "";
        }

        private static string SafeId(string s)
        {
            // Only spaces are replaced. A blank id becomes BAR, so the strip id always has a bar
            // part.
            s = (s ?? "").Trim();
            if (s.Length == 0) return "BAR";
            return s.Replace(" ", "_");
        }

        private static double Dist(ShellPoint3 a, ShellPoint3 b)
        {
            // Plain Euclidean distance, in the same units as the panel coordinates.
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
