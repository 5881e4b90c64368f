/*
 * Builds printable WPF reports from a ReportData snapshot: a chaptered full report, a two-part
 * summary report, and A4 pages with a page-number footer. BuildFlowDocument hands Summary
 * detail-level data to BuildSummaryFlowDocument. Otherwise it adds a cover, an empty
 * table-of-contents section and numbered chapters, records a TocEntry for each chapter, and fills
 * the contents section last through FillTocWithPages. BuildFixedDocumentForPreview paginates a
 * flow document at A4 size, wraps the paginator in FooterPaginator and turns each page into a
 * bitmap on a FixedPage. WithFooter returns a footer-wrapped paginator source without rasterising.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FemBeam.Reporting
{
    /// <summary>
    /// Exports ReportData to:
    /// 1) Full report FlowDocument
    /// 2) Summary report FlowDocument
    /// 3) FixedDocument (A4 pages + Page X of Y footer)
    /// </summary>
    public static partial class ReportExporter
    {
        /// <summary>
        /// Most reads of m are null-guarded. With a null m the full-report path is taken, and each
        /// section either passes null to its table builder or adds a placeholder paragraph instead
        /// of data.
        /// </summary>
        public static FlowDocument BuildFlowDocument(ReportData m)
        {
            // A Summary detail level returns the separate summary layout. Every other level, and a
            // null m, falls through to the full chaptered report.
            if (m != null && m.DetailLevel == ReportDetailLevel.Summary)
                return BuildSummaryFlowDocument(m);

            FlowDocument doc = CreateBaseDocument();

            // The cover always sits on its own first page, followed by the contents page, because
            // of the two PageBreak calls.
            BuildCoverPage(doc, m);
            PageBreak(doc);

            // The contents section is added now so it keeps its place after the cover. The
            // reference is kept so FillTocWithPages can fill it once tocEntries holds every
            // chapter. Until then it shows only a heading and a "Generating" placeholder.
            Section toc = new Section();
            doc.Blocks.Add(toc);

            toc.Blocks.Add(ChapterBanner("Table of contents"));
            toc.Blocks.Add(ParaSmall("Generating table of contents...", false));
            PageBreak(doc);

            var tocEntries = new List<TocEntry>();

            // keepTables and dpi are read once here and passed unchanged to every TableBlock call
            // below.
            bool keepTables = (m != null && m.KeepTablesTogether);
            // Any DPI at or below 1e-6, including zero or a negative value, falls back to 192. For
            // example, TableRasterDpi 0 gives 192 and 300 stays 300.
            double dpi = (m != null && m.TableRasterDpi > 0.000001) ? m.TableRasterDpi : 192.0;

            // 1) GEOMETRY
            tocEntries.Add(AddChapter(doc, "1. Geometry"));

            // Detailed per-span geometry rows are preferred. When that list is null or empty, the
            // plain Spans_m list is tabulated instead, or null is passed if m itself is null.
            if (m != null && m.SpanGeometry != null && m.SpanGeometry.Count > 0)
                doc.Blocks.Add(TableBlock(MakeSpanGeometryTable(m.SpanGeometry), doc, keepTables, dpi));
            else
                doc.Blocks.Add(TableBlock(MakeSpansTable(m != null ? m.Spans_m : null), doc, keepTables, dpi));

            doc.Blocks.Add(SubHeading("Supports", true));
            if (m != null && m.Supports != null && m.Supports.Count > 0)
                doc.Blocks.Add(TableBlock(MakeSupportsTable(m.Supports), doc, keepTables, dpi));
            else
                doc.Blocks.Add(ParaSmall("(no supports found)", false));

            doc.Blocks.Add(SubHeading("Beam sketch", true));
            // A missing sketch leaves a visible diagnostic line in the report instead of an empty
            // gap.
            if (m != null && m.GeometrySketch != null)
                doc.Blocks.Add(ImageBlock(m.GeometrySketch, doc, 0.95));
            else
                doc.Blocks.Add(ParaSmall("(no sketch captured)  - check that BuildReportDataSnapshot assigns ReportData.GeometrySketch", false));

            ChapterSpacing(doc, m);

            // 2) MATERIALS AND PROFILES
            tocEntries.Add(AddChapter(doc, "2. Material and sections"));

            doc.Blocks.Add(SubHeading("Materials used", true));
            doc.Blocks.Add(TableBlock(MakeProjectMaterialsTable(m, doc), doc, keepTables, dpi));

            doc.Blocks.Add(SubHeading("Used sections (per span)", true));
            // Span sections from the advanced-design snapshot win when that list exists and is
            // non-empty. Otherwise the top-level SpanSections list is used, and null is used when
            // m is null.
            IEnumerable<SpanSectionRow> spanSections =
                (m != null && m.AdvancedDesign != null && m.AdvancedDesign.SpanSections != null && m.AdvancedDesign.SpanSections.Count > 0)
                    ? m.AdvancedDesign.SpanSections
                    : (m != null ? m.SpanSections : null);
            doc.Blocks.Add(TableBlock(MakeProjectSpanSectionsTable(spanSections, m), doc, keepTables, dpi));

            if (m != null && HasAny(m.CustomSectionPreviews))
            {
                doc.Blocks.Add(SubHeading("Custom section editor previews", true));

                // Null previews are skipped. Each remaining preview can add a caption, an image
                // and two key-value tables, and each of these appears only when its own data is
                // present, so a preview with nothing set adds no blocks.
                foreach (var preview in m.CustomSectionPreviews.Where(x => x != null))
                {
                    string caption = BuildCustomSectionPreviewCaption(preview);
                    if (!string.IsNullOrWhiteSpace(caption))
                        doc.Blocks.Add(ParaSmall(caption, true));

                    if (preview.PreviewImage != null)
                        doc.Blocks.Add(ImageBlock(preview.PreviewImage, doc, 0.62));

                    if (HasAny(preview.GeometryInputs))
                    {
                        doc.Blocks.Add(ParaSmall("Section geometrical inputs", true));
                        doc.Blocks.Add(TableBlock(MakeSectionKeyValueTable(preview.GeometryInputs, "Input"), doc, keepTables, dpi));
                    }

                    if (HasAny(preview.SectionProperties))
                    {
                        doc.Blocks.Add(ParaSmall("Section properties about y-y", true));
                        doc.Blocks.Add(TableBlock(MakeSectionKeyValueTable(preview.SectionProperties, "Property"), doc, keepTables, dpi));
                    }
                }
            }

            ChapterSpacing(doc, m);

            // 3) LOADS + PSI/GAMMA
            tocEntries.Add(AddChapter(doc, "3. Loads and ψ/γ"));

            // The design-basis table appears only when rows exist. The load-case table below is
            // always added, even for null data.
            if (m != null && HasAny(m.DesignBasisRows))
            {
                doc.Blocks.Add(SubHeading("Design basis", true));
                doc.Blocks.Add(TableBlock(MakeDesignBasisTable(m.DesignBasisRows), doc, keepTables, dpi));
            }

            doc.Blocks.Add(SubHeading("Load cases (ψ0/ψ1/ψ2, γULS/γSLS)", true));
            doc.Blocks.Add(TableBlock(MakeLoadCasesTable(m != null ? m.LoadCases : null), doc, keepTables, dpi));

            if (m != null && HasAny(m.PointLoads))
            {
                doc.Blocks.Add(SubHeading("Point loads", true));
                doc.Blocks.Add(TableBlock(MakePointLoadsTable(m.PointLoads), doc, keepTables, dpi));
            }

            if (m != null && HasAny(m.DistLoads))
            {
                doc.Blocks.Add(SubHeading("Distributed loads", true));
                doc.Blocks.Add(TableBlock(MakeDistLoadsTable(m.DistLoads), doc, keepTables, dpi));
            }

            if (m != null && m.SimpleUdls != null && m.SimpleUdls.Count > 0)
            {
                doc.Blocks.Add(SubHeading("Simple uniform loads", true));
                doc.Blocks.Add(TableBlock(MakeSimpleUdlsTable(m.SimpleUdls, m), doc, keepTables, dpi));
            }

            // The floor-layout subsection appears when any one of the snapshot or the five object
            // lists has content. The screenshot placeholder below therefore shows when only lists
            // were captured.
            if (m != null && (m.FloorLayoutSnapshot != null || HasAny(m.FloorLayoutSlabs) || HasAny(m.FloorLayoutTransverseBeams) || HasAny(m.FloorLayoutPointLoads) || HasAny(m.FloorLayoutLineLoads) || HasAny(m.FloorLayoutAreaLoads)))
            {
                doc.Blocks.Add(SubHeading("Floor layout", true));

                if (m.FloorLayoutSnapshot != null)
                    doc.Blocks.Add(ImageBlock(m.FloorLayoutSnapshot, doc, 0.96));
                else
                    doc.Blocks.Add(ParaSmall("(no floor layout screenshot captured yet - open Floor layout and click OK)", true));

                if (HasAny(m.FloorLayoutSlabs))
                {
                    doc.Blocks.Add(ParaSmall("Floor slabs", true));
                    doc.Blocks.Add(TableBlock(MakeFloorLayoutSlabsTable(m.FloorLayoutSlabs, doc), doc, keepTables, dpi));
                }

                if (HasAny(m.FloorLayoutTransverseBeams))
                {
                    doc.Blocks.Add(ParaSmall("Transverse beams", true));
                    doc.Blocks.Add(TableBlock(MakeFloorTransverseBeamsTable(m.FloorLayoutTransverseBeams), doc, keepTables, dpi));
                }

                if (HasAny(m.FloorLayoutPointLoads))
                {
                    doc.Blocks.Add(ParaSmall("Point load objects", true));
                    doc.Blocks.Add(TableBlock(MakeFloorPointLoadObjectsTable(m.FloorLayoutPointLoads, doc), doc, keepTables, dpi));
                }

                if (HasAny(m.FloorLayoutLineLoads))
                {
                    doc.Blocks.Add(ParaSmall("Line load objects", true));
                    doc.Blocks.Add(TableBlock(MakeFloorLineLoadObjectsTable(m.FloorLayoutLineLoads, doc), doc, keepTables, dpi));
                }

                if (HasAny(m.FloorLayoutAreaLoads))
                {
                    doc.Blocks.Add(ParaSmall("Area load objects", true));
                    doc.Blocks.Add(TableBlock(MakeFloorAreaLoadObjectsTable(m.FloorLayoutAreaLoads, doc), doc, keepTables, dpi));
                }
            }

            ChapterSpacing(doc, m);

            // 4) COMBINATIONS
            tocEntries.Add(AddChapter(doc, "4. Load combinations"));

            // The best-effort note is shown when m is null as well as when the flag is set. It can
            // only be suppressed by a non-null snapshot with the flag cleared.
            if (m == null || m.ShowCombinationBestEffortNote)
            {
                doc.Blocks.Add(ParaSmall("Note: the expression column is best-effort and depends on how combination terms are stored in the model.", true));
            }

            // Combination names are formatted with the snapshot's CombinationNameStyle.
            // DisplayName is used when there is no snapshot; the same fallback recurs for every
            // later table that shows combinations.
            doc.Blocks.Add(TableBlock(MakeCombinationsTable(m != null ? m.Combinations : null, doc, m != null ? m.CombinationNameStyle : CombinationNameStyle.DisplayName), doc, keepTables, dpi));

            ChapterSpacing(doc, m);
            // The break after chapter 4, and after chapters 5 and 6 below, starts the next chapter
            // on a fresh page, so each full-page diagram gets its own page.
            PageBreak(doc);

            // 5) APPLIED LOADS DIAGRAM
            tocEntries.Add(AddChapter(doc, "5. Applied loads diagram (all loads, no load factors)"));
            doc.Blocks.Add(ParaSmall(
                "This page shows the applied loads, deflection and the internal force diagrams for all the applied loads without load factors",
                false));

            if (m != null && m.DiagramCurrent != null)
                doc.Blocks.Add(ImageBlockNaturalSize(m.DiagramCurrent, doc, 1.0));
            else
                doc.Blocks.Add(ParaSmall("(no diagram captured)", false));

            ChapterSpacing(doc, m);
            PageBreak(doc);

            // 6) ULS ENVELOPE DIAGRAM
            tocEntries.Add(AddChapter(doc, "6. ULS envelope internal force diagrams"));
            doc.Blocks.Add(ParaSmall(
                "This page shows the ULS envelope internal force diagrams together with the utilization band.",
                false));

            if (m != null && m.DiagramUlsEnvelope != null)
                doc.Blocks.Add(ImageBlockNaturalSize(m.DiagramUlsEnvelope, doc, 110.0));
            else
                doc.Blocks.Add(ParaSmall("(ULS envelope diagram not provided)", false));

            ChapterSpacing(doc, m);
            PageBreak(doc);

            // 7) ULS PER-SPAN
            tocEntries.Add(AddChapter(doc, "7. ULS per span (governing utilization)"));

            if (m != null && !string.IsNullOrWhiteSpace(m.UlsGoverningInfo))
                doc.Blocks.Add(Para(NormalizeTextPrecision(m.UlsGoverningInfo, 2)));

            // Without per-span ULS rows, an explanatory message and a recommendation replace the
            // table entirely.
            if (m == null || m.UlsPerSpan == null || m.UlsPerSpan.Count == 0)
            {
                doc.Blocks.Add(Para("No ULS per-span table was available at export time."));
                doc.Blocks.Add(ParaSmall(
                    "Recommendation: solve combinations / refresh design so Design ULS table is populated, then export report.",
                    false));
            }
            else
            {
                doc.Blocks.Add(TableBlock(MakeUlsPerSpanTable(m.UlsPerSpan, doc, m != null ? m.CombinationNameStyle : CombinationNameStyle.DisplayName), doc, keepTables, dpi));
            }

            ChapterSpacing(doc, m);

            // 8) ADVANCED DESIGN SNAPSHOT
            tocEntries.Add(AddChapter(doc, "8. Advanced design (ULS incl. LTB)"));

            // ChapterSpacing is called separately in each branch, so both outcomes end the chapter
            // with the same spacing before chapter 8B.
            if (m == null || m.AdvancedDesign == null)
            {
                doc.Blocks.Add(Para("No Advanced Design snapshot was available at export time."));
                doc.Blocks.Add(ParaSmall(
                    "Recommendation: open Advanced Design, click OK/Keep changes (so results are stored), then export report.",
                    false));
                ChapterSpacing(doc, m);
            }
            else
            {
                // A null CombinationSet prints as "(n/a)". GeneratedUtc uses the invariant "u"
                // pattern, yyyy-MM-dd HH:mm:ssZ.
                doc.Blocks.Add(Para(
                    "Combination set: " + (m.AdvancedDesign.CombinationSet ?? "(n/a)") +
                    "  |  Top flange restrained (sagging → no LTB): " + (m.AdvancedDesign.TopFlangeRestrained_SaggingNoLTB ? "YES" : "NO") +
                    "  |  Generated: " + m.AdvancedDesign.GeneratedUtc.ToString("u", CultureInfo.InvariantCulture)));

                doc.Blocks.Add(SubHeading("LTB inputs per span", true));
                doc.Blocks.Add(TableBlock(MakeAdvancedSpanInputsTable(m.AdvancedDesign.SpanInputs, doc), doc, keepTables, dpi));

                doc.Blocks.Add(SubHeading("Governing design row per span", true));
                doc.Blocks.Add(TableBlock(MakeAdvancedGoverningLtbTable(m.AdvancedDesign.Rows, doc, m != null ? m.CombinationNameStyle : CombinationNameStyle.DisplayName), doc, keepTables, dpi));

                // Notes (definitions) per span, only if present
                if (m.IncludeAdvancedDesignDetails)
                {
                    // Keeps one row per span: the row with the highest EtaMax, with ties broken by
                    // the higher EtaLT, both read through SafeVal. For example, for span 2 rows
                    // (EtaMax 0.8, EtaLT 0.9) and (0.8, 0.5), the first is kept. Notes on rows
                    // that are not kept are never printed, and a null Rows list counts as empty.
                    var detailRows = (m.AdvancedDesign.Rows ?? new List<AdvancedDesignDetailRow>())
                        .Where(r => r != null)
                        .GroupBy(r => r.SpanIndex)
                        .Select(g => g.OrderByDescending(r => SafeVal(r.EtaMax)).ThenByDescending(r => SafeVal(r.EtaLT)).FirstOrDefault())
                        .Where(r => r != null)
                        .OrderBy(r => r.SpanIndex)
                        .ToList();

                    // The heading is added only just before the first non-blank note, so a span
                    // set with no notes produces no empty "Technical notes" heading.
                    var anyNotes = false;
                    foreach (var r in detailRows)
                    {
                        if (r == null) continue;
                        if (string.IsNullOrWhiteSpace(r.Note)) continue;

                        if (!anyNotes)
                        {
                            doc.Blocks.Add(SubHeading("Technical notes", true));
                            anyNotes = true;
                        }

                        // Each note line reads like "[Span 2, <governing check>, <combination>]
                        // note text". A null combination name is passed as "(n/a)" before style
                        // formatting.
                        doc.Blocks.Add(ParaSmall(
                            "[Span " + r.SpanIndex.ToString(CultureInfo.InvariantCulture) + ", " + r.Governing + ", " + FormatCombinationName(r.CombinationName ?? "(n/a)", m != null ? m.CombinationNameStyle : CombinationNameStyle.DisplayName) + "] " +
                            NormalizeTextPrecision(r.Note, 2),
                            false));
                    }
                }

                ChapterSpacing(doc, m);
            }

            // 8B. DIRECTIONAL-CLASS CLASSIFICATION WORKFLOW
            AppendDirectionalClassAuditTrail(doc, m, tocEntries, keepTables, dpi);

            // 9. JOINT DESIGN
            bool hasJointDesignData = HasJointDesignReportData(m);
            AppendJointDesignChapter(doc, m, tocEntries, keepTables, dpi);

            // SLS
            tocEntries.Add(AddChapter(doc, hasJointDesignData ? "11. SLS check (deflection, per span)" : "10. SLS check (deflection, per span)"));
            doc.Blocks.Add(TableBlock(MakeSlsTable(m != null ? m.SpanChecks : null, doc, m != null ? m.CombinationNameStyle : CombinationNameStyle.DisplayName), doc, keepTables, dpi));

            // backfill TOC pages
            FillTocWithPages(doc, toc, tocEntries);

            return doc;
        }

        /// <summary>
        /// Renders the flow document into real A4 FixedPages for the Preview window.
        /// </summary>
        public static FixedDocument BuildFixedDocumentForPreview(FlowDocument flow, double dpi)
        {
            // A null flow document gives a null preview rather than an empty FixedDocument.
            if (flow == null) return null;

            // Setting the page size on the flow document's own paginator changes how that document
            // is paginated from here on.
            var paginator = ((IDocumentPaginatorSource)flow).DocumentPaginator;
            paginator.PageSize = new Size(A4W, A4H);

            // Forces full pagination now, so PageCount is final before FooterPaginator reads it
            // and the loop below runs over it.
            var dyn = paginator as DynamicDocumentPaginator;
            if (dyn != null)
                dyn.ComputePageCount();
            else
                paginator.ComputePageCount();

            // FooterPaginator supplies the 1-based page number p and the total n. The preview
            // always prints both, unlike DefaultFooter.
            var footer = new FooterPaginator(
                paginator,
                (p, n) => string.Format(CultureInfo.InvariantCulture, "Page {0} of {1}", p, n));
            footer.PageSize = new Size(A4W, A4H);

            FixedDocument fixedDoc = new FixedDocument();
            fixedDoc.DocumentPaginator.PageSize = footer.PageSize;

            // WPF units are 1/96 inch, so the pixel size is the page size scaled by dpi/96,
            // rounded and clamped to at least 1. For example, a page 800 units wide at 192 dpi
            // gives 1600 pixels.
            int pxW = Math.Max(1, (int)Math.Round(footer.PageSize.Width * dpi / 96.0));
            int pxH = Math.Max(1, (int)Math.Round(footer.PageSize.Height * dpi / 96.0));

            for (int i = 0; i < footer.PageCount; i++)
            {
                // Each page visual is painted through a VisualBrush onto a page-sized rectangle.
                // The result is rendered into a bitmap whose DPI matches pxW/pxH, so the bitmap
                // measures exactly one page in WPF units.
                var page = footer.GetPage(i);

                RenderTargetBitmap bmp = new RenderTargetBitmap(pxW, pxH, dpi, dpi, PixelFormats.Pbgra32);

                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    VisualBrush vb = new VisualBrush(page.Visual);
                    dc.DrawRectangle(vb, null, new Rect(0, 0, footer.PageSize.Width, footer.PageSize.Height));
                }

                bmp.Render(dv);
                // Freezing makes the bitmap read-only, so it can be shared by the Image without
                // further change notifications.
                bmp.Freeze();

                // Stretch.None works here because the bitmap is already page-sized in WPF units.
                // Layout rounding and pixel snapping keep the raster from being resampled
                // off-pixel. The preview pages are images, so their text is not selectable.
                Image img = new Image
                {
                    Source = bmp,
                    Width = footer.PageSize.Width,
                    Height = footer.PageSize.Height,
                    Stretch = Stretch.None,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true
                };

                FixedPage fp = new FixedPage
                {
                    Width = footer.PageSize.Width,
                    Height = footer.PageSize.Height
                };
                fp.Children.Add(img);

                PageContent pc = new PageContent();
                ((IAddChild)pc).AddChild(fp);
                fixedDoc.Pages.Add(pc);
            }

            return fixedDoc;
        }

        /// <summary>
        /// Unlike the preview, this keeps the pages as live visuals and does no rasterising. Page
        /// count is computed up front only when the paginator is a DynamicDocumentPaginator. A null
        /// footerText falls back to DefaultFooter.
        /// </summary>
        public static IDocumentPaginatorSource WithFooter(FlowDocument doc, Func<int, int, string> footerText = null)
        {
            if (doc == null) return null;
            var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            paginator.PageSize = new Size(A4W, A4H);
            var dyn = paginator as DynamicDocumentPaginator;
            if (dyn != null) dyn.ComputePageCount();
            return new PaginatorSource(new FooterPaginator(paginator, footerText ?? new Func<int, int, string>(DefaultFooter)));
        }

        /// <summary>
        /// When the total is known, page 3 of 10 gives "Page 3 of 10". A total of 0 or less drops
        /// the total and gives "Page 3".
        /// </summary>
        private static string DefaultFooter(int page, int pages)
        {
            if (pages > 0)
                return string.Format(CultureInfo.InvariantCulture, "Page {0} of {1}", page, pages);
            return string.Format(CultureInfo.InvariantCulture, "Page {0}", page);
        }

        /// <summary>
        /// The summary is the executive part followed by the results part. No contents section and
        /// no page break is added between them in this method.
        /// </summary>
        private static FlowDocument BuildSummaryFlowDocument(ReportData m)
        {
            FlowDocument doc = CreateBaseDocument();

            BuildSummaryExecutivePage(doc, m);

            BuildSummaryResultsPage(doc, m);

            return doc;
        }

        private static void BuildSummaryExecutivePage(FlowDocument doc, ReportData m)
        {
            BuildCoverPage(doc, m);

            // These three values are rebuilt from the same m in BuildSummaryResultsPage, so both
            // parts reflect the same snapshot without sharing state.
            var spanRows = BuildSummarySpanRows(m);
            var status = BuildSummaryStatusInfo(spanRows);
            var floor = BuildFloorLayoutSummary(m);

            // The banner's colours follow status.OverallPass, while its text comes from the status
            // fields and the combination name style.
            doc.Blocks.Add(ResultBanner(BuildSummaryResultBannerText(status, m != null ? m.CombinationNameStyle : CombinationNameStyle.DisplayName), status.OverallPass));

            var modelRows = new List<SectionKeyValueRow>();
            modelRows.Add(new SectionKeyValueRow { Name = "Design standard", Value = BuildDesignStandardText(m) });
            modelRows.Add(new SectionKeyValueRow { Name = "Material / steel grade", Value = BuildMaterialGradeText(m) });
            modelRows.Add(new SectionKeyValueRow { Name = "Number of spans", Value = GetSummarySpanCount(m, spanRows).ToString(CultureInfo.InvariantCulture) });
            modelRows.Add(new SectionKeyValueRow { Name = "Total beam length [m]", Value = BuildTotalBeamLengthText(m) });
            modelRows.Add(new SectionKeyValueRow { Name = "Support configuration", Value = BuildSupportConfigurationText(m) });
            modelRows.Add(new SectionKeyValueRow { Name = "Combination set", Value = BuildCombinationSetText(m) });

            // The floor type and load set rows are added only when the floor summary reports any
            // content. They are placed before "Profiles used", so that row always comes last.
            if (floor.HasAny)
            {
                modelRows.Add(new SectionKeyValueRow { Name = "Floor type", Value = string.IsNullOrWhiteSpace(floor.FloorType) ? "n/a" : floor.FloorType });
                modelRows.Add(new SectionKeyValueRow { Name = "Load set", Value = string.IsNullOrWhiteSpace(floor.LoadSet) ? "n/a" : floor.LoadSet });
            }

            modelRows.Add(new SectionKeyValueRow { Name = "Profiles used", Value = BuildProfilesUsedText(m) });

            doc.Blocks.Add(SubHeading("Model summary", true));
            doc.Blocks.Add(MakeSectionKeyValueTable(modelRows, "Item"));

            // The span overview table is left out entirely when there are no span rows. No
            // placeholder is added here, unlike in the results part.
            if (spanRows.Count > 0)
            {
                doc.Blocks.Add(SubHeading("Span overview", true));
                doc.Blocks.Add(MakeSummarySpanOverviewTable(spanRows));
            }

            // Null visuals and visuals without an image are skipped. A blank caption becomes
            // "Overview".
            foreach (var visual in GetSummaryVisuals(m))
            {
                if (visual == null || visual.Image == null) continue;
                doc.Blocks.Add(SubHeading(string.IsNullOrWhiteSpace(visual.Caption) ? "Overview" : visual.Caption, true));
                doc.Blocks.Add(ImageBlock(visual.Image, doc, 0.95));
            }
        }

        private static void BuildSummaryResultsPage(FlowDocument doc, ReportData m)
        {
            var spanRows = BuildSummarySpanRows(m);
            var status = BuildSummaryStatusInfo(spanRows);
            var floor = BuildFloorLayoutSummary(m);
            // The load rows are built from both m and the floor summary computed just above.
            var loadRows = BuildSummaryLoadRows(m, floor);

            doc.Blocks.Add(SubHeading("Span design results", true));
            // An empty span-row list still gets the "Span design results" heading, followed by a
            // placeholder paragraph instead of a table.
            if (spanRows.Count > 0)
                doc.Blocks.Add(MakeSummaryResultsTable(spanRows, m != null ? m.CombinationNameStyle : CombinationNameStyle.DisplayName));
            else
                doc.Blocks.Add(ParaSmall("(no design rows available for summary report)", false));

            if (loadRows.Count > 0)
            {
                doc.Blocks.Add(SubHeading("Load summary", true));
                doc.Blocks.Add(MakeSummaryLoadTable(loadRows));
            }

            // The floor summary table repeats type and load set from the executive page and adds
            // the five object counts. It is shown only when the floor summary has content.
            if (floor.HasAny)
            {
                var floorRows = new List<SectionKeyValueRow>();
                floorRows.Add(new SectionKeyValueRow { Name = "Floor type", Value = string.IsNullOrWhiteSpace(floor.FloorType) ? "n/a" : floor.FloorType });
                floorRows.Add(new SectionKeyValueRow { Name = "Load set", Value = string.IsNullOrWhiteSpace(floor.LoadSet) ? "n/a" : floor.LoadSet });
                floorRows.Add(new SectionKeyValueRow { Name = "Number of slabs", Value = floor.SlabCount.ToString(CultureInfo.InvariantCulture) });
                floorRows.Add(new SectionKeyValueRow { Name = "Number of transverse beams", Value = floor.TransverseBeamCount.ToString(CultureInfo.InvariantCulture) });
                floorRows.Add(new SectionKeyValueRow { Name = "Number of area loads", Value = floor.AreaLoadCount.ToString(CultureInfo.InvariantCulture) });
                floorRows.Add(new SectionKeyValueRow { Name = "Number of line loads", Value = floor.LineLoadCount.ToString(CultureInfo.InvariantCulture) });
                floorRows.Add(new SectionKeyValueRow { Name = "Number of point loads", Value = floor.PointLoadCount.ToString(CultureInfo.InvariantCulture) });

                doc.Blocks.Add(SubHeading("Floor layout summary", true));
                doc.Blocks.Add(MakeSectionKeyValueTable(floorRows, "Item"));
            }

            // The conclusion is always added, using both the pass/fail status and the floor
            // summary.
            doc.Blocks.Add(SubHeading("Conclusion", true));
            doc.Blocks.Add(Para(BuildSummaryConclusionText(status, floor)));
        }

        /// <summary>
        /// A null text becomes an empty run. KeepWithNext keeps the banner on the same page as the
        /// block that follows it. Pass and fail use different foreground, background and border
        /// brushes, created anew on each call.
        /// </summary>
        private static Block ResultBanner(string text, bool pass)
        {
            return new Paragraph(new Bold(new Run(text ?? string.Empty)))
            {
                Margin = new Thickness(0, 12, 0, 10),
                FontSize = 13,
                Foreground = pass ? new SolidColorBrush(Color.FromRgb(22, 90, 34)) : new SolidColorBrush(Color.FromRgb(140, 32, 32)),
                Background = pass ? new SolidColorBrush(Color.FromRgb(232, 247, 233)) : new SolidColorBrush(Color.FromRgb(252, 235, 235)),
                BorderBrush = pass ? new SolidColorBrush(Color.FromRgb(163, 214, 168)) : new SolidColorBrush(Color.FromRgb(227, 168, 168)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 6),
                KeepWithNext = true
            };
        }

        /// <summary>
        /// A null status gives just "Overall result: n/a". Otherwise optional parts are appended
        /// only when set, and the utilization also only when IsValid accepts it. For example, a
        /// result "PASS" with utilization 0.873 and span 2 gives "Overall result: PASS  |
        /// Governing utilization: 0.87  |  Governing span: Span 2".
        /// </summary>
        private static string BuildSummaryResultBannerText(SummaryStatusInfo status, CombinationNameStyle style)
        {
            if (status == null) return "Overall result: n/a";
            var parts = new List<string>();

            parts.Add("Overall result: " + (status.OverallResult ?? "n/a"));
            if (status.GoverningUtilization.HasValue && IsValid(status.GoverningUtilization.Value))
                parts.Add("Governing utilization: " + status.GoverningUtilization.Value.ToString("0.00", CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(status.GoverningCheck))
                parts.Add("Governing check: " + status.GoverningCheck);
            if (status.GoverningSpan.HasValue)
                parts.Add("Governing span: Span " + status.GoverningSpan.Value.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(status.GoverningCombination))
                parts.Add("Governing combination: " + FormatCombinationName(status.GoverningCombination, style));

            return string.Join("  |  ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }
}
