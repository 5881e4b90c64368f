/*
 * Turns the bars of an export model into flat four-corner shell panels and records them per bar.
 * Build turns each bar's section into closed outlines through the caller's delegates. Idealise
 * reduces those outlines to mid-plane plates in centroid-centred section coordinates and names a
 * topology. Build then sweeps each plate along the bar in equal segments, using LocalAxes for the
 * bar's frame and At for placement. Idealise relies on Bands, FlangeOf, DetectTopology,
 * AddFlangePieces and LoopAreaCentroid. Nothing is kept between calls, and each Build fills a new
 * ShellModel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxneLia.Common;

namespace IxneLia.Shells
{
    /// <summary>
    /// Shell idealisation of the beam bars. The regions of each bar's section are turned into mid-plane
    /// plates (flanges and webs; flanges are split where webs meet them), and every plate into flat panels
    /// along the bar. The bar axis passes through the centroid of the section.
    /// </summary>
    public sealed class ShellModelBuilder
    {
        /// <summary>
        /// Settings for Build; a null Options passed to Build is replaced by one with these
        /// defaults.
        /// </summary>
        public sealed class Options
        {
            public int DivisionsAlongBar { get; set; } = 1;
            /// <summary>
            /// At zero or below, the segment count stays at DivisionsAlongBar; above zero, it can
            /// only raise the count, so that no segment is longer than this.
            /// </summary>
            public double MaxSegmentLength { get; set; }
            public bool UsePlateThicknessFromSection { get; set; } = true;
            /// <summary>
            /// Thickness given to a panel when UsePlateThicknessFromSection is off or the plate's
            /// own thickness is not above zero.
            /// </summary>
            public double FallbackThickness { get; set; } = 0.010;
            public bool UseGlobalZUp { get; set; } = true;
            /// <summary>
            /// Used for every bar when Build gets no per-bar topology resolver; Auto keeps the
            /// detected topology.
            /// </summary>
            public ShellSectionTopology SectionTopology { get; set; }
            /// <summary>
            /// Applies when a section is not made only of rectangles. True splits it into flanges
            /// and webs by horizontal bands; false collapses it into one plate of equal area.
            /// </summary>
            public bool DecomposeSingleRegionByContours { get; set; } = true;
            /// <summary>
            /// Takes effect only for a band-decomposed section detected as HotRolledI that has
            /// leftover fillet area.
            /// </summary>
            public bool HotRolledIUseZonedModel { get; set; }
            public double HotRolledIRootZoneRadiusFactor { get; set; } = 1.0;
            public double HotRolledIFlangeRootAreaShare { get; set; } = 0.5;
            /// <summary>
            /// Distance within which flange and web faces count as touching; zero or below falls
            /// back to 1e-3.
            /// </summary>
            public double TopologyTolerance { get; set; } = 1e-3;
            /// <summary>
            /// Webs and flange pieces shorter than this across the section are dropped.
            /// </summary>
            public double MinPlateSize { get; set; } = 1e-3;
        }

        // A plate of the section: its mid-line from (U0, V0) to (U1, V1) in section coordinates
        // (U across, V up, origin at the centroid) and its thickness.
        private sealed class SectionPlate
        {
            public string Name;
            public ShellPlateKind Kind;
            public ShellPlateSubKind SubKind;
            public double U0, V0, U1, V1;
            public double Thickness;
        }

        /// <summary>
        /// A horizontal slice of the section from V0 to V1. Intervals are the covered spans from
        /// left to right, and Width is their summed length.
        /// </summary>
        private struct Band
        {
            public double V0, V1;
            public List<(double U0, double U1)> Intervals;
            public double Width;
        }

        public ShellModel Build(
            ExportModel model,
            Options opt,
            Func<ExportBar, object> resolveSection,
            Func<object, List<object>> getRegions,
            Func<object, List<(double, double)>> extractRegionPoints,
            Func<ExportBar, ShellSectionTopology> resolveTopologyForBar,
            Func<object, List<List<(double, double)>>> extractRegionContours)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (resolveSection == null) throw new ArgumentNullException(nameof(resolveSection));
            if (getRegions == null) throw new ArgumentNullException(nameof(getRegions));
            // Null section delegates fail at once. extractRegionPoints is only called when
            // extractRegionContours is null.
            if (opt == null) opt = new Options();

            ShellModel shell = new ShellModel();
            if (model.Bars == null) return shell;

            // Node lookup ignores case. Nodes without an id are skipped, and when ids repeat the
            // first node is kept.
            Dictionary<string, ExportNode> nodes = new Dictionary<string, ExportNode>(StringComparer.OrdinalIgnoreCase);
            if (model.Nodes != null)
            {
                foreach (ExportNode n in model.Nodes)
                {
                    if (n != null && !string.IsNullOrWhiteSpace(n.Id) && !nodes.ContainsKey(n.Id)) nodes.Add(n.Id, n);
                }
            }

            foreach (ExportBar bar in model.Bars)
            {
                if (bar == null || string.IsNullOrWhiteSpace(bar.Id)) continue;

                ExportNode a, b;
                // A bar that points at an unknown node aborts the whole build rather than being
                // skipped.
                if (!nodes.TryGetValue(bar.StartNodeId ?? "", out a)) throw new InvalidOperationException("Missing start node: " + bar.StartNodeId);
                if (!nodes.TryGetValue(bar.EndNodeId ?? "", out b)) throw new InvalidOperationException("Missing end node: " + bar.EndNodeId);

                ShellPoint3 start = new ShellPoint3(a.X, a.Y, a.Z);
                ShellPoint3 end = new ShellPoint3(b.X, b.Y, b.Z);
                ShellVector3 axis = end - start;
                double length = axis.Length();
                // Bars of near-zero length get no panels and no entries in the per-bar maps.
                if (length <= 1e-9) continue;
                ShellVector3 t = axis.Normalize();

                List<List<List<(double, double)>>> regions = new List<List<List<(double, double)>>>();
                List<object> regionObjects = getRegions(resolveSection(bar)) ?? new List<object>();
                foreach (object region in regionObjects)
                {
                    // Idealise treats the first loop of a region as its outline and any later
                    // loops as holes; without a contour extractor, each region is a single
                    // outline.
                    List<List<(double, double)>> loops = extractRegionContours != null
                        ? extractRegionContours(region)
                        : new List<List<(double, double)>> { extractRegionPoints(region) };
                    // Loops with fewer than three points are dropped, and so is a region left with
                    // no loops.
                    loops = (loops ?? new List<List<(double, double)>>()).Where(l => l != null && l.Count >= 3).ToList();
                    if (loops.Count > 0) regions.Add(loops);
                }

                ShellSectionTopology requested = resolveTopologyForBar != null ? resolveTopologyForBar(bar) : opt.SectionTopology;
                ShellSectionTopology topology;
                List<SectionPlate> plates = Idealise(regions, opt, out topology);
                // A requested topology other than Auto replaces the detected label only; the
                // plates still come from the geometry.
                if (requested != ShellSectionTopology.Auto) topology = requested;
                // A section that yields no plates (no regions, or zero area) gives the bar no
                // panels and no map entries.
                if (plates.Count == 0) continue;

                ShellVector3 ey, ez;
                LocalAxes(t, opt.UseGlobalZUp, out ey, out ez);

                int segments = Math.Max(1, opt.DivisionsAlongBar);
                // The -1e-9 keeps a length that divides evenly from gaining a segment: length 6
                // with a maximum of 2 gives 3 segments, while 6.5 gives 4 segments of 1.625.
                if (opt.MaxSegmentLength > 0.0) segments = Math.Max(segments, (int)Math.Ceiling(length / opt.MaxSegmentLength - 1e-9));
                double segLength = length / segments;

                string sectionName = bar.Section == null ? null : (bar.Section.StandardFullName ?? bar.Section.StandardName);
                List<ShellPanel> barPanels = new List<ShellPanel>();
                for (int k = 0; k < segments; k++)
                {
                    double x0 = k * segLength;
                    double x1 = (k + 1) * segLength;
                    foreach (SectionPlate p in plates)
                    {
                        // A and B are the ends of the plate's mid-line at the segment start; C and
                        // D are the same ends at the segment end, in reverse order, so the corners
                        // run around the quad. Width adds |dU| and |dV|, which equals the mid-line
                        // length because every plate has U0 = U1 or V0 = V1. An Id looks like
                        // B1_TF2_S003.
                        ShellPanel panel = new ShellPanel
                        {
                            Id = bar.Id + "_" + p.Name + "_S" + k.ToString("000", CultureInfo.InvariantCulture),
                            SourceBarId = bar.Id,
                            BarId = bar.Id,
                            SegmentIndex = k,
                            Kind = p.Kind,
                            SubKind = p.SubKind,
                            A = At(start, t, ey, ez, x0, p.U0, p.V0),
                            B = At(start, t, ey, ez, x0, p.U1, p.V1),
                            C = At(start, t, ey, ez, x1, p.U1, p.V1),
                            D = At(start, t, ey, ez, x1, p.U0, p.V0),
                            XAlong = x0,
                            Thickness = opt.UsePlateThicknessFromSection && p.Thickness > 0.0 ? p.Thickness : opt.FallbackThickness,
                            MaterialName = bar.MaterialName,
                            SectionName = sectionName,
                            Width = Math.Abs(p.U1 - p.U0) + Math.Abs(p.V1 - p.V0),
                            Length = segLength,
                            SectionTopology = topology,
                        };
                        barPanels.Add(panel);
                    }
                }

                // The maps are set by indexer, so a repeated bar id replaces the earlier bar's map
                // entries, while Panels keeps the panels of both bars.
                shell.Panels.AddRange(barPanels);
                shell.PanelsByBarId[bar.Id] = barPanels;
                shell.TopologyByBarId[bar.Id] = topology;
                shell.AxisByBarId[bar.Id] = new ShellBarAxis { BarId = bar.Id, Start = start, End = end, Length = length };
            }

            return shell;
        }

        private static ShellPoint3 At(ShellPoint3 start, ShellVector3 t, ShellVector3 ey, ShellVector3 ez, double x, double u, double v)
        {
            // Maps a section point (u across, v up) at distance x along the bar into global
            // coordinates as start + x·t + u·ey + v·ez.
            return new ShellPoint3(
                start.X + t.X * x + ey.X * u + ez.X * v,
                start.Y + t.Y * x + ey.Y * u + ez.Y * v,
                start.Z + t.Z * x + ey.Z * u + ez.Z * v);
        }

        // Section V runs along the global up direction projected off the bar axis (Z, or Y when the bar is vertical).
        private static void LocalAxes(ShellVector3 t, bool globalZUp, out ShellVector3 ey, out ShellVector3 ez)
        {
            // The first candidate whose part off the bar axis exceeds 1e-6 becomes ez. For a
            // vertical bar with Z up, Z projects to zero, so Y is used.
            ShellVector3[] ups = globalZUp
                ? new[] { new ShellVector3(0, 0, 1), new ShellVector3(0, 1, 0), new ShellVector3(1, 0, 0) }
                : new[] { new ShellVector3(0, 1, 0), new ShellVector3(0, 0, 1), new ShellVector3(1, 0, 0) };
            // This is only a default, and it is kept only when no candidate has a part off the
            // axis.
            ez = ups[0];
            foreach (ShellVector3 up in ups)
            {
                double d = ShellGeom.Dot(up, t);
                ShellVector3 p = new ShellVector3(up.X - t.X * d, up.Y - t.Y * d, up.Z - t.Z * d);
                if (p.Length() > 1e-6)
                {
                    ez = p.Normalize();
                    break;
                }
            }

            ey = ShellGeom.Cross(ez, t).Normalize();
        }

        private static List<SectionPlate> Idealise(List<List<List<(double, double)>>> regions, Options opt, out ShellSectionTopology topology)
        {
            // Initial label. A single rectangle returns with it unchanged; the single-plate path
            // sets None, and the other paths let DetectTopology decide.
            topology = ShellSectionTopology.GenericRectangularRegions;
            List<SectionPlate> plates = new List<SectionPlate>();
            if (regions.Count == 0) return plates;

            double tol = opt.TopologyTolerance > 0.0 ? opt.TopologyTolerance : 1e-3;

            // Centroid of the whole section (holes taken off).
            double area = 0.0, su = 0.0, sv = 0.0;
            foreach (List<List<(double, double)>> loops in regions)
            {
                for (int i = 0; i < loops.Count; i++)
                {
                    double a, cu, cv;
                    LoopAreaCentroid(loops[i], out a, out cu, out cv);
                    // The first loop of each region counts positive and any later loop negative.
                    // LoopAreaCentroid returns unsigned areas, so the direction of each loop does
                    // not matter.
                    double sign = i == 0 ? 1.0 : -1.0;
                    area += sign * a;
                    su += sign * a * cu;
                    sv += sign * a * cv;
                }
            }

            // A section of zero area yields no plates, so Build skips the bar.
            if (area <= 1e-14) return plates;
            double uc = su / area, vc = sv / area;
            // Shifting every point by the centroid puts the origin, and with it the bar axis, at
            // the section centroid.
            List<List<List<(double, double)>>> shifted = regions
                .Select(r => r.Select(l => l.Select(p => (p.Item1 - uc, p.Item2 - vc)).ToList()).ToList())
                .ToList();

            List<(double U0, double U1, double V0, double V1)> rects = new List<(double, double, double, double)>();
            bool allRects = true;
            foreach (List<List<(double, double)>> loops in shifted)
            {
                double a, cu, cv;
                LoopAreaCentroid(loops[0], out a, out cu, out cv);
                double u0 = loops[0].Min(p => p.Item1), u1 = loops[0].Max(p => p.Item1);
                double v0 = loops[0].Min(p => p.Item2), v1 = loops[0].Max(p => p.Item2);
                // A region counts as a rectangle when it has no holes and its area is within 0.1%
                // of its bounding box; a 200 x 10 outline with area 2000 qualifies. A single
                // region that fails clears allRects for the whole section.
                if (loops.Count == 1 && Math.Abs(a - (u1 - u0) * (v1 - v0)) <= 1e-3 * (u1 - u0) * (v1 - v0)) rects.Add((u0, u1, v0, v1));
                else allRects = false;
            }

            if (allRects && rects.Count == 1)
            {
                var r = rects[0];
                // A rectangle taller than it is wide becomes one web through its middle with the
                // width as thickness. For example, 10 wide by 200 high gives a web from V -100 to
                // 100 that is 10 thick. A wider rectangle becomes one top flange with its height
                // as thickness.
                bool upright = r.V1 - r.V0 > r.U1 - r.U0;
                plates.Add(upright
                    ? new SectionPlate { Name = "W1", Kind = ShellPlateKind.Web, U0 = 0.5 * (r.U0 + r.U1), U1 = 0.5 * (r.U0 + r.U1), V0 = r.V0, V1 = r.V1, Thickness = r.U1 - r.U0 }
                    : new SectionPlate { Name = "TF1", Kind = ShellPlateKind.TopFlange, U0 = r.U0, U1 = r.U1, V0 = 0.5 * (r.V0 + r.V1), V1 = 0.5 * (r.V0 + r.V1), Thickness = r.V1 - r.V0 });
                return plates;
            }

            // Flanges as (u0, u1, v mid-plane, thickness); webs as (u mid-plane, v0, v1, thickness).
            List<(double U0, double U1, double V, double T)> flanges = new List<(double, double, double, double)>();
            List<(double U, double V0, double V1, double T)> webs = new List<(double, double, double, double)>();
            // Any region with a hole makes the section hollow, and DetectTopology checks this
            // before anything else.
            bool hollow = shifted.Any(l => l.Count > 1);
            double filletArea = 0.0;

            if (allRects)
            {
                foreach (var r in rects)
                {
                    // A square piece counts as a flange.
                    if (r.U1 - r.U0 >= r.V1 - r.V0) flanges.Add((r.U0, r.U1, 0.5 * (r.V0 + r.V1), r.V1 - r.V0));
                    else webs.Add((0.5 * (r.U0 + r.U1), r.V0, r.V1, r.U1 - r.U0));
                }
            }
            else if (opt.DecomposeSingleRegionByContours)
            {
                List<Band> bands = Bands(shifted, tol);
                if (bands.Count == 0) return plates;
                double maxWidth = bands.Max(b => b.Width);
                // Bands at the bottom and top that are at least half as wide as the widest band
                // become the bottom and top flanges, and the narrower bands between them hold the
                // webs. When every band is wide, all of them form one bottom flange and there are
                // no webs.
                int first = 0, last = bands.Count - 1;
                while (first <= last && bands[first].Width >= 0.5 * maxWidth) first++;
                while (last >= first && bands[last].Width >= 0.5 * maxWidth) last--;
                if (first > 0) flanges.Add(FlangeOf(bands, 0, first - 1));
                if (last < bands.Count - 1) flanges.Add(FlangeOf(bands, last + 1, bands.Count - 1));

                List<Band> webBands = bands.Skip(first).Take(Math.Max(0, last - first + 1)).ToList();
                if (webBands.Count > 0)
                {
                    // The number of webs is the interval count that covers the greatest total
                    // height, so short fillet bands with other counts do not decide it.
                    int count = webBands.GroupBy(b => b.Intervals.Count).OrderByDescending(g => g.Sum(b => b.V1 - b.V0)).First().Key;
                    double v0 = webBands[0].V0, v1 = webBands[webBands.Count - 1].V1;
                    for (int i = 0; i < count; i++)
                    {
                        // For each web position, the narrowest interval gives the thickness, so
                        // bands widened by root fillets do not thicken the web. Each web spans the
                        // full height of the web bands.
                        var thinnest = webBands.Where(b => b.Intervals.Count == count).Select(b => b.Intervals[i]).OrderBy(iv => iv.U1 - iv.U0).First();
                        webs.Add((0.5 * (thinnest.U0 + thinnest.U1), v0, v1, thinnest.U1 - thinnest.U0));
                    }
                }

                // This is the area not covered by the flange and web rectangles, such as root
                // fillets; it feeds the zoned hot-rolled model.
                filletArea = area - flanges.Sum(f => (f.U1 - f.U0) * f.T) - webs.Sum(w => (w.V1 - w.V0) * w.T);
            }
            else
            {
                // Without decomposition, the section becomes one plate through the centroid along
                // the longer side of the outlines' bounding box, with thickness area / length so
                // that the area is kept: 0.003 over a height of 0.3 gives 0.01.
                double u0 = shifted.Min(r => r[0].Min(p => p.Item1)), u1 = shifted.Max(r => r[0].Max(p => p.Item1));
                double v0 = shifted.Min(r => r[0].Min(p => p.Item2)), v1 = shifted.Max(r => r[0].Max(p => p.Item2));
                bool upright = v1 - v0 > u1 - u0;
                plates.Add(upright
                    ? new SectionPlate { Name = "P1", Kind = ShellPlateKind.SingleMain, U0 = 0.0, U1 = 0.0, V0 = v0, V1 = v1, Thickness = area / (v1 - v0) }
                    : new SectionPlate { Name = "P1", Kind = ShellPlateKind.SingleMain, U0 = u0, U1 = u1, V0 = 0.0, V1 = 0.0, Thickness = area / (u1 - u0) });
                topology = ShellSectionTopology.None;
                return plates;
            }

            webs.Sort((x, y) => x.U.CompareTo(y.U));
            // Flanges whose mid-plane lies above the centroid are top flanges; those at or below
            // it are bottom flanges.
            List<(double U0, double U1, double V, double T)> tops = flanges.Where(f => f.V > 0.0).OrderBy(f => f.U0).ToList();
            List<(double U0, double U1, double V, double T)> bottoms = flanges.Where(f => f.V <= 0.0).OrderBy(f => f.U0).ToList();
            topology = DetectTopology(tops, bottoms, webs, hollow, allRects, tol);

            // Hot-rolled I, zoned: the root fillet area goes partly to a thicker zone of each flange over the web.
            double zoneHalf = 0.0, flangeZoneExtra = 0.0;
            if (!allRects && opt.HotRolledIUseZonedModel && topology == ShellSectionTopology.HotRolledI && filletArea > 1e-12)
            {
                // Four fillets of radius r leave (4 - π)·r² of area outside the rectangles, so r
                // is solved from the leftover area.
                double radius = Math.Sqrt(filletArea / (4.0 - Math.PI));
                zoneHalf = 0.5 * webs[0].T + radius * Math.Max(0.0, opt.HotRolledIRootZoneRadiusFactor);
                double share = Math.Min(1.0, Math.Max(0.0, opt.HotRolledIFlangeRootAreaShare));
                // The shared part of the fillet area is split evenly between the two flanges and
                // spread over the zone width 2·zoneHalf; the rest thickens the web over its
                // height, so the total area is kept. Example: filletArea 1.93e-4 (r = 0.015), web
                // 0.0071, factor 1 and share 0.5 give zoneHalf 0.01855 and about 0.0013 extra
                // flange thickness.
                flangeZoneExtra = share * 0.5 * filletArea / (2.0 * zoneHalf);
                var w = webs[0];
                double clear = Math.Max(tol, w.V1 - w.V0);
                webs[0] = (w.U, w.V0, w.V1, w.T + (1.0 - share) * filletArea / clear);
            }

            // Webs run between the mid-planes of the flanges they meet.
            for (int i = 0; i < webs.Count; i++)
            {
                var w = webs[i];
                double v0 = w.V0, v1 = w.V1;
                foreach (var f in flanges)
                {
                    if (w.U < f.U0 - tol || w.U > f.U1 + tol) continue;
                    // A flange whose top face meets the web's bottom end pulls the web down to the
                    // flange mid-plane, and one whose underside meets the web's top pulls it up,
                    // so webs reach flange mid-planes. For example, a bottom flange at V -0.14
                    // that is 0.02 thick meets a web starting at -0.13.
                    if (Math.Abs(f.V + 0.5 * f.T - w.V0) <= tol) v0 = Math.Min(v0, f.V);
                    if (Math.Abs(f.V - 0.5 * f.T - w.V1) <= tol) v1 = Math.Max(v1, f.V);
                }

                // A web shorter than MinPlateSize is dropped but keeps its index in the naming, so
                // web numbers can skip.
                if (v1 - v0 >= opt.MinPlateSize)
                    plates.Add(new SectionPlate { Name = "W" + (i + 1), Kind = ShellPlateKind.Web, U0 = w.U, U1 = w.U, V0 = v0, V1 = v1, Thickness = w.T });
            }

            // Top pieces (TF) and bottom pieces (BF) are numbered separately, each counting across
            // all flanges of its list.
            AddFlangePieces(plates, tops, "TF", ShellPlateKind.TopFlange, webs, zoneHalf, flangeZoneExtra, opt.MinPlateSize, tol);
            AddFlangePieces(plates, bottoms, "BF", ShellPlateKind.BottomFlange, webs, zoneHalf, flangeZoneExtra, opt.MinPlateSize, tol);
            return plates;
        }

        // Flanges are split where webs (and root zones) meet them; the parts outside the outer webs are the cantilevers C1/C2.
        private static void AddFlangePieces(
            List<SectionPlate> plates,
            List<(double U0, double U1, double V, double T)> flanges,
            string prefix,
            ShellPlateKind kind,
            List<(double U, double V0, double V1, double T)> webs,
            double zoneHalf,
            double zoneExtra,
            double minSize,
            double tol)
        {
            int n = 0;
            foreach (var f in flanges)
            {
                List<double> cuts = new List<double> { f.U0, f.U1 };
                foreach (var w in webs)
                {
                    cuts.Add(w.U);
                    if (zoneHalf > 0.0)
                    {
                        cuts.Add(w.U - zoneHalf);
                        cuts.Add(w.U + zoneHalf);
                    }
                }

                // Cuts outside the flange are dropped. Duplicate cuts, such as a web at a flange
                // end, give pieces of zero length that the size check below skips.
                cuts = cuts.Where(c => c >= f.U0 - 1e-12 && c <= f.U1 + 1e-12).OrderBy(c => c).ToList();
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    double u0 = cuts[i], u1 = cuts[i + 1];
                    if (u1 - u0 < Math.Max(minSize, 1e-9)) continue;
                    double mid = 0.5 * (u0 + u1);
                    ShellPlateSubKind sub = ShellPlateSubKind.None;
                    // Pieces left of the leftmost web are C1 and pieces right of the rightmost web
                    // are C2; this depends on the webs being sorted by U. Pieces between webs stay
                    // None, as does every piece when there are no webs.
                    if (webs.Count > 0 && mid < webs[0].U - tol) sub = ShellPlateSubKind.C1;
                    if (webs.Count > 0 && mid > webs[webs.Count - 1].U + tol) sub = ShellPlateSubKind.C2;
                    // Example: a flange from -0.1 to 0.1 over a web at 0 gives TF1 (C1) and TF2
                    // (C2). With zoneHalf 0.0186 it gives four pieces, two C1 and two C2, and the
                    // middle two get the extra thickness.
                    bool inZone = zoneHalf > 0.0 && webs.Any(w => Math.Abs(mid - w.U) < zoneHalf);
                    n++;
                    plates.Add(new SectionPlate
                    {
                        Name = prefix + n,
                        Kind = kind,
                        SubKind = sub,
                        U0 = u0,
                        U1 = u1,
                        V0 = f.V,
                        V1 = f.V,
                        Thickness = f.T + (inZone ? zoneExtra : 0.0),
                    });
                }
            }
        }

        private static ShellSectionTopology DetectTopology(
            List<(double U0, double U1, double V, double T)> tops,
            List<(double U0, double U1, double V, double T)> bottoms,
            List<(double U, double V0, double V1, double T)> webs,
            bool hollow,
            bool rectangles,
            double tol)
        {
            // The checks run in order, so a hollow section is RHS_SHS whatever its webs and
            // flanges.
            if (hollow) return ShellSectionTopology.RHS_SHS;
            if (webs.Count == 2 && tops.Count >= 1 && bottoms.Count >= 1) return ShellSectionTopology.WeldedBox;
            if (webs.Count != 1) return ShellSectionTopology.GenericRectangularRegions;
            // One web with a single flange, whether top or bottom, is an Angle.
            if (tops.Count + bottoms.Count == 1) return ShellSectionTopology.Angle;
            if (tops.Count == 1 && bottoms.Count == 1)
            {
                // A web within half its thickness plus tol of either end of the top flange makes a
                // channel; the bottom flange is not tested.
                double u = webs[0].U, half = 0.5 * webs[0].T + tol;
                bool atEdge = Math.Abs(u - tops[0].U0) <= half || Math.Abs(u - tops[0].U1) <= half;
                if (atEdge) return ShellSectionTopology.CHannel;
                return rectangles ? ShellSectionTopology.WeldedI : ShellSectionTopology.HotRolledI;
            }

            return ShellSectionTopology.GenericRectangularRegions;
        }

        private static (double U0, double U1, double V, double T) FlangeOf(List<Band> bands, int from, int to)
        {
            // The flange spans the bands' full height and the furthest reach of their outermost
            // intervals. It is returned as a mid-plane V with a thickness equal to that height.
            double v0 = bands[from].V0, v1 = bands[to].V1;
            double u0 = double.MaxValue, u1 = double.MinValue;
            for (int i = from; i <= to; i++)
            {
                u0 = Math.Min(u0, bands[i].Intervals[0].U0);
                u1 = Math.Max(u1, bands[i].Intervals[bands[i].Intervals.Count - 1].U1);
            }

            return (u0, u1, 0.5 * (v0 + v1), v1 - v0);
        }

        // Cuts the section into horizontal bands at every vertex level; each band holds the intervals the section covers.
        private static List<Band> Bands(List<List<List<(double, double)>>> regions, double tol)
        {
            // Hole loops add edges too, so the crossings at any height bound every covered span,
            // including the walls around a hole.
            List<((double, double) P, (double, double) Q)> edges = new List<((double, double), (double, double))>();
            List<double> levels = new List<double>();
            foreach (List<List<(double, double)>> loops in regions)
            {
                foreach (List<(double, double)> loop in loops)
                {
                    for (int i = 0; i < loop.Count; i++)
                    {
                        edges.Add((loop[i], loop[(i + 1) % loop.Count]));
                        levels.Add(loop[i].Item2);
                    }
                }
            }

            levels.Sort();
            List<double> distinct = new List<double>();
            foreach (double v in levels)
            {
                // Vertex levels closer than 1e-9 count as one level.
                if (distinct.Count == 0 || v - distinct[distinct.Count - 1] > 1e-9) distinct.Add(v);
            }

            List<Band> bands = new List<Band>();
            for (int i = 0; i + 1 < distinct.Count; i++)
            {
                // Sampling at a band's mid-height never meets a vertex level, and the half-open
                // test also skips horizontal edges, whose two ends share one V.
                double vm = 0.5 * (distinct[i] + distinct[i + 1]);
                List<double> xs = new List<double>();
                foreach (var e in edges)
                {
                    double va = e.P.Item2, vb = e.Q.Item2;
                    if ((va <= vm && vb > vm) || (vb <= vm && va > vm))
                        xs.Add(e.P.Item1 + (vm - va) / (vb - va) * (e.Q.Item1 - e.P.Item1));
                }

                xs.Sort();
                List<(double U0, double U1)> intervals = new List<(double, double)>();
                // The sorted crossings pair up as entry and exit. For example, a band through a
                // box's side walls gives two intervals, one for each wall.
                for (int k = 0; k + 1 < xs.Count; k += 2)
                {
                    if (xs[k + 1] - xs[k] > 1e-12) intervals.Add((xs[k], xs[k + 1]));
                }

                // A gap between separate regions gives an empty band, which is skipped; the band
                // above the gap then does not touch the previous band, so it is not merged into
                // it.
                if (intervals.Count == 0) continue;
                Band band = new Band { V0 = distinct[i], V1 = distinct[i + 1], Intervals = intervals, Width = intervals.Sum(iv => iv.U1 - iv.U0) };

                // Bands covering the same intervals as the one below are one band.
                if (bands.Count > 0)
                {
                    Band prev = bands[bands.Count - 1];
                    // Bands merge only when they touch and their intervals match within tol/1000.
                    // The merged band keeps the lower band's intervals and Width.
                    bool same = Math.Abs(prev.V1 - band.V0) < 1e-12 && prev.Intervals.Count == intervals.Count;
                    for (int k = 0; same && k < intervals.Count; k++)
                    {
                        same = Math.Abs(prev.Intervals[k].U0 - intervals[k].U0) <= tol * 1e-3 && Math.Abs(prev.Intervals[k].U1 - intervals[k].U1) <= tol * 1e-3;
                    }

                    if (same)
                    {
                        // Band is a struct, so the widened copy must be written back into the
                        // list.
                        prev.V1 = band.V1;
                        bands[bands.Count - 1] = prev;
                        continue;
                    }
                }

                bands.Add(band);
            }

            return bands;
        }

        private static void LoopAreaCentroid(List<(double, double)> loop, out double area, out double cu, out double cv)
        {
            // These are shoelace sums: a2 is twice the signed area, and dividing the moment sums
            // by 3·a2 cancels the sign, so either loop direction gives the same centroid. The unit
            // square (0,0), (1,0), (1,1), (0,1) gives a2 = 2, x = 3 and cu = 0.5.
            double a2 = 0.0, x = 0.0, y = 0.0;
            for (int i = 0; i < loop.Count; i++)
            {
                var p = loop[i];
                var q = loop[(i + 1) % loop.Count];
                double cross = p.Item1 * q.Item2 - q.Item1 * p.Item2;
                a2 += cross;
                x += (p.Item1 + q.Item1) * cross;
                y += (p.Item2 + q.Item2) * cross;
            }

            area = Math.Abs(0.5 * a2);
            // A loop with almost no area falls back to the mean of its vertices.
            if (Math.Abs(a2) < 1e-18)
            {
                cu = loop.Average(p => p.Item1);
                cv = loop.Average(p => p.Item2);
                return;
            }

            cu = x / (3.0 * a2);
            cv = y / (3.0 * a2);
        }
    }
}
