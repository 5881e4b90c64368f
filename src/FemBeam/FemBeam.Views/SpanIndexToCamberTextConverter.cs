using System;
using System.Globalization;
using System.Collections;
using System.Windows.Data;
using System.Reflection;

namespace FemBeam.Views
{
    /// <summary>
    /// Converter used by the DataGrid cell template. It takes three bindings:
    /// - first: the SpanNo (int)
    /// - second: the CambersDef collection (IEnumerable of objects with SpanNo and Camber_mm)
    /// - third: whether camber editing is allowed for the span (bool)
    /// Returns formatted mm string (e.g. "37.5"). Empty string when not found/invalid.
    /// </summary>
    public sealed class SpanIndexToCamberTextConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (values == null || values.Length < 3) return "";

                // values[2] is bool whether camber editing is allowed for CURRENT span (bool). If false -> return empty.
                if (!(values[2] is bool enabled) || !enabled) return "";

                // parse spanNo robustly
                int spanNo = 0;
                if (values[0] is int pi) spanNo = pi;
                else if (values[0] != null) int.TryParse(System.Convert.ToString(values[0], CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out spanNo);

                // Zero, negatives and unparseable input all end here, because a failed TryParse
                // leaves spanNo at 0.
                if (spanNo <= 0) return "";

                // The collection might be IEnumerable<T> or IList etc.
                var collObj = values[1];
                if (!(collObj is IEnumerable enumerable)) return "";

                // iterate and find item whose SpanNo == spanNo
                foreach (var item in enumerable)
                {
                    if (item == null) continue;
                    // A throwing getter or conversion skips only this item, and the scan goes on.
                    try
                    {
                        var t = item.GetType();
                        // Lookup is by name and includes non-public properties, so item types need
                        // no shared base type.
                        var spanProp = t.GetProperty("SpanNo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (spanProp == null) continue;
                        var spanVal = spanProp.GetValue(item);
                        int sVal;
                        if (spanVal is int ivv) sVal = ivv;
                        else
                        {
                            if (!int.TryParse(System.Convert.ToString(spanVal, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out sVal)) continue;
                        }

                        // The first item with this SpanNo wins; later duplicates are never read.
                        if (sVal != spanNo) continue;

                        var camProp = t.GetProperty("Camber_mm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        // Once the span matches, a missing Camber_mm ends the search with empty
                        // text; later items are not tried.
                        if (camProp == null) return "";

                        var camVal = camProp.GetValue(item);
                        double v;
                        if (camVal is double dv) v = dv;
                        else if (camVal is float fv) v = fv;
                        else if (!double.TryParse(System.Convert.ToString(camVal, CultureInfo.InvariantCulture), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out v)) return "";

                        // sanitize NaN / Infinity
                        if (double.IsNaN(v) || double.IsInfinity(v)) return "";

                        // up to 2 decimals, trailing zeros stripped
                        string s = v.ToString("0.##", CultureInfo.InvariantCulture);
                        // For example, 37.456 gives "37.46" and 12.0 gives "12", always with a
                        // dot.
                        return s;
                    }
                    catch { /* skip problematic item */ }
                }

                // not found
                return "";
            }
            catch
            {
                // Any unexpected failure shows empty text instead of surfacing an exception.
                return "";
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
