/*
 * Four multi-value converters turn either span and deflection, or moment, modulus, strength and
 * partial factor, into a pass/fail brush or "OK"/"NOT OK" text. Each class reads its inputs by
 * position through its own copy of the same number parser. A missing input, an input that cannot
 * be converted, or a divisor that is not positive gives the failing result. The L/δ checks use a
 * fixed limit of 250. The stress checks compare M·1000/W/1e6 with f/g plus a small tolerance.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;


namespace FemBeam.Converters
{
    public sealed class LOverDeltaBrushConverter : IMultiValueConverter
    {
        public object Convert(object[] v, Type t, object p, CultureInfo c)
        {
            // The span is in metres and the deflection in millimetres. Example: L 6 and δ 20 give
            // 6/0.02 = 300 ≥ 250, so green; δ 30 gives 200, so red.
            if (!TryD(v, 0, out var L)) return Brushes.IndianRed;
            if (!TryD(v, 1, out var dmm) || dmm <= 0) return Brushes.IndianRed;
            // The limit is a constant and is not read from the bound values or the parameter.
            const double limit = 250.0;
            var ratio = L / (dmm / 1000.0);
            return (ratio >= limit) ? Brushes.SeaGreen : Brushes.IndianRed;
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => null;
        private static bool TryD(object[] a, int i, out double d)
        {
            if (a == null || i >= a.Length || a[i] == null) { d = 0; return false; }
            switch (a[i]) { case double dd: d = dd; return true; default: try { d = System.Convert.ToDouble(a[i], CultureInfo.InvariantCulture); return true; } catch { d = 0; return false; } }
        }
    }

    public sealed class PassToBrushFromCompareConverter : IMultiValueConverter
    {
        public object Convert(object[] v, Type t, object p, CultureInfo c)
        {
            // Value order: M in kN·m, W in m³, f in MPa, g the partial factor. Dividing by W or g
            // requires both to be positive.
            if (!TD(v, 0, out var M) || !TD(v, 1, out var W) || !TD(v, 2, out var f) || !TD(v, 3, out var g) || W <= 0 || g <= 0)
                return Brushes.IndianRed;
            // Example: M 100 and W 5e-4 give 100000/5e-4 = 2e8 Pa, which is 200 MPa. With f 355
            // and g 1.0 the limit is 355, so the check passes. The 1e-9 tolerance lets an exact
            // match survive rounding.
            var pass = ((M * 1000.0) / W / 1.0e6) <= ((f / g) + 1e-9);
            return pass ? Brushes.SeaGreen : Brushes.IndianRed;
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => null;

        private static bool TD(object[] a, int i, out double d)
        {
            if (a == null || i >= a.Length || a[i] == null) { d = 0; return false; }
            switch (a[i]) { case double dd: d = dd; return true; default: try { d = System.Convert.ToDouble(a[i], CultureInfo.InvariantCulture); return true; } catch { d = 0; return false; } }
        }
    }

    public sealed class PassTextFromCompareConverter : IMultiValueConverter
    {
        public object Convert(object[] v, Type t, object p, CultureInfo c)
        {
            // Same inputs and rule as the brush converter above, so text and colour agree for the
            // same bindings.
            if (!TD(v, 0, out var M) || !TD(v, 1, out var W) || !TD(v, 2, out var f) || !TD(v, 3, out var g) || W <= 0 || g <= 0)
                return "NOT OK";

            var pass = ((M * 1000.0) / W / 1.0e6) <= ((f / g) + 1e-9);
            return pass ? "OK" : "NOT OK";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }

        private static bool TD(object[] a, int i, out double d)
        {
            if (a == null || i >= a.Length || a[i] == null)
            {
                d = 0;
                return false;
            }

            switch (a[i])
            {
                case double dd:
                    d = dd;
                    return true;
                default:
                    try
                    {
                        d = System.Convert.ToDouble(a[i], CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch
                    {
                        d = 0;
                        return false;
                    }
            }
        }
    }

    public sealed class PassTextFromLoverDeltaConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            // Same rule as the L/δ brush: a ratio of exactly 250 passes, and δ ≤ 0 gives "NOT OK".
            if (!TryD(values, 0, out var L) || !TryD(values, 1, out var dmm) || dmm <= 0)
                return "NOT OK";

            const double limit = 250.0;
            var ratio = L / (dmm / 1000.0);
            return (ratio >= limit) ? "OK" : "NOT OK";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }

        private static bool TryD(object[] a, int i, out double d)
        {
            if (a == null || i >= a.Length || a[i] == null)
            {
                d = 0;
                return false;
            }

            switch (a[i])
            {
                case double dd:
                    d = dd;
                    return true;
                default:
                    try
                    {
                        d = System.Convert.ToDouble(a[i], CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch
                    {
                        d = 0;
                        return false;
                    }
            }
        }
    }
}
