/*
 * Draws the loads of a solved beam onto a WPF canvas, and computes section grid positions,
 * deflection and bending moment along the beam. Physical X positions are mapped linearly onto the
 * canvas strip from `_marginX` to `_marginX + _usableWidth`, with the last entry of `NodeX` as the
 * total length. Point loads are bucketed by rounded position and stacked outward from the beam
 * axis. Distributed loads are merged per type, then packed into non-overlapping lanes above or
 * below the axis. Every drawn load collects its shapes and label into one list, which is
 * registered for vertical dragging under a key built from its type, position and value.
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

namespace FemBeam.Rendering
{
    public partial class BeamRenderer
    {
        /// <summary>
        /// Draws the loads in three passes: point loads, the end force `PEnd`, then distributed
        /// loads. It returns without drawing when `result` is null or the beam length is not above
        /// 1e-12.
        /// </summary>
        private void DrawLoads(BeamResult result)
        {
            // Measures text in a throwaway `TextBlock` with unbounded size, so the
            // distributed-load label can be centred before it is placed.
            Size MeasureText(string text, double fontSize)
            {
                var tb = new TextBlock { Text = text, FontSize = fontSize };
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                return tb.DesiredSize;
            }

            // Klic pro seskupeni sil podle kvantovane polohy
            long Key(double can) => (long)Math.Round(can * 1e6);

            if (result == null) return;

            // The total beam length is the last node X; an empty or missing `NodeX` gives 0, which
            // stops drawing below.
            double Ltot = (result.NodeX != null && result.NodeX.Length > 0)
                ? result.NodeX[result.NodeX.Length - 1]
                : 0.0;
            if (Ltot <= 1e-12) return;

            double midY = _midYBeam;
            double marginX = _marginX;
            double usableWidth = _usableWidth;

            // Maps a physical X to a canvas X; e.g. with Ltot = 10, marginX = 40 and usableWidth =
            // 500, x = 2.5 gives 40 + 0.25 × 500 = 165.
            double XCanvas(double xPhys)
            {
                double s = (Ltot > 0) ? xPhys / Ltot : 0.0;
                return marginX + s * usableWidth;
            }

            // === Bodova zatizeni ===
            if (result.PointLoads != null && result.PointLoads.Count > 0 &&
                result.NodeX != null && result.NodeX.Length > 1)
            {
                // Klic = kvantovana fyzicka poloha -> (xPhys, seznam sil)
                var mod = new Dictionary<long, (double xPhys, List<PointLoad> items)>();

                // There is one element fewer than there are nodes, so a valid `ElementIndex` lies
                // in 0..elemCount-1.
                int elemCount = result.NodeX.Length - 1;

                for (int i = 0; i < result.PointLoads.Count; i++)
                {
                    var pl = result.PointLoads[i];
                    if (pl == null) continue;

                    // A load with an element index out of range is dropped silently rather than
                    // throwing on `NodeX`.
                    if (pl.ElementIndex < 0 || pl.ElementIndex >= elemCount) continue;

                    double xLocal = pl.XLocal;
                    // The absolute position is the element's start node X plus the load's local
                    // offset within that element.
                    double xPhysLoad = result.NodeX[pl.ElementIndex] + xLocal;

                    // `Key` multiplies by 1e6 and rounds, so loads closer than about a micrometre
                    // share a bucket; e.g. 2.0 and 2.0000004 both give 2000000.
                    var key = Key(xPhysLoad);

                    if (!mod.TryGetValue(key, out var bucket))
                    {
                        mod[key] = (xPhysLoad, new List<PointLoad> { pl });
                    }
                    else
                    {
                        // The tuple holds a reference to the list, so adding to `bucket.items`
                        // changes the list stored in the dictionary.
                        bucket.items.Add(pl);

                        // Pozice skupiny = prumer fyzickych X jejich sil
                        double newMean = (bucket.xPhys * bucket.items.Count + xPhysLoad) / (bucket.items.Count + 1);
                        // The tuple is a value, so the updated position has to be written back
                        // into the dictionary.
                        mod[key] = (newMean, bucket.items);
                    }
                }

                // Vykreslit kazdou skupinu pod/nad sebou
                foreach (var cur in mod.Values.OrderBy(b => b.xPhys))
                {
                    double xPhys = cur.xPhys;
                    // Groups are visited in order of ascending physical X; the canvas X is worked
                    // out once per group.
                    double xCenter = XCanvas(xPhys);
                    // The largest magnitude gets stack index 0, nearest the beam, and smaller
                    // loads stack outward; ties are ordered by type text, with a null type treated
                    // as empty.
                    List<PointLoad> itemsHere = cur.items.OrderByDescending(p => Math.Abs(p.P)).ThenBy(p => p.Type ?? string.Empty).ToList();
                    for (int i = 0; i < itemsHere.Count; i++)
                    {
                        // stackIndex = i -> sily na stejnem miste se skladaji nad sebe
                        var pl = itemsHere[i];
                        if (pl != null)
                        {
                            // The tag is the base type plus the span number at this X, e.g. "Q2".
                            var tag = SpanTag(result, pl.Type, xPhys);
                            // The stack index is part of the key, so equal loads at the same spot
                            // still get distinct drag keys.
                            string key = MakeLoadObjectKey("analysis-point", pl.Type, xPhys, pl.P, i, tag);
                            DrawPointLoadArrow(
                                xCenter,
                                midY,
                                pl.P,
                                BaseTypeKey(pl.Type),
                                i,
                                tag,
                                key);
                        }
                    }
                }

            }

            // === Koncova sila PEnd na pravem konci prutu ===
            if (Math.Abs(result.PEnd) > 1e-9)
            {
                // `PEnd` is drawn at the right end of the beam, always as type G and at stack
                // index 0.
                double xEnd = Ltot;
                double xCanvasEnd = XCanvas(xEnd);

                // Typ koncove sily: G
                const string defaultEndType = "G";
                const int stackIndex = 0;
                string baseKey = BaseTypeKey(defaultEndType);
                string tag = SpanTag(result, defaultEndType, xEnd);
                string objectKey = MakeLoadObjectKey("analysis-end-point", defaultEndType, xEnd, result.PEnd, stackIndex, tag);

                DrawPointLoadArrow(
                    xCanvasEnd,
                    midY,
                    result.PEnd,
                    baseKey,
                    stackIndex,
                    tag,
                    objectKey);
            }


            // === Spojite zatizeni ===

            if (result.DistLoads != null && result.DistLoads.Count > 0 &&
                result.NodeX != null && result.NodeX.Length > 1)
            {
                // Each tuple holds start X, end X, start intensity, end intensity, trimmed type,
                // and the base type key used for colouring.
                var segs = new List<Tuple<double, double, double, double, string, string>>(); // xA, xB, q1, q2, type, typeKey

                int elementsCount = result.NodeX.Length - 1;

                // 1) Seznam segmentu ve fyzickych X
                for (int i = 0; i < result.DistLoads.Count; i++)
                {
                    var dl = result.DistLoads[i];
                    if (dl == null) continue;

                    int e = dl.ElementIndex;
                    if (e < 0 || e >= elementsCount) continue;

                    // The local start and end offsets are made absolute from the element's first
                    // node X.
                    double a = result.NodeX[e] + dl.XStart;
                    double b = result.NodeX[e] + dl.XEnd;
                    double q1 = dl.qStart;
                    double q2 = dl.qEnd;

                    // Preusporadani rozsahu od nejnizsi po nejvyssi X
                    if (b < a)
                    {
                        // The ends are swapped together with their intensities, so each q value
                        // stays with its own end.
                        double tmpX = b; b = a; a = tmpX;
                        double tmpq = q2; q2 = q1; q1 = tmpq;
                    }

                    // Preskocit segmenty nulove delky
                    if (b <= a + 1e-9) continue;

                    // A blank type falls back to "G", matching the default in `BaseTypeKey`.
                    string segType = string.IsNullOrWhiteSpace(dl.Type) ? "G" : dl.Type.Trim();
                    string segTypeKey = BaseTypeKey(segType);
                    segs.Add(Tuple.Create(a, b, q1, q2, segType, segTypeKey));
                }

                // Returning here ends `DrawLoads`; the distributed section is the last pass, so
                // nothing else is skipped.
                if (segs.Count == 0) return;

                // 2) Spojit navazujici segmenty stejneho typu se shodnou hodnotou q ve styku
                var merged = new List<Tuple<double, double, double, double, string, string>>();

                // Only segments of the same type are merged, so loads of different types stay
                // separate shapes even when they touch.
                foreach (var g in segs.GroupBy(s => s.Item5)) // podle typu
                {
                    // serazeno podle xA
                    var list = g.OrderBy(s => s.Item1).ToList();
                    if (list.Count == 0) continue;

                    double xA = list[0].Item1;
                    double xB = list[0].Item2;
                    double q1 = list[0].Item3;
                    double q2 = list[0].Item4;
                    string type = list[0].Item5;
                    string typeKey = list[0].Item6;

                    // The running segment is extended while the next one starts at its end and
                    // begins with the same q; e.g. [0,2] q 5→5 followed by [2,4] q 5→8 becomes
                    // [0,4] q 5→8.
                    for (int i = 1; i < list.Count; i++)
                    {
                        var s = list[i];

                        // Navaznost v X a shodne q ve styku
                        bool gapX = Math.Abs(s.Item1 - xB) < BP_TOL;
                        bool gapQ = Math.Abs(s.Item3 - q2) < BP_TOL;

                        // Any break in position or in q at the joint closes the running segment,
                        // and the current item starts a new one.
                        if (gapX && gapQ && string.Equals(s.Item5, type, System.StringComparison.OrdinalIgnoreCase))
                        {
                            // Prodlouzit aktualni usecku
                            xB = s.Item2;
                            // The merged shape keeps only the outer q values, drawn as a straight
                            // trapezoid from q1 to q2.
                            q2 = s.Item4;
                        }
                        else
                        {
                            // Uloz predchozi a start nove usecky
                            merged.Add(Tuple.Create(xA, xB, q1, q2, type, typeKey));

                            xA = s.Item1;
                            xB = s.Item2;
                            q1 = s.Item3;
                            q2 = s.Item4;
                            type = s.Item5;
                            typeKey = s.Item6;
                        }
                    }

                    // Ulozit posledni usecku skupiny
                    merged.Add(Tuple.Create(xA, xB, q1, q2, type, typeKey));
                }

                // Po spojeni nic nezbylo
                if (merged.Count == 0) return;

                // 3) Rozdelit segmenty do lane, aby se neprekryvaly
                const double gapPx = 2;              // minimalni vodorovna mezera mezi segmenty ve stejne linii
                // Assigned further down, before `HeightPxForSegment` is first called, because it
                // depends on `ShowSectionLabels`.
                double labelAllowancePx;
                // Turns the 2 px minimum gap into metres; e.g. Ltot = 10 and usableWidth = 500
                // give 2 × 10 / 500 = 0.04 m. A zero width falls back to 1e-9.
                double epsLanePhys = (_usableWidth > 0.0 && Ltot > 0.0)
                    ? (gapPx * Ltot / _usableWidth)
                    : 1e-9;

                // Greedy prirazeni do lane: segment jde do lane, ktera skoncila nejdrive (min-halda podle konce)
                Dictionary<int, int> AssignLanesMinHeap(List<Tuple<int, double, double>> items)
                {
                    // Seradit podle zacatku, pak podle konce
                    items.Sort((a, b) =>
                    {
                        // Greedy interval partitioning: the items are sorted by start, then by
                        // end, and each segment reuses the lane that finished earliest if that
                        // lane ends at least `epsLanePhys` before the segment starts.
                        int c = a.Item2.CompareTo(b.Item2);   // startX
                        return (c != 0) ? c : a.Item3.CompareTo(b.Item3); // endX
                    });

                    // Index segmentu -> lane
                    var lane = new Dictionary<int, int>();

                    // A binary min-heap of (lane end X, lane index) kept in a list; the root at
                    // index 0 is the lane that frees up first.
                    var heap = new List<(double end, int lane)>();

                    (double end, int lane) Peek() => heap[0];

                    // Appends the item, then sifts it up, swapping with its parent at (idx-1)/2
                    // while its end is smaller.
                    void Push((double end, int lane) item)
                    {
                        heap.Add(item);
                        int idx = heap.Count - 1;
                        while (idx > 0)
                        {
                            int parent = (idx - 1) / 2;
                            if (heap[idx].end >= heap[parent].end) break;
                            var tmp = heap[idx];
                            heap[idx] = heap[parent];
                            heap[parent] = tmp;
                            idx = parent;
                        }
                    }

                    (double end, int lane) Pop()
                    {
                        // Moves the last entry to the root, then sifts it down towards the smaller
                        // child; with a single entry the heap simply becomes empty.
                        var top = heap[0];
                        int last = heap.Count - 1;
                        heap[0] = heap[last];
                        heap.RemoveAt(last);
                        int idx = 0;
                        while (true)
                        {
                            int left = 2 * idx + 1;
                            int right = left + 1;
                            int smallest = idx;
                            if (left < heap.Count && heap[left].end < heap[smallest].end) smallest = left;
                            if (right < heap.Count && heap[right].end < heap[smallest].end) smallest = right;
                            if (smallest == idx) break;
                            var tmp = heap[idx];
                            heap[idx] = heap[smallest];
                            heap[smallest] = tmp;
                            idx = smallest;
                        }
                        return top;
                    }

                    int nextLane = 0;

                    foreach (var it in items)
                    {
                        int dim = it.Item1;
                        double startX = it.Item2;
                        double endX = it.Item3;

                        // Example with eps 0.04: A [0,4] gets lane 0; B [3,6] overlaps it and
                        // opens lane 1; C [5,8] finds lane 0 ending at 4 ≤ 4.96 and reuses it.
                        if (heap.Count > 0 && Peek().end <= startX - epsLanePhys)
                        {
                            var best = Pop();
                            lane[dim] = best.lane;
                            // Items are sorted by start, so endX is normally the larger value and
                            // the lane's new end becomes the segment's end.
                            Push((Math.Max(best.end, endX), best.lane));
                        }
                        else
                        {
                            int ln = nextLane++;
                            lane[dim] = ln;
                            Push((endX, ln));
                        }
                    }
                    // Maps the index of each segment in `merged` to its lane; lanes are numbered
                    // from 0 in order of first use.
                    return lane;
                }

                // Pixel height of a trapezoid, which is its taller end plus the 3 px minimum used
                // when drawing, plus room for the label.
                double HeightPxForSegment(double q1n, double q2n) =>
                    Math.Max(Math.Abs(q1n) * _loadScale + 3, Math.Abs(q2n) * _loadScale + 3) + labelAllowancePx;

                // Minimalni tolerance prekryvu
                epsLanePhys = Math.Max(1e-9, epsLanePhys);

                // Dve skupiny: nad osou a pod osou
                var upperSegs = new List<Tuple<int, double, double>>();
                var lowerSegs = new List<Tuple<int, double, double>>();

                for (int i = 0; i < merged.Count; i++)
                {
                    // The side is chosen by the sign of the mean intensity, and a zero mean goes
                    // above the axis. The same test is repeated later and must stay identical, or
                    // the lane lookups by index would miss.
                    bool isUpper = (0.5 * (merged[i].Item3 + merged[i].Item4)) >= 0;
                    double minX = Math.Min(merged[i].Item1, merged[i].Item2);
                    double maxX = Math.Max(merged[i].Item1, merged[i].Item2);

                    if (isUpper)
                    {
                        upperSegs.Add(Tuple.Create(i, minX, maxX));
                    }
                    else
                    {
                        lowerSegs.Add(Tuple.Create(i, minX, maxX));
                    }
                }

                // Priprava lane prirazeni
                var upperLaneByDim = AssignLanesMinHeap(upperSegs);
                // Upper and lower segments are packed independently, so lane numbers on each side
                // start at 0.
                var lowerLaneByDim = AssignLanesMinHeap(lowerSegs);

                // Rozestupy lane a odsazeni prvni lane od osy
                double spacingPx = DrawLoadsPiled ? GetPiledLaneSpacingPx() : GetPiledLaneSpacingPx() * 0.8;
                double firstLaneGap = DrawLoadsPiled ? GetFirstLoadLaneOffsetPx() : GetLoadBaseGapPx();
                // The extra offset grows with the load scale but is capped at 300 px, keeping all
                // lanes clear of point-load arrows near the beam.
                double baseGap = firstLaneGap + Math.Min(_loadScale * 200, 300);

                // Rezerva na popisek
                labelAllowancePx = ShowSectionLabels ? 18.0 : 0.0;

                // Maximalni vyska kazde lane
                int upMax = -1; foreach (var kv in upperLaneByDim) if (kv.Value > upMax) upMax = kv.Value;
                // The highest lane index is found per side; -1 means that side has no segments and
                // gets an empty height array.
                int dnMax = -1; foreach (var kv in lowerLaneByDim) if (kv.Value > dnMax) dnMax = kv.Value;

                double[] maxHUp = upMax >= 0 ? new double[upMax + 1] : Array.Empty<double>();
                double[] maxHDn = dnMax >= 0 ? new double[dnMax + 1] : Array.Empty<double>();

                for (int i = 0; i < merged.Count; i++)
                {
                    double q1 = merged[i].Item3, q2 = merged[i].Item4;
                    bool isUpper = (0.5 * (q1 + q2)) >= 0;
                    int lane;
                    // Each lane's height is the tallest segment assigned to it, so every segment
                    // in a lane clears the next lane out.
                    double h = HeightPxForSegment(q1, q2);

                    if (isUpper)
                    {
                        if (upperLaneByDim.TryGetValue(i, out lane) && maxHUp.Length > 0 && lane >= 0 && lane < maxHUp.Length)
                            if (h > maxHUp[lane]) maxHUp[lane] = h;
                    }
                    else
                    {
                        if (lowerLaneByDim.TryGetValue(i, out lane) && maxHDn.Length > 0 && lane >= 0 && lane < maxHDn.Length)
                            if (h > maxHDn[lane]) maxHDn[lane] = h;
                    }
                }

                // Kumulativni odsazeni lane
                double[] offsetUp = maxHUp.Length > 0 ? new double[maxHUp.Length] : Array.Empty<double>();
                double[] offsetDn = maxHDn.Length > 0 ? new double[maxHDn.Length] : Array.Empty<double>();

                // Offsets add up outward; e.g. baseGap 40, lane heights [30, 20] and spacing 8
                // give offsets [40, 78].
                double cur = baseGap;
                for (int k = 0; k < offsetUp.Length; k++) { offsetUp[k] = cur; cur += maxHUp[k] + spacingPx; }
                cur = baseGap;
                for (int k = 0; k < offsetDn.Length; k++) { offsetDn[k] = cur; cur += maxHDn[k] + spacingPx; }

                // Renderovat
                for (int i = 0; i < merged.Count; i++)
                {
                    double xA = merged[i].Item1;
                    double xB = merged[i].Item2;
                    double q1 = merged[i].Item3;
                    double q2 = merged[i].Item4;
                    string type = merged[i].Item5;
                    string presentation = merged[i].Item6;

                    double xCA = XCanvas(xA);
                    double xCB = XCanvas(xB);

                    bool isUpper = (0.5 * (q1 + q2)) >= 0;
                    int lane = 0;
                    if (isUpper)
                    {
                        // A failed lookup leaves `lane` at 0.
                        upperLaneByDim.TryGetValue(i, out lane);
                    }
                    else
                    {
                        lowerLaneByDim.TryGetValue(i, out lane);
                    }

                    if (lane < 0) lane = 0;

                    // A lane outside the offset table falls back to the first-lane gap instead of
                    // throwing.
                    double offsetPxLane = isUpper
                        ? ((offsetUp.Length > 0 && lane < offsetUp.Length) ? offsetUp[lane] : baseGap)
                        : ((offsetDn.Length > 0 && lane < offsetDn.Length) ? offsetDn[lane] : baseGap);


                    // Canvas Y grows downward, so the upper side lies at a smaller Y than the beam
                    // axis.
                    double baselineY = isUpper ? (_midYBeam - offsetPxLane) : (_midYBeam + offsetPxLane);
                    double dirBase = isUpper ? +1.0 : -1.0;

                    // Each end's tip follows the sign of its own q; a zero value points away from
                    // the axis on the segment's side.
                    double dir1 = (q1 > 0) ? +1.0 : (q1 < 0 ? -1.0 : dirBase);
                    double dir2 = (q2 > 0) ? +1.0 : (q2 < 0 ? -1.0 : dirBase);

                    // A positive q puts the tip above the baseline; the extra 3 px keeps tiny
                    // values visible.
                    double tip1Y = baselineY - dir1 * (Math.Abs(q1) * _loadScale + 3);
                    double tip2Y = baselineY - dir2 * (Math.Abs(q2) * _loadScale + 3);

                    // The colour comes from the base type key, so e.g. "Q1" and "Q2" share a
                    // colour.
                    var brush = LoadColor(presentation);

                    var loadObjectVisuals = new List<UIElement>();

                    // The polygon runs baseline A, baseline B, tip B, tip A, which traces a
                    // trapezoid with a linear change from q1 to q2.
                    var poly = new Polygon
                    {
                        Stroke = brush,
                        Fill = new SolidColorBrush(brush.Color) { Opacity = 0.30 },
                        StrokeThickness = 1
                    };
                    poly.Points.Add(new Point(xCA, baselineY));
                    poly.Points.Add(new Point(xCB, baselineY));
                    poly.Points.Add(new Point(xCB, tip2Y));
                    poly.Points.Add(new Point(xCA, tip1Y));
                    _canvas.Children.Add(poly);
                    loadObjectVisuals.Add(poly);

                    if (ShowSectionLabels)
                    {
                        // The vertical extent of the shape decides where the label goes: above its
                        // top for the upper side, below its bottom otherwise.
                        double topY = Math.Min(Math.Min(baselineY, tip1Y), tip2Y);
                        double botY = Math.Max(Math.Max(baselineY, tip1Y), tip2Y);

                        // The values are divided by 1000 for display in kN/m, with invariant
                        // culture so the decimal separator is fixed.
                        string vals = string.Format(CultureInfo.InvariantCulture,
                                                    "{0} {1}–{2} kN/m", type, Fmt(q1 / 1000.0), Fmt(q2 / 1000.0));

                        double labelSize = 11;
                        var labelBrush = brush;
                        var tb = new TextBlock
                        {
                            Text = vals,
                            FontSize = labelSize,
                            Foreground = labelBrush
                        };

                        var desiredSize = MeasureText(vals, labelSize);
                        double gap = GetLoadSymbolLabelGapPx();
                        // Centres the label horizontally over the segment, using the measured
                        // width.
                        double labelX = (xCA + xCB) / 2.0 - (desiredSize.Width / 2.0);
                        double labelY = isUpper
                            ? (topY - desiredSize.Height - gap)
                            : (botY + gap);

                        Canvas.SetLeft(tb, labelX);
                        Canvas.SetTop(tb, labelY);
                        _canvas.Children.Add(tb);
                        loadObjectVisuals.Add(tb);
                    }

                    // The key includes the merged index `i`, which keeps identical segments
                    // distinct.
                    string objectKey = MakeLoadObjectKey("analysis-dist", type, xA, xB, q1, q2, i, presentation);
                    // Every visual of this load is registered under one key, so they can be
                    // dragged as a unit.
                    AttachLoadObjectVerticalDrag(objectKey, presentation, loadObjectVisuals);
                }
            }
        }

        // Vykresleni bodove sily sipkou
        private void DrawPointLoadArrow(
    double xc,
    double beamMidY,
    double P,
    string type,
    int stackIndex,
    string labelTag,
    string dragKey = null
    )
        {
            // Draws a vertical arrow for a point load, offset from the beam by its stack index,
            // with an optional label; magnitudes below 1e-9 draw nothing.
            if (Math.Abs(P) < 1e-9)
                return;

            // A zero-or-positive P is drawn above the beam, and a negative P below it.
            double dir = P >= 0 ? +1.0 : -1.0;

            double baseUp = GetLoadBaseGapPx();
            // Each stack level pushes the arrow further from the beam by a fixed spacing.
            double headGap = baseUp + stackIndex * GetPointLoadStackSpacingPx();

            double baseline = dir > 0
                ? (beamMidY - headGap)
                : (beamMidY + headGap);

            // The arrow length grows with |P| through `_loadScale`, plus 6 px so that small loads
            // stay visible.
            double u = Math.Abs(P) * _loadScale + 6.0;
            // The shaft runs from the tip, away from the beam, to the baseline nearest the beam.
            double tip = baseline - dir * u;

            var brush = LoadColor(BaseTypeKey(type));

            var loadObjectVisuals = new List<UIElement>();

            // Drik sipky
            var line = new Line
            {
                X1 = xc,
                X2 = xc,
                Y1 = tip,
                Y2 = baseline,
                Stroke = brush,
                StrokeThickness = 2
            };
            _canvas.Children.Add(line);
            loadObjectVisuals.Add(line);

            // Hrot sipky
            var head = new Polygon { Fill = brush };
            // The head's point sits on the baseline and its wings lie 8 px toward the tip, so the
            // arrow points toward the beam.
            head.Points.Add(new Point(xc, baseline));
            head.Points.Add(new Point(xc - 5, baseline - 8 * dir));
            head.Points.Add(new Point(xc + 5, baseline - 8 * dir));
            _canvas.Children.Add(head);
            loadObjectVisuals.Add(head);

            // Popisek
            if (ShowSectionLabels)
            {
                // A blank tag falls back to the base type, so the label still names the load.
                string presentation = string.IsNullOrWhiteSpace(labelTag) ? BaseTypeKey(type) : labelTag;
                var tb = new TextBlock
                {
                    Text = string.Format(CultureInfo.InvariantCulture, "{0} {1} kN", presentation, Fmt(P / 1000.0)),
                    FontSize = 11,
                    Foreground = brush
                };

                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                double minY = Math.Min(baseline, tip);
                double maxY = Math.Max(baseline, tip);

                double textH = tb.DesiredSize.Height;
                // A height that is not usable falls back to `ElasticVerticalSupportHeightPx`,
                // keeping the label placement finite.
                if (double.IsNaN(textH) || double.IsInfinity(textH) || textH <= 0)
                    textH = ElasticVerticalSupportHeightPx;

                double labelGap = GetLoadSymbolLabelGapPx();
                // The label sits beyond the end of the arrow away from the beam: above it for
                // downward-pointing arrows, below it otherwise.
                if (dir > 0)
                    Canvas.SetTop(tb, minY - textH - labelGap);
                else
                    Canvas.SetTop(tb, maxY + labelGap);

                Canvas.SetLeft(tb, xc + 4);
                _canvas.Children.Add(tb);
                loadObjectVisuals.Add(tb);
            }

            // Without a key from the caller, one is built from the canvas X, so it depends on the
            // current layout.
            if (string.IsNullOrWhiteSpace(dragKey))
                dragKey = MakeLoadObjectKey("point", type, xc, P, stackIndex, labelTag);
            AttachLoadObjectVerticalDrag(dragKey, BaseTypeKey(type), loadObjectVisuals);
        }

        /// <summary>
        /// Reduces a load type to G, Q or S; it trims, upper-cases and strips trailing digits, e.g.
        /// "q2" → "Q". Blank or other types, such as "W1" or "12", become "G".
        /// </summary>
        private static string BaseTypeKey(string t)
        {
            if (string.IsNullOrWhiteSpace(t)) return "G";
            t = t.Trim().ToUpperInvariant();
            int i = t.Length - 1;
            while (i >= 0 && char.IsDigit(t[i])) i--;
            t = t.Substring(0, i + 1);
            return (t == "G" || t == "Q" || t == "S") ? t : "G";
        }

        // Urci index pole (1..n) podle fyzicke polohy X:
        // - pokud BeamResult obsahuje vlastnost Spans, podle kumulativnich delek poli
        // - jinak podle L1 (pole 1) a zbytku (pole 2)
        private static int SpanIndexFromX(BeamResult result, double xPhys)
        {
            // Returns a 1-based span number for X. A `Spans` property of type IEnumerable<double>
            // is found by reflection and its lengths are summed; otherwise `L1` splits the beam
            // into two spans. A null result gives 1.
            if (result == null) return 1;

            // Pokud mame Spans, pouzij kumulativni rozsahy
            try
            {
                var prop = result.GetType().GetProperty("Spans");
                if (prop != null)
                {
                    if (prop.GetValue(result, null) is System.Collections.Generic.IEnumerable<double> spans)
                    {
                        double acc = 0.0;
                        int idx = 1;
                        foreach (var s in spans)
                        {
                            acc += s;
                            // Example with spans [4, 6]: x = 5 is past 4 but within 10, so it
                            // returns 2; a point exactly on a boundary belongs to the lower span.
                            if (xPhys <= acc + 1e-9) return idx;
                            // A position past the sum of all spans is assigned to the last span;
                            // an empty sequence still gives 1.
                            idx++;
                        }
                        // Pokud pretecene, fallback na posledni span
                        return Math.Max(1, idx - 1);
                    }
                }
            }
            catch { /* fall back */ }

            // Prosty fallback: dva spany
            double l1 = result.L1;
            // Any exception during reflection is swallowed, and this two-span split is used
            // instead.
            if (xPhys <= l1 + 1e-9) return 1;
            return 2;
        }

        // Format: "<Type><Span>", napr. Q1, S2
        private static string SpanTag(BeamResult result, string type, double xPhys)
        {
            // Combines the base type and span number, e.g. type "q" at a position in span 2 gives
            // "Q2".
            return BaseTypeKey(type) + SpanIndexFromX(result, xPhys).ToString(CultureInfo.InvariantCulture);
        }

        // Vykresli konstantni spojite zatizeni (kN/m) na useku Start-End v zadane ‚lane‘.
        private void DrawSimpleUniformOverSpan(double xStartPhys, double xEndPhys, double q, double midY,
                                       string type, Func<double, double> XCanvas, int lane)
        {
            // Draws a constant distributed load as a rectangle in a lane, with an optional label;
            // a |q| below 1e-9 draws nothing. The canvas mapping comes in from the caller.
            if (Math.Abs(q) < 1e-9) return;

            // Prepocet na souradnice canvasu
            double xCA = XCanvas(xStartPhys);
            double xCB = XCanvas(xEndPhys);

            double dir = q >= 0 ? +1.0 : -1.0;
            // Piled mode takes the offset from the lane index; otherwise every lane shares the
            // base gap.
            double offsetPx = DrawLoadsPiled ? GetPiledOffsetPx(lane) : GetLoadBaseGapPx();
            double baseline = dir > 0 ? (midY - offsetPx) : (midY + offsetPx);
            // Same height rule as the trapezoids: |q| times the load scale plus 3 px.
            double scale = Math.Abs(q) * _loadScale + 3;

            double tip = baseline - dir * scale;

            var brush = LoadColor(BaseTypeKey(type));

            var soloVisuals = new List<UIElement>();

            // Obsah
            var poly = new Polygon
            {
                Stroke = brush,
                Fill = new SolidColorBrush(brush.Color) { Opacity = 0.15 },
                StrokeThickness = 1
            };
            poly.Points.Add(new Point(xCA, baseline));
            poly.Points.Add(new Point(xCB, baseline));
            poly.Points.Add(new Point(xCB, tip));
            poly.Points.Add(new Point(xCA, tip));
            _canvas.Children.Add(poly);
            soloVisuals.Add(poly);

            // Popisek s hodnotou zatizeni
            if (ShowSectionLabels)
            {
                // The label shows the type exactly as passed in, not reduced by `BaseTypeKey`,
                // with q divided by 1000 for kN/m.
                string qStr = type;
                var tb = new TextBlock
                {
                    Text = string.Format(CultureInfo.InvariantCulture, "{0} {1} kN/m", qStr, Fmt(q / 1000.0)),
                    FontSize = 10,
                    Foreground = brush
                };

                double baseTop = Math.Min(baseline, tip);
                double baseBot = Math.Max(baseline, tip);

                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double labelGap = GetLoadSymbolLabelGapPx();
                double textHInline = tb.DesiredSize.Height;
                // The same fallback height as for point-load labels, for cases where measuring
                // gives no usable height.
                if (double.IsNaN(textHInline) || double.IsInfinity(textHInline) || textHInline <= 0)
                    textHInline = ElasticVerticalSupportHeightPx;

                // Umisteni popisku nad/pod symbol
                Canvas.SetTop(tb, dir > 0 ? baseTop - textHInline - labelGap : baseBot + labelGap);
                Canvas.SetLeft(tb, (xCA + xCB) / 2 - MaxReactionVisualHeight);
                _canvas.Children.Add(tb);
                soloVisuals.Add(tb);
            }
            // The lane is part of the key, so the same load drawn in different lanes registers
            // separately.
            string objectKey = MakeLoadObjectKey("simple-dist", type, xStartPhys, xEndPhys, q, lane);
            AttachLoadObjectVerticalDrag(objectKey, BaseTypeKey(type), soloVisuals);
        }

        /// <summary>
        /// Draws dashed vertical lines at the section grid positions when `ShowSectionLines` is on,
        /// and stores the positions in `_snapSectionXs` for later use.
        /// </summary>
        private void DrawSectionLines(BeamResult res)
        {
            if (!ShowSectionLines)
                return;

            // As in `DrawLoads`, the length is the last node X, and a beam of zero length draws
            // nothing.
            double Ltot = (res.NodeX != null && res.NodeX.Length > 0)
                ? res.NodeX[res.NodeX.Length - 1]
                : 0.0;
            if (Ltot <= 0.0)
                return;

            // Sjednoceny krok pro vykresleni vertikalnich linii
            double stepM = SectionGridStepMeters;

            // Spolecna mrizka X souradnic
            List<double> xs = BuildFillXs(res, stepM);

            // Uloz do pole pro pozdejsi pouziti pri kresleni barev
            _snapSectionXs = xs;

            foreach (double xPhys in xs)
            {
                // Canvasove X
                double s = (Ltot > 0) ? (xPhys / Ltot) : 0.0;
                // The same linear mapping as `XCanvas` in `DrawLoads`, repeated inline.
                double xCanvas = _marginX + s * _usableWidth;

                // Each line runs from the top margin down to 15 px above the bottom of the usable
                // area.
                var line = new Line
                {
                    X1 = xCanvas,
                    X2 = xCanvas,
                    Y1 = _marginY,
                    Y2 = _marginY + _usableHeight - 15,
                    Stroke = new SolidColorBrush(Color.FromRgb(180, 200, 230)),
                    StrokeThickness = 0.7,
                    StrokeDashArray = new DoubleCollection { 2, 4 }
                };
                _canvas.Children.Add(line);
            }
        }

        // Spolecna mrizka X souradnic pro rezy a plneni barev
        private List<double> BuildFillXs(BeamResult res, double stepMeters)
        {
            // Builds a sorted list of section X positions from the beam ends, both support nodes
            // and a regular grid, with no two closer than `BP_TOL`.
            var xs = new List<double>();
            double Ltot = (res.NodeX != null && res.NodeX.Length > 0) ? res.NodeX[res.NodeX.Length - 1] : 0.0;
            if (Ltot <= 0) return xs;

            double[] NodeX = res.NodeX;

            // Pridani X bez duplicit (s toleranci)
            Action<double> add = x =>
                {
                    // Values are clamped into [0, Ltot] before the duplicate check, so grid
                    // overshoot collapses onto the end point.
                    if (x < 0) x = 0;
                    if (x > Ltot) x = Ltot;
                    // The duplicate check is a linear scan, so the cost grows with the square of
                    // the number of points.
                    for (int i = 0; i < xs.Count; i++)
                        if (Math.Abs(xs[i] - x) < BP_TOL) return;
                    xs.Add(x);
                };

            add(0.0);
            add(Ltot);
            // `Support1Node` and `Support2Node` are used as indices into `NodeX`; they must be
            // valid node indices.
            add(NodeX[res.Support1Node]);
            add(NodeX[res.Support2Node]);

            // Rastr podle kroku (SectionGridStep)
            if (stepMeters > 1e-9)
            {
                // The 1e-9 slack keeps the last grid point when the step divides the length; e.g.
                // Ltot 1 and step 0.25 give 0, 0.25, 0.5, 0.75, 1.
                for (double t = 0.0; t <= Ltot + 1e-9; t += stepMeters)
                    add(t);
            }

            // Setridime, aby segmenty byly po rade
            xs.Sort();
            // Sorting is needed because the supports and ends are added before the grid.
            return xs;
        }

        // Interpolace průhybu v rovine prutu podle Hermitovych polynomu
        private double EvaluateDeflection(double L, double v1, double th1, double v2, double th2, double x)
        {
            // Cubic Hermite interpolation of deflection from the end displacements and rotations;
            // L must be non-zero. At xi = 0 it returns v1, and at xi = 1 it returns v2.
            double xi = x / L;

            double N1 = 1 - 3 * xi * xi + 2 * xi * xi * xi;
            // The rotation shape functions are scaled by L, because the rotations are slopes with
            // respect to x, not xi.
            double N2 = L * (xi - 2 * xi * xi + xi * xi * xi);
            double N3 = 3 * xi * xi - 2 * xi * xi * xi;
            double N4 = L * (-xi * xi + xi * xi * xi);

            return N1 * v1 + N2 * th1 + N3 * v2 + N4 * th2;
        }

        // Ohybovy moment v bode x prvku z druhe derivace Hermitovych polynomu
        private double EvaluateMoment(double L, double E, double I,
                                      double v1, double th1, double v2, double th2, double x)
        {
            double xi = x / L;

            // These are the second derivatives of the shape functions used in
            // `EvaluateDeflection`, e.g. N1 = 1 - 3xi² + 2xi³ gives -6 + 12xi.
            double B1 = -6 + 12 * xi;
            double B2 = L * (-4 + 6 * xi);
            double B3 = 6 - 12 * xi;
            double B4 = L * (-2 + 6 * xi);

            double d2w_dxi2 = (B1 * v1 + B2 * th1 + B3 * v2 + B4 * th2) / (L * L);

            return E * I * d2w_dxi2;
        }

        // Vyhodnocení průhybu (w) a ohybového momentu (M) v bodě xPhys podél prutu (0..L)
        // Pouzivaji se uzly prvku a uzlove posuny res.D.
        private bool EvaluateWMAtX(BeamResult res, double xPhys, out double w, out double M)
        {
            // Finds the element containing X and returns its deflection and moment; it returns
            // false when data is missing or no element contains X. The outputs are set to 0 first,
            // so they are defined on every path.
            w = 0.0; M = 0.0;

            if (res == null || res.NodeX == null || res.D == null)
                return false;

            // Bez prvku nemame s cim dal pracovat
            if (res.Elements == null || res.Elements.Length == 0)
                return false;

            double[] NodeX = res.NodeX;
            var elements = res.Elements;

            // Najit prvek, ktery obsahuje xPhys
            for (int e = 0; e < elements.Length; e++)
            {
                var ef = elements[e];
                int n1 = ef.Node1;
                int n2 = ef.Node2;

                double xStart = NodeX[n1];
                double xEnd = NodeX[n2];

                // The bounds allow 1e-9 of slack; at a node shared by two elements, the first
                // element in the array is used.
                if (xPhys < xStart - 1e-9 || xPhys > xEnd + 1e-9)
                    continue;

                double L = ef.L;
                double xLocalPhys = xPhys - xStart;

                // Oriznuti na hranice prvku
                if (xLocalPhys < 0) xLocalPhys = 0;
                if (xLocalPhys > L)
                    xLocalPhys = L;

                // When the Timoshenko solver gives a deflection, that value is returned with M set
                // to 0, and the Hermite path is skipped.
                if (Solver.TimoshenkoBeamSolver.TryEvaluateDeflection(res, e, xLocalPhys, out w))
                {
                    M = 0;
                    return true;
                }

                // Uzlove posuny daneho prutu z pole D
                double v1 = res.D[GetDofIndex(n1, 0)];
                // The second argument of `GetDofIndex` selects the DOF: 0 for displacement, 1 for
                // rotation.
                double th1 = res.D[GetDofIndex(n1, 1)];
                double v2 = res.D[GetDofIndex(n2, 0)];
                double th2 = res.D[GetDofIndex(n2, 1)];

                w = EvaluateDeflection(L, v1, th1, v2, th2, xLocalPhys);
                // The moment uses the whole-beam `E` and `I` from the result.
                M = EvaluateMoment(L, res.E, res.I, v1, th1, v2, th2, xLocalPhys);

                return true;
            }

            // Reached when X lies outside every element, e.g. beyond the last node by more than
            // 1e-9.
            return false;
        }
    }
}
