/*
 * Handles two jobs for the main window: showing load-combination envelopes, and turning the
 * project snapshot into an export model of nodes, bars, supports, load cases, loads and
 * combinations. For envelopes, the checkbox handler switches the case selectors to "All" and
 * recomputes combinations and envelopes. RedrawEnvelopeOrNormal then checks each cached min/max
 * array set and pushes it to the renderer. For export, BuildProjectSnapshot is read by property
 * name through GetProp, GetDouble and GetString, often trying several names per value. Span
 * lengths and support positions give sorted breakpoints, each gap between breakpoints becomes a
 * bar, and ReadSpanSectionAtX picks each bar's section by trying explicit custom geometry, HATT,
 * HSQ/HK, I/plate parsing and a normalized standard name, in that order.
 */
using FemBeam.CoreModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FemBeam.Design;
using FemBeamImport = FemBeam.Import;
using FemBeam.Rendering;
using ZennoDor.SectionLibrary;

namespace FemBeam
{
    public partial class MainWindow
    {
        /// <summary>
        /// Handles both ticking and unticking the envelope checkbox; only ticking touches the case
        /// selectors and recomputes, while both paths end in RedrawEnvelopeOrNormal.
        /// </summary>
        private void ShowEnvelopeCheck_Changed(object sender, RoutedEventArgs e)
        {
            RefreshAnalysisCaseComboItems();     // sørger for "All" finnes
            _showEnvelope = ShowEnvelopeCheck?.IsChecked == true;

            if (_showEnvelope)
            {
                try
                {
                    // The sync flag is raised only while the selectors are set from code, and the
                    // finally block lowers it even if a setter throws.
                    _isSyncingCaseCombSelectors = true;

                    // Konvolutt er alltid "All"
                    _activeCaseKey = "All";

                    // The active case key becomes "All" in every mode, but the combo boxes and the
                    // show-all-loads checkbox are only moved when the case radio button is
                    // checked; the loads-tab combo is cleared to index -1 rather than set to
                    // "All".
                    if (CaseRadio != null && CaseRadio.IsChecked == true)
                    {
                        if (AnalysisCaseCombo != null)
                            AnalysisCaseCombo.SelectedValue = "All";

                        if (ActiveCaseCombo_LoadsTab != null)
                            ActiveCaseCombo_LoadsTab.SelectedIndex = -1;

                        if (ShowAllLoadsCheckBox != null)
                            ShowAllLoadsCheckBox.IsChecked = true;
                    }
                }
                finally
                {
                    _isSyncingCaseCombSelectors = false;
                }

                // Failures here are swallowed so the toggle still reaches the redraw;
                // RedrawEnvelopeOrNormal calls EnsureEnvelopesComputed again and turns the display
                // off if that returns false or throws.
                try { ForceRecalcCombinationsNow(); } catch { }
                try { EnsureEnvelopesComputed(); } catch { }
            }
              
            // Runs after unticking as well, which is what passes a false show flag to the renderer
            // and hides the envelopes.
            RedrawEnvelopeOrNormal();
        }
        // ============================================================
        //  Envelope UI helpers
        // ============================================================

        private void RedrawEnvelopeOrNormal()
        {
            // Reads the checkbox itself rather than _showEnvelope, then lowers the flag when
            // envelopes cannot be computed and writes the result back, so _showEnvelope matches
            // what is actually displayed.
            bool show = (ShowEnvelopeCheck?.IsChecked == true);

            // Ensure envelopes are computed
            bool ok = false;
            try { ok = EnsureEnvelopesComputed(); } catch { ok = false; }

            if (!ok)
                show = false;

            _showEnvelope = show;

            // Moment
            double[] Xm = _envCache?.Xm;
            double[] Mmin = _envCache?.Mmin;
            double[] Mmax = _envCache?.Mmax;

            // A diagram needs at least two stations and min/max arrays exactly as long as its x
            // array; for example Xm of 51 points with Mmin of 50 hides the moment envelope but
            // leaves shear and deflection unaffected.
            bool momentOk =
                Xm != null && Mmin != null && Mmax != null && Xm.Length > 1 && Mmin.Length == Xm.Length && Mmax.Length == Xm.Length;

            // Shear
            double[] Xv = _envCache?.Xv;
            double[] Vmin = _envCache?.Vmin;
            double[] Vmax = _envCache?.Vmax;

            bool shearOk =
                Xv != null && Vmin != null && Vmax != null && Xv.Length > 1 && Vmin.Length == Xv.Length && Vmax.Length == Xv.Length;

            // Defl
            double[] Xw = _envCache?.Xw;
            double[] Wmin = _envCache?.Wmin;
            double[] Wmax = _envCache?.Wmax;

            bool deflOk =
                Xw != null && Wmin != null && Wmax != null && Xw.Length > 1 && Wmin.Length == Xw.Length && Wmax.Length == Xw.Length;

            // Reactions
            int[] nodeIdx = _envCache?.RnodeIdx;
            double[] Rmin = _envCache?.Rmin;
            double[] Rmax = _envCache?.Rmax;
            double[] MRmin = _envCache?.MRmin;
            double[] MRmax = _envCache?.MRmax;

            // Reactions need at least one node and matching Rmin/Rmax lengths; the support-moment
            // arrays MRmin and MRmax are not checked here and are passed on as they are.
            bool reactOk =
                nodeIdx != null && Rmin != null && Rmax != null &&
                nodeIdx.Length > 0 &&
                Rmin.Length == nodeIdx.Length &&
                Rmax.Length == nodeIdx.Length;

            // Push to renderer
            _renderer?.SetMomentEnvelope(show && momentOk, Xm, Mmin, Mmax);
            // Each diagram gets its own flag, false when hidden or invalid, and the arrays are
            // passed in either case; the four diagrams are switched on or off independently.
            _renderer?.SetShearEnvelope(show && shearOk, Xv, Vmin, Vmax);
            _renderer?.SetDeflEnvelope(show && deflOk, Xw, Wmin, Wmax);
            _renderer?.SetReactionEnvelope(show && reactOk, nodeIdx, Rmin, Rmax, MRmin, MRmax);

            // Redraw
            Redraw(immediate: false);

            // Update envelope QA fields in UI
            UpdateEnvelopeInfoUi();
        }

