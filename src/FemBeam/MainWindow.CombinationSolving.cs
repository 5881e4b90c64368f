/*
 * Turns user load combinations into per-case multiplier dictionaries and solves the beam for them,
 * feeding the design moment, shear and diagrams. It also filters SLS combinations, builds factored
 * load sets and reads cached results. A combination's Factors map case keys of the form pattern
 * plus span number to multipliers. BuildCaseMultFromCombination keeps only keys within the current
 * span count (capped at 5) and pads each known case with 0.0 before SolveWithCaseMultipliers runs.
 * UpdateDesignAnalysis picks one combination or a ULS/ALS set, keeps the governing moment and
 * shear results, and raises change notifications for the design bindings. Helper methods keep the
 * analysis case combo box selected by case key; shared state includes _cases, _combinations, the
 * load input lists and the two caches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using FemBeam.Import;
using FemBeam.CoreModel;
using FemBeam.Solver;
using FemBeam.Design;
using FemBeam.Preferences;
using FemBeam.TemporaryStructures;
using FemBeam.FrameEngine;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridRow = System.Windows.Controls.DataGridRow;
using Path = System.IO.Path;

namespace FemBeam
{
    public partial class MainWindow : Window, FemBeam.Design.IJointsShearProvider
    {
        #region Design Navigator wiring (navigation only; inputs stay intact)

        // Tolerates double / float / decimal / int / long / short / byte and
        // invariant-culture strings (handles '.'/',' when CurrentCulture is en-GB).
        private static bool TryConvertJointsToDouble(object? raw, out double value)
        {
            // Boxed numeric types convert directly. Anything else becomes an invariant-culture
            // string and goes through TryParseJointsInvariant, so a boxed string "0,5" ends up as
            // 0.5. Null or unparseable input returns false with value 0.0.
            value = 0.0;
            if (raw == null) return false;

            if (raw is double d) { value = d; return true; }
            if (raw is float f) { value = f; return true; }
            if (raw is decimal m) { value = (double)m; return true; }
            if (raw is int i) { value = i; return true; }
            if (raw is long lng) { value = lng; return true; }
            if (raw is short s) { value = s; return true; }
            if (raw is byte b) { value = b; return true; }

            var text = System.Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture);
            return TryParseJointsInvariant(text, out value);
        }

        private static bool TryParseJointsInvariant(string? text, out double value)
        {
            value = 0.0;
            // Null, empty or whitespace-only text fails before any parsing and leaves value at
            // 0.0.
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Accept both '.' and ',' as decimal markers so an en-GB locale still
            // reads '0.5' (US) and '0,5' (Polish/DE) the same way.
            var normalized = text.Trim().Replace(',', '.');
            // NumberStyles.Float permits surrounding whitespace, a leading sign, one decimal point
            // and an exponent, but no group separators. After the comma swap, "1,5e3" parses as
            // 1500.
            return double.TryParse(
                normalized,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        private static bool IsJointsFinite(double value)
        {
            // Rejects NaN and both infinities; every other double, including zero and negatives,
            // counts as finite.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>True when the lock-combinations flag in Application.Properties
        /// is set to true. Callers use this to short-circuit the block of work that
        /// would otherwise rebuild _combinations.</summary>
        private bool AreCombinationsAutoLocked()
        {
            // Any exception while reading application properties is swallowed and treated as
            // unlocked. Only a stored value of type bool is honoured; a missing key, a null or a
            // value of another type also yields false.
            try
            {
                var app = Application.Current;
                if (app == null) return false;
                if (app.Properties.Contains(AppProp_LockCombinations))
                {
                    var v = app.Properties[AppProp_LockCombinations];
                    if (v is bool b) return b;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// No-op when there are no case keys. When cases exist, every combination gets
        /// an explicit factor for every case key (default 0) — identical rules for all combos.
        /// </summary>
        private void EnsureCombinationsHaveAllCaseKeys()
        {
            // Existing factors are never overwritten; only missing keys are added at 0.0. A case
            // key is added only if LoadCase.TryParsePatternAndSpan accepts it and its span lies in
            // 1..5, so blank or unparseable keys are skipped. A combination with null Factors
            // first gets a new case-insensitive dictionary, so "g1" and "G1" share one entry.
            if (_cases == null || _combinations == null) return;
            foreach (var comb in _combinations)
            {
                if (comb == null) continue;
                if (comb.Factors == null)
                    comb.Factors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                foreach (var lc in _cases)
                {
                    if (lc == null) continue;
                    string key = lc.Key;
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    string pat;
                    int span;
                    if (!LoadCase.TryParsePatternAndSpan(key, out pat, out span)) continue;
                    if (span < 1 || span > 5) continue;
                    if (!comb.Factors.ContainsKey(key))
                        comb.Factors[key] = 0.0;
                }
            }
        }

        /// <summary>Project default UDLs on the first beam: permanent G and variable Q (same case keys as dynamic pattern UDLs).</summary>
        private void AddDefaultSimpleUdls_FirstBeam()
        {
            // EnsureSpanSplitCases runs before anything else. The method then returns at once if
            // any simple UDL already exists, so defaults are added only to an empty list and the
            // refresh steps below are skipped in that case.
            EnsureSpanSplitCases();
            if (_simpleUdlInputs == null)
                _simpleUdlInputs = new ObservableCollection<SimpleUdlInput>();

            if (_simpleUdlInputs.Count > 0) return;

            // Settings are loaded best-effort: if loading throws or returns null, both defaults
            // are included, with 20 kN/m permanent and 10 kN/m variable.
            UserOptionsSettings? p = null;
            try
            {
                p = LoadUserOptionsSettingsSafe();
                p?.Normalize();
            }
            catch
            {
            }

            bool incG = p == null || p.IncludeDefaultPermanentUdl;
            bool incQ = p == null || p.IncludeDefaultVariableUdl;
            double gVal = p?.DefaultPermanentUdl_kNpm ?? 20.0;
            double qVal = p?.DefaultVariableUdl_kNpm ?? 10.0;

            // A default whose magnitude is not above 1e-12 is treated as switched off, so a
            // setting of 0 adds no row even when its include flag is set.
            if (incG && Math.Abs(gVal) > 1e-12)
                _simpleUdlInputs.Add(new SimpleUdlInput
                {
                    Beam = 0,
                    QkNpm = gVal,
                    Type = "G",
                    CaseKey = LoadCase.BuildLegacyKey("G", 1),
                    WholeBeam = true
                });
            if (incQ && Math.Abs(qVal) > 1e-12)
                _simpleUdlInputs.Add(new SimpleUdlInput
                {
                    Beam = 0,
                    QkNpm = qVal,
                    Type = "Q",
                    CaseKey = LoadCase.BuildLegacyKey("Q", 1),
                    WholeBeam = true
                });

            // Bind only if not already attached (avoid resetting user DataGrid state / column layout).
            if (SimpleUdlGrid != null && !ReferenceEquals(SimpleUdlGrid.ItemsSource, _simpleUdlInputs))
                SimpleUdlGrid.ItemsSource = _simpleUdlInputs;
            // After the list changes, the grid, load filter, beam sketch and main drawing are
            // refreshed. A recalculation is requested only when the auto-update box is ticked.
            SimpleUdlGrid?.Items.Refresh();

            RequestApplyLoadsFilter();
            RedrawBeamSketch();
            Redraw(false);

            if (AutoUpdateCheckBox?.IsChecked == true)
                RequestAutoRecalc();
        }

        /// <summary>
        /// Solves the selected design combination (or the ULS/ALS envelope) and updates
        /// the design moment and shear; optionally refreshes the diagrams with the
        /// governing result.
        /// </summary>
        private void UpdateDesignAnalysis(bool updateDiagrams = false, bool applyGeometryAndLoads = false, bool preferDesignSelection = false)
        {
            // A blocked calculation returns before any property change is raised. The returns
            // inside the try block below also leave the method without reaching the Raise calls at
            // the end; those run only when the block finishes or an exception is swallowed.
            if (ShouldBlockCalculationNow()) return;
            // Applying the governing result to the model view is the same as refreshing the diagrams with it.
            updateDiagrams = updateDiagrams || applyGeometryAndLoads;
            try
            {
                var spans = GetSpanLengths();
                if (spans == null || spans.Count == 0) return;
                if (_combinations == null || _combinations.Count == 0) return;
                var allCombs = _combinations.Where(c => c != null).ToList();
                if (allCombs.Count == 0) return;

                List<LoadCombination> combos;
                // Envelope mode is used unless preferDesignSelection is set and a design
                // combination is selected. The envelope set is every combination whose stored or
                // name-inferred limit state is ULS or ALS, falling back to all combinations when
                // none qualify. With a preferred selection, the single chosen combination still
                // passes through the envelope loop below when DesignUseEnvelope is true.
                if (DesignUseEnvelope && !(preferDesignSelection && DesignSelectedCombination != null))
                {
                    combos = allCombs.Where(c => IsUlsOrAlsState(GetEffectiveLimitState(c))).ToList();
                    if (combos.Count == 0) combos = allCombs;
                }
                else
                {
                    // Single-combination mode prefers the user's selection, then the first ULS/ALS
                    // combination, then the first combination of any kind.
                    var chosen = DesignSelectedCombination
                        ?? allCombs.FirstOrDefault(c => IsUlsOrAlsState(GetEffectiveLimitState(c)))
                        ?? allCombs.FirstOrDefault();
                    if (chosen == null) return;
                    combos = new List<LoadCombination> { chosen };
                }

                BeamResult? envM = null;
                BeamResult? envV = null;
                string? govMName = null;
                string? govVName = null;
                double bestM = double.NegativeInfinity;
                double bestV = double.NegativeInfinity;

                // Moment and shear governors are tracked separately, so they may come from
                // different combinations, and the strict comparison keeps the first one on ties.
                // Example: A gives M 50 kNm, V 30 kN and B gives M 40, V 35; the result is MEd 50
                // from A and VEd 35 from B. Combinations that fail to build or solve are skipped.
                // If none solves, the previous design values stay and the info text reads "(n/a)".
                if (DesignUseEnvelope)
                {
                    foreach (var comb in combos)
                    {
                        var caseMult = BuildCaseMultFromCombination(comb);
                        if (caseMult == null) continue;
                        if (!SolveWithCaseMultipliers(caseMult, out var res) || res == null) continue;
                        double thisM = GetMaxAbsMoment(res);
                        if (thisM > bestM) { bestM = thisM; envM = res; govMName = comb.Name ?? "(n/a)"; }
                        double thisV = GetMaxAbsShear(res);
                        if (thisV > bestV) { bestV = thisV; envV = res; govVName = comb.Name ?? "(n/a)"; }
                    }
                    // Recomputing the maxima from the stored results gives the same values as
                    // bestM and bestV.
                    if (envM != null) DesignMEd_kNm = GetMaxAbsMoment(envM);
                    if (envV != null) DesignVEd_kN  = GetMaxAbsShear(envV);
                    DesignMomentSourceInfo = $"ULS/ALS envelope: M gov = {govMName ?? "(n/a)"}; V gov = {govVName ?? "(n/a)"}";
                }
                else
                {
                    var chosen = combos[0];
                    var caseMult = BuildCaseMultFromCombination(chosen);
                    // A failed build or solve here returns early, leaving the earlier design
                    // values, the summary box and the bindings untouched.
                    if (caseMult == null) return;
                    if (!SolveWithCaseMultipliers(caseMult, out var res) || res == null) return;
                    DesignMEd_kNm = GetMaxAbsMoment(res);
                    DesignVEd_kN  = GetMaxAbsShear(res);
                    envM = res;
                    envV = res;
                    govMName = chosen.Name ?? "(n/a)";
                    govVName = govMName;
                    DesignMomentSourceInfo = $"Design combination: {govMName}";
                }

                if (updateDiagrams)
                {
                    // In envelope mode the diagrams show the moment-governing result, or the
                    // shear-governing one if no moment result exists. In single mode both refer to
                    // the same solve.
                    BeamResult? diagramRef = DesignUseEnvelope ? (envM ?? envV) : envM;
                    if (diagramRef != null)
                    {
                        // _lastResult is set to the governing result before ShowResults.
                        // InvalidateEnvelopeCache runs before RedrawEnvelopeOrNormal, and the
                        // fitted redraw comes last.
                        _lastResult = diagramRef;
                        ShowResults(diagramRef);
                        InvalidateEnvelopeCache();
                        RedrawEnvelopeOrNormal();
                        Redraw(fitSketch: true);
                    }
                }

                UpdateDesignSummaryBox();
            }
            catch
            {
                // Design summary is secondary; do not block load editing or solving.
            }

            // Besides the three values set above, the resistance, utilisation, pass and shear-note
            // properties are raised so their bindings re-read them after each completed run.
            Raise(nameof(DesignMEd_kNm));
            Raise(nameof(DesignVEd_kN));
            Raise(nameof(DesignMomentSourceInfo));
            Raise(nameof(DesignMRd_kNm));
            Raise(nameof(DesignEta_M));
            Raise(nameof(DesignPass_ULS));
            Raise(nameof(DesignVRd_kN));
            Raise(nameof(DesignEta_V));
            Raise(nameof(DesignPass_Shear));
            Raise(nameof(DesignShearNote));
            Raise(nameof(DesignShearCheckAvailable));
        }

        /// <summary>
        /// Converts a user-facing LoadCombination into the caseMult dictionary
        /// that SolveWithCaseMultipliers expects.
        /// Case keys are always PATTERN+span (e.g. "G1", "Q2"); multipliers are taken straight from Factors.
        /// </summary>
        private Dictionary<string, double>? BuildCaseMultFromCombination(LoadCombination comb)
        {
            // The span count n is clamped to 1..5, and any key whose span number falls outside
            // 1..n is dropped. Example: with two spans, Factors {G1: 1.35, Q3: 1.5} and cases G1,
            // G2, Q1, Q2 give {G1: 1.35, G2: 0, Q1: 0, Q2: 0}; Q3 is discarded because 3 > n.
            if (comb == null) return null;
            var spans = GetSpanLengths();
            int n = spans != null ? spans.Count : 0;
            if (n <= 0) n = 1;
            if (n > 5) n = 5;

            // Case-insensitive keys, so "g1" from Factors and "G1" from _cases land in one entry.
            var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (comb.Factors != null)
            {
                foreach (var kv in comb.Factors)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                    string k = kv.Key.Trim();
                    string pat;
                    int span;
                    if (!LoadCase.TryParsePatternAndSpan(k, out pat, out span)) continue;
                    if (span < 1 || span > n) continue;
                    if (string.IsNullOrWhiteSpace(pat)) continue;
                    // Preserve the user-typed multiplier, including 0 and product combinations.
                    dict[k] = kv.Value;
                }
            }
            // Always anchor every known case key at least at 0.0, so the engine never
            // sees missing cases.
            if (_cases != null)
            {
                foreach (var lc in _cases)
                {
                    if (lc == null) continue;
                    string key = lc.Key;
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    string pat;
                    int span;
                    if (!LoadCase.TryParsePatternAndSpan(key.Trim(), out pat, out span)) continue;
                    if (span < 1 || span > n) continue;
                    if (string.IsNullOrWhiteSpace(pat)) continue;
                    // Padding never overwrites a factor copied from the combination.
                    if (!dict.ContainsKey(key)) dict[key] = 0.0;
                }
            }
            return dict;
        }

        /// <summary>SLS combinations that match the selected SLS limit state; falls back
        /// to all SLS combinations when none match.</summary>
        private List<LoadCombination> GetSlsCombinationsForChosenSituation()
        {
            // Reads the LoadCombinations property rather than _combinations, and a null collection
            // behaves as empty.
            var allSls = (LoadCombinations ?? new ObservableCollection<LoadCombination>())
                .Where(c => c != null)
                .ToList();
            List<LoadCombination> allFiltered = allSls
                .Where(c => IsSlsLimitState(GetEffectiveLimitState(c)))
                .ToList();

            // With no SLS combinations the empty list is returned. If the wanted limit state is
            // None or not an SLS state, every SLS combination is returned; otherwise only exact
            // matches are, falling back to all SLS ones when nothing matches.
            if (allFiltered.Count == 0) return allFiltered;
            CombinationLimitState wanted = GetWantedSlsLimitState();
            if (wanted == CombinationLimitState.None) return allFiltered;
            if (!IsSlsLimitState(wanted)) return allFiltered;

            List<LoadCombination> matched = allFiltered
                .Where(c => GetEffectiveLimitState(c) == wanted)
                .ToList();
            return matched.Count > 0 ? matched : allFiltered;
        }

        // Uses the LimitState stored on the combination; combinations without a
        // stored value (LimitState == None) fall back to inference from the name.
        private static CombinationLimitState GetEffectiveLimitState(LoadCombination c)
        {
            // A stored limit state other than None always wins over the name; a null combination
            // yields None.
            if (c == null) return CombinationLimitState.None;
            if (c.LimitState != CombinationLimitState.None) return c.LimitState;
            return c.InferLimitStateFromName();
        }

        /// <summary>Runs a full beam solve for one user combination. Returns null on solver failure.</summary>
        private BeamResult? SolveCombination(LoadCombination comb)
        {
            // Returns null when the combination is null, its multipliers cannot be built or the
            // solver reports failure.
            if (comb == null) return null;
            var caseMult = BuildCaseMultFromCombination(comb);
            if (caseMult == null) return null;
            if (!SolveWithCaseMultipliers(caseMult, out var res)) return null;
            return res;
        }

        /// <summary>Cache-aware wrapper around SolveCombination, keyed by combination name.</summary>
        private BeamResult? SolveCombinationCached(LoadCombination comb)
        {
            if (comb == null) return null;
            // The cache key is only the combination name. Unnamed combinations are never cached,
            // and two combinations sharing a name share one entry. Changed factors under an
            // unchanged name still return the stored result until that entry is removed. Null
            // results are not stored, so a failed solve is retried on the next call.
            if (!string.IsNullOrWhiteSpace(comb.Name) &&
                _comboCache.TryGetValue(comb.Name, out var hit))
                return hit;
            var solved = SolveCombination(comb);
            if (solved != null && !string.IsNullOrWhiteSpace(comb.Name))
                _comboCache[comb.Name] = solved;
            return solved;
        }

        /// <summary>
        /// Builds the effective LoadInput set for a combination by applying Factors[caseKey] to each
        /// LoadInput's QStart/QEnd (for dist loads) or P (for point loads).
        /// </summary>
        private void AssembleEffectiveLoadsForCombination(
            LoadCombination comb,
            out double P_eff_kN,
            out double q1_eff_kNpm,
            out double q2_eff_kNpm,
            out List<PointLoadInput> pts_eff,
            out List<DistLoadInput> dists_eff)
        {
            // F looks up the multiplier for a load's case key; a blank key or a key absent from
            // Factors gives 0.0, which drops that load below. It is only called after the null
            // check on comb.
            double F(string caseKey)
            {
                if (string.IsNullOrWhiteSpace(caseKey)) return 0.0;
                if (!comb.Factors.TryGetValue(caseKey, out var f)) return 0.0;
                return f;
            }

            P_eff_kN = 0.0;
            q1_eff_kNpm = 0.0;
            q2_eff_kNpm = 0.0;
            pts_eff = new List<PointLoadInput>();
            dists_eff = new List<DistLoadInput>();

            if (comb == null) return;

            // Each copy keeps the beam, position, type and case key and scales only the force, so
            // PkN 10 with factor 1.35 becomes 13.5. Loads with a factor within 1e-12 of zero are
            // left out.
            foreach (var p in _pointLoadInputs)
            {
                double f = F(p.CaseKey);
                if (Math.Abs(f) < 1e-12) continue;  // drop factor-0 loads
                pts_eff.Add(new PointLoadInput
                {
                    Beam    = p.Beam,
                    X       = p.X,
                    PkN     = p.PkN * f,
                    Type    = p.Type,
                    CaseKey = p.CaseKey,
                });
            }

            // Both end intensities are scaled by the same factor, so the load shape is kept:
            // QStart 5 and QEnd 8 with factor 1.5 become 7.5 and 12.
            foreach (var d in _distLoadInputs)
            {
                double f = F(d.CaseKey);
                if (Math.Abs(f) < 1e-12) continue;
                dists_eff.Add(new DistLoadInput
                {
                    Beam    = d.Beam,
                    XStart  = d.XStart,
                    XEnd    = d.XEnd,
                    QStart  = d.QStart * f,
                    QEnd    = d.QEnd * f,
                    Type    = d.Type,
                    CaseKey = d.CaseKey,
                });
            }
        }

        /// <summary>Assemble per-combination effective loads in beam-grid coordinates,
        /// using Factors[caseKey] as the load multipliers.</summary>
        private void AssembleEffectiveLoadsForCombination_SLS(
            LoadCombination comb,
            System.Collections.Generic.IList<double> spans,
            out double[] nodeX,
            out BeamBoundary boundary,
            out List<PointLoad> pointLoads,
            out List<DistLoad> distLoads)
        {
            // Cumulative span-offset helpers.
            double SpanOffset(int beamIndex)
            {
                // Beam indices are 1-based, so the offset sums the lengths of all earlier spans.
                // For spans [4, 6, 5], beam 1 starts at 0 and beam 3 at 4 + 6 = 10; indices past
                // the list stop at its end.
                double acc = 0.0;
                int last = beamIndex - 1;
                for (int m = 0; m < last && m < spans.Count; m++) acc += spans[m];
                return acc;
            }
            double FactorForCase(string caseKey)
            {
                // A null combination or null Factors gives factor 0, so every load is then
                // skipped.
                if (comb == null || comb.Factors == null) return 0.0;
                return comb.Factors.TryGetValue(caseKey, out double f) ? f : 0.0;
            }

            var elements = new List<double>();
            double totalLength = spans.Sum();
            // Node positions come from BeamSolver.BuildNodeXMulti over all spans with
            // MaxElementLength, and every node starts with no support.
            nodeX = BeamSolver.BuildNodeXMulti(spans, MaxElementLength, elements);
            int nodeCount = nodeX.Length;

            boundary = new BeamBoundary { NodeSupports = new SupportType[nodeCount] };
            for (int i = 0; i < nodeCount; i++) boundary.NodeSupports[i] = SupportType.None;

            foreach (var s in _supportInputs)
            {
                // Support positions are global, clamped to the total length and snapped to a node
                // by FindNodeIndexAtX. When several supports share a node the strongest wins,
                // Fixed over Hinge, whatever the input order. Any other type is recorded as None
                // unless the node already holds Fixed or Hinge.
                double xs = Math.Max(0.0, Math.Min(totalLength, s.X));
                int idx = FindNodeIndexAtX(nodeX, xs);
                SupportType existing = boundary.NodeSupports[idx];
                SupportType proposed = s.Type;
                if      (proposed == SupportType.Fixed || existing == SupportType.Fixed) boundary.NodeSupports[idx] = SupportType.Fixed;
                else if (proposed == SupportType.Hinge || existing == SupportType.Hinge) boundary.NodeSupports[idx] = SupportType.Hinge;
                else boundary.NodeSupports[idx] = SupportType.None;
            }

            pointLoads = new List<PointLoad>();
            distLoads  = new List<DistLoad>();

            foreach (var p in _pointLoadInputs)
            {
                double factor = FactorForCase(p.CaseKey);
                if (Math.Abs(factor) < 1e-12) continue;
                // Point load X is local to its span. It is clamped into that span, shifted by the
                // span offset, then expressed relative to the start node of the element
                // FindElementIndex returns. Loads on a beam number outside 1..span count, or with
                // no valid element, are skipped.
                if (p.Beam < 1 || p.Beam > spans.Count) continue;
                double beamLen = spans[p.Beam - 1];
                double xLocal = Math.Max(0.0, Math.Min(beamLen, p.X));
                double xGlobal = SpanOffset(p.Beam) + xLocal;
                int ei = FindElementIndex(nodeX, xGlobal);
                if (ei < 0 || ei >= nodeX.Length - 1) continue;
                double xOnElem = xGlobal - nodeX[ei];
                pointLoads.Add(new PointLoad
                {
                    ElementIndex = ei,
                    XLocal = xOnElem,
                    P = p.PkN * factor,
                    Type = p.Type,
                });
            }

            foreach (var d in _distLoadInputs)
            {
                double factor = FactorForCase(d.CaseKey);
                if (Math.Abs(factor) < 1e-12) continue;
                if (d.Beam < 1 || d.Beam > spans.Count) continue;
                double beamLen = spans[d.Beam - 1];
                double xa = d.XStart;
                double xb = d.XEnd;
                double qa = d.QStart * factor;
                double qb = d.QEnd   * factor;
                // Reversed ends are swapped together with their intensities so that xa < xb. The
                // slope dq uses the unclipped ends, and the intensities are re-evaluated on that
                // line after clipping to the span. Example: xa -1, xb 3, qa 0, qb 8 give dq 2;
                // clipping xa to 0 makes qa 2, and qb stays 8. Pieces shorter than 1e-9 are
                // skipped.
                if (xb < xa) { (xa, xb) = (xb, xa); (qa, qb) = (qb, qa); }
                double xa0 = xa; double qa0 = qa; double dq = (xb - xa) > 1e-12 ? (qb - qa) / (xb - xa) : 0.0;
                xa = Math.Max(0.0, xa);
                xb = Math.Min(beamLen, xb);
                if (xb <= xa + 1e-9) continue;
                qa = qa0 + dq * (xa - xa0); qb = qa0 + dq * (xb - xa0);

                // Span-local ends become global positions and are clamped again to the total beam
                // length.
                double xLocalA = SpanOffset(d.Beam) + xa;
                double xLocalB = SpanOffset(d.Beam) + xb;
                double xStart = Math.Max(0.0, xLocalA);
                double xEnd   = Math.Min(totalLength, xLocalB);
                double gspan = xEnd - xStart;
                if (gspan <= 1e-9) continue;

                // The load is split over every element it overlaps. Each piece takes the linearly
                // interpolated intensities at its ends, with local coordinates measured from the
                // element's start node. Example: a global load from 2 to 6 m rising from 2 to 10
                // kN/m, over nodes at 0, 4 and 8 m, becomes 2→6 kN/m on 2..4 m of element 0 and
                // 6→10 kN/m on 0..2 m of element 1.
                for (int ei = 0; ei < nodeX.Length - 1; ei++)
                {
                    double elStart = nodeX[ei];
                    double elEnd   = nodeX[ei + 1];
                    double sx = Math.Max(elStart, xStart);
                    double ex = Math.Min(elEnd,   xEnd);
                    if (ex <= sx + 1e-9) continue;

                    double u0 = (sx - xStart) / gspan;
                    double u1 = (ex - xStart) / gspan;
                    double q_startAtSub = qa + (qb - qa) * u0;
                    // Written from the far end, this equals qa + (qb - qa) * u1.
                    double q_endAtSub   = qb - (qb - qa) * (1.0 - u1);

                    double localStart = sx - elStart;
                    double localEnd   = ex - elStart;
                    distLoads.Add(new DistLoad
                    {
                        ElementIndex = ei,
                        XStart = localStart,
                        XEnd   = localEnd,
                        qStart = q_startAtSub,
                        qEnd   = q_endAtSub,
                        Type   = d.Type,
                    });
                }
            }
        }

        /// <summary>Returns the cached per-span max |delta| for (comb, spanIndex) in mm, or NaN if absent.</summary>
        private bool TryGetCachedSpanDeflection_mm(LoadCombination comb, int spanIndex, out double dmax_mm)
        {
            // The deflection cache is looked up by the combination object and holds per-span
            // maxima. A missing entry, span map or span index returns false with NaN.
            dmax_mm = double.NaN;
            if (comb == null) return false;
            if (_combDeflCache.TryGetValue(comb, out var v) &&
                v?.SpanMaxDelta_mm != null &&
                v.SpanMaxDelta_mm.TryGetValue(spanIndex, out var d))
            {
                dmax_mm = d;
                return true;
            }
            return false;
        }

        /// <summary>Returns the cached (x_m, delta_m) polyline for the combination, or false.</summary>
        private bool TryGetCachedDeflectionPolyline_m(LoadCombination comb, out IReadOnlyList<(double x, double delta)> poly)
        {
            // poly stays null whenever false is returned, including for a cached entry without a
            // polyline.
            poly = null;
            if (comb == null) return false;
            if (_combDeflCache.TryGetValue(comb, out var v) &&
                v?.DeflectionPolyline != null)
            {
                poly = v.DeflectionPolyline;
                return true;
            }
            return false;
        }

        private bool MatchesLoadsTabPattern(string caseKey)
        {
            // With no active Loads-tab pattern, or a blank case key, every key matches. A key that
            // parses with a non-empty pattern matches when that pattern equals the active one,
            // ignoring case: with "Q" active, "Q2" matches and "G1" does not. Other keys fall back
            // to a prefix test.
            if (string.IsNullOrWhiteSpace(_activePatternKeyLoadsTab)) return true;
            if (string.IsNullOrWhiteSpace(caseKey)) return true;

            string pat;
            int span;
            if (LoadCase.TryParsePatternAndSpan(caseKey, out pat, out span)
                && !string.IsNullOrWhiteSpace(pat))
                return string.Equals(pat, _activePatternKeyLoadsTab, StringComparison.OrdinalIgnoreCase);

            return caseKey.StartsWith(_activePatternKeyLoadsTab, StringComparison.OrdinalIgnoreCase);
        }

        private static bool CaseKeyMatchesPattern(string caseKey, string patternKey)
        {
            // Applies the same rule for an explicit pattern, except that a parsed key is compared
            // by its pattern even when that pattern is blank.
            if (string.IsNullOrWhiteSpace(patternKey)) return true;
            if (string.IsNullOrWhiteSpace(caseKey)) return true;

            string pat;
            int span;
            if (LoadCase.TryParsePatternAndSpan(caseKey, out pat, out span))
                return string.Equals(pat, patternKey, StringComparison.OrdinalIgnoreCase);

            return caseKey.StartsWith(patternKey, StringComparison.OrdinalIgnoreCase);
        }

        private void SyncAnalysisCaseComboToKey(string selectedKey)
        {
            if (AnalysisCaseCombo == null) return;
            if (string.IsNullOrWhiteSpace(selectedKey)) return;
            selectedKey = selectedKey.Trim();

            // "All" is handled first: it selects an "All" entry if the list has one, otherwise it
            // clears the selection.
            if (string.Equals(selectedKey, "All", StringComparison.OrdinalIgnoreCase))
            {
                if (TrySelectComboByKey(AnalysisCaseCombo, "All")) return;
                AnalysisCaseCombo.SelectedItem = null;
                return;
            }

            if (TrySelectComboByKey(AnalysisCaseCombo, selectedKey)) return;

            // When the key itself is not listed, the fallback is the entry keyed "G1" (LoadCase or
            // string), else the first entry with a non-blank key; the loop stops once G1 is found.
            // With no items source the selection is left as is; if nothing qualifies, it is
            // cleared.
            var items = AnalysisCaseCombo.ItemsSource;
            if (items == null) return;

            object firstValid = null;
            object g1 = null;
            foreach (var item in items)
            {
                if (item == null) continue;
                if (item is LoadCase lc)
                {
                    if (firstValid == null && !string.IsNullOrWhiteSpace(lc.Key)) firstValid = item;
                    if (string.Equals(lc.Key, "G1", StringComparison.OrdinalIgnoreCase))
                    {
                        g1 = item;
                        break;
                    }
                    continue;
                }

                if (item is string s && !string.IsNullOrWhiteSpace(s))
                {
                    if (firstValid == null) firstValid = item;
                    if (string.Equals(s.Trim(), "G1", StringComparison.OrdinalIgnoreCase))
                    {
                        g1 = item;
                        break;
                    }
                }
            }

            AnalysisCaseCombo.SelectedItem = g1 ?? firstValid;
        }

        private bool TrySelectComboByKey(System.Windows.Controls.ComboBox combo, string key)
        {
            // Tries SelectedValue first, which resolves through the combo's SelectedValuePath, and
            // accepts it only when SelectedValue reads back as the same key. Otherwise it scans
            // ItemsSource, or Items when none is bound, for a LoadCase key or string equal to the
            // key after trimming, ignoring case.
            if (combo == null || string.IsNullOrWhiteSpace(key)) return false;
            key = key.Trim();

            combo.SelectedValue = key;
            var sv = combo.SelectedValue as string;
            if (!string.IsNullOrWhiteSpace(sv) && string.Equals(sv.Trim(), key, StringComparison.OrdinalIgnoreCase))
                return true;

            var source = combo.ItemsSource ?? combo.Items;
            if (source == null) return false;

            foreach (var item in source)
            {
                if (item == null) continue;
                if (item is LoadCase lc)
                {
                    if (!string.IsNullOrWhiteSpace(lc.Key) &&
                        string.Equals(lc.Key.Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedItem = item;
                        return true;
                    }
                    continue;
                }

                if (item is string s && !string.IsNullOrWhiteSpace(s) &&
                    string.Equals(s.Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return true;
                }
            }

            return false;
        }

        private static string? GetComboSelectedKey(System.Windows.Controls.ComboBox combo)
        {
            // Lookup order is a string SelectedValue, then a LoadCase key, then a string item,
            // then a public property named Key found by reflection on the selected item. Each hit
            // is trimmed, and null is returned when none yields a non-blank string.
            if (combo == null) return null;

            var sv = combo.SelectedValue as string;
            if (!string.IsNullOrWhiteSpace(sv)) return sv.Trim();

            if (combo.SelectedItem is LoadCase lc && !string.IsNullOrWhiteSpace(lc.Key))
                return lc.Key.Trim();

            if (combo.SelectedItem is string s && !string.IsNullOrWhiteSpace(s))
                return s.Trim();

            var item = combo.SelectedItem;
            if (item != null)
            {
                var p = item.GetType().GetProperty("Key");
                if (p != null)
                {
                    var v = p.GetValue(item, null) as string;
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
            }

            return null;
        }

        private void SyncAnalysisCaseComboToBaseKey(string baseKey, string preferredFullKey)
        {
            if (AnalysisCaseCombo == null) return;
            // Tries the preferred full key first, then the base key as an exact entry, then the
            // first item whose BaseKey equals baseKey. If nothing matches, the selection is not
            // changed.
            if (!string.IsNullOrWhiteSpace(preferredFullKey) && TrySelectComboByKey(AnalysisCaseCombo, preferredFullKey)) return;
            if (TrySelectComboByKey(AnalysisCaseCombo, baseKey)) return;

            var items = AnalysisCaseCombo.ItemsSource;
            if (items == null) return;

            foreach (var item in items)
            {
                if (item is LoadCase lc && string.Equals(BaseKey(lc.Key), baseKey, StringComparison.OrdinalIgnoreCase))
                {
                    AnalysisCaseCombo.SelectedItem = item;
                    return;
                }

                if (item is string s && !string.IsNullOrWhiteSpace(s) && string.Equals(BaseKey(s), baseKey, StringComparison.OrdinalIgnoreCase))
                {
                    AnalysisCaseCombo.SelectedItem = item;
                    return;
                }
            }
        }

        private string PickCaseKeyForPattern(string pattern)
        {
            // A blank pattern returns _activeCaseKey unchanged. Otherwise the pattern is trimmed
            // and upper-cased, and the active key is kept when its BaseKey equals it; failing
            // that, the first case with that BaseKey is used. With no such case the key is the
            // pattern plus "1", so "q" gives "Q1".
            if (string.IsNullOrWhiteSpace(pattern)) return _activeCaseKey;

            pattern = pattern.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(_activeCaseKey) &&
                string.Equals(BaseKey(_activeCaseKey), pattern, StringComparison.OrdinalIgnoreCase))
                return _activeCaseKey;

            var first = _cases.FirstOrDefault(c => string.Equals(BaseKey(c.Key), pattern, StringComparison.OrdinalIgnoreCase));
            if (first == null) return pattern + "1";

            return first.Key;
        }
        #endregion
    }
}
