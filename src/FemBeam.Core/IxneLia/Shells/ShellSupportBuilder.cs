/*
 * Adds a support stiffener plate to a shell model at each support node that lies on a bar with
 * shell panels. For each support, the first bar touching the node is found, the support's distance
 * along that bar picks a panel segment, and that segment's web and flange plates give the
 * rectangle's Y and Z limits. The rectangle lies in the plane X equal to the X of the support's
 * point on the bar. Each stiffener is appended both to shellModel.Panels and to the bar's own
 * panel list, so later supports on the same bar see it in that list.
 */
using System;
using System.Collections.Generic;
using IxneLia.Common;

namespace IxneLia.Shells
{
    public static class ShellSupportBuilder
    {
        /// <summary>
        /// Callers must pass non-null arguments. Missing panels, supports, bars or nodes make this
        /// a silent no-op rather than an error. A support is skipped without notice whenever any
        /// lookup or geometric check along the way fails.
        /// </summary>
        public static void AddSupportStiffeners(ShellModel shellModel, ExportModel model, ShellSupportOptions opt)
        {
            if (shellModel == null) throw new ArgumentNullException("shellModel");
            if (model == null) throw new ArgumentNullException("model");
            if (opt == null) throw new ArgumentNullException("opt");

            if (shellModel.Panels == null)
                return;

            if (model.Supports == null || model.Supports.Count == 0)
                return;

            if (model.Bars == null || model.Bars.Count == 0)
                return;

            if (model.Nodes == null || model.Nodes.Count == 0)
                return;

            // Node ids match case-insensitively. Blank ids are ignored, and when ids repeat, the
            // first node in list order wins.
            Dictionary<string, ExportNode> nodeMap = new Dictionary<string, ExportNode>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < model.Nodes.Count; i++)
            {
                ExportNode n = model.Nodes[i];
                if (n == null) continue;
                if (string.IsNullOrWhiteSpace(n.Id)) continue;
                if (!nodeMap.ContainsKey(n.Id))
                    nodeMap.Add(n.Id, n);
            }

