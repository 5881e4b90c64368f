/*
 * Turns a bound bool into "OK" or "NOT OK" text. Any non-bool value, including null, shows "NOT
 * OK", and edits are never written back to the source.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FemBeam.Converters
{
    public sealed class BoolToOkNotOkTextConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            bool b = value is bool ? (bool)value : false;
            return b ? "OK" : "NOT OK";
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
    }
}
