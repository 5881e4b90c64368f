/*
 * Holds report settings and cover details, and adds a page footer to any WPF DocumentPaginator.
 * FooterPaginator forwards page count, size and source to the wrapped paginator. In GetPage, it
 * layers the inner page visual with a small gray footer line drawn near the bottom right.
 * PaginatorSource presents a paginator, such as the footer wrapper, where an
 * IDocumentPaginatorSource is required. ReportOptions.Clone copies each stored setting into a new
 * instance.
 */
namespace FemBeam.Reporting
{
using System;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using FemBeam.CoreModel;

public sealed class ReportCoverInfo
{
    public string? ProjectNumber { get; set; }
    public string? ProjectName { get; set; }
    public string? CalculationDescription { get; set; }
    public string? DesignedBy { get; set; }
    public string? ControlledBy { get; set; }
    public DateTime? Date { get; set; }
    public string? LogoPath { get; set; }
    public BitmapSource? LogoImage { get; set; }
}

public sealed class PaginatorSource : IDocumentPaginatorSource
{
    private readonly DocumentPaginator _paginator;
    public PaginatorSource(DocumentPaginator paginator) => _paginator = paginator;
    public DocumentPaginator DocumentPaginator => _paginator;
}

public sealed class FooterPaginator : DocumentPaginator
{
    private readonly DocumentPaginator _inner;
    private readonly Func<int, int, string?>? _footerText; // page (1-based), total, returns text
    public FooterPaginator(DocumentPaginator inner, Func<int, int, string?>? footerText)
    {
        _inner = inner;
        _footerText = footerText;
    }
    public override DocumentPage GetPage(int pageNumber)
    {
        // Inner pages stay zero-based. The footer callback gets pageNumber + 1 and the total page
        // count, so the first page reads as 1.
        var p = _inner.GetPage(pageNumber);
        // Compose a container that includes the original page and adds our footer text at right
        var container = new ContainerVisual();
        container.Children.Add(p.Visual);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            string footer = _footerText != null ? _footerText(pageNumber + 1, PageCount) : $"Page {pageNumber + 1}";
            var ft = new FormattedText(footer, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 9.0, Brushes.Gray);
            // Right margin ~ 40 DIU, bottom margin ~ 30 DIU
            double x = Math.Max(0, PageSize.Width - ft.Width - 40);
            double y = Math.Max(0, PageSize.Height - 30);
            dc.DrawText(ft, new Point(x, y));
        }
        container.Children.Add(dv);
        // The inner page's bleed and content boxes are reused, so only the visual changes.
        return new DocumentPage(container, PageSize, p.BleedBox, p.ContentBox);
    }
    public override bool IsPageCountValid => _inner.IsPageCountValid;
    public override int PageCount => _inner.PageCount;
    /// <summary>
    /// Setting the size forwards to the inner paginator, so it lays out at the new size and the
    /// footer position uses that size too.
    /// </summary>
    public override Size PageSize { get => _inner.PageSize; set => _inner.PageSize = value; }
    public override IDocumentPaginatorSource? Source => _inner.Source;
}

public sealed class ReportOptions
{
    public ReportDetailLevel DetailLevel { get; set; } = ReportDetailLevel.Full;
    public SummaryVisualPreference SummaryVisual { get; set; }
    public CombinationNameStyle CombinationNameStyle { get; set; } = CombinationNameStyle.Short;

    // Combinations
    public bool IncludeZeroFactorTermsInCombinationExpression { get; set; } = false;
    public bool ShowCombinationBestEffortNote { get; set; } = true;
    public bool IncludeJointDesignSummary { get; set; } = true;
    public bool IncludeDetailedJointCalculations { get; set; } = true;

    // Pagination / presentation helpers
    public bool NewPagePerChapter { get; set; } = false;
    /// <summary>
    /// A bool view over CombinationNameStyle: true means Full and false sets Short, so the two
    /// never disagree.
    /// </summary>
    public bool FullCombinationName
    {
        get => CombinationNameStyle == CombinationNameStyle.Full;
        set => CombinationNameStyle = value ? CombinationNameStyle.Full : CombinationNameStyle.Short;
    }

    /// <summary>
    /// Copies each of the eight stored settings. FullCombinationName needs no copy because it is
    /// derived from CombinationNameStyle.
    /// </summary>
    public ReportOptions Clone()
    {
        return new ReportOptions
        {
            DetailLevel = DetailLevel,
            SummaryVisual = SummaryVisual,
            CombinationNameStyle = CombinationNameStyle,
            NewPagePerChapter = NewPagePerChapter,
            IncludeZeroFactorTermsInCombinationExpression = IncludeZeroFactorTermsInCombinationExpression,
            ShowCombinationBestEffortNote = ShowCombinationBestEffortNote,
            IncludeJointDesignSummary = IncludeJointDesignSummary,
            IncludeDetailedJointCalculations = IncludeDetailedJointCalculations
        };
    }
}
}
