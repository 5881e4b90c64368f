/*
 * Helpers for the main window that turn loosely typed combination and load case objects into
 * report text, and that supply per-span and per-element section values to the beam analysis.
 * Objects are read through reflection (TryGetProp, TryGetNullableDouble,
 * TryReadTimoshenkoAreaFromSection) rather than fixed types. Combination expressions pass through
 * key normalization and G, Q, S family ordering before they are joined. Second moments and shear
 * areas are first resolved per span, then spread onto finite elements by element midpoint.
 * UpdateDesignSummaryBox derives the summary box texts and SLS values from other window state and
 * raises change notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using FemBeam.CoreModel;
using FemBeam.TemporaryStructures;
using ZennoDor.SectionLibrary;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections;
using System.Globalization;
using Microsoft.Win32;
using System.Windows.Media.TextFormatting;
using System.Security.Policy;
using System.Net.Http.Headers;
using Microsoft.Win32.SafeHandles;
using FemBeam.BeamGeometry;

namespace FemBeam
{
    public partial class MainWindow : Window, INotifyPropertyChanged, Design.IJointsShearProvider
    {
        // -----------------------------
        // Reporting helpers (options + combination term text)
        // -----------------------------

        /// <summary>
        /// Builds a canonical combination text from report rows, including zero-factor terms when
        /// <see cref="ReportIncludeZeroFactorTermsInExpressions"/> is enabled.
        /// </summary>
        private string TryBuildCombinationExpression(
            object comb,
            IEnumerable<FemBeam.Reporting.LoadCaseRow> loadCases)
        {
            // A null combination yields empty text, and every later failure path also returns ""
            // rather than throwing, so callers can put the result straight into a report cell.
            if (comb == null)
                return "";

            try
            {
                Type tComb = comb.GetType();

                // The first of these property names that has a non-null value wins; if that value
                // is not enumerable the cast gives null and the method returns "", even if a later
                // name would have held a list.
                IEnumerable terms =
                    (TryGetProp(tComb, comb, "Terms")
                     ?? TryGetProp(tComb, comb, "Items")
                     ?? TryGetProp(tComb, comb, "Factors")
                     ?? TryGetProp(tComb, comb, "Components")) as IEnumerable;

                if (terms == null)
                    return "";

                // Normalized keys of all report load case rows; used below to decide whether a
                // bare family term such as "Q" is hidden.
                var availableCaseKeys = GetReportLoadCaseKeys(loadCases);
                var termList = new List<ReportCombinationTerm>();

                foreach (var tObj in terms)
                {
                    if (tObj == null)
                        continue;

                    Type tTerm = tObj.GetType();

                    // Each `as string` turns a non-string property value into null, so the chain
                    // moves on to the next name.
                    string k =
                        (TryGetProp(tTerm, tObj, "CaseKey") as string)
                        ?? (TryGetProp(tTerm, tObj, "LoadCaseKey") as string)
                        ?? (TryGetProp(tTerm, tObj, "Key") as string)
                        ?? (TryGetProp(tTerm, tObj, "Name") as string)
                        ?? "";

                    // TryGetNullableDouble accepts double, float and int directly and parses other
                    // types, so a decimal Factor is still read.
                    double? f = TryGetNullableDouble(tTerm, tObj, "Factor")
                                ?? TryGetNullableDouble(tTerm, tObj, "Gamma")
                                ?? TryGetNullableDouble(tTerm, tObj, "Value");

                    k = (k ?? "").Trim();
                    // Terms without a usable key or numeric factor are dropped here; a zero factor
                    // is kept and filtered later by the zero-factor option.
                    if (string.IsNullOrWhiteSpace(k) || !f.HasValue)
                        continue;

                    termList.Add(
                        new ReportCombinationTerm
                        {
                            Key = k,
                            NormalizedKey = NormalizeReportKey(k),
                            Factor = f.Value
                        });
                }

                // Padding needs at least one real term, so a combination with no readable terms
                // still returns "" instead of a row of zeros.
                if (ReportIncludeZeroFactorTermsInExpressions && termList.Count > 0)
                {
                    // Keys are normalized case keys; values are the trimmed text of the first row
                    // with that key.
                    var displayByKey = GetReportLoadCaseDisplayMap(loadCases);
                    foreach (var kv in displayByKey)
                    {
                        if (string.IsNullOrWhiteSpace(kv.Key))
                            continue;

                        // Matching uses normalized forms ignoring case, so a combination term "q
                        // 1" counts as present for a load case row "Q1".
                        bool exists = termList.Any(x =>
                            x != null &&
                            string.Equals(x.NormalizedKey ?? "", kv.Key, StringComparison.OrdinalIgnoreCase));

                        if (!exists)
                        {
                            // Missing load cases are added with factor 0 and the row's own display
                            // text, so the rendered term reads like "0*Q2".
                            termList.Add(
                                new ReportCombinationTerm
                                {
                                    Key = kv.Value ?? kv.Key,
                                    NormalizedKey = kv.Key,
                                    Factor = 0.0
                                });
                        }
                    }
                }

                if (termList.Count == 0)
                    return "";

                var s = new List<string>();
                var seenTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Sort order: family G, Q, S, then anything else; within a family, numbered keys
                // before unnumbered; then by number so Q2 comes before Q10; then suffix text; then
                // the whole key. Example: W, Q10A, G1, Q10, S1, Q2 sorts to G1, Q2, Q10, Q10A, S1,
                // W.
                foreach (var term in termList
                             .OrderBy(x => GetReportFamilyOrder(x != null ? x.NormalizedKey : null))
                             .ThenBy(x => GetReportTermNumericRank(x != null ? x.NormalizedKey : null))
                             .ThenBy(x => GetReportTermNumericValue(x != null ? x.NormalizedKey : null))
                             .ThenBy(x => GetReportTermSuffixText(x != null ? x.NormalizedKey : null), StringComparer.OrdinalIgnoreCase)
                             .ThenBy(x => x != null ? x.NormalizedKey : "", StringComparer.OrdinalIgnoreCase))
                {
                    if (term == null || string.IsNullOrWhiteSpace(term.NormalizedKey))
                        continue;

                    // A key equal to its bare family letter (e.g. "Q") is skipped when any term or
                    // load case row has a longer key with the same first letter, such as Q1, so a
                    // bare Q does not appear next to numbered cases.
                    string family = GetReportFamily(term.NormalizedKey);
                    if (!string.IsNullOrWhiteSpace(family) &&
                        string.Equals(term.NormalizedKey, family, StringComparison.OrdinalIgnoreCase))
                    {
                        bool hasNumber = termList.Any(x =>
                            x != null &&
                            !string.IsNullOrWhiteSpace(x.NormalizedKey) &&
                            x.NormalizedKey.Length > family.Length &&
                            x.NormalizedKey.StartsWith(family, StringComparison.OrdinalIgnoreCase));

                        bool hasNumberedCaseRow = availableCaseKeys.Any(x =>
                            !string.IsNullOrWhiteSpace(x) &&
                            x.Length > family.Length &&
                            x.StartsWith(family, StringComparison.OrdinalIgnoreCase));

                        if (hasNumber || hasNumberedCaseRow)
                            continue;
                    }

                    // Factors within 1e-12 of zero are hidden unless the zero-factor option is on;
                    // with it on they are printed as "0*key".
                    if (Math.Abs(term.Factor) < 1e-12 && !ReportIncludeZeroFactorTermsInExpressions)
                        continue;

                    // Invariant "0.###" keeps the point as decimal separator and trims to at most
                    // three decimals: 1.35 gives "1.35*G1", 1.0 gives "1*G1", 0.6666 gives
                    // "0.667*Q1". The original key text, not the normalized one, is printed.
                    string expr = term.Factor.ToString("0.###", CultureInfo.InvariantCulture) + "*" + term.Key;
                    // Identical rendered terms (same formatted factor and key text, ignoring case)
                    // appear once; the same key with two different factors appears twice.
                    if (seenTerms.Add(expr))
                        s.Add(expr);
                }

                // Example result: "1.35*G1 + 1.5*Q1 + 0*Q2".
                return string.Join(" + ", s);
            }
            catch
            {
                // Reflection or comparison failures anywhere above give empty text instead of an
                // exception.
                return "";
            }
        }

        /// <summary>
        /// Collects the normalized key of each load case row, using the same property names as the
        /// term reader plus "LoadCase" last; rows with a blank key are left out.
        /// </summary>
        private HashSet<string> GetReportLoadCaseKeys(IEnumerable<FemBeam.Reporting.LoadCaseRow> loadCases)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (loadCases != null)
                {
                    foreach (var row in loadCases)
                    {
                        if (row == null) continue;
                        object robj = row;
                        Type tRow = robj.GetType();

                        string key =
                            (TryGetProp(tRow, robj, "CaseKey") as string)
                            ?? (TryGetProp(tRow, robj, "LoadCaseKey") as string)
                            ?? (TryGetProp(tRow, robj, "Key") as string)
                            ?? (TryGetProp(tRow, robj, "Name") as string)
                            ?? (TryGetProp(tRow, robj, "LoadCase") as string)
                            ?? "";

                        // Normalizing makes set membership insensitive to spacing, e.g. " q 1 "
                        // and "Q1" are the same entry.
                        key = NormalizeReportKey(key);
                        if (!string.IsNullOrWhiteSpace(key))
                            set.Add(key);
                    }
                }
            }
            catch { }

            return set;
        }

        /// <summary>
        /// Maps each normalized load case key to the display text of the first row that produced
        /// it; later rows with the same normalized key are ignored.
        /// </summary>
        private Dictionary<string, string> GetReportLoadCaseDisplayMap(IEnumerable<FemBeam.Reporting.LoadCaseRow> loadCases)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (loadCases != null)
                {
                    foreach (var row in loadCases)
                    {
                        if (row == null) continue;
                        object robj = row;
                        Type tRow = robj.GetType();

                        string displayKey =
                            (TryGetProp(tRow, robj, "CaseKey") as string)
                            ?? (TryGetProp(tRow, robj, "LoadCaseKey") as string)
                            ?? (TryGetProp(tRow, robj, "Key") as string)
                            ?? (TryGetProp(tRow, robj, "Name") as string)
                            ?? (TryGetProp(tRow, robj, "LoadCase") as string)
                            ?? "";

                        displayKey = (displayKey ?? "").Trim();
                        string normalized = NormalizeReportKey(displayKey);

                        if (!string.IsNullOrWhiteSpace(normalized) && !map.ContainsKey(normalized))
                            map.Add(normalized, displayKey);
                    }
                }
            }
            catch { }

            return map;
        }

        /// <summary>
        /// Upper-cases with the invariant culture and removes all whitespace, including inner
        /// spaces: " q 1 " becomes "Q1"; null or blank gives "".
        /// </summary>
        private static string NormalizeReportKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return "";

            // Compact, culture-safe normalization.
            return new string((key.Trim().ToUpperInvariant()).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        }

        /// <summary>
        /// The family is decided by the first letter alone, so "G1", "GK" and "G" are all "G", and
        /// "SNOW" is "S"; any other first letter gives "".
        /// </summary>
        private static string GetReportFamily(string normalizedKey)
        {
            if (string.IsNullOrWhiteSpace(normalizedKey))
                return "";

            if (normalizedKey.StartsWith("G", StringComparison.OrdinalIgnoreCase)) return "G";
            if (normalizedKey.StartsWith("Q", StringComparison.OrdinalIgnoreCase)) return "Q";
            if (normalizedKey.StartsWith("S", StringComparison.OrdinalIgnoreCase)) return "S";
            return "";
        }

        /// <summary>
        /// Sort weight for the family: G 0, Q 1, S 2, everything else 3.
        /// </summary>
        private static int GetReportFamilyOrder(string normalizedKey)
        {
            string family = GetReportFamily(normalizedKey);

            if (string.Equals(family, "G", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(family, "Q", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(family, "S", StringComparison.OrdinalIgnoreCase)) return 2;

            return 3;
        }

        /// <summary>
        /// 0 for keys of the form family letter plus digits, 1 otherwise, so numbered keys sort
        /// first within a family.
        /// </summary>
        private static int GetReportTermNumericRank(string normalizedKey)
        {
            return TryParseReportTermIndex(normalizedKey, out _, out _) ? 0 : 1;
        }

        /// <summary>
        /// Unnumbered keys get int.MaxValue so they sit after every numbered key if the rank ever
        /// ties.
        /// </summary>
        private static int GetReportTermNumericValue(string normalizedKey)
        {
            return TryParseReportTermIndex(normalizedKey, out int number, out _)
                ? number
                : int.MaxValue;
        }

        /// <summary>
        /// For numbered keys the text after the digits is compared (Q10A gives "A"); otherwise the
        /// whole key is compared.
        /// </summary>
        private static string GetReportTermSuffixText(string normalizedKey)
        {
            return TryParseReportTermIndex(normalizedKey, out _, out string tail)
                ? (tail ?? "")
                : (normalizedKey ?? "");
        }

        /// <summary>
        /// Splits a normalized key into family, leading number and tail: "Q10A" gives number 10 and
        /// tail "A"; "Q" has nothing after the family and "QA1" has no digit right after it, so
        /// both return false.
        /// </summary>
        private static bool TryParseReportTermIndex(string normalizedKey, out int number, out string tail)
        {
            number = 0;
            tail = "";

            string family = GetReportFamily(normalizedKey);
            if (string.IsNullOrWhiteSpace(family) || string.IsNullOrWhiteSpace(normalizedKey))
                return false;

            string rest = normalizedKey.Substring(family.Length);
            if (string.IsNullOrWhiteSpace(rest))
                return false;

            int digits = 0;
            while (digits < rest.Length && char.IsDigit(rest[digits]))
                digits++;

            if (digits <= 0)
                return false;

            // A digit run too long for int makes parsing fail, and the key is then treated as
            // unnumbered.
            if (!int.TryParse(rest.Substring(0, digits), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
                return false;

            number = parsed;
            tail = digits < rest.Length ? rest.Substring(digits) : "";
            return true;
        }

        /// <summary>
        /// Maps free result text onto "OK" or "NOT OK": underscores and hyphens become spaces and
        /// repeated spaces collapse, so "not_ok" and "Not-OK" both become "NOT OK", and "Passed"
        /// becomes "OK".
        /// </summary>
        private static string NormalizeReportResultText(string result, bool pass)
        {
            string s = (result ?? "").Trim();
            if (s.Length > 0)
            {
                string normalized = s.Replace("_", " ").Replace("-", " ").Trim();
                while (normalized.Contains("  ")) normalized = normalized.Replace("  ", " ");

                if (string.Equals(normalized, "OK", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "PASS", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "PASSED", StringComparison.OrdinalIgnoreCase))
                {
                    return "OK";
                }

                if (string.Equals(normalized, "NOT OK", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "NOTOK", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "FAIL", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "FAILED", StringComparison.OrdinalIgnoreCase))
                {
                    return "NOT OK";
                }
            }

            // Blank or unrecognized text, such as "WARN", is decided by the pass flag alone.
            return pass ? "OK" : "NOT OK";
        }

        /// <summary>
        /// Builds one report row per span length, numbered from 1, with profile and material names
        /// and empty class and buckling-curve columns.
        /// </summary>
        private IEnumerable<FemBeam.Reporting.SpanSectionRow> BuildSpanSectionsFallbackForReport()
        {
            var rows = new List<FemBeam.Reporting.SpanSectionRow>();

            try
            {
                var spans = GetSpanLengths();
                if (spans == null)
                    return rows;

                for (int i = 0; i < spans.Count; i++)
                {
                    int spanNr = i + 1;

                    FemBeam.BeamGeometry.SteelProfile prof = null;
                    // A lookup failure for one span only leaves that span's profile empty; the
                    // remaining spans are still listed.
                    try { prof = GetEffectiveDesignProfileForSpan(spanNr); } catch { }

                    rows.Add(new FemBeam.Reporting.SpanSectionRow
                    {
                        Span = spanNr,
                        Profile = prof?.Profile ?? prof?.Series ?? "",
                        Material = SelectedMaterial?.Name ?? "",

                        // Keep empty if unknown
                        Class = "",
                        Curve = ""
                    });
                }
            }
            catch { }

            // If GetSpanLengths or a later step throws, the rows built so far are returned.
            return rows;
        }

        /// <summary>
        /// Reads an instance property by name ignoring case, public or not; a missing property, an
        /// ambiguous match between names differing only in case, or a throwing getter all give
        /// null.
        /// </summary>
        private static object TryGetProp(Type t, object obj, string propName)
        {
            try
            {
                var p = t.GetProperty(propName,
                    System.Reflection.BindingFlags.IgnoreCase |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

                return (p != null) ? p.GetValue(obj, null) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads a property as a number: double, float and int are taken as they are; any other
        /// type goes through its invariant string and a parse, so decimal 1.35m gives 1.35 while a
        /// bool or non-numeric text gives null.
        /// </summary>
        private static double? TryGetNullableDouble(Type t, object obj, string propName)
        {
            try
            {
                var p = t.GetProperty(propName,
                    System.Reflection.BindingFlags.IgnoreCase |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

                if (p == null) return null;
                object v = p.GetValue(obj, null);

                if (v == null) return null;

                if (v is double dd) return dd;
                if (v is float ff) return ff;
                if (v is int ii) return ii;

                if (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
                    return d;

                return null;
            }
            catch { return null; }
        }


        /// <summary>
        /// Writes a property by name ignoring case and reports success; false when the property is
        /// missing, read-only, or the value cannot be converted.
        /// </summary>
        private static bool TrySetPropertyIfExists(object obj, string propertyName, object value)
        {
            if (obj == null || string.IsNullOrWhiteSpace(propertyName))
                return false;

            try
            {
                var p = obj.GetType().GetProperty(
                    propertyName,
                    System.Reflection.BindingFlags.IgnoreCase |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

                if (p == null || !p.CanWrite)
                    return false;

                if (value == null)
                {
                    p.SetValue(obj, null, null);
                    return true;
                }

                // Nullable properties are matched on their underlying type, so an int value can be
                // stored in an int? property.
                var pt = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;

                if (pt.IsInstanceOfType(value))
                {
                    p.SetValue(obj, value, null);
                    return true;
                }

                // InvariantCulture keeps decimals stable regardless of UI culture.
                var converted = Convert.ChangeType(value, pt, CultureInfo.InvariantCulture);
                p.SetValue(obj, converted, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns one second moment of area in m^4 per span, taken from the span's selected
        /// profile about the positive y axis, otherwise from the global text box value.
        /// </summary>
        private List<double> GetSpanI_m4_WithFallback(IList<double> spans)
        {
            var res = new List<double>();
            if (spans == null || spans.Count == 0)
                return res;

            // Global fallback from the UI (m^4)
            double fallback = ParseDouble(ITextBox.Text);
            // The global value is clamped to at least 1e-20, so a blank or zero text box still
            // gives a positive stiffness.
            if (fallback < 1e-20) fallback = 1e-20; // keep strictly positive

            // Per-span section selection (SpanProfiles) is used first, with the global value as fallback.
            for (int i = 0; i < spans.Count; i++)
            {
                double Ii_m4 = 0.0;

                // 1) Section selected for this span
                if (SpanProfiles != null && i < SpanProfiles.Count)
                {
                    var row = SpanProfiles[i];

                    if (row != null && row.Profilnr.HasValue)
                    {
                        if (TryGetProfileByProfilnr(row.Profilnr.Value, out var prof) && prof != null)
                        {
                            Ii_m4 = FemBeam.BeamGeometry.ProfileProps.I_m4(prof, FemBeam.BeamGeometry.BendingAxis.YPositive);
                        }
                    }
                }

                // 2) If not available, fall back to global I
                if (Ii_m4 <= 1e-16)
                    Ii_m4 = fallback;

                res.Add(Ii_m4);
            }

            return res;
        }

        private static double[] BuildElementI_m4(double[] nodeX, IList<double> spans, IList<double> Ispan_m4)
        {
            int n = (nodeX != null) ? (nodeX.Length - 1) : 0;
            var Ielem = new double[Math.Max(0, n)];

            if (n <= 0)
                return Ielem;

            if (spans == null || spans.Count == 0)
                return Ielem;

            if (Ispan_m4 == null || Ispan_m4.Count == 0)
                return Ielem;

            // Cumulative span boundaries
            var span_end = new double[spans.Count];

            // Running sums of span lengths: spans 4 and 6 give ends 4 and 10.
            double acc = 0.0;
            for (int i = 0; i < spans.Count; i++)
            {
                acc += spans[i];
                span_end[i] = acc;
            }

            // Assign per FE/element based on midpoint location
            for (int e = 0; e < n; e++)
            {
                // With ends 4 and 10, an element from 3.5 to 4.0 (midpoint 3.75) belongs to span 1
                // and one from 4.0 to 4.5 (midpoint 4.25) to span 2.
                double xm = 0.5 * (nodeX[e] + nodeX[e + 1]);

                int span_idx = 0;
                // The 1e-12 tolerance keeps a midpoint lying on a span end in the earlier span
                // despite rounding in the sums.
                while (span_idx < span_end.Length && xm > span_end[span_idx] + 1e-12)
                    span_idx++;

                if (span_idx < 0) span_idx = 0;
                if (span_idx >= Ispan_m4.Count) span_idx = Ispan_m4.Count - 1;

                double Ij = Ispan_m4[span_idx];
                // Each element stiffness is kept strictly positive.
                if (Ij < 1e-20) Ij = 1e-20;

                Ielem[e] = Ij;
            }

            return Ielem;
        }

        /// <summary>
        /// Returns one elastic shear area in m^2 per span from the span's profile, or the design
        /// profile when the span has none; a span with no usable area throws with its 1-based
        /// number and section name.
        /// </summary>
        private List<double> GetSpanShearArea_m2_WithFallback(IList<double> spans, out string sourceInfo)
        {
            var result = new List<double>();
            var fallbackSources = new List<string>();
            sourceInfo = string.Empty;

            if (spans == null || spans.Count == 0)
                return result;

            for (int i = 0; i < spans.Count; i++)
            {
                SteelProfile prof = null;

                if (SpanProfiles != null && i < SpanProfiles.Count)
                {
                    var row = SpanProfiles[i];
                    if (row != null && row.Profilnr.HasValue)
                    {
                        if (TryGetProfileByProfilnr(row.Profilnr.Value, out var p))
                            prof = p;
                    }
                }

                if (prof == null)
                    prof = SelectedProfileDesign;

                if (!TryGetElasticShearArea_m2(prof, out double area_m2, out string src))
                {
                    string profName = prof?.Profile ?? prof?.Series ?? "(unnamed section)";
                    if (prof == null)
                        profName = "(no section selected)";

                    throw new InvalidOperationException(
                        "Timoshenko analysis requires an elastic shear area for span " + (i + 1)
                        + " (" + profName + "). The section has no usable "
                        + "Az, Ay or total-area value.");
                }

                result.Add(area_m2);
                // Only a source of exactly "Az" counts as regular; legacy Az aliases, Ay and the
                // 5/6 A estimate are listed in sourceInfo.
                if (!string.Equals(src, "Az", StringComparison.Ordinal))
                    fallbackSources.Add("span " + (i + 1) + ": " + src);
            }

            // Example with a fallback: "Elastic shear-area fallback used for span 2: Ay (catalogue
            // fallback)."
            sourceInfo = fallbackSources.Count == 0
                ? "Elastic shear area: section Az for every span."
                : "Elastic shear-area fallback used for " + string.Join(", ", fallbackSources) + ".";

            return result;
        }

        /// <summary>
        /// Tries sources in a fixed order: catalogue Az, legacy Az names, catalogue Ay, legacy Ay
        /// names, then 5/6 of the gross area, and names the source used.
        /// </summary>
        private static bool TryGetElasticShearArea_m2(SteelProfile profile, out double shearArea_m2, out string source)
        {
            shearArea_m2 = 0.0;
            source = null;
            if (profile == null)
                return false;

            // Preferred catalogue field: Az in units of 10^2 mm^2.
            if (TryReadTimoshenkoAreaFromSection(profile, new[] { "Az10_2_mm2" }, 1e-4, out shearArea_m2))
            {
                source = "Az";
                return true;
            }

            // Explicit legacy aliases.
            if (TryReadTimoshenkoAreaFromSection(profile, new[] { "Avz_mm2", "Az_mm2" }, 1e-6, out shearArea_m2)
                || TryReadTimoshenkoAreaFromSection(profile, new[] { "Avz_m2", "Az_m2" }, 1.0, out shearArea_m2))
            {
                source = "Az (legacy alias)";
                return true;
            }

            // Fallback to Ay when no Az value exists.
            if (TryReadTimoshenkoAreaFromSection(profile, new[] { "Ay10_2_mm2" }, 1e-4, out shearArea_m2))
            {
                source = "Ay (catalogue fallback)";
                return true;
            }

            if (TryReadTimoshenkoAreaFromSection(profile, new[] { "Avy_mm2", "Ay_mm2" }, 1e-6, out shearArea_m2)
                || TryReadTimoshenkoAreaFromSection(profile, new[] { "Avy_m2", "Ay_m2" }, 1.0, out shearArea_m2))
            {
                source = "Ay (legacy fallback)";
                return true;
            }

            // Final approximate fallback when no shear-area field exists.
            // 0.8333333333333334 = 5/6 of the gross area.
            if (TryReadTimoshenkoAreaFromSection(profile, new[] { "Ax10_2_mm2" }, 1e-4, out double grossArea_m2)
                || TryReadTimoshenkoAreaFromSection(profile, new[] { "A_mm2", "Ax_mm2" }, 1e-6, out grossArea_m2)
                || TryReadTimoshenkoAreaFromSection(profile, new[] { "A_m2", "Ax_m2" }, 1.0, out grossArea_m2))
            {
                // Example: a gross area of 53.8 (10^2 mm^2) is 0.00538 m^2, giving a shear area of
                // about 0.004483 m^2.
                shearArea_m2 = 0.8333333333333334 * grossArea_m2;
                source = "5/6 A (approximation)";
                return IsFinitePositive(shearArea_m2);
            }

            shearArea_m2 = 0.0;
            source = null;
            return false;
        }

        /// <summary>
        /// Tries each member name in order as a public instance property, or as a public field when
        /// no non-indexed property exists, ignoring case; the first value that is positive and
        /// finite after scaling by the unit factor wins.
        /// </summary>
        private static bool TryReadTimoshenkoAreaFromSection(
            SteelProfile profile,
            IEnumerable<string> memberNames,
            double unitFactorTo_m2,
            out double area_m2)
        {
            area_m2 = 0.0;
            if (profile == null || memberNames == null || !IsFinitePositive(unitFactorTo_m2))
                return false;

            Type profileType = profile.GetType();

            foreach (string rawName in memberNames)
            {
                if (string.IsNullOrWhiteSpace(rawName))
                    continue;

                object rawValue = null;

                PropertyInfo prop = profileType.GetProperty(
                    rawName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);

                // Indexed properties cannot be read without arguments, so a field of the same name
                // is looked for instead.
                if (prop != null && prop.GetIndexParameters().Length == 0)
                {
                    try { rawValue = prop.GetValue(profile, null); }
                    catch { rawValue = null; }
                }
                else
                {
                    FieldInfo field = profileType.GetField(
                        rawName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);

                    if (field != null)
                    {
                        try { rawValue = field.GetValue(profile); }
                        catch { rawValue = null; }
                    }
                }

                // Zero, negative, NaN or non-numeric values do not stop the search; the next name
                // is tried.
                if (!TryConvertTimoshenkoPositiveDouble(rawValue, out double value))
                    continue;

                double candidate_m2 = value * unitFactorTo_m2;
                if (!IsFinitePositive(candidate_m2))
                    continue;

                area_m2 = candidate_m2;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts with the invariant culture, so the string "12.5" gives 12.5; null,
        /// unconvertible, zero, negative or non-finite values give false.
        /// </summary>
        private static bool TryConvertTimoshenkoPositiveDouble(object raw, out double value)
        {
            value = 0.0;
            if (raw == null)
                return false;

            try
            {
                value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            return IsFinitePositive(value);
        }

        /// <summary>
        /// Same midpoint-to-span mapping as BuildElementI_m4, but an invalid area throws with the
        /// 1-based element number instead of being clamped.
        /// </summary>
        private static double[] BuildElementShearArea_m2(double[] nodeX, IList<double> spans, IList<double> spanShearAreas_m2)
        {
            int n = (nodeX != null) ? (nodeX.Length - 1) : 0;
            var Aelem = new double[Math.Max(0, n)];

            if (n <= 0 || spans == null || spans.Count == 0)
                return Aelem;

            if (spanShearAreas_m2 == null || spanShearAreas_m2.Count == 0)
                return Aelem;

            var span_end = new double[spans.Count];

            double acc = 0.0;
            for (int i = 0; i < spans.Count; i++)
            {
                acc += spans[i];
                span_end[i] = acc;
            }

            for (int e = 0; e < n; e++)
            {
                double xm = 0.5 * (nodeX[e] + nodeX[e + 1]);

                int span_idx = 0;
                while (span_idx < span_end.Length && xm > span_end[span_idx] + 1e-12)
                    span_idx++;

                if (span_idx < 0) span_idx = 0;
                if (span_idx >= spanShearAreas_m2.Count) span_idx = spanShearAreas_m2.Count - 1;

                double A = spanShearAreas_m2[span_idx];
                if (!IsFinitePositive(A))
                    throw new InvalidOperationException("Invalid elastic shear area for finite element " + (e + 1) + ".");

                Aelem[e] = A;
            }

            return Aelem;
        }

        /// <summary>
        /// Reference span length in metres of the governing SLS check, or DesignSpan_m when there
        /// is none; these four values are set in UpdateDesignSummaryBox and announced through
        /// Raise.
        /// </summary>
        public double DesignSpanRef_m { get; set; }
        public double DesignSls_GovDelta_mm { get; set; }
        public double DesignSls_Gov_LoverDelta { get; set; }
        public double DesignSls_GovLimit { get; set; }

        private void UpdateDesignSummaryBox()
        {
            // Nothing is refreshed while a project snapshot is being applied.
            if (_isApplyingProjectSnapshot)
                return;

            // Existing governing values for the second row
            var info = DesignMomentSourceInfo ?? string.Empty;

            string mSrc = info;
            string vSrc = info;

            // If there are multiple ULS/ALS cases, we prefer to show the *envelope governing* cases
            // (M gov and V gov) so the UI does not look inconsistent with "ENV ..." in the Load
            // combination summary box.
            try
            {
                // Envelope tags are extracted only when the source text names the envelope and
                // both governing tags; otherwise both rows show the raw source text.
                if (info.IndexOf("envelope", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    info.IndexOf("M gov", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    info.IndexOf("V gov", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // For source text containing "M gov = ULS2; V gov = ALS1", the moment row
                    // becomes "ULS/ALS env.: ULS2" and the shear row "ULS/ALS env.: ALS1".
                    string mTag = ExtractAfterEquals("M gov");
                    string vTag = ExtractAfterEquals("V gov");

                    if (!string.IsNullOrWhiteSpace(mTag)) mSrc = "ULS/ALS env.: " + mTag;
                    if (!string.IsNullOrWhiteSpace(vTag)) vSrc = "ULS/ALS env.: " + vTag;
                }
            }
            catch
            {
                mSrc = info;
                vSrc = info;
            }

            DesignMEd_Source = mSrc ?? string.Empty;
            DesignVEd_Source = vSrc ?? string.Empty;


            // SLS governing check (min L/δ across spans)
            SpanSlsCheck gov = null;
            if (DesignSpanChecks != null && DesignSpanChecks.Count > 0)
            {
                // The governing SLS span has the lowest L/δ among spans with positive length: with
                // 410 and 280, the 280 span governs; on a tie the first in list order is kept.
                gov = DesignSpanChecks
                    .Where(r => r != null && r.L_m > 0.0)
                    .OrderBy(r => r.L_over_Delta)
                    .FirstOrDefault();
            }

            // Local function over the captured source text; it reads from the first '=' after the
            // token up to the next ';' or the end, trimmed, and gives null when either is missing
            // or the text is blank.
            string ExtractAfterEquals(string token)
            {
                int i = info.IndexOf(token, StringComparison.OrdinalIgnoreCase);
                if (i < 0)
                    return null;

                int eq = info.IndexOf('=', i);
                if (eq < 0)
                    return null;

                int start = eq + 1;
                while (start < info.Length && char.IsWhiteSpace(info[start]))
                    start++;

                int end = info.IndexOf(';', start);
                if (end < 0)
                    end = info.Length;

                string s = info.Substring(start, end - start).Trim();
                if (!string.IsNullOrWhiteSpace(s))
                    return s;

                return null;
            }

            if (gov != null)
            {
                DesignSpanRef_m = gov.L_m;
                DesignSls_GovDelta_mm = gov.Delta_mm;
                DesignSls_Gov_LoverDelta = gov.L_over_Delta;
                DesignSls_GovLimit = gov.Limit;

                DesignSls_Source = string.Format(
                    CultureInfo.CurrentCulture,
                    "SLS gov.: span {0}, {1}",
                    gov.SpanIndex,
                    gov.Combination ?? "(n/a)");
            }
            else
            {
                // Fallback: use the single-span design values if available.
                DesignSpanRef_m = DesignSpan_m;
                // Without span checks, δ comes from the single-span design value (0 when absent),
                // L/δ is 0, and the limit is the configured L/δ limit or 250 when that is not
                // positive.
                DesignSls_GovDelta_mm = DesignDelta_mm.HasValue ? DesignDelta_mm.Value : 0.0;
                DesignSls_Gov_LoverDelta = 0.0;
                DesignSls_GovLimit = (SlsLimit_L_over_delta > 0.0) ? SlsLimit_L_over_delta : 250.0;
                DesignSls_Source = "SLS gov.: (n/a)";
            }

            // Bound controls refresh only after these notifications, so each property written
            // above is announced here.
            Raise(nameof(DesignSpanRef_m));
            Raise(nameof(DesignMEd_Source));
            Raise(nameof(DesignVEd_Source));
            Raise(nameof(DesignSls_Source));
            Raise(nameof(DesignSls_GovDelta_mm));
            Raise(nameof(DesignSls_Gov_LoverDelta));
            Raise(nameof(DesignSls_GovLimit));
        }
    }
}
