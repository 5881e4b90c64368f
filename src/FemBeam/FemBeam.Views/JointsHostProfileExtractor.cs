/*
 * Finds the steel profile of the beam span in use on a host window by probing its members through
 * reflection, with exact-case names. TryGetActiveBeamProfile tries direct profile members first.
 * It then tries a span number from the selected SpansGrid row or an integer member, and last the
 * first SpanProfiles row, naming the successful route in sourceLabel. A span number is resolved
 * through the host's GetEffectiveDesignProfileForSpan, or else by matching a SpanProfiles row and
 * reading its profile directly or via SteelProfiles. Reflection errors are swallowed so a failed
 * probe moves on to the next route.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Windows.Controls;
using FemBeam.BeamGeometry;

namespace FemBeam.Views
{
    /// <summary>
    /// Reflection-based profile extraction for JointsMaterialWindow.
    /// It deliberately does not reference MainWindow directly.
    /// </summary>
    internal static class JointsHostProfileExtractor
    {
        public static SteelProfile TryGetActiveBeamProfile(object host, out string sourceLabel)
        {
            sourceLabel = "";
            if (host == null)
            {
                sourceLabel = "host not available";
                return null;
            }

            SteelProfile p = TryGetSteelProfileMember(host, "ActiveSpanProfile");
            if (p != null) { sourceLabel = "ActiveSpanProfile"; return p; }

            p = TryGetSteelProfileMember(host, "SelectedProfileDesign");
            if (p != null) { sourceLabel = "SelectedProfileDesign"; return p; }

            int spanNo;
            if (TryGetSelectedSpanNo(host, out spanNo))
            {
                p = TryInvokeProfileForSpan(host, spanNo);
                if (p != null) { sourceLabel = "selected span " + spanNo.ToString(CultureInfo.InvariantCulture); return p; }
            }

            int candidate;
            // Names are checked in order and the first readable integer wins, so ActiveSpanNo
            // outranks any index member.
            if (TryReadIntMember(host, new string[] { "ActiveSpanNo", "SelectedSpanNo", "CurrentSpanNo", "ActiveSpanIndex", "SelectedSpanIndex", "CurrentSpanIndex" }, out candidate))
            {
                // Only values below 1 are raised: index 0 becomes span 1, index 2 stays 2, and -1
                // becomes 0, which TryInvokeProfileForSpan rejects.
                if (candidate < 1) candidate += 1;
                p = TryInvokeProfileForSpan(host, candidate);
                if (p != null) { sourceLabel = "active span " + candidate.ToString(CultureInfo.InvariantCulture); return p; }
            }

            p = TryGetProfileFromFirstSpanRow(host, out spanNo);
            if (p != null) { sourceLabel = "span " + spanNo.ToString(CultureInfo.InvariantCulture); return p; }

            sourceLabel = "not detected";
            return null;
        }

        private static SteelProfile TryGetSteelProfileMember(object obj, string name)
        {
            object value = TryGetObjectMember(obj, name);
            return value as SteelProfile;
        }

        /// <summary>
        /// Uses the selected row's span number when readable, otherwise the zero-based
        /// SelectedIndex plus one. It returns false when SpansGrid is missing, is not a DataGrid,
        /// or has no selection.
        /// </summary>
        private static bool TryGetSelectedSpanNo(object host, out int spanNo)
        {
            spanNo = 0;
            DataGrid grid = TryGetObjectMember(host, "SpansGrid") as DataGrid;
            if (grid == null || grid.SelectedItem == null) return false;

            if (TryReadIntMember(grid.SelectedItem, new string[] { "SpanNo", "SpanIndex", "Index" }, out spanNo))
            {
                if (spanNo < 1) spanNo += 1;
                return true;
            }
            if (grid.SelectedIndex >= 0)
            {
                spanNo = grid.SelectedIndex + 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// If the host method is absent, has another parameter count, throws, or returns no
        /// SteelProfile, the profile is looked up in SpanProfiles instead. GetMethod also throws on
        /// an overloaded name, and the catch turns that into the same fallback.
        /// </summary>
        private static SteelProfile TryInvokeProfileForSpan(object host, int spanNo)
        {
            if (host == null || spanNo < 1) return null;
            try
            {
                MethodInfo method = host.GetType().GetMethod("GetEffectiveDesignProfileForSpan", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null && method.GetParameters().Length == 1)
                {
                    object value = method.Invoke(host, new object[] { spanNo });
                    SteelProfile p = value as SteelProfile;
                    if (p != null) return p;
                }
            }
            catch
            {
                // Continue with member-only fallbacks.
            }
            return TryGetProfileFromSpanProfiles(host, spanNo);
        }

        /// <summary>
        /// Only the first non-null row is used: its profile is returned even when null. A row with
        /// no readable span number is reported as span 1.
        /// </summary>
        private static SteelProfile TryGetProfileFromFirstSpanRow(object host, out int spanNo)
        {
            spanNo = 0;
            IEnumerable rows = TryGetObjectMember(host, "SpanProfiles") as IEnumerable;
            if (rows == null) return null;
            foreach (object row in rows)
            {
                if (row == null) continue;
                int n;
                if (!TryReadIntMember(row, new string[] { "SpanNo", "SpanIndex", "Index" }, out n)) n = 1;
                if (n < 1) n += 1;
                spanNo = n;
                return TryGetProfileFromSpanRow(host, row);
            }
            return null;
        }

        private static SteelProfile TryGetProfileFromSpanProfiles(object host, int spanNo)
        {
            IEnumerable rows = TryGetObjectMember(host, "SpanProfiles") as IEnumerable;
            if (rows == null) return null;
            foreach (object row in rows)
            {
                if (row == null) continue;
                int n;
                if (!TryReadIntMember(row, new string[] { "SpanNo", "SpanIndex", "Index" }, out n)) continue;
                if (n < 1) n += 1;
                if (n == spanNo) return TryGetProfileFromSpanRow(host, row);
            }
            return null;
        }

        /// <summary>
        /// A row's own Profile member takes precedence; otherwise its profile number is matched
        /// against Profilnr in the host's SteelProfiles.
        /// </summary>
        private static SteelProfile TryGetProfileFromSpanRow(object host, object row)
        {
            SteelProfile p = TryGetObjectMember(row, "Profile") as SteelProfile;
            if (p != null) return p;

            int profileNo;
            if (!TryReadIntMember(row, new string[] { "Profilnr", "ProfileNo", "ProfileId", "ProfileID" }, out profileNo)) return null;

            IEnumerable profiles = TryGetObjectMember(host, "SteelProfiles") as IEnumerable;
            if (profiles == null) return null;
            foreach (object oProfile in profiles)
            {
                SteelProfile fp = oProfile as SteelProfile;
                if (fp != null && fp.Profilnr == profileNo) return fp;
            }
            return null;
        }

        /// <summary>
        /// Other types are parsed from invariant text, so a double 2.0 reads as 2 while 2.5 fails.
        /// A long outside int range throws in the checked cast and is caught, moving on to the next
        /// name.
        /// </summary>
        private static bool TryReadIntMember(object obj, string[] names, out int value)
        {
            value = 0;
            if (obj == null || names == null) return false;
            for (int i = 0; i < names.Length; i++)
            {
                object raw = TryGetObjectMember(obj, names[i]);
                if (raw == null) continue;
                try
                {
                    if (raw is int) { value = (int)raw; return true; }
                    if (raw is long) { value = checked((int)(long)raw); return true; }
                    if (raw is short) { value = (short)raw; return true; }
                    if (raw is byte) { value = (byte)raw; return true; }
                    string s = Convert.ToString(raw, CultureInfo.InvariantCulture);
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    int parsed;
                    if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) { value = parsed; return true; }
                }
                catch
                {
                    // Continue.
                }
            }
            return false;
        }

        /// <summary>
        /// Null is returned for a missing member, a null value, an ambiguous match or a throwing
        /// getter alike.
        /// </summary>
        private static object TryGetObjectMember(object obj, string name)
        {
            if (obj == null || string.IsNullOrWhiteSpace(name)) return null;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type t = obj.GetType();
            try
            {
                PropertyInfo p = t.GetProperty(name, flags);
                if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(obj, null);
            }
            catch
            {
                // Continue.
            }
            try
            {
                FieldInfo f = t.GetField(name, flags);
                if (f != null) return f.GetValue(obj);
            }
            catch
            {
                // Continue.
            }
            return null;
        }
    }
}
