/*
 * Converts between plan coordinates in metres and canvas pixels for the floor-to-beam loads
 * editor, and handles wheel zoom, canvas resizing and the grid display mode. ScaleX, WorldToScreen
 * and ScreenToWorld all read the canvas size, _zoom, the pan offsets and the cached half-height
 * from GetViewYMax, so after any of these changes the canvas must be redrawn, as the handlers here
 * do. The static helpers at the end snap a value to a grid step, test a value against a list or a
 * step within a tolerance, and test whether a point lies in a polygon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        // The plan is drawn at one scale in x and y [px/m]: the beam's length and ±GetViewYMax() fit the canvas
        // inside MarginPx at zoom 1; the beam is centred, y points up, and the view is panned by (_panX_m, _panY_m).
        private double ScaleX
        {
            get
            {
                double w;
                double h;
                GetCanvasSize(out w, out h);

                // The divisor is at least GridStep_m, so a beam of zero length still gives a
                // finite scale. Example: w = 1000 px, MarginPx = 50 and _Ltot = 9 m give 900 / 9 =
                // 100 px/m.
                double fitX = Math.Max(1.0, w - 2.0 * MarginPx) / Math.Max(_Ltot, GridStep_m);
                // Only half the height is fitted, because the view spans ±GetViewYMax() about the
                // beam's centre line.
                double fitY = Math.Max(1.0, 0.5 * h - MarginPx) / GetViewYMax();
                // The smaller fit wins so that both directions fit. The 1e-6 floor keeps
                // ScreenToWorld from dividing by zero.
                return Math.Max(1e-6, Math.Min(fitX, fitY) * _zoom);
            }
        }

        private double ScaleY
        {
            // A single scale is used for both axes, so the plan's proportions are not distorted.
            get { return ScaleX; }
        }

        private void GetCanvasSize(out double w, out double h)
        {
            // Before layout, ActualWidth and ActualHeight are 0. The 1000 × 600 fallback keeps the
            // transforms defined until then.
            w = EditorCanvas != null && EditorCanvas.ActualWidth >= 1.0 ? EditorCanvas.ActualWidth : 1000.0;
            h = EditorCanvas != null && EditorCanvas.ActualHeight >= 1.0 ? EditorCanvas.ActualHeight : 600.0;
        }

        private Point WorldToScreen(Point world)
        {
            double w;
            double h;
            GetCanvasSize(out w, out h);
            double s = ScaleX;
            // This origin centres the beam on the canvas, so world x = 0 is the beam's left end
            // when the pan is zero. Example: w = 1000, _Ltot = 9 and s = 100 give originX = 50, so
            // x = 9 m lands at 950 px.
            double originX = 0.5 * (w - _Ltot * s);
            double originY = 0.5 * h;

            // Y is subtracted because screen y grows downward while plan y points up.
            return new Point(originX + (world.X - _panX_m) * s, originY - (world.Y - _panY_m) * s);
        }

        private Point ScreenToWorld(Point screen)
        {
            double w;
            double h;
            GetCanvasSize(out w, out h);
            double s = ScaleX;
            double originX = 0.5 * (w - _Ltot * s);
            double originY = 0.5 * h;

            // This is the exact inverse of WorldToScreen and uses the same origin, so the two
            // methods must be changed together.
            return new Point((screen.X - originX) / s + _panX_m, (originY - screen.Y) / s + _panY_m);
        }

        // Half the plan height the view fits: fixed the first time it is needed (or restored with the view) so the
        // scale does not jump while slabs are edited; 10 % beyond the farthest slab, beam or load, at least 1 m.
        private double GetViewYMax()
        {
            if (_viewYMax_m > LineLoadSymbolZeroTolerance)
                return _viewYMax_m;

            double yMax = 0.0;
            if (_vm != null)
            {
                foreach (SlabSetVm s in _vm.Slabs.Where(s => s != null && s.Poly != null))
                    foreach (Point p in s.Poly)
                        yMax = Math.Max(yMax, Math.Abs(p.Y));

                foreach (TransBeamVm b in _vm.TransverseBeams.Where(b => b != null))
                    yMax = Math.Max(yMax, Math.Abs(b.Length_m));

                foreach (PointLoadVm p in _vm.PointLoads.Where(p => p != null))
                    yMax = Math.Max(yMax, Math.Abs(p.Position.Y));

                foreach (LineLoadVm l in _vm.LineLoads.Where(l => l != null))
                    yMax = Math.Max(yMax, Math.Max(Math.Abs(l.Start.Y), Math.Abs(l.End.Y)));

                foreach (AreaLoadVm a in _vm.AreaLoads.Where(a => a != null))
                    foreach (Point p in a.Polygon)
                        yMax = Math.Max(yMax, Math.Abs(p.Y));
            }

            // Example: a farthest point at y = −4 m gives 4.4 m. An empty model gives the 1 m
            // minimum.
            _viewYMax_m = Math.Max(1.0, 1.1 * yMax);
            return _viewYMax_m;
        }

        // Zooms about the point under the cursor.
        private void Canvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (EditorCanvas == null)
                return;

            Point screen = e.GetPosition(EditorCanvas);
            Point before = ScreenToWorld(screen);
            // Only the sign of Delta matters, so each wheel event is one 1.15× step, and the zoom
            // stays within 0.25 to 8.
            _zoom = Clamp(e.Delta > 0 ? _zoom * 1.15 : _zoom / 1.15, 0.25, 8.0);
            Point after = ScreenToWorld(screen);
            // The pan moves by how far the world point under the cursor drifted, so that point
            // stays fixed on screen.
            _panX_m += before.X - after.X;
            _panY_m += before.Y - after.Y;

            Redraw();
            RefreshSelectionOverlayVisuals();
            // Marks the event handled so that no parent control also scrolls.
            e.Handled = true;
        }

        private void EditorCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A new size changes ScaleX and the origin, so everything drawn must be recomputed.
            ApplyCanvasClip();
            Redraw();
            RefreshSelectionOverlayVisuals();
        }

        private void GridModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GridDisplayMode mode;
            // The item's Tag string is parsed as a GridDisplayMode. An unparsable tag, or
            // reselecting the current mode (as SyncGridModeCombo does when it selects
            // programmatically), changes nothing and pushes no state.
            if (sender is ComboBox combo && combo.SelectedItem is ComboBoxItem item && item.Tag is string tag
                && Enum.TryParse(tag, out mode) && mode != _gridDisplayMode)
            {
                _gridDisplayMode = mode;
                Redraw();
                QueuePushCanvasPersistenceStateToOwner();
            }
        }

        private void SyncGridModeCombo()
        {
            if (GridModeCombo == null)
                return;

            // Selects the item whose Tag matches the current mode. If no item matches, the
            // selection is left as it is.
            foreach (ComboBoxItem item in GridModeCombo.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag as string, _gridDisplayMode.ToString(), StringComparison.Ordinal))
                    GridModeCombo.SelectedItem = item;
            }
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        private static double SnapToStep(double value, double step)
        {
            if (step <= 0.0)
                return value;

            double snapped = Math.Round(value / step) * step;
            // Example: 1.26 with step 0.25 gives Round(5.04) × 0.25 = 1.25. Rounding to 9 decimals
            // removes float noise such as 0.30000000000000004, and tiny results, including −0,
            // become 0.
            return Math.Abs(snapped) < 1e-12 ? 0.0 : Math.Round(snapped, 9);
        }

        private static bool IsInList(double x, List<double> values, double tol)
        {
            // A null list contains nothing.
            return values != null && values.Any(v => Math.Abs(v - x) <= tol);
        }

        private static bool IsMultiple(double x, double step, double tol)
        {
            if (step <= 0.0)
                return false;

            double r = x / step;
            // The distance to the nearest multiple is measured in x's own units. Example: x =
            // 1.02, step 0.5 gives r = 2.04, so the distance is 0.04 × 0.5 = 0.02.
            return Math.Abs(r - Math.Round(r)) * step <= tol;
        }

        private static bool IsPointInsidePolygon(Point p, IList<Point> poly)
        {
            if (poly == null || poly.Count < 3)
                return false;

            bool inside = false;
            // Even-odd ray casting: j trails i, so each edge (poly[j], poly[i]) is visited once,
            // including the closing edge from the last vertex to the first.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                Point pi = poly[i];
                Point pj = poly[j];
                // The edge must straddle the horizontal line through p, with one end strictly
                // above and one not, so a shared vertex is not counted twice. The crossing must
                // also lie right of p. A straddling edge has pi.Y ≠ pj.Y, so the division is
                // defined.
                if ((pi.Y > p.Y) != (pj.Y > p.Y)
                    && p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                {
                    inside = !inside;
                }
            }

            return inside;
        }
    }
}
