/*
 * Adds weld-plate shell panels to a ShellModel, each one bridging a web panel to a top or bottom
 * flange panel. AddWebFlangeWelds groups panels by bar, drops bars whose section topology rules
 * out welds, then splits each bar by segment and sorts the panels into webs, top flanges and
 * bottom flanges. For each web, the highest-Z and lowest-Z edges are matched to a flange, either
 * edge-to-edge by direction and mean endpoint distance, or by projecting the web edge along Z onto
 * the flange plane. The chosen target line is turned to run the same way as the web edge, and a
 * quad panel is built between the two. New panels are collected first and appended to Panels and
 * PanelsByBarId only at the end, so they never become candidates in the same call.
 */
using System;
using System.Collections.Generic;

namespace IxneLia.Shells
{
    /// <summary>
    /// Static class with no fields; the only state it touches is the model passed in and the panels
    /// that model holds.
    /// </summary>
    public static class ShellWebFlangeWeldBuilder
    {
        /// <summary>
        /// Switches read during one AddWebFlangeWelds call; a null Options is replaced by a fresh
        /// instance with these defaults.
        /// </summary>
        public sealed class Options
        {
            public bool CreateTopWebWelds { get; set; } = true;
            public bool CreateBottomWebWelds { get; set; } = true;

            /// <summary>
            /// When false, the weld starts at the web endpoints moved to the target line's Z (X and
            /// Y kept) rather than at the web edge itself.
            /// </summary>
            public bool TopWebWeldWithOffset { get; set; } = true;
            public bool BottomWebWeldWithOffset { get; set; } = true;

            /// <summary>
            /// Read only when the matching offset flag is false; the web panel's own edge vertices
            /// in the model are then moved to those new Z values.
            /// </summary>
            public bool StretchWebToFlangeCenterlineWhenNoOffset { get; set; } = true;

            /// <summary>
            /// Largest accepted mean endpoint distance between the web edge and a flange target, in
            /// model units; zero or negative removes the limit in both search routines.
            /// </summary>
            public double MaxEdgeGap { get; set; } = 0.200;
            /// <summary>
            /// A connector whose mean width (mean of its two web-to-target distances) falls below
            /// this is not created and consumes no id number.
            /// </summary>
            public double MinPanelWidth { get; set; } = 1e-5;

            /// <summary>
            /// Third choice in ResolveWeldThickness, after connected-plate thickness and
            /// WeldThickness.
            /// </summary>
            public double WeldLeg { get; set; } = 0.006;

            // sadece aynı segment / aynı section içindeki plakaları eşleştir
            public bool RestrictToSameSegment { get; set; } = true;

            /// <summary>
            /// When false, ShouldCreateWebFlangeWelds accepts every bar and the three
            /// CreateWeldsFor flags below are not consulted.
            /// </summary>
            public bool RespectSectionTopology { get; set; } = true;

            public bool CreateWeldsForHotRolledI { get; set; } = true;
            public bool CreateWeldsForRhsShs { get; set; } = true;
            public bool CreateWeldsForAngle { get; set; } = true;

            /// <summary>
            /// When true, the thinner of web and flange wins, or whichever of the two has a
            /// positive thickness.
            /// </summary>
            public bool UseMinThicknessOfConnectedPlates { get; set; } = false;

            /// <summary>
            /// Zero or negative counts as unset, so WeldLeg is used next.
            /// </summary>
            public double WeldThickness { get; set; } = 0.0;

            /// <summary>
            /// Bottom welds first try projecting the web's bottom edge along Z onto each bottom
            /// flange plane.
            /// </summary>
            public bool UseBottomFlangeSurfaceProjection { get; set; } = true;

            /// <summary>
            /// Lets bottom welds fall back to edge matching after a failed projection; with
            /// projection disabled the edge search runs regardless of this flag.
            /// </summary>
            public bool AllowBottomFlangeEdgeFallback { get; set; } = false;

            public bool UseTopFlangeSurfaceProjectionIfNoEdgeFound { get; set; } = false;
        }

        /// <summary>
        /// Plane through vertex A of a panel, with unit normal AB × AD; used only for vertical
        /// projection.
        /// </summary>
        private struct PlaneInfo
        {
            public ShellPoint3 P0;
            public ShellVector3 N;

