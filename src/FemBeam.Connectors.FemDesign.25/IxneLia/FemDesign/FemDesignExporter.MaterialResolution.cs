/*
 * Static helpers that turn an exporter-side shell and bar model into FEM-Design API objects. Shell
 * loads are built by grouping panels by wall or slab kind, mapping them to already-created
 * FEM-Design slabs, and calling a surface-load factory found through reflection. Load-case and
 * combination kinds are matched by name against whatever LoadCombType values the loaded API
 * assembly defines. Materials are resolved by trying an ordered list of candidate names, then kind
 * defaults, with a warning added to the options when a substitute is used. Sections come either
 * from the standard database or, for custom types detected from flags or names, are created, added
 * to the section database and written to the output folder.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using System.Linq;

using IxneLia.Common;
using IxneLia.Shells;

using FemDesign;
using FemDesign.GenericClasses;
using FemDesign.Loads;
using ShellModel = IxneLia.Shells.ShellModel;

// Make these work regardless of how the FEM-Design API assembly was compiled
// (e.g. `global::FemDesign.Geometry.Coordinates` vs a plain `Coordinates`).
using Point3d = global::FemDesign.Geometry.Point3d;
using Vector3d = global::FemDesign.Geometry.Vector3d;

namespace IxneLia.FemDesign
{
    #region FemDesignExporter: static helpers
    #region FemDesignExporter: static helpers: shell loads
    public sealed partial class FemDesignExporter
    {
        /// <summary>
        /// Sorts the panels in one pass into a wall list and a slab list, and also splits slab
        /// panels by SubKind. It then returns the bucket that matches the target. Each call builds
        /// new lists, but they hold the same ShellPanel objects as the input.
        /// </summary>
        private static List<ShellPanel> SelectTargetPanelsForShellLoads(
            List<ShellPanel> panels,
            ShellLoadTarget target)
        {
            // slab receives every Slab-kind panel whatever its SubKind. slabExplicit and
            // foundationExplicit are subsets of it and are used only by the SlabAbove and
            // FoundationUnder preferences.
            List<ShellPanel> wall = new List<ShellPanel>();
            List<ShellPanel> slab = new List<ShellPanel>();
            List<ShellPanel> slabExplicit = new List<ShellPanel>();
            List<ShellPanel> foundationExplicit = new List<ShellPanel>();

            for (int i = 0; i < panels.Count; i++)
            {
                ShellPanel p = panels[i];

                if (p.Kind == ShellPlateKind.Wall)
                {
                    wall.Add(p);
                    continue;
                }

                if (p.Kind == ShellPlateKind.Slab)
                {
                    slab.Add(p);

                    // A slab panel with any other SubKind stays only in the general slab list, so
                    // it is reachable only through Slab or through the fallbacks below.
                    if (p.SubKind == ShellPlateSubKind.Slab) slabExplicit.Add(p);
                    else if (p.SubKind == ShellPlateSubKind.Foundation) foundationExplicit.Add(p);
                }
            }

            // Example: two walls, one Slab/Slab panel and one Slab/Foundation panel. Wall gives 2
            // panels, Slab gives 2, SlabAbove gives 1 and FoundationUnder gives 1. With no
            // Foundation sub-kind present, FoundationUnder returns both slab-kind panels.
            if (target == ShellLoadTarget.Wall) return wall;
            if (target == ShellLoadTarget.Slab) return slab;

            // Slab above: prefer explicit Slab. Fall back to all plates.
            if (target == ShellLoadTarget.SlabAbove)
                return slabExplicit.Count > 0 ? slabExplicit : slab;

            // Foundation under: prefer explicit Foundation. Fall back to all plates.
            if (target == ShellLoadTarget.FoundationUnder)
                return foundationExplicit.Count > 0 ? foundationExplicit : slab;

            // Any target value not handled above falls through to the wall list.
            return wall;
        }

        /// <summary>
        /// Appends one FEM-Design surface load per resolved slab to outLoads and returns true only
        /// when every slab received one. It returns false without adding anything when the pressure
        /// varies, no slab is found, or no load type or factory exists. If a later slab's factory
        /// call fails, the loads already appended for earlier slabs remain in outLoads.
        /// </summary>
        private static bool TryAddUniformSurfacePressure(
            List<ILoadElement> outLoads,
            Dictionary<string, List<global::FemDesign.Shells.Slab>> slabsByPanelId,
            List<ShellPanel> targetPanels,
            LoadCase lc,
            string loadIdBase,
            double p0_kN_m2,
            double p1_kN_m2)
        {
            // For now: export ONLY a constant panel pressure as SurfaceLoad (a surface load on FEM-Design slabs).
            // If a panel has triangular pressure (p0 != p1), we currently do not export it.
            if (Math.Abs(p1_kN_m2 - p0_kN_m2) > 1e-9) return false;

            // p0 and p1 differ by at most 1e-9 here, so p0 alone stands for the uniform pressure.
            double p = p0_kN_m2;

            // Collect FEM-Design slabs for the selected panels.
            List<global::FemDesign.Shells.Slab> slabs = new List<global::FemDesign.Shells.Slab>();
            // Panels with a blank Id, or an Id missing from the map, are skipped silently. A panel
            // mapped to several slabs contributes every non-null slab, and each slab gets its own
            // load.
            for (int i = 0; i < targetPanels.Count; i++)
            {
                string panelName = targetPanels[i].Id;
                if (string.IsNullOrWhiteSpace(panelName)) continue;

                List<global::FemDesign.Shells.Slab> fdSlabs;
                if (!slabsByPanelId.TryGetValue(panelName, out fdSlabs) || fdSlabs == null) continue;

                for (int k = 0; k < fdSlabs.Count; k++)
                {
                    if (fdSlabs[k] == null) continue;
                    slabs.Add(fdSlabs[k]);
                }
            }

            // No slab resolved means there is nothing to load, and the caller gets false rather
            // than an empty success.
            if (slabs.Count == 0) return false;

            // Resolve FemDesign.Loads.SurfaceLoad by name, because API versions may differ.
            Assembly asm = typeof(LineLoad).Assembly;
            // The type names are tried in this order, and the first one present in the assembly
            // that defines LineLoad is used.
            Type surfaceLoadType =
                asm.GetType("FemDesign.Loads.SurfaceLoad")
             ?? asm.GetType("FemDesign.Loads.SlabLoad")
             ?? asm.GetType("FemDesign.Loads.PlateLoad");
            if (surfaceLoadType == null) return false;

            // Find a static factory by name (pressure-like) to avoid compile-time assumptions about signatures.
            // Preferred: f(slab, +p, lc)
            // Fallback:  f(slab, new Vector3d(0,0,-p), lc)
            MethodInfo miSlabArea =
                FindBestStaticFactory(surfaceLoadType, new string[] { "Pressure", "UniformPressure", "Uniform" });

            // A missing factory is reported as a plain false, the same as an unsupported pressure
            // shape.
            if (miSlabArea == null) return false;

            // n numbers the loads from 1 across all slabs of this call. For example, loadIdBase
            // "W1" with three slabs gives "W1_P1", "W1_P2" and "W1_P3".
            int n = 1;
            for (int k = 0; k < slabs.Count; k++)
            {
                global::FemDesign.Shells.Slab slab = slabs[k];

                object obj = null;
                // The three argument shapes are tried in order on the same MethodInfo, and
                // TryInvoke turns a signature mismatch into null. For p = 2.5 the second shape
                // passes the vector (0,0,-2.5), and the third passes 2.5 with the unit direction
                // (0,0,-1).
                obj = TryInvoke(miSlabArea, new object[] { slab, p, lc });                              //try uniform magnitude.
                if (obj == null) obj = TryInvoke(miSlabArea, new object[] { slab, new Vector3d(0, 0, -p), lc });     //try explicit vector.
                if (obj == null) obj = TryInvoke(miSlabArea, new object[] { slab, p, new Vector3d(0, 0, -1), lc });  //try uniform magnitude with unit direction.
                if (obj == null) return false;

                TrySetIdentifier(obj, loadIdBase + "_P" + n); n++;

                // The factory result is cast directly, so an object that does not implement
                // ILoadElement throws InvalidCastException instead of returning false.
                outLoads.Add((ILoadElement)obj);
            }
            return true;
        }

        /// <summary>
        /// Scans the public and non-public static methods in two passes. The first pass takes the
        /// first method whose name exactly matches an entry and that has three parameters; the
        /// second takes the first method with a matching name at any arity. Within a pass the
        /// winner follows the order from GetMethods, not the order of the names array. Null or
        /// empty input gives null.
        /// </summary>
        private static MethodInfo FindBestStaticFactory(Type t, string[] names)
        {
            if (t == null || names == null || names.Length == 0) return null;

            MethodInfo[] all = t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);

            // Prefer a method with exactly 3 parameters (typical (target, magnitude, lc)).
            for (int i = 0; i < all.Length; i++)
            {
                MethodInfo mi = all[i];
                if (mi == null) continue;

                bool nameOk = false;
                for (int j = 0; j < names.Length; j++)
                {
                    if (string.Equals(mi.Name, names[j], StringComparison.Ordinal)) { nameOk = true; break; }
                }
                if (!nameOk) continue;

                ParameterInfo[] ps = mi.GetParameters();
                if (ps == null) continue;
                if (ps.Length != 3) continue;

                return mi;
            }

            // Fallback: any method with an allowed name.
            for (int i = 0; i < all.Length; i++)
            {
                MethodInfo mi = all[i];
                if (mi == null) continue;

                for (int j = 0; j < names.Length; j++)
                {
                    if (string.Equals(mi.Name, names[j], StringComparison.Ordinal)) return mi;
                }
            }

            return null;
        }
    }
    #endregion FemDesignExporter: static helpers: shell loads
    #region FemDesignExporter: static helpers: utils
    public sealed partial class FemDesignExporter
    {
        /// <summary>
        /// Linearly interpolates between the axis start and end, with t = xAlong / Length after
        /// clamping xAlong to [0, Length]. Example: start (0,0,0), end (4,0,0), xAlong 1 gives
        /// (1,0,0), and xAlong 7 clamps to 4 and gives (4,0,0). Every missing input returns the
        /// origin, which callers cannot tell apart from a real point at the origin.
        /// </summary>
        private static Point3d RepresentativePointOnBarAxis(ShellModel shellModel, string barId, double xAlong)
        {
            // Returns the point on the bar axis at distance xAlong, clamped to the axis length.
            if (shellModel == null) return new Point3d(0.0, 0.0, 0.0);
            if (string.IsNullOrWhiteSpace(barId)) return new Point3d(0.0, 0.0, 0.0);

            ShellBarAxis axis;
            if (shellModel.AxisByBarId == null || !shellModel.AxisByBarId.TryGetValue(barId, out axis) || axis == null)
                return new Point3d(0.0, 0.0, 0.0);

            double L = axis.Length;
            // The stored axis Length is trusted, not recomputed from Start and End. A length at or
            // below 1e-9 returns the start point so the division below cannot go by zero.
            if (L <= 1e-9) return new Point3d(axis.Start.X, axis.Start.Y, axis.Start.Z);

            if (xAlong < 0.0) xAlong = 0.0;
            if (xAlong > L) xAlong = L;

            double t = xAlong / L;
            double x = axis.Start.X + (axis.End.X - axis.Start.X) * t;
            double y = axis.Start.Y + (axis.End.Y - axis.Start.Y) * t;
            double z = axis.Start.Z + (axis.End.Z - axis.Start.Z) * t;
            return new Point3d(x, y, z);
        }

        /// <summary>
        /// Same clamped interpolation as RepresentativePointOnBarAxis, but the bar ends come from
        /// the export model's node coordinates. The node lookup is rebuilt on every call, so each
        /// call scans all nodes and bars. Any failed lookup returns the origin.
        /// </summary>
        private static Point3d PointOnBarAxis(ExportModel model, string barId, double xAlong)
        {
            // Returns a point on the bar axis at distance xAlong (along the bar).
            if (model == null) return new Point3d(0.0, 0.0, 0.0);
            if (string.IsNullOrWhiteSpace(barId)) return new Point3d(0.0, 0.0, 0.0);

            Dictionary<string, ExportNode> nodeById = new Dictionary<string, ExportNode>(StringComparer.OrdinalIgnoreCase);
            if (model.Nodes != null)
            {
                for (int i = 0; i < model.Nodes.Count; i++)
                {
                    ExportNode n = model.Nodes[i];
                    if (n == null) continue;
                    if (string.IsNullOrWhiteSpace(n.Id)) continue;
                    // Node ids are matched ignoring case, and the first node listed wins among ids
                    // that differ only in case.
                    if (!nodeById.ContainsKey(n.Id)) nodeById[n.Id] = n;
                }
            }

            ExportBar bar = null;
            if (model.Bars != null)
            {
                for (int i = 0; i < model.Bars.Count; i++)
                {
                    ExportBar b = model.Bars[i];
                    if (b == null) continue;
                    // Only the stored bar Id is trimmed, so a barId argument with surrounding
                    // spaces never matches.
                    if (string.Equals((b.Id ?? "").Trim(), barId, StringComparison.OrdinalIgnoreCase))
                    {
                        bar = b;
                        break;
                    }
                }
            }

            if (bar == null) return new Point3d(0.0, 0.0, 0.0);
            if (string.IsNullOrWhiteSpace(bar.StartNodeId) || string.IsNullOrWhiteSpace(bar.EndNodeId)) return new Point3d(0.0, 0.0, 0.0);

            ExportNode n1;
            if (!nodeById.TryGetValue(bar.StartNodeId, out n1) || n1 == null) return new Point3d(0.0, 0.0, 0.0);

            ExportNode n2;
            if (!nodeById.TryGetValue(bar.EndNodeId, out n2) || n2 == null) return new Point3d(0.0, 0.0, 0.0);

            Point3d P1 = new Point3d(n1.X, n1.Y, n1.Z);
            Point3d P2 = new Point3d(n2.X, n2.Y, n2.Z);

            // The length is recomputed from the node positions, and coincident nodes return the
            // start node point.
            double L = (P2 - P1).Length();
            if (L <= 1e-9) return P1;

            if (xAlong < 0.0) xAlong = 0.0;
            if (xAlong > L) xAlong = L;

            double t = xAlong / L;
            double x = P1.X + (P2.X - P1.X) * t;
            double y = P1.Y + (P2.Y - P1.Y) * t;
            double z = P1.Z + (P2.Z - P1.Z) * t;
            return new Point3d(x, y, z);
        }

        /// <summary>
        /// Builds a key under which sub-panels of one cross-section panel collapse together. An Id
        /// is cut at its last "_S" (any case) when that is not at index 0, so "P12_S3" and "P12_S4"
        /// both give "P12". Panels without such an Id get a geometric key from Kind, SubKind, the
        /// corner-average midpoint and the width, each rounded by Q3.
        /// </summary>
        private static string CrossSectionPanelKey(ShellPanel p)
        {
            if (p == null) return "<null>";
            string id = (p.Id ?? "").Trim();
            if (id.Length > 0)
            {
                int iS = id.LastIndexOf("_S", StringComparison.OrdinalIgnoreCase);
                if (iS > 0) return id.Substring(0, iS);
            }

            // Same corner average as Mid, kept inline so the key uses raw doubles before rounding.
            double mx = 0.25 * (p.A.X + p.B.X + p.C.X + p.D.X);
            double my = 0.25 * (p.A.Y + p.B.Y + p.C.Y + p.D.Y);
            double mz = 0.25 * (p.A.Z + p.B.Z + p.C.Z + p.D.Z);
            return (p.Kind.ToString() + "|" + p.SubKind.ToString() + "|" + Q3(mx) + "|" + Q3(my) + "|" + Q3(mz) + "|" + Q3(p.Width));
        }

        /// <summary>
        /// Scales by 1000 and rounds to a whole number using Math.Round's default to-even rule. For
        /// example, 1.23456 gives "1235" and 0.0025 gives "2". Invariant culture keeps the key text
        /// the same on every machine locale.
        /// </summary>
        private static string Q3(double v)
        {
            return Math.Round(v * 1000.0).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds each panel's width once per CrossSectionPanelKey, taking the width of the first
        /// panel seen for that key. Negative widths count as 0. Example: "P1_S1" with 0.3, "P1_S2"
        /// with 0.3 and "P2_S1" with 0.2 give 0.5.
        /// </summary>
        private static double SumUniquePanelWidths(List<ShellPanel> panels)
        {
            if (panels == null || panels.Count == 0) return 0.0;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            double sumW = 0.0;
            for (int i = 0; i < panels.Count; i++)
            {
                ShellPanel p = panels[i];
                if (p == null) continue;
                double w = Math.Max(0.0, p.Width);
                string key = CrossSectionPanelKey(p);
                if (seen.Add(key)) sumW += w;
            }
            return sumW;
        }

        /// <summary>
        /// Averages the four corners. For a non-parallelogram panel this differs from the area
        /// centroid. A null panel gives the origin.
        /// </summary>
        private static ShellPoint3 Mid(ShellPanel p)
        {
            if (p == null) return new ShellPoint3(0.0, 0.0, 0.0);
            double x = 0.25 * (p.A.X + p.B.X + p.C.X + p.D.X);
            double y = 0.25 * (p.A.Y + p.B.Y + p.C.Y + p.D.Y);
            double z = 0.25 * (p.A.Z + p.B.Z + p.C.Z + p.D.Z);
            return new ShellPoint3(x, y, z);
        }

        /// <summary>
        /// Invokes a static method and turns any exception, including a wrong argument count or
        /// type, into null. A factory that really returns null therefore looks the same as a failed
        /// call.
        /// </summary>
        private static object TryInvoke(MethodInfo mi, object[] args)
        {
            try { return mi.Invoke(null, args); }
            catch { return null; }
        }

        /// <summary>
        /// Sets a writable public property named "Identifier" when one exists. Any failure, such as
        /// a property type that does not accept a string, is swallowed and the object keeps its
        /// previous identifier.
        /// </summary>
        private static void TrySetIdentifier(object fdObj, string id)
        {
            if (fdObj == null) return;
            if (string.IsNullOrWhiteSpace(id)) return;
            try
            {
                PropertyInfo pi = fdObj.GetType().GetProperty("Identifier");
                if (pi != null && pi.CanWrite) pi.SetValue(fdObj, id, null);
            }
            catch { }
        }

        /// <summary>
        /// Only Permanent becomes a G case; Live and every other value, present or future, become
        /// Q.
        /// </summary>
        private static LoadCaseType MapLoadCaseType(IxneLia.Common.ExportLoadCaseType t)
        {
            switch (t)
            {
                case IxneLia.Common.ExportLoadCaseType.Permanent: return LoadCaseType.Static_Linear_G;
                case IxneLia.Common.ExportLoadCaseType.Live: return LoadCaseType.Static_Linear_Q;
                default: return LoadCaseType.Static_Linear_Q;
            }
        }

        /// <summary>
        /// Each combination kind passes a short preferred code and a list of longer aliases to
        /// ResolveFdCombType. None and any unlisted value resolve like ULS, but with a shorter
        /// alias list.
        /// </summary>
        private static LoadCombType MapCombType(IxneLia.Common.ExportCombinationType t)
        {
            switch (t)
            {
                case IxneLia.Common.ExportCombinationType.Uls:
                    return ResolveFdCombType(
                        preferred: "U",
                        aliases: new string[] { "ULS", "Ultimate", "Uls", "STR", "GEO", "EQU" });

                case IxneLia.Common.ExportCombinationType.Als:
                    return ResolveFdCombType(
                        preferred: "A",
                        aliases: new string[] { "ALS", "Accidental", "Acc", "Als" });

                case IxneLia.Common.ExportCombinationType.SlsCharacteristic:
                    return ResolveFdCombType(
                        preferred: "Sc",
                        aliases: new string[] { "SLS_Characteristic", "Characteristic", "Rare", "SlsCharacteristic", "Sls_Characteristic" });

                case IxneLia.Common.ExportCombinationType.SlsFrequent:
                    return ResolveFdCombType(
                        preferred: "Sf",
                        aliases: new string[] { "SLS_Frequent", "Frequent", "SlsFrequent", "Sls_Frequent" });

                case IxneLia.Common.ExportCombinationType.SlsQuasiPermanent:
                    return ResolveFdCombType(
                        preferred: "Sq",
                        aliases: new string[] { "SLS_QuasiPermanent", "QuasiPermanent", "Quasi-Permanent", "Quasi_Permanent", "SlsQuasiPermanent", "Sls_QuasiPermanent" });

                // IMPORTANT:
                // This code does not control EN1990 Eqs. (6.10)/(6.10a)/(6.10b) selection.
                // It only maps to whichever FEM-Design combination type you actually intend to use.
                case IxneLia.Common.ExportCombinationType.None:
                default:
                    return ResolveFdCombType(
                        preferred: "U",
                        aliases: new string[] { "ULS", "Ultimate", "Uls" });
            }
        }

        /// <summary>
        /// Resolves a LoadCombType in four stages of loosening strictness: direct parse,
        /// punctuation-insensitive equality, substring match, then the first enum value. The
        /// preferred code is tried before the aliases within each stage, so an exact alias beats a
        /// substring match on the preferred code.
        /// </summary>
        private static LoadCombType ResolveFdCombType(string preferred, string[] aliases)
        {
            Type enumType = typeof(LoadCombType);

            // Build a list of candidate strings.
            List<string> candidates = new List<string>();
            // Adding the preferred code first is what gives it priority in each stage below.
            if (!string.IsNullOrWhiteSpace(preferred)) candidates.Add(preferred);
            if (aliases != null)
            {
                for (int i = 0; i < aliases.Length; i++)
                {
                    string a = aliases[i];
                    if (!string.IsNullOrWhiteSpace(a)) candidates.Add(a);
                }
            }

            // 1) Try direct parse (case-insensitive) on the raw candidate.
            for (int i = 0; i < candidates.Count; i++)
            {
                string c = candidates[i];
                if (string.IsNullOrWhiteSpace(c)) continue;

                LoadCombType parsed;
                // The parse ignores case, so "uls" and "ULS" both resolve if the enum defines
                // either spelling.
                if (Enum.TryParse<LoadCombType>(c, true, out parsed)) return parsed;
            }

            // Enumerate all LoadCombType names once (works for any FEM-Design.API build).
            string[] names = Enum.GetNames(enumType);

            // 2) Try normalized match: remove underscores, spaces, dashes, dots, slashes.
            //    This makes "SLS_Characteristic" match "SLSCharacteristic", "Sls_Characteristic", etc.
            for (int i = 0; i < candidates.Count; i++)
            {
                // Example: the candidate "Quasi-Permanent" normalizes to "QUASIPERMANENT" and
                // matches an enum name such as "Quasi_Permanent" or "QuasiPermanent".
                string norm = NormalizeEnumToken(candidates[i]);
                if (norm.Length == 0) continue;

                for (int j = 0; j < names.Length; j++)
                {
                    string nm = names[j];
                    if (NormalizeEnumToken(nm) != norm) continue;

                    LoadCombType parsed;
                    if (Enum.TryParse<LoadCombType>(nm, true, out parsed)) return parsed;
                }
            }

            // 3) Looser "contains" match on the normalized token, but last resort before forcing defaults.
            // Example: candidate "SLS" would match "SLS_Characteristic" if such a value exists.
            for (int i = 0; i < candidates.Count; i++)
            {
                string cand = (candidates[i] ?? "").Trim();
                if (cand.Length < 3) continue; // one- or two-letter codes ("U", "A", "Sc") would match inside any name

                for (int j = 0; j < names.Length; j++)
                {
                    string nm = names[j];
                    // This stage matches on the trimmed raw candidate, not the normalized token,
                    // so separators in the candidate must appear literally in the enum name.
                    if (nm.IndexOf(cand, StringComparison.OrdinalIgnoreCase) < 0) continue; // contains

                    LoadCombType parsed;
                    // Parsing a name taken from GetNames always succeeds, so the first containing
                    // name in GetNames order wins.
                    if (Enum.TryParse<LoadCombType>(nm, true, out parsed)) return parsed;
                }
            }

            // 4) Absolute fallback: return the first enum value defined in this FEM-Design build.
            var vals = Enum.GetValues(enumType);
            // Enum.GetValues returns values sorted by their unsigned underlying value, so this is
            // the smallest value, not necessarily the first one declared.
            if (vals == null || vals.Length == 0) return default(LoadCombType);
            return (LoadCombType)vals.GetValue(0);
        }

        /// <summary>
        /// Keeps letters and digits only, upper-cased with the invariant culture. For example,
        /// "Sls_Quasi-Permanent" gives "SLSQUASIPERMANENT". Null, empty or all-punctuation input
        /// gives "".
        /// </summary>
        private static string NormalizeEnumToken(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";

            // Keep letters/digits only, uppercase.
            char[] src = s.ToCharArray();
            char[] dst = new char[src.Length];
            int n = 0;

            for (int i = 0; i < src.Length; i++)
            {
                char ch = src[i];
                if (char.IsLetterOrDigit(ch))
                {
                    dst[n] = char.ToUpperInvariant(ch);
                    n++;
                }
            }

            if (n == 0) return "";
            return new string(dst, 0, n);
        }
    }
    #endregion FemDesignExporter: static helpers: utils
    #region FemDesignExporter: static helpers: material & section
    public sealed partial class FemDesignExporter
    {
        /// <summary>
        /// Passes no kind text, so the expected kind is worked out from the material name alone.
        /// </summary>
        private static global::FemDesign.Materials.Material ResolveMaterial(global::FemDesign.Materials.MaterialDatabase matDb, string femBeamMaterialName, FemDesignExportOptions opt)
        {
            return ResolveMaterial(matDb, femBeamMaterialName, null, opt);
        }

        /// <summary>
        /// Tries the candidate names in order and returns the first that the database knows. It
        /// warns when that candidate's normalized text is not contained in the normalized requested
        /// name. Example: a request for "C30/37" found as "C 30/37" normalizes to "C3037" in both
        /// and gives no warning, while falling to "C 35/45" gives one. If no candidate resolves, it
        /// tries the kind default, then "S 355", and otherwise throws.
        /// </summary>
        private static global::FemDesign.Materials.Material ResolveMaterial(global::FemDesign.Materials.MaterialDatabase matDb, string femBeamMaterialName, string materialKindText, FemDesignExportOptions opt)
        {
            if (matDb == null) throw new ArgumentNullException("matDb");

            // The same kind string is reused for building candidates and for choosing the
            // fallback, so both follow one decision.
            string expectedKind = NormalizeMaterialKindForFemDesign(materialKindText, femBeamMaterialName);

            // 1) Try the requested FEM-Design material first.
            //    Important: only accept candidates that match the requested design kind.
            List<string> candidates = BuildFemDesignMaterialCandidates(femBeamMaterialName, expectedKind);
            for (int i = 0; i < candidates.Count; i++)
            {
                string candidate = candidates[i];
                if (string.IsNullOrWhiteSpace(candidate)) continue;

                global::FemDesign.Materials.Material resolved = matDb.MaterialByName(candidate);
                if (resolved != null)
                {
                    // A null or blank requested name normalizes to "", so any match counts as a
                    // substitute and adds a warning when options are given.
                    if (opt != null && NormalizeEnumToken(femBeamMaterialName).IndexOf(NormalizeEnumToken(candidate), StringComparison.Ordinal) < 0)
                    {
                        opt.AddWarning("FEM-Design material '" + (femBeamMaterialName ?? string.Empty) +
                                       "' with kind '" + expectedKind +
                                       "' was not found. Fallback material '" + candidate +
                                       "' was used.");
                    }

                    return resolved;
                }
            }

            // 2) Fall back to a default material of the expected kind (then "S 355")
            //    and record a warning.
            string fallbackName = ChooseFemDesignFallbackMaterialName(expectedKind);
            // When the kind default is already "S 355", the second lookup is skipped because it
            // would be a repeat.
            global::FemDesign.Materials.Material fallback = matDb.MaterialByName(fallbackName);
            if (fallback == null && !string.Equals(fallbackName, "S 355", StringComparison.OrdinalIgnoreCase))
            {
                fallback = matDb.MaterialByName("S 355");
            }

            if (fallback != null)
            {
                if (opt != null)
                {
                    opt.AddWarning("FEM-Design material '" + (femBeamMaterialName ?? string.Empty) +
                                   "' with kind '" + expectedKind +
                                   "' was not found. Fallback material '" + fallbackName +
                                   "' was used.");
                }

                return fallback;
            }

            // Reached only when neither the candidates, the kind default nor "S 355" exist in the
            // database.
            throw new InvalidOperationException("Could not resolve FEM-Design material: " + femBeamMaterialName);
        }

        /// <summary>
        /// Returns an ordered list of names to look up: first variants built from the requested
        /// name, and only when that name does not declare a different kind, then fixed default
        /// grades of the kind. Example: "Concrete C30/37" yields "C30/37", "C 30/37", "Concrete
        /// C30/37", then "C 35/45", "C35/45", "C 30/37", "C30/37". Any kind other than concrete or
        /// timber/wood is treated as steel.
        /// </summary>
        private static List<string> BuildFemDesignMaterialCandidates(string name, string materialKindText)
        {
            List<string> candidates = new List<string>();

            string raw = (name ?? string.Empty).Trim();
            string kind = NormalizeMaterialKindForFemDesign(materialKindText, raw);
            bool rawIsCompatibleWithKind = IsMaterialNameCompatibleWithKind(raw, kind);

            if (kind.Equals("Concrete", StringComparison.OrdinalIgnoreCase))
            {
                // Only use the name itself when it does not declare a different material kind.
                if (rawIsCompatibleWithKind)
                {
                    string stripped = raw.Replace("Concrete", string.Empty)
                                          .Replace("Betong", string.Empty)
                                          .Trim();

                    AddUnique(candidates, stripped);
                    AddUnique(candidates, stripped.Replace(" ", string.Empty));

                    // Inserts a space after a leading C only when a '/' follows later. This gives
                    // the "C 30/37" spelling tried after the compact one.
                    if (stripped.StartsWith("C", StringComparison.OrdinalIgnoreCase) && stripped.IndexOf('/') > 0)
                    {
                        AddUnique(candidates, "C " + stripped.Substring(1));
                    }

                    AddUnique(candidates, raw);
                }

                AddUnique(candidates, "C 35/45");
                AddUnique(candidates, "C35/45");
                AddUnique(candidates, "C 30/37");
                AddUnique(candidates, "C30/37");
            }
            else if (kind.Equals("Timber", StringComparison.OrdinalIgnoreCase) ||
                     kind.Equals("Wood", StringComparison.OrdinalIgnoreCase))
            {
                if (rawIsCompatibleWithKind)
                {
                    // The kind words are removed case-sensitively, so lowercase forms stay in the
                    // stripped name.
                    string stripped = raw.Replace("Timber", string.Empty)
                                          .Replace("Wood", string.Empty)
                                          .Replace("Tre", string.Empty)
                                          .Trim();

                    AddUnique(candidates, stripped);
                    AddUnique(candidates, stripped.Replace(" ", string.Empty));
                    AddUnique(candidates, raw);
                }

                AddUnique(candidates, "GL30c");
                AddUnique(candidates, "GL 30c");
                AddUnique(candidates, "C24");
            }
            else
            {
                if (rawIsCompatibleWithKind)
                {
                    // The steel form is tried before the raw name, so "S355" is looked up as "S
                    // 355" first.
                    string normalizedSteel = NormalizeFdSteelMaterialName(raw);
                    AddUnique(candidates, normalizedSteel);
                    AddUnique(candidates, raw);
                }

                AddUnique(candidates, "S 355");
            }

            return candidates;
        }

        /// <summary>
        /// A name that declares no kind fits any expected kind. Otherwise the detected kind must
        /// equal the normalized expected kind, ignoring case.
        /// </summary>
        private static bool IsMaterialNameCompatibleWithKind(string materialName, string expectedKind)
        {
            string explicitKind;
            if (!TryDetectExplicitMaterialKind(materialName, out explicitKind)) return true;

            string normalizedExpected = NormalizeMaterialKindForFemDesign(expectedKind, null);
            return explicitKind.Equals(normalizedExpected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Detects a kind from substrings and grade patterns, checked in the order concrete,
        /// timber, steel, and returns the first hit. "C30/37" is concrete because the slash is
        /// needed, "C24" and "GL30c" are timber, and "S355" is steel. A name matching several
        /// groups takes the earliest group.
        /// </summary>
        private static bool TryDetectExplicitMaterialKind(string text, out string kind)
        {
            kind = null;
            string s = (text ?? string.Empty).Trim();
            if (s.Length == 0) return false;

            if (s.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("Betong", StringComparison.OrdinalIgnoreCase) >= 0 ||
                Regex.IsMatch(s, @"\bC\s*\d+\s*/\s*\d+\b", RegexOptions.IgnoreCase))
            {
                kind = "Concrete";
                return true;
            }

            if (s.IndexOf("Timber", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("Wood", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("Tre", StringComparison.OrdinalIgnoreCase) >= 0 ||
                Regex.IsMatch(s, @"\bGL\s*\d+", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(s, @"\bC\s*24\b", RegexOptions.IgnoreCase))
            {
                kind = "Timber";
                return true;
            }

            if (s.IndexOf("Steel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("Stål", StringComparison.OrdinalIgnoreCase) >= 0 ||
                Regex.IsMatch(s, @"\bS\s*\d+", RegexOptions.IgnoreCase))
            {
                kind = "Steel";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the normalized kind to one default grade. Concrete gives "C 35/45", timber or wood
        /// gives "GL30c", and anything else gives "S 355".
        /// </summary>
        private static string ChooseFemDesignFallbackMaterialName(string materialKindText)
        {
            string kind = NormalizeMaterialKindForFemDesign(materialKindText, null);

            if (kind.Equals("Concrete", StringComparison.OrdinalIgnoreCase)) return "C 35/45";
            if (kind.Equals("Timber", StringComparison.OrdinalIgnoreCase) ||
                kind.Equals("Wood", StringComparison.OrdinalIgnoreCase)) return "GL30c";

            return "S 355";
        }

        /// <summary>
        /// Rewrites a leading S followed by a pure number into "S &lt;number&gt;", so "S355",
        /// "s355" and "S 355" all become "S 355". A blank name gives null.
        /// </summary>
        private static string NormalizeFdSteelMaterialName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string s = name.Trim();

            // Normalize "S355" / "S 355" to the "S 355" style used by the FEM-Design database.
            if (s.Length >= 2)
            {
                char c0 = s[0];
                if (c0 == 'S' || c0 == 's')
                {
                    string rest = s.Substring(1).Trim();

                    // Only reformat if the remainder is purely numeric (e.g. "355").
                    double tmp;
                    // The parse uses NumberStyles.Any with invariant culture, so a suffix such as
                    // "J2" makes it fail and leaves "S355J2" to the checks below.
                    if (double.TryParse(rest, NumberStyles.Any, CultureInfo.InvariantCulture, out tmp))
                    {
                        return "S " + rest;
                    }
                }
            }

            // If already has a space, assume it was intentional.
            if (s.StartsWith("S ", StringComparison.OrdinalIgnoreCase))
            {
                return "S " + s.Substring(2).Trim();
            }

            return s;
        }
        /// <summary>
        /// Works on a copy of the section and turns name-encoded custom types into explicit custom
        /// parameters. A non-custom result is looked up in the standard database. A custom result
        /// is reused by its built full name or else created, added to the database, and the whole
        /// database is saved to the output folder before the stored entry is returned. All three
        /// arguments are required.
        /// </summary>
        private static global::FemDesign.Sections.Section ResolveOrCreateSection(global::FemDesign.Sections.SectionDatabase secDb, IxneLia.Common.ExportSection s, FemDesignExportOptions opt)
        {
            if (secDb == null) throw new ArgumentNullException("secDb");
            if (s == null) throw new ArgumentNullException("s");
            if (opt == null) throw new ArgumentNullException("opt");

            // Work on a local copy so we don't mutate the caller's model.
            IxneLia.Common.ExportSection src = new IxneLia.Common.ExportSection
            {
                IsCustom = s.IsCustom,
                StandardName = s.StandardName,
                StandardFullName = s.StandardFullName,
                MaterialKindText = s.MaterialKindText,
                CustomType = s.CustomType,
                Hsq = s.Hsq,
                Hatt = s.Hatt,
                WeldedI = s.WeldedI,
                Plate = s.Plate
            };

            // Custom HSQ without parameters: try to parse them from the section name.
            if (src.IsCustom == true
                && src.CustomType == IxneLia.Common.CustomSectionType.Hsq
                && src.Hsq == null)
            {
                // A custom HSQ request without parameters tries the short name first, then the
                // full name. If both fail, Hsq stays null and is passed on as is.
                HsqParams ps;
                if (TryParseHkHsqStandardName(src.StandardName, out ps) || TryParseHkHsqStandardName(src.StandardFullName, out ps))
                {
                    src.Hsq = ps;
                }
            }

            // Non-custom inputs may encode a custom section in their name.
            if (!src.IsCustom)
            {
                // Strict HATT detection:
                // Only treat a section as HATT when BOTH are true:
                //  (a) Name starts with "HATT" (covers HATT_01.., HATT1.., etc.)
                //  (b) HATT parameters are provided
                bool looksHatt1 = LooksLikeHatt((src.StandardName ?? "").Trim());
                bool hasHatt1 = src.Hatt != null;

                HsqParams ps;
                WeldedIParams wp;
                PlateParams pp;

                // A name starting with HATT but with no Hatt parameters is not treated as HATT
                // here. It still goes through the other parsers and may reach the standard lookup.
                if (looksHatt1 && hasHatt1)
                {
                    // This is an actual HATT request.
                    src.IsCustom = true;
                    src.CustomType = IxneLia.Common.CustomSectionType.Hatt;
                    src.StandardName = null;
                    src.StandardFullName = null;
                }
                else if (TryParseHkHsqStandardName(src.StandardName, out ps) || TryParseHkHsqStandardName(src.StandardFullName, out ps))
                {
                    src.IsCustom = true;
                    src.CustomType = IxneLia.Common.CustomSectionType.Hsq;
                    src.Hsq = ps;
                    src.StandardName = null;
                    src.StandardFullName = null;
                }
                // Try to recognize welded steel I-sections encoded in the section name.
                else if (TryParseWeldedIStandardName(src.StandardName, out wp) || TryParseWeldedIStandardName(src.StandardFullName, out wp))
                {
                    src.IsCustom = true;
                    src.CustomType = IxneLia.Common.CustomSectionType.WeldedI;
                    src.WeldedI = wp;
                    src.StandardName = null;
                    src.StandardFullName = null;
                }
                // Try to recognize plate sections encoded in the section name.
                else if (TryParsePlateStandardName(src.StandardName, out pp) || TryParsePlateStandardName(src.StandardFullName, out pp))
                {
                    src.IsCustom = true;
                    src.CustomType = IxneLia.Common.CustomSectionType.Plate;
                    src.Plate = pp;
                    src.StandardName = null;
                    src.StandardFullName = null;
                }
            }

            // ------------------------------------------------------------
            // 1) Non-custom: use FEM-Design standard DB (CHS/SHS/RHS/IPE/...)
            // ------------------------------------------------------------
            if (!src.IsCustom)
            {
                try
                {
                    // A failure in the standard lookup is rethrown unchanged unless the name looks
                    // like HATT with no parameters, in which case it is wrapped with a message
                    // about setting the custom HATT fields.
                    return ResolveStandardSection(secDb, src, opt);
                }
                catch (Exception ex)
                {
                    // Extra safety: if the name looks like HATT, give a very explicit message.
                    string nm = (src.StandardName ?? "").Trim();
                    if (LooksLikeHatt(nm) && src.Hatt == null)
                    {
                        throw new InvalidOperationException(
                            "Section name looks like HATT ('" + nm + "') but no HATT geometry (HattParams) was provided.\n" +
                            "Fix: when exporting HATT/HATT1/... set ExportSection.IsCustom=true, CustomType=HATT, and fill ExportSection.Hatt.\n" +
                            "Original error: " + ex.Message,
                            ex);
                    }
                    else
                    {
                        // A bare throw keeps the original exception and its stack trace.
                        throw;
                    }
                }
            }

            // ------------------------------------------------------------
            // 2) Custom fabricated sections
            // ------------------------------------------------------------
            string customFullName = BuildCustomFullName(src);

            // Reuse if already defined in the section database.
            global::FemDesign.Sections.Section existing = secDb.Sections.Section.FirstOrDefault(
                x => string.Equals(x.Name, customFullName, StringComparison.OrdinalIgnoreCase));

            // The name match ignores case, so repeated exports of the same custom section reuse
            // one entry without adding or saving again.
            if (existing != null) return existing;

            // Generate on-the-fly.
            global::FemDesign.Sections.Section created = FemDesignSectionFactory.CreateCustomWeldedSteelSection(src);

            // Every newly created section triggers a full save of the database, overwriting the
            // file of the same name in OutputDir.
            secDb.AddNewSection(created);

            // Save the section database into the output folder.
            string saveFileName = Path.GetFileName(opt.BaseSectionsStruxmlPath);
            // Without a base file name, the output uses "loesections.struxml".
            if (string.IsNullOrEmpty(saveFileName)) saveFileName = "loesections.struxml";
            string savePath = Path.Combine(opt.OutputDir, saveFileName);
            secDb.SerializeSectionDatabase(savePath);

            // Re-read from DB list
            global::FemDesign.Sections.Section after = secDb.Sections.Section.FirstOrDefault(
                x => string.Equals(x.Name, customFullName, StringComparison.OrdinalIgnoreCase));

            // Re-reading confirms the section is present under the expected full name. If the
            // database stores it under another name, the call throws instead of returning the
            // unregistered object.
            if (after == null) throw new InvalidOperationException("Custom section add failed: " + customFullName);
            return after;
        }

        /// <summary>
        /// Only the trimmed prefix counts, ignoring case, so "hatt_01" and "HATT1" both match while
        /// "X_HATT" does not.
        /// </summary>
        private static bool LooksLikeHatt(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            return s.StartsWith("HATT", StringComparison.OrdinalIgnoreCase);
        }
    }
    #endregion FemDesignExporter: static helpers: material & section
    #endregion FemDesignExporter: static helpers
}