        /// <summary>
        /// Returns the largest absolute value found in either array, scanning only the common
        /// length; null input gives 0. For example a = {-3, 1} and b = {2, -5, 9} compare two
        /// positions and return 5, so the 9 is never seen. Empty arrays also give 0.
        /// </summary>
        private static double MaxAbsTwoArrays(double[] a, double[] b)
        {
            if (a == null || b == null) return 0.0;
            int n = Math.Min(a.Length, b.Length);
            double m = 0.0;
            for (int i = 0; i < n; i++)
            {
                double va = Math.Abs(a[i]);
                double vb = Math.Abs(b[i]);
                if (va > m) m = va;
                if (vb > m) m = vb;
            }
            return m;
        }

        // ============================================================
        //  Build export model
        // ============================================================

        private IxneLia.Common.ExportModel BuildExportModel()
        {
            // Build from the exact JSON snapshot model
            var dto = BuildProjectSnapshot();

            // All coordinates below are written in meters and loads in kN, matching the units
            // declared on the model.
            var model = new IxneLia.Common.ExportModel
            {
                Units = IxneLia.Common.ExportUnits.MetersAndKN
            };

            // ----------------------
            // Spans -> nodes and bars
            // ----------------------
            var spanLengths = ReadSpanLengthsFromSnapshot(dto);               // meters
            // Without at least one span of positive length there are no breakpoints and no bars,
            // so the export stops with an exception rather than writing an empty model.
            if (spanLengths.Count == 0)
                throw new InvalidOperationException("No spans found. Cannot export.");

            // Cumulative breakpoints (global x)
            var spanStartX = new double[spanLengths.Count + 1];
            // spanStartX[i] is the global x where span i (0-based) starts, and the last entry is
            // the total length; for span lengths 4 and 6 it becomes {0, 4, 10} and totalL is 10.
            for (int i = 0; i < spanLengths.Count; i++)
                spanStartX[i + 1] = spanStartX[i] + spanLengths[i];

            double totalL = spanStartX[spanLengths.Count];

            // Collect breakpoint x-coordinates (span ends + supports)
            var xs = new List<double>();
            // 0 and totalL are also the first and last entries of spanStartX, so the span-break
            // loop below adds them a second time through AddUniqueTol.
            AddUniqueTol(xs, 0.0);
            AddUniqueTol(xs, totalL);

            // Span breaks
            for (int i = 0; i < spanStartX.Length; i++)
                AddUniqueTol(xs, spanStartX[i]);

            // Supports (must be nodes in export)
            var supportInfos = ReadSupportsFromSnapshot(dto, totalL).ToList();
            // Support positions become breakpoints so that every support sits on a node;
            // ReadSupportsFromSnapshot has already clamped them to the beam and left out free
            // supports.
            for (int i = 0; i < supportInfos.Count; i++)
                AddUniqueTol(xs, supportInfos[i].X);

            // Sorting makes consecutive entries the ends of one bar, and node numbering follows
            // increasing x.
            xs.Sort();

            // Create nodes
            var xToNodeId = new Dictionary<double, string>(new DoubleTolComparer(1e-8));
            // Node ids are N1, N2, ... in ascending x; with xs = {0, 4, 10} they are N1 at 0, N2
            // at 4 and N3 at 10. The map is keyed by x with DoubleTolComparer(1e-8) so bars and
            // supports can look up node ids from their coordinates.
            for (int i = 0; i < xs.Count; i++)
            {
                string id = "N" + (i + 1);
                model.Nodes.Add(new IxneLia.Common.ExportNode
                {
                    Id = id,
                    X = xs[i],
                    Y = 0.0,
                    Z = 0.0
                });
                xToNodeId[xs[i]] = id;
            }

            // Create bars between consecutive nodes (enough to support loads)
            var projectMaterial = GetProjectDefaultMaterial();
            // The project-level material name, with the snapshot's selected name passed in,
            // becomes the fallback for each bar when the span's own material gives no name.
            string exportMaterialName = ResolveExportMaterialName(projectMaterial, ReadSelectedMaterialName(dto));
            string exportMaterialKind = ResolveExportMaterialKind(projectMaterial);

            

            // One bar per gap between neighbouring breakpoints; gaps of 1e-10 m or less are
            // skipped, and bar ids come from the current bar count, so they stay B1, B2, ...
            // without holes even when a gap is skipped.
            for (int i = 0; i < xs.Count - 1; i++)
            {
                double x0 = xs[i];
                double x1 = xs[i + 1];
                if (x1 - x0 <= 1e-10) continue;   // skip degenerate
                // The midpoint, not an end, selects the span so a bar that ends exactly on a span
                // boundary is not attributed to the next span; a bar from 0 to 4 has mid 2 and
                // falls in span 0.
                double mid = 0.5 * (x0 + x1);

                // When no section can be read for the span, the bar is exported with the standard
                // name "IPE 300".
                var sec = ReadSpanSectionAtX(dto, spanStartX, mid)
                    ?? new IxneLia.Common.ExportSection
                    {
                        IsCustom = false,
                        StandardName = "IPE 300"
                    };

                int spanIndex0 = FindSpanIndex(spanStartX, mid);
                // FindSpanIndex gives a 0-based index while GetEffectiveMaterialForSpan is called
                // with a 1-based span number, hence the +1.
                var effectiveSpanMaterial = GetEffectiveMaterialForSpan(spanIndex0 + 1);
                string barMaterialName = ResolveExportMaterialName(effectiveSpanMaterial, exportMaterialName);
                string barMaterialKind = ResolveExportMaterialKind(effectiveSpanMaterial);
                // An empty span material kind falls back to the project kind, and the section is
                // stamped with the same kind text as the bar.
                if (string.IsNullOrWhiteSpace(barMaterialKind)) barMaterialKind = exportMaterialKind;
                if (sec != null) sec.MaterialKindText = barMaterialKind;

                var bar = new IxneLia.Common.ExportBar
                {
                    Id = "B" + (model.Bars.Count + 1),
                    StartNodeId = xToNodeId[x0],
                    EndNodeId = xToNodeId[x1],
                    MaterialName = barMaterialName,
                    MaterialKindText = barMaterialKind,
                    Section = sec
                };

                model.Bars.Add(bar);
            }

            // ----------------------
            // Supports
            // ----------------------

            
            for (int i = 0; i < supportInfos.Count; i++)
            {
                double sx = supportInfos[i].X;
                IxneLia.Common.ExportSupportKind kind = supportInfos[i].Kind;

                // The support x is first snapped to the exact value stored in xs within 1e-8, so
                // the dictionary lookup uses the same key that was used when the node was created.
                double key = FindExistingX(xs, sx);
                string nodeId;
                if (!xToNodeId.TryGetValue(key, out nodeId))
                    nodeId = xToNodeId[FindExistingX(xs, key)];

                // Each support read from the snapshot adds its own entry, so two supports at the
                // same x give two entries on the same node.
                model.Supports.Add(new IxneLia.Common.ExportSupport
                {
                    NodeId = nodeId,
                    Kind = kind,

                    IsElastic = supportInfos[i].IsElastic,
                    Kz = supportInfos[i].Kz,
                    Kr = supportInfos[i].Kr
                });
            }

            // ----------------------
            // Loads + LoadCases + Combinations
            // ----------------------
            var loadCases = ReadLoadCasesFromSnapshot(dto);
            // Load cases are copied before any loads are added, so the load helpers run with the
            // case list already filled.
            foreach (var lc in loadCases)
                model.LoadCases.Add(lc);

            // Ensure at least one load case exists (G1 minimal)
            if (model.LoadCases.Count == 0)
            {
                // When the snapshot has no load cases, a single dead-load case named G1 is added
                // so the model always contains at least one case.
                model.LoadCases.Add(new IxneLia.Common.ExportLoadCase
                {
                    Name = "G1",
                    Type = IxneLia.Common.ExportLoadCaseType.Dead
                });
            }

            // Point loads
            AddPointLoads(dto, model, spanStartX, xs);

            // Distributed loads (split by breakpoints so nothing is missed)
            AddDistLoads(dto, model, spanStartX, xs);
            // Simple UDLs are added after point and distributed loads; all three helpers receive
            // the same span starts and breakpoint list.
            AddSimpleUdls(dto, model, spanStartX, xs);
            // Combinations
            var combs = ReadCombinationsFromSnapshot(dto);
            // Combinations come last and are copied as read from the snapshot.
            foreach (var c in combs)
                model.Combinations.Add(c);

            return model;
        }

