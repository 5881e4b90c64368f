/*
 * Builds thin weld plates that fill the gap between each support stiffener panel and the
 * mid-surface of the web or flange panels it meets, and adds them to a shell model.
 * AddStiffenerSurfaceWelds splits the panels into per-bar groups, or one group when the bar index
 * is empty, and passes each group to AddForPanelList, which pairs every support stiffener with
 * each eligible base panel. For each pair, the base panel is sliced by the plane at the
 * stiffener's mean X. The slice is shifted toward the stiffener by half the base thickness and
 * clipped to the stiffener's Y–Z extent. The clipped face line and its matching mid-surface line
 * become the two long edges of a new quadrilateral, and all welds are collected before any is
 * added to the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxneLia.Shells
{
    /// <summary>
    /// Создаёт weld-пластины вдоль опорных ребер жесткости.
    /// WELD_STIFF_* лежит строго в GAP между ребром жесткости и подошвой/стенкой,
    /// без перекрытия с plate/support stiffener.
    /// </summary>
    public static class ShellStiffenerWeldBuilder
    {
        /// <summary>
        /// Settings read by the builder. The alias properties read and write the same backing
        /// properties as the Create*, MinWeldLength and tolerance ones, so setting either name has
        /// the same effect.
        /// </summary>
        public sealed class Options
        {
            /// <summary>
            /// Совместимое имя: true = создавать WELD для стенок.
            /// </summary>
            public bool IncludeWebs
            {
                get { return CreateWebWelds; }
                set { CreateWebWelds = value; }
            }

            /// <summary>
            /// Совместимое имя: true = создавать WELD для верхних поясов.
            /// </summary>
            public bool IncludeTopFlanges
            {
                get { return CreateTopFlangeWelds; }
                set { CreateTopFlangeWelds = value; }
            }

            /// <summary>
            /// Совместимое имя: true = создавать WELD для нижних поясов.
            /// </summary>
            public bool IncludeBottomFlanges
            {
                get { return CreateBottomFlangeWelds; }
                set { CreateBottomFlangeWelds = value; }
            }

            /// <summary>
            /// Совместимый blueprint-алиас: true = создавать WELD для стенок.
            /// </summary>
            public bool WeldToWebs
            {
                get { return CreateWebWelds; }
                set { CreateWebWelds = value; }
            }

            /// <summary>
            /// Совместимый blueprint-алиас: true = создавать WELD для верхних поясов.
            /// </summary>
            public bool WeldToTopFlanges
            {
                get { return CreateTopFlangeWelds; }
                set { CreateTopFlangeWelds = value; }
            }

            /// <summary>
            /// Совместимый blueprint-алиас: true = создавать WELD для нижних поясов.
            /// </summary>
            public bool WeldToBottomFlanges
            {
                get { return CreateBottomFlangeWelds; }
                set { CreateBottomFlangeWelds = value; }
            }

            /// <summary>
            /// Совместимое имя: допуск сечения и отсечения одновременно.
            /// </summary>
            public double PlaneTol
            {
                // The getter returns only StationTolerance, so if ClipTolerance is later set on
                // its own, this property no longer shows it.
                get { return StationTolerance; }
                set
                {
                    StationTolerance = value;
                    ClipTolerance = value;
                }
            }

            /// <summary>
            /// Совместимое имя: минимальная длина сварки.
            /// </summary>
            public double MinLineLength
            {
                get { return MinWeldLength; }
                set { MinWeldLength = value; }
            }

            /// <summary>
            /// All three base kinds are on by default; other plate kinds are never welded, whatever
            /// these flags say.
            /// </summary>
            public bool CreateWebWelds { get; set; } = true;
            public bool CreateTopFlangeWelds { get; set; } = true;
            public bool CreateBottomFlangeWelds { get; set; } = true;

            /// <summary>
            /// true = толщина WELD-пластины берётся как минимальная из толщин
            /// соединяемых пластин (приоритетнее WeldThickness).
            /// </summary>
            public bool UseMinThicknessOfConnectedPlates { get; set; } = false;

            /// <summary>
            /// Толщина WELD-пластины.
            /// Используется, если задано больше 0 и толщина не взята из соединяемых пластин.
            /// Иначе используется WeldLeg.
            /// </summary>
            public double WeldThickness { get; set; } = 0.0;

            /// <summary>
            /// Размер ножки сварного шва. Используется, если WeldThickness не задан,
            /// и как fallback-половина толщины подключаемой пластины.
            /// </summary>
            public double WeldLeg { get; set; } = 0.006;

            /// <summary>
            /// true = соединять ребро только с пластинами того же сегмента.
            /// </summary>
            public bool RestrictToSameSegment { get; set; } = true;

            /// <summary>
            /// StationTolerance is the X distance within which a base panel corner counts as lying
            /// on the stiffener's cutting plane, and also the distance for merging cut points;
            /// ClipTolerance is the slack allowed when the shifted line is clipped to the
            /// stiffener's Y–Z box.
            /// </summary>
            public double StationTolerance { get; set; } = 0.002;
            public double ClipTolerance { get; set; } = 0.002;

            /// <summary>
            /// Минимальная длина сварки вдоль ребра жесткости.
            /// </summary>
            public double MinWeldLength { get; set; } = 1e-5;

            /// <summary>
            /// Совместимое имя старого допуска.
            /// </summary>
            public double OrthoDotTol { get; set; } = 0.25;
        }

        /// <summary>
        /// Appends WELD_STIFF_* panels to shellModel.Panels and, when a bar index exists, also to
        /// the matching PanelsByBarId list. Null options mean defaults, and an empty model is left
        /// unchanged.
        /// </summary>
        public static void AddStiffenerSurfaceWelds(ShellModel shellModel, Options opt)
        {
            if (shellModel == null) throw new ArgumentNullException("shellModel");
            if (opt == null) opt = new Options();
            if (shellModel.Panels == null || shellModel.Panels.Count == 0) return;

            List<ShellPanel> added = new List<ShellPanel>();

            // With a populated bar index, each group is processed on its own, so stiffeners pair
            // only with panels under the same key; the key is also the last fallback for the
            // weld's bar id.
            if (shellModel.PanelsByBarId != null && shellModel.PanelsByBarId.Count > 0)
            {
                foreach (var kv in shellModel.PanelsByBarId)
                {
                    if (kv.Value == null || kv.Value.Count == 0) continue;
                    AddForPanelList(kv.Key, kv.Value, opt, added);
                }
            }
            else
            {
                // Without an index, all panels form one group with an empty key, so a weld whose
                // other ids are all blank ends up with BAR in its Id.
                AddForPanelList("", shellModel.Panels, opt, added);
            }

            if (added.Count == 0) return;

            for (int i = 0; i < added.Count; i++)
                shellModel.Panels.Add(added[i]);

            // The index is updated only after the foreach over PanelsByBarId has finished, because
            // a new key may be inserted below and changing a Dictionary during enumeration throws
            // InvalidOperationException.
            if (shellModel.PanelsByBarId != null && shellModel.PanelsByBarId.Count > 0)
            {
                for (int i = 0; i < added.Count; i++)
                {
                    ShellPanel w = added[i];
                    if (w == null) continue;
                    // Welds are filed under their own trimmed SourceBarId, which comes from the
                    // stiffener first, so it can differ from the group they were found in; welds
                    // with a blank id stay only in Panels.
                    string bid = (w.SourceBarId ?? "").Trim();
                    if (bid.Length == 0) continue;

                    List<ShellPanel> dst;
                    // A missing or null list for that id is replaced with a new one.
                    if (!shellModel.PanelsByBarId.TryGetValue(bid, out dst) || dst == null)
                    {
                        dst = new List<ShellPanel>();
                        shellModel.PanelsByBarId[bid] = dst;
                    }
                    dst.Add(w);
                }
            }
        }

        /// <summary>
        /// Pairs every SupportStiffener in one panel group with each requested web or flange panel
        /// of the same group, and appends the resulting welds to outNew. Stiffeners are gathered
        /// first, so the inner loop can scan the whole list for base panels.
        /// </summary>
        private static void AddForPanelList(
            string barId,
            List<ShellPanel> panels,
            Options opt,
            List<ShellPanel> outNew)
        {
            if (panels == null || panels.Count == 0) return;

            List<ShellPanel> stiffeners = new List<ShellPanel>();
            for (int i = 0; i < panels.Count; i++)
            {
                ShellPanel p = panels[i];
                if (p == null) continue;
                if (p.Kind != ShellPlateKind.SupportStiffener) continue;
                stiffeners.Add(p);
            }
            if (stiffeners.Count == 0) return;

            // The dedup set and the Id counter are local to this call, so weld numbering restarts
            // at W0000 for each group. Keys are compared ignoring case.
            HashSet<string> uniq = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int seq = 0;

            for (int sIdx = 0; sIdx < stiffeners.Count; sIdx++)
            {
                ShellPanel stiff = stiffeners[sIdx];
                if (stiff == null) continue;

                // The stiffener is treated as lying in the plane x = the mean of its four corner X
                // values, and base panels are sliced there.
                double stiffX = AverageX(stiff);

                for (int i = 0; i < panels.Count; i++)
                {
                    ShellPanel basePanel = panels[i];
                    // The stiffener itself and existing weld plates never serve as base panels; of
                    // the rest, only the kinds enabled in opt pass the next check.
                    if (basePanel == null || object.ReferenceEquals(basePanel, stiff)) continue;
                    if (basePanel.Kind == ShellPlateKind.WeldPlate) continue;

                    if (!IsRequestedBaseKind(basePanel.Kind, opt)) continue;

                    // SegmentIndex must match unless RestrictToSameSegment is false.
                    if (opt.RestrictToSameSegment && basePanel.SegmentIndex != stiff.SegmentIndex)
                        continue;

                    ShellPoint3 cutA, cutB;
                    // Gives the slice line through the base panel at stiffX; panels that do not
                    // reach that X are skipped.
                    if (!TryCutPanelAtX(basePanel, stiffX, opt.StationTolerance, out cutA, out cutB))
                        continue;

                    ShellVector3 offsetToStiff;
                    // Gives a vector of length h, half the base thickness, pointing from the base
                    // mid-surface toward the stiffener side of the plate.
                    if (!TryGetOffsetFromBaseMidSurfaceToStiffenerFace(stiff, basePanel, opt, out offsetToStiff))
                        continue;

                    ShellPoint3 s0, s1, t0, t1;
                    // s0–s1 is the base face line limited to the stiffener's Y–Z box, and t0–t1 is
                    // the same parameter range on the unshifted mid-surface slice, so each s point
                    // lies one offset vector from its t point.
                    if (!TryClipConnectorLinesToStiffener(
                            stiff, cutA, cutB, offsetToStiff,
                            opt.ClipTolerance,
                            out s0, out s1, out t0, out t1))
                        continue;

                    // A weld is rejected if it is too short along the stiffener or has no gap; the
                    // gap is the mean of the two end spans, which is normally h.
                    if (Dist(s0, s1) < opt.MinWeldLength) continue;
                    if (0.5 * (Dist(s0, t0) + Dist(s1, t1)) <= 1e-9) continue;

                    // A candidate whose stiffener Id, base Id and endpoints (rounded to 0.001)
                    // match an earlier one gets the same key, and only the first becomes a weld.
                    string key = MakeKey(stiff, basePanel, s0, s1, t0, t1);
                    if (uniq.Contains(key)) continue;
                    uniq.Add(key);

                    ShellPanel weld;
                    if (TryCreateGapConnector(
                            barId,
                            stiff,
                            basePanel,
                            s0,
                            s1,
                            t0,
                            t1,
                            opt,
                            ref seq,
                            out weld))
                    {
                        outNew.Add(weld);
                    }
                }
            }
        }

        /// <summary>
        /// Only Web, TopFlange and BottomFlange can be welded to; every other kind returns false.
        /// </summary>
        private static bool IsRequestedBaseKind(ShellPlateKind kind, Options opt)
        {
            if (kind == ShellPlateKind.Web) return opt.CreateWebWelds;
            if (kind == ShellPlateKind.TopFlange) return opt.CreateTopFlangeWelds;
            if (kind == ShellPlateKind.BottomFlange) return opt.CreateBottomFlangeWelds;
            return false;
        }

        /// <summary>
        /// Builds the weld quad from the clipped lines and copies identity data from the stiffener,
        /// falling back to the base panel and then to the group key. The counter advances only when
        /// a weld is actually created.
        /// </summary>
        private static bool TryCreateGapConnector(
            string barId,
            ShellPanel stiff,
            ShellPanel basePanel,
            ShellPoint3 stiff0,
            ShellPoint3 stiff1,
            ShellPoint3 target0,
            ShellPoint3 target1,
            Options opt,
            ref int counter,
            out ShellPanel weld)
        {
            weld = null;

            double connectorLength = Dist(stiff0, stiff1);
            if (connectorLength <= 1e-12) return false;

            // Example: a base thickness of 0.02 gives h = 0.01, so both end spans and the width
            // are 0.01.
            double connectorWidth = 0.5 * (Dist(stiff0, target0) + Dist(stiff1, target1));
            if (connectorWidth <= 1e-9) return false;

            weld = new ShellPanel();

            weld.Kind = ShellPlateKind.WeldPlate;
            weld.SubKind = ShellPlateSubKind.None;
            // The bar id is taken in this order: stiffener SourceBarId, stiffener BarId, base
            // SourceBarId, group key. Each is trimmed, and the result is empty if all are blank.
            weld.SourceBarId = FirstNonEmpty(
                stiff.SourceBarId,
                FirstNonEmpty(stiff.BarId,
                    FirstNonEmpty(basePanel.SourceBarId, barId)));
            weld.SegmentIndex = stiff.SegmentIndex;

            weld.MaterialName = FirstNonEmpty(stiff.MaterialName, basePanel.MaterialName);
            weld.SectionName = "WELD_STIFF_" + LongKind(basePanel.Kind) + "_GAP";
            weld.Thickness = ResolveWeldThickness(stiff, basePanel, opt);
            // Topology comes from the stiffener unless it is Auto, in which case it comes from the
            // base panel.
            weld.SectionTopology = stiff.SectionTopology != ShellSectionTopology.Auto
                ? stiff.SectionTopology
                : basePanel.SectionTopology;

            // Corners run s0, s1 along the base face, then t1, t0 back along the mid-surface, so
            // the outline goes round the quad without crossing itself.
            weld.A = stiff0;
            weld.B = stiff1;
            weld.C = target1;
            weld.D = target0;
            weld.Length = connectorLength;
            weld.Width = connectorWidth;

            weld.BarId = FirstNonEmpty(stiff.BarId, weld.SourceBarId);
            weld.SupportNodeId = stiff.SupportNodeId;
            weld.XAlong = stiff.XAlong;
            // Example: the first weld of its group on a top flange, with bar id "B 1" in segment
            // 2, gets WELD_STIFF_TOP_B_1_S002_W0000; counter++ uses the current value and then
            // increments it.
            weld.Id = string.Format(
                CultureInfo.InvariantCulture,
                "WELD_STIFF_{0}_{1}_S{2:000}_W{3:0000}",
                ShortKind(basePanel.Kind),
                SafeId(weld.SourceBarId),
                weld.SegmentIndex,
                counter++);

            return true;
        }

        /// <summary>
        /// With UseMinThicknessOfConnectedPlates, returns the smaller positive thickness of the two
        /// plates (0.02 and 0.012 give 0.012), or the only positive one. If that flag is off or
        /// neither thickness is positive, returns WeldThickness if positive, then WeldLeg if
        /// positive, then 0.006.
        /// </summary>
        private static double ResolveWeldThickness(ShellPanel a, ShellPanel b, Options opt)
        {
            if (opt == null) return 0.006;

            if (opt.UseMinThicknessOfConnectedPlates)
            {
                double ta = SafeThickness(a);
                double tb = SafeThickness(b);
                if (ta > 1e-12 && tb > 1e-12) return Math.Min(ta, tb);
                if (ta > 1e-12) return ta;
                if (tb > 1e-12) return tb;
            }

            double explicitThickness = opt.WeldThickness;
            if (explicitThickness > 1e-12)
                return explicitThickness;

            double leg = opt.WeldLeg;
            if (leg > 1e-12) return leg;

            return 0.006;
        }

        /// <summary>
        /// Distance from a base plate's mid-surface to its face: half its thickness when positive,
        /// otherwise WeldLeg itself (not halved), otherwise 0.006.
        /// </summary>
        private static double HalfConnectedPlateThickness(ShellPanel p, Options opt)
        {
            double t = SafeThickness(p);
            if (t > 1e-12) return 0.5 * t;

            if (opt != null && opt.WeldLeg > 1e-12)
                return opt.WeldLeg;

            return 0.006;
        }

        /// <summary>
        /// Null panels and thicknesses at or below 1e-12 read as 0, so callers can test a single
        /// threshold.
        /// </summary>
        private static double SafeThickness(ShellPanel p)
        {
            if (p == null) return 0.0;
            if (p.Thickness <= 1e-12) return 0.0;
            return p.Thickness;
        }

        /// <summary>
        /// Chooses the direction from the base mid-surface toward the stiffener using fixed axes, Z
        /// for flanges and Y for webs. Returns false for any other kind or for a non-positive h.
        /// </summary>
        private static bool TryGetOffsetFromBaseMidSurfaceToStiffenerFace(
            ShellPanel stiff,
            ShellPanel basePanel,
            Options opt,
            out ShellVector3 offset)
        {
            offset = new ShellVector3(0.0, 0.0, 0.0);

            if (stiff == null || basePanel == null) return false;
            double h = HalfConnectedPlateThickness(basePanel, opt);
            if (h <= 1e-12) return false;

            // The stiffener is taken to lie below a top flange and above a bottom flange; its Z
            // position is not checked.
            if (basePanel.Kind == ShellPlateKind.TopFlange)
            {
                offset = new ShellVector3(0.0, 0.0, -h);
                return true;
            }

            if (basePanel.Kind == ShellPlateKind.BottomFlange)
            {
                offset = new ShellVector3(0.0, 0.0, +h);
                return true;
            }

            // For a web, the side is chosen by mean Y: if the web's mean Y is at or below the
            // stiffener's, the face moves +h in Y, otherwise -h, so equal means go to +Y.
            if (basePanel.Kind == ShellPlateKind.Web)
            {
                double stiffY = AverageY(stiff);
                double webY = AverageY(basePanel);
                bool webIsLowerSide = (webY <= stiffY);
                double dy = webIsLowerSide ? +h : -h;
                offset = new ShellVector3(0.0, dy, 0.0);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Liang–Barsky clip of the shifted line p0→p1 against the stiffener's axis-aligned Y–Z
        /// bounding box; X is ignored because both lie in the same cutting plane. The resulting
        /// parameter range [t0, t1] is applied to both the shifted and the unshifted lines.
        /// </summary>
        private static bool TryClipConnectorLinesToStiffener(
            ShellPanel stiff,
            ShellPoint3 target0Full,
            ShellPoint3 target1Full,
            ShellVector3 offsetToStiffener,
            double tol,
            out ShellPoint3 stiff0,
            out ShellPoint3 stiff1,
            out ShellPoint3 target0,
            out ShellPoint3 target1)
        {
            stiff0 = default(ShellPoint3);
            stiff1 = default(ShellPoint3);
            target0 = default(ShellPoint3);
            target1 = default(ShellPoint3);

            if (stiff == null) return false;

            ShellPoint3 p0 = target0Full + offsetToStiffener;
            ShellPoint3 p1 = target1Full + offsetToStiffener;

            double minY, maxY, minZ, maxZ;
            GetYzBounds(stiff, out minY, out maxY, out minZ, out maxZ);

            double t0 = 0.0;
            double t1 = 1.0;

            double y0 = p0.Y;
            double z0 = p0.Z;
            double dy = p1.Y - y0;
            double dz = p1.Z - z0;

            // The four half-planes are tested in order: y ≥ minY, y ≤ maxY, z ≥ minZ, z ≤ maxZ.
            // Example: a shifted line from y = -0.1 to 0.1 at z = 0.3, clipped to y in [-0.05,
            // 0.05] and z in [0, 0.3], gives t0 = 0.25 and t1 = 0.75. Both z tests see dz = 0 and
            // pass, with q = 0.3 and q = 0.
            if (!ClipTestTol(-dy, y0 - minY, ref t0, ref t1, tol)) return false;
            if (!ClipTestTol(dy, maxY - y0, ref t0, ref t1, tol)) return false;
            if (!ClipTestTol(-dz, z0 - minZ, ref t0, ref t1, tol)) return false;
            if (!ClipTestTol(dz, maxZ - z0, ref t0, ref t1, tol)) return false;

            // An empty range rejects the pair, and a clipped line of 1e-9 or less also returns
            // false.
            if (t1 < t0) return false;
            stiff0 = Lerp(p0, p1, t0);
            stiff1 = Lerp(p0, p1, t1);
            target0 = Lerp(target0Full, target1Full, t0);
            target1 = Lerp(target0Full, target1Full, t1);

            return Dist(stiff0, stiff1) > 1e-9;
        }

        /// <summary>
        /// Clip-test variant with a sign-tolerance: q in [-tol, tol] is allowed
        /// (treated as on the boundary). This handles floating-point cases where
        /// the slice plane lands exactly on a stiffener face (q = ±2.2e-14 etc).
        /// </summary>
        private static bool ClipTestTol(
            double p,
            double q,
            ref double t0,
            ref double t1,
            double tol)
        {
            // p is how fast the line moves out across one boundary, and q is how far the start
            // point lies inside it.
            if (tol < 0.0) tol = 0.0;

            // A line parallel to the boundary is kept only if its start lies inside, or at most
            // tol outside, measured in coordinate units.
            if (Math.Abs(p) <= 1e-12)
            {
                return (q >= -tol);
            }

            double r = q / p;

            // A negative p marks an entering boundary and can only raise t0; a positive p marks a
            // leaving one and can only lower t1. Here tol widens the rejection test in parameter
            // units, but a crossed range is still rejected by the caller's t1 < t0 check.
            if (p < 0.0)
            {
                if (r > t1 + tol) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0 - tol) return false;
                if (r < t1) t1 = r;
            }

            // Clamping keeps the range inside the original segment.
            if (t0 < 0.0) t0 = 0.0;
            if (t1 > 1.0) t1 = 1.0;
            return true;
        }

        /// <summary>
        /// Slices the quad's four edges with the plane X = x and returns the two cut points
        /// furthest apart, so a plane through a corner or along an edge still yields one chord.
        /// Returns false if fewer than two distinct points are found or if they nearly coincide.
        /// </summary>
        private static bool TryCutPanelAtX(
            ShellPanel p,
            double x,
            double tol,
            out ShellPoint3 a,
            out ShellPoint3 b)
        {
            a = default(ShellPoint3);
            b = default(ShellPoint3);
            if (p == null) return false;
            // A non-positive tolerance falls back to 1e-6, so corner snapping and point merging
            // still work.
            if (tol <= 0.0) tol = 1e-6;

            List<ShellPoint3> pts = new List<ShellPoint3>();
            AddCutEdge(pts, p.A, p.B, x, tol);
            AddCutEdge(pts, p.B, p.C, x, tol);
            AddCutEdge(pts, p.C, p.D, x, tol);
            AddCutEdge(pts, p.D, p.A, x, tol);

            if (pts.Count < 2) return false;

            double bestLen = -1.0;
            int bestI = 0;
            int bestJ = 1;

            // Brute-force search over all pairs; pts holds at most eight points, two per edge.
            for (int i = 0; i < pts.Count; i++)
            {
                for (int j = i + 1; j < pts.Count; j++)
                {
                    double dd = Dist(pts[i], pts[j]);
                    if (dd > bestLen)
                    {
                        bestLen = dd;
                        bestI = i;
                        bestJ = j;
                    }
                }
            }

            if (bestLen <= 1e-9) return false;
            a = pts[bestI];
            b = pts[bestJ];
            return true;
        }

        /// <summary>
        /// Adds the points where edge p0–p1 meets the plane: both ends if the edge lies within tol
        /// of the plane, one end if only that end does, otherwise the interpolated crossing when
        /// the ends are on opposite sides. Example: an edge from x = 0 to 2 cut at x = 1 gives t =
        /// 0.5, the edge midpoint.
        /// </summary>
        private static void AddCutEdge(
            List<ShellPoint3> pts,
            ShellPoint3 p0,
            ShellPoint3 p1,
            double x,
            double tol)
        {
            double d0 = p0.X - x;
            double d1 = p1.X - x;

            bool z0 = Math.Abs(d0) <= tol;
            bool z1 = Math.Abs(d1) <= tol;

            if (z0 && z1)
            {
                AddUniquePoint(pts, p0, tol);
                AddUniquePoint(pts, p1, tol);
                return;
            }
            if (z0) { AddUniquePoint(pts, p0, tol); return; }
            if (z1) { AddUniquePoint(pts, p1, tol); return; }

            bool cross01 = (d0 < 0.0 && d1 > 0.0) || (d0 > 0.0 && d1 < 0.0);
            if (!cross01) return;

            double denom = p1.X - p0.X;
            if (Math.Abs(denom) <= 1e-12) return;

            double t = (x - p0.X) / denom;
            if (t < -1e-9 || t > 1.0 + 1e-9) return;
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;

            AddUniquePoint(pts, Lerp(p0, p1, t), tol);
        }

        /// <summary>
        /// Skips p if any stored point lies within tol, so a corner shared by two edges is counted
        /// once.
        /// </summary>
        private static void AddUniquePoint(List<ShellPoint3> pts, ShellPoint3 p, double tol)
        {
            for (int i = 0; i < pts.Count; i++)
                if (Dist(pts[i], p) <= tol) return;
            pts.Add(p);
        }

        /// <summary>
        /// Axis-aligned Y and Z extent of the four corners; the clip treats the stiffener as this
        /// box.
        /// </summary>
        private static void GetYzBounds(
            ShellPanel p,
            out double minY,
            out double maxY,
            out double minZ,
            out double maxZ)
        {
            minY = Math.Min(Math.Min(p.A.Y, p.B.Y), Math.Min(p.C.Y, p.D.Y));
            maxY = Math.Max(Math.Max(p.A.Y, p.B.Y), Math.Max(p.C.Y, p.D.Y));
            minZ = Math.Min(Math.Min(p.A.Z, p.B.Z), Math.Min(p.C.Z, p.D.Z));
            maxZ = Math.Max(Math.Max(p.A.Z, p.B.Z), Math.Max(p.C.Z, p.D.Z));
        }

        /// <summary>
        /// Clamps t to [0, 1], so this never extrapolates beyond the endpoints.
        /// </summary>
        private static ShellPoint3 Lerp(ShellPoint3 a, ShellPoint3 b, double t)
        {
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            return new ShellPoint3(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t,
                a.Z + (b.Z - a.Z) * t);
        }

        private static double AverageX(ShellPanel p)
        {
            return 0.25 * (p.A.X + p.B.X + p.C.X + p.D.X);
        }

        private static double AverageY(ShellPanel p)
        {
            return 0.25 * (p.A.Y + p.B.Y + p.C.Y + p.D.Y);
        }

        /// <summary>
        /// Trims both strings and returns the first non-blank one, or an empty string, never null.
        /// </summary>
        private static string FirstNonEmpty(string a, string b)
        {
            a = (a ?? "").Trim();
            if (a.Length > 0) return a;
            b = (b ?? "").Trim();
            if (b.Length > 0) return b;
            return "";
        }

        /// <summary>
        /// Blank ids become BAR, and spaces turn into underscores, so the id stays one token inside
        /// the weld Id.
        /// </summary>
        private static string SafeId(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return "BAR";
            return s.Replace(" ", "_");
        }

        /// <summary>
        /// Gives the short code used in weld Ids, while LongKind gives the word used in
        /// SectionName; other kinds fall back to their enum name in upper case.
        /// </summary>
        private static string ShortKind(ShellPlateKind kind)
        {
            if (kind == ShellPlateKind.TopFlange) return "TOP";
            if (kind == ShellPlateKind.BottomFlange) return "BOT";
            if (kind == ShellPlateKind.Web) return "WEB";
            return kind.ToString().ToUpperInvariant();
        }

        private static string LongKind(ShellPlateKind kind)
        {
            if (kind == ShellPlateKind.TopFlange) return "TOPFLANGE";
            if (kind == ShellPlateKind.BottomFlange) return "BOTTOMFLANGE";
            if (kind == ShellPlateKind.Web) return "WEB";
            return kind.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// The key joins the two panel Ids with all four endpoints, each rounded to thousandths.
        /// </summary>
        private static string MakeKey(
            ShellPanel stiff,
            ShellPanel basePanel,
            ShellPoint3 stiff0,
            ShellPoint3 stiff1,
            ShellPoint3 target0,
            ShellPoint3 target1)
        {
            return stiff.Id + "|" + basePanel.Id + "|" + Q(stiff0) + "|" + Q(stiff1) + "|" + Q(target0) + "|" + Q(target1);
        }

        /// <summary>
        /// Scales each coordinate by 1000 and rounds to an integer with Math.Round's default
        /// half-to-even rule; for example, (1.2344, 0.0504, -0.3) becomes 1234,50,-300.
        /// </summary>
        private static string Q(ShellPoint3 p)
        {
            return ((int)Math.Round(p.X * 1000.0)).ToString(CultureInfo.InvariantCulture) + "," +
                   ((int)Math.Round(p.Y * 1000.0)).ToString(CultureInfo.InvariantCulture) + "," +
                   ((int)Math.Round(p.Z * 1000.0)).ToString(CultureInfo.InvariantCulture);
        }

        private static double Dist(ShellPoint3 a, ShellPoint3 b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
