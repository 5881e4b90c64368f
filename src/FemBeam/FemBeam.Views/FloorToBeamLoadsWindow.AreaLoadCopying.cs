/*
 * Geometry checks and the copy workflow for area loads drawn in the floor-load editor. A
 * right-click on the selected load in Select mode opens a context menu, and each entry calls
 * CopySelectedAreaLoad with a direction. That call fills in blank names, then steps the load's
 * polygon outward in multiples of its own size until a translated copy stays inside the span, lies
 * within slabs on the same side and does not overlap any other area load. The first valid copy is
 * added, selected and pushed to the view. The file also holds the polygon validity checks, segment
 * intersection helpers and line-load evaluation helpers that the editor shares.
 */
using FemBeam.FloorLoads;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#nullable enable

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow : Window
    {
        // ---------------- Self-intersection check ----------------
        private bool IsValidEditablePolygon(IList<Point> poly, FloorSide side)
        {
            // Callers without a transfer mode get the DirectToMainBeam rules for the height check
            // in step 5.
            return IsValidEditablePolygon(poly, side, FloorLoadTransferMode.DirectToMainBeam);
        }

        /// <summary>
        /// Coordinates are in world units: x runs along the beam from 0 to _Ltot, Left-side floors
        /// lie at y &gt;= 0 and Right-side floors at y &lt;= 0. Each check returns false at the
        /// first failure, so the cheap per-vertex tests run before the pairwise self-intersection
        /// scan.
        /// </summary>
        private bool IsValidEditablePolygon(IList<Point> poly, FloorSide side, FloorLoadTransferMode transferMode)
        {
            // At least three vertices are needed to enclose an area; null or shorter lists are
            // rejected.
            if (poly == null || poly.Count < 3) return false;

            // 1) Finite coordinates + basic global-bounds checks
            foreach (var p in poly)
            {
                if (double.IsNaN(p.X) || double.IsNaN(p.Y) ||
                    double.IsInfinity(p.X) || double.IsInfinity(p.Y))
                    return false;

                // Stay inside the beam span
                if (p.X < -1e-6 || p.X > _Ltot + 1e-6)
                    return false;

                // Stay within the side band
                if (side == FloorSide.Left && p.Y < -1e-6)
                    return false;
                // A 1e-6 tolerance on each bound lets vertices that sit exactly on the beam line
                // or span ends pass despite rounding.
                if (side == FloorSide.Right && p.Y > 1e-6)
                    return false;
            }

            // 2) Minimum edge length
            for (int i = 0; i < poly.Count; i++)
            {
                // The modulo adds the closing edge from the last vertex back to the first.
                int j = (i + 1) % poly.Count;
                if (Dist(poly[i], poly[j]) < MinEdgeLen_m)
                    return false;
            }

            // 3) Non-degenerate area
            if (Math.Abs(SignedArea2(poly)) < 2e-2) return false;

            // 4) No self-intersections
            if (HasSelfIntersection(poly)) return false;

            // 5) Minimum bounding-box extent
            double minX = poly.Min(p => p.X);
            double maxX = poly.Max(p => p.X);
            if (maxX - minX < MinEdgeLen_m) return false;

            double minY = poly.Min(p => p.Y);
            double maxY = poly.Max(p => p.Y);
            if (transferMode == FloorLoadTransferMode.DirectToMainBeam)
            {
                // In direct mode the load spans from the beam line y = 0 outward, so only the far
                // edge counts: maxY for Left, minY for Right. A Left polygon with y between 0 and
                // 0.2 passes only if 0.2 is at least MinEdgeLen_m.
                double spanHeight = (side == FloorSide.Left) ? maxY : minY;
                if (Math.Abs(spanHeight) < MinEdgeLen_m) return false;
            }
            else
            {
                // For other transfer modes the polygon need not reach the beam, so its own
                // vertical extent is checked instead.
                if (Math.Abs(maxY - minY) < MinEdgeLen_m) return false;
            }

            // The last gate applies the slab-length limits for this side and mode.
            if (!SlabLengthsWithinLimit(poly, side, transferMode)) return false;

            return true;
        }

        /// <summary>
        /// Shoelace sum that returns twice the signed area, positive for counterclockwise order
        /// with y up. The unit square (0,0),(1,0),(1,1),(0,1) gives 2. A null or empty list gives
        /// 0.
        /// </summary>
        private static double SignedArea2(IList<Point> poly)
        {
            double a = 0;
            if (poly == null) return a;
            for (int i = 0; i < poly.Count; i++)
            {
                int j = (i + 1) % poly.Count;
                a += poly[i].X * poly[j].Y - poly[j].X * poly[i].Y;
            }
            return a; // 2×signed area
        }

        /// <summary>
        /// Plain mean of the vertices, not the area centroid, so clustered vertices pull it toward
        /// them. An empty or null list returns (0,0).
        /// </summary>
        private static Point GetPolygonAveragePoint(IList<Point> poly)
        {
            if (poly == null || poly.Count == 0)
                return default;

            double sx = 0.0;
            double sy = 0.0;
            for (int i = 0; i < poly.Count; i++)
            {
                sx += poly[i].X;
                sy += poly[i].Y;
            }

            return new Point(sx / poly.Count, sy / poly.Count);
        }

        /// <summary>
        /// The Rect constructor from two corners gives the axis-aligned box. Callers test for
        /// Rect.Empty, which is returned for null or empty input.
        /// </summary>
        private static Rect GetPolygonBounds(IList<Point> poly)
        {
            if (poly == null || poly.Count == 0)
                return Rect.Empty;

            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;

            for (int i = 0; i < poly.Count; i++)
            {
                Point p = poly[i];
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }

            return new Rect(new Point(minX, minY), new Point(maxX, maxY));
        }

        /// <summary>
        /// The foot of the perpendicular is found as t along a-&gt;b and clamped to [0,1], so
        /// points beyond an end measure to that end. For p=(1,1), a=(0,0), b=(2,0): t=0.5, foot
        /// (1,0), distance 1. A zero-length segment falls back to the distance to a.
        /// </summary>
        private static double DistancePointToSegment(Point p, Point a, Point b)
        {
            double vx = b.X - a.X;
            double vy = b.Y - a.Y;
            double wx = p.X - a.X;
            double wy = p.Y - a.Y;
            double vv = vx * vx + vy * vy;
            if (vv <= 1e-12)
                return (p - a).Length;

            double t = (wx * vx + wy * vy) / vv;
            t = Clamp(t, 0.0, 1.0);

            double px = a.X + t * vx;
            double py = a.Y + t * vy;
            double dx = p.X - px;
            double dy = p.Y - py;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Every edge, including the closing one, is tested against tol. With only two points both
        /// edges cover the same segment.
        /// </summary>
        private static bool IsPointOnPolygonBoundary(Point p, IList<Point> poly, double tol)
        {
            if (poly == null || poly.Count < 2)
                return false;

            for (int i = 0; i < poly.Count; i++)
            {
                Point a = poly[i];
                Point b = poly[(i + 1) % poly.Count];
                if (DistancePointToSegment(p, a, b) <= tol)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Combines the polygon interior test with the boundary tolerance so points on an edge
        /// count as contained.
        /// </summary>
        private static bool IsPointInsideOrOnPolygon(Point p, IList<Point> poly, double tol)
        {
            return IsPointInsidePolygon(p, poly) || IsPointOnPolygonBoundary(p, poly, tol);
        }

        /// <summary>
        /// Builds a new list and leaves the input unchanged. A null polygon yields an empty list.
        /// </summary>
        private static List<Point> TranslatePolygon(IList<Point> poly, Vector offset)
        {
            List<Point> result = new List<Point>();
            if (poly == null)
                return result;

            for (int i = 0; i < poly.Count; i++)
                result.Add(poly[i] + offset);

            return result;
        }

        /// <summary>
        /// Names are compared trimmed and case-insensitively. With "Area load 1" and "area load 2"
        /// present, this returns "Area load 3".
        /// </summary>
        private string GetNextDefaultAreaLoadName()
        {
            HashSet<string> existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_vm != null && _vm.AreaLoads != null)
            {
                for (int i = 0; i < _vm.AreaLoads.Count; i++)
                {
                    AreaLoadVm? item = _vm.AreaLoads[i];
                    if (item != null && !string.IsNullOrWhiteSpace(item.Name))
                        existingNames.Add(item.Name.Trim());
                }
            }

            int index = 1;
            string candidate;
            do
            {
                candidate = "Area load " + index.ToString(CultureInfo.InvariantCulture);
                index++;
            }
            while (existingNames.Contains(candidate));

            return candidate;
        }

        /// <summary>
        /// A blank base becomes "Area load". The base is returned as is when free, otherwise
        /// numbered suffixes start at 2. With "Slab" and "Slab 2" taken, this returns "Slab 3".
        /// </summary>
        private string GetUniqueAreaLoadName(string baseName)
        {
            string baseValue = string.IsNullOrWhiteSpace(baseName) ? "Area load" : baseName.Trim();
            HashSet<string> existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (_vm != null && _vm.AreaLoads != null)
            {
                for (int i = 0; i < _vm.AreaLoads.Count; i++)
                {
                    AreaLoadVm? item = _vm.AreaLoads[i];
                    if (item != null && !string.IsNullOrWhiteSpace(item.Name))
                        existingNames.Add(item.Name.Trim());
                }
            }

            if (!existingNames.Contains(baseValue))
                return baseValue;

            int suffix = 2;
            while (existingNames.Contains(baseValue + " " + suffix.ToString(CultureInfo.InvariantCulture)))
                suffix++;

            return baseValue + " " + suffix.ToString(CultureInfo.InvariantCulture);
        }

        private string GetCopiedAreaLoadName(AreaLoadVm source)
        {
            string baseName = source != null && !string.IsNullOrWhiteSpace(source.Name)
                ? source.Name.Trim()
                : "Area load";
            // A source named "Roof" gives "Roof copy", then "Roof copy 2" for the next copy.
            return GetUniqueAreaLoadName(baseName + " copy");
        }

        /// <summary>
        /// The first pass collects every existing name so generated names cannot collide with a
        /// name that appears later in the list.
        /// </summary>
        private void EnsureAreaLoadNames()
        {
            if (_vm == null || _vm.AreaLoads == null)
                return;

            HashSet<string> existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _vm.AreaLoads.Count; i++)
            {
                AreaLoadVm? item = _vm.AreaLoads[i];
                if (item != null && !string.IsNullOrWhiteSpace(item.Name))
                    existingNames.Add(item.Name.Trim());
            }

            // fallbackIndex is shared across all blank items, and each new name joins the set, so
            // two blank loads get distinct numbers.
            int fallbackIndex = 1;
            for (int i = 0; i < _vm.AreaLoads.Count; i++)
            {
                AreaLoadVm? item = _vm.AreaLoads[i];
                if (item == null || !string.IsNullOrWhiteSpace(item.Name))
                    continue;

                string candidate;
                do
                {
                    candidate = "Area load " + fallbackIndex.ToString(CultureInfo.InvariantCulture);
                    fallbackIndex++;
                }
                while (existingNames.Contains(candidate));

                item.Name = candidate;
                existingNames.Add(candidate);
            }
        }

        /// <summary>
        /// Only slabs on the requested side with at least three vertices are tested. A point passes
        /// if any single slab contains it within 1e-6.
        /// </summary>
        private bool IsPointInsideAnySlabOrOnBoundary(Point p, FloorSide side)
        {
            if (_vm == null)
                return false;

            for (int i = 0; i < _vm.Slabs.Count; i++)
            {
                SlabSetVm slab = _vm.Slabs[i];
                if (slab == null || slab.Side != side)
                    continue;

                if (slab.Poly == null || slab.Poly.Count < 3)
                    continue;

                if (IsPointInsideOrOnPolygon(p, slab.Poly, 1e-6))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Containment is sampled rather than exact: each vertex, each edge midpoint and the vertex
        /// mean, 2n+1 points for n vertices. Each point must lie in some slab of that side, not
        /// necessarily the same one, so a polygon spanning adjacent slabs can pass.
        /// </summary>
        private bool IsAreaLoadCopyCandidateInsideSlabs(IList<Point> polygon, FloorSide side)
        {
            if (polygon == null || polygon.Count < 3)
                return false;

            List<Point> checkPoints = new List<Point>();
            for (int i = 0; i < polygon.Count; i++)
            {
                Point a = polygon[i];
                Point b = polygon[(i + 1) % polygon.Count];
                checkPoints.Add(a);
                checkPoints.Add(new Point(0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y)));
            }

            checkPoints.Add(GetPolygonAveragePoint(polygon));

            for (int i = 0; i < checkPoints.Count; i++)
            {
                if (!IsPointInsideAnySlabOrOnBoundary(checkPoints[i], side))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reports overlap if a vertex of either polygon lies inside the other, or if any pair of
        /// edges crosses properly. Edges that only touch or run along each other do not count as
        /// crossings, so neighbouring loads that share an edge are not reported by the crossing
        /// test.
        /// </summary>
        private bool DoesPolygonStrictlyOverlap(IList<Point> a, IList<Point> b)
        {
            if (a == null || b == null || a.Count < 3 || b.Count < 3)
                return false;

            for (int i = 0; i < a.Count; i++)
            {
                if (IsPointInsidePolygon(a[i], b))
                    return true;
            }

            for (int i = 0; i < b.Count; i++)
            {
                if (IsPointInsidePolygon(b[i], a))
                    return true;
            }

            for (int i = 0; i < a.Count; i++)
            {
                Point p1 = a[i];
                Point p2 = a[(i + 1) % a.Count];

                for (int j = 0; j < b.Count; j++)
                {
                    Point q1 = b[j];
                    Point q2 = b[(j + 1) % b.Count];
                    if (SegmentsIntersect(p1, p2, q1, q2))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The source is skipped by reference so the copy is not tested against the load it comes
        /// from. The bounding-box test filters out distant loads before the pairwise edge scan.
        /// </summary>
        private bool DoesAreaLoadOverlapOtherAreaLoads(AreaLoadVm source, IList<Point> candidatePolygon)
        {
            if (_vm == null || candidatePolygon == null || candidatePolygon.Count < 3)
                return false;

            Rect candidateBounds = GetPolygonBounds(candidatePolygon);

            for (int i = 0; i < _vm.AreaLoads.Count; i++)
            {
                AreaLoadVm? other = _vm.AreaLoads[i];
                if (other == null || ReferenceEquals(other, source))
                    continue;
                if (other.Polygon == null || other.Polygon.Count < 3)
                    continue;

                Rect otherBounds = GetPolygonBounds(other.Polygon);
                if (!candidateBounds.IntersectsWith(otherBounds))
                    continue;

                if (DoesPolygonStrictlyOverlap(candidatePolygon, other.Polygon))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only bounds, slab containment and overlap are checked here. The candidate is a pure
        /// translation of an existing load, so its edge lengths, area and lack of self-intersection
        /// carry over unchanged.
        /// </summary>
        private bool IsAreaLoadCopyCandidateValid(AreaLoadVm source, IList<Point> candidatePolygon)
        {
            if (source == null || candidatePolygon == null || candidatePolygon.Count < 3)
                return false;

            for (int i = 0; i < candidatePolygon.Count; i++)
            {
                Point p = candidatePolygon[i];
                if (p.X < -1e-6 || p.X > _Ltot + 1e-6)
                    return false;
                if (source.Side == FloorSide.Left && p.Y < -1e-6)
                    return false;
                if (source.Side == FloorSide.Right && p.Y > 1e-6)
                    return false;
            }

            if (!IsAreaLoadCopyCandidateInsideSlabs(candidatePolygon, source.Side))
                return false;

            if (DoesAreaLoadOverlapOtherAreaLoads(source, candidatePolygon))
                return false;

            return true;
        }

        private AreaLoadVm? CloneAreaLoadWithOffset(AreaLoadVm source, Vector offset)
        {
            if (source == null)
                return null;

            // UseSlabGeometry is forced off so the copy keeps its own translated polygon.
            AreaLoadVm copy = new AreaLoadVm
            {
                Name = GetCopiedAreaLoadName(source),
                Side = source.Side,
                UseSlabGeometry = false,
                DistributionFactor = source.DistributionFactor,
                LockPlanePointsToFirstThreeVertices = source.LockPlanePointsToFirstThreeVertices
            };

            List<Point> translatedPolygon = TranslatePolygon(source.Polygon, offset);
            for (int i = 0; i < translatedPolygon.Count; i++)
                copy.Polygon.Add(translatedPolygon[i]);

            // The three plane points move with the polygon, and their load intensities are copied
            // unchanged.
            copy.P1.Position = source.P1.Position + offset;
            copy.P1.Gk_kNpm2 = source.P1.Gk_kNpm2;
            copy.P1.Qk_kNpm2 = source.P1.Qk_kNpm2;
            copy.P1.Sk_kNpm2 = source.P1.Sk_kNpm2;

            copy.P2.Position = source.P2.Position + offset;
            copy.P2.Gk_kNpm2 = source.P2.Gk_kNpm2;
            copy.P2.Qk_kNpm2 = source.P2.Qk_kNpm2;
            copy.P2.Sk_kNpm2 = source.P2.Sk_kNpm2;

            copy.P3.Position = source.P3.Position + offset;
            copy.P3.Gk_kNpm2 = source.P3.Gk_kNpm2;
            copy.P3.Qk_kNpm2 = source.P3.Qk_kNpm2;
            copy.P3.Sk_kNpm2 = source.P3.Sk_kNpm2;

            // The sync runs only after Polygon and P1 to P3 have been filled in.
            if (copy.LockPlanePointsToFirstThreeVertices)
                SyncLockedAreaPlanePoints(copy);

            return copy;
        }

        /// <summary>
        /// The step is the polygon's width for horizontal copies and its height for vertical ones,
        /// never less than GridStep_m. A 3 wide by 2 high polygon gives (3,0) for Right and (0,-2)
        /// for Down. The default branch handles Down and any other enum value.
        /// </summary>
        private static Vector GetAreaLoadCopyOffset(Rect bounds, AreaLoadCopyDirection direction)
        {
            double offsetX = Math.Max(GridStep_m, bounds.Width);
            double offsetY = Math.Max(GridStep_m, bounds.Height);

            switch (direction)
            {
                case AreaLoadCopyDirection.Right:
                    return new Vector(offsetX, 0.0);
                case AreaLoadCopyDirection.Left:
                    return new Vector(-offsetX, 0.0);
                case AreaLoadCopyDirection.Up:
                    return new Vector(0.0, offsetY);
                default:
                    return new Vector(0.0, -offsetY);
            }
        }

        /// <summary>
        /// The interior test runs in world coordinates. The edge proximity test runs in screen
        /// pixels, so the 8 px tolerance is the same at every zoom level.
        /// </summary>
        private bool IsScreenPointInsideOrNearPolygon(Point screenPoint, IList<Point> polygon)
        {
            if (polygon == null || polygon.Count < 3)
                return false;

            Point world = ScreenToWorld(screenPoint);
            if (IsPointInsidePolygon(world, polygon))
                return true;

            const double hitTolerancePx = 8.0;
            for (int i = 0; i < polygon.Count; i++)
            {
                Point a = WorldToScreen(polygon[i]);
                Point b = WorldToScreen(polygon[(i + 1) % polygon.Count]);
                if (DistancePointToSegment(screenPoint, a, b) <= hitTolerancePx)
                    return true;
            }

            return false;
        }

        private MenuItem BuildAreaLoadCopyMenuItem(string header, AreaLoadCopyDirection direction)
        {
            MenuItem item = new MenuItem { Header = header };
            // The lambda captures only the direction. CopySelectedAreaLoad reads the selection
            // when the item is clicked.
            item.Click += (s, e) => CopySelectedAreaLoad(direction);
            return item;
        }

        private void ShowSelectedAreaLoadContextMenu()
        {
            if (EditorCanvas == null || _vm == null || _vm.SelectedAreaLoad == null)
                return;

            // A new menu is built on each call and opened at the mouse position by setting IsOpen.
            ContextMenu menu = new ContextMenu();
            menu.PlacementTarget = EditorCanvas;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.Items.Add(BuildAreaLoadCopyMenuItem("+ →  Copy right", AreaLoadCopyDirection.Right));
            menu.Items.Add(BuildAreaLoadCopyMenuItem("+ ←  Copy left", AreaLoadCopyDirection.Left));
            menu.Items.Add(BuildAreaLoadCopyMenuItem("+ ↑  Copy up", AreaLoadCopyDirection.Up));
            menu.Items.Add(BuildAreaLoadCopyMenuItem("+ ↓  Copy down", AreaLoadCopyDirection.Down));
            menu.IsOpen = true;
        }

        private bool TryCopySelectedAreaLoadInDirection(AreaLoadVm source, AreaLoadCopyDirection direction)
        {
            if (_vm == null || source == null)
                return false;

            Rect bounds = GetPolygonBounds(source.Polygon);
            if (bounds.IsEmpty)
                return false;

            // Candidates are tried at 1, 2, … 200 times the step, and the first that passes
            // validation is used. With a width of 2 and Right, offsets 2, 4, 6 … are tried, which
            // skips over occupied spots to the next free slot.
            Vector singleStep = GetAreaLoadCopyOffset(bounds, direction);
            const int maxSearchSteps = 200;

            for (int step = 1; step <= maxSearchSteps; step++)
            {
                Vector offset = new Vector(singleStep.X * step, singleStep.Y * step);
                List<Point> translatedCandidate = TranslatePolygon(source.Polygon, offset);
                if (!IsAreaLoadCopyCandidateValid(source, translatedCandidate))
                    continue;

                AreaLoadVm? copy = CloneAreaLoadWithOffset(source, offset);
                if (copy == null)
                    return false;

                // After adding and selecting the copy, the model-changed notification, redraw and
                // live update run in that order.
                _vm.AreaLoads.Add(copy);
                _vm.SelectedAreaLoad = copy;
                _vm.RaiseModelChanged();
                Redraw();
                TryPushLiveUpdate();
                return true;
            }

            return false;
        }

        private void CopySelectedAreaLoad(AreaLoadCopyDirection direction)
        {
            if (_vm == null || _vm.SelectedAreaLoad == null)
                return;

            // Blank names are filled first, so copied names are generated against a complete set
            // of existing names.
            EnsureAreaLoadNames();

            AreaLoadVm source = _vm.SelectedAreaLoad;
            if (TryCopySelectedAreaLoadInDirection(source, direction))
                return;

            // If the chosen direction finds no spot, Left is tried as a fallback. It is not
            // retried when Left was already the chosen direction.
            if (direction != AreaLoadCopyDirection.Left && TryCopySelectedAreaLoadInDirection(source, AreaLoadCopyDirection.Left))
                return;

            // The message states whether the Left fallback was also tried.
            MessageBox.Show(
                direction == AreaLoadCopyDirection.Left
                    ? "No free space was found to the left for a copied area load."
                    : "No free space was found in the chosen direction. The load was also checked for free space to the left, but no valid copy position was found.",
                "Area load",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void Canvas_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_vm == null || EditorCanvas == null)
                return;

            if (_mode != ToolMode.Select)
                return;

            // The menu is suppressed in the other tool modes and while shared presets are being
            // applied or a load is being placed.
            if (_isApplySharedPresetsMode || _isPlacingAreaLoad || _isPlacingLineLoad)
                return;

            AreaLoadVm? selected = _vm.SelectedAreaLoad;
            if (selected == null || selected.Polygon == null || selected.Polygon.Count < 3)
                return;

            Point clickScreen = e.GetPosition(EditorCanvas);
            if (!IsScreenPointInsideOrNearPolygon(clickScreen, selected.Polygon))
                return;

            ShowSelectedAreaLoadContextMenu();
            // Marking the event handled stops it from routing further once the copy menu has
            // opened.
            e.Handled = true;
        }



        // ---- low-level geometry helpers ----

        private static bool HasSelfIntersection(IList<Point> poly)
        {
            // Each unordered pair of edges is tested once (j > i). Adjacent pairs, including the
            // first and last edge, are skipped because they share a vertex. A triangle has no
            // non-adjacent pairs and always passes. A quadrilateral tests edges 0 with 2 and 1
            // with 3.
            int n = poly.Count;
            // For each edge, check intersection with every non-adjacent edge
            for (int i = 0; i < n; i++)
            {
                var a1 = poly[i];
                var a2 = poly[(i + 1) % n];

                // Compare segment i with segment j (non-adjacent only)
                for (int j = i + 1; j < n; j++)
                {
                    // Skip adjacent edges
                    int edgeDist = Math.Abs(i - j);
                    if (edgeDist <= 1 || (i == 0 && j == n - 1))
                        continue;

                    var b1 = poly[j];
                    var b2 = poly[(j + 1) % n];

                    if (SegmentsIntersect(a1, a2, b1, b2))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only proper crossings count: each segment's ends must lie strictly on opposite sides of
        /// the other. Any zero orientation, from a touching endpoint or a collinear overlap,
        /// returns false.
        /// </summary>
        private static bool SegmentsIntersect(Point p1, Point p2, Point q1, Point q2)
        {
            double o1 = Orient(p1, p2, q1);
            double o2 = Orient(p1, p2, q2);
            double o3 = Orient(q1, q2, p1);
            double o4 = Orient(q1, q2, p2);

            if (((o1 > 0 && o2 < 0) || (o1 < 0 && o2 > 0)) &&
                ((o3 > 0 && o4 < 0) || (o3 < 0 && o4 > 0)))
                return true;

            return false;
        }

        /// <summary>
        /// Twice the signed area of triangle abc. It is positive when c lies left of a-&gt;b with y
        /// up, zero when the points are collinear.
        /// </summary>
        private static double Orient(Point a, Point b, Point c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>
        /// The x range is widened by LineLoadSymbolZeroTolerance. A vertical segment at x returns
        /// its midpoint y. Otherwise y is interpolated: a=(0,0), b=(2,4), x=1 gives t=0.5 and y=2.
        /// </summary>
        private static bool TryIntersectSegmentWithVerticalLine(Point a, Point b, double x, out double y)
        {
            y = 0.0;

            double minX = Math.Min(a.X, b.X);
            double maxX = Math.Max(a.X, b.X);
            if (x < minX - LineLoadSymbolZeroTolerance || x > maxX + LineLoadSymbolZeroTolerance)
                return false;

            if (Math.Abs(a.X - b.X) <= 1e-12)
            {
                if (Math.Abs(x - a.X) <= LineLoadSymbolZeroTolerance)
                {
                    y = 0.5 * (a.Y + b.Y);
                    return true;
                }
                return false;
            }

            double t = (x - a.X) / (b.X - a.X);
            if (t < -1e-9 || t > 1.0 + 1e-9)
                return false;

            y = a.Y + t * (b.Y - a.Y);
            return true;
        }

        /// <summary>
        /// Linear interpolation of the segment's intensity at x, with 0 returned outside the
        /// tolerance-widened range and for zero-length segments. Because t is measured from X0,
        /// reversed segments also work. X0=0, X1=4, Q0=2, Q1=6 at x=1 gives t=0.25 and a value of
        /// 3.
        /// </summary>
        private static double EvalDistAt(GlobalDistSeg s, double x)
        {
            double x0 = s.X0_m;
            double x1 = s.X1_m;

            double minX = Math.Min(x0, x1);
            double maxX = Math.Max(x0, x1);

            if (x < minX - LineLoadSymbolZeroTolerance || x > maxX + LineLoadSymbolZeroTolerance)
                return 0.0;

            if (Math.Abs(x1 - x0) < 1e-12)
                return 0.0;

            double t = (x - x0) / (x1 - x0);
            // Clamping returns the end value for x just outside the segment but within the
            // tolerance.
            t = Math.Max(0.0, Math.Min(1.0, t));
            return s.Q0_kNpm + (s.Q1_kNpm - s.Q0_kNpm) * t;
        }

    }
}