        /// <summary>
        /// Lazily yields one export record per non-free support; the caller materializes it with
        /// ToList before use. Position comes from the first of X, X_m or Position; a support
        /// without a position is skipped.
        /// </summary>
        private IEnumerable<SupportExportInfo> ReadSupportsFromSnapshot(object dto, double totalL)
        {
            var list = GetProp(dto, "Supports") as System.Collections.IEnumerable;
            if (list == null) yield break;

            foreach (var s in list)
            {
                if (s == null) continue;

                double? xNullable = GetDouble(s, "X", "X_m", "Position");
                double xVal = xNullable.GetValueOrDefault(double.NaN);
                if (double.IsNaN(xVal)) continue;
                // Positions outside the beam are pulled to its ends; X = 12 on a 10 m beam becomes
                // 10.
                xVal = Clamp(xVal, 0.0, totalL);

                string typeStr = GetString(s, "Type", "SupportType", "Kind");
                // The text form also accepts a Kind property, while the object form only looks at
                // Type and SupportType.
                object typeObj = GetProp(s, "Type") ?? GetProp(s, "SupportType");

                // Hopp over frie opplegg: de eksporteres ikke som støtte.
                if (IsFreeSupport(typeStr, typeObj))
                    continue;

                IxneLia.Common.ExportSupportKind kind = MapSupportKind(typeStr, typeObj);

                // A missing IsElastic/Elastic value counts as not elastic, and missing stiffness
                // values count as 0.
                var isElNullable = GetBool(s, "IsElastic", "Elastic");
                bool isElastic = isElNullable.GetValueOrDefault();

                double kz = GetDouble(s,
                    "Kz", "Kz_kNpm", "KzSpringStiffness", "VerticalSpringStiffness", "VerticalSpringStiffness_kNpm"
                ).GetValueOrDefault();

                double kr = GetDouble(s,
                    "Kr", "Kr_kNmPerRad", "KrSpringStiffness", "RotationalSpringStiffness", "RotationalSpringStiffness_kNmPerRad"
                ).GetValueOrDefault();

                // If not elastic, force zeros
                if (!isElastic) { kz = 0.0; kr = 0.0; }

                // Rotational spring is only kept for fixed supports with a positive value
                if (kind != IxneLia.Common.ExportSupportKind.Fixed || kr <= 0.0)
                    kr = 0.0;

                // Negative vertical stiffness is treated as no spring.
                if (kz <= 0.0) kz = 0.0;

                // IsElastic ends up true only when a positive stiffness survives the rules above;
                // an elastic pinned support with Kz = 0 and Kr = 500 loses Kr because it is not
                // fixed, so it is exported with IsElastic false.
                yield return new SupportExportInfo
                {
                    X = xVal,
                    Kind = kind,
                    IsElastic = (isElastic && (kz > 0.0 || kr > 0.0)),
                    Kz = kz,
                    Kr = kr
                };
            }
        }

