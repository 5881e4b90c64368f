/*
 * Finds a profile's display name from its number. values[0] holds the number and values[1] any
 * collection whose items expose Profilnr and Profile properties, which are read by reflection. The
 * first item whose Profilnr converts to the same int wins, and its Profile.ToString() is returned.
 * Every failure path returns an empty string, and ConvertBack throws.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;


namespace FemBeam.Converters
{
    public class ProfilnrToProfileNameConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2) return "";
            if (values[0] == null || values[1] == null) return "";

            if (!TryToInt(values[0], out int targetNo)) return "";

            var enumerable = values[1] as IEnumerable;
            if (enumerable == null) return "";

            foreach (var item in enumerable)
            {
                if (item == null) continue;
                var t = item.GetType();
                // Items that lack either property are skipped, so mixed collections are tolerated.
                var nProp = t.GetProperty("Profilnr");
                var prop = t.GetProperty("Profile");
                if (nProp == null || prop == null) continue;

                var nVal = nProp.GetValue(item, null);
                if (!TryToInt(nVal, out int n)) continue;
                if (n != targetNo) continue;

                var nameObj = prop.GetValue(item, null);
                return nameObj != null ? nameObj.ToString() : "";
            }
            return "";
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// int and short are taken directly, and long only within int range. Strings use
        /// int.TryParse with the current culture. Anything else goes through Convert.ToInt32, whose
        /// exceptions, overflow included, give false.
        /// </summary>
        private static bool TryToInt(object v, out int i)
        {
            if (v is int vInt) { i = vInt; return true; }
            if (v is short vShort) { i = vShort; return true; }
            if (v is long vLong && vLong >= int.MinValue && vLong <= int.MaxValue)
            { i = (int)vLong; return true; }
            if (v is string vStr) return int.TryParse(vStr, out i);
            try { i = System.Convert.ToInt32(v); return true; }
            catch { i = 0; return false; }
        }
    }
}