            public static bool TryFromPanel(ShellPanel p, out PlaneInfo plane)
            {
                plane = new PlaneInfo();
                if (p == null) return false;

                ShellVector3 ab = p.B - p.A;
                ShellVector3 ad = p.D - p.A;
                ShellVector3 n = ShellGeom.Cross(ab, ad);
                // Collinear or zero-length AB and AD give no usable normal, so that panel is
                // skipped by the projection searches.
                if (n.Length() <= 1e-12) return false;

                plane.P0 = p.A;
                plane.N = n.Normalize();
                return true;
            }

            /// <summary>
            /// Positive on the side N points to; because N is unit length, the magnitude is the
            /// true distance to the plane.
            /// </summary>
            public double SignedDistance(ShellPoint3 p)
            {
                return ShellGeom.Dot(N, p - P0);
            }
        }

        /// <summary>
        /// A directed segment. I0 and I1 are vertex indices 0..3 (A..D) of Parent, or -1 for a
        /// projected line with no panel vertices. Dir is the unit vector from P0 to P1.
        /// </summary>
        private struct EdgeInfo
        {
            public ShellPanel Parent;
            public int I0;
            public int I1;
            public ShellPoint3 P0;
            public ShellPoint3 P1;
            public ShellVector3 Dir;
            public double Length;
        }

        public static void AddWebFlangeWelds(
            ShellModel shellModel,
            Options opt)
        {
            if (shellModel == null)
                throw new ArgumentNullException("shellModel");

            if (opt == null)
                opt = new Options();

            if (shellModel.Panels == null || shellModel.Panels.Count == 0)
                return;

            List<ShellPanel> newWelds = new List<ShellPanel>();

            // With a per-bar index, only panels listed under some bar are searched. Without one,
            // all panels form a single group with an empty bar id.
            if (shellModel.PanelsByBarId != null && shellModel.PanelsByBarId.Count > 0)
            {
                foreach (KeyValuePair<string, List<ShellPanel>> kv in shellModel.PanelsByBarId)
                {
                    if (kv.Value == null || kv.Value.Count == 0)
                        continue;

                    // Bu eleman topoloji olarak gerçekten kompozit section değilse
                    // flange-web weld üretme. Aksi halde IPE / RHS içinde ortadaki yapay welds oluşur.
                    if (!ShouldCreateWebFlangeWelds(shellModel, kv.Key, kv.Value, opt))
                        continue;

                    AddForPanelList(
                        kv.Key,
                        kv.Value,
                        opt,
                        newWelds);
                }
            }
            else
            {
                AddForPanelList(
                    "",
                    shellModel.Panels,
                    opt,
                    newWelds);
            }

            // Welds are appended only after every group has been searched, so a weld made here
            // never becomes a match candidate in this call.
            if (newWelds.Count == 0)
                return;

            for (int i = 0; i < newWelds.Count; i++)
                shellModel.Panels.Add(newWelds[i]);

            if (shellModel.PanelsByBarId != null && shellModel.PanelsByBarId.Count > 0)
            {
                for (int i = 0; i < newWelds.Count; i++)
                {
                    ShellPanel w = newWelds[i];
                    if (w == null) continue;

                    // Each weld is also filed under its trimmed SourceBarId, creating the list if
                    // needed; a weld whose id is empty stays only in Panels.
                    string key = (w.SourceBarId ?? "").Trim();
                    if (key.Length == 0) continue;

                    List<ShellPanel> listForBar;
                    if (!shellModel.PanelsByBarId.TryGetValue(key, out listForBar) || listForBar == null)
                    {
                        listForBar = new List<ShellPanel>();
                        shellModel.PanelsByBarId[key] = listForBar;
                    }

                    listForBar.Add(w);
                }
            }
        }

