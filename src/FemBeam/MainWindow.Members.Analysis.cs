using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Rendering;

namespace FemBeam
{
    /// <summary>MainWindow: supports from spans, case multipliers and result read-outs (deflections, reactions).</summary>
    public partial class MainWindow
    {
        private const int MaxAnalysisSpans = 5;

        // ---------------------------------------------------------------------
        // Spans and supports
        // ---------------------------------------------------------------------

        /// <summary>Number of spans of the model, 1..5 (the load-case keys G1..G5 exist for five spans).</summary>
        private int GetSpanCountClamped()
        {
            int n = 0;
            try { n = GetSpanLengths()?.Count ?? 0; } catch { }
            if (n < 1) n = 1;
            if (n > MaxAnalysisSpans) n = MaxAnalysisSpans;
            return n;
        }

        private int ClampSpan(int spanNo)
        {
            return ClampSpanIndex(spanNo);
        }

        /// <summary>Hinge distance from its span end, kept off the supports (see ClampHingePosition).</summary>
        private static double ClampHingeOffset_m(double offset_m, double spanLength_m, out bool clamped)
        {
            double value = ClampHingePosition(offset_m, spanLength_m, out bool hardClamped);
            clamped = hardClamped || Math.Abs(value - offset_m) > 1e-9;
            return value;
        }

