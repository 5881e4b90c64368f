/*
 * Builds parts of a WPF FlowDocument report and writes image-only PDF files. Chapters are appended
 * through AddChapter, which returns a TocEntry anchored at the chapter banner; the caller collects
 * these entries and, once the document is complete, passes them to FillTocWithPages, which
 * paginates at A4 size and rebuilds the table-of-contents section with page numbers.
 * BuildCoverPage and AppendJointDesignChapter add tables and headings through shared helpers such
 * as NewTable, AddRow and TableBlock. CaptureElementToBitmap and the DIU-to-pixel helpers size
 * raster output, and WriteSimpleImagePdf turns a list of same-sized JPEG pages into a PDF. The
 * reflection getters read named properties from loosely typed objects and fall back to defaults
 * instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FemBeam.CoreModel;
using ZennoDor.SectionLibrary;
using FemBeam.TemporaryStructures;
using IOPath = System.IO.Path;
using WinBox = System.Windows.MessageBox;
using WinBtns = System.Windows.MessageBoxButton;
using WinIcon = System.Windows.MessageBoxImage;
using WinRes = System.Windows.MessageBoxResult;

namespace FemBeam.Reporting
{
    public static partial class ReportExporter
    {
        /// <summary>
        /// Writes a minimal valid PDF that contains one JPEG image per page.
        /// </summary>
        private static void WriteSimpleImagePdf(string pdfPath, IList<byte[]> jpegPages, int imagePixelWidth, int imagePixelHeight, double pageWidthPt, double pageHeightPt)
        {
            // Checked before the file is opened, so an empty page list leaves any existing file at
            // pdfPath untouched.
            if (jpegPages == null || jpegPages.Count == 0)
                throw new InvalidOperationException("The report has no pages to export.");

            // FileMode.Create overwrites an existing file, and FileShare.None keeps other readers
            // out while the file is only partly written.
            using (var fs = new FileStream(pdfPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Byte offset of each object's start, in object-number order; the xref table below
                // is written straight from this list, so objects must be written in ascending
                // number order.
                var offsets = new List<long>();

                WriteAscii(fs, "%PDF-1.4\n");
                // Binary comment required to tell viewers this file contains raw bytes.
                fs.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }, 0, 6);

                // Objects 1 and 2 are the catalog and page tree, and each page uses three more
                // (page, content, image). For 2 pages that gives objects 3-5 and 6-8, so
                // maxObjectNumber is 8.
                int maxObjectNumber = 2 + jpegPages.Count * 3;

                // 1 Catalog
                offsets.Add(fs.Position);
                WriteAscii(fs, "1 0 obj\n");
                WriteAscii(fs, "<< /Type /Catalog /Pages 2 0 R >>\n");
                WriteAscii(fs, "endobj\n");

                // 2 Pages
                offsets.Add(fs.Position);
                WriteAscii(fs, "2 0 obj\n");
                WriteAscii(fs, "<< /Type /Pages /Count ");
                // Invariant culture keeps digits ASCII and free of group separators, which the PDF
                // syntax requires.
                WriteAscii(fs, jpegPages.Count.ToString(CultureInfo.InvariantCulture));
                WriteAscii(fs, " /Kids [");
                for (int i = 0; i < jpegPages.Count; i++)
                {
                    // Must match the numbering in the loop below, or the /Kids array points to the
                    // wrong objects.
                    int pageObj = 3 + i * 3;
                    WriteAscii(fs, pageObj.ToString(CultureInfo.InvariantCulture));
                    WriteAscii(fs, " 0 R ");
                }
                WriteAscii(fs, "] >>\n");
                WriteAscii(fs, "endobj\n");

                for (int i = 0; i < jpegPages.Count; i++)
                {
                    int pageObj = 3 + i * 3;
                    int contentObj = pageObj + 1;
                    int imageObj = pageObj + 2;
                    // The resource name only has to be unique within a page; /Im1, /Im2 and so on
                    // also make each page's content stream reference its own image.
                    string imageName = "/Im" + (i + 1).ToString(CultureInfo.InvariantCulture);
                    // The cm operator scales the image's unit square to the whole page, so every
                    // image is stretched to pageWidthPt by pageHeightPt whatever its pixel aspect
                    // ratio.
                    string contentText =
                        "q\n" +
                        FormatPdfNumber(pageWidthPt) + " 0 0 " + FormatPdfNumber(pageHeightPt) + " 0 0 cm\n" +
                        imageName + " Do\nQ\n";
                    byte[] contentBytes = Encoding.ASCII.GetBytes(contentText);
                    byte[] jpegBytes = jpegPages[i];

                    // Page object
                    offsets.Add(fs.Position);
                    WriteAscii(fs, pageObj.ToString(CultureInfo.InvariantCulture) + " 0 obj\n");
                    WriteAscii(fs, "<< /Type /Page /Parent 2 0 R ");
                    // MediaBox is in PDF points, while /Width and /Height on the image object are
                    // pixels; the two are independent.
                    WriteAscii(fs, "/MediaBox [0 0 " + FormatPdfNumber(pageWidthPt) + " " + FormatPdfNumber(pageHeightPt) + "] ");
                    WriteAscii(fs, "/Resources << /XObject << " + imageName + " " + imageObj.ToString(CultureInfo.InvariantCulture) + " 0 R >> >> ");
                    WriteAscii(fs, "/Contents " + contentObj.ToString(CultureInfo.InvariantCulture) + " 0 R >>\n");
                    WriteAscii(fs, "endobj\n");

                    // Content stream
                    offsets.Add(fs.Position);
                    WriteAscii(fs, contentObj.ToString(CultureInfo.InvariantCulture) + " 0 obj\n");
                    // The length equals the exact byte count of the content stream; the text
                    // already ends with a newline, so endstream starts on its own line without an
                    // extra byte.
                    WriteAscii(fs, "<< /Length " + contentBytes.Length.ToString(CultureInfo.InvariantCulture) + " >>\n");
                    WriteAscii(fs, "stream\n");
                    fs.Write(contentBytes, 0, contentBytes.Length);
                    WriteAscii(fs, "endstream\n");
                    WriteAscii(fs, "endobj\n");

                    // JPEG image object. DCTDecode lets PDF viewers decode the JPEG directly.
                    offsets.Add(fs.Position);
                    WriteAscii(fs, imageObj.ToString(CultureInfo.InvariantCulture) + " 0 obj\n");
                    WriteAscii(fs, "<< /Type /XObject /Subtype /Image ");
                    // The same pixel size and the DeviceRGB colour space are declared for every
                    // page, so each JPEG in jpegPages has to be an RGB image of imagePixelWidth by
                    // imagePixelHeight.
                    WriteAscii(fs, "/Width " + imagePixelWidth.ToString(CultureInfo.InvariantCulture) + " ");
                    WriteAscii(fs, "/Height " + imagePixelHeight.ToString(CultureInfo.InvariantCulture) + " ");
                    WriteAscii(fs, "/ColorSpace /DeviceRGB /BitsPerComponent 8 ");
                    WriteAscii(fs, "/Filter /DCTDecode ");
                    // The length counts only the JPEG bytes; the newline written before endstream
                    // is an end-of-line marker outside that count.
                    WriteAscii(fs, "/Length " + jpegBytes.Length.ToString(CultureInfo.InvariantCulture) + " >>\n");
                    WriteAscii(fs, "stream\n");
                    fs.Write(jpegBytes, 0, jpegBytes.Length);
                    WriteAscii(fs, "\nendstream\n");
                    WriteAscii(fs, "endobj\n");
                }

                // Recorded before writing xref, because startxref at the end must give this exact
                // position.
                long xrefOffset = fs.Position;
                WriteAscii(fs, "xref\n");
                // The subsection covers objects 0 to maxObjectNumber; entry 0 is the required
                // free-list head with generation 65535.
                WriteAscii(fs, "0 " + (maxObjectNumber + 1).ToString(CultureInfo.InvariantCulture) + "\n");
                WriteAscii(fs, "0000000000 65535 f \n");
                for (int i = 0; i < offsets.Count; i++)
                {
                    // Each entry is exactly 20 bytes (10-digit offset, space, 5-digit generation,
                    // space, n, space, newline), as the fixed-width xref format requires.
                    WriteAscii(fs, offsets[i].ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
                }

                WriteAscii(fs, "trailer\n");
                // /Size is one more than the highest object number because it counts object 0.
                WriteAscii(fs, "<< /Size " + (maxObjectNumber + 1).ToString(CultureInfo.InvariantCulture) + " /Root 1 0 R >>\n");
                WriteAscii(fs, "startxref\n");
                WriteAscii(fs, xrefOffset.ToString(CultureInfo.InvariantCulture) + "\n");
                WriteAscii(fs, "%%EOF");
            }
        }

        private static void WriteAscii(Stream stream, string text)
        {
            // Null streams or text are skipped silently. Encoding.ASCII writes '?' for any
            // non-ASCII character, so callers must pass only ASCII PDF syntax.
            if (stream == null || text == null) return;
            byte[] b = Encoding.ASCII.GetBytes(text);
            stream.Write(b, 0, b.Length);
        }

        private static string FormatPdfNumber(double value)
        {
            // Gives at most three decimals and no trailing zeros with a '.' separator, e.g.
            // 595.2756 becomes "595.276" and 842.0 becomes "842".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // =====================================================================
        //  Word / PDF export
        // =====================================================================
        public static void ExportToWord(ReportData data, string docxPath)
        {
            WinBox.Show("Word export not implemented yet.", "Export", WinBtns.OK, WinIcon.Information);
        }

        /// <summary>
        /// Renders a visual to a bitmap at the requested DPI.
        /// </summary>
        public static BitmapSource CaptureElementToBitmap(FrameworkElement element, double dpi, bool ignoreRenderTransform)
        {
            // Returns null rather than throwing, so callers must handle a missing bitmap.
            if (element == null) return null;

            // An element that was never laid out reports 0 here; clamping to 1 lets the check
            // below catch that case and force a layout pass.
            double w = Math.Max(1.0, element.ActualWidth);
            double h = Math.Max(1.0, element.ActualHeight);
            if (w <= 1.0 || h <= 1.0)
            {
                // Measures with unlimited space and arranges at the desired size, so the bitmap
                // uses the element's natural size. An element that really is 1 DIU wide or tall
                // also goes through this path.
                element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                element.Arrange(new Rect(element.DesiredSize));
                element.UpdateLayout();
                w = Math.Max(w, element.RenderSize.Width);
                h = Math.Max(h, element.RenderSize.Height);
            }

            // Saved before the try so the finally block can restore it even if rendering throws.
            Transform previousTransform = element.RenderTransform;
            try
            {
                if (ignoreRenderTransform)
                {
                    element.RenderTransform = Transform.Identity;
                    element.UpdateLayout();
                }

                // Converts DIU (1/96 inch) to pixels at the requested DPI; for example 200 DIU at
                // 300 DPI gives 625 pixels, never less than 1.
                int pixelWidth = Math.Max(1, (int)Math.Round(w * dpi / 96.0));
                int pixelHeight = Math.Max(1, (int)Math.Round(h * dpi / 96.0));
                var rtb = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
                var dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    // Drawing through a VisualBrush into a rectangle at the origin captures the
                    // element at (0,0) regardless of its position in its parent.
                    var vb = new VisualBrush(element);
                    dc.DrawRectangle(vb, null, new Rect(0, 0, w, h));
                }
                rtb.Render(dv);
                // Freezing makes the bitmap read-only and usable from other threads.
                rtb.Freeze();
                return rtb;
            }
            finally
            {
                if (ignoreRenderTransform)
                {
                    element.RenderTransform = previousTransform;
                    element.UpdateLayout();
                }
            }
        }

        // Text area width inside a page, in DIU = 1/96 in
        public static double ContentWidthDIU(FlowDocument doc)
        {
            // With no document, a fixed width is returned instead of reading page settings.
            if (doc == null) return 681.92;
            // FlowDocument.PageWidth is NaN when unset; NaN > 0 is false, so the A4W fallback is
            // used in that case too.
            double pageWidth = doc.PageWidth > 0.0 ? doc.PageWidth : A4W;
            Thickness p = doc.PagePadding;
            // Clamped at zero so that padding wider than the page cannot yield a negative width.
            return Math.Max(0.0, pageWidth - p.Left - p.Right);
        }

        public static double ContentHeightDIU(FlowDocument doc)
        {
            if (doc == null) return 1010.24;
            // Same fallback rule as the width: a non-positive or NaN PageHeight uses A4H.
            double pageHeight = doc.PageHeight > 0.0 ? doc.PageHeight : A4H;
            Thickness p = doc.PagePadding;
            return Math.Max(0.0, pageHeight - p.Top - p.Bottom);
        }


        /// <summary>Converts a device-independent length in 1/96 inch to raster pixels.</summary>
        public static int DiuToPixels(double diu, double dpi)
        {
            // Rounds to the nearest pixel (ties to even) and never returns less than 1, so raster
            // sizes are always valid.
            return Math.Max(1, (int)Math.Round(diu * dpi / 96.0));
        }

        /// <summary>Printable A4 text-area width, in raster pixels at the requested DPI.</summary>
        public static int ContentWidthPx(double dpi, FlowDocument doc = null)
        {
            // A null doc uses the fallback width from ContentWidthDIU.
            return DiuToPixels(ContentWidthDIU(doc), dpi);
        }

        // ---------- small helpers ----------
        private static string F(double? x, string fmt)
        {
            // Missing, NaN and infinite values all become an empty cell text rather than "NaN" or
            // "∞".
            if (!x.HasValue) return "";
            if (double.IsNaN(x.Value) || double.IsInfinity(x.Value)) return "";
            return x.Value.ToString(fmt, CultureInfo.InvariantCulture);
        }

        private static bool IsValid(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        /// <summary>
        /// Maps missing or non-finite values to negative infinity, so in comparisons they rank
        /// below every finite number.
        /// </summary>
        private static double SafeVal(double? x)
        {
            if (!x.HasValue) return double.NegativeInfinity;
            if (double.IsNaN(x.Value) || double.IsInfinity(x.Value)) return double.NegativeInfinity;
            return x.Value;
        }

        /// <summary>
        /// Tries each property name in order and returns the first value that converts to an int;
        /// names are matched case-insensitively and may be non-public.
        /// </summary>
        private static int GetInt(object obj, params string[] names)
        {
            if (obj == null) return 0;
            Type type = obj.GetType();
            foreach (string name in names ?? new string[0])
            {
                // Blank names are skipped instead of being passed to reflection.
                if (string.IsNullOrWhiteSpace(name)) continue;
                try
                {
                    // With IgnoreCase, two properties that differ only by case make GetProperty
                    // throw; the catch below turns that into "try the next name".
                    PropertyInfo pi = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    if (pi == null) continue;
                    object v = pi.GetValue(obj, null);
                    if (v == null) continue;
                    if (v is int) return (int)v;
                    if (v is int?) { int? n = (int?)v; if (n.HasValue) return n.Value; }
                    int parsed;
                    // Other types go through their invariant string form, so a string "42" yields
                    // 42 while a double 3.7 fails to parse and the next name is tried.
                    if (int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return parsed;
                }
                catch { }
            }
            // Zero when no name yields a convertible value, so callers cannot tell a missing
            // property from a real 0.
            return 0;
        }
        private static double GetDouble(object obj, params string[] names)
        {
            if (obj == null) return 0.0;
            Type type = obj.GetType();
            foreach (string name in names ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                try
                {
                    PropertyInfo pi = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    if (pi == null) continue;
                    object v = pi.GetValue(obj, null);
                    if (v == null) continue;
                    // Exact numeric types are unboxed directly; float and int are widened to
                    // double.
                    if (v is double) return (double)v;
                    if (v is float) return (float)v;
                    if (v is int) return (int)v;
                    double parsed;
                    // Other values such as decimal or long are parsed from their invariant text;
                    // NumberStyles.Any also accepts signs, exponents and thousands separators.
                    if (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)) return parsed;
                }
                catch { }
            }
            return 0.0;
        }
        private static bool GetBool(object obj, params string[] names)
        {
            if (obj == null) return false;
            Type type = obj.GetType();
            foreach (string name in names ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                try
                {
                    PropertyInfo pi = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    if (pi == null) continue;
                    object v = pi.GetValue(obj, null);
                    if (v == null) continue;
                    // Only a real bool or the text "True"/"False" in any letter case counts; an
                    // int 1 gives "1", which fails to parse, so the next name is tried.
                    if (v is bool) return (bool)v;
                    bool parsed;
                    if (bool.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out parsed)) return parsed;
                }
                catch { }
            }
            return false;
        }
        private static string GetString(object obj, params string[] names)
        {
            if (obj == null) return null;
            Type type = obj.GetType();
            foreach (string name in names ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                try
                {
                    PropertyInfo pi = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    if (pi == null) continue;
                    object v = pi.GetValue(obj, null);
                    if (v == null) continue;
                    // The first non-null property wins whatever its type, converted with invariant
                    // culture; null means no name matched.
                    return Convert.ToString(v, CultureInfo.InvariantCulture);
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Adds a chapter banner and returns a TOC entry whose page number is resolved during the
        /// WPF layout pass.
        /// </summary>
        private static TocEntry AddChapter(FlowDocument doc, string title)
        {
            // keepWithNext is true so the banner is not left alone at the bottom of a page, away
            // from the chapter content.
            Block banner = ChapterBanner(title, true);
            doc.Blocks.Add(banner);

            TextPointer anchor = null;
            // The anchor is the start of the banner itself, so the page found later is the page
            // where the banner lands.
            try { anchor = banner != null ? banner.ContentStart : (doc != null ? doc.ContentStart : null); }
            catch { anchor = null; }

            // Page stays 0 (shown blank) until FillTocWithPages resolves it from the anchor.
            return new TocEntry { Title = title, Anchor = anchor, Page = 0 };
        }

        /// <summary>
        /// Resolves the chapter page numbers on the A4 FlowDocument paginator and rewrites
        /// the TOC. The paginator positions are taken from the banner anchors themselves.
        /// </summary>
        private static void FillTocWithPages(FlowDocument doc, Section tocSection, List<TocEntry> entries)
        {
            if (doc == null || tocSection == null || entries == null || entries.Count == 0) return;

            // Rewriting the TOC with page numbers can change its height and move later chapters,
            // so a second pass repaginates and writes the numbers again against the new layout.
            for (int pass = 0; pass < 2; pass++)
            {
                DocumentPaginator paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
                // Pagination is forced to A4, so the page numbers refer to A4 pages whatever
                // PageWidth and PageHeight the document has.
                paginator.PageSize = new Size(A4W, A4H);

                var dynamicPaginator = paginator as DynamicDocumentPaginator;
                // Without a dynamic paginator no position can be mapped to a page, so the TOC is
                // written once with blank page cells and the method exits.
                if (dynamicPaginator == null)
                {
                    tocSection.Blocks.Clear();
                    tocSection.Blocks.Add(ChapterBanner("Table of contents"));
                    Table fallback = NewTable(new double[] { 520, 60 });
                    AddHeader(fallback, new[] { "Chapter", "Page" });
                    foreach (TocEntry e in entries)
                        AddRow(fallback, new[] { e.Title ?? "", "" });
                    tocSection.Blocks.Add(fallback);
                    return;
                }

                // Completes pagination up front so GetPageNumber can resolve anchors anywhere in
                // the document.
                dynamicPaginator.ComputePageCount();
                foreach (TocEntry e in entries)
                {
                    int zeroBasedPage = -1;
                    try
                    {
                        if (e.Anchor != null)
                            zeroBasedPage = dynamicPaginator.GetPageNumber(e.Anchor);
                    }
                    catch
                    {
                        zeroBasedPage = -1;
                    }
                    // Converts to one-based page numbers, with 0 meaning unresolved; for example a
                    // banner on the third page gives 2 and is stored as 3.
                    e.Page = zeroBasedPage >= 0 ? zeroBasedPage + 1 : 0;
                }

                // The section is cleared and rebuilt each pass, so repeated passes never duplicate
                // the table.
                tocSection.Blocks.Clear();
                tocSection.Blocks.Add(ChapterBanner("Table of contents"));
                Table table = NewTable(new double[] { 520, 60 });
                AddHeader(table, new[] { "Chapter", "Page" });
                foreach (TocEntry e in entries)
                    AddRow(table, new[] { e.Title ?? "", e.Page > 0 ? e.Page.ToString(CultureInfo.InvariantCulture) : "" });
                tocSection.Blocks.Add(table);
                // An empty small paragraph after the table adds spacing before the next content.
                tocSection.Blocks.Add(ParaSmall("", false));
            }
        }

        private static void BuildCoverPage(FlowDocument doc, ReportData m)
        {
            // Blank or missing titles fall back to a fixed report title.
            string title = (m != null && !string.IsNullOrWhiteSpace(m.Title)) ? m.Title : "FemBeam - Design Report";

            doc.Blocks.Add(new Paragraph(new Run(title))
            {
                FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 40, 0, 20)
            });

            var cov = m != null ? m.Cover : null;

            // Logo (when provided)
            BitmapSource logo = cov != null ? cov.LogoImage : null;
            if (logo != null)
            {
                double contentW = ContentWidthDIU(doc);
                double maxLogoW = contentW * 0.5;                                  // < 50 % of the work area
                // Natural width in DIU is pixels × 96 / DPI; for example 1200 px at 300 DPI is 384
                // DIU. A zero DPI is treated as 96 to avoid dividing by zero.
                double naturalW = logo.PixelWidth * 96.0 / (logo.DpiX > 1e-6 ? logo.DpiX : 96.0);
                // The half-DIU tolerance keeps a logo whose size only rounds over the limit at its
                // natural size. Example: with 680 DIU of content width the limit is 340, so the
                // 384 DIU logo is scaled down.
                bool overLimit = naturalW > maxLogoW + 0.5;

                var img = new Image
                {
                    Source = logo,
                    Stretch = overLimit ? Stretch.Uniform : Stretch.None,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true
                };
                if (overLimit)
                {
                    // Uniform keeps aspect ratio, scaled to 50 % of the content width
                    img.Width = maxLogoW;
                    // NaN height lets Uniform stretch derive the height from the width, keeping
                    // the aspect ratio.
                    img.Height = double.NaN;
                }

                // The border's MaxWidth repeats the 50% limit, so the logo cannot grow past it
                // even when not stretched.
                doc.Blocks.Add(new BlockUIContainer(new Border
                {
                    MaxWidth = maxLogoW,
                    Child = img,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 0, 12)
                })
                {
                    Margin = new Thickness(0)
                });
            }

            // ---------------------------------------------------------------
            // Identification block: "Item" | "Value" — first row is a header
            // all other rows are user data.
            // 1 Project number
            // 2 Project name
            // 3 Description of the calculation
            // 4 Designed by
            // 5 Controlled by
            // 6 Date (yyyy-MM-dd)
            // ---------------------------------------------------------------
            double totalW = ContentWidthDIU(doc);
            double itemW = 180.0;
            // The value column keeps at least 200 DIU, so on a very narrow content area the table
            // can be wider than the page instead of collapsing.
            double valueW = Math.Max(200.0, totalW - itemW);

            var cover = new Table { CellSpacing = 0, Margin = new Thickness(0) };
            cover.Columns.Add(new TableColumn { Width = new GridLength(itemW) });
            cover.Columns.Add(new TableColumn { Width = new GridLength(valueW) });
            cover.RowGroups.Add(new TableRowGroup());
            AddHeader(cover, new[] { "Item", "Value" });
            AddRow(cover, new[] { "Project number", cov == null ? "" : (cov.ProjectNumber ?? "") });
            AddRow(cover, new[] { "Project name", cov == null ? "" : (cov.ProjectName ?? "") });
            AddRow(cover, new[] { "Description of the calculation", cov == null ? "" : (cov.CalculationDescription ?? "") });
            AddRow(cover, new[] { "Designed by", cov == null ? "" : (cov.DesignedBy ?? "") });
            AddRow(cover, new[] { "Controlled by", cov == null ? "" : (cov.ControlledBy ?? "") });
            // Dates use a fixed invariant yyyy-MM-dd format; a missing date leaves the cell empty.
            AddRow(cover, new[] { "Date", cov == null || !cov.Date.HasValue ? "" : cov.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
            // With no report data the tables are not kept together and no raster DPI is passed.
            doc.Blocks.Add(TableBlock(cover, doc, m != null && m.KeepTablesTogether, m != null ? m.TableRasterDpi : (double?)null));
        }

        private static Block ChapterBanner(string text)
        {
            // Banners created through this overload do not keep with the next block; chapter
            // headings use the two-argument form with true.
            return ChapterBanner(text, false);
        }

        private static Block ChapterBanner(string text, bool keepWithNext)
        {
            return MakeBanner(text, 14, true, keepWithNext);
        }

        private static Paragraph MakeBanner(string text, double fontSize, bool bold, bool keepWithNext)
        {
            // Null text becomes an empty run, so a banner is always created.
            Inline run = new Run(text ?? "");
            if (bold) run = new Bold(run);
            return new Paragraph(run)
            {
                Margin = new Thickness(0, 6, 0, 10),
                FontSize = fontSize,
                Foreground = Brushes.Black,
                Background = new SolidColorBrush(Color.FromRgb(240, 246, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(180, 200, 235)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 6),
                KeepWithNext = keepWithNext
            };
        }

        private static void ChapterSpacing(FlowDocument doc, ReportData m)
        {
            // Each chapter either starts on a new page or is followed by a 12 DIU spacer
            // paragraph, depending on the report setting.
            if (m != null && m.PageBreakBeforeChapters) PageBreak(doc);
            else doc.Blocks.Add(new Paragraph { Margin = new Thickness(0, 12, 0, 0) });
        }

        private static bool HasJointDesignReportData(ReportData data)
        {
            // Requires each part to be both switched on and non-empty, so an enabled but empty
            // summary or details list does not count.
            if (data == null || data.Joints == null) return false;
            return (data.Joints.IncludeSummary && data.Joints.SummaryRows != null && data.Joints.SummaryRows.Count > 0) ||
                   (data.Joints.IncludeDetails && data.Joints.Details != null && data.Joints.Details.Count > 0);
        }

        /// <summary>
        /// Appends the joint design-check chapter.
        /// </summary>
        private static void AppendJointDesignChapter(FlowDocument doc, ReportData data, List<TocEntry> toc, bool keepTables, double tableDpi)
        {
            // Nothing is added (no banner, no TOC entry) when there is no joint data to show.
            if (!HasJointDesignReportData(data)) return;

            // The banner and its TOC entry are added before the content, so the TOC page is the
            // page where the chapter starts.
            toc.Add(AddChapter(doc, "10. Joint design"));
            JointDesignReportData jd = data.Joints;

            if (jd.IncludeSummary && jd.SummaryRows != null && jd.SummaryRows.Count > 0)
            {
                doc.Blocks.Add(SubHeading("Joint-design summary", true));
                Table t = NewTable(new[] { 95.0, 70.0, 110.0, 95.0, 80.0, 80.0, 110.0, 110.0, 65.0, 65.0 });
                AddHeader(t, new[] { "Joint", "Location", "Type", "Section", "Material", "Topology", "Action source", "Governing check", "Util.", "Status" });
                for (int i = 0; i < jd.SummaryRows.Count; i++)
                {
                    JointReportSummaryRow row = jd.SummaryRows[i];
                    if (row == null) continue;
                    // Null rows are skipped above. The font size 9 and a flag that is true only
                    // when Status equals "OK" in any letter case are passed on to AddRow with each
                    // row.
                    AddRow(t, new[] { SafeJointText(row.Joint), SafeJointText(row.Location), SafeJointText(row.Type), SafeJointText(row.Section), SafeJointText(row.Material), SafeJointText(row.Topology), SafeJointText(row.ActionSource), SafeJointText(row.GoverningCheck), JF(row.Utilization), SafeJointText(row.Status) },
                           9, string.Equals(row.Status, "OK", StringComparison.OrdinalIgnoreCase));
                }
                doc.Blocks.Add(TableBlock(t, doc, keepTables, tableDpi));
            }

            if (jd.IncludeDetails && jd.Details != null && jd.Details.Count > 0)
            {
                for (int i = 0; i < jd.Details.Count; i++)
                {
                    JointReportDetail d = jd.Details[i];
                    if (d == null) continue;

                    doc.Blocks.Add(SubHeading("Welded-section weld: " + SafeJointText(d.Joint), true));
                    // Each joint gets its visual result block before its data table, and both come
                    // after the sub-heading.
                    doc.Blocks.Add(BuildJointVisualResultBlock(d, doc));
                    Table md = NewTable(new[] { 130.0, 180.0, 130.0, 180.0 });
                    AddRow(md, new[] { "Location", SafeJointText(d.Location), "Section", SafeJointText(d.Section) });
                    AddRow(md, new[] { "Topology", SafeJointText(d.Topology), "Material", SafeJointText(d.Material) });
                    AddRow(md, new[] { "Material source", SafeJointText(d.MaterialSource), "Action source", SafeJointText(d.ActionSource) });
                    // Two values share one cell, joined as "fy / fu"; JF formats each number
                    // separately.
                    AddRow(md, new[] { "Shelf effects", SafeJointText(d.ShelfEffects), "fy / fu [MPa]", JF(d.Fy_MPa) + " / " + JF(d.Fu_MPa) });
                    AddRow(md, new[] { "βw / γM2", JF(d.BetaW) + " / " + JF(d.GammaM2), "Governing interface", SafeJointText(d.GoverningInterface) });
                    doc.Blocks.Add(TableBlock(md, doc, keepTables, tableDpi));

                    if (d.WeldLines != null && d.WeldLines.Count > 0)
                    {
                        doc.Blocks.Add(ParaSmall("Weld interfaces", true));
                        Table wt = NewTable(new[] { 150.0, 55.0, 75.0, 75.0, 75.0, 75.0, 75.0, 75.0, 65.0, 65.0 });
                        AddHeader(wt, new[] { "Interface", "Lines", "q∥", "q⊥", "qn", "a prov.", "a req.", "z req.", "Util.", "Status" });
                        for (int j = 0; j < d.WeldLines.Count; j++)
                        {
                            JointWeldLineReportRow row = d.WeldLines[j];
                            if (row == null) continue;
                            // Lines is an integer column formatted with invariant culture; the
                            // numeric columns go through JF, and the OK flag is worked out the
                            // same way as in the summary table.
                            AddRow(wt, new[] { SafeJointText(row.Interface), row.WeldLines.ToString(CultureInfo.InvariantCulture), JF(row.Parallel_NPerMm), JF(row.Transverse_NPerMm), JF(row.Normal_NPerMm), JF(row.ProvidedThroat_mm), JF(row.RequiredThroat_mm), JF(row.RequiredLeg_mm), JF(row.Utilization), SafeJointText(row.Status) },
                                   9, string.Equals(row.Status, "OK", StringComparison.OrdinalIgnoreCase));
                        }
                        doc.Blocks.Add(TableBlock(wt, doc, keepTables, tableDpi));
                    }

                    if (d.Warnings != null && d.Warnings.Count > 0)
                    {
                        // All warnings for one joint are joined into a single small paragraph,
                        // separated by a spaced vertical bar.
                        doc.Blocks.Add(ParaSmall("Warnings: " + string.Join("  |  ", d.Warnings.ToArray()), false));
                    }
                }
            }

            // Spacing or a page break is added after the chapter content, ahead of whatever comes
            // next.
            ChapterSpacing(doc, data);
        }
    }
}
