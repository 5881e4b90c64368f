using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IxneLia.Common;
using FemDesign;
using FemDesign.GenericClasses;
using FemDesign.Loads;
using FemDesign.Geometry;
using FemDesign.Supports;

// FEM-Design API
using FDCalculate = FemDesign.Calculate;
using FDGeometry = FemDesign.Geometry;
using FDGeneric = FemDesign.GenericClasses;
using FDLoads = FemDesign.Loads;
using FDResults = FemDesign.Results;

namespace IxneLia.FemDesign
{
    public sealed partial class FemDesignExporter : IExporter
    {
        private static FDCalculate.Analysis CreateAnalysis_CombCtor(FDCalculate.Comb comb, bool calcCase, bool calcComb)
        {
            // NOTE: FEM-Design API differs between versions (extra parameters with defaults).
            // We pick the first Analysis ctor whose first 3 params are (Comb, bool, bool),
            // and supply defaults for any optional trailing parameters via reflection.
            if (comb == null) throw new ArgumentNullException(nameof(comb));
            // GetConstructors returns constructors in no guaranteed order. If several match, which
            // one wins depends on reflection order.
            var ctors = typeof(FDCalculate.Analysis).GetConstructors();
            foreach (var c in ctors)
            {
                var ps = c.GetParameters();
                if (ps.Length < 3) continue;
                if (ps[0].ParameterType != typeof(FDCalculate.Comb)) continue;
                if (ps[1].ParameterType != typeof(bool)) continue;
                if (ps[2].ParameterType != typeof(bool)) continue;
                // Additional parameters (if any) are not guaranteed to have defaults.
                // We try to pass "false" for bools where possible; otherwise default(T).
                var args = new object[ps.Length];
                args[0] = comb;
                args[1] = calcCase;
                args[2] = calcComb;
                for (int i = 3; i < ps.Length; i++)
                {
                    var pt = ps[i].ParameterType;
                    if (pt == typeof(bool)) args[i] = false;
                    else if (pt == typeof(int)) args[i] = 0;
                    else if (pt.IsEnum)
                    {
                        // Enum.GetValues is ordered by underlying value, not declaration order. An
                        // enum with no members falls back to its zero value.
                        var vals = Enum.GetValues(pt);
                        args[i] = vals.Length > 0 ? vals.GetValue(0) : Activator.CreateInstance(pt);
                    }
                    else
                    {
                        // Prefer static Default() if exists, else null.
                        var m = pt.GetMethod("Default", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                        if (m != null)
                            args[i] = m.Invoke(null, null);
                        else
                        {
                            // CreateInstance fails for abstract types, interfaces and classes
                            // without a public parameterless constructor; those arguments become
                            // null. Value types always get their default.
                            try { args[i] = Activator.CreateInstance(pt); }
                            catch { args[i] = null; }
                        }
                    }
                }
                // Exceptions from the chosen constructor propagate, and no other candidate is
                // tried.
                return (FDCalculate.Analysis)c.Invoke(args);
            }

            throw new InvalidOperationException("Could not find Analysis(Comb, bool, bool, ...) constructor in this FEM-Design API version.");
        }
        /// <summary>
        /// Same strategy as the Comb variant: first two parameters fixed, trailing ones filled with
        /// false, 0, the lowest enum value, Default() or null.
        /// </summary>
        private static FDCalculate.Analysis CreateAnalysis_FreqCtor(FDCalculate.Freq freq, bool calcFreq)
        {
            // NOTE: FEM-Design API differs between versions (extra parameters with defaults).
            // We pick the first Analysis ctor whose first 2 params are (Freq, bool),
            // and supply defaults for any optional trailing parameters via reflection.
            if (freq == null) throw new ArgumentNullException(nameof(freq));
            var ctors = typeof(FDCalculate.Analysis).GetConstructors();
            foreach (var c in ctors)
            {
                var ps = c.GetParameters();
                if (ps.Length < 2) continue;
                if (ps[0].ParameterType != typeof(FDCalculate.Freq)) continue;
                if (ps[1].ParameterType != typeof(bool)) continue;

                var args = new object[ps.Length];
                args[0] = freq;
                args[1] = calcFreq;
                for (int i = 2; i < ps.Length; i++)
                {
                    var pt = ps[i].ParameterType;
                    if (pt == typeof(bool)) args[i] = false;
                    else if (pt == typeof(int)) args[i] = 0;
                    else if (pt.IsEnum)
                    {
                        var vals = Enum.GetValues(pt);
                        args[i] = vals.Length > 0 ? vals.GetValue(0) : Activator.CreateInstance(pt);
                    }
                    else
                    {
                        var m = pt.GetMethod("Default", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                        if (m != null)
                            args[i] = m.Invoke(null, null);
                        else
                        {
                            try { args[i] = Activator.CreateInstance(pt); }
                            catch { args[i] = null; }
                        }
                    }
                }
                return (FDCalculate.Analysis)c.Invoke(args);
            }

            throw new InvalidOperationException("Could not find Analysis(Freq, bool, ...) constructor in this FEM-Design API version.");
        }

        /// <summary>
        /// Same strategy as the Freq variant, keyed on (Stability, bool).
        /// </summary>
        private static FDCalculate.Analysis CreateAnalysis_StabilityCtor(FDCalculate.Stability stability, bool calcStab)
        {
            // NOTE: FEM-Design API differs between versions (extra parameters with defaults).
            // We pick the first Analysis ctor whose first 2 params are (Stability, bool),
            // and supply defaults for any optional trailing parameters via reflection.
            if (stability == null) throw new ArgumentNullException(nameof(stability));
            var ctors = typeof(FDCalculate.Analysis).GetConstructors();
            foreach (var c in ctors)
            {
                var ps = c.GetParameters();
                if (ps.Length < 2) continue;
                if (ps[0].ParameterType != typeof(FDCalculate.Stability)) continue;
                if (ps[1].ParameterType != typeof(bool)) continue;

                var args = new object[ps.Length];
                args[0] = stability;
                args[1] = calcStab;
                for (int i = 2; i < ps.Length; i++)
                {
                    var pt = ps[i].ParameterType;
                    if (pt == typeof(bool)) args[i] = false;
                    else if (pt == typeof(int)) args[i] = 0;
                    else if (pt.IsEnum)
                    {
                        var vals = Enum.GetValues(pt);
                        args[i] = vals.Length > 0 ? vals.GetValue(0) : Activator.CreateInstance(pt);
                    }
                    else
                    {
                        var m = pt.GetMethod("Default", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                        if (m != null)
                            args[i] = m.Invoke(null, null);
                        else
                        {
                            try { args[i] = Activator.CreateInstance(pt); }
                            catch { args[i] = null; }
                        }
                    }
                }
                return (FDCalculate.Analysis)c.Invoke(args);
            }

            throw new InvalidOperationException("Could not find Analysis(Stability, bool, ...) constructor in this FEM-Design API version.");
        }

        private static FDCalculate.Analysis CreateAnalysisLoadCasesOnly()
        {
            // FEM-Design API differs between versions: some have Analysis(bool),
            // others have Analysis(bool loadCases, bool loadCombinations, bool freqs, bool stab, ...)
            // with additional parameters (int/enums). We'll handle the common case of Analysis(bool, ...)
            // by filling unspecified parameters with defaults.

            var ctors = typeof(FDCalculate.Analysis).GetConstructors();
            // 1) Prefer explicit Analysis(bool) constructor if it exists.
            foreach (var c in ctors)
            {
                var ps = c.GetParameters();
                // A single-bool constructor is called with true and wins over any multi-parameter
                // form.
                if (ps.Length == 1 && ps[0].ParameterType == typeof(bool))
                    return (FDCalculate.Analysis)c.Invoke(new object[] { true });
            }

            // 2) Fall back to the constructor that starts with bool flags (e.g., Analysis(bool, bool, bool, bool, ...)).
            foreach (var c in ctors)
            {
                var ps = c.GetParameters();
                if (ps.Length < 1) continue;
                // Any constructor with at least one bool qualifies, even if the bool isn't first,
                // so the loop may reach constructors shaped for other analysis kinds. The
                // try/catch on the invoke lets those fall through.
                if (!ps.Any(p => p.ParameterType == typeof(bool))) continue;

                var args = new object[ps.Length];

                // Mark "load cases" flag = true; all other knownbool/int/enum parameters get sensible defaults.
                int firstBoolIndex = 0;
                for (int i = 0; i < ps.Length; i++)
                {
                    var pt = ps[i].ParameterType;
                    if (pt == typeof(bool))
                    {
                        // Only the first bool parameter, wherever it sits in the list, gets true;
                        // every later bool gets false. For Analysis(bool, bool, bool, bool) that
                        // yields (true, false, false, false).
                        args[i] = (firstBoolIndex == 0); // first bool = load cases
                        firstBoolIndex++;
                        continue;
                    }
                    if (pt == typeof(int))
                    {
                        args[i] = 0;
                        continue;
                    }
                    if (pt.IsEnum)
                    {
                        var vals = Enum.GetValues(pt);
                        args[i] = vals.Length > 0 ? vals.GetValue(0) : Activator.CreateInstance(pt);
                        continue;
                    }

                    // Unknown types: try to use a static Default() if it exists, else null.
                    var m = pt.GetMethod("Default", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (m != null)
                        args[i] = m.Invoke(null, null);
                    else
                    {
                        try { args[i] = Activator.CreateInstance(pt); }
                        catch { args[i] = null; }
                    }
                }

                // Unlike the Comb/Freq/Stability helpers, a throwing constructor here does not
                // abort: any exception moves on to the next candidate.
                try { return (FDCalculate.Analysis)c.Invoke(args); }
                catch { /* try next ctor */ }
            }

            throw new InvalidOperationException("Could not create FemDesign.Calculate.Analysis for load cases only (API ctor mismatch).");
        }

        private static List<FDResults.NodalDisplacement> TryGetResultsNodalDisplacement(FemDesignConnection conn, FDResults.UnitResults units)
        {
            // API difference: some versions require non-null UnitResults.
            // First try with UnitResults, then fall back to null if needed.
            try
            {
                // Both failures are swallowed, so an empty list can mean either "no results" or
                // "both calls threw".
                return conn.GetResults<FDResults.NodalDisplacement>(units, null, null);
            }
            catch
            {
                try
                {
                    return conn.GetResults<FDResults.NodalDisplacement>(null, null, null);
                }
                catch
                {
                    return new List<FDResults.NodalDisplacement>();
                }
            }
        }

        private static LoadCombination CreateLoadCombination(string name, LoadCombType type, List<Tuple<LoadCase, double>> items)
        {
            // Different FEM-Design API versions provide different LoadCombination constructors.
            // We try the most common options via reflection.
            var ctors = typeof(LoadCombination).GetConstructors();

            // 0) Preferred: (string, LoadCombType, (LoadCase,double)[]) so FEM-Design API creates a valid combination-case list.
            var tupleArray = (items != null) ? items.ToArray() : new Tuple<LoadCase, double>[0];

            // Preference order: Tuple array, then ValueTuple array, then (name, type). The last
            // form receives no items at all, so the case/factor pairs are not applied to the
            // combination by this method.
            foreach (var c in ctors)
            {
                var ps = c.GetParameters();
                if (ps.Length != 3) continue;
                if (ps[0].ParameterType != typeof(string)) continue;
                if (ps[1].ParameterType != typeof(LoadCombType)) continue;
                if (!ps[2].ParameterType.IsArray) continue;
                if (ps[2].ParameterType.GetElementType() != typeof(Tuple<LoadCase, double>)) continue;
                return (LoadCombination)c.Invoke(new object[] { name, type, tupleArray });
            }

            // 0b) Alternative: same signature but with ValueTuple<LoadCase,double> in newer APIs
            foreach (var c in ctors)
            {
                var ps = c.GetParameters();
                if (ps.Length != 3) continue;
                if (ps[0].ParameterType != typeof(string)) continue;
                if (ps[1].ParameterType != typeof(LoadCombType)) continue;
                if (!ps[2].ParameterType.IsArray) continue;

                var elemType = ps[2].ParameterType.GetElementType();
                if (elemType == null) continue;
                if (!elemType.IsValueType) continue;
                // ValueTuple<LoadCase,double> is matched by name rather than by typeof. Each
                // element is rebuilt from Item1/Item2 of the Tuple in the same order.
                if (!(elemType.FullName?.StartsWith("System.ValueTuple`2", StringComparison.Ordinal) ?? false)) continue;

                // Build array of the ValueTuple type
                var arr = Array.CreateInstance(elemType, tupleArray.Length);
                for (int i = 0; i < tupleArray.Length; i++)
                {
                    var vt = Activator.CreateInstance(elemType, new object[] { tupleArray[i].Item1, tupleArray[i].Item2 });
                    arr.SetValue(vt, i);
                }

                return (LoadCombination)c.Invoke(new object[] { name, type, arr });
            }

            // 1) Fallback: (string name, LoadCombType type)
            foreach (var c in ctors)
            {
                var ps = c.GetParameters();
                if (ps.Length != 2) continue;
                if (ps[0].ParameterType != typeof(string)) continue;
                if (ps[1].ParameterType != typeof(LoadCombType)) continue;
                return (LoadCombination)c.Invoke(new object[] { name, type });
            }

            throw new InvalidOperationException("Could not construct FD.Loads.LoadCombination (unexpected API version).");
        }

        /// <summary>
        /// Requires at least two nodes. Hinges are added only when both end nodes resolve through
        /// nodeById; otherwise nothing is added.
        /// </summary>
        private static void TryAutoAddEndHinges(List<IStructureElement> elements, ExportModel model, Dictionary<string, ExportNode> nodeById)
        {
            // Optional: add hinged support points at the first and last node of the model.
            // This keeps model solvable even if user modeled unsupported structure.
            if (model == null || model.Nodes == null || model.Nodes.Count < 2) return;

            // Deterministic pick: first and last node with an Id, in list order
            ExportNode a = null, b = null;
            // a is the first node with a non-blank Id and b the last; when only one node has an
            // Id, a and b are the same node and both hinges share its point.
            foreach (var nn in model.Nodes)
            {
                if (nn == null) continue;
                if (string.IsNullOrWhiteSpace(nn.Id)) continue;
                if (a == null) a = nn;
                b = nn;
            }
            if (a == null || b == null) return;

            ExportNode ea, eb;
            if (!nodeById.TryGetValue(a.Id, out ea)) return;
            if (!nodeById.TryGetValue(b.Id, out eb)) return;

            // Add hinges as per-node supports
            elements.Add(PointSupport.Hinged(new FDGeometry.Point3d(ea.X, ea.Y, ea.Z), "AutoHinged_Start"));
            elements.Add(PointSupport.Hinged(new FDGeometry.Point3d(eb.X, eb.Y, eb.Z), "AutoHinged_End"));
        }

        private static List<ILoadElement> BuildLoads(
            ExportModel model,
            List<LoadCase> fdLoadCases,
            Dictionary<string, FDGeometry.LineEdge> barEdgeById)
        {
            var list = new List<ILoadElement>();
            // Any missing input (loads, load cases or bar edges) yields an empty list rather than
            // an exception.
            if (model == null || model.Loads == null) return list;
            if (fdLoadCases == null || fdLoadCases.Count == 0) return list;
            if (barEdgeById == null || barEdgeById.Count == 0) return list;

            int loadIndex = 1;

            foreach (var ld in model.Loads)
            {
                if (ld == null) continue;
                if (string.IsNullOrWhiteSpace(ld.LoadCaseName)) continue;
                if (string.IsNullOrWhiteSpace(ld.BarId)) continue;

                // Case names match ignoring case; with duplicate names the first case in the list
                // wins. Loads naming an unknown case are skipped.
                var fdCase = fdLoadCases.FirstOrDefault(c => string.Equals(c.Name, ld.LoadCaseName, StringComparison.OrdinalIgnoreCase));
                if (fdCase == null) continue;

                FDGeometry.LineEdge edge;
                // Loads whose bar Id has no edge, or maps to a null edge, are skipped without a
                // message.
                if (!barEdgeById.TryGetValue(ld.BarId, out edge)) continue;
                if (edge == null) continue;

                // The counter advances only for loads that passed the filters above, including
                // ones later dropped by the zero-length check. So the numbers can have gaps, e.g.
                // L1_DL_B3, L3_LL_B5.
                string logText = $"L{(loadIndex++)}_{ld.LoadCaseName}_{ld.BarId}";

                if (ld.Type == ExportLoadType.PointForce)
                {
                    // Position uses X0 (0..Length0)
                    var pt = PointOnEdge(edge, ld.X0);
                    var vec = new FDGeometry.Vector3d(ld.Fx, ld.Fy, ld.Fz);
                    var pl = PointLoad.Force(pt, vec, fdCase, "");
                    TrySetIdentifier(pl, logText);
                    list.Add(pl);
                }
                else if (ld.Type == ExportLoadType.UniformForce || ld.Type == ExportLoadType.LinearForce)
                {
                    // Domain along edge uses X0..X1
                    double x0 = ld.X0;
                    double x1 = ld.X1;
                    // Reversed ranges are normalized so the sub-edge always runs from the smaller
                    // to the larger position.
                    if (x1 < x0)
                    {
                        var tmp = x0; x0 = x1; x1 = tmp;
                    }

                    var p0 = PointOnEdge(edge, x0);
                    var p1 = PointOnEdge(edge, x1);

                    // Ensure non-zero length edge
                    if ((p1 - p0).Length() <= 1e-9) continue;

                    var subEdge = new FDGeometry.LineEdge(p0, p1);

                    if (ld.Type == ExportLoadType.UniformForce)
                    {
                        var v0 = new FDGeometry.Vector3d(ld.Qx0, ld.Qy0, ld.Qz0);
                        // Uniform loads reuse the start intensity at both ends; Qx1/Qy1/Qz1 are
                        // ignored.
                        var v1 = v0; // uniform -> same vector for both ends

                        var ll = LineLoad.VariableForce(subEdge, v0, v1, fdCase, "", true);
                        TrySetIdentifier(ll, logText);
                        list.Add(ll);
                    }
                    else // LinearForce
                    {
                        var v0 = new FDGeometry.Vector3d(ld.Qx0, ld.Qy0, ld.Qz0);
                        var v1 = new FDGeometry.Vector3d(ld.Qx1, ld.Qy1, ld.Qz1);
                        // x0 and x1 were swapped above when X1 < X0, so the intensities are
                        // swapped too, keeping each one at its original position. Example: X0=3,
                        // X1=1, Qz0=-5, Qz1=-2 gives a sub-edge from 1 to 3 with -2 at 1 and -5 at
                        // 3.
                        if (ld.X1 < ld.X0) { var tv = v0; v0 = v1; v1 = tv; }

                        var ll = LineLoad.VariableForce(subEdge, v0, v1, fdCase, "", true);
                        TrySetIdentifier(ll, logText);
                        list.Add(ll);
                    }
                }
            }

            return list;
        }
    }
}
