/*
 * Computes the span-to-deflection ratio L/δ from a span in metres and a deflection in millimetres.
 * It returns null when an input is missing or cannot be converted, or when δ is not positive, so
 * the binding shows nothing instead of dividing by zero.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FemBeam.Converters
{
    public sealed class LOverDeltaConverter : IMultiValueConverter
    {
        public object Convert(object[] v, Type t, object p, CultureInfo c)
        {
            if (v == null || v.Length < 2) return null;
            if (!TryD(v[0], out var L_m)) return null;          // system length in m
            if (!TryD(v[1], out var delta_mm) || delta_mm <= 0) return null;

            // Example: 5 m and 12.5 mm give 5 / 0.0125 = 400.
            var delta_m = delta_mm / 1000.0;
            return L_m / delta_m; // unitless (L/δ)
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => null;

        private static bool TryD(object o, out double d)
        {
            switch (o)
            {
                case null: d = 0; return false;
                case double dd: d = dd; return true;
                default:
                    try { d = System.Convert.ToDouble(o, CultureInfo.InvariantCulture); return true; }
                    catch { d = 0; return false; }
            }
        }
    }
}
