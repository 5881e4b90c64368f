/*
 * Draws the floor-to-beam load editor onto EditorCanvas: the main beam, grid lines, supports,
 * transverse beams, slabs, area loads, point loads, dimension labels, overlay text tags and the
 * placement preview for a new slab. Every method converts world coordinates in metres to screen
 * pixels through WorldToScreen and appends new WPF shapes to EditorCanvas.Children with hit
 * testing turned off, so mouse input reaches the canvas rather than the drawn shapes. Children
 * added later paint over earlier ones, so the order in which the Draw methods are called sets the
 * layering. Selection is found by reference equality with the view model's Selected properties; a
 * selected item switches to OrangeRed and gets vertex handles and extra text. AddLine, DrawText
 * and DrawHandle are the shared primitives that the higher-level methods build on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using FemBeam.CoreModel;
using FemBeam.FrameEngine;
using FemBeam.TemporaryStructures;
using FemBeam.FloorLoads;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow : Window
    {
        /// <summary>
        /// Draws one area load as a filled polygon, then vertex handles when it is selected, then
        /// its three plane points and finally its name, so the name ends up on top. Polygons that
        /// are null or have fewer than three vertices draw nothing.
        /// </summary>
        private void DrawAreaLoad(AreaLoadVm areaLoad)
        {
            if (areaLoad == null || areaLoad.Polygon == null || areaLoad.Polygon.Count < 3)
                return;

            // Selection is matched by instance, not by value, so a copy with equal data is not
            // treated as selected.
            var isSelected = ReferenceEquals(areaLoad, _vm.SelectedAreaLoad);

            var poly = new System.Windows.Shapes.Polygon
            {
                Stroke = isSelected ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.SaddleBrown,
                StrokeThickness = isSelected ? 2.6 : 1.8,
                Fill = isSelected
                    ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 255, 165, 0))
                    : new SolidColorBrush(System.Windows.Media.Color.FromArgb(42, 139, 69, 19)),
                IsHitTestVisible = false
            };

            // Vertices are converted one by one; the WPF Polygon closes the figure from the last
            // point back to the first by itself.
            for (int i = 0; i < areaLoad.Polygon.Count; i++)
                poly.Points.Add(WorldToScreen(areaLoad.Polygon[i]));

            EditorCanvas.Children.Add(poly);

            if (isSelected)
            {
                for (int i = 0; i < areaLoad.Polygon.Count; i++)
                {
                    var sp = WorldToScreen(areaLoad.Polygon[i]);

                    DrawHandle(sp, System.Windows.Media.Brushes.White, System.Windows.Media.Brushes.Black);

                    // Coordinate labels alternate between 8 px and 22 px below the vertex (i % 2),
                    // so V1 and V2 on a short edge do not print on the same line.
                    if (_showSelectedAreaLoadVertexCoordinates)
                    {
                        DrawText(
                            string.Format(CultureInfo.InvariantCulture,
                                "V{0}  X={1:0.###}  Y={2:0.###}",
                                i + 1,
                                areaLoad.Polygon[i].X,
                                areaLoad.Polygon[i].Y),
                            new Point(sp.X + 8, sp.Y + 8 + (14 * (i % 2))),
                            System.Windows.Media.Brushes.OrangeRed);
                    }
                }
            }

            // The plane points are drawn after the polygon and its handles so their circles stay
            // visible on top of the fill.
            DrawAreaPlanePoint(areaLoad.P1, "P1", System.Windows.Media.Brushes.Red, isSelected);
            DrawAreaPlanePoint(areaLoad.P2, "P2", System.Windows.Media.Brushes.DodgerBlue, isSelected);
            DrawAreaPlanePoint(areaLoad.P3, "P3", System.Windows.Media.Brushes.DarkGreen, isSelected);


            DrawAreaLoadInfoTextInsideArea(areaLoad, isSelected);
        }

        /// <summary>
        /// Places the area load's name centred on an interior point of its polygon, on a
        /// translucent white rounded box so it stays readable over the fill and the grid.
        /// </summary>
        private void DrawAreaLoadInfoTextInsideArea(AreaLoadVm areaLoad, bool selected)
        {
            if (areaLoad == null || areaLoad.Polygon == null || areaLoad.Polygon.Count < 3)
                return;

            // A null or whitespace-only name falls back to "Area load"; otherwise surrounding
            // spaces are trimmed.
            string name = string.IsNullOrWhiteSpace(areaLoad.Name) ? "Area load" : areaLoad.Name.Trim();


            Point labelWorld = GetAreaLoadLabelWorldPoint(areaLoad.Polygon);
            Point labelScreen = WorldToScreen(labelWorld);

            var tb = new TextBlock
            {
                Text = name,
                Foreground = selected ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.SaddleBrown,
                FontSize = SlabInfoFontSize,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                IsHitTestVisible = false
            };

            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            var bg = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(160, 255, 255, 255)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 2, 4, 2),
                Child = tb,
                IsHitTestVisible = false
            };

            // Measuring with unlimited space gives the box's natural size, which is needed to
            // centre it: a 60×20 px box at label point (300, 200) gets Left 270 and Top 190.
            bg.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size bgSize = bg.DesiredSize;

            System.Windows.Controls.Canvas.SetLeft(bg, labelScreen.X - 0.5 * bgSize.Width);
            System.Windows.Controls.Canvas.SetTop(bg, labelScreen.Y - 0.5 * bgSize.Height);

            EditorCanvas.Children.Add(bg);
        }

        /// <summary>
        /// Picks a label point inside the polygon by trying, in order, the area centroid, the
        /// bounding-box centre and the vertex average, keeping the first one IsPointInsidePolygon
        /// accepts and otherwise returning the first vertex. A null or empty polygon gives (0, 0).
        /// </summary>
        private static Point GetAreaLoadLabelWorldPoint(IList<Point> polygon)
        {
            if (polygon == null || polygon.Count == 0)
                return new Point();

            double area2 = 0.0;
            double cx6A = 0.0;
            double cy6A = 0.0;

            // Shoelace sums: area2 is twice the signed area and cx6A, cy6A are six times the area
            // times the centroid coordinates; the modulo index adds the closing edge from the last
            // vertex back to the first.
            for (int i = 0; i < polygon.Count; i++)
            {
                Point p0 = polygon[i];
                Point p1 = polygon[(i + 1) % polygon.Count];

                double cross = p0.X * p1.Y - p1.X * p0.Y;

                area2 += cross;
                cx6A += (p0.X + p1.X) * cross;
                cy6A += (p0.Y + p1.Y) * cross;
            }

            // Zero-area polygons, such as collinear points, skip the centroid. Worked case, unit
            // square (0,0),(1,0),(1,1),(0,1): the edge cross products are 0, 1, 1, 0, so area2 = 2
            // and cx6A = 3, giving cx = 3 / (3·2) = 0.5. The sign of the winding cancels in the
            // division.
            if (Math.Abs(area2) > 1e-12)
            {
                Point centroid = new Point(
                    cx6A / (3.0 * area2),
                    cy6A / (3.0 * area2));

                // For concave outlines such as an L or U shape the centroid can fall outside the
                // area, which is why it is tested.
                if (IsPointInsidePolygon(centroid, polygon))
                    return centroid;
            }

            // First fallback: the centre of the axis-aligned bounding box.
            double minX = polygon.Min(p => p.X);
            double maxX = polygon.Max(p => p.X);
            double minY = polygon.Min(p => p.Y);
            double maxY = polygon.Max(p => p.Y);

            Point bboxCenter = new Point(
                0.5 * (minX + maxX),
                0.5 * (minY + maxY));

            if (IsPointInsidePolygon(bboxCenter, polygon))
                return bboxCenter;

            // Second fallback: the plain average of the vertices.
            double sumX = 0.0;
            double sumY = 0.0;

            for (int i = 0; i < polygon.Count; i++)
            {
                sumX += polygon[i].X;
                sumY += polygon[i].Y;
            }

            Point vertexAverage = new Point(
                sumX / polygon.Count,
                sumY / polygon.Count);

            if (IsPointInsidePolygon(vertexAverage, polygon))
                return vertexAverage;

            // Last resort: the first vertex, so the label still lands on the outline.
            return polygon[0];
        }


        /// <summary>
        /// Draws a plane point as a white circle with a coloured ring, radius 5.5 px when its area
        /// load is selected and 4.5 px otherwise; the circle is offset by r so it centres on the
        /// point. Nothing is drawn when the point is null.
        /// </summary>
        private void DrawAreaPlanePoint(AreaLoadPlanePointVm pvm, string label, Brush brush, bool selected)
        {
            if (pvm == null)
                return;

            var p = WorldToScreen(pvm.Position);
            double r = selected ? 5.5 : 4.5;

            var ell = new Ellipse
            {
                Width = 2.0 * r,
                Height = 2.0 * r,
                Stroke = brush,
                StrokeThickness = 2.0,
                Fill = System.Windows.Media.Brushes.White,
                IsHitTestVisible = false
            };

            System.Windows.Controls.Canvas.SetLeft(ell, p.X - r);
            System.Windows.Controls.Canvas.SetTop(ell, p.Y - r);
            EditorCanvas.Children.Add(ell);

            // Unselected loads always show the g/q/s text; a selected load shows it only when
            // _showSelectedAreaLoadPlanePointLabels is set.
            if (!selected || _showSelectedAreaLoadPlanePointLabels)
            {
                DrawText(
                    label + "  g=" + pvm.Gk_kNpm2.ToString("0.##", CultureInfo.InvariantCulture) +
                    " q=" + pvm.Qk_kNpm2.ToString("0.##", CultureInfo.InvariantCulture) +
                    " s=" + pvm.Sk_kNpm2.ToString("0.##", CultureInfo.InvariantCulture),
                    new Point(p.X + 8, p.Y - SnapRadiusPx),
                    brush);
            }
        }

        /// <summary>
        /// Draws one arrow per distinct position along the beam, with a label giving the summed G,
        /// Q and S forces of all loads at that position.
        /// </summary>
        private void DrawPointLoads(List<GlobalPointLoad> pts, Brush brush)
        {
            if (pts == null || pts.Count == 0)
                return;

            // The sign sets which side of the beam axis the arrow tail sits on in screen space.
            double eqSign = GetEquivalentScreenSign();

            // Null entries are dropped. The key is X clamped to [0, _Ltot] and rounded to 6
            // decimals, so loads at 2.0 and 2.0000001 merge, and every load past the beam end
            // collapses onto _Ltot. Groups are sorted by position.
            var groups = pts
                .Where(p => p != null)
                .GroupBy(p => Math.Round(Clamp(p.X_m, 0, _Ltot), 6))
                .OrderBy(g => g.Key)
                .ToList();

            for (int gi = 0; gi < groups.Count; gi++)
            {
                var group = groups[gi];
                double x = group.Key;

                double labelG = 0.0;
                double labelQ = 0.0;
                double labelS = 0.0;

                foreach (var p in group)
                {
                    // The type is trimmed and compared case-insensitively, and a null type counts
                    // as empty; loads of any other type still share the arrow but add to none of
                    // the three sums.
                    string t = (p.Type ?? "").Trim();

                    if (string.Equals(t, "G", StringComparison.OrdinalIgnoreCase))
                        labelG += p.P_kN;
                    else if (string.Equals(t, "Q", StringComparison.OrdinalIgnoreCase))
                        labelQ += p.P_kN;
                    else if (string.Equals(t, "S", StringComparison.OrdinalIgnoreCase))
                        labelS += p.P_kN;
                }

                // The shaft runs from a tail point a1, offset LineLoadSymbolSpacingPx along the
                // screen Y axis, to the head a0 on the beam axis.
                var a0 = WorldToScreen(new Point(x, 0));
                var a1 = new Point(a0.X, a0.Y + (eqSign * LineLoadSymbolSpacingPx));
                AddLine(a1, a0, brush, 2.2);

                // hs points from the head back toward the tail, so both 6 px wings fold back along
                // the shaft. If the offset is zero, Sign returns 0 and hs defaults to 1 so the
                // wings still have a direction.
                double hs = Math.Sign(a0.Y - a1.Y);
                if (Math.Abs(hs) < LineLoadSymbolZeroTolerance)
                    hs = 1.0;

                AddLine(a0, new Point(a0.X - 6, a0.Y - 6.0 * hs), brush, 2.2);
                AddLine(a0, new Point(a0.X + 6, a0.Y - 6.0 * hs), brush, 2.2);

                // The G/Q/S text is left out when an overlay tag with non-blank text sits within
                // 1e-6 m of this x, so only the tag's text appears there.
                bool hasNumericLabel = false;

				if (_overlayTextTags != null)
				{
					for (int i = 0; i < _overlayTextTags.Count; i++)
					{
						var tag = _overlayTextTags[i];
						if (tag == null || string.IsNullOrWhiteSpace(tag.Text))
							continue;

						if (Math.Abs(tag.WorldPoint.X - x) <= 1e-6)
						{
							hasNumericLabel = true;
							break;
						}
					}
				}

				if (!hasNumericLabel)
				{
					DrawText(
						string.Format(CultureInfo.InvariantCulture, "x={0:0.###}  G={1:0.##}  Q={2:0.##}  S={3:0.##}", x, labelG, labelQ, labelS),
						new Point(a1.X + 6, a1.Y - 10),
						brush);
				}
			}
		}

        /// <summary>
        /// Splits the slabs by floor side and labels each side separately; null slabs are ignored.
        /// </summary>
        private void DrawDimensionLabels()
        {
            var leftSlabs = _vm.Slabs
                .Where(s => s != null && s.Side == FloorSide.Left)
                .ToList();

            var rightSlabs = _vm.Slabs
                .Where(s => s != null && s.Side == FloorSide.Right)
                .ToList();

            DrawDimForSide(leftSlabs, +1);
            DrawDimForSide(rightSlabs, -1);
        }

        private void DrawDimForSide(List<SlabSetVm> slabs, int sideSign)
        {
            // Slabs are sorted by the left edge of their bounding box, so labels are added from
            // left to right along the beam.
            var slabInfos = slabs
                .Select(s => new SlabInfo { Slab = s, Box = GetSlabBox(s) })
                .OrderBy(a => a.Box.xMin)
                .ToList();

            for (int i = 0; i < slabInfos.Count; i++)
            {
                var slab = slabInfos[i].Slab;
                var box = slabInfos[i].Box;

                double B = box.xMax - box.xMin;
                double L1 = GetLeftEndLength(slab);
                double L2 = GetRightEndLength(slab);

                // Equal end lengths, within 1e-6, mark a rectangular slab, which is labelled with
                // a single L instead of L1 and L2.
                bool isRectangular = Math.Abs(L1 - L2) <= 1e-6;

                // The label anchors at the polygon's last vertex, shifted 0.08 m along the beam in
                // world units.
                var poly = slab.Poly;
                var a = poly[poly.Count - 1];
                var aScr = WorldToScreen(new Point(a.X + 0.08, a.Y));

                bool isSelected = ReferenceEquals(slab, _vm.SelectedSlab);
                bool isDraggingThis = _isDragging && isSelected;

                string dimText = isRectangular
                    ? string.Format(CultureInfo.InvariantCulture, "B={0:0.##}  L={1:0.##}", B, L1)
                    : string.Format(CultureInfo.InvariantCulture, "B={0:0.##}  L1={1:0.##}  L2={2:0.##}", B, L1, L2);

                // Unselected slabs get only the green size line; the remaining steps apply only to
                // the selected slab.
                if (!isSelected && !isDraggingThis)
                {
                    DrawText(
                        dimText,
                        new Point(aScr.X + 6, aScr.Y),
                        System.Windows.Media.Brushes.DarkGreen);
                    continue;
                }

                // For the selected slab: the gap from its span to the nearest support, its
                // distances from the beam start and from the beam end, and its gap to the nearest
                // transverse beam on the same side. These are drawn 14 px below the size line.
                double distSup = DistanceToNearest(_supportXs, box.xMin, box.xMax);
                double endStart = box.xMin;
                double endEnd = _Ltot - box.xMax;
                double distTB = DistanceToNearestTransBeam(box.xMin, box.xMax, slab.Side);

                DrawText(
                    dimText,
                    new Point(aScr.X + 6, aScr.Y),
                    System.Windows.Media.Brushes.OrangeRed);

                DrawText(
                    string.Format(CultureInfo.InvariantCulture, "dSup={0:0.##}  dEnd=({1:0.##},{2:0.##})  dTB={3:0.##}",
                        distSup, endStart, endEnd, distTB),
                    new Point(aScr.X + 6, aScr.Y + 14),
                    System.Windows.Media.Brushes.OrangeRed);
            }
        }

        /// <summary>
        /// Draws a vertex handle as a circle whose diameter is SnapRadiusPx, with its top-left
        /// corner placed 6 px up and left of p. The stroke defaults to black.
        /// </summary>
        private void DrawHandle(Point p, Brush fill, Brush stroke = null)
        {
            var c = new Ellipse
            {
                Width = SnapRadiusPx,
                Height = SnapRadiusPx,
                Fill = fill,
                Stroke = stroke ?? System.Windows.Media.Brushes.Black,
                StrokeThickness = 1.0,
                IsHitTestVisible = false
            };

            System.Windows.Controls.Canvas.SetLeft(c, p.X - 6);
            System.Windows.Controls.Canvas.SetTop(c, p.Y - 6);
            EditorCanvas.Children.Add(c);
        }

        /// <summary>
        /// The font size follows SnapRadiusPx, and p is the text's top-left corner, not its centre.
        /// </summary>
        private void DrawText(string text, Point p, Brush color)
        {
            var tb = new TextBlock
            {
                Text = text,
                Foreground = color,
                FontSize = SnapRadiusPx,
                IsHitTestVisible = false
            };

            System.Windows.Controls.Canvas.SetLeft(tb, p.X);
            System.Windows.Controls.Canvas.SetTop(tb, p.Y);
            EditorCanvas.Children.Add(tb);
        }

        /// <summary>
        /// Draws a world-space arrow as a shaft plus two 8 px head strokes, each spread 4 px to one
        /// side. For p0=(0,0) and p1=(100,0) the unit direction is (1,0), the normal is (0,1), and
        /// the head points are (92,4) and (92,−4). Shafts shorter than the tolerance get no head,
        /// because Normalize on a zero vector would produce NaN.
        /// </summary>
        private void DrawArrowWorld(Point w0, Point w1, Brush brush, double thickness)
        {
            var p0 = WorldToScreen(w0);
            var p1 = WorldToScreen(w1);

            AddLine(p0, p1, brush, thickness);

            var v = p1 - p0;
            if (v.Length <= (LineLoadSymbolZeroTolerance))
                return;

            v.Normalize();
            var n = new Vector(-v.Y, v.X);
            const double L = 8.0;
            const double W = 4.0;

            var h1 = new Point(p1.X - v.X * L + n.X * W, p1.Y - v.Y * L + n.Y * W);
            var h2 = new Point(p1.X - v.X * L - n.X * W, p1.Y - v.Y * L - n.Y * W);
            AddLine(p1, h1, brush, thickness);
            AddLine(p1, h2, brush, thickness);
        }

        /// <summary>
        /// The lowest drawing primitive: a canvas line in screen pixels that ignores hit testing.
        /// </summary>
        private void AddLine(Point p0, Point p1, Brush brush, double thickness)
        {
            EditorCanvas.Children.Add(new Line
            {
                X1 = p0.X,
                Y1 = p0.Y,
                X2 = p1.X,
                Y2 = p1.Y,
                Stroke = brush,
                StrokeThickness = thickness,
                IsHitTestVisible = false
            });
        }

        /// <summary>
        /// Draws each non-blank overlay tag 6 px right of its anchor and 34 px along the same
        /// screen direction that point-load arrows use, in the tag's own brush or MediumVioletRed
        /// when it has none.
        /// </summary>
        private void DrawOverlayTextTags()
        {
            if (_overlayTextTags == null || _overlayTextTags.Count == 0)
                return;

            for (int i = 0; i < _overlayTextTags.Count; i++)
            {
                var tag = _overlayTextTags[i];
                if (tag == null || string.IsNullOrWhiteSpace(tag.Text))
                    continue;

                var p = WorldToScreen(tag.WorldPoint);
                double sign = GetEquivalentScreenSign();

                var lp = new Point(p.X + 6, p.Y + sign * 34.0);
                DrawText(tag.Text, lp, tag.Brush ?? System.Windows.Media.Brushes.MediumVioletRed);
            }
        }

        /// <summary>
        /// Clips the canvas to its current rendered size so shapes placed outside the visible area
        /// by zoom or pan do not paint over neighbouring controls. Before layout the actual size is
        /// zero, which gives an empty clip.
        /// </summary>
        private void ApplyCanvasClip()
        {
            double w = Math.Max(0.0, EditorCanvas.ActualWidth);
            double h = Math.Max(0.0, EditorCanvas.ActualHeight);
            EditorCanvas.Clip = new RectangleGeometry(new Rect(0, 0, w, h));
        }

        /// <summary>
        /// Draws vertical grid lines every GridStep_m from 0 to _Ltot, each spanning from −yMax to
        /// +yMax. The tolerance on the loop bound keeps the line at _Ltot even after floating-point
        /// drift from repeated additions. Modes other than SupportsOnly and Full draw nothing.
        /// </summary>
        private void DrawGridLines()
        {
            double yMax = GetViewYMax();
            double yMin = -yMax;

            for (double x = 0.0; x <= _Ltot + LineLoadSymbolZeroTolerance; x += GridStep_m)
            {
                bool isSupport = IsInList(x, _supportXs, LineLoadSymbolZeroTolerance);

                bool draw = false;
                Brush brush = System.Windows.Media.Brushes.Gainsboro;
                double thickness = 0.8;
                DoubleCollection dash = null;

                // SupportsOnly draws a solid LightGray line only at the support positions.
                if (_gridDisplayMode == GridDisplayMode.SupportsOnly)
                {
                    if (!isSupport) continue;
                    draw = true;
                    brush = System.Windows.Media.Brushes.LightGray;
                    thickness = 1.2;
                }
                else if (_gridDisplayMode == GridDisplayMode.Full)
                {
                    draw = true;

                    bool isM = IsMultiple(x, 1.0, 1e-6) || isSupport;

                    brush = isM ? System.Windows.Media.Brushes.LightGray : System.Windows.Media.Brushes.Gainsboro;
                    thickness = isM ? 1.2 : 0.8;

                    if (!isM)
                        dash = new DoubleCollection { 2, 3 };
                }

                if (draw)
                {
                    var p0 = WorldToScreen(new Point(x, yMin));
                    var p1 = WorldToScreen(new Point(x, yMax));

                    var grid = new Line
                    {
                        X1 = p0.X,
                        Y1 = p0.Y,
                        X2 = p1.X,
                        Y2 = p1.Y,
                        Stroke = brush,
                        StrokeThickness = thickness,
                        IsHitTestVisible = false
                    };

                    if (dash != null) grid.StrokeDashArray = dash;
                    EditorCanvas.Children.Add(grid);
                }
            }
        }

        /// <summary>
        /// Marks each support with a 20 px rounded bar crossing the beam axis and a 1-based label,
        /// S1, S2 and so on, in list order.
        /// </summary>
        private void DrawSupportsTicksAndLabels()
        {
            for (int i = 0; i < _supportXs.Count; i++)
            {
                double sx = _supportXs[i];
                var a = WorldToScreen(new Point(sx, 0));

                var tick = new Line
                {
                    X1 = a.X,
                    Y1 = a.Y - 10,
                    X2 = a.X,
                    Y2 = a.Y + 10,
                    Stroke = System.Windows.Media.Brushes.DimGray,
                    StrokeThickness = 4,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    IsHitTestVisible = false
                };

                EditorCanvas.Children.Add(tick);
                DrawText("S" + (i + 1), new Point(a.X + 6, a.Y + 10), System.Windows.Media.Brushes.DimGray);
            }
        }

        /// <summary>
        /// Draws the main beam as a thick black line along world y = 0 from 0 to _Ltot, labelled
        /// "0" at the start and with the total length at the end.
        /// </summary>
        private void DrawMainBeam()
        {
            var p0 = WorldToScreen(new Point(0, 0));
            var p1 = WorldToScreen(new Point(_Ltot, 0));

            EditorCanvas.Children.Add(new Line
            {
                X1 = p0.X,
                Y1 = p0.Y,
                X2 = p1.X,
                Y2 = p1.Y,
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            });

            DrawText("0", new Point(p0.X - 10, p0.Y + SnapRadiusPx), System.Windows.Media.Brushes.Black);
            DrawText(_Ltot.ToString("0.##", CultureInfo.InvariantCulture) + " m", new Point(p1.X - MaxSlabLength_m, p1.Y + SnapRadiusPx), System.Windows.Media.Brushes.Black);
        }

        /// <summary>
        /// Draws each transverse beam from its clamped position on the main beam outward, toward +Y
        /// for the Left side and −Y otherwise. Its length is raised to at least GridStep_m so a
        /// zero-length beam stays visible and can still be grabbed by its end handle.
        /// </summary>
        private void DrawTransverseBeams()
        {
            foreach (var tb in _vm.TransverseBeams)
            {
                if (tb == null) continue;

                double x = Clamp(tb.XOnMain_m, 0, _Ltot);
                double len = Math.Max(GridStep_m, tb.Length_m);
                double y1 = (tb.Side == FloorSide.Left) ? len : -len;

                var p0 = WorldToScreen(new Point(x, 0));
                var p1 = WorldToScreen(new Point(x, y1));

                var line = new Line
                {
                    X1 = p0.X,
                    Y1 = p0.Y,
                    X2 = p1.X,
                    Y2 = p1.Y,
                    StrokeThickness = ReferenceEquals(tb, _vm.SelectedBeam) ? 3.5 : 2.5,
                    Stroke = ReferenceEquals(tb, _vm.SelectedBeam) ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.SteelBlue,
                    IsHitTestVisible = false
                };
                EditorCanvas.Children.Add(line);

                DrawHandle(p1, ReferenceEquals(tb, _vm.SelectedBeam) ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.SteelBlue);
                DrawText(
                    string.Format(CultureInfo.InvariantCulture, "x={0:0.##}, L={1:0.##}", x, len),
                    new Point(p1.X + 6, p1.Y - SnapRadiusPx),
                    System.Windows.Media.Brushes.SteelBlue);
            }
        }

        /// <summary>
        /// Draws each slab with at least three vertices as a filled polygon; only the selected slab
        /// gets white handles at every vertex. The fill colour comes from ResolveSlabFillBrush.
        /// </summary>
        private void DrawSlabs()
        {
            foreach (var s in _vm.Slabs)
            {
                if (s == null || s.Poly == null || s.Poly.Count < 3) continue;

                bool isSelected = ReferenceEquals(s, _vm.SelectedSlab);

                var poly = new System.Windows.Shapes.Polygon
                {
                    Stroke = isSelected ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.DarkGreen,
                    StrokeThickness = isSelected ? 2.6 : 1.8,
                    Fill = ResolveSlabFillBrush(s, isSelected),
                    IsHitTestVisible = false
                };

                foreach (var wp in s.Poly)
                    poly.Points.Add(WorldToScreen(wp));

                EditorCanvas.Children.Add(poly);

                if (isSelected)
                {
                    for (int i = 0; i < s.Poly.Count; i++)
                        DrawHandle(WorldToScreen(s.Poly[i]), System.Windows.Media.Brushes.White);
                }
            }
        }

        /// <summary>
        /// Shows a dashed outline of where a new slab would go for the current mouse position, with
        /// its size and its distances to the beam ends and the neighbouring supports. The side
        /// comes from the sign of world Y, so a point exactly on the axis counts as Left.
        /// </summary>
        private void DrawPlacePreview()
        {
            var mp = Mouse.GetPosition(EditorCanvas);
            var w = ScreenToWorld(mp);

            FloorSide side = (w.Y >= 0) ? FloorSide.Left : FloorSide.Right;

            double B = Math.Max(GridStep_m, _vm.NewSlabB_m);

            double clickX = Clamp(w.X, 0, _Ltot);
            // When no placement is found, or the found span is shorter than MinEdgeLen_m, nothing
            // is drawn.
            if (!TryFindPlacementForNewSlab(clickX, mp, side, B, _vm.NewSlabFillSpan, out double xs, out double xe))
                return;

            double len = xe - xs;
            if (len < MinEdgeLen_m)
                return;

            // The entered lengths are clamped to the range [0, MaxSlabLength_m] before the outline
            // is built.
            double L = Math.Min(MaxSlabLength_m, Math.Max(0.0, _vm.NewSlabL_m));
            double L1 = Math.Min(MaxSlabLength_m, Math.Max(0.0, _vm.NewSlabL1_m));
            double L2 = Math.Min(MaxSlabLength_m, Math.Max(0.0, _vm.NewSlabL2_m));

            var poly = BuildNewSlabPolygon(side, xs, xe, _vm.NewSlabIsRectangular, L, L1, L2);
            if (poly == null) return;

            var wpoly = new System.Windows.Shapes.Polygon
            {
                Stroke = System.Windows.Media.Brushes.OrangeRed,
                StrokeThickness = 2.0,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(28, 255, 120, 0)),
                IsHitTestVisible = false
            };

            for (int i = 0; i < poly.Count; i++)
                wpoly.Points.Add(WorldToScreen(poly[i]));

            EditorCanvas.Children.Add(wpoly);

            double dLeft = xs;
            double dRight = _Ltot - xe;

            double dSupL = DistanceToNearestSupportOnLeft(xs);
            double dSupR = DistanceToNearestSupportOnRight(xe);

            double depth = GetPreviewRepresentativeDepth(poly, side);
            // The text sits at mid-span, 60 % of the preview's depth out from the beam on the
            // slab's side.
            var lp = WorldToScreen(new Point((xs + xe) * 0.5, (side == FloorSide.Left) ? 0.60 * depth : -0.60 * depth));

            // B shows the span found by the placement, not the requested NewSlabB_m, and the
            // entered lengths are shown as absolute values.
            string text =
                _vm.NewSlabIsRectangular
                ? string.Format(CultureInfo.InvariantCulture, "B={0:0.##}  L={1:0.##}", len, Math.Abs(_vm.NewSlabL_m))
                : string.Format(CultureInfo.InvariantCulture, "B={0:0.##}  L1={1:0.##}  L2={2:0.##}", len, Math.Abs(_vm.NewSlabL1_m), Math.Abs(_vm.NewSlabL2_m));

            DrawText(
                text + Environment.NewLine +
                string.Format(CultureInfo.InvariantCulture, "dLeft={0:0.##}  dRight={1:0.##}" + Environment.NewLine + "dSupL={2:0.##}  dSupR={3:0.##}",
                    dLeft, dRight, dSupL, dSupR),
                new Point(lp.X + 6, lp.Y),
                System.Windows.Media.Brushes.OrangeRed);

            DrawPreviewSupportDistances(xs, xe, side);
        }
        /// <summary>
        /// Returns how far the preview reaches from the beam axis on its side: the largest Y for
        /// Left and the most negative Y, negated, for Right, but never less than GridStep_m. For
        /// example, a Right polygon whose lowest Y is −0.1 with a 0.5 m step gives 0.5. An empty or
        /// null polygon gives 1.0.
        /// </summary>
        private double GetPreviewRepresentativeDepth(IList<Point> poly, FloorSide side)
        {
            if (poly == null || poly.Count == 0)
                return 1.0;

            if (side == FloorSide.Left)
                return Math.Max(GridStep_m, poly.Max(p => p.Y));

            return Math.Max(GridStep_m, -poly.Min(p => p.Y));
        }
    }
}
