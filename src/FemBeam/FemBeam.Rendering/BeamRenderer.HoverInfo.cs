/*
 * Draws support reaction arrows, a two-lane design-ratio band and deflection labels onto the
 * canvas, and drives the hover readout for a beam result. UpdateHover maps a cursor x-coordinate
 * back to a position along the beam, with a sticky snap to nearby sections where shear is nonzero.
 * At that position it reads deflection, shear and moment from envelope curves, sampled diagram
 * polylines or analytic evaluators, then moves the hover line, markers and labels. It depends on
 * layout fields that a prior drawing pass must have set: margins, usable size, _lastXCanvas and
 * the diagram scales. The snap state (_isSnapped, _snappedXPhys) carries over between hover calls,
 * and HideHover resets it before writing a summary of maximum values to the top info line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text;
using System.Globalization;
using FemBeam.CoreModel;
using FemBeam.Analysis;
namespace FemBeam.Rendering
{
    public partial class BeamRenderer
    {
        /// <summary>Gör om design-η i spann till canvas-koordinater (kräver aktuell layout).</summary>
        private void DrawDesignRatioBand(BeamResult result)
        {
            // Nothing is drawn unless the band is switched on and at least one span exists. Null
            // span entries are skipped inside the loop rather than stopping the whole band.
            if (!_useDesignRatioBand || _designRatioSpans == null || _designRatioSpans.Count == 0)
            {
                return;
            }

            // Spans are placed using the canvas x-positions from the last drawn layout, so at
            // least two mapped nodes and two physical node positions are required. The last NodeX
            // entry is taken as the beam length.
            if (_lastXCanvas == null || _lastXCanvas.Length < 2 || result == null || result.NodeX == null || result.NodeX.Length < 2)
            {
                return;
            }

            double L = result.NodeX[result.NodeX.Length - 1];
            if (L <= 1e-9)
            {
                return;
            }

            // Spans map linearly between the first and last canvas node positions, not through the
            // margin and usable width. This keeps the band aligned with the beam as it was
            // actually drawn.
            double xLeft = _lastXCanvas[0];
            double beamW = _lastXCanvas[_lastXCanvas.Length - 1] - xLeft;
            if (beamW <= 1e-9)
            {
                return;
            }

            // The band starts 24 px below the lower edge of the moment diagram and holds two
            // lanes, ULS on top and SLS below, separated by an 8 px gap. Bar height starts at 12 %
            // of the usable height, capped at 32 px, with ElasticRotationalSpringRadiusPx as a
            // floor; for example, a usable height of 200 px gives 24 px.
            double pad = 24;
            double bandTop = _momentBaseY + _momentHalfHeight + pad;
            double barH = Math.Max(ElasticRotationalSpringRadiusPx, Math.Min(32, _usableHeight * 0.12));
            double rowLabelGap = 8;
            double totalBandH = 2 * barH + rowLabelGap;
            double maxY = _marginY + _usableHeight - LoadGapFromBeam;
            // If both lanes would run past the bottom limit, the bar height is cut so the
            // remaining room is split evenly between the two lanes, with
            // ElasticVerticalSupportHeightPx as a floor. The total height is then recomputed so
            // the legend rectangle still matches.
            if (bandTop + totalBandH > maxY)
            {
                barH = Math.Max(ElasticVerticalSupportHeightPx, (maxY - bandTop - rowLabelGap) / 2);
                totalBandH = 2 * barH + rowLabelGap;
            }

            // If the bars end up smaller than LoadGapFromBeam, the band is dropped entirely rather
            // than drawn cramped.
            if (barH < LoadGapFromBeam)
            {
                return;
            }
            double etaMaxSeen = 0;

            for (int i = 0; i < _designRatioSpans.Count; i++)
            {
                DesignRatioSpan sp = _designRatioSpans[i];
                if (sp == null)
                {
                    continue;
                }

                // Example: with L = 10 m, xLeft = 50 and beamW = 500 px, a span from 2 m to 4 m
                // maps to xa = 150 and xb = 250, giving a lane 100 px wide. Spans one pixel wide
                // or less are skipped.
                double xa = xLeft + (sp.X1_m / L) * beamW;
                double xb = xLeft + (sp.X2_m / L) * beamW;
                double w = xb - xa;
                if (w <= 1.0)
                {
                    continue;
                }

                double yTopU = bandTop;
                double yTopS = bandTop + barH + rowLabelGap;

                // The ULS text shows the mode, or "-" when the mode is blank, followed by the
                // ratio to at most two decimals. Invariant culture makes the decimal separator a
                // point. A missing ratio is shown as a dash.
                string txtU = sp.EtaUls.HasValue
                    ? string.Format(CultureInfo.InvariantCulture, "U {0} {1:0.##}", string.IsNullOrWhiteSpace(sp.UlsMode) ? "-" : sp.UlsMode, sp.EtaUls.Value)
                    : "U —";
                string txtS = sp.EtaSls.HasValue
                    ? string.Format(CultureInfo.InvariantCulture, "S {0:0.##}", sp.EtaSls.Value)
                    : "S —";

                // A missing ratio is passed to the lane as 0, while its text still shows the dash.
                DrawEtaLane(xa, w, yTopU, barH, sp.EtaUls ?? 0, txtU);
                DrawEtaLane(xa, w, yTopS, barH, sp.EtaSls ?? 0, txtS);

                // The legend maximum is taken from EtaDesign, not from the two lane values, and
                // starts at 0. So if every span is skipped, the legend reads 0.
                etaMaxSeen = Math.Max(etaMaxSeen, sp.EtaDesign);
            }

            string maxLabel = string.Format(CultureInfo.InvariantCulture, "Max ηdesign ≈ {0:0.##}", etaMaxSeen);
            // The legend is dark green when the maximum is at most 1.0 and dark red when it
            // exceeds 1.0.
            Brush maxBrush = etaMaxSeen <= 1.0 ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.DarkRed;
            AddCornerLegend(maxLabel, new Rect(xLeft, bandTop + 35, beamW, totalBandH), Corner.BottomLeft, maxBrush, DiagramLegendKind.None);
        }
        /// <summary>
        /// Draws one vertical reaction arrow at canvas x Xc, starting LoadGapFromBeam plus yOffset
        /// below the beam centre line, labelled with the signed value in kN. The length is the
        /// magnitude times _reactionScaleBase times the scale factor (1.0 when the factor is not
        /// positive) plus 4 px, clamped between LoadGapFromBeam and MaxReactionVisualHeight; for
        /// example, 2 px/kN and 12 kN give 28 px.
        /// </summary>
        private void DrawReactionArrowAt(double Xc, double Rv, Brush color, double yOffset = 0)
        {

            double baseY = _midYBeam + LoadGapFromBeam + yOffset;
            double scale = _reactionScaleBase * ((_reactionScaleFactor > 0) ? _reactionScaleFactor : 1.0); // px per kN
            double absR = Math.Abs(Rv);
            double len = Math.Max(LoadGapFromBeam, absR * scale + 4);
            len = Math.Min(len, MaxReactionVisualHeight);

            // Canvas y grows downward. For a positive reaction the head sits at baseY and the tail
            // len pixels lower, so the arrow points up toward the beam. For a negative reaction
            // the tail sits at baseY and the head lower, so it points away from the beam. In both
            // cases dir is the unit vector from tail to head.
            Point tail, head;
            Vector dir;
            Vector label = new Vector(1, 0);

            // Positive reaction points up.
            if (Rv >= 0)
            {
                head = new Point(Xc, baseY);
                tail = new Point(Xc, baseY + len);
                dir = head - tail; dir.Normalize();
            }
            else
            {
                tail = new Point(Xc, baseY);
                head = new Point(Xc, baseY + len);
                dir = head - tail; dir.Normalize();
            }

            Line reactionLine = new Line()
            {
                X1 = tail.X,
                Y1 = tail.Y,
                X2 = head.X,
                Y2 = head.Y,
                Stroke = color,
                StrokeThickness = 2
            };
            _canvas.Children.Add(reactionLine);

            // Arrowhead.
            Point ArrowBase = head - dir * 8;
            // The arrowhead is a triangle with its tip at the head and its base 8 px back along
            // dir. The base extends 5 px to each side horizontally, because the vector named label
            // is simply the unit x-vector.
            Point p1 = ArrowBase - label * 5;
            Point p2 = ArrowBase + label * 5;
            Polygon arrow = new Polygon()
            {
                Fill = color
            };
            arrow.Points.Add(head);
            arrow.Points.Add(p1);
            arrow.Points.Add(p2);
            _canvas.Children.Add(arrow);

            // The label's top edge is placed at the lowest point of the arrow (largest y), so the
            // text sits just under whichever end is lower. The font size reuses LoadGapFromBeam.
            double ArrowTip = Math.Max(Math.Max(tail.Y, head.Y), Math.Max(p1.Y, p2.Y));
            TextBlock txt = new TextBlock();
            txt.Text = Fmt(Rv) + " kN";
            txt.FontSize = LoadGapFromBeam;
            txt.Foreground = color;
            Canvas.SetLeft(txt, Xc + 6);
            Canvas.SetTop(txt, ArrowTip - 2);
            _canvas.Children.Add(txt);
        }
        /// <summary>
        /// Returns the moment at xPhys by linear interpolation on the stored moment-diagram
        /// samples. Outside the sampled range it holds the end values, and it returns 0 when there
        /// are no samples. Example: xs = [0, 2, 4] and Ms = [0, 10, 6] at x = 3 give t = 0.5 and a
        /// result of 8. The xs must be ascending; two equal neighbouring xs give t = 0, i.e. the
        /// left value.
        /// </summary>
        private double EvaluateMomentFromDiagram(double xPhys)
        {
            // Interpolate on the current diagram polyline samples
            if (_momentSampleXs == null || _momentSampleMs == null ||
                _momentSampleXs.Count == 0 || _momentSampleMs.Count == 0)
            {
                return 0;
            }

            List<double> X = _momentSampleXs;
            List<double> Y = _momentSampleMs;

            if (xPhys <= X[0]) return Y[0];
            if (xPhys >= X[X.Count - 1]) return Y[Y.Count - 1];
            for (int i = 0; i < X.Count - 1; i++)
            {
                double x0 = X[i], x1 = X[i + 1];
                if (xPhys >= x0 && xPhys <= x1)
                {
                    double t = (x1 - x0) > 0 ? (xPhys - x0) / (x1 - x0) : 0;
                    return Y[i] + t * (Y[i + 1] - Y[i]);
                }
            }
            // Reached only when no segment contains xPhys, for example when the xs are not in
            // ascending order.
            return 0;
        }
        /// <summary>
        /// Writes the deflection in millimetres as small steel-blue text at each position yielded
        /// by LabelXs for the beam length. Labels appear only when section labels are on, the
        /// deflection scale is positive and no deflection envelope is shown. Positions are clamped
        /// to [0, L], and any position where EvaluateWMAtX fails is skipped.
        /// </summary>
        private void DrawDeflectionSectionLabels(BeamResult result)
        {
            if (ShowSectionLabels == false)
            {
                return;
            }

            if (_defScale <= 0)
            {
                return;
            }

            // Keep map readable: skip dense section labels in envelope mode.
            if (_useDeflEnvelope)
            {
                return;
            }

            // Compute beam length
            double L = (result != null && result.NodeX != null && result.NodeX.Length > 0)
                           ? result.NodeX[result.NodeX.Length - 1]
                           : 0.0;
            if (L <= 0) return;

            foreach (var xs in LabelXs(L))
            {   
                // Evaluate analytic w and dw/dx at that section (physical coordinate)
                double xPos = Math.Max(0.0, Math.Min(L, xs));
                double wAvg, slopeAvg;
                if (!EvaluateWMAtX(result, xPos, out wAvg, out slopeAvg)) continue;

                // Map to beam-local vertical position using current scale and sign convention (+w down)
                double relX = (L > 0) ? xPos / L : 0.0;
                // The label's x uses the plain margin-plus-fraction mapping rather than
                // _lastXCanvas. Its y follows the same rule as the hover deflection marker: centre
                // line minus w times _defScale, so a positive w gives a smaller canvas y.
                double xCanvasFallback = _marginX + relX * _usableWidth;
                double yCanvas = _midYBeam + (-wAvg * _defScale);

                // Build anchored label in pixels (mm)
                TextBlock label = new TextBlock();
                // w is in metres, so multiplying by 1000 gives millimetres; for example, 0.0042 m
                // is passed to Fmt as 4.2.
                label.Text = Fmt(wAvg * 1000);
                label.FontSize = 9;
                label.Foreground = System.Windows.Media.Brushes.SteelBlue;

                Canvas.SetLeft(label, xCanvasFallback + 2);
                Canvas.SetTop(label, yCanvas - LoadGapFromBeam);
                _canvas.Children.Add(label);
            }
        }
        /// <summary>
        /// Draws support reactions along one of three paths, each returning before the next is
        /// tried. The first uses envelope min/max pairs, the second draws every supported node of
        /// the result, and the last handles only Support1Node and Support2Node.
        /// </summary>
        private void DrawSupportReactions(BeamResult result)
        {
            if (result == null || result.NodeX == null || result.NodeX.Length == 0)
            {
                return;
            }

            if (_useReactionEnvelope && _envRNodes != null && _envRmin != null && _envRmax != null)
            {
                // Envelope entry k pairs the node index in _envRNodes with its max and min
                // reactions; entries whose index lies outside the node list are skipped. The
                // canvas x comes from the drawn layout when that node has a mapped position.
                // Otherwise it is the node's fraction of the beam length times the usable width.
                for (int k = 0; k < _envRNodes.Length; k++)
                {
                    int node = _envRNodes[k];
                    if (node < 0 || node >= result.NodeX.Length)
                    {
                        continue;
                    }
                    double Xc = (_lastXCanvas != null && node < _lastXCanvas.Length)
                                ? _lastXCanvas[node]
                                : _marginX + (result.NodeX[node] / result.NodeX[result.NodeX.Length - 1]) * _usableWidth;

                    double yOffset = GetSupportReactionYOffsetForResultNode(result, node);
                    // Max and min on same support: stack with gap so heads don't overlap
                    DrawReactionArrowAt(Xc, _envRmax[k], System.Windows.Media.Brushes.Indigo, yOffset);
                    DrawReactionArrowAt(Xc, _envRmin[k], System.Windows.Media.Brushes.SteelBlue, yOffset + 22);
                }

                return;
            }

            Brush color = System.Windows.Media.Brushes.Indigo;

            // If support layout is available, draw all supports using Result global DOF mapping.
            if (result.NodeSupports != null && result.NodeSupports.Length == result.NodeX.Length && result.Reactions != null)
            {
                for (int n = 0; n < result.NodeX.Length; n++)
                {
                    if (result.NodeSupports[n] == SupportType.None)
                    {
                        continue;
                    }

                    int vIdx = GetDofIndex(n, 0);
                    if (vIdx < 0 || vIdx >= result.Reactions.Length)
                    {
                        continue;
                    }

                    double Xc = (_lastXCanvas != null && n < _lastXCanvas.Length)
                                ? _lastXCanvas[n]
                                : _marginX + (result.NodeX[n] / result.NodeX[result.NodeX.Length - 1]) * _usableWidth;
                    double rv = result.Reactions[vIdx];

                    double yOffset = GetSupportReactionYOffsetForResultNode(result, n);
                    DrawReactionArrowAt(Xc, rv, color, yOffset);
                }

                return;
            }

            // Fallback legacy path: two supports only.
            if (result.Reactions == null || _lastXCanvas == null)
            {
                return;
            }

            int left = result.Support1Node;
            if (left >= 0 && left < result.NodeX.Length)
            {
                int idx = GetDofIndex(left, 0);
                if (idx >= 0 && idx < result.Reactions.Length)
                {
                    double yOffset = GetSupportReactionYOffsetForResultNode(result, left);
                    DrawReactionArrowAt(_lastXCanvas[left], result.Reactions[idx], color, yOffset);
                }
            }

            int right = result.Support2Node;
            if (right >= 0 && right < result.NodeX.Length)
            {
                int idx = GetDofIndex(right, 0);
                if (idx >= 0 && idx < result.Reactions.Length)
                {
                    double yOffset = GetSupportReactionYOffsetForResultNode(result, right);
                    DrawReactionArrowAt(_lastXCanvas[right], result.Reactions[idx], color, yOffset);
                }
            }
        }
        /// <summary>
        /// Refreshes the hover readout for a cursor at canvas position canvasX. It maps the cursor
        /// back to a beam position, optionally snaps to a nearby section with nonzero shear, and
        /// evaluates deflection, shear and moment there. It then writes the top info line and moves
        /// the hover line, markers and labels. The scale factors are stored with non-positive
        /// values replaced by 1.0, and zoomScale only rescales the snap tolerances. Missing layout,
        /// a zero scale or a zero beam length hides the hover instead.
        /// </summary>
        public void UpdateHover(double canvasX, double canvasY, double defScaleFactor, double shearScaleFactor,
               double momentScaleFactor, double globalScaleFactor, double zoomScale)
        {
            if (_lastResult == null || _lastXCanvas == null || _lastXCanvas.Length == 0)
            {
                HideHover();
                return;
            }

            if (_usableWidth <= 0)
            {
                HideHover();
                return;
            }

            _defScaleFactor = (defScaleFactor > 0) ? defScaleFactor : 1.0;
            _shearScaleFactor = (shearScaleFactor > 0) ? shearScaleFactor : 1.0;
            _momentScaleFactor = (momentScaleFactor > 0) ? momentScaleFactor : 1.0;
            _globalScaleFactor = (globalScaleFactor > 0) ? globalScaleFactor : 1.0;

            // Avoid NaN/Infinity when the diagram is not laid out
            if (_defScale <= 0 || _shearScale <= 0 || _momentScale <= 0)
            {
                HideHover();
                return;
            }

            // A zoom of zero, a negative zoom, NaN or infinity falls back to 1.0 so the tolerance
            // divisions stay finite.
            double zs = (zoomScale > 1e-9 && !double.IsNaN(zoomScale) && !double.IsInfinity(zoomScale)) ? zoomScale : 1.0;

           
            double L = _lastResult.NodeX != null && _lastResult.NodeX.Length > 0
                               ? _lastResult.NodeX[_lastResult.NodeX.Length - 1]
                               : 0.0;

            if (L <= 0)
            {
                HideHover();
                return;
            }

            // --- 3. INVERS MAPPNING VID MUSMARKÖR ---
            double relX = (canvasX - _marginX) / _usableWidth;
            // A cursor left of the margin or past the right edge of the usable width hides the
            // hover and also drops any snap lock.
            if (relX < 0 || relX > 1)
            {
               
                _isSnapped = false;
                HideHover();
                return;
            }

            // Example: with _marginX = 40, _usableWidth = 800 and canvasX = 440, relX = 0.5; with
            // L = 6 m this gives xPhys = 3 m.
            double xPhys = relX * L;
            bool isAtFeaNode = false;
            double u;
            double v;
            double mHover;

            // Toleranser i skärmpixlar delat med zscenen
            double SnapThresholdScreen = 8.0;
            // The snap engages within 8 screen px and, normally, releases only beyond 12.8 px. The
            // band between the two thresholds stops the lock from toggling at its edge. In
            // shear-envelope mode the release distance is ElasticRotationalSpringRadiusPx instead.
            // Dividing by the zoom converts both to canvas units; for example, zoom 2 gives 4 and
            // 6.4.
            double UnSnapThresholdScreen = 12.8;

            if (_useShearEnvelope)
            {
                UnSnapThresholdScreen = ElasticRotationalSpringRadiusPx;
            }

            // 2. Konvertera till specifika mått för algoritmerna
            double SnapThresholdPx = SnapThresholdScreen / zs;
            double UnSnapThresholdPx = UnSnapThresholdScreen / zs;

            // Statisk magnetism för snittkrafter: snap-punkter samplas längs nodelementen (konstant V inom element).
            IEnumerable<double> snapCandidates = null;
            // In shear-envelope mode the snap candidates are the envelope's shear x-positions;
            // otherwise they are _snapSectionXs. With neither, the hover follows the cursor freely
            // and any lock is cleared.
            if (_useShearEnvelope && _envXv != null && _envXv.Length > 0)
            {
                snapCandidates = _envXv;
            }
            else if (_snapSectionXs != null && _snapSectionXs.Count > 0)
            {
                snapCandidates = _snapSectionXs;
            }


            if (snapCandidates != null)
            {
                // Local interpolation helper. It returns 0 for null or empty input and holds the
                // first or last value outside the sampled range. Otherwise it interpolates
                // linearly in the first segment whose right end is at or beyond pn. X must be
                // ascending and Y at least as long as X. The same helper is declared again in the
                // deflection, shear and moment branches below.
                double LerpList(List<double> X, List<double> Y, double pn)
                {
                    if (X == null || Y == null || X.Count == 0) return 0;
                    if (pn <= X[0]) return Y[0];
                    int last = X.Count - 1;
                    if (pn >= X[last]) return Y[last];
                    for (int i = 1; i < X.Count; i++)
                    {
                        if (pn <= X[i])
                        {
                            double a0 = X[i - 1], a1 = Y[i - 1], b0 = X[i], b1 = Y[i];
                            double t = (Math.Abs(b0 - a0) > 1e-12) ? (pn - a0) / (b0 - a0) : 0.0;
                            return a1 + t * (b1 - a1);
                        }
                    }
                    return Y[last];
                }
                double xHoverPhys = xPhys;
                double bestXPhys = xHoverPhys;
                double minDistToCursorPx = double.PositiveInfinity;

                // Keeps the candidate nearest the cursor in canvas pixels, after clamping each
                // candidate to [0, L]. Candidates where the shear magnitude is at most 1e-6 are
                // skipped, so the cursor does not catch on unloaded sections. In envelope mode
                // both envelope curves are read at the candidate; otherwise shear is read a tiny
                // step to each side, so a jump at the section counts.
                foreach (double cand0 in snapCandidates)
                {
                    double cand = cand0;
                    if (cand < 0) cand = 0;
                    if (cand > L) cand = L;

                    if (_useShearEnvelope && _envXv != null && _envVmin != null && _envVmax != null)
                    {
                        double vElementMax = LerpOnCurve(_envXv, _envVmax, cand);
                        double vElementMin = LerpOnCurve(_envXv, _envVmin, cand);
                        if (Math.Max(Math.Abs(vElementMax), Math.Abs(vElementMin)) <= 1e-6)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // The step is one millionth of the beam length, but at least 1e-6 m; for
                        // example, L = 6 m gives 6e-6 m. The sampled shear polyline is used when
                        // its two lists have equal, non-zero length; otherwise EvaluateShearGlobal
                        // is called.
                        double eps = Math.Max(1e-6, L * 1e-6);
                        double xLeft = Math.Max(0.0, Math.Min(L, cand - eps));
                        double xRight = Math.Max(0.0, Math.Min(L, cand + eps));
                        double vLeftElement, vRightElement;
                        if (_shearSampleXs != null && _shearSampleVs != null && _shearSampleXs.Count > 0 && _shearSampleVs.Count == _shearSampleXs.Count)
                        {
                            vLeftElement = LerpList(_shearSampleXs, _shearSampleVs, xLeft);
                            vRightElement = LerpList(_shearSampleXs, _shearSampleVs, xRight);
                        }
                        else
                        {
                            vLeftElement = EvaluateShearGlobal(_lastResult, xLeft);
                            vRightElement = EvaluateShearGlobal(_lastResult, xRight);
                        }

                        if (Math.Max(Math.Abs(vLeftElement), Math.Abs(vRightElement)) <= 1e-6)
                        {
                            continue;
                        }
                    }

                    double relCand = (L > 0) ? (cand / L) : 0.0;
                    double xCanvasCand = _marginX + relCand * _usableWidth;
                    double distCursorPx = Math.Abs(xCanvasCand - canvasX);

                    if (distCursorPx < minDistToCursorPx)
                    {
                        minDistToCursorPx = distCursorPx;
                        bestXPhys = cand;
                    }
                }

                // While locked, the current snap point wins as long as the cursor is within the
                // release distance of it, even if another candidate is nearer. This stops the lock
                // from hopping between closely spaced sections.
                if (_isSnapped)
                {
                    double relCurrentX = (L > 0) ? (_snappedXPhys / L) : 0.0;
                    double xCurrentCanvas = _marginX + relCurrentX * _usableWidth;
                    double distCursorPxToCurrent = Math.Abs(xCurrentCanvas - canvasX);

                    if (distCursorPxToCurrent <= UnSnapThresholdPx)
                    {
                        bestXPhys = _snappedXPhys;
                        minDistToCursorPx = distCursorPxToCurrent;
                    }
                }

                // When unlocked, the hover locks if the best distance is within the snap
                // threshold. When locked, it moves to the best candidate within the snap
                // threshold, releases at or beyond the release threshold, and keeps the old point
                // in between. Infinity remains only when every candidate was skipped and no held
                // lock applied, and the hover then unlocks. isAtFeaNode records whether xPhys is a
                // snapped section.
                if (!double.IsInfinity(minDistToCursorPx))
                {
                    if (!_isSnapped)
                    {
                        
                        if (minDistToCursorPx <= SnapThresholdPx)
                        {
                            _isSnapped = true;
                            _snappedXPhys = bestXPhys;
                            xPhys = bestXPhys;
                            isAtFeaNode = true;
                        }
                        else
                        {
                            _isSnapped = false;
                            xPhys = xHoverPhys;
                            isAtFeaNode = false;
                        }
                    }
                    else // Låset är AKTIVERAT
                    {
                       
                        if (minDistToCursorPx <= SnapThresholdPx)
                        {
                            _snappedXPhys = bestXPhys;
                            xPhys = bestXPhys;
                            isAtFeaNode = true;
                        }
                        else if (minDistToCursorPx >= UnSnapThresholdPx)
                        {
                            _isSnapped = false;
                            xPhys = xHoverPhys;
                            isAtFeaNode = false;
                        }
                        else
                        {
                           
                            xPhys = _snappedXPhys;
                            isAtFeaNode = true;
                        }
                    }
                }
                else
                {
                    _isSnapped = false;
                    xPhys = xHoverPhys;
                    isAtFeaNode = false;
                }
            }
            else
            {
                _isSnapped = false;
                isAtFeaNode = false;
            }
            
            Brush defColorBrush = System.Windows.Media.Brushes.SteelBlue;
            // Deflection sources in order of preference: envelope curves, then the sampled
            // deflection polyline when its lists have equal, non-zero length, then EvaluateWMAtX,
            // whose failure hides the hover. In envelope mode the value picked from the two curves
            // is shown dark red when it matches the max curve within 1e-12, otherwise steel blue.
            if (_useDeflEnvelope && _envXw != null && _envWmin != null && _envWmax != null)
            {
                double wmax = LerpOnCurve(_envXw, _envWmax, xPhys);
                double wmin = LerpOnCurve(_envXw, _envWmin, xPhys);
                double wend = FemBeam.Rendering.Utils.EnvelopeBrushHelper.PickExtremeByMagnitude(wmin, wmax, out Brush b);
                bool defAtExtreme = Math.Abs(wend - wmax) <= 1e-12;

                u = wend;
                defColorBrush = defAtExtreme ? System.Windows.Media.Brushes.DarkRed : System.Windows.Media.Brushes.SteelBlue;
            }
            else if (_deflSampleXs != null && _deflSampleWs != null && _deflSampleXs.Count > 0 && _deflSampleWs.Count == _deflSampleXs.Count)
            {
                double LerpList(List<double> X, List<double> Y, double pn)
                {
                    if (X == null || Y == null || X.Count == 0) return 0;
                    if (pn <= X[0]) return Y[0];
                    int last = X.Count - 1;
                    if (pn >= X[last]) return Y[last];
                    for (int i = 1; i < X.Count; i++)
                    {
                        if (pn <= X[i])
                        {
                            double a0 = X[i - 1], a1 = Y[i - 1], b0 = X[i], b1 = Y[i];
                            double t = (Math.Abs(b0 - a0) > 1e-12) ? (pn - a0) / (b0 - a0) : 0.0;
                            return a1 + t * (b1 - a1);
                        }
                    }
                    return Y[last];
                }
                u = LerpList(_deflSampleXs, _deflSampleWs, xPhys);
            }
            else
            {
                double wMeters, slopeLocal;
                if (!EvaluateWMAtX(_lastResult, xPhys, out wMeters, out slopeLocal))
                {
                    HideHover();
                    return;
                }
                u = wMeters;
            }

            // Shear (V): at a snapped node, show the value of larger magnitude from either side of the node.
            Brush defaultShearBrush = System.Windows.Media.Brushes.Green;
            if (isAtFeaNode)
            {
                // The side offset follows the same rule as the snap-candidate step, clamped to [0,
                // L], so each read lands just left or just right of the snapped section.
                double delta = Math.Max(1e-6, L * 1e-6);

                
                double xLeftOp = Math.Max(0.0, Math.Min(L, xPhys - delta));
                double xRightOp = Math.Max(0.0, Math.Min(L, xPhys + delta));
                // With an envelope, four readings are compared: both curves on both sides of the
                // section. The brush is green when the picked value lies nearer a max-curve
                // reading than a min-curve reading, ties included, and steel blue otherwise.
                if (_useShearEnvelope && _envXv != null && _envVmin != null && _envVmax != null)
                {
                    double vLeftMax = LerpOnCurve(_envXv, _envVmax, xLeftOp);
                    double vRightMax = LerpOnCurve(_envXv, _envVmax, xRightOp);
                    double vLeftMin = LerpOnCurve(_envXv, _envVmin, xLeftOp);
                    double vRightMin = LerpOnCurve(_envXv, _envVmin, xRightOp);
                    double vend = FemBeam.Rendering.Utils.EnvelopeBrushHelper.PickExtremeByMagnitude(
                        new[] { vLeftMax, vRightMax, vLeftMin, vRightMin }, out Brush bb);
                    v = vend;
                    double dMax = Math.Min(Math.Abs(vend - vLeftMax), Math.Abs(vend - vRightMax));
                    double dMin = Math.Min(Math.Abs(vend - vLeftMin), Math.Abs(vend - vRightMin));
                    defaultShearBrush = dMax <= dMin ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.SteelBlue;
                }
                else if (_shearSampleXs != null && _shearSampleVs != null && _shearSampleXs.Count > 0 && _shearSampleVs.Count == _shearSampleXs.Count)
                {
                    double LerpList(List<double> X, List<double> Y, double pn)
                    {
                        if (X == null || Y == null || X.Count == 0) return 0;
                        if (pn <= X[0]) return Y[0];
                        int last = X.Count - 1;
                        if (pn >= X[last]) return Y[last];
                        for (int i = 1; i < X.Count; i++)
                        {
                            if (pn <= X[i])
                            {
                                double a0 = X[i - 1], a1 = Y[i - 1], b0 = X[i], b1 = Y[i];
                                double t = (Math.Abs(b0 - a0) > 1e-12) ? (pn - a0) / (b0 - a0) : 0.0;
                                return a1 + t * (b1 - a1);
                            }
                        }
                        return Y[last];
                    }
                    double vLeftOp = LerpList(_shearSampleXs, _shearSampleVs, xLeftOp);
                    double vRightOp = LerpList(_shearSampleXs, _shearSampleVs, xRightOp);
                    v = FemBeam.Rendering.Utils.EnvelopeBrushHelper.PickExtremeByMagnitude(
                        new[] { vLeftOp, vRightOp }, out Brush bb);
                    defaultShearBrush = System.Windows.Media.Brushes.Green;
                }
                else
                {
                    double vLeftOp = EvaluateShearGlobal(_lastResult, xLeftOp);
                    double vRightOp = EvaluateShearGlobal(_lastResult, xRightOp);
                    v = FemBeam.Rendering.Utils.EnvelopeBrushHelper.PickExtremeByMagnitude(
                        new[] { vLeftOp, vRightOp }, out Brush bb);
                    defaultShearBrush = System.Windows.Media.Brushes.Green;
                }
            }
            else if (_useShearEnvelope && _envXv != null && _envVmin != null && _envVmax != null)
            {
                double curVmax = LerpOnCurve(_envXv, _envVmax, xPhys);
                double curVmin = LerpOnCurve(_envXv, _envVmin, xPhys);
                double vend = FemBeam.Rendering.Utils.EnvelopeBrushHelper.PickExtremeByMagnitude(
                    new[] { curVmax, curVmin }, out Brush bb);
                v = vend;
                defaultShearBrush = Math.Abs(vend - curVmax) <= Math.Abs(vend - curVmin)
                    ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.SteelBlue;
            }
            else if (_shearSampleXs != null && _shearSampleVs != null && _shearSampleXs.Count > 0 && _shearSampleVs.Count == _shearSampleXs.Count)
            {
                double LerpList(List<double> X, List<double> Y, double pn)
                {
                    if (X == null || Y == null || X.Count == 0) return 0.0;
                    if (pn <= X[0]) return Y[0];
                    int last = X.Count - 1;
                    if (pn >= X[last]) return Y[last];
                    for (int i = 1; i < X.Count; i++)
                    {
                        if (pn <= X[i])
                        {
                            double a0 = X[i - 1], a1 = Y[i - 1], b0 = X[i], b1 = Y[i];
                            double tt = (Math.Abs(b0 - a0) > 1e-12) ? (pn - a0) / (b0 - a0) : 0.0;
                            return a1 + tt * (b1 - a1);
                        }
                    }
                    return Y[last];
                }
                // Without an envelope the shear is read from the sampled polyline when its lists
                // match in length; otherwise EvaluateShearGlobal is used, and the brush is always
                // green.
                v = LerpList(_shearSampleXs, _shearSampleVs, xPhys);
                defaultShearBrush = System.Windows.Media.Brushes.Green;
            }
            else
            {
                 v = EvaluateShearGlobal(_lastResult, xPhys);
                 defaultShearBrush = System.Windows.Media.Brushes.Green;
            }

            Brush defaultMomentBrush = System.Windows.Media.Brushes.DarkRed;
            // Moment sources are the envelope, then the sampled polyline, then
            // EvaluateMomentFromDiagram, which interpolates on the same sample lists and returns 0
            // when they are missing. In envelope mode red marks a value within 1e-9 of the max
            // curve, otherwise steel blue.
            if (_useMomentEnvelope && _envX != null && _envMmin != null && _envMmax != null)
            {
                double mMax = LerpOnCurve(_envX, _envMmax, xPhys);
                double mMin = LerpOnCurve(_envX, _envMmin, xPhys);
                double mend = FemBeam.Rendering.Utils.EnvelopeBrushHelper.PickExtremeByMagnitude(mMin, mMax, out Brush bb);
                bool momentAtExtreme = Math.Abs(mend - mMax) <= 1e-9;

                mHover = mend;
                defaultMomentBrush = momentAtExtreme ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.SteelBlue;
            }
            else if (_momentSampleXs != null && _momentSampleMs != null && _momentSampleXs.Count > 0 && _momentSampleMs.Count == _momentSampleXs.Count)
            {
                double LerpList(List<double> X, List<double> Y, double pn)
                {
                    if (X == null || Y == null || X.Count == 0) return 0.0;
                    if (pn <= X[0]) return Y[0];
                    int last = X.Count - 1;
                    if (pn >= X[last]) return Y[last];
                    for (int i = 1; i < X.Count; i++)
                    {
                        if (pn <= X[i])
                        {
                            double a0 = X[i - 1], a1 = Y[i - 1], b0 = X[i], b1 = Y[i];
                            double tm = (Math.Abs(b0 - a0) > 1e-12) ? (pn - a0) / (b0 - a0) : 0.0;
                            return a1 + tm * (b1 - a1);
                        }
                    }
                    return Y[last];
                }
                mHover = LerpList(_momentSampleXs, _momentSampleMs, xPhys);
            }
            else
            {
                mHover = EvaluateMomentFromDiagram(xPhys);
            }

            // Deflection stays in metres for all canvas positioning and is converted to
            // millimetres only for the texts.
            double u_mm = u * 1000;

            // --- 7. UPPDATERA TOP-INFO TEXT ---
            var infoHost = GetTopInfoHost();
            // The top line is rebuilt from four runs: x in black, then deflection, shear and
            // moment, each coloured with the same brush as its marker. Invariant culture fixes
            // only the surrounding format; the numbers themselves come from Fmt.
            infoHost.Inlines.Clear();
            infoHost.Inlines.Add(new Run(string.Format(CultureInfo.InvariantCulture, "x = {0} m   ", Fmt(xPhys))) { Foreground = System.Windows.Media.Brushes.Black });
            infoHost.Inlines.Add(new Run(string.Format(CultureInfo.InvariantCulture, "u = {0} mm   ", Fmt(u_mm))) { Foreground = defColorBrush });
            infoHost.Inlines.Add(new Run(string.Format(CultureInfo.InvariantCulture, "V = {0} kN   ", Fmt(v))) { Foreground = defaultShearBrush });
            infoHost.Inlines.Add(new Run(string.Format(CultureInfo.InvariantCulture, "M = {0} kNm", Fmt(mHover))) { Foreground = defaultMomentBrush });
            ShowTopInfoHost(infoHost);
            // --- 8. MATEMATISK MAPPNING ÅTERGÅNG ---
            // Använder den redan validerade L från toppen
            double relXForY = xPhys / L;
            // Because the canvas x is recomputed from xPhys, a snapped hover draws the line at the
            // section rather than at the cursor.
            double x = _marginX + relXForY * _usableWidth;

            // Uppdatera hover-linjen
            _hoverLine.X1 = x; _hoverLine.X2 = x;
            // The hover line spans the full plot height, from the top margin to the bottom of the
            // usable area.
            _hoverLine.Y1 = _marginY;
            _hoverLine.Y2 = _marginY + _usableHeight;
            _hoverLine.Visibility = Visibility.Visible;


            double yShear = GetShearDiagramY(_shearBaseY, v, _shearScale);
            // Moment y adds M times the scale to the moment base line, so on the downward-growing
            // canvas a positive moment plots below the base. Shear y comes from GetShearDiagramY.
            // Deflection y uses the same rule as the section labels.
            double yMoment = _momentBaseY + mHover * _momentScale;


            double yDeflection = _midYBeam + (-u * _defScale);

            // _shearSpanLine is optional and skipped when null. The markers and labels below are
            // used without checks, so they must already exist.
            if (_shearSpanLine != null)
            {
                _shearSpanLine.X1 = x;
                _shearSpanLine.X2 = x;
                _shearSpanLine.Y1 = _shearBaseY;
                _shearSpanLine.Y2 = yShear;
                _shearSpanLine.Visibility = Visibility.Visible;
                _shearSpanLine.Stroke = defaultShearBrush;
            }

            Canvas.SetLeft(_shearMarker, x - (_shearMarker.Width / 2));
            Canvas.SetTop(_shearMarker, yShear - (_shearMarker.Height / 2));
            _shearMarker.Visibility = Visibility.Visible;
            _shearMarker.Fill = defaultShearBrush;

            _shearLabel.Text = "V = " + Fmt(v) + " kN";
            _shearLabel.Foreground = defaultShearBrush;
            Canvas.SetLeft(_shearLabel, x + 4);
            // The shear label is placed 20 px above a point that lies above the base line, and 4
            // px below a point at or under it.
            Canvas.SetTop(_shearLabel, yShear < _shearBaseY ? yShear - 20 : yShear + 4);
            _shearLabel.Visibility = Visibility.Visible;

            Canvas.SetLeft(_momentMarker, x - (_momentMarker.Width / 2));
            Canvas.SetTop(_momentMarker, yMoment - (_momentMarker.Height / 2));
            _momentMarker.Visibility = Visibility.Visible;
            _momentMarker.Fill = defaultMomentBrush;

            _momentLabel.Text = "M = " + Fmt(mHover) + " kNm";
            _momentLabel.Foreground = defaultMomentBrush;
            Canvas.SetLeft(_momentLabel, x + 4);
            Canvas.SetTop(_momentLabel, yMoment - LoadGapFromBeam);
            _momentLabel.Visibility = Visibility.Visible;

            Canvas.SetLeft(_deflMarker, x - (_deflMarker.Width / 2));
            Canvas.SetTop(_deflMarker, yDeflection - (_deflMarker.Height / 2));
            _deflMarker.Visibility = Visibility.Visible;
            _deflMarker.Fill = defColorBrush;

            // The deflection label uses the letter v, while the top line shows the same millimetre
            // value as u.
            _deflLabel.Text = "v = " + Fmt(u_mm) + " mm";
            _deflLabel.Foreground = defColorBrush;
            Canvas.SetLeft(_deflLabel, x + 4);
            Canvas.SetTop(_deflLabel, yDeflection - LoadGapFromBeam);
            _deflLabel.Visibility = Visibility.Visible;

        }

        /// <summary>Döljer hover-indikatorer.</summary>
        public void HideHover()
        {
            // Clears the snap lock so the next hover starts unlocked, then collapses every hover
            // indicator. ShowSummary then replaces the top line, so results stay visible after the
            // cursor leaves.
            _isSnapped = false;
            _snappedXPhys = 0.0;
            _hoverLine.Visibility = Visibility.Collapsed;
            if (_shearSpanLine != null)
            {
                _shearSpanLine.Visibility = Visibility.Collapsed;
            }
            _shearMarker.Visibility = Visibility.Collapsed;
            _shearLabel.Visibility = Visibility.Collapsed;
            _momentMarker.Visibility = Visibility.Collapsed;
            _momentLabel.Visibility = Visibility.Collapsed;
            _deflMarker.Visibility = Visibility.Collapsed;
            _deflLabel.Visibility = Visibility.Collapsed;
            ShowSummary();
        }
        /// <summary>Visar max-värden utan hover (t.ex. efter kanalval).</summary>
        private void ShowSummary()
        {
            // Fills the top line with the largest absolute deflection, shear and moment of the
            // last result, or hides the line when there is no result. Each quantity uses its
            // envelope only when that mode is on and the arrays have at least two points of
            // matching length; otherwise it falls back to other sources.
            if (_lastResult == null)
            {
                HideTopInfoHost();
                return;
            }
            double maxU = 0;
            double maxVAbs = 0;
            double maxMAbs = 0;

            // With the deflection envelope, the maximum is the larger of the absolute min and max
            // values over every point, converted from metres to millimetres.
            if (_useDeflEnvelope && _envXw != null && _envWmin != null && _envWmax != null &&
                _envXw.Length > 1 && _envWmin.Length == _envXw.Length && _envWmax.Length == _envXw.Length)
            {
                double maxAbsW = 0.0;
                for (int i = 0; i < _envXw.Length; i++)
                {
                    double a = Math.Abs(_envWmin[i]);
                    double c = Math.Abs(_envWmax[i]);
                    if (a > maxAbsW) { maxAbsW = a; }
                    if (c > maxAbsW) { maxAbsW = c; }
                }
                maxU = maxAbsW * 1000.0;
            }
            else if (FemBeam.Solver.TimoshenkoBeamSolver.IsTimoshenkoResult(_lastResult))
            {
                // For a Timoshenko result the solver searches between the first and last node for
                // the largest deflection. Only its magnitude is kept, not its position. If the
                // search fails, maxU stays 0.
                if (FemBeam.Solver.TimoshenkoBeamSolver.TryFindMaxAbsDeflection(_lastResult, _lastResult.NodeX[0], _lastResult.NodeX[_lastResult.NodeX.Length - 1], out var xMaxDummy, out var wMaxM))
                {
                    maxU = Math.Abs(wMaxM) * 1000.0;
                }
            }
            else
            {
                // Otherwise deflection is evaluated at the positions BuildSampleXs returns with
                // false, and positions where EvaluateWMAtX fails are skipped.
                var xs = BuildSampleXs(_lastResult, false);
                for (int i = 0; i < xs.Count; i++)
                {
                    if (EvaluateWMAtX(_lastResult, xs[i], out var w, out var _))
                    {
                        double aw = Math.Abs(w);
                        if (aw * 1000.0 > maxU) { maxU = aw * 1000.0; }
                    }
                }
            }
            if (_useShearEnvelope && _envXv != null && _envVmin != null && _envVmax != null &&
                _envXv.Length > 1 && _envVmin.Length == _envXv.Length && _envVmax.Length == _envXv.Length)
            {
                for (int i = 0; i < _envXv.Length; i++)
                {
                    double a = Math.Abs(_envVmin[i]);
                    double b = Math.Abs(_envVmax[i]);
                    if (a > maxVAbs) { maxVAbs = a; }
                    if (b > maxVAbs) { maxVAbs = b; }
                }
            }
            else
            {
                // Without a shear envelope, each sample position is evaluated on both cut sides.
                // The value on either side of a jump therefore counts toward the maximum.
                var xs = BuildSampleXs(_lastResult, true);
                for (int i = 0; i < xs.Count; i++)
                {
                    double x = xs[i];
                    double vLeft = ShearEvaluator.EvaluateShearGlobal(_lastResult, x, 2, 0, CutSide.Left);
                    double vRight = ShearEvaluator.EvaluateShearGlobal(_lastResult, x, 2, 0, CutSide.Right);
                    double a = Math.Abs(vLeft);
                    double b = Math.Abs(vRight);
                    if (a > maxVAbs) { maxVAbs = a; }
                    if (b > maxVAbs) { maxVAbs = b; }
                }
            }
            if (_useMomentEnvelope && _envX != null && _envMmin != null && _envMmax != null &&
                _envX.Length > 1 && _envMmin.Length == _envX.Length && _envMmax.Length == _envX.Length)
            {
                for (int i = 0; i < _envX.Length; i++)
                {
                    double a = Math.Abs(_envMmin[i]);
                    double b = Math.Abs(_envMmax[i]);
                    if (a > maxMAbs) { maxMAbs = a; }
                    if (b > maxMAbs) { maxMAbs = b; }
                }
            }
            else if (_momentSampleMs != null && _momentSampleMs.Count > 0)
            {
                // The moment maximum is the largest absolute value among the stored polyline
                // samples, with no interpolation between them.
                for (int i = 0; i < _momentSampleMs.Count; i++)
                {
                    double a = Math.Abs(_momentSampleMs[i]);
                    if (a > maxMAbs) { maxMAbs = a; }
                }
            }
            else
            {
                var xs = BuildSampleXs(_lastResult, true);
                for (int i = 0; i < xs.Count; i++)
                {
                    double absM = Math.Abs(EvaluateMomentFromDiagram(xs[i]));
                    if (absM > maxMAbs) { maxMAbs = absM; }
                }
            }
            // The summary uses fixed colours, matching the non-envelope hover brushes for shear
            // and moment: steel blue, green and dark red. No envelope colouring applies.
            var infoHost = GetTopInfoHost();
            infoHost.Inlines.Clear();
            infoHost.Inlines.Add(new Run("MAX:   ") { Foreground = System.Windows.Media.Brushes.Black });
            infoHost.Inlines.Add(new Run("u = " + Fmt(maxU) + " mm   ") { Foreground = System.Windows.Media.Brushes.SteelBlue });
            infoHost.Inlines.Add(new Run("|V|max = " + Fmt(maxVAbs) + " kN   ") { Foreground = System.Windows.Media.Brushes.Green });
            infoHost.Inlines.Add(new Run("|M|max = " + Fmt(maxMAbs) + " kNm") { Foreground = System.Windows.Media.Brushes.DarkRed });
            ShowTopInfoHost(infoHost);
        }
        /// <summary>Byggformatterad textlista med nodförskjutningar för ritad resultatset.</summary>
        public string BuildNodeDisplacementsText(BeamResult result)
        {
            // Returns an empty string when the result, its node positions or its displacement
            // vector is missing. The vector is read as two entries per node, so it must hold at
            // least twice the node count.
            if (result == null || result.NodeX == null || result.D == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            var inv = CultureInfo.InvariantCulture;
            sb.AppendLine("Node displacements (v in mm, theta in rad):");
            int nodeCount = result.NodeX.Length;
            for (int node = 0; node < nodeCount; node++)
            {
                string label = MakeNodeLabel(node, result);
                string xLabel = FormatXLabel(result.NodeX[node], result.L1, result.L2, inv);
                // Entry 2n is the vertical displacement in metres, shown in millimetres, and entry
                // 2n+1 is the rotation in radians; for example, node 3 reads D[6] and D[7]. Both
                // use invariant scientific notation with three decimals and a three-digit
                // exponent, so 0.00123 m prints as 1.230E+000 mm.
                double vM = result.D[2 * node] * 1000.0;
                double theta = result.D[2 * node + 1];
                sb.Append("  ");
                sb.Append(label);
                sb.Append(" (x=");
                sb.Append(xLabel);
                sb.Append("):  v = ");
                sb.Append(vM.ToString("0.000E+000", inv));
                sb.Append(" mm, theta = ");
                sb.Append(theta.ToString("0.000E+000", inv));
                sb.AppendLine();
            }

            return sb.ToString();
        }

    }
    
}
