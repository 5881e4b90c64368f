/*
 * Builds the joint result section of a FlowDocument report as WPF elements hosted in a
 * BlockUIContainer. BuildJointVisualResultBlock lays out a bordered four-row grid of label and
 * value cells for one JointReportDetail, then a row of two image panels, all at a shared width of
 * at least 420 device-independent units. CreateJointReportPanel gives the result box and both
 * image boxes the same card styling. SafeJointText and JF turn blank text and missing or
 * non-finite numbers into a dash, so no cell shows empty text or NaN. The nested private classes
 * are plain holders with no layout logic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using FemBeam.CoreModel;
using FemBeam.Import;
using FemBeam.Import.Common;
using FemBeam;
using FemBeam.Reporting;
using ZennoDor.SectionLibrary;
namespace FemBeam.Reporting
{
    public static partial class ReportExporter
    {
        private static Block BuildJointVisualResultBlock(JointReportDetail d, FlowDocument doc)
        {
            const double jointResultReportWidth = 420.0;

            // Width is the larger of 420 and the document content width from ContentWidthDIU, so
            // the block fills a wide page but never shrinks below 420: a 600-unit content width
            // gives 600, a 300-unit one gives 420.
            var reportWidth = Math.Max(jointResultReportWidth, ContentWidthDIU(doc));
            var root = new StackPanel
            {
                Width = reportWidth,
                Margin = new Thickness(0)
            };

            var resultStack = new StackPanel();

            // The padding constant matches the 3-unit horizontal margin that AddJointResultCell
            // gives each cell, so the spanning governing-station text lines up with the cells
            // above it.
            const double resultTextWidth = 115.0;
            const double resultLabelWidth = 130.0;
            const double resultCellPadding = 3.0;

            resultStack.Children.Add(new TextBlock
            {
                Text = "Result",
                FontSize = 16.0,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 7)
            });

            var resultGrid = new Grid();
            // Columns are fixed at 130, 115 and 140, with the fourth taking the remaining width,
            // so labels and values line up across all four rows. Row 3 later spans columns 1 to 3.
            resultGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(resultLabelWidth) });
            resultGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(resultTextWidth) });
            resultGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140.0) });
            resultGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

            // One auto-height row per result line, so wrapped text grows its row instead of being
            // clipped.
            for (int r = 0; r < 4; r++)
                resultGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            AddJointResultCell(resultGrid, 0, 0, "Status:", false);
            // Status and Utilization values are shown bold, while the other values use normal
            // weight.
            AddJointResultCell(resultGrid, 0, 1, SafeJointText(d.Status), true);
            AddJointResultCell(resultGrid, 0, 2, "Utilization:", false);
            AddJointResultCell(resultGrid, 0, 3, JF(d.Utilization), true);

            AddJointResultCell(resultGrid, 1, 0, "Required a [mm]:", false);
            AddJointResultCell(resultGrid, 1, 1, JF(d.RequiredThroat_mm), true);
            AddJointResultCell(resultGrid, 1, 2, "Required leg z [mm]:", false);
            AddJointResultCell(resultGrid, 1, 3, JF(d.RequiredLeg_mm), true);

            AddJointResultCell(resultGrid, 2, 0, "Provided a [mm]:", false);
            // Preformatted provided-throat text wins when present. Otherwise the number is
            // formatted by JF, which gives a dash when it is missing.
            AddJointResultCell(resultGrid, 2, 1, !string.IsNullOrWhiteSpace(d.ProvidedThroatText)
                ? d.ProvidedThroatText
                : JF(d.ProvidedThroat_mm), false);
            AddJointResultCell(resultGrid, 2, 2, "Strength:", false);
            AddJointResultCell(resultGrid, 2, 3, SafeJointText(d.StrengthText), false);

            AddJointResultCell(resultGrid, 3, 0, "Governing station:", false);
            // Built directly rather than with AddJointResultCell so it can span columns 1 to 3.
            // When GoverningStationText is blank, the text is assembled from the governing values
            // by BuildFallbackGoverningStationText.
            var governingStationText = new TextBlock
            {
                Text = !string.IsNullOrWhiteSpace(d.GoverningStationText)
                    ? d.GoverningStationText
                    : BuildFallbackGoverningStationText(d),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(resultCellPadding, 1, resultCellPadding, 1)
            };
            Grid.SetRow(governingStationText, 3);
            Grid.SetColumn(governingStationText, 1);
            Grid.SetColumnSpan(governingStationText, 3);
            resultGrid.Children.Add(governingStationText);
            
            resultStack.Children.Add(resultGrid);
            // The 10-unit bottom margin separates the result card from the image row.
            root.Children.Add(CreateJointReportPanel(resultStack, new Thickness(0, 0, 0, 10)));

            const double imageGap = 10.0;

            // Two star columns share what remains after the fixed 10-unit gap in the ratio 1.05 to
            // 1.25. At width 420, the 410 left over splits into about 187 for the cross-section
            // and 223 for the utilization plot.
            var imagesGrid = new Grid { Width = reportWidth };
            imagesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            imagesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(imageGap) });
            imagesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });

            var leftPanel = BuildJointImagePanel("Cross-section welds", d.CrossSectionWeldImage);
            Grid.SetColumn(leftPanel, 0);
            imagesGrid.Children.Add(leftPanel);

            var rightPanel = BuildJointImagePanel("Utilization along beam", d.UtilizationAlongBeamImage);
            Grid.SetColumn(rightPanel, 2);
            imagesGrid.Children.Add(rightPanel);
            
            root.Children.Add(imagesGrid);

            // BlockUIContainer is what lets these WPF elements sit inside the FlowDocument. Left
            // alignment keeps the border at the root's width instead of stretching it.
            var block = new BlockUIContainer(new Border
            {
                Child = root,
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Left
            });
            block.Margin = new Thickness(0, 0, 0, 8);
            return block;
        }

        /// <summary>
        /// Shared card look for the result box and each image box: white fill, a 1-unit light
        /// border, rounded corners and 9-unit padding. Only the margin varies per caller.
        /// </summary>
        private static Border CreateJointReportPanel(UIElement child, Thickness margin)
        {
            return new Border
            {
                Child = child,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(208, 215, 222)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(9),
                Margin = margin
            };
        }

        private static FrameworkElement BuildJointImagePanel(string title, ImageSource? source)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // Both branches use a height of 140, so the two image cards keep the same height
            // whether or not an image is supplied.
            if (source is not null)
            {
                // Uniform stretch scales the image to fit the 140-unit height and the column width
                // without distorting it.
                stack.Children.Add(new Image
                {
                    Source = source,
                    Height = 140,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center,
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true
                });
            }
            else
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "Visual not available",
                    Foreground = Brushes.Gray,
                    Height = 140,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            return CreateJointReportPanel(stack, new Thickness(0));
        }

        /// <summary>
        /// Every cell passes through SafeJointText, so null or whitespace becomes a dash and other
        /// text is trimmed. A dash already produced by JF passes through unchanged.
        /// </summary>
        private static void AddJointResultCell(Grid grid, int row, int column, string text, bool bold)
        {
            var tb = new TextBlock
            {
                Text = SafeJointText(text),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(3, 1, 3, 1)
            };

            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, column);
            grid.Children.Add(tb);
        }

        /// <summary>
        /// The result always starts with either the governing position or the word Manual, so it is
        /// never empty. For example, x 1.25, VEd 12.5 and combination " C1 " give "x = 1.25 m, VEd
        /// = 12.5 kN, C1"; with no x it would begin "Manual".
        /// </summary>
        private static string BuildFallbackGoverningStationText(JointReportDetail d)
        {
            var parts = new List<string>();

            parts.Add(d.GoverningX_m.HasValue
                ? "x = " + JF(d.GoverningX_m) + " m"
                : "Manual");

            if (d.GoverningVEd_kN.HasValue)
                parts.Add("VEd = " + JF(d.GoverningVEd_kN) + " kN");

            if (!string.IsNullOrWhiteSpace(d.GoverningCombination))
                parts.Add(d.GoverningCombination.Trim());

            if (!string.IsNullOrWhiteSpace(d.GoverningInterface))
                parts.Add(d.GoverningInterface.Trim());

            return string.Join(", ", parts);
        }

        private static string SafeJointText(string? text)
        {
            return string.IsNullOrWhiteSpace(text) ? "-" : text.Trim();
        }

        /// <summary>
        /// Returns a dash for null, NaN or infinity. Otherwise it gives up to three decimals, with
        /// trailing zeros dropped and a dot separator in every culture: 2.5 gives 2.5, 1234.56789
        /// gives 1234.568 and 3.0 gives 3.
        /// </summary>
        private static string JF(double? value)
        {
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
                return "-";

            return value.Value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The nested holders below carry summary, visual and table-of-contents data as plain
        /// properties or fields. Their nullable values let a column stay empty.
        /// </summary>
        private sealed class SummarySpanResultRow
        {
            public int SpanIndex { get; set; }
            public double Length_m { get; set; }
            public string? Profile { get; set; }
            public string? GoverningCombination { get; set; }
            public string? GoverningCheck { get; set; }
            public double? MEd_kNm { get; set; }
            public double? Resistance_kNm { get; set; }
            public double? VEd_kN { get; set; }
            public double? VRd_kN { get; set; }
            public double? Deflection_mm { get; set; }
            public double? GoverningUtilization { get; set; }
            public bool Pass { get; set; }
        }

        private sealed class SummarySlsRow
        {
            public int SpanIndex { get; set; }
            public string? Combination { get; set; }
            public double L_m { get; set; }
            public double Delta_mm { get; set; }
            public double LOverDelta { get; set; }
            public double Limit { get; set; }
            public bool Pass { get; set; }
            public double? Utilization { get; set; }
        }

        private sealed class SummaryStatusInfo
        {
            public bool OverallPass { get; set; }
            public string? OverallResult { get; set; }
            public double? GoverningUtilization { get; set; }
            public string? GoverningCheck { get; set; }
            public int? GoverningSpan { get; set; }
            public string? GoverningCombination { get; set; }
        }

        private sealed class SummaryLoadSummaryRow
        {
            public string? Category { get; set; }
            public string? Description { get; set; }
            public string? LoadValues { get; set; }
            public string? Value { get; set; }
            public string? Unit { get; set; }
            public string? LoadSet { get; set; }
        }

        private sealed class FloorLayoutSummaryInfo
        {
            public string? FloorType { get; set; }
            public string? LoadSet { get; set; }
            public int SlabCount { get; set; }
            public int TransverseBeamCount { get; set; }
            public int AreaLoadCount { get; set; }
            public int LineLoadCount { get; set; }
            public int PointLoadCount { get; set; }

            /// <summary>
            /// HasAny is true when any count is positive. TotalObjectCount adds all five, so 2
            /// slabs, 3 beams and 1 point load give 6.
            /// </summary>
            public bool HasAny =>
                SlabCount > 0 || TransverseBeamCount > 0 || AreaLoadCount > 0 || LineLoadCount > 0 || PointLoadCount > 0;

            public int TotalObjectCount =>
                SlabCount + TransverseBeamCount + AreaLoadCount + LineLoadCount + PointLoadCount;
        }

        private sealed class SummaryVisualInfo
        {
            public ImageSource? Image { get; set; }
            public string? Caption { get; set; }
        }

        /// <summary>
        /// Uses fields rather than properties. Anchor marks a position in a FlowDocument, and Page
        /// stays 0 until assigned.
        /// </summary>
        private sealed class TocEntry
        {
            public string? Title;
            public TextPointer? Anchor;
            public int Page;
        }
    }
}
