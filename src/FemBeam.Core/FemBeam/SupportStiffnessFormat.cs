/*
 * Converts spring stiffness values to and from grid text that uses a comma as the decimal
 * separator. Large magnitudes are written as a two-decimal mantissa with an E exponent. Parsing
 * turns commas back into points before an invariant-culture parse, so the formatted text parses
 * back.
 */
using System;
using System.Globalization;

namespace FemBeam
{
    /// <summary>
    /// Locale-independent helpers for imported/edited spring stiffness values.
    /// The grid visually humanizes large values (for example, 2.15E19) while the
    /// underlying DataGridTextColumn keeps a normal double binding. The parser
    /// accepts plain numbers and human-friendly engineering text.
    /// </summary>
    public static class SupportStiffnessFormat
    {
        public static string FormatForGrid(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return string.Empty;

            double abs = Math.Abs(value);
            // Magnitudes of exactly 1000 or less take the plain branch, with up to three decimals,
            // e.g. 12.5 gives "12,5".
            if (abs > 1000.0)
            {
                // Example: 2.15E19 gives exponent 19 and mantissa 2.15, shown as "2,15E19"; 99960
                // gives mantissa 9.996, which rounds to 10.0, so it is rescaled to 1.0 with
                // exponent 5, shown as "1,0E5".
                int exponent = (int)Math.Floor(Math.Log10(abs));
                double mantissa = value / Math.Pow(10.0, exponent);
                mantissa = Math.Round(mantissa, 2, MidpointRounding.AwayFromZero);
                if (Math.Abs(mantissa) >= 10.0)
                {
                    mantissa /= 10.0;
                    exponent++;
                }

                string coefficient = mantissa.ToString("0.0#", CultureInfo.InvariantCulture).Replace('.', ',');
                return coefficient + "E" + exponent.ToString(CultureInfo.InvariantCulture);
            }

            return value.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>
        /// Blank text returns fallback if that is finite and positive, else defaultValue;
        /// unparsable text takes fallback, and any result that is not finite and positive is
        /// replaced by defaultValue.
        /// </summary>
        public static double ParsePositive(string text, double fallback, double defaultValue)
        {
            string s = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(s))
                return IsFinitePositive(fallback) ? fallback : defaultValue;

            // Makes "2,15E19" and "2.15E19" parse alike, e.g. "1,5E3" becomes 1500.
            s = s.Replace(',', '.');
            double value;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                value = fallback;

            if (!IsFinitePositive(value))
                value = defaultValue;

            return value;
        }

        public static bool TryParsePositive(string text, out double value)
        {
            // Passing NaN as both fallback and default makes every failure end as NaN, which the
            // check below turns into false.
            value = ParsePositive(text, double.NaN, double.NaN);
            return IsFinitePositive(value);
        }

        private static bool IsFinitePositive(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0;
        }
    }
}
