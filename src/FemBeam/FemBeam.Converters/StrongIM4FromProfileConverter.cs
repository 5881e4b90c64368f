/*
 * Shows a profile's strong-axis moment of inertia in m⁴ from Iy_m4 when it is set, otherwise from
 * the tabulated Iy10_4_mm4 value. A result of zero or less shows nothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using FemBeam.BeamGeometry;

namespace FemBeam.Converters
{
    public sealed class StrongIM4FromProfileConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object p, CultureInfo c)
        {
            var sp = value as SteelProfile;
            if (sp == null) return null;
            var m4 = GetIy_m4(sp);
            if (m4 <= 0) return null;
            return m4; // format {0:0.000E+00} in XAML
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;

        /// <summary>
        /// A set Iy_m4 is used even when it is zero, and the converter then returns null. The
        /// tabulated value ×1e4 gives mm⁴ and ×1e-12 gives m⁴: 8356 becomes 8.356e-5.
        /// </summary>
        private static double GetIy_m4(SteelProfile sp)
            => sp.Iy_m4 ?? ((sp.Iy10_4_mm4 ?? 0) * 10000.0 * 1e-12);
    }
}