            for (int i = 0; i < model.Supports.Count; i++)
            {
                ExportSupport s = model.Supports[i];
                if (s == null) continue;
                if (string.IsNullOrWhiteSpace(s.NodeId)) continue;

                ExportNode sn;
                if (!nodeMap.TryGetValue(s.NodeId, out sn) || sn == null)
                    continue;

                // Only the first bar in list order that has this node as an end is used. A node
                // shared by several bars gets one stiffener, placed on that bar.
                ExportBar bar = FindFirstBarConnectedToNode(model.Bars, s.NodeId);
                if (bar == null) continue;
                if (string.IsNullOrWhiteSpace(bar.StartNodeId) || string.IsNullOrWhiteSpace(bar.EndNodeId)) continue;

                ExportNode n1;
                ExportNode n2;
                if (!nodeMap.TryGetValue(bar.StartNodeId, out n1) || n1 == null) continue;
                if (!nodeMap.TryGetValue(bar.EndNodeId, out n2) || n2 == null) continue;

                ShellPoint3 p1 = new ShellPoint3(n1.X, n1.Y, n1.Z);
                ShellPoint3 p2 = new ShellPoint3(n2.X, n2.Y, n2.Z);

                // Zero-length bars are skipped, because the projection and the t = xs / L ratio
                // below would divide by L.
                double L = Dist(p1, p2);
                if (L <= 1e-9) continue;

                // Support at the start node gives 0 and at the end node gives L. Any other node is
                // projected onto the bar axis, so an off-bar node can give a value below 0 or
                // above L. xs is stored unclamped in XAlong, while SafeT and
                // FindClosestSegmentIndex clamp it.
                double xs = 0.0;
                if (string.Equals(s.NodeId, bar.StartNodeId, StringComparison.OrdinalIgnoreCase))
                    xs = 0.0;
                else if (string.Equals(s.NodeId, bar.EndNodeId, StringComparison.OrdinalIgnoreCase))
                    xs = L;
                else
                    xs = ProjectXAlong(p1, p2, new ShellPoint3(sn.X, sn.Y, sn.Z));

                List<ShellPanel> barPanels;
                // The bar's id must key a non-empty panel list. That list is also mutated below
                // when the stiffener is added.
                if (shellModel.PanelsByBarId == null) continue;
                if (!shellModel.PanelsByBarId.TryGetValue(bar.Id, out barPanels)) continue;
                if (barPanels == null || barPanels.Count == 0) continue;

                int seg = FindClosestSegmentIndex(barPanels, xs);

                // Point on the bar at the clamped fraction xs / L. Only its X is used for the
                // stiffener plane.
                ShellPoint3 Pc = Interp(p1, p2, SafeT(xs, L));

                double minY;
                double maxY;
                double minZ;
                double maxZ;

                bool okBounds;

                // Inner-face bounds are tried first, and the mid-plane/extent bounds serve as a
                // fallback when that fails.
                if (opt.OffsetStiffenerToPlateInnerFaces)
                {
                    okBounds = TryGetInnerFaceStiffenerBounds(barPanels, seg, out minY, out maxY, out minZ, out maxZ);
                    if (!okBounds)
                        okBounds = TryGetLegacyStiffenerBounds(barPanels, seg, out minY, out maxY, out minZ, out maxZ);
                }
                else
                {
                    okBounds = TryGetLegacyStiffenerBounds(barPanels, seg, out minY, out maxY, out minZ, out maxZ);
                }

                if (!okBounds) continue;
                // Both bound methods already require min < max, so these checks only additionally
                // reject spans of 1e-9 or less.
                if (maxY - minY <= 1e-9) continue;
                if (maxZ - minZ <= 1e-9) continue;

                // Corners go round the rectangle A(minY,minZ), B(maxY,minZ), C(maxY,maxZ),
                // D(minY,maxZ), all at constant X.
                ShellPoint3 A = new ShellPoint3(Pc.X, minY, minZ);
                ShellPoint3 B = new ShellPoint3(Pc.X, maxY, minZ);
                ShellPoint3 C = new ShellPoint3(Pc.X, maxY, maxZ);
                ShellPoint3 D = new ShellPoint3(Pc.X, minY, maxZ);

                // The id combines bar and support node ids, so a support listed twice gives two
                // panels with the same id.
                ShellPanel st = new ShellPanel
                {
                    Id = "STIFF_" + bar.Id + "_" + s.NodeId,
                    Kind = ShellPlateKind.SupportStiffener,
                    SubKind = ShellPlateSubKind.None,

                    A = A,
                    B = B,
                    C = C,
                    D = D,

                    Thickness = opt.StiffenerThickness,
                    Width = Math.Max(0.0, maxY - minY),
                    Length = Math.Max(0.0, maxZ - minZ),

                    MaterialName = bar.MaterialName,
                    SegmentIndex = seg,
                    SourceBarId = bar.Id,
                    SectionTopology = GetSectionTopology(barPanels),

                    BarId = bar.Id,
                    SupportNodeId = s.NodeId,
                    XAlong = xs
                };

                // The stiffener goes into both lists. Its kind is SupportStiffener, so later calls
                // skip it in segment detection and in section-plate collection.
                shellModel.Panels.Add(st);
                barPanels.Add(st);
            }
        }

