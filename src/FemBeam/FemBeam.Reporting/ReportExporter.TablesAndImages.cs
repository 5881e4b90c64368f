/*
 * Builds the tables and image blocks of a WPF FlowDocument report and exports that document to
 * PDF. The table builders share NewTable, AddHeader, AddRow and Cell. NewTable creates the columns
 * and the single row group that the other two append to, and AddRow colors one result cell green
 * or red. The image helpers size pictures from the content width and height of the target
 * document. TableBlock can turn a table into a bitmap snapshot so it is not split across pages.
 * Export paginates the finished document to A4 with a footer, then either renders each page to
 * JPEG for an image-only PDF or sends it to a print dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FemBeam.Reporting
{
    public static partial class ReportExporter
    {
        /// <summary>
        /// Builds a 16-column table with one row per steel design span, holding the detail row that
        /// rules that span. The header, the column widths and the 16 cells of each row must stay in
        /// the same order; the result cell is the last one, index 15.
        /// </summary>
        private static Table MakeAdvancedGoverningLtbTable(
            IEnumerable<AdvancedDesignDetailRow> rows,
            FlowDocument doc,
            CombinationNameStyle style)
        {
            // 16-col governing table tuned for A4
            double pageContentW = ContentWidthDIU(doc);

            // Column widths (DIU). Prefer fit to one page when possible.
            double wSp = 26, wGov = 38, wSt = 38, wX = 30, wComb = 120;
            double wM = 42, wV = 42, wEta = 34, wLb = 38, wMcr = 38, wChi = 28, wMbRd = 46, wEtaLT = 36, wEtaMax = 38, wRes = 40;

            if (pageContentW > 0)
            {
                // The fixed widths add up to 668 DIU, and ηM and ηV share the wEta width. With a
                // content width of 718, extra is 50, so the Combination column grows to 170.
                double fixedSum = wSp + wGov + wSt + wX + wComb + wM + wV + (wEta + wEta) + wLb + wMcr + wChi + wMbRd + wEtaLT + wEtaMax + wRes;
                double extra = pageContentW - fixedSum;
                // Small leftovers of 20 DIU or less are not spread. When the page is narrower than
                // 668, no column shrinks and the table keeps its full width.
                if (extra > 20)
                {
                    wComb += extra;
                }
            }

            // The order of this width array must match the AddHeader labels and the cell array
            // below; wEta appears twice, once for ηM and once for ηV.
            var t = NewTable(new[] { wSp, wGov, wSt, wX, wComb, wM, wV, wEta, wEta, wLb, wMcr, wChi, wMbRd, wEtaLT, wEtaMax, wRes });
            // 16 columns at smaller font to avoid horizontal crop in PDF/printout.
            t.FontSize = 9.2;

            AddHeader(
                t,
                "Sp", "Gov", "Station", "x [m]", "Combination",
                "MEd", "VEd", "ηM", "ηV",
                "Lb", "Mcr", "χLT", "Mb,Rd", "ηLT", "ηmax", "Result");

            // One chosen ruling combination per span: the governing LTB instability/interaction result.
            // Ranking: max ηmax, then max ηLT.
            var governingRows = (rows ?? Enumerable.Empty<AdvancedDesignDetailRow>())
                .Where(r => r != null && r.IsSteelDesignSpan)
                .GroupBy(r => r.SpanIndex)
                .Select(g => g.OrderByDescending(r => SafeVal(r.EtaMax))
                              .ThenByDescending(r => SafeVal(r.EtaLT))
                              .FirstOrDefault())
                .Where(r => r != null)
                .OrderBy(r => r.SpanIndex);
            // Null rows and rows outside steel design spans are dropped before grouping. Within
            // each span the row with the highest SafeVal(EtaMax) wins, with EtaLT breaking ties,
            // and the spans are then listed in ascending index order.
            foreach (var w in governingRows)
            {
                bool etaMaxOk;
                // The pass test allows 1e-9 above 1.0, so a utilization stored as 1.0000000005
                // still counts as OK rather than failing on rounding noise.
                etaMaxOk = SafeVal(w.EtaMax) <= 1.000000001;

                // Values that may be missing are written as empty cells. Nullable values are
                // tested with HasValue; the eta doubles are tested with IsValid; Lb, Mcr, χLT and
                // Mb,Rd go through F with their format strings.
                AddRow(
                    t,
                    new[]
                    {
                        w.SpanIndex.ToString(CultureInfo.InvariantCulture),
                        w.Governing ?? "",
                        w.StationNo.HasValue ? w.StationNo.Value.ToString(CultureInfo.InvariantCulture) : "",
                        w.XGlobal_m.HasValue ? w.XGlobal_m.Value.ToString("0.##", CultureInfo.InvariantCulture) : "",
                        FormatCombinationName(w.CombinationName, style),
                        w.MEd_kNm.ToString("0.0", CultureInfo.InvariantCulture),
                        w.VEd_kN.ToString("0.0", CultureInfo.InvariantCulture),
                        IsValid(w.EtaM) ? w.EtaM.ToString("0.00", CultureInfo.InvariantCulture) : "",
                        IsValid(w.EtaV) ? w.EtaV.ToString("0.00", CultureInfo.InvariantCulture) : "",
                        F(w.Lb_m, "0.##"),
                        F(w.Mcr_kNm, "0.0"),
                        F(w.ChiLT, "0.##"),
                        F(w.MbRd_kNm, "0.0"),
                        w.EtaLT.HasValue ? w.EtaLT.Value.ToString("0.00", CultureInfo.InvariantCulture) : "",
                        IsValid(w.EtaMax) ? w.EtaMax.ToString("0.00", CultureInfo.InvariantCulture) : "",
                        etaMaxOk ? "OK" : "NOT OK"
                    },
                    // Result is colored by η result above.
                    15, etaMaxOk);
            }

            return t;
        }

        /// <summary>
        /// Advanced Design: per-station LTB design detail (12 cols).
        /// Shows every station combination that was checked (not just governing).
        /// </summary>
        private static Table MakeAdvancedDetailTable(IEnumerable<AdvancedDesignDetailRow> rows)
        {
            // Unlike the governing table, this one has fixed widths, no font change and no
            // grouping. It writes one row per non-null steel design row in input order, so one
            // span and station can appear once per combination.
            var t = NewTable(new double[] { 35, 55, 50, 55, 170, 60, 60, 50, 50, 60, 55, 55 });
            AddHeader(
                t,
                "Sp", "Gov", "Station", "x [m]", "Combination",
                "MEd", "VEd", "ηM", "ηV", "ηLT", "ηmax", "Result");

            foreach (var r in (rows ?? Enumerable.Empty<AdvancedDesignDetailRow>()).Where(x => x != null && x.IsSteelDesignSpan))
            {
                // Same 1e-9 tolerance above 1.0 as the governing table, so both tables agree on OK
                // and NOT OK for the same row.
                bool utilOk = SafeVal(r.EtaMax) <= 1.000000001;

                // The combination name is written as stored, without FormatCombinationName. The
                // colored result cell is index 11, the last of the 12 columns.
                AddRow(
                    t,
                    new[]
                    {
                        r.SpanIndex.ToString(CultureInfo.InvariantCulture),
                        r.Governing ?? "",
                        r.StationNo.HasValue ? r.StationNo.Value.ToString(CultureInfo.InvariantCulture) : "",
                        r.XGlobal_m.HasValue ? r.XGlobal_m.Value.ToString("0.##", CultureInfo.InvariantCulture) : "",
                        r.CombinationName ?? "",
                        r.MEd_kNm.ToString("0.0", CultureInfo.InvariantCulture),
                        r.VEd_kN.ToString("0.0", CultureInfo.InvariantCulture),
                        IsValid(r.EtaM) ? r.EtaM.ToString("0.00", CultureInfo.InvariantCulture) : "",
                        IsValid(r.EtaV) ? r.EtaV.ToString("0.00", CultureInfo.InvariantCulture) : "",
                        r.EtaLT.HasValue ? r.EtaLT.Value.ToString("0.00", CultureInfo.InvariantCulture) : "",
                        IsValid(r.EtaMax) ? r.EtaMax.ToString("0.00", CultureInfo.InvariantCulture) : "",
                        utilOk ? "OK" : "NOT OK"
                    },
                    11, utilOk);
            }

            return t;
        }

        /// <summary>
        /// Advanced Design: next-level per-station detail (12 cols).
        /// Shows both design-local station and global station coordinates.
        /// </summary>
        private static Table MakeAdvancedStationDetailTable(IEnumerable<AdvancedDesignDetailRow> rows)
        {
            // Same row selection and pass rule as MakeAdvancedDetailTable. The Gov column is
            // replaced by the design-local x, next to the global x; the Combination column is
            // wider at 210 DIU.
            var t = NewTable(new double[] { 40, 55, 65, 70, 210, 65, 65, 50, 50, 65, 55, 55 });
            AddHeader(
                t,
                "Sp", "Station", "x loc", "x glob", "Combination",
                "MEd", "VEd", "ηM", "ηV", "ηLT", "ηmax", "Result");

            foreach (var r in (rows ?? Enumerable.Empty<AdvancedDesignDetailRow>()).Where(x => x != null && x.IsSteelDesignSpan))
            {
                bool utilOk = SafeVal(r.EtaMax) <= 1.000000001;

                AddRow(
                    t,
                    new[]
                    {
                        r.SpanIndex.ToString(CultureInfo.InvariantCulture),
                        r.StationNo.HasValue ? r.StationNo.Value.ToString(CultureInfo.InvariantCulture) : "",
                        r.XLocal_m.HasValue ? r.XLocal_m.Value.ToString("0.##", CultureInfo.InvariantCulture) : "",
                        r.XGlobal_m.HasValue ? r.XGlobal_m.Value.ToString("0.##", CultureInfo.InvariantCulture) : "",
                        r.CombinationName ?? "",
                        r.MEd_kNm.ToString("0.0", CultureInfo.InvariantCulture),
                        r.VEd_kN.ToString("0.0", CultureInfo.InvariantCulture),
                        IsValid(r.EtaM) ? r.EtaM.ToString("0.00", CultureInfo.InvariantCulture) : "",
                        IsValid(r.EtaV) ? r.EtaV.ToString("0.00", CultureInfo.InvariantCulture) : "",
                        r.EtaLT.HasValue ? r.EtaLT.Value.ToString("0.00", CultureInfo.InvariantCulture) : "",
                        IsValid(r.EtaMax) ? r.EtaMax.ToString("0.00", CultureInfo.InvariantCulture) : "",
                        utilOk ? "OK" : "NOT OK"
                    },
                    11, utilOk);
            }
            return t;
        }


        /// <summary>
        /// SLS (Serviceability) table: rows per span, typically Span/Comb/L/δ/L⧸δ.
        /// </summary>
        private static Table MakeSlsTable(IEnumerable<object> rows, FlowDocument doc, CombinationNameStyle style)
        {
            // When the sequence is already typed as MainWindow.SpanSlsCheck, the strongly typed
            // builder is used. Otherwise each row is read member by member through the Get helpers
            // below.
            var typed = rows as IEnumerable<MainWindow.SpanSlsCheck>;
            if (typed != null)
                return MakeSlsTableStrong(typed, doc, style);

            double pageContentW = ContentWidthDIU(doc);
            double wSp = 42, wX = 46, wD = 68, wR = 56, wLim = 58, wRes = 52;
            // The six fixed columns take 322 DIU, and Combination gets the rest, kept between 260
            // and 360. A content width of 718 gives 396, capped to 360; a width of 500 gives 178,
            // raised to 260.
            double wComb = Math.Max(260, pageContentW - (wSp + wX + wD + wR + wLim + wRes));
            if (wComb > 360) wComb = 360;

            var t = NewTable(new[] { wSp, wComb, wX, wD, wR, wLim, wRes });
            t.FontSize = 9.8;
            AddHeader(t, "Span", "Comb", "L [m]", "δmax [mm]", "L/δ", "Limit", "Result");

            foreach (var r in rows ?? Enumerable.Empty<object>())
            {
                // Null entries are skipped, so they produce no row instead of an empty one.
                if (r == null) continue;
                // Each value is read with the helper for its type, passing alternative member
                // names, so row objects that use either spelling fill the same column.
                int span = GetInt(r, "SpanIndex", "Span");
                string comb = GetString(r, "Combination", "Comb", "CombinationName");
                double l = GetDouble(r, "L_m", "L");
                double d = GetDouble(r, "Delta_mm", "Delta");
                double ld = GetDouble(r, "L_over_Delta", "LoverDelta");
                double lim = GetDouble(r, "Limit");
                bool ok = GetBool(r, "Pass", "Ok");

                AddRow(
                    t,
                    new[]
                    {
                        span.ToString(CultureInfo.InvariantCulture),
                        FormatCombinationName(comb, style),
                        l.ToString("0.##", CultureInfo.InvariantCulture),
                        d.ToString("0.##", CultureInfo.InvariantCulture),
                        ld.ToString("0", CultureInfo.InvariantCulture),
                        "≥ " + lim.ToString("0", CultureInfo.InvariantCulture),
                        ok ? "OK" : "NOT OK"
                    },
                    6, ok);
            }

            return t;
        }

        /// <summary>
        /// Must give the same layout as the untyped path in MakeSlsTable, so the widths, font size,
        /// headers and formats are repeated here. The result cell is index 6, the last of the 7
        /// columns.
        /// </summary>
        private static Table MakeSlsTableStrong(IEnumerable<MainWindow.SpanSlsCheck> rows, FlowDocument doc, CombinationNameStyle style)
        {
            // Keep SLS table inside A4 printable width.
            double pageContentW = ContentWidthDIU(doc);
            double wSp = 42, wX = 46, wD = 68, wR = 56, wLim = 58, wRes = 52;
            double wComb = Math.Max(260, pageContentW - (wSp + wX + wD + wR + wLim + wRes));
            if (wComb > 360) wComb = 360;

            var t = NewTable(new[] { wSp, wComb, wX, wD, wR, wLim, wRes });
            t.FontSize = 9.8;
            AddHeader(t, "Span", "Comb", "L [m]", "δmax [mm]", "L/δ", "Limit", "Result");
            foreach (var r in rows ?? Enumerable.Empty<MainWindow.SpanSlsCheck>())
            {
                var comb = FormatCombinationName(r.Combination, style);
                var cells = new[]
                {
                    r.SpanIndex.ToString(CultureInfo.InvariantCulture),
                    comb,
                    r.L_m.ToString("0.##", CultureInfo.InvariantCulture),
                    r.Delta_mm.ToString("0.##", CultureInfo.InvariantCulture),
                    r.L_over_Delta.ToString("0", CultureInfo.InvariantCulture),
                    "≥ " + r.Limit.ToString("0", CultureInfo.InvariantCulture),
                    r.Pass ? "OK" : "NOT OK"
                };
                // The pass flag comes straight from r.Pass, with no tolerance applied here.
                AddRow(t, cells, resultCellIndex: 6, pass: r.Pass);
            }
            return t;
        }



        /// <summary>
        /// Each width becomes a fixed-pixel GridLength column. The one TableRowGroup added here is
        /// the group that AddHeader and AddRow write into through RowGroups[0], so every table used
        /// with them must come from this method.
        /// </summary>
        private static Table NewTable(params double[] widths)
        {
            var t = new Table { CellSpacing = 0 };
            foreach (var w in widths)
                t.Columns.Add(new TableColumn { Width = new GridLength(w) });

            t.RowGroups.Add(new TableRowGroup());
            return t;
        }

        private static void AddHeader(Table t, params string[] headers)
        {
            // The header is an ordinary first row of group 0, styled bold and shaded by Cell. It
            // is not a separate header group.
            var r = new TableRow();
            foreach (var h in headers)
                r.Cells.Add(Cell(new Bold(new Run(h)), header: true));
            t.RowGroups[0].Rows.Add(r);
        }

        private static void AddRow(Table t, params string[] cells)
        {
            // Passing -1 as the result index means no cell matches, so no cell is colored.
            AddRow(t, cells, resultCellIndex: -1, pass: false);
        }

        private static void AddRow(Table t, string[] cells, int resultCellIndex, bool pass)
        {
            var r = new TableRow();
            // Each cell is styled the same way except the one at resultCellIndex. That cell gets a
            // SeaGreen background on pass and IndianRed on fail, with white text. Null strings are
            // written as empty.
            for (int i = 0; i < cells.Length; i++)
            {
                Brush? bg = null;
                Brush? fg = null;
                if (i == resultCellIndex)
                {
                    bg = pass ? Brushes.SeaGreen : Brushes.IndianRed;
                    fg = Brushes.White;
                }
                r.Cells.Add(Cell(new Run(cells[i] ?? ""), header: false, bg: bg, fg: fg));
            }
            t.RowGroups[0].Rows.Add(r);
        }

        /// <summary>
        /// Padding is 6 DIU on the sides, and 3 above and below for headers or 2 for body cells.
        /// Only a bottom border is drawn, so rows appear as ruled lines. Headers get a light gray
        /// fill unless a background is given.
        /// </summary>
        private static TableCell Cell(Inline inline, bool header = false, Brush? bg = null, Brush? fg = null)
        {
            var p = new Paragraph(inline) { Margin = new Thickness(0) };
            if (fg != null) p.Foreground = fg;

            var cell = new TableCell(p)
            {
                Padding = new Thickness(6, header ? 3 : 2, 6, header ? 3 : 2),
                BorderBrush = header ? Brushes.Gray : Brushes.LightGray,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = bg ?? (header ? new SolidColorBrush(Color.FromRgb(245, 245, 245)) : Brushes.Transparent)
            };
            return cell;
        }



        /// <summary>
        /// Returns false for a null sequence. If Any throws, the sequence is walked by hand
        /// instead, and the first element found returns true.
        /// </summary>
        private static bool HasAny<T>(IEnumerable<T>? rows)
        {
            if (rows == null) return false;
            try
            {
                return rows.Any();
            }
            catch
            {
                foreach (var _ in rows) return true;
                return false;
            }
        }


        /// <summary>
        /// Non-bitmap sources come back as null. Empty bitmaps are returned unchanged.
        /// </summary>
        private static BitmapSource? MaskCurrentDiagramForLoadsOnly(ImageSource? src)
        {
            if (src is not BitmapSource bmp) return src as BitmapSource;
            if (bmp.PixelWidth <= 0 || bmp.PixelHeight <= 0) return bmp;

            int w = bmp.PixelWidth;
            int h = bmp.PixelHeight;

            // Removes 1% of the height from the top and 31% from the bottom. For h = 1000 that is
            // 10 and 310 rows, leaving a 680-row band starting at row 10.
            int topCut = Math.Max(0, (int)Math.Round(h * 0.01));
            int bottomCut = Math.Max(0, (int)Math.Round(h * 0.31));
            int cropH = h - topCut - bottomCut;
            // When the band would be under 32 rows the full height is used. For h = 40: topCut 0,
            // bottomCut 12, cropH 28, so the whole 40 rows are kept.
            if (cropH < 32)
            {
                cropH = h;
            }

            // Freezing makes the crop read-only. If building the crop throws, the uncropped bitmap
            // is returned.
            try
            {
                var cropped = new CroppedBitmap(bmp, new Int32Rect(0, topCut, w, cropH));
                cropped.Freeze();
                return cropped;
            }
            catch
            {
                return bmp;
            }
        }

        /// <summary>
        /// Sizes a diagram to the content width and then shrinks it, keeping its aspect ratio, to
        /// fit the height left on the page. The caller gives the vertical space it keeps for other
        /// content.
        /// </summary>
        private static Block DiagramImageBlock(
            ImageSource? src,
            FlowDocument doc,
            double reservedVerticalSpaceDiu)
        {
            if (src == null)
                return new Paragraph(new Run("(no image)")) { Margin = new Thickness(0) };

            double contentW = ContentWidthDIU(doc);
            // Give the diagram the page height left after the reserved vertical space.
            double availH = Math.Max(160.0, ContentHeightDIU(doc) - reservedVerticalSpaceDiu);

            // Use source aspect ratio from pixels, not ActualWidth/ActualHeight.
            double naturalW = contentW;
            double naturalH = availH;
            // Bitmap size is turned into 1/96-inch units from its pixels and DPI, with 96 used
            // when DPI is zero. A 1400×700 pixel bitmap at 192 DPI is 700×350 units.
            if (src is BitmapSource bmp2 && bmp2.PixelWidth > 0 && bmp2.PixelHeight > 0)
            {
                double dpiX = bmp2.DpiX > 0.000001 ? bmp2.DpiX : 96.0;
                double dpiY = bmp2.DpiY > 0.000001 ? bmp2.DpiY : 96.0;
                naturalW = bmp2.PixelWidth * 96.0 / dpiX;
                naturalH = bmp2.PixelHeight * 96.0 / dpiY;
            }
            else
            {
                try
                {
                    // Other image sources use their Width and Height, ignoring NaN or near-zero
                    // values. Any exception leaves the page-based defaults in place.
                    if (!double.IsNaN(src.Width) && src.Width > 0.000001) naturalW = src.Width;
                    if (!double.IsNaN(src.Height) && src.Height > 0.000001) naturalH = src.Height;
                }
                catch { }
            }
            if (naturalW < 0.000001) naturalW = contentW;
            if (naturalH < 0.000001) naturalH = availH;

            double outW = contentW;
            // Width is fixed first, then height follows the ratio. With contentW 700 and a 700×350
            // image, outH is 350.
            double outH = (outW * naturalH) / naturalW;

            // If it doesn't fit the available height, shrink proportionally.
            if (outH > availH)
            {
                // A 1000×2000 image on 700 width would need 1400 height. With availH 900, outH
                // becomes 900 and outW becomes 450.
                outH = availH;
                outW = (outH * naturalW) / naturalH;
            }

            var img = new System.Windows.Controls.Image
            {
                Source = src,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Width = outW,
                Height = outH
            };

            // The image is wrapped in a Border inside a BlockUIContainer so it can sit among the
            // FlowDocument's blocks as a left-aligned block.
            var container = new BlockUIContainer(new Border
            {
                Child = img,
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0)
            });
            container.Margin = new Thickness(0);
            return container;
        }

        private static Block ImageBlock(ImageSource? src, FlowDocument doc, double widthFraction)
        {
            if (src == null)
                return new Paragraph(new Run("(no image)")) { Margin = new Thickness(0) };

            // The fraction is clamped to 0.10–1.0, so 0.05 becomes 0.10 and 1.5 becomes 1.0 of the
            // content width.
            if (widthFraction < 0.10) widthFraction = 0.10;
            if (widthFraction > 1.0) widthFraction = 1.0;

            double contentW = ContentWidthDIU(doc) * widthFraction;

            // Only the width is set; Stretch.Uniform derives the height from the image's own
            // aspect ratio. No page-height limit is applied here, unlike DiagramImageBlock.
            var img = new System.Windows.Controls.Image
            {
                Source = src,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Width = contentW
            };

            // The image sits inline in a zero-margin paragraph rather than in a BlockUIContainer.
            return new Paragraph
            {
                Margin = new Thickness(0),
                Inlines = { new InlineUIContainer(img) }
            };
        }



        private static Block TableBlock(
            Table table,
            FlowDocument hostDoc,
            bool keepTogether,
            double? rasterDpi = null)
        {
            // A null table becomes an empty paragraph, so callers can always add the result to the
            // document.
            if (table == null)
                return new Paragraph(new Run("")) { Margin = new Thickness(0) };

            // A table with no margin set gets 6 DIU of space below it. Any margin already set is
            // kept.
            if (table.Margin == default(Thickness)) table.Margin = new Thickness(0, 0, 0, 6);
            // Tables not kept together stay live and may be split across pages. Kept-together
            // tables become a bitmap rendered at 192 DPI unless another DPI is passed.
            if (!keepTogether) return table;

            return TableAsImageBlock(table, hostDoc, rasterDpi ?? 192.0);
        }




        /// <summary>
        /// Renders a Table into a BlockUIContainer containing a bitmap snapshot.
        /// This prevents PDF pagination from splitting the table across pages.
        /// The snapshot height is clamped to the host page content height.
        /// </summary>
        private static Block TableAsImageBlock(Table table, FlowDocument hostDoc, double dpi)
        {
            // Re-instantiate from XAML to avoid WPF "element already has a parent" issues.
            Table? snapshotTbl;
            // XamlWriter.Save followed by XamlReader.Parse gives a separate copy with no parent.
            // If either step fails, the live table is returned and may still break across pages.
            try
            {
                var tblXaml = XamlWriter.Save(table);
                snapshotTbl = XamlReader.Parse(tblXaml) as Table;
            }
            catch
            {
                snapshotTbl = null;
            }
            if (snapshotTbl == null)
                return table;

            double contentW = ContentWidthDIU(hostDoc);

            // With zero page padding and infinite column width, the snapshot document lays out as
            // one column exactly as wide as the viewer. Font family and size come from the host
            // document so the snapshot matches the surrounding text.
            var snapDoc = new FlowDocument
            {
                PagePadding = new Thickness(0),
                ColumnWidth = double.PositiveInfinity,
                ColumnGap = 0,
                FontFamily = hostDoc != null ? hostDoc.FontFamily : new FontFamily("Segoe UI"),
                FontSize = hostDoc != null ? hostDoc.FontSize : 11,
                Background = Brushes.Transparent
            };
            snapDoc.Blocks.Add(snapshotTbl);

            var viewer = new FlowDocumentScrollViewer
            {
                Document = snapDoc,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                IsToolBarVisible = false,
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                Width = Math.Max(1.0, contentW)
            };
            // The viewer never enters a window, so it is measured at content width with unbounded
            // height and then arranged at its desired height before capture. Without this, the
            // element would have no size to render.
            viewer.Measure(new Size(viewer.Width, double.PositiveInfinity));
            viewer.Arrange(new Rect(0, 0, viewer.Width, viewer.DesiredSize.Height));
            viewer.UpdateLayout();

            // If the capture yields nothing, the live table is returned instead of an empty image.
            var bmp = CaptureElementToBitmap(viewer, dpi, true);
            if (bmp == null)
                return table;

            // The bitmap is shown at content width. Its height follows from Stretch.Uniform.
            var img = new System.Windows.Controls.Image
            {
                Source = bmp,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Width = contentW
            };
            // Clamp oversized block snapshots to the page content height.
            double hostH = ContentHeightDIU(hostDoc);
            // The height cap applies only when ContentHeightDIU gives more than 100.
            // Stretch.Uniform then narrows a tall snapshot instead of clipping it.
            if (hostH > 100)
                img.MaxHeight = hostH;

            var cont = new BlockUIContainer(new Border
            {
                Child = img,
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 0, 0, 6)
            });
            cont.Margin = new Thickness(0);
            return cont;
        }







        // ------------------------------------------------------------
        // FlowDocument <-> PDF (A4, footer on every page)
        // ------------------------------------------------------------

        /// <summary>
        /// Writes a FlowDocument to PDF without a printer: the document is
        /// paginated to A4 with a page footer, each page is rendered to a
        /// 192-DPI bitmap and embedded as a full-page JPEG in the PDF.
        /// </summary>
        public static void ExportFlowDocumentToPdf(FlowDocument? doc, string? pdfPath)
        {
            // A null document is a silent no-op, while a blank path is an error.
            if (doc == null) return;
            if (string.IsNullOrWhiteSpace(pdfPath))
                throw new ArgumentException("PDF path is required.", nameof(pdfPath));

            string? outDir = null;
            // A path with no directory part, or one that GetDirectoryName rejects, leaves outDir
            // empty, and no directory is created.
            try { outDir = Path.GetDirectoryName(pdfPath); } catch { outDir = null; }
            if (!string.IsNullOrWhiteSpace(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir!);

            // The base paginator is set to A4 and counts its pages before FooterPaginator wraps
            // it. PageCount on the wrapper is read afterwards in the render loop.
            var basePaginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            basePaginator.PageSize = new Size(A4W, A4H); // A4 at 96 WPF units/in
            var dynamicPaginator = basePaginator as DynamicDocumentPaginator;
            if (dynamicPaginator != null) dynamicPaginator.ComputePageCount();
            else basePaginator.ComputePageCount();
            var paginator = new FooterPaginator(basePaginator, DefaultFooter);
            paginator.PageSize = new Size(A4W, A4H);

            const double dpi = 192.0;           // x2 of 96: crisp on real printers
            // At 192 DPI each WPF unit becomes two pixels. A page 100 units wide gives a bitmap
            // 200 pixels wide.
            int pxW = Math.Max(1, (int)Math.Round(paginator.PageSize.Width * dpi / 96.0));
            int pxH = Math.Max(1, (int)Math.Round(paginator.PageSize.Height * dpi / 96.0));

            var pageJpegs = new List<byte[]>();
            // Each page is drawn into its own RenderTargetBitmap at 192 DPI, encoded as JPEG at
            // quality 92 and held in memory until every page is done.
            for (int i = 0; i < paginator.PageCount; i++)
            {
                var page = paginator.GetPage(i);

                var rtb = new RenderTargetBitmap(pxW, pxH, dpi, dpi, PixelFormats.Pbgra32);
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    // Paint white explicitly: a transparent page would show
                    // through as black in the JPEG.
                    dc.DrawRectangle(Brushes.White, null,
                        new Rect(0, 0, paginator.PageSize.Width, paginator.PageSize.Height));
                    // Stretch.Fill with top-left alignment maps the page visual onto the full page
                    // rectangle, drawn over the white background.
                    var vb = new VisualBrush(page.Visual)
                    {
                        Stretch = Stretch.Fill,
                        AlignmentX = AlignmentX.Left,
                        AlignmentY = AlignmentY.Top
                    };
                    dc.DrawRectangle(vb, null,
                        new Rect(0, 0, paginator.PageSize.Width, paginator.PageSize.Height));
                }
                rtb.Render(dv);
                // Freezing the rendered bitmap before encoding makes it read-only.
                rtb.Freeze();

                var enc = new JpegBitmapEncoder { QualityLevel = 92 };
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using var ms = new MemoryStream();
                enc.Save(ms);
                pageJpegs.Add(ms.ToArray());
            }

            // PDF user space is 1/72": a WPF unit (1/96") is exactly 3/4 PDF pt.
            const double ptPerWpfUnit = 0.75;
            // Pixel size sets the image resolution, and the point size sets the PDF page size. 96
            // WPF units, one inch, become 72 pt.
            WriteSimpleImagePdf(
                pdfPath!, pageJpegs,
                pxW, pxH,
                A4W * ptPerWpfUnit,
                A4H * ptPerWpfUnit);
        }

        /// <summary>
        /// Prints the FlowDocument on A4 portrait with a page footer through the
        /// print dialog, preselecting "Microsoft Print to PDF" when available.
        /// </summary>
        public static void ExportFlowDocumentToPdf(FlowDocument? doc, Window owner)
        {
            // Same A4 pagination and footer as the file export, but the output goes to a printer
            // queue chosen in the print dialog.
            if (doc == null) return;

            // Prefer Microsoft Print to PDF when available. Fall back to default selection.
            PrintQueue? pdfQueue = null;
            // Any failure to reach the local print server or to find the queue leaves pdfQueue
            // null, and the dialog keeps its default printer.
            try
            {
                var server = new LocalPrintServer();
                pdfQueue = server.GetPrintQueue("Microsoft Print to PDF");
            }
            catch { /* ignore */ }

            var basePaginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            basePaginator.PageSize = new Size(A4W, A4H);
            var dynamicPaginator = basePaginator as DynamicDocumentPaginator;
            if (dynamicPaginator != null) dynamicPaginator.ComputePageCount();
            else basePaginator.ComputePageCount();

            var paginator = new FooterPaginator(basePaginator, DefaultFooter);
            paginator.PageSize = new Size(A4W, A4H);

            var dlg = new System.Windows.Controls.PrintDialog();
            if (pdfQueue != null) dlg.PrintQueue = pdfQueue;
            // The ticket is forced to A4 portrait so the printer matches the paginator's page
            // size.
            var pt = dlg.PrintTicket ?? new PrintTicket();
            pt.PageOrientation = PageOrientation.Portrait;
            pt.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
            dlg.PrintTicket = pt;

            // Printing happens only when the user confirms the dialog. Cancelling or closing it
            // prints nothing.
            if (dlg.ShowDialog() == true)
                dlg.PrintDocument(paginator, "FemBeam - Design Report");
        }

    }
}
