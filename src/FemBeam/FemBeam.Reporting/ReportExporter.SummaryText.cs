/*
 * Turns report data into short summary strings, number ranges and WPF flow-document blocks for the
 * exported report. Load-type resolution maps a case key or free text onto the codes G, Q or S, and
 * value extraction pulls the numbers that follow a marker out of text so the range and sum
 * builders can print them per type. The summary text builders fall back through several ReportData
 * sources, such as span geometry and then raw span lengths, and return "n/a" or an empty string
 * when nothing is present. The table builders pass NewTable one number per column and fill cells
 * with invariant-culture numbers so the output does not depend on the machine locale. The visual
 * helpers pick images by the SummaryVisual preference and fall back to the other image when the
 * preferred one is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using 
    System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Threading;

namespace FemBeam.Reporting
    {
    public static partial class ReportExporter
        {
        /// <summary>
        /// Resolution order: the case key is matched against a load case's Key or Name, and that
        /// case's Type is normalized; if there is no match or the Type is not recognized, the key
        /// itself is normalized; explicitType is used only after both fail. The result is "G", "Q",
        /// "S" or empty. Example: key "LC2" matching a case whose Type is "Live" gives "Q".
        /// </summary>
        private static string ResolveBaseLoadType(string explicitType, string caseKey, ReportData m)
            {
            // A null ReportData or null LoadCases becomes an empty list, so the lookup below finds
            // nothing and the key text is tried next.
            var loadCases = m?.LoadCases ?? new List<LoadCaseRow>();
            string key =(caseKey ?? string.Empty).Trim();

            if (key.Length >0)
                {
                // Both sides are trimmed and compared ignoring case, and null entries are skipped.
                // The first case whose Key or Name matches wins.
                var match = loadCases.FirstOrDefault(x => x != null &&(
                string.Equals((x.Key ?? string.Empty).Trim(), key, StringComparison.OrdinalIgnoreCase)
                || string.Equals((x.Name ?? string.Empty).Trim(), key, StringComparison.OrdinalIgnoreCase)));

                if (match != null)
                    {
                    string t = NormalizeBaseLoadTypeCode(match.Type);

                    if (t.Length >0)
                        return t;
                    }

                // This runs when nothing matches or the matched Type is not recognized, so a key
                // such as "Snow" still resolves to "S".
                string byName =NormalizeBaseLoadTypeCode(key);

                if (byName.Length >0)
                    return byName;
                }

            // Reached only when the key is blank or neither the key nor its matching case yields a
            // code.
            return NormalizeBaseLoadTypeCode(explicitType);
            }

        /// <summary>
        /// The order of the tests matters. The keyword test for permanent loads runs before the
        /// first-letter tests, so "SELFWEIGHT" gives "G" instead of "S" from its leading letter.
        /// Text starting with G, Q or S maps by that letter. The later keyword tests only catch
        /// text with another first letter, e.g. "HEAVY SNOW" gives "S" and "IMPOSED" gives "Q".
        /// Unrecognized text such as "WIND" gives an empty string.
        /// </summary>
        private static string NormalizeBaseLoadTypeCode(string text)
            {
            string s =(text ?? string.Empty).Trim();

            if (s.Length ==0)
                return string.Empty;

            string u = s.ToUpperInvariant();

            if (u.Contains("PERMAN") || u.Contains("DEAD") || u.Contains("SELF"))
                return "G";

            if (u.StartsWith("G", StringComparison.Ordinal))
                return "G";

            if (u.StartsWith("Q", StringComparison.Ordinal))
                return "Q";

            if (u.StartsWith("S", StringComparison.Ordinal))
                return "S";

            if (u.Contains("SNOW"))
                return "S";

            if (u.Contains("LIVE") || u.Contains("IMPOSED") || u.Contains("VARIABLE") || u.Contains("USEFUL"))
                return "Q";

            return string.Empty;
            }

        /// <summary>
        /// Finds every occurrence of the marker, ignoring case, and skips the whitespace after it.
        /// It then takes the longest run of digits, signs, dots and E/e, parses that run with the
        /// invariant culture and stores its absolute value. Example: "q= -2.5 kN/m; q=3" with
        /// marker "q=" gives [2.5, 3].
        /// </summary>
        private static List<double> ExtractNamedValues(string text, string marker)
            {
            var result =new List<double>();
            string src =text ?? string.Empty;
            string key =marker ?? string.Empty;

            if (src.Length ==0 || key.Length ==0)
                return result;

            int searchFrom =0;

            while (searchFrom < src.Length)
                {
                int idx =src.IndexOf(key, searchFrom, System.StringComparison.OrdinalIgnoreCase);

                if (idx <0)
                    break;

                idx +=key.Length;

                while (idx < src.Length && char.IsWhiteSpace(src[idx]))
                    idx++;

                int end =idx;

                while (end < src.Length)
                    {
                    char ch =src[end];
                    // A comma is not accepted, so "1,5" yields 1. A run such as "1-2" or a bare
                    // "e" fails to parse and is dropped without adding anything.
                    bool ok = (ch >='0' && ch <='9') ||ch =='+' || ch =='-' || ch =='.' || ch =='E' || ch =='e';

                    if (!ok)
                        break;

                    end++;
                    }

                double value;

                // end > idx skips a marker that is not followed by a number. Math.Abs keeps only
                // magnitudes, so the sign of a value has no effect on ranges or sums.
                if (end >idx && double.TryParse(src.Substring(idx, end - idx), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                    result.Add(Math.Abs(value));

                // The search resumes after the consumed run. Because the marker is non-empty, end
                // always lies past the previous match, so the loop always advances and ends.
                searchFrom =end;
                }

            return result;
            }

        /// <summary>
        /// Parts are always listed in the order G, Q, S, and types with no values are left out.
        /// When all three lists are empty, the result is an empty string and neither the prefix nor
        /// the unit is added. Example: g=[1,3], q=[], s=[2], prefix "q:" and unit "kN/m" give "q:
        /// G=1..3, S=2 kN/m", with the numbers as FormatReportNumber renders them.
        /// </summary>
        private static string BuildTypeRangeText(List<double> g, List<double> q, List<double> s, string unit, string prefix)
            {
            var parts =new List<string>();

            AddTypeRangePart(parts, "G", g);
            AddTypeRangePart(parts, "Q", q);
            AddTypeRangePart(parts, "S", s);

            if (parts.Count ==0)
                return string.Empty;

            string text =string.Join(", ", parts);

            if (!string.IsNullOrWhiteSpace(prefix))
                text =prefix.Trim() + " " + text;

            if (!string.IsNullOrWhiteSpace(unit))
                text = text + " " + unit.Trim();

            return text;
            }

        /// <summary>
        /// A null list is skipped just like an empty one, so a missing type adds no "label=" part.
        /// </summary>
        private static void AddTypeRangePart(List<string> parts, string label, List<double> values)
            {
            if (parts == null || values == null || values.Count ==0)
                return;

            parts.Add(label + "=" + FormatMagnitudeRange(values));
            }

        /// <summary>
        /// Has the same layout rules as BuildTypeRangeText, but each type shows the sum of its
        /// values. For example, g=[1.5, 2] gives "G=3.5".
        /// </summary>
        private static string BuildTypeSumText(List<double> g, List<double> q, List<double> s, string unit, string prefix)
            {
            var parts =new List<string>();

            AddTypeSumPart(parts, "G", g);
            AddTypeSumPart(parts, "Q", q);
            AddTypeSumPart(parts, "S", s);

            if (parts.Count ==0)
                return string.Empty;

            string text =string.Join(", ", parts);

            if (!string.IsNullOrWhiteSpace(prefix))
                text =prefix.Trim() + " " + text;

            if (!string.IsNullOrWhiteSpace(unit))
                text = text + " " + unit.Trim();

            return text;
            }

        private static void AddTypeSumPart(List<string> parts, string label, List<double> values)
            {
            if (parts == null || values == null || values.Count ==0)
                return;

            parts.Add(label + "=" + FormatReportNumber(values.Sum(), "0.###"));
            }

        /// <summary>
        /// Values rejected by IsValid are dropped and the rest are turned into absolute values. If
        /// nothing is left, the result is "-", so a list made only of invalid values still prints
        /// as "G=-". Otherwise the result is a single number or "min..max".
        /// </summary>
        private static string FormatMagnitudeRange(IEnumerable<double> values)
            {
            var list =(values ?? Enumerable.Empty<double>()).Where(x =>IsValid(x)).Select(x =>Math.Abs(x)).ToList();

            if (list.Count ==0)
                return "-";

            double minV =list.Min();
            double maxV =list.Max();

            // The 1e-9 tolerance prints one number instead of a range such as "2..2" when the
            // extremes differ only by floating-point noise.
            if (Math.Abs(maxV - minV) <1e-9)
                return FormatReportNumber(maxV, "0.###");

            return FormatReportNumber(minV, "0.###") + ".." + FormatReportNumber(maxV, "0.###");
            }

        /// <summary>
        /// Builds a sentence list. The first sentence is always the missing-status, pass or fail
        /// statement. A governing-span sentence follows only when both the span and the check name
        /// are present. A floor-load sentence is added when the floor summary reports any loads.
        /// The sentences are joined with single spaces.
        /// </summary>
        private static string BuildSummaryConclusionText(SummaryStatusInfo status, FloorLayoutSummaryInfo floor)
            {
            var parts =new List<string>();

            if (status == null)
                {
                parts.Add("No summary status was available at export time.");
                }
            else if (status.OverallPass)
                {
                parts.Add("The member satisfies the governing ultimate and serviceability checks.");
                }
            else
                {
                parts.Add("The member does not satisfy the governing ultimate and/or serviceability checks.");
                }

            if (status != null)
                {
                // The span number is formatted with the invariant culture. A status without a
                // governing check name adds no sentence, even when the span is known.
                if (status.GoverningSpan.HasValue && !string.IsNullOrWhiteSpace(status.GoverningCheck))
                    parts.Add("Span " + status.GoverningSpan.Value.ToString(CultureInfo.InvariantCulture) + " governs due to " + status.GoverningCheck + ".");

                }

            if (floor != null && floor.HasAny)
                parts.Add("Floor loads from the layout model were included in the analysis.");

            return string.Join(
            " ",
            parts.Where(x => !string.IsNullOrWhiteSpace(x)));
            }

        /// <summary>
        /// Precedence: summary result rows, then span geometry rows, then the raw span list. An
        /// empty raw span list gives 0, the same as having no data at all.
        /// </summary>
        private static int GetSummarySpanCount(ReportData m, List<SummarySpanResultRow> spanRows)
            {
            if (spanRows != null && spanRows.Count >0)
                return spanRows.Count;

            if (m?.SpanGeometry != null && m.SpanGeometry.Count >0)
                return m.SpanGeometry.Count;

            if (m?.Spans_m != null)
                return m.Spans_m.Count;

            return 0;
            }

        /// <summary>
        /// Sums L_m over the non-null geometry rows. Only when none were counted does it sum
        /// Spans_m instead, so the two sources are never mixed. Example: geometry lengths 6 and 4.5
        /// give "10.5". With no data from either source, the result is "n/a".
        /// </summary>
        private static string BuildTotalBeamLengthText(ReportData m)
            {
            double total =0.0;
            bool has =false;

            foreach (SpanGeometryRow span in m?.SpanGeometry ?? Enumerable.Empty<SpanGeometryRow>())
                {
                if (span == null)
                    continue;

                total +=span.L_m;
                has =true;
                }

            if (!has)
                {
                foreach (double value in m?.Spans_m ?? Enumerable.Empty<double>())
                    {
                    total +=value;
                    has =true;
                    }
                }

            if (!has)
                return "n/a";

            return total.ToString("0.##", CultureInfo.InvariantCulture);
            }

        private static string BuildDesignStandardText(ReportData m)
            {
            return "EN 1993 / Eurocode 3";
            }

        /// <summary>
        /// When grade and name are both present and differ ignoring case, the result is "grade
        /// (name)"; otherwise whichever one is present is used. Without either, a positive design
        /// yield strength is rounded to whole MPa, e.g. 355.4 gives "fy = 355 MPa". The last
        /// fallback is "n/a".
        /// </summary>
        private static string BuildMaterialGradeText(ReportData m)
            {
            if (m?.Material != null)
                {
                string grade =(m.Material.Grade ?? string.Empty).Trim();
                string name =(m.Material.Name ?? string.Empty).Trim();

                if (!string.IsNullOrWhiteSpace(grade) && !string.IsNullOrWhiteSpace(name) && !string.Equals(grade, name, StringComparison.OrdinalIgnoreCase))
                    return grade + " (" + name + ")";

                if (!string.IsNullOrWhiteSpace(grade))
                    return grade;

                if (!string.IsNullOrWhiteSpace(name))
                    return name;
                }

            if (m != null && m.DesignFy_MPa >1e-9)
                return "fy = " + m.DesignFy_MPa.ToString("0", CultureInfo.InvariantCulture) + " MPa";

            return "n/a";
            }

        /// <summary>
        /// The count includes null and untyped supports, while the type list keeps distinct trimmed
        /// names, ignoring case. Example: types "Pinned", "pinned" and "Roller" give "3 supports |
        /// Pinned, Roller", cut to 70 characters by BuildDistinctText.
        /// </summary>
        private static string BuildSupportConfigurationText(ReportData m)
            {
            var supports =(m?.Supports ?? new List<SupportRow>());

            if (!supports.Any())
                return "n/a";

            var kinds =supports.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Type)).Select(x => x.Type.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            if (kinds.Count ==0)
                return supports.Count().ToString(CultureInfo.InvariantCulture) + " supports";

            return supports.Count().ToString(CultureInfo.InvariantCulture) + " supports | " + BuildDistinctText(kinds, string.Empty, 70);
            }

        /// <summary>
        /// A blank or missing combination set becomes "n/a"; any other value is returned as stored,
        /// without trimming.
        /// </summary>
        private static string BuildCombinationSetText(ReportData m)
            {
            string s =m?.AdvancedDesign?.CombinationSet ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(s))
                return s;

            return "n/a";
            }

        /// <summary>
        /// Profile names from the span geometry come first, then those from the per-span ULS rows.
        /// Null rows are skipped here, and BuildDistinctText drops blank names and duplicates
        /// before cutting the text to 90 characters.
        /// </summary>
        private static string BuildProfilesUsedText(ReportData m)
            {
            var names =new List<string>();

            foreach (SpanGeometryRow row in m?.SpanGeometry ?? Enumerable.Empty<SpanGeometryRow>())
                {
                if (row != null)
                    names.Add(row.Profile);
                }

            foreach (UlsPerSpanRow row in m?.UlsPerSpan ?? Enumerable.Empty<UlsPerSpanRow>())
                {
                if (row != null)
                    names.Add(row.ProfileName);
                }

            return BuildDistinctText(names, "n/a", 90);
            }

        /// <summary>
        /// Blank entries are removed and the rest are trimmed. Duplicates are collapsed ignoring
        /// case, keeping the first spelling and the first-seen order. The list is joined with ", "
        /// and passed to Ellipsis with maxChars. A null emptyText falls back to an empty string.
        /// </summary>
        private static string BuildDistinctText(IEnumerable<string> values, string emptyText, int maxChars)
            {
            var list =(values ?? Enumerable.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

            if (list.Count ==0)
                return emptyText ?? string.Empty;

            return Ellipsis(string.Join(", ", list), maxChars);
            }

        /// <summary>
        /// With the Both preference, up to two images are returned: the geometry sketch first, then
        /// the floor layout. Any other preference yields at most the single image from
        /// ChooseSummaryVisual.
        /// </summary>
        private static List<SummaryVisualInfo> GetSummaryVisuals(ReportData m)
            {
            var result =new List<SummaryVisualInfo>();

            if (m == null)
                return result;

            // The add delegate ignores null images and any image object already in the list. If
            // both properties hold the same object, only the geometry entry and its caption
            // remain.
            Action<ImageSource,string> add =delegate(ImageSource img, string caption)
            {
            if (img == null)
                return;

            // Comparing through object casts checks reference identity, so two distinct image
            // objects with equal content are both kept.
            if (result.Any(x => x != null && (object)x.Image == (object)img))
                return;

            result.Add(new SummaryVisualInfo
                {
                Image =img,
                Caption =caption ?? string.Empty
                });
            };

            if (m.SummaryVisual ==SummaryVisualPreference.Both)
                {
                add(m.GeometrySketch, "Structural system overview");
                add(m.FloorLayoutSnapshot, "Floor load layout used in the analysis");
                }
            else
                {
                // Both is handled above, so the Both branch of ChooseSummaryVisual is not reached
                // from this call.
                string caption =string.Empty;
                ImageSource img =ChooseSummaryVisual(m, out caption);

                if (img != null)
                    add(img, caption);
                }

            return result;
            }

        /// <summary>
        /// FloorLayout prefers the floor snapshot and falls back to the geometry sketch. Both,
        /// BeamSketch and any other preference prefer the geometry sketch and fall back to the
        /// floor snapshot. The caption always matches the returned image and stays empty when null
        /// is returned.
        /// </summary>
        private static ImageSource ChooseSummaryVisual(ReportData m, out string caption)
            {
            caption =string.Empty;

            if (m == null)
                return null;

            if (m.SummaryVisual ==SummaryVisualPreference.FloorLayout)
                {
                if (m.FloorLayoutSnapshot != null)
                    {
                    caption ="Floor load layout used in the analysis";
                    return m.FloorLayoutSnapshot;
                    }

                if (m.GeometrySketch != null)
                    {
                    caption ="Structural system overview";
                    return m.GeometrySketch;
                    }

                return null;
                }

            if (m.SummaryVisual ==SummaryVisualPreference.Both)
                {
                if (m.GeometrySketch != null)
                    {
                    caption ="Structural system overview";
                    return m.GeometrySketch;
                    }

                if (m.FloorLayoutSnapshot != null)
                    {
                    caption ="Floor load layout used in the analysis";
                    return m.FloorLayoutSnapshot;
                    }

                return null;
                }

            if (m.SummaryVisual ==SummaryVisualPreference.BeamSketch)
                {
                if (m.GeometrySketch != null)
                    {
                    caption ="Structural system overview";
                    return m.GeometrySketch;
                    }

                if (m.FloorLayoutSnapshot != null)
                    {
                    caption ="Floor load layout used in the analysis";
                    return m.FloorLayoutSnapshot;
                    }

                return null;
                }

            // Any preference value not handled above ends here and uses the geometry-first order.
            if (m.GeometrySketch != null)
                {
                caption ="Structural system overview";
                return m.GeometrySketch;
                }

            if (m.FloorLayoutSnapshot != null)
                {
                caption ="Floor load layout used in the analysis";
                return m.FloorLayoutSnapshot;
                }

            return null;
            }

        /// <summary>
        /// Six numbers go to NewTable for the six headers. A null row prints blank cells but counts
        /// as passing and shows "OK". AddRow receives 5, the position of the Status cell, together
        /// with that flag.
        /// </summary>
        private static Table MakeSummarySpanOverviewTable(IEnumerable<SummarySpanResultRow> rows)
            {
            var t =NewTable(42, 58, 150, 110, 76, 58);
            t.FontSize =10.0;

            AddHeader(t, "Span", "L [m]", "Profile", "Critical check", "Util.", "Status");

            foreach (SummarySpanResultRow row in rows ?? Enumerable.Empty<SummarySpanResultRow>())
                {
                bool ok =row == null || row.Pass;

                AddRow(t, new string[] {
                row != null ? row.SpanIndex.ToString(CultureInfo.InvariantCulture) : string.Empty,
                row != null ? FormatReportNumber(row.Length_m, "0.##") : string.Empty,
                row != null ? row.Profile ?? string.Empty : string.Empty,
                row != null ? row.GoverningCheck ?? string.Empty : string.Empty,
                row != null ? FormatReportNumber(row.GoverningUtilization, "0.00") : string.Empty,
                ok ? "OK" : "NOT OK" }, 5, ok);
                }

            return t;
            }

        /// <summary>
        /// Twelve columns are used. Profile and check names are cut to 14 and 12 characters,
        /// moments and shears use one decimal, and deflection and utilization use two. The value 11
        /// passed to AddRow is the position of the Pass cell.
        /// </summary>
        private static Table MakeSummaryResultsTable(IEnumerable<SummarySpanResultRow> rows, CombinationNameStyle style)
            {
            var t =NewTable(32, 46, 82, 64, 64, 46, 62, 46, 52, 52, 46, 42);
            t.FontSize =9.2;

            AddHeader(t, "Sp", "L [m]", "Profile", "Comb", "Check", "MEd", "MRd/MbRd", "VEd", "VRd", "δmax", "Util.", "Pass");

            foreach (SummarySpanResultRow row in rows ?? Enumerable.Empty<SummarySpanResultRow>())
                {
                bool ok =row == null || row.Pass;

                AddRow(t, new string[] {
                row != null ? row.SpanIndex.ToString(CultureInfo.InvariantCulture) : string.Empty,
                row != null ? FormatReportNumber(row.Length_m, "0.##") : string.Empty,
                row != null ? Ellipsis(row.Profile, 14) : string.Empty,
                row != null ? FormatCombinationName(row.GoverningCombination, style) : string.Empty,
                row != null ? Ellipsis(row.GoverningCheck, 12) : string.Empty,
                row != null ? FormatReportNumber(row.MEd_kNm, "0.0") : string.Empty,
                row != null ? FormatReportNumber(row.Resistance_kNm, "0.0") : string.Empty,
                row != null ? FormatReportNumber(row.VEd_kN, "0.0") : string.Empty,
                row != null ? FormatReportNumber(row.VRd_kN, "0.0") : string.Empty,
                row != null ? FormatReportNumber(row.Deflection_mm, "0.00") : string.Empty,
                row != null ? FormatReportNumber(row.GoverningUtilization, "0.00") : string.Empty,
                ok ? "OK" : "NG" }, 11, ok);
                }

            return t;
            }

        /// <summary>
        /// The cells are already strings, so each one only needs a null guard. No pass flag is
        /// passed, because this table has no status column.
        /// </summary>
        private static Table MakeSummaryLoadTable(IEnumerable<SummaryLoadSummaryRow> rows)
            {
            var t =NewTable(104, 158, 214, 42, 48, 90);
            t.FontSize =9.2;

            AddHeader(t, "Category", "Description", "Load values", "No.", "Unit", "Load set");

            foreach (SummaryLoadSummaryRow row in rows ?? Enumerable.Empty<SummaryLoadSummaryRow>())
                {
                AddRow(t,
                row != null ? row.Category ?? string.Empty : string.Empty,
                row != null ? row.Description ?? string.Empty : string.Empty,
                row != null ? row.LoadValues ?? string.Empty : string.Empty,
                row != null ? row.Value ?? string.Empty : string.Empty,
                row != null ? row.Unit ?? string.Empty : string.Empty,
                row != null ? row.LoadSet ?? string.Empty : string.Empty);
                }

            return t;
            }

        /// <summary>
        /// A null text gives an empty run. The 6-unit bottom margin spaces consecutive paragraphs.
        /// </summary>
        private static Paragraph Para(string text)
            {
            return new Paragraph(new Run(text ?? string.Empty))
                {
                Margin =new Thickness(0, 0, 0, 6)
                };
            }

        /// <summary>
        /// The optional flags let callers italicize a note or keep it on the same page as the block
        /// that follows it.
        /// </summary>
        private static Paragraph ParaSmall(string text, bool keepWithNext = false, bool italic = false)
            {
            return new Paragraph(new Run(text ?? string.Empty))
                {
                Margin =new Thickness(0, 0, 0, 6),
                FontSize =9.0,
                FontStyle =italic ? FontStyles.Italic : FontStyles.Normal,
                KeepWithNext =keepWithNext
                };
            }

        /// <summary>
        /// KeepWithNext defaults to true, so WPF pagination keeps the heading on the same page as
        /// the content that follows it.
        /// </summary>
        private static Paragraph SubHeading(string text, bool keepWithNext = true)
            {
            return new Paragraph(new Bold(new Run(text ?? string.Empty)))
                {
                FontSize =11.5,
                Margin =new Thickness(0, 10, 0, 6),
                KeepWithNext =keepWithNext
                };
            }

        private static void PageBreak(FlowDocument doc)
            {
            doc.Blocks.Add(PageBreakBlock());
            }

        /// <summary>
        /// BreakPageBefore starts the empty paragraph, and everything after it, on a new page. The
        /// zero margin adds no extra space at the top of that page.
        /// </summary>
        private static Block PageBreakBlock()
            {
            return new Paragraph
                {
                BreakPageBefore =true,
                Margin =new Thickness(0)
                };
            }

        /// <summary>
        /// Spans are numbered from 1 by their position in the list. A null list produces a table
        /// with only the header.
        /// </summary>
        private static Table MakeSpansTable(IList<double> spans)
            {
            var t = NewTable(60, 140);
            AddHeader(t, "Span", "L [m]");

            if (spans != null)
                for (int i = 0; i < spans.Count; i++)
                    AddRow(t, (i + 1).ToString(CultureInfo.InvariantCulture), spans[i].ToString("0.##", CultureInfo.InvariantCulture));

            return t;
            }

        /// <summary>
        /// The span number comes from each row's own Span field, not its position. A missing
        /// element size is left blank.
        /// </summary>
        private static Table MakeSpanGeometryTable(IEnumerable<SpanGeometryRow> rows)
            {
            var t = NewTable(55, 80, 140, 110);
            AddHeader(t, "Span", "L [m]", "Profile", "Max elem [m]");

            foreach (var r in rows ?? Enumerable.Empty<SpanGeometryRow>())
                {
                AddRow(t,
                r.Span.ToString(CultureInfo.InvariantCulture),
                r.L_m.ToString("0.##", CultureInfo.InvariantCulture),
                r.Profile ?? "",
                r.MaxElem_m.HasValue ? r.MaxElem_m.Value.ToString("0.##", CultureInfo.InvariantCulture) : "");
                }

            return t;
            }

        private static Table MakeSupportsTable(IEnumerable<SupportRow> rows)
            {
            var t = NewTable(90, 140, 80);
            AddHeader(t, "x [m]", "Type", "Interior");

            foreach (var r in rows ?? Enumerable.Empty<SupportRow>())
                {
                AddRow(t,
                r.X_m.ToString("0.##", CultureInfo.InvariantCulture),
                r.Type ?? "",
                r.Interior ? "YES" : "NO");
                }

            return t;
            }

        /// <summary>
        /// The text for whole-beam rows is computed once before the loop, and each such row shows
        /// it in place of its own Beam text.
        /// </summary>
        private static Table MakeSimpleUdlsTable(IEnumerable<SimpleUdlRow> rows, ReportData m)
            {
            var t = NewTable(110, 95, 70, 120, 120);
            AddHeader(t, "Spans", "Whole beam", "q [kN/m]", "Type", "Case");

            string wholeBeamSpansText = BuildWholeBeamSpansText(m, rows);

            foreach (var r in rows ?? Enumerable.Empty<SimpleUdlRow>())
                {
                string spansText =r != null && r.WholeBeam
                ? wholeBeamSpansText
                : (r != null ? r.Beam ?? "" : "");

                AddRow(t,
                spansText,
                r != null && r.WholeBeam ? "YES" : "NO",
                r != null ? r.Q_kNpm.ToString("0.##", CultureInfo.InvariantCulture) : "",
                r != null ? r.LoadType ?? "" : "",
                r != null ? r.LoadCase ?? "" : "");
                }

            return t;
            }

        /// <summary>
        /// Uses the highest positive Span number from the geometry, or else the count of Spans_m,
        /// and prints it as "1" or "1-n". Example: spans 1, 2 and 3 give "1-3". Without either
        /// source, it collects the integer Beam values of the rows, so "3", "1", "2" and "5" give
        /// "1-3, 5".
        /// </summary>
        private static string BuildWholeBeamSpansText(ReportData m, IEnumerable<SimpleUdlRow> rows)
            {
            int maxSpan =0;

            try
                {
                if (m?.SpanGeometry != null && m.SpanGeometry.Count >0)
                    maxSpan =m.SpanGeometry.Where(x => x != null && x.Span >0).Select(x => x.Span).DefaultIfEmpty(0).Max();
                }
            catch { maxSpan =0; }

            try
                {
                if (maxSpan <=0 && m?.Spans_m != null)
                    maxSpan =m.Spans_m.Count;
                }
            catch { }

            if (maxSpan >0)
                return maxSpan ==1 ? "1" : ("1-" + maxSpan.ToString(CultureInfo.InvariantCulture));

            try
                {
                var spans =(rows ?? Enumerable.Empty<SimpleUdlRow>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Beam)).Select(x =>
                {
                int value;
                // Beam text that is not a plain integer, such as "1-2", maps to 0 and is removed
                // by the filter that follows.
                return int.TryParse(x.Beam, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
                }).Where(v => v >0).Distinct().OrderBy(v => v).ToList();

                if (spans.Count >0)
                    return FormatSpanNumbersAsRanges(spans);
                }
            catch { }

            return "";
            }

        /// <summary>
        /// Expects sorted, distinct numbers and collapses consecutive runs. Example: [1,2,3,5,7,8]
        /// extends the run 1-3, flushes it at 5, flushes "5" at 7, and the final run gives "1-3, 5,
        /// 7-8".
        /// </summary>
        private static string FormatSpanNumbersAsRanges(IList<int> spans)
            {
            if (spans == null || spans.Count ==0)
                return "";

            var parts =new List<string>();
            int start =spans[0];
            int prev =spans[0];

            for (int i =1; i < spans.Count; i++)
                {
                int cur =spans[i];

                if (cur == prev +1)
                    {
                    prev =cur;
                    continue;
                    }

                parts.Add(start == prev
                ? start.ToString(CultureInfo.InvariantCulture)
                : start.ToString(CultureInfo.InvariantCulture) + "-" + prev.ToString(CultureInfo.InvariantCulture));

                start =cur;
                prev =cur;
                }

            // The loop only flushes a run when a gap is found, so the last run is added here.
            parts.Add(start == prev
            ? start.ToString(CultureInfo.InvariantCulture)
            : start.ToString(CultureInfo.InvariantCulture) + "-" + prev.ToString(CultureInfo.InvariantCulture));

            return string.Join(", ", parts);
            }
        }
    }