        /// <summary>
        /// Bounds between the inner faces of the section plates in one segment. The 1e100 sentinels
        /// make any first value replace them.
        /// </summary>
        private static bool TryGetInnerFaceStiffenerBounds(
            List<ShellPanel> panels,
            int seg,
            out double minY,
            out double maxY,
            out double minZ,
            out double maxZ)
        {
            minY = 1e100;
            maxY = -1e100;
            minZ = 1e100;
            maxZ = -1e100;

            List<PlateInfo> webs = new List<PlateInfo>();
            List<PlateInfo> tops = new List<PlateInfo>();
            List<PlateInfo> bottoms = new List<PlateInfo>();
            List<PlateInfo> all = new List<PlateInfo>();

            CollectSectionPlates(panels, seg, webs, tops, bottoms, all);

            if (all.Count == 0)
                return false;

            // With two or more webs, the outermost webs by centre Y bound the width, moved inward
            // by half their thickness. For example, webs at Y = -100 and 100 with thickness 10
            // give minY = -95 and maxY = 95.
            if (webs.Count >= 2)
            {
                webs.Sort(delegate (PlateInfo a, PlateInfo b)
                {
                    return a.CenterY.CompareTo(b.CenterY);
                });

                PlateInfo leftWeb = webs[0];
                PlateInfo rightWeb = webs[webs.Count - 1];

                minY = leftWeb.CenterY + 0.5 * SafeThickness(leftWeb.Panel);
                maxY = rightWeb.CenterY - 0.5 * SafeThickness(rightWeb.Panel);
            }
            else
            {
                // With fewer than two webs, the Y range spans the corners of the top flanges, or
                // of every plate when there are no top flanges.
                List<PlateInfo> horizontalPlates = (tops.Count > 0) ? tops : all;
                for (int i = 0; i < horizontalPlates.Count; i++)
                {
                    AccMinMax(horizontalPlates[i].MinY, ref minY, ref maxY);
                    AccMinMax(horizontalPlates[i].MaxY, ref minY, ref maxY);
                }
            }

            if (bottoms.Count > 0)
            {
                // Ascending sort puts the lowest bottom flange first. minZ becomes its upper face:
                // a centre Z of 0 and thickness 20 give minZ = 10.
                bottoms.Sort(delegate (PlateInfo a, PlateInfo b)
                {
                    return a.CenterZ.CompareTo(b.CenterZ);
                });

                PlateInfo top = bottoms[0];
                minZ = top.CenterZ + 0.5 * SafeThickness(top.Panel);
            }
            else
            {
                // Without bottom flanges, the lowest corner of any plate is used instead.
                for (int i = 0; i < all.Count; i++)
                {
                    double z = all[i].MinZ;
                    if (z < minZ) minZ = z;
                }
            }

            if (tops.Count > 0)
            {
                // Descending sort puts the highest top flange first. maxZ becomes its underside: a
                // centre Z of 500 and thickness 20 give maxZ = 490.
                tops.Sort(delegate (PlateInfo a, PlateInfo b)
                {
                    return b.CenterZ.CompareTo(a.CenterZ);
                });

                PlateInfo bottom = tops[0];
                maxZ = bottom.CenterZ - 0.5 * SafeThickness(bottom.Panel);
            }
            else
            {
                for (int i = 0; i < all.Count; i++)
                {
                    double z = all[i].MaxZ;
                    if (z > maxZ) maxZ = z;
                }
            }

            // Thick or overlapping plates can invert the inner-face limits. Each inverted axis
            // then falls back to the full corner extent of all plates.
            if (minY >= maxY)
            {
                minY = 1e100;
                maxY = -1e100;
                for (int i = 0; i < all.Count; i++)
                {
                    AccMinMax(all[i].MinY, ref minY, ref maxY);
                    AccMinMax(all[i].MaxY, ref minY, ref maxY);
                }
            }

            if (minZ >= maxZ)
            {
                minZ = 1e100;
                maxZ = -1e100;
                for (int i = 0; i < all.Count; i++)
                {
                    double zmin = all[i].MinZ;
                    double zmax = all[i].MaxZ;
                    if (zmin < minZ) minZ = zmin;
                    if (zmax > maxZ) maxZ = zmax;
                }
            }

            return (minY < maxY) && (minZ < maxZ);
        }

        /// <summary>
        /// Same plate collection as the inner-face variant, but the width runs between web centre
        /// lines and the height spans every plate's full Z extent, with no thickness offsets.
        /// </summary>
        private static bool TryGetLegacyStiffenerBounds(
            List<ShellPanel> panels,
            int seg,
            out double minY,
            out double maxY,
            out double minZ,
            out double maxZ)
        {
            minY = 1e100;
            maxY = -1e100;
            minZ = 1e100;
            maxZ = -1e100;

            List<PlateInfo> webs = new List<PlateInfo>();
            List<PlateInfo> tops = new List<PlateInfo>();
            List<PlateInfo> bottoms = new List<PlateInfo>();
            List<PlateInfo> all = new List<PlateInfo>();

            CollectSectionPlates(panels, seg, webs, tops, bottoms, all);

            if (all.Count == 0)
                return false;

            if (webs.Count >= 2)
            {
                webs.Sort(delegate (PlateInfo a, PlateInfo b)
                {
                    return a.CenterY.CompareTo(b.CenterY);
                });

                minY = webs[0].CenterY;
                maxY = webs[webs.Count - 1].CenterY;
            }
            else
            {
                List<PlateInfo> horizontalPlates = (tops.Count > 0) ? tops : all;
                for (int i = 0; i < horizontalPlates.Count; i++)
                {
                    AccMinMax(horizontalPlates[i].MinY, ref minY, ref maxY);
                    AccMinMax(horizontalPlates[i].MaxY, ref minY, ref maxY);
                }
            }

            // Coinciding web centres, such as two webs at the same Y, leave minY equal to maxY.
            // The corner span of the top flanges, or of all plates, is used then.
            if (minY >= maxY)
            {
                minY = 1e100;
                maxY = -1e100;
                List<PlateInfo> source = (tops.Count > 0) ? tops : all;
                for (int i = 0; i < source.Count; i++)
                {
                    AccMinMax(source[i].MinY, ref minY, ref maxY);
                    AccMinMax(source[i].MaxY, ref minY, ref maxY);
                }
            }

            for (int i = 0; i < all.Count; i++)
            {
                double zmin = all[i].MinZ;
                double zmax = all[i].MaxZ;
                if (zmin < minZ) minZ = zmin;
                if (zmax > maxZ) maxZ = zmax;
            }

            return (minY < maxY) && (minZ < maxZ);
        }

