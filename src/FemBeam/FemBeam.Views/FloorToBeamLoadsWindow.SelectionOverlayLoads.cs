/*
 * Builds the preview overlay for whatever is selected in the floor-to-beam loads window:
 * distributed segments, point loads and text tags go into three shared collections that are
 * cleared on every call. Selections are checked in a fixed order (line load, point load, slab,
 * transverse beam), and the first one found is handled before returning, so only one preview is
 * shown at a time. Each branch expresses its loads in main-beam coordinates: x runs along the beam
 * and labels sit at y = 0. Slabs that transfer directly to the main beam are sliced into segments
 * by AppendDirectToMainBeamVariableOverlay. Other slabs and transverse beams go through
 * FloorToBeamLoadCalculator.Generate. SumDistAt supplies the intensities printed at the ends of
 * each summary range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.CompilerServices;

using FemBeam.FloorLoads;

namespace FemBeam.Views
{
    /// <summary>
    /// Window for preparing floor-to-beam distributed loads.
    /// </summary>
    public partial class FloorToBeamLoadsWindow : Window
    {
        /// <summary>
        /// Rebuilds _overlayDist, _overlayPts and _overlayTextTags from the current selection;
        /// callers read those collections afterwards to draw the preview.
        /// </summary>
        private void BuildOverlayLoadsForSelection()
        {
            // Clearing happens before the visibility check, so switching ShowEquivalentLoads off
            // or having no view model leaves all three overlays empty rather than stale.
            _overlayDist.Clear();
            _overlayPts.Clear();
            _overlayTextTags.Clear();

            if (_vm == null || !_vm.ShowEquivalentLoads)
                return;

            // ------------------------------------------------------------
            // SELECTED GENERAL LINE LOAD
            //
            // Preview for general/frame line loads is projected to main beam.
            // ------------------------------------------------------------
            if (_vm.SelectedLineLoad != null)
            {
                // A selected line load takes priority over every other selection; the branch ends
                // with a return whether or not anything could be drawn.
                var ll = _vm.SelectedLineLoad;

                // If the start, end and side cannot be resolved to host parts, nothing is appended
                // for this line load and the method still returns below.
                if (TryResolveLineLoadHostParts(
                    ll.Start,
                    ll.End,
                    ll.Side,
                    out var parts,
                    out string reason))
                {
                    // Each resolved host part adds its own equivalent loads to the shared overlay
                    // lists, so a line load spanning several parts shows as several pieces.
                    for (int i = 0; i < parts.Count; i++)
                        AppendLineLoadPartEquivalent(ll, parts[i], _overlayDist, _overlayPts);

                    // The label sits at the point position for a point-like summary, otherwise
                    // midway along the span; for example, XStart 2 and XEnd 5 place it at x = 3.5.
                    if (TryBuildWholeLineEquivalentSummary(ll, out var sum) && sum != null)
                    {
                        double xLabel = sum.IsPoint
                            ? sum.XPoint
                            : 0.5 * (sum.XStart + sum.XEnd);

                        _overlayTextTags.Add(new OverlayTextTag
                        {
                            WorldPoint = new Point(xLabel, 0),
                            Brush = Brushes.DarkGreen,
                            Text = BuildSelectedLineLoadEquivalentPreview(ll)
                        });
                    }
                }

                // Returning here keeps the point, slab and beam branches from adding to the
                // overlay while a line load is selected.
                return;
            }

            // ------------------------------------------------------------
            // SELECTED POINT LOAD
            //
            // Preview is projected to main beam.
            // ------------------------------------------------------------
            if (_vm.SelectedPointLoad != null)
            {
                var pl = _vm.SelectedPointLoad;

                // A point load that lies over no slab has nothing to project through, so no
                // preview is drawn.
                SlabSetVm pointPreviewSlab = FindSlabUnderPoint(pl.Position);
                if (pointPreviewSlab == null)
                    return;

                if (!TryProjectEditorPointLoadToMainBeam(
                    pointPreviewSlab,
                    pl.Position.X,
                    pl.Position.Y,
                    out double xProj,
                    out double distributionRef))
                {
                    return;
                }

                // A non-positive distribution factor counts as 1. For example, with a projected
                // distribution of 0.6, factor 0 and Gk 10 kN, p becomes 10 × 0.6 × 1 = 6 kN.
                double k = pl.DistributionFactor > 0.0
                    ? pl.DistributionFactor
                    : 1.0;

                distributionRef *= k;

                double p = pl.Gk_kN * distributionRef;
                double q = pl.Qk_kN * distributionRef;
                double s = pl.Sk_kN * distributionRef;

                // Components within LineLoadSymbolZeroTolerance get no arrow, but the text tag
                // below still prints all three values, zeros included.
                if (Math.Abs(p) > LineLoadSymbolZeroTolerance)
                    _overlayPts.Add(new GlobalPointLoad { X_m = xProj, P_kN = p, Type = "G" });

                if (Math.Abs(q) > LineLoadSymbolZeroTolerance)
                    _overlayPts.Add(new GlobalPointLoad { X_m = xProj, P_kN = q, Type = "Q" });

                if (Math.Abs(s) > LineLoadSymbolZeroTolerance)
                    _overlayPts.Add(new GlobalPointLoad { X_m = xProj, P_kN = s, Type = "S" });

                // One DarkGreen tag at the projected x reports the scaled G, Q and S together;
                // InvariantCulture keeps the decimal point regardless of the user's locale.
                _overlayTextTags.Add(new OverlayTextTag
                {
                    WorldPoint = new Point(xProj, 0),
                    Brush = Brushes.DarkGreen,
                    Text = string.Format(
                        CultureInfo.InvariantCulture,
                        "x={0:0.###}  G={1:0.##}  Q={2:0.##}  S={3:0.##}",
                        xProj,
                        p,
                        q,
                        s)
                });

                return;
            }

            // ------------------------------------------------------------
            // SELECTED PLATE/SLAB
            // ------------------------------------------------------------
            if (_vm.SelectedSlab != null)
            {
                var slab = _vm.SelectedSlab;

                // The slab branch works from the three characteristic surface loads in kN/m²; each
                // non-zero one is previewed separately under its type letter.
                double gSurface = slab.Gk_kNpm2;
                double qSurface = slab.Qk_kNpm2;
                double sSurface = slab.Sk_kNpm2;

                // A slab whose three surface loads are all zero within 1e-12 has nothing to
                // preview, so no segments or tag are added.
                if (Math.Abs(gSurface) <= 1e-12
                    && Math.Abs(qSurface) <= 1e-12
                    && Math.Abs(sSurface) <= 1e-12)
                {
                    return;
                }

                if (slab.TransferMode == FloorLoadTransferMode.DirectToMainBeam)
                {
                    var directG = new List<GlobalDistSeg>();
                    var directQ = new List<GlobalDistSeg>();
                    var directS = new List<GlobalDistSeg>();

                    // Recording the count before each call lets Skip(before) pick out only the
                    // segments that call appended. This separates them by type, while every
                    // segment also stays in _overlayDist for drawing.
                    int before = _overlayDist.Count;

                    AppendDirectToMainBeamVariableOverlay(slab, gSurface, "G");

                    if (_overlayDist.Count > before)
                        directG.AddRange(_overlayDist.Skip(before));

                    before = _overlayDist.Count;

                    AppendDirectToMainBeamVariableOverlay(slab, qSurface, "Q");

                    if (_overlayDist.Count > before)
                        directQ.AddRange(_overlayDist.Skip(before));

                    before = _overlayDist.Count;

                    AppendDirectToMainBeamVariableOverlay(slab, sSurface, "S");

                    if (_overlayDist.Count > before)
                        directS.AddRange(_overlayDist.Skip(before));

                    // The combined list only fixes the x range of the summary; the per-type lists
                    // feed the intensities read at its ends.
                    var direct = new List<GlobalDistSeg>();

                    if (directG != null)
                        direct.AddRange(directG);
                    if (directQ != null)
                        direct.AddRange(directQ);
                    if (directS != null)
                        direct.AddRange(directS);

                    if (direct.Count > 0)
                    {
                        // The range spans all types regardless of segment direction; for example,
                        // segments 1→4 and 3→6 give xMin 1, xMax 6 and a label at 3.5.
                        double xMin = direct.Min(seg => Math.Min(seg.X0_m, seg.X1_m));
                        double xMax = direct.Max(seg => Math.Max(seg.X0_m, seg.X1_m));
                        double xRef = 0.5 * (xMin + xMax);

                        // Each value is the summed intensity of one type at a range end, so
                        // overlapping segments add up; a type with no segments reads 0.
                        double rG0 = SumDistAt(directG, xMin);
                        double rG1 = SumDistAt(directG, xMax);
                        double rQ0 = SumDistAt(directQ, xMin);
                        double rQ1 = SumDistAt(directQ, xMax);
                        double rS0 = SumDistAt(directS, xMin);
                        double rS1 = SumDistAt(directS, xMax);

                        _overlayTextTags.Add(new OverlayTextTag
                        {
                            WorldPoint = new Point(xRef, 0),
                            Brush = Brushes.MediumVioletRed,
                            Text = string.Format(
                                CultureInfo.InvariantCulture,
                                "x={0:0.###}→{1:0.###}  g={2:0.##}→{3:0.##}  q={4:0.##}→{5:0.##}  s={6:0.##}→{7:0.##}",
                                xMin,
                                xMax,
                                rG0,
                                rG1,
                                rQ0,
                                rQ1,
                                rS0,
                                rS1)
                        });
                    }

                    // Direct-transfer slabs never reach the transverse-beam calculation below.
                    return;
                }

                // ------------------------------------------------------------
                // TRANSVERSE BEAMS PREVIEW
                // ------------------------------------------------------------
                List<TransverseBeamModel> previewBeams =
                    _vm.TransverseBeams
                       .Select(b => b.CloneModel())
                       .ToList();

                // These start empty, so a type whose surface load is skipped below contributes
                // nothing to the overlay or the summary.
                var gDist = new List<GlobalDistSeg>();
                var qDist = new List<GlobalDistSeg>();
                var sDist = new List<GlobalDistSeg>();

                List<GlobalPointLoad> globalPts = null;

                if (Math.Abs(gSurface) > LineLoadSymbolZeroTolerance)
                {
                    // Each load type is run through Generate on its own, as a one-slab list
                    // carrying that type and surface load, with a copy of the polygon points.
                    FloorToBeamLoadCalculator.Generate(
                        new List<FloorSlabModel>
                        {
                            new FloorSlabModel
                            {
                                Side = slab.Side,
                                ShareToMain = slab.ShareToMain,
                                TransferMode = slab.TransferMode,
                                Type = "G",
                                SurfaceLoad_kNpm2 = gSurface,
                                Poly = slab.Poly.Select(p => new Point(p.X, p.Y)).ToList()
                            }
                        },
                        previewBeams,
                        _Ltot,
                        out gDist,
                        out globalPts);
                }

                if (Math.Abs(qSurface) > LineLoadSymbolZeroTolerance)
                {
                    FloorToBeamLoadCalculator.Generate(
                        new List<FloorSlabModel>
                        {
                            new FloorSlabModel
                            {
                                Side = slab.Side,
                                ShareToMain = slab.ShareToMain,
                                TransferMode = slab.TransferMode,
                                Type = "Q",
                                SurfaceLoad_kNpm2 = qSurface,
                                Poly = slab.Poly.Select(p => new Point(p.X, p.Y)).ToList()
                            }
                        },
                        previewBeams,
                        _Ltot,
                        out qDist,
                        out globalPts);
                }

                if (Math.Abs(sSurface) > LineLoadSymbolZeroTolerance)
                {
                    FloorToBeamLoadCalculator.Generate(
                        new List<FloorSlabModel>
                        {
                            new FloorSlabModel
                            {
                                Side = slab.Side,
                                ShareToMain = slab.ShareToMain,
                                TransferMode = slab.TransferMode,
                                Type = "S",
                                SurfaceLoad_kNpm2 = sSurface,
                                Poly = slab.Poly.Select(p => new Point(p.X, p.Y)).ToList()
                            }
                        },
                        previewBeams,
                        _Ltot,
                        out sDist,
                        out globalPts);
                }

                // All segments produced for the slab are drawn; the null checks cover a Generate
                // call that hands back null through its out parameter.
                if (gDist != null) _overlayDist.AddRange(gDist);
                if (qDist != null) _overlayDist.AddRange(qDist);
                if (sDist != null) _overlayDist.AddRange(sDist);

                var allPlateImportant = new List<GlobalDistSeg>();

                if (gDist != null)
                    allPlateImportant.AddRange(gDist);

                if (qDist != null)
                    allPlateImportant.AddRange(qDist);

                if (sDist != null)
                    allPlateImportant.AddRange(sDist);

                // The summary tag, like the direct-transfer one, is only added when at least one
                // segment exists, because Min and Max throw on an empty sequence.
                if (allPlateImportant.Count > 0)
                {
                    double xMin = allPlateImportant.Min(seg => Math.Min(seg.X0_m, seg.X1_m));
                    double xMax = allPlateImportant.Max(seg => Math.Max(seg.X0_m, seg.X1_m));
                    double xRef = 0.5 * (xMin + xMax);

                    // Ends are evaluated per type with SumDistAt, so the tag reads, for example,
                    // g=3→5 when G segments give 3 kN/m at xMin and 5 kN/m at xMax.
                    double rG0 = SumDistAt(gDist, xMin);
                    double rG1 = SumDistAt(gDist, xMax);

                    double rQ0 = SumDistAt(qDist, xMin);
                    double rQ1 = SumDistAt(qDist, xMax);

                    double rS0 = SumDistAt(sDist, xMin);
                    double rS1 = SumDistAt(sDist, xMax);

                    _overlayTextTags.Add(new OverlayTextTag
                    {
                        WorldPoint = new Point(xRef, 0),
                        Brush = Brushes.MediumVioletRed,
                        Text = string.Format(
                            CultureInfo.InvariantCulture,
                            "x={0:0.###}→{1:0.###}  g={2:0.##}→{3:0.##}  q={4:0.##}→{5:0.##}  s={6:0.##}→{7:0.##}",
                            xMin,
                            xMax,
                            rG0,
                            rG1,
                            rQ0,
                            rQ1,
                            rS0,
                            rS1)
                    });
                }

                return;
            }

            // ------------------------------------------------------------
            // SELECTED TRANSVERSE BEAM
            //
            // Loads carried by the selected transverse beam, shown on main beam.
            // ------------------------------------------------------------
            if (_vm.SelectedBeam != null)
            {
                // Every slab on the selected beam's side that transfers via transverse beams is
                // included, because the loads reaching one beam depend on the whole layout around
                // it.
                List<FemBeam.FloorLoads.FloorSlabModel> allSlabs =
                    ExpandAllSlabsToModels()
                        .Where(s =>
                            s != null &&
                            s.TransferMode == FemBeam.FloorLoads.FloorLoadTransferMode.ViaTransverseBeams &&
                            s.Side == _vm.SelectedBeam.Side)
                        .ToList();

                var previewBeams =
                    _vm.TransverseBeams
                       .Select(b => b.CloneModel())
                       .ToList();

                // One Generate call covers all matching slabs and load types; its distributed
                // output is kept whole, but its point loads are filtered next.
                FemBeam.FloorLoads.FloorToBeamLoadCalculator.Generate(
                    allSlabs,
                    previewBeams,
                    _Ltot,
                    out var dist,
                    out var pts);

                // Only point loads within 1e-6 of the selected beam's position, clamped to [0,
                // _Ltot], remain, so the overlay shows just what this beam delivers to the main
                // beam.
                pts = pts.Where(p => Math.Abs(p.X_m - Clamp(_vm.SelectedBeam.XOnMain_m, 0, _Ltot)) <= 1e-6).ToList();

                if (dist != null) _overlayDist.AddRange(dist);
                if (pts != null) _overlayPts.AddRange(pts);

                // Segments are split by Type without regard to case; a null Type is compared as an
                // empty string, so it lands in none of the three lists.
                var gDist = (dist ?? new List<GlobalDistSeg>())
                    .Where(d => string.Equals(d.Type ?? "", "G", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var qDist = (dist ?? new List<GlobalDistSeg>())
                    .Where(d => string.Equals(d.Type ?? "", "Q", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var sDist = (dist ?? new List<GlobalDistSeg>())
                    .Where(d => string.Equals(d.Type ?? "", "S", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var allTransverseImportant = new List<GlobalDistSeg>();
                allTransverseImportant.AddRange(gDist);
                allTransverseImportant.AddRange(qDist);
                allTransverseImportant.AddRange(sDist);

                // Min and Max need a non-empty list, so no summary is made when no G, Q or S
                // segment was produced.
                if (allTransverseImportant.Count > 0)
                {
                    double xMin = allTransverseImportant
                        .Min(seg => Math.Min(seg.X0_m, seg.X1_m));

                    double xMax = allTransverseImportant
                        .Max(seg => Math.Max(seg.X0_m, seg.X1_m));

                    double xRef = 0.5 * (xMin + xMax);

                    double rG0 = SumDistAt(gDist, xMin);
                    double rG1 = SumDistAt(gDist, xMax);

                    double rQ0 = SumDistAt(qDist, xMin);
                    double rQ1 = SumDistAt(qDist, xMax);

                    double rS0 = SumDistAt(sDist, xMin);
                    double rS1 = SumDistAt(sDist, xMax);

                    _overlayTextTags.Add(new OverlayTextTag
                    {
                        WorldPoint = new Point(xRef, 0),
                        Brush = Brushes.MediumVioletRed,
                        Text = string.Format(
                            CultureInfo.InvariantCulture,
                            "x={0:0.###}→{1:0.###}  g={2:0.##}→{3:0.##}  q={4:0.##}→{5:0.##}  s={6:0.##}→{7:0.##}",
                            xMin,
                            xMax,
                            rG0,
                            rG1,
                            rQ0,
                            rQ1,
                            rS0,
                            rS1)
                    });
                }

                // Point loads are split by type in the same way as the segments, so each label can
                // report G, Q and S separately at a single position.
                var gPts = (pts ?? new List<GlobalPointLoad>())
                    .Where(p => string.Equals(p.Type ?? "", "G", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var qPts = (pts ?? new List<GlobalPointLoad>())
                    .Where(p => string.Equals(p.Type ?? "", "Q", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var sPts = (pts ?? new List<GlobalPointLoad>())
                    .Where(p => string.Equals(p.Type ?? "", "S", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var allTransverseImportantPts = new List<GlobalPointLoad>();

                allTransverseImportantPts.AddRange(gPts);
                allTransverseImportantPts.AddRange(qPts);
                allTransverseImportantPts.AddRange(sPts);

                // Several entries can share one x (for example one G and one Q at the beam
                // position), and each pass sums all three types at that x.
                for (int i = 0; i < allTransverseImportantPts.Count; i++)
                {
                    GlobalPointLoad pl = allTransverseImportantPts[i];
                    if (pl == null)
                        continue;

                    double x = pl.X_m;

                    // Point loads of the same type closer than LineLoadSymbolZeroTolerance are
                    // added together; for example, G of 12 and 3 kN at the same x show as G=15.
                    double g = gPts
                        .Where(z => Math.Abs(z.X_m - x) <= LineLoadSymbolZeroTolerance)
                        .Sum(z => z.P_kN);

                    double q = qPts
                        .Where(z => Math.Abs(z.X_m - x) <= LineLoadSymbolZeroTolerance)
                        .Sum(z => z.P_kN);

                    double s = sPts
                        .Where(z => Math.Abs(z.X_m - x) <= LineLoadSymbolZeroTolerance)
                        .Sum(z => z.P_kN);

                    // If a label starting with "x=" already sits at this x on the axis, the
                    // position is skipped. In the example above, the G entry adds the tag and the
                    // Q entry is skipped; a distributed summary whose midpoint falls here also
                    // suppresses the point label.
                    if (_overlayTextTags.Any(t =>
                        Math.Abs(t.WorldPoint.X - x) <= LineLoadSymbolZeroTolerance &&
                        Math.Abs(t.WorldPoint.Y) <= LineLoadSymbolZeroTolerance &&
                        t.Text != null &&
                        t.Text.StartsWith("x=", StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    _overlayTextTags.Add(new OverlayTextTag
                    {
                        WorldPoint = new Point(x, 0),
                        Brush = Brushes.DarkGreen,
                        Text = string.Format(
                            CultureInfo.InvariantCulture,
                            "x={0:0.###}  G={1:0.##}  Q={2:0.##}  S={3:0.##}",
                            x,
                            g,
                            q,
                            s)
                    });
                }
            }
        }

        /// <summary>
        /// Slices a direct-transfer slab into segments between consecutive vertex x positions and
        /// appends them to _overlayDist under the given type. Each segment's end intensity is
        /// surface load × slab depth at that x × ShareToMain.
        /// </summary>
        private void AppendDirectToMainBeamVariableOverlay(
            SlabSetVm slab,
            double surfaceLoad_kNpm2,
            string type)
        {
            // At least three vertices are needed for an area; anything less, or a null slab or
            // polygon, adds nothing.
            if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
                return;

            if (Math.Abs(surfaceLoad_kNpm2) <= 1e-12)
                return;

            // The SortedSet keeps breakpoints unique and in ascending order, so vertices sharing
            // an x yield a single breakpoint.
            var xs = new SortedSet<double>();

            for (int i = 0; i < slab.Poly.Count; i++)
            {
                Point a = slab.Poly[i];
                // The modulo wraps the last vertex back to the first, so every polygon edge is
                // visited.
                Point b = slab.Poly[(i + 1) % slab.Poly.Count];

                if (Math.Abs(a.Y) <= 0.001)
                    xs.Add(Clamp(a.X, 0, _Ltot));

                if (Math.Abs(b.Y) <= 0.001)
                    xs.Add(Clamp(b.X, 0, _Ltot));

                // Every vertex x is added clamped to [0, _Ltot], so parts of the slab beyond the
                // beam ends collapse onto the ends and add no length.
                xs.Add(Clamp(a.X, 0, _Ltot));
                xs.Add(Clamp(b.X, 0, _Ltot));
            }

            var sorted = xs
                .OrderBy(v => v)
                .ToList();

            // With fewer than two distinct x values there is no span to load, for example a slab
            // lying entirely beyond one end of the beam.
            if (sorted.Count < 2)
                return;

            for (int i = 0; i < sorted.Count - 1; i++)
            {
                double x0 = sorted[i];
                double x1 = sorted[i + 1];

                // Spans no longer than LineLoadSymbolZeroTolerance are skipped so no zero-length
                // segments are drawn.
                if (x1 <= x0 + LineLoadSymbolZeroTolerance)
                    continue;

                // Depth is sampled only at the two breakpoints, so each segment carries just its
                // end values. For example, load 5 kN/m², depths 2 and 3 m and ShareToMain 0.5 give
                // q0 = 5 and q1 = 7.5 kN/m.
                double depth0 = GetSlabDepthAtX(slab, x0);
                double depth1 = GetSlabDepthAtX(slab, x1);

                double q0 =
                    surfaceLoad_kNpm2 *
                    depth0 *
                    slab.ShareToMain;

                double q1 =
                    surfaceLoad_kNpm2 *
                    depth1 *
                    slab.ShareToMain;

                // Segments that are zero at both ends, such as where the slab has no depth, are
                // left out of the overlay.
                if (Math.Abs(q0) <= 1e-12 && Math.Abs(q1) <= 1e-12)
                    continue;

                _overlayDist.Add(new FemBeam.FloorLoads.GlobalDistSeg
                {
                    X0_m = x0,
                    X1_m = x1,
                    Q0_kNpm = q0,
                    Q1_kNpm = q1,
                    Type = type
                });
            }
        }

        /// <summary>
        /// Adds up the intensity that each segment of the list gives at x via EvalDistAt; a null or
        /// empty list returns 0, so a missing load type reads as zero in the labels.
        /// </summary>
        private static double SumDistAt(List<GlobalDistSeg> segs, double x)
        {
            if (segs == null || segs.Count == 0)
                return 0;

            double sum = 0;

            for (int i = 0; i < segs.Count; i++)
                sum += EvalDistAt(segs[i], x);

            return sum;
        }
    }
}
