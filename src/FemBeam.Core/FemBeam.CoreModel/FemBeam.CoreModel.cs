/*
 * Models beam load cases, load combinations, load patterns and psi presets, and formats node
 * displacements from a beam result as text. A LoadCase carries a span-specific key such as "Q2"
 * that is split into a pattern key and a span index. Reading its effective properties, calling
 * ToString or calling IsValid runs the same inference step, which can rewrite Key, PatternKey,
 * SpanIndex and Name, so those reads change the object. A LoadCombination maps case keys to
 * factors and can shorten long generated labels into compact names. ResultsFormatter reads the
 * displacement vector of a BeamResult, two entries per node, and writes one line per node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FemBeam.CoreModel
{
    #region Loads: case (solver input) + combinations
    /// <summary>
    /// Solver/result-facing load case.
    /// Key holds the legacy span-specific key (e.g. G1, Q2).
    /// </summary>
    public sealed class LoadCase
    {
        /// <summary>
        /// Read by TryParsePatternAndSpan. EnsurePatternAndSpanInferred replaces it when it differs
        /// from the key rebuilt from PatternKey and SpanIndex, ignoring case and surrounding
        /// spaces.
        /// </summary>
        public string Key { get; set; } = "G1";
        public string Name { get; set; } = "Dead load span 1";

        public LoadType Type { get; set; }
        public bool IsPrimary { get; set; }

        /// <summary>
        /// Logical governing load pattern key for psi/partial-factor governance.
        /// Examples: G, Q, W, S.
        /// </summary>
        public string PatternKey { get; set; }

        /// <summary>
        /// Logical governing span index. 0 means pattern-level / not span specific.
        /// Example: Q2 -> PatternKey="Q", SpanIndex=2.
        /// </summary>
        public int SpanIndex { get; set; } = 1;

        public bool IsSpanCase => EffectiveSpanIndex > 0;
        public bool IsGeneratedSpanCase => EffectiveSpanIndex > 0;

        /// <summary>
        /// Reading this getter changes the case, because inference runs first and may set
        /// PatternKey, SpanIndex, Key and Name. For example, Key "Q2" with no PatternKey returns
        /// "Q" and leaves PatternKey set to "Q".
        /// </summary>
        public string EffectivePatternKey
        {
            get
            {
                EnsurePatternAndSpanInferred();

                if (!string.IsNullOrWhiteSpace(PatternKey))
                    return PatternKey.Trim();

                if (TryParsePatternAndSpan(Key, out var pat, out _) &&
                    !string.IsNullOrWhiteSpace(pat))
                {
                    return pat.Trim();
                }

                return (Key ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// Also runs inference first. With Key "Q3" and SpanIndex 0, the getter sets SpanIndex to 3
        /// and returns 3.
        /// </summary>
        public int EffectiveSpanIndex
        {
            get
            {
                EnsurePatternAndSpanInferred();
                return SpanIndex;
            }
        }

        /// <summary>
        /// Psi composition values used for combination evaluation.
        /// </summary>
        public double Psi0 { get; set; } = 1.0;
        public double Psi1 { get; set; } = 1.0;
        public double Psi2 { get; set; } = 1.0;

        /// <summary>
        /// Selected base-value category preset (EN 1990:2002 + NA:2024 Danish building categories or custom).
        /// Used to auto-populate psi values via ApplyPsiPreset().
        /// </summary>
        public string PsiCategory { get; set; } = "Custom / fri";

        /// <summary>
        /// Sets psi values from a named category preset (from either PsiPresets or BuildingCategoryPsiPresets).
        /// Does not touch GammaUls* or GammaSls.
        /// </summary>
        public void ApplyPsiPreset(string category)
        {
            // PsiPresets is tried first and the building categories second, and the first non-null
            // match wins. If neither lookup yields a set, PsiCategory and all psi values stay
            // unchanged.
            if (PsiPresets.TryGet(category, out var set) && set != null)
            {
                PsiCategory = category;
                Psi0 = set.Psi0;
                Psi1 = set.Psi1;
                Psi2 = set.Psi2;
                return;
            }

            if (BuildingCategoryPsiPresets.TryGet(category, out var set2) && set2 != null)
            {
                PsiCategory = category;
                Psi0 = set2.Psi0;
                Psi1 = set2.Psi1;
                Psi2 = set2.Psi2;
            }
        }

        /// <summary>
        /// Any other PsiKind value returns 1.0, which applies no reduction.
        /// </summary>
        public double GetPsi(PsiKind kind)
        {
            if (kind == PsiKind.Psi0) return Psi0;
            if (kind == PsiKind.Psi1) return Psi1;
            if (kind == PsiKind.Psi2) return Psi2;
            return 1.0;
        }

        // ------------------------------------------------------------
        // Partial factors (per case) — supports governance:
        // ULS may use unfavorable/favorable per-case γ
        // SLS uses a single γ typically (often 1.0 for service combos)
        // ------------------------------------------------------------
        public double GammaUlsUnfav { get; set; } = 1.35; // default γG(G_nom) recommended in EN 1990:2002 NA:2024
        public double GammaUlsFav { get; set; } = 1.0;    // often 1.0 (override per case as needed)
        public double GammaSls { get; set; } = 1.0;       // often 1.0 (override per case as needed)

        /// <summary>
        /// A GammaUlsUnfav still equal to 1.35 within 1e-9 is treated as unset, and for Q and S
        /// cases it becomes 1.50. Any other user value is kept, but a deliberate 1.35 on a Q case
        /// is also raised. Inference runs afterwards for every type.
        /// </summary>
        public void ApplyTypeDefaultsIfEmpty()
        {
            // Conservative defaults unless user overrides:
            // Q: γQ=1.5
            // S: γQ=1.5
            // G: γG=1.35 (EN 1990:2002 NA:2024)
            if (Type == LoadType.Q || Type == LoadType.S)
            {
                if (NearlyEqual(GammaUlsUnfav, 1.35))
                    GammaUlsUnfav = 1.50;
            }

            EnsurePatternAndSpanInferred();
        }

        /// <summary>
        /// For SLS the sign is ignored. Every limit state other than SLS uses the ULS pair, with
        /// Unfav choosing GammaUlsUnfav and any other sign choosing GammaUlsFav.
        /// </summary>
        public double GetGamma(LimitState ls, SignCase sign)
        {
            if (ls == LimitState.SLS)
                return GammaSls;

            return sign == SignCase.Unfav ? GammaUlsUnfav : GammaUlsFav;
        }

        // ------------------------------------------------------------
        // Key helpers
        // ------------------------------------------------------------
        public void NormalizeToSpanCase(int defaultSpanIndex, bool rebuildKey)
        {
            // Raised to 1 so the span fallbacks below always give a positive index.
            if (defaultSpanIndex <= 0)
                defaultSpanIndex = 1;

            // Only blank values are filled from the key. An explicit PatternKey or a positive
            // SpanIndex wins over what the key says.
            if (TryParsePatternAndSpan(Key, out var pat, out var span))
            {
                if (string.IsNullOrWhiteSpace(PatternKey) &&
                    !string.IsNullOrWhiteSpace(pat))
                {
                    PatternKey = pat;
                }

                if (SpanIndex <= 0)
                    SpanIndex = (span > 0) ? span : defaultSpanIndex;
            }

            if (string.IsNullOrWhiteSpace(PatternKey))
                PatternKey = GuessPatternFromType(Type);

            if (SpanIndex <= 0)
                SpanIndex = defaultSpanIndex;

            // Unlike EnsurePatternAndSpanInferred, the key is rebuilt only on request. Key "Q:2"
            // with rebuildKey true becomes "Q2".
            if (rebuildKey)
                Key = BuildLegacyKey(PatternKey, SpanIndex);

            if (string.IsNullOrWhiteSpace(Name))
                Name = Key;
        }

        /// <summary>
        /// Worked values: ("Q", 0) gives "Q1", (null, 3) gives "G3", and ("SW", 12) gives "SW12".
        /// Digits are written with the invariant culture.
        /// </summary>
        public static string BuildLegacyKey(string patternKey, int spanIndex)
        {
            var pat = (patternKey ?? string.Empty).Trim();
            if (spanIndex <= 0) spanIndex = 1;
            if (string.IsNullOrWhiteSpace(pat)) pat = "G";
            return pat + spanIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false only for a null or blank key. Every other key returns true, with spanIndex
        /// 0 when no span number can be split off. Examples: "Q:2" gives Q and 2, "G:-1" gives G
        /// and 0, "Q12" gives Q and 12, "SW" gives SW and 0, and "123" gives "123" and 0.
        /// </summary>
        public static bool TryParsePatternAndSpan(string key, out string patternKey, out int spanIndex)
        {
            patternKey = null;
            spanIndex = 0;

            if (string.IsNullOrWhiteSpace(key))
                return false;

            key = key.Trim();

            // Explicit format: G:1, Q:2, SW:0
            int colon = key.LastIndexOf(':');
            // Requires text on both sides of the last colon, so "A:B:3" gives pattern "A:B" and
            // span 3. A non-integer right side such as "G:x" falls through to the legacy parse,
            // which returns pattern "G:x" with span 0.
            if (colon > 0 && colon < key.Length - 1)
            {
                var left = key.Substring(0, colon).Trim();
                var right = key.Substring(colon + 1).Trim();
                if (!string.IsNullOrWhiteSpace(left) &&
                    int.TryParse(right, NumberStyles.Integer, CultureInfo.InvariantCulture, out int si))
                {
                    patternKey = left;
                    spanIndex = (si < 0) ? 0 : si;
                    return true;
                }
            }

            // Legacy format: G1, G2, Q3, etc.
            int end = key.Length - 1;
            if (end < 0) return false;

            if (!char.IsDigit(key[end]))
            {
                // Pattern only, no span
                patternKey = key;
                spanIndex = 0;
                return true;
            }

            // Walks back over the trailing run of digits. In "Q12" it stops at index 0, so the
            // pattern is "Q" and the digits are "12".
            int digitStart = end;
            while (digitStart >= 0 && char.IsDigit(key[digitStart]))
                digitStart--;

            // Reached when the key is made only of digits, which leaves no pattern to split off.
            if (digitStart < 0)
            {
                // Cannot split safely
                patternKey = key;
                spanIndex = 0;
                return true;
            }

            var pat = key.Substring(0, digitStart + 1).Trim();
            var digits = key.Substring(digitStart + 1).Trim();

            // Parsing can fail even after char.IsDigit passes. A digit run beyond int range, such
            // as "Q99999999999", fails, and so do non-ASCII Unicode digits. In both cases the
            // whole key becomes the pattern with span 0.
            if (!int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx))
            {
                patternKey = key;
                spanIndex = 0;
                return true;
            }

            patternKey = pat;
            spanIndex = (idx < 0) ? 0 : idx;
            return true;
        }

        /// <summary>
        /// The fast path needs a PatternKey, a positive SpanIndex and a key ending in a digit. Key
        /// is compared with PatternKey and SpanIndex, and rebuilt, only on the slower path below.
        /// </summary>
        public void EnsurePatternAndSpanInferred()
        {
            // Fast path
            if (!string.IsNullOrWhiteSpace(PatternKey) &&
                SpanIndex > 0 &&
                KeyLooksSpanSpecific(Key))
            {
                return;
            }

            if (TryParsePatternAndSpan(Key, out var pat, out var span))
            {
                // When PatternKey was blank, the span from the key overrides SpanIndex even if
                // SpanIndex is already positive. This matters because SpanIndex defaults to 1. Key
                // "Q3" with PatternKey null and SpanIndex 1 ends as PatternKey "Q" and SpanIndex
                // 3.
                bool inferring = string.IsNullOrWhiteSpace(PatternKey);
                if (string.IsNullOrWhiteSpace(PatternKey) &&
                    !string.IsNullOrWhiteSpace(pat))
                {
                    PatternKey = pat;
                }

                // A key with a pattern but no span, such as "SW", ends with SpanIndex 1.
                if (SpanIndex <= 0 || (inferring && span > 0))
                    SpanIndex = (span > 0) ? span : 1;
            }

            if (string.IsNullOrWhiteSpace(PatternKey))
                PatternKey = GuessPatternFromType(Type);

            if (SpanIndex <= 0)
                SpanIndex = 1;

            // Normalizes the stored key. "Q:2" becomes "Q2", while "q2" stays as written because
            // the comparison ignores case.
            var rebuilt = BuildLegacyKey(PatternKey, SpanIndex);
            if (!string.Equals((Key ?? string.Empty).Trim(), rebuilt, StringComparison.OrdinalIgnoreCase))
                Key = rebuilt;

            // A blank Name falls back to the final key, for example "G1".
            if (string.IsNullOrWhiteSpace(Name))
                Name = Key;
        }

        /// <summary>
        /// Checks only that the last character is a digit, so "Q:2" also passes.
        /// </summary>
        private static bool KeyLooksSpanSpecific(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            key = key.Trim();
            return key.Length > 0 && char.IsDigit(key[key.Length - 1]);
        }

        /// <summary>
        /// Every LoadType other than Q and S maps to "G".
        /// </summary>
        private static string GuessPatternFromType(LoadType t)
        {
            if (t == LoadType.Q) return "Q";
            if (t == LoadType.S) return "S";
            return "G";
        }

        private static bool NearlyEqual(double a, double b, double eps = 1e-9)
            => Math.Abs(a - b) < eps;

        /// <summary>
        /// Runs inference, so it can change the case. Name "Dead load span 1" with Key "G1" prints
        /// "Dead load span 1 (G1)", and a Name exactly equal to Key prints only the key.
        /// </summary>
        public override string ToString()
        {
            EnsurePatternAndSpanInferred();

            if (!string.IsNullOrWhiteSpace(Name) &&
                !string.Equals(Name, Key, StringComparison.Ordinal))
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} ({1})", Name, Key);
            }

            return Key ?? "LC";
        }

        /// <summary>
        /// Every copied member is a value type or a string, so edits to the copy leave the source
        /// unchanged.
        /// </summary>
        public LoadCase Clone()
        {
            return new LoadCase
            {
                Key = Key,
                Name = Name,
                Type = Type,
                IsPrimary = IsPrimary,
                PatternKey = PatternKey,
                SpanIndex = SpanIndex,
                Psi0 = Psi0,
                Psi1 = Psi1,
                Psi2 = Psi2,
                GammaUlsUnfav = GammaUlsUnfav,
                GammaUlsFav = GammaUlsFav,
                GammaSls = GammaSls,
                PsiCategory = PsiCategory
            };
        }

        /// <summary>
        /// Inference runs before the checks, so blank keys and spans are filled in, for example a Q
        /// case gets Key "Q1", before they are tested. The out reason is null exactly when true is
        /// returned.
        /// </summary>
        public bool IsValid(out string reason)
        {
            EnsurePatternAndSpanInferred();

            if (string.IsNullOrWhiteSpace(Key))
            {
                reason = "Key is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(EffectivePatternKey))
            {
                reason = "PatternKey is required.";
                return false;
            }

            if (EffectiveSpanIndex <= 0)
            {
                reason = "SpanIndex must be >= 1.";
                return false;
            }

            reason = null;
            return true;
        }
    }

    /// <summary>
    /// Combination object with per-case factors:
    ///     LoadCombination.SetFactor(caseKey, factor);
    /// </summary>
    public sealed class LoadCombination
    {
        public string Name { get; set; } = "ULS 1";
        /// <summary>
        /// Backing store for FullName, which EnsureShortNameFromFullName also writes directly.
        /// </summary>
        private string _fullName;
        public string FullName
        {
            get => _fullName;
            set => _fullName = value;
        }

        /// <summary>
        /// Both labels are normalized first. When Name is set and differs from the short form of
        /// FullName, Name is taken as a user rename and returned. With Name "ULS 1" and FullName
        /// "ULS 1 - γG·G (vars=0)", the short form is "ULS 1 - G only", so "ULS 1" is returned.
        /// With Name "ULS 1 - G only", the full label is returned.
        /// </summary>
        public string EffectiveFullName
        {
            get
            {
                var shortName = NormalizeCombinationLabel(Name);
                var full = NormalizeCombinationLabel(FullName);
                if (string.IsNullOrWhiteSpace(full)) return shortName;

                var shortFromFull = ToShortCombinationLabel(full);
                if (!string.IsNullOrWhiteSpace(shortName) &&
                    !string.Equals(shortName, shortFromFull, StringComparison.Ordinal))
                {
                    return shortName;
                }

                return full;
            }
        }

        /// <summary>
        /// Stores the effective label as FullName and sets Name to its short form, so later reads
        /// of EffectiveFullName return FullName. When Name had been renamed, the effective label is
        /// that Name, so it also replaces FullName.
        /// </summary>
        public void EnsureShortNameFromFullName()
        {
            var full = EffectiveFullName;
            if (string.IsNullOrWhiteSpace(full)) return;

            _fullName = full;
            var shortName = ToShortCombinationLabel(full);
            if (string.IsNullOrWhiteSpace(shortName))
                shortName = full;

            Name = shortName;
        }

        /// <summary>
        /// Turns non-breaking spaces into spaces, collapses runs of whitespace to single spaces,
        /// and removes spaces after "(" and before ")" or ",". Example: "ULS  1 ( G ,Q )" becomes
        /// "ULS 1 (G,Q)".
        /// </summary>
        public static string NormalizeCombinationLabel(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            var tokens = name
                .Replace('\u00A0', ' ')
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", tokens)
                .Replace("( ", "(")
                .Replace(" )", ")")
                .Replace(" ,", ",")
                .Trim();
        }

        /// <summary>
        /// Splits at the first " - " into a prefix and a body. A label without a body comes back
        /// normalized but otherwise unchanged. The rules below are tried in order, and the first
        /// match decides.
        /// </summary>
        public static string ToShortCombinationLabel(string name)
        {
            var normalized = NormalizeCombinationLabel(name);
            if (string.IsNullOrWhiteSpace(normalized))
                return string.Empty;

            var idx = normalized.IndexOf(" - ", StringComparison.Ordinal);
            var prefix = idx >= 0 ? normalized.Substring(0, idx).Trim() : normalized;
            var body   = idx >= 0 ? normalized.Substring(idx + 3).Trim() : string.Empty;

            if (string.IsNullOrWhiteSpace(body))
                return normalized;

            // Plain substring tests, so any body containing "1.0G" is shortened to "G only".
            if (ContainsIgnoreCase(body, "γG·G (vars=0)") ||
                ContainsIgnoreCase(body, "1.0G"))
            {
                return JoinPrefixAndBody(prefix, "G only");
            }

            if (ContainsIgnoreCase(body, "γG·G + γ·ψ0·vars") ||
                ContainsIgnoreCase(body, "G + γ·ψ0·accompanying variables") ||
                ContainsIgnoreCase(body, "G + accompanying vars"))
            {
                return JoinPrefixAndBody(prefix, "G + accompanying vars");
            }

            // A body such as "chess B(Q2: …)" under prefix "ULS 3" becomes "ULS 3 - chess B, Q2
            // leading". The captured name stops at the first ":" or ")".
            var m = System.Text.RegularExpressions.Regex.Match(
                body,
                @"^chess\s*([AB])\(([^:\)]+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var chess = (m.Groups[1].Value ?? string.Empty).Trim().ToUpperInvariant();
                var leading = (m.Groups[2].Value ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(leading))
                    return JoinPrefixAndBody(prefix, "chess " + chess + ", " + leading + " leading");
            }

            // "2span(1, 2)(ψ1·Q1: x)" becomes "2span(1,2), Q1 leading". An optional "ψ1·" before
            // the leading case is dropped.
            m = System.Text.RegularExpressions.Regex.Match(
                body,
                @"^2span\(([^\)]+)\)\((?:ψ1·)?([^:\)]+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var window = CompactWindowText(m.Groups[1].Value);
                var leading = (m.Groups[2].Value ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(leading))
                    return JoinPrefixAndBody(prefix, "2span(" + window + "), " + leading + " leading");
            }

            // Must match the whole body. "ψ1·Q2 + ψ2·others" becomes "Q2 leading".
            m = System.Text.RegularExpressions.Regex.Match(
                body,
                @"^ψ1·([^\+]+?)\s*\+\s*ψ2·others$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var leading = (m.Groups[1].Value ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(leading))
                    return JoinPrefixAndBody(prefix, leading + " leading");
            }

            // Keeps whatever text comes before the first " leading". Requiring idx > 0 skips a
            // body that starts with " leading".
            var idxLeading = body.IndexOf(" leading", StringComparison.OrdinalIgnoreCase);
            if (idxLeading > 0)
            {
                var leading = body.Substring(0, idxLeading).Trim();
                if (!string.IsNullOrWhiteSpace(leading))
                    return JoinPrefixAndBody(prefix, leading + " leading");
            }

            // Checked only after every leading-case rule has failed to match.
            if (ContainsIgnoreCase(body, "ψ2·vars") ||
                ContainsIgnoreCase(body, "quasi-permanent"))
            {
                return JoinPrefixAndBody(prefix, "quasi-permanent");
            }

            return normalized;
        }

        /// <summary>
        /// Returns false when either string is null or blank.
        /// </summary>
        private static bool ContainsIgnoreCase(string text, string pattern)
        {
            return !string.IsNullOrWhiteSpace(text) &&
                   !string.IsNullOrWhiteSpace(pattern) &&
                   text.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Leaves out the " - " separator when either side is blank.
        /// </summary>
        private static string JoinPrefixAndBody(string prefix, string body)
        {
            prefix = (prefix ?? string.Empty).Trim();
            body = (body ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(prefix)) return body;
            if (string.IsNullOrWhiteSpace(body)) return prefix;

            return prefix + " - " + body;
        }

        /// <summary>
        /// Removes only plain spaces. Other whitespace has already been collapsed by normalization.
        /// </summary>
        private static string CompactWindowText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            return text.Replace(" ", string.Empty);
        }

        /// <summary>
        /// A stored value. InferLimitStateFromName only returns a guess and does not assign it
        /// here.
        /// </summary>
        public CombinationLimitState LimitState { get; set; }

        /// <summary>
        /// Works on EffectiveFullName, which may be the short Name. The checks run in order: ALS
        /// markers, then ULS, then SLS. "ACC" must stand alone, with no letter on either side.
        /// Within SLS, ψ2 or psi2 is tested before ψ1 or psi1. "SLS 1 - ψ2·vars" gives
        /// quasi-permanent, and plain "SLS 1" gives characteristic.
        /// </summary>
        public CombinationLimitState InferLimitStateFromName()
        {
            var n = EffectiveFullName;

            if (n.IndexOf("ALS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                System.Text.RegularExpressions.Regex.IsMatch(n, @"(?<![A-Za-z])ACC(?![A-Za-z])", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                n.IndexOf("ACCIDENT", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return CombinationLimitState.ALS;
            }

            if (n.IndexOf("ULS", StringComparison.OrdinalIgnoreCase) >= 0)
                return CombinationLimitState.ULS;

            if (n.IndexOf("SLS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (n.IndexOf("ψ2", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("psi2", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return CombinationLimitState.SLS_QuasiPermanent;
                }

                if (n.IndexOf("ψ1", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("psi1", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return CombinationLimitState.SLS_Frequent;
                }

                return CombinationLimitState.SLS_Characteristic;
            }

            return CombinationLimitState.Unknown;
        }

        /// <summary>
        /// Unknown, ULS and ALS all give false.
        /// </summary>
        public bool IsSls =>
            LimitState == CombinationLimitState.SLS_Characteristic ||
            LimitState == CombinationLimitState.SLS_Frequent ||
            LimitState == CombinationLimitState.SLS_QuasiPermanent;

        /// <summary>
        /// Uses the default key comparer, which is case-sensitive, so "Q1" and "q1" are different
        /// entries. The setter accepts null, and the methods below allow for it.
        /// </summary>
        public Dictionary<string, double> Factors { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// A missing key, a blank key or a null map all give 0, so cases without an entry add
        /// nothing to a combination.
        /// </summary>
        public double GetFactor(string caseKey)
        {
            if (string.IsNullOrWhiteSpace(caseKey)) return 0.0;
            if (Factors == null) return 0.0;
            if (!Factors.TryGetValue(caseKey, out var f)) return 0.0;
            return f;
        }

        /// <summary>
        /// Factors within zeroTol are removed instead of stored, so the map holds only non-zero
        /// terms. SetFactor("Q1", 1e-13) removes Q1.
        /// </summary>
        public void SetFactor(string caseKey, double factor, double zeroTol = 1e-12)
        {
            if (string.IsNullOrWhiteSpace(caseKey)) return;
            if (Factors == null) Factors = new Dictionary<string, double>();
            if (Math.Abs(factor) <= zeroTol)
            {
                if (Factors.ContainsKey(caseKey)) Factors.Remove(caseKey);
            }
            else Factors[caseKey] = factor;
        }

        /// <summary>
        /// Takes a snapshot of the keys first, because removing entries while enumerating the
        /// dictionary itself would throw.
        /// </summary>
        public void PruneZeros(double zeroTol = 1e-12)
        {
            if (Factors == null || Factors.Count == 0) return;
            var keys = new List<string>(Factors.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                if (Math.Abs(Factors[keys[i]]) <= zeroTol) Factors.Remove(keys[i]);
            }
        }

        /// <summary>
        /// Only reads the map. A map whose values are all within zeroTol counts as empty even if
        /// entries remain.
        /// </summary>
        public bool IsEmpty(double zeroTol = 1e-12)
        {
            if (Factors == null || Factors.Count == 0) return true;
            foreach (var kv in Factors)
                if (Math.Abs(kv.Value) > zeroTol) return false;
            return true;
        }

        /// <summary>
        /// Terms are sorted by key for a stable order. Name "ULS 1" with {Q1: 1.5, G1: 1.35} prints
        /// "ULS 1: 1.35*G1 + 1.5*Q1".
        /// </summary>
        public override string ToString()
        {
            string terms;
            if (Factors == null || Factors.Count == 0)
            {
                terms = "0";
            }
            else
            {
                var parts = new List<string>();
                foreach (var kv in Factors.OrderBy(k => k.Key, StringComparer.Ordinal))
                    parts.Add(string.Format(CultureInfo.InvariantCulture, "{0:g}*{1}", kv.Value, kv.Key));
                terms = string.Join(" + ", parts);
            }

            return string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Name ?? EffectiveFullName ?? "COMB", terms);
        }
    }
    #endregion


    #region Load Model (patterns)

    /// <summary>
    /// Pattern object.
    /// Holds definition and default psi metadata only.
    /// </summary>
    public sealed class LoadPattern
    {
        public string Key { get; set; } = "G"; // e.g. G, Q, W, S
        public string Name { get; set; } = "Dead load";

        // Pattern default psi values
        public double Psi0 { get; set; } = 1.0;
        public double Psi1 { get; set; } = 1.0;
        public double Psi2 { get; set; } = 1.0;

        // Default governance γ (aligned with LoadCase semantics)
        public double GammaUlsUnfav { get; set; } = 1.35; // default γG(G_nom) recommended in EN 1990:2002 NA:2024
        public double GammaUlsFav { get; set; } = 1.0;
        public double GammaSls { get; set; } = 1.0;

        // Optional metadata for UI/category selection
        public string PsiCategory { get; set; } = "Custom / fri";
        /// <summary>
        /// Drives ApplyTypeDefaultsIfEmpty. Unlike LoadCase, this class has no inference from the
        /// key.
        /// </summary>
        public LoadType Type { get; set; }

        /// <summary>
        /// Same rule as LoadCase: only a factor still at 1.35 within 1e-9 is raised to 1.50 for Q
        /// and S patterns.
        /// </summary>
        public void ApplyTypeDefaultsIfEmpty()
        {
            if (Type == LoadType.Q || Type == LoadType.S)
            {
                if (Math.Abs(GammaUlsUnfav - 1.35) < 1e-9)
                    GammaUlsUnfav = 1.50;
            }
        }

        /// <summary>
        /// Every copied member is a value type or a string, so the copy is independent of the
        /// source.
        /// </summary>
        public LoadPattern Clone()
        {
            return new LoadPattern
            {
                Key = Key,
                Name = Name,
                Type = Type,
                Psi0 = Psi0,
                Psi1 = Psi1,
                Psi2 = Psi2,
                GammaUlsUnfav = GammaUlsUnfav,
                GammaUlsFav = GammaUlsFav,
                GammaSls = GammaSls,
                PsiCategory = PsiCategory
            };
        }

        /// <summary>
        /// Prints, for example, "G - Dead load".
        /// </summary>
        public override string ToString() => $"{Key} - {Name}";
    }

    /// <summary>
    /// EN 1990:2002 + NA:2024 Danish building category psi presets (paper values).
    /// Stored as a dictionary → easy add/remove categories without changing logic.
    /// </summary>
    public static class BuildingCategoryPsiPresets
    {
        /// <summary>
        /// Lookups are case-sensitive and need the exact key text, including the en dash. The
        /// dictionary itself is shared and mutable, and readonly fixes only the reference, so added
        /// or removed entries affect every caller.
        /// </summary>
        public static readonly IDictionary<string, PsiSet> BuildingCategories = new Dictionary<string, PsiSet>
        {
            ["Kategori A – Boliger"]                 = new PsiSet(0.7, 0.5, 0.3),
            ["Kategori B – Kontorer"]                = new PsiSet(0.7, 0.5, 0.3),
            ["Kategori C – Forsamling"]              = new PsiSet(0.7, 0.7, 0.6),
            ["Kategori D – Butikker"]                = new PsiSet(0.7, 0.7, 0.6),
            ["Kategori E – Lager"]                   = new PsiSet(1.0, 0.9, 0.8),

            ["Kategori F – Parkering (≤30kN)"]       = new PsiSet(0.7, 0.7, 0.6),
            ["Kategori G – Parkering (≤160kN)"]      = new PsiSet(0.7, 0.5, 0.3),

            ["Kategori H1 – Tak Snølast"]            = new PsiSet(0.7, 0.5, 0.2),
            ["Kategori H2 – Tak Vindlaster"]         = new PsiSet(0.6, 0.2, 0.0),
            ["Kategori H3 – Tak Temperatur"]         = new PsiSet(0.6, 0.5, 0.0),
        };

        /// <summary>
        /// Dictionary-driven: easy to add/remove categories later.
        /// </summary>
        public static IDictionary<string, PsiSet> Categories => BuildingCategories;

        /// <summary>
        /// A null key throws ArgumentNullException from the dictionary.
        /// </summary>
        public static bool TryGet(string key, out PsiSet set) => BuildingCategories.TryGetValue(key, out set);

        /// <summary>
        /// Returns null for an unknown key. A null key throws, as with TryGet.
        /// </summary>
        public static PsiSet GetOrNull(string key) =>
            BuildingCategories.TryGetValue(key, out var set) ? set : null;

        /// <summary>
        /// Public mutable fields. A set returned by a lookup is the shared instance, so writing to
        /// it changes the preset for everyone. LoadCase.ApplyPsiPreset copies the values out
        /// instead.
        /// </summary>
        public sealed class PsiSet
        {
            public double Psi0;
            public double Psi1;
            public double Psi2;

            public PsiSet(double p0, double p1, double p2) { Psi0 = p0; Psi1 = p1; Psi2 = p2; }
        }
    }

    #endregion

    /// <summary>
    /// Formats all numbers with the invariant culture, so the decimal separator does not depend on
    /// the machine locale.
    /// </summary>
    public static class ResultsFormatter
    {
        /// <summary>
        /// Appends a node displacement section to the results log.
        /// </summary>
        public static void AppendNodeDisplacements(System.Text.StringBuilder sb, BeamResult result)
        {
            if (sb == null)
                throw new System.ArgumentNullException("sb");
            if (result == null)
                throw new System.ArgumentNullException("result");
            // When the displacement vector or the node coordinates are missing, nothing is
            // written, not even the heading.
            if (result.D == null || result.NodeX == null) return;

            var inv = CultureInfo.InvariantCulture;
            sb.AppendLine("Node displacements (v in mm, theta in rad):");

            // D must hold at least 2·NodeX.Length entries, or indexing throws. D[2i] is a
            // deflection in metres, scaled to millimetres, and D[2i+1] is a rotation. D[2] =
            // -0.0025 prints "v = -2.500E+000 mm" for the second node.
            int nNodes = result.NodeX.Length;
            for (int i = 0; i < nNodes; i++)
            {
                string label = MakeNodeLabel(i, result);
                double x    = result.NodeX[i];
                double vMm  = result.D[2 * i]     * 1000.0;
                double theta = result.D[2 * i + 1];

                sb.Append("  ");
                sb.Append(label);
                sb.Append(" (x=");
                sb.Append(FormatX(x, result.L1, result.L2, inv));
                sb.Append("):  v = ");
                sb.Append(vMm.ToString("0.000E+000", inv));
                sb.Append(" mm, theta = ");
                sb.Append(theta.ToString("0.000E+000", inv));
                sb.AppendLine();
            }

            sb.AppendLine();
        }

        /// <summary>
        /// The three named nodes take priority, in the order Support 1, Support 2, then the free
        /// end. Other Fixed or Pinned nodes are numbered 1 plus the count of earlier Fixed or
        /// Pinned nodes. With supports at nodes 0 and 3, node 5, if Pinned, becomes "Support 3".
        /// All remaining nodes are labelled one-based, so index 4 shows as "Node 5".
        /// </summary>
        private static string MakeNodeLabel(int i, BeamResult r)
        {
            if (i == r.Support1Node) return "Support 1";
            if (i == r.Support2Node) return "Support 2";
            if (i == r.FreeNode)     return "Free end";

            if (r.NodeSupports != null && i < r.NodeSupports.Length)
            {
                var st = r.NodeSupports[i];
                if (st == SupportType.Fixed || st == SupportType.Pinned)
                {
                    int extraIdx = 1;
                    for (int k = 0; k < i; k++)
                    {
                        if (k >= r.NodeSupports.Length) break;
                        SupportType prev = r.NodeSupports[k];
                        if (prev == SupportType.Fixed || prev == SupportType.Pinned)
                            extraIdx++;
                    }
                    return "Support " + extraIdx.ToString(CultureInfo.InvariantCulture);
                }
            }

            return "Node " + (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Positions within 1e-9 of 0, L1 or L1+L2 show those symbols, tested in that order. Other
        /// positions print with up to three decimals plus a literal " m", so 1.23456 gives "1.235
        /// m".
        /// </summary>
        private static string FormatX(double x, double L1, double L2, IFormatProvider fmt)
        {
            const double tol = 1e-9;

            if (Math.Abs(x - 0.0) <= tol)    return "0";
            if (Math.Abs(x - L1) <= tol)     return "L1";
            if (Math.Abs(x - (L1 + L2)) <= tol) return "L1+L2";

            return x.ToString("0.### m", fmt);
        }
    }
}