        /// <summary>
        /// Appends to the given lists without clearing them. A panel in the segment that is a web,
        /// top flange or bottom flange goes into all and into the list for its kind, and every
        /// other kind is ignored.
        /// </summary>
        private static void CollectSectionPlates(
            List<ShellPanel> panels,
            int seg,
            List<PlateInfo> webs,
            List<PlateInfo> tops,
            List<PlateInfo> bottoms,
            List<PlateInfo> all)
        {
            if (panels == null) return;

            for (int i = 0; i < panels.Count; i++)
            {
                ShellPanel p = panels[i];
                if (p == null) continue;
                if (p.SegmentIndex != seg) continue;
                if (p.Kind != ShellPlateKind.Web && p.Kind != ShellPlateKind.TopFlange && p.Kind != ShellPlateKind.BottomFlange)
                    continue;

                PlateInfo info = GetPlateInfo(p);
                all.Add(info);

                if (p.Kind == ShellPlateKind.Web)
                {
                    webs.Add(info);
                }
                else if (p.Kind == ShellPlateKind.TopFlange)
                {
                    tops.Add(info);
                }
                else if (p.Kind == ShellPlateKind.BottomFlange)
                {
                    bottoms.Add(info);
                }
            }
        }

        /// <summary>
        /// Axis-aligned Y/Z bounding box and corner-average centre of one panel, computed once so
        /// sorting and accumulation need not revisit the corners.
        /// </summary>
        private sealed class PlateInfo
        {
            public ShellPanel Panel;
            public double CenterY;
            public double CenterZ;
            public double MinY;
            public double MaxY;
            public double MinZ;
            public double MaxZ;
        }

        private static PlateInfo GetPlateInfo(ShellPanel p)
        {
            PlateInfo r = new PlateInfo();
            r.Panel = p;
            r.MinY = Min4(p.A.Y, p.B.Y, p.C.Y, p.D.Y);
            r.MaxY = Max4(p.A.Y, p.B.Y, p.C.Y, p.D.Y);
            r.MinZ = Min4(p.A.Z, p.B.Z, p.C.Z, p.D.Z);
            r.MaxZ = Max4(p.A.Z, p.B.Z, p.C.Z, p.D.Z);
            // Centre is the mean of the four corners, which for a rectangular panel is its
            // centroid.
            r.CenterY = 0.25 * (p.A.Y + p.B.Y + p.C.Y + p.D.Y);
            r.CenterZ = 0.25 * (p.A.Z + p.B.Z + p.C.Z + p.D.Z);
            return r;
        }

        private static void AccMinMax(double v, ref double min, ref double max)
        {
            if (v < min) min = v;
            if (v > max) max = v;
        }

        /// <summary>
        /// Written as a negated comparison so that NaN, zero and negative thicknesses all yield 0,
        /// since every comparison with NaN is false.
        /// </summary>
        private static double SafeThickness(ShellPanel p)
        {
            if (p == null) return 0.0;
            if (!(p.Thickness > 1e-12)) return 0.0;
            return p.Thickness;
        }

        private static double Min4(double a, double b, double c, double d)
        {
            return Math.Min(Math.Min(a, b), Math.Min(c, d));
        }

        private static double Max4(double a, double b, double c, double d)
        {
            return Math.Max(Math.Max(a, b), Math.Max(c, d));
        }

