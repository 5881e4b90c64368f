using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace FemBeam.Converters
{
	// ULS result-state -> Brush for the settings-row color block.
	public class UlsResultStateToBrushConverter : IValueConverter
	{
		// State-colored brushes. Overridable from XAML/binding if desired.
		public Brush OkBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x71));
		public Brush NotOkBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C));
		public Brush WarningBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0xF3, 0x9C, 0x12));

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is MainWindow.UlsResultState)
			{
				MainWindow.UlsResultState state = (MainWindow.UlsResultState)value;
				if (state == MainWindow.UlsResultState.Ok)
				{
					return OkBrush;
				}
				if (state == MainWindow.UlsResultState.OkWarning)
				{
					return WarningBrush;
				}
				// Every state other than Ok and OkWarning, including values added to the enum
				// later, gets NotOkBrush.
				return NotOkBrush;
			}
			// Null or any non-state value also gets NotOkBrush, so a missing result reads as a
			// failure.
			return NotOkBrush;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Source is an enum, not a Brush — conversion back is not supported.
			throw new NotSupportedException();
		}
	}
}
