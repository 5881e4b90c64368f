/*
 * Derives slab geometry quantities for turning slab surface loads into loads on the main beam.
 * GetSlabDepthAtX measures a slab's extent across the beam at a given x. It feeds
 * BuildDirectToMainBeamVariableOverlay, which appends piecewise-linear segments to the shared
 * _overlayDist list without clearing it. ExpandAllSlabsToModels turns each slab with at least
 * three vertices into one FloorSlabModel per nonzero load type, and FindTransverseBeamsForSlab
 * picks the transverse beams on a slab's side within its x range. These last two read _vm without
 * a null check, so _vm must be set before they are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using FemBeam.FloorLoads;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;
using MediaGradientStop = System.Windows.Media.GradientStop;
using MediaLinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using MediaDoubleCollection = System.Windows.Media.DoubleCollection;
using MediaRectangleGeometry = System.Windows.Media.RectangleGeometry;
using MediaPathGeometry = System.Windows.Media.PathGeometry;
using MediaPathFigure = System.Windows.Media.PathFigure;
using MediaLineSegment = System.Windows.Media.LineSegment;
using MediaFontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using GradientStop = System.Windows.Media.GradientStop;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using DoubleCollection = System.Windows.Media.DoubleCollection;
using Rectangle = System.Windows.Shapes.Rectangle;
using Line = System.Windows.Shapes.Line;
using UserControl = System.Windows.Controls.UserControl;
using Size = System.Windows.Size;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>
        /// Appends overlay segments for one DirectToMainBeam slab, using the same vertex
        /// breakpoints and surface × depth × ShareToMain intensity as the grid segments. It uses
        /// fixed tolerances of 1e-9 on interval length and 1e-12 on intensity, and it gives every
        /// segment Type "Q".
        /// </summary>
        private void BuildDirectToMainBeamVariableOverlay(SlabSetVm slab, double surfaceLoad_kNpm2)
        {
            if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
            {
                return;
            }

            SortedSet<double> xs = new SortedSet<double>();
            for (int i = 0; i < slab.Poly.Count; i++)
            {
                Point a = slab.Poly[i];
                Point b = slab.Poly[(i + 1) % slab.Poly.Count];

                if (Math.Abs(a.Y) <= 1e-3) xs.Add(Clamp(a.X, 0.0, _Ltot));
                if (Math.Abs(b.Y) <= 1e-3) xs.Add(Clamp(b.X, 0.0, _Ltot));
                xs.Add(Clamp(a.X, 0.0, _Ltot));
                xs.Add(Clamp(b.X, 0.0, _Ltot));
            }

            List<double> xvals = xs.OrderBy(v => v).ToList();
            if (xvals.Count < 2)
            {
                return;
            }

            for (int i = 0; i < xvals.Count - 1; i++)
            {
                double x0 = xvals[i];
                double x1 = xvals[i + 1];
                if (x1 <= x0 + 1e-9)
                {
                    continue;
                }

                double depth0 = GetSlabDepthAtX(slab, x0);
                double depth1 = GetSlabDepthAtX(slab, x1);

                double q0 = surfaceLoad_kNpm2 * depth0 * slab.ShareToMain;
                double q1 = surfaceLoad_kNpm2 * depth1 * slab.ShareToMain;

                if (Math.Abs(q0) <= 1e-12 && Math.Abs(q1) <= 1e-12)
                {
                    continue;
                }

                _overlayDist.Add(new FloorLoads.GlobalDistSeg
                {
                    X0_m = x0,
                    X1_m = x1,
                    Q0_kNpm = q0,
                    Q1_kNpm = q1,
                    Type = "Q"
                });
            }
        }

        /// <summary>
        /// Returns the slab's depth across the beam at x from the y values where polygon edges
        /// cross the vertical line, plus any vertex lying within 1e-9 of it; slab and its Poly must
        /// be non-null. Slabs not in DirectToMainBeam mode use the full spread, max minus min.
        /// DirectToMainBeam slabs measure from y = 0, taking the largest y on the Left side and the
        /// negated smallest y otherwise, never below zero. Example: crossings at y −1 and −3 give 2
        /// m for a spread slab and 3 m for a right-side direct slab.
        /// </summary>
        private double GetSlabDepthAtX(SlabSetVm slab, double x)
        {
            List<double> ys = new List<double>();

            for (int i = 0; i < slab.Poly.Count; i++)
            {
                Point a = slab.Poly[i];
                Point b = slab.Poly[(i + 1) % slab.Poly.Count];

                if (TryIntersectSegmentWithVerticalLine(a, b, x, out double y))
                {
                    ys.Add(y);
                }
            }

            // Vertices are added only after at least one edge crossing is found, so an x outside
            // the polygon returns 0.
            if (ys.Count == 0)
            {
                return 0.0;
            }

            for (int i = 0; i < slab.Poly.Count; i++)
            {
                if (Math.Abs(slab.Poly[i].X - x) <= 1e-9)
                {
                    ys.Add(slab.Poly[i].Y);
                }
            }

            if (slab.TransferMode != FloorLoadTransferMode.DirectToMainBeam)
            {
                double maxAbs = ys.Max();
                double minAbs = ys.Min();
                return Math.Max(0.0, maxAbs - minAbs);
            }

            if (slab.Side == FloorSide.Left)
            {
                double maxNeg = ys.Max();
                return Math.Max(0.0, maxNeg);
            }
            else
            {
                double minNeg = ys.Min();
                return Math.Max(0.0, -minNeg);
            }
        }

        /// <summary>
        /// Creates one model for each G, Q and S value whose magnitude exceeds 1e-9. All models of
        /// one slab share the same poly list instance, so changing one model's Poly changes the
        /// others. Slabs with a null polygon or fewer than three vertices are skipped.
        /// </summary>
        private List<FloorLoads.FloorSlabModel> ExpandAllSlabsToModels()
        {
            List<FloorLoads.FloorSlabModel> slabs = new List<FloorLoads.FloorSlabModel>();

            foreach (SlabSetVm s in _vm.Slabs)
            {
                if (s == null || s.Poly == null || s.Poly.Count < 3)
                {
                    continue;
                }

                List<Point> poly = s.Poly.Select(p => new Point(p.X, p.Y)).ToList();

                if (Math.Abs(s.Gk_kNpm2) > 1e-9)
                {
                    slabs.Add(new FloorLoads.FloorSlabModel
                    {
                        Side = s.Side,
                        ShareToMain = s.ShareToMain,
                        TransferMode = s.TransferMode,
                        Type = "G",
                        SurfaceLoad_kNpm2 = s.Gk_kNpm2,
                        Poly = poly
                    });
                }

                if (Math.Abs(s.Qk_kNpm2) > 1e-9)
                {
                    slabs.Add(new FloorLoads.FloorSlabModel
                    {
                        Side = s.Side,
                        ShareToMain = s.ShareToMain,
                        TransferMode = s.TransferMode,
                        Type = "Q",
                        SurfaceLoad_kNpm2 = s.Qk_kNpm2,
                        Poly = poly
                    });
                }

                if (Math.Abs(s.Sk_kNpm2) > 1e-9)
                {
                    slabs.Add(new FloorLoads.FloorSlabModel
                    {
                        Side = s.Side,
                        ShareToMain = s.ShareToMain,
                        TransferMode = s.TransferMode,
                        Type = "S",
                        SurfaceLoad_kNpm2 = s.Sk_kNpm2,
                        Poly = poly
                    });
                }
            }

            return slabs;
        }

        /// <summary>
        /// Selects transverse beams on the slab's side whose XOnMain_m, passed through Clamp with
        /// bounds 0 and _Ltot, falls within the box's xMin..xMax widened by 1e-9. The result is
        /// ordered by the unclamped XOnMain_m, and null beams are skipped.
        /// </summary>
        private List<TransBeamVm> FindTransverseBeamsForSlab(SlabSetVm slab)
        {
            SlabBox box = GetSlabBox(slab);

            return _vm.TransverseBeams
                .Where(b =>
                {
                    if (b == null)
                    {
                        return false;
                    }

                    if (b.Side != slab.Side)
                    {
                        return false;
                    }

                    double x = Clamp(b.XOnMain_m, 0.0, _Ltot);
                    return x >= box.xMin - 1e-9 && x <= box.xMax + 1e-9;
                })
                .OrderBy(b => b.XOnMain_m)
                .ToList();
        }
    }
}
