/*
 * Shows a profile's strong-axis section modulus in m³ from Wy_m3 when it is set, otherwise from
 * the tabulated Wy10_3_mm3 value. A result of zero or less shows nothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using FemBeam.BeamGeometry;

namespace FemBeam.Converters
{
    public sealed class StrongWM3FromProfileConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object p, CultureInfo c)
        {
            var sp = value as SteelProfile;
            if (sp == null) return null;
            var m3 = GetWy_m3(sp);
            if (m3 <= 0) return null;
            return m3; // format {0:0.000E+00}
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;

        /// <summary>
        /// A set Wy_m3 is used even when it is zero, and the converter then returns null. The
        /// tabulated value ×1e3 gives mm³ and ×1e-9 gives m³: 557 becomes 5.57e-4.
        /// </summary>
        private static double GetWy_m3(SteelProfile sp)
            => sp.Wy_m3 ?? ((sp.Wy10_3_mm3 ?? 0) * 1000.0 * 1e-9);
    }
}
