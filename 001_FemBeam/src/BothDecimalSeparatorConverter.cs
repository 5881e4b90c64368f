using System;
using System.Globalization;
using System.Windows.Data;

namespace FemBeam.Converters
{
    public sealed class BothDecimalSeparatorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return string.Empty;

            if (value is double)
                return ((double)value).ToString("0.###", CultureInfo.CurrentCulture);
            if (value is float)
                return ((float)value).ToString("0.###", CultureInfo.CurrentCulture);
            if (value is decimal)
                return ((decimal)value).ToString("0.###", CultureInfo.CurrentCulture);

            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = (value ?? string.Empty).ToString().Trim();
            if (s.Length == 0) return 0d;

            double d;
            // accept both "," and "." in the UI:
            if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out d)) return d;

            // leave binding unchanged if invalid while typing
            return Binding.DoNothing;
        }
    }
}
