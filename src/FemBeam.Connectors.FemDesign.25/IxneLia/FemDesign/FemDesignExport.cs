/*
 * Converts an export model's load combinations into FemDesign LoadCombination objects, and
 * supplies reflection helpers that read points, edges and region contours from FemDesign geometry,
 * add load cases, loads and combinations to a FemDesign model, build point supports and create an
 * Analysis object. Geometry flows from a Region through its contours and edges to 3D points, which
 * are deduplicated and then projected onto the one coordinate plane that best spans all contours.
 * The model sinks try a direct call or a method found by name and swallow failures, so a missing
 * member leaves the model unchanged rather than throwing. Analysis creation tries fixed
 * constructor argument lists, then any constructor with placeholder values, and then writes the
 * wanted settings through writable properties. EnsureFdLoadCombinations looks up load cases by
 * name, so the FemDesign load cases must be built before it is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;

using IxneLia.Common;

using FdBeamGeom = global::FemDesign.Geometry;

using FemDesign;
using FemDesign.Loads;
using FemDesign.Calculate;

namespace IxneLia.FemDesign
{
    public sealed partial class FemDesignExporter : IExporter
    {
// E) Load combinations mapping (ExportModel -> FemDesign.Loads.LoadCombination)
// Assumptions (balanced):
//  - ExportCombination.Items contains LoadCaseName + Factor
//  - fdLoadCases already built (LoadCase list)
// If empty -> combinations skipped.

private static List<global::FemDesign.Loads.LoadCombination> EnsureFdLoadCombinations(
    ExportModel model,
    List<global::FemDesign.Loads.LoadCase> fdLoadCases)
{
    List<global::FemDesign.Loads.LoadCombination> res = new List<global::FemDesign.Loads.LoadCombination>();
    // An absent or empty combination list, or no FemDesign load cases to resolve names against,
    // returns the empty list, so callers always get a non-null result.
    if (model == null || model.Combinations == null || model.Combinations.Count == 0) return res;
    if (fdLoadCases == null || fdLoadCases.Count == 0) return res;

    for (int i = 0; i < model.Combinations.Count; i++)
    {
        ExportCombination c = model.Combinations[i];
        // Null entries and combinations whose trimmed name is empty are skipped without error.
        if (c == null) continue;

        string cName = (c.Name ?? "").Trim();
        if (cName.Length == 0) continue;

        List<Tuple<global::FemDesign.Loads.LoadCase, double>> items = new List<Tuple<global::FemDesign.Loads.LoadCase, double>>();

        if (c.Items != null)
        {
            for (int k = 0; k < c.Items.Count; k++)
            {
                ExportCombItem it = c.Items[k];
                if (it == null) continue;

                // Names are trimmed before lookup, so ' LC1 ' matches a case named 'LC1'.
                string lcName = (it.LoadCaseName ?? "").Trim();
                if (lcName.Length == 0) continue;

                // Find returns the first case whose name equals the item's name ignoring case; if
                // two cases differ only in case, the earlier one in fdLoadCases wins.
                global::FemDesign.Loads.LoadCase lc =
                    fdLoadCases.Find(x => string.Equals(x.Name, lcName, StringComparison.OrdinalIgnoreCase));

                // An item naming an unknown case is dropped silently, and the rest of the
                // combination is still built.
                if (lc == null) continue;
                // The factor is passed through unchanged, including zero or negative values, and
                // repeated items for the same case stay as separate tuples.
                items.Add(Tuple.Create(lc, it.Factor));
            }
        }

        // A combination none of whose items resolved, e.g. all three items naming cases absent
        // from fdLoadCases, is omitted entirely rather than created empty.
        if (items.Count == 0) continue;

        // The export type is mapped to the FemDesign type here; a null result from
        // CreateLoadCombination simply leaves this combination out.
        global::FemDesign.Loads.LoadCombination fdc = CreateLoadCombination(cName, MapCombType(c.Type), items);
        if (fdc != null) res.Add(fdc);
    }

    return res;
}

/// <summary>
/// Alias of TryGetMember; both return null instead of throwing.
/// </summary>
static object TryGetProp(object o, string name) { return TryGetMember(o, name); }
        // ---------------------------------------------------------------------
        // Reflection helpers
        // ---------------------------------------------------------------------
        static object TryGetMember(object o, string name)
        {
            // The whole lookup is guarded, so an ambiguous match between two members differing
            // only by case, or a getter that throws, yields null.
            try
            {
                if (o == null || string.IsNullOrWhiteSpace(name)) return null;
                var t = o.GetType();

                // Properties are checked before fields; the lookup ignores case and includes
                // non-public instance members, so 'x' finds a property named X.
                var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // Indexers are excluded because they cannot be read without arguments.
                if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(o, null);

                var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (f != null) return f.GetValue(o);

                return null;
            }
            catch { return null; }
        }

        static bool TryReadPointXY(object point, out double x, out double y)
        {
            // Reads through TryReadPointXYZ and drops Z; on failure both outputs stay 0 and false
            // is returned.
            x = 0; y = 0;
            SectionPoint3 p;
            if (!TryReadPointXYZ(point, out p)) return false;
            x = p.X; y = p.Y;
            return true;
        }

        static bool TryReadPointXYZ(object point, out SectionPoint3 p)
        {
            // The output is reset to the origin first, so callers see (0,0,0) whenever false is
            // returned.
            p = new SectionPoint3(0, 0, 0);
            if (point == null) return false;

            // Native path first.
            try
            {
                // A FemDesign Point3d is read directly without reflection.
                if (point is FdBeamGeom.Point3d fp)
                {
                    p = new SectionPoint3(fp.X, fp.Y, fp.Z);
                    return true;
                }
            }
            catch { }

            // Duck-typing fallback.
            try
            {
                // Any other object is accepted if it exposes X and Y members, found
                // case-insensitively; Z is optional and defaults to 0, so a 2D point (3, 4)
                // becomes (3, 4, 0).
                var oX = TryGetMember(point, "X");
                var oY = TryGetMember(point, "Y");
                var oZ = TryGetMember(point, "Z");
                if (oX == null || oY == null) return false;

                double x = Convert.ToDouble(oX, CultureInfo.InvariantCulture);
                double y = Convert.ToDouble(oY, CultureInfo.InvariantCulture);
                double z = 0.0;
                if (oZ != null) z = Convert.ToDouble(oZ, CultureInfo.InvariantCulture);

                p = new SectionPoint3(x, y, z);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each contour becomes one loop of distinct 3D points taken from its edges, and all loops
        /// are then projected onto one shared plane so an outline and its holes keep matching 2D
        /// coordinates.
        /// </summary>
        static List<List<ValueTuple<double, double>>> ExtractRegionContoursProjectedXY(FdBeamGeom.Region r)
        {
            var loops = new List<List<ValueTuple<double, double>>>();
            if (r == null || r.Contours == null || r.Contours.Count == 0) return loops;

            var rawLoops = new List<List<SectionPoint3>>();
            for (int i = 0; i < r.Contours.Count; i++)
            {
                var c = r.Contours[i];
                // Null contours or contours without an edge list are skipped, so the result can
                // hold fewer loops than r.Contours.
                if (c == null || c.Edges == null) continue;

                var pts = new List<SectionPoint3>();
                for (int j = 0; j < c.Edges.Count; j++)
                {
                    object edgeObj = c.Edges[j];
                    if (edgeObj == null) continue;

                    SectionPoint3 e0, e1;
                    // Consecutive line edges share end points, so deduplication with a 1e-9
                    // tolerance turns edges (0,0)-(1,0) and (1,0)-(1,1) into the three points
                    // (0,0), (1,0), (1,1).
                    if (TryGetEdgeEndPoints(edgeObj, out e0, out e1))
                    {
                        AddUniqueSectionPoint(pts, e0, 1e-9);
                        AddUniqueSectionPoint(pts, e1, 1e-9);
                        continue;
                    }

                    // Fallback: collect any reachable point objects.
                    List<SectionPoint3> alt = CollectPointCandidates(edgeObj, 32);
                    // When end points cannot be found, up to 32 point-like values reachable from
                    // the edge are used instead, in reflection order, which can add points other
                    // than the two ends.
                    for (int k = 0; k < alt.Count; k++)
                        AddUniqueSectionPoint(pts, alt[k], 1e-9);
                }

                // A loop with fewer than two distinct points carries no outline and is discarded.
                if (pts.Count >= 2) rawLoops.Add(pts);
            }

            if (rawLoops.Count == 0) return loops;

            // The plane is chosen once from all loops together rather than per loop.
            SectionProjection proj = ChooseSectionProjection(rawLoops);
            for (int li = 0; li < rawLoops.Count; li++)
            {
                List<SectionPoint3> rr = rawLoops[li];
                var pp = new List<ValueTuple<double, double>>();
                for (int i = 0; i < rr.Count; i++)
                {
                    // Projection can merge points that differed only in the dropped coordinate, so
                    // the 2D list is deduplicated again and can end up shorter than the 3D one.
                    AddUniqueProjectedPoint(pp, ProjectSectionPoint(rr[i], proj), 1e-9);
                }

                // The two-point minimum is checked again because such merging can collapse a loop.
                if (pp.Count >= 2) loops.Add(pp);
            }

            return loops;
        }

        static bool TryGetEdgeEndPoints(object edgeObj, out SectionPoint3 a, out SectionPoint3 b)
        {
            a = default(SectionPoint3);
            b = default(SectionPoint3);
            if (edgeObj == null) return false;

            SectionPoint3 p0, p1;
            try
            {
                // For a native LineEdge the result of reading its two points is returned directly;
                // if either cannot be read, the name table below is not tried.
                if (edgeObj is FdBeamGeom.LineEdge le)
                {
                    return TryReadPointXYZ(le.StartPoint, out a) && TryReadPointXYZ(le.EndPoint, out b);
                }
            }
            catch { }

            // Candidate member-name pairs, tried in order; the first pair whose two members both
            // read as points wins, so {P0, P1} takes precedence over {P1, P2} on an object having
            // P0, P1 and P2.
            string[,] names =
            {
                { "StartPoint", "EndPoint" },
                { "Start", "End" },
                { "StartPt", "EndPt" },
                { "P0", "P1" },
                { "P1", "P2" },
                { "Point0", "Point1" },
                { "Point1", "Point2" },
                { "FirstPoint", "SecondPoint" },
                { "From", "To" },
                { "A", "B" }
            };

            for (int i = 0; i < names.GetLength(0); i++)
            {
                // Lookups go through TryGetMember, so names match case-insensitively and a missing
                // member yields null, which TryReadPointXYZ rejects.
                object oa = TryGetMember(edgeObj, names[i, 0]);
                object ob = TryGetMember(edgeObj, names[i, 1]);

                // The temporaries p0 and p1 keep a and b untouched until a full pair has been
                // read.
                if (TryReadPointXYZ(oa, out p0) && TryReadPointXYZ(ob, out p1))
                {
                    a = p0; b = p1;
                    return true;
                }
            }

            return false;
        }

        static List<SectionPoint3> CollectPointCandidates(object obj, int maxItems)
        {
            var res = new List<SectionPoint3>();
            if (obj == null) return res;
            // A non-positive limit is raised to 1 so at least one point can still be collected.
            if (maxItems < 1) maxItems = 1;

            // 1) direct point
            SectionPoint3 p;
            // An object that is itself a point returns just that point without looking at its
            // members.
            if (TryReadPointXYZ(obj, out p))
            {
                res.Add(p);
                return res;
            }

            // 2) reflect public point-like members first
            try
            {
                var t = obj.GetType();

                // Public and non-public instance properties are scanned, then fields, each loop
                // stopping once maxItems points are held; a getter that throws counts as a null
                // value.
                var props = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < props.Length && res.Count < maxItems; i++)
                {
                    var pi = props[i];
                    // Indexers are skipped because they need arguments.
                    if (pi == null || pi.GetIndexParameters().Length != 0) continue;
                    if (ShouldSkipPointMember(pi.Name)) continue;

                    object val = null;
                    try { val = pi.GetValue(obj, null); } catch { val = null; }
                    AddPointValueCandidates(val, res, maxItems);
                }

                // Auto-property backing fields can hold the same values as the properties already
                // read; AddUniqueSectionPoint in the caller removes such repeats.
                var fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length && res.Count < maxItems; i++)
                {
                    var fi = fields[i];
                    if (fi == null) continue;
                    if (ShouldSkipPointMember(fi.Name)) continue;

                    object val = null;
                    try { val = fi.GetValue(obj); } catch { val = null; }
                    AddPointValueCandidates(val, res, maxItems);
                }
            }
            catch { }

            return res;
        }

        static bool ShouldSkipPointMember(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Matching is a case-insensitive substring test, so members named CenterPoint, Centre,
            // LocalNormal or XVector are all skipped; an empty name is not skipped.
            string ln = name.ToLowerInvariant();

            // Avoid center/normal-heavy members in generic profile paths.
            if (ln.Contains("center") || ln.Contains("centre") || ln.Contains("normal") || ln.Contains("vector"))
                return true;

            return false;
        }

        static void AddPointValueCandidates(object value, List<SectionPoint3> res, int maxItems)
        {
            if (value == null || res == null) return;
            // Nothing is added once the shared list has reached maxItems.
            if (res.Count >= maxItems) return;

            SectionPoint3 p;
            if (TryReadPointXYZ(value, out p))
            {
                res.Add(p);
                return;
            }

            // Collections are searched one level deep: each element is tested as a point and
            // nested collections are not opened; strings are excluded even though they are
            // enumerable.
            var en = value as IEnumerable;
            if (en == null) return;

            // Skip plain strings.
            if (value is string) return;

            // An enumerator that throws midway keeps whatever points were added before the
            // failure.
            try
            {
                foreach (object item in en)
                {
                    if (res.Count >= maxItems) break;
                    if (TryReadPointXYZ(item, out p))
                        res.Add(p);
                }
            }
            catch { }
        }

        static SectionProjection ChooseSectionProjection(List<List<SectionPoint3>> loops)
        {
            // Bounds start at plus and minus 1e100 so the first point sets them.
            double minX = +1e100, maxX = -1e100;
            double minY = +1e100, maxY = -1e100;
            double minZ = +1e100, maxZ = -1e100;
            bool any = false;

            if (loops != null)
            {
                for (int i = 0; i < loops.Count; i++)
                {
                    List<SectionPoint3> loop = loops[i];
                    if (loop == null) continue;

                    for (int j = 0; j < loop.Count; j++)
                    {
                        SectionPoint3 p = loop[j];
                        if (p.X < minX) minX = p.X;
                        if (p.X > maxX) maxX = p.X;
                        if (p.Y < minY) minY = p.Y;
                        if (p.Y > maxY) maxY = p.Y;
                        if (p.Z < minZ) minZ = p.Z;
                        if (p.Z > maxZ) maxZ = p.Z;
                        any = true;
                    }
                }
            }

            // With no points at all, XY is the default.
            if (!any) return SectionProjection.XY;

            double sx = Math.Max(0.0, maxX - minX);
            double sy = Math.Max(0.0, maxY - minY);
            double sz = Math.Max(0.0, maxZ - minZ);

            // The plane with the largest extent area is taken as the section plane.
            double ax = sx * sy;
            // ax, ay and az are the bounding-box areas in the XY, XZ and YZ planes; e.g. points
            // spread over X 0..2, Y 0 and Z 0..3 give ax = 0, ay = 6, az = 0, so XZ is chosen.
            double ay = sx * sz;
            double az = sy * sz;

            // Ties favour XZ over YZ and both over XY, and an area at or below 1e-18 never selects
            // XZ or YZ, so collinear or coincident points fall back to XY.
            if (ay >= ax && ay >= az && ay > 1e-18) return SectionProjection.XZ;
            if (az >= ax && az >= ay && az > 1e-18) return SectionProjection.YZ;
            return SectionProjection.XY;
        }

        static ValueTuple<double, double> ProjectSectionPoint(SectionPoint3 p, SectionProjection projection)
        {
            // The two coordinates kept are those of the chosen plane, in axis order; any other
            // projection value falls back to (X, Y).
            switch (projection)
            {
                case SectionProjection.XZ:
                    return new ValueTuple<double, double>(p.X, p.Z);
                case SectionProjection.YZ:
                    return new ValueTuple<double, double>(p.Y, p.Z);
                case SectionProjection.XY:
                default:
                    return new ValueTuple<double, double>(p.X, p.Y);
            }
        }

        static void AddUniqueSectionPoint(List<SectionPoint3> pts, SectionPoint3 p, double tol)
        {
            if (pts == null) return;

            // A linear scan compares squared distances against tol squared, avoiding a square
            // root; a point within tol of any earlier point, not only the last, is rejected, so a
            // loop's closing point equal to its start is dropped.
            for (int i = 0; i < pts.Count; i++)
            {
                double dx = pts[i].X - p.X;
                double dy = pts[i].Y - p.Y;
                double dz = pts[i].Z - p.Z;
                if ((dx * dx + dy * dy + dz * dz) <= tol * tol) return;
            }

            pts.Add(p);
        }

        static void AddUniqueProjectedPoint(List<ValueTuple<double, double>> pts, ValueTuple<double, double> p, double tol)
        {
            if (pts == null) return;

            // Same rule as AddUniqueSectionPoint, in two dimensions.
            for (int i = 0; i < pts.Count; i++)
            {
                double dx = pts[i].Item1 - p.Item1;
                double dy = pts[i].Item2 - p.Item2;
                if ((dx * dx + dy * dy) <= tol * tol) return;
            }

            pts.Add(p);
        }

        static string TryGetString(object o, params string[] names)
        {
            // Returns the trimmed text of the first named property holding a non-null value; names
            // are tried in order, and null is returned when none yields a value.
            if (o == null || names == null) return null;
            Type t = o.GetType();

            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i];
                if (string.IsNullOrWhiteSpace(n)) continue;

                // Unlike TryGetMember, this lookup is case-sensitive, public only and ignores
                // fields.
                PropertyInfo p = t.GetProperty(n);
                if (p != null && p.GetIndexParameters().Length == 0)
                {
                    object v = null;
                    try { v = p.GetValue(o, null); } catch { v = null; }
                    if (v != null)
                    {
                        string s = v as string;
                        // A non-string value is converted with ToString, so a number 12 becomes
                        // '12'; a whitespace-only value yields an empty string rather than null,
                        // and that still ends the search.
                        if (s != null) return s.Trim();
                        try { return (v.ToString() ?? "").Trim(); } catch { }
                    }
                }
            }

            return null;
        }

        // ---------------------------------------------------------------------
        // Compat sinks (version-specific FemDesign APIs / properties)
        // ---------------------------------------------------------------------

        static void TryAddLoadCasesToModel(global::FemDesign.Model fdModel, List<global::FemDesign.Loads.LoadCase> loadCases)
        {
            // Nothing is added for a null model or an empty list; an exception from AddLoadCases
            // is swallowed, so the caller gets no signal when the cases were not added.
            if (fdModel == null) return;
            if (loadCases == null || loadCases.Count == 0) return;

            try
            {
                // Preferred: FemDesign.Model.AddLoadCases(IEnumerable<LoadCase>, bool)
                fdModel.AddLoadCases(loadCases, true);
            }
            catch { }
        }

        static void TryAddLoadsToModel(global::FemDesign.Model fdModel, List<global::FemDesign.GenericClasses.ILoadElement> loads)
        {
            // A null model or empty load list leaves the model untouched.
            if (fdModel == null) return;
            if (loads == null || loads.Count == 0) return;

            // 1) Prefer AddLoads(...) if present in this FemDesign version.
            try
            {
                // AddLoads methods, public or not, with exactly one parameter are considered: an
                // exact List<ILoadElement> parameter is taken at once, a parameter the list can be
                // assigned to replaces any earlier pick, and any other enumerable parameter is
                // used only if nothing was picked yet.
                var mt = fdModel.GetType();
                var ms = mt.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                MethodInfo best = null;
                for (int i = 0; i < ms.Length; i++)
                {
                    var m = ms[i];
                    if (!string.Equals(m.Name, "AddLoads", StringComparison.Ordinal)) continue;

                    var ps = m.GetParameters();
                    if (ps == null || ps.Length != 1) continue;

                    var pt = ps[0].ParameterType;
                    if (pt == null) continue;

                    if (pt == typeof(List<global::FemDesign.GenericClasses.ILoadElement>))
                    {
                        best = m;
                        break;
                    }

                    if (pt.IsAssignableFrom(loads.GetType()))
                    {
                        best = m;
                        continue;
                    }

                    if (typeof(System.Collections.IEnumerable).IsAssignableFrom(pt))
                        best = best ?? m;
                }

                if (best != null)
                {
                    // A successful invoke ends the method, so the fallback below does not add the
                    // loads again; if Invoke throws, the exception is swallowed and the fallback
                    // runs.
                    best.Invoke(fdModel, new object[] { loads });
                    return;
                }
            }
            catch { }

            // 2) Fallback: AddElements<IStructureElement>(...)
            try
            {
                // Only loads that also implement IStructureElement are passed to AddElements;
                // others are left out, and nothing is called if none qualify.
                var structList = new List<global::FemDesign.GenericClasses.IStructureElement>();
                for (int i = 0; i < loads.Count; i++)
                {
                    var se = loads[i] as global::FemDesign.GenericClasses.IStructureElement;
                    if (se != null) structList.Add(se);
                }

                if (structList.Count > 0)
                    fdModel.AddElements(structList, true);
            }
            catch { }
        }
        static void TryAddLoadCombinationsToModel(global::FemDesign.Model fdModel, List<global::FemDesign.Loads.LoadCombination> combs)
        {
            if (fdModel == null) return;
            if (combs == null || combs.Count == 0) return;

            // Preferred: Model.AddLoadCombinations(IEnumerable<LoadCombination>, bool)
            try
            {
                // The direct call is tried first; the reflection search below runs only if it
                // throws.
                fdModel.AddLoadCombinations(combs, true);
                return;
            }
            catch { }

            // Fallback: older variants (List/IEnumerable)
            try
            {
                var mt = fdModel.GetType();
                // GetMethods without flags returns public methods only; the first
                // AddLoadCombinations with one parameter that accepts the list, by assignability
                // or as IEnumerable<LoadCombination>, is invoked and the search stops.
                var ms = mt.GetMethods();

                for (int i = 0; i < ms.Length; i++)
                {
                    var m = ms[i];
                    if (!string.Equals(m.Name, "AddLoadCombinations", StringComparison.Ordinal)) continue;

                    var ps = m.GetParameters();
                    if (ps == null || ps.Length != 1) continue;

                    var pt = ps[0].ParameterType;
                    if (pt == null) continue;

                    if (pt.IsAssignableFrom(combs.GetType()))
                    {
                        m.Invoke(fdModel, new object[] { combs });
                        return;
                    }

                    if (pt.IsGenericType && pt.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    {
                        Type[] ga = pt.GetGenericArguments();
                        if (ga != null && ga.Length == 1 && ga[0] == typeof(global::FemDesign.Loads.LoadCombination))
                        {
                            m.Invoke(fdModel, new object[] { combs });
                            return;
                        }
                    }
                }
            }
            catch { }
        }
        // Attempt to obtain RegionGroup from the section instance itself.
        static bool TryGetRegionGroup(global::FemDesign.Sections.Section sec, out FdBeamGeom.RegionGroup rg)
        {
            // Property spellings are tried first, then field spellings; once a property is found,
            // its value alone decides the result, even if it is null or not a RegionGroup, and the
            // fields are not consulted.
            rg = null;
            if (sec == null) return false;

            try
            {
                var t = sec.GetType();
                // These lookups use the default public, case-sensitive binding, hence the separate
                // spellings.
                var p = t.GetProperty("RegionGroup") ?? t.GetProperty("Regiongroup") ?? t.GetProperty("regionGroup");
                if (p != null)
                {
                    rg = p.GetValue(sec, null) as FdBeamGeom.RegionGroup;
                    return (rg != null);
                }

                var f = t.GetField("RegionGroup") ?? t.GetField("_regionGroup") ?? t.GetField("regionGroup");
                if (f != null)
                {
                    rg = f.GetValue(sec) as FdBeamGeom.RegionGroup;
                    return (rg != null);
                }
            }
            catch { }

            return false;
        }

        static void TryApplyGlobalCfg(FemDesignConnection connection, CmdGlobalCfg cfg)
        {
            // Without a connection or a configuration nothing happens.
            if (connection == null || cfg == null) return;

            try
            {
                var ct = connection.GetType();

                // Known mismatches across API generations.
                var m = ct.GetMethod("SetCmdGlobalCfg")
                     ?? ct.GetMethod("SetGlobalCfg")
                     ?? ct.GetMethod("SetCmdCfg")
                     ?? ct.GetMethod("SetConfiguration");

                // Only the first method name found is considered: if its single parameter cannot
                // take the configuration, the later names are not tried and the call is skipped;
                // an overloaded name makes GetMethod throw, which is caught and also skips the
                // call.
                if (m != null)
                {
                    var ps = m.GetParameters();
                    if (ps != null && ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(cfg.GetType()))
                    {
                        m.Invoke(connection, new object[] { cfg });
                        return;
                    }
                }
            }
            catch { }
        }

        static global::FemDesign.GenericClasses.IStructureElement CreatePointSupport(FdBeamGeom.Point3d p, ExportSupport support, string id)
        {
            // A missing support description yields a rigid XY support, which fixes all three
            // translations and leaves rotations free.
            if (support == null)
            {
                return CreateRigidPointSupport(p, ExportSupportKind.XY, id);
            }

            if (support.IsElastic)
            {
                // An elastic flag alone is not enough: a positive Kz, or a positive Kr on an XYZ
                // support, is required; e.g. IsElastic with Kz = 0 and Kind = Z falls through to a
                // rigid Z support.
                bool hasElasticPayload = false;

                if (support.Kz > 0.0)
                    hasElasticPayload = true;

                if (!hasElasticPayload &&
                    support.Kind == ExportSupportKind.XYZ &&
                    support.Kr > 0.0)
                    hasElasticPayload = true;

                if (hasElasticPayload)
                    return CreateElasticPointSupport(p, support, id);
            }

            // Non-elastic supports, and elastic ones without usable stiffness, get the rigid form
            // for their kind.
            return CreateRigidPointSupport(p, support.Kind, id);
        }

        static global::FemDesign.GenericClasses.IStructureElement CreateRigidPointSupport(
            FdBeamGeom.Point3d p,
            ExportSupportKind kind,
            string id)
        {
            // Every kind uses the same plane at p; only the six fix flags differ between branches.
            var pl = CreateGlobalXYPlaneAt(p);

            // A null id becomes 'S' in every branch.
            switch (kind)
            {
                case ExportSupportKind.XYZ:
                    return new global::FemDesign.Supports.PointSupport(
                        pl,
                        true,  // fixX
                        true,  // fixY
                        true,  // fixZ
                        true,  // fixXX
                        true,  // fixYY
                        true,  // fixZZ
                        id ?? "S");

                // XY fixes the X, Y and Z translations and leaves all rotations free.
                case ExportSupportKind.XY:
                    return new global::FemDesign.Supports.PointSupport(
                        pl,
                        true,  // fixX
                        true,  // fixY
                        true,  // fixZ
                        false, // fixXX
                        false, // fixYY
                        false, // fixZZ
                        id ?? "S");

                case ExportSupportKind.Y:
                    return new global::FemDesign.Supports.PointSupport(
                        pl,
                        false, // fixX
                        true,  // fixY
                        false, // fixZ
                        false, // fixXX
                        false, // fixYY
                        false, // fixZZ
                        id ?? "S");

                case ExportSupportKind.Z:
                    return new global::FemDesign.Supports.PointSupport(
                        pl,
                        false, // fixX
                        false, // fixY
                        true,  // fixZ
                        false, // fixXX
                        false, // fixYY
                        false, // fixZZ
                        id ?? "S");

                case ExportSupportKind.LiftOff:
                    // LiftOff is approximated by fixing the Y and Z translations.
                    return new global::FemDesign.Supports.PointSupport(
                        pl,
                        false, // fixX
                        true,  // fixY
                        true,  // fixZ
                        false, // fixXX
                        false, // fixYY
                        false, // fixZZ
                        id ?? "S");

                // Any other kind gets the same flags as XY.
                default:
                    return new global::FemDesign.Supports.PointSupport(
                        pl,
                        true, true, true, false, false, false,
                        id ?? "S");
            }
        }

        static global::FemDesign.GenericClasses.IStructureElement CreateElasticPointSupport(
            FdBeamGeom.Point3d p,
            ExportSupport support,
            string id)
        {
            var pl = CreateGlobalXYPlaneAt(p);

            // Rigid stiffness values come from FemDesign's Motions and Rotations types; directions
            // left at 0.0 receive no stiffness.
            double RigidM = global::FemDesign.Releases.Motions.ValueRigidPoint;
            double RigidR = global::FemDesign.Releases.Rotations.ValueRigidPoint;

            // Uses the Motions/Rotations form of PointSupport, not the
            // PointSupport(..., bool fix...) form.
            //
            // Strategy:
            // 1) keep explicit elastic Kz when provided
            // 2) if Kr is provided with XYZ, restore it explicitly

            double tX = 0.0, tY = 0.0, tZ = 0.0;
            double rX = 0.0, rY = 0.0, rZ = 0.0;

            // Listed kinds set rigid values matching the fix flags of CreateRigidPointSupport; an
            // unlisted kind leaves all six values at zero.
            switch (support.Kind)
            {
                case ExportSupportKind.XYZ:
                    tX = RigidM; tY = RigidM; tZ = RigidM;
                    rX = RigidR; rY = RigidR; rZ = RigidR;
                    break;

                case ExportSupportKind.XY:
                    tX = RigidM; tY = RigidM; tZ = RigidM;
                    break;

                case ExportSupportKind.Y:
                    tY = RigidM;
                    break;

                case ExportSupportKind.Z:
                    tZ = RigidM;
                    break;
                case ExportSupportKind.LiftOff:
                    // LiftOff is approximated by rigid Y and Z translations.
                    tY = RigidM; tZ = RigidM;
                    break;
            }

            // A positive Kz then replaces the Z translation for every kind, e.g. Kind = Y with Kz
            // = 5000 gives a rigid tY and tZ = 5000; Kz is used without any unit conversion.
            if (support.Kz > 0.0)
                tZ = support.Kz;

            // Kr is applied only for XYZ and only to the rotation about Y, replacing its rigid
            // value; the other rotations stay rigid.
            if (support.Kind == ExportSupportKind.XYZ && support.Kr > 0.0)
                rY = support.Kr;

            // Each direction receives the same value in both of its two constructor slots.
            var fMotions = new global::FemDesign.Releases.Motions(
                tX, tX,
                tY, tY,
                tZ, tZ);

            var fRotations = new global::FemDesign.Releases.Rotations(
                rX, rX,
                rY, rY,
                rZ, rZ);

            var ps = new global::FemDesign.Supports.PointSupport(pl, fMotions, fRotations, id ?? "S");
            // The identifier is also set separately after construction.
            TrySetIdentifier(ps, id);
            return ps;
        }

        // ---------------------------------------------------------------------
        // Calculation
        // ---------------------------------------------------------------------
        static global::FemDesign.Calculate.Analysis CreateAnalysisAnyVersion(
            global::FemDesign.Calculate.Comb comb,
            bool calcCase,
            bool calcComb,
            bool calcFreq,
            global::FemDesign.Calculate.Freq freq,
            bool calcStab,
            global::FemDesign.Calculate.Stability stability)
        {
            // Constructor surface can vary; we handle it best-effort.
            var an = (global::FemDesign.Calculate.Analysis)CreateInstanceBestEffort(
                typeof(global::FemDesign.Calculate.Analysis),
                new object[] { },
                new object[] { comb, calcCase, calcComb },
                new object[] { comb, calcCase, calcComb, null },
                new object[] { comb },
                new object[] { calcCase, calcComb });
            // Argument lists are tried in the given order, starting with the parameterless
            // constructor; this throws only when none fits and no constructor at all can be
            // invoked with placeholders.
            if (an == null)
                throw new InvalidOperationException("Could not create FemDesign.Calculate.Analysis instance (no compatible constructor).");

            // Whichever constructor was used, the settings are then written through public
            // writable properties, so constructor values are set again and properties the Analysis
            // type lacks are skipped silently.
            TrySetProp(an, "Comb", comb);
            TrySetProp(an, "CalcCase", calcCase);
            TrySetProp(an, "CalcComb", calcComb);

            // Freq and Stability are written only when supplied, so a null never clears what the
            // constructor set; the Calc flags are always written.
            if (freq != null) TrySetProp(an, "Freq", freq);
            TrySetProp(an, "CalcFreq", calcFreq);

            if (stability != null) TrySetProp(an, "Stability", stability);
            TrySetProp(an, "CalcStab", calcStab);

            return an;
        }

        static object CreateInstanceBestEffort(Type t, params object[][] preferredArgSets)
        {
            // Prefer known signatures
            for (int i = 0; i < preferredArgSets.Length; i++)
            {
                // A null argument set counts as an empty one and matches a parameterless
                // constructor.
                var args = preferredArgSets[i] ?? new object[0];
                var inst = TryCreateWithCompatibleCtor(t, args);
                if (inst != null) return inst;
            }

            // Fallback: any public instance ctor using default values heuristics
            var ctors = t.GetConstructors();
            if (ctors == null || ctors.Length == 0) return null;

            // Constructors are ordered by descending parameter count, so the one with most
            // parameters is tried first with placeholder values.
            Array.Sort(ctors, (a, b) => b.GetParameters().Length.CompareTo(a.GetParameters().Length));

            foreach (var ctor in ctors)
            {
                var ps = ctor.GetParameters();
                var vals = new object[ps.Length];

                for (int i = 0; i < ps.Length; i++)
                {
                    var pt = ps[i].ParameterType;
                    // Placeholders are false for bool, 0 for int, the first declared value for
                    // enums, and null for everything else, including Comb, Freq and Stability; for
                    // other value-type parameters reflection substitutes the default value for
                    // null.
                    if (pt == typeof(bool)) vals[i] = false;
                    else if (pt == typeof(int)) vals[i] = 0;
                    else if (pt.IsEnum) vals[i] = Enum.GetValues(pt).GetValue(0);

                    // Best-effort heuristics for common type shapes
                    else if (pt == typeof(global::FemDesign.Calculate.Comb)) vals[i] = null;
                    else if (pt == typeof(global::FemDesign.Calculate.Freq)) vals[i] = null;
                    else if (pt == typeof(global::FemDesign.Calculate.Stability)) vals[i] = null;

                    else vals[i] = null;
                }

                // A constructor that throws is skipped and the next, shorter one is tried; null is
                // returned only when all fail.
                try { return ctor.Invoke(vals); } catch { }
            }

            return null;
        }

        static object TryCreateWithCompatibleCtor(Type t, object[] args)
        {
            try
            {
                var ctors = t.GetConstructors();
                foreach (var ctor in ctors)
                {
                    var ps = ctor.GetParameters();
                    // Only constructors with exactly as many parameters as arguments are
                    // candidates.
                    if (ps.Length != args.Length) continue;

                    bool ok = true;
                    for (int i = 0; i < ps.Length; i++)
                    {
                        var pt = ps[i].ParameterType;
                        var a = args[i];
                        // A null argument fits any reference or Nullable<T> parameter but rules
                        // out a plain value type such as bool.
                        if (a == null)
                        {
                            // allow null for reference types or nullable value types
                            if (pt.IsValueType && Nullable.GetUnderlyingType(pt) == null) { ok = false; break; }
                            continue;
                        }
                        // Non-null arguments must already be instances of the parameter type, so a
                        // boxed bool fits bool but an int does not fit double; no conversion is
                        // attempted.
                        if (!pt.IsInstanceOfType(a)) { ok = false; break; }
                    }

                    if (!ok) continue;
                    // The first fitting constructor in reflection order is invoked; because the
                    // try encloses the whole loop, an exception from it ends the search for this
                    // argument set and returns null.
                    return ctor.Invoke(args);
                }
            }
            catch { }
            return null;
        }

        static void TrySetProp(object obj, string propName, object value)
        {
            if (obj == null) return;
            var t = obj.GetType();
            // Only a public property with a setter is written, and the name must match
            // case-sensitively.
            var p = t.GetProperty(propName);
            if (p == null || !p.CanWrite) return;

            try
            {
                if (value == null)
                {
                    // avoid setting non-nullable value type to null
                    if (p.PropertyType.IsValueType && Nullable.GetUnderlyingType(p.PropertyType) == null) return;
                }
                // Any failure, such as a value of the wrong type, leaves the property unchanged.
                p.SetValue(obj, value, null);
            }
            catch { }
        }
    }
}
