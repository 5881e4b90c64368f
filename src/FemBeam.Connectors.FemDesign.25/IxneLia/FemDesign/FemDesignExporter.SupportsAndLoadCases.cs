/*
 * Turns stiffener panels of a shell model into FEM-Design support elements, and builds FEM-Design
 * load cases and combinations from an export model. BuildShellSupportsFromStiffeners picks out the
 * stiffener panels. For each one it finds a bottom edge, taken from a matching bottom weld panel
 * when that is enabled and found, and a top edge, both by Z extremes of the panel corners. It then
 * emits a Z-only line support, or point supports along the edge if that fails, plus the optional Y
 * and X point supports of the OneSpan13 pattern. The creation helpers return null instead of
 * throwing, so an element that cannot be built is skipped. EnsureLoadCasesAndCombinations
 * registers load cases first so that combination items can resolve them by name.
 */
#region FemDesignExporter.cs

using IxneLia.Common;
using IxneLia.Shells;
using FemDesign;
using FemDesign.Calculate;
using FemDesign.GenericClasses;
using FemDesign.Geometry;
using FemDesign.Loads;
using FemDesign.Results;
using FemDesign.Sections;
using FemDesign.Shells;
using FemDesign.Supports;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IxneLia.FemDesign
{
    public sealed partial class FemDesignExporter : IExporter
    {
        // -----------------------------
        // SUPPORTS (OneSpan-style): stiffener bottom edge => LineSupport Uz=rigid
        // + nodal tricks (13-style)
        // -----------------------------
        private static List<global::FemDesign.GenericClasses.IStructureElement> BuildShellSupportsFromStiffeners(
            ShellModel shellModel,
            FemDesignExportOptions opt)
        {
            // The result is never null; an empty list means no supports, and the caller gets it
            // when there are no panels or no stiffeners.
            var fdSupportsFinal = new List<IStructureElement>();

            if (shellModel == null || shellModel.Panels == null || shellModel.Panels.Count == 0)
                return fdSupportsFinal;

            // ---- options (defaults keep you close to the "good" OneSpan breakdown)
            ShellSupportOptions so = null;
            // A null options object leaves so null, and the next line then falls back to default
            // ShellSupportOptions.
            try { so = opt != null ? opt.ShellSupport : null; } catch { so = null; }
            if (so == null) so = new ShellSupportOptions();

            // IMPORTANT: do NOT use a big tolerance here; 20mm was catching *everything*.
            double zTol = so.EdgeDetectZTol;
            // A zero or negative tolerance is replaced by 1e-6, so corners whose Z exactly equals
            // the extreme still count in TryGetTopEdge and TryGetBottomEdge.
            if (zTol <= 0) zTol = 1e-6;

            // The fallback point count is clamped to at least one segment, so DivideEdge always
            // yields at least the two edge endpoints.
            int nUzPointSeg = so.UzFallbackPointSegments;
            if (nUzPointSeg < 1) nUzPointSeg = 1;

            // collect stiffeners
            var stiffs = new List<ShellPanel>();
            // A panel counts as a stiffener if any of three checks passes: the Kind enum equals
            // SupportStiffener, the Kind name matches it case-insensitively, or the Id starts with
            // "STIFF_".
            for (int i = 0; i < shellModel.Panels.Count; i++)
            {
                var p = shellModel.Panels[i];
                if (p == null) continue;

                bool isStiff = false;
                // Reading Kind is wrapped so that an exception leaves isStiff false and the later
                // checks still run.
                try { if (p.Kind == ShellPlateKind.SupportStiffener) isStiff = true; } catch { }

                if (!isStiff)
                {
                    try
                    {
                        string ks = (p.Kind.ToString() ?? "");
                        if (ks.Equals("SupportStiffener", StringComparison.OrdinalIgnoreCase)) isStiff = true;
                    }
                    catch { }
                }

                if (!isStiff)
                {
                    string id = (p.Id ?? "").Trim();
                    if (id.StartsWith("STIFF_", StringComparison.OrdinalIgnoreCase)) isStiff = true;
                }

                if (isStiff) stiffs.Add(p);
            }

            // Without stiffeners no supports are produced at all.
            if (stiffs.Count == 0) return fdSupportsFinal;

            // Match OneSpan order: put the "first" support first (reaction order)
            if (so.SortSupportsToFindFirst)
            {
                // Sorts by BarId case-insensitively (null as empty), then by XAlong ascending.
                // Stiffeners on bars B1 at XAlong 5, B1 at 0 and B2 at 0 end up as B1@0, B1@5,
                // B2@0. Index 0 after sorting is the stiffener that isFirst marks for the Ux
                // supports. Without sorting the panel order of the model decides.
                stiffs.Sort((a, b) =>
                {   
                    int c = string.Compare(a.BarId ?? "", b.BarId ?? "", StringComparison.OrdinalIgnoreCase);
                    if (c != 0) return c;
                    return a.XAlong.CompareTo(b.XAlong);
                });
            }

            for (int i = 0; i < stiffs.Count; i++)
            {
                var st = stiffs[i];
                // isFirst is tied to index 0 and not to the first stiffener that actually produces
                // supports. If stiffener 0 is skipped below, no stiffener is treated as first.
                bool isFirst = (i == 0);

                // prefix per-instance (NO constant support names)
                string baseName = "SUP_" + (st.Id ?? ("STIFF_" + i));

                // local edges: bottom edge defines Uz LineSupport (OneSpan)
                ShellPoint3 t0, t1, rb0, rb1;
                // These defaults are needed for definite assignment, because the weld lookup is
                // conditional and the short-circuit below may skip TryGetBottomEdge.
                rb0 = default(ShellPoint3);
                rb1 = default(ShellPoint3);

                // Bottom support edge source:
                //  - Preferred for OneSpan-style supports: actual bottom stiffener weld panel.
                //  - Fallback: bottom edge of the stiffener panel itself.
                bool okBottomSupportEdge = false;
                if (so.PlaceBottomSupportsUnderStiffenerBottomWeld)
                    okBottomSupportEdge = TryGetBottomSupportEdgeFromStiffenerWeld(shellModel, st, zTol, out rb0, out rb1);

                // The stiffener's own bottom edge is computed only when no weld edge was found. If
                // neither source yields an edge, this stiffener gets no supports.
                if (!okBottomSupportEdge && !TryGetBottomEdge(st, zTol, out rb0, out rb1))
                    continue;

                // A top edge is required even when the OneSpan13 pattern is off. A stiffener
                // without one is skipped before any support is added for it.
                if (!TryGetTopEdge(st, zTol, out t0, out t1))
                    continue;

                // The panel corners are converted to FEM-Design Point3d here, because both the
                // Edge and the point-support plane are built from them.
                Point3d p_rb0 = new Point3d(rb0.X, rb0.Y, rb0.Z);
                Point3d p_rb1 = new Point3d(rb1.X, rb1.Y, rb1.Z);
                Point3d p_t0 = new Point3d(t0.X, t0.Y, t0.Z);
                Point3d p_t1 = new Point3d(t1.X, t1.Y, t1.Z);

                bool uzDone = false;

                // 1) Uz via LineSupport (rigid in Z only) - OneSpan breakdown
                if (so.PreferLineSupportForUz)
                {
                    // A null result means the LineSupport constructor threw. uzDone then stays
                    // false and the point fallback below takes over.
                    var lineSup = TryCreateFdLineSupport_UzOnly(new Edge(p_rb0, p_rb1), baseName + "_UZ");
                    if (lineSup != null)
                    {
                        fdSupportsFinal.Add(lineSup);
                        uzDone = true;
                    }
                }

                // 2) Fallback Uz at points (multiple points along edge)
                if (!uzDone)
                {
                    // With nUzPointSeg = 2 and an edge from (0,0,0) to (0,2,0), the points are y =
                    // 0, 1 and 2. They become supports _UZP0, _UZP1 and _UZP2.
                    var pts = DivideEdge(p_rb0, p_rb1, nUzPointSeg);

                    for (int k = 0; k < pts.Count; k++)
                    {
                        // Only the uz flag is set, matching the Z-only line support it replaces. A
                        // point whose support cannot be created is dropped without affecting the
                        // others.
                        var sup = TryCreateFdPointSupportByDofs(
                            pts[k],
                            ux: false,
                            uy: false,
                            uz: true,
                            rx: false,
                            ry: false,
                            rz: false,
                            identifier: baseName + "_UZP" + k);

                        if (sup != null) fdSupportsFinal.Add(sup);
                    }
                }

                // 3) OneSpan "13-style" nodal supports
                if (so.Pattern == ShellSupportPattern.OneSpan13)
                {
                    // (A,B) bottom edge: Uy at the min-Y corner (OneSpan SUP_1_1 style)
                    if (so.AddFyAtBottomMidpoint)
                    {
                        // PickCornerByY with true returns the endpoint with the smaller Y, and
                        // p_rb0 on a tie. The support goes on that corner, not at the midpoint of
                        // the edge.
                        var pB = PickCornerByY(p_rb0, p_rb1, true); // pick min-Y endpoint
                        var sM = TryCreateFdPointSupportByDofs(pB, ux: false, uy: true, uz: false, rx: false, ry: false, rz: false, identifier: baseName + "_FYB");
                        if (sM != null) fdSupportsFinal.Add(sM);
                    }

                    // (C,D) top edge: Uy at the min-Y corner (OneSpan SUP_1_2 style)
                    if (so.AddFyAtTopMidpoint)
                    {
                        // Same rule on the top edge: the smaller-Y endpoint of p_t0 and p_t1, with
                        // p_t0 winning ties.
                        var pT = PickCornerByY(p_t0, p_t1, true); // pick min-Y endpoint
                        var sT = TryCreateFdPointSupportByDofs(pT, ux: false, uy: true, uz: false, rx: false, ry: false, rz: false, identifier: baseName + "_FYT");
                        if (sT != null) fdSupportsFinal.Add(sT);
                    }

                    // Ux ONLY on the FIRST support, at its 2 bottom endpoints (OneSpan SUP_1_7-ish)
                    bool doFx = so.AddFxAtBottomEndpoints;
                    // With AddFxAtFirstSupportOnly set, at most two Ux supports are created in the
                    // whole model: at both bottom endpoints of stiffener index 0.
                    if (so.AddFxAtFirstSupportOnly && !isFirst) doFx = false;

                    if (doFx)
                    {
                        // The Ux supports use the bottom-edge endpoints as found, so they land on
                        // the weld edge when that source was used.
                        var s0 = TryCreateFdPointSupportByDofs(p_rb0, ux: true, uy: false, uz: false, rx: false, ry: false, rz: false, identifier: baseName + "_FX0");
                        if (s0 != null) fdSupportsFinal.Add(s0);

                        var s1 = TryCreateFdPointSupportByDofs(p_rb1, ux: true, uy: false, uz: false, rx: false, ry: false, rz: false, identifier: baseName + "_FX1");
                        if (s1 != null) fdSupportsFinal.Add(s1);
                    }
                }
            }

            return fdSupportsFinal;
        }

        /// <summary>
        /// Searches all panels for WebStiffenerWeld panels that are named as bottom welds and
        /// belong to this stiffener. It returns the bottom edge with the longest XY length: of
        /// candidate edges 0.3 and 0.5 long, the 0.5 edge wins.
        /// </summary>
        private static bool TryGetBottomSupportEdgeFromStiffenerWeld(
            ShellModel shellModel,
            ShellPanel stiff,
            double zTol,
            out ShellPoint3 a,
            out ShellPoint3 b)
        {
            // On a false return the caller gets these default points and falls back to the
            // stiffener's own bottom edge.
            a = default(ShellPoint3);
            b = default(ShellPoint3);

            if (shellModel == null || shellModel.Panels == null || stiff == null) return false;

            ShellPoint3 bestA = default(ShellPoint3);
            ShellPoint3 bestB = default(ShellPoint3);
            double bestLen = -1.0;

            for (int i = 0; i < shellModel.Panels.Count; i++)
            {
                ShellPanel wp = shellModel.Panels[i];
                if (wp == null) continue;
                if (wp.Kind != ShellPlateKind.WebStiffenerWeld) continue;
                if (!IsBottomStiffenerWeldPanel(wp)) continue;
                if (!MatchesStiffenerForSupportWeld(wp, stiff)) continue;

                ShellPoint3 p0, p1;
                // TryGetBottomEdge also returns true from its fallback when fewer than two corners
                // lie at minimum Z. Such an edge still competes on length here.
                if (!TryGetBottomEdge(wp, zTol, out p0, out p1)) continue;

                double len = DistXY(p0, p1);
                if (len > bestLen)
                {
                    bestLen = len;
                    bestA = p0;
                    bestB = p1;
                }
            }

            // bestLen starts at -1, so having no candidate at all, or only edges of near-zero XY
            // length, both give false.
            if (bestLen <= 1e-9) return false;
            a = bestA;
            b = bestB;
            return true;
        }

        /// <summary>
        /// Matching is by case-insensitive substring, so any section name or Id containing
        /// WELD_STIFF_BOT, including WELD_STIFF_BOTTOM, qualifies.
        /// </summary>
        private static bool IsBottomStiffenerWeldPanel(ShellPanel p)
        {
            if (p == null) return false;

            string sec = (p.SectionName ?? "").Trim();
            if (sec.IndexOf("WELD_STIFF_BOTTOM", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (sec.IndexOf("WELD_STIFF_BOT", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            string id = (p.Id ?? "").Trim();
            if (id.IndexOf("WELD_STIFF_BOT", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (id.IndexOf("WELD_STIFF_BOTTOM", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        private static bool MatchesStiffenerForSupportWeld(ShellPanel weld, ShellPanel stiff)
        {
            if (weld == null || stiff == null) return false;

            // When both panels carry a SupportNodeId, that comparison alone decides the match and
            // no geometry is checked.
            string supAId = (stiff.SupportNodeId ?? "").Trim();
            string supBId = (weld.SupportNodeId ?? "").Trim();
            if (supAId.Length > 0 && supBId.Length > 0)
                return string.Equals(supAId, supBId, StringComparison.OrdinalIgnoreCase);

            // Without node ids the rules are: the same SegmentIndex, the same bar when both bar
            // ids are known, the same X plane, and overlapping Y ranges.
            if (weld.SegmentIndex != stiff.SegmentIndex) return false;

            // Important fallback when SupportNodeId is not stored on is_external_beam stiffeners:
            // all MIN/MAX supports of the same bar may share SourceBarId/SegmentIndex.
            string stiffBar = FirstNonEmptyLocal(stiff.SourceBarId, stiff.BarId);
            // FirstNonEmptyLocal prefers SourceBarId and falls back to BarId.
            string weldBar = FirstNonEmptyLocal(weld.SourceBarId, weld.BarId);
            // If either side has no bar id the bar check is skipped rather than failing the match.
            if (stiffBar.Length > 0 && weldBar.Length > 0 && !string.Equals(stiffBar, weldBar, StringComparison.OrdinalIgnoreCase))
                return false;

            double stiffX = AverageX(stiff);
            double weldX = AverageX(weld);
            // X is the average of the four corners of each panel, so both panels are treated as
            // lying in roughly constant-X planes.
            if (Math.Abs(weldX - stiffX) > 0.005) return false; // same plane tolerance

            double sMinY, sMaxY, sMinZ, sMaxZ, wMinY, wMaxY, wMinZ, wMaxZ;
            GetPanelYzBounds(stiff, out sMinY, out sMaxY, out sMinZ, out sMaxZ);
            GetPanelYzBounds(weld, out wMinY, out wMaxY, out wMinZ, out wMaxZ);

            // The two panels must overlap in Y.
            return (Math.Min(sMaxY, wMaxY) - Math.Max(sMinY, wMinY)) > 1e-6;
        }

        /// <summary>
        /// Returns a trimmed value and never null, so callers can test Length directly.
        /// </summary>
        private static string FirstNonEmptyLocal(string a, string b)
        {
            a = (a ?? "").Trim();
            if (a.Length > 0) return a;
            b = (b ?? "").Trim();
            if (b.Length > 0) return b;
            return "";
        }

        /// <summary>
        /// A null panel yields 0.0 rather than an exception.
        /// </summary>
        private static double AverageX(ShellPanel p)
        {
            if (p == null) return 0.0;
            return 0.25 * (p.A.X + p.B.X + p.C.X + p.D.X);
        }

        /// <summary>
        /// There is no null check here; callers pass panels that were already checked for null.
        /// </summary>
        private static void GetPanelYzBounds(ShellPanel p, out double minY, out double maxY, out double minZ, out double maxZ)
        {
            minY = Math.Min(Math.Min(p.A.Y, p.B.Y), Math.Min(p.C.Y, p.D.Y));
            maxY = Math.Max(Math.Max(p.A.Y, p.B.Y), Math.Max(p.C.Y, p.D.Y));
            minZ = Math.Min(Math.Min(p.A.Z, p.B.Z), Math.Min(p.C.Z, p.D.Z));
            maxZ = Math.Max(Math.Max(p.A.Z, p.B.Z), Math.Max(p.C.Z, p.D.Z));
        }

        private static Point3d PickCornerByY(Point3d p0, Point3d p1, bool pickMinY)
        {
            if (pickMinY)
                return (p0.Y <= p1.Y) ? p0 : p1;

            return (p0.Y >= p1.Y) ? p0 : p1;
        }

        // -----------------------------
        // SAFE FD CREATION HELPERS
        // -----------------------------

        /// <summary>
        /// Uz-only LineSupport (rigid in Z, free otherwise).
        /// </summary>
        private static IStructureElement TryCreateFdLineSupport_UzOnly(
            Edge supportedge,
            string identifier)
        {
            try
            {
                // The six flags are passed in the x, y, z translation then rotation order used by
                // the point supports, with only the Z translation set. A null identifier becomes
                // "S".
                LineSupport ls = new LineSupport(
                    supportedge,
                    false, false, true,
                    false, false, false,
                    false,
                    identifier ?? "S");

                TrySetIdentifier(ls, identifier);
                return ls;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Invokes a static method and turns any exception into a null result, which callers cannot
        /// tell apart from a method that returned null.
        /// </summary>
        private static object TryInvokeStatic(MethodInfo m, object[] args)
        {
            try { return m.Invoke(null, args); }
            catch { return null; }
        }

        /// <summary>
        /// Point support by DOFs (release flags) at a Point3d.
        /// OneSpan prints "PointSupport" - this is the closest writer that exists.
        /// </summary>
        private static IStructureElement TryCreateFdPointSupportByDofs(
            Point3d p,
            bool ux, bool uy, bool uz,
            bool rx, bool ry, bool rz,
            string identifier)
        {
            // A null point yields no support instead of an exception.
            if (p == null) return null;

            try
            {
                // CreateGlobalXYPlaneAt throws when no Plane can be built. The catch below turns
                // that, and any constructor failure, into null, so the caller silently adds
                // nothing.
                var ps = new global::FemDesign.Supports.PointSupport(
                    CreateGlobalXYPlaneAt(p),
                    ux, uy, uz, rx, ry, rz,
                    identifier ?? "S");

                TrySetIdentifier(ps, identifier);
                return ps;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a plane at the point with its local axes along global X and Y. The reflection
        /// path runs only if the direct constructor throws.
        /// </summary>
        private static global::FemDesign.Geometry.Plane CreateGlobalXYPlaneAt(Point3d origin)
        {
            // Try the documented FemDesign Plane constructor first:
            // Plane(Point3d _origin, Vector3d _localX, Vector3d _localY)
            try
            {
                return new global::FemDesign.Geometry.Plane(origin, Vector3d.UnitX, Vector3d.UnitY);
            }
            catch { }

            // Defensive fallback in case Plane also has another overload with Vector3d normal.
            try
            {
                // Reflection does not guarantee constructor order, so whichever matching
                // constructor comes first here is the one used.
                var ctors = typeof(global::FemDesign.Geometry.Plane).GetConstructors();

                foreach (var c in ctors)
                {
                    var ps = c.GetParameters();
                    if (ps == null) continue;

                    if (ps.Length == 3 &&
                        ps[0].ParameterType == typeof(Point3d) &&
                        ps[1].ParameterType == typeof(Vector3d) &&
                        ps[2].ParameterType == typeof(Vector3d))
                    {
                        return (global::FemDesign.Geometry.Plane)c.Invoke(new object[]
                        {
                    origin,
                    Vector3d.UnitX,
                    Vector3d.UnitY
                        });
                    }

                    // A two-argument Point3d, Vector3d constructor is given UnitZ as its second
                    // argument, which makes the same horizontal plane when that argument is the
                    // normal.
                    if (ps.Length == 2 &&
                        ps[0].ParameterType == typeof(Point3d) &&
                        ps[1].ParameterType == typeof(Vector3d))
                    {
                        return (global::FemDesign.Geometry.Plane)c.Invoke(new object[]
                        {
                    origin,
                    Vector3d.UnitZ
                        });
                    }
                }
            }
            catch { }

            // Reaching this point means neither route produced a plane. The exception is caught in
            // TryCreateFdPointSupportByDofs.
            throw new InvalidOperationException(
                "Could not construct FemDesign.Geometry.Plane for point support.");
        }

        /// <summary>
        /// Finds the highest Z among the four corners and collects every corner within zTol of it.
        /// That corner always qualifies, so the list holds at least one entry.
        /// </summary>
        private static bool TryGetTopEdge(ShellPanel p, double zTol, out ShellPoint3 a, out ShellPoint3 b)
        {
            a = new ShellPoint3();
            b = new ShellPoint3();

            var A = p.A; var B = p.B; var C = p.C; var D = p.D;

            double maxZ = A.Z;
            if (B.Z > maxZ) maxZ = B.Z;
            if (C.Z > maxZ) maxZ = C.Z;
            if (D.Z > maxZ) maxZ = D.Z;

            var at = new List<ShellPoint3>(4);
            if (Math.Abs(A.Z - maxZ) <= zTol) at.Add(A);
            if (Math.Abs(B.Z - maxZ) <= zTol) at.Add(B);
            if (Math.Abs(C.Z - maxZ) <= zTol) at.Add(C);
            if (Math.Abs(D.Z - maxZ) <= zTol) at.Add(D);

            // With only one corner at maximum Z, as in a panel with top corners at Z 2.0 and
            // 1.9999 under tolerance 1e-6, the corners are sorted by Z descending. The two highest
            // are returned as true regardless of their spacing.
            if (at.Count < 2)
            {
                var all = new ShellPoint3[] { A, B, C, D };
                for (int i = 0; i < all.Length - 1; i++)
                    for (int j = i + 1; j < all.Length; j++)
                    {
                        if (all[j].Z > all[i].Z) { var tmp = all[i]; all[i] = all[j]; all[j] = tmp; }
                    }
                a = all[0];
                b = all[1];
                return true;
            }

            double best = -1;
            int ii = 0, jj = 1;

            // Picks the pair of top corners farthest apart in plan. For a panel with corners
            // (0,0,0), (0,1,0), (0,1,2) and (0,0,2) this gives the two Z = 2 corners, 1 apart.
            for (int i = 0; i < at.Count; i++)
                for (int j = i + 1; j < at.Count; j++)
                {
                    double d = DistXY(at[i], at[j]);
                    if (d > best) { best = d; ii = i; jj = j; }
                }

            a = at[ii];
            b = at[jj];
            // Returns false only when the top corners coincide in XY, such as a vertical top edge.
            // The outputs are still set in that case.
            return best > 1e-9;
        }

        /// <summary>
        /// Mirror of TryGetTopEdge using the minimum Z, with the same single-corner fallback and
        /// longest-plan-pair rule.
        /// </summary>
        private static bool TryGetBottomEdge(ShellPanel p, double zTol, out ShellPoint3 a, out ShellPoint3 b)
        {
            a = new ShellPoint3();
            b = new ShellPoint3();

            var A = p.A; var B = p.B; var C = p.C; var D = p.D;

            double minZ = A.Z;
            if (B.Z < minZ) minZ = B.Z;
            if (C.Z < minZ) minZ = C.Z;
            if (D.Z < minZ) minZ = D.Z;

            var at = new List<ShellPoint3>(4);
            if (Math.Abs(A.Z - minZ) <= zTol) at.Add(A);
            if (Math.Abs(B.Z - minZ) <= zTol) at.Add(B);
            if (Math.Abs(C.Z - minZ) <= zTol) at.Add(C);
            if (Math.Abs(D.Z - minZ) <= zTol) at.Add(D);

            // The fallback sorts ascending by Z and returns the two lowest corners as true, even
            // if they are close together.
            if (at.Count < 2)
            {
                var all = new ShellPoint3[] { A, B, C, D };
                for (int i = 0; i < all.Length - 1; i++)
                    for (int j = i + 1; j < all.Length; j++)
                    {
                        if (all[j].Z < all[i].Z) { var tmp = all[i]; all[i] = all[j]; all[j] = tmp; }
                    }
                a = all[0];
                b = all[1];
                return true;
            }

            double best = -1;
            int ii = 0, jj = 1;

            for (int i = 0; i < at.Count; i++)
                for (int j = i + 1; j < at.Count; j++)
                {
                    double d = DistXY(at[i], at[j]);
                    if (d > best) { best = d; ii = i; jj = j; }
                }

            a = at[ii];
            b = at[jj];
            // As with the top edge, false means every bottom corner shares one XY position within
            // 1e-9.
            return best > 1e-9;
        }

        private static Point3d MidPoint(Point3d a, Point3d b)
        {
            return new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
        }

        /// <summary>
        /// Z is ignored, so this measures only the horizontal span; edges are compared by plan
        /// length.
        /// </summary>
        private static double DistXY(ShellPoint3 a, ShellPoint3 b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Produces nSegments + 1 evenly spaced points from a to b inclusive, using t = i /
        /// nSegments.
        /// </summary>
        private static List<Point3d> DivideEdge(Point3d a, Point3d b, int nSegments)
        {
            var pts = new List<Point3d>();
            if (nSegments < 1) nSegments = 1;

            for (int i = 0; i <= nSegments; i++)
            {
                double t = (double)i / nSegments;
                pts.Add(new Point3d(
                    a.X + (b.X - a.X) * t,
                    a.Y + (b.Y - a.Y) * t,
                    a.Z + (b.Z - a.Z) * t));
            }

            return pts;
        }

        /// <summary>
        /// Locates the line-support type by name in the FEM-Design assembly and tries to build a
        /// Z-only support through reflection. It returns null when every attempt fails.
        /// </summary>
        private static IStructureElement TryCreateFdLineSupport(
            LineEdge edge,
            string identifier,
            FemDesignExportOptions opt)
        {
            if (edge == null) return null;

            // Find a type that looks like a LineSupport in the FemDesign assembly
            var asm = typeof(global::FemDesign.Model).Assembly;

            //Preferred class names across versions
            Type t = asm.GetType("FemDesign.Supports.LineSupport")
                  ?? asm.GetType("FemDesign.Supports.SupportLine");

            if (t == null) return null;

            // Try common static constructors first
            MethodInfo m = t.GetMethod("Rigid")
                        ?? t.GetMethod("Fixed")
                        ?? t.GetMethod("Pinned")
                        ?? t.GetMethod("FromEdge")
                        ?? t.GetMethod("Create");

            if (m != null)
            {
                object res = null;
                // Each argument shape is tried only while the previous attempt produced null, from
                // edge alone through to edge, six flags and identifier.
                res = TryInvoke(m, new object[] { edge });
                if (res == null) res = TryInvoke(m, new object[] { edge, identifier });
                if (res == null) res = TryInvoke(m, new object[] { edge, false, false, true, false, false, false });
                if (res == null) res = TryInvoke(m, new object[] { edge, false, false, true, false, false, false, identifier });

                var se = res as IStructureElement;
                if (se != null)
                {
                    TrySetIdentifier(se, identifier);
                    return se;
                }
            }

            // Try constructors (brute-force)
            var ctors = t.GetConstructors();
            foreach (var c in ctors)
            {
                var ps = c.GetParameters();
                if (ps == null) continue;

                // A seven-parameter constructor starting with LineEdge and bools gets the Z-only
                // flag pattern.
                if (ps.Length == 7 &&
                    ps[0].ParameterType == typeof(LineEdge) &&
                    ps[1].ParameterType == typeof(bool) &&
                    ps[2].ParameterType == typeof(bool) &&
                    ps[3].ParameterType == typeof(bool))
                {
                    try
                    {
                        var se = c.Invoke(new object[] { edge, false, false, true, false, false, false }) as IStructureElement;
                        if (se != null) { TrySetIdentifier(se, identifier); return se; }
                    }
                    catch { }
                }

                // Any other constructor taking a LineEdge first is called with the edge alone. A
                // mismatch in parameter count throws and is caught, moving on to the next
                // constructor.
                if (ps.Length >= 1 && ps[0].ParameterType == typeof(LineEdge))
                {
                    try
                    {
                        var se = c.Invoke(new object[] { edge }) as IStructureElement;
                        if (se != null) { TrySetIdentifier(se, identifier); return se; }
                    }
                    catch { }
                }
            }

            return null;
        }

        // -----------------------------
        // Loads & combinations
        // -----------------------------
        private static List<global::FemDesign.Loads.LoadCase> EnsureLoadCasesAndCombinations(global::FemDesign.Model fdModel, ExportModel model)
        {
            // Both arguments are required, unlike the other builders here, which return empty
            // lists on null input.
            if (fdModel == null) throw new ArgumentNullException("fdModel");
            if (model == null) throw new ArgumentNullException("model");

            var createdLoadCases = new List<global::FemDesign.Loads.LoadCase>();
            // Names are compared case-insensitively, so "LC1" and "lc1" collapse into the first
            // one seen. Combination items are resolved through this same map.
            var existing = new Dictionary<string, global::FemDesign.Loads.LoadCase>(StringComparer.OrdinalIgnoreCase);

            // Create/ensure load cases:
            // 1) If BridgePart defines LoadCases, use them.
            if (model.LoadCases != null && model.LoadCases.Count > 0)
            {
                foreach (var lc in model.LoadCases)
                {
                    if (lc == null) continue;
                    var name = (lc.Name ?? "").Trim();
                    if (name.Length == 0) continue;
                    if (existing.ContainsKey(name)) continue;

                    var fdLc = new global::FemDesign.Loads.LoadCase(name, MapLoadCaseType(lc.Type), global::FemDesign.Loads.LoadCaseDuration.Permanent);
                    createdLoadCases.Add(fdLc);
                    existing[name] = fdLc;
                }
            }
            // 2) Otherwise infer from loads.
            else if (model.Loads != null && model.Loads.Count > 0)
            {
                foreach (var l in model.Loads)
                {
                    if (l == null) continue;
                    var name = (l.LoadCaseName ?? "").Trim();
                    if (name.Length == 0) continue;
                    if (existing.ContainsKey(name)) continue;

                    var fdLc = new global::FemDesign.Loads.LoadCase(name, global::FemDesign.Loads.LoadCaseType.DeadLoad, GuessLoadCaseDuration(name));
                    createdLoadCases.Add(fdLc);
                    existing[name] = fdLc;
                }
            }

            if (createdLoadCases.Count > 0)
            {
                // Load cases are added to the model before the combinations, which reference these
                // same LoadCase objects.
                fdModel.AddLoadCases(createdLoadCases, true);
            }

            // Combinations
            var createdComb = new List<global::FemDesign.Loads.LoadCombination>();
            if (model.Combinations != null)
            {
                foreach (var ac in model.Combinations)
                {
                    if (ac == null) continue;
                    var name = (ac.Name ?? "").Trim();
                    if (name.Length == 0) continue;

                    var items = new List<Tuple<global::FemDesign.Loads.LoadCase, double>>();
                    if (ac.Items != null)
                    {
                        foreach (var it in ac.Items)
                        {
                            if (it == null) continue;
                            var lcn = (it.LoadCaseName ?? "").Trim();
                            global::FemDesign.Loads.LoadCase lc;
                            // Items naming an unknown load case are dropped. Items LC1 × 1.35 and
                            // LC9 × 1.5 with only LC1 defined give a single (LC1, 1.35) entry.
                            if (lcn.Length > 0 && existing.TryGetValue(lcn, out lc) && lc != null)
                            {
                                items.Add(Tuple.Create(lc, it.Factor));
                            }
                        }
                    }

                    // A combination is still created when none of its items resolve, and then it
                    // carries an empty item list.
                    var fdComb = CreateLoadCombination(name, MapCombType(ac.Type), items);
                    createdComb.Add(fdComb);
                }
            }

            if (createdComb.Count > 0)
            {
                fdModel.AddLoadCombinations(createdComb, true);
            }

            // Only the load cases are returned; the combinations exist only in fdModel.
            return createdLoadCases;
        }
        private static global::FemDesign.Loads.LoadCaseDuration GuessLoadCaseDuration(string name)
        {
            // A blank name maps to Permanent.
            if (string.IsNullOrWhiteSpace(name)) return global::FemDesign.Loads.LoadCaseDuration.Permanent;

            var n = name.Trim().ToLowerInvariant();

            // Typical variable actions: wind, snow, live load
            if (n.Contains("wind") || n.Contains("snow") || n.Contains("live") || n.Contains("ll") || n.Contains("q"))
                return global::FemDesign.Loads.LoadCaseDuration.LongTerm;

            return global::FemDesign.Loads.LoadCaseDuration.Permanent;
        }
        // Create FD load cases up-front from model.Loads (so combinations can reference them safely).
        private static List<global::FemDesign.Loads.LoadCase> EnsureFdLoadCasesFromModelLoads(ExportModel model)
        {
            var created = new List<global::FemDesign.Loads.LoadCase>();
            if (model == null || model.Loads == null) return created;

            var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in model.Loads)
            {
                if (l == null) continue;
                var n = (l.LoadCaseName ?? "").Trim();
                if (n.Length == 0) continue;
                if (!names.Add(n)) continue;

                // No LoadCaseDefinition here; just map sensible defaults.
                created.Add(new global::FemDesign.Loads.LoadCase(n,
                    global::FemDesign.Loads.LoadCaseType.DeadLoad,
                    global::FemDesign.Loads.LoadCaseDuration.Permanent));
            }
            return created;
        }

        /// <summary>
        /// Builds the same load-case list as EnsureLoadCasesAndCombinations but only returns it,
        /// without touching a model or creating combinations.
        /// </summary>
        private static List<global::FemDesign.Loads.LoadCase> EnsureFdLoadCases(ExportModel model)
        {
            var list = new List<global::FemDesign.Loads.LoadCase>();
            if (model == null) return list;

            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) Prefer the RSTAB model load case definitions (name + type).
            if (model.LoadCases != null && model.LoadCases.Count > 0)
            {
                foreach (var lc in model.LoadCases)
                {
                    if (lc == null) continue;
                    var n = (lc.Name ?? "").Trim();
                    if (n.Length == 0) continue;
                    if (!existing.Add(n)) continue;

                    list.Add(new global::FemDesign.Loads.LoadCase(n,
                        // Best-effort mapping; exact names in FD can differ slightly across versions.
                        MapLoadCaseType(lc.Type),
                        global::FemDesign.Loads.LoadCaseDuration.Permanent));
                }
                // Returning here means model.Loads is ignored whenever defined load cases exist.
                return list;
            }

            // 2) Fallback: infer from used loads.
            if (model.Loads != null)
            {
                foreach (var l in model.Loads)
                {
                    if (l == null) continue;
                    var n = (l.LoadCaseName ?? "").Trim();
                    if (n.Length == 0) continue;
                    if (!existing.Add(n)) continue;

                    // Cases inferred from loads are typed DeadLoad, with a duration guessed by
                    // GuessLoadCaseDuration.
                    list.Add(new global::FemDesign.Loads.LoadCase(n,
                        global::FemDesign.Loads.LoadCaseType.DeadLoad,
                        GuessLoadCaseDuration(n)));
                }
            }

            return list;
        }

    }

}

#endregion FemDesignExporter.cs
