/*
 * Turns combination names into a consistent display form and, for the short style, into a brief
 * label. Normalize collapses whitespace and tightens spacing inside brackets and around commas.
 * ToShort normalizes, splits off the label before the first " - ", tries a fixed sequence of body
 * patterns and puts the label back in front of the first match. Format chooses between the two,
 * and IsStrictComboNo tests the label alone.
 */
using System;
using System.Text.RegularExpressions;

namespace FemBeam.Reporting
{
    public static class ReportCombinationNameHelper
    {
        /// <summary>
        /// Non-breaking spaces become ordinary spaces, and splitting on an empty separator array
        /// collapses every whitespace run to one space. Spaces inside brackets and around commas
        /// are then dropped, so "ULS1 -  ( G ,  Q )" becomes "ULS1 - (G,Q)". Null or blank input
        /// gives an empty string.
        /// </summary>
        public static string Normalize(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            var cleaned = name
                .Replace('\u00A0', ' ')
                .Split(new char[0], StringSplitOptions.RemoveEmptyEntries);

            var joined = string.Join(" ", cleaned);

            return joined
                .Replace(" - ", " - ")
                .Replace(" + ", " + ")
                .Replace("( ", "(")
                .Replace(" )", ")")
                .Replace(", ", ",")
                .Replace(" ,", ",")
                .Trim();
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins, so the "G only" markers are
        /// tested before any leading-action pattern. A name without " - " has an empty body and is
        /// returned only normalized. When nothing matches, the normalized name is returned.
        /// </summary>
        public static string ToShort(string name)
        {
            var normalized = Normalize(name);
            if (string.IsNullOrWhiteSpace(normalized))
                return string.Empty;

            var prefixSplit = SplitPrefixAndBody(normalized);
            string prefix = prefixSplit.Item1;
            string body = prefixSplit.Item2;

            if (string.IsNullOrWhiteSpace(body))
            {
                return normalized;
            }

            if (ContainsIgnoreCase(body, "γG·G (vars=0)") || ContainsIgnoreCase(body, "1.0G"))
                return JoinPrefixAndBody(prefix, "G only");

            if (ContainsIgnoreCase(body, "γG·G + γ·ψ0·vars") ||
                ContainsIgnoreCase(body, "G + γ·ψ0·accompanying variables") ||
                ContainsIgnoreCase(body, "G + accompanying vars"))
                return JoinPrefixAndBody(prefix, "G + accompanying vars");

            // chess A/chess B  -> chess A/B, 1.4Qx leading
            var chessMatch = Regex.Match(
                body,
                @"^chess\s*([AB])\(([^:\)]+)",
                RegexOptions.IgnoreCase);

            // A body "chess a(1.4Qx: ...)" captures "a" and "1.4Qx", and the letter is
            // upper-cased, giving "chess A, 1.4Qx leading".
            if (chessMatch.Success)
            {
                string chessAB = (chessMatch.Groups[1].Value ?? string.Empty).Trim().ToUpperInvariant();
                string chessLead = (chessMatch.Groups[2].Value ?? string.Empty).Trim();

                if (!string.IsNullOrWhiteSpace(chessLead))
                    return JoinPrefixAndBody(prefix, $"chess {chessAB}, {chessLead} leading");
            }

            // 2span(SINGLE/ALL) -> 2span(SINGLE/ALL), 1.4Qx leading
            var span2Match = Regex.Match(
                body,
                @"^2span\(([^\)]+)\)\((?:ψ1·)?([^:\)]+)",
                RegexOptions.IgnoreCase);

            // An optional ψ1· before the leading action is skipped and spaces in the window text
            // are removed, so "2span(SINGLE / ALL)(ψ1·1.4Qx)" gives "2span(SINGLE/ALL), 1.4Qx
            // leading".
            if (span2Match.Success)
            {
                string windowText = CompactWindowText(span2Match.Groups[1].Value);
                string span2Lead = (span2Match.Groups[2].Value ?? string.Empty).Trim();

                if (!string.IsNullOrWhiteSpace(span2Lead))
                    return JoinPrefixAndBody(prefix, $"2span({windowText}), {span2Lead} leading");
            }

            // ψ1·1.5Qx + ψ2·others  -> 1.5Qx leading
            var psiLeadMatch = Regex.Match(
                body,
                @"^ψ1·([^\+]+?)\s*\+\s*ψ2·others$",
                RegexOptions.IgnoreCase);

            // The whole body must match, so "ψ1·1.5Qx + ψ2·others" gives "1.5Qx leading", while
            // any text after "others" skips this rule.
            if (psiLeadMatch.Success)
            {
                string psiLead = (psiLeadMatch.Groups[1].Value ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(psiLead))
                    return JoinPrefixAndBody(prefix, $"{psiLead} leading");
            }

            // plain ... leading pattern fallback
            int leadIdx = body.IndexOf(" leading", StringComparison.OrdinalIgnoreCase);
            // The text before the first " leading" is used only when " leading" does not start the
            // body.
            if (leadIdx > 0)
            {
                string lead = body.Substring(0, leadIdx).Trim();
                if (!string.IsNullOrWhiteSpace(lead))
                    return JoinPrefixAndBody(prefix, $"{lead} leading");
            }

            // quasi-permanent fallback
            if (ContainsIgnoreCase(body, "ψ2·vars") || ContainsIgnoreCase(body, "quasi-permanent"))
                return JoinPrefixAndBody(prefix, "quasi-permanent");

            return normalized;
        }

        public static string Format(string name, CombinationNameStyle style)
        {
            return style == CombinationNameStyle.Short
                ? ToShort(name)
                : Normalize(name);
        }

        /// <summary>
        /// True when the name starts with a numbered combination label such as "ULS3", "SLS12" or "A1"
        /// (letters then digits), alone or followed by " - " and the combination text, as the automatic
        /// combinations and the steel check name them.
        /// </summary>
        public static bool IsStrictComboNo(string name)
        {
            // Without " - ", the whole normalized name is the label, so "ULS3" and "ULS3 - G only"
            // both pass. "ULS 3" fails because of the space, and "ULS3a" fails because of the
            // trailing letter.
            string prefix = SplitPrefixAndBody(Normalize(name)).Item1;
            return Regex.IsMatch(prefix, @"^[A-Za-z]+\d+$");
        }

        /// <summary>
        /// Splits at the first " - " only, so later " - " sequences stay in the body.
        /// </summary>
        private static Tuple<string, string> SplitPrefixAndBody(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return Tuple.Create(string.Empty, string.Empty);

            int idx = s.IndexOf(" - ", StringComparison.Ordinal);

            // old style without prefix
            if (idx < 0)
                return Tuple.Create(s.Trim(), string.Empty);

            string prefix = s.Substring(0, idx).Trim();
            string body = s.Substring(idx + 3).Trim();

            return Tuple.Create(prefix, body);
        }

        /// <summary>
        /// If either part is blank, the other part is the whole result, so an empty label never
        /// leaves a dangling " - ".
        /// </summary>
        private static string JoinPrefixAndBody(string prefix, string body)
        {
            prefix = (prefix ?? string.Empty).Trim();
            body = (body ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(prefix))
                return body;

            if (string.IsNullOrWhiteSpace(body))
                return prefix;

            return prefix + " - " + body;
        }

        private static bool ContainsIgnoreCase(string text, string pattern)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(pattern))
                return false;

            return text.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string CompactWindowText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            return text.Replace(" ", string.Empty);
        }
    }
}
