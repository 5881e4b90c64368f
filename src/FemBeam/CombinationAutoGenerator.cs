/*
 * Builds limit-state load combinations (ULS, SLS rare, frequent and quasi-permanent) for a
 * multi-span beam by filling each LoadCombination's Factors dictionary, keyed by load case key,
 * with partial and ψ factors. The generation mode, the ULS rule (6.10 or 6.10a/6.10b) and ξ are
 * stored in WPF Application.Current.Properties, are read again on every build, and fall back to
 * defaults when no application exists. RebuildLikeEditor clears the target, sorts the cases into
 * per-span buckets, then runs the Simple or Chess builder chosen by GetMode. Every candidate
 * passes through AddUnique, which pads keys, writes G/Q/S base keys and drops a combination whose
 * signature was already seen. RebuildMergedSimpleAndChess runs both builders by temporarily
 * switching the stored mode, then merges the two lists with a second signature that ignores zero
 * factors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FemBeam.CoreModel;

/// <summary>
/// Autogenerace LoadCombination tak, aby odpovídala stromu v MainWindow.Project (UlsSlsComb).
///
/// Toggle (Auto comb. Simple/Chess) má být dostupný i bez otevření CombinationEditoru.
/// </summary>
public static class CombinationAutoGenerator
{
    /// <summary>
    /// Read only in AddUnique; while true, every stored combination gets the G, Q and S base keys
    /// written after pruning, so these keys are in each result and in each build signature.
    /// </summary>
    private const bool KEEP_BASE_KEYS = true;

    // ====== Runtime nastavení (bez dotyku FemBeam.CoreModel.Project) ======
    // MainWindow toggle (Chess/Simple) musí mít dosah i při generování před otevřením editoru.
    // Proto držíme mód v Application.Current.Properties.

    private const string AppProp_AutoCombMode = "FemBeam.AutoCombinationMode";

    /// <summary>
    /// The numeric values matter: SetMode stores (int)mode and GetMode casts stored ints back, so a
    /// stored 1 means Simple and any other number reaches RebuildLikeEditor as a non-Simple value
    /// and selects the Chess builder.
    /// </summary>
    public enum AutoCombMode
    {
        /// <summary>
        /// Šachovnicové kombinace (Chess).
        /// </summary>
        Chess = 0,

        /// <summary>
        /// Zjednodušené generování (Simple).
        /// </summary>
        Simple = 1
    }

    /// <summary>
    /// SetUlsCombinationMethod normalizes the value stored here to exactly "Equation610" or
    /// "Equation610a610b".
    /// </summary>
    private const string AppProp_UlsCombinationMethod = "FemBeam.DesignBasis.UlsCombinationMethod";
    /// <summary>
    /// Holds ξ, the multiplier ulsG applies to unfavourable permanent factors under the 6.10a/6.10b
    /// rule; SetUlsCombinationMethod writes only finite positive values here.
    /// </summary>
    private const string AppProp_Xi610a = "FemBeam.DesignBasis.Xi610a";

    /// <summary>
    /// Returns the stored mode, defaulting to Chess when there is no WPF application, no stored
    /// entry, a value of another type, an unparsable string or any exception; for example a stored
    /// string "1" yields Simple.
    /// </summary>
    public static AutoCombMode GetMode()
    {
        try
        {
            var app = System.Windows.Application.Current;
            if (app == null || app.Properties == null) return AutoCombMode.Chess;

            if (!app.Properties.Contains(AppProp_AutoCombMode)) return AutoCombMode.Chess;

            object v = app.Properties[AppProp_AutoCombMode];

            // An enum, an int or a numeric string are each accepted; the int and string paths cast
            // without range checking.
            if (v is AutoCombMode m) return m;
            if (v is int i) return (AutoCombMode)i;

            string s = v as string;
            if (!string.IsNullOrWhiteSpace(s) && int.TryParse(s, out int ii))
                return (AutoCombMode)ii;
        }
        catch { }

        return AutoCombMode.Chess;
    }

    /// <summary>
    /// Stores the mode as an int and does nothing when no WPF application exists; GetMode then
    /// keeps returning Chess, so RebuildMergedSimpleAndChess builds the Chess set twice in that
    /// situation.
    /// </summary>
    public static void SetMode(AutoCombMode mode)
    {
        try
        {
            var app = System.Windows.Application.Current;
            if (app == null || app.Properties == null) return;

            app.Properties[AppProp_AutoCombMode] = (int)mode;
        }
        catch { }
    }

    /// <summary>
    /// Only a stored value equal to "Equation610", ignoring case, returns that rule; anything else,
    /// a missing entry, no application or an exception yields "Equation610a610b".
    /// </summary>
    public static string GetUlsCombinationMethod()
    {
        try
        {
            var app = System.Windows.Application.Current;
            if (app == null || app.Properties == null || !app.Properties.Contains(AppProp_UlsCombinationMethod))
                return "Equation610a610b";

            string s = Convert.ToString(app.Properties[AppProp_UlsCombinationMethod]);
            if (string.Equals(s, "Equation610", StringComparison.OrdinalIgnoreCase))
                return "Equation610";
        }
        catch { }

        return "Equation610a610b";
    }

    public static void SetUlsCombinationMethod(string method, double? xi610a)
    {
        try
        {
            var app = System.Windows.Application.Current;
            if (app == null || app.Properties == null) return;

            // Any text other than "Equation610" ignoring case, null included, stores
            // "Equation610a610b".
            app.Properties[AppProp_UlsCombinationMethod] = string.Equals(method, "Equation610", StringComparison.OrdinalIgnoreCase)
                ? "Equation610"
                : "Equation610a610b";

            // ξ is written only when finite and positive; otherwise the earlier stored ξ stays, or
            // GetXi610a keeps returning its 0.89 default.
            if (xi610a.HasValue && !double.IsNaN(xi610a.Value) && !double.IsInfinity(xi610a.Value) && xi610a.Value > 0)
                app.Properties[AppProp_Xi610a] = xi610a.Value;
        }
        catch { }
    }

    /// <summary>
    /// Režimy ULS podle kombinačního pravidla.
    /// - Equation610: G bez ξ, samostatná kombinace 6.10a se negeneruje.
    /// - Equation610a610b: generování 6.10a + 6.10b (G v 6.10b násobena ξ).
    /// </summary>
    private static bool IsUlsEquation610()
    {
        // Reads the stored rule again on each call, so ulsG, GAltLabel and the 6.10a branches
        // follow the current setting instead of a value captured at the start of a build.
        return string.Equals(GetUlsCombinationMethod(), "Equation610", StringComparison.OrdinalIgnoreCase);
    }

    private static double GetXi610a()
    {
        // Accepts a stored double that is finite and positive, or any value whose string form
        // parses with invariant culture to a positive number; everything else falls back to 0.89.
        try
        {
            var app = System.Windows.Application.Current;
            if (app != null && app.Properties != null && app.Properties.Contains(AppProp_Xi610a))
            {
                object o = app.Properties[AppProp_Xi610a];
                if (o is double d && !double.IsNaN(d) && !double.IsInfinity(d) && d > 0)
                    return d;

                string s = Convert.ToString(o);
                if (!string.IsNullOrWhiteSpace(s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double dd) && dd > 0)
                    return dd;
            }
        }
        catch { }

        return 0.89;
    }

    /// <summary>
    /// Keeps the two-argument call working by building for four spans.
    /// </summary>
    public static void RebuildLikeEditor(
        IEnumerable<LoadCase> cases,
        ICollection<LoadCombination> combinations)
    {
        // kompatibilita: default 4
        RebuildLikeEditor(cases, combinations, 4);
    }

    /// <summary>
    /// spanCount is clamped to 1..50, e.g. 0 becomes 1 and 80 becomes 50; cases whose span exceeds
    /// the clamped count are left out of every combination.
    /// </summary>
    public static void RebuildLikeEditor(
        IEnumerable<LoadCase> cases,
        ICollection<LoadCombination> combinations,
        int spanCount)
    {
        // Null inputs return before Clear, so the target collection is left as it was.
        if (cases == null || combinations == null) return;
        if (spanCount < 1) spanCount = 1;
        if (spanCount > 50) spanCount = 50;

        // The target is emptied before anything is built; results are appended only through
        // AddUnique.
        combinations.Clear();

        // Nulls and blank keys are dropped here; every later loop indexes this filtered list.
        var allCases = cases.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Key)).ToList();

        // jistota: všude existuje Factors a alespoň 0.0 pro každý existující case
        void EnsureFactors(LoadCombination comb)
        {
            // A case-insensitive dictionary is created only when none exists; an existing Factors
            // dictionary keeps whatever comparer it already has.
            if (comb.Factors == null)
                comb.Factors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }

        void SetCaseFactor(LoadCombination comb, LoadCase lc, double factor)
        {
            if (comb == null || lc == null) return;
            if (string.IsNullOrWhiteSpace(lc.Key)) return;
            EnsureFactors(comb);
            // Overwrites any earlier value for the key, so the last write wins; the builders rely
            // on this by setting all variable cases first and then overwriting the leading case.
            comb.Factors[lc.Key] = factor;
        }

        // Affects only combination names: "γ" under 6.10 and "ξγ" otherwise, matching what ulsG
        // applies.
        string GAltLabel()
        {
            // 6.10 → 'γ', jinak 'ξγ'
            return IsUlsEquation610() ? "γ" : "ξγ";
        }

        double GetLeadingMinFactor(string pat)
        {
            // Zjednodušené:
            // - Q/vítr: 0.0  (min)
            // - Sníh (S): 0.5 (min)
            if (string.IsNullOrWhiteSpace(pat)) return 0.0;

            if (string.Equals(pat, "S", StringComparison.OrdinalIgnoreCase))
                return 0.5;

            return 0.0;
        }

        // ---- helper: podpis má ignorovat ne-"base" pole (keylink/span/name/prefix), aby deduplikace fungovala spolehlivě
        string MakeBuildSignature(LoadCombination comb)
        {
            // Signature for duplicates within one build: limit state plus only keys ending in a
            // digit (IsSpanKey) or exactly "G", "Q" or "S". Keys are ordered by prefix, number and
            // suffix, so Q2 precedes Q10. Values below 1e-6 become 0 but the key is still written,
            // so a key holding zero and an absent key give different signatures.
            EnsureFactors(comb);

            var keys = comb.Factors.Keys
                .Where(k => IsSpanKey(k) || k == "G" || k == "Q" || k == "S")
                .OrderBy(k => GetCaseSortPrefix(k), StringComparer.OrdinalIgnoreCase)
                .ThenBy(k => GetCaseSortNumber(k))
                .ThenBy(k => GetCaseSortSuffix(k), StringComparer.OrdinalIgnoreCase)
                .ThenBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var sb = new StringBuilder();
            sb.Append(comb.LimitState.ToString());
            sb.Append('|');

            foreach (var k in keys)
            {
                double v = comb.Factors[k];
                if (Math.Abs(v) < 1e-6) v = 0.0;

                // Values are quantized to whole millionths, e.g. 1.35 becomes 1350000, so results
                // that differ only by floating-point noise produce the same text.
                long q = (long)Math.Round(v / 1e-6, MidpointRounding.AwayFromZero);
                sb.Append(k);
                sb.Append('=');
                sb.Append(q);
                sb.Append(';');
            }

            return sb.ToString();
        }

        // Collects every non-permanent case that maps to a span in range; its count decides
        // whether Chess emits the 6.10a combination.
        List<LoadCase> vars;

        // jistota: odvoď pattern+span pro všechny případy (Key -> SpanIndex + PatternKey)
        for (int i = 0; i < allCases.Count; i++)
            allCases[i].EnsurePatternAndSpanInferred();

        // Case → (pattern + span), stejné škatulky jako LoadCasesEditor
        var gBySpan = new List<LoadCase>[spanCount + 1];
        // Arrays have spanCount+1 slots so a 1-based span indexes directly; slot 0 stays null and
        // is never read because every loop runs from 1 to spanCount.
        for (int i = 1; i <= spanCount; i++) gBySpan[i] = new List<LoadCase>();

        // Holds one representative variable case per pattern per span; only these representatives
        // receive factors from SetAllVarsInSpan and the mask helpers.
        var varBySpan = new Dictionary<string, LoadCase>[spanCount + 1];
        for (int i = 1; i <= spanCount; i++)
            varBySpan[i] = new Dictionary<string, LoadCase>(StringComparer.OrdinalIgnoreCase);

        // Every non-permanent pattern lands here, used only for the Q and S base keys; the next
        // set keeps only patterns that have at least one IsPrimary case, and those drive the Chess
        // leading loops.
        var variablePatterns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var leadingVariablePatterns = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // jen skutečně "leading" (IsPrimary)
        vars = new List<LoadCase>();
        // Every primary case, even several with the same span and pattern; Simple emits its
        // leading combinations once per entry here.
        var leadingVariableCases = new List<LoadCase>();

        // parsuj span + pattern (aby swich bral jen konkrétní span)
        for (int i = 0; i < allCases.Count; i++)
        {
            var lc = allCases[i];
            if (lc == null) continue;

            // Keys that fail to parse, have a span outside 1..spanCount or a blank pattern are
            // skipped here, and EnsureAllCaseKeys applies the same test, so such cases never
            // appear in any combination.
            if (!TryParsePatternAndSpan(lc.Key, out string pat, out int span))
                continue;

            if (span < 1 || span > spanCount) continue;
            if (string.IsNullOrWhiteSpace(pat)) continue;

            // All permanent cases of a span are kept; every other LoadType counts as variable.
            if (lc.Type == LoadType.Permanent)
            {
                gBySpan[span].Add(lc);
            }
            else
            {
                // The first case seen for a span and pattern becomes the representative; a later
                // primary replaces a non-primary one, but never an earlier primary. Example: a
                // non-primary case and then a primary case both parsing to pattern Q, span 2 leave
                // the primary one as representative.
                vars.Add(lc);

                // pro každý span+pattern udržujeme jeden reprezentativní case (napřed Primary, jinak první)
                if (!varBySpan[span].ContainsKey(pat) || (!varBySpan[span][pat].IsPrimary && lc.IsPrimary))
                    varBySpan[span][pat] = lc;

                variablePatterns.Add(pat);
                if (lc.IsPrimary)
                {
                    leadingVariableCases.Add(lc);
                    leadingVariablePatterns.Add(pat);
                }
            }
        }

        // Only gates the 6.10a combination in the Chess builder.
        bool hasVars = vars.Count > 0;

        // Numbers advance each time a name is built, before AddUnique, so a candidate dropped as a
        // duplicate still uses its number and the kept names can skip, e.g. ULS1, ULS2, ULS4.
        int ulsN = 1;
        int slsN = 1;

        // Returns the current number and then increments it, so the first Chess ULS is named ULS1.
        string UlsNo() => (ulsN++).ToString(CultureInfo.InvariantCulture);
        string SlsNo() => (slsN++).ToString(CultureInfo.InvariantCulture);

        // gUnfavRep takes the unfavourable γ of the first permanent case in span 1, or 1.35 when
        // span 1 has none; it is used only as the G base key value.
        double gUnfavRep = 1.35;
        var gFirst = gBySpan[1].FirstOrDefault();
        if (gFirst != null)
        {
            gUnfavRep = gFirst.GammaUlsUnfav;
            var _ = gFirst.GammaUlsFav;
        }

        // For 3 spans the chess masks are {1,0,1} and {0,1,0} and the windows are {1,1,0} and
        // {0,1,1}; a single span has no windows.
        var chess = BuildChessPatterns(spanCount);              // [ {1,0,1,0,...}, {0,1,0,1,...} ]
        var twoSpanChess = BuildTwoSpanWindowPatterns(spanCount);

        // Shared by all AddUnique calls of this build, so the first combination with a given
        // signature is kept and later duplicates are discarded without changing it.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // --------------------------
        // Přidání případu jen proti duplicitám — NIC nepřepisujeme
        // --------------------------

        void EnsureAllCaseKeys(LoadCombination comb)
        {
            // Adds 0.0 for every parsable in-range case key not yet present, permanent cases
            // included; existing values are never overwritten.
            EnsureFactors(comb);

            // pro editor v grid: mít všechny LXX i when factor = 0
            for (int i = 0; i < allCases.Count; i++)
            {
                var lc = allCases[i];
                if (lc == null || string.IsNullOrWhiteSpace(lc.Key)) continue;

                // include G too: nuluj G factors explicitně, aby každý LXX byl vidět v editoru i při 0
                if (!TryParsePatternAndSpan(lc.Key, out _, out int sp)) continue;
                if (sp < 1 || sp > spanCount) continue;

                if (!comb.Factors.ContainsKey(lc.Key))
                    comb.Factors[lc.Key] = 0.0;
            }
        }

        void SetAllGInSpan(LoadCombination comb, int sp, Func<LoadCase, double> gammaSelector)
        {
            // Gives every permanent case of one span the selector's value, or 1.0 without a
            // selector; an out-of-range or empty span is left untouched.
            if (sp < 1 || sp > spanCount) return;

            var list = gBySpan[sp];
            if (list == null || list.Count == 0) return;

            for (int i = 0; i < list.Count; i++)
            {
                var lc = list[i];
                double v = (gammaSelector != null) ? gammaSelector(lc) : 1.0;
                SetCaseFactor(comb, lc, v);
            }
        }

        void SetAllVarsInSpan(LoadCombination comb, int sp, Func<LoadCase, double> factorSelector)
        {
            // Only the span's representative variable cases are set; without a selector they get
            // 0.0.
            if (sp < 1 || sp > spanCount) return;

            var dict = varBySpan[sp];
            if (dict == null || dict.Count == 0) return;

            foreach (var kv in dict)
            {
                var lc = kv.Value;
                double v = (factorSelector != null) ? factorSelector(lc) : 0.0;
                SetCaseFactor(comb, lc, v);
            }
        }

        double SumAbsVarsInSpan(LoadCombination comb, int sp)
        {
            // Sums the absolute factors already written for the span's representative variable
            // cases; a key not yet in Factors counts as zero.
            if (comb == null || comb.Factors == null) return 0.0;
            if (sp < 1 || sp > spanCount) return 0.0;

            double sum = 0.0;

            var dict = varBySpan[sp];
            if (dict == null || dict.Count == 0) return 0.0;

            foreach (var kv in dict)
            {
                var lc = kv.Value;
                if (lc == null || string.IsNullOrWhiteSpace(lc.Key)) continue;
                if (comb.Factors.TryGetValue(lc.Key, out double f))
                    sum += Math.Abs(f);
            }

            return sum;
        }

        void ApplyGFavorableWhereNoVar(LoadCombination comb,
            Func<LoadCase, double> unfav,
            Func<LoadCase, double> fav)
        {
            // Reads the variable factors, so it must run after they are set. A span whose
            // variables sum to at most 1e-12 gets the favourable γ for its G, others the
            // unfavourable one. Example: Q only in span 1 at 1.05 gives span 1 G 1.35 and span 2 G
            // its GammaUlsFav.
            if (comb == null) return;

            for (int sp = 1; sp <= spanCount; sp++)
            {
                double v = SumAbsVarsInSpan(comb, sp);
                bool noVar = (v <= 1e-12);

                SetAllGInSpan(comb, sp, (gg) =>
                {
                    if (gg == null)
                        return 1.0;

                    return noVar
                        ? (fav != null ? fav(gg) : 1.0)
                        : (unfav != null ? unfav(gg) : 1.0);
                });
            }
        }

        void ApplyGByMask(LoadCombination comb, int[] mask)
        {
            // mask[i] == 0/1 -> span i+1, jen známá vlastní zatížení
            if (comb == null || mask == null) return;

            // mask needs at least spanCount entries because it is read at sp-1; both mask builders
            // make exactly spanCount. Active spans get ulsG, inactive spans 1.0.
            for (int sp = 1; sp <= spanCount; sp++)
            {
                bool on = (mask[sp - 1] != 0);
                // Under 6.10a/6.10b an active G with γ 1.35 and ξ 0.89 becomes 1.2015; under 6.10
                // it stays 1.35.
                SetAllGInSpan(comb, sp, (gg) => (gg != null) ? (on ? ulsG(gg) : 1.0) : 1.0);
            }
        }

        void ApplyAccompanyingVarsByMask_Psi0(LoadCombination comb, int[] mask, string leadingPattern)
        {
            // ostatní proměnná zatížení (jiný pattern než leading):
            // - v aktivních spanech: γ·ψ0
            // - v neaktivních spanech: γ·ψ0·minFactor
            if (comb == null || mask == null) return;

            // The leading pattern is skipped so the caller sets it afterwards; other patterns get
            // γ·ψ0 in active spans and γ·ψ0·min in inactive ones.
            for (int sp = 1; sp <= spanCount; sp++)
            {
                var dict = varBySpan[sp];
                if (dict == null || dict.Count == 0) continue;

                bool on = (mask[sp - 1] != 0);

                foreach (var kv in dict)
                {
                    var lc = kv.Value;
                    if (lc == null) continue;

                    // leading přeskoč
                    if (string.Equals(kv.Key, leadingPattern, StringComparison.OrdinalIgnoreCase))
                        continue;

                    double gamma = lc.GammaUlsUnfav;
                    double psi = lc.Psi0; // klíč pro "ostatní"

                    double basef = gamma * psi;
                    double minf = GetLeadingMinFactor(kv.Key);

                    // Example: Q with γ 1.5 and ψ0 0.7 gives 1.05 in an active span and 0 in an
                    // inactive one, since the minimum factor for Q is 0.0.
                    double v = on ? basef : (basef * minf);

                    SetCaseFactor(comb, lc, v);
                }
            }
        }

        void SetLegacyBaseKeys_GQS(LoadCombination comb)
        {
            // G gets gUnfavRep and Q or S get 1.0 when any variable case has that pattern, else
            // 0.0; the values are identical for every combination of one build, so they never make
            // two signatures differ.
            if (comb == null) return;

            EnsureFactors(comb);

            // základní klíče, které počítá DT1:
            // G = gammaG (reprezentativní), Q = pokud existuje, S = pokud existuje
            comb.Factors["G"] = gUnfavRep;
            comb.Factors["Q"] = variablePatterns.Contains("Q") ? 1.0 : 0.0;
            comb.Factors["S"] = variablePatterns.Contains("S") ? 1.0 : 0.0;
        }

        void AddUnique(LoadCombination comb)
        {
            // Order matters: name, pad keys, PruneZeros, base keys, signature. The base keys are
            // written after PruneZeros, so a Q or S of 0.0 stays in Factors; the combination is
            // added only if its signature is new.
            if (comb == null) return;

            // jméno
            try { comb.EnsureShortNameFromFullName(); } catch { }

            // per-span klíče + nuly tu, kde span existuje
            EnsureAllCaseKeys(comb);

            // vyhoď čisté nuly (Q2 apod.)
            comb.PruneZeros(1e-12);

            // zachovat G/Q/S pro DT1
            if (KEEP_BASE_KEYS)
                SetLegacyBaseKeys_GQS(comb);

            string sig = MakeBuildSignature(comb);
            if (seen.Add(sig))
                combinations.Add(comb);
        }

        // ==========================================
        // MÓD 1: SIMPLE
        // ==========================================
        void BuildSimple()
        {
            // Leading cases are ordered by prefix, number, suffix and key, so Q2 precedes Q10 and
            // Q10 precedes S1. In Simple every span is loaded at once, and only the leading case
            // itself gets its raised factor.
            var leadingOrdered = leadingVariableCases
                .Where(v => v != null && !string.IsNullOrWhiteSpace(v.Key))
                .OrderBy(v => GetCaseSortPrefix(v.Key), StringComparer.OrdinalIgnoreCase)
                .ThenBy(v => GetCaseSortNumber(v.Key))
                .ThenBy(v => GetCaseSortSuffix(v.Key), StringComparer.OrdinalIgnoreCase)
                .ThenBy(v => v.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // --- ULS Simple MUST 1: 6.10a – všechny proměnné ψ0
            if (!IsUlsEquation610())
            {
                // Emitted only under the 6.10a/6.10b rule: permanent at plain unfavourable γ
                // without ξ, every variable at γ·ψ0.
                var combU1 = new LoadCombination
                {
                    Name = "ULS - 6.10a: γG·G + γ·ψ0·variables",
                    LimitState = CombinationLimitState.ULS
                };

                for (int sp = 1; sp <= spanCount; sp++)
                {
                    SetAllGInSpan(combU1, sp, (g) => (g != null) ? g.GammaUlsUnfav : 1.35);
                    SetAllVarsInSpan(combU1, sp, (v) => (v != null) ? (v.GammaUlsUnfav * v.Psi0) : 0.0);
                }

                AddUnique(combU1);
            }

            // --- ULS Simple MUST 2 (+ jeden per leading)
            foreach (var lead in leadingOrdered)
            {
                // Permanent cases go through ulsG, so they get ξ·γ under 6.10a/6.10b; all
                // variables get γ·ψ0 and the leading one is overwritten below. Example: γ 1.5, ψ0
                // 0.7 gives 1.05 for others and 1.5 for the leading case.
                var comb = new LoadCombination
                {
                    Name = "ULS - " + lead.Key + " leading",
                    LimitState = CombinationLimitState.ULS
                };

                for (int sp = 1; sp <= spanCount; sp++)
                {
                    // ZJEDNODUŠENÍ: všechny G · ulsG ve všech spanech
                    SetAllGInSpan(comb, sp, (g) => ulsG(g));

                    // ostatní dle psi0
                    SetAllVarsInSpan(comb, sp, (v) => (v != null) ? (v.GammaUlsUnfav * v.Psi0) : 0.0);
                }

                // Must follow the loop, otherwise the leading case would keep its γ·ψ0 value.
                SetCaseFactor(comb, lead, lead.GammaUlsUnfav * 1.0);

                AddUnique(comb);
            }

            // --- SLS Simple MUST 1 (jeden per leading)
            foreach (var lead in leadingOrdered)
            {
                // Rare SLS: permanent at 1.0, other variables γSLS·ψ0, leading case γSLS.
                var comb = new LoadCombination
                {
                    Name = "SLS rare - " + lead.Key + " leading",
                    LimitState = CombinationLimitState.SLSRare
                };

                for (int sp = 1; sp <= spanCount; sp++)
                {
                    SetAllGInSpan(comb, sp, (g) => 1.0);
                    SetAllVarsInSpan(comb, sp, (v) => (v != null) ? (v.GammaSls * v.Psi0) : 0.0);
                }

                // leading proměnná v daném spanu = sls * 1.0
                SetCaseFactor(comb, lead, lead.GammaSls * 1.0);

                AddUnique(comb);
            }

            // --- SLS Simple MUST 2 (jeden per leading)
            foreach (var lead in leadingOrdered)
            {
                // Frequent SLS: other variables γSLS·ψ2, leading case γSLS·ψ1; with γSLS 1, ψ1 0.5
                // and ψ2 0.3 that is 0.5 for the leading case and 0.3 for the rest.
                var comb = new LoadCombination
                {
                    Name = "SLS frequent - " + lead.Key + " leading",
                    LimitState = CombinationLimitState.SLSFrequent
                };

                for (int sp = 1; sp <= spanCount; sp++)
                {
                    SetAllGInSpan(comb, sp, (g) => 1.0);
                    SetAllVarsInSpan(comb, sp, (v) => (v != null) ? (v.GammaSls * v.Psi2) : 0.0);
                }

                // leading proměnná = gammaSls * psi1
                SetCaseFactor(comb, lead, lead.GammaSls * lead.Psi1);

                AddUnique(comb);
            }

            // --- SLS Simple MUST 3
            var comb5 = new LoadCombination
            {
                Name = "SLS quasi-permanent",
                LimitState = CombinationLimitState.SLSQuasiPermanent
            };

            // Always added, even with no variable cases, in which case it holds only permanent
            // factors of 1.0 plus the base keys.
            for (int sp = 1; sp <= spanCount; sp++)
            {
                SetAllGInSpan(comb5, sp, (g) => 1.0);
                SetAllVarsInSpan(comb5, sp, (v) => (v != null) ? (v.GammaSls * v.Psi2) : 0.0);
            }

            AddUnique(comb5);
        }

        // ==========================================
        // MÓD 2: CHESS
        // ==========================================
        void BuildChess()
        {
            // 1) ULS: γG·G (vars=0)
            var combU1 = new LoadCombination { Name = "ULS" + UlsNo() + " - γG·G (vars=0)", LimitState = CombinationLimitState.ULS };

            // The first Chess ULS is always emitted: permanent cases at their unfavourable γ and
            // every representative variable explicitly at 0.
            for (int sp = 1; sp <= spanCount; sp++)
            {
                SetAllGInSpan(combU1, sp, (g) => (g != null) ? g.GammaUlsUnfav : 1.35);
                SetAllVarsInSpan(combU1, sp, (_) => 0.0);
            }
            AddUnique(combU1);

            // 2) ULS: 6.10a (všechno ψ0)
            if (hasVars && !IsUlsEquation610())
            {
                // 6.10a in Chess: variables at γ·ψ0 everywhere, then each span's G at unfavourable
                // γ where the span has a variable factor and favourable γ where it has none.
                var combU2 = new LoadCombination { Name = "ULS" + UlsNo() + " - 6.10a: γG·G + γ·ψ0·vars", LimitState = CombinationLimitState.ULS };

                for (int sp = 1; sp <= spanCount; sp++)
                    SetAllVarsInSpan(combU2, sp, (v) => (v != null) ? (v.GammaUlsUnfav * v.Psi0) : 0.0);

                ApplyGFavorableWhereNoVar(combU2,
                    unfav: (g) => (g != null) ? g.GammaUlsUnfav : 1.35,
                    fav: (g) => (g != null) ? g.GammaUlsFav : 1.0);

                AddUnique(combU2);
            }

            // 3) ULS chess: pro každý leading pattern 2 chess masky (A i B)
            if (leadingVariablePatterns.Count > 0)
            {
                // deterministicky: abecedně
                var leadPats = leadingVariablePatterns
                    .OrderBy(p => GetCaseSortPrefix(p), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(p => GetCaseSortNumber(p))
                    .ThenBy(p => GetCaseSortSuffix(p), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Patterns are sorted by prefix, number and suffix, so the ULS numbering is
                // repeatable; each leading pattern gets one ULS per chess mask, always two.
                for (int pIdx = 0; pIdx < leadPats.Count; pIdx++)
                {
                    var leadingPattern = leadPats[pIdx];

                    // pro každý leading pattern vygeneruj 2 "chess masky" (A i B):
                    // - A: mask[i] = 1 pro i=0,2,4..
                    // - B: mask[i] = 1 pro i=1,3,5..
                    for (int maskIndex = 0; maskIndex < chess.Count; maskIndex++)
                    {
                        var mask = chess[maskIndex];

                        // min faktor „ostatní“ závisí na pattern typu, ne na číslu spanu
                        double leadingMinAccOther = GetLeadingMinFactor(leadingPattern);
                        string mA = " + others(active=ψ0,inactive=min·ψ0)";

                        string mG = " + G(active=" + GAltLabel() + ",inactive=1.0)";

                        // The inactive multiplier appears in the name with invariant culture and
                        // up to three decimals, e.g. 0.5 as "0.5" and 0.0 as "0".
                        string maskName = "chess" + (maskIndex == 0 ? "A" : "B") +
                                          "(" + leadingPattern + ": active=γ,inactive=" + leadingMinAccOther.ToString("0.###", CultureInfo.InvariantCulture) + "γ)";

                        var comb = new LoadCombination
                        {
                            Name = "ULS" + UlsNo() + " - " + maskName + mA + mG,
                            LimitState = CombinationLimitState.ULS
                        };

                        // jen leading proměnná pro řádek, ostatní vyresetuj
                        for (int sp = 1; sp <= spanCount; sp++)
                            SetAllVarsInSpan(comb, sp, (_) => 0.0);

                        // ostatní proměnná dle chess masky
                        ApplyAccompanyingVarsByMask_Psi0(comb, mask, leadingPattern);

                        // leading proměnná dle chess masky
                        for (int sp = 1; sp <= spanCount; sp++)
                        {
                            // The leading pattern is applied to each span's representative; spans
                            // without that pattern are skipped. Example with 3 spans, mask {1,0,1}
                            // and Q at γ 1.5: spans 1 and 3 get 1.5, span 2 gets 0; an S pattern
                            // would get 0.75 in span 2.
                            if (!varBySpan[sp].TryGetValue(leadingPattern, out var lead))
                                continue;

                            bool on = (mask[sp - 1] != 0);
                            double leadF = on
                                ? lead.GammaUlsUnfav * 1.0
                                : lead.GammaUlsUnfav * leadingMinAccOther;

                            SetCaseFactor(comb, lead, leadF);
                        }

                        // G swich podle stejné masky
                        ApplyGByMask(comb, mask);

                        // G followed the same mask just before: raised via ulsG where the mask is
                        // on and 1.0 elsewhere. With one span, mask B is {0}, so nothing is active
                        // in that combination.
                        AddUnique(comb);
                    }
                }

                // 4) ULS: 2-spanová okna
                for (int pIdx = 0; pIdx < leadPats.Count; pIdx++)
                {
                    // One ULS per leading pattern and adjacent span pair, built like the chess
                    // case but with window masks; a single-span beam yields none.
                    var leadingPattern = leadPats[pIdx];

                    for (int wIdx = 0; wIdx < twoSpanChess.Count; wIdx++)
                    {
                        // The window index is 0-based, so window 0 is named 2span(1,2).
                        int leadSpan = wIdx + 1;
                        var mask = twoSpanChess[wIdx];

                        double leadingMinAccOther = GetLeadingMinFactor(leadingPattern);
                        string mA = " + others(active=ψ0,inactive=min·ψ0)";

                        string mG = " + G(active=" + GAltLabel() + ",inactive=1.0)";

                        string maskName = "2span(" + leadSpan + "," + (leadSpan + 1) + ")" +
                                          "(" + leadingPattern + ": active=γ,inactive=" + leadingMinAccOther.ToString("0.###", CultureInfo.InvariantCulture) + "γ)";

                        var comb = new LoadCombination
                        {
                            Name = "ULS" + UlsNo() + " - " + maskName + mA + mG,
                            LimitState = CombinationLimitState.ULS
                        };

                        for (int sp = 1; sp <= spanCount; sp++)
                            SetAllVarsInSpan(comb, sp, (_) => 0.0);

                        ApplyAccompanyingVarsByMask_Psi0(comb, mask, leadingPattern);

                        for (int sp = 1; sp <= spanCount; sp++)
                        {
                            if (!varBySpan[sp].TryGetValue(leadingPattern, out var lead))
                                continue;

                            bool on = (mask[sp - 1] != 0);
                            double leadF = on
                                ? lead.GammaUlsUnfav * 1.0
                                : lead.GammaUlsUnfav * leadingMinAccOther;

                            SetCaseFactor(comb, lead, leadF);
                        }

                        ApplyGByMask(comb, mask);

                        AddUnique(comb);
                    }
                }
            }

            // --- SLS 1: 1.0G ...
            var combS1 = new LoadCombination { Name = "SLS" + SlsNo() + " - 1.0G", LimitState = CombinationLimitState.SLSQuasiPermanent };
            // Quasi-permanent SLS1: permanent at 1.0, variables at 0, always added.
            for (int sp = 1; sp <= spanCount; sp++)
            {
                SetAllGInSpan(combS1, sp, (_) => 1.0);
                SetAllVarsInSpan(combS1, sp, (_) => 0.0);
            }
            AddUnique(combS1);

            // --- SLS leading variants (NEPŘEPISUJEME: každá vznikne novým názvem SLS<n>)
            if (leadingVariablePatterns.Count > 0)
            {
                // Same ordering as the ULS loops, so the SLS numbering is repeatable.
                var leadPats = leadingVariablePatterns
                    .OrderBy(p => GetCaseSortPrefix(p), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(p => GetCaseSortNumber(p))
                    .ThenBy(p => GetCaseSortSuffix(p), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // 1a) všude leading, ostatní ψ0, spolu s chess (aktivní=1.0 / neaktivní=0), včetně 2-span oken
                for (int pIdx = 0; pIdx < leadPats.Count; pIdx++)
                {
                    var leadingPattern = leadPats[pIdx];

                    // Rare SLS with the leading pattern at γSLS in every span and other patterns
                    // at γSLS·ψ0.
                    var combS2 = new LoadCombination
                    {
                        Name = "SLS" + SlsNo() + " - " + leadingPattern + " leading + ψ0·others",
                        LimitState = CombinationLimitState.SLSRare
                    };

                    for (int sp = 1; sp <= spanCount; sp++)
                    {
                        SetAllGInSpan(combS2, sp, (_) => 1.0);

                        var dict = varBySpan[sp];
                        foreach (var kv in dict)
                        {
                            var lc = kv.Value;
                            if (lc == null) continue;

                            if (string.Equals(kv.Key, leadingPattern, StringComparison.OrdinalIgnoreCase))
                                SetCaseFactor(combS2, lc, lc.GammaSls * 1.0);
                            else
                                SetCaseFactor(combS2, lc, lc.GammaSls * lc.Psi0);
                        }
                    }

                    AddUnique(combS2);

                    // 2) pro každý leading pattern udělej i 2 chess masky
                    for (int maskIndex = 0; maskIndex < chess.Count; maskIndex++) // 0..1
                    {
                        var mask = chess[maskIndex];

                        // Unlike the ULS chess case, only the leading pattern follows the mask
                        // (γSLS on, 0 off); other patterns stay at γSLS·ψ0 in all spans and G
                        // stays 1.0 in all spans.
                        var combS2b = new LoadCombination
                        {
                            Name = "SLS" + SlsNo() + " - chess" + (maskIndex == 0 ? "A" : "B") + "(" + leadingPattern + ") + ψ0·others",
                            LimitState = CombinationLimitState.SLSRare
                        };

                        for (int sp = 1; sp <= spanCount; sp++)
                        {
                            bool on = (mask[sp - 1] != 0);
                            SetAllGInSpan(combS2b, sp, (_) => 1.0);

                            var dict = varBySpan[sp];
                            foreach (var kv in dict)
                            {
                                var lc = kv.Value;
                                if (lc == null) continue;

                                if (!string.Equals(kv.Key, leadingPattern, StringComparison.OrdinalIgnoreCase))
                                {
                                    SetCaseFactor(combS2b, lc, lc.GammaSls * lc.Psi0);
                                }
                                else
                                {
                                    // leading: buď 1.0·γSLS nebo 0.0
                                    double leadF = on ? (lc.GammaSls * 1.0) : 0.0;
                                    SetCaseFactor(combS2b, lc, leadF);
                                }
                            }
                        }

                        AddUnique(combS2b);
                    }

                    for (int wIdx = 0; wIdx < twoSpanChess.Count; wIdx++)
                    {
                        int leadSpan = wIdx + 1;
                        var mask = twoSpanChess[wIdx];

                        // Same as the chess rare case, but the leading pattern is on only in the
                        // two window spans.
                        var combSW = new LoadCombination
                        {
                            Name = "SLS" + SlsNo() + " - 2span(" + leadSpan + "," + (leadSpan + 1) + ")(" + leadingPattern + ") + ψ0·others",
                            LimitState = CombinationLimitState.SLSRare
                        };

                        for (int sp = 1; sp <= spanCount; sp++)
                        {
                            bool on = (mask[sp - 1] != 0);
                            SetAllGInSpan(combSW, sp, (_) => 1.0);

                            var dict = varBySpan[sp];
                            foreach (var kv in dict)
                            {
                                var lc = kv.Value;
                                if (lc == null) continue;

                                if (!string.Equals(kv.Key, leadingPattern, StringComparison.OrdinalIgnoreCase))
                                {
                                    SetCaseFactor(combSW, lc, lc.GammaSls * lc.Psi0);
                                }
                                else
                                {
                                    double leadF = on ? (lc.GammaSls * 1.0) : 0.0;
                                    SetCaseFactor(combSW, lc, leadF);
                                }
                            }
                        }

                        AddUnique(combSW);
                    }
                }

                // 2) ψ1 leading + ψ2 ostatní, přes všechny leading-proměnné (včetně 2-span oken)
                for (int pIdx = 0; pIdx < leadPats.Count; pIdx++)
                {
                    var leadingPattern = leadPats[pIdx];

                    // Frequent SLS: leading pattern at γSLS·ψ1 in every span, other patterns at
                    // γSLS·ψ2; frequent SLS has window variants but no chess-mask variants.
                    var combS3 = new LoadCombination
                    {
                        Name = "SLS" + SlsNo() + " - ψ1·" + leadingPattern + " + ψ2·others",
                        LimitState = CombinationLimitState.SLSFrequent
                    };

                    for (int sp = 1; sp <= spanCount; sp++)
                    {
                        SetAllGInSpan(combS3, sp, (_) => 1.0);

                        var dict = varBySpan[sp];
                        foreach (var kv in dict)
                        {
                            var lc = kv.Value;
                            if (lc == null) continue;

                            if (string.Equals(kv.Key, leadingPattern, StringComparison.OrdinalIgnoreCase))
                                SetCaseFactor(combS3, lc, lc.GammaSls * lc.Psi1);
                            else
                                SetCaseFactor(combS3, lc, lc.GammaSls * lc.Psi2);
                        }
                    }

                    AddUnique(combS3);

                    for (int wIdx = 0; wIdx < twoSpanChess.Count; wIdx++)
                    {
                        int leadSpan = wIdx + 1;
                        var mask = twoSpanChess[wIdx];

                        var combS3c = new LoadCombination
                        {
                            Name = "SLS" + SlsNo() + " - 2span(" + leadSpan + "," + (leadSpan + 1) + ")(ψ1·" + leadingPattern + ") + ψ2·others",
                            LimitState = CombinationLimitState.SLSFrequent
                        };

                        for (int sp = 1; sp <= spanCount; sp++)
                        {
                            SetAllGInSpan(combS3c, sp, (_) => 1.0);

                            var dict = varBySpan[sp];
                            foreach (var kv in dict)
                            {
                                var lc = kv.Value;
                                if (lc == null) continue;

                                if (!string.Equals(kv.Key, leadingPattern, StringComparison.OrdinalIgnoreCase))
                                {
                                    SetCaseFactor(combS3c, lc, lc.GammaSls * lc.Psi2);
                                }
                                else
                                {
                                    bool on = (mask[sp - 1] != 0);
                                    // Inside the window the leading case gets γSLS·ψ1, outside it
                                    // 0, while the other patterns keep γSLS·ψ2 everywhere.
                                    double leadF = on ? (lc.GammaSls * lc.Psi1) : 0.0;
                                    SetCaseFactor(combS3c, lc, leadF);
                                }
                            }
                        }

                        AddUnique(combS3c);
                    }
                }

                // --- SLS 5: ψ2 všude (NEPŘEPISUJEME: vlastní nový názvy SLS<n>)
                var combS5 = new LoadCombination { Name = "SLS" + SlsNo() + " - ψ2·vars", LimitState = CombinationLimitState.SLSQuasiPermanent };
                // Sits inside the leading-pattern block, so it is emitted only when some primary
                // variable case exists, unlike the Simple quasi-permanent combination, which is
                // always added.
                for (int sp = 1; sp <= spanCount; sp++)
                {
                    SetAllGInSpan(combS5, sp, (_) => 1.0);

                    var dict = varBySpan[sp];
                    foreach (var kv in dict)
                    {
                        var lc = kv.Value;
                        if (lc == null) continue;
                        SetCaseFactor(combS5, lc, lc.GammaSls * lc.Psi2);
                    }
                }
                AddUnique(combS5);
            }
        }

        // --------------------------
        // Spuštění podle uloženého módu (Chess / Simple)
        // --------------------------
        if (GetMode() == AutoCombMode.Simple)
            BuildSimple();
        else
            BuildChess();

    }

    /// <summary>
    /// Parsuje z klíče typu "G1", "Q2", "Vyuziti6":
    /// - pattern (prefix)
    /// - span (číslo na konci)
    ///
    /// Pokud span nelze určit (span = 0), vrací false.
    /// </summary>
    private static bool TryParsePatternAndSpan(string key, out string patternKey, out int span)
    {
        // The outputs are reset first, so every failing path leaves null and 0. Success needs the
        // LoadCase parser to accept the trimmed key with a span above 0; an exception counts as
        // failure.
        patternKey = null;
        span = 0;

        if (string.IsNullOrWhiteSpace(key)) return false;
        key = key.Trim();

        try
        {
            // primárně LoadCase parsing (stejný jako v editoru)
            if (LoadCase.TryParsePatternAndSpan(key, out var kp, out int sp) && sp > 0)
            {
                // normální stav: pattern+span
                patternKey = kp;
                span = sp;
                return true;
            }
        }
        catch
        {
            // ignore, fallback níže
        }

        return false;
    }
    
    /// <summary>
    /// Šachovnicové masky (A i B) pro leading proměnné zatížení.
    /// </summary>
    private static List<int[]> BuildChessPatterns(int spanCount)
    {
        // A positive count always yields two masks, e.g. 4 spans give A {1,0,1,0} and B {0,1,0,1};
        // one span gives B {0}. Zero or less gives an empty list, which RebuildLikeEditor cannot
        // reach because it clamps spanCount to at least 1.
        var list = new List<int[]>();
        if (spanCount <= 0) return list;

        // A: leading span = 1, 3, 5...  => tisk: 101010
        // B: leading span = 2, 4, 6...  => tisk: 010101
        var a = new int[spanCount];
        var b = new int[spanCount];

        for (int i = 0; i < spanCount; i++)
        {
            int span = i + 1;        // 1-based

            a[i] = (span % 2 == 1) ? 1 : 0; // lichý leading = 1
            b[i] = (span % 2 == 0) ? 1 : 0; // sudý leading = 1
        }

        list.Add(a);
        list.Add(b);
        return list;
    }


    private static List<int[]> BuildTwoSpanWindowPatterns(int spanCount)
    {
        // Yields n−1 adjacent-pair masks, e.g. 4 spans give {1,1,0,0}, {0,1,1,0} and {0,0,1,1};
        // fewer than 2 spans give an empty list.
        var list = new List<int[]>();
        if (spanCount < 2) return list;

        // w goes from 1..(n-1): spans (w, w+1) active, others 0
        for (int w = 1; w <= spanCount - 1; w++)
        {
            var mask = new int[spanCount];
            for (int i = 0; i < spanCount; i++) mask[i] = 0;

            // The window index w is 1-based, so slots w−1 and w mark spans w and w+1.
            mask[w - 1] = 1;      // 1-based -> 0-based
            mask[w] = 1;
            list.Add(mask);
        }

        return list;
    }
    
    private static string GetCaseSortPrefix(string key)
    {
        // Prefix is the text before the first digit, upper-cased invariantly: "q12a" gives "Q"; a
        // key with no digits, such as "G", returns itself upper-cased.
        if (string.IsNullOrWhiteSpace(key)) return "";
        key = key.Trim();

        int numStart = 0;
        while (numStart < key.Length && !char.IsDigit(key[numStart]))
            numStart++;

        return key.Substring(0, numStart).ToUpperInvariant();
    }

    private static int GetCaseSortNumber(string key)
    {
        // Returns the first run of digits as a number, e.g. "Q12a" gives 12. Blank keys, keys
        // without digits and digit runs too large for int give int.MaxValue, so "G" sorts after
        // "G1" and "G2".
        if (string.IsNullOrWhiteSpace(key)) return int.MaxValue;
        key = key.Trim();

        int numStart = 0;
        while (numStart < key.Length && !char.IsDigit(key[numStart]))
            numStart++;

        if (numStart >= key.Length) return int.MaxValue;

        int numEnd = numStart;
        while (numEnd < key.Length && char.IsDigit(key[numEnd]))
            numEnd++;

        int val;
        if (!int.TryParse(key.Substring(numStart, numEnd - numStart), NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
            return int.MaxValue;

        return val;
    }

    private static string GetCaseSortSuffix(string key)
    {
        // Returns the upper-cased text after the first digit run, e.g. "Q12a" gives "A"; "Q12" and
        // keys without digits give "".
        if (string.IsNullOrWhiteSpace(key)) return "";
        key = key.Trim();

        int numStart = 0;
        while (numStart < key.Length && !char.IsDigit(key[numStart]))
            numStart++;

        if (numStart >= key.Length) return "";

        int numEnd = numStart;
        while (numEnd < key.Length && char.IsDigit(key[numEnd]))
            numEnd++;

        if (numEnd >= key.Length) return "";

        return key.Substring(numEnd).ToUpperInvariant();
    }

 // ============================================================
    // PUBLIC: RebuildMergedSimpleAndChess
    // - spojí výsledky Chess i Simple a ODSTRANÍ DUPLICITY
    // - zachovává pořadí (Chess sada, pak Simple sada)
    // ============================================================

    /// <summary>
    /// Postaví merged combinations tak, že:
    /// - pustí postupně OBĚ logiky (Chess a Simple)
    /// - deduplikuje kombinace (stejný LimitState + stejné Factors)
    /// - zachová pořadí: (ULS…SLS…) + pak druhé sady
    /// </summary>
    public static void RebuildMergedSimpleAndChess(
        IEnumerable<LoadCase> cases,
        ICollection<LoadCombination> combinations,
        int spanCount)
    {
        if (cases == null || combinations == null) return;

        // Uses the same 1..50 clamp as RebuildLikeEditor.
        if (spanCount < 1) spanCount = 1;
        if (spanCount > 50) spanCount = 50;

        // The stored mode is saved because RebuildLikeEditor picks its builder only from the
        // stored mode; finally restores it even when a build throws, and then the target is never
        // cleared.
        var original = GetMode();

        var combChess = new List<LoadCombination>();
        var combSimple = new List<LoadCombination>();

        try
        {
            SetMode(AutoCombMode.Chess);
            RebuildLikeEditor(cases, combChess, spanCount);

            SetMode(AutoCombMode.Simple);
            RebuildLikeEditor(cases, combSimple, spanCount);
        }
        finally
        {
            SetMode(original);
        }

        // The target is emptied only after both builds have finished.
        combinations.Clear();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Chess goes first, so when both sets share a signature the Chess object and name are
        // kept. Example: with no variable cases, the Simple quasi-permanent combination equals
        // Chess SLS1 (every G at 1.0) and is dropped.
        for (int i = 0; i < combChess.Count; i++)
            AddIfUnique(combChess[i], combinations, seen);

        for (int i = 0; i < combSimple.Count; i++)
            AddIfUnique(combSimple[i], combinations, seen);
    }

    // --------------------------
    // helpers pro merge
    // --------------------------

    private static void AddIfUnique(
        LoadCombination comb,
        ICollection<LoadCombination> dst,
        HashSet<string> seen)
    {
        // Does not pad or prune keys; it works on what the builders left and only creates Factors
        // when null so a signature can be formed.
        if (comb == null) return;

        // jméno
        try { comb.EnsureShortNameFromFullName(); } catch { }

        if (comb.Factors == null)
            comb.Factors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // signature = limit state + factors
        string sig = MakeMergeSignature(comb);
        if (seen.Add(sig))
            dst.Add(comb);
    }

    /// <summary>
    /// Signature pro merge/deduplikaci: limit state + factors.
    /// </summary>
    private static string MakeMergeSignature(LoadCombination comb)
    {
        // Unlike the build signature, every key is considered, but factors below 1e-6 are skipped,
        // so an explicit zero and an absent key match. Keys are ordered by prefix, number and
        // suffix, so "G" follows "G1" and "G2".
        var sb = new StringBuilder();
        sb.Append(comb.LimitState.ToString());
        sb.Append('|');

        // stabilní deterministické pořadí
        var keys = comb.Factors.Keys
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .OrderBy(k => GetCaseSortPrefix(k), StringComparer.OrdinalIgnoreCase)
            .ThenBy(k => GetCaseSortNumber(k))
            .ThenBy(k => GetCaseSortSuffix(k), StringComparer.OrdinalIgnoreCase)
            .ThenBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();

        for (int i = 0; i < keys.Count; i++)
        {
            string k = keys[i];
            double v = comb.Factors.ContainsKey(k) ? comb.Factors[k] : 0.0;

            // nulové faktory přeskoč
            if (Math.Abs(v) < 1e-6) continue;

            // Same millionth quantization as the build signature, e.g. 1.2015 becomes 1201500.
            long q = (long)Math.Round(v / 1e-6, MidpointRounding.AwayFromZero);
            sb.Append(k);
            sb.Append('=');
            sb.Append(q);
            sb.Append(';');
        }

        return sb.ToString();
    }

    internal static double ulsG(LoadCase g)
    {
        // A null case falls back to 1.35. Under 6.10 γ is returned unchanged; otherwise it is ξ·γ,
        // e.g. 0.89·1.35 = 1.2015.
        double gg = g?.GammaUlsUnfav ?? 1.35;
        if (!IsUlsEquation610())
            return GetXi610a() * gg; // ξ·γR*G
        return gg; // identické s pravidly 6.10
    }

    internal static bool IsSpanKey(string k)
    {
        // True when the trimmed key has at least two characters and ends in a digit: "Q1" yes, "G"
        // and "Q1a" no.
        if (string.IsNullOrWhiteSpace(k)) return false;
        k = k.Trim();
        return k.Length >= 2 && char.IsDigit(k[k.Length - 1]);
    }
}
