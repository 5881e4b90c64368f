/*
 * Draws a beam sketch and its analysis overlays on a WPF canvas. DrawSketchOnly clears every
 * canvas child except the hover and diagram markers, then draws the section grid, the beam line,
 * span annotations, supports with reactions and hinge shears, distributed loads in stacked lanes,
 * and point loads grouped by position. DrawAnalysisOverlays draws the result diagrams and records
 * every child it adds as the analysis layer. Both methods reset the shared margins, usable size
 * and beam height (_midYBeam), so canvas geometry always follows the latest call. _snapSectionXs,
 * set during sketching, is the first source LabelXs uses for label positions.
 */
using FemBeam.CoreModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FemBeam.Rendering
{
    public partial class BeamRenderer
    {
        /// <summary>
        /// Order matters here: the canvas is cleared and the load scale and grid are set before
        /// anything is drawn. When drawLoads is false, loads, reactions and hinge shears are all
        /// skipped, and span annotations switch to their unloaded layout.
        /// </summary>
        public void DrawSketchOnly(
    double Ltot,
    List<SketchSupport> supports,
    List<SketchPointLoad> pointLoads,
    List<SketchDistLoad> distLoads,
    List<SketchSpanAnnotation> spans,
    double globalScaleFactor,
    double loadScaleFactor,
    double reactionScaleFactor,
    bool drawLoads = true)
        {
            // Reduces a load type string to one of G, Q or S by the first letter before any '|'.
            // For example "q|Live" gives "Q" and "Snow" gives "S". Blank or unrecognised input
            // falls back to "G".
            string ExtractBaseType(string t)
            {
                if (string.IsNullOrWhiteSpace(t)) return "G";
                t = t.Trim();

                int cut = t.IndexOf('|');
                if (cut >= 0)
                    t = t.Substring(0, cut).Trim();

                t = t.ToUpperInvariant();
                if (t.StartsWith("Q")) return "Q";
                if (t.StartsWith("S")) return "S";
                if (t.StartsWith("G")) return "G";

                return "G";
            }

            // True only when the part before '|' is exactly G, Q or S, ignoring case. Such a type
            // has no label of its own.
            bool IsBaseOnly(string t)
            {
                if (string.IsNullOrWhiteSpace(t)) return true;
                t = t.Trim();

                int cut = t.IndexOf('|');
                if (cut >= 0)
                    t = t.Substring(0, cut).Trim();

                t = t.ToUpperInvariant();
                return t == "G" || t == "Q" || t == "S";
            }

            // Label precedence is the text after '|', then the whole string if it is not a bare
            // base type, then base type plus span number. For example "Q|Q3a" gives "Q3a" and
            // "Wind" gives "Wind". "Q|" with span 2 gives "Q2", because its tail is empty and "Q|"
            // counts as base-only.
            string ExtractLabelKeyOrFallback(string typeString, int spanIndex, string baseType)
            {
                if (!string.IsNullOrWhiteSpace(typeString))
                {
                    string s = typeString.Trim();

                    int cut = s.IndexOf('|');
                    if (cut >= 0 && cut + 1 < s.Length)
                    {
                        string tail = s.Substring(cut + 1).Trim();
                        if (!string.IsNullOrWhiteSpace(tail))
                            return tail;
                    }

                    if (!IsBaseOnly(s))
                        return s;
                }

                if (spanIndex <= 0)
                    spanIndex = 1;

                return baseType + spanIndex.ToString(CultureInfo.InvariantCulture);
            }

            // Skips drawing on a canvas that has not been laid out yet or on a zero-length beam,
            // which the x mapping would divide by. The canvas is left untouched in that case.
            if (_canvas.ActualWidth < 10 || _canvas.ActualHeight < 10 || Ltot <= 0)
                return;

            // Nulling the load lists here also keeps them out of the section grid built below.
            if (!drawLoads)
            {
                pointLoads = null;
                distLoads = null;
            }

            // Fixed margins leave room for support symbols and labels at the beam ends.
            _marginX = 60;
            _marginY = 30;

            _usableWidth = _canvas.ActualWidth - 2 * _marginX;
            _usableHeight = _canvas.ActualHeight - 2 * _marginY;

            // Floors the scale factors at 1e-9 so that zero or negative slider values cannot
            // collapse or flip the drawing.
            _globalScaleFactor = Math.Max(1e-9, globalScaleFactor);
            _reactionScaleFactor = Math.Max(1e-9, reactionScaleFactor);
            // The beam sits a fifth of the way down the usable height. For example, a 400 px
            // canvas gives usable height 340 and beam y = 30 + 68 = 98.
            _midYBeam = _marginY + _usableHeight * 0.2;

            // These overlay elements persist across redraws, so the clear below keeps them and
            // only the sketch is rebuilt.
            var overlayElements = new HashSet<UIElement>
    {
        _hoverLine,
        _hoverInfo,
        _deflMarker,
        _deflLabel,
        _shearMarker,
        _shearLabel,
        _momentMarker,
        _momentLabel,
    };

            // Iterates backwards so RemoveAt does not shift the indices still to be visited.
            for (int i = _canvas.Children.Count - 1; i >= 0; i--)
            {
                if (!overlayElements.Contains(_canvas.Children[i]))
                    _canvas.Children.RemoveAt(i);
            }

            BeginLoadObjectRenderPass();

            // Maps a beam coordinate in metres to a canvas x within the margins.
            Func<double, double> Xc = (x) => ToCanvasX(x, Ltot);

            if (drawLoads)
            {
                // Loads are converted from kN to N, so the peak is compared in N. Both end
                // ordinates of each distributed load count toward it.
                double maxLoadNm = 0.0;

                if (pointLoads != null)
                {
                    for (int i = 0; i < pointLoads.Count; i++)
                        maxLoadNm = Math.Max(maxLoadNm, Math.Abs(pointLoads[i].PkN * 1000.0));
                }

                if (distLoads != null)
                {
                    for (int i = 0; i < distLoads.Count; i++)
                    {
                        var q = distLoads[i];
                        if (q == null) continue;
                        maxLoadNm = Math.Max(maxLoadNm, Math.Abs(q.Q1_kNpm * 1000.0));
                        maxLoadNm = Math.Max(maxLoadNm, Math.Abs(q.Q2_kNpm * 1000.0));
                    }
                }

                // A non-positive slider value is treated as 1.
                double sliderLoadScale = loadScaleFactor > 0 ? loadScaleFactor : 1.0;
                double baseLoadScale = _loadScaleBase * sliderLoadScale;

                // Takes the smaller of the two scales, so the largest load never draws taller than
                // MaxLoadVisualHeight px. For example, with a 20 kN peak the scale is at most
                // MaxLoadVisualHeight / 20000 px per N. With no non-zero load, the slider-based
                // scale is used as is.
                _loadScale =
                    maxLoadNm > 1e-6
                        ? Math.Min(MaxLoadVisualHeight / maxLoadNm, baseLoadScale)
                        : baseLoadScale;
            }

            _sketchSpans = spans;
            _sketchSupports = supports;
            // The grid includes both beam ends, each support position and regular steps. Snapping
            // and section labels use it, so it must exist before anything snaps to it.
            _sketchGridXs = BuildSketchGridXs(Ltot, supports, pointLoads, distLoads, SectionGridStepMeters);
            if (!drawLoads)
            {
                _snapSectionXs = new List<double>(_sketchGridXs);

                if (ShowSectionLines)
                    DrawSketchSectionGrid(Ltot);
            }

            // The snap positions are a copy, so later changes to one list do not affect the grid
            // list.
            _snapSectionXs = new List<double>(_sketchGridXs);

            if (ShowSectionLines)
                DrawSketchSectionGrid(Ltot);

            // The beam is a single horizontal line across the full usable width at _midYBeam.
            var beam = new Line
            {
                X1 = _marginX,
                X2 = _marginX + _usableWidth,
                Y1 = _midYBeam,
                Y2 = _midYBeam,
                Stroke = Brushes.Black,
                StrokeThickness = 2
            };
            _canvas.Children.Add(beam);

            // Spans are annotated before supports, so support symbols are added to the canvas
            // after them.
            if (spans != null && spans.Count > 0)
                DrawSpanAnnotations(Ltot, spans, Xc, drawLoads);

            if (supports != null)
            {
                for (int i = 0; i < supports.Count; i++)
                {
                    var s = supports[i];
                    if (s == null) continue;

                    // A support outside the beam is clamped onto the nearest end rather than
                    // skipped.
                    double x = Math.Max(0, Math.Min(Ltot, s.X));
                    double cx = Xc(x);

                    if (s.HasHinge)
                        DrawHingeCircle(cx, _midYBeam);

                    // Returns the top of the drawn symbol, so the reaction arrow can start clear
                    // of it.
                    double supportTopY = DrawSupportSymbol(cx, _midYBeam, s.Type, s.IsInterior, s.IsElastic, s.Kz, s.Kr);

                    // Reactions below 1e-9 kN are treated as zero and get no arrow.
                    if (drawLoads && Math.Abs(s.RkN) > 1e-9)
                        DrawReactionArrowAt(cx, s.RkN, Brushes.Indigo, supportTopY);

                    // Hinge shear arrows are green to tell them apart from the indigo support
                    // reactions. They are only drawn at supports that carry a hinge.
                    if (drawLoads && s.HasHinge && s.HasHingeShear)
                    {
                        // With two hinge shear values, the max arrow is offset 16 px further than
                        // the min arrow so the two do not overlap.
                        if (s.HasHingeShear2)
                        {
                            if (Math.Abs(s.HingeVmin_kN) > 1e-9)
                                DrawReactionArrowAt(cx, s.HingeVmin_kN, System.Windows.Media.Brushes.DarkGreen, ElasticRotationalSpringRadiusPx);

                            if (Math.Abs(s.HingeVmax_kN) > 1e-9)
                                DrawReactionArrowAt(cx, s.HingeVmax_kN, System.Windows.Media.Brushes.DarkGreen, ElasticRotationalSpringRadiusPx + 16.0);
                        }
                        else
                        {
                            if (Math.Abs(s.HingeVkN) > 1e-9)
                                DrawReactionArrowAt(cx, s.HingeVkN, System.Windows.Media.Brushes.DarkGreen, ElasticRotationalSpringRadiusPx);
                        }
                    }
                }
            }

            if (drawLoads && distLoads != null && distLoads.Count > 0)
            {
                // The first pass sorts distributed loads by sign into an upper and a lower pile,
                // so lanes and offsets can be worked out per side before drawing.
                var upLoads = new List<(SketchDistLoad load, double x1, double x2)>();
                var downLoads = new List<(SketchDistLoad load, double x1, double x2)>();

                var distSigns = new Dictionary<SketchDistLoad, int>();

                for (int i = 0; i < distLoads.Count; i++)
                {
                    var q = distLoads[i];
                    if (q == null) continue;

                    double x1 = Math.Max(0, Math.Min(Ltot, q.X1));
                    double x2 = Math.Max(0, Math.Min(Ltot, q.X2));
                    if (x2 <= x1 + 1e-9) continue;

                    double q1N = q.Q1_kNpm * 1000.0;
                    double q2N = q.Q2_kNpm * 1000.0;

                    // Both ends non-negative gives +1, including an all-zero load. Both ends
                    // non-positive gives -1. Mixed signs give 0, and such loads are piled with the
                    // upward ones.
                    int distSign;
                    if (q1N >= 0 && q2N >= 0) distSign = +1;
                    else if (q1N <= 0 && q2N <= 0) distSign = -1;
                    else distSign = 0;

                    distSigns[q] = distSign;

                    double left = Math.Min(x1, x2);
                    double right = Math.Max(x1, x2);

                    if (distSign > 0)
                        upLoads.Add((q, left, right));
                    else if (distSign < 0)
                        downLoads.Add((q, left, right));
                    else
                        upLoads.Add((q, left, right));
                }

                // In piled mode each load gets its own lane index. Otherwise every load shares
                // lane 0 and sits at the same offset.
                var upLaneOf = DrawLoadsPiled ? BuildPileLaneMap(upLoads) : upLoads.ToDictionary(t => t.load, _ => 0);
                var downLaneOf = DrawLoadsPiled ? BuildPileLaneMap(downLoads) : downLoads.ToDictionary(t => t.load, _ => 0);

                LoadPileLayoutOptions distLayout = default;
                // In piled mode the first lane gets its own offset and lanes sit a full spacing
                // apart. Otherwise lanes sit at 0.8 of that spacing from the base gap. Extra space
                // for labels is added only when section labels are shown.
                distLayout.baseGapPx = DrawLoadsPiled ? GetFirstLoadLaneOffsetPx() : GetLoadBaseGapPx();
                distLayout.laneGapPx = DrawLoadsPiled ? GetPiledLaneSpacingPx() : (GetPiledLaneSpacingPx() * 0.8);
                distLayout.labelAllowancePx = ShowSectionLabels ? LoadGapFromBeam : 0.0;

                // Duplicate references are collapsed so each load object gets one offset entry.
                var upVisibleLoads = upLoads.Select(t => t.load).Distinct().ToList();
                var downVisibleLoads = downLoads.Select(t => t.load).Distinct().ToList();
                // Offsets are in pixels from the beam and are indexed by lane number in the
                // drawing loop below.
                var upOffsets = DrawLoadsPiled ? ComputeLocalLaneOffsetsPx(upVisibleLoads, upLaneOf, distLayout) : ComputeDistributedLoadOffsetsPx(upVisibleLoads, distLayout);
                var downOffsets = DrawLoadsPiled ? ComputeLocalLaneOffsetsPx(downVisibleLoads, downLaneOf, distLayout) : ComputeDistributedLoadOffsetsPx(downVisibleLoads, distLayout);

                // The second pass draws the loads. It repeats the first pass's clamp and skip
                // rules, so the same loads are drawn as were piled.
                for (int idx = 0; idx < distLoads.Count; idx++)
                {
                    var q = distLoads[idx];
                    if (q == null) continue;

                    double x1 = Math.Max(0, Math.Min(Ltot, q.X1));
                    double x2 = Math.Max(0, Math.Min(Ltot, q.X2));
                    // A load whose clamped end does not exceed its clamped start is skipped. This
                    // covers loads wholly outside the beam and loads with X2 not beyond X1.
                    if (x2 <= x1 + 1e-9) continue;

                    double xs = Xc(x1);
                    double xe = Xc(x2);

                    double q1N = q.Q1_kNpm * 1000.0;
                    double q2N = q.Q2_kNpm * 1000.0;

                    int distSign;
                    // Reuses the sign from the first pass and recomputes it with the same rule
                    // only if the load is missing.
                    if (!distSigns.TryGetValue(q, out distSign))
                    {
                        if (q1N >= 0 && q2N >= 0) distSign = +1;
                        else if (q1N <= 0 && q2N <= 0) distSign = -1;
                        else distSign = 0;
                    }

                    // Without piling, every load stays in lane 0.
                    int overlayIndex = 0;
                    if (DrawLoadsPiled)
                    {
                        if (distSign < 0) downLaneOf.TryGetValue(q, out overlayIndex);
                        else upLaneOf.TryGetValue(q, out overlayIndex);
                    }
                    if (overlayIndex < 0) overlayIndex = 0;

                    // Falls back to the base gap when the lane has no computed offset.
                    double gapPx = distLayout.baseGapPx;
                    if (distSign < 0)
                    {
                        if (downOffsets.Length != 0 && overlayIndex < downOffsets.Length) gapPx = downOffsets[overlayIndex];
                    }
                    else
                    {
                        if (upOffsets.Length != 0 && overlayIndex < upOffsets.Length) gapPx = upOffsets[overlayIndex];
                    }

                    // Upward and mixed loads stand above the beam, and downward loads hang below
                    // it. Canvas y grows downward.
                    double ySlot = (distSign < 0) ? (_midYBeam + gapPx) : (_midYBeam - gapPx);

                    // A positive load raises its ordinate above the slot line. For example, 5000 N
                    // at 0.004 px/N draws 20 px above ySlot.
                    double y1 = ySlot - q1N * _loadScale;
                    double y2 = ySlot - q2N * _loadScale;

                    // Ordinates closer than 3 px to the slot are pushed out to 3 px so tiny loads
                    // stay visible. For example, a 1 px offset upward becomes 3 px upward. An
                    // exactly zero ordinate stays on the line because Math.Sign(0) is 0.
                    if (Math.Abs(y1 - ySlot) < 3) y1 = ySlot + Math.Sign(y1 - ySlot) * 3;
                    if (Math.Abs(y2 - ySlot) < 3) y2 = ySlot + Math.Sign(y2 - ySlot) * 3;

                    string baseType = ExtractBaseType(q.Type);
                    SolidColorBrush c = LoadColor(baseType);

                    var visualElements = new List<UIElement>();

                    // Draws a trapezoid from the slot line to the two end ordinates. It is filled
                    // at 30% opacity of the load's colour so overlapping loads stay readable.
                    var poly = new Polygon
                    {
                        Stroke = c,
                        Fill = new SolidColorBrush(c.Color) { Opacity = 0.3 },
                        StrokeThickness = 1
                    };
                    poly.Points.Add(new Point(xs, ySlot));
                    poly.Points.Add(new Point(xe, ySlot));
                    poly.Points.Add(new Point(xe, y2));
                    poly.Points.Add(new Point(xs, y1));
                    _canvas.Children.Add(poly);

                    // Later loads in the list stack above earlier ones.
                    Panel.SetZIndex(poly, 100 + idx);

                    visualElements.Add(poly);

                    if (ShowSectionLabels)
                    {
                        // The label number comes from the span holding the load's midpoint.
                        int tickSpanIndex = DetermineSpanIndexFromX(0.5 * (x1 + x2));
                        string labelKey = ExtractLabelKeyOrFallback(q.Type, tickSpanIndex, baseType);

                        var t = new TextBlock
                        {
                            Text = string.Format(CultureInfo.InvariantCulture,
                                "{0} {1}–{2} kN/m",
                                labelKey,
                                Fmt(q.Q1_kNpm),
                                Fmt(q.Q2_kNpm)),
                            FontSize = 11,
                            Foreground = c
                        };
                        t.Measure(
                            new Size(double.PositiveInfinity, double.PositiveInfinity));
                        // The vertical extent of the trapezoid, used to place the label just
                        // outside it.
                        double highestY = Math.Min(Math.Min(ySlot, y1), y2);
                        double lowestY = Math.Max(Math.Max(ySlot, y1), y2);
                        double loadLabelGapPx = GetLoadSymbolLabelGapPx();

                        double textHeight = t.DesiredSize.Height;
                        // Measurement can yield a zero or invalid height, so a fixed height stands
                        // in to keep the label offset sane.
                        if (double.IsNaN(textHeight) || double.IsInfinity(textHeight) || textHeight <= 0)
                            textHeight = ElasticVerticalSupportHeightPx;

                        // The label goes below a downward load and above an upward or mixed one,
                        // in each case clear of the trapezoid.
                        Canvas.SetTop(
                            t,
                            (distSign < 0)
                                ? lowestY + loadLabelGapPx
                                : highestY - textHeight - loadLabelGapPx);
                        Canvas.SetLeft(t, (xs + xe) / 2 - t.DesiredSize.Width / 2);
                        _canvas.Children.Add(t);

                        Panel.SetZIndex(t, 101 + idx);

                        visualElements.Add(t);
                    }

                    // The key mixes type, position, ordinates, list index and base type. The
                    // polygon and its label are registered under it together, so dragging treats
                    // them as one object.
                    string loadKey = MakeLoadObjectKey("sketch-dist", q.Type, x1, x2, q1N, q2N, idx, baseType);
                    AttachLoadObjectVerticalDrag(loadKey, baseType, visualElements);
                }
            }

            if (drawLoads && pointLoads != null && pointLoads.Count > 0)
            {
                // Groups point loads by exact x and orders the groups left to right. Loads only
                // share a group when their positions are bit-identical doubles.
                var groups = from p in pointLoads
                             group p by p.X into g
                             orderby g.Key
                             select new { xPhys = g.Key, loads = g.ToList() };

                foreach (var grp in groups)
                {
                    double x = grp.xPhys;
                    double xs = Xc(x);

                    int tickSpanIndex = DetermineSpanIndexFromX(x);

                    // The index within a group goes to the arrow drawer and into the key. Two
                    // loads at the same x therefore get distinct positions and distinct keys.
                    for (int i = 0; i < grp.loads.Count; i++)
                    {
                        var pl = grp.loads[i];
                        if (pl == null) continue;

                        string ptBase = ExtractBaseType(pl.Type);
                        string ptLabelKey = ExtractLabelKeyOrFallback(pl.Type, tickSpanIndex, ptBase);

                        double PN = pl.PkN * 1000.0;
                        // The value is passed in N to match the distributed loads and _loadScale.
                        string loadKey = MakeLoadObjectKey("sketch-point", pl.Type, grp.xPhys, PN, i, ptLabelKey);
                        DrawPointLoadArrow(
                            xs, _midYBeam,
                            PN,
                            ptBase,
                            i,
                            ptLabelKey,
                            loadKey);
                    }
                }
            }

            // Raises the hover and diagram markers above all sketch content, whose z-indices stay
            // far lower (100+ and 230).
            Panel.SetZIndex(_hoverLine, 1000);
            Panel.SetZIndex(_hoverInfo, 1000);
            Panel.SetZIndex(_shearMarker, 1000);
            Panel.SetZIndex(_shearLabel, 1000);
            Panel.SetZIndex(_momentMarker, 1000);
            Panel.SetZIndex(_momentLabel, 1000);
            Panel.SetZIndex(_deflMarker, 1000);
            Panel.SetZIndex(_deflLabel, 1000);
        }

        /// <summary>
        /// Convenience overload without span annotations; it forwards a null span list, so none are
        /// drawn.
        /// </summary>
        public void DrawSketchOnly(
    double Ltot,
    List<SketchSupport> supports,
    List<SketchPointLoad> pointLoads,
    List<SketchDistLoad> distLoads,
    double globalScaleFactor,
    double loadScaleFactor,
    double reactionScaleFactor,
    bool drawLoads = true)
        {
            DrawSketchOnly(Ltot, supports, pointLoads, distLoads, null, globalScaleFactor, loadScaleFactor, reactionScaleFactor, drawLoads);
        }

        /// <summary>
        /// Draws span annotations in two layouts. Unloaded mode shows end ticks above the beam, the
        /// length text and the profile text. Loaded mode shows only the profile text, just under
        /// the beam, so load symbols have room.
        /// </summary>
        private void DrawSpanAnnotations(
    double Ltot,
    List<SketchSpanAnnotation> spans,
    Func<double, double> Xc,
    bool loadedMode)
        {
            if (spans == null || spans.Count == 0)
                return;

            // Text rows sit below the beam. In unloaded mode they sit lower to clear the support
            // symbols.
            double rowYText = loadedMode ? (_midYBeam + 18.0) : (_midYBeam + ElasticVerticalSupportHeightPx);
            double tickTopY = loadedMode ? (_midYBeam + 3.0) : (_midYBeam + 34.0);

            for (int i = 0; i < spans.Count; i++)
            {
                var sp = spans[i];
                if (sp == null) continue;

                double left = Math.Max(0, Math.Min(Ltot, sp.X1));
                double right = Math.Max(0, Math.Min(Ltot, sp.X2));
                // Swaps reversed ends so a span given right-to-left still draws.
                if (right < left)
                {
                    double t = left;
                    left = right;
                    right = t;
                }

                // Zero-length spans, including those clamped entirely to one end, are skipped.
                if (right <= left + 1e-9)
                    continue;

                double xl = Xc(left);
                double xr = Xc(right);
                double xc = 0.5 * (xl + xr);

                // Gray ticks mark the span ends, from 6 to 18 px above the beam.
                if (!loadedMode)
                {
                    var tickL = new Line
                    {
                        X1 = xl,
                        X2 = xl,
                        Y1 = _midYBeam - 6.0,
                        Y2 = _midYBeam - 18.0,
                        Stroke = Brushes.Gray,
                        StrokeThickness = 1.0
                    };

                    var tickR = new Line
                    {
                        X1 = xr,
                        X2 = xr,
                        Y1 = _midYBeam - 6.0,
                        Y2 = _midYBeam - 18.0,
                        Stroke = Brushes.Gray,
                        StrokeThickness = 1.0
                    };

                    _canvas.Children.Add(tickL);
                    _canvas.Children.Add(tickR);

                    Panel.SetZIndex(tickL, 230);
                    Panel.SetZIndex(tickR, 230);
                }

                // The near-opaque white background keeps the text readable over grid lines.
                // Turning off hit testing lets mouse input reach the elements underneath.
                if (!loadedMode && !string.IsNullOrWhiteSpace(sp.LengthText))
                {
                    var tValue = new TextBlock
                    {
                        Text = sp.LengthText,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.Black,
                        Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
                        Padding = new Thickness(2, 0, 2, 0),
                        IsHitTestVisible = false
                    };
                    tValue.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                    double lx = xc - tValue.DesiredSize.Width / 2.0;
                    double ly = rowYText;

                    Canvas.SetLeft(tValue, lx);
                    Canvas.SetTop(tValue, ly);
                    _canvas.Children.Add(tValue);
                    Panel.SetZIndex(tValue, 230);
                }

                // The profile text is centred on the span. Only its font, weight, colour and
                // padding differ between modes.
                if (!string.IsNullOrWhiteSpace(sp.ProfileText))
                {
                    var tProfile = new TextBlock
                    {
                        Text = sp.ProfileText,
                        FontSize = loadedMode ? 11 : 12,
                        FontWeight = loadedMode ? FontWeights.SemiBold : FontWeights.Bold,
                        Foreground = loadedMode ? Brushes.DimGray : Brushes.Black,
                        Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
                        Padding = loadedMode ? new Thickness(3, 0, 3, 0) : new Thickness(2, 0, 2, 0),
                        IsHitTestVisible = false
                    };
                    tProfile.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                    double lx2 = xc - tProfile.DesiredSize.Width / 2.0;
                    double ly2 = tickTopY;

                    Canvas.SetLeft(tProfile, lx2);
                    Canvas.SetTop(tProfile, ly2);
                    _canvas.Children.Add(tProfile);
                    Panel.SetZIndex(tProfile, 230);
                }
            }
        }

        /// <summary>
        /// Draws result diagrams over the current sketch. It records every child added during this
        /// call as the analysis layer, so the next call can clear them without touching the sketch.
        /// </summary>
        public void DrawAnalysisOverlays(
BeamResult result,
double defScaleFactor,
double shearScaleFactor,
double momentScaleFactor,
double globalScaleFactor)
{
    // A null result leaves the canvas and the previous overlays as they are.
    if (result == null) return;

    // Clears the previous overlays first, so even an early return below leaves no stale diagrams.
    ClearAnalysisLayer();

    // LASTINAM SKALĘ
    _defScaleFactor = Math.Max(1e-9, defScaleFactor);
    // Each scale is floored at 1e-9 so a zero slider cannot flatten or invert a diagram.
    _shearScaleFactor = Math.Max(1e-9, shearScaleFactor);
    _momentScaleFactor = Math.Max(1e-9, momentScaleFactor);
    _globalScaleFactor = Math.Max(1e-9, globalScaleFactor);

    double width = _canvas.ActualWidth;
    double height = _canvas.ActualHeight;
    // Too small a canvas is skipped, after the old layer has already been cleared.
    if (width < LoadGapFromBeam || height < LoadGapFromBeam) return;

    _marginX = 60;
    _marginY = 30;

    _usableWidth = width - 2 * _marginX;
    _usableHeight = height - 2 * _marginY;

    _midYBeam = _marginY + _usableHeight * 0.2;

    // Beam length is taken from the last node, and x is mapped from 0 to the full usable width.
    double Ltot = result.NodeX[result.NodeX.Length - 1];

    // Caches each node's canvas x for the diagram and hover code. For example, with Ltot 10 and
    // usable width 500, a node at x 4 maps to 60 + 200 = 260.
    _lastXCanvas = result.NodeX
        .Select(x => _marginX + (x / Ltot) * _usableWidth)
        .ToArray();

    // Everything appended to the canvas from here on belongs to the analysis layer.
    int startIndex = _canvas.Children.Count;

    if (ShowSectionLines)
        DrawSectionLines(result);

    DrawDeflectionDiagram(result);
    DrawShearDiagram(result);
    DrawMomentDiagram(result);
    DrawDesignRatioBand(result);
    DrawDeflectionSectionLabels(result);
    DrawSupportReactions(result);

    // Collects the children added by the diagram calls into _analysisLayer. This assumes those
    // calls only append and never insert.
    for (int i = startIndex; i < _canvas.Children.Count; i++)
        _analysisLayer.Add(_canvas.Children[i]);

    _lastResult = result;
    ShowSummary();
}

        /// <summary>
        /// Label positions are chosen in priority order: sketch snap positions, then the first
        /// non-empty envelope x array. Only if all are empty does it fall back to 21 evenly spaced
        /// points.
        /// </summary>
        private IEnumerable<double> LabelXs(double Ltot)
        {
            if (_snapSectionXs != null && _snapSectionXs.Count > 0)
                return _snapSectionXs;

            if (_envX != null && _envX.Length > 0) return _envX;
            if (_envXv != null && _envXv.Length > 0) return _envXv;
            if (_envXw != null && _envXw.Length > 0) return _envXw;

            // Twenty equal steps including both ends. For example, Ltot 10 gives 0, 0.5, … 10.
            return Enumerable.Range(0, 21).Select(i => Ltot * i / 20.0);
        }
        /// <summary>
        /// Two DOFs per node, stored node by node. For example, node 3 with local DOF 1 gives index
        /// 7.
        /// </summary>
        private int GetDofIndex(int nodeIndex, int localDof)
        {
            return nodeIndex * 2 + localDof;
        }

        /// <summary>
        /// Builds sorted, de-duplicated grid positions from the beam ends, the support positions
        /// and a regular step. For example, Ltot 2, step 0.5 and a support at 1.25 give 0, 0.5, 1,
        /// 1.25, 1.5, 2. Loads do not contribute positions.
        /// </summary>
        private List<double> BuildSketchGridXs(
            double Ltot,
            List<SketchSupport> supports,
            List<SketchPointLoad> pointLoads,
            List<SketchDistLoad> distLoads,
            double stepMeters)
        {
            var xs = new List<double>();

            xs.Add(0.0);
            xs.Add(Ltot);

            if (supports != null)
            {
                for (int i = 0; i < supports.Count; i++)
                {
                    if (supports[i] == null) continue;
                    xs.Add(Clamp01(supports[i].X, 0.0, Ltot));
                }
            }

            // A missing or non-positive step falls back to 0.5 m.
            double step = stepMeters > 1e-9 ? stepMeters : 0.5;

            // The 1e-9 tolerance keeps the end point when repeated addition drifts slightly past
            // Ltot. Near-duplicates of Ltot are removed below.
            for (double x = 0.0; x <= Ltot + 1e-9; x += step)
                xs.Add(x);

            // Sorting first lets duplicates be removed with one comparison to the last kept value.
            xs.Sort();

            var clean = new List<double>(xs.Count);
            for (int i = 0; i < xs.Count; i++)
            {
                double v = xs[i];
                if (v < 0) v = 0;
                if (v > Ltot) v = Ltot;

                // Values within 1e-7 m of the previous kept value are dropped. All values are
                // clamped to [0, Ltot] first, so out-of-range supports fold onto the ends.
                if (clean.Count == 0 || Math.Abs(v - clean[clean.Count - 1]) > 1e-7)
                    clean.Add(v);
            }

            return clean;
        }

        /// <summary>
        /// Draws a dashed vertical line over the full usable height at each grid position. An
        /// optional position label is anchored to the bottom margin.
        /// </summary>
        private void DrawSketchSectionGrid(double Ltot)
        {
            if (_sketchGridXs == null || _sketchGridXs.Count == 0)
                return;

            for (int i = 0; i < _sketchGridXs.Count; i++)
            {
                double x = _sketchGridXs[i];
                // Guards the division for a near-zero beam length by placing every line at the
                // left margin.
                double t = (Ltot > 1e-12) ? (x / Ltot) : 0.0;
                double cx = _marginX + t * _usableWidth;

                var l = new System.Windows.Shapes.Line
                {
                    X1 = cx,
                    X2 = cx,
                    Y1 = _marginY,
                    Y2 = _marginY + _usableHeight,
                    Stroke = new SolidColorBrush(Color.FromRgb(210, 225, 245)),
                    StrokeThickness = 0.7,
                    StrokeDashArray = new DoubleCollection { 2, 4 }
                };
                _canvas.Children.Add(l);

                if (ShowSectionLabels)
                {
                    var tb = new TextBlock
                    {
                        Text = FormatSectionGridLabel(x),
                        FontSize = LoadGapFromBeam,
                        Foreground = Brushes.DimGray
                    };

                    Canvas.SetLeft(tb, cx + 2);
                    // Bottom anchoring keeps labels at the foot of the plot whatever the beam
                    // height.
                    Canvas.SetBottom(tb, _marginY + 0.0);
                    _canvas.Children.Add(tb);
                }
            }
        }

        /// <summary>
        /// Appends the unit text only when unit labels are on. For example, 2.5 becomes "2.5"
        /// followed by SectionLabelUnitText.
        /// </summary>
        private string FormatSectionGridLabel(double x)
        {
            string num = FmtMetersForGrid(x);
            if (!ShowSectionLabelUnits)
                return num;

            return num + SectionLabelUnitText;
        }

        /// <summary>
        /// Rounds to one decimal and drops a trailing ".0". For example, 3.0 gives "3" and 1.26
        /// gives "1.3". The invariant culture always uses a dot separator.
        /// </summary>
        private string FmtMetersForGrid(double x)
        {
            x = Math.Round(x, 1);
            return x.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}
