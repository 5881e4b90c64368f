/*
 * Builds the report's project material table, span section table and directional section-class
 * chapter, and also sizes images to fit the page and creates the base A4 FlowDocument. The
 * materials table has one column per material, and each property row goes through
 * AddProjectMaterialRow, which merges a row into one spanning cell when every material shows the
 * same text. The span section and class summary tables both read directional class rows keyed by
 * span number, and they share the same "Class"-stripping and "—" placeholder rules. Rows are
 * appended to the table's first row group, so any table passed in must already have one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FemBeam.CoreModel;
using FemBeam.TemporaryStructures;

namespace FemBeam.Reporting
{
    public static partial class ReportExporter
    {
        /// <summary>
        /// A4 page size in WPF device-independent units. CreateBaseDocument uses these values for
        /// PageWidth and PageHeight.
        /// </summary>
        private const double A4W = 793.92;  // 210 mm
        private const double A4H = 1122.24; // 297 mm

        // =========================
        //  MATERIALS & SPAN SECTIONS
        //
        //  Material Properties are project-wide, not span-based:
        //  one column per material, ordered by the first span that uses it.
        // =========================
        private static Table MakeProjectMaterialsTable(ReportData model, FlowDocument doc)
        {
            // Materials are sorted by the lowest span that uses them. A material with no spans
            // gets int.MaxValue and sorts last, and ties are broken by name, case-insensitively,
            // with a null name treated as empty. A null model or null list gives an empty list,
            // which the fallback below fills.
            var rows = model?.MaterialsUsed?
                .Where(x => x != null)
                .OrderBy(x => x.Spans != null && x.Spans.Count > 0 ? x.Spans.Min() : int.MaxValue)
                .ThenBy(x => x.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList()
                ?? new List<ProjectMaterialUsageRow>();

            if (rows.Count == 0)
            {
                // Defensive fallback for old / partially migrated projects.
                var m = model?.Material;

                // The single fallback column is assumed to be steel, so the steel rows below
                // always appear for it. Grade falls back to the material name and then to
                // "Material", and the partial safety factors are copied as nullable values.
                var fallback = new ProjectMaterialUsageRow
                {
                    Name = m != null && !string.IsNullOrWhiteSpace(m.Name) ? m.Name : "Material",
                    Grade = m != null && !string.IsNullOrWhiteSpace(m.Grade) ? m.Grade : (m != null ? m.Name : "Material"),
                    E_MPa = m?.E_MPa,
                    G_MPa = m?.G_MPa,
                    Nu = m?.Nu,
                    MaterialKindText = "Steel",
                    IsSteelDesignMaterial = true,
                    DesignModuleKey = "Steel.FirstGeneration",
                    GammaM0 = m?.GammaM0,
                    GammaM1 = m?.GammaM1,
                    GammaM2 = m?.GammaM2
                };

                // fy is added only when the material defines it; otherwise FormatProjectMaterialFy
                // prints "—" for this column.
                if (m != null && m.Fy_MPa.HasValue)
                    fallback.FyValues_MPa.Add(m.Fy_MPa.Value);

                rows.Add(fallback);
            }

            // Uses 650 DIU as the available width when no document is supplied.
            double contentW = doc != null ? ContentWidthDIU(doc) : 650.0;

            const double labelW = 108.0;
            double preferredMaterialW = 126.0;
            double minMaterialW = 84.0;

            // Sizing example with contentW 650 and 3 materials: preferred = 108 + 3·126 = 486,
            // readableMax = min(650, 620, 533) = 533, so tableW = 486 and each material column is
            // 126. With 6 materials the preferred width is 864, which is capped to 533. That is
            // below the minimum of 108 + 6·84 = 612, so tableW becomes 612 and each column is 84.
            double preferredTotalW = labelW + preferredMaterialW * Math.Max(1, rows.Count);
            double readableMaxW = Math.Min(contentW, Math.Min(620.0, contentW * 0.82));
            double minReadableTotalW = labelW + minMaterialW * Math.Max(1, rows.Count);

            double tableW = Math.Min(preferredTotalW, readableMaxW);
            // With enough materials, even the minimum width can exceed the page. Example: 8
            // materials need 780, tableW is clamped to 650, and the columns shrink to (650 − 108)
            // / 8 = 67.75.
            if (tableW < minReadableTotalW)
                tableW = Math.Min(contentW, minReadableTotalW);
            // Applies only when the available width is no wider than the label column. It still
            // tries to leave room for one minimum-width material column.
            if (tableW <= labelW)
                tableW = Math.Min(contentW, labelW + minMaterialW);

            // Floors the width at 1 so a very narrow page never yields a zero or negative column
            // width.
            double materialW = Math.Max(1.0, (tableW - labelW) / Math.Max(1, rows.Count));

            // Column 0 holds the property labels, and each following column holds one material in
            // sorted order.
            double[] widths = new double[rows.Count + 1];
            widths[0] = labelW;
            for (int i = 1; i < widths.Length; i++)
                widths[i] = materialW;

            var t = NewTable(widths);

            var headers = new List<string> { "Property" };
            for (int i = 0; i < rows.Count; i++)
            {
                string name = rows[i].Name;
                // Blank material names are shown as "Material" in the header.
                headers.Add(string.IsNullOrWhiteSpace(name) ? "Material" : name.Trim());
            }

            AddHeader(t, headers.ToArray());

            // Span lists are never merged, so each column keeps its own "Used in spans" text even
            // when two materials list the same spans.
            AddProjectMaterialRow(t, "Used in spans", rows, x => FormatProjectMaterialSpans(x?.Spans), mergeCommonValues: false);
            AddProjectMaterialRow(t, "Type", rows, x => x != null && !string.IsNullOrWhiteSpace(x.MaterialKindText) ? x.MaterialKindText.Trim() : "—");
            AddProjectMaterialRow(t, "Grade", rows, x => x != null && !string.IsNullOrWhiteSpace(x.Grade) ? x.Grade.Trim() : "—");
            AddProjectMaterialRow(t, "E [MPa]", rows, x => FormatProjectMaterialNumber(x.E_MPa, "0"));
            AddProjectMaterialRow(t, "G [MPa]", rows, x => FormatProjectMaterialNumber(x.G_MPa, "0"));
            AddProjectMaterialRow(t, "ν [-]", rows, x => FormatProjectMaterialNumber(x.Nu, "0.###"));
            AddProjectMaterialRow(t, "Density [t/m³]", rows, x => FormatProjectMaterialNumber(x.Density_tpm3, "0.###"));

            // The fy and γM rows are added only if at least one material is a steel design
            // material. Inside these rows, non-steel columns show "—" for γM, and fy shows "—"
            // when the material has no fy values.
            if (rows.Any(x => x != null && x.IsSteelDesignMaterial))
            {
                AddProjectMaterialRow(t, "fy [MPa]", rows, x => FormatProjectMaterialFy(x));
                AddProjectMaterialRow(t, "γM0", rows, x => x != null && x.IsSteelDesignMaterial ? FormatProjectMaterialNumber(x.GammaM0, "0.###") : "—");
                AddProjectMaterialRow(t, "γM1", rows, x => x != null && x.IsSteelDesignMaterial ? FormatProjectMaterialNumber(x.GammaM1, "0.###") : "—");
                AddProjectMaterialRow(t, "γM2", rows, x => x != null && x.IsSteelDesignMaterial ? FormatProjectMaterialNumber(x.GammaM2, "0.###") : "—");
            }

            return t;
        }

        /// <summary>
        /// Builds one property row by running valueSelector on each material. Blank results become
        /// "—", so the merge check compares display text, not raw numbers. With mergeCommonValues,
        /// identical text across two or more materials collapses into one centred cell spanning all
        /// material columns; for example, E = 210000 for three steels gives one cell with
        /// ColumnSpan 3.
        /// </summary>
        private static void AddProjectMaterialRow(
            Table table,
            string property,
            IList<ProjectMaterialUsageRow> materials,
            Func<ProjectMaterialUsageRow, string> valueSelector,
            bool mergeCommonValues = true)
        {
            if (table == null)
                return;

            var values = new List<string>();
            // A null material list produces a row with only the label cell.
            for (int i = 0; i < (materials != null ? materials.Count : 0); i++)
            {
                // A null selector shows "—" in every material column.
                string text = valueSelector != null ? valueSelector(materials[i]) : "—";
                values.Add(string.IsNullOrWhiteSpace(text) ? "—" : text.Trim());
            }

            var tr = new TableRow();
            tr.Cells.Add(Cell(new Run(property ?? string.Empty)));

            // A single material is never merged, because a span of one would look the same as a
            // normal cell.
            if (mergeCommonValues && values.Count > 1 && values.All(x => string.Equals(x, values[0], StringComparison.Ordinal)))
            {
                var common = Cell(new Run(values[0]));
                common.ColumnSpan = values.Count;

                if (common.Blocks.FirstBlock is Paragraph p)
                    p.TextAlignment = TextAlignment.Center;

                tr.Cells.Add(common);
            }
            else
            {
                for (int i = 0; i < values.Count; i++)
                    tr.Cells.Add(Cell(new Run(values[i])));
            }

            // Requires the table to already contain at least one row group.
            table.RowGroups[0].Rows.Add(tr);
        }

        /// <summary>
        /// Joins all finite fy values in ascending order, formatted with one decimal at most.
        /// Duplicates are removed after formatting, so values that round to the same text appear
        /// once. Example: {355, 235, 355} gives "235 / 355". If every value is NaN or infinite, the
        /// result is an empty string, which AddProjectMaterialRow shows as "—".
        /// </summary>
        private static string FormatProjectMaterialFy(ProjectMaterialUsageRow row)
        {
            if (row == null || row.FyValues_MPa == null || row.FyValues_MPa.Count == 0)
                return "—";

            return string.Join(" / ", row.FyValues_MPa
                .Where(x => !double.IsNaN(x) && !double.IsInfinity(x))
                .OrderBy(x => x)
                .Select(x => x.ToString("0.#", CultureInfo.InvariantCulture))
                .Distinct(StringComparer.Ordinal)
                .ToArray());
        }

        /// <summary>
        /// Compresses span numbers into ranges joined by an en dash. Zero, negative and duplicate
        /// numbers are dropped first. Example: {5, 1, 2, 3, 7, 8, 0} becomes 1, 2, 3, 5, 7, 8 and
        /// yields "1–3, 5, 7–8".
        /// </summary>
        private static string FormatProjectMaterialSpans(IEnumerable<int> spans)
        {
            var list = (spans != null ? spans.Where(x => x > 0).Distinct().OrderBy(x => x).ToList() : new List<int>());
            if (list.Count == 0)
                return "—";

            var parts = new List<string>();

            int start = list[0];
            int prev = list[0];

            // The loop runs one step past the last index on purpose: at i == Count, sequential is
            // false, which flushes the final run.
            for (int i = 1; i <= list.Count; i++)
            {
                bool sequential = i < list.Count && list[i] == prev + 1;

                if (sequential)
                {
                    prev = list[i];
                    continue;
                }

                if (start == prev)
                    parts.Add(start.ToString(CultureInfo.InvariantCulture));
                else
                    parts.Add(start.ToString(CultureInfo.InvariantCulture) + "–" + prev.ToString(CultureInfo.InvariantCulture));

                // Stops the start of a new run from reading past the end on that final flush step.
                if (i < list.Count)
                {
                    start = list[i];
                    prev = list[i];
                }
            }

            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Null, NaN and infinite values print as "—". Everything else uses the invariant culture,
        /// so the decimal separator is always a dot whatever the machine's locale.
        /// </summary>
        private static string FormatProjectMaterialNumber(double? value, string format)
        {
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
                return "—";

            return value.Value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lists one row per span with section data. Directional classes come from
        /// model.DirectionalClassSpans, indexed by span number. For that index, the first row for
        /// each span wins and rows with a non-positive span are skipped.
        /// </summary>
        private static Table MakeProjectSpanSectionsTable(IEnumerable<SpanSectionRow> rows, ReportData model)
        {
            var directionalBySpan = new Dictionary<int, DirectionalClassSpanAuditRow>();
            if (model != null && model.DirectionalClassSpans != null)
            {
                foreach (var row in model.DirectionalClassSpans)
                {
                    if (row == null || row.Span <= 0)
                        continue;

                    if (!directionalBySpan.ContainsKey(row.Span))
                        directionalBySpan.Add(row.Span, row);
                }
            }

            // Twelve fixed column widths. They must stay in the same order as the header and the
            // values given to AddRow below.
            var t = NewTable(new[]
            {
                28.0, // Sp
                78.0, // Profile
                86.0, // Material
                40.0, // Class M+
                40.0, // Class M-
                30.0, // Crv
                46.0, // MRd
                46.0, // VRd
                48.0, // Iy
                48.0, // Wy
                34.0, // LTB
                44.0  // Family
            });

            AddHeader(t, new[]
            {
                "Sp", "Profile", "Material", "Class M+", "Class M−", "Crv", "MRd", "VRd", "Iy", "Wy", "LTB", "Family"
            });

            foreach (var row in rows ?? Enumerable.Empty<SpanSectionRow>())
            {
                DirectionalClassSpanAuditRow dir = null;
                // When a span has no directional row, dir stays null and CompactDirectionalClass
                // prints "—".
                directionalBySpan.TryGetValue(row.Span, out dir);
                // For non-steel spans, the class, buckling curve, resistance and LTB columns show
                // "—". Profile, material, Iy, Wy and family are shown for every span.
                bool isSteelSpan = row != null && row.IsSteelDesignSpan;

                AddRow(t, new[]
                {
                    row.Span.ToString(CultureInfo.InvariantCulture),
                    row.Profile ?? string.Empty,
                    FormatSpanSectionMaterial(row),
                    isSteelSpan ? CompactDirectionalClass(dir != null ? dir.UsedMPlus : null) : "—",
                    isSteelSpan ? CompactDirectionalClass(dir != null ? dir.UsedMMinus : null) : "—",
                    isSteelSpan ? (row.Curve ?? string.Empty) : "—",
                    isSteelSpan ? F(row.MRd_kNm, "0.##") : "—",
                    isSteelSpan ? F(row.VRd_kN, "0.##") : "—",
                    F(row.Iy_mm4, "0"),
                    F(row.Wy_mm3, "0"),
                    isSteelSpan ? (row.RequiresLTB ? "YES" : "NO") : "—",
                    row.ShapeFamily ?? string.Empty
                });
            }

            return t;
        }

        /// <summary>
        /// Uses the Material text first, then MaterialKindText, and an empty string when both are
        /// blank.
        /// </summary>
        private static string FormatSpanSectionMaterial(SpanSectionRow row)
        {
            if (row == null)
                return string.Empty;

            // SpanSectionRow can already expose the material column from the design row.
            // This fallback keeps compatibility with old / partially migrated project data.
            if (!string.IsNullOrWhiteSpace(row.Material))
                return row.Material.Trim();

            if (!string.IsNullOrWhiteSpace(row.MaterialKindText))
                return row.MaterialKindText.Trim();

            return string.Empty;
        }

        /// <summary>
        /// Shortens a class label for a narrow column. "Class 2" becomes "2"; blank, "Unknown" and
        /// "Unavailable" become "—"; a bare "Class" also ends as "—". Any text that starts with
        /// "Class" loses those five letters.
        /// </summary>
        private static string CompactDirectionalClass(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "—";

            string text = value.Trim();
            if (string.Equals(text, "Unknown", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "Unavailable", StringComparison.OrdinalIgnoreCase))
            {
                return "—";
            }

            if (text.StartsWith("Class", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(5).Trim();

            return string.IsNullOrWhiteSpace(text) ? "—" : text;
        }

        /// <summary>
        /// Adds chapter 9 to the document and its entry to toc, followed by an explanatory note. It
        /// then adds either the summary table or a "no rows" note. ChapterSpacing runs on both
        /// paths, so the next chapter starts with the same spacing either way.
        /// </summary>
        private static void AppendDirectionalClassAuditTrail(
            FlowDocument doc,
            ReportData model,
            List<TocEntry> toc,
            bool keepTables,
            double tableDpi)
        {
            if (doc == null || toc == null) return;
            toc.Add(AddChapter(doc, "9. Directional section classification"));
            doc.Blocks.Add(ParaSmall(
                "Class M+ applies to positive bending and Class M− to negative bending. The source states whether the used value is calculated or overridden.",
                italic: false));

            // Null rows are dropped and the rest are ordered by span. Duplicate spans are kept
            // here, unlike the lookup in MakeProjectSpanSectionsTable.
            var rows = model != null && model.DirectionalClassSpans != null
                ? model.DirectionalClassSpans
                    .Where(x => x != null)
                    .OrderBy(x => x.Span)
                    .ToList()
                : new List<DirectionalClassSpanAuditRow>();

            if (rows.Count == 0)
            {
                doc.Blocks.Add(ParaSmall("No directional section-class rows were available.", italic: false));
                ChapterSpacing(doc, model);
                return;
            }

            // keepTables and tableDpi are passed straight to TableBlock, which decides how the
            // table is placed in the document.
            doc.Blocks.Add(TableBlock(MakeDirectionalClassSummaryTable(rows), doc,
                keepTables, tableDpi));
            ChapterSpacing(doc, model);
        }

        private static Table MakeDirectionalClassSummaryTable(IEnumerable<DirectionalClassSpanAuditRow> rows)
        {
            // Ten fixed column widths, in the same order as the header and row values below. The
            // wide last column holds the combined class source text.
            var t = NewTable(new[]
            {
                32.0, 80.0, 64.0, 50.0, 55.0, 47.0, 47.0, 46.0, 46.0, 120.0
            });

            AddHeader(t, new[]
            {
                "Span", "Profile", "Material", "Top flange", "Bottom flange",
                "Web M+", "Web M−", "Class M+", "Class M−", "Class source"
            });

            foreach (var row in rows ?? Enumerable.Empty<DirectionalClassSpanAuditRow>())
            {
                AddRow(t, new[]
                {
                    row.Span.ToString(CultureInfo.InvariantCulture),
                    row.Profile ?? string.Empty,
                    row.Material ?? "—",
                    CompactClass(row.TopFlangeClass),
                    CompactClass(row.BottomFlangeClass),
                    CompactClass(row.WebMPlusClass),
                    CompactClass(row.WebMMinusClass),
                    CompactClass(row.UsedMPlus),
                    CompactClass(row.UsedMMinus),
                    CompactClassSource(row.SourceMPlus, row.SourceMMinus)
                });
            }

            return t;
        }

        /// <summary>
        /// Applies the same shortening rules as CompactDirectionalClass to each flange, web and
        /// used class value.
        /// </summary>
        private static string CompactClass(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "—";

            string text = value.Trim();
            if (string.Equals(text, "Unknown", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "Unavailable", StringComparison.OrdinalIgnoreCase))
            {
                return "—";
            }

            if (text.StartsWith("Class", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(5).Trim();

            return string.IsNullOrWhiteSpace(text) ? "—" : text;
        }

        /// <summary>
        /// Shows one source when the M+ and M− sources match after shortening, compared
        /// case-insensitively. Otherwise it shows both. Example: "Automatically calculated" and
        /// "Span-level override" give "M+: Calculated; M−: Span override".
        /// </summary>
        private static string CompactClassSource(string plusSource, string minusSource)
        {
            string plus = CompactSourceText(plusSource);
            string minus = CompactSourceText(minusSource);

            if (string.Equals(plus, minus, StringComparison.OrdinalIgnoreCase))
                return plus;

            return "M+: " + plus + "; M−: " + minus;
        }

        /// <summary>
        /// Maps the known long source labels to short ones. Two spellings both map to "Calculated".
        /// Unrecognised text is returned trimmed but otherwise unchanged, and blank input becomes
        /// "—".
        /// </summary>
        private static string CompactSourceText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "—";

            string text = value.Trim();
            if (string.Equals(text, "Automatically calculated", StringComparison.OrdinalIgnoreCase))
                return "Calculated";
            if (string.Equals(text, "Automatic calculation", StringComparison.OrdinalIgnoreCase))
                return "Calculated";
            if (string.Equals(text, "Profile-level override", StringComparison.OrdinalIgnoreCase))
                return "Profile override";
            if (string.Equals(text, "Span-level override", StringComparison.OrdinalIgnoreCase))
                return "Span override";
            return text;
        }
        // Returns a block that holds the image at its native size (when it fits)
        // or scaled down just enough to fit width-wise (and height as a last resort).
        // widthFraction narrows the available content width; the image is first kept
        // at natural size and only shrunk if it would exceed that area.
        private static Block ImageBlockNaturalSize(ImageSource source, FlowDocument doc,
            double widthFraction)
        {
            if (source == null)
                return new Paragraph(new Run("(no image)")) { Margin = new Thickness(0) };

            // Bound the fraction sanely.
            if (widthFraction < 0.1) widthFraction = 0.1;
            // Clamps the fraction to the range 0.1–1.0, so an image always gets at least a tenth
            // of the content width and never more than all of it.
            if (widthFraction > 1.00) widthFraction = 1.00;

            double sourceW = source.Width;   // WPF Device-Independent Units, commonly 96 per inch
            double sourceH = source.Height;

            // WPF renders rasters using the bitmap's DPI. A high-DPI render
            // produces more physical pixels, but those pixels still represent the
            // same printed inch. Convert back to WPF's 96-DPI units here; otherwise
            // the image can be upscaled by WPF and appear "grown".
            if (source is BitmapSource bitmap)
            {
                // A DPI of 1 or less is treated as 96, which avoids dividing by zero or by a
                // meaningless value.
                double bitmapDpiX = bitmap.DpiX > 1.0 ? bitmap.DpiX : 96.0;
                double bitmapDpiY = bitmap.DpiY > 1.0 ? bitmap.DpiY : 96.0;

                // Example: 1920 px at 192 DPI gives 1920 · 96 / 192 = 960 DIU, the same printed
                // size as 960 px at 96 DPI.
                if (bitmap.PixelWidth > 0)
                    sourceW = bitmap.PixelWidth * 96.0 / bitmapDpiX;

                if (bitmap.PixelHeight > 0)
                    sourceH = bitmap.PixelHeight * 96.0 / bitmapDpiY;
            }

            double contentW = ContentWidthDIU(doc) * widthFraction;
            // Without a document, the default page height of 1123 and padding of 112 assume an A4
            // page with 56 DIU of padding at top and bottom.
            double pageH = doc != null && doc.PageHeight > 0 ? doc.PageHeight : 1123.0;
            double pagePaddingV = doc != null ? (doc.PagePadding.Top + doc.PagePadding.Bottom) : 112.0;

            // Leave enough room for the page header/footer and the "Figure N" caption.
            // This is a safety limit only; the normal case remains native size.
            double contentH = Math.Max(180.0, pageH - pagePaddingV - 115.0);

            // An unusable size is replaced by the available area, so that dimension does not force
            // any shrinking.
            if (sourceW <= 1.0 || double.IsNaN(sourceW) || double.IsInfinity(sourceW))
                sourceW = contentW;
            if (sourceH <= 1.0 || double.IsNaN(sourceH) || double.IsInfinity(sourceH))
                sourceH = contentH;

            // One scale only, preserving aspect. Never upscale small diagrams/tables.
            double scale = 1.0;
            // Takes the smaller of the width and height ratios. Example: a 960 × 600 image with
            // contentW 600 gets scale 0.625 and becomes 600 × 375. The height limit applies only
            // if the image is still too tall.
            if (sourceW > contentW)
                scale = Math.Min(scale, contentW / sourceW);
            if (sourceH > contentH)
                scale = Math.Min(scale, contentH / sourceH);
            // Guards against a zero or non-finite available width, in which case the image stays
            // at its natural size.
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
                scale = 1.0;

            double outW = sourceW * scale;
            double outH = sourceH * scale;

            // The explicit Width and Height fix the laid-out size. Stretch.Uniform keeps the
            // aspect ratio, and layout rounding keeps edges on whole device pixels.
            var img = new Image
            {
                Source = source,
                Width = outW,
                Height = outH,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };

            // No paragraph padding around the image: keeping vector tables/captions inside
            // a left-aligned paragraph lets WPF add padding internally, which can make only
            // some tables look wider/smaller on page export. ColumnWidth constrains page-side blocks.
            var container = new BlockUIContainer(new Border
            {
                Child = img,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Background = Brushes.Transparent
            })
            {
                // A zero margin keeps the image flush with the surrounding blocks, with no extra
                // space above or below.
                Margin = new Thickness(0)
            };
            return container;
        }

        /// <summary>
        /// Starts each report as a single-column A4 page with 56 DIU of padding on every side. An
        /// infinite ColumnWidth stops the FlowDocument from splitting content into several columns.
        /// </summary>
        private static FlowDocument CreateBaseDocument()
        {
            return new FlowDocument
            {
                PageWidth = A4W,
                PageHeight = A4H,
                PagePadding = new Thickness(56),
                ColumnWidth = double.PositiveInfinity,
                ColumnGap = 0,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                TextAlignment = TextAlignment.Left
            };
        }

    }
}
