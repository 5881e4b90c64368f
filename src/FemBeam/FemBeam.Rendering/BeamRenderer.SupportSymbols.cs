/*
 * Draws support symbols for a beam result onto the diagram canvas and reads optional spring
 * stiffnesses from the result object by reflection. It also holds helpers for load colours,
 * distributed-load lane packing and load spacing options. DrawSupportMarkers walks the per-node
 * support types when they line up with the node positions, and hands each support to
 * DrawSupportSymbol. DrawSupportSymbol draws a rigid pin or square, or red spring shapes when the
 * Kz or Kr it was given is finite and positive. Stiffnesses come from GetResultKzAtNode and
 * GetResultKrAtNode, which try candidate member names in order and fall back to 0, so a result
 * type without such members gets rigid symbols. Drawing relies on _lastXCanvas holding canvas x
 * positions indexed like the result's nodes, and on _canvas and _midYBeam being set beforehand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FemBeam.CoreModel;

namespace FemBeam.Rendering;

public partial class BeamRenderer
{
    /// <summary>
    /// Bounds are the caller's a and b, not 0 and 1: Clamp01(7, 0, 5) returns 5. The lower bound is
    /// checked first, so if a &gt; b a value below a returns a.
    /// </summary>
    private static double Clamp01(double v, double a, double b)
    {
        if (v < a) return a;
        if (v > b) return b;
        return v;
    }

    private void DrawSupportMarkers(BeamResult result)
    {
        double yBeamCenter = _midYBeam;

        // The per-node path runs only when NodeSupports matches NodeX in length; _lastXCanvas is
        // then indexed by the same i. Otherwise the fixed two-support layout below is used.
        if (result.NodeSupports != null &&
            result.NodeSupports.Length == result.NodeX.Length)
        {
            for (int i = 0; i < result.NodeSupports.Length; i++)
            {
                SupportType support = result.NodeSupports[i];
                if (support == SupportType.None)
                    continue;

                double x = _lastXCanvas[i];
                double kz = GetResultKzAtNode(result, i);
                double kr = GetResultKrAtNode(result, i);
                // The first and last nodes are exterior; DrawSupportSymbol never gives an interior
                // support a rotational spring.
                bool isInterior = i > 0 && i < result.NodeSupports.Length - 1;
                // A missing stiffness member reads as 0, so such a node is drawn as a rigid
                // support.
                bool isElastic = IsFinitePositive(kz) || IsFinitePositive(kr);

                DrawSupportSymbol(
                    x,
                    yBeamCenter,
                    support,
                    isInterior,
                    isElastic,
                    kz,
                    kr);
            }

            // Returning here keeps the fallback pins from being drawn over the per-node symbols.
            return;
        }

        // Fallback layout: a pin at each of Support1Node and Support2Node and a dot labelled "F"
        // at FreeNode. All three must be valid indices into _lastXCanvas.
        double xSup1 = _lastXCanvas[result.Support1Node];
        double xSup2 = _lastXCanvas[result.Support2Node];

        DrawPinnedSupport(xSup1, yBeamCenter);
        DrawPinnedSupport(xSup2, yBeamCenter);

        DrawNode(_lastXCanvas[result.FreeNode], yBeamCenter, "F");
    }

    /// <summary>
    /// Draws one support symbol in canvas coordinates and returns the extra
    /// vertical offset needed for downstream supports, loads and dimensions.
    /// </summary>
    private double DrawSupportSymbol(
        double x,
        double yBeam,
        SupportType type,
        bool isInterior,
        bool isElastic,
        double kz,
        double kr)
    {
        if (type == SupportType.None)
            return 0;

        bool hasElasticVertical = isElastic && IsFinitePositive(kz);
        // A rotational spring needs all of elastic, Fixed, an end node and a finite positive kr. A
        // Pinned support with only kr > 0 therefore draws as a plain pin.
        bool hasElasticRotation =
            isElastic &&
            type == SupportType.Fixed &&
            !isInterior &&
            IsFinitePositive(kr);

        // This branch draws the rigid symbol. Types other than Pinned and Fixed draw nothing here,
        // and it returns 0 extra offset.
        if (!isElastic || (!hasElasticVertical && !hasElasticRotation))
        {
            if (type == SupportType.Pinned)
                DrawPinnedSupport(x, yBeam);
            else if (type == SupportType.Fixed)
                DrawFixedSupport(x, yBeam);

            return 0;
        }

        double extraYOffset = 0;

        if (hasElasticVertical)
        {
            // The elastic vertical support draws its own pin below the spring and reports the
            // spring height as the offset.
            extraYOffset = DrawElasticVerticalSupport(x, yBeam);
        }
        else
        {
            // A Fixed end support that has only a rotational spring gets a pin here, not the
            // square, with the spring drawn over it.
            DrawPinnedSupport(x, yBeam);
        }

        if (hasElasticRotation)
        {
            // The side is chosen from x against the midline of the usable width, not from the node
            // index.
            DrawRotationalSpring(
                x,
                yBeam,
                IsLeftExteriorSupport(x));
        }

        return extraYOffset;
    }

    private void DrawPinnedSupport(double x, double yBeam)
    {
        DrawPinnedSupportAtApex(x, yBeam);
    }

    /// <summary>
    /// Triangle with its apex at yApex and its base LoadGapFromBeam below, 2 * LoadGapFromBeam
    /// wide.
    /// </summary>
    private void DrawPinnedSupportAtApex(double x, double yApex)
    {
        var pin = new Polygon
        {
            Fill = Brushes.Gray,
            Points = new PointCollection
            {
                new Point(x, yApex),
                new Point(x - LoadGapFromBeam, yApex + LoadGapFromBeam),
                new Point(x + LoadGapFromBeam, yApex + LoadGapFromBeam)
            }
        };

        _canvas.Children.Add(pin);
        Panel.SetZIndex(pin, 210);
    }

    /// <summary>
    /// 12 px square centred on x, with its top edge on the beam line, so it hangs below the beam.
    /// </summary>
    private void DrawFixedSupport(double x, double yBeam)
    {
        var sq = new Rectangle
        {
            Width = 12,
            Height = 12,
            Fill = Brushes.Gray
        };

        Canvas.SetLeft(sq, x - 6);
        Canvas.SetTop(sq, yBeam);
        _canvas.Children.Add(sq);
        Panel.SetZIndex(sq, 210);
    }

    private double DrawElasticVerticalSupport(double x, double yBeam)
    {
        double height = ElasticVerticalSupportHeightPx;
        double gapTop = 1.5;
        double gapBottom = 1.5;
        // Four turns, each made of two segments, give eight alternating points at -4 and +4 px.
        int zigZagCount = Math.Max(1, 4);
        double amplitude = 4.0;

        double yBeamSide = yBeam;
        double yStartZigZag = yBeam + gapTop;
        double yEndZigZag = yBeam + height - gapBottom;
        double yPinSide = yBeam + height;

        var points = new PointCollection();
        points.Add(new Point(x, yBeamSide));
        points.Add(new Point(x, yStartZigZag));

        int segmentCount = zigZagCount * 2;
        for (int i = 0; i < segmentCount; i++)
        {
            // t runs from 1/8 to 1, so the last zig-zag point sits at yEndZigZag, offset +4 px (i
            // = 7 is odd), before the line returns to x.
            double t = (i + 1.0) / segmentCount;
            double y = yStartZigZag + (yEndZigZag - yStartZigZag) * t;
            double offset = (i % 2 == 0) ? -amplitude : amplitude;
            points.Add(new Point(x + offset, y));
        }

        points.Add(new Point(x, yEndZigZag));
        points.Add(new Point(x, yPinSide));

        var zigZag = new Polyline
        {
            Points = points,
            Stroke = Brushes.Red,
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };

        _canvas.Children.Add(zigZag);
        Panel.SetZIndex(zigZag, 230);

        // The pin hangs from the spring's bottom end, so the whole symbol extends height +
        // LoadGapFromBeam below the beam. Only height is returned.
        DrawPinnedSupportAtApex(x, yPinSide);
        return height;
    }

    private void DrawRotationalSpring(double x, double yBeam, bool drawOnLeft)
    {
        // Keep the rotational spring centred on the vertical line through the fixed support.
        double direction = drawOnLeft ? -1.0 : 1.0;
        // With the offset at 0, centerX equals x and direction has no effect.
        double horizontalOffset = 0.0;

        double radius = ElasticRotationalSpringRadiusPx;
        double amplitude = 2.0;

        double centerX = x + direction * horizontalOffset;
        double centerY = yBeam + 1.0;

        double startAngle;
        double endAngle;

        // Leave a small red arc opening towards the beam. The zig-zag amplitude is kept
        // smaller than the radius so adjacent turns do not overlap at small spring sizes.
        if (drawOnLeft)
        {
            // Both arcs span 162 degrees. Canvas y points down, so 180 degrees is the left side.
            startAngle = 1.7278759594743864;    // 99.0 degrees
            endAngle = 4.5553093477052;   // 261.0 degrees
        }
        else
        {
            startAngle = -1.413716694115407; // -81.0 degrees
            endAngle = 1.413716694115407;    // 81.0 degrees
        }

        // 72 segments over eight half-waves of the sine (t·8π) give nine segments per half-wave.
        // The radius varies by ±2 px around ElasticRotationalSpringRadiusPx.
        const int segmentCount = 72;

        var points = new PointCollection();

        for (int i = 0; i <= segmentCount; i++)
        {
            double t = i / (double)segmentCount;
            double angle = startAngle + (endAngle - startAngle) * t;
            double spiralAmplitude = amplitude * Math.Sin(t * Math.PI * 8.0);
            double currentRadius = radius + spiralAmplitude;

            points.Add(new Point(
                centerX + currentRadius * Math.Cos(angle),
                centerY + currentRadius * Math.Sin(angle)));
        }

        var spring = new Polyline
        {
            Points = points,
            Stroke = Brushes.Red,
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };

        _canvas.Children.Add(spring);
        Panel.SetZIndex(spring, 235);
    }

    private bool IsLeftExteriorSupport(double x)
    {
        // A point exactly on the midline counts as left.
        return x <= _marginX + 0.5 * _usableWidth;
    }

    private static bool IsFinitePositive(double value)
    {
        // Values at or below 1e-9, negatives, NaN and infinities all count as no spring.
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 1e-9;
    }

    private double GetSupportReactionYOffsetForResultNode(BeamResult result, int nodeIndex)
    {
        bool isElasticVertical = IsFinitePositive(GetResultKzAtNode(result, nodeIndex));
        // This matches the height DrawElasticVerticalSupport returns, so reactions at a spring
        // node are shifted by the same amount. It reads only Kz; the support type is not checked.
        return isElasticVertical ? ElasticVerticalSupportHeightPx : 0.0;
    }

    // -------------------------
    // Spring reading (optional fields)
    // -------------------------

    private double GetResultKzAtNode(BeamResult result, int nodeIndex)
    {
        // The first listed member that yields a finite value at nodeIndex wins. Unit suffixes in
        // the names are not converted; the value is used as stored.
        return ReadOptionalDoubleArrayValue(
            result,
            nodeIndex,
            "Kz",
            "KzByNode",
            "Kz_kNpm",
            "KzSpringStiffnesses",
            "VerticalSpringStiffnesses",
            "VerticalSpringStiffnesses_kNpm",
            "VerticalSpringStiffnessByNode",
            "VerticalTranslationStiffnesses",
            "VerticalTranslationStiffnesses_kNpm");
    }

    private double GetResultKrAtNode(BeamResult result, int nodeIndex)
    {
        return ReadOptionalDoubleArrayValue(
            result,
            nodeIndex,
            "Kr",
            "KrByNode",
            "Kr_kNmPerRad",
            "KrSpringStiffnesses",
            "RotationalSpringStiffnesses",
            "RotationalSpringStiffnesses_kNmPerRad",
            "RotationalStiffnesses",
            "RotationalStiffnesses_kNmPerRad");
    }

    /// <summary>
    /// Reads the value at the given index from the first matching optional
    /// array member of the source object; returns 0 when none is found.
    /// </summary>
    private double ReadOptionalDoubleArrayValue(
        object source,
        int index,
        params string[] memberNames)
    {
        // Any invalid input yields 0, which callers treat as a rigid support.
        if (source == null || index < 0 || memberNames == null)
            return 0.0;

        // Non-public instance members are searched as well as public ones.
        const System.Reflection.BindingFlags flags =
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic;

        Type type = source.GetType();

        foreach (string memberName in memberNames)
        {
            if (string.IsNullOrWhiteSpace(memberName))
                continue;

            // An exception from reflection or from a getter only skips this name.
            try
            {
                // The property is tried before a field of the same name. If neither gives a usable
                // value, the next name is tried.
                var property = type.GetProperty(memberName, flags);
                if (property != null && property.CanRead)
                {
                    if (TryReadIndexedDouble(property.GetValue(source), index, out var value))
                        return value;
                }

                var field = type.GetField(memberName, flags);
                if (field != null)
                {
                    if (TryReadIndexedDouble(field.GetValue(source), index, out var value))
                        return value;
                }
            }
            catch
            {
                // Ignore optional/non-standard result fields.
            }
        }

        return 0.0;
    }

    private static bool TryReadIndexedDouble(object value, int index, out double result)
    {
        result = 0.0;

        if (value == null || index < 0)
            return false;

        // NaN or infinite entries return false, so the search moves on to the next member name.
        if (value is double[] doubles && index < doubles.Length)
        {
            result = doubles[index];
            return !double.IsNaN(result) && !double.IsInfinity(result);
        }

        if (value is float[] floats && index < floats.Length)
        {
            result = floats[index];
            return !double.IsNaN(result) && !double.IsInfinity(result);
        }

        if (value is int[] ints && index < ints.Length)
        {
            // Integers are always finite, so no check is needed.
            result = ints[index];
            return true;
        }

        // Covers List<double> and other generic double lists; arrays are caught above.
        if (value is IList<double> doubleList && index < doubleList.Count)
        {
            result = doubleList[index];
            return !double.IsNaN(result) && !double.IsInfinity(result);
        }

        // Any other non-generic list is converted item by item using the invariant culture. Null
        // items and unconvertible items return false instead of throwing.
        if (value is System.Collections.IList list && index < list.Count)
        {
            object item = list[index];
            if (item == null)
                return false;

            try
            {
                result = Convert.ToDouble(item, CultureInfo.InvariantCulture);
                return !double.IsNaN(result) && !double.IsInfinity(result);
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    private void DrawNode(double x, double y, string label)
    {
        // The dot has radius 4 and is centred on (x, y). The label starts 5 px to the right, with
        // its font size tied to LoadGapFromBeam.
        const double r = 4;

        var dot = new Ellipse
        {
            Width = 2 * r,
            Height = 2 * r,
            Fill = Brushes.Black
        };

        Canvas.SetLeft(dot, x - r);
        Canvas.SetTop(dot, y - r);
        _canvas.Children.Add(dot);

        var txt = new TextBlock
        {
            Text = label,
            FontSize = LoadGapFromBeam
        };

        Canvas.SetLeft(txt, x + 5);
        Canvas.SetTop(txt, y - 8);
        _canvas.Children.Add(txt);
    }

    private void DrawHingeCircle(double x, double yBeam)
    {
        // Z-index 220 puts the white-filled circle above the support shapes at 210.
        var circle = new Ellipse
        {
            Width = 10,
            Height = 10,
            Stroke = Brushes.Black,
            StrokeThickness = 1.5,
            Fill = Brushes.White
        };

        Canvas.SetLeft(circle, x - 5);
        Canvas.SetTop(circle, yBeam - 5);
        _canvas.Children.Add(circle);
        Panel.SetZIndex(circle, 220);
    }

    /// <summary>
    /// Only "G", "Q" and "S" get their own colours; any other code, including null, maps to gray.
    /// </summary>
    private SolidColorBrush LoadColor(string type) => type switch
    {
        "G" => Brushes.DarkGreen,
        "Q" => Brushes.RoyalBlue,
        "S" => Brushes.OrangeRed,
        _ => Brushes.Gray
    };

    private static Dictionary<SketchDistLoad, int> ComputeDistLoadLanes(
        IList<SketchDistLoad> loads, double eps = 1e-9)
    {
        // Each load is normalised to A ≤ B. Loads of length eps or less are dropped and get no
        // entry in the returned map. Sorting by start feeds the greedy packing below.
        var items = loads
            .Select(l => (L: l, A: Math.Min(l.X1, l.X2), B: Math.Max(l.X1, l.X2)))
            .Where(x => x.B > x.A + eps)
            .OrderBy(x => x.A)
            .ToList();

        var laneEnds = new List<double>();
        var lanes = new Dictionary<SketchDistLoad, int>();

        // Greedy packing puts each load in the lowest lane whose last end is not past its start.
        // For example, [0,4], [2,6] and [5,8] go to lanes 0, 1 and 0, leaving lane ends [8,6].
        foreach (var it in items)
        {
            int lane = 0;
            while (lane < laneEnds.Count && it.A < laneEnds[lane] - eps) lane++;

            if (lane == laneEnds.Count) laneEnds.Add(it.B);
            else laneEnds[lane] = Math.Max(laneEnds[lane], it.B);

            // If the same load appears twice, the later assignment overwrites the earlier one.
            lanes[it.L] = lane;
        }

        return lanes;
    }

    /// <summary>
    /// These getters pass the configured option, a second value and limits (0 to 500, or 0 to 100
    /// for the label gap) to SafeDiagramOption.
    /// </summary>
    private double GetLoadBaseGapPx()
    {
        return SafeDiagramOption(LoadSymbolBaseGapPx, LoadGapFromBeam, 0, 500);
    }

    private double GetFirstLoadLaneOffsetPx()
    {
        return SafeDiagramOption(FirstLaneOffsetPx, 15, 0, 500);
    }

    private double GetPiledLaneSpacingPx()
    {
        return SafeDiagramOption(PiledLaneSpacingPx, 1, 0, 500);
    }

    private double GetPointLoadStackSpacingPx()
    {
        return SafeDiagramOption(PointLoadStackSpacingPx, LoadStackSpacing, 0, 500);
    }

    private double GetLoadSymbolLabelGapPx()
    {
        return SafeDiagramOption(LoadSymbolLabelGapPx, 2, 0, 100);
    }

    private double GetPiledOffsetPx(int lane)
    {
        // Lane offsets grow linearly. If the getters return 15 and 1, lane 2 sits 15 + 2·1 = 17 px
        // out.
        return GetFirstLoadLaneOffsetPx() + lane * GetPiledLaneSpacingPx();
    }
}