        /// <summary>
        /// Returns the first non-Auto topology found in list order, which can include previously
        /// added stiffeners. It returns Auto when the list is null or every panel is Auto.
        /// </summary>
        private static ShellSectionTopology GetSectionTopology(List<ShellPanel> panels)
        {
            if (panels == null) return ShellSectionTopology.Auto;

            for (int i = 0; i < panels.Count; i++)
            {
                ShellPanel p = panels[i];
                if (p == null) continue;
                if (p.SectionTopology != ShellSectionTopology.Auto)
                    return p.SectionTopology;
            }

            return ShellSectionTopology.Auto;
        }

        /// <summary>
        /// Start node is checked before end node, and ids compare case-insensitively. Returns null
        /// when no bar touches the node.
        /// </summary>
        private static ExportBar FindFirstBarConnectedToNode(List<ExportBar> bars, string nodeId)
        {
            if (bars == null) return null;

            for (int i = 0; i < bars.Count; i++)
            {
                ExportBar b = bars[i];
                if (b == null) continue;

                if (string.Equals(b.StartNodeId, nodeId, StringComparison.OrdinalIgnoreCase))
                    return b;

                if (string.Equals(b.EndNodeId, nodeId, StringComparison.OrdinalIgnoreCase))
                    return b;
            }

            return null;
        }

        /// <summary>
        /// Maps a distance along the bar to a segment index. It assumes a single segment length,
        /// taken from the first positive Length among non-weld, non-stiffener panels.
        /// </summary>
        private static int FindClosestSegmentIndex(List<ShellPanel> barPanels, double xAlong)
        {
            if (barPanels == null || barPanels.Count == 0) return 0;

            int segMin = int.MaxValue;
            int segMax = int.MinValue;
            double segLen = 0.0;

            for (int i = 0; i < barPanels.Count; i++)
            {
                ShellPanel p = barPanels[i];
                if (p == null) continue;
                if (p.Kind == ShellPlateKind.WeldPlate || p.Kind == ShellPlateKind.SupportStiffener) continue;

                if (p.SegmentIndex < segMin) segMin = p.SegmentIndex;
                if (p.SegmentIndex > segMax) segMax = p.SegmentIndex;
                if (segLen <= 1e-12 && p.Length > 1e-12) segLen = p.Length;
            }

            // No qualifying panels means segment 0. With no positive length, the lowest segment
            // index is used.
            if (segMin == int.MaxValue || segMax == int.MinValue) return 0;
            if (segLen <= 1e-12) return segMin;

            // The 1e-9 nudge keeps an exact boundary from rounding down after floating-point
            // error. With segLen 1000, xAlong 2500 gives 2 and xAlong 3000 gives 3. The result is
            // then clamped into [segMin, segMax].
            int seg = (int)Math.Floor(xAlong / segLen + 1e-9);
            if (seg < segMin) seg = segMin;
            if (seg > segMax) seg = segMax;
            return seg;
        }

        private static double Dist(ShellPoint3 a, ShellPoint3 b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Scalar projection of p - p1 onto the unit bar direction, giving signed distance from p1.
        /// For example, p1 = (0,0,0), p2 = (10,0,0) and p = (4,3,0) give 4.
        /// </summary>
        private static double ProjectXAlong(ShellPoint3 p1, ShellPoint3 p2, ShellPoint3 p)
        {
            double vx = p2.X - p1.X;
            double vy = p2.Y - p1.Y;
            double vz = p2.Z - p1.Z;

            double L = Math.Sqrt(vx * vx + vy * vy + vz * vz);
            if (L <= 1e-12) return 0.0;

            double tx = vx / L;
            double ty = vy / L;
            double tz = vz / L;

            double rx = p.X - p1.X;
            double ry = p.Y - p1.Y;
            double rz = p.Z - p1.Z;

            return rx * tx + ry * ty + rz * tz;
        }

        /// <summary>
        /// Converts a distance to a fraction of L clamped to [0, 1], so an off-bar support still
        /// yields a point on the bar.
        /// </summary>
        private static double SafeT(double xAlong, double L)
        {
            if (L <= 1e-12) return 0.0;
            double t = xAlong / L;
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            return t;
        }

        /// <summary>
        /// Linear interpolation where t = 0 returns a's coordinates and t = 1 returns b's, and
        /// values in between move proportionally.
        /// </summary>
        private static ShellPoint3 Interp(ShellPoint3 a, ShellPoint3 b, double t)
        {
            return new ShellPoint3(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t,
                a.Z + (b.Z - a.Z) * t);
        }
    }
}
