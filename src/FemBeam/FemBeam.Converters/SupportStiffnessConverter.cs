/*
 * Converts between a numeric support stiffness and grid text through SupportStiffnessFormat. A
 * null or non-numeric source shows empty text. Text that TryParsePositive rejects leaves the
 * source unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FemBeam.Converters
{
	public sealed class SupportStiffnessConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null) return string.Empty;
			double number;
			// Strings are converted with invariant culture, whatever the culture argument is.
			try { number = System.Convert.ToDouble(value, CultureInfo.InvariantCulture); }
			catch { return string.Empty; }
			return SupportStiffnessFormat.FormatForGrid(number);
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (SupportStiffnessFormat.TryParsePositive(value != null ? value.ToString() : null, out double parsed))
			{
				return parsed;
			}
			// DoNothing keeps the previous source value when the typed text is rejected.
			return Binding.DoNothing;
		}
	}
}
