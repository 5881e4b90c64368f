/*
 * Maps a free-text source family label to a short English family code, comparing the trimmed label
 * without regard to case. The one-argument overload passes no size. For the hollow rectangular
 * labels it reads the numbers out of the size text and returns SHS when the first two are equal,
 * otherwise RHS. Labels not in the switch are tested for the UPE, welded and HATT patterns, and if
 * none applies the trimmed label is returned with its original casing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZennoDor.SectionLibrary
{
    public static class SectionFamilyCanonicalizer
    {
        public static string ToCanonicalEnglish(string sourceFamily)
        {
            return ToCanonicalEnglish(sourceFamily, null);
        }

        public static string ToCanonicalEnglish(string sourceFamily, string size)
        {
            string source = (sourceFamily ?? string.Empty).Trim();
            // Null or whitespace-only input maps to "Generic" rather than to an empty string.
            if (source.Length == 0) return "Generic";

            switch (source.ToUpperInvariant())
            {
                case "HE-A": return "HEA";
                case "HE-B": return "HEB";
                case "HE-M": return "HEM";
                case "VCKR":
                case "KCKR": return "CHS";
                case "VKR":
                case "KKR":
                case "HUP":
                    // "100x100x5" gives SHS and "120x80x5" gives RHS. A null size, or size text
                    // with fewer than two numbers, also gives RHS.
                    return IsSquareSize(size) ? "SHS" : "RHS";
                case "HATT":
                case "HSQ_PARAM":
                    return "HSQ";
                case "OPPSVEIST BOKS":
                    return "WeldedBox";
                case "U": return "Channel";
                case "UAP":
                case "LE":
                case "LU":
                case "EA":
                case "UA":
                    return "Angle";
                case "T": return "Tee";
                case "I": return "ISection";
                case "D": return "DoubleChannel";
                case "DR": return "RoundBar";
                default:
                    if (source.StartsWith("UPE (", StringComparison.OrdinalIgnoreCase) || source.Equals("UPE-Swedish", StringComparison.OrdinalIgnoreCase)) return "UPE";
                    // The box test runs before the " I" suffix test, so a label containing both
                    // maps to WeldedBox. Any other label containing this text falls back to
                    // "Welded".
                    if (source.IndexOf("Oppsveist", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (source.IndexOf("Boks", StringComparison.OrdinalIgnoreCase) >= 0 || source.IndexOf("Box", StringComparison.OrdinalIgnoreCase) >= 0) return "WeldedBox";
                        if (source.EndsWith(" I", StringComparison.OrdinalIgnoreCase)) return "WeldedI";
                        return "Welded";
                    }
                    // This catches longer HATT-prefixed labels; an exact "HATT" was already
                    // handled by the switch.
                    if (source.StartsWith("HATT", StringComparison.OrdinalIgnoreCase)) return "HSQ";
                    return source;
            }
        }

        private static bool IsSquareSize(string size)
        {
            List<double> values = ReadNumbers(size);
            // Two numbers within 1e-9 of each other count as equal, which absorbs parse rounding.
            return values.Count >= 2 && Math.Abs(values[0] - values[1]) <= 0.000000001;
        }

        /// <summary>
        /// Collects runs of digits, '.' and ',' and turns commas into dots before parsing with the
        /// invariant culture. "100x80,5" gives [100, 80.5]. A run that does not parse, such as
        /// "1.2.3" or a lone ".", is dropped without ending the scan.
        /// </summary>
        private static List<double> ReadNumbers(string text)
        {
            var values = new List<double>();
            if (string.IsNullOrWhiteSpace(text)) return values;
            int cursor = 0;
            while (cursor < text.Length)
            {
                while (cursor < text.Length && !(char.IsDigit(text[cursor]) || text[cursor] == '.' || text[cursor] == ',')) cursor++;
                if (cursor >= text.Length) break;
                int start = cursor;
                while (cursor < text.Length && (char.IsDigit(text[cursor]) || text[cursor] == '.' || text[cursor] == ',')) cursor++;
                double value;
                if (double.TryParse(text.Substring(start, cursor - start).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) values.Add(value);
            }
            return values;
        }
    }
}
