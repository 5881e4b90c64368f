/*
 * Computes bending stress in MPa from a moment in kN·m and a section modulus in m³. It returns
 * null when an input is missing or cannot be converted, or when the modulus is not positive.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using FemBeam.BeamGeometry;

namespace FemBeam.Converters
{
    /// <summary>
    /// values[0] = M_Ed [kN·m]  (double)
    /// values[1] = Wy_eff [m^3]  (double)
    /// returns σ [MPa] = M/W * 1000 / 1e6
    /// </summary>
    public sealed class SigmaFromMAndWConverter : IMultiValueConverter
    {
        /// <summary>
        /// Example: M 50 kN·m and W 2.5e-4 m³ give 50000/2.5e-4 = 2e8 Pa, which is 200 MPa.
        /// </summary>
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            if (values == null || values.Length < 2) return null;

            if (!TryD(values[0], out var M_kNm)) return null;
            if (!TryD(values[1], out var Wm3) || Wm3 <= 0) return null;

            // kN·m → N·m, / m^3 → Pa, / 1e6 → MPa
            return (M_kNm * 1000.0) / Wm3 / 1.0e6;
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
