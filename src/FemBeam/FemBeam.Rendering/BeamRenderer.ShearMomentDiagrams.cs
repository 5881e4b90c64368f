/*
 * Draws shear and moment diagrams on the renderer's canvas, either as min/max envelope pairs
 * stored through the Set*Envelope methods or as one curve computed from a BeamResult. Both drawers
 * map physical x from 0 to the total length onto the canvas span between the first and last
 * entries of _lastXCanvas. They scale values so the largest magnitude reaches a set fraction of
 * _usableHeight, then add fills, polylines, a dashed zero line, optional section labels and a
 * corner legend. Each drawer also stores its baseline, scale and sampled (x, value) lists in
 * fields for later use. The direct moment curve comes from integrating evaluated shear, then
 * tilting it to meet end targets. A linear interpolation helper and a colour-coded utilization
 * lane finish the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;
using FemBeam.CoreModel;           
using FemBeam.Analysis;            
using ZennoDor.SectionLibrary;   
using WpfPath = System.Windows.Shapes.Path;



namespace FemBeam.Rendering
{
    public partial class BeamRenderer
    {
        /// <summary>
        /// The shear baseline is _midYBeam offset by a fraction of _usableHeight; the fraction
        /// comes from SafeDiagramOption applied to the user factor with three constants.
        /// </summary>
        private double GetShearDiagramBaseY()
        {
            double f = SafeDiagramOption(ShearDiagramVerticalFactor, 0.16, 0.05, 0.35);
            return _midYBeam + (_usableHeight * f);
        }
        /// <summary>
        /// Draws the shear diagram. When a complete envelope is set it draws two curves and returns
        /// early; otherwise it samples shear from the result. Both paths overwrite _shearBaseY,
        /// _shearScale, _shearSampleXs and _shearSampleVs.
        /// </summary>
        private void DrawShearDiagram(BeamResult result)
        {
            // Without canvas x positions there is no horizontal span to map onto, so nothing is
            // drawn and the stored shear fields keep their old values.
            if (_lastXCanvas == null || _lastXCanvas.Length == 0)
                return;

            double marginX = _lastXCanvas[0];
            double lastX = _lastXCanvas[_lastXCanvas.Length - 1];
            double usableWidth = lastX - marginX;
            // A zero or negative span means the canvas is degenerate; returning here also avoids
            // later division or zero-width bounds.
            if (usableWidth <= 1e-9) return;

            // The envelope path needs x, min and max arrays of equal length with at least two
            // points, the same rule SetShearEnvelope uses for its flag.
            if (_useShearEnvelope
                && _envXv != null && _envVmin != null && _envVmax != null
                && _envXv.Length > 1 && _envVmin.Length == _envXv.Length && _envVmax.Length == _envXv.Length)
            {
                double marginXEnv = _lastXCanvas[0];
                double usableWidthEnv = lastX - marginXEnv;

                // The total length in this path is the last envelope x, so the envelope x values
                // are taken as ascending and starting near 0.
                double LtotEnv = _envXv[_envXv.Length - 1];
                if (LtotEnv <= 0.0) return;

                // Maps physical x to canvas x linearly; for example with LtotEnv 10, marginXEnv 50
                // and usableWidthEnv 500, x = 4 gives 50 + 0.4·500 = 250.
                double XcEnv(double xPhys)
                {
                    double k = (LtotEnv > 0.0) ? xPhys / LtotEnv : 0.0;
                    return marginXEnv + k * usableWidthEnv;
                }

                // The scale uses the largest magnitude over both curves so that min and max share
                // one vertical scale.
                double maxAbsV = 0.0;
                for (int i = 0; i < _envXv.Length; i++)
                {
                    double a = Math.Abs(_envVmin[i]);
                    double b = Math.Abs(_envVmax[i]);
                    if (a > maxAbsV) maxAbsV = a;
                    if (b > maxAbsV) maxAbsV = b;
                }
                // The floor keeps the division in the scale below finite when every envelope value
                // is zero.
                if (maxAbsV < 1e-9) maxAbsV = 1e-9;

                double baseYEnv = GetShearDiagramBaseY();
                _shearBaseY = baseYEnv;
                // Half the diagram band is 8.5% of _usableHeight; with _usableHeight 400 that is
                // 34 px, and a peak of 17 kN then gives sc = 2 before the two user factors
                // multiply it.
                double halfHeightEnv = _usableHeight * 0.085;

                double sc = (halfHeightEnv / maxAbsV) * _shearScaleFactor * _globalScaleFactor;
                _shearScale = sc;

                Polyline plMax = new Polyline { Stroke = Brushes.Green, StrokeThickness = 2 };
                Polyline plMin = new Polyline { Stroke = Brushes.SteelBlue, StrokeThickness = 2 };

                for (int i = 0; i < _envXv.Length; i++)
                {
                    double xPhysE = _envXv[i];
                    double xc = XcEnv(xPhysE);

                    double yMax = GetShearDiagramY(baseYEnv, _envVmax[i], sc);
                    double yMin = GetShearDiagramY(baseYEnv, _envVmin[i], sc);

                    plMax.Points.Add(new Point(xc, yMax));
                    plMin.Points.Add(new Point(xc, yMin));
                }

                // Fills are added before the polylines so the outlines are drawn over them.
                AddDiagramFillToBaseline(plMax.Points, baseYEnv, Brushes.Green);
                AddDiagramFillToBaseline(plMin.Points, baseYEnv, Brushes.SteelBlue);

                _canvas.Children.Add(plMax);
                _canvas.Children.Add(plMin);

                Line zeroLine = new Line
                {
                    X1 = marginXEnv,
                    X2 = lastX,
                    Y1 = baseYEnv,
                    Y2 = baseYEnv,
                    Stroke = Brushes.DarkGreen,
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 4, 4 }
                };
                _canvas.Children.Add(zeroLine);

                // Section positions are clamped to [0, LtotEnv] before mapping so labels stay
                // within the drawn span.
                if (ShowSectionLabels && _snapSectionXs != null && _snapSectionXs.Count > 0)
                {
                    for (int s = 0; s < _snapSectionXs.Count; s++)
                    {
                        double gATotal = _snapSectionXs[s];
                        if (gATotal < 0.0) gATotal = 0.0;
                        if (gATotal > LtotEnv) gATotal = LtotEnv;

                        double xc = XcEnv(gATotal);
                        DrawEnvelopeShearSectionLabel(gATotal, LtotEnv, xc, baseYEnv, sc);
                    }
                }

                // The legend box spans the full width and the ±halfHeightEnv band around the
                // baseline, before the user scale factors are applied.
                Rect bounds = new Rect(marginXEnv, baseYEnv - halfHeightEnv, usableWidthEnv, 2.0 * halfHeightEnv);
                string legendTextEnv = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Max |V| ≈ {0:0.##} kN", maxAbsV);

                // The corner choice is delegated with BottomLeft as the fallback argument; the
                // legend text reports the unscaled peak magnitude.
                Corner cEnv = ChooseShearEnvelopeLegendCornerFromFirstHalf(
                    _envXv, _envVmin, _envVmax, LtotEnv, baseYEnv, sc, Corner.BottomLeft);

                AddCornerLegend(legendTextEnv, bounds, cEnv, Brushes.DarkGreen, DiagramLegendKind.ShearMax);

                // The stored samples keep, at each x, whichever envelope value has the larger
                // magnitude, with ties going to the max curve; for min −8 and max 5 the stored
                // value is −8.
                _shearSampleXs = _envXv.ToList();
                _shearSampleVs = new List<double>(_envXv.Length);
                for (int i = 0; i < _envXv.Length; i++)
                {
                    double vv = (Math.Abs(_envVmax[i]) >= Math.Abs(_envVmin[i]))
                        ? _envVmax[i] : _envVmin[i];
                    _shearSampleVs.Add(vv);
                }

                return;
            }

            // Direct path: shear is evaluated at the x positions from BuildSampleXs, with extra
            // handling at discontinuities.
            var samples = BuildSampleXs(result, forShear: true);

            if (samples.Count == 0)
                return;
            // Total length is the last node x; an empty or missing NodeX yields 0 and stops
            // drawing.
            double Ltot = (result.NodeX != null && result.NodeX.Length > 0)
                ? result.NodeX[result.NodeX.Length - 1]
                : 0.0;
            if (Ltot <= 0.0) return;

            double usable = usableWidth;
            double[] NX = result.NodeX;
            // Number of elements, used below to reject point loads whose element index is out of
            // range.
            int elements = NX.Length - 1;

            List<double> jumpXs = new List<double>();

            // Jump locations are supported nodes when NodeSupports matches NodeX in length;
            // otherwise the two nodes named by Support1Node and Support2Node are used.
            if (result.NodeSupports != null && result.NodeSupports.Length == NX.Length)
            {
                for (int i = 0; i < NX.Length; i++)
                {
                    if (result.NodeSupports[i] != SupportType.None)
                        jumpXs.Add(NX[i]);
                }
            }
            else
            {
                jumpXs.Add(NX[result.Support1Node]);
                jumpXs.Add(NX[result.Support2Node]);
            }

            // Each point load adds a jump at its element's start x plus its local offset.
            if (result.PointLoads != null)
            {
                for (int i = 0; i < result.PointLoads.Count; i++)
                {
                    var P = result.PointLoads[i];
                    if (P.ElementIndex >= 0 && P.ElementIndex < elements)
                        jumpXs.Add(NX[P.ElementIndex] + P.XLocal);
                }
            }

            // A non-zero PEnd adds a jump at the free end x = Ltot.
            if (Math.Abs(result.PEnd) > 1e-9)
                jumpXs.Add(Ltot);

            // Rounding to 9 decimals then grouping merges coincident jumps (for example a load
            // placed exactly on a support), and the final list is ascending.
            jumpXs = jumpXs
                .Select(x => Math.Round(x, 9))
                .GroupBy(x => x)
                .Select(g => g.First())
                .OrderBy(x => x)
                .ToList();

            // Tests whether x lies within BP_TOL of any jump; a linear scan is used since the jump
            // list is short.
            Func<double, bool> NearJump = x =>
            {
                for (int k = 0; k < jumpXs.Count; k++)
                    if (Math.Abs(jumpXs[k] - x) < BP_TOL) return true;
                return false;
            };

            var samples2 = new List<(double X, double V)>();

            for (int si = 0; si < samples.Count; si++)
            {
                double x = samples[si];

                // Near a jump both one-sided values are stored at the same x, so the polyline
                // draws a vertical step; for example left 12 and right −8 at x = 3 give the points
                // (3, 12) and (3, −8).
                if (NearJump(x))
                {
                    double vL = ShearEvaluator.EvaluateShearGlobal(
                        result, x,
                        dofsPerNode: 2,
                        verticalDofIndex: 0,
                        side: CutSide.Left);

                    double vR = ShearEvaluator.EvaluateShearGlobal(
                        result, x,
                        dofsPerNode: 2,
                        verticalDofIndex: 0,
                        side: CutSide.Right);

                    samples2.Add((x, vL));
                    samples2.Add((x, vR));
                }
                else
                {
                    // Away from jumps one right-side cut value is enough, since shear has no step
                    // there.
                    double v = ShearEvaluator.EvaluateShearGlobal(
                        result, x,
                        dofsPerNode: 2,
                        verticalDofIndex: 0,
                        side: CutSide.Right);

                    samples2.Add((x, v));
                }
            }

            double maxAbs = 0.0;
            for (int i = 0; i < samples2.Count; i++)
                maxAbs = Math.Max(maxAbs, Math.Abs(samples2[i].V));
            // The floor stops a zero shear field from making the scale infinite.
            if (maxAbs < 1e-6) maxAbs = 1e-6;

            double baseY = GetShearDiagramBaseY();
            _shearBaseY = baseY;
            double halfHeight = _usableHeight * 0.085;
            // Same sizing rule as the envelope path: the peak magnitude maps to 8.5% of
            // _usableHeight, then the shear and global factors multiply it.
            double scale = halfHeight / maxAbs * _shearScaleFactor * _globalScaleFactor;
            _shearScale = scale;

            Polyline pl = new Polyline
            {
                Stroke = Brushes.Green,
                StrokeThickness = 2
            };

            foreach (var it in samples2)
            {
                double xPhys = it.X;
                double v = it.V;

                // Physical x to canvas x by the same linear mapping, using Ltot from the node
                // positions.
                double t = (Ltot > 0.0) ? (xPhys / Ltot) : 0.0;
                double xc = marginX + t * usable;

                double y = GetShearDiagramY(baseY, v, scale);
                pl.Points.Add(new Point(xc, y));
            }

            AddDiagramFillToBaseline(pl.Points, baseY, Brushes.Green);
            _canvas.Children.Add(pl);

            // Unlike the envelope path, these section positions are passed on without clamping.
            if (ShowSectionLabels && _snapSectionXs != null)
            {
                for (int s = 0; s < _snapSectionXs.Count; s++)
                {
                    double gA = _snapSectionXs[s];
                    DrawNormalShearSectionLabel(result, gA, Ltot, marginX, usable, baseY, scale);
                }
            }


            Line zero = new Line
            {
                X1 = marginX,
                X2 = lastX,
                Y1 = baseY,
                Y2 = baseY,
                Stroke = Brushes.DarkGreen,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 4 }
            };
            _canvas.Children.Add(zero);

            // Stored samples keep both values at each jump x, so the lists may hold repeated x
            // values in ascending order.
            _shearSampleXs = new List<double>(samples2.Count);
            _shearSampleVs = new List<double>(samples2.Count);
            for (int i = 0; i < samples2.Count; i++)
            {
                _shearSampleXs.Add(samples2[i].X);
                _shearSampleVs.Add(samples2[i].V);
            }

            // The legend band is recomputed with the same 0.085 fraction as halfHeight above.
            double halfHeightLegend = _usableHeight * 0.085;
            Rect boundsShear = new Rect(marginX, baseY - halfHeightLegend, usable, 2.0 * halfHeightLegend);
            string legendText = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Max |V| ≈ {0:0.##} kN", maxAbs);

            Corner c = ChooseShearLegendCornerFromFirstHalf(
                _shearSampleXs, _shearSampleVs, Ltot, baseY, scale, Corner.BottomLeft);

            AddCornerLegend(legendText, boundsShear, c, Brushes.DarkGreen, DiagramLegendKind.ShearMax);
        }
        /// <summary>
        /// The moment baseline uses the same SafeDiagramOption pattern as shear, with its own
        /// factor and constants.
        /// </summary>
        private double GetMomentDiagramBaseY()
        {
            double f = SafeDiagramOption(MomentDiagramVerticalFactor, 0.38, 0.20, 0.70);
            return _midYBeam + (_usableHeight * f);
        }

        /// <summary>
        /// Half height of the moment band, a fraction of _usableHeight taken from
        /// SafeDiagramOption.
        /// </summary>
        private double GetMomentDiagramHalfHeight()
        {
            return _usableHeight * SafeDiagramOption(MomentDiagramHeightFactor, 0.10, 0.03, 0.30);
        }
        /// <summary>
        /// Draws the moment diagram, as an envelope when one is set and otherwise by integrating
        /// shear from the result. Both paths overwrite _momentBaseY, _momentHalfHeight,
        /// _momentScale and the moment sample lists.
        /// </summary>
        private void DrawMomentDiagram(BeamResult result)
        {
            if (_lastXCanvas == null || _lastXCanvas.Length == 0)
                return;

            double marginX = _lastXCanvas[0];
            double lastX = _lastXCanvas[_lastXCanvas.Length - 1];
            double usableWidth = lastX - marginX;

            if (usableWidth <= 1e-9)
                return;

            if (_useMomentEnvelope
                && _envX != null && _envMmin != null && _envMmax != null
                && _envX.Length > 1 && _envMmin.Length == _envX.Length && _envMmax.Length == _envX.Length)
            {
                // The envelope here is mapped using the result's last node x, not the envelope's
                // last x, so a null result or empty NodeX stops drawing.
                double LtotEnv = (result != null && result.NodeX != null && result.NodeX.Length > 0)
                    ? result.NodeX[result.NodeX.Length - 1]
                    : 0.0;
                if (LtotEnv <= 0.0) return;

                double Xc(double xPhys)
                {
                    double t = (LtotEnv > 0.0) ? (xPhys / LtotEnv) : 0.0;
                    return marginX + t * usableWidth;
                }

                double maxAbsMEnv = 0.0;
                for (int i = 0; i < _envX.Length; i++)
                {
                    double a = Math.Abs(_envMmin[i]);
                    double b = Math.Abs(_envMmax[i]);
                    if (a > maxAbsMEnv) maxAbsMEnv = a;
                    if (b > maxAbsMEnv) maxAbsMEnv = b;
                }
                // The floor keeps the scale finite when all envelope moments are zero.
                if (maxAbsMEnv < 1e-9) maxAbsMEnv = 1e-9;

                double momentBaseYEnv = GetMomentDiagramBaseY();
                _momentBaseY = momentBaseYEnv;

                double halfHeightEnv = GetMomentDiagramHalfHeight();
                _momentHalfHeight = halfHeightEnv;

                // For example halfHeightEnv 40 and a peak of 80 kN·m give sc = 0.5 before the user
                // factors.
                double sc = (halfHeightEnv / maxAbsMEnv) * _momentScaleFactor * _globalScaleFactor;
                _momentScale = sc;

                Line zeroLine = new Line
                {
                    X1 = marginX,
                    X2 = lastX,
                    Y1 = momentBaseYEnv,
                    Y2 = momentBaseYEnv,
                    Stroke = Brushes.DarkRed,
                    StrokeThickness = 1.0,
                    StrokeDashArray = new DoubleCollection { 4, 4 }
                };

                Polyline plMax = new Polyline { Stroke = Brushes.Red, StrokeThickness = 2.0 };
                Polyline plMin = new Polyline { Stroke = Brushes.SteelBlue, StrokeThickness = 2.0 };

                for (int i = 0; i < _envX.Length; i++)
                {
                    double xphys = _envX[i];
                    double xc = Xc(xphys);
                    // Moments are added straight to the baseline, so in canvas coordinates, where
                    // y grows downward, positive moments plot below the baseline.
                    double yMax = momentBaseYEnv + (_envMmax[i] * sc);
                    double yMin = momentBaseYEnv + (_envMmin[i] * sc);
                    plMax.Points.Add(new Point(xc, yMax));
                    plMin.Points.Add(new Point(xc, yMin));
                }

                AddDiagramFillToBaseline(plMax.Points, momentBaseYEnv, Brushes.Red);
                AddDiagramFillToBaseline(plMin.Points, momentBaseYEnv, Brushes.SteelBlue);

                _canvas.Children.Add(zeroLine);
                _canvas.Children.Add(plMax);
                _canvas.Children.Add(plMin);

                if (ShowSectionLabels && _snapSectionXs != null && _snapSectionXs.Count > 0)
                {
                    for (int s = 0; s < _snapSectionXs.Count; s++)
                    {
                        double gATotal = _snapSectionXs[s];
                        if (gATotal < 0.0) gATotal = 0.0;
                        if (gATotal > LtotEnv) gATotal = LtotEnv;

                        // Each section label interpolates both envelope curves at the clamped x
                        // and shows the one with the larger magnitude, red for max and blue for
                        // min; ties go to max.
                        double valMax = LerpOnCurve(_envX, _envMmax, gATotal);
                        double valMin = LerpOnCurve(_envX, _envMmin, gATotal);
                        bool maxWins = Math.Abs(valMax) >= Math.Abs(valMin);
                        double valPick = maxWins ? valMax : valMin;

                        double t = (LtotEnv > 0.0) ? (gATotal / LtotEnv) : 0.0;
                        double xc = marginX + t * usableWidth;
                        double yVal = momentBaseYEnv + (valPick * sc);

                        TextBlock lab = CreateDiagramValueLabel(
                            Fmt(valPick),
                            maxWins ? Brushes.DarkRed : Brushes.SteelBlue);

                        Canvas.SetLeft(lab, xc + 2);
                        // Labels sit LoadGapFromBeam above the curve point and 2 px to its right.
                        Canvas.SetTop(lab, yVal - LoadGapFromBeam);
                        _canvas.Children.Add(lab);
                    }
                }



                Rect boundsMomentEnv = new Rect(
                    marginX,
                    momentBaseYEnv - halfHeightEnv,
                    usableWidth,
                    2.0 * halfHeightEnv);

                // The legend rectangle is shifted 20 px down from the symmetric band before the
                // corner is chosen.
                boundsMomentEnv = new Rect(
                    boundsMomentEnv.X,
                    boundsMomentEnv.Y + 20.0,
                    boundsMomentEnv.Width,
                    boundsMomentEnv.Height);

                string legendTextEnv = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Max |M| ≈ {0:0.##} kN·m", maxAbsMEnv);

                Corner cEnv = ChooseMomentEnvelopeLegendCornerFromFirstHalf(
                    _envX, _envMmin, _envMmax, LtotEnv, momentBaseYEnv, sc, Corner.TopLeft);

                AddCornerLegend(
                    legendTextEnv,
                    boundsMomentEnv,
                    cEnv,
                    Brushes.DarkRed,
                    DiagramLegendKind.MomentMax);

                // Stored moment samples follow the same larger-magnitude rule as the shear
                // envelope samples.
                _momentSampleXs = _envX.ToList();
                _momentSampleMs = new List<double>(_envX.Length);
                for (int i = 0; i < _envX.Length; i++)
                {
                    double vv = (Math.Abs(_envMmax[i]) >= Math.Abs(_envMmin[i]))
                        ? _envMmax[i] : _envMmin[i];
                    _momentSampleMs.Add(vv);
                }

                return;
            }

            // Direct path: moments are integrated from shear sampled at the BuildSampleXs
            // positions.
            var samples = BuildSampleXs(result, forShear: true);
            if (samples == null || samples.Count == 0)
                return;

            double Ltot = (result.NodeX != null && result.NodeX.Length > 0)
                ? result.NodeX[result.NodeX.Length - 1]
                : 0.0;
            if (Ltot <= 0.0) return;

            int n = samples.Count;
            var vL = new double[n];
            var vR = new double[n];

            // Both one-sided shears are taken at every sample, so the integration below can use
            // the value just right of the interval start and just left of its end.
            for (int i = 0; i < n; i++)
            {
                double x = samples[i];
                vL[i] = FemBeam.Analysis.ShearEvaluator.EvaluateShearGlobal(result, x, 2, 0, FemBeam.Analysis.CutSide.Left);
                vR[i] = FemBeam.Analysis.ShearEvaluator.EvaluateShearGlobal(result, x, 2, 0, FemBeam.Analysis.CutSide.Right);
            }

            // The integration starts at 0 at the first sample; the end correction below then sets
            // the absolute level.
            var series = new List<(double X, double M)>(n);
            double m = 0.0;
            series.Add((samples[0], m));

            for (int i = 1; i < n; i++)
            {
                double x0 = samples[i - 1];
                double x1 = samples[i];
                // Negative spacing is clamped to 0, so out-of-order samples add no area.
                double h = x1 - x0;
                if (h < 0.0) h = 0.0;

                double v0R = vR[i - 1];
                double v1L = vL[i];

                // Trapezoid rule per interval; for example right shear 10 at x0 = 0 and left shear
                // 6 at x1 = 2 add 0.5·(10+6)·2 = 16.
                double dm = 0.5 * (v0R + v1L) * h;
                m += dm;

                series.Add((x1, m));
            }

            // Trapezoid drift and the arbitrary start value are removed by adding a linear
            // correction so both ends hit target values.
            if (result.Elements != null && result.Elements.Length > 0 && series.Count > 0)
            {
                int A = result.NodeX.Length;
                int iA = 0;
                int iB = A - 1;

                // Reactions are read at index node·2 + 1, and any index outside the Reactions
                // array gives 0.
                Func<int, int> dofIndexFor = node => node * 2 + 1;
                Func<int, double> RY = idx =>
                    (result.Reactions != null) ? ((idx >= 0 && idx < result.Reactions.Length) ? result.Reactions[idx] : 0.0) : 0.0;

                SupportType tL = SupportType.None;
                SupportType tR = SupportType.None;

                if (result.NodeSupports != null && result.NodeSupports.Length == A)
                {
                    tL = result.NodeSupports[iA];
                    tR = result.NodeSupports[iB];
                }

                // An end without a support gets a reaction of 0, which makes its target 0.
                double Rleft = (tL != SupportType.None) ? RY(dofIndexFor(iA)) : 0.0;
                double Rright = (tR != SupportType.None) ? RY(dofIndexFor(iB)) : 0.0;

                double mLeftGoal = -Rleft;
                double mRightGoal = Rright;

                // Without a matching NodeSupports array the targets come from the first element's
                // M1 and the last element's M2 instead.
                if (result.NodeSupports == null || result.NodeSupports.Length != A)
                {
                    double m0 = result.Elements[0].M1;
                    double mL = result.Elements[result.Elements.Length - 1].M2;
                    mLeftGoal = -m0;
                    mRightGoal = mL;
                }

                double Xi = series[0].X;
                double Xl = series[series.Count - 1].X;
                double m0c = series[0].M;
                double ml0 = series[series.Count - 1].M;

                double dmLeft = mLeftGoal - m0c;
                double dmRight = mRightGoal - ml0;

                // The correction blends the two end offsets by position; for example if the start
                // is 0 and the end 4, with targets −2 and 1, the offsets are −2 and −3 and the
                // midpoint moves by −2.5.
                for (int i = 0; i < series.Count; i++)
                {
                    double x = series[i].X;
                    double t = (Xl > Xi) ? ((x - Xi) / (Xl - Xi)) : 0.0;
                    double addM = (1.0 - t) * dmLeft + t * dmRight;
                    series[i] = (x, series[i].M + addM);
                }
            }

            List<double> xSamples2 = new List<double>(series.Count);
            List<double> mVals2 = new List<double>(series.Count);
            for (int i = 0; i < series.Count; i++)
            {
                xSamples2.Add(series[i].X);
                mVals2.Add(series[i].M);
            }
            // The sample lists are assigned before the section-label loop below calls
            // EvaluateMomentFromDiagram.
            _momentSampleXs = xSamples2;
            _momentSampleMs = mVals2;

            double maxAbsM = 0.0;
            for (int i = 0; i < series.Count; i++)
                maxAbsM = Math.Max(maxAbsM, Math.Abs(series[i].M));
            // The floor keeps the scale finite for an all-zero moment curve.
            if (maxAbsM < 1e-6) maxAbsM = 1e-6;

            double momentBaseY = GetMomentDiagramBaseY();
            _momentBaseY = momentBaseY;

            double halfHeight = GetMomentDiagramHalfHeight();
            _momentHalfHeight = halfHeight;

            double scale = halfHeight / maxAbsM * _momentScaleFactor * _globalScaleFactor;
            _momentScale = scale;

            Polyline pl = new Polyline
            {
                Stroke = Brushes.Red,
                StrokeThickness = 2
            };

            for (int i = 0; i < series.Count; i++)
            {
                double xmm = series[i].X;
                double t = (Ltot > 0.0) ? (xmm / Ltot) : 0.0;
                double xc = marginX + t * usableWidth;
                // Same downward-positive mapping as the envelope path.
                double y = momentBaseY + (series[i].M * scale);

                pl.Points.Add(new Point(xc, y));
            }

            AddDiagramFillToBaseline(pl.Points, momentBaseY, Brushes.Red);
            _canvas.Children.Add(pl);

            if (ShowSectionLabels && _snapSectionXs != null)
            {
                for (int s = 0; s < _snapSectionXs.Count; s++)
                {
                    double gA = _snapSectionXs[s];
                    // Label values come from EvaluateMomentFromDiagram at each section x, and the
                    // x positions are mapped without clamping.
                    double mVal = EvaluateMomentFromDiagram(gA);
                    double t = (Ltot > 0.0) ? (gA / Ltot) : 0.0;
                    double xc = marginX + t * usableWidth;
                    double yVal = momentBaseY + (mVal * scale);

                    TextBlock lab = CreateDiagramValueLabel(Fmt(mVal), Brushes.Red);
                    Canvas.SetLeft(lab, xc + 2);
                    Canvas.SetTop(lab, yVal - LoadGapFromBeam);
                    _canvas.Children.Add(lab);
                }
            }

            Line zero = new Line
            {
                X1 = marginX,
                X2 = lastX,
                Y1 = momentBaseY,
                Y2 = momentBaseY,
                Stroke = Brushes.DarkRed,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 4 }
            };
            _canvas.Children.Add(zero);

            Rect boundsMoment = new Rect(
                marginX,
                momentBaseY - halfHeight,
                usableWidth,
                2.0 * halfHeight);

            // The 20 px downward shift of the legend band matches the envelope path.
            boundsMoment = new Rect(
                boundsMoment.X,
                boundsMoment.Y + 20.0,
                boundsMoment.Width,
                boundsMoment.Height);

            string legendTextMoment = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Max |M| ≈ {0:0.##} kN·m", maxAbsM);
            Corner cMoment = ChooseMomentLegendCornerFromFirstHalf(
                _momentSampleXs, _momentSampleMs, Ltot, momentBaseY, scale, Corner.TopLeft);
            AddCornerLegend(
                legendTextMoment,
                boundsMoment,
                cMoment,
                Brushes.DarkRed,
                DiagramLegendKind.MomentMax);
        }

        /// <summary>
        /// The arrays are always stored, but the envelope flag is set only when the request is on
        /// and x, min and max are non-null, equal in length and hold at least two points.
        /// </summary>
        public void SetMomentEnvelope(bool useEnvelope, double[] x, double[] mmin, double[] mmax)
        {
            _useMomentEnvelope = useEnvelope && x != null && mmin != null && mmax != null &&
                                 x.Length > 1 && mmin.Length == x.Length && mmax.Length == x.Length;
            _envX = x; _envMmin = mmin; _envMmax = mmax;
        }

        /// <summary>
        /// Same storage and validity rule as SetMomentEnvelope, for the shear arrays read by
        /// DrawShearDiagram.
        /// </summary>
        public void SetShearEnvelope(bool useEnvelope, double[] x, double[] vmin, double[] vmax)
        {
            _useShearEnvelope = useEnvelope && x != null && vmin != null && vmax != null &&
                                x.Length > 1 && vmin.Length == x.Length && vmax.Length == x.Length;
            _envXv = x; _envVmin = vmin; _envVmax = vmax;
        }

        /// <summary>
        /// Same rule for deflection arrays; the flag is false whenever the data is incomplete.
        /// </summary>
        public void SetDeflEnvelope(bool useEnvelope, double[] x, double[] wmin, double[] wmax)
        {
            _useDeflEnvelope = useEnvelope && x != null && wmin != null && wmax != null &&
                               x.Length > 1 && wmin.Length == x.Length && wmax.Length == x.Length;
            _envXw = x; _envWmin = wmin; _envWmax = wmax;
        }public void SetReactionEnvelope(bool useEnvelope,
                                    int[] nodeIdx,
                                    double[] rmin,
                                    double[] rmax,
                                    double[] mrmin = null,
                                    double[] mrmax = null)
        {
            // Reaction envelopes need at least one node with matching force arrays; the
            // moment-reaction arrays must be both null or both present with the same length as
            // nodeIdx.
            _useReactionEnvelope =
                useEnvelope &&
                nodeIdx != null && rmin != null && rmax != null &&
                nodeIdx.Length > 0 && rmin.Length == nodeIdx.Length && rmax.Length == nodeIdx.Length &&
                (mrmin == null && mrmax == null ||
                 (mrmin != null && mrmax != null &&
                  mrmin.Length == nodeIdx.Length &&
                  mrmax.Length == nodeIdx.Length));

            _envRNodes = nodeIdx;
            _envRmin = rmin;
            _envRmax = rmax;
            _envMRmin = mrmin;
            _envMRmax = mrmax;
        }

        /// <summary>
        /// Piecewise-linear lookup that takes X to be ascending and clamps outside its range; for
        /// example X {0,2,4}, Y {0,10,6} at x = 3 gives t = 0.5 and 10 + 0.5·(6−10) = 8.
        /// </summary>
        private static double LerpOnCurve(double[] X, double[] Y, double x)
        {
            // Null or empty input gives 0 rather than throwing.
            if (X == null || Y == null || X.Length == 0) return 0.0;
            if (x <= X[0]) return Y[0];
            int last = X.Length - 1;
            if (x >= X[last]) return Y[last];

            for (int i = 1; i < X.Length; i++)
            {
                if (x <= X[i])
                {
                    double x0 = X[i - 1], y0 = Y[i - 1];
                    double x1 = X[i], y1 = Y[i];
                    // Two equal x values would divide by zero, so t falls back to 0 and returns
                    // the left value.
                    double t = (Math.Abs(x1 - x0) > 1e-12) ? (x - x0) / (x1 - x0) : 0.0;
                    return y0 + t * (y1 - y0);
                }
            }
            // Reached only when no X[i] is at least x, which the clamp above rules out for
            // ascending X.
            return Y[last];
        }
        /// <summary>
        /// Maps a utilization ratio to a colour band, with each threshold exclusive: 1.0 is Purple,
        /// 0.9 is DarkOrange, 0.7 is ForestGreen, and non-finite values are Gray.
        /// </summary>
        private Brush RatioBrush(double eta)
        {
            if (double.IsNaN(eta) || double.IsInfinity(eta))
                return Brushes.Gray;

            if (eta > 1.00) return Brushes.Red;
            if (eta > 0.95) return Brushes.Purple;
            if (eta > 0.85) return Brushes.DarkOrange;
            if (eta > 0.70) return Brushes.Goldenrod;
            return Brushes.ForestGreen;
        }

        // Tek bir dikey şerit: 0.00–1.20 aralığını temsil eder.
        private void DrawEtaLane(double leftX, double widthX,
                                 double topY, double laneH,
                                 double eta, string label)
        {
            // A non-finite ratio is drawn as a full lane, which then takes the top colour band.
            if (double.IsNaN(eta) || double.IsInfinity(eta))
                eta = 1.20;

            // Sınırla
            if (eta < 0.00) eta = 0.00;
            if (eta > 1.20) eta = 1.20;

            double baseY = topY + laneH;
            // The fill height is proportional to eta over the 1.20 full scale; for example laneH
            // 120 and eta 0.6 put the fill top 60 px above the lane bottom.
            double fillTop = baseY - (eta / 1.20) * laneH;

            Brush fillBrush = RatioBrush(eta);

            // Dolu kısım
            Rectangle fill = new Rectangle
            {
                Width = widthX,
                Height = Math.Max(0, baseY - fillTop),
                Fill = fillBrush,
                Stroke = fillBrush,
                StrokeThickness = 0.5
            };
            // The fill is placed from its top edge, so it grows upward from the lane bottom.
            Canvas.SetLeft(fill, leftX);
            Canvas.SetTop(fill, fillTop);
            _canvas.Children.Add(fill);

            // Çerçeve
            Rectangle frame = new Rectangle
            {
                Width = widthX,
                Height = laneH,
                Stroke = Brushes.DimGray,
                Fill = Brushes.Transparent,
                StrokeThickness = 1
            };
            // The frame is added after the fill so its outline is drawn over it.
            Canvas.SetLeft(frame, leftX);
            Canvas.SetTop(frame, topY);
            _canvas.Children.Add(frame);

            // Üst mükemmel seviye çizgisi (η = 1.00)
            double yEta1 = baseY - (1.00 / 1.20) * laneH;
            Line oneLine = new Line
            {
                X1 = leftX,
                X2 = leftX + widthX,
                Y1 = yEta1,
                Y2 = yEta1,
                Stroke = Brushes.DarkRed,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 3 }
            };
            _canvas.Children.Add(oneLine);

            // Basit etiket
            if (!string.IsNullOrWhiteSpace(label))
            {
                // The semi-transparent white background keeps the label readable over the fill.
                TextBlock tb = new TextBlock
                {
                    Text = label,
                    FontSize = 10.0,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.Black,
                    Background = new SolidColorBrush(Color.FromArgb(170, 255, 255, 255))
                };
                Canvas.SetLeft(tb, leftX + 3);
                Canvas.SetTop(tb, topY + 1);
                _canvas.Children.Add(tb);
            }
        }




    }
}