        /// <summary>
        /// Rebuilds the supports table from the spans: one support at each span end (x = 0, L1, L1+L2 …),
        /// interior ones flagged. When the existing rows are kept, a support keeps its type and springs if a
        /// row stood at the same x, else (same number of supports, positions shifted by a length edit) the
        /// row with the same index; new supports are pinned.
        /// </summary>
        /// <param name="keepExisting">Keep the existing rows (false: every support starts pinned).</param>
        /// <param name="preserveNewSpanElasticDefaults">A new interior support takes the spring of the other interior supports when they are all elastic.</param>
        /// <param name="preferDtoSupports">The rows come from the project file: keep them.</param>
        /// <param name="mergeUserFamiliesAcrossSpans">A new interior support takes the type shared by all the other interior supports.</param>
        /// <param name="preserveData">Keep the existing rows (span-edit callers).</param>
        /// <param name="keepUserLocks">False: end an edit still open in the supports grid before the rows are read.</param>
        /// <param name="preserveUserSupports">Keep the existing rows (span-profile callers).</param>
        /// <param name="preserveExistingStiffness">False: commit the stiffness cells being edited first, so the rows carry the typed values.</param>
        private void RebuildSupportsFromSpans(
            bool keepExisting = true,
            bool preserveNewSpanElasticDefaults = false,
            bool preferDtoSupports = false,
            bool mergeUserFamiliesAcrossSpans = false,
            bool preserveData = false,
            bool keepUserLocks = true,
            bool preserveUserSupports = false,
            bool preserveExistingStiffness = true)
        {
            if (_supportInputs == null)
                return;

            List<double> spans = GetSpanLengths() ?? new List<double>();
            if (spans.Count == 0)
                return;

            if (!keepUserLocks)
            {
                try { SupportsGrid?.CommitEdit(DataGridEditingUnit.Cell, true); } catch { }
                try { SupportsGrid?.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
            }
            if (!preserveExistingStiffness)
                CommitSupportStiffnessBindingsNow();

            bool keep = keepExisting || preserveData || preserveUserSupports || preferDtoSupports;

            List<SupportInput> old = _supportInputs.Where(s => s != null).OrderBy(s => s.X).ToList();
            List<SupportInput> oldInterior = old.Where(s => s.IsInterior).ToList();

            var xs = new List<double> { 0.0 };
            double acc = 0.0;
            foreach (double L in spans)
            {
                acc += Math.Max(0.0, L);
                xs.Add(acc);
            }

            var used = new HashSet<SupportInput>();
            var rebuilt = new List<SupportInput>(xs.Count);
            for (int i = 0; i < xs.Count; i++)
            {
                double x = xs[i];
                bool interior = i > 0 && i < xs.Count - 1;

                SupportInput match = null;
                if (keep)
                {
                    // When spans were added or removed, an end row stays an end row (it follows the beam end below).
                    match = old.FirstOrDefault(s => !used.Contains(s) && Math.Abs(s.X - x) <= 1e-6
                                                    && (old.Count == xs.Count || s.IsInterior == interior));
                    if (match == null && old.Count == xs.Count && !used.Contains(old[i]))
                        match = old[i];
                }

                var row = new SupportInput { X = x, IsInterior = interior, Type = SupportType.Pinned };

                if (match != null)
                {
                    used.Add(match);
                    row.Type = match.Type;
                    row.IsElastic = match.IsElastic;
                    row.Kz = match.Kz;
                    row.Kr = match.Kr;
                }
                else if (interior && oldInterior.Count > 0)
                {
                    if (mergeUserFamiliesAcrossSpans && oldInterior.All(s => s.Type == oldInterior[0].Type))
                        row.Type = oldInterior[0].Type;

                    if (preserveNewSpanElasticDefaults && oldInterior.All(s => s.IsElastic))
                    {
                        row.IsElastic = row.CanUseElastic;
                        row.Kz = oldInterior[oldInterior.Count - 1].Kz;
                    }
                }
                else if (!interior && keep && old.Count > 0)
                {
                    // An end support follows the beam end (a span added or removed): it keeps its type and springs.
                    SupportInput oldEnd = i == 0 ? old[0] : old[old.Count - 1];
                    if (!oldEnd.IsInterior && !used.Contains(oldEnd))
                    {
                        used.Add(oldEnd);
                        row.Type = oldEnd.Type;
                        row.IsElastic = oldEnd.IsElastic;
                        row.Kz = oldEnd.Kz;
                        row.Kr = oldEnd.Kr;
                    }
                }

                // Setting the flag again refreshes what the row allows.
                row.IsInterior = interior;
                rebuilt.Add(row);
            }

            _supportInputs.Clear();
            foreach (SupportInput s in rebuilt)
                _supportInputs.Add(s);
        }

        // ---------------------------------------------------------------------
        // Case multipliers for the active analysis selection
        // ---------------------------------------------------------------------

        /// <summary>
        /// Case multipliers for the selected combination: its own factors when it has any (they win over
        /// the automatic ψ/γ rules); otherwise the design situation chosen in the Loads toolbar
        /// (ULS / SLS rare, frequent, quasi-permanent) applied with the leading variable case.
        /// Null means every case at 1.0.
        /// </summary>
        private Dictionary<string, double> BuildCaseMultipliersForCurrentSelection()
        {
            LoadCombination comb = _activeCombination;
            if (comb == null && AnalysisCombCombo != null)
                comb = AnalysisCombCombo.SelectedItem as LoadCombination;

            if (comb != null && !IsEmptyLoadCombination(comb))
            {
                Dictionary<string, double> fromFactors = BuildCaseMultFromCombination(comb);
                if (fromFactors != null && fromFactors.Count > 0)
                    return fromFactors;
            }

            DesignSituation situation = ReadLoadsToolbarDesignSituation();
            if (situation == DesignSituation.None)
                return null;

            return BuildAutoCaseMultipliers(situation, GetLeadingVariableKeyForDesign());
        }

        /// <summary>Design situation of the Loads toolbar combo (item tag or text: ULS, SLS_Rare …, Manual).</summary>
        private DesignSituation ReadLoadsToolbarDesignSituation()
        {
            ComboBox combo = FindName("DesignSituationCombo") as ComboBox;
            object selected = combo?.SelectedItem;
            if (selected == null)
                return DesignSituation.None;

            string text = (selected as ComboBoxItem)?.Tag as string
                          ?? ((selected as ComboBoxItem)?.Content ?? selected).ToString();
            text = (text ?? string.Empty).Trim().Replace(" ", "_").Replace("-", "_");

            if (Enum.TryParse(text, true, out DesignSituation parsed))
                return parsed;
            if (text.IndexOf("quasi", StringComparison.OrdinalIgnoreCase) >= 0) return DesignSituation.SLS_QuasiPerm;
            if (text.IndexOf("freq", StringComparison.OrdinalIgnoreCase) >= 0) return DesignSituation.SLS_Frequent;
            if (text.IndexOf("rare", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("charact", StringComparison.OrdinalIgnoreCase) >= 0) return DesignSituation.SLS_Rare;
            if (text.IndexOf("ULS", StringComparison.OrdinalIgnoreCase) >= 0) return DesignSituation.ULS;
            if (text.IndexOf("manual", StringComparison.OrdinalIgnoreCase) >= 0) return DesignSituation.Manual;
            return DesignSituation.None;
        }

        /// <summary>True for an entry that cannot be solved as a combination: no factors, or an envelope entry (ENV …).</summary>
        private static bool IsEnvelope(LoadCombination c)
        {
            if (IsEmptyLoadCombination(c))
                return true;

            string name = (c.Name ?? string.Empty).Trim();
            return name.StartsWith("ENV", StringComparison.OrdinalIgnoreCase)
                || name.IndexOf("envelope", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---------------------------------------------------------------------
        // Result read-outs
        // ---------------------------------------------------------------------

        /// <summary>Deflection (x, w) with the largest |w| over the whole beam (m).</summary>
        private static (double x, double w) FindMaxDeflection(BeamResult res)
        {
            if (res?.NodeX == null || res.NodeX.Length == 0)
                return (0.0, 0.0);

            return FindMaxAbsDeflectionInRange(res, res.NodeX[0], res.NodeX[res.NodeX.Length - 1]);
        }

        /// <summary>
        /// Deflection (x, w) with the largest |w| between xStart and xEnd, from the element shape
        /// functions (twenty points an element) and the nodes themselves.
        /// </summary>
        private static (double worstX, double worstY) FindMaxAbsDeflectionInRange(BeamResult res, double xStart, double xEnd)
        {
            double bestX = xStart, bestW = 0.0;
            if (res?.NodeX == null || res.D == null || res.Elements == null)
                return (bestX, bestW);

            if (xEnd < xStart)
            {
                double t = xStart; xStart = xEnd; xEnd = t;
            }

            void Consider(double x)
            {
                if (x < xStart - 1e-9 || x > xEnd + 1e-9) return;
                if (TryEvalDeflectionAt(res, x, out double w) && Math.Abs(w) > Math.Abs(bestW))
                {
                    bestW = w;
                    bestX = x;
                }
            }

            const int samples = 20;
            for (int e = 0; e < res.Elements.Length; e++)
            {
                int n1 = res.Elements[e].Node1, n2 = res.Elements[e].Node2;
                if (n1 < 0 || n2 >= res.NodeX.Length) continue;

                double x1 = res.NodeX[n1], x2 = res.NodeX[n2];
                if (x2 < xStart - 1e-9 || x1 > xEnd + 1e-9) continue;

                for (int k = 0; k <= samples; k++)
                    Consider(x1 + (x2 - x1) * k / samples);
            }

            Consider(xStart);
            Consider(xEnd);
            return (bestX, bestW);
        }

        /// <summary>Node deflections (x, w) in m, w upward positive.</summary>
        private static List<(double, double)> BuildDeflectionPolyline_m(BeamResult result, double[] nodeX)
        {
            var poly = new List<(double, double)>();
            if (result?.D == null || nodeX == null)
                return poly;

            for (int i = 0; i < nodeX.Length; i++)
            {
                int dof = GetDofIndex(i, 0, 2);
                if (dof >= result.D.Length) break;
                poly.Add((nodeX[i], result.D[dof]));
            }
            return poly;
        }

        /// <summary>Largest |w| of each span in mm (key: span number, 1-based).</summary>
        private static Dictionary<int, double> ComputeSpanMaxDeflections_mm(List<(double, double)> poly, List<double> spans)
        {
            var result = new Dictionary<int, double>();
            if (poly == null || spans == null)
                return result;

            double x0 = 0.0;
            for (int s = 0; s < spans.Count; s++)
            {
                double x1 = x0 + spans[s];
                double max = 0.0;
                foreach ((double x, double w) in poly)
                {
                    if (x >= x0 - 1e-9 && x <= x1 + 1e-9)
                        max = Math.Max(max, Math.Abs(w) * 1000.0);
                }
                result[s + 1] = max;
                x0 = x1;
            }
            return result;
        }

        /// <summary>Vertical reaction (kN, upward positive) of the last result at the node nearest x.</summary>
        private double GetReactionAtX(double x)
        {
            BeamResult res = _lastResult;
            if (res?.NodeX == null || res.Reactions == null)
                return 0.0;

            int node = FindNodeIndexAtX(res.NodeX, x);
            if (node < 0)
                return 0.0;

            int dof = GetDofIndex(node, 0, 2);
            return dof < res.Reactions.Length ? res.Reactions[dof] : 0.0;
        }

        /// <summary>Span (0-based) holding x, from the span start positions (n+1 values).</summary>
        private static int FindSpanIndex(double[] spanStartX, double x)
        {
            if (spanStartX == null || spanStartX.Length < 2)
                return 0;

            int n = spanStartX.Length - 1;
            for (int i = 0; i < n; i++)
            {
                if (x <= spanStartX[i + 1] + 1e-9)
                    return i;
            }
            return n - 1;
        }

        // ---------------------------------------------------------------------
        // Load sketch
        // ---------------------------------------------------------------------

        /// <summary>
        /// Sums the distributed loads of each type into one piecewise-linear band (the "sum loads"
        /// display): the beam is cut at every load end and the intensities of one type are added per piece.
        /// </summary>
        private static List<BeamRenderer.SketchDistLoad> CombineForStacking(double totalLength, List<BeamRenderer.SketchDistLoad> loads)
        {
            var result = new List<BeamRenderer.SketchDistLoad>();
            if (loads == null || loads.Count == 0)
                return result;

            foreach (IGrouping<string, BeamRenderer.SketchDistLoad> group in loads
                         .Where(l => l != null && l.X2 > l.X1 + 1e-9)
                         .GroupBy(l => l.Type ?? "G", StringComparer.OrdinalIgnoreCase))
            {
                List<BeamRenderer.SketchDistLoad> items = group.ToList();
                List<double> cuts = items.SelectMany(l => new[] { l.X1, l.X2 })
                    .Select(x => Math.Max(0.0, Math.Min(totalLength, x)))
                    .OrderBy(x => x)
                    .ToList();

                var xs = new List<double>();
                foreach (double c in cuts)
                    AddUniqueTol(xs, c);

                for (int i = 0; i + 1 < xs.Count; i++)
                {
                    double a = xs[i], b = xs[i + 1];
                    if (b - a <= 1e-9) continue;

                    double qa = 0.0, qb = 0.0;
                    foreach (BeamRenderer.SketchDistLoad l in items)
                    {
                        if (l.X1 > a + 1e-9 || l.X2 < b - 1e-9) continue;
                        qa += Interpolate(l, a);
                        qb += Interpolate(l, b);
                    }

                    if (Math.Abs(qa) < 1e-12 && Math.Abs(qb) < 1e-12) continue;

                    result.Add(new BeamRenderer.SketchDistLoad { X1 = a, X2 = b, Q1_kNpm = qa, Q2_kNpm = qb, Type = group.Key });
                }
            }

            return result;

            static double Interpolate(BeamRenderer.SketchDistLoad l, double x)
            {
                double len = l.X2 - l.X1;
                if (len <= 1e-12) return l.Q1_kNpm;
                double t = (x - l.X1) / len;
                return l.Q1_kNpm + (l.Q2_kNpm - l.Q1_kNpm) * t;
            }
        }
    }
}
