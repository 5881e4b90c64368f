using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using System.Globalization; // CultureInfo
using FemBeam.CoreModel; // LoadType


namespace FemBeam.Views
{
    public sealed class LoadTypeChoice
    {
        public LoadType Value { get; set; }
        public string Key { get; set; }   // g1, g2, p1...
        public string Name { get; set; }  // naziv

        public string DisplayGFirst => string.Format(CultureInfo.InvariantCulture, "{0} ({1})", Key, Name);
        public string DisplayNameFirst => string.Format(CultureInfo.InvariantCulture, "{0} ({1})", Name, Key);
    }

    /// <summary>
    /// Two-way converter for numeric cells that accepts either '.' or ',' as the decimal separator.
    /// </summary>
    public sealed class BothDecimalSeparatorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;
            // Shows at most three decimals in the current culture: 1.23456 becomes "1.235", and
            // 2.50 becomes "2.5".
            if (value is double d)
                return d.ToString("0.###", CultureInfo.CurrentCulture);
            if (value is float)
                return ((float)value).ToString("0.###", CultureInfo.CurrentCulture);
            if (value is decimal)
                return ((decimal)value).ToString("0.###", CultureInfo.CurrentCulture);
            // Values that are not numbers pass through unchanged.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s0 = (value as string ?? string.Empty).Trim();
            // Empty or whitespace input commits 0.0 instead of keeping the old value.
            if (string.IsNullOrWhiteSpace(s0))
                return 0.0;

            // \u00A0 (NBSP) → obican razmak
            s0 = s0.Replace('\u00A0', ' ');

            var hasDot = s0.IndexOf('.') >= 0;
            // A lone comma is read as decimal, so "1,234" gives 1.234, not 1234.
            var hasComma = s0.IndexOf(',') >= 0;

            // With both separators present, the rightmost one is the decimal: "1.234,5" and
            // "1,234.5" both give 1234.5.
            if (hasDot && hasComma)
            {
                // Desni je decimalni prije izbacivanja grupa:
                var lastDot = s0.LastIndexOf('.');
                var lastComma = s0.LastIndexOf(',');
                var decChar = lastDot > lastComma ? '.' : ',';
                var groupChar = decChar == '.' ? ',' : '.';

                // izbaci grupisne separatore
                s0 = new string(s0.Where(ch => ch != groupChar).ToArray());
                // ako je decimalni zarez, zamijeni ga tackom
                if (decChar == ',') s0 = s0.Replace(',', '.');
            }
            else if (hasComma && !hasDot)
            {
                // samo zarez -> tretiraj kao decimalni
                s0 = s0.Replace(',', '.');
            }
            // ako je samo tacka → ostavi kakav jeste (100.34)

            // prvo pokusaj InvariantCulture (tačka očekivana)
            if (double.TryParse(s0, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return v;

            // pa fallback na CurrentCulture (nekad PC šalje , kao separator)
            if (double.TryParse(s0, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
                return v;

            // DoNothing leaves the source value unchanged when neither culture parses the text.
            return System.Windows.Data.Binding.DoNothing; // ostavi postojeću vrijednost u VM-u
        }

    }
}
