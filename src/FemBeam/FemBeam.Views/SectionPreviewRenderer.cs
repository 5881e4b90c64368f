/*
 * Turns a steel section into a drawable outline and renders it for the editors and the report.
 * BuildGeometry takes the contours from the section library file when one is found, or from the
 * fallback builder, and converts them to a y-flipped, even-odd filled path. ToImage wraps that
 * path as a scalable image, and ToBitmap draws it centred on a white square bitmap; both return
 * null for a null outline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FemBeam.BeamGeometry;

namespace FemBeam.Views
{
    /// <summary>
    /// Draws a section's outline for the section editors and the report: the contours of
    /// ZennoDorSectionGeometryProvider (user-section parameters first, then the library contour).
    /// </summary>
    internal static class SectionPreviewRenderer
    {
        /// <summary>
        /// Frozen so these shared static brushes are read-only and usable from any thread.
        /// </summary>
        private static readonly Brush Fill = Freeze(new SolidColorBrush(Color.FromRgb(0xC6, 0xD6, 0xEA)));
        private static readonly Brush Stroke = Freeze(new SolidColorBrush(Color.FromRgb(0x2F, 0x4F, 0x7F)));

        /// <summary>The outline of the section in mm, y upwards flipped to screen y; null when none is found.</summary>
        public static Geometry BuildGeometry(SteelProfile profile)
        {
            List<SectionContourMm> contours = GetContours(profile);
            if (contours == null || contours.Count == 0)
                return null;

            // Even-odd filling leaves an area enclosed by two contours, such as the inside of a
            // box, unfilled.
            PathGeometry geometry = new PathGeometry { FillRule = FillRule.EvenOdd };
            foreach (SectionContourMm contour in contours)
            {
                List<Point> points = new List<Point>();
                foreach (SectionEdgeMm edge in contour.Edges)
                {
                    // An arc becomes 13 points, start and end included, at angles stepped evenly
                    // from its start angle to its end angle; a straight edge adds its two end
                    // points.
                    if (edge.Type == SectionEdgeType.Arc)
                    {
                        const int steps = 12;
                        for (int i = 0; i <= steps; i++)
                        {
                            PointD p = edge.ArcPointAt(edge.StartAngleRad + (edge.EndAngleRad - edge.StartAngleRad) * i / steps);
                            // Y is negated because screen y grows downwards.
                            points.Add(new Point(p.X, -p.Y));
                        }
                    }
                    else
                    {
                        points.Add(new Point(edge.X0, -edge.Y0));
                        points.Add(new Point(edge.X1, -edge.Y1));
                    }
                }

                // Fewer than three points enclose no area, so such a contour is skipped.
                if (points.Count < 3)
                    continue;

                PathFigure figure = new PathFigure { StartPoint = points[0], IsClosed = true, IsFilled = true };
                figure.Segments.Add(new PolyLineSegment(points.Skip(1), true));
                geometry.Figures.Add(figure);
            }

            // With no figures or empty bounds the result is null, so callers draw nothing.
            return geometry.Figures.Count > 0 && !geometry.Bounds.IsEmpty ? geometry : null;
        }

        /// <summary>A scalable picture of the outline for an Image control.</summary>
        public static ImageSource ToImage(Geometry geometry)
        {
            if (geometry == null)
                return null;

            double size = Math.Max(geometry.Bounds.Width, geometry.Bounds.Height);
            // The pen width follows the outline's size, so the stroke looks alike at any zoom: an
            // outline 300 mm deep gets a 2 mm line.
            DrawingImage image = new DrawingImage(new GeometryDrawing(Fill, new Pen(Stroke, size / 150.0), geometry));
            image.Freeze();
            return image;
        }

        /// <summary>A 2 × 2 inch bitmap of the outline at the given resolution, for the report.</summary>
        public static BitmapSource ToBitmap(Geometry geometry, double dpi)
        {
            if (geometry == null)
                return null;

            // Zero, negative, NaN and infinite resolutions fall back to 96 dpi; NaN fails the
            // greater-than test.
            if (!(dpi > 0.0) || double.IsInfinity(dpi))
                dpi = 96.0;

            const double sizeDip = 192.0;
            Rect bounds = geometry.Bounds;
            // The larger side fills 90% of the 192-unit square, leaving a margin: bounds of 300 ×
            // 150 give scale = 0.9 × 192 / 300 = 0.576.
            double scale = 0.9 * sizeDip / Math.Max(bounds.Width, bounds.Height);

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0.0, 0.0, sizeDip, sizeDip));
                // Applied innermost first, these move the outline's centre to the origin, scale
                // it, then move it to the square's centre; the three Pops below undo them.
                dc.PushTransform(new TranslateTransform(0.5 * sizeDip, 0.5 * sizeDip));
                dc.PushTransform(new ScaleTransform(scale, scale));
                dc.PushTransform(new TranslateTransform(-(bounds.Left + 0.5 * bounds.Width), -(bounds.Top + 0.5 * bounds.Height)));
                // A pen of 1 / scale comes out one unit wide after scaling.
                dc.DrawGeometry(Fill, new Pen(Stroke, 1.0 / scale), geometry);
                dc.Pop();
                dc.Pop();
                dc.Pop();
            }

            // At 300 dpi the 192-unit square becomes ceil(192 × 300 / 96) = 600 pixels on each
            // side.
            int pixels = (int)Math.Ceiling(sizeDip * dpi / 96.0);
            RenderTargetBitmap bitmap = new RenderTargetBitmap(pixels, pixels, dpi, dpi, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        private static List<SectionContourMm> GetContours(SteelProfile profile)
        {
            if (profile == null)
                return null;

            string path = SectionLibraryPath();
            if (path == null)
            {
                string source;
                // Without a library file the fallback builder makes the contours from the profile
                // itself; the source name it reports is not used here.
                return SectionEditorFallbackGeometryBuilder.TryBuild(null, profile, out source);
            }

            return new ZennoDorSectionGeometryProvider(path, profile).TryGetContoursMm(profile.Series, profile.Dim);
        }

        private static string SectionLibraryPath()
        {
            // A path set in the application's properties wins when its file exists; with no WPF
            // Application running, only the default file under the program's directory is tried.
            string configured = Application.Current != null ? Application.Current.Properties["SectionLibraryPath"] as string : null;
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
                return configured;

            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles_Lib", "ZennoDorSections.json");
            return File.Exists(path) ? path : null;
        }

        private static Brush Freeze(Brush brush)
        {
            brush.Freeze();
            return brush;
        }
    }
}
