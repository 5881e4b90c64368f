/*
 * Draws and annotates the beam's result diagrams on the shared canvas. EvaluateShearGlobal finds
 * the shear at a section by adding up the reactions and loads to its left. BuildSampleXs turns the
 * load and support positions into a sorted list of sample positions. DrawDeflectionDiagram draws
 * the deflection curve from one of three sources: envelope arrays, Timoshenko evaluation, or nodal
 * D values. It also sets _defScale and stores the _deflSampleXs/_deflSampleWs samples that hover
 * and clamp logic reads later. The remaining helpers place shear value labels, handle jumps at a
 * section, shade diagrams down to a baseline, and pick the legend corner opposite the largest
 * value in the first half of the span.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FemBeam.Analysis;
using FemBeam.CoreModel;
using FemBeam.Solver;
using System.Xml.Linq;

namespace FemBeam.Rendering
{
    public partial class BeamRenderer
    {
        // --- Shear force evaluation (global coordinates) ---
        private double EvaluateShearGlobal(BeamResult result, double xPhys)
        {
            // Each term counts only if it lies at or left of xPhys, within 1e-9. A section exactly
            // at a support or point load therefore already includes it and gives the right-hand
            // value of a jump.
            var NodeX = result.NodeX;
            int n = NodeX.Length;
            int ne = n - 1;
            double V = 0.0;

            // The per-node support array is used only when it lines up with NodeX. Otherwise only
            // Support1Node and Support2Node contribute reactions.
            if (result.NodeSupports != null && result.NodeSupports.Length == NodeX.Length)
            {
                for (int i = 0; i < NodeX.Length; i++)
                {
                    if (result.NodeSupports[i] != SupportType.None && xPhys >= NodeX[i] - 1e-9)
                    {
                        // The reaction entry is taken at the index GetDofIndex gives for DOF 0 of
                        // node i, and summed for every supported node left of the cut.
                        int dofBase = GetDofIndex(i, 0);
                        V += result.Reactions[dofBase];
                    }
                }
            }
            else
            {
                // Legacy support (simple supports)
                int iS1y = GetDofIndex(result.Support1Node, 0);
                int iS2y = GetDofIndex(result.Support2Node, 0);
                // The -1e-9 tolerance makes a section placed exactly at the support node count
                // that reaction.
                if (xPhys >= NodeX[result.Support1Node] - 1e-9)
                {
                    V += result.Reactions[iS1y];
                }
                if (xPhys >= NodeX[result.Support2Node] - 1e-9)
                {
                    V += result.Reactions[iS2y];
                }
            }

            if (result.Elements != null)
            {
                for (int e = 0; e < ne; e++)
                {
                    double q = result.Elements[e].q;
                    // Elements with practically zero uniform load are skipped so they add nothing
                    // to V.
                    if (Math.Abs(q) < 1e-12) continue;
                    double x0 = NodeX[e];
                    double x1 = NodeX[e + 1];
                    // a is where the cut falls inside the element, clipped to its right end.
                    // Example: x0=2, x1=4, xPhys=3, q=5 gives dxL=1, so V drops by 5. With xPhys=6
                    // the whole element gives 10.
                    double a = Math.Min(xPhys, x1);
                    // An element that starts at or right of the cut contributes nothing.
                    if (a <= x0 + 1e-9) continue;
                    double dxL = a - x0;
                    V -= q * dxL;
                }
            }

            if (result.DistLoads != null)
            {
                for (int li = 0; li < result.DistLoads.Count; li++)
                {
                    var dl = result.DistLoads[li];
                    int e = dl.ElementIndex;
                    if (e < 0 || e >= ne) continue;
                    double ex0 = NodeX[e];
                    // XStart and XEnd are offsets from the element's left node, so the load spans
                    // a..b in beam coordinates.
                    double a = ex0 + dl.XStart;
                    double b = ex0 + dl.XEnd;
                    // Loads of zero or negative length are ignored, as are sections at or before
                    // the load's start.
                    if (b <= a + 1e-9) continue;
                    if (xPhys <= a + 1e-9) continue;
                    double S = Math.Min(xPhys, b);
                    double d = S - a;
                    if (d <= 1e-9) continue;
                    double len = b - a;
                    if (len <= 1e-9) continue;
                    double q0 = dl.qStart;
                    double qm = dl.qEnd - dl.qStart;
                    // This is the integral of the linear intensity q0 + qm*(s-a)/len from a to S.
                    // Example: qStart=2, qEnd=6, len=4, d=2 gives 2*2 + (4/8)*4 = 6.
                    double resultant = q0 * d + (qm / (2.0 * len)) * d * d;
                    V -= resultant;
                }
            }

            // Negative sign for JSON PointLoad.P (apply after all element point loads).
            if (result.PointLoads != null)
            {
                for (int li = 0; li < result.PointLoads.Count; li++)
                {
                    var pl = result.PointLoads[li];
                    int e = pl.ElementIndex;
                    // Loads that point at an element index outside 0..ne-1 are silently skipped,
                    // here and in BuildSampleXs.
                    if (e < 0 || e >= ne) continue;
                    double ex0 = NodeX[e];
                    double xLoad = ex0 + pl.XLocal;
                    // Point loads at or left of the cut are subtracted as -P, so a section exactly
                    // at the load shows the value after the jump.
                    if (xPhys >= xLoad - 1e-9)
                    {
                        V += -pl.P;
                    }
                }
            }

            // PEnd enters only when the section reaches the last node, within tolerance.
            double xEnd = NodeX[NodeX.Length - 1];
            if (xPhys >= xEnd - 1e-9)
            {
                V += (-result.PEnd);
            }

            return V;
        }

        /// <summary>
        /// Returns sorted sample positions in [0, Ltot]. It collects breakpoints (ends, nodes,
        /// supports, point loads, distributed load ends), adds 4 evenly spaced points inside each
        /// gap between breakpoints, and for shear adds near-twins on both sides of each interior
        /// breakpoint to capture jumps.
        /// </summary>
        private List<double> BuildSampleXs(BeamResult res, bool forShear)
        {
            var xs = new List<double>();
            // Ltot is the last node's coordinate. An empty or non-positive-length beam gives an
            // empty list.
            double Ltot = (res.NodeX != null && res.NodeX.Length > 0) ? res.NodeX[res.NodeX.Length - 1] : 0.0;
            if (Ltot <= 0) return xs;

            var NodeX = res.NodeX;
            int ne = NodeX.Length - 1;

            // addPos clamps x into [0, Ltot] and rejects it if any existing entry lies within
            // BP_TOL, using a linear scan of the list.
            Action<List<double>, double> addPos = (list, x) => {
                if (x < 0.0) x = 0.0;
                if (x > Ltot) x = Ltot;
                for (int k = 0; k < list.Count; k++) if (Math.Abs(list[k] - x) < BP_TOL) return;
                list.Add(x);
            };

            addPos.Invoke(xs, 0.0);
            addPos.Invoke(xs, Ltot);
            for (int i = 0; i < NodeX.Length; i++) addPos.Invoke(xs, NodeX[i]);
            // The support node indices are used directly as NodeX indices, without a range check.
            addPos.Invoke(xs, NodeX[res.Support1Node]);
            addPos.Invoke(xs, NodeX[res.Support2Node]);

            if (res.PointLoads != null)
            {
                for (int i = 0; i < res.PointLoads.Count; i++)
                {
                    var pl = res.PointLoads[i];
                    if (pl.ElementIndex < 0 || pl.ElementIndex >= ne) continue;
                    double ex0 = NodeX[pl.ElementIndex];
                    double xLoad = ex0 + pl.XLocal;
                    addPos.Invoke(xs, xLoad);
                }
            }

            if (res.DistLoads != null)
            {
                for (int i = 0; i < res.DistLoads.Count; i++)
                {
                    var dl = res.DistLoads[i];
                    if (dl.ElementIndex < 0 || dl.ElementIndex >= ne) continue;
                    double ex0 = NodeX[dl.ElementIndex];
                    double xa = ex0 + dl.XStart;
                    double xb = ex0 + dl.XEnd;
                    addPos.Invoke(xs, xa);
                    addPos.Invoke(xs, xb);
                }
            }

            xs.Sort();

            var xs2 = new List<double>();
            if (xs.Count == 0) return xs2;

            // epsL is one millionth of the span. For Ltot=6 it is 6e-6.
            double epsL = Ltot * 1e-6;
            int nInt = 5; 

            for (int i = 0; i < xs.Count; i++)
            {
                double x = xs[i];
                addPos.Invoke(xs2, x);

                // Only interior breakpoints get side samples. The first and last breakpoint have
                // no neighbour on one side.
                if (forShear && i > 0 && i < xs.Count - 1)
                {
                    double xLeft = xs[i - 1];
                    double xRight = xs[i + 1];
                    double dxMin = Math.Min(x - xLeft, xRight - x);
                    if (dxMin > 0)
                    {
                        // The offset is the smaller of epsL and a tenth of the distance to the
                        // nearest breakpoint. This keeps both twins inside their own interval.
                        double eps = Math.Min(epsL, dxMin * 0.1);
                        addPos.Invoke(xs2, x - eps);
                        addPos.Invoke(xs2, x + eps);
                    }
                }

                if (i < xs.Count - 1)
                {
                    double xa = xs[i];
                    double xb = xs[i + 1];
                    double h = xb - xa;
                    if (h > 1e-9)
                    {
                        // With nInt=5, k runs 1..4. For xa=0, xb=1 this adds 0.2, 0.4, 0.6 and
                        // 0.8.
                        for (int k = 1; k < nInt; k++)
                        {
                            double t = k / (double)nInt;
                            double xx = xa + t * h;
                            addPos.Invoke(xs2, xx);
                        }
                    }
                }
            }

            // xs2 is built in breakpoint order with inserted extras, so it is sorted again. It is
            // then thinned so that each kept point is more than BP_TOL from the previously kept
            // one.
            xs2.Sort();
            var xs3 = new List<double>();
            double? lastx = null;
            for (int i = 0; i < xs2.Count; i++)
            {
                double x = xs2[i];
                if (!lastx.HasValue || Math.Abs(x - lastx.Value) > BP_TOL)
                {
                    xs3.Add(x);
                    lastx = x;
                }
            }

            return xs3;
        }

        /// <summary>
        /// Uses the envelope branch when it is enabled and the three arrays agree in length.
        /// Otherwise it needs nodal D and draws either the Timoshenko samples or the nodal
        /// polyline. Each branch recomputes _defScale and replaces the hover sample lists.
        /// </summary>
        private void DrawDeflectionDiagram(BeamResult result)
        {
            if (result == null || result.NodeX == null || result.NodeX.Length < 2) return;

            // Envelope Path (only if available)
            if (_useDeflEnvelope && _envXw != null && _envWmin != null && _envWmax != null &&
                _envXw.Length > 1 && _envWmin.Length == _envXw.Length && _envWmax.Length == _envXw.Length)
            {
                // Calculate scale for envelope
                double maxAbsDef = 0.0;
                for (int i = 0; i < _envXw.Length; i++)
                {
                    double absMin = Math.Abs(_envWmin[i]);
                    double absMax = Math.Abs(_envWmax[i]);
                    if (absMin > maxAbsDef) maxAbsDef = absMin;
                    if (absMax > maxAbsDef) maxAbsDef = absMax;
                }
                // The floor keeps the scale finite when every deflection is zero.
                if (maxAbsDef < 1e-9) maxAbsDef = 1e-9;
                
                // The largest magnitude maps to 8% of the usable height, before the user and
                // global factors. Example: usableHeight 400 and max 0.01 give 32/0.01 = 3200 px
                // per unit.
                double defBand = _usableHeight * 0.08;
                _defScale = (defBand / maxAbsDef) * _defScaleFactor * _globalScaleFactor;

                double Ltot = result.NodeX[result.NodeX.Length - 1];
                if (Ltot <= 0.0) return;

                // Local XPos helper
                Func<double, double> XPos = (xPhys) => _marginX + (xPhys / Ltot) * _usableWidth;

                var polyMax = new Polyline { Stroke = Brushes.DarkRed, StrokeThickness = 2 };
                var polyMin = new Polyline { Stroke = Brushes.SteelBlue, StrokeThickness = 2 };

                for (int i = 0; i < _envXw.Length; i++)
                {
                    double x = XPos(_envXw[i]);
                    // Canvas Y grows downward, so subtracting w*scale draws positive deflection
                    // above the beam line.
                    double yMax = _midYBeam - _envWmax[i] * _defScale;
                    double yMin = _midYBeam - _envWmin[i] * _defScale;
                    polyMax.Points.Add(new Point(x, yMax));
                    polyMin.Points.Add(new Point(x, yMin));
                }
                _canvas.Children.Add(polyMax);
                _canvas.Children.Add(polyMin);

                // Each snap section is clamped into the span and labelled with whichever envelope
                // curve has the larger magnitude there. A tie goes to the max curve, and the label
                // colour follows that choice.
                if (ShowSectionLabels && _snapSectionXs != null && _snapSectionXs.Count > 0)
                {
                    double Ltotal = Ltot; // local capture
                    for (int i = 0; i < _snapSectionXs.Count; i++)
                    {
                        double xPhys = _snapSectionXs[i];
                        if (xPhys < 0.0) xPhys = 0.0;
                        if (xPhys > Ltotal) xPhys = Ltotal;

                        double wMax = LerpOnCurve(_envXw, _envWmax, xPhys);
                        double wMin = LerpOnCurve(_envXw, _envWmin, xPhys);

                        bool isMaxDom = Math.Abs(wMax) >= Math.Abs(wMin);
                        double wDom = isMaxDom ? wMax : wMin;

                        double xScreen = XPos(xPhys);
                        double yScreen = _midYBeam - wDom * _defScale;

                        // The value is multiplied by 1000 before formatting, as the inline note
                        // says for millimetres.
                        double valueMm = wDom * 1000.0; // mm
                        var tb = new TextBlock
                        {
                            Text = Fmt(valueMm),
                            FontSize = 9,
                            Foreground = isMaxDom ? Brushes.DarkRed : Brushes.SteelBlue
                        };
                        Canvas.SetLeft(tb, xScreen + 2);
                        Canvas.SetTop(tb, yScreen - LoadGapFromBeam);
                        _canvas.Children.Add(tb);
                    }
                }

                // Sample for clamp/hover (Use max/min magnitude)
                _deflSampleXs = new List<double>(_envXw);
                _deflSampleWs = new List<double>(_envXw.Length);
                for (int i = 0; i < _envXw.Length; i++)
                {
                    double vMin = _envWmin[i];
                    double vMax = _envWmax[i];
                    _deflSampleWs.Add(Math.Abs(vMax) >= Math.Abs(vMin) ? vMax : vMin);
                }
                return;
            }

            // Without the nodal result vector neither single-result branch can draw anything.
            if (result.D == null) return; // Need raw nodal data for single result

            if (TimoshenkoBeamSolver.IsTimoshenkoResult(result))
            {
                List<double> xsT = BuildSampleXs(result, forShear: false);
                var wsT = new List<double>(xsT.Count);
                double wMax = 0.0;
                for (int si = 0; si < xsT.Count; si++)
                {
                    // A sample where EvaluateWMAtX fails is stored as 0, so xsT and wsT stay the
                    // same length.
                    if (!EvaluateWMAtX(result, xsT[si], out double wCenter, out _)) wCenter = 0.0;
                    wsT.Add(wCenter);
                    wMax = Math.Max(wMax, Math.Abs(wCenter));
                }

                // In Timoshenko elements, deflections w are not given by simple nodal values; use max deflection
                if (TimoshenkoBeamSolver.TryFindMaxAbsDeflection(result, result.NodeX[0], result.NodeX[result.NodeX.Length - 1], out _, out double wPeak))
                {
                    // The peak search can find a larger magnitude between samples. Including it
                    // keeps the drawn curve inside the 8% band.
                    wMax = Math.Max(wMax, Math.Abs(wPeak));
                }
                
                if (wMax < 1e-9) wMax = 1e-9;

                double defBTim = _usableHeight * 0.08;
                _defScale = (defBTim / wMax) * _defScaleFactor * _globalScaleFactor;

                double LtotT = result.NodeX[result.NodeX.Length - 1];
                var polyT = new Polyline { Stroke = Brushes.SteelBlue, StrokeThickness = 2 };
                for (int si = 0; si < xsT.Count; si++)
                {
                    // LtotT is used as a divisor here without a positivity check.
                    double x = _marginX + (xsT[si] / LtotT) * _usableWidth;
                    double y = _midYBeam - wsT[si] * _defScale;
                    polyT.Points.Add(new Point(x, y));
                }
                _canvas.Children.Add(polyT);
                _deflSampleXs = xsT;
                _deflSampleWs = wsT;
                return;
            }

            // Reads D[i*2] as the deflection of node i, so D is taken to hold two entries per node
            // with w first. The curve is straight between nodes.
            int nNodes = result.NodeX.Length;
            double maxAbsDef2 = 0.0;
            for (int i = 0; i < nNodes; i++)
            {
                int iw = i * 2; 
                double w = Math.Abs(result.D[iw]);
                if (w > maxAbsDef2) maxAbsDef2 = w;
            }
            if (maxAbsDef2 < 1e-9) maxAbsDef2 = 1e-9;

            double defBand2 = _usableHeight * 0.08;
            _defScale = (defBand2 / maxAbsDef2) * _defScaleFactor * _globalScaleFactor;

            var polyline = new Polyline { Stroke = Brushes.SteelBlue, StrokeThickness = 2 };
            double Ltot2 = result.NodeX[nNodes - 1];

            for (int i = 0; i < nNodes; i++)
            {
                double x = _marginX + (result.NodeX[i] / Ltot2) * _usableWidth;
                double wLocal = result.D[i * 2];
                double y = _midYBeam - wLocal * _defScale;
                polyline.Points.Add(new Point(x, y));
            }
            _canvas.Children.Add(polyline);
            
            // Sample for Clamp/Hover feature
            // Use general sampling method
            var sampleXs = BuildSampleXs(result, forShear: false);
            _deflSampleXs = new List<double>(sampleXs.Count);
            _deflSampleWs = new List<double>(sampleXs.Count);
            for (int i = 0; i < sampleXs.Count; i++)
            {
                if (EvaluateWMAtX(result, sampleXs[i], out double w, out _))
                {
                    _deflSampleXs.Add(sampleXs[i]);
                    _deflSampleWs.Add(w);
                }
            }
        }

        private double GetShearDiagramY(double baseY, double value_kN, double scaleV)
        {
            // PositiveShearBelow flips the sign: with it set, positive shear plots toward larger
            // canvas Y, below the baseline.
            if (!PositiveShearBelow)
                return baseY - value_kN * scaleV;
            return baseY + value_kN * scaleV;
        }

        // Do NOT reuse _midYBeam for moment: _midYBeam is recomputed on window resize (neutral line) and must not
        // change M polarity after V was drawn — SFD and BMD share one baseY from DrawBeamPath; canvas Y grows downward.
        private static double GetMomentDiagramY(double baseY, double value_kNm, double scaleM)
            => baseY + value_kNm * scaleM;

        private Brush CreateWhiteLabelFill(byte alpha)
        {
            // The brush is frozen whenever WPF allows it, which makes it read-only and shareable
            // across labels.
            var brush = new SolidColorBrush(Color.FromArgb(alpha, 255, 255, 255));
            if (brush.CanFreeze)
                brush.Freeze();
            return brush;
        }

        private TextBlock CreateDiagramValueLabel(string text, Brush foreground)
        {
            // Labels are not hit-testable, so they never steal mouse events from the diagram.
            // Z-index 200 lifts them above ordinary shapes.
            var label = new TextBlock
            {
                Text = text,
                FontSize = 9,
                Foreground = foreground ?? Brushes.Black,
                Background = CreateWhiteLabelFill(DiagramLabelFillAlpha),
                Padding = new Thickness(1, 0, 1, 0),
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            Panel.SetZIndex(label, 200);
            return label;
        }

        /// <summary>Nagyobb szám + jobb kontraszt, csak kurzor alatti pont (ezról nem negálunk a fedettekre).</summary>
        private TextBlock CreateHoverDiagramValueLabel(Brush foreground)
        {
            // Starts collapsed for the hover logic to fill and show. Z-index 1200 keeps it above
            // the static labels at 200.
            var label = new TextBlock
            {
                FontSize = 10,
                Foreground = foreground ?? Brushes.Black,
                Visibility = Visibility.Collapsed,
                Background = CreateWhiteLabelFill(HoverDiagramLabelFillAlpha),
                Padding = new Thickness(2, 1, 2, 1),
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            Panel.SetZIndex(label, 1200);
            return label;
        }

        /// <summary>
        /// Shades the area between a polyline and baseY. Each segment becomes a closed
        /// quadrilateral down to the baseline, split where it crosses the baseline. All pieces go
        /// into one frozen StreamGeometry drawn as a single unstroked Path.
        /// </summary>
        private void AddDiagramFillToBaseline(IEnumerable curvePoints, double baseY, Brush lineBrush)
        {
            if (!FillShearMomentDiagrams)
                return;

            if (curvePoints == null)
                return;

            // A non-finite opacity falls back to 0.08, and the value is then clamped to 0..1. At
            // zero nothing is added.
            double opacity = ShearMomentDiagramFillOpacity;
            if (double.IsNaN(opacity) || double.IsInfinity(opacity))
                opacity = 0.08;
            if (opacity < 0.0) opacity = 0.0;
            if (opacity > 1.0) opacity = 1.0;
            if (opacity <= 0.0)
                return;

            var points = new List<Point>();
            // The input is untyped, so only items that are Points are kept. Anything else is
            // skipped.
            foreach (var item in curvePoints)
            {
                if (item is Point p)
                    points.Add(p);
            }

            if (points.Count < 2)
                return;

            var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
            bool hasFigure = false;

            using (StreamGeometryContext ctx = geometry.Open())
            {
                for (int i = 1; i < points.Count; i++)
                {
                    Point p0 = points[i - 1];
                    Point p1 = points[i];

                    if (!IsFinitePoint(p0) || !IsFinitePoint(p1))
                        continue;
                    // Vertical segments, such as shear jumps, have no area and are skipped.
                    if (Math.Abs(p1.X - p0.X) < 1e-9)
                        continue;

                    double c0 = p0.Y - baseY;
                    double c1 = p1.Y - baseY;

                    // Segments lying entirely within a quarter pixel of the baseline would give
                    // invisible slivers and are skipped.
                    if (Math.Abs(c0) < 0.25 && Math.Abs(c1) < 0.25)
                        continue;

                    // On a sign change the segment is split at the baseline crossing. Example:
                    // p0.Y=90, p1.Y=110, baseY=100 gives t=0.5, so two triangles meet at the
                    // midpoint X.
                    if ((c0 > 0 && c1 < 0 || c0 < 0 && c1 > 0) && Math.Abs(p1.Y - p0.Y) > 1e-12)
                    {
                        double t = (baseY - p0.Y) / (p1.Y - p0.Y);
                        // A crossing at an endpoint falls through and is drawn as one unsplit
                        // figure.
                        if (t > 1e-9 && t < 1.0 - 1e-9)
                        {
                            var pNull = new Point(p0.X + (p1.X - p0.X) * t, baseY);
                            hasFigure |= AddDiagramFillFigure(ctx, p0, pNull, baseY);
                            hasFigure |= AddDiagramFillFigure(ctx, pNull, p1, baseY);
                            continue;
                        }
                    }

                    hasFigure |= AddDiagramFillFigure(ctx, p0, p1, baseY);
                }
            }

            // If every segment was rejected, no Path is added.
            if (!hasFigure)
                return;

            geometry.Freeze();

            var path = new Path
            {
                Data = geometry,
                Fill = MakeTransparentDiagramBrush(lineBrush, opacity),
                Stroke = null,
                IsHitTestVisible = false,
                SnapsToDevicePixels = false
            };

            _canvas.Children.Add(path);
        }

        /// <summary>
        /// Adds one closed figure from baseline under p0, up to p0, across to p1, and down to the
        /// baseline under p1. It returns false and adds nothing for a null context, non-finite
        /// points, or zero width.
        /// </summary>
        private static bool AddDiagramFillFigure(StreamGeometryContext ctx, Point p0, Point p1, double baseY)
        {
            if (ctx == null) return false;
            if (!IsFinitePoint(p0) || !IsFinitePoint(p1)) return false;
            if (Math.Abs(p1.X - p0.X) < 1e-9) return false;

            ctx.BeginFigure(new Point(p0.X, baseY), isFilled: true, isClosed: true);
            ctx.LineTo(p0, isStroked: true, isSmoothJoin: false);
            ctx.LineTo(p1, isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point(p1.X, baseY), isStroked: true, isSmoothJoin: false);
            return true;
        }

        private static Brush MakeTransparentDiagramBrush(Brush sourceBrush, double opacity)
        {
            // A new brush is made, or a clone of the current value, so the line's own brush keeps
            // its opacity. A null source gives translucent gray.
            if (sourceBrush is SolidColorBrush solid)
            {
                return new SolidColorBrush(solid.Color)
                {
                    Opacity = opacity
                };
            }

            if (sourceBrush != null)
            {
                var clone = sourceBrush.CloneCurrentValue();
                clone.Opacity = opacity;
                return clone;
            }

            return new SolidColorBrush(Colors.Gray)
            {
                Opacity = opacity
            };
        }

        private static bool IsFinitePoint(Point p)
        {
            return !double.IsNaN(p.X) && !double.IsNaN(p.Y) &&
                   !double.IsInfinity(p.X) && !double.IsInfinity(p.Y);
        }

        private static double ClampToRange(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        private bool IsShearJumpForLabels(double vLeft, double vRight)
        {
            // Left and right values that differ by more than 0.05 in diagram units count as a jump
            // and get separate labels.
            return Math.Abs(vLeft - vRight) > 0.05;
        }

        /// <summary>
        /// A non-finite option becomes the fallback. The result is then clamped to [min, max], and
        /// this also applies to the fallback.
        /// </summary>
        private static double SafeDiagramOption(double value, double fallback, double min, double max)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                value = fallback;

            if (value < min) value = min;
            if (value > max) value = max;
            return value;
        }

        private void DrawShearValueLabel(double xCanvas, double yCanvas, double baseY,
            double value, Brush brush, double yOffsetPx)
        {
            // Measuring with unlimited space gives the label's natural size before layout.
            // Non-positive or non-finite results fall back to 28 by 11 px.
            var text = CreateDiagramValueLabel(Fmt(value), brush);

            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double labelWidth = text.DesiredSize.Width;
            double labelHeight = text.DesiredSize.Height;

            if (double.IsNaN(labelWidth) || double.IsInfinity(labelWidth) || labelWidth <= 0.0)
                labelWidth = 28.0;

            if (double.IsNaN(labelHeight) || double.IsInfinity(labelHeight) || labelHeight <= 0.0)
                labelHeight = 11.0;

            // Both user offsets are sanitised. Default 6 px each, with the right offset limited to
            // ±80 px and the gap to 0..80 px.
            double rightOffset = SafeDiagramOption(ShearSectionLabelRightOffsetPx, 6.0, -80.0, 80.0);
            double verticalGap = SafeDiagramOption(ShearSectionLabelVerticalGapPx, 6.0, 0.0, 80.0);

            // Keep the label on the right side of the section line.
            double labelLeft = xCanvas + rightOffset;
            // Points more than 0.5 px above the baseline put the label above the point, otherwise
            // below. Example: baseY 200, yCanvas 150, height 11, gap 6 gives top 133.
            double labelTop = (yCanvas < (baseY - 0.5))
                ? (yCanvas - labelHeight - verticalGap + yOffsetPx)
                : (yCanvas + verticalGap + yOffsetPx);

            // Keep the label inside the canvas as much as possible.
            double canvasWidth = Math.Max(_canvas.ActualWidth, _canvas.Width);
            // The right and bottom edges are clamped only when the computed canvas size is finite
            // and larger than 1 px. The top edge is clamped to 0, but the left edge is not
            // clamped.
            if (!double.IsNaN(canvasWidth) && !double.IsInfinity(canvasWidth) && canvasWidth > 1.0)
            {
                if (labelLeft + labelWidth > canvasWidth)
                    labelLeft = Math.Max(0.0, canvasWidth - labelWidth);
            }

            double canvasHeight = Math.Max(_canvas.ActualHeight, _canvas.Height);
            if (!double.IsNaN(canvasHeight) && !double.IsInfinity(canvasHeight) && canvasHeight > 1.0)
            {
                if (labelTop < 0.0)
                    labelTop = 0.0;
                if (labelTop + labelHeight > canvasHeight)
                    labelTop = Math.Max(0.0, canvasHeight - labelHeight);
            }

            Canvas.SetLeft(text, labelLeft);
            Canvas.SetTop(text, labelTop);
            _canvas.Children.Add(text);
        }

        private void DrawShearJumpPairLabels(double xCanvas, double baseY, double scaleV,
            double vLeft, double vRight, Brush brush, double yOffsetPx)
        {
            // Both sides of the jump are converted to canvas Y with the same sign rule as the
            // drawn shear line.
            double yLeft = GetShearDiagramY(baseY, vLeft, scaleV);
            double yRight = GetShearDiagramY(baseY, vRight, scaleV);

            // If left/right labels overlap, separate them vertically
            double extraLeft = 0.0;
            double extraRight = 0.0;

            // Staggering applies only when the two points are closer vertically than
            // ElasticRotationalSpringRadiusPx. The left label then moves up by the stagger and the
            // right label down.
            if (Math.Abs(yLeft - yRight) < ElasticRotationalSpringRadiusPx) // ~below label height
            {
                // The stagger defaults to 8 px and is limited to 0..MaxReactionVisualHeight.
                double sep = SafeDiagramOption(ShearSectionJumpLabelStaggerPx, 8.0, 0.0, MaxReactionVisualHeight);
                extraLeft = -sep;
                extraRight = sep;
                // extraLeft/extraRight are canvas pixels: positive = down.
                // DrawShearValueLabel: value < baseY -> labelTop = yCanvas - height - gap + yOffsetPx
                // value >= baseY -> labelTop = yCanvas + gap + yOffsetPx
            }

            DrawShearValueLabel(xCanvas, yLeft, baseY, vLeft, brush, yOffsetPx + extraLeft);
            DrawShearValueLabel(xCanvas, yRight, baseY, vRight, brush, yOffsetPx + extraRight);
        }

        /// <summary>
        /// Labels a single-result section. Shear comes from ShearEvaluator with both cut sides, not
        /// from the EvaluateShearGlobal in this file. A jump gets a pair of labels; otherwise only
        /// the right-side value is shown.
        /// </summary>
        private void DrawNormalShearSectionLabel(BeamResult result, double xPhys,
            double lTot, double marginX, double usableWidth, double baseY, double scaleV)
        {
            if (result == null || lTot <= 0.0) return;

            xPhys = ClampToRange(xPhys, 0.0, lTot);
            double xNorm = xPhys / lTot;
            double xCanvas = marginX + xNorm * usableWidth;

            // Same shear sign semantics as the ELU (green diagram) branch.
            double vLeft = ShearEvaluator.EvaluateShearGlobal(result, xPhys, 2, 0, CutSide.Left);
            double vRight = ShearEvaluator.EvaluateShearGlobal(result, xPhys, 2, 0, CutSide.Right);

            if (IsShearJumpForLabels(vLeft, vRight))
            {
                DrawShearJumpPairLabels(xCanvas, baseY, scaleV, vLeft, vRight, Brushes.Green, 0);
                return;
            }

            double yCanvas = GetShearDiagramY(baseY, vRight, scaleV);
            DrawShearValueLabel(xCanvas, yCanvas, baseY, vRight, Brushes.Green, 0);
        }

        private bool TryGetEnvelopeCurveSideValues(
            double[] xArr, double[] yArr, double xPhys, double lTot,
            out double yLeft, out double yRight)
        {
            yLeft = 0.0;
            yRight = 0.0;

            // Null or mismatched arrays leave both outputs at 0 and return false.
            if (xArr == null || yArr == null || xArr.Length == 0 || yArr.Length != xArr.Length)
                return false;

            int firstExactIndex = -1;
            int lastExactIndex = -1;

            for (int i = 0; i < xArr.Length; i++)
            {
                // Every sample within BP_TOL of xPhys is tracked. The first and last matches give
                // the left and right values of a discontinuity.
                if (Math.Abs(xArr[i] - xPhys) <= BP_TOL)
                {
                    if (firstExactIndex < 0)
                        firstExactIndex = i;

                    lastExactIndex = i;
                }
            }

            // The sample list contains duplicated x values at discontinuities.
            // Do not use LINQ First/Last here: that can pair the first side of one
            // discontinuity with the second side of another discontinuity.
            if (firstExactIndex >= 0)
            {
                yLeft = yArr[firstExactIndex];
                yRight = yArr[lastExactIndex];
                // The result is true only when two different samples share this x, that is, an
                // actual jump is stored in the arrays.
                return lastExactIndex > firstExactIndex;
            }

            // Without an exact sample, the sides are interpolated one eps away. Example: lTot 10
            // gives eps 1e-5, and lTot 0.5 gives the floor 1e-6.
            double eps = Math.Max(1e-6, lTot * 1e-6);
            double xLeft = ClampToRange(xPhys - eps, 0.0, lTot);
            double xRight = ClampToRange(xPhys + eps, 0.0, lTot);

            yLeft = LerpOnCurve(xArr, yArr, xLeft);
            yRight = LerpOnCurve(xArr, yArr, xRight);
            return false;
        }

        private void DrawEnvelopeShearSectionLabel(double xPhys, double lTot, double xCanvas, double baseY, double scaleV)
        {
            if (lTot <= 0.0) return;

            xPhys = ClampToRange(xPhys, 0.0, lTot);

            // The boolean results are not used. Jumps are detected by comparing the returned side
            // values.
            TryGetEnvelopeCurveSideValues(
                _envXv, _envVmax, xPhys, lTot, out double vMaxLeft, out double vMaxRight);

            TryGetEnvelopeCurveSideValues(
                _envXv, _envVmin, xPhys, lTot, out double vMinLeft, out double vMinRight);

            bool hasMaxSharpTransition = IsShearJumpForLabels(vMaxLeft, vMaxRight);
            bool hasMinSharpTransition = IsShearJumpForLabels(vMinLeft, vMinRight);

            // If either envelope (Max or Min) has a sharp transition (common with overdetermined systems),
            // show all 4 values (Left/Right Max, Left/Right Min), both vertically separated (stagger) when close.
            if (hasMaxSharpTransition || hasMinSharpTransition)
            {
                // Max-envelope jump labels are nudged 2 px up (green) and min-envelope ones 2 px
                // down (steel blue), so the two pairs separate a little even without staggering.
                if (hasMaxSharpTransition)
                    DrawShearJumpPairLabels(xCanvas, baseY, scaleV, vMaxLeft, vMaxRight, Brushes.Green, -2.0);
                if (hasMinSharpTransition)
                    DrawShearJumpPairLabels(xCanvas, baseY, scaleV, vMinLeft, vMinRight, Brushes.SteelBlue, 2.0);
                return;
            }

            // With no jump, a single label shows the larger-magnitude envelope value at the
            // section. A tie goes to the max envelope.
            double vMaxCenter = LerpOnCurve(_envXv, _envVmax, xPhys);
            double vMinCenter = LerpOnCurve(_envXv, _envVmin, xPhys);

            bool maxDominant = Math.Abs(vMaxCenter) >= Math.Abs(vMinCenter);
            double dominantValue = maxDominant ? vMaxCenter : vMinCenter;
            var brush = maxDominant ? Brushes.Green : Brushes.SteelBlue;

            double yCanvas = GetShearDiagramY(baseY, dominantValue, scaleV);
            DrawShearValueLabel(xCanvas, yCanvas, baseY, dominantValue, brush, 0);
        }

        private Corner ChooseLeftLegendCornerOppositeDiagramY(double yDiagram, double baseY, Corner fallback)
        {
            // diagram below baseline (canvas Y grows downward) -> place legend near top-left
            if (yDiagram > baseY + 0.5) return Corner.TopLeft;

            // diagram above baseline -> place legend near bottom-left
            if (yDiagram < baseY - 0.5) return Corner.BottomLeft;

            // if the diagram is close to the baseline, keep the existing fallback
            return fallback;
        }

        /// <summary>
        /// Picks the sample with the largest magnitude at or before L/2, the earliest on ties, and
        /// places the legend on the opposite side of where that value plots. The samples need not
        /// be sorted.
        /// </summary>
        private Corner ChooseShearLegendCornerFromFirstHalf(
            IList<double> xs,
            IList<double> values,
            double lTot,
            double baseY,
            double scaleV,
            Corner fallback)
        {
            if (xs == null || values == null || xs.Count == 0 || values.Count != xs.Count || lTot <= 0.0)
                return fallback;

            double half = 0.5 * lTot;
            int bestIdx = -1;
            double bestAbs = -1.0;

            // first choose the largest value between starting point and L/2
            for (int i = 0; i < xs.Count; i++)
            {
                // Samples past half the span are ignored in this first pass. The whole span is
                // scanned only if none lies in the first half.
                if (xs[i] > half + 1e-9) continue;
                double a = Math.Abs(values[i]);
                if (a > bestAbs) { bestAbs = a; bestIdx = i; }
            }

            // if no sample lies in the first half, use the critical value over the whole length
            if (bestIdx < 0)
            {
                for (int i = 0; i < xs.Count; i++)
                {
                    double a = Math.Abs(values[i]);
                    if (a > bestAbs) { bestAbs = a; bestIdx = i; }
                }
            }

            if (bestIdx < 0) return fallback;

            double yDiagram = GetShearDiagramY(baseY, values[bestIdx], scaleV);
            return ChooseLeftLegendCornerOppositeDiagramY(yDiagram, baseY, fallback);
        }

        /// <summary>
        /// The envelope version compares both curves at each sample. When magnitudes are equal the
        /// min value is kept, because it is checked first and the max must be strictly larger.
        /// </summary>
        private Corner ChooseShearEnvelopeLegendCornerFromFirstHalf(
            double[] xs, double[] vMin, double[] vMax,
            double lTot, double baseY, double scaleV, Corner fallback)
        {
            if (xs == null || vMin == null || vMax == null ||
                xs.Length == 0 || vMin.Length != xs.Length || vMax.Length != xs.Length || lTot <= 0.0)
                return fallback;

            double half = 0.5 * lTot;
            bool found = false;
            double bestValue = 0.0;
            double bestAbs = -1.0;

            // first the section from 0 to L/2, then the whole length
            for (int phase = 0; phase < 2 && !found; phase++)
            {
                for (int i = 0; i < xs.Length; i++)
                {
                    if (phase == 0 && xs[i] > half + 1e-9) continue;

                    double aMin = Math.Abs(vMin[i]);
                    if (aMin > bestAbs) { bestAbs = aMin; bestValue = vMin[i]; found = true; }

                    double aMax = Math.Abs(vMax[i]);
                    if (aMax > bestAbs) { bestAbs = aMax; bestValue = vMax[i]; found = true; }
                }
            }

            if (!found) return fallback;

            double yDiagram = GetShearDiagramY(baseY, bestValue, scaleV);
            return ChooseLeftLegendCornerOppositeDiagramY(yDiagram, baseY, fallback);
        }

        /// <summary>
        /// Same selection as the shear version, but the chosen value is placed with
        /// GetMomentDiagramY, which plots positive moment downward regardless of
        /// PositiveShearBelow.
        /// </summary>
        private Corner ChooseMomentLegendCornerFromFirstHalf(
            IList<double> xs,
            IList<double> values,
            double lTot,
            double baseY,
            double scaleM,
            Corner fallback)
        {
            if (xs == null || values == null || xs.Count == 0 || values.Count != xs.Count || lTot <= 0.0)
                return fallback;

            double half = 0.5 * lTot;
            int bestIdx = -1;
            double bestAbs = -1.0;

            // first choose the largest value between starting point and L/2
            for (int i = 0; i < xs.Count; i++)
            {
                if (xs[i] > half + 1e-9) continue;
                double a = Math.Abs(values[i]);
                if (a > bestAbs) { bestAbs = a; bestIdx = i; }
            }

            // if no sample lies in the first half, use the critical value over the whole length
            if (bestIdx < 0)
            {
                for (int i = 0; i < xs.Count; i++)
                {
                    double a = Math.Abs(values[i]);
                    if (a > bestAbs) { bestAbs = a; bestIdx = i; }
                }
            }

            if (bestIdx < 0) return fallback;

            double yDiagram = GetMomentDiagramY(baseY, values[bestIdx], scaleM);
            return ChooseLeftLegendCornerOppositeDiagramY(yDiagram, baseY, fallback);
        }

        /// <summary>
        /// Envelope counterpart for moments, with the same two-phase search and min-before-max tie
        /// rule as the shear envelope version.
        /// </summary>
        private Corner ChooseMomentEnvelopeLegendCornerFromFirstHalf(
            double[] xs, double[] mMin, double[] mMax,
            double lTot, double baseY, double scaleM, Corner fallback)
        {
            if (xs == null || mMin == null || mMax == null ||
                xs.Length == 0 || mMin.Length != xs.Length || mMax.Length != xs.Length || lTot <= 0.0)
                return fallback;

            double half = 0.5 * lTot;
            bool found = false;
            double bestValue = 0.0;
            double bestAbs = -1.0;

            // first the section from 0 to L/2, then the whole length
            for (int phase = 0; phase < 2 && !found; phase++)
            {
                for (int i = 0; i < xs.Length; i++)
                {
                    if (phase == 0 && xs[i] > half + 1e-9) continue;

                    double aMin = Math.Abs(mMin[i]);
                    if (aMin > bestAbs) { bestAbs = aMin; bestValue = mMin[i]; found = true; }

                    double aMax = Math.Abs(mMax[i]);
                    if (aMax > bestAbs) { bestAbs = aMax; bestValue = mMax[i]; found = true; }
                }
            }

            if (!found) return fallback;

            double yDiagram = GetMomentDiagramY(baseY, bestValue, scaleM);
            return ChooseLeftLegendCornerOppositeDiagramY(yDiagram, baseY, fallback);
        }
    }
}
