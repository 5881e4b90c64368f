/*
 * Gives every section a unique display name built from its family and a canonical size, after
 * saving the old name and size as aliases. Apply first rewrites each size through CanonicalSize
 * and groups sections by a base name made of the family token, the size and an optional variant
 * code. It then names them: sections that share a base name get a source token appended, and any
 * name still taken gets a numeric suffix. CanonicalSize picks a size format by family from
 * dimensions or from numbers in the size text, and falls back to NormalizeGeneralSize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ZennoDor.SectionLibrary
{
    public static class SectionNameCanonicalizer
    {
        public static void Apply(IList<SectionDefinition> sections)
        {
            // A null list does nothing, and null entries are skipped. Aliases, Size and Name are
            // changed in place.
            if (sections == null) return;

            var groups = new Dictionary<string, List<SectionDefinition>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < sections.Count; i++)
            {
                SectionDefinition section = sections[i];
                if (section == null) continue;

                // Aliases are recorded before Size and Name are overwritten, so the old values are
                // kept.
                AddAlias(section, section.Name);
                AddAlias(section, section.Size);
                section.Size = CanonicalSize(section);

                string familyToken = PascalToken(section.Family);
                string sizeText = section.Size ?? string.Empty;
                // The family is not repeated when the size already starts with the same letters.
                // With family "HEA", size "HEA200" stays "HEA200" and size "200" becomes "HEA200".
                // An empty family token matches any size, so the size alone is used.
                string name = NormalizeAlphaNumeric(sizeText).StartsWith(NormalizeAlphaNumeric(familyToken), StringComparison.OrdinalIgnoreCase)
                    ? sizeText
                    : familyToken + sizeText;

                string variant = CanonicalVariant(section.Variant);
                // A "Swedish" variant turns "UPE200" into "UPE200-SE".
                if (variant.Length > 0) name = name + "-" + variant;

                List<SectionDefinition> bucket;
                if (!groups.TryGetValue(name, out bucket))
                {
                    bucket = new List<SectionDefinition>();
                    groups.Add(name, bucket);
                }
                bucket.Add(section);
            }

            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Suffix numbers depend on the order in which groups and bucket members are visited.
            foreach (var item in groups)
            {
                List<SectionDefinition> bucket = item.Value;
                for (int i = 0; i < bucket.Count; i++)
                {
                    SectionDefinition section = bucket[i];
                    string baseName = item.Key;
                    // Only sections that share a base name get the source token, taken from
                    // SourceFamily, then Standard, then the literal "Variant". Two "HEA200"
                    // entries from sources "HE-A" and "HEA" become "HEA200-HEA" and "HEA200-HEA"
                    // until the suffix loop separates them.
                    if (bucket.Count > 1)
                    {
                        string source = PascalToken(FirstNonEmpty(section.SourceFamily, section.Standard, "Variant"));
                        baseName = baseName + "-" + source;
                    }

                    string candidate = baseName;
                    int ordinal = 2;
                    while (used.Contains(candidate)) candidate = baseName + "-" + (ordinal++).ToString(CultureInfo.InvariantCulture);
                    used.Add(candidate);
                    section.Name = candidate;
                }
            }
        }

        /// <summary>
        /// Each family block falls through to the next test when its values are missing or not
        /// positive, and in the end reaches NormalizeGeneralSize. RHS with h=100, b=50 and t=4
        /// gives "100x50x4". CHS uses d, or h when d is not positive.
        /// </summary>
        public static string CanonicalSize(SectionDefinition section)
        {
            if (section == null) return string.Empty;
            string family = (section.Family ?? string.Empty).Trim();
            JObject dims = section.Dimensions;

            if (EqualsFamily(family, "RHS") || EqualsFamily(family, "SHS"))
            {
                double h = Value(dims, "h");
                double b = Value(dims, "b");
                double t = Value(dims, "t");
                if (h > 0 && b > 0 && t > 0) return Number(h) + "x" + Number(b) + "x" + Number(t);
            }
            if (EqualsFamily(family, "CHS"))
            {
                double d = FirstPositive(Value(dims, "d"), Value(dims, "h"));
                double t = Value(dims, "t");
                if (d > 0 && t > 0) return Number(d) + "x" + Number(t);
            }
            if (EqualsFamily(family, "Angle"))
            {
                double h = Value(dims, "h");
                double b = Value(dims, "b");
                List<double> parsed = ReadNumbers(section.Size);
                // For angles the thickness is the last number in the existing size text when there
                // is one, so size "L100x80x8" with h=100 and b=80 gives "100x80x8" even if the t
                // dimension differs.
                double t = parsed.Count > 0 ? parsed[parsed.Count - 1] : Value(dims, "t");
                if (h > 0 && b > 0 && t > 0) return Number(h) + "x" + Number(b) + "x" + Number(t);
            }
            if (EqualsFamily(family, "Circle"))
            {
                double d = FirstPositive(Value(dims, "d"), ReadNumbers(section.Size).LastOrDefault());
                if (d > 0) return Number(d);
            }
            if (EqualsFamily(family, "Square"))
            {
                double h = FirstPositive(Value(dims, "h"), Value(dims, "b"));
                if (h > 0) return Number(h);
            }
            if (EqualsFamily(family, "Rectangle") || EqualsFamily(family, "Glulam") || EqualsFamily(family, "Kerto") || EqualsFamily(family, "Dressed lumber") || EqualsFamily(family, "Sawn lumber") || EqualsFamily(family, "DoubleChannel"))
            {
                List<double> parsed = ReadNumbers(section.Size);
                // Every number in the size text is kept in order, so "45 x 195" gives "45x195".
                // Fewer than two numbers falls back to general normalisation.
                if (parsed.Count >= 2) return string.Join("x", parsed.Select(Number));
            }
            return NormalizeGeneralSize(section.Size);
        }

        /// <summary>
        /// Steps in order: trim, drop trailing asterisks, change commas between digits to dots,
        /// change '×' to x, join x, X or * between digits into 'x', and remove all whitespace. "
        /// 100 X 50,5 *" becomes "100x50.5". Trailing asterisks go first so they are not read as
        /// separators.
        /// </summary>
        public static string NormalizeGeneralSize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string output = value.Trim();
            output = Regex.Replace(output, "\\*+$", string.Empty);
            output = Regex.Replace(output, "(?<=\\d),(?=\\d)", ".");
            output = output.Replace('×', 'x');
            output = Regex.Replace(output, "(?<=\\d)\\s*[xX\\*]\\s*(?=\\d)", "x");
            return Regex.Replace(output, "\\s+", string.Empty);
        }

        /// <summary>
        /// The value is trimmed before it is stored, duplicates are found without regard to case,
        /// and the list is created when first needed.
        /// </summary>
        public static void AddAlias(SectionDefinition section, string value)
        {
            if (section == null || string.IsNullOrWhiteSpace(value)) return;
            if (section.Aliases == null) section.Aliases = new List<string>();
            string trimmed = value.Trim();
            if (!section.Aliases.Any(x => string.Equals(x, trimmed, StringComparison.OrdinalIgnoreCase))) section.Aliases.Add(trimmed);
        }

        private static string CanonicalVariant(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Equals("Swedish", StringComparison.OrdinalIgnoreCase)) return "SE";
            if (trimmed.Equals("ColdFormed", StringComparison.OrdinalIgnoreCase)) return "CF";
            if (trimmed.Equals("HotFinished", StringComparison.OrdinalIgnoreCase)) return "HF";
            return PascalToken(trimmed);
        }

        /// <summary>
        /// Splits on whitespace, underscores and slashes, and removes every character that is not
        /// an ASCII letter or digit. All-capital parts are kept as they are, and other parts get a
        /// capital first letter. "cold formed" gives "ColdFormed" and "HSQ_param" gives "HSQParam".
        /// </summary>
        private static string PascalToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string[] parts = Regex.Split(value.Trim(), @"[\s_/]+");
            var result = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                string part = Regex.Replace(parts[i], "[^A-Za-z0-9]", string.Empty);
                if (part.Length == 0) continue;
                if (part.All(char.IsUpper)) result.Append(part);
                else result.Append(char.ToUpperInvariant(part[0])).Append(part.Substring(1));
            }
            return result.ToString();
        }

        private static string NormalizeAlphaNumeric(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        private static bool EqualsFamily(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// A null dimensions object, a missing key (matched without regard to case) or a
        /// non-numeric value all give 0, which the size rules treat as absent because they require
        /// positive values.
        /// </summary>
        private static double Value(JObject dimensions, string key)
        {
            if (dimensions == null) return 0.0;
            JToken token;
            if (!dimensions.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out token)) return 0.0;
            double value;
            return double.TryParse(Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0.0;
        }

        private static List<double> ReadNumbers(string text)
        {
            var values = new List<double>();
            if (string.IsNullOrWhiteSpace(text)) return values;
            // Matches whole numbers with an optional decimal part written with '.' or ','.
            // "L100x80x8" gives [100, 80, 8], and "50,5" gives [50.5].
            MatchCollection matches = Regex.Matches(text, @"\d+(?:[\.,]\d+)?");
            for (int i = 0; i < matches.Count; i++)
            {
                double value;
                if (double.TryParse(matches[i].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) values.Add(value);
            }
            return values;
        }

        private static string Number(double value)
        {
            // Values within 1e-8 of a whole number print without decimals, so 4.0000000001 gives
            // "4". Other values keep at most six decimals, so 1.23456789 gives "1.234568".
            if (Math.Abs(value - Math.Round(value)) <= 0.00000001) return Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// b is returned even when it is not positive, so callers still check the result.
        /// </summary>
        private static double FirstPositive(double a, double b) { return a > 0 ? a : b; }

        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;
            // The first non-blank value is returned untrimmed. PascalToken, the only caller's next
            // step, strips the whitespace anyway.
            for (int i = 0; i < values.Length; i++) if (!string.IsNullOrWhiteSpace(values[i])) return values[i];
            return string.Empty;
        }
    }
}