        /// <summary>
        /// Topology comes from the model's per-bar map first, then from the first panel whose
        /// topology is not Auto; only a result still Auto reaches the accept-all case.
        /// </summary>
        private static bool ShouldCreateWebFlangeWelds(
            ShellModel shellModel,
            string barId,
            List<ShellPanel> panels,
            Options opt)
        {
            if (opt == null || !opt.RespectSectionTopology)
                return true;

            ShellSectionTopology top = ShellSectionTopology.Auto;

            if (shellModel != null && shellModel.TopologyByBarId != null && !string.IsNullOrWhiteSpace(barId))
                shellModel.TopologyByBarId.TryGetValue(barId, out top);

            if (top == ShellSectionTopology.Auto && panels != null)
            {
                for (int i = 0; i < panels.Count; i++)
                {
                    ShellPanel p = panels[i];
                    if (p == null) continue;

                    if (p.SectionTopology != ShellSectionTopology.Auto)
                    {
                        top = p.SectionTopology;
                        break;
                    }
                }
            }

            switch (top)
            {
                case ShellSectionTopology.Auto:
                    // Sınıflandıramadıysak compat için eski davranış korunsun.
                    return true;

                case ShellSectionTopology.WeldedBox:
                case ShellSectionTopology.WeldedI:
                case ShellSectionTopology.GenericRectangularRegions:
                    // Gerçek kompozit section. Web-flange weld üretmek doğru.
                    return true;

                case ShellSectionTopology.HotRolledI:
                    return opt.CreateWeldsForHotRolledI;

                case ShellSectionTopology.RHS_SHS:
                    return opt.CreateWeldsForRhsShs;

                case ShellSectionTopology.Angle:
                    return opt.CreateWeldsForAngle;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Grouping by SegmentIndex lets a web pair only with flanges of its own segment.
        /// Unrestricted mode passes -1, and AddConnectorPanel then uses the web's own SegmentIndex.
        /// </summary>
        private static void AddForPanelList(string barId, List<ShellPanel> panels, Options opt, List<ShellPanel> outNew)
        {
            if (panels == null || panels.Count == 0)
                return;

            if (opt.RestrictToSameSegment)
            {
                Dictionary<int, List<ShellPanel>> bySeg = new Dictionary<int, List<ShellPanel>>();

                for (int i = 0; i < panels.Count; i++)
                {
                    ShellPanel p = panels[i];
                    if (p == null) continue;

                    // Existing weld (e.g., Beam-end plate) and support stiffeners should not be treated
                    // as section elements for web-flange weld matching.
                    if (p.Kind == ShellPlateKind.WeldPlate || p.Kind == ShellPlateKind.SupportStiffener)
                        continue;

                    List<ShellPanel> lst;
                    if (!bySeg.TryGetValue(p.SegmentIndex, out lst) || lst == null)
                    {
                        lst = new List<ShellPanel>();
                        bySeg[p.SegmentIndex] = lst;
                    }

                    lst.Add(p);
                }

                foreach (KeyValuePair<int, List<ShellPanel>> kv in bySeg)
                {
                    AddForSegment(barId, kv.Key, kv.Value, opt, outNew);
                }
            }
            else
            {
                AddForSegment(barId, -1, panels, opt, outNew);
            }
        }

        /// <summary>
        /// Only Web, TopFlange and BottomFlange panels take part; other kinds in the list are
        /// ignored here.
        /// </summary>
        private static void AddForSegment(string barId, int segmentIndex, List<ShellPanel> panels, Options opt, List<ShellPanel> outNew)
        {
            if (panels == null || panels.Count == 0)
                return;

            List<ShellPanel> webs = new List<ShellPanel>();
            List<ShellPanel> topFlanges = new List<ShellPanel>();
            List<ShellPanel> bottomFlanges = new List<ShellPanel>();

            int counter;

            for (int i = 0; i < panels.Count; i++)
            {
                ShellPanel p = panels[i];
                if (p == null) continue;

                if (p.Kind == ShellPlateKind.Web)
                    webs.Add(p);
                else if (p.Kind == ShellPlateKind.TopFlange)
                    topFlanges.Add(p);
                else if (p.Kind == ShellPlateKind.BottomFlange)
                    bottomFlanges.Add(p);
            }

            // One counter for the whole group, shared by top and bottom welds and advanced only
            // when a panel is emitted, so ids in a group run W0000, W0001, … without gaps.
            counter = 0;

            for (int wi = 0; wi < webs.Count; wi++)
            {
                ShellPanel web = webs[wi];
                if (web == null) continue;

                // Top runs before bottom for each web. In no-offset stretch mode, the top pass may
                // already have moved web vertices before the bottom edge is read.
                if (opt.CreateTopWebWelds && topFlanges.Count > 0)
                {
                    TryAddTopWebFlangeWeld(
                        barId,
                        segmentIndex,
                        web,
                        topFlanges,
                        opt,
                        ref counter,
                        outNew);
                }

                if (opt.CreateBottomWebWelds && bottomFlanges.Count > 0)
                {
                    TryAddBottomWebFlangeWeld(
                        barId,
                        segmentIndex,
                        web,
                        bottomFlanges,
                        opt,
                        ref counter,
                        outNew);
                }
            }
        }

        private static bool TryAddTopWebFlangeWeld(
            string barId,
            int segmentIndex,
            ShellPanel web,
            List<ShellPanel> topFlanges,
            Options opt,
            ref int counter,
            List<ShellPanel> outNew)
        {
            EdgeInfo webEdge;
            // The web's top edge is its highest-mean-Z edge; the flange search is made relative to
            // it.
            if (!TryGetWebLongitudinalEdge(web, top: true, edge: out webEdge))
                return false;

            ShellPanel bestFlange;
            EdgeInfo bestEdge;
            double bestGap;

            // Both searches always run. The projection wins when it succeeds and either the web is
            // hot-rolled I, RHS/SHS or angle, or no edge lay within MaxEdgeGap.
            bool edgeFound = TryFindBestTopFlangeEdge(
                topFlanges,
                webEdge,
                opt.MaxEdgeGap,
                out bestFlange,
                out bestEdge,
                out bestGap);

            ShellPanel proj;
            EdgeInfo projEdge;
            double projGap;

            if (TryFindBestTopFlangeVerticalProjection(
                topFlanges,
                webEdge,
                opt.MaxEdgeGap,
                out proj,
                out projEdge,
                out projGap) &&
                (TopologyPrefersTopSurfaceProjection(web) || !edgeFound))
            {
                bestFlange = proj;
                bestEdge = projEdge;
                bestGap = projGap;
            }
            else if (!edgeFound)
            {
                return false;
            }

            // Puts the target's P0 next to web P0, so that the quad A=web0, B=web1, C=target1,
            // D=target0 does not cross itself.
            OrientEdgeToMatch(webEdge, ref bestEdge);

            ShellPoint3 w0 = webEdge.P0;
            ShellPoint3 w1 = webEdge.P1;

            // Example: web top at z=0.49 and a projected target directly above at z=0.50. The
            // moved web points coincide with the target, the width is 0 and no weld is made; an
            // edge target 0.1 to the side instead gives a horizontal weld of width 0.1.
            if (!opt.TopWebWeldWithOffset)
            {
                ShellPoint3 ww0 = new ShellPoint3(w0.X, w0.Y, bestEdge.P0.Z);
                ShellPoint3 ww1 = new ShellPoint3(w1.X, w1.Y, bestEdge.P1.Z);

                if (opt.StretchWebToFlangeCenterlineWhenNoOffset)
                {
                    // Changes the web panel object held by the model, so later reads of this web,
                    // including the bottom-edge lookup, see the moved geometry.
                    SetPanelVertex(ref web, webEdge.I0, ww0);
                    SetPanelVertex(ref web, webEdge.I1, ww1);
                }

                w0 = ww0;
                w1 = ww1;
            }

            return AddConnectorPanel(
                true,
                barId,
                segmentIndex,
                web,
                bestFlange,
                w0,
                w1,
                bestEdge.P0,
                bestEdge.P1,
                opt,
                ref counter,
                outNew);
        }

        private static bool TryAddBottomWebFlangeWeld(
            string barId,
            int segmentIndex,
            ShellPanel web,
            List<ShellPanel> bottomFlanges,
            Options opt,
            ref int counter,
            List<ShellPanel> outNew)
        {
            EdgeInfo webEdge;
            // The bottom edge is the web edge with the lowest mean Z.
            if (!TryGetWebLongitudinalEdge(web, top: false, edge: out webEdge))
                return false;

            // Sadece edge-to-edge değil: nokta düzeyi yüzey projeksiyonu ile bul
            ShellPanel bestFlange = null;
            EdgeInfo targetEdge = new EdgeInfo();
            double bestGap = double.MaxValue;

            // The generic edge matcher runs when projection is disabled, or when projection failed
            // and AllowBottomFlangeEdgeFallback is set.
            bool found = opt.UseBottomFlangeSurfaceProjection && TryFindBestBottomFlangeVerticalProjection(
                bottomFlanges,
                webEdge,
                opt.MaxEdgeGap,
                out bestFlange,
                out targetEdge,
                out bestGap);

            if (!found && (!opt.UseBottomFlangeSurfaceProjection || opt.AllowBottomFlangeEdgeFallback))
                found = TryFindBestTopFlangeEdge(bottomFlanges, webEdge, opt.MaxEdgeGap, out bestFlange, out targetEdge, out bestGap);

            if (!found)
            {
                return false;
            }

            OrientEdgeToMatch(webEdge, ref targetEdge);

            ShellPoint3 w0 = webEdge.P0;
            ShellPoint3 w1 = webEdge.P1;

            if (!opt.BottomWebWeldWithOffset)
            {
                ShellPoint3 ww0 = new ShellPoint3(w0.X, w0.Y, targetEdge.P0.Z);
                ShellPoint3 ww1 = new ShellPoint3(w1.X, w1.Y, targetEdge.P1.Z);

                if (opt.StretchWebToFlangeCenterlineWhenNoOffset)
                {
                    SetPanelVertex(ref web, webEdge.I0, ww0);
                    SetPanelVertex(ref web, webEdge.I1, ww1);
                }

                w0 = ww0;
                w1 = ww1;
            }

            return AddConnectorPanel(
                false,
                barId,
                segmentIndex,
                web,
                bestFlange,
                w0,
                w1,
                targetEdge.P0,
                targetEdge.P1,
                opt,
                ref counter,
                outNew);
        }

        /// <summary>
        /// Builds the quad A=web0, B=web1, C=target1, D=target0, so AB follows the web edge and AD
        /// spans the gap. Length is the web edge length and Width the mean gap.
        /// </summary>
        private static bool AddConnectorPanel(
            bool top,
            string barId,
            int segmentIndex,
            ShellPanel web,
            ShellPanel flange,
            ShellPoint3 web0,
            ShellPoint3 web1,
            ShellPoint3 target0,
            ShellPoint3 target1,
            Options opt,
            ref int counter,
            List<ShellPanel> outNew)
        {
            // Example: gaps of 0.1005 at both ends give a width of 0.1005; a gap of 0 at both ends
            // gives 0, which is rejected under the default 1e-5.
            double w2t = 0.5 * (Dist(web0, target0) + Dist(web1, target1));
            if (w2t < opt.MinPanelWidth)
                return false;

            ShellPanel p = new ShellPanel();
            p.Kind = ShellPlateKind.WeldPlate;
            p.SubKind = ShellPlateSubKind.None;

            // The bar id prefers the web's, then the flange's, then the group key, each trimmed;
            // it can still end up empty.
            p.SourceBarId = FirstNonEmpty(web.SourceBarId, FirstNonEmpty(flange.SourceBarId, barId));
            p.SegmentIndex = (segmentIndex >= 0 ? segmentIndex : web.SegmentIndex);
            p.MaterialName = FirstNonEmpty(web.MaterialName, flange.MaterialName);

            p.SectionName = top ? "WELD_WEB_TOP" : "WELD_WEB_BOTTOM_VERTICAL";
            p.Thickness = ResolveWeldThickness(web, flange, opt);

            // The web's topology wins unless it is Auto, in which case the flange's topology is
            // copied.
            p.SectionTopology = (web.SectionTopology != ShellSectionTopology.Auto
                ? web.SectionTopology
                : flange.SectionTopology);

            p.A = web0;
            p.B = web1;
            p.C = target1;
            p.D = target0;

            p.Length = Dist(web0, web1);
            p.Width = w2t;

            // Example: top weld, bar "B 12", segment 3, counter 7 gives
            // WELD_WEB_TOP_B_12_S003_W0007. The post-increment advances the caller's counter
            // through ref.
            p.Id = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "WELD_WEB_{0}_{1}_S{2:000}_W{3:0000}",
                top ? "TOP" : "BOT",
                SafeId(p.SourceBarId),
                p.SegmentIndex,
                counter++);

            outNew.Add(p);
            return true;
        }

        /// <summary>
        /// Generic edge matcher; bottom welds also use it as a fallback. An edge is kept when |cos|
        /// ≥ 0.85 to the web edge (within about 32°), then it is oriented and scored by mean
        /// endpoint distance. Strict &lt; keeps the first of equal scores, so of two equally
        /// distant long flange edges the earlier one wins.
        /// </summary>
        private static bool TryFindBestTopFlangeEdge(
            List<ShellPanel> flanges,
            EdgeInfo webEdge,
            double maxGap,
            out ShellPanel bestFlange,
            out EdgeInfo bestEdge,
            out double bestGap)
        {
            bestFlange = null;
            bestEdge = new EdgeInfo();
            bestGap = double.MaxValue;

            if (flanges == null || flanges.Count == 0)
                return false;

            // Zero or negative maxGap means any distance is accepted.
            if (maxGap <= 0.0)
                maxGap = double.MaxValue;

            for (int fi = 0; fi < flanges.Count; fi++)
            {
                ShellPanel f = flanges[fi];
                if (f == null) continue;

                List<EdgeInfo> fEdges = GetPanelEdges(f);
                for (int ei = 0; ei < fEdges.Count; ei++)
                {
                    EdgeInfo fe = fEdges[ei];
                    if (fe.Length <= 1e-9)
                        continue;

                    double align = Math.Abs(ShellGeom.Dot(webEdge.Dir, fe.Dir));
                    if (align < 0.85)
                        continue;

                    OrientEdgeToMatch(webEdge, ref fe);

                    double d = 0.5 * (Dist(webEdge.P0, fe.P0) + Dist(webEdge.P1, fe.P1));
                    if (d < bestGap)
                    {
                        bestGap = d;
                        bestFlange = f;
                        bestEdge = fe;
                    }
                }
            }

            // The outputs keep the closest edge even when it lies beyond maxGap; the false return
            // is what tells callers to ignore them.
            return bestFlange != null && bestGap <= maxGap;
        }

        /// <summary>
        /// Top and bottom share one routine, because projecting along Z works whether the flange
        /// lies above or below the web.
        /// </summary>
        private static bool TryFindBestTopFlangeVerticalProjection(
            List<ShellPanel> flanges,
            EdgeInfo webEdge,
            double maxGap,
            out ShellPanel bestFlange,
            out EdgeInfo bestLine,
            out double bestGap)
        {
            return TryFindBestBottomFlangeVerticalProjection(
                flanges,
                webEdge,
                maxGap,
                out bestFlange,
                out bestLine,
                out bestGap);
        }

        private static bool TopologyPrefersTopSurfaceProjection(ShellPanel web)
        {
            if (web == null)
                return false;

            return web.SectionTopology == ShellSectionTopology.HotRolledI ||
                   web.SectionTopology == ShellSectionTopology.RHS_SHS ||
                   web.SectionTopology == ShellSectionTopology.Angle;
        }

        /// <summary>
        /// Both web endpoints are moved along Z onto each flange plane. A flange qualifies only if
        /// both points land inside its rectangle and the projected line stays within |cos| ≥ 0.85
        /// of the web edge. Since X and Y are kept, the score is the mean vertical distance.
        /// </summary>
        private static bool TryFindBestBottomFlangeVerticalProjection(
            List<ShellPanel> flanges,
            EdgeInfo webEdge,
            double maxGap,
            out ShellPanel bestFlange,
            out EdgeInfo bestLine,
            out double bestGap)
        {
            bestFlange = null;
            bestLine = new EdgeInfo();
            bestGap = double.MaxValue;

            if (flanges == null || flanges.Count == 0)
                return false;

            if (maxGap <= 0.0)
                maxGap = double.MaxValue;

            for (int fi = 0; fi < flanges.Count; fi++)
            {
                ShellPanel f = flanges[fi];
                if (f == null) continue;

                PlaneInfo plane;
                if (!PlaneInfo.TryFromPanel(f, out plane))
                    continue;

                ShellPoint3 w0;
                if (!TryProjectVerticallyToPlane(plane, webEdge.P0, out w0))
                    continue;

                ShellPoint3 w1;
                if (!TryProjectVerticallyToPlane(plane, webEdge.P1, out w1))
                    continue;

                // 0.03 is parametric slack: u and v may run from -0.03 to 1.03 of the AB and AD
                // lengths.
                if (!PointInsidePanelRectangle(f, w0, 0.03))
                    continue;
                if (!PointInsidePanelRectangle(f, w1, 0.03))
                    continue;

                ShellVector3 d0 = w1 - w0;
                double len2 = d0.Length();
                if (len2 <= 1e-9)
                    continue;

                ShellVector3 dir2 = new ShellVector3(d0.X / len2, d0.Y / len2, d0.Z / len2);
                double align2 = Math.Abs(ShellGeom.Dot(webEdge.Dir, dir2));
                if (align2 < 0.85)
                    continue;

                double gap2 = 0.5 * (Dist(webEdge.P0, w0) + Dist(webEdge.P1, w1));
                if (gap2 < bestGap)
                {
                    bestGap = gap2;
                    bestFlange = f;

                    // I0 and I1 set to -1 mark a line with no flange vertices; SetPanelVertex is
                    // only ever given web edge indices.
                    bestLine = new EdgeInfo();
                    bestLine.Parent = f;
                    bestLine.I0 = -1;
                    bestLine.I1 = -1;
                    bestLine.P0 = w0;
                    bestLine.P1 = w1;
                    bestLine.Dir = dir2;
                    bestLine.Length = len2;
                }
            }

            return bestFlange != null && bestGap <= maxGap;
        }

        private static bool TryProjectVerticallyToPlane(PlaneInfo plane, ShellPoint3 p, out ShellPoint3 projected)
        {
            projected = new ShellPoint3();

            // Eğer panel planı z ile çakışıyorsa, dikey projeksiyon matematiği bozulur
            if (Math.Abs(plane.N.Z) <= 1e-9)
                return false;

            double s = plane.SignedDistance(p);
            // Solves N·(p + dz·ẑ − P0) = 0. Example: plane z=0.5 with N=(0,0,1) and a point at
            // z=0.49 give s=−0.01, dz=0.01 and a projected z of 0.50.
            double dz = -s / plane.N.Z;

            projected = new ShellPoint3(p.X, p.Y, p.Z + dz);
            return true;
        }

        /// <summary>
        /// Picks the edge with extreme mean Z; ties keep the earlier edge. Example: web A(0,0,0)
        /// B(6,0,0) C(6,0,0.5) D(0,0,0.5) has a top edge CD (I0=2, I1=3) running from x=6 to x=0
        /// and a bottom edge AB.
        /// </summary>
        private static bool TryGetWebLongitudinalEdge(ShellPanel web, bool top, out EdgeInfo edge)
        {
            edge = new EdgeInfo();
            if (web == null)
                return false;

            List<EdgeInfo> edges = GetPanelEdges(web);
            if (edges.Count == 0)
                return false;

            bool found = false;
            double bestZ = top ? double.NegativeInfinity : double.PositiveInfinity;

            for (int i = 0; i < edges.Count; i++)
            {
                EdgeInfo e = edges[i];
                if (e.Length <= 1e-9)
                    continue;

                double zm = 0.5 * (e.P0.Z + e.P1.Z);

                if (top)
                {
                    if (!found || zm > bestZ)
                    {
                        bestZ = zm;
                        edge = e;
                        found = true;
                    }
                }
                else
                {
                    if (!found || zm < bestZ)
                    {
                        bestZ = zm;
                        edge = e;
                        found = true;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Edges run A→B, B→C, C→D, D→A; zero-length edges are dropped, so fewer than four can come
        /// back.
        /// </summary>
        private static List<EdgeInfo> GetPanelEdges(ShellPanel p)
        {
            List<EdgeInfo> edges = new List<EdgeInfo>(4);
            if (p == null) return edges;

            AddEdge(edges, p, 0, 1, GetPanelVertex(p, 0), GetPanelVertex(p, 1));
            AddEdge(edges, p, 1, 2, GetPanelVertex(p, 1), GetPanelVertex(p, 2));
            AddEdge(edges, p, 2, 3, GetPanelVertex(p, 2), GetPanelVertex(p, 3));
            AddEdge(edges, p, 3, 0, GetPanelVertex(p, 3), GetPanelVertex(p, 0));

            return edges;
        }

        private static void AddEdge(List<EdgeInfo> list, ShellPanel parent, int i0, int i1, ShellPoint3 p0, ShellPoint3 p1)
        {
            ShellVector3 d = p1 - p0;
            double len = d.Length();
            if (len <= 1e-12)
                return;

            EdgeInfo e = new EdgeInfo();
            e.Parent = parent;
            e.I0 = i0;
            e.I1 = i1;
            e.P0 = p0;
            e.P1 = p1;
            e.Length = len;
            e.Dir = new ShellVector3(d.X / len, d.Y / len, d.Z / len);

            list.Add(e);
        }

        /// <summary>
        /// Any index other than 0, 1 or 2 returns D.
        /// </summary>
        private static ShellPoint3 GetPanelVertex(ShellPanel p, int i)
        {
            if (i == 0) return p.A;
            if (i == 1) return p.B;
            if (i == 2) return p.C;
            return p.D;
        }

        /// <summary>
        /// Writes to the panel object itself; index mapping matches GetPanelVertex.
        /// </summary>
        private static void SetPanelVertex(ref ShellPanel p, int i, ShellPoint3 value)
        {
            if (p == null) return;

            if (i == 0) p.A = value;
            else if (i == 1) p.B = value;
            else if (i == 2) p.C = value;
            else p.D = value;
        }

        /// <summary>
        /// Reverses the edge when pairing its endpoints crosswise is shorter. Example: web edge
        /// (6,0,.5)→(0,0,.5) and flange edge (0,.1,.5)→(6,.1,.5) give same≈12.0 and cross=0.2, so
        /// the flange edge is reversed, along with its indices and Dir.
        /// </summary>
        private static void OrientEdgeToMatch(EdgeInfo reference, ref EdgeInfo edge)
        {
            double same =
                Dist(reference.P0, edge.P0) +
                Dist(reference.P1, edge.P1);

            double cross =
                Dist(reference.P0, edge.P1) +
                Dist(reference.P1, edge.P0);

            if (cross < same)
            {
                ShellPoint3 tmp = edge.P0;
                edge.P0 = edge.P1;
                edge.P1 = tmp;

                int t = edge.I0;
                edge.I0 = edge.I1;
                edge.I1 = t;

                edge.Dir = new ShellVector3(-edge.Dir.X, -edge.Dir.Y, -edge.Dir.Z);
            }
        }

        /// <summary>
        /// u and v are orthogonal projections of AP onto AB and AD, scaled by their squared
        /// lengths, so the test matches the rectangle spanned by A, B and D.
        /// </summary>
        private static bool PointInsidePanelRectangle(ShellPanel panel, ShellPoint3 p, double relTol)
        {
            if (panel == null)
                return false;

            if (relTol < 0.0)
                relTol = 0.0;

            ShellVector3 ab = panel.B - panel.A;
            ShellVector3 ad = panel.D - panel.A;

            ShellVector3 ap = p - panel.A;

            double lu2 = ShellGeom.Dot(ab, ab);
            double lv2 = ShellGeom.Dot(ad, ad);

            // A degenerate AB or AD makes the test fail rather than divide by nearly zero.
            if (lu2 <= 1e-18 || lv2 <= 1e-18)
                return false;

            double u = ShellGeom.Dot(ap, ab) / lu2;
            double v = ShellGeom.Dot(ap, ad) / lv2;

            double minV = -relTol;
            double maxV = 1.0 + relTol;
            double minU = -relTol;
            double maxU = 1.0 + relTol;

            return (u >= minU && u <= maxU && v >= minV && v <= maxV);
        }

        /// <summary>
        /// Order is connected-plate minimum (if enabled), then WeldThickness, then WeldLeg, then
        /// 0.006. With the defaults, WeldThickness 0 is skipped and WeldLeg 0.006 is used.
        /// </summary>
        private static double ResolveWeldThickness(ShellPanel a, ShellPanel b, Options opt)
        {
            if (opt == null)
                return 0.006;

            if (opt.UseMinThicknessOfConnectedPlates)
            {
                double ta = SafeThickness(a);
                double tb = SafeThickness(b);

                if (ta > 1e-12 && tb > 1e-12)
                    return Math.Min(ta, tb);

                if (ta > 1e-12) return ta;
                if (tb > 1e-12) return tb;
            }

            if (opt.WeldThickness > 1e-12)
                return opt.WeldThickness;

            if (opt.WeldLeg > 1e-12)
                return opt.WeldLeg;

            return 0.006;
        }

        private static double SafeThickness(ShellPanel p)
        {
            if (p == null) return 0.0;
            // The negated comparison also maps NaN thickness to 0.
            if (!(p.Thickness > 1e-12)) return 0.0;
            return p.Thickness;
        }

        /// <summary>
        /// Returns the first argument that is non-empty after trimming, otherwise "", never null.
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
        /// Empty ids become BAR, and spaces become underscores so the weld id stays one token.
        /// </summary>
        private static string SafeId(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return "BAR";
            return s.Replace(" ", "_");
        }

        /// <summary>
        /// Plain Euclidean distance, used for every gap, width and orientation score in this class.
        /// </summary>
        private static double Dist(ShellPoint3 a, ShellPoint3 b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
