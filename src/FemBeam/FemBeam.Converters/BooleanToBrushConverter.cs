/*
 * Paints a bound bool SeaGreen when true and IndianRed otherwise. A null or non-bool value shows
 * red, and ConvertBack leaves the source unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace FemBeam.Converters
{
    public sealed class BooleanToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            bool b = value is bool ? (bool)value : false;
            return b ? Brushes.SeaGreen : Brushes.IndianRed;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
    }
}
