/*
 * Turns the load cases into load combinations and then into factored load lists for the beam
 * analysis. Case edits and list changes either rebuild the whole combination list with
 * AutoGenerateCombinations or, when combinations are auto-locked, keep them and add missing case
 * keys; either way the combinations notification is raised and serviceability checks are
 * recomputed. At analysis time AssembleEffectiveLoadsForAnalysis picks a key-to-multiplier map
 * from _activeMode and _activeCaseKey. AssembleEffectiveLoads_WithCaseMultipliers then gives each
 * simple UDL, point load and distributed load a pattern-plus-span key and scales it by that key's
 * multiplier. Steel profile and second-moment lookups for the design side are here too.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using FemBeam.CoreModel;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using System.Collections.ObjectModel;
using FEMBeamGeometry = FemBeam.BeamGeometry;

namespace FemBeam
{
    public partial class MainWindow : System.Windows.Window, FemBeam.Design.IJointsShearProvider, INotifyPropertyChanged
    {
        #region Add combination tab
        /// <summary>
        /// Clears the target list and refills it from the cases: one basic ULS combination, two
        /// chessboard ULS combinations, one SLS rare and one SLS frequent per variable case, and
        /// one quasi-permanent. With n variable cases that gives 4n + 2 entries; for example 2
        /// variable cases give 10. It is static, so the result depends only on the two arguments.
        /// </summary>
        private static void AutoGenerateCombinations(
            IEnumerable<FemBeam.CoreModel.LoadCase> cases,
            ObservableCollection<FemBeam.CoreModel.LoadCombination> combinations)
        {
            // A null target returns before Clear, so nothing is touched.
            if (combinations == null) return;

            // Preserve nothing by default; Auto mode always replaces the list
            combinations.Clear();

            // Null cases still leave the target cleared, so the list ends up empty.
            if (cases == null) return;

            // Split base cases
            var all = cases
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Key))
                .ToList();

            // Only LoadType.Permanent is treated as permanent; every other LoadType value falls
            // into the variable list below.
            var perms = all.Where(c => c.Type == FemBeam.CoreModel.LoadType.Permanent).ToList();
            var vars = all.Where(c => c.Type != FemBeam.CoreModel.LoadType.Permanent).ToList();

            // local helper: extract span from key suffix
            int GetSpanIndexFromKeyOr1(string key)
            {
                // Reads the run of digits at the end of the key as a span number: "G_3" gives 3,
                // "G" gives 1. "G_0" also gives 1 because the number must be positive, and a digit
                // run too long for int fails TryParse and gives 1 as well.
                if (string.IsNullOrWhiteSpace(key)) return 1;
                key = key.Trim();

                // Walks back from the last character while it is a digit, so i stops on the last
                // non-digit, or on -1 for an all-digit key.
                int i = key.Length - 1;
                while (i >= 0 && char.IsDigit(key[i])) i--;
                // i did not move, so there are no trailing digits.
                if (i == key.Length - 1) return 1;

                var tail = key.Substring(i + 1);
                if (int.TryParse(tail, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sp) && sp > 0)
                    return sp;

                return 1;
            }

            // The case-insensitive comparer makes keys that differ only in letter case share one
            // factor slot, so a later write replaces an earlier one.
            void EnsureFactors(FemBeam.CoreModel.LoadCombination comb)
            {
                if (comb.Factors == null)
                    comb.Factors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }

            void AddComb(FemBeam.CoreModel.LoadCombination comb)
            {
                if (comb == null) return;

                EnsureFactors(comb);
                // Every generated combination goes through PruneZeros with a 1e-12 tolerance right
                // before it joins the list.
                comb.PruneZeros(1e-12);
                combinations.Add(comb);
            }

            // 1) ULS: permanent (γ) + all variables accompanying (γ * ψ0)
            var basic = new FemBeam.CoreModel.LoadCombination
            {
                Name = "ULS – G + accompanying variables"
            };
            // The initializer sets only Name, so Factors is made here if the combination came
            // without one.
            EnsureFactors(basic);

            foreach (var p in perms)
            {
                if (string.IsNullOrWhiteSpace(p.Key)) continue;

                // Permanent cases take their unfavourable ULS gamma with no psi.
                basic.Factors[p.Key] = p.GetGamma(FemBeam.CoreModel.LimitState.ULS, FemBeam.CoreModel.SignCase.Unfavourable);
            }

            foreach (var v in vars)
            {
                if (string.IsNullOrWhiteSpace(v.Key)) continue;

                // Each variable case takes gamma times psi0, for example 1.5 × 0.7 = 1.05, so no
                // case leads in this combination.
                basic.Factors[v.Key] = v.GetGamma(FemBeam.CoreModel.LimitState.ULS, FemBeam.CoreModel.SignCase.Unfavourable)
                                       * v.GetPsi(FemBeam.CoreModel.PsiKind.Psi0);
            }

            AddComb(basic);

            // 2) ULS per leading variable, permanent loads in chessboard patterns (A / B)
            foreach (var lead in vars)
            {
                // Each variable case leads once and yields a Chess A / Chess B pair.
                if (lead == null || string.IsNullOrWhiteSpace(lead.Key)) continue;

                var chessA = new FemBeam.CoreModel.LoadCombination
                {
                    Name = "ULS – " + lead.Key + " leading (Chess A)"
                };
                var chessB = new FemBeam.CoreModel.LoadCombination
                {
                    Name = "ULS – " + lead.Key + " leading (Chess B)"
                };
                EnsureFactors(chessA);
                EnsureFactors(chessB);

                // Permanent: odd spans unfavourable in A, even spans unfavourable in B
                foreach (var p in perms)
                {
                    if (p == null || string.IsNullOrWhiteSpace(p.Key)) continue;

                    // Parity comes from the key suffix. A key without trailing digits counts as
                    // span 1 and is odd, so it is unfavourable in A. A key like "G_2" is even,
                    // favourable in A and unfavourable in B.
                    bool oddSpan = GetSpanIndexFromKeyOr1(p.Key) % 2 == 1;
                    var signA = oddSpan ? FemBeam.CoreModel.SignCase.Unfavourable : FemBeam.CoreModel.SignCase.Favourable;
                    var signB = oddSpan ? FemBeam.CoreModel.SignCase.Favourable : FemBeam.CoreModel.SignCase.Unfavourable;

                    // An unfavourable gamma is multiplied by 0.889 and a favourable one is used as
                    // is. For example, an unfavourable gamma of 1.35 becomes 1.35 × 0.889 =
                    // 1.20015.
                    double gA = p.GetGamma(FemBeam.CoreModel.LimitState.ULS, signA) * (signA == FemBeam.CoreModel.SignCase.Unfavourable ? 0.889 : 1.0);
                    double gB = p.GetGamma(FemBeam.CoreModel.LimitState.ULS, signB) * (signB == FemBeam.CoreModel.SignCase.Unfavourable ? 0.889 : 1.0);

                    chessA.Factors[p.Key] = gA;
                    chessB.Factors[p.Key] = gB;
                }

                // Leading variable: full
                chessA.Factors[lead.Key] = lead.GetGamma(FemBeam.CoreModel.LimitState.ULS, FemBeam.CoreModel.SignCase.Unfavourable) * 1.0;
                // The leading case is written after the permanents, so if a permanent key matches
                // it case-insensitively, the leading value wins.
                chessB.Factors[lead.Key] = lead.GetGamma(FemBeam.CoreModel.LimitState.ULS, FemBeam.CoreModel.SignCase.Unfavourable) * 1.0;

                // Other variables: γ * ψ0
                foreach (var v in vars.Where(v2 => v2 != null && !string.Equals(v2.Key, lead.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    // Accompanying variables get the same gamma × psi0 in both patterns; only the
                    // permanent factors differ between A and B.
                    if (string.IsNullOrWhiteSpace(v.Key)) continue;

                    double gV = v.GetGamma(FemBeam.CoreModel.LimitState.ULS, FemBeam.CoreModel.SignCase.Unfavourable)
                                * v.GetPsi(FemBeam.CoreModel.PsiKind.Psi0);
                    chessA.Factors[v.Key] = gV;
                    chessB.Factors[v.Key] = gV;
                }

                AddComb(chessA);
                AddComb(chessB);
            }

            // 3) SLS rare per leading variable: leading ×1.0, others ×ψ0
            foreach (var lead in vars)
            {
                // In the rare SLS set, permanents use their SLS gamma, the leading case is fixed
                // at 1.0 whatever its own gamma is, and the others take psi0 alone with no gamma.
                if (lead == null || string.IsNullOrWhiteSpace(lead.Key)) continue;

                var rare = new FemBeam.CoreModel.LoadCombination
                {
                    Name = "SLS rare – " + lead.Key + " leading"
                };
                EnsureFactors(rare);

                foreach (var p in perms)
                {
                    if (string.IsNullOrWhiteSpace(p.Key)) continue;

                    // The SLS unfavourable gamma is used here, unlike the frequent and
                    // quasi-permanent sets below, which hard-code 1.0 for permanents.
                    rare.Factors[p.Key] = p.GetGamma(FemBeam.CoreModel.LimitState.SLS, FemBeam.CoreModel.SignCase.Unfavourable) * 1.0;
                }

                rare.Factors[lead.Key] = 1.0;

                foreach (var v in vars.Where(v2 => v2 != null && !string.Equals(v2.Key, lead.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    if (string.IsNullOrWhiteSpace(v.Key)) continue;

                    // Written after the leading entry but filtered to other keys, so it cannot
                    // replace the 1.0 above.
                    rare.Factors[v.Key] = 1.0 * v.GetPsi(FemBeam.CoreModel.PsiKind.Psi0);
                }

                AddComb(rare);
            }

            // 4) SLS frequent per leading variable: leading ×ψ1, others ×ψ2
            foreach (var lead in vars)
            {
                if (lead == null || string.IsNullOrWhiteSpace(lead.Key)) continue;

                // In the frequent SLS set the leading case takes psi1 and the others take psi2,
                // with no gamma on any factor.
                var frequent = new FemBeam.CoreModel.LoadCombination
                {
                    Name = "SLS frequent – " + lead.Key + " leading"
                };
                EnsureFactors(frequent);

                foreach (var p in perms)
                {
                    if (string.IsNullOrWhiteSpace(p.Key)) continue;

                    // Permanents are fixed at 1.0 here, without asking the case for an SLS gamma.
                    frequent.Factors[p.Key] = 1.0;
                }

                frequent.Factors[lead.Key] = 1.0 * lead.GetPsi(FemBeam.CoreModel.PsiKind.Psi1);

                foreach (var v in vars.Where(v2 => v2 != null && !string.Equals(v2.Key, lead.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    if (string.IsNullOrWhiteSpace(v.Key)) continue;

                    frequent.Factors[v.Key] = 1.0 * v.GetPsi(FemBeam.CoreModel.PsiKind.Psi2);
                }

                AddComb(frequent);
            }

            // 5) SLS quasi-permanent: all variables ×ψ2
            {
                // A single combination not tied to any leading case. It is still made when there
                // are no variable cases, in which case it holds only permanents at 1.0.
                var quasiPerm = new FemBeam.CoreModel.LoadCombination
                {
                    Name = "SLS quasi-permanent"
                };
                EnsureFactors(quasiPerm);

                foreach (var p in perms)
                {
                    if (string.IsNullOrWhiteSpace(p.Key)) continue;

                    quasiPerm.Factors[p.Key] = 1.0;
                }

                foreach (var v in vars)
                {
                    if (string.IsNullOrWhiteSpace(v.Key)) continue;

                    // Every variable case takes psi2, for example psi2 = 0.3 gives a factor of
                    // 0.3.
                    quasiPerm.Factors[v.Key] = 1.0 * v.GetPsi(FemBeam.CoreModel.PsiKind.Psi2);
                }

                AddComb(quasiPerm);
            }
        }
            
        #endregion

        #region Main Window

        /// <summary>
        /// Does nothing when there are no cases, so existing combinations survive an empty case
        /// list here. When auto-locked it calls EnsureCombinationsHaveAllCaseKeys instead of
        /// regenerating, so user-set factors are kept. Both paths end by raising the
        /// LoadCombinations notification and recomputing serviceability checks.
        /// </summary>
        private void EnsureDefaultCombinations()
        {
            if (_cases == null || _cases.Count == 0)
                return;

            if (AreCombinationsAutoLocked())
            {
                EnsureCombinationsHaveAllCaseKeys();
                Raise(nameof(LoadCombinations));
                RecomputeServiceabilityChecks();
                return;
            }

            // Always regenerate Auto combinations from current cases.
            AutoGenerateCombinations(_cases, _combinations);

            Raise(nameof(LoadCombinations));
            RecomputeServiceabilityChecks();
        }

        /// <summary>
        /// Unlike EnsureDefaultCombinations there is no empty-list guard here, so removing the last
        /// case in unlocked mode calls AutoGenerateCombinations and leaves the combination list
        /// empty.
        /// </summary>
        private void Cases_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Read before the combinations are rebuilt and applied again at the end, so a view
            // that showed all loads stays on "All" after the list change.
            bool viewingAll = ShowAllLoadsCheckBox?.IsChecked == true ||
                   string.Equals(_activeCaseKey, "All", StringComparison.OrdinalIgnoreCase);

            // When a new case is added, apply EN Table A.1 + A.2 defaults (PsiCategory + Psi)
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
            {
                // Only Add actions get defaults; Replace and Reset actions add items without this
                // step.
                foreach (var o in e.NewItems)
                {
                    // The 'as' cast hands null to ApplyDefaultPsiGamma for any item that is not a
                    // LoadCase.
                    ApplyDefaultPsiGamma(o as FemBeam.CoreModel.LoadCase);
                }
            }

            if (AreCombinationsAutoLocked())
            {
                EnsureCombinationsHaveAllCaseKeys();
                Raise(nameof(LoadCombinations));
                RecomputeServiceabilityChecks();
            }
            else
            {
                AutoGenerateCombinations(_cases, _combinations);
                Raise(nameof(LoadCombinations));
                RecomputeServiceabilityChecks();
            }

            if (viewingAll)
                _activeCaseKey = "All";

            // The recalculation runs last, after combinations and the active key are settled, and
            // is called with null sender and args.
            if (AutoUpdateCheckBox?.IsChecked == true)
                CalculateButton_Click(null, null);
        }

        /// <summary>
        /// Skipped while _suspendCaseChangeRegen is set, so batch edits can change many properties
        /// without rebuilding after each one.
        /// </summary>
        private void LoadCase_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_suspendCaseChangeRegen) return;

            // A null event args or property name gives an empty string and returns below, so an
            // "all properties changed" event does not trigger a rebuild.
            var prop = e?.PropertyName ?? "";

            if (string.IsNullOrWhiteSpace(prop)) return;
            // Only properties that feed combination factors or keys go on; anything else, such as
            // load values, returns here.
            if (prop != nameof(FemBeam.CoreModel.LoadCase.Type) &&
                prop != nameof(FemBeam.CoreModel.LoadCase.Psi0) &&
                prop != nameof(FemBeam.CoreModel.LoadCase.Psi1) &&
                prop != nameof(FemBeam.CoreModel.LoadCase.Psi2) &&
                prop != nameof(FemBeam.CoreModel.LoadCase.GammaUlsUnfav) &&
                prop != nameof(FemBeam.CoreModel.LoadCase.GammaUlsFav) &&
                prop != nameof(FemBeam.CoreModel.LoadCase.GammaSls) &&
                prop != nameof(FemBeam.CoreModel.LoadCase.PsiCategory) &&
                prop != nameof(FemBeam.CoreModel.LoadCase.Key))
                return;

            EnsureDefaultCombinations();
        }
        
        // -----------------------------
        // Effective design load helpers (Option 2: Combination-based)
        // -----------------------------

        private double GetPsiForCase(string caseKey)
        {
            // PsiKind.None means no psi reduction, so the multiplier is 1.0; a key with no
            // matching case also gives 1.0.
            if (_psiUse == FemBeam.CoreModel.PsiKind.None) return 1.0;

            // Find the case by key
            var c = _cases.FirstOrDefault(x => x.Key.Equals(caseKey, StringComparison.OrdinalIgnoreCase));
            if (c == null) return 1.0;

            return c.GetPsi(_psiUse);
        }
        
        /// <summary>
        /// Builds a multiplier per case key as gamma × psi for the given design situation and
        /// optional leading key. Manual gives null, and a null case list gives an empty map.
        /// Example in ULS with gamma 1.5 and psi0 0.7: the leading variable gets 1.5 and an
        /// accompanying one gets 1.05. Keys are trimmed and compared case-insensitively, so a later
        /// case with the same key replaces the earlier value.
        /// </summary>
        private Dictionary<string, double> BuildAutoCaseMultipliers(DesignSituation ds, string leadingVarKeyOrNull)
        {
            // Manual situation: no automatic mapping
            if (ds == DesignSituation.Manual)
                return null;

            var mult = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            if (_cases == null)
                return mult;

            // One case = one multiplier per occurrence (span-based keys)
            for (int i = 0; i < _cases.Count; i++)
            {
                var c = _cases[i];
                if (c == null) continue;
                if (string.IsNullOrWhiteSpace(c.Key)) continue;

                // Select γ per ULS/SLS
                double gamma = 1.0;
                // Every situation other than ULS, including the SLS ones and any others, takes the
                // SLS unfavourable gamma.
                if (ds == DesignSituation.ULS)
                    gamma = c.GetGamma(LimitState.ULS, SignCase.Unfavourable);
                else
                    gamma = c.GetGamma(LimitState.SLS, SignCase.Unfavourable);

                // Apply Ψ-rule depending on design type and whether case is the leading variable
                double psiApplied;

                if (c.Type == FemBeam.CoreModel.LoadType.Permanent)
                {
                    psiApplied = 1.0; // permanent always acts with its full multiplier (already in gamma)
                }
                else
                {
                    // With a blank leading key no case is leading, so every variable case is
                    // treated as accompanying.
                    bool isLeading = !string.IsNullOrWhiteSpace(leadingVarKeyOrNull) &&
                                     string.Equals(c.Key, leadingVarKeyOrNull, StringComparison.OrdinalIgnoreCase);

                    switch (ds)
                    {
                        case DesignSituation.ULS:
                            // leading ×1.0, others ×ψ0
                            psiApplied = isLeading ? 1.0 : c.GetPsi(FemBeam.CoreModel.PsiKind.Psi0);
                            break;

                        case DesignSituation.SLS_Rare:
                            // EN 1990 rare: leading ×1.0, others ×ψ0
                            psiApplied = isLeading ? 1.0 : c.GetPsi(FemBeam.CoreModel.PsiKind.Psi0);
                            break;

                        case DesignSituation.SLS_Frequent:
                            // leading ×ψ1, others ×ψ2
                            psiApplied = isLeading ? c.GetPsi(FemBeam.CoreModel.PsiKind.Psi1) : c.GetPsi(FemBeam.CoreModel.PsiKind.Psi2);
                            break;

                        case DesignSituation.SLS_QuasiPerm:
                            // all variable ×ψ2
                            psiApplied = c.GetPsi(FemBeam.CoreModel.PsiKind.Psi2);
                            break;

                        // Any other situation value leaves the variable case at gamma × 1.0.
                        default:
                            psiApplied = 1.0;
                            break;
                    }
                }

                mult[c.Key.Trim()] = gamma * psiApplied;
            }

            return mult;
        }

        /// <summary>
        /// Scales every input load by the multiplier of its normalized case key and returns the
        /// results in pts_eff and dists_eff. With a null map, or a map containing "All", every load
        /// is kept at multiplier 1.0. Otherwise a load whose key is missing from the map, or whose
        /// multiplier is within 1e-12 of zero, is dropped.
        /// </summary>
        private void AssembleEffectiveLoads_WithCaseMultipliers(
            Dictionary<string, double> caseMult,
            out double P_eff_kN,
            out double q1_eff_kNpm,
            out double q2_eff_kNpm,
            out List<PointLoadInput> pts_eff,
            out List<DistLoadInput> dists_eff)
        {
            // The three scalar outputs are set to zero and not changed again in this method; all
            // loads go out through the two lists.
            P_eff_kN = 0.0;
            q1_eff_kNpm = 0.0;
            q2_eff_kNpm = 0.0;
            pts_eff = new List<PointLoadInput>();
            dists_eff = new List<DistLoadInput>();

            bool allMode = (caseMult == null) || (caseMult != null && caseMult.ContainsKey("All"));

            // Span context (1..5). Default = 1.
            var lens = GetSpanLengths();
            // The span count is held to 1..5, so with 7 span lengths only 5 are used, and rows on
            // spans 6 or 7 are clamped onto span 5.
            int spanCount = lens?.Count ?? 0;
            if (spanCount <= 0) spanCount = 1;
            if (spanCount > 5) spanCount = 5;

            // Maps an out-of-range span onto the nearest valid one: Beam 0 becomes 1, and Beam 9
            // with 3 spans becomes 3.
            Func<int, int> clampSpan = sp =>
            {
                if (sp < 1) return 1;
                if (sp > spanCount) return spanCount;
                return sp;
            };

            // The key is trimmed before lookup, and case sensitivity follows the comparer of the
            // dictionary passed in. An absent key gives 0, which the callers below treat as "drop
            // this load".
            Func<string, double> multFor = key =>
            {
                if (allMode) return 1.0;
                if (caseMult == null) return 0.0;
                if (string.IsNullOrWhiteSpace(key)) return 0.0;
                key = key.Trim();
                if (!caseMult.TryGetValue(key, out var m)) return 0.0;
                return m;
            };

            // Every row belongs to one case occurrence; keys are *_1, *_2, ... by span
            Func<string, string, int, string> normalizeToSpanKey = (maybeKey, fallbackPattern, spanNow) =>
            {
                // A key that parses as pattern plus span keeps its own span (clamped) over the
                // span context. Any other key is taken whole as the pattern and the context span
                // is added. For example "Q_7" with 3 spans gives BuildLegacyKey("Q", 3).
                spanNow = clampSpan(spanNow);

                string pattern = (fallbackPattern ?? "G").Trim();
                int spanIn = spanNow;

                if (!string.IsNullOrWhiteSpace(maybeKey))
                {
                    maybeKey = maybeKey.Trim();

                    if (FemBeam.CoreModel.LoadCase.TryParsePatternAndSpan(maybeKey, out var p, out var ssp))
                    {
                        if (!string.IsNullOrWhiteSpace(p)) pattern = p.Trim();
                        // A parsed span of 0 or less keeps the span context.
                        if (ssp > 0) spanIn = clampSpan(ssp);
                    }
                    else
                    {
                        // Not a legacy "A_1" key -> treat as custom pattern, keep span context
                        pattern = maybeKey;
                        spanIn = spanNow;
                    }
                }

                // A blank result falls back to pattern "G", so a key is always built.
                if (string.IsNullOrWhiteSpace(pattern)) pattern = "G";
                return FemBeam.CoreModel.LoadCase.BuildLegacyKey(pattern, spanIn);
            };

            // A row's own case key wins over its type; only rows with no case key are keyed by
            // type pattern plus the row's span. This means a span inside the case key can override
            // the row's Beam value.
            Func<string, string, int, string> normalizeIncomingCaseKey = (caseKey, typeKey, spanNow) =>
            {
                spanNow = clampSpan(spanNow);

                if (!string.IsNullOrWhiteSpace(caseKey))
                    return normalizeToSpanKey(caseKey, string.IsNullOrWhiteSpace(typeKey) ? "G" : typeKey, spanNow);

                if (string.IsNullOrWhiteSpace(typeKey)) typeKey = "G";
                return normalizeToSpanKey(null, typeKey, spanNow);
            };

            // Returns just the pattern part, dropping any parsed span. An unparsable key is used
            // whole as the pattern, and "G" is the last fallback.
            Func<string, string, string> getPatternOnly = (caseKey, fallbackPattern) =>
            {
                string pat = (fallbackPattern ?? "G").Trim();

                if (!string.IsNullOrWhiteSpace(caseKey))
                {
                    if (FemBeam.CoreModel.LoadCase.TryParsePatternAndSpan(caseKey.Trim(), out var p, out var _))
                    {
                        if (!string.IsNullOrWhiteSpace(p)) pat = p.Trim();
                    }
                    else
                    {
                        pat = caseKey.Trim();
                    }
                }

                if (string.IsNullOrWhiteSpace(pat)) pat = "G";
                return pat;
            };

            // Unlike normalizeToSpanKey, this always uses the supplied span and ignores any span
            // inside the case key. Whole-beam rows use it to get one key per span: "QA_2" across 3
            // spans gives the QA keys for spans 1, 2 and 3.
            Func<string, string, int, string> normalizeLegacyToSpanKey = (caseKey, typeKey, spanNow) =>
            {
                spanNow = clampSpan(spanNow);
                if (string.IsNullOrWhiteSpace(typeKey)) typeKey = "G";

                var pat = getPatternOnly(caseKey, typeKey);
                return FemBeam.CoreModel.LoadCase.BuildLegacyKey(pat, spanNow);
            };

            // Simple UDLs need span lengths for XEnd, so with no lengths no simple UDL is emitted.
            if (_simpleUdlInputs != null && lens != null && lens.Count > 0)
            {
                for (int i = 0; i < _simpleUdlInputs.Count; i++)
                {
                    var u = _simpleUdlInputs[i];
                    if (u == null) continue;

                    // Keep your existing semantics: user "Pattern" (e.g., G, WJ, QA) + optional WholeBeam flag
                    // NEVER fall back to the whole combination string if type is missing.
                    var typeKey = string.IsNullOrWhiteSpace(u.Type) ? "G" : u.Type.Trim();

                    // A whole-beam row becomes one full-length load per span, each with its own
                    // key and multiplier.
                    if (u.WholeBeam)
                    {
                        // apply to each span, enforcing span suffix (_1.._5) per row
                        for (int sp = 1; sp <= spanCount; sp++)
                        {
                            int spanSafe = clampSpan(sp);
                            var key = normalizeLegacyToSpanKey(u.CaseKey, typeKey, spanSafe);

                            // Each span's key is looked up separately, so a chessboard combination
                            // can factor the same row differently on each span.
                            double m = multFor(key);
                            // In all mode m is 1.0 and nothing is dropped.
                            if (!allMode && Math.Abs(m) <= 1e-12) continue;

                            // spanSafe is at most spanCount, and spanCount is at most lens.Count
                            // here because lens is non-empty, so the index is in range.
                            double L = lens[spanSafe - 1];
                            // For example QkNpm = 5 and m = 1.35 give a uniform q of 6.75 over the
                            // span.
                            double q = u.QkNpm * m;

                            // IMPORTANT: beam index is the *span* (1..5). Do NOT use i+1 (row index).
                            dists_eff.Add(new DistLoadInput
                            {
                                Beam = spanSafe,
                                XStart = 0.0,
                                XEnd = L,
                                QStart = q,
                                QEnd = q,
                                Type = u.Type,
                                CaseKey = key
                            });
                        }
                    }
                    else
                    {
                        // A single-span row is clamped into 1..spanCount and always covers that
                        // whole span, from 0 to L.
                        int spanSafe = clampSpan(u.Beam);
                        // Here an embedded span in CaseKey overrides u.Beam for the key, while the
                        // geometry still uses spanSafe from u.Beam.
                        var key = normalizeIncomingCaseKey(u.CaseKey, typeKey, spanSafe);

                        double m = multFor(key);
                        if (!allMode && Math.Abs(m) <= 1e-12) continue;

                        double L = lens[spanSafe - 1];
                        double q = u.QkNpm * m;

                        // Span index, NOT row index
                        dists_eff.Add(new DistLoadInput
                        {
                            Beam = spanSafe,
                            XStart = 0.0,
                            XEnd = L,
                            QStart = q,
                            QEnd = q,
                            Type = u.Type,
                            CaseKey = key
                        });
                    }
                }
            }

            // ---- Point loads ----
            if (_pointLoadInputs != null)
            {
                for (int i = 0; i < _pointLoadInputs.Count; i++)
                {
                    var pl = _pointLoadInputs[i];
                    if (pl == null) continue;

                    // The position X is passed through unchanged and is not checked against the
                    // span length.
                    int spanSafe = clampSpan(pl.Beam);
                    var typeKey = string.IsNullOrWhiteSpace(pl.Type) ? "G" : pl.Type.Trim();

                    var key = normalizeIncomingCaseKey(pl.CaseKey, typeKey, spanSafe);

                    double m = multFor(key);
                    if (!allMode && Math.Abs(m) <= 1e-12) continue;

                    // Only PkN is scaled; position, type and span are copied as they are.
                    pts_eff.Add(new PointLoadInput
                    {
                        Beam = spanSafe,
                        X = pl.X,
                        PkN = pl.PkN * m,
                        Type = pl.Type,
                        CaseKey = key
                    });
                }
            }

            // ---- Distributed loads (non-simple) ----
            if (_distLoadInputs != null)
            {
                // General distributed rows keep their own XStart/XEnd. Both ends are scaled by the
                // same m, so a trapezoid keeps its shape.
                for (int i = 0; i < _distLoadInputs.Count; i++)
                {
                    var dl = _distLoadInputs[i];
                    if (dl == null) continue;

                    int spanSafe = clampSpan(dl.Beam);
                    var typeKey = string.IsNullOrWhiteSpace(dl.Type) ? "G" : dl.Type.Trim();

                    var key = normalizeIncomingCaseKey(dl.CaseKey, typeKey, spanSafe);

                    double m = multFor(key);
                    if (!allMode && Math.Abs(m) <= 1e-12) continue;

                    dists_eff.Add(new DistLoadInput
                    {
                        Beam = spanSafe,
                        XStart = dl.XStart,
                        XEnd = dl.XEnd,
                        QStart = dl.QStart * m,
                        QEnd = dl.QEnd * m,
                        Type = dl.Type,
                        CaseKey = key
                    });
                }
            }
        }

        // Determine whether active design situation should behave as "variable leading"
        private bool IsVariableLeadingInActiveAnalysis()
        {
            // In single-case mode the answer depends on whether the selected case is variable.
            // "All" matches no case unless one is keyed "All", so it gives false.
            if (_activeMode == AnalysisMode.SingleCase)
            {
                // If the selected case is a variable load, it is treated as leading; Ψ applies to OTHER variables
                var lc = _cases.FirstOrDefault(c => string.Equals(c.Key, _activeCaseKey, StringComparison.OrdinalIgnoreCase));
                return (lc != null && lc.Type != FemBeam.CoreModel.LoadType.Permanent);
            }

            // Combination mode: if there is at least one variable case contributing, treat as leading-variable driven
            if (_activeMode == AnalysisMode.Combination && _activeCombination != null)
            {
                // heuristically: find the variable case with max positive factor
                double bestVar = 0.0;
                // True when any variable case has a positive factor. Unlike the load assembly,
                // this reads only _activeCombination and not the combo box.
                foreach (var lc in _cases)
                {
                    if (lc.Type == FemBeam.CoreModel.LoadType.Permanent) continue;
                    double f = _activeCombination.GetFactor(lc.Key);
                    if (f > bestVar) bestVar = f;
                }
                return bestVar > 0.0;
            }

            return false;
        }

        /// <summary>
        /// Picks the variable case with the largest factor. Ties go to the earlier case in _cases
        /// because the comparison is strict. For example, factors Q_1 = 1.5 and S_1 = 0.75 pick
        /// Q_1; if no factor is above zero the result is null.
        /// </summary>
        private string GetLeadingVariableKeyForDesign()
        {
            if (_activeMode == AnalysisMode.SingleCase)
            {
                var lc = _cases.FirstOrDefault(c => string.Equals(c.Key, _activeCaseKey, StringComparison.OrdinalIgnoreCase));
                if (lc != null && lc.Type != FemBeam.CoreModel.LoadType.Permanent)
                    return lc.Key;
                return null;
            }

            if (_activeMode == AnalysisMode.Combination && _activeCombination != null)
            {
                string bestKey = null;
                double bestVal = double.NegativeInfinity;

                foreach (var lc in _cases)
                {
                    if (lc.Type == FemBeam.CoreModel.LoadType.Permanent) continue;
                    double f = _activeCombination.GetFactor(lc.Key);
                    if (f > bestVal)
                    {
                        bestVal = f;
                        bestKey = lc.Key;
                    }
                }

                return (bestVal > 0.0) ? bestKey : null;
            }

            return null;
        }
        
        /// <summary>
        /// Chooses the multiplier map for the current mode and hands it to
        /// AssembleEffectiveLoads_WithCaseMultipliers. Single-case mode uses null for "All" (unit
        /// factors) or a map with only the selected key at 1.0, so loads of every other case are
        /// dropped. Every other mode uses BuildCaseMultipliersForCurrentSelection.
        /// </summary>
        private void AssembleEffectiveLoadsForAnalysis(
            out double P_eff_kN,
            out double q1_eff_kNpm,
            out double q2_eff_kNpm,
            out List<PointLoadInput> pts_eff,
            out List<DistLoadInput> dists_eff)
        {
            Dictionary<string, double> caseMult = null;

            // --- Mode: SingleCase ---
            if (_activeMode == AnalysisMode.SingleCase)
            {
                // Either the "All" key or the show-all checkbox switches to unit factors for every
                // load.
                bool allMode = string.Equals(_activeCaseKey, "All", StringComparison.OrdinalIgnoreCase)
                               || ShowAllLoadsCheckBox?.IsChecked == true;

                if (allMode)
                    caseMult = null; // unity applies inside assemble routine
                else if (!string.IsNullOrWhiteSpace(_activeCaseKey))
                    caseMult = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                    {
                        { _activeCaseKey.Trim(), 1.0 }
                    };
                else
                    caseMult = null;

                AssembleEffectiveLoads_WithCaseMultipliers(
                    caseMult,
                    out P_eff_kN,
                    out q1_eff_kNpm,
                    out q2_eff_kNpm,
                    out pts_eff,
                    out dists_eff);

                return;
            }

            // --- Mode: Combination ---
            // IMPORTANT:
            // FactorGrid multipliers (e.g., self-weight 1.25) must WIN and must NOT be overwritten by auto ψ/γ rules.
            // So if the selected combination has factors, use them DIRECTLY (no auto multipliers).
            if (_activeMode == AnalysisMode.Combination)
            {
                var comb = _activeCombination;

                // Fallback: if _activeCombination not set, read from the window control
                if (comb == null && AnalysisCombCombo != null)
                    comb = AnalysisCombCombo.SelectedItem as FemBeam.CoreModel.LoadCombination;

                // Prefer the FactorGrid multipliers (even if this combination is "first-in-list")
                caseMult = BuildCaseMultipliersForCurrentSelection();

                AssembleEffectiveLoads_WithCaseMultipliers(
                    caseMult,
                    out P_eff_kN,
                    out q1_eff_kNpm,
                    out q2_eff_kNpm,
                    out pts_eff,
                    out dists_eff);
                return;
            }

            // --- Fallback: if mode unknown, check whether FactorGrid row is active before auto ---
            // (avoids overwriting user multipliers with auto design rules)
            caseMult = BuildCaseMultipliersForCurrentSelection();

            // Any mode other than SingleCase and Combination takes the same multiplier source as
            // Combination.
            AssembleEffectiveLoads_WithCaseMultipliers(
                caseMult,
                out P_eff_kN,
                out q1_eff_kNpm,
                out q2_eff_kNpm,
                out pts_eff,
                out dists_eff);
        }

        /// <summary>
        /// Commits the cell and then the row so the checkbox value reaches the bound row. The
        /// refresh is queued at Background priority so it runs after the current input handling has
        /// finished. Commit exceptions are swallowed so the refresh is still queued.
        /// </summary>
        private void SimpleUdlWholeBeam_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch { }

            Dispatcher.BeginInvoke(new Action(SimpleUdlWholeBeam_Refresh), System.Windows.Threading.DispatcherPriority.Background);
        }

        #region General procedural functions

        /// <summary>
        /// Profile number 0 gives null. SteelProfiles is searched first, and _allProfiles is
        /// searched only for positive numbers, so a negative number is looked up in SteelProfiles
        /// alone. Exceptions from either lookup are swallowed and lead to null.
        /// </summary>
        private FemBeam.BeamGeometry.SteelProfile GetProfileByNumber(int profilnr)
        {
            if (profilnr == 0) return null;

            try
            {
                var items = SteelProfiles;
                if (items != null)
                {
                    var p = items.FirstOrDefault(pp => pp != null && pp.Profilnr == profilnr);
                    if (p != null) return p;
                }
            }
            catch { }

            // fallback to shared library (only if needed)
            if (profilnr > 0)
            {
                try { return _allProfiles?.FirstOrDefault(p => p != null && p.Profilnr == profilnr); } catch { /* ignore */ }
            }

            return null;
        }

        private double GetActiveProfileI()
        {
            // Prefer the profile assigned via UI (ZennoDor wsec)
            if (SelectedProfileDesign != null)
            {                    
                // A non-positive value from the profile falls through to the text box rather than
                // being returned.
                double iFromProfile = FemBeam.Design.AutoSteelDesign.GetStrongI_m4(SelectedProfileDesign);
                if (iFromProfile > 0) return iFromProfile;
            }

            try
            {
                // Fallback: manual I [m^4] field
                return ParseDouble(ITextBox?.Text);
            }
            catch { return 0; }
        }
        
        #endregion

        #endregion
    }
}
