/*
 * Writes an in-memory structural model into an ETABS SapModel that the caller already holds,
 * through the ETABSv1 API. The public static ExportIntoSapModel runs a fixed sequence: custom
 * Section Designer sections, points, frames with their sections and materials, restraints and
 * springs, load patterns, frame loads, combinations, and a final view refresh. Created points and
 * frames are kept in name-keyed dictionaries, so later steps use the names ETABS actually
 * returned. Most ETABS calls are wrapped so that a failure skips one item or falls back to name
 * variants, library import, parametric shapes, a default section or reflection over overloads.
 * Degraded results are reported as warnings on the options object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using IxneLia.Common;

namespace IxneLia.Etabs
{
    /// <summary>
    /// Implements IExporter only nominally; the working entry point is the static
    /// ExportIntoSapModel, which needs a SapModel supplied by the caller.
    /// </summary>
    public sealed class EtabsExporter : IExporter
    {
        // -------------------------
        // Fallback
        // -------------------------
        private const string FallbackFrameSectionName = "HEA140";

        public string Target => "Etabs";

        /// <summary>
        /// Pairs the name ETABS returned for a point with the coordinates sent to it, including the
        /// Z shift, so frames and supports refer to the point that was really created.
        /// </summary>
        private sealed class NodeInfo
        {
            public readonly string Name;
            public readonly double X, Y, Z;

            public NodeInfo(string name, double x, double y, double z)
            {
                Name = name;
                X = x;
                Y = y;
                Z = z;
            }
        }

        private sealed class FrameInfo
        {
            public readonly string FrameName;
            public readonly NodeInfo I;
            public readonly NodeInfo J;
            public readonly double Length;

            public FrameInfo(string frameName, NodeInfo i, NodeInfo j)
            {
                FrameName = frameName;
                I = i;
                J = j;

                double dx = j.X - i.X;
                double dy = j.Y - i.Y;
                double dz = j.Z - i.Z;
                Length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
        }

        /// <summary>
        /// Checks that model is non-null and that options is an EtabsExportOptions, then throws
        /// InvalidOperationException in every case. Wrong arguments therefore surface as argument
        /// exceptions before that.
        /// </summary>
        public void Export(ExportModel model, ExportOptions options)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            if (!(options is EtabsExportOptions))
                throw new ArgumentException("EtabsExporter requires EtabsExportOptions.", nameof(options));

            // IMPORTANT:
            // Export must use the ETABS SapModel owned by EtabsSimpleRunner.
            // Do not try to own ETABS lifecycle here.
            throw new InvalidOperationException(
                "EtabsExporter.Export(...) no longer starts/attaches ETABS or creates NewBlank. " +
                "Use EtabsSimpleRunner.ExportModel(model, opt) which owns the ETABS SapModel.");
        }

        /// <summary>
        /// Switches ETABS present units to kN, metres and Celsius. A nonzero return throws, so no
        /// later numeric call runs in an unknown unit system.
        /// </summary>
        private static void SetPresentUnitsMmSafe(ETABSv1.cSapModel sapModel)
        {
            int ret = sapModel.SetPresentUnits_2(
                ETABSv1.eForce.kN,
                ETABSv1.eLength.m,
                ETABSv1.eTemperature.C);

            if (ret != 0)
                throw new InvalidOperationException("SetPresentUnits_2(kN,mm,C) failed. ret=" + ret);
        }

        /// <summary>
        /// IsValid is false when reading the units failed, and RestorePresentUnitsSafe then does
        /// nothing.
        /// </summary>
        private struct PresentUnitsSnapshot
        {
            public ETABSv1.eForce Force;
            public ETABSv1.eLength Length;
            public ETABSv1.eTemperature Temp;
            public bool IsValid;
        }

        /// <summary>
        /// Reads the present units into ref locals, whose initial values exist only because ref
        /// requires them. A nonzero return or any exception leaves the default snapshot with
        /// IsValid false.
        /// </summary>
        private static PresentUnitsSnapshot GetPresentUnitsSafe(ETABSv1.cSapModel sapModel)
        {
            var snap = new PresentUnitsSnapshot();
            try
            {
                ETABSv1.eForce f = ETABSv1.eForce.kN;
                ETABSv1.eLength g = ETABSv1.eLength.mm;
                ETABSv1.eTemperature t = ETABSv1.eTemperature.C;
                int ret = sapModel.GetPresentUnits_2(ref f, ref g, ref t);
                if (ret == 0)
                {
                    snap.Force = f;
                    snap.Length = g;
                    snap.Temp = t;
                    snap.IsValid = true;
                }
            }
            catch { }
            return snap;
        }

        /// <summary>
        /// Best effort: the SetPresentUnits_2 return code is ignored and exceptions are swallowed.
        /// </summary>
        private static void RestorePresentUnitsSafe(ETABSv1.cSapModel sapModel, PresentUnitsSnapshot snap)
        {
            if (!snap.IsValid) return;
            try { sapModel.SetPresentUnits_2(snap.Force, snap.Length, snap.Temp); }
            catch { }
        }

        // ---------------------------------------------------------
        // STATIC ENTRYPOINT: ExportIntoSapModel
        // ---------------------------------------------------------
        public static void ExportIntoSapModel(
            ETABSv1.cSapModel sap,
            ExportModel model,
            EtabsExportOptions opt)
        {
            // All three arguments are required, and nothing is written to ETABS before these
            // checks pass.
            if (sap == null) throw new ArgumentNullException(nameof(sap));
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (opt == null) throw new ArgumentNullException(nameof(opt));

            // Both cultures are switched to invariant for the whole export and restored in
            // finally. Any number formatting done during the export then uses '.' decimals, and
            // the caller's culture comes back even if an exception escapes.
            var oldCulture = CultureInfo.CurrentCulture;
            var oldUiCulture = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;

            try
            {
                // ETABS unit context for all numeric SDK calls.
                SetPresentUnitsMmSafe(sap);

                // The snapshot is taken right after the units were set. The restore below
                // therefore brings back kN, m and C if the section builder changed the present
                // units.
                var unitsSnap = GetPresentUnitsSafe(sap);

                // 1) Custom Section Designer sections (batch)
                var customSqRequests = BuildCustomSectionRequests(model, opt, sap);
                // Custom sections are built before any frame exists, so AssignSectionNameOnly can
                // later find them by name.
                if (customSqRequests.Count > 0)
                {
                    EtabsSdSectionBuilder.CreateCustomSectionsBatch(sap, customSqRequests);
                }

                RestorePresentUnitsSafe(sap, unitsSnap);

                // 2) Nodes + Frames
                var nodeByName = new Dictionary<string, NodeInfo>(StringComparer.OrdinalIgnoreCase);
                // Node ids are trimmed and matched case-insensitively. A later node with the same
                // id overwrites the earlier dictionary entry, although both points were sent to
                // ETABS.
                if (model.Nodes != null)
                {
                    foreach (var n in model.Nodes)
                    {
                        if (n == null) continue;
                        if (string.IsNullOrWhiteSpace(n.Id)) continue;

                        string pName = n.Id.Trim();
                        string created = pName;

                        double x = n.X;
                        double y = n.Y;
                        // Each point is placed 3.0 above the model Z, in the current length unit.
                        // NodeInfo stores the shifted value, so frame lengths are unaffected.
                        double z = n.Z + 3.0;

                        // pName is passed as the requested user name, and the assigned name comes
                        // back in created. After an exception the same call is repeated, then
                        // tried with an empty user name so ETABS picks one. If every attempt
                        // throws, the id itself is kept as the name. Nonzero return codes are not
                        // checked.
                        try
                        {
                            sap.PointObj.AddCartesian(x, y, z, ref created, pName);
                        }
                        catch
                        {
                            try { sap.PointObj.AddCartesian(x, y, z, ref created, pName); }
                            catch { try { sap.PointObj.AddCartesian(x, y, z, ref created, ""); } catch { created = pName; } }
                        }

                        // Frames and supports use the stored name, which is what ETABS returned
                        // and may differ from the id.
                        nodeByName[pName] = new NodeInfo(created, x, y, z);
                    }
                }

                // Keyed by the trimmed bar id rather than the ETABS name, because loads refer to
                // bars by id.
                var frameByBarId = new Dictionary<string, FrameInfo>(StringComparer.OrdinalIgnoreCase);
                if (model.Bars != null)
                {
                    foreach (var b in model.Bars)
                    {
                        if (b == null) continue;
                        if (string.IsNullOrWhiteSpace(b.Id)) continue;
                        // Bars without an id, or without both end ids, are skipped. So are bars
                        // whose end nodes were not registered above, and any loads on such bars
                        // are dropped later.
                        if (string.IsNullOrWhiteSpace(b.StartNodeId) || string.IsNullOrWhiteSpace(b.EndNodeId)) continue;

                        string fIdWant = b.Id.Trim();

                        if (!nodeByName.TryGetValue(b.StartNodeId.Trim(), out var ni)) continue;
                        if (!nodeByName.TryGetValue(b.EndNodeId.Trim(), out var nj)) continue;

                        string frameName = fIdWant;
                        int ret = -1;

                        // Every frame is first created with the constant fallback section, and the
                        // real section is assigned afterwards. frameName carries the requested
                        // name in and the created name out.
                        try { ret = sap.FrameObj.AddByPoint(ni.Name, nj.Name, ref frameName, FallbackFrameSectionName, frameName); }
                        catch { ret = -1; }

                        // A nonzero result, an exception or an empty returned name drops the bar,
                        // so it never enters frameByBarId.
                        if (ret != 0 || string.IsNullOrWhiteSpace(frameName))
                            continue;

                        // Materials are normalized and defaulted to S355 exactly as in
                        // BuildCustomSectionRequests, so both paths create and reference the same
                        // material name.
                        string mat = NormalizeMaterialName(b.MaterialName);
                        if (string.IsNullOrWhiteSpace(mat)) mat = "S355";

                        // Runs only when EnsureMaterialsExist is set.
                        if (opt.EnsureMaterialsExist)
                            EnsureMaterialExists(sap, mat, b.MaterialKindText, opt);

                        // Replaces the creation-time section with the requested one, or assigns a
                        // fallback section and adds a warning.
                        AssignSectionNameOnly(sap, frameName, b.Section, mat, opt);
                        frameByBarId[fIdWant] = new FrameInfo(frameName, ni, nj);
                    }
                }

                // 3) Supports (restraint + opcionálisan elastic spring)
                if (opt.CreateSupports && model.Supports != null)
                {
                    // Supports refer to nodes by trimmed id; an unknown id is skipped without a
                    // warning.
                    foreach (var s in model.Supports)
                    {
                        if (s == null) continue;
                        if (string.IsNullOrWhiteSpace(s.NodeId)) continue;

                        if (!nodeByName.TryGetValue(s.NodeId.Trim(), out var ni)) continue;

                        // Elastic DOFs may already be released in this array, so the spring set
                        // below is the only stiffness left on them.
                        bool[] restraint = MapRestraint(s);
                        // On an exception SetRestraint is tried once more; its return code is not
                        // checked.
                        try { sap.PointObj.SetRestraint(ni.Name, ref restraint, ETABSv1.eItemType.Objects); }
                        catch
                        {
                            try { sap.PointObj.SetRestraint(ni.Name, ref restraint, ETABSv1.eItemType.Objects); }
                            catch { }
                        }

                        // A spring is set only for an elastic support with positive Kz, or a
                        // FullFixed elastic support with positive Kr. These are the same
                        // conditions under which MapRestraint released a DOF.
                        if (HasAnyElasticSpring(s))
                        {
                            double[] spring = BuildEtabsSpringVector(s); // [0..5]
                            TrySetPointSpring(sap.PointObj, ni.Name, spring);
                        }
                    }
                }

                // 4) Load patterns
                if (opt.CreateLoadPatterns && model.LoadCases != null)
                {
                    foreach (var lc in model.LoadCases)
                    {
                        if (lc == null) continue;
                        if (string.IsNullOrWhiteSpace(lc.Name)) continue;

                        // Dead and Live map directly; every other case type becomes Other.
                        var t = MapLoadPatternTypeEnum(lc.Type);

                        // The pattern is added with a self-weight multiplier of 0. Any exception
                        // is ignored, and loads on this pattern are still attempted.
                        TryIgnore(() => { sap.LoadPatterns.Add(lc.Name.Trim(), t, 0.0, true); });
                    }
                }

                // 5) Loads -> FrameObj.SetLoadPoint / SetLoadDistributed
                if (opt.CreateLoads && model.Loads != null)
                {
                    // Loads are applied in the Global system; the retries below spell the same
                    // name literally.
                    string coordSys = "Global";

                    foreach (var L in model.Loads)
                    {
                        if (L == null) continue;
                        if (string.IsNullOrWhiteSpace(L.LoadCaseName)) continue;
                        if (string.IsNullOrWhiteSpace(L.BarId)) continue;

                        // A load reaches ETABS only if its bar produced a frame; loads on skipped
                        // bars are dropped without a warning.
                        if (!frameByBarId.TryGetValue(L.BarId.Trim(), out var fi)) continue;

                        string frameName = fi.FrameName;
                        string pat = L.LoadCaseName.Trim();

                        double len = fi.Length;
                        // A frame shorter than 1e-9 gets length 1.0, so absolute positions are
                        // used unchanged as relative ones before clamping.
                        if (len < 1e-9) len = 1.0;

                        // Example: on a 5 m frame with absolute positions X0=1 and X1=4, r0=0.2
                        // and r1=0.8. A position beyond the frame, such as X1=6, clamps to 1.
                        double r0 = ToRelative(L.X0, len, opt.LoadsAreRelative);
                        double r1 = ToRelative(L.X1, len, opt.LoadsAreRelative);
                        r0 = Clamp01(r0);
                        r1 = Clamp01(r1);
                        if (r1 < r0 && L.Type != ExportLoadType.Force) // a point force stands at X0; X1 is not its
                        {
                            var tmp = r0;
                            r0 = r1;
                            r1 = tmp;
                        }

                        if (L.Type == ExportLoadType.Force)
                        {
                            // The single dominant force component picks the direction and value;
                            // other components are discarded.
                            ResolvePointForceToEtabs(L, out int dir, out double val);

                            // point load: relative distance 0..1, first without replace
                            int r = Try0(() => sap.FrameObj.SetLoadPoint(
                                frameName, pat, 1, dir, r0, val, coordSys, true, false, ETABSv1.eItemType.Objects));

                            // The first call passes false for Replace, so loads accumulate on this
                            // frame and pattern. Only if it returns nonzero or throws is it
                            // repeated once with Replace true. The value 1 selects a force rather
                            // than a moment.
                            if (r != 0)
                            {
                                TryIgnore(() =>
                                {
                                    sap.FrameObj.SetLoadPoint(
                                        frameName, pat, 1, dir, r0, val, "Global", true, true, ETABSv1.eItemType.Objects);
                                });
                            }
                        }
                        else if (L.Type == ExportLoadType.LineForce)
                        {
                            // Only the start intensities Qx0, Qy0 and Qz0 are used. Val1 and Val2
                            // are equal, so the load is uniform from r0 to r1.
                            ResolveLineForceToEtabs(L.Qx0, L.Qy0, L.Qz0, out int dir, out double v);

                            // uniform: Val1 = Val2 = v
                            int r = Try0(() => sap.FrameObj.SetLoadDistributed(
                                frameName, pat, 1, dir, r0, r1, v, v, coordSys, true, false, ETABSv1.eItemType.Objects));

                            if (r != 0)
                            {
                                TryIgnore(() =>
                                {
                                    sap.FrameObj.SetLoadDistributed(
                                        frameName, pat, 1, dir, r0, r1, v, v, "Global", true, true, ETABSv1.eItemType.Objects);
                                });
                            }
                        }
                        else if (L.Type == ExportLoadType.LineForceVariable)
                        {
                            ResolveLineForceVariableToEtabs(L, out int dir, out double v0, out double v1);
                            // The end values are swapped when the raw X1 is less than X0, matching
                            // the r0/r1 swap above. Example: X0=4, X1=1, Qz0=-2, Qz1=-6 give the
                            // value 6 at position 1 and the value 2 at position 4.
                            if (L.X1 < L.X0) { double tv = v0; v0 = v1; v1 = tv; }

                            // Val1 = A pont, Val2 = B pont erőértéke
                            int r = Try0(() => sap.FrameObj.SetLoadDistributed(
                                frameName, pat, 1, dir, r0, r1, v0, v1, coordSys, true, false, ETABSv1.eItemType.Objects));

                            if (r != 0)
                            {
                                TryIgnore(() =>
                                {
                                    sap.FrameObj.SetLoadDistributed(
                                        frameName, pat, 1, dir, r0, r1, v0, v1, "Global", true, true, ETABSv1.eItemType.Objects);
                                });
                            }
                        }
                    }
                }

                // 6) Combinations
                if (opt.CreateCombinations && model.Combinations != null)
                {
                    foreach (var cmb in model.Combinations)
                    {
                        if (cmb == null) continue;
                        if (string.IsNullOrWhiteSpace(cmb.Name)) continue;

                        string combo = cmb.Name.Trim();

                        // Combo type 0 is passed. The result is ignored, so SetCaseList is still
                        // attempted for every item even if Add failed.
                        Try0(() => sap.RespCombo.Add(combo, 0));

                        if (cmb.Items == null) continue;

                        foreach (var it in cmb.Items)
                        {
                            if (it == null) continue;
                            if (string.IsNullOrWhiteSpace(it.LoadCaseName)) continue;

                            string c = it.LoadCaseName.Trim();
                            // Each item is added as a load case, using its trimmed name and its
                            // own factor. Failures are ignored item by item.
                            ETABSv1.eCNameType t = ETABSv1.eCNameType.LoadCase;
                            TryIgnore(() =>
                            {
                                sap.RespCombo.SetCaseList(combo, ref t, c, it.Factor);
                            });
                        }
                    }
                }

                // Best effort; a failing refresh does not affect the exported model.
                Try0(() => sap.View.RefreshView(0, true));
            }
            finally
            {
                // Runs on success and on failure, so the thread's cultures never stay invariant
                // after the call.
                CultureInfo.CurrentCulture = oldCulture;
                CultureInfo.CurrentUICulture = oldUiCulture;
            }
        }

        /// <summary>
        /// Queues one request for each distinct custom section name, compared case-insensitively,
        /// among HSQ and HATT bars. Other custom types and null parameter blocks are not queued.
        /// Unnamed sections default to HSQ_CUSTOM or HATT_CUSTOM, so all unnamed sections of one
        /// kind share a single request built from the first such bar. The bar's material is also
        /// ensured here, before the section builder uses it.
        /// </summary>
        private static List<EtabsSdSectionBuilder.CustomSectionRequest> BuildCustomSectionRequests(
            ExportModel model,
            EtabsExportOptions opt,
            ETABSv1.cSapModel sap)
        {
            var result = new List<EtabsSdSectionBuilder.CustomSectionRequest>();
            if (model == null || model.Bars == null) return result;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var b in model.Bars)
            {
                if (b == null) continue;
                var sec = b.Section;
                if (sec == null) continue;

                if (!sec.IsCustom) continue;
                if (sec.CustomType == CustomSectionType.None) continue;

                string mat = NormalizeMaterialName(b.MaterialName);
                if (string.IsNullOrWhiteSpace(mat)) mat = "S355";

                if (opt.EnsureMaterialsExist)
                    EnsureMaterialExists(sap, mat, b.MaterialKindText, opt);

                // The plates are built from the section parameters. The request's material is the
                // normalized bar material, so it matches the material created just above.
                if (sec.CustomType == CustomSectionType.HSQ && sec.Hsq != null)
                {
                    string name = (sec.Hsq.Name ?? "").Trim();
                    if (name.Length == 0) name = "HSQ_CUSTOM";

                    if (!seen.Add(name)) continue; // már gyártásra került ebben a futásban

                    result.Add(new EtabsSdSectionBuilder.CustomSectionRequest
                    {
                        SectionName = name,
                        MaterialName = mat,
                        Plates = EtabsSdSectionBuilder.BuildPlatesFromHsqParams(sec.Hsq)
                    });
                }
                else if (sec.CustomType == CustomSectionType.HATT && sec.Hatt != null)
                {
                    string name = (sec.Hatt.Name ?? "").Trim();
                    if (name.Length == 0) name = "HATT_CUSTOM";

                    if (!seen.Add(name)) continue;

                    result.Add(new EtabsSdSectionBuilder.CustomSectionRequest
                    {
                        SectionName = name,
                        MaterialName = mat,
                        Plates = EtabsSdSectionBuilder.BuildPlatesFromHattParams(sec.Hatt)
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Chooses the section for an already created frame. Custom names are derived exactly as in
        /// BuildCustomSectionRequests, so the section built earlier is found. Standard sections try
        /// name variants, plus a library import when EnsureSectionsExist is set, and then a
        /// parametric circle or rectangle. A null section, an unsupported custom type or a final
        /// failure ends in AssignFallbackSection with a warning.
        /// </summary>
        private static void AssignSectionNameOnly(ETABSv1.cSapModel sap, string frameName, ExportSection sec, string mat, EtabsExportOptions opt)
        {
            if (sap == null) return;
            if (string.IsNullOrWhiteSpace(frameName)) return;

            if (sec == null)
            {
                AssignFallbackSection(sap, frameName, "<missing>", mat, "FemBeam export section was null.", opt);
                return;
            }

            if (sec.IsCustom && sec.CustomType != CustomSectionType.None)
            {
                string customName = null;
                if (sec.CustomType == CustomSectionType.HSQ && sec.Hsq != null)
                {
                    customName = (sec.Hsq.Name ?? string.Empty).Trim();
                    if (customName.Length == 0) customName = "HSQ_CUSTOM";
                }
                else if (sec.CustomType == CustomSectionType.HATT && sec.Hatt != null)
                {
                    customName = (sec.Hatt.Name ?? string.Empty).Trim();
                    if (customName.Length == 0) customName = "HATT_CUSTOM";
                }
                else
                {
                    AssignFallbackSection(sap, frameName, sec.CustomType.ToString(), mat,
                        "ETABS export does not yet support this custom section type.", opt);
                    return;
                }

                // Custom sections are never imported or made parametric; only name variants of the
                // section built earlier are tried.
                bool okCustom = TryAssignSectionWithEtabsXStarFallback(sap, frameName, customName);
                if (!okCustom)
                    AssignFallbackSection(sap, frameName, customName, mat,
                        "ETABS created no assignable Section Designer property for the custom section.", opt);

                return;
            }

            // StandardFullName is used only when StandardName is blank after trimming.
            string name = (sec.StandardName ?? string.Empty).Trim();
            if (name.Length == 0) name = (sec.StandardFullName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                AssignFallbackSection(sap, frameName, "<empty>", mat, "Section name was empty.", opt);
                return;
            }

            // Empty when no library path is configured or the file does not exist; importing is
            // then skipped.
            string libraryPath = ResolveSectionLibraryPath(opt);
            bool ok = (opt != null && opt.EnsureSectionsExist)
                ? EnsureAndAssignWithEtabsXStarFallback(sap, frameName, name, mat, libraryPath)
                : TryAssignSectionWithEtabsXStarFallback(sap, frameName, name);

            if (!ok)
            {
                // Parametric creation is tried only after every name candidate, and the import if
                // enabled, has failed.
                if (TryCreateAndAssignParametricSectionFromName(sap, frameName, sec, name, mat, opt))
                    return;

                AssignFallbackSection(sap, frameName, name, mat,
                    BuildSectionAssignmentFailureMessage(frameName, name, mat, libraryPath, opt != null && opt.EnsureSectionsExist),
                    opt);
            }
        }

        /// <summary>
        /// Builds and assigns a simple section when the name looks like a circle or a rectangle,
        /// reading the numbers as millimetres. The circle test runs first, so a name such as
        /// D200x300 becomes a circle with a diameter of 0.2. A warning records the substitution; a
        /// false result leaves the caller to apply the fallback section.
        /// </summary>
        private static bool TryCreateAndAssignParametricSectionFromName(
            ETABSv1.cSapModel sap,
            string frameName,
            ExportSection sec,
            string standardName,
            string mat,
            EtabsExportOptions opt)
        {
            if (sap == null) return false;
            if (string.IsNullOrWhiteSpace(frameName)) return false;

            string name = FirstNonEmpty(standardName, sec != null ? sec.StandardName : null, sec != null ? sec.StandardFullName : null);
            if (string.IsNullOrWhiteSpace(name)) return false;

            // Kör/henger: D500-19 / D500x19 / D500_19 / D500-CS19.
            if (TryParseCircleSectionName(name, out double diameterM))
            {
                // Example: 'D500-19' gives a diameter of 0.5 and a generated name ending in
                // Circle_D500_19. The second number, 19, is not used.
                string gen = BuildEtabsParametricSectionName("Circle", name);
                if (TryCreateEtabsCircleSection(sap, gen, mat, diameterM) && TryAssignCreatedSection(sap, frameName, gen))
                {
                    AddParametricSectionWarning(opt, frameName, name, gen, mat, "circle");
                    return true;
                }
            }

            // Téglalap: 200x300 / 200 X 300 / R200x300.
            if (TryParseRectangleSectionName(name, out double widthM, out double depthM))
            {
                // Example: '200x300' gives a width of 0.2 and a depth of 0.3. The first number is
                // always taken as the width.
                string gen = BuildEtabsParametricSectionName("Rectangle", name);
                if (TryCreateEtabsRectangleSection(sap, gen, mat, widthM, depthM) && TryAssignCreatedSection(sap, frameName, gen))
                {
                    AddParametricSectionWarning(opt, frameName, name, gen, mat, "rectangle");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Records through opt that a parametric section replaced the requested one; nothing is
        /// recorded when opt is null.
        /// </summary>
        private static void AddParametricSectionWarning(EtabsExportOptions opt, string frameName, string requestedSection, string createdSection, string materialName, string shapeType)
        {
            if (opt == null) return;
            opt.AddWarning("Frame '" + frameName + "': requested section '" + (requestedSection ?? string.Empty) +
                "' was not found in ETABS library. FemBeam created parametric " + shapeType + " section '" + createdSection +
                "' using material '" + (materialName ?? string.Empty) + "'.");
        }

        /// <summary>
        /// First tries the typed SetCircle, with color -1 and empty notes and GUID. If that returns
        /// nonzero or throws, it searches the PropFrame object by reflection for a SetCircle
        /// overload that takes at least the name, material and diameter.
        /// </summary>
        private static bool TryCreateEtabsCircleSection(ETABSv1.cSapModel sap, string sectionName, string materialName, double diameterM)
        {
            if (sap == null) return false;
            try
            {
                if (sap.PropFrame.SetCircle(sectionName, materialName, diameterM, -1, string.Empty, string.Empty) == 0)
                    return true;
            }
            catch { }

            object propFrame = GetPropFrameObject(sap);
            if (propFrame == null) return false;
            return TryInvokeEtabsPropFrameSetter(propFrame, "SetCircle", new object[] { sectionName, materialName, diameterM });
        }

        private static bool TryCreateEtabsRectangleSection(ETABSv1.cSapModel sap, string sectionName, string materialName, double widthM, double depthM)
        {
            if (sap == null) return false;
            try
            {
                // The depth is passed before the width, which is the order in which ETABS expects
                // the two dimensions.
                if (sap.PropFrame.SetRectangle(sectionName, materialName, depthM, widthM, -1, string.Empty, string.Empty) == 0)
                    return true;
            }
            catch { }

            object propFrame = GetPropFrameObject(sap);
            if (propFrame == null) return false;
            return TryInvokeEtabsPropFrameSetter(propFrame, "SetRectangle", new object[] { sectionName, materialName, depthM, widthM });
        }

        /// <summary>
        /// Unlike TrySetSection, a zero return is accepted without reading the assigned name back.
        /// </summary>
        private static bool TryAssignCreatedSection(ETABSv1.cSapModel sap, string frameName, string sectionName)
        {
            if (sap == null || string.IsNullOrWhiteSpace(frameName) || string.IsNullOrWhiteSpace(sectionName)) return false;
            try
            {
                return sap.FrameObj.SetSection(frameName, sectionName, ETABSv1.eItemType.Objects, 0.0, 0.0) == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when reading the property throws.
        /// </summary>
        private static object GetPropFrameObject(ETABSv1.cSapModel sap)
        {
            try { return sap?.PropFrame; }
            catch { return null; }
        }

        /// <summary>
        /// Invokes the first public method whose name matches case-insensitively and which has at
        /// least as many parameters as there are required arguments. Required arguments are
        /// converted to the parameter types; the remaining parameters get their declared default or
        /// a type default. An int result is success only when it is 0, and null or any other result
        /// counts as success. After one invoke its result is returned, and an exception ends the
        /// search with false.
        /// </summary>
        private static bool TryInvokeEtabsPropFrameSetter(object target, string methodName, object[] requiredArgs)
        {
            if (target == null || string.IsNullOrWhiteSpace(methodName) || requiredArgs == null) return false;
            try
            {
                foreach (MethodInfo method in target.GetType().GetMethods())
                {
                    if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase)) continue;

                    ParameterInfo[] parameters = method.GetParameters();
                    // Overloads with fewer parameters than required arguments are skipped.
                    if (parameters.Length < requiredArgs.Length) continue;

                    object[] args = new object[parameters.Length];
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (i < requiredArgs.Length)
                        {
                            args[i] = ConvertArgumentForParameter(requiredArgs[i], parameters[i].ParameterType);
                        }
                        else if (parameters[i].HasDefaultValue)
                        {
                            args[i] = parameters[i].DefaultValue;
                        }
                        else
                        {
                            args[i] = GetDefaultValue(parameters[i].ParameterType);
                        }
                    }

                    object ret = method.Invoke(target, args);
                    if (ret == null) return true;
                    if (ret is int) return ((int)ret) == 0;
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// By-ref parameters are converted to their element type, and values already of that type
        /// pass through. Only string, double, float, int and bool conversions are attempted, with
        /// invariant culture. A failed or unsupported conversion returns the value unchanged.
        /// </summary>
        private static object ConvertArgumentForParameter(object value, Type parameterType)
        {
            if (parameterType == null) return value;
            Type t = parameterType.IsByRef ? parameterType.GetElementType() : parameterType;
            if (t == null) return value;
            if (value == null) return GetDefaultValue(t);
            if (t.IsInstanceOfType(value)) return value;

            try
            {
                if (t == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
                if (t == typeof(double)) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (t == typeof(float)) return Convert.ToSingle(value, CultureInfo.InvariantCulture);
                if (t == typeof(int)) return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                if (t == typeof(bool)) return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch { }

            return value;
        }

        /// <summary>
        /// Strings default to empty rather than null; value types get their zero value from
        /// Activator.
        /// </summary>
        private static object GetDefaultValue(Type t)
        {
            if (t == null) return null;
            if (t == typeof(string)) return string.Empty;
            if (t.IsValueType) return Activator.CreateInstance(t);
            return null;
        }

        /// <summary>
        /// Every character that is not a letter or digit becomes '_', runs are not collapsed, and
        /// leading and trailing underscores are trimmed. Example: prefix Rectangle and source '200
        /// x 300' give a name ending in Rectangle_200_x_300.
        /// </summary>
        private static string BuildEtabsParametricSectionName(string prefix, string sourceName)
        {
            string value = "FemBeam_" + (prefix ?? "Section") + "_" + (sourceName ?? string.Empty);
            var chars = new List<char>(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (Char.IsLetterOrDigit(c)) chars.Add(c);
                else chars.Add('_');
            }
            string result = new string(chars.ToArray()).Trim('_');
            return result.Length == 0 ? "FemBeam_ParametricSection" : result;
        }

        /// <summary>
        /// A name counts as circular if its uppercased letters and digits contain CIRCLE or start
        /// with D. The first number found is the diameter in millimetres, so 'D500x19' gives 0.5. A
        /// first number of zero fails.
        /// </summary>
        private static bool TryParseCircleSectionName(string raw, out double diameterM)
        {
            diameterM = 0.0;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            string compact = NormalizeAlnum(raw);
            bool circleLike = compact.IndexOf("CIRCLE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              compact.StartsWith("D", StringComparison.OrdinalIgnoreCase);

            if (!circleLike) return false;
            var nums = ExtractNumbers(raw);
            if (nums.Count < 1) return false;

            diameterM = nums[0] / 1000.0;
            return diameterM > 0.0;
        }

        /// <summary>
        /// Any x, X or × in the raw text, or RECT in the compacted text, marks a rectangle. The
        /// first two numbers are width and depth in millimetres, and both must be positive.
        /// </summary>
        private static bool TryParseRectangleSectionName(string raw, out double widthM, out double depthM)
        {
            widthM = 0.0;
            depthM = 0.0;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            string compact = NormalizeAlnum(raw);
            bool rectLike = compact.IndexOf("RECTANGLE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            compact.IndexOf("RECT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            raw.IndexOf('x') >= 0 || raw.IndexOf('X') >= 0 || raw.IndexOf('×') >= 0;

            if (!rectLike) return false;
            var nums = ExtractNumbers(raw);
            if (nums.Count < 2) return false;

            widthM = nums[0] / 1000.0;
            depthM = nums[1] / 1000.0;
            return widthM > 0.0 && depthM > 0.0;
        }

        /// <summary>
        /// Scans runs of digits, '.' and ','. Each run containing a digit is parsed after commas
        /// become dots, and runs that fail to parse, such as '1.2.3', are skipped. Signs are not
        /// recognized, so '-19' yields 19. Example: 'D500-19' gives [500, 19], and '200,5x300'
        /// gives [200.5, 300].
        /// </summary>
        private static List<double> ExtractNumbers(string raw)
        {
            var result = new List<double>();
            if (string.IsNullOrWhiteSpace(raw)) return result;

            int i = 0;
            while (i < raw.Length)
            {
                while (i < raw.Length && !Char.IsDigit(raw[i]) && raw[i] != '.' && raw[i] != ',') i++;
                if (i >= raw.Length) break;

                int start = i;
                bool hasDigit = false;
                while (i < raw.Length && (Char.IsDigit(raw[i]) || raw[i] == '.' || raw[i] == ','))
                {
                    if (Char.IsDigit(raw[i])) hasDigit = true;
                    i++;
                }

                if (hasDigit)
                {
                    string token = raw.Substring(start, i - start).Replace(',', '.');
                    if (Double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        result.Add(v);
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps only letters and digits, uppercased with the invariant culture; 'd 500-19' becomes
        /// 'D50019'.
        /// </summary>
        private static string NormalizeAlnum(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var chars = new List<char>(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (Char.IsLetterOrDigit(c)) chars.Add(Char.ToUpperInvariant(c));
            }
            return new string(chars.ToArray());
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or empty when every value is blank or the
        /// array is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;
            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i])) return values[i].Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Assigns the fallback section without checking whether the assignment succeeded. When opt
        /// is non-null it always adds a warning naming the requested section, the material and the
        /// reason.
        /// </summary>
        private static void AssignFallbackSection(ETABSv1.cSapModel sap, string frameName, string requestedSection, string materialName, string reason, EtabsExportOptions opt)
        {
            string fallbackSection = GetFallbackFrameSectionName(opt);

            // Ha eddig nem rögzült, ezt az alapértelmezett profilt már biztosan kell assignolni.
            Try0(() => sap.FrameObj.SetSection(frameName, fallbackSection, ETABSv1.eItemType.Objects, 0.0, 0.0));

            opt?.AddWarning("Frame '" + frameName + "': requested section '" + (requestedSection ?? string.Empty) +
                "' could not be assigned. Default section '" + fallbackSection +
                "' was used. Material='" + (materialName ?? string.Empty) + "'. " + (reason ?? string.Empty));
        }

        /// <summary>
        /// A configured DefaultFallbackSectionName, trimmed, takes precedence over the constant.
        /// </summary>
        private static string GetFallbackFrameSectionName(EtabsExportOptions opt)
        {
            if (opt != null && !string.IsNullOrWhiteSpace(opt.DefaultFallbackSectionName))
                return opt.DefaultFallbackSectionName.Trim();

            return FallbackFrameSectionName;
        }

        /// <summary>
        /// Expands environment variables in the configured path and returns the full path only if
        /// that file exists; any exception gives an empty string.
        /// </summary>
        private static string ResolveSectionLibraryPath(EtabsExportOptions opt)
        {
            if (opt == null || string.IsNullOrWhiteSpace(opt.SectionLibraryPath)) return string.Empty;

            try
            {
                string raw = Environment.ExpandEnvironmentVariables(opt.SectionLibraryPath.Trim());
                return File.Exists(raw) ? Path.GetFullPath(raw) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// importWasRequested only changes the sentence describing what was attempted. An empty
        /// library path is reported as 'not found'.
        /// </summary>
        private static string BuildSectionAssignmentFailureMessage(
            string frameName,
            string sectionName,
            string materialName,
            string libraryPath,
            bool importWasRequested)
        {
            string libText = string.IsNullOrWhiteSpace(libraryPath) ? "not found" : libraryPath;
            string mode = importWasRequested
                ? "FemBeam tried to assign the section and then import it from the ETABS property library."
                : "FemBeam tried to assign an existing ETABS section property.";
            return "ETABS could not assign section '" + sectionName + "' to frame '" + frameName + "'. " + mode + Environment.NewLine +
                   "Material: " + (materialName ?? string.Empty) + Environment.NewLine +
                   "Section library: " + libText;
        }

        /// <summary>
        /// Tries each spelling from BuildSectionCandidates in order and stops at the first one that
        /// TrySetSection confirms.
        /// </summary>
        private static bool TryAssignSectionWithEtabsXStarFallback(ETABSv1.cSapModel sap, string frameName, string sectionName)
        {
            if (sap == null || string.IsNullOrWhiteSpace(frameName) || string.IsNullOrWhiteSpace(sectionName)) return false;

            var candidates = BuildSectionCandidates(sectionName);
            for (int i = 0; i < candidates.Count; i++)
            {
                if (TrySetSection(sap, frameName, candidates[i])) return true;
            }

            return false;
        }

        /// <summary>
        /// Existing sections are tried first. Only if no candidate assigns, and the library file
        /// exists, is each candidate imported in turn under its own name with material mat and then
        /// assigned. A failed import moves on to the next candidate.
        /// </summary>
        private static bool EnsureAndAssignWithEtabsXStarFallback(ETABSv1.cSapModel sap, string frameName, string sectionName, string mat, string libraryPath)
        {
            if (sap == null || string.IsNullOrWhiteSpace(frameName) || string.IsNullOrWhiteSpace(sectionName)) return false;

            var candidates = BuildSectionCandidates(sectionName);

            for (int i = 0; i < candidates.Count; i++)
            {
                if (TrySetSection(sap, frameName, candidates[i])) return true;
            }

            if (string.IsNullOrWhiteSpace(libraryPath) || !File.Exists(libraryPath)) return false;

            for (int i = 0; i < candidates.Count; i++)
            {
                string candidate = candidates[i];
                // The section is imported from the library file under the candidate's own name,
                // using material mat.
                int r = Try0(() => sap.PropFrame.ImportProp(candidate, mat, libraryPath, candidate, 0, "Global", "Yes"));
                if (r != 0) continue;
                if (TrySetSection(sap, frameName, candidate)) return true;
            }

            return false;
        }

        /// <summary>
        /// Success needs both a zero return from SetSection and a read-back section name equivalent
        /// to the requested one; any exception counts as failure.
        /// </summary>
        private static bool TrySetSection(ETABSv1.cSapModel sap, string frameName, string sectionName)
        {
            try
            {
                int ret = sap.FrameObj.SetSection(frameName, sectionName, ETABSv1.eItemType.Objects, 0.0, 0.0);
                if (ret != 0) return false;

                string cur = null, autoSel = null;
                ret = sap.FrameObj.GetSection(frameName, ref cur, ref autoSel);
                return ret == 0 && SectionNamesEquivalent(cur, sectionName);
            }
            catch { return false; }
        }

        /// <summary>
        /// Equivalence ignores case and spaces and treats '*' and 'x' alike, so 'L 50*5' matches
        /// 'l50x5'.
        /// </summary>
        private static bool SectionNamesEquivalent(string left, string right)
        {
            return string.Equals(NormalizeSectionName(left), NormalizeSectionName(right), StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeSectionName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return value.Trim().Replace(" ", "").Replace("*", "X").Replace("x", "X");
        }

        /// <summary>
        /// Swaps the dimension separator: every x or X, wherever it appears, becomes '*', and
        /// otherwise '*' becomes 'x'. For example, 'L50x5' becomes 'L50*5'.
        /// </summary>
        private static string MakeEtabsXStarVariant(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return name;
            if (name.IndexOf('x') >= 0 || name.IndexOf('X') >= 0) return name.Replace("x", "*").Replace("X", "*");
            if (name.IndexOf('*') >= 0) return name.Replace("*", "x");
            return name;
        }

        /// <summary>
        /// Candidates keep a fixed order: the trimmed name, its separator variant and '*' turned
        /// into 'X'; then the same without whitespace, with a space inserted before digits; then
        /// the same without dashes. Blanks and case-insensitive duplicates are dropped. Example: 'L
        /// 50x5' gives 'L 50x5', 'L 50*5', 'L50x5', 'L50*5' and 'L 50x 5'.
        /// </summary>
        private static List<string> BuildSectionCandidates(string raw)
        {
            var list = new List<string>();

            string a = (raw ?? string.Empty).Trim();
            AddUnique(list, a);
            AddUnique(list, MakeEtabsXStarVariant(a));
            AddUnique(list, a.Replace('*', 'X'));

            string noSpaces = RemoveSpaces(a);
            AddUnique(list, noSpaces);
            AddUnique(list, MakeEtabsXStarVariant(noSpaces));
            AddUnique(list, InsertSpaceBetweenLettersAndDigits(noSpaces));

            string noSpacesNoDash = noSpaces.Replace("-", "");
            AddUnique(list, noSpacesNoDash);
            AddUnique(list, MakeEtabsXStarVariant(noSpacesNoDash));
            AddUnique(list, InsertSpaceBetweenLettersAndDigits(noSpacesNoDash));

            return list;
        }

        /// <summary>
        /// Trims the value and skips blanks and case-insensitive duplicates, so candidate order is
        /// kept by first occurrence.
        /// </summary>
        private static void AddUnique(List<string> list, string value)
        {
            string s = (value ?? string.Empty).Trim();
            if (s.Length == 0) return;

            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i], s, StringComparison.OrdinalIgnoreCase)) return;

            list.Add(s);
        }

        /// <summary>
        /// Removes only spaces, tabs, CR and LF, and returns an empty string for blank input.
        /// </summary>
        private static string RemoveSpaces(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var chars = new List<char>(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n') continue;
                chars.Add(c);
            }
            return new string(chars.ToArray());
        }

        /// <summary>
        /// Inserts a space before each digit that directly follows a letter, so 'HEA140' becomes
        /// 'HEA 140' and 'L50x5' becomes 'L 50x 5'.
        /// </summary>
        private static string InsertSpaceBetweenLettersAndDigits(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return s;
            var chars = new List<char>(s.Length + 4);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];

                if (i > 0)
                {
                    char prev = s[i - 1];
                    bool curIsDigit = char.IsDigit(c);
                    bool prevIsLetter = char.IsLetter(prev);

                    if (curIsDigit && prevIsLetter && chars.Count > 0 && chars[chars.Count - 1] != ' ')
                        chars.Add(' ');
                }

                chars.Add(c);
            }

            return (new string(chars.ToArray())).Trim();
        }

        /// <summary>
        /// Sets the material with a guessed ETABS type. If that fails it tries NoDesign, and if
        /// that also fails it creates a Steel material and warns. A warning is also added when
        /// NoDesign stood in for a different preferred type; success with the preferred type adds
        /// none.
        /// </summary>
        private static void EnsureMaterialExists(ETABSv1.cSapModel sap, string matName, string materialKindName, EtabsExportOptions opt)
        {
            if (sap == null) return;
            if (string.IsNullOrWhiteSpace(matName)) return;

            // Első körben a FemBeam saját tudása alapján adjuk át az ETABS típust.
            // Ha ez nem sikerül, a régi generic fallback marad.
            string preferredType = GuessEtabsMaterialTypeName(materialKindName, matName);

            if (!TrySetMaterialByTypeName(sap, matName, preferredType))
            {
                if (!TrySetMaterialByTypeName(sap, matName, "NoDesign"))
                {
                    Try0(() => sap.PropMaterial.SetMaterial(matName, ETABSv1.eMatType.Steel, -1, "", ""));
                    opt?.AddWarning("Material '" + matName + "' with kind '" + (materialKindName ?? string.Empty) + "' could not be created with ETABS type '" + preferredType + "' or 'NoDesign'. It was created as Steel placeholder.");
                }
                else if (opt != null && !string.Equals(preferredType, "NoDesign", StringComparison.OrdinalIgnoreCase))
                {
                    opt.AddWarning("Material '" + matName + "' with kind '" + (materialKindName ?? string.Empty) + "' was created with ETABS type 'NoDesign' because type '" + preferredType + "' was unavailable.");
                }
            }
        }

        /// <summary>
        /// Concrete is chosen if the kind or name mentions CONCRETE, or if the name starts with C
        /// and has '/' or '_' after the first character, such as the normalized C30_37. Timber or
        /// generic kinds, names containing TIMBER or WOOD, names starting with GL, and exactly C24
        /// or C30 give NoDesign. Everything else is Steel.
        /// </summary>
        private static string GuessEtabsMaterialTypeName(string materialKindName, string materialName)
        {
            string kind = RemoveSpaces(materialKindName ?? string.Empty).ToUpperInvariant();
            string mat = RemoveSpaces(materialName ?? string.Empty).ToUpperInvariant();

            if (kind.Contains("CONCRETE") || mat.Contains("CONCRETE") || mat.StartsWith("C") && (mat.IndexOf('/') > 0 || mat.IndexOf('_') > 0))
                return "Concrete";

            if (kind.Contains("TIMBER") || kind.Contains("GENERIC") || mat.Contains("TIMBER") || mat.Contains("WOOD") || mat.StartsWith("GL") || mat == "C24" || mat == "C30")
                return "NoDesign";

            return "Steel";
        }

        /// <summary>
        /// The type name is parsed case-insensitively into eMatType. An unknown name, a nonzero
        /// return or an exception gives false.
        /// </summary>
        private static bool TrySetMaterialByTypeName(ETABSv1.cSapModel sap, string matName, string typeName)
        {
            try
            {
                object enumObj = System.Enum.Parse(typeof(ETABSv1.eMatType), typeName, true);
                return sap.PropMaterial.SetMaterial(matName, (ETABSv1.eMatType)enumObj, -1, "", "") == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Drops whitespace and turns each run of / \ : ; , . into a single underscore. An
        /// underscore directly before such a character absorbs it, and underscores are trimmed at
        /// both ends. Example: ' S 355/J2 ' becomes 'S355_J2'. Blank or all-separator input gives
        /// null.
        /// </summary>
        private static string NormalizeMaterialName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();

            var sb = new System.Text.StringBuilder(s.Length);
            bool lastWasUnderscore = false;

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool isWs = c == ' ' || c == '\t' || c == '\r' || c == '\n';
                if (isWs) continue;

                bool bad = c == '/' || c == '\\' || c == ':' || c == ';' || c == ',' || c == '.';

                if (bad)
                {
                    if (!lastWasUnderscore)
                    {
                        sb.Append('_');
                        lastWasUnderscore = true;
                    }
                    continue;
                }

                sb.Append(c);
                lastWasUnderscore = (c == '_');
            }

            var res = sb.ToString().Trim('_');
            return string.IsNullOrWhiteSpace(res) ? null : res;
        }

        /// <summary>
        /// Picks the one axis with the largest absolute component; ties go to Z, then X. Z uses the
        /// gravity direction with the sign flipped, so Fz=-10 becomes +10, while X and Y keep their
        /// sign. Example: Fx=3 and Fz=-4 send only 4 in gravity.
        /// </summary>
        private static void ResolvePointForceToEtabs(ExportLoad L, out int dir, out double val)
        {
            double ax = Math.Abs(L.Fx), ay = Math.Abs(L.Fy), az = Math.Abs(L.Fz);

            if (az >= ax && az >= ay)
            {
                dir = 10; // gravity
                val = -L.Fz;
            }
            else if (ax >= ay)
            {
                dir = 4;  // global X
                val = +L.Fx;
            }
            else
            {
                dir = 5;  // global Y
                val = +L.Fy;
            }
        }

        /// <summary>
        /// Applies the same axis rule as point forces to uniform intensities; the smaller
        /// components are discarded.
        /// </summary>
        private static void ResolveLineForceToEtabs(double qx, double qy, double qz, out int dir, out double val)
        {
            double ax = Math.Abs(qx), ay = Math.Abs(qy), az = Math.Abs(qz);

            if (az >= ax && az >= ay)
            {
                dir = 10; // gravity
                val = -qz;
            }
            else if (ax >= ay)
            {
                dir = 4;  // global X
                val = +qx;
            }
            else
            {
                dir = 5;  // global Y
                val = +qy;
            }
        }

        /// <summary>
        /// Each axis is weighted by the larger of its two end magnitudes, and both end values of
        /// the winning axis are used, with Z negated. Example: Qz0=-1, Qz1=-3 and Qx0=2 give the
        /// gravity direction with values 1 and 3.
        /// </summary>
        private static void ResolveLineForceVariableToEtabs(ExportLoad L, out int dir, out double v0, out double v1)
        {
            double ax = Math.Max(Math.Abs(L.Qx0), Math.Abs(L.Qx1));
            double ay = Math.Max(Math.Abs(L.Qy0), Math.Abs(L.Qy1));
            double az = Math.Max(Math.Abs(L.Qz0), Math.Abs(L.Qz1));

            if (az >= ax && az >= ay)
            {
                dir = 10; // gravity
                v0 = -L.Qz0;
                v1 = -L.Qz1;
            }
            else if (ax >= ay)
            {
                dir = 4;  // global X
                v0 = +L.Qx0;
                v1 = +L.Qx1;
            }
            else
            {
                dir = 5;  // global Y
                v0 = +L.Qy0;
                v1 = +L.Qy1;
            }
        }

        /// <summary>
        /// Relative positions pass through; absolute ones are divided by the length. Clamping is
        /// left to the caller.
        /// </summary>
        private static double ToRelative(double x, double len, bool loadsAreRelative)
        {
            if (loadsAreRelative) return x;
            if (len <= 1e-9) return 0.0;
            return x / len;
        }

        /// <summary>
        /// NaN is returned unchanged, because both comparisons are false for it.
        /// </summary>
        private static double Clamp01(double r)
        {
            if (r < 0.0) return 0.0;
            if (r > 1.0) return 1.0;
            return r;
        }

        /// <summary>
        /// A null support maps as FullFixed. For an elastic support, UZ is released when Kz &gt; 0,
        /// and for a FullFixed one RY is also released when Kr &gt; 0, so the spring carries those
        /// DOFs.
        /// </summary>
        private static bool[] MapRestraint(ExportSupport s)
        {
            var r = MapRestraint(s?.Kind ?? ExportSupportKind.FullFixed);

            if (s == null || !s.IsElastic)
                return r;

            // Rugalmas Z-főirány -> ne menjen rá merevség (szabadon hagyjuk)
            if (s.Kz > 0.0) r[2] = false;

            // Rugalmas forgás (index 4) -> ne menjen rá merevség, hadd rugózzon
            if (s.Kind == ExportSupportKind.FullFixed && s.Kr > 0.0)
                r[4] = false;

            return r;
        }

        /// <summary>
        /// Arrays follow UX, UY, UZ, RX, RY, RZ order. Each call returns a new array, which matters
        /// because the caller modifies it. Unlisted kinds are fully free.
        /// </summary>
        private static bool[] MapRestraint(ExportSupportKind k)
        {
            switch (k)
            {
                case ExportSupportKind.FullFixed: return new bool[] { true, true, true, true, true, true };
                case ExportSupportKind.Pinned: return new bool[] { true, true, true, false, false, false };
                case ExportSupportKind.RollerX: return new bool[] { false, true, false, false, false, false };
                case ExportSupportKind.RollerY: return new bool[] { false, false, true, false, false, false };
                case ExportSupportKind.RollerYZ: return new bool[] { false, true, true, false, false, false };
                default: return new bool[] { false, false, false, false, false, false };
            }
        }
        // ---- Elastic support helpers (6 DOF: UX, UY, UZ, RX, RY, RZ) ----
        private static bool HasAnyElasticSpring(ExportSupport s)
        {
            // Uses the same conditions as MapRestraint and BuildEtabsSpringVector, so a spring is
            // requested exactly when a DOF was released.
            if (s == null) return false;
            if (!s.IsElastic) return false;

            // Z rugó
            if (s.Kz > 0.0) return true;

            // Forgási rugó (Kr)
            if (s.Kind == ExportSupportKind.FullFixed && s.Kr > 0.0) return true;

            return false;
        }

        /// <summary>
        /// Only UZ from Kz and RY from Kr are filled; the other entries stay 0. Example: an elastic
        /// FullFixed support with Kz=5000 and Kr=200 gives {0,0,5000,0,200,0}.
        /// </summary>
        private static double[] BuildEtabsSpringVector(ExportSupport s)
        {
            // Index-ek:
            // 0 = UX (tolás X)
            // 1 = UY (tolás Y)
            // 2 = UZ (tolás Z)
            // 3 = RX (forgás X)
            // 4 = RY (forgás Y)
            // 5 = RZ (forgás Z)
            double[] k = new double[6];

            if (s == null) return k;
            if (!s.IsElastic) return k;

            // Elastic Z
            if (s.Kz > 0.0) k[2] = s.Kz;

            // Forgási rugó (Kr) -> index 4
            if (s.Kind == ExportSupportKind.FullFixed && s.Kr > 0.0)
                k[4] = s.Kr;

            return k;
        }

        // Robusztus wrapper: ref/out, overload, coord-system eltérésekre tolerál.
        private static void TrySetPointSpring(ETABSv1.cPointObj pointObj, string pointName, double[] spring)
        {
            // Each typed attempt gets a fresh copy of the vector passed by ref, so the caller's
            // array is never handed to ETABS. The first zero return stops, and reflection runs
            // only after all three attempts fail.
            if (pointObj == null) return;
            if (string.IsNullOrWhiteSpace(pointName)) return;
            if (spring == null || spring.Length < 6) return;

            // 1) Globális rendszer, Replace = true
            try
            {
                double[] k = (double[])spring.Clone();
                int r = pointObj.SetSpring(pointName, ref k, ETABSv1.eItemType.Objects, false, true);
                if (r == 0) return;
            }
            catch { }

            // 2) Globális rendszer, Replace = false
            try
            {
                double[] k = (double[])spring.Clone();
                int r = pointObj.SetSpring(pointName, ref k, ETABSv1.eItemType.Objects, false);
                if (r == 0) return;
            }
            catch { }

            // 3) Lokális rendszer, Replace = false
            try
            {
                double[] k = (double[])spring.Clone();
                int r = pointObj.SetSpring(pointName, ref k, ETABSv1.eItemType.Objects, true);
                if (r == 0) return;
            }
            catch { }

            TrySetPointSpringByReflection(pointObj, pointName, spring);
        }

        /// <summary>
        /// Scans the public SetSpring overloads and fills each parameter by type. String parameters
        /// whose names mention csys or coord get Global; other strings get the point name. double[]
        /// gets a copy of the vector, bool gets false, eItemType gets Objects, other enums their
        /// first value, and int gets 0. Overloads with any other parameter type are skipped. A null
        /// or zero result ends the search; an exception moves to the next overload.
        /// </summary>
        private static void TrySetPointSpringByReflection(object pointObj, string pointName, double[] spring)
        {
            try
            {
                Type t = pointObj.GetType();
                var methods = t.GetMethods(BindingFlags.Instance | BindingFlags.Public);

                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo mi = methods[i];
                    if (mi == null) continue;
                    if (!string.Equals(mi.Name, "SetSpring", StringComparison.Ordinal)) continue;

                    ParameterInfo[] ps = mi.GetParameters();
                    if (ps == null || ps.Length < 2) continue;

                    object[] args = new object[ps.Length];
                    bool ok = true;

                    for (int p = 0; p < ps.Length; p++)
                    {
                        Type pt = ps[p].ParameterType;
                        Type target = pt.IsByRef ? pt.GetElementType() : pt;
                        string pn = (ps[p].Name ?? "").ToLowerInvariant();

                        // Parameter names are lowercased before the csys and coord checks.
                        if (target == typeof(string))
                        {
                            // Ha CSys paraméter, Global; egyébként PointName
                            if (pn.Contains("csys") || pn.Contains("coord"))
                                args[p] = "Global";
                            else
                                args[p] = pointName;
                        }
                        else if (target == typeof(double[]))
                        {
                            args[p] = (double[])spring.Clone();
                        }
                        else if (target == typeof(bool))
                        {
                            args[p] = false;
                        }
                        else if (target == typeof(ETABSv1.eItemType))
                        {
                            // Ha szokásos ItemType paraméter, Objects
                            args[p] = ETABSv1.eItemType.Objects;
                        }
                        else if (target != null && target.IsEnum)
                        {
                            try
                            {
                                Array vals = Enum.GetValues(target);
                                if (vals.Length > 0) args[p] = vals.GetValue(0);
                                else { ok = false; break; }
                            }
                            catch { ok = false; break; }
                        }
                        else if (target == typeof(int))
                        {
                            args[p] = 0;
                        }
                        else
                        {
                            // Ismeretlen típusnál nem próbálkozunk tovább
                            ok = false;
                            break;
                        }
                    }

                    if (!ok) continue;

                    try
                    {
                        object ret = mi.Invoke(pointObj, args);

                        if (ret == null) return;
                        if (ret is int && (int)ret == 0) return;
                    }
                    catch
                    {
                        // próbáljuk a következő overloadot
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Dead and Live are mapped one-to-one; every other case type falls to Other.
        /// </summary>
        private static ETABSv1.eLoadPatternType MapLoadPatternTypeEnum(ExportLoadCaseType t)
        {
            switch (t)
            {
                case ExportLoadCaseType.Dead: return ETABSv1.eLoadPatternType.Dead;
                case ExportLoadCaseType.Live: return ETABSv1.eLoadPatternType.Live;
                default: return ETABSv1.eLoadPatternType.Other;
            }
        }

        /// <summary>
        /// Runs the action and swallows any exception, for calls whose outcome is not needed.
        /// </summary>
        private static void TryIgnore(Action a)
        {
            try { a(); } catch { }
        }

        /// <summary>
        /// Returns the ETABS return code, or -1 when the call throws, so callers treat exceptions
        /// and nonzero codes alike.
        /// </summary>
        private static int Try0(Func<int> f)
        {
            try { return f(); }
            catch { return -1; }
        }
    }
}
