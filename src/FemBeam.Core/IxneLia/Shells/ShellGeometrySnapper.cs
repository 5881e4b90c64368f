/*
 * Tidies generated shell panels by moving their corner coordinates in place. SnapAndClose first
 * snaps web corners in Z to a flange level, then snaps flange corners in XY onto nearby web
 * corners. It does this per bar when the PanelsByBarId index has entries and over the whole panel
 * list otherwise. It then optionally runs a grid-bucketed nearest-point pass that rewrites every
 * corner, so that pass sees the already snapped coordinates. SnapSupportStiffenersToWebAndFlanges
 * is a separate entry point that snaps SupportStiffener corners to whole-model flange levels and
 * to web corners.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxneLia.Shells
{
    /// <summary>
    /// Clean-up geometrico post-generazione shell.
    /// Responsabilità: snap webs/flanges, MERGE/WELD vertici condivisi e pulizia coincidenze.
    /// </summary>
    public static class ShellGeometrySnapper
    {
        /// <summary>
        /// Tolerance is in model coordinate units and is used as the Z window, the XY or 3D snap
        /// radius and the grid cell size for the vertex pass.
        /// </summary>
        public sealed class Options
        {
            public double Tolerance { get; set; } = 0.03;
            public bool SnapWebsVerticallyToFlanges { get; set; } = true;
            public bool SnapFlangesHorizontallyToWebs { get; set; } = true;
            public bool WeldAllVertices { get; set; } = true;
            public bool HorizontalSnapUsesXYOnly { get; set; } = true;
            public bool UseMedianZForFlangeLevels { get; set; } = true;
        }
        /// <summary>
        /// Only corner coordinates change; panels are neither added nor removed.
        /// </summary>
        public static void SnapAndClose(ShellModel shellModel, Options opt)
        {
            if (shellModel == null) throw new ArgumentNullException(nameof(shellModel));
            if (opt == null) throw new ArgumentNullException(nameof(opt));
            if (shellModel.Panels == null || shellModel.Panels.Count == 0) return;

            double tol = opt.Tolerance;
            // A zero or negative tolerance disables every step, including the vertex pass, which
            // divides coordinates by tol to find grid cells.
            if (tol <= 0.0) return;

            // Operazioni “per trave” SOLO se l'indice è disponibile
            if (shellModel.PanelsByBarId != null && shellModel.PanelsByBarId.Count > 0)
            {
                // Flange levels are gathered per bar here, so each girder snaps to its own flange
                // Z; without the index, one level for the whole model is used instead.
                foreach (var kv in shellModel.PanelsByBarId)
                {
                    List<ShellPanel> panels = kv.Value;
                    if (panels == null || panels.Count == 0) continue;

                    if (opt.SnapWebsVerticallyToFlanges)
                        SnapWebsVertical_ToFlangeLevels(panels, tol, opt.UseMedianZForFlangeLevels);

                    if (opt.SnapFlangesHorizontallyToWebs)
                        SnapFlangesHorizontal_ToWebs(panels, tol, opt.HorizontalSnapUsesXYOnly);
                }
            }
            else
            {
                // fallback: tutto insieme
                if (opt.SnapWebsVerticallyToFlanges)
                    SnapWebsVertical_ToFlangeLevels(shellModel.Panels, tol, opt.UseMedianZForFlangeLevels);

                // Flange snapping runs after web snapping, so it matches flanges against web
                // corners whose Z may already have moved.
                if (opt.SnapFlangesHorizontallyToWebs)
                    SnapFlangesHorizontal_ToWebs(shellModel.Panels, tol, opt.HorizontalSnapUsesXYOnly);
            }

            // ETABS deve vedere “Joints” condivisi tra shells
            if (opt.WeldAllVertices)
                WeldVertices(shellModel.Panels, tol);
        }

        // ------------------------------------------------------------
        // Helpers: snapping webs/flanges
        // ------------------------------------------------------------

        private static void SnapWebsVertical_ToFlangeLevels(
    List<ShellPanel> panels, double tol, bool useMedian)
        {
            // 1) gather flange Z candidates whithin the matrix
            var topZ = GatherFlangeZ(panels, ShellPlateKind.TopFlange, useMedian);
            // Each level is either null, when the group has no panels of that kind, or one value
            // for the whole group.
            var botZ = GatherFlangeZ(panels, ShellPlateKind.BottomFlange, useMedian);
            bool hasTop = topZ.HasValue;
            bool hasBot = botZ.HasValue;

            // With no flange of either kind there is no level to snap to, so webs are left as they
            // are.
            if (!hasTop && !hasBot) return;

            for (int p = 0; p < panels.Count; p++)
            {
                var pl = panels[p];
                // Null entries and non-web panels are left alone.
                if (pl == null || pl.Kind != ShellPlateKind.Web) continue;

                // 2) median z 4 points of a web plate
                var A = pl.A; var B = pl.B; var C = pl.C; var D = pl.D;
                // The web's own median Z splits its corners into an upper and a lower pair. For
                // corner Z values 0, 0, 1.98 and 1.98 the median is 0.99; with topZ 2.0 and tol
                // 0.03, each 1.98 corner is within 0.02 and moves to 2.0.
                double zMed = Median4(A.Z, B.Z, C.Z, D.Z);

                // All four corners are computed from the original median before any is written
                // back.
                A = SnapWebVertexZ(A, zMed, hasTop, topZ, hasBot, botZ, tol);
                B = SnapWebVertexZ(B, zMed, hasTop, topZ, hasBot, botZ, tol);
                C = SnapWebVertexZ(C, zMed, hasTop, topZ, hasBot, botZ, tol);
                D = SnapWebVertexZ(D, zMed, hasTop, topZ, hasBot, botZ, tol);

                pl.A = A; pl.B = B; pl.C = C; pl.D = D;
            }
        }

        /// <summary>
        /// The top test runs first, so a corner lying exactly on the median that is within tol of
        /// both levels goes to topZ. A corner beyond tol of its level keeps its Z.
        /// </summary>
        private static ShellPoint3 SnapWebVertexZ(
            ShellPoint3 v, double zMed, bool hasTop, double? topZ, bool hasBot, double? botZ, double tol)
        {
            // vertici sopra mediana => snap a topZ se entro tol
            if (hasTop && v.Z >= zMed && System.Math.Abs(v.Z - topZ.Value) <= tol)
                return new ShellPoint3(v.X, v.Y, topZ.Value);

            // vertici sotto mediana => snap a botZ se entro tol
            if (hasBot && v.Z <= zMed && System.Math.Abs(v.Z - botZ.Value) <= tol)
                return new ShellPoint3(v.X, v.Y, botZ.Value);

            return v;
        }

        /// <summary>
        /// Pools the Z of all four corners of every panel of the given kind, then returns their
        /// median or their mean, or null when none match.
        /// </summary>
        private static double? GatherFlangeZ(List<ShellPanel> panels, ShellPlateKind kind, bool useMedian)
        {
            var zs = new List<double>();

            for (int i = 0; i < panels.Count; i++)
            {
                var p = panels[i];
                if (p == null || p.Kind != kind) continue;
                zs.Add(p.A.Z); zs.Add(p.B.Z); zs.Add(p.C.Z); zs.Add(p.D.Z);
            }

            if (zs.Count == 0) return null;

            if (useMedian)
            {
                zs.Sort();
                // For an even count the median is the average of the two middle values: 8 sorted
                // values give mid 4, so the result is the average of zs[3] and zs[4].
                int mid = zs.Count / 2;
                if (zs.Count % 2 == 1)
                    return zs[mid];
                else
                    return 0.5 * (zs[mid - 1] + zs[mid]);
            }
            else
            {
                // The mean is sensitive to an odd outlying corner, which the median ignores.
                double sum = 0.0;
                for (int i = 0; i < zs.Count; i++) sum += zs[i];
                return sum / zs.Count;
            }
        }

        /// <summary>
        /// Collects all web corners in the group as snap targets, then tries to move each flange
        /// corner onto one of them. A whole panel's move is dropped if it would narrow the flange.
        /// </summary>
        private static void SnapFlangesHorizontal_ToWebs(List<ShellPanel> panels, double tol, bool xyOnly)
        {
            // Web vertices candidates
            var webPts = new List<ShellPoint3>();
            for (int i = 0; i < panels.Count; i++)
            {
                var p = panels[i];
                if (p == null || p.Kind != ShellPlateKind.Web) continue;
                webPts.Add(p.A); webPts.Add(p.B); webPts.Add(p.C); webPts.Add(p.D);
            }
            // With no web in the group there are no targets, and flanges are not touched.
            if (webPts.Count == 0) return;

            for (int p = 0; p < panels.Count; p++)
            {
                var pl = panels[p];
                if (pl == null) continue;
                if (pl.Kind != ShellPlateKind.TopFlange && pl.Kind != ShellPlateKind.BottomFlange) continue;

                var A0 = pl.A; var B0 = pl.B; var C0 = pl.C; var D0 = pl.D;
                // Both the width and the centre are taken from the corners before snapping, so
                // every corner is judged against the same reference.
                double w0 = FlangePanelWidthXY(A0, B0, C0, D0);
                var centre = new ShellPoint3((A0.X + B0.X + C0.X + D0.X) * 0.25,
                                             (A0.Y + B0.Y + C0.Y + D0.Y) * 0.25,
                                             (A0.Z + B0.Z + C0.Z + D0.Z) * 0.25);

                // Each corner is snapped on its own; two corners may land on the same web point.
                var A1 = SnapPointToSetNoInward(A0, webPts, tol, xyOnly, centre);
                var B1 = SnapPointToSetNoInward(B0, webPts, tol, xyOnly, centre);
                var C1 = SnapPointToSetNoInward(C0, webPts, tol, xyOnly, centre);
                var D1 = SnapPointToSetNoInward(D0, webPts, tol, xyOnly, centre);

                double w1 = FlangePanelWidthXY(A1, B1, C1, D1);

                // penalty "opening": if width decreases too much, revert
                double eps = System.Math.Max(1e-9, 0.001 * w0);
                // The change is rejected when the width shrinks by more than 0.1%, with a floor of
                // 1e-9. For w0 = 0.4, eps is 0.0004, so w1 = 0.399 (below 0.3996) keeps the old
                // corners. Panels of near-zero width are always accepted.
                if (w0 > 1e-9 && (w1 < w0 - eps))
                    continue;

                pl.A = A1; pl.B = B1; pl.C = C1; pl.D = D1;
            }
        }

        /// <summary>
        /// Averages the XY lengths of edges A-B and D-C; Z is ignored, so a sloped flange reports
        /// its plan width.
        /// </summary>
        private static double FlangePanelWidthXY(ShellPoint3 A, ShellPoint3 B, ShellPoint3 C, ShellPoint3 D)
        {
            // width ~ base along B-A and C-D (both should be equal in a prismatic flange panel)
            double wBase = DistXY(A, B);
            double wTop = DistXY(D, C);
            return 0.5 * (wBase + wTop);
        }

        /// <summary>
        /// Returns the nearest candidate within tol that does not bring the corner closer to the
        /// flange centre in XY, or the corner unchanged when no candidate qualifies.
        /// </summary>
        private static ShellPoint3 SnapPointToSetNoInward(
            ShellPoint3 p, List<ShellPoint3> candidates, double tol, bool xyOnly,
            ShellPoint3 flangeCentre)
        {
            double best = double.MaxValue;
            ShellPoint3 bestP = p;

            double d0 = DistXY(p, flangeCentre);

            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                double d = xyOnly ? DistXY(p, c) : Dist(p, c);
                if (d > tol) continue;
                // Candidates no closer than the current best are skipped before the inward test,
                // so ties keep the earlier candidate.
                if (d >= best) continue;

                // In XY-only mode the corner takes the web point's X and Y but keeps its own Z.
                var q = xyOnly ? new ShellPoint3(c.X, c.Y, p.Z) : c;

                // forbid moves that reduce distance from centre (inward)
                double d1 = DistXY(q, flangeCentre);
                // The 1e-9 slack lets a move that keeps the centre distance unchanged pass despite
                // rounding.
                if (d1 + 1e-9 < d0) continue;

                best = d;
                bestP = q;
            }

            return bestP;
        }


        // ------------------------------------------------------------
        // Helpers: welding vertices
        // ------------------------------------------------------------

        private readonly struct PointKey : IEquatable<PointKey>
        {
            /// <summary>
            /// Dictionary key for a corner's exact coordinates; two corners share a key only when
            /// all three doubles compare equal.
            /// </summary>
            public readonly double X, Y, Z;
            public PointKey(ShellPoint3 p) { X = p.X; Y = p.Y; Z = p.Z; }
            public bool Equals(PointKey other) => X == other.X && Y == other.Y && Z == other.Z;
            public override bool Equals(object obj) => obj is PointKey k && Equals(k);
            public override int GetHashCode() => unchecked((((17 * 31) + X.GetHashCode()) * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode());
        }

        /// <summary>
        /// Buckets all corners of non-null panels into cubic cells of size tol. For each distinct
        /// coordinate it records the nearest collected point within tol, then replaces every corner
        /// with the point recorded for its coordinates.
        /// </summary>
        private static void WeldVertices(List<ShellPanel> panels, double tol)
        {
            // 1) raccogli punti
            var pts = new List<ShellPoint3>(panels.Count * 4);
            for (int p = 0; p < panels.Count; p++)
            {
                var s = panels[p];
                if (s == null) continue;
                pts.Add(s.A); pts.Add(s.B); pts.Add(s.C); pts.Add(s.D);
            }

            // 2) indicizzazione griglia per evitare O(n^2) globale
            var grid = new Dictionary<long, List<ShellPoint3>>(pts.Count);
            // Only cells next to a point are searched later, instead of comparing every pair of
            // corners.
            for (int i = 0; i < pts.Count; i++)
            {
                ShellPoint3 p = pts[i];
                long k = CellKey(p, tol);
                if (!grid.TryGetValue(k, out var bucket))
                {
                    bucket = new List<ShellPoint3>(8);
                    grid[k] = bucket;
                }
                bucket.Add(p);
            }

            // 3) per ogni punto, trova un rappresentativo entro 3x3x3 celle
            var repMap = new Dictionary<PointKey, ShellPoint3>(pts.Count);
            // Corners with identical coordinates share one key, and the first one seen sets the
            // recorded point.
            for (int i = 0; i < pts.Count; i++)
            {
                ShellPoint3 p = pts[i];
                ShellPoint3 best = FindRepresentative(p, grid, tol);
                if (!repMap.ContainsKey(new PointKey(p)))
                    repMap[new PointKey(p)] = best;
            }

            // 4) riscrivi panel vertices con i rappresentativi
            for (int p = 0; p < panels.Count; p++)
            {
                var s = panels[p];
                if (s == null) continue;
                // Every lookup finds a key, because step 1 collected the corners of exactly these
                // non-null panels.
                s.A = repMap[new PointKey(s.A)];
                s.B = repMap[new PointKey(s.B)];
                s.C = repMap[new PointKey(s.C)];
                s.D = repMap[new PointKey(s.D)];
            }
        }

        /// <summary>
        /// Starts from p itself and scans the 27 cells around p's cell, keeping the nearest bucket
        /// point within tol by full 3D distance.
        /// </summary>
        private static ShellPoint3 FindRepresentative(ShellPoint3 p, Dictionary<long, List<ShellPoint3>> grid, double tol)
        {
            GetCellCoords(p, tol, out int cx, out int cy, out int cz);

            ShellPoint3 best = p;
            double bestDist = double.MaxValue;

            // Because a cell is tol wide, any point within tol of p differs from p's cell by at
            // most one index on each axis, so these 27 cells hold every possible match.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        long k2 = CellKey(cx + dx, cy + dy, cz + dz);
                        if (!grid.TryGetValue(k2, out var bucket) || bucket == null) continue;

                        for (int j = 0; j < bucket.Count; j++)
                        {
                            ShellPoint3 q = bucket[j];
                            // Distance is full 3D even when the flange snap used XY only.
                            double d = Dist(p, q);
                            // accetta solo entro tol
                            if (d <= tol && d < bestDist)
                            {
                                bestDist = d;
                                best = q; // prendiamo il più vicino come rappresentativo
                            }
                        }
                    }

            return best;
        }

        // ------------------------------------------------------------
        // Geometry utils
        // ------------------------------------------------------------

        private static double Dist(ShellPoint3 a, ShellPoint3 b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static double DistXY(ShellPoint3 a, ShellPoint3 b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Returns the average of the two middle values after sorting: for 0, 2, 0 and 2 it gives
        /// 1.
        /// </summary>
        private static double Median4(double a, double b, double c, double d)
        {
            double[] v = new[] { a, b, c, d };
            Array.Sort(v);
            return 0.5 * (v[1] + v[2]);
        }

        private static void GetCellCoords(ShellPoint3 p, double tol, out int cx, out int cy, out int cz)
        {
            // Floor rather than truncation keeps cells the same width across zero. With tol 0.03,
            // x = -0.01 falls in cell -1 and x = 0.01 in cell 0; truncation would put both in cell
            // 0.
            cx = (int)Math.Floor(p.X / tol);
            cy = (int)Math.Floor(p.Y / tol);
            cz = (int)Math.Floor(p.Z / tol);
        }

        private static long CellKey(ShellPoint3 p, double tol)
        {
            GetCellCoords(p, tol, out int cx, out int cy, out int cz);
            return CellKey(cx, cy, cz);
        }

        private static long CellKey(int cx, int cy, int cz)
        {
            unchecked
            {
                // pack 3 int in 1 long
                long hx = cx;
                long hy = cy;
                long hz = cz;
                // Multiplies each index by a large constant and XORs the results, so different
                // cells can share a key. Their points then share one bucket, and the distance test
                // in FindRepresentative still filters them.
                return (hx * 73856093L) ^ (hy * 19349663L) ^ (hz * 83492791L);
            }
        }

        /// <summary>
        /// Uses whole-model flange levels and web corners rather than per-bar groups, and snaps
        /// only SupportStiffener panels; webs and flanges are not moved.
        /// </summary>
        public static void SnapSupportStiffenersToWebAndFlanges(
    ShellModel shellModel,
    double zTol,
    double xyTol)
        {
            if (shellModel == null) throw new ArgumentNullException(nameof(shellModel));
            if (shellModel.Panels == null || shellModel.Panels.Count == 0) return;
            // A zero or negative Z tolerance becomes 1e-6, so only corners already at a flange
            // level snap in Z.
            if (zTol <= 0.0) zTol = 1e-6;
            // A negative XY tolerance becomes 0, which turns off the XY step in
            // SnapStiffenerVertex.
            if (xyTol < 0.0) xyTol = 0.0;

            // 1) Z di riferimento flange  (usa anche C1/C2, perché gli stiffener dovrebbero chiudersi alla flangia “geometrica”)
            double? topZ = GatherFlangeZ(shellModel.Panels, ShellPlateKind.TopFlange, useMedian: true);
            // Either level may be null when the model has no flanges of that kind, and that Z snap
            // is then skipped.
            double? botZ = GatherFlangeZ(shellModel.Panels, ShellPlateKind.BottomFlange, useMedian: true);

            // 2) Punti web (per snap in XY verso l’asse/centro della web)
            var webPts = new List<ShellPoint3>();
            for (int i = 0; i < shellModel.Panels.Count; i++)
            {
                var p = shellModel.Panels[i];
                if (p == null) continue;
                if (p.Kind != ShellPlateKind.Web) continue;

                webPts.Add(p.A); webPts.Add(p.B); webPts.Add(p.C); webPts.Add(p.D);
            }

            // 3) Snap vertici SupportStiffener
            for (int i = 0; i < shellModel.Panels.Count; i++)
            {
                var p = shellModel.Panels[i];
                if (p == null) continue;
                if (p.Kind != ShellPlateKind.SupportStiffener) continue;

                p.A = SnapStiffenerVertex(p.A, topZ, botZ, zTol, webPts, xyTol);
                p.B = SnapStiffenerVertex(p.B, topZ, botZ, zTol, webPts, xyTol);
                p.C = SnapStiffenerVertex(p.C, topZ, botZ, zTol, webPts, xyTol);
                p.D = SnapStiffenerVertex(p.D, topZ, botZ, zTol, webPts, xyTol);
            }
        }

        /// <summary>
        /// First snaps Z to a flange level within zTol, then moves X and Y to the nearest web
        /// corner within xyTol in plan. The Z from the first step is kept.
        /// </summary>
        private static ShellPoint3 SnapStiffenerVertex(
    ShellPoint3 v,
    double? topZ, double? botZ, double zTol,
    List<ShellPoint3> webPts, double xyTol)
        {
            // 1) snap in Z verso flangia top/bottom (se vicino)
            if (topZ.HasValue && Math.Abs(v.Z - topZ.Value) <= zTol)
                v = new ShellPoint3(v.X, v.Y, topZ.Value);

            // The bottom test runs after the top one, so if both levels are within zTol the bottom
            // level wins.
            if (botZ.HasValue && Math.Abs(v.Z - botZ.Value) <= zTol)
                v = new ShellPoint3(v.X, v.Y, botZ.Value);

            // 2) snap in XY verso un punto web (se vicino in XY)
            if (xyTol > 0.0 && webPts != null && webPts.Count > 0)
            {
                // Without a web corner inside xyTol, the vertex keeps its X and Y.
                double best = double.MaxValue;
                ShellPoint3 bestP = v;

                for (int k = 0; k < webPts.Count; k++)
                {
                    var w = webPts[k];
                    double dxy = DistXY(v, w);
                    if (dxy <= xyTol && dxy < best)
                    {
                        best = dxy;
                        bestP = new ShellPoint3(w.X, w.Y, v.Z); // mantieni Z aggiornata allo step precedente
                    }
                }

                v = bestP;
            }

            return v;
        }

    }

}