        /// <summary>
        /// Matches "free" anywhere in either the type text or the type object's ToString(),
        /// ignoring case, so any type name containing that word is treated as free.
        /// </summary>
        private bool IsFreeSupport(string typeStr, object typeObj)
        {
            // Typisk: "Free" eller enum-verdi som ToString() => "Free"
            if (!string.IsNullOrWhiteSpace(typeStr) &&
                typeStr.IndexOf("free", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (typeObj != null)
            {
                var s = typeObj.ToString();
                if (!string.IsNullOrWhiteSpace(s) &&
                    s.IndexOf("free", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Prefers the text over the object and matches substrings in a fixed order: fixed, then
        /// pinned or hinge, then roller. "Roller (pinned)" therefore maps to PinnedYZ because the
        /// pinned test runs first. Empty or unknown text also gives PinnedYZ.
        /// </summary>
        private IxneLia.Common.ExportSupportKind MapSupportKind(string typeStr, object typeObj)
        {
            var s0 = typeStr ?? (typeObj?.ToString() ?? "");
            var s = s0.Trim().ToLowerInvariant();

            if (s.Contains("fixed")) return IxneLia.Common.ExportSupportKind.Fixed;
            if (s.Contains("pinned") || s.Contains("hinge")) return IxneLia.Common.ExportSupportKind.PinnedYZ;
            if (s.Contains("roller")) return IxneLia.Common.ExportSupportKind.RollerZNoTorsion;

            return IxneLia.Common.ExportSupportKind.PinnedYZ;
        }

        /// <summary>
        /// Returns the first stored coordinate within tol of x, scanning linearly, so callers get a
        /// value that exists in xs; if none is close enough, x comes back unchanged.
        /// </summary>
        private static double FindExistingX(List<double> xs, double x, double tol = 1e-8)
        {
            for (int i = 0; i < xs.Count; i++)
                if (Math.Abs(xs[i] - x) <= tol) return xs[i];
            return x;
        }
        /// <summary>
        /// Overload that needs whole-word names, trimmed and ignoring case, instead of substrings:
        /// Fixed/Clamped map to Fixed, Pinned/Hinged to PinnedYZ, Roller/RollerYZ to
        /// RollerZNoTorsion, and RollerY and RollerZ to their own kinds. Null, blank and unknown
        /// names give PinnedYZ.
        /// </summary>
        private static IxneLia.Common.ExportSupportKind MapSupportKind(object typeObj)
        {
            if (typeObj == null) return IxneLia.Common.ExportSupportKind.PinnedYZ;

            string s = typeObj.ToString();
            if (string.IsNullOrWhiteSpace(s)) return IxneLia.Common.ExportSupportKind.PinnedYZ;

            s = s.Trim();

            if (s.Equals("Fixed", StringComparison.OrdinalIgnoreCase)) return IxneLia.Common.ExportSupportKind.Fixed;
            if (s.Equals("Clamped", StringComparison.OrdinalIgnoreCase)) return IxneLia.Common.ExportSupportKind.Fixed;

            if (s.Equals("Pinned", StringComparison.OrdinalIgnoreCase)) return IxneLia.Common.ExportSupportKind.PinnedYZ;
            if (s.Equals("Hinged", StringComparison.OrdinalIgnoreCase)) return IxneLia.Common.ExportSupportKind.PinnedYZ;

            if (s.Equals("RollerYZ", StringComparison.OrdinalIgnoreCase)) return IxneLia.Common.ExportSupportKind.RollerZNoTorsion;
            if (s.Equals("Roller", StringComparison.OrdinalIgnoreCase)) return IxneLia.Common.ExportSupportKind.RollerZNoTorsion;

            if (s.Equals("RollerY", StringComparison.OrdinalIgnoreCase)) return IxneLia.Common.ExportSupportKind.RollerY;
            if (s.Equals("RollerZ", StringComparison.OrdinalIgnoreCase)) return IxneLia.Common.ExportSupportKind.RollerZ;

            // Default: treat as pinned (better than fixed)
            return IxneLia.Common.ExportSupportKind.PinnedYZ;
        }

        /// <summary>
        /// Ranks kinds by restraint: Fixed 3, PinnedYZ 2, any roller 1, anything else 0.
        /// </summary>
        private static int SupportKindPriority(IxneLia.Common.ExportSupportKind k)
        {
            // Prefer full restraint if two supports coincide at same x
            switch (k)
            {
                case IxneLia.Common.ExportSupportKind.Fixed: return 3;
                case IxneLia.Common.ExportSupportKind.PinnedYZ: return 2;
                case IxneLia.Common.ExportSupportKind.RollerY:
                case IxneLia.Common.ExportSupportKind.RollerZ:
                case IxneLia.Common.ExportSupportKind.RollerZNoTorsion: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// Adds the global x of every load start and end to the breakpoint list, clamped to [0,
        /// totalL]. Loads refer to spans by 1-based number and give x relative to the span start;
        /// entries with span number 0 or less are skipped. Span numbers must fit the spanStartX
        /// array, or the index lookup throws.
        /// </summary>
        private void AddLoadPositions(object dto, List<double> xs, double[] spanStartX, double totalL)
        {
            // PointLoads: Beam + relative X
            var pl = GetProp(dto, "PointLoads") as System.Collections.IEnumerable;
            if (pl != null)
            {
                foreach (var p in pl)
                {
                    if (p == null) continue;
                    // The span number is read as a double and truncated by the cast; with spans of
                    // 4 and 6 m, span 2 and X = 1.5 gives spanStartX[1] + 1.5 = 5.5.
                    int span = (int)(GetDouble(p, "Beam", "Span", "SpanIndex") ?? 0.0);
                    if (span <= 0) continue;

                    double xRel = GetDouble(p, "X", "X_m", "XStart", "XStart_m") ?? 0.0;
                    double xAbs = spanStartX[Math.Max(0, span - 1)] + xRel;
                    AddUniqueTol(xs, Clamp(xAbs, 0.0, totalL));
                }
            }

            // DistLoads: Beam + relative X0/X1
            var dl = GetProp(dto, "DistLoads") as System.Collections.IEnumerable;
            if (dl != null)
            {
                foreach (var d in dl)
                {
                    if (d == null) continue;
                    int span = (int)(GetDouble(d, "Beam", "Span", "SpanIndex") ?? 0.0);
                    if (span <= 0) continue;

                    // A missing start or end is taken as 0 relative to the span, that is, the span
                    // start.
                    double x0Rel = GetDouble(d, "XStart", "XStart_m", "X0") ?? 0.0;
                    double x1Rel = GetDouble(d, "XEnd", "XEnd_m", "X1") ?? 0.0;

                    double x0 = spanStartX[Math.Max(0, span - 1)] + x0Rel;
                    double x1 = spanStartX[Math.Max(0, span - 1)] + x1Rel;

                    AddUniqueTol(xs, Clamp(x0, 0.0, totalL));
                    AddUniqueTol(xs, Clamp(x1, 0.0, totalL));
                }
            }

            //  UDL legacy : Beam (1-based)
            var udl = GetProp(dto, "SimpleUdls") as System.Collections.IEnumerable;
            if (udl != null)
            {
                foreach (var u in udl)
                {
                    if (u == null) continue;
                    int span = (int)(GetDouble(u, "Beam", "Span", "SpanIndex") ?? 0.0);
                    if (span <= 0) continue;

                    // A simple UDL covers its whole span, so both span ends are added; span 2 of
                    // spans 4 and 6 adds 4 and 10.
                    double x0 = spanStartX[Math.Max(0, span - 1)];
                    double x1 = spanStartX[Math.Max(0, span - 1) + 1];

                    AddUniqueTol(xs, Clamp(x0, 0.0, totalL));
                    AddUniqueTol(xs, Clamp(x1, 0.0, totalL));
                }
            }


        }

        /// <summary>
        /// Returns span lengths in row order from SpanProfiles, trying several property names; rows
        /// that are null, lack a length or have a length of 1e-9 or less are left out. No
        /// SpanProfiles list gives an empty list.
        /// </summary>
        private List<double> ReadSpanLengthsFromSnapshot(object dto)
        {
            var spanProfiles = GetProp(dto, "SpanProfiles") as System.Collections.IEnumerable;
            var lengths = new List<double>();

            if (spanProfiles == null) return lengths;

            foreach (var sp in spanProfiles)
            {
                if (sp == null) continue;

                // Be a bit flexible with names
                double? Ln = GetDouble(sp, "Length_m", "Length", "SpanLength", "L");
                double L = Ln.GetValueOrDefault();
                if (L > 1e-9) lengths.Add(L);
            }

            return lengths;
        }

        /// <summary>
        /// Returns null when the snapshot has no Materials object, leaving material resolution to
        /// the callers' other sources.
        /// </summary>
        private string ReadSelectedMaterialName(object dto)
        {
            var mat = GetProp(dto, "Materials");
            if (mat == null) return null;
            return GetString(mat, "SelectedMaterialName", "SelectedName", "Name");
        }

        /// <summary>
        /// Resolves the section for the span containing x, returning null when nothing can be built
        /// so the caller uses its default. The referenced profile, found by Profilnr, is tried
        /// first; then the row's own profile name. Only HATT paths throw; the other paths fall
        /// through to the next source.
        /// </summary>
        private IxneLia.Common.ExportSection ReadSpanSectionAtX(object dto, double[] spanStartX, double x)
        {
            int spanIndex0 = FindSpanIndex(spanStartX, x);

            // SpanProfiles must be indexable here; a collection that is only enumerable returns
            // null, and so does a span index outside the list.
            var spanProfiles = GetProp(dto, "SpanProfiles") as System.Collections.IList;
            if (spanProfiles == null) return null;
            if (spanIndex0 < 0 || spanIndex0 >= spanProfiles.Count) return null;

            var sp = spanProfiles[spanIndex0];
            if (sp == null) return null;

            // Profile may be "IPE 300", or "RHS 200x100x8", or just "IPE" and Sstr.
            string profileName = GetString(sp, "Profile", "SectionName", "ProfileName", "ProfileText", "Name");
            profileName = (profileName ?? "").Trim();

            string sstr = GetString(sp, "Series", "Serie", "ProfileSeries", "SectionSeries", "Family");
            sstr = (sstr ?? "").Trim();

            // 1) Try referenced profile (Profilnr)  -> IdType (or explicit name) -> BaseSectionName
            int? profilnr = null;
            // The profile number is rounded to an int, and any exception while reading it is
            // ignored, leaving no number; a number of 0 also means no reference.
            try
            {
                double? pn = GetDouble(sp, "Profilnr", "ProfileNr", "ProfileNo");
                if (pn.HasValue) profilnr = (int)Math.Round(pn.Value);
            }
            catch { }

            if (profilnr.HasValue && profilnr.Value != 0)
            {
                var rp = GetProp(dto, "ReferencedProfiles") as System.Collections.IEnumerable;
                if (rp != null)
                {
                    foreach (var item in rp)
                    {
                        if (item == null) continue;

                        // Referenced entries are matched on their rounded number, and only the
                        // first match is used because every branch below either returns or breaks.
                        var numOpt = GetDouble(item, "Profilnr", "ProfileNr", "ProfileNo");
                        if (!numOpt.HasValue) continue;

                        int num = (int)Math.Round(numOpt.Value);
                        if (num != profilnr.Value) continue;

                        string refSeries = GetString(item, "Series", "Serie");
                        string refProfile = GetString(item, "Profile", "Profil", "Name");
                        string refDim = GetString(item, "Dim", "Size", "SectionSize");
                        string refLib = GetString(item, "LibrarySectionId", "SectionLibraryId", "CanonicalSectionId");


                        // Explicit custom geometry on the referenced profile
                        IxneLia.Common.ExportSection hattDirectSection;
                        // Explicit custom geometry on the referenced entry wins over everything
                        // else; the row's profile name is preferred as the label, with the
                        // referenced profile name as fallback.
                        if (TryReadExplicitCustomSectionFromProfileObject(item, !string.IsNullOrWhiteSpace(profileName) ? profileName : refProfile, out hattDirectSection))
                            return hattDirectSection;

                        string refMixed = (refSeries + " " + refProfile).Trim();

                        // IMPORTANT:
                        // Treat explicit HATT as highest priority. HAT* must not get dropped into the HSQ/HK branch.
                        if (LooksLikeHatt(refSeries) || LooksLikeHatt(refProfile) || LooksLikeHatt(refMixed) || LooksLikeHatt(profileName))
                        {
                            // Once a HATT name is detected the geometry must be readable, so this
                            // path throws instead of falling back to a standard name.
                            var hatt = ReadHattParamsFromProfileObject(item);

                            if (hatt == null)
                                throw new InvalidOperationException(
                                    "Profile looks like HATT but could not read HATT mm fields from ReferencedProfiles.\n" +
                                    "Expected Bt_mm,H_mm,D_mm,Ttf_mm,Ts1_mm,Ts2_mm,Tbf_mm,(C1_mm,C2_mm,Bb_mm optional).\n" +
                                    "Row profile: " + (profileName ?? ""));

                            if (!string.IsNullOrWhiteSpace(profileName) && LooksLikeHatt(profileName))
                                hatt.Name = profileName;

                            return new IxneLia.Common.ExportSection
                            {
                                IsCustom = true,
                                CustomType = IxneLia.Common.CustomSectionType.Hatt,
                                StandardName = null,
                                StandardFullName = null,
                                Hsq = null,
                                Hatt = hatt
                            };
                        }


                        // HSQ / HK bundles under ReferencedProfiles:
                        // If the row says HSQ/HK/ROR und the referenced profile has mm fields => HsqParams
                        if (LooksLikeHsqOrHk(refSeries) || LooksLikeHsqOrHk(refProfile) || LooksLikeHsqOrHk(refMixed) || LooksLikeHsqOrHk(profileName))
                        {
                            // HSQ/HK parameters come from the referenced entry's fields first,
                            // then from parsing the row name, then from the combined series and
                            // profile text.
                            var hsq = ReadHsqParamsFromProfileObject(item)
                                   ?? TryParseHsqParamsFromName(profileName)
                                   ?? TryParseHsqParamsFromName(refMixed);

                            if (hsq != null)
                            {

                                // If this is HK (A-B-C), mark physical cantilever=true
                                if (LooksLikeHk(refSeries) || LooksLikeHk(refMixed) || LooksLikeHk(profileName))
                                {
                                    // For HK the cantilever flag is set, and a C of 1e-12 or less
                                    // counts as missing and is filled from the parsed name when
                                    // the name gives a positive C.
                                    hsq.HasPhysicalCantilever = true;

                                    if (hsq.C <= 1e-12)
                                    {
                                        var hkFromName = TryParseHsqParamsFromName(profileName) ?? TryParseHsqParamsFromName(refMixed);
                                        if (hkFromName != null && hkFromName.C > 0.0)
                                            hsq.C = hkFromName.C;
                                    }

                                }

                                // The row name labels the section when it looks like HSQ/HK
                                // itself; otherwise the combined series and profile text is used.
                                if (!string.IsNullOrWhiteSpace(profileName) && LooksLikeHsqOrHk(profileName))
                                    hsq.Name = profileName;
                                else if (!string.IsNullOrWhiteSpace(refMixed))
                                    hsq.Name = refMixed;

                                return new IxneLia.Common.ExportSection
                                {
                                    IsCustom = true,
                                    CustomType = IxneLia.Common.CustomSectionType.Hsq,
                                    StandardName = null,
                                    StandardFullName = null,
                                    Hsq = hsq,
                                    Hatt = null
                                };
                            }
                        }
                        // Try I/welded/plate geometry from the profile name.
                        if (TryParseOppIOrPlateSection(!string.IsNullOrWhiteSpace(profileName) ? profileName : refMixed, out IxneLia.Common.ExportSection shapeSectionFromProfile))
                            return shapeSectionFromProfile;

                        // Second attempt parses the combined referenced text when the first
                        // attempt used the row name instead.
                        if (TryParseOppIOrPlateSection(refMixed, out IxneLia.Common.ExportSection shapeSectionFromRef))
                            return shapeSectionFromRef;

                        // Build a best-effort name
                        string nm = null;
                        // The standard name is built from series plus Dim when Dim is present,
                        // otherwise from series plus the referenced profile name.
                        if (!string.IsNullOrWhiteSpace(refDim))
                        {
                            // If Dim already includes family letter (e.g. "IPE 300"), normalize will keep it.
                            nm = NormalizeProfileName(refSeries, refDim);
                        }
                        if (string.IsNullOrWhiteSpace(nm) && !string.IsNullOrWhiteSpace(refLib))
                        {
                            nm = NormalizeProfileName(refSeries, refProfile);
                        }
                        if (string.IsNullOrWhiteSpace(nm))
                        {
                            nm = NormalizeProfileName(refSeries, refProfile);
                        }

                        if (!string.IsNullOrWhiteSpace(nm))
                        {
                            return new IxneLia.Common.ExportSection
                            {
                                IsCustom = false,
                                CustomType = IxneLia.Common.CustomSectionType.None,
                                StandardName = nm,
                                StandardFullName = null,
                                Hsq = null,
                                Hatt = null,
                                WeldedI = null,
                                Plate = null
                            };
                        }

                        // Leaving the loop here drops to the row-name step below, which reads the
                        // span row without the referenced entry.
                        break;// found the profile, but couldn’t build a usable name
                    }
                }
            }

            // 2) If direct profile string looks like a real Euro-section name (IPE/HEB/UPE 300...) -> map via Sstr if needed
            if (!string.IsNullOrWhiteSpace(profileName))
            {
                // A HATT row name must resolve to geometry, from the row fields or from a
                // referenced entry with the same name; otherwise the export stops with an
                // exception.
                if (LooksLikeHatt(profileName))
                {
                    // 1) Try direct row fields first (covers HatParams case)
                    var hatt2 = ReadHattParamsFromRow(sp, profileName);
                    if (hatt2 != null)
                    {
                        return new IxneLia.Common.ExportSection
                        {
                            IsCustom = true,
                            CustomType = IxneLia.Common.CustomSectionType.Hatt,
                            StandardName = null,
                            StandardFullName = null,
                            Hsq = null,
                            Hatt = hatt2
                        };
                    }

                    // 2) Try ReferencedProfiles bundle (covers HatterBundle case)
                    var refObj = FindReferencedProfileByName(dto, profileName);
                    if (refObj != null)
                    {
                        var hatt3 = ReadHattParamsFromProfileObject(refObj);
                        if (hatt3 != null)
                        {
                            // Keep the chosen row name if needed for export labeling
                            hatt3.Name = profileName;

                            return new IxneLia.Common.ExportSection
                            {
                                IsCustom = true,
                                CustomType = IxneLia.Common.CustomSectionType.Hatt,
                                StandardName = null,
                                StandardFullName = null,
                                Hsq = null,
                                Hatt = hatt3
                            };
                        }
                    }

                    throw new InvalidOperationException(
                        "Span profile is '" + profileName + "' (HATT*) but HATT geometry was not found.\n" +
                        "Fix options:\n" +
                        " - Ensure ReferencedProfiles contains an entry with Profile/Name='" + profileName + "' and the *_mm fields, OR\n" +
                        " - Store the *_mm fields directly on the SpanProfiles row so ReadHattParamsFromRow can read them.");
                }

                // Explicit custom geometry on the span row
                IxneLia.Common.ExportSection customSection;
                // Explicit custom geometry fields on the span row come before any name-based
                // parsing.
                if (TryReadExplicitCustomSectionFromProfileObject(sp, profileName, out customSection))
                    return customSection;

                // HSQ/HK: read mm fields from the row, the referenced profile or the name.
                var normalized = NormalizeProfileName(sstr, profileName);

                // HSQ/HK is tested on the raw name and on the series-normalized name; the raw name
                // is the source when it matches, so its form is kept.
                if (LooksLikeHsqOrHk(profileName) || LooksLikeHsqOrHk(normalized))
                {
                    string src = LooksLikeHsqOrHk(profileName) ? profileName : normalized;

                    // Sources are tried in order: mm fields on the row, then the raw name, then
                    // the normalized name.
                    var hsq = ReadHsqParamsFromRow(sp, src) ?? TryParseHsqParamsFromName(profileName) ?? TryParseHsqParamsFromName(normalized);
                    if (hsq != null)
                    {
                        return new IxneLia.Common.ExportSection
                        {
                            IsCustom = true,
                            CustomType = IxneLia.Common.CustomSectionType.Hsq,
                            StandardName = null,
                            StandardFullName = null,
                            Hsq = hsq,
                            Hatt = null
                        };
                    }

                    // If not found on row, try ReferencedProfiles object
                    var refObj = FindReferencedProfileByName(dto, profileName);
                    if (refObj != null)
                    {
                        var hsq2 = ReadHsqParamsFromProfileObject(refObj) ?? TryParseHsqParamsFromName(profileName) ?? TryParseHsqParamsFromName(normalized);
                        if (hsq2 != null)
                        {
                            hsq2.Name = src; // keep the resolved "HSQ 85x1,2x100" for display
                            return new IxneLia.Common.ExportSection
                            {
                                IsCustom = true,
                                CustomType = IxneLia.Common.CustomSectionType.Hsq,
                                StandardName = null,
                                StandardFullName = null,
                                Hsq = hsq2,
                                Hatt = null
                            };
                        }
                    }

                    
                    // Last HSQ/HK attempt by name alone, reached when neither the row nor a
                    // referenced entry gave parameters.
                    var hsqFromName = TryParseHsqParamsFromName(profileName) ?? TryParseHsqParamsFromName(normalized);
                    if (hsqFromName != null)
                    {
                        return new IxneLia.Common.ExportSection
                        {
                            IsCustom = true,
                            CustomType = IxneLia.Common.CustomSectionType.Hsq,
                            StandardName = null,
                            StandardFullName = null,
                            Hsq = hsqFromName,
                            Hatt = null
                        };
                    }
                }

                // Only fall through to I/Welded/Plate/Rectangular when not HSQ/HK
                if (TryParseOppIOrPlateSection(profileName, out IxneLia.Common.ExportSection customSection2))
                    return customSection2;

                // The normalized name is tried when the raw name did not parse as I, welded or
                // plate geometry.
                if (TryParseOppIOrPlateSection(normalized, out customSection2))
                    return customSection2;

                var stdName = NormalizeProfileName(sstr, profileName);
                if (!string.IsNullOrWhiteSpace(stdName))
                {
                    return new IxneLia.Common.ExportSection
                    {
                        IsCustom = false,
                        CustomType = IxneLia.Common.CustomSectionType.None,
                        StandardName = stdName,
                        StandardFullName = null,
                        Hsq = null,
                        Hatt = null
                    };
                }
            }

            // Null tells BuildExportModel to fall back to its default section.
            return null;
        }


        /// <summary>
        /// Builds a custom section only when the source names an explicit custom type; on false,
        /// section is always null. An empty or unknown type, or a reader that returns null, gives
        /// false.
        /// </summary>
        private bool TryReadExplicitCustomSectionFromProfileObject(object source, string preferredName, out IxneLia.Common.ExportSection section)
        {
            section = null;
            if (source == null) return false;

            // Binder writes explicit custom fields as: Opp_Type / OppType / CustomGeometryType.
            // Try to be tolerant with case and spacing, but don't guess from arbitrary geometry names.
            string oppType = NormalizeExplicitCustomType(GetString(source, "Opp_Type", "OppType", "CustomGeometryType"));
            // No explicit type means no custom geometry; geometry is not guessed from other
            // fields.
            if (oppType.Length == 0) return false;

            if (oppType == "I" || oppType == "WELDEDI")
            {
                var weldedI = ReadWeldedIParamsFromProfileObject(source, preferredName);
                if (weldedI == null) return false;

                section = new IxneLia.Common.ExportSection
                {
                    IsCustom = true,
                    CustomType = IxneLia.Common.CustomSectionType.WeldedI,
                    StandardName = null,
                    StandardFullName = null,
                    Hsq = null,
                    Hatt = null,
                    WeldedI = weldedI,
                    Plate = null
                };
                return true;
            }

            if (oppType == "PLATE")
            {
                var plate = ReadPlateParamsFromProfileObject(source, preferredName);
                if (plate == null) return false;

                section = new IxneLia.Common.ExportSection
                {
                    IsCustom = true,
                    CustomType = IxneLia.Common.CustomSectionType.Plate,
                    StandardName = null,
                    StandardFullName = null,
                    Hsq = null,
                    Hatt = null,
                    WeldedI = null,
                    Plate = plate
                };
                return true;
            }

            // Box and HK both export as the Hsq custom type and differ only in the isHk flag
            // passed to the reader.
            if (oppType == "BOX" || oppType == "WELDEDBOX")
            {
                var hsq = ReadBoxOrHkParamsFromProfileObject(source, preferredName, isHk: false);
                if (hsq == null) return false;

                section = new IxneLia.Common.ExportSection
                {
                    IsCustom = true,
                    CustomType = IxneLia.Common.CustomSectionType.Hsq,
                    StandardName = null,
                    StandardFullName = null,
                    Hsq = hsq,
                    Hatt = null,
                    WeldedI = null,
                    Plate = null
                };
                return true;
            }

            if (oppType == "HK")
            {
                var hk = ReadBoxOrHkParamsFromProfileObject(source, preferredName, isHk: true);
                if (hk == null) return false;

                section = new IxneLia.Common.ExportSection
                {
                    IsCustom = true,
                    CustomType = IxneLia.Common.CustomSectionType.Hsq,
                    StandardName = null,
                    StandardFullName = null,
                    Hsq = hk,
                    Hatt = null,
                    WeldedI = null,
                    Plate = null
                };
                return true;
            }

            return false;
        }
        /// <summary>
        /// Upper-cases the value, keeps only letters and digits, and maps aliases to the keys the
        /// caller tests. "Opp-I" becomes "OPPI" and then "I", "rhs" becomes "BOX", and "Welded I"
        /// becomes "WELDEDI", which is returned as is and matched by the caller. Null gives an
        /// empty string, and other values come back in their stripped form.
        /// </summary>
        private static string NormalizeExplicitCustomType(string value)
        {
            value = (value ?? string.Empty).Trim().ToUpperInvariant();

            var chars = new List<char>(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (char.IsLetterOrDigit(ch))
                    chars.Add(ch);
            }

            string key = new string(chars.ToArray());
            if (key == "OPPI" || key == "OPPSVEISTI" || key == "BUILTI")
                return "I";
            if (key == "OPPBOX" || key == "RHS" || key == "SHS")
                return "BOX";
            if (key == "OPPPLATE" || key == "PLT")
                return "PLATE";
            return key;
        }
    }
}
