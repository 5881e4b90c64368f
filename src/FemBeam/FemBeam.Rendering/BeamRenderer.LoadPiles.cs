using System;
using System.Collections.Generic;
using FemBeam.CoreModel;

namespace FemBeam.Rendering
{
    public partial class BeamRenderer
    {
        // Spans and supports of the last sketch: the span number of a load label is read from them.
        private List<SketchSpanAnnotation> _sketchSpans;
        private List<SketchSupport> _sketchSupports;

        private double ToCanvasX(double xPhys, double Ltot)
        {
            double s = (Ltot > 0.0) ? xPhys / Ltot : 0.0;
            return _marginX + s * _usableWidth;
        }

        /// <summary>Span number (1-based) at x: from the span annotations of the sketch, otherwise
        /// from the supports (each support, not a bare hinge, past the beam start and left of x begins a new span).</summary>
        private int DetermineSpanIndexFromX(double xPhys)
        {
            const double eps = 1e-9;
            if (_sketchSpans != null && _sketchSpans.Count > 0)
            {
                int last = 0;
                for (int i = 0; i < _sketchSpans.Count; i++)
                {
                    SketchSpanAnnotation sp = _sketchSpans[i];
                    if (sp == null) continue;
                    last = i + 1;
                    if (xPhys <= Math.Max(sp.X1, sp.X2) + eps)
                        return last;
                }
                return Math.Max(1, last);
            }

            int index = 1;
            if (_sketchSupports != null)
            {
                foreach (SketchSupport s in _sketchSupports)
                {
                    if (s != null && s.Type != SupportType.None && s.X > eps && s.X < xPhys - eps)
                        index++;
                }
            }
            return index;
        }

        /// <summary>Piled drawing: each distributed load gets the lowest lane where it overlaps no
        /// load already placed (loads sorted by start; touching loads may share a lane).</summary>
        private static Dictionary<SketchDistLoad, int> BuildPileLaneMap(List<(SketchDistLoad load, double x1, double x2)> loads)
        {
            const double eps = 1e-9;
            var lanes = new Dictionary<SketchDistLoad, int>();
            var laneEnds = new List<double>();
            var sorted = new List<(SketchDistLoad load, double x1, double x2)>(loads ?? new List<(SketchDistLoad load, double x1, double x2)>());
            sorted.Sort((a, b) =>
            {
                int c = Math.Min(a.x1, a.x2).CompareTo(Math.Min(b.x1, b.x2));
                return c != 0 ? c : Math.Max(a.x1, a.x2).CompareTo(Math.Max(b.x1, b.x2));
            });

            foreach (var item in sorted)
            {
                if (item.load == null || lanes.ContainsKey(item.load)) continue;
                double start = Math.Min(item.x1, item.x2);
                double end = Math.Max(item.x1, item.x2);

                int lane = 0;
                while (lane < laneEnds.Count && start < laneEnds[lane] - eps) lane++;
                if (lane == laneEnds.Count) laneEnds.Add(end);
                else laneEnds[lane] = Math.Max(laneEnds[lane], end);

                lanes[item.load] = lane;
            }
            return lanes;
        }

        /// <summary>Distance (px) of each lane from the beam axis: the first lane at the base gap,
        /// each next one above the tallest load of the lane below (plus its label room) and the lane gap.</summary>
        private double[] ComputeLocalLaneOffsetsPx(List<SketchDistLoad> loads, Dictionary<SketchDistLoad, int> laneOf, LoadPileLayoutOptions layout)
        {
            if (loads == null || laneOf == null) return Array.Empty<double>();

            int maxLane = -1;
            foreach (SketchDistLoad q in loads)
            {
                int lane;
                if (q != null && laneOf.TryGetValue(q, out lane)) maxLane = Math.Max(maxLane, lane);
            }
            if (maxLane < 0) return Array.Empty<double>();

            var heights = new double[maxLane + 1];
            foreach (SketchDistLoad q in loads)
            {
                int lane;
                if (q == null || !laneOf.TryGetValue(q, out lane) || lane < 0) continue;
                // The drawn height of a load is |q|·scale, at least 3 px (as DrawSketchOnly draws it).
                double h = Math.Max(Math.Max(Math.Abs(q.Q1_kNpm), Math.Abs(q.Q2_kNpm)) * 1000.0 * _loadScale, 3.0)
                    + layout.labelAllowancePx;
                heights[lane] = Math.Max(heights[lane], h);
            }

            var offsets = new double[maxLane + 1];
            double current = layout.baseGapPx;
            for (int k = 0; k <= maxLane; k++)
            {
                offsets[k] = current;
                current += heights[k] + layout.laneGapPx;
            }
            return offsets;
        }

        /// <summary>Unpiled drawing: all distributed loads lie in one lane at the base gap.</summary>
        private double[] ComputeDistributedLoadOffsetsPx(List<SketchDistLoad> loads, LoadPileLayoutOptions layout)
        {
            var oneLane = new Dictionary<SketchDistLoad, int>();
            if (loads != null)
            {
                foreach (SketchDistLoad q in loads)
                    if (q != null) oneLane[q] = 0;
            }
            return ComputeLocalLaneOffsetsPx(loads, oneLane, layout);
        }
    }
}
