/*
 * Collects design shear values at beam positions from a host window object, trying three sources
 * in turn. TryGetShearStations first asks the host through IJointsShearProvider if it implements
 * it. Failing that, it probes the host by reflection for a parameterless method, property or field
 * holding an enumerable. As a last step it scans the text of a ResultsTextBox field with a regular
 * expression. Reflection items are mapped to stations by searching several candidate member names
 * and units, matching names without regard to case, and every successful path returns stations
 * sorted by ascending X_m.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using FemBeam.Design;

namespace FemBeam.Views
{
    /// <summary>
    /// Project-safe analysis-shear extractor for JointsMaterialWindow.
    ///
    /// Preferred integration path: implement FemBeam.Design.IJointsShearProvider
    /// on the host window and return the analysis station list.
    ///
    /// This class also supports simple member fallbacks and, as a last resort,
    /// parsing of the host's ResultsTextBox.
    /// </summary>
    internal static class JointsAnalysisShearExtractor
    {
        /// <summary>
        /// Returns true with a non-empty list, or false with a message in error; stations is never
        /// null on return, and the first source yielding at least one station wins.
        /// </summary>
        public static bool TryGetShearStations(object host, out List<JointsShearStation> stations, out string error)
        {
            stations = new List<JointsShearStation>();
            error = null;
            if (host == null)
            {
                error = "Host window is null.";
                return false;
            }

            // A host that implements the interface is answered by it alone: if the provider fails
            // or yields only invalid stations, no reflection or text fallback is tried.
            IJointsShearProvider provider = host as IJointsShearProvider;
            if (provider != null)
            {
                List<JointsShearStation> pStations;
                string pError;
                if (provider.TryGetJointsShearStations(out pStations, out pError))
                {
                    // Stations with NaN or infinite shear are dropped here, so a provider list
                    // holding only such entries counts as failure below.
                    stations = CleanStations(pStations, "IJointsShearProvider");
                    if (stations.Count > 0) return true;
                    error = "IJointsShearProvider returned no valid shear stations.";
                    return false;
                }
                error = string.IsNullOrWhiteSpace(pError) ? "IJointsShearProvider could not return shear stations." : pError;
                return false;
            }

            object source;
            string fallbackError;

            // No-argument method fallbacks.
            if (TryInvokeNoArgEnumerableMethod(host, "GetJointsShearStations", out source) ||
                TryInvokeNoArgEnumerableMethod(host, "GetShearStations", out source) ||
                TryGetEnumerableMember(host, "JointsShearStations", out source) ||
                TryGetEnumerableMember(host, "ShearStations", out source) ||
                TryGetEnumerableMember(host, "AnalysisShearStations", out source) ||
                TryGetEnumerableMember(host, "StationResults", out source) ||
                TryGetEnumerableMember(host, "AnalysisStations", out source) ||
                TryGetEnumerableMember(host, "ShearResults", out source))
            {
                // The || chain stops at the first name yielding an enumerable. If that value
                // converts to no stations, control moves on to the text box, not to the next name.
                stations = ConvertEnumerableToStations(source, "Reflection");
                if (stations.Count > 0) return true;
            }

            // Last-resort fallback: parse ResultsTextBox lines like "x = 0.0 m: V = 120.0 kN".
            if (TryParseResultsTextBox(host, out stations, out fallbackError)) return true;

            // fallbackError holds the text-box reason, such as an empty box, and is appended only
            // when present.
            error = "No analysis shear provider found. Best next step: implement FemBeam.Design.IJointsShearProvider on MainWindow and return the analysis station list. Manual single station and manual station table still work." +
                    (string.IsNullOrWhiteSpace(fallbackError) ? "" : " " + fallbackError);
            return false;
        }

        /// <summary>
        /// Builds new station objects, so editing the returned stations' fields leaves the
        /// provider's objects unchanged. Null entries and NaN or infinite shears are skipped, and a
        /// null source gives an empty list. A blank label becomes "analysis", a blank source label
        /// becomes fallbackSource, and a null combination becomes "".
        /// </summary>
        private static List<JointsShearStation> CleanStations(IEnumerable<JointsShearStation> source, string fallbackSource)
        {
            List<JointsShearStation> clean = new List<JointsShearStation>();
            if (source == null) return clean;
            foreach (JointsShearStation st in source)
            {
                if (st == null || double.IsNaN(st.VEd_kN) || double.IsInfinity(st.VEd_kN)) continue;
                JointsShearStation copy = new JointsShearStation();
                copy.X_m = st.X_m;
                copy.VEd_kN = st.VEd_kN;
                copy.SpanIndex = st.SpanIndex;
                copy.Profile = st.Profile;
                copy.StationLabel = string.IsNullOrWhiteSpace(st.StationLabel) ? "analysis" : st.StationLabel;
                copy.CombinationName = st.CombinationName ?? "";
                copy.SourceLabel = string.IsNullOrWhiteSpace(st.SourceLabel) ? fallbackSource : st.SourceLabel;
                clean.Add(copy);
            }
            // List.Sort is not stable, so stations sharing one X_m may not keep their input order.
            clean.Sort(delegate(JointsShearStation a, JointsShearStation b) { return a.X_m.CompareTo(b.X_m); });
            return clean;
        }

        /// <summary>
        /// Takes the first method of that name in any case, public or not, and calls it only when
        /// it has no parameters. If an overload with parameters is found first, the lookup fails; a
        /// null or non-enumerable result also returns false.
        /// </summary>
        private static bool TryInvokeNoArgEnumerableMethod(object host, string methodName, out object value)
        {
            value = null;
            if (host == null) return false;
            MethodInfo m = FindMethod(host.GetType(), methodName);
            if (m == null) return false;
            if (m.GetParameters().Length != 0) return false;
            object result = m.Invoke(host, null);
            if (result is IEnumerable) { value = result; return true; }
            return false;
        }

        /// <summary>
        /// A property is tried before a field. A property whose value is null or not enumerable
        /// still lets a same-named field be tried.
        /// </summary>
        private static bool TryGetEnumerableMember(object host, string memberName, out object value)
        {
            value = null;
            if (host == null) return false;
            Type t = host.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo p = FindProperty(t, memberName, flags);
            if (p != null && p.GetIndexParameters().Length == 0)
            {
                object v = p.GetValue(host, null);
                if (v is IEnumerable) { value = v; return true; }
            }
            FieldInfo f = FindField(t, memberName, flags);
            if (f != null)
            {
                object v2 = f.GetValue(host);
                if (v2 is IEnumerable) { value = v2; return true; }
            }
            return false;
        }

        /// <summary>
        /// Items already of type JointsShearStation are added as they are, without the filtering
        /// and defaults of CleanStations. Other items without a readable shear are skipped. A
        /// missing position falls back to the zero-based item index, with null items counted too,
        /// so a third item with no position gets X_m = 2 and the label "station 3".
        /// </summary>
        private static List<JointsShearStation> ConvertEnumerableToStations(object enumerable, string sourceLabel)
        {
            List<JointsShearStation> result = new List<JointsShearStation>();
            IEnumerable e = enumerable as IEnumerable;
            if (e == null) return result;
            int idx = 0;
            foreach (object item in e)
            {
                idx++;
                if (item == null) continue;
                JointsShearStation st = item as JointsShearStation;
                if (st != null)
                {
                    result.Add(st);
                    continue;
                }

                double x;
                if (!TryReadX(item, out x))
                {
                    x = idx - 1;
                }

                double v;
                if (!TryReadShear(item, out v)) continue;

                // The first member holding a non-null value wins, so a CombinationName of "" still
                // beats a later Name.
                string combo = ReadString(item, new string[] { "CombinationName", "Combination", "Combo", "CaseName", "LoadCase", "LoadCaseName", "Name" });
                string label = ReadString(item, new string[] { "StationLabel", "Station", "Label" });
                JointsShearStation newStation = new JointsShearStation();
                newStation.X_m = x;
                newStation.VEd_kN = v;
                newStation.CombinationName = combo;
                newStation.StationLabel = string.IsNullOrWhiteSpace(label) ? "station " + idx.ToString(CultureInfo.InvariantCulture) : label;
                newStation.SourceLabel = sourceLabel;
                result.Add(newStation);
            }
            result.Sort(delegate(JointsShearStation a, JointsShearStation b) { return a.X_m.CompareTo(b.X_m); });
            return result;
        }

        /// <summary>
        /// Metre names come first; millimetre names are scaled, so Position_mm = 2500 gives 2.5 m.
        /// On failure the caller substitutes the item index.
        /// </summary>
        private static bool TryReadX(object item, out double x_m)
        {
            if (TryReadDouble(item, new string[] { "X_m", "X", "Position_m", "Station_m", "Distance_m", "LengthPosition_m" }, out x_m)) return true;
            double x_mm;
            if (TryReadDouble(item, new string[] { "X_mm", "Position_mm", "Station_mm", "Distance_mm" }, out x_mm))
            {
                x_m = x_mm / 1000.0;
                return true;
            }
            x_m = 0.0;
            return false;
        }

        /// <summary>
        /// Searches kN names first, then N names divided by 1000 (VEd_N = 120000 gives 120 kN), and
        /// last unit-less names, whose values are taken as kN unchanged.
        /// </summary>
        private static bool TryReadShear(object item, out double v_kN)
        {
            if (TryReadDouble(item, new string[] { "VEd_kN", "Ved_kN", "V_kN", "Vy_kN", "Vz_kN", "Shear_kN", "ShearY_kN", "ShearZ_kN" }, out v_kN)) return true;
            double v_N;
            if (TryReadDouble(item, new string[] { "VEd_N", "Ved_N", "V_N", "Vy_N", "Vz_N", "Shear_N", "ShearY_N", "ShearZ_N" }, out v_N))
            {
                v_kN = v_N / 1000.0;
                return true;
            }
            if (TryReadDouble(item, new string[] { "VEd", "Ved", "V", "Vy", "Vz", "Shear" }, out v_kN)) return true;
            v_kN = 0.0;
            return false;
        }

        /// <summary>
        /// For each name a property is tried, then a field; a member holding null or unparseable
        /// text does not stop the search.
        /// </summary>
        private static bool TryReadDouble(object item, string[] names, out double value)
        {
            value = 0.0;
            if (item == null || names == null) return false;
            Type t = item.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (int i = 0; i < names.Length; i++)
            {
                PropertyInfo p = FindProperty(t, names[i], flags);
                if (p != null && p.GetIndexParameters().Length == 0 && TryConvertToDouble(p.GetValue(item, null), out value)) return true;
                FieldInfo f = FindField(t, names[i], flags);
                if (f != null && TryConvertToDouble(f.GetValue(item), out value)) return true;
            }
            return false;
        }

        private static string ReadString(object item, string[] names)
        {
            if (item == null || names == null) return "";
            Type t = item.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (int i = 0; i < names.Length; i++)
            {
                PropertyInfo p = FindProperty(t, names[i], flags);
                if (p != null && p.GetIndexParameters().Length == 0)
                {
                    object v = p.GetValue(item, null);
                    if (v != null) return Convert.ToString(v, CultureInfo.InvariantCulture);
                }
                FieldInfo f = FindField(t, names[i], flags);
                if (f != null)
                {
                    object v2 = f.GetValue(item);
                    if (v2 != null) return Convert.ToString(v2, CultureInfo.InvariantCulture);
                }
            }
            return "";
        }

        /// <summary>
        /// Common numeric types are cast directly; anything else is formatted as invariant text and
        /// parsed, with commas turned into dots so "1,5" reads as 1.5.
        /// </summary>
        private static bool TryConvertToDouble(object v, out double d)
        {
            d = 0.0;
            if (v == null) return false;
            if (v is double) { d = (double)v; return true; }
            if (v is float) { d = (float)v; return true; }
            if (v is int) { d = (int)v; return true; }
            if (v is long) { d = (long)v; return true; }
            if (v is decimal) { d = (double)(decimal)v; return true; }
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        /// <summary>
        /// Returns the first case-insensitive match, so members differing only by case are not told
        /// apart.
        /// </summary>
        private static PropertyInfo FindProperty(Type t, string name, BindingFlags flags)
        {
            PropertyInfo[] props = t.GetProperties(flags);
            for (int i = 0; i < props.Length; i++)
                if (string.Equals(props[i].Name, name, StringComparison.OrdinalIgnoreCase)) return props[i];
            return null;
        }

        private static FieldInfo FindField(Type t, string name, BindingFlags flags)
        {
            FieldInfo[] fields = t.GetFields(flags);
            for (int i = 0; i < fields.Length; i++)
                if (string.Equals(fields[i].Name, name, StringComparison.OrdinalIgnoreCase)) return fields[i];
            return null;
        }

        private static MethodInfo FindMethod(Type t, string name)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo[] ms = t.GetMethods(flags);
            for (int i = 0; i < ms.Length; i++)
                if (string.Equals(ms[i].Name, name, StringComparison.OrdinalIgnoreCase)) return ms[i];
            return null;
        }

        /// <summary>
        /// Reads only a field, not a property, named ResultsTextBox. It fails with a message when
        /// that field is missing, is not a TextBox, or is blank. Each match becomes one station
        /// labelled "parsed N", where N is one-based.
        /// </summary>
        private static bool TryParseResultsTextBox(object host, out List<JointsShearStation> stations, out string error)
        {
            stations = new List<JointsShearStation>();
            error = null;
            TextBox t = null;
            Type host_type = host.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo f = FindField(host_type, "ResultsTextBox", flags);
            if (f != null) t = f.GetValue(host) as TextBox;
            if (t == null) { error = "ResultsTextBox was not available for fallback parsing."; return false; }
            string text = t.Text ?? "";
            if (string.IsNullOrWhiteSpace(text)) { error = "ResultsTextBox is empty."; return false; }

            // The text between the x unit and the shear label cannot cross a line break. Because
            // [^\r\n]* is greedy, the last V, Vy, Vz or Shear value on that line is captured. For
            // example, "x=2,5 m ... Vz = -40 kN" gives X_m 2.5 and VEd_kN -40.
            Regex rx = new Regex(@"x\s*=?\s*(?<x>[-+]?\d+(?:[\.,]\d+)?)\s*m[^\r\n]*(?:V|Vy|Vz|Shear)\s*=?\s*(?<v>[-+]?\d+(?:[\.,]\d+)?)\s*kN", RegexOptions.IgnoreCase);
            MatchCollection matches = rx.Matches(text);
            for (int i = 0; i < matches.Count; i++)
            {
                Match m = matches[i];
                double x, v;
                if (!TryParseInvariant(m.Groups["x"].Value, out x)) continue;
                if (!TryParseInvariant(m.Groups["v"].Value, out v)) continue;
                stations.Add(new JointsShearStation { X_m = x, VEd_kN = v, CombinationName = "parsed results", StationLabel = "parsed " + (i + 1).ToString(CultureInfo.InvariantCulture), SourceLabel = "ResultsTextBox" });
            }
            stations.Sort(delegate(JointsShearStation a, JointsShearStation b) { return a.X_m.CompareTo(b.X_m); });
            if (stations.Count > 0) return true;
            error = "Could not parse shear stations from ResultsTextBox.";
            return false;
        }

        private static bool TryParseInvariant(string s, out double v)
        {
            v = 0.0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }
}
