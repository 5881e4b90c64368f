/*
 * Draws load symbols onto EditorCanvas for the floor-to-beam loads window: distributed-load
 * diagrams along the beam axis, point-load arrows grouped by position, and the point-load and
 * line-load objects of the editor. The two distributed-load methods share one pipeline. They
 * collect sample positions from segment ends plus evenly spaced interior cuts, then sort them and
 * merge near-duplicates. They sum G/Q/S intensities from EvalDistAt just left and right of each
 * sample, scale so the largest absolute total has a fixed length, then draw arrows joined by an
 * outline, with a text label. Every method only appends shapes through AddLine, DrawText,
 * DrawRoundMarker or EditorCanvas.Children.Add; none removes existing children.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>
        /// Draws the combined G+Q+S distributed load along world y=0, offset towards the given side
        /// (Left negates the offset). When drawText is true, a label gives the x extent and, for
        /// each type present, its value at the first and last samples.
        /// </summary>
        private void DrawDistributedLoadsForSide(List<FemBeam.FloorLoads.GlobalDistSeg> segs, Brush brush, FemBeam.FloorLoads.FloorSide side, bool drawText = true)
        {
            // A null or empty list draws nothing.
            if (segs == null || segs.Count == 0)
                return;

            // Extents start inverted so the first non-null segment sets them; if every segment is
            // null, xMax stays at MinValue and the extent check below returns.
            double xMin = double.MaxValue;
            double xMax = double.MinValue;

            for (int i = 0; i < segs.Count; i++)
            {
                if (segs[i] == null)
                    continue;

                xMin = Math.Min(xMin, Math.Min(segs[i].X0_m, segs[i].X1_m));
                xMax = Math.Max(xMax, Math.Max(segs[i].X0_m, segs[i].X1_m));
            }

            // A total extent no longer than the tolerance gives no diagram.
            if (xMax <= xMin + LineLoadSymbolZeroTolerance)
                return;

            // Sample positions are the overall extent ends, every segment's ends, and interior
            // cuts within each segment.
            var rawXs = new List<double>();
            rawXs.Add(xMin);
            rawXs.Add(xMax);

            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                if (s == null)
                    continue;

                double a = Math.Min(s.X0_m, s.X1_m);
                double b = Math.Max(s.X0_m, s.X1_m);
                // Segments of near-zero length add no sample positions, but they are still
                // evaluated at every sample below.
                if (b <= a + LineLoadSymbolZeroTolerance)
                    continue;

                rawXs.Add(a);
                rawXs.Add(b);

                double len = b - a;
                // One cut is added per full 0.35 of segment length, capped at 12, and the cuts are
                // evenly spaced. Example: len 1.0 gives floor(2.857)=2 cuts at a+len/3 and
                // a+2·len/3; len 5.0 gives 14, capped to 12, spaced len/13 apart.
                int extraCuts = (int)Math.Floor(len / 0.35);
                if (extraCuts > 12)
                    extraCuts = 12;

                for (int k = 1; k <= extraCuts; k++)
                {
                    double t = (double)k / (extraCuts + 1);
                    rawXs.Add(a + t * len);
                }
            }

            // Sorting puts coincident positions next to each other so the merge pass below can
            // drop them.
            rawXs = rawXs
                .OrderBy(x => x)
                .ToList();

            var xs = new List<double>();
            for (int i = 0; i < rawXs.Count; i++)
            {
                // A position is kept only if it is more than 1e-6 from the last kept one, so a run
                // of close positions collapses onto its first member.
                if (xs.Count == 0 || Math.Abs(rawXs[i] - xs[xs.Count - 1]) > 1e-6)
                    xs.Add(rawXs[i]);
            }

            // With fewer than two distinct samples there is nothing to connect, so nothing is
            // drawn.
            if (xs.Count < 2)
                return;

            // These flags decide which type labels appear; a type present with all-zero values
            // still gets a label.
            bool hasG = segs.Any(s => s != null && string.Equals((s.Type ?? "").Trim(), "G", StringComparison.OrdinalIgnoreCase));
            bool hasQ = segs.Any(s => s != null && string.Equals((s.Type ?? "").Trim(), "Q", StringComparison.OrdinalIgnoreCase));
            bool hasS = segs.Any(s => s != null && string.Equals((s.Type ?? "").Trim(), "S", StringComparison.OrdinalIgnoreCase));

            var gByX = new List<double>(xs.Count);
            var qByX = new List<double>(xs.Count);
            var sByX = new List<double>(xs.Count);
            var totalByX = new List<double>(xs.Count);

            double maxAbs = 0.0;

            for (int i = 0; i < xs.Count; i++)
            {
                double x = xs[i];

                // Intensity can jump at a segment boundary, so interior samples are evaluated just
                // left and right and later averaged. The first sample is nudged right and the last
                // nudged left, so end values come from inside the extent. The shift is at most
                // 1e-6 and at most a quarter of the nearest gap, so it never reaches a
                // neighbouring sample; gaps 0.2 and 0.3 give min(1e-6, 0.05)=1e-6.
                double sampleX = x;
                double sampleXRight = x;
                if (xs.Count > 1)
                {
                    if (i == 0)
                    {
                        double gap = xs[1] - xs[0];
                        double shift = Math.Min(1e-6, 0.25 * Math.Max(gap, 0.0));
                        sampleX = x + shift;
                        sampleXRight = sampleX;
                    }
                    else if (i == xs.Count - 1)
                    {
                        double gap = xs[i] - xs[i - 1];
                        double shift = Math.Min(1e-6, 0.25 * Math.Max(gap, 0.0));
                        sampleX = x - shift;
                        sampleXRight = sampleX;
                    }
                    else
                    {
                        double gapPrev = xs[i] - xs[i - 1];
                        double gapNext = xs[i + 1] - xs[i];

                        double shift = Math.Min(
                            1e-6,
                            0.25 * Math.Max(0.0, Math.Min(gapPrev, gapNext)));

                        sampleX = x - shift;
                        sampleXRight = x + shift;
                    }
                }

                double gk = 0.0;
                double qk = 0.0;
                double sk = 0.0;

                double gk2 = 0.0;
                double qk2 = 0.0;
                double sk2 = 0.0;

                // Type is trimmed and compared case-insensitively; a null Type becomes "" and,
                // like any type other than G, Q or S, adds nothing to the sums.
                for (int si = 0; si < segs.Count; si++)
                {
                    var s = segs[si];
                    if (s == null)
                        continue;

                    string t = (s.Type ?? "").Trim();
                    double v1 = EvalDistAt(s, sampleX);
                    double v2 = EvalDistAt(s, sampleXRight);

                    if (string.Equals(t, "G", StringComparison.OrdinalIgnoreCase))
                    {
                        gk += v1;
                        gk2 += v2;
                    }
                    else if (string.Equals(t, "Q", StringComparison.OrdinalIgnoreCase))
                    {
                        qk += v1;
                        qk2 += v2;
                    }
                    else if (string.Equals(t, "S", StringComparison.OrdinalIgnoreCase))
                    {
                        sk += v1;
                        sk2 += v2;
                    }
                }

                double gAvg;
                double qAvg;
                double sAvg;

                // Interior samples average both sides, so a jump from 2 to 5 at a boundary plots
                // as 3.5; the end samples use their single inside value.
                if (i > 0 && i < xs.Count - 1)
                {
                    gAvg = 0.5 * (gk + gk2);
                    qAvg = 0.5 * (qk + qk2);
                    sAvg = 0.5 * (sk + sk2);
                }
                else
                {
                    gAvg = gk;
                    qAvg = qk;
                    sAvg = sk;
                }

                gByX.Add(gAvg);
                qByX.Add(qAvg);
                sByX.Add(sAvg);

                // The total sets the arrow length, and the largest absolute total becomes the
                // scaling reference.
                double total = gAvg + qAvg + sAvg;
                totalByX.Add(total);
                maxAbs = Math.Max(maxAbs, Math.Abs(total));
            }

            // If every sampled total is (near) zero, no arrows are drawn.
            if (maxAbs <= LineLoadSymbolZeroTolerance)
                return;

            double sign = (side == FemBeam.FloorLoads.FloorSide.Left) ? -1.0 : 1.0;
            // The screen offset is total·scale·ScaleY, so the largest |total| gets 0.75·ScaleY.
            // Example: maxAbs 10 and total 5 give 0.375·ScaleY.
            double lenPx = 0.75;
            double scale = lenPx / maxAbs;

            Point? prevArrow = null;

            for (int i = 0; i < xs.Count; i++)
            {
                double x = xs[i];
                double total = totalByX[i];

                // Each arrow runs from the axis point to a point offset vertically by the scaled
                // total.
                Point pBase = WorldToScreen(new Point(x, 0.0));
                Point pArrow = new Point(pBase.X, pBase.Y + sign * (total * scale * ScaleY));

                AddLine(pBase, pArrow, brush, 1.4);

                // sy is the sign from arrow end to base, so the barbs at the base lean towards the
                // arrow end and the head points at the axis. A zero total gives sy 0, which is
                // replaced by 1 so the barbs still have a direction.
                double sy = Math.Sign(pBase.Y - pArrow.Y);
                if (Math.Abs(sy) < LineLoadSymbolZeroTolerance)
                    sy = 1.0;

                Point a1 = new Point(pBase.X - 3.0, pBase.Y - 5.0 * sy);
                Point a2 = new Point(pBase.X + 3.0, pBase.Y - 5.0 * sy);
                AddLine(pBase, a1, brush, 1.4);
                AddLine(pBase, a2, brush, 1.4);

                // Joining consecutive arrow ends draws the outline of the load diagram.
                if (prevArrow.HasValue)
                    AddLine(prevArrow.Value, pArrow, brush, 1.4);

                prevArrow = pArrow;
            }

            if (!drawText)
                return;

            // The label sits by the arrow at the extent midpoint. That arrow's length sums every
            // non-null segment whatever its Type.
            double xTextAnchor = 0.5 * (xMin + xMax);

            double totalAnchor = 0.0;

            for (int si = 0; si < segs.Count; si++)
            {
                if (segs[si] != null)
                    totalAnchor += EvalDistAt(segs[si], xTextAnchor);
            }

            Point pMidBase = WorldToScreen(new Point(xTextAnchor, 0.0));
            Point pMidArrow = new Point(pMidBase.X, pMidBase.Y + sign * (totalAnchor * scale * ScaleY));

            // The start and end values come from the first and last samples, which were evaluated
            // just inside the extent.
            double gStart = gByX.Count > 0 ? gByX[0] : 0.0;
            double gEnd = gByX.Count > 0 ? gByX[gByX.Count - 1] : 0.0;
            double qStart = qByX.Count > 0 ? qByX[0] : 0.0;
            double qEnd = qByX.Count > 0 ? qByX[qByX.Count - 1] : 0.0;
            double sStart = sByX.Count > 0 ? sByX[0] : 0.0;
            double sEnd = sByX.Count > 0 ? sByX[sByX.Count - 1] : 0.0;

            var txtParts = new List<string>();
            txtParts.Add(string.Format(CultureInfo.InvariantCulture, "x={0:0.###}→{1:0.###}", xMin, xMax));

            if (hasG)
            {
                // Only the first and last samples are compared. Equal within 1e-6 gives an
                // uppercase single value; otherwise a lowercase start→end pair is shown.
                if (Math.Abs(gEnd - gStart) <= 1e-6)
                    txtParts.Add(string.Format(CultureInfo.InvariantCulture, "G={0:0.##}", gEnd));
                else
                    txtParts.Add(string.Format(CultureInfo.InvariantCulture, "g={0:0.##}→{1:0.##}", gStart, gEnd));
            }

            if (hasQ)
            {
                if (Math.Abs(qEnd - qStart) <= 1e-6)
                    txtParts.Add(string.Format(CultureInfo.InvariantCulture, "Q={0:0.##}", qEnd));
                else
                    txtParts.Add(string.Format(CultureInfo.InvariantCulture, "q={0:0.##}→{1:0.##}", qStart, qEnd));
            }

            if (hasS)
            {
                if (Math.Abs(sEnd - sStart) <= 1e-6)
                    txtParts.Add(string.Format(CultureInfo.InvariantCulture, "S={0:0.##}", sEnd));
                else
                    txtParts.Add(string.Format(CultureInfo.InvariantCulture, "s={0:0.##}→{1:0.##}", sStart, sEnd));
            }

            // Parts are separated by two spaces, and the label is placed 6 right of and 16 above
            // the midpoint arrow end.
            DrawText(string.Join("  ", txtParts), new Point(pMidArrow.X + 6, pMidArrow.Y - 16.0), brush);
        }

        /// <summary>
        /// Draws one fixed-length arrow per distinct x position; the length is
        /// LineLoadSymbolSpacingPx whatever the magnitude. With drawText, each arrow gets a label
        /// with the G, Q and S sums at that position.
        /// </summary>
        private void DrawPointLoadsForSide(List<FemBeam.FloorLoads.GlobalPointLoad> pts, Brush brush, FemBeam.FloorLoads.FloorSide side, bool drawText = true)
        {
            if (pts == null || pts.Count == 0)
                return;

            double ySym = (side == FemBeam.FloorLoads.FloorSide.Left) ? -1.0 : 1.0;

            var groups = pts
                .Where(p => p != null)
                .GroupBy(p => Math.Round(Clamp(p.X_m, 0.0, _Ltot), 6))
                .OrderBy(g => g.Key);

            foreach (var g in groups)
            {
                double x = g.Key;

                double p_g = 0.0;
                double p_q = 0.0;
                double p_s = 0.0;

                // Types other than G, Q and S add to no sum, but their group still gets an arrow.
                foreach (var pt in g)
                {
                    string t = (pt.Type ?? "").Trim();
                    if (string.Equals(t, "G", StringComparison.OrdinalIgnoreCase))
                        p_g += pt.P_kN;
                    else if (string.Equals(t, "Q", StringComparison.OrdinalIgnoreCase))
                        p_q += pt.P_kN;
                    else if (string.Equals(t, "S", StringComparison.OrdinalIgnoreCase))
                        p_s += pt.P_kN;
                }

                Point pBase = WorldToScreen(new Point(x, 0.0));
                // The tip lies on the side's direction and the base on the axis; the line is drawn
                // tip to base.
                Point pTip = new Point(pBase.X, pBase.Y + ySym * LineLoadSymbolSpacingPx);

                AddLine(pTip, pBase, brush, 2.2);

                // As in the distributed case, the barbs lean towards the tip so the head sits on
                // the axis; sx is 0 only when the spacing is 0.
                double sx = Math.Sign(pBase.Y - pTip.Y);
                if (Math.Abs(sx) < LineLoadSymbolZeroTolerance)
                    sx = 1.0;

                AddLine(pBase, new Point(pBase.X - 6.0, pBase.Y - 6.0 * sx), brush, 2.2);
                AddLine(pBase, new Point(pBase.X + 6.0, pBase.Y - 6.0 * sx), brush, 2.2);

                if (drawText)
                {
                    // All three sums are printed even when zero.
                    DrawText(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "x={0:0.###}  G={1:0.##}  Q={2:0.##}  S={3:0.##}",
                            x,
                            p_g,
                            p_q,
                            p_s),
                        new Point(pTip.X + 6, pTip.Y - 10.0),
                        brush);
                }
            }
        }

        /// <summary>
        /// Uses the same sampling and left/right averaging as DrawDistributedLoadsForSide. Its
        /// direction comes from GetEquivalentScreenSign instead of a side, and it always draws a
        /// label. The label gives each present type's minimum and maximum over all samples, with no
        /// x extent.
        /// </summary>
        private void DrawDistributedLoads(List<FemBeam.FloorLoads.GlobalDistSeg> segs, Brush brush)
        {
            if (segs == null || segs.Count == 0)
                return;

            double xMin = double.MaxValue;
            double xMax = double.MinValue;

            for (int i = 0; i < segs.Count; i++)
            {
                if (segs[i] == null)
                    continue;

                xMin = Math.Min(xMin, Math.Min(segs[i].X0_m, segs[i].X1_m));
                xMax = Math.Max(xMax, Math.Max(segs[i].X0_m, segs[i].X1_m));
            }

            if (xMax <= xMin + LineLoadSymbolZeroTolerance)
                return;

            var rawXs = new List<double>();
            rawXs.Add(xMin);
            rawXs.Add(xMax);

            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                if (s == null)
                    continue;

                double a = Math.Min(s.X0_m, s.X1_m);
                double b = Math.Max(s.X0_m, s.X1_m);
                if (b <= a + LineLoadSymbolZeroTolerance)
                    continue;

                rawXs.Add(a);
                rawXs.Add(b);

                double len = b - a;
                int extraCuts = (int)Math.Floor(len / 0.35);
                if (extraCuts > 12) extraCuts = 12;

                for (int k = 1; k <= extraCuts; k++)
                {
                    double t = (double)k / (extraCuts + 1);
                    rawXs.Add(a + t * len);
                }
            }

            rawXs = rawXs.OrderBy(x => x).ToList();

            var xs = new List<double>();
            for (int i = 0; i < rawXs.Count; i++)
            {
                if (xs.Count == 0 || Math.Abs(rawXs[i] - xs[xs.Count - 1]) > 1e-6)
                    xs.Add(rawXs[i]);
            }

            if (xs.Count < 2)
                return;

            bool hasG = segs.Any(s => s != null && string.Equals((s.Type ?? "").Trim(), "G", StringComparison.OrdinalIgnoreCase));
            bool hasQ = segs.Any(s => s != null && string.Equals((s.Type ?? "").Trim(), "Q", StringComparison.OrdinalIgnoreCase));
            bool hasS = segs.Any(s => s != null && string.Equals((s.Type ?? "").Trim(), "S", StringComparison.OrdinalIgnoreCase));

            // Despite its name, qByX holds the G+Q+S total at each sample.
            var qByX = new List<double>(xs.Count);
            double qMaxAbs = 0.0;

            // Ranges start at ±infinity and are updated only for types that are present, so only
            // updated ranges are ever formatted.
            double gMin = double.PositiveInfinity, gMax = double.NegativeInfinity;
            double qMin = double.PositiveInfinity, qMax = double.NegativeInfinity;
            double sMin = double.PositiveInfinity, sMax = double.NegativeInfinity;

            for (int i = 0; i < xs.Count; i++)
            {
                double x = xs[i];

                double xL = x;
                double xR = x;

                if (xs.Count > 1)
                {
                    if (i == 0)
                    {
                        double gap = xs[1] - xs[0];
                        double shift = Math.Min(1e-6, 0.25 * Math.Max(gap, 0.0));
                        xL = x + shift;
                        xR = xL;
                    }
                    else if (i == xs.Count - 1)
                    {
                        double gap = xs[i] - xs[i - 1];
                        double shift = Math.Min(1e-6, 0.25 * Math.Max(gap, 0.0));
                        xL = x - shift;
                        xR = xL;
                    }
                    else
                    {
                        double gapPrev = xs[i] - xs[i - 1];
                        double gapNext = xs[i + 1] - xs[i];

                        double shift = Math.Min(
                            1e-6,
                            0.25 * Math.Max(0.0, Math.Min(gapPrev, gapNext)));

                        xL = x - shift;
                        xR = x + shift;
                    }
                }

                double gL = 0.0, qL = 0.0, sL = 0.0;
                double gR = 0.0, qR = 0.0, sR = 0.0;

                for (int si = 0; si < segs.Count; si++)
                {
                    var s = segs[si];
                    if (s == null)
                        continue;

                    string t = (s.Type ?? "").Trim();

                    double vL = EvalDistAt(s, xL);
                    double vR = EvalDistAt(s, xR);

                    if (string.Equals(t, "G", StringComparison.OrdinalIgnoreCase))
                    {
                        gL += vL;
                        gR += vR;
                    }
                    else if (string.Equals(t, "Q", StringComparison.OrdinalIgnoreCase))
                    {
                        qL += vL;
                        qR += vR;
                    }
                    else if (string.Equals(t, "S", StringComparison.OrdinalIgnoreCase))
                    {
                        sL += vL;
                        sR += vR;
                    }
                }

                double gAvg, qAvg, sAvg;

                if (i > 0 && i < xs.Count - 1)
                {
                    gAvg = 0.5 * (gL + gR);
                    qAvg = 0.5 * (qL + qR);
                    sAvg = 0.5 * (sL + sR);
                }
                else
                {
                    gAvg = gL;
                    qAvg = qL;
                    sAvg = sL;
                }

                double total = gAvg + qAvg + sAvg;
                qByX.Add(total);
                qMaxAbs = Math.Max(qMaxAbs, Math.Abs(total));

                // Min/max cover interior samples too, so a load that varies inside the extent
                // shows as a range even when its ends are equal.
                if (hasG)
                {
                    gMin = Math.Min(gMin, gAvg);
                    gMax = Math.Max(gMax, gAvg);
                }
                if (hasQ)
                {
                    qMin = Math.Min(qMin, qAvg);
                    qMax = Math.Max(qMax, qAvg);
                }
                if (hasS)
                {
                    sMin = Math.Min(sMin, sAvg);
                    sMax = Math.Max(sMax, sAvg);
                }
            }

            if (qMaxAbs <= LineLoadSymbolZeroTolerance)
                return;

            const double symbolY = 0.0;
            // GetEquivalentScreenSign supplies the direction in place of a side-based sign.
            double sign = GetEquivalentScreenSign();
            double lenPx = 0.75;
            double scale = lenPx / qMaxAbs;

            Point? prevArrow = null;

            for (int i = 0; i < xs.Count; i++)
            {
                double x = xs[i];
                double total = qByX[i];

                Point pBase = WorldToScreen(new Point(x, symbolY));
                Point pArrow = new Point(pBase.X, pBase.Y + sign * (total * scale * ScaleY));

                AddLine(pBase, pArrow, brush, 1.4);

                double sy = Math.Sign(pBase.Y - pArrow.Y);
                if (Math.Abs(sy) < LineLoadSymbolZeroTolerance)
                    sy = 1.0;

                Point a1 = new Point(pBase.X - 3.0, pBase.Y - 5.0 * sy);
                Point a2 = new Point(pBase.X + 3.0, pBase.Y - 5.0 * sy);
                AddLine(pBase, a1, brush, 1.4);
                AddLine(pBase, a2, brush, 1.4);

                if (prevArrow.HasValue)
                    AddLine(prevArrow.Value, pArrow, brush, 1.4);

                prevArrow = pArrow;
            }

            double xTextMid = 0.5 * (xMin + xMax);
            double qMid = 0.0;

            for (int i = 0; i < segs.Count; i++)
            {
                if (segs[i] != null)
                    qMid += EvalDistAt(segs[i], xTextMid);
            }

            Point pTextBase = WorldToScreen(new Point(xTextMid, symbolY));
            Point pTextArrow = new Point(pTextBase.X, pTextBase.Y + sign * (qMid * scale * ScaleY));

            var parts = new List<string>();
            if (hasG)
            {
                // A range narrower than 1e-6 prints one value; otherwise it prints min-max joined
                // by a hyphen.
                if (Math.Abs(gMax - gMin) <= 1e-6)
                    parts.Add(string.Format(CultureInfo.InvariantCulture, "g={0:0.##}", gMax));
                else
                    parts.Add(string.Format(CultureInfo.InvariantCulture, "g={0:0.##}-{1:0.##}", gMin, gMax));
            }
            if (hasQ)
            {
                if (Math.Abs(qMax - qMin) <= 1e-6)
                    parts.Add(string.Format(CultureInfo.InvariantCulture, "q={0:0.##}", qMax));
                else
                    parts.Add(string.Format(CultureInfo.InvariantCulture, "q={0:0.##}-{1:0.##}", qMin, qMax));
            }
            if (hasS)
            {
                if (Math.Abs(sMax - sMin) <= 1e-6)
                    parts.Add(string.Format(CultureInfo.InvariantCulture, "s={0:0.##}", sMax));
                else
                    parts.Add(string.Format(CultureInfo.InvariantCulture, "s={0:0.##}-{1:0.##}", sMin, sMax));
            }

            string txt = parts.Count > 0 ? string.Join("  ", parts) : "q=0";
            // The label is offset 4 to the right and SnapRadiusPx upward from the midpoint arrow
            // end.
            DrawText(txt, new Point(pTextArrow.X + 4, pTextArrow.Y - SnapRadiusPx), brush);
        }

        /// <summary>
        /// Draws a point-load object as a circle with an X cross at its screen position. It is
        /// selected when it is the same reference as _vm.SelectedPointLoad, which changes its
        /// colours and stroke and adds a second text line with its coordinates.
        /// </summary>
        private void DrawPointLoad(PointLoadVm load)
        {
            if (load == null) return;

            Point p = WorldToScreen(load.Position);
            bool isSelected = ReferenceEquals(load, _vm.SelectedPointLoad);

            Brush symbolBrush = isSelected ? Brushes.OrangeRed : Brushes.DarkRed;
            // The selected fill is a translucent orange (alpha 60), built as a new brush on each
            // call.
            Brush borderBrush = isSelected
                ? new SolidColorBrush(Color.FromArgb(60, 255, 140, 0))
                : Brushes.White;

            // Centring the 16×16 ellipse needs an offset of half its size (8) on both axes.
            // Disabling hit testing keeps the symbol from taking mouse input on the canvas.
            Ellipse dot = new Ellipse
            {
                Width = 16,
                Height = 16,
                Stroke = symbolBrush,
                StrokeThickness = isSelected ? 2.6 : 2.0,
                Fill = borderBrush,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(dot, p.X - 8);
            Canvas.SetTop(dot, p.Y - 8);
            EditorCanvas.Children.Add(dot);

            // The two diagonals of an 8×8 square around the point form the X.
            Line l1 = new Line
            {
                X1 = p.X - 4,
                Y1 = p.Y - 4,
                X2 = p.X + 4,
                Y2 = p.Y + 4,
                Stroke = symbolBrush,
                StrokeThickness = isSelected ? 2.6 : 2.0,
                IsHitTestVisible = false
            };
            EditorCanvas.Children.Add(l1);

            Line l2 = new Line
            {
                X1 = p.X - 4,
                Y1 = p.Y + 4,
                X2 = p.X + 4,
                Y2 = p.Y - 4,
                Stroke = symbolBrush,
                StrokeThickness = isSelected ? 2.6 : 2.0,
                IsHitTestVisible = false
            };
            EditorCanvas.Children.Add(l2);

            string loadText;
            if (isSelected)
            {
                loadText = string.Format(
                    CultureInfo.InvariantCulture,
                    "G={0:0.##}  Q={1:0.##}  S={2:0.##}{3}X={4:0.###}  Y={5:0.###}",
                    load.Gk_kN,
                    load.Qk_kN,
                    load.Sk_kN,
                    Environment.NewLine,
                    load.Position.X,
                    load.Position.Y);
            }
            else
            {
                loadText = string.Format(
                    CultureInfo.InvariantCulture,
                    "G={0:0.##} Q={1:0.##} S={2:0.##}",
                    load.Gk_kN,
                    load.Qk_kN,
                    load.Sk_kN);
            }

            // The name is drawn above the symbol only if it is non-blank after trimming.
            string loadName = (load.Name ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(loadName))
                DrawText(loadName, new Point(p.X - 4, p.Y - 34), symbolBrush);

            // The load text starts SnapRadiusPx to the right of the point.
            DrawText(loadText, new Point(p.X + SnapRadiusPx, p.Y - 18), symbolBrush);
        }

        /// <summary>
        /// Draws a line-load object: the segment between its endpoints, then a load symbol from
        /// DrawLineLoadObjectSymbol using the start/end totals from the two helpers. A name and
        /// g/q/s label go at the midpoint, and round markers go on the ends (goldenrod start, deep
        /// pink end). Selection is by reference to _vm.SelectedLineLoad.
        /// </summary>
        private void DrawLineLoad(LineLoadVm lineLoad)
        {
            if (lineLoad == null) return;

            Point a = WorldToScreen(lineLoad.Start);
            Point b = WorldToScreen(lineLoad.End);

            bool isSelected = ReferenceEquals(lineLoad, _vm.SelectedLineLoad);
            Brush baseBrush = isSelected ? Brushes.OrangeRed : Brushes.DarkBlue;
            double thickness = isSelected ? 2.6 : 2.0;

            AddLine(a, b, baseBrush, thickness);

            DrawLineLoadObjectSymbol(
                lineLoad.Start,
                lineLoad.End,
                lineLoad.Side,
                GetLineLoadSymbolTotalStart(lineLoad),
                GetLineLoadSymbolTotalEnd(lineLoad),
                baseBrush,
                1.6);

            double mx = (a.X + b.X) * 0.5;
            double my = (a.Y + b.Y) * 0.5;

            // The offsets are in screen units, where Y grows downward. A Left-side load gets its
            // labels below the midpoint; any other side gets them above.
            bool isLeft = lineLoad.Side == FemBeam.FloorLoads.FloorSide.Left;
            double nameOffsetY = isLeft ? 10.0 : -34.0;
            double loadOffsetY = isLeft ? 26.0 : -18.0;

            string loadName = (lineLoad.Name ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(loadName))
                DrawText(loadName, new Point(mx + 8, my + nameOffsetY), baseBrush);

            DrawText(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "g={0:0.##}→{1:0.##}  q={2:0.##}→{3:0.##}  s={4:0.##}→{5:0.##}",
                    lineLoad.GkStart_kN, lineLoad.GkEnd_kN,
                    lineLoad.QkStart_kN, lineLoad.QkEnd_kN,
                    lineLoad.SkStart_kN, lineLoad.SkEnd_kN),
                new Point(mx + 8, my + loadOffsetY),
                baseBrush);

            // The markers are added after the line and symbol, so with equal Z-index they render
            // on top of them.
            DrawRoundMarker(
                a,
                Brushes.Goldenrod,
                Brushes.White,
                isSelected ? 6.0 : 5.0,
                isSelected ? 2.2 : 1.8);

            DrawRoundMarker(
                b,
                Brushes.DeepPink,
                Brushes.White,
                isSelected ? 6.0 : 5.0,
                isSelected ? 2.2 : 1.8);

            // When selected, each endpoint shows its world coordinates in its marker's colour.
            if (isSelected)
            {
                DrawText(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "X={0:0.###}  Y={1:0.###}",
                        lineLoad.Start.X,
                        lineLoad.Start.Y),
                    new Point(a.X + 10, a.Y - 34),
                    Brushes.Goldenrod);

                DrawText(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "X={0:0.###}  Y={1:0.###}",
                        lineLoad.End.X,
                        lineLoad.End.Y),
                    new Point(b.X + 10, b.Y - 34),
                    Brushes.DeepPink);
            }
        }

        /// <summary>
        /// Adds a circle that takes no hit testing, centred on screen point p. Width and Height are
        /// the diameter, so the left/top offset is the radius.
        /// </summary>
        private void DrawRoundMarker(Point p, Brush stroke, Brush fill, double radius, double thickness)
        {
            Ellipse e = new Ellipse
            {
                Width = 2.0 * radius,
                Height = 2.0 * radius,
                Stroke = stroke,
                StrokeThickness = thickness,
                Fill = fill,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(e, p.X - radius);
            Canvas.SetTop(e, p.Y - radius);
            EditorCanvas.Children.Add(e);
        }
    }
}
