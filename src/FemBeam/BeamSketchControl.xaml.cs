/*
 * Draws a scaled sketch of a beam result on SketchCanvas: a gray reference line through the nodes,
 * a blue line offset by every second entry of D, markers for the two support nodes and the free
 * node, red arrows for point loads, green bands for distributed loads, and a label at the free
 * node. DrawSketch caches the result and the canvas mapping in fields, and the Loaded and
 * SizeChanged handlers replay it. DrawLoads reads the cached margins, usable width and node
 * positions, so it only works after DrawSketch has set them.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FemBeam.CoreModel;

namespace FemBeam
{
    /// <summary>
    /// Simple visual representation of the beam:
    /// supports, free end, deflection line and loads.
    /// </summary>
    public partial class BeamSketchControl : UserControl
    {
        /// <summary>
        /// Last result passed to DrawSketch. It is kept even when it fails validation, so the
        /// Loaded and SizeChanged handlers can redraw it at the new size.
        /// </summary>
        private BeamResult _lastResult;
        /// <summary>
        /// Canvas x of each node, index-aligned with NodeX. It is rebuilt on each DrawSketch call
        /// and read by the node markers and the free-node label.
        /// </summary>
        private double[] _lastXCanvas; // pozice na plátně
        private double _marginX = 40.0; // vodorovné okraje
        private double _marginY = 20.0; // svislé okraje
        /// <summary>
        /// Drawing area left after subtracting both margins, never below 10 px. It is set in
        /// DrawSketch and reused by DrawLoads for its own x mapping.
        /// </summary>
        private double _usableWidth;
        private double _usableHeight;

        public BeamSketchControl()
        {
            InitializeComponent();

            // Both events redraw from the cached result, because the first DrawSketch call may
            // arrive before layout gives the canvas a real size.
            Loaded += BeamSketchControl_Loaded;
            SizeChanged += BeamSketchControl_SizeChanged;
        }

        private void BeamSketchControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_lastResult != null)
                DrawSketch(_lastResult);
        }

        private void BeamSketchControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_lastResult != null)
                DrawSketch(_lastResult);
        }

        /// <summary>
        /// Volá se z UI – vykreslí skicu vnitřního nosníku.
        /// </summary>
        public void DrawSketch(BeamResult result)
        {
            _lastResult = result;

            // At least two nodes are needed to draw a line. The result is cached above this check,
            // so a later resize still replays it.
            if (SketchCanvas == null || result == null || result.NodeX == null || result.NodeX.Length < 2)
                return;

            // Everything is rebuilt from scratch on each call, so repeated resizes do not stack
            // shapes on top of each other.
            SketchCanvas.Children.Clear();

            double canvasWidth = SketchCanvas.ActualWidth;
            double canvasHeight = SketchCanvas.ActualHeight;

            // Before the first layout ActualWidth and ActualHeight are 0. In that case 400x200 is
            // assumed, which gives a usable area of 320x160 with the 40/20 margins.
            if (canvasWidth <= 0 || canvasHeight <= 0)
            {
                // fallback, kdyby control ještě nebyl layoutovaný
                canvasWidth = 400;
                canvasHeight = 200;
            }

            _usableWidth = Math.Max(10.0, canvasWidth - 2.0 * _marginX);
            _usableHeight = Math.Max(10.0, canvasHeight - 2.0 * _marginY);

            double[] nodeX = result.NodeX;
            // The horizontal scale runs from x = 0 to L1 + L2, not from the first node to the
            // last.
            double span = result.L1 + result.L2;

            int nNodes = nodeX.Length;
            int ndof = 2;

            // --- přepočet x-souřadnic na Canvas ---
            _lastXCanvas = new double[nNodes];
            for (int i = 0; i < nNodes; i++)
            {
                // Example: with usable width 320 and span 6, a node at 3 gives rel 0.5 and canvas
                // x = 40 + 0.5*320 = 200. A zero span puts every node at the left margin.
                double rel = span > 0 ? nodeX[i] / span : 0.0;
                double x = _marginX + rel * _usableWidth;
                _lastXCanvas[i] = x;
            }

            // --- střední linka trámu ---
            double midY = _marginY + _usableHeight * 0.5;

            // --- měřítko posunů ---
            double maxAbsV = 0.0;
            // Takes the largest absolute value among D[0], D[2], D[4] and so on, one entry per
            // node. It is floored at 1e-9 so an all-zero result does not divide by zero.
            for (int i = 0; i < nNodes; i++)
            {
                double v = Math.Abs(result.D[i * ndof + 0]);
                if (v > maxAbsV) maxAbsV = v;
            }
            if (maxAbsV < 1e-9) maxAbsV = 1e-9;

            // The largest magnitude is drawn 35% of the usable height away from the midline. With
            // a usable height of 160 that is 56 px, so the curve stays inside the drawing area.
            double vScale = (_usableHeight * 0.35) / maxAbsV;

            // Gray beam line
            var beamLine = new Polyline
            {
                Stroke = Brushes.Gray,
                StrokeThickness = 2.0
            };
            for (int i = 0; i < nNodes; i++)
                beamLine.Points.Add(new Point(_lastXCanvas[i], midY));
            SketchCanvas.Children.Add(beamLine);

            // --- průhybová čára ---
            var defLine = new Polyline
            {
                Stroke = Brushes.Blue,
                StrokeThickness = 2.0
            };

            for (int i = 0; i < nNodes; i++)
            {
                double vFull = result.D[i * ndof + 0];
                // Canvas y grows downward, so the value is negated and a positive entry is drawn
                // above the gray line.
                double yDef = midY + (-vFull) * vScale;
                defLine.Points.Add(new Point(_lastXCanvas[i], yDef));
            }
            SketchCanvas.Children.Add(defLine);

            // --- uzly ---
            DrawSupportNode(_lastXCanvas[result.Support1Node], midY, "S1");
            // Both support markers and the free-node marker sit on the undeformed midline at their
            // node's canvas x, not on the blue curve.
            DrawSupportNode(_lastXCanvas[result.Support2Node], midY, "S2");
            DrawFreeNode(_lastXCanvas[result.FreeNode], midY,"F");

            // --- zatížení ---
            DrawLoads(result, midY);

            // --- hodnota průhybu ve volném konci ---
            double vFree = result.D[result.FreeNode * ndof] * 1000.0;  // mm
            // Shows entry D[FreeNode*2] multiplied by 1000, with up to three decimals in invariant
            // culture. For example, 0.0025 becomes "v_free = 2.5 mm".
            var freeLabel = new TextBlock
            {
                FontSize = 11,
                Text = string.Format(
                        CultureInfo.InvariantCulture,
                        "v_free = {0:0.###} mm", vFree)
            };
            Canvas.SetLeft(freeLabel, _lastXCanvas[result.FreeNode] + 5);
            Canvas.SetTop(freeLabel, midY - 18);
            SketchCanvas.Children.Add(freeLabel);
        }

        /// <summary>
        /// Draws a filled 8 px black dot centred on (x, y) and puts the label 5 px right and 10 px
        /// up. A filled triangle hangs below, with its apex touching the dot's bottom and a 20 px
        /// base 10 px lower.
        /// </summary>
        private void DrawSupportNode(double x, double y, string label)
        {
            double r = 4.0;

            var circle = new Ellipse
            {
                Width = 2 * r,
                Height = 2 * r,
                Fill = Brushes.Black
            };
            Canvas.SetLeft(circle, x - r);
            Canvas.SetTop(circle, y - r);
            SketchCanvas.Children.Add(circle);

            var tb = new TextBlock
            {
                Text = label,
                FontSize = 10
            };
            Canvas.SetLeft(tb, x + 5.0);
            Canvas.SetTop(tb, y - 10.0);
            SketchCanvas.Children.Add(tb);

            // jednoduchá značka opory (trojúhelník)
            var tri = new Polygon
            {
                Fill = Brushes.Black
            };
            double h = 10.0;
            tri.Points.Add(new Point(x, y + r));
            tri.Points.Add(new Point(x - h, y + r + h));
            tri.Points.Add(new Point(x + h, y + r + h));
            SketchCanvas.Children.Add(tri);
        }
        /// <summary>
        /// Same dot and label geometry as DrawSupportNode, but the dot is hollow and white with a
        /// black outline and has no triangle, so it looks different from the supports.
        /// </summary>
        private void DrawFreeNode(double x, double y, string label)
        {
            double r = 4.0;

            var circle = new Ellipse
            {
                Width = 2 * r,
                Height = 2 * r,
                Stroke = Brushes.Black,      // alternative style to distinguish
                StrokeThickness = 1.5,
                Fill = Brushes.White
            };
            Canvas.SetLeft(circle, x - r);
            Canvas.SetTop(circle, y - r);
            SketchCanvas.Children.Add(circle);

            var tb = new TextBlock
            {
                Text = label,
                FontSize = 10
            };
            Canvas.SetLeft(tb, x + 5.0);
            Canvas.SetTop(tb, y - 10.0);
            SketchCanvas.Children.Add(tb);

        }

        /// <summary>
        /// Jednoduché vykreslení zatížení: body = svislá šipka nad trámem, liniové = pruh.
        /// </summary>
        private void DrawLoads(BeamResult res, double midY)
        {
            // Relies on _marginX and _usableWidth from the current DrawSketch call. Load positions
            // fall inside elements, so they are mapped from NodeX with the same span formula
            // rather than taken from _lastXCanvas.
            if (res.NodeX == null || _lastXCanvas == null)
                return;

            double[] nodeX = res.NodeX;
            double span = res.L1 + res.L2;
            int elemCount = nodeX.Length - 1;

            // 1) Bodová zatížení – svislá šipka nad trámem
            if (res.PointLoads != null)
            {
                foreach (var p in res.PointLoads)
                {
                    int e = p.ElementIndex;
                    // Loads whose element index is outside 0 to node count minus 2 are skipped
                    // without notice.
                    if (e < 0 || e >= elemCount)
                        continue;

                    double xElemStart = nodeX[e];
                    double Le = nodeX[e + 1] - nodeX[e];
                    // The local position is clamped into the element. On an element from 2 to 5
                    // (Le 3), an XLocal of 4 becomes 3, so the arrow lands at x = 5.
                    double xAbs = xElemStart + Math.Max(0.0, Math.Min(Le, p.XLocal));

                    double rel = span > 0 ? xAbs / span : 0.0;
                    double xCanvas = _marginX + rel * _usableWidth;

                    var brush = Brushes.Red;

                    double arrowLen = 20.0;

                    // Jednoduchá šipka – svislá linka nad beam line
                    double yStart = midY - 5.0;
                    double yEnd = midY - arrowLen;

                    // The line runs from 5 px to 20 px above the midline. The triangle below has
                    // its apex at the line's upper end and an 8 px wide base 8 px lower.
                    var arrow = new Line
                    {
                        X1 = xCanvas,
                        X2 = xCanvas,
                        Y1 = yStart,
                        Y2 = yEnd,
                        Stroke = brush,
                        StrokeThickness = 2.0
                    };
                    SketchCanvas.Children.Add(arrow);

                    // Malá „hlava šipky“
                    var tri = new Polygon
                    {
                        Fill = brush
                    };
                    tri.Points.Add(new Point(xCanvas, yEnd));
                    tri.Points.Add(new Point(xCanvas - 4.0, yEnd + 8.0));
                    tri.Points.Add(new Point(xCanvas + 4.0, yEnd + 8.0));
                    SketchCanvas.Children.Add(tri);
                }
            }

            // 2) Liniové zatížení – pruh nad beam line
            if (res.DistLoads != null)
            {
                foreach (var d in res.DistLoads)
                {
                    int e = d.ElementIndex;
                    if (e < 0 || e >= elemCount)
                        continue;

                    double xElemStart = nodeX[e];
                    double Le = nodeX[e + 1] - nodeX[e];

                    // Both ends are clamped to the element, as for point loads. A band that is
                    // empty or reversed after clamping (end not more than 1e-9 past start) is
                    // skipped.
                    double xLocalStart = Math.Max(0.0, Math.Min(Le, d.XStart));
                    double xLocalEnd = Math.Max(0.0, Math.Min(Le, d.XEnd));

                    if (xLocalEnd <= xLocalStart + 1e-9)
                        continue;

                    double xAbsStart = xElemStart + xLocalStart;
                    double xAbsEnd = xElemStart + xLocalEnd;

                    double relS = span > 0 ? xAbsStart / span : 0.0;
                    double relE = span > 0 ? xAbsEnd / span : 0.0;

                    double xCanvasStart = _marginX + relS * _usableWidth;
                    double xCanvasEnd = _marginX + relE * _usableWidth;

                    double yTop = midY - 25.0;
                    double yBottom = midY - 15.0;

                    // The band is 10 px tall, from 25 px to 15 px above the midline. Its width is
                    // at least 2 px, so very short loads stay visible.
                    var rect = new Rectangle
                    {
                        Stroke = Brushes.DarkGreen,
                        Fill = new SolidColorBrush(Color.FromArgb(60, 0, 150, 0)), // světle zelená
                        StrokeThickness = 1.0,
                        Width = Math.Max(2.0, xCanvasEnd - xCanvasStart),
                        Height = (yBottom - yTop)
                    };

                    Canvas.SetLeft(rect, Math.Min(xCanvasStart, xCanvasEnd));
                    Canvas.SetTop(rect, yTop);
                    SketchCanvas.Children.Add(rect);
                }
            }
        }
    }
}
