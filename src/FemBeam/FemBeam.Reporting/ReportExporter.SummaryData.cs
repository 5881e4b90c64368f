/*
 * Builds the data for a report's summary section: one row per span naming the governing check, an
 * overall pass or fail status with the most utilized span, floor-layout counts, and one load row
 * per load category with a magnitude text. BuildSummarySpanRows merges three sources keyed by span
 * index: ULS rows per span, span geometry, and serviceability checks already reduced to the worst
 * row per span by BuildWorstSlsBySpan. BuildSummaryStatusInfo then ranks those span rows.
 * BuildSummaryLoadRows uses the result of BuildFloorLayoutSummary only as a fallback row. The
 * load-value helpers sort absolute magnitudes into G, Q and S lists before formatting them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

namespace FemBeam.Reporting
{
    public static partial class ReportExporter
    {
        /// <summary>
        /// A span index found in the ULS rows, the geometry or the serviceability checks yields
        /// exactly one row. A span known only from geometry gets empty ULS and SLS columns and
        /// counts as passed. Example: ULS EtaMax 0.85 and SLS utilization 0.90 give deflection as
        /// the governing check, with the combination taken from the SLS row and 0.90 as the
        /// governing utilization.
        /// </summary>
        private static List<SummarySpanResultRow> BuildSummarySpanRows(ReportData m)
        {
            var result = new List<SummarySpanResultRow>();
            var ulsBySpan = new Dictionary<int, UlsPerSpanRow>();
            var slsBySpan = BuildWorstSlsBySpan(m?.SpanChecks);
            var lengthsBySpan = new Dictionary<int, double>();
            var profilesBySpan = new Dictionary<int, string>();
            // The sorted set merges span indices from all three sources without duplicates and
            // visits them in ascending order.
            var allSpans = new SortedSet<int>();

            foreach (var row in m?.UlsPerSpan ?? Enumerable.Empty<UlsPerSpanRow>())
            {
                if (row == null)
                    continue;

                allSpans.Add(row.SpanIndex);
                if (ulsBySpan.TryGetValue(row.SpanIndex, out var existing))
                {
                    // Only a strictly larger EtaMax, compared through SafeVal, replaces the stored
                    // row. On a tie the first row read stays.
                    if (!(SafeVal(row.EtaMax) > SafeVal(existing?.EtaMax)))
                        continue;
                }

                ulsBySpan[row.SpanIndex] = row;
            }

            foreach (var row in m?.SpanGeometry ?? Enumerable.Empty<SpanGeometryRow>())
            {
                if (row == null)
                    continue;

                allSpans.Add(row.Span);
                // A later geometry row for the same span overwrites the length. A blank profile
                // never overwrites a profile already stored.
                lengthsBySpan[row.Span] = row.L_m;
                if (!string.IsNullOrWhiteSpace(row.Profile))
                    profilesBySpan[row.Span] = row.Profile;
            }

            // This adds spans that appear only in serviceability checks, so they still get a
            // summary row.
            foreach (var kv in slsBySpan)
                allSpans.Add(kv.Key);

            foreach (var spanIndex in allSpans)
            {
                ulsBySpan.TryGetValue(spanIndex, out var uls);
                slsBySpan.TryGetValue(spanIndex, out var sls);

                var ultimateUtil = uls?.EtaMax;
                var servUtil = sls?.Utilization;
                // SafeSummaryUtil turns a missing or NaN utilization into negative infinity, so an
                // absent SLS row can never govern. The comparison is strict, so equal values go to
                // ULS. When both sides are missing, the ULS branch is taken and the check name is
                // empty.
                var deflectionGoverns = SafeSummaryUtil(servUtil) > SafeSummaryUtil(ultimateUtil);

                // The ULS check is resolved even when deflection governs, because the resistance
                // column always follows the ULS check.
                var ultimateCheck = GetSummaryGoverningUlsCheck(uls);
                var governingCheck = deflectionGoverns ? "Deflection" : ultimateCheck;
                var governingCombination = deflectionGoverns ? sls?.Combination : uls?.CombinationName;
                var governingUtilization = deflectionGoverns ? servUtil : ultimateUtil;

                var length = 0.0;
                // TryGetValue sets length to 0 when the span has no geometry. The SLS length then
                // replaces it if an SLS row exists, and otherwise 0 is reported.
                if (!lengthsBySpan.TryGetValue(spanIndex, out length) && sls != null)
                    length = sls.L_m;

                string profileName = null;
                profilesBySpan.TryGetValue(spanIndex, out profileName);
                if (string.IsNullOrWhiteSpace(profileName) && uls != null)
                    profileName = uls.ProfileName;

                // A limit state with no row for this span counts as passed. The numeric fallback
                // given to IsOkResult allows a small margin above 1, so an EtaMax of 1.0000000005
                // still yields true for that argument.
                var ultimatePass = uls == null || IsOkResult(uls.Result, SafeVal(uls.EtaMax) <= 1.000000001);
                var servicePass = sls == null || sls.Pass;

                result.Add(new SummarySpanResultRow
                {
                    SpanIndex = spanIndex,
                    Length_m = length,
                    Profile = profileName ?? string.Empty,
                    GoverningCombination = governingCombination ?? string.Empty,
                    GoverningCheck = governingCheck ?? string.Empty,
                    MEd_kNm = uls?.MEd_kNm,
                    Resistance_kNm = GetSummaryResistance(uls, ultimateCheck),
                    VEd_kN = uls?.VEd_kN,
                    VRd_kN = uls?.VRd_kN,
                    Deflection_mm = sls?.Delta_mm,
                    GoverningUtilization = governingUtilization,
                    Pass = ultimatePass && servicePass
                });
            }

            return result
                .OrderBy(x => x.SpanIndex)
                .ToList();
        }

        /// <summary>
        /// Rows arrive as plain objects, so each field is read by GetInt, GetString, GetDouble or
        /// GetBool with several candidate property names. Utilization is Limit divided by the L/δ
        /// ratio. Example: a limit of 250 with L/δ = 300 gives 0.833, and L/δ = 200 gives 1.25. For
        /// each span index, the row ranked highest by CompareSlsRows is kept.
        /// </summary>
        private static Dictionary<int, SummarySlsRow> BuildWorstSlsBySpan(IEnumerable<object> rows)
        {
            var result = new Dictionary<int, SummarySlsRow>();

            foreach (var item in rows ?? Enumerable.Empty<object>())
            {
                if (item == null)
                    continue;

                var row = new SummarySlsRow
                {
                    SpanIndex = GetInt(item, "SpanIndex", "Span"),
                    Combination = GetString(item, "Combination", "Comb", "CombinationName") ?? string.Empty,
                    L_m = GetDouble(item, "L_m", "L"),
                    Delta_mm = GetDouble(item, "Delta_mm", "Delta"),
                    LOverDelta = GetDouble(item, "L_over_Delta", "LoverDelta"),
                    Limit = GetDouble(item, "Limit"),
                    Pass = GetBool(item, "Pass", "Ok")
                };

                // Rows whose span index is zero or negative take no part in any span.
                if (row.SpanIndex <= 0)
                    continue;

                // The ratio is used only when both operands exceed 1e-9, which avoids division by
                // zero. A row without a usable ratio that reports failure gets positive infinity,
                // so it outranks every finite utilization. A passing row without a ratio keeps the
                // Utilization it was created with.
                if (row.LOverDelta > 1e-9 && row.Limit > 1e-9)
                {
                    row.Utilization = row.Limit / row.LOverDelta;
                }
                else if (!row.Pass)
                {
                    row.Utilization = double.PositiveInfinity;
                }

                // A row replaces the stored one only when it compares strictly greater, so the
                // earlier row wins a full tie.
                if (!result.TryGetValue(row.SpanIndex, out var existing) || CompareSlsRows(row, existing) > 0)
                    result[row.SpanIndex] = row;
            }

            return result;
        }

        /// <summary>
        /// Rows are ordered by sanitized utilization, then by absolute deflection. Example: two
        /// rows at 0.8 with deflections of -12 mm and 10 mm give the -12 mm row the higher rank. A
        /// null row compares as negative infinity with zero deflection.
        /// </summary>
        private static int CompareSlsRows(SummarySlsRow a, SummarySlsRow b)
        {
            var utilA = SafeSummaryUtil(a?.Utilization);
            var utilB = SafeSummaryUtil(b?.Utilization);
            var cmp = utilA.CompareTo(utilB);
            if (cmp != 0)
                return cmp;

            var deltaA = a != null ? Math.Abs(a.Delta_mm) : 0.0;
            var deltaB = b != null ? Math.Abs(b.Delta_mm) : 0.0;
            return deltaA.CompareTo(deltaB);
        }

        /// <summary>
        /// This gives every ranking in the file one total order. Null, NaN and negative infinity
        /// sink to the bottom, so they never govern. Positive infinity becomes double.MaxValue,
        /// which keeps it above every finite value while still taking part in ordinary comparisons.
        /// Two infinite values therefore tie and fall through to any secondary key.
        /// </summary>
        private static double SafeSummaryUtil(double? value)
        {
            if (!value.HasValue)
                return double.NegativeInfinity;
            if (double.IsNaN(value.Value))
                return double.NegativeInfinity;
            if (double.IsPositiveInfinity(value.Value))
                return double.MaxValue;
            if (double.IsNegativeInfinity(value.Value))
                return double.NegativeInfinity;

            return value.Value;
        }

        /// <summary>
        /// Ties are broken in the order LTB, then Bending, then Shear. Example: EtaM 0.7, EtaLT 0.7
        /// and EtaV 0.5 give "LTB". A check counts only if its utilization is present and not NaN.
        /// If all three are missing, the result is empty.
        /// </summary>
        private static string GetSummaryGoverningUlsCheck(UlsPerSpanRow row)
        {
            if (row == null)
                return string.Empty;
            var m = SafeSummaryUtil(row.EtaM);
            var ltb = SafeSummaryUtil(row.EtaLT);
            var v = SafeSummaryUtil(row.EtaV);
            if (ltb >= m && ltb >= v && ltb > double.NegativeInfinity)
                return "LTB";
            if (m >= v && m > double.NegativeInfinity)
                return "Bending";
            if (v > double.NegativeInfinity)
                return "Shear";
            return string.Empty;
        }

        /// <summary>
        /// The LTB buckling resistance MbRd is used only when LTB governs and MbRd has a value.
        /// Every other case, including an empty check name, falls back to MRd.
        /// </summary>
        private static double? GetSummaryResistance(UlsPerSpanRow row, string governingCheck)
        {
            if (row == null)
                return null;

            if (string.Equals(governingCheck, "LTB", StringComparison.OrdinalIgnoreCase) && row.MbRd_kNm.HasValue)
                return row.MbRd_kNm;

            return row.MRd_kNm;
        }

        /// <summary>
        /// An empty or null list reports a pass with "n/a". Null entries are ignored both for the
        /// pass flag and for the ranking. The critical span is the one with the highest sanitized
        /// utilization, with ties going to the lowest span index. If every utilization is missing,
        /// the lowest span is still chosen and its null utilization is copied.
        /// </summary>
        private static SummaryStatusInfo BuildSummaryStatusInfo(List<SummarySpanResultRow> rows)
        {
            var info = new SummaryStatusInfo
            {
                OverallPass = true,
                OverallResult = "n/a"
            };

            if (rows == null || rows.Count == 0)
                return info;

            info.OverallPass = !rows.Any(x => x != null && !x.Pass);
            info.OverallResult = info.OverallPass ? "OK" : "NOT OK";

            var critical = rows
                .Where(x => x != null)
                .OrderByDescending(x => SafeSummaryUtil(x.GoverningUtilization))
                .ThenBy(x => x.SpanIndex)
                .FirstOrDefault();

            if (critical != null)
            {
                info.GoverningUtilization = critical.GoverningUtilization;
                info.GoverningCheck = critical.GoverningCheck;
                info.GoverningSpan = critical.SpanIndex;
                info.GoverningCombination = critical.GoverningCombination;
            }

            return info;
        }

        /// <summary>
        /// Each count comes from the collection's own Count(), and a null collection counts as 0.
        /// Floor types and load sets are gathered in the order slabs, point loads, line loads, area
        /// loads, then passed to BuildDistinctText with "n/a" and 80.
        /// </summary>
        private static FloorLayoutSummaryInfo BuildFloorLayoutSummary(ReportData m)
        {
            var info = new FloorLayoutSummaryInfo();
            if (m == null)
                return info;

            info.SlabCount = m.FloorLayoutSlabs != null ? m.FloorLayoutSlabs.Count() : 0;
            info.TransverseBeamCount = m.FloorLayoutTransverseBeams != null ? m.FloorLayoutTransverseBeams.Count() : 0;
            info.AreaLoadCount = m.FloorLayoutAreaLoads != null ? m.FloorLayoutAreaLoads.Count() : 0;
            info.LineLoadCount = m.FloorLayoutLineLoads != null ? m.FloorLayoutLineLoads.Count() : 0;
            info.PointLoadCount = m.FloorLayoutPointLoads != null ? m.FloorLayoutPointLoads.Count() : 0;

            // Transverse beams are counted above but add nothing to the floor-type or load-set
            // text.
            var floorTypes = new List<string>();
            foreach (var row in (m.FloorLayoutSlabs ?? Enumerable.Empty<FloorLayoutSlabReportRow>()))
                if (row != null) floorTypes.Add(row.FloorType);
            foreach (var row in (m.FloorLayoutPointLoads ?? Enumerable.Empty<FloorPointLoadReportRow>()))
                if (row != null) floorTypes.Add(row.FloorType);
            foreach (var row in (m.FloorLayoutLineLoads ?? Enumerable.Empty<FloorLineLoadReportRow>()))
                if (row != null) floorTypes.Add(row.FloorType);
            foreach (var row in (m.FloorLayoutAreaLoads ?? Enumerable.Empty<FloorAreaLoadReportRow>()))
                if (row != null) floorTypes.Add(row.FloorType);

            var loadSets = new List<string>();
            foreach (var row in (m.FloorLayoutSlabs ?? Enumerable.Empty<FloorLayoutSlabReportRow>()))
                if (row != null) loadSets.Add(row.LoadSet);
            foreach (var row in (m.FloorLayoutPointLoads ?? Enumerable.Empty<FloorPointLoadReportRow>()))
                if (row != null) loadSets.Add(row.LoadSet);
            foreach (var row in (m.FloorLayoutLineLoads ?? Enumerable.Empty<FloorLineLoadReportRow>()))
                if (row != null) loadSets.Add(row.LoadSet);
            foreach (var row in (m.FloorLayoutAreaLoads ?? Enumerable.Empty<FloorAreaLoadReportRow>()))
                if (row != null) loadSets.Add(row.LoadSet);

            info.FloorType = BuildDistinctText(floorTypes, "n/a", 80);
            info.LoadSet = BuildDistinctText(loadSets, "n/a", 80);
            return info;
        }

        /// <summary>
        /// Rows appear in a fixed order: permanent, variable and snow load cases, then beam UDLs,
        /// beam point loads, beam distributed loads, and the floor slab, point, line and area
        /// groups. A category is added only when it has at least one entry.
        /// </summary>
        private static List<SummaryLoadSummaryRow> BuildSummaryLoadRows(ReportData m, FloorLayoutSummaryInfo floor)
        {
            var rows = new List<SummaryLoadSummaryRow>();
            if (m == null)
                return rows;

            // Load cases are matched on their trimmed Type, ignoring case, so " G " matches "g".
            // Each case is described by its Name, or by its Key when the name is blank. The Value
            // column holds the number of matching cases.
            Action<string, string> addLoadCategory = (typeCode, label) =>
            {
                var cases = (m.LoadCases ?? new List<LoadCaseRow>())
                    .Where(x => x != null && string.Equals((x.Type ?? string.Empty).Trim(), typeCode, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (cases.Count == 0)
                    return;

                rows.Add(new SummaryLoadSummaryRow
                {
                    Category = label,
                    Description = BuildDistinctText(cases.Select(x => !string.IsNullOrWhiteSpace(x.Name) ? x.Name : x.Key), string.Empty, 80),
                    LoadValues = string.Empty,
                    Value = cases.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Unit = "cases",
                    LoadSet = string.Empty
                });
            };

            addLoadCategory("g", "Permanent load cases");
            addLoadCategory("q", "Variable load cases");
            addLoadCategory("s", "Snow load cases");

            var simpleUdlCount = m.SimpleUdls != null ? m.SimpleUdls.Count : 0;
            if (simpleUdlCount > 0)
            {
                rows.Add(new SummaryLoadSummaryRow
                {
                    Category = "Beam UDLs",
                    Description = "Simple UDLs applied directly on the beam model",
                    LoadValues = BuildSimpleUdlSummaryValues(m.SimpleUdls, m),
                    Value = simpleUdlCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Unit = "loads",
                    LoadSet = string.Empty
                });
            }

            var pointLoadCount = m.PointLoads != null ? m.PointLoads.Count : 0;
            if (pointLoadCount > 0)
            {
                rows.Add(new SummaryLoadSummaryRow
                {
                    Category = "Beam point loads",
                    Description = "Point loads applied directly on the beam model",
                    LoadValues = BuildBeamPointLoadSummaryValues(m.PointLoads, m),
                    Value = pointLoadCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Unit = "loads",
                    LoadSet = string.Empty
                });
            }

            var distLoadCount = m.DistLoads != null ? m.DistLoads.Count : 0;
            if (distLoadCount > 0)
            {
                rows.Add(new SummaryLoadSummaryRow
                {
                    Category = "Beam distributed loads",
                    Description = "Linearly varying loads applied directly on the beam model",
                    LoadValues = BuildBeamDistLoadSummaryValues(m.DistLoads, m),
                    Value = distLoadCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Unit = "loads",
                    LoadSet = string.Empty
                });
            }

            // The floor collections are materialized once because each is used three times: for
            // its count, its value text and its load-set text. Null entries still count toward
            // Value, although the value builders skip them.
            var floorSlabs = (m.FloorLayoutSlabs ?? Enumerable.Empty<FloorLayoutSlabReportRow>()).ToList();
            if (floorSlabs.Count > 0)
            {
                rows.Add(new SummaryLoadSummaryRow
                {
                    Category = "Floor slabs",
                    Description = "Surface loads defined on floor slabs",
                    LoadValues = BuildFloorSlabSummaryValues(floorSlabs),
                    Value = floorSlabs.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Unit = "slabs",
                    LoadSet = BuildDistinctText(floorSlabs.Select(x => x != null ? x.LoadSet : null), string.Empty, 60)
                });
            }

            var floorPointLoads = (m.FloorLayoutPointLoads ?? Enumerable.Empty<FloorPointLoadReportRow>()).ToList();
            if (floorPointLoads.Count > 0)
            {
                rows.Add(new SummaryLoadSummaryRow
                {
                    Category = "Floor point loads",
                    Description = "Point load objects in the floor layout",
                    LoadValues = BuildFloorPointLoadSummaryValues(floorPointLoads),
                    Value = floorPointLoads.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Unit = "loads",
                    LoadSet = BuildDistinctText(floorPointLoads.Select(x => x != null ? x.LoadSet : null), string.Empty, 60)
                });
            }

            var floorLineLoads = (m.FloorLayoutLineLoads ?? Enumerable.Empty<FloorLineLoadReportRow>()).ToList();
            if (floorLineLoads.Count > 0)
            {
                rows.Add(new SummaryLoadSummaryRow
                {
                    Category = "Floor line loads",
                    Description = "Line load objects in the floor layout",
                    LoadValues = BuildFloorLineLoadSummaryValues(floorLineLoads),
                    Value = floorLineLoads.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Unit = "loads",
                    LoadSet = BuildDistinctText(floorLineLoads.Select(x => x != null ? x.LoadSet : null), string.Empty, 60)
                });
            }

            var floorAreaLoads = (m.FloorLayoutAreaLoads ?? Enumerable.Empty<FloorAreaLoadReportRow>()).ToList();
            if (floorAreaLoads.Count > 0)
            {
                rows.Add(new SummaryLoadSummaryRow
                {
                    Category = "Floor area loads",
                    Description = "Area load objects in the floor layout",
                    LoadValues = BuildFloorAreaLoadSummaryValues(floorAreaLoads),
                    Value = floorAreaLoads.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Unit = "loads",
                    LoadSet = BuildDistinctText(floorAreaLoads.Select(x => x != null ? x.LoadSet : null), string.Empty, 60)
                });
            }

            // The aggregate floor-layout row appears only when no other category produced a row.
            if (rows.Count == 0 && floor != null && floor.HasAny)
            {
                rows.Add(new SummaryLoadSummaryRow
                {
                    Category = "Floor layout",
                    Description = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} slabs, {1} transverse beams, {2} area, {3} line and {4} point loads", floor.SlabCount, floor.TransverseBeamCount, floor.AreaLoadCount, floor.LineLoadCount, floor.PointLoadCount),
                    LoadValues = string.Empty,
                    Value = floor.TotalObjectCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Unit = "objects",
                    LoadSet = floor.LoadSet ?? string.Empty
                });
            }

            return rows;
        }

        /// <summary>
        /// Each UDL's G, Q or S type comes from ResolveBaseLoadType, using its own type and load
        /// case together with the report data. The magnitudes are formatted as a range in kN/m.
        /// </summary>
        private static string BuildSimpleUdlSummaryValues(IEnumerable<SimpleUdlRow> rows, ReportData m)
        {
            var g = new List<double>();
            var q = new List<double>();
            var s = new List<double>();
            foreach (var row in rows ?? Enumerable.Empty<SimpleUdlRow>())
            {
                if (row == null)
                    continue;
                var type = ResolveBaseLoadType(row.LoadType, row.LoadCase, m);
                AddValueByType(g, q, s, type, row.Q_kNpm);
            }

            return BuildTypeRangeText(g, q, s, "kN/m", "|q|");
        }

        private static string BuildBeamPointLoadSummaryValues(IEnumerable<PointLoadRow> rows, ReportData m)
        {
            var g = new List<double>();
            var q = new List<double>();
            var s = new List<double>();

            foreach (var row in rows ?? Enumerable.Empty<PointLoadRow>())
            {
                if (row == null)
                    continue;
                var type = ResolveBaseLoadType(row.Type, row.CaseKey, m);
                AddValueByType(g, q, s, type, row.PkN);
            }

            // Point loads are totalled per type rather than shown as a range, hence the Σ|P|
            // label.
            return BuildTypeSumText(g, q, s, "kN", "Σ|P|");
        }

        private static string BuildBeamDistLoadSummaryValues(IEnumerable<DistLoadRow> rows, ReportData m)
        {
            var g = new List<double>();
            var q = new List<double>();
            var s = new List<double>();
            foreach (var row in rows ?? Enumerable.Empty<DistLoadRow>())
            {
                if (row == null)
                    continue;
                var type = ResolveBaseLoadType(row.Type, row.CaseKey, m);
                // Both end ordinates go into the same type list, so the range covers start and end
                // intensities together. An end that is zero is dropped by AddValueByType.
                AddValueByType(g, q, s, type, row.QStart);
                AddValueByType(g, q, s, type, row.QEnd);
            }

            return BuildTypeRangeText(g, q, s, "kN/m", "|q|");
        }

        private static string BuildFloorSlabSummaryValues(IEnumerable<FloorLayoutSlabReportRow> rows)
        {
            var g = new List<double>();
            var q = new List<double>();
            var s = new List<double>();
            foreach (var row in rows ?? Enumerable.Empty<FloorLayoutSlabReportRow>())
            {
                if (row == null)
                    continue;
                // Slab rows already carry separate G, Q and S fields, so no type resolution is
                // needed.
                AddRawValue(g, row.Gk_kNpm2);
                AddRawValue(q, row.Qk_kNpm2);
                AddRawValue(s, row.Sk_kNpm2);
            }
            return BuildTypeRangeText(g, q, s, "kN/m²", string.Empty);
        }

        private static string BuildFloorPointLoadSummaryValues(IEnumerable<FloorPointLoadReportRow> rows)
        {
            var g = new List<double>();
            var q = new List<double>();
            var s = new List<double>();
            foreach (var row in rows ?? Enumerable.Empty<FloorPointLoadReportRow>())
            {
                if (row == null)
                    continue;
                AddRawValue(g, row.Gk_kN);
                AddRawValue(q, row.Qk_kN);
                AddRawValue(s, row.Sk_kN);
            }

            return BuildTypeSumText(g, q, s, "kN", "Σ");
        }

        private static string BuildFloorLineLoadSummaryValues(IEnumerable<FloorLineLoadReportRow> rows)
        {
            var g = new List<double>();
            var q = new List<double>();
            var s = new List<double>();
            foreach (var row in rows ?? Enumerable.Empty<FloorLineLoadReportRow>())
            {
                if (row == null)
                    continue;
                // Line loads store their values as text. Numbers following the "G=", "Q=" and "S="
                // prefixes are extracted from both the start and end descriptions and pooled per
                // type.
                foreach (var value in ExtractNamedValues(row.StartLoad, "G="))
                    AddRawValue(g, value);
                foreach (var value in ExtractNamedValues(row.EndLoad, "G="))
                    AddRawValue(g, value);
                foreach (var value in ExtractNamedValues(row.StartLoad, "Q="))
                    AddRawValue(q, value);
                foreach (var value in ExtractNamedValues(row.EndLoad, "Q="))
                    AddRawValue(q, value);
                foreach (var value in ExtractNamedValues(row.StartLoad, "S="))
                    AddRawValue(s, value);
                foreach (var value in ExtractNamedValues(row.EndLoad, "S="))
                    AddRawValue(s, value);
            }
            return BuildTypeRangeText(g, q, s, "kN", "|P| ends");
        }

        private static string BuildFloorAreaLoadSummaryValues(IEnumerable<FloorAreaLoadReportRow> rows)
        {
            var g = new List<double>();
            var q = new List<double>();
            var s = new List<double>();
            foreach (var row in rows ?? Enumerable.Empty<FloorAreaLoadReportRow>())
            {
                if (row == null)
                    continue;
                // Area loads take every G, Q and S value found in the plane definition text,
                // whatever point of the plane it belongs to.
                foreach (var value in ExtractNamedValues(row.PlaneDefinition, "G="))
                    AddRawValue(g, value);
                foreach (var value in ExtractNamedValues(row.PlaneDefinition, "Q="))
                    AddRawValue(q, value);
                foreach (var value in ExtractNamedValues(row.PlaneDefinition, "S="))
                    AddRawValue(s, value);
            }
            return BuildTypeRangeText(g, q, s, "kN/m²", "Plane");
        }

        /// <summary>
        /// Values rejected by IsValid, and magnitudes below 1e-12, are dropped, so empty lists stay
        /// empty. The type code is trimmed and upper-cased. Example: -3.5 with " q" adds 3.5 to the
        /// Q list. Codes other than G, Q or S are discarded silently.
        /// </summary>
        private static void AddValueByType(List<double> g, List<double> q, List<double> s, string typeCode, double value)
        {
            if (!IsValid(value))
                return;

            var mag = Math.Abs(value);
            if (mag < 1e-12)
                return;

            var type = (typeCode ?? string.Empty).Trim().ToUpperInvariant();
            if (type == "G")
                g.Add(mag);
            else if (type == "Q")
                q.Add(mag);
            else if (type == "S")
                s.Add(mag);
        }

        /// <summary>
        /// This applies the same validity and near-zero filter as AddValueByType, but to a list the
        /// caller has already chosen.
        /// </summary>
        private static void AddRawValue(List<double> values, double value)
        {
            if (!IsValid(value))
                return;

            var mag = Math.Abs(value);
            if (mag < 1e-12)
                return;

            values.Add(mag);
        }
    }
}
