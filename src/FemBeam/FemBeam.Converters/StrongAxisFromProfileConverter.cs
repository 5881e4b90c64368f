/*
 * Labels any SteelProfile value "Y-Y" and anything else, including null, "-". The label does not
 * depend on the profile's data.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using FemBeam.BeamGeometry;

namespace FemBeam.Converters
{
    public sealed class StrongAxisFromProfileConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object p, CultureInfo c)
        {
            if (value is SteelProfile)
            {
                // Iz/Wz are weak; Iy/Wy are strong.
                return "Y-Y";
            }
            return "-";
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
    }
}
