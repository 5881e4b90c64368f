/*
 * Builds the WPF tables for a beam report's input and result sections: material, span sections,
 * design basis, load cases, point and distributed loads, floor-layout objects, combinations,
 * advanced span inputs and the per-span ULS check table. Each builder follows the same pattern:
 * fix column widths, add one header row, then add one row per input item. A null row sequence is
 * treated as empty. The builders share the private helpers here for cell text. FormatReportNumber
 * turns missing, NaN or infinite values into "-" or "∞" signs. Ellipsis, the combination-name
 * wrappers, PrettyLimitState and NormalizeTextPrecision shorten or clean labels.
 * IsAnalysisOnlyUlsReportRow, IsSlsCombinationNameForUlsReport and NormalizeResultText decide how
 * each ULS row is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

using WpfFlowDocument = System.Windows.Documents.FlowDocument;
using WpfTable = System.Windows.Documents.Table;

namespace FemBeam.Reporting
{
    public static partial class ReportExporter
    {

        // -------------------------
        // BUILDERS
        // -------------------------
        private static WpfTable MakeUlsPerSpanTable(
            IEnumerable<UlsPerSpanRow> rows,
            WpfFlowDocument doc,
            CombinationNameStyle style)
        {
            // Zero cell spacing and a small font keep 13 columns within the page width.
            var tbl = new WpfTable
            {
                CellSpacing = 0,
                FontSize = 9.6
            };

            // Column widths must stay in the same order as the 13 header labels below; adding or
            // removing a column means changing both lists together.
            tbl.Columns.Add(new TableColumn { Width = new GridLength(28) });  // Sp
            tbl.Columns.Add(new TableColumn { Width = new GridLength(58) });  // Profile
            tbl.Columns.Add(new TableColumn { Width = new GridLength(90) });  // Comb

            tbl.Columns.Add(new TableColumn { Width = new GridLength(48) });  // MEd
            tbl.Columns.Add(new TableColumn { Width = new GridLength(48) });  // MRd
            tbl.Columns.Add(new TableColumn { Width = new GridLength(50) });  // Mb,Rd

            tbl.Columns.Add(new TableColumn { Width = new GridLength(36) });  // ηM
            tbl.Columns.Add(new TableColumn { Width = new GridLength(36) });  // ηLT

            tbl.Columns.Add(new TableColumn { Width = new GridLength(46) });  // VEd
            tbl.Columns.Add(new TableColumn { Width = new GridLength(46) });  // VRd
            tbl.Columns.Add(new TableColumn { Width = new GridLength(36) });  // ηV

            tbl.Columns.Add(new TableColumn { Width = new GridLength(46) });  // ηmax
            tbl.Columns.Add(new TableColumn { Width = new GridLength(50) });  // Result

            tbl.RowGroups.Add(new TableRowGroup());

            AddHeader(tbl, new[]
            {
        "Sp","Profile","Comb","MEd","MRd","Mb,Rd","ηM","ηLT","VEd","VRd","ηV","ηmax","Result"
    });

            foreach (var r in rows ?? Enumerable.Empty<UlsPerSpanRow>())
            {
                // This test runs before the SLS filter, so an analysis-only row is still listed
                // even when its combination name looks like an SLS one.
                if (IsAnalysisOnlyUlsReportRow(r))
                {
                    AddRow(tbl, new[]
                    {
                        r.SpanIndex.ToString(CultureInfo.InvariantCulture),
                        Ellipsis(r.ProfileName, 12) ?? string.Empty,
                        FormatCombinationName(r.CombinationName, style) ?? string.Empty,
                        FormatReportNumber(r.MEd_kNm, "0.0"),
                        "-",
                        "-",
                        "-",
                        "-",
                        FormatReportNumber(r.VEd_kN, "0.0"),
                        "-",
                        "-",
                        "-",
                        "Not checked"
                    });
                    continue;
                }


                // Catches combinations whose names start with "SLS" or "Service", or contain words
                // such as "quasi", "frequent" or "characteristic".
                if (IsSlsCombinationNameForUlsReport(r?.CombinationName)
    && !IsAnalysisOnlyUlsReportRow(r))
                {
                    // SLS horen niet in een ULS section-design rapport.
                    continue;
                }

                // Spans that are not steel-design spans keep their demand values but get no
                // capacities, ratios or verdict.
                if (r != null && !r.IsSteelDesignSpan)
                {
                    AddRow(tbl, new[]
                    {
                        r.SpanIndex.ToString(CultureInfo.InvariantCulture),
                        Ellipsis(r.ProfileName, 12) ?? string.Empty,
                        FormatCombinationName(r.CombinationName, style) ?? string.Empty,
                        FormatReportNumber(r.MEd_kNm, "0.0"),
                        "-",
                        "-",
                        "-",
                        "-",
                        FormatReportNumber(r.VEd_kN, "0.0"),
                        "-",
                        "-",
                        "-",
                        string.IsNullOrWhiteSpace(r?.DesignStatusText) ? "Not checked" : "Not checked"
                    });
                    continue;
                }

                // The small tolerance lets rounding noise pass; for example, an EtaMax of
                // 1.0000000005 still counts as a pass. When IsValid rejects EtaMax, the ratio
                // alone is treated as a pass.
                bool passByEta = (IsValid(r.EtaMax) ? r.EtaMax <= 1.000000001 : true);
                // An explicit OK/PASS or NOT OK/FAIL text in r.Result overrides passByEta; any
                // other text, or a blank one, falls back to the eta verdict. In every case the
                // cell shows only "OK" or "NOT OK".
                string result = NormalizeResultText(r.Result, passByEta);
                // ok repeats the same normalisation, so it always agrees with the text written
                // into the Result cell.
                bool ok = IsOkResult(result, passByEta);

                string prof = Ellipsis(r.ProfileName, 12);
                string comb = FormatCombinationName(r.CombinationName, style);

                // Full design row. The ok flag is passed to AddRow together with the cells.
                AddRow(tbl, new[]
                {
            r.SpanIndex.ToString(CultureInfo.InvariantCulture),
            prof ?? "",
            comb ?? "",
            FormatReportNumber(r.MEd_kNm, "0.0"),
            FormatReportNumber(r.MRd_kNm, "0.0"),
            FormatReportNumber(r.MbRd_kNm, "0.0"),
            FormatReportNumber(r.EtaM, "0.00"),
            FormatReportNumber(r.EtaLT, "0.00"),

            FormatReportNumber(r.VEd_kN, "0.0"),
            FormatReportNumber(r.VRd_kN, "0.0"),
            FormatReportNumber(r.EtaV, "0.00"),

            FormatReportNumber(r.EtaMax, "0.00"),
            result
        }, 12, ok);

            }

            return tbl;
        }


        /// <summary>
        /// Cuts s to at most max characters, with "…" as the last one. For example, with max 12 a
        /// 17-character profile name becomes its first 11 characters plus "…". With max of 3 or
        /// less, it truncates with no ellipsis. Null or empty input is returned unchanged.
        /// </summary>
        private static string Ellipsis(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (max <= 3) return s.Substring(0, Math.Min(max, s.Length));
            return s.Length <= max ? s : (s.Substring(0, max - 1) + "…");
        }

        /// <summary>
        /// Thin wrappers that pass combination names to ReportCombinationNameHelper, so every table
        /// formats names the same way.
        /// </summary>
        private static string NormalizeCombinationName(string s)
            => ReportCombinationNameHelper.Normalize(s);

        /// <summary>
        /// Only s is passed on; the result depends solely on ReportCombinationNameHelper.ToShort.
        /// </summary>
        private static string ShortCombinationLabel(string s, int max)
            => ReportCombinationNameHelper.ToShort(s);

        private static string FormatCombinationName(string s, CombinationNameStyle style)
            => ReportCombinationNameHelper.Format(s, style);

        /// <summary>
        /// Joins the trimmed profile, shape type, series and Profilnr with "  |  ". A shape or
        /// series is left out when it matches an earlier part, ignoring case. For example, profile
        /// "HEA200", shape "hea200", series "HEA" and Profilnr 12 give "HEA200  |  HEA  |  Profilnr
        /// 12". A null row gives an empty caption.
        /// </summary>
        private static string BuildCustomSectionPreviewCaption(SectionPreviewReportRow row)
        {
            if (row == null)
                return "";

            string profile = (row.Profile ?? "").Trim();
            string shape = (row.ShapeType ?? "").Trim();
            string series = (row.Series ?? "").Trim();

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(profile)) parts.Add(profile);
            if (!string.IsNullOrWhiteSpace(shape) && !string.Equals(shape, profile, StringComparison.OrdinalIgnoreCase)) parts.Add(shape);
            if (!string.IsNullOrWhiteSpace(series)
                && !string.Equals(series, profile, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(series, shape, StringComparison.OrdinalIgnoreCase))
                parts.Add(series);
            if (row.Profilnr.HasValue) parts.Add("Profilnr " + row.Profilnr.Value.ToString(CultureInfo.InvariantCulture));

            return string.Join("  |  ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// Replaces underscores with spaces and shortens three SLS names. For example,
        /// "SLS_QuasiPermanent" becomes "SLS quasi-perm.", while "ULS_STR" only becomes "ULS STR".
        /// Null or blank input gives "".
        /// </summary>
        private static string PrettyLimitState(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return "";

            string pretty = s.Replace("_", " ").Trim();

            if (string.Equals(pretty, "SLS QuasiPermanent", StringComparison.OrdinalIgnoreCase))
                return "SLS quasi-perm.";
            if (string.Equals(pretty, "SLS Characteristic", StringComparison.OrdinalIgnoreCase))
                return "SLS char.";
            if (string.Equals(pretty, "SLS Frequent", StringComparison.OrdinalIgnoreCase))
                return "SLS freq.";

            return pretty;
        }

        /// <summary>
        /// Rounds every number written with three or more decimals to at most maxDecimals decimals,
        /// dropping trailing zeros. With maxDecimals 2, "1.35*G + 1.5000*Q" becomes "1.35*G +
        /// 1.5*Q", because 1.35 has only two decimals and is not matched.
        /// </summary>
        private static string NormalizeTextPrecision(string text, int maxDecimals)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text ?? "";

            if (maxDecimals < 0)
                maxDecimals = 0;

            // A negative maxDecimals has already been clamped to 0, which gives the integer format
            // "0". Otherwise "#" placeholders drop trailing zeros; for example, 2 gives "0.##".
            string fmt = maxDecimals == 0 ? "0" : "0." + new string('#', maxDecimals);

            // The lookbehind stops a match from starting right after a letter, digit or
            // underscore. This keeps digits inside names like "G1.2345" unchanged, and stops a
            // match from starting partway through a longer number.
            return System.Text.RegularExpressions.Regex.Replace(
                text,
                @"(?<![A-Za-z0-9_])[-+]?\d+\.\d{3,}",
                m =>
                {
                    double v;
                    // Parsing and formatting both use the invariant culture, so the '.' separator
                    // found by the regex is read and written the same way. A match that fails to
                    // parse is left as it was.
                    return double.TryParse(
                        m.Value,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out v)
                        ? v.ToString(fmt, CultureInfo.InvariantCulture)
                        : m.Value;
                });
        }
        /// <summary>
        /// Maps NaN to "-" and ±infinity to "∞"/"-∞", so table cells never show culture-specific
        /// NaN or infinity text. All other values use fmt with the invariant culture.
        /// </summary>
        private static string FormatReportNumber(double value, string fmt)
        {
            if (double.IsNaN(value))
                return "-";
            if (double.IsPositiveInfinity(value))
                return "∞";
            if (double.IsNegativeInfinity(value))
                return "-∞";

            return value.ToString(fmt, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing value shows as "-", the same as NaN.
        /// </summary>
        private static string FormatReportNumber(double? value, string fmt)
        {
            if (!value.HasValue)
                return "-";

            return FormatReportNumber(value.Value, fmt);
        }


        /// <summary>
        /// Flags serviceability combinations by name, ignoring case: either a leading "SLS" or
        /// "Service", or "serviceability", "quasi", "frequent" or "characteristic" anywhere in the
        /// name. For example, "ULS quasi" also matches. A blank name never matches.
        /// </summary>
        private static bool IsSlsCombinationNameForUlsReport(string combinationName)
        {
            if (string.IsNullOrWhiteSpace(combinationName))
                return false;

            string c = combinationName.Trim();

            return c.StartsWith("SLS", StringComparison.OrdinalIgnoreCase)
                || c.StartsWith("Service", StringComparison.OrdinalIgnoreCase)
                || c.IndexOf("serviceability", StringComparison.OrdinalIgnoreCase) >= 0
                || c.IndexOf("quasi", StringComparison.OrdinalIgnoreCase) >= 0
                || c.IndexOf("frequent", StringComparison.OrdinalIgnoreCase) >= 0
                || c.IndexOf("characteristic", StringComparison.OrdinalIgnoreCase) >= 0;
        }


        /// <summary>
        /// A row counts as analysis-only in two cases. Either its result text says "not checked" or
        /// "analysis only", or it reports a pass or nothing while having a nonzero demand and no
        /// positive capacity or ratio. A null row never counts.
        /// </summary>
        private static bool IsAnalysisOnlyUlsReportRow(UlsPerSpanRow r)
        {
            if (r == null)
                return false;

            // Underscores and hyphens become spaces and runs of spaces collapse to one, so
            // "Not_Checked", "not-checked" and "not  checked" all match the phrase test.
            string result = (r.Result ?? string.Empty).Trim().Replace("_", " ").Replace("-", " ").Trim();
            while (result.Contains("  "))
                result = result.Replace("  ", " ");

            bool notChecked =
                result.IndexOf("not checked", StringComparison.OrdinalIgnoreCase) >= 0
                || result.IndexOf("analysis only", StringComparison.OrdinalIgnoreCase) >= 0;

            bool okOrBlank =
                string.Equals(result, "OK", StringComparison.OrdinalIgnoreCase)
                || string.Equals(result, "PASS", StringComparison.OrdinalIgnoreCase)
                || string.Equals(result, "PASSED", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(result);

            // 1e-9 treats tiny floating-point residues as zero demand.
            bool hasDemand =
                Math.Abs(r.MEd_kNm) > 1e-9
                || Math.Abs(r.VEd_kN) > 1e-9;

            // Every capacity must be missing, invalid or not positive. A single positive MRd, MbRd
            // or VRd means the row was really designed.
            bool noDesignCapacity =
                !IsPositiveReportValue(r.MRd_kNm)
                && !IsPositiveReportValue(r.MbRd_kNm)
                && !IsPositiveReportValue(r.VRd_kN);

            bool noRatios =
                !IsPositiveReportValue(r.EtaM)
                && !IsPositiveReportValue(r.EtaLT)
                && !IsPositiveReportValue(r.EtaV)
                && !IsPositiveReportValue(r.EtaMax);

            // Example: result blank, MEd 12.5, VEd 0, and every capacity and ratio 0 or null. That
            // gives okOrBlank, hasDemand, noDesignCapacity and noRatios all true, so the row is
            // reported as not checked.
            return notChecked
                || (okOrBlank && hasDemand && noDesignCapacity && noRatios);
        }

        /// <summary>
        /// Positive means valid and above 1e-9, so zero, negatives and invalid values all count as
        /// absent.
        /// </summary>
        private static bool IsPositiveReportValue(double value)
        {
            return IsValid(value) && value > 1e-9;
        }

        /// <summary>
        /// Null counts as not positive.
        /// </summary>
        private static bool IsPositiveReportValue(double? value)
        {
            return value.HasValue && IsPositiveReportValue(value.Value);
        }

        /// <summary>
        /// Maps free-form result text to exactly "OK" or "NOT OK". For example, "passed" gives
        /// "OK", and "Not-Ok" and "not_ok" both give "NOT OK". Text that matches neither set, and
        /// blank text, use the passByEta verdict.
        /// </summary>
        private static string NormalizeResultText(string result, bool passByEta)
        {
            string raw = (result ?? "").Trim();
            if (raw.Length > 0)
            {
                // Same separator cleanup as in IsAnalysisOnlyUlsReportRow, so spelling variants
                // compare equal.
                string key = raw.Replace("_", " ").Replace("-", " ").Trim();
                while (key.Contains("  "))
                    key = key.Replace("  ", " ");

                if (string.Equals(key, "OK", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "PASS", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "PASSED", StringComparison.OrdinalIgnoreCase))
                    return "OK";

                if (string.Equals(key, "NOT OK", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "NOTOK", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "FAIL", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "FAILED", StringComparison.OrdinalIgnoreCase))
                    return "NOT OK";
            }

            return passByEta ? "OK" : "NOT OK";
        }

        /// <summary>
        /// Runs the same normalisation as the Result cell, so the flag and the displayed text
        /// cannot disagree.
        /// </summary>
        private static bool IsOkResult(string result, bool passByEta)
        {
            return string.Equals(NormalizeResultText(result, passByEta), "OK", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two-column property table for one material. Each missing value shows as "n/a". A null
        /// material gives a single "Material / n/a" row after the header.
        /// </summary>
        private static WpfTable MakeMaterialTable(MaterialRow m)
        {
            WpfTable t = NewTable(new double[] { 140, 160 });
            AddHeader(t, new string[] { "Property", "Value" });

            if (m == null)
            {
                AddRow(t, new string[] { "Material", "n/a" });
                return t;
            }

            AddRow(t, new string[] { "Name", m.Name ?? "n/a" });
            AddRow(t, new string[] { "Grade", m.Grade ?? "n/a" });
            // Moduli and fy are shown as whole numbers, while ν and the γM factors keep up to two
            // decimals with trailing zeros dropped; for example, 0.30 shows as "0.3".
            AddRow(t, new string[] { "E [MPa]", m.E_MPa.HasValue ? m.E_MPa.Value.ToString("0", CultureInfo.InvariantCulture) : "n/a" });
            AddRow(t, new string[] { "G [MPa]", m.G_MPa.HasValue ? m.G_MPa.Value.ToString("0", CultureInfo.InvariantCulture) : "n/a" });
            AddRow(t, new string[] { "ν [-]", m.Nu.HasValue ? m.Nu.Value.ToString("0.##", CultureInfo.InvariantCulture) : "n/a" });
            AddRow(t, new string[] { "fy [MPa]", m.Fy_MPa.HasValue ? m.Fy_MPa.Value.ToString("0", CultureInfo.InvariantCulture) : "n/a" });
            AddRow(t, new string[] { "γM0", m.GammaM0.HasValue ? m.GammaM0.Value.ToString("0.##", CultureInfo.InvariantCulture) : "n/a" });
            AddRow(t, new string[] { "γM1", m.GammaM1.HasValue ? m.GammaM1.Value.ToString("0.##", CultureInfo.InvariantCulture) : "n/a" });
            AddRow(t, new string[] { "γM2", m.GammaM2.HasValue ? m.GammaM2.Value.ToString("0.##", CultureInfo.InvariantCulture) : "n/a" });

            return t;
        }

        /// <summary>
        /// One row per span section. The class-audit column always holds the fixed text "see Ch. 9"
        /// instead of a per-row value.
        /// </summary>
        private static WpfTable MakeSpanSectionsTable(IEnumerable<SpanSectionRow> rows)
        {
            WpfTable tbl = NewTable(new[] { 36.0, 92, 34, 34, 72, 72, 92, 84, 40, 96 });
            tbl.FontSize = 10;
            AddHeader(tbl, new[] { "Span", "Profile", "Class audit", "Crv", "MRd [kNm]", "VRd [kN]", "Iy [mm⁴]", "Wy [mm³]", "LTB", "Family" });

            foreach (SpanSectionRow r in rows ?? Enumerable.Empty<SpanSectionRow>())
            {
                AddRow(tbl, new[]
                {
                    r.Span.ToString(CultureInfo.InvariantCulture),
                    r.Profile ?? "",
                    "see Ch. 9",
                    r.Curve ?? "",
                    F(r.MRd_kNm, "0.##"),
                    F(r.VRd_kN, "0.##"),
                    F(r.Iy_mm4, "0"),
                    F(r.Wy_mm3, "0"),
                    r.RequiresLTB ? "YES" : "NO",
                    r.ShapeFamily ?? ""
                });
            }
            return tbl;
        }

        /// <summary>
        /// Generic name/value table. A blank firstHeader falls back to "Property". Null entries
        /// give empty cells, and an empty or null sequence gives a single "n/a" row.
        /// </summary>
        private static WpfTable MakeSectionKeyValueTable(IEnumerable<SectionKeyValueRow> rows, string firstHeader)
        {
            WpfTable tbl = NewTable(new[] { 220.0, 160.0 });
            tbl.FontSize = 10;
            AddHeader(tbl, new[] { string.IsNullOrWhiteSpace(firstHeader) ? "Property" : firstHeader, "Value" });

            // Tracks whether the loop ran at all, so an empty table still gets a visible
            // placeholder row.
            bool any = false;
            foreach (SectionKeyValueRow r in rows ?? Enumerable.Empty<SectionKeyValueRow>())
            {
                any = true;
                AddRow(tbl, new[] { r == null ? "" : r.Name ?? "", r == null ? "" : r.Value ?? "" });
            }

            if (!any)
                AddRow(tbl, new[] { "n/a", "" });

            return tbl;
        }

        /// <summary>
        /// Two-column item/value list. A null entry in rows becomes a row of two empty cells.
        /// </summary>
        private static WpfTable MakeDesignBasisTable(IEnumerable<DesignBasisReportRow> rows)
        {
            WpfTable tbl = NewTable(new[] { 170.0, 330.0 });
            tbl.FontSize = 10;
            AddHeader(tbl, new[] { "Item", "Value" });

            foreach (DesignBasisReportRow r in rows ?? Enumerable.Empty<DesignBasisReportRow>())
            {
                AddRow(tbl, new[]
                {
                    r == null ? string.Empty : r.Item ?? string.Empty,
                    r == null ? string.Empty : r.Value ?? string.Empty
                });
            }

            return tbl;
        }

        /// <summary>
        /// One row per load case. Primary cases show "YES" and the rest show an empty cell. ψ
        /// factors use one fixed decimal, and the γ factors show up to two decimals.
        /// </summary>
        private static WpfTable MakeLoadCasesTable(IEnumerable<LoadCaseRow> rows)
        {
            WpfTable tbl = NewTable(new[] { 44.0, 220, 38, 52, 34, 34, 34, 72, 66, 48 });
            tbl.FontSize = 10;
            AddHeader(tbl, new[] { "Key", "Name", "Type", "Primary", "ψ0", "ψ1", "ψ2", "γULS(unfav)", "γULS(fav)", "γSLS" });

            foreach (LoadCaseRow r in rows ?? Enumerable.Empty<LoadCaseRow>())
            {
                AddRow(tbl, new[]
                {
                    r.Key ?? "",
                    r.Name ?? "",
                    r.Type ?? "",
                    r.Primary ? "YES" : "",
                    r.Psi0.ToString("0.0", CultureInfo.InvariantCulture),
                    r.Psi1.ToString("0.0", CultureInfo.InvariantCulture),
                    r.Psi2.ToString("0.0", CultureInfo.InvariantCulture),
                    r.GammaUlsUnfav.ToString("0.##", CultureInfo.InvariantCulture),
                    r.GammaUlsFav.ToString("0.##", CultureInfo.InvariantCulture),
                    r.GammaSls.ToString("0.##", CultureInfo.InvariantCulture)
                });
            }
            return tbl;
        }

        /// <summary>
        /// Point loads: the Span column shows r.Beam, x keeps up to two decimals, and P always
        /// shows one decimal.
        /// </summary>
        private static WpfTable MakePointLoadsTable(IEnumerable<PointLoadRow> rows)
        {
            WpfTable tbl = NewTable(new[] { 70.0, 50, 70, 80, 60 });
            AddHeader(tbl, new[] { "Case", "Span", "x [m]", "P [kN]", "Type" });

            foreach (PointLoadRow r in rows ?? Enumerable.Empty<PointLoadRow>())
            {
                AddRow(tbl, new[]
                {
                    r.CaseKey ?? "",
                    r.Beam.ToString(CultureInfo.InvariantCulture),
                    r.X.ToString("0.##", CultureInfo.InvariantCulture),
                    r.PkN.ToString("0.0", CultureInfo.InvariantCulture),
                    r.Type ?? ""
                });
            }
            return tbl;
        }

        /// <summary>
        /// Distributed loads with start and end positions and intensities. Positions show up to two
        /// decimals, and intensities always show one decimal.
        /// </summary>
        private static WpfTable MakeDistLoadsTable(IEnumerable<DistLoadRow> rows)
        {
            WpfTable tbl = NewTable(new[] { 70.0, 50, 70, 70, 80, 80, 60 });
            AddHeader(tbl, new[] { "Case", "Span", "x₁ [m]", "x₂ [m]", "q₁ [kN/m]", "q₂ [kN/m]", "Type" });

            foreach (DistLoadRow r in rows ?? Enumerable.Empty<DistLoadRow>())
            {
                AddRow(tbl, new[]
                {
                    r.CaseKey ?? "",
                    r.Beam.ToString(CultureInfo.InvariantCulture),
                    r.XStart.ToString("0.##", CultureInfo.InvariantCulture),
                    r.XEnd.ToString("0.##", CultureInfo.InvariantCulture),
                    r.QStart.ToString("0.0", CultureInfo.InvariantCulture),
                    r.QEnd.ToString("0.0", CultureInfo.InvariantCulture),
                    r.Type ?? ""
                });
            }
            return tbl;
        }

        /// <summary>
        /// Floor slab table. Share and load intensities go through FormatReportNumber, so NaN
        /// values show as "-" instead of numbers.
        /// </summary>
        private static WpfTable MakeFloorLayoutSlabsTable(IEnumerable<FloorLayoutSlabReportRow> rows, WpfFlowDocument doc)
        {
            WpfTable tbl = NewTable(new[] { 28.0, 42, 86, 86, 86, 42, 40, 40, 40, 150 });
            tbl.FontSize = 9.4;
            AddHeader(tbl, new[] { "No", "Side", "Load set", "Floor type", "Transfer", "Share", "Gk", "Qk", "Sk", "Outline [m]" });

            foreach (FloorLayoutSlabReportRow r in rows ?? Enumerable.Empty<FloorLayoutSlabReportRow>())
            {
                AddRow(tbl, new[]
                {
                    r.ItemNo.ToString(CultureInfo.InvariantCulture),
                    r.Side ?? "",
                    r.LoadSet ?? "",
                    r.FloorType ?? "",
                    r.TransferMode ?? "",
                    FormatReportNumber(r.ShareToMain, "0.##"),
                    FormatReportNumber(r.Gk_kNpm2, "0.###"),
                    FormatReportNumber(r.Qk_kNpm2, "0.###"),
                    FormatReportNumber(r.Sk_kNpm2, "0.###"),
                    r.Outline ?? ""
                });
            }

            return tbl;
        }

        /// <summary>
        /// Transverse beams on the main beam: position, length and reaction share, with NaN shown
        /// as "-".
        /// </summary>
        private static WpfTable MakeFloorTransverseBeamsTable(IEnumerable<FloorTransverseBeamReportRow> rows)
        {
            WpfTable tbl = NewTable(new[] { 28.0, 48, 90, 90, 110 });
            tbl.FontSize = 9.6;
            AddHeader(tbl, new[] { "No", "Side", "x on main [m]", "Length [m]", "Reaction share" });

            foreach (FloorTransverseBeamReportRow r in rows ?? Enumerable.Empty<FloorTransverseBeamReportRow>())
            {
                AddRow(tbl, new[]
                {
                    r.ItemNo.ToString(CultureInfo.InvariantCulture),
                    r.Side ?? "",
                    FormatReportNumber(r.XOnMain_m, "0.###"),
                    FormatReportNumber(r.Length_m, "0.###"),
                    FormatReportNumber(r.ReactionShareToMain, "0.##")
                });
            }

            return tbl;
        }

        /// <summary>
        /// Floor point-load objects. A blank or whitespace-only name is shown as an empty cell.
        /// </summary>
        private static WpfTable MakeFloorPointLoadObjectsTable(IEnumerable<FloorPointLoadReportRow> rows, WpfFlowDocument doc)
        {
            WpfTable tbl = NewTable(new[] { 28.0, 62, 44, 82, 82, 42, 42, 42, 42, 42, 46 });
            tbl.FontSize = 9.2;
            AddHeader(tbl, new[] { "No", "Name", "Side", "Load set", "Floor type", "x", "y", "Gk", "Qk", "Sk", "DF" });

            foreach (FloorPointLoadReportRow r in rows ?? Enumerable.Empty<FloorPointLoadReportRow>())
            {
                AddRow(tbl, new[]
                {
                    r.ItemNo.ToString(CultureInfo.InvariantCulture),
                    string.IsNullOrWhiteSpace(r.Name) ? "" : r.Name,
                    r.Side ?? "",
                    r.LoadSet ?? "",
                    r.FloorType ?? "",
                    FormatReportNumber(r.X_m, "0.###"),
                    FormatReportNumber(r.Y_m, "0.###"),
                    FormatReportNumber(r.Gk_kN, "0.###"),
                    FormatReportNumber(r.Qk_kN, "0.###"),
                    FormatReportNumber(r.Sk_kN, "0.###"),
                    FormatReportNumber(r.DistributionFactor, "0.##")
                });
            }

            return tbl;
        }

        /// <summary>
        /// Floor line-load objects. Start and end points and loads are already text on the row and
        /// are copied unchanged; only the distribution factor is formatted here.
        /// </summary>
        private static WpfTable MakeFloorLineLoadObjectsTable(IEnumerable<FloorLineLoadReportRow> rows, WpfFlowDocument doc)
        {
            WpfTable tbl = NewTable(new[] { 26.0, 50, 40, 60, 60, 70, 70, 100, 100, 36 });
            tbl.FontSize = 9.0;
            AddHeader(tbl, new[] { "No", "Name", "Side", "Load set", "Floor type", "Start [m]", "End [m]", "Start load [kN]", "End load [kN]", "DF" });

            foreach (FloorLineLoadReportRow r in rows ?? Enumerable.Empty<FloorLineLoadReportRow>())
            {
                AddRow(tbl, new[]
                {
                    r.ItemNo.ToString(CultureInfo.InvariantCulture),
                    string.IsNullOrWhiteSpace(r.Name) ? "" : r.Name,
                    r.Side ?? "",
                    r.LoadSet ?? "",
                    r.FloorType ?? "",
                    r.StartPoint ?? "",
                    r.EndPoint ?? "",
                    r.StartLoad ?? "",
                    r.EndLoad ?? "",
                    FormatReportNumber(r.DistributionFactor, "0.##")
                });
            }

            return tbl;
        }

        /// <summary>
        /// Floor area-load objects. The plane definition and outline are copied as text, with the
        /// smallest font of these tables.
        /// </summary>
        private static WpfTable MakeFloorAreaLoadObjectsTable(IEnumerable<FloorAreaLoadReportRow> rows, WpfFlowDocument doc)
        {
            WpfTable tbl = NewTable(new[] { 28.0, 62, 44, 72, 72, 54, 40, 150, 120 });
            tbl.FontSize = 8.9;
            AddHeader(tbl, new[] { "No", "Name", "Side", "Load set", "Floor type", "Source", "DF", "Plane points / loads", "Outline [m]" });

            foreach (FloorAreaLoadReportRow r in rows ?? Enumerable.Empty<FloorAreaLoadReportRow>())
            {
                AddRow(tbl, new[]
                {
                    r.ItemNo.ToString(CultureInfo.InvariantCulture),
                    string.IsNullOrWhiteSpace(r.Name) ? "" : r.Name,
                    r.Side ?? "",
                    r.LoadSet ?? "",
                    r.FloorType ?? "",
                    r.Source ?? "",
                    FormatReportNumber(r.DistributionFactor, "0.##"),
                    r.PlaneDefinition ?? "",
                    r.Outline ?? ""
                });
            }

            return tbl;
        }

        /// <summary>
        /// Name and limit columns have fixed widths, and the expression column takes the remaining
        /// content width within 320 to 390 DIU. For example, a content width of 600 leaves 294,
        /// raised to 320; a width of 800 leaves 494, capped at 390.
        /// </summary>
        private static WpfTable MakeCombinationsTable(IEnumerable<CombinationRow> rows, WpfFlowDocument doc, CombinationNameStyle style)
        {
            double contentW = ContentWidthDIU(doc);
            double wLimit = 96d;
            double wName = 210d;
            double wExpr = Math.Max(320d, contentW - wLimit - wName);
            if (wExpr > 390d)
                wExpr = 390d;

            WpfTable tbl = NewTable(new[] { wName, wLimit, wExpr });
            tbl.FontSize = 9.6;
            AddHeader(tbl, new[] { "Name", "Limit", "Expression" });

            foreach (CombinationRow r in rows ?? Enumerable.Empty<CombinationRow>())
            {
                // A null row still gets a table row: the name and limit go through their
                // formatters with null, and the expression cell is empty. Expressions are rounded
                // to at most two decimals.
                AddRow(tbl, new[]
                {
                    FormatCombinationName(r != null ? r.Name : null, style),
                    PrettyLimitState(r != null ? r.LimitState : null),
                    (r != null) ? NormalizeTextPrecision(r.Expression ?? "", 2) : ""
                });
            }

            return tbl;
        }

        /// <summary>
        /// Twelve columns. All widths are fixed except LoadPt, which takes the rest of the content
        /// width. The fixed columns add up to 512 DIU.
        /// </summary>
        private static WpfTable MakeAdvancedSpanInputsTable(
            IEnumerable<AdvancedDesignSpanInputRow> rows,
            WpfFlowDocument doc)
        {
            double contentW = ContentWidthDIU(doc);

            double wSp = 30;
            double wProfile = 72;
            double wL = 42;
            double wLb = 42;
            double wSeg = 28;
            double wCant = 34;
            double wPsi = 44;
            double wCheck = 44;
            double wKlt = 36;
            double wKw = 36;
            double wC = 104;

            // LoadPt is clamped to 118–132 DIU. For example, a content width of 640 gives 128; 600
            // would give 88 and is raised to 118; 700 would give 188 and is capped at 132.
            double wLoadPt = contentW - (wSp + wProfile + wL + wLb + wSeg + wCant + wPsi + wCheck + wKlt + wKw + wC);
            if (wLoadPt < 118) wLoadPt = 118;
            if (wLoadPt > 132) wLoadPt = 132;

            WpfTable tbl = NewTable(
                new[]
                {
        wSp, wProfile, wL, wLb, wSeg, wCant, wPsi, wCheck, wKlt, wKw, wC, wLoadPt
                });

            tbl.FontSize = 9.8;
            AddHeader(tbl, new[]
            {
    "Sp", "Profile", "L [m]", "Lb [m]", "Seg", "Cant", "ψ", "Class audit", "kLT", "kw", "C1/C2/C3", "LoadPt"
            });

            foreach (AdvancedDesignSpanInputRow r in rows ?? Enumerable.Empty<AdvancedDesignSpanInputRow>())
            {
                // An override takes priority over the computed ψ and is marked "(ovr)"; for
                // example, 0.5 shows as "0.5 (ovr)". With neither value set, the cell is empty.
                string psiText;
                if (r.PsiOverride.HasValue)
                    psiText = r.PsiOverride.Value.ToString("0.##", CultureInfo.InvariantCulture) + " (ovr)";
                else if (r.PsiComputed.HasValue)
                    psiText = r.PsiComputed.Value.ToString("0.##", CultureInfo.InvariantCulture);
                else
                    psiText = "";

                // The C1/C2/C3 cell stays empty unless at least one used value exists. "(ovr)" is
                // added when any of the three has an override.
                string cText = "";
                if (r.C1Used.HasValue || r.C2Used.HasValue || r.C3Used.HasValue)
                {
                    cText = F(r.C1Used, "0.##") + "/" + F(r.C2Used, "0.##") + "/" + F(r.C3Used, "0.##");
                    if (r.C1Override.HasValue || r.C2Override.HasValue || r.C3Override.HasValue)
                        cText += " (ovr)";
                }

                // Segments appear only when UseSegments is set, otherwise "0". Class audit always
                // points to "see Ch. 9".
                AddRow(tbl, new[]
                {
        r.SpanIndex.ToString(CultureInfo.InvariantCulture),
        r.ProfileName ?? "",
        r.Lspan_m.ToString("0.##", CultureInfo.InvariantCulture),
        r.LbEff_m.ToString("0.##", CultureInfo.InvariantCulture),
        r.UseSegments ? r.Segments.ToString(CultureInfo.InvariantCulture) : "0",
        r.IsCantilever ? "YES" : "NO",
        psiText,
        "see Ch. 9",
        r.kLTB.ToString("0.##", CultureInfo.InvariantCulture),
        r.kw.ToString("0.##", CultureInfo.InvariantCulture),
        cText,
        r.LoadPoint ?? ""
    });
            }

            return tbl;
        }
    }
}
