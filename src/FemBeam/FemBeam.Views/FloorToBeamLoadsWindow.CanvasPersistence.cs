/*
 * Hit-tests line and area loads on the floor-layout editor canvas in screen pixels, moves line
 * loads with grid snapping, and keeps the editor view state in sync with the owning MainWindow.
 * Dragging validates the new geometry with TryResolveLineLoadHostParts before the load is changed,
 * and works from the endpoints saved at mouse-down in _origLineStart and _origLineEnd. For
 * persistence, hooks are installed once behind flags. A restore from the owner runs after Loaded,
 * and canvas interactions or view-model changes queue one background push of a captured DTO.
 * _canvasPersistenceRestoring stops those pushes while a restore is running.
 */
using FemBeam.CoreModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow : Window
    {
        /// <summary>
        /// Testuje, zda screen bod je na dějence nebo na některé šipce jejího symbolu.
        /// Vrací nejbližší zasaženou čáru.
        /// </summary>
        private LineLoadVm HitTestLineLoad(Point screen)
        {
            // Hidden loads can't be picked, so a click passes through to whatever lies under them.
            if (!_showCanvasLoads)
                return null;

            if (_vm == null || _vm.LineLoads == null)
                return null;

            // The tolerance starts at 14 px and drops to each accepted distance, so later
            // candidates must be at least as close. Because the tests use <=, an equally close
            // load met later in the loop (a lower index) replaces the earlier pick.
            double tolLineLoadPx = 14.0;
            LineLoadVm bestLine = null;

            // The loop runs backwards, from the last load (drawn on top) to the first.
            for (int i = _vm.LineLoads.Count - 1; i >= 0; i--)
            {
                var ll = _vm.LineLoads[i];
                if (ll == null)
                    continue;

                Point a = WorldToScreen(ll.Start);
                Point b = WorldToScreen(ll.End);

                // 1) Hit základní linie
                double dBase = DistancePointToSegmentPx(screen, a, b);
                // First candidate: the load line itself, between the Start and End screen points.
                if (dBase <= tolLineLoadPx)
                {
                    tolLineLoadPx = dBase;
                    bestLine = ll;
                }

                // 2) Hit symbolu úseček (takže nejde selectovat jen při kliknutí na linii)
                int segs = GetLineLoadSymbolSegmentCount(a, b);
                // prevTail carries the previous arrow's tail so the next step can test the
                // envelope segment between two tails.
                Point prevTail = new Point();
                bool hasPrevTail = false;

                // s runs from 0 to segs inclusive, giving segs+1 arrows with both ends included.
                // For example, segs = 4 gives u = 0, 0.25, 0.5, 0.75 and 1.
                for (int s = 0; s <= segs; s++)
                {
                    // u = pozice ukončení šipky na linii podél celé čáry (0..1)
                    double u = (double)s / segs;

                    Point onLine = GetLinePointAt(ll.Start, ll.End, u);

                    // The tail position depends on the load's side and its start and end totals,
                    // so the clickable symbol follows the drawn arrows.
                    Point tailWorld = GetLineLoadSymbolTailWorld(
                        ll.Start,
                        ll.End,
                        ll.Side,
                        GetLineLoadSymbolTotalStart(ll),
                        GetLineLoadSymbolTotalEnd(ll),
                        u);

                    Point pOnLine = WorldToScreen(onLine);
                    Point pTail = WorldToScreen(tailWorld);

                    // segment šipky: tail -> onLine
                    double dSeg = DistancePointToSegmentPx(screen, pTail, pOnLine);
                    if (dSeg <= tolLineLoadPx)
                    {
                        tolLineLoadPx = dSeg;
                        bestLine = ll;
                    }

                    // spojnice konců šipek (zásah i mezi šipkami)
                    if (hasPrevTail)
                    {
                        // This tests the line joining neighbouring arrow tails, so a click in the
                        // gap between two arrows on the envelope still selects the load.
                        double dSpan = DistancePointToSegmentPx(screen, prevTail, pTail);
                        if (dSpan <= tolLineLoadPx)
                        {
                            tolLineLoadPx = dSpan;
                            bestLine = ll;
                        }
                    }

                    prevTail = pTail;
                    hasPrevTail = true;
                }
            }

            return bestLine;
        }

        private AreaLoadVm HitTestAreaLoad(Point screen)
        {
            if (!_showCanvasLoads)
                return null;

            if (_vm == null || _vm.AreaLoads == null)
                return null;

            for (int i = _vm.AreaLoads.Count - 1; i >= 0; i--)
            {
                var al = _vm.AreaLoads[i];
                if (al == null || al.Polygon == null || al.Polygon.Count < 3)
                    continue;

                // Vertices are turned into screen space so the pixel tolerance below does not
                // depend on zoom.
                var poly = al.Polygon.Select(p => WorldToScreen(p)).ToList();

                // The first area that contains the point, or lies within SnapRadiusPx of one of
                // its edges, is returned. There is no nearest-distance comparison between areas,
                // so the top-most match wins.
                if (IsPointInPolygon(screen, poly) || IsPointNearPolygon(screen, poly, SnapRadiusPx))
                    return al;
            }

            return null;
        }

        private int HitTestAreaLoadVertex(AreaLoadVm area, Point screen)
        {
            // Math.Max(8.0, 16.0) always gives a 16 px tolerance.
            return HitTestAreaLoadVertex(
                area,
                screen,
                Math.Max(8.0, 16.0));
        }

        /// <summary>
        /// Returns the index of the first vertex in polygon order that lies within tolPx, not the
        /// closest one. Returns -1 when no vertex is hit or the polygon is null.
        /// </summary>
        private int HitTestAreaLoadVertex(AreaLoadVm area, Point screen, double tolPx)
        {
            if (area == null || area.Polygon == null)
                return -1;

            for (int i = 0; i < area.Polygon.Count; i++)
            {
                Point p = WorldToScreen(area.Polygon[i]);
                if ((p - screen).Length <= tolPx)
                    return i;
            }

            return -1;
        }

        private int HitTestAreaLoadEdge(AreaLoadVm area, Point screen)
        {
            // Math.Max(8.0, 14.0) always gives a 14 px tolerance.
            return HitTestAreaLoadEdge(
                area,
                screen,
                Math.Max(8.0, 14.0));
        }

        /// <summary>
        /// Edge i runs from vertex i to vertex i+1, and the modulo closes the ring, so for 4
        /// vertices edge 3 is vertex 3 to vertex 0. The nearest edge is chosen first, and -1 is
        /// returned if even that edge is farther than tolPx.
        /// </summary>
        private int HitTestAreaLoadEdge(AreaLoadVm area, Point screen, double tolPx)
        {
            if (area == null || area.Polygon == null || area.Polygon.Count < 2)
                return -1;

            int bestI = -1;
            double bestD = double.MaxValue;

            for (int i = 0; i < area.Polygon.Count; i++)
            {
                Point a = WorldToScreen(area.Polygon[i]);
                Point b = WorldToScreen(area.Polygon[(i + 1) % area.Polygon.Count]);

                double d = DistancePointToSegmentPx(screen, a, b);
                if (d < bestD)
                {
                    bestD = d;
                    bestI = i;
                }
            }

            return bestD <= tolPx ? bestI : -1;
        }

        private int HitTestAreaPlanePoint(AreaLoadVm area, Point screen)
        {
            // Math.Max(9.0, 16.0) always gives a 16 px tolerance.
            return HitTestAreaPlanePoint(
                area,
                screen,
                Math.Max(9.0, 16.0));
        }

        /// <summary>
        /// Returns 1, 2 or 3 for the plane point P1, P2 or P3 that was hit, and 0 for none. The
        /// points are checked in that order, so when points overlap on screen the lowest number
        /// wins.
        /// </summary>
        private int HitTestAreaPlanePoint(AreaLoadVm area, Point screen, double tolPx)
        {
            if (area == null)
                return 0;

            if ((WorldToScreen(area.P1.Position) - screen).Length <= tolPx)
                return 1;
            if ((WorldToScreen(area.P2.Position) - screen).Length <= tolPx)
                return 2;
            if ((WorldToScreen(area.P3.Position) - screen).Length <= tolPx)
                return 3;

            return 0;
        }


        /// <summary>
        /// Zjistí, zda klik trefil jeden z handle koncových bodů liniového zatížení.
        ///
        /// Návratové hodnoty:
        ///  0 = nic
        ///  1 = Start
        ///  2 = End
        /// </summary>
        private int HitTestLineLoadHandle(LineLoadVm load, Point screen)
        {
            if (load == null)
                return 0;

            // The handle radius is a fixed 9 px on screen. Start is tested first, so when both
            // ends fall on the same pixel the method returns 1.
            const double r = 9;

            if ((WorldToScreen(load.Start) - screen).Length <= r)
                return 1;
            if ((WorldToScreen(load.End) - screen).Length <= r)
                return 2;

            return 0;
        }


        /// <summary>
        /// Převede pozici v editoru (screen → world), omezí X na rozsah 0…Ltot a zaokrouhlí na pracovní mřížku 0,1 m.
        /// </summary>
        private Point GetSnappedCanvasWorld(Point screen)
        {
            Point mWorld = ScreenToWorld(screen);
            // Only X is clamped, to the beam length 0…_Ltot; Y is snapped but not limited. For
            // example, with _Ltot = 6 a cursor at X = 6.37 m is clamped to 6.0 m before snapping.
            return new Point(
                SnapToStep(Clamp(mWorld.X, 0.0, _Ltot), GridStep_m),
                SnapToStep(mWorld.Y, GridStep_m));
        }

        /// <summary>Aplikuje aktuální náhled přesunu celé dějnice (uloží do modelu). Vrací false při chybě geometrie.</summary>
        private bool TryMoveLineLoadWhole(LineLoadVm load, Point mouseDownWorld, Point currentWorld)
        {
            if (load == null)
                return false;

            // The offset is applied to the endpoints saved at mouse-down, not to the current ones.
            // Each call during a drag therefore gives the absolute position, and rounding does not
            // add up.
            var deltaRaw = currentWorld - mouseDownWorld;
            // Each endpoint is clamped and snapped on its own, so at a beam end the load can
            // shorten. For example, with _Ltot = 6, start 5.0, end 5.8 and an offset of +0.5, the
            // result is start 5.5 and end 6.0 (clamped), so the length falls from 0.8 m to 0.5 m.
            var newStart = new Point(
                SnapToStep(Clamp(_origLineStart.X + deltaRaw.X, 0.0, _Ltot), GridStep_m),
                SnapToStep(_origLineStart.Y + deltaRaw.Y, GridStep_m));
            var newEnd = new Point(
                SnapToStep(Clamp(_origLineEnd.X + deltaRaw.X, 0.0, _Ltot), GridStep_m),
                SnapToStep(_origLineEnd.Y + deltaRaw.Y, GridStep_m));

            // The new geometry is checked before anything is written. On failure the load keeps
            // its previous Start, End and Side, and false is returned.
            if (!TryResolveLineLoadHostParts(newStart, newEnd, load.Side, out var parts, out _))
                return false;

            load.Start = newStart;
            load.End = newEnd;
            // The load takes the side of the slab in the first resolved host part, so a move
            // across slabs can change its Side.
            if (parts.Count > 0 && parts[0].Slab != null)
                load.Side = parts[0].Slab.Side;

            return true;
        }

        private bool TryMoveLineLoadEnd(LineLoadVm load, bool moveStart, Point currentWorld)
        {
            if (load == null)
                return false;

            // No clamping or snapping happens here, so currentWorld is stored as given. The
            // endpoint that stays put is taken from the value saved at mouse-down.
            Point snapped = currentWorld;
            Point fixedPt = moveStart ? _origLineEnd : _origLineStart;
            Point trialStart = moveStart ? snapped : fixedPt;
            Point trialEnd = moveStart ? fixedPt : snapped;

            // The moved end is validated together with the fixed end before the load is changed.
            if (!TryResolveLineLoadHostParts(trialStart, trialEnd, load.Side, out var parts, out _))
                return false;

            if (moveStart)
                load.Start = snapped;
            else
                load.End = snapped;

            if (parts.Count > 0 && parts[0].Slab != null)
                load.Side = parts[0].Slab.Side;

            return true;
        }

        private static List<Point> ClonePointsList(IList<Point> pts)
        {
            // A null input gives an empty list, not null. Point is a value type, so the new list
            // holds independent copies of the coordinates.
            var list = new List<Point>();
            if (pts == null)
                return list;
            for (int i = 0; i < pts.Count; i++)
                list.Add(pts[i]);
            return list;
        }
        /// <summary>
        /// Projects p onto segment ab and clamps the parameter t to 0..1, so points beyond either
        /// end measure to the nearest endpoint. For example, a=(0,0), b=(10,0), p=(15,3) gives
        /// t=1.5, clamped to 1, so the projection is (10,0) and the distance is √34 ≈ 5.83. A
        /// segment with squared length ≤ 1e-12 is treated as the point a.
        /// </summary>
        private static double DistancePointToSegmentPx(Point p, Point a, Point b)
        {
            Vector ab = b - a;
            double abLen2 = ab.X * ab.X + ab.Y * ab.Y;

            if (abLen2 <= 1e-12)
                return (p - a).Length;

            Vector ap = p - a;
            double t = (ap.X * ab.X + ap.Y * ab.Y) / abLen2;
            t = Math.Max(0, Math.Min(1, t));

            Point proj = new Point(a.X + t * ab.X, a.Y + t * ab.Y);
            return (p - proj).Length;
        }

        private static bool IsPointNearPolygon(Point p, List<Point> poly, double tolPx)
        {
            if (poly == null || poly.Count < 2)
                return false;

            // The modulo includes the closing edge from the last vertex back to the first.
            for (int i = 0; i < poly.Count; i++)
            {
                Point a = poly[i];
                Point b = poly[(i + 1) % poly.Count];
                if (DistPointToSegment(p, a, b) <= tolPx)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Counts how many polygon edges a horizontal ray from p to the right crosses; an odd count
        /// means inside.
        /// </summary>
        private static bool IsPointInPolygon(Point p, List<Point> poly)
        {
            // ray casting
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var pi = poly[i];
                var pj = poly[j];

                // The half-open test (pi.Y > p.Y) != (pj.Y > p.Y) is false for horizontal edges,
                // so the division never has pj.Y == pi.Y. It also counts a vertex lying exactly at
                // p.Y only once.
                bool intersect = ((pi.Y > p.Y) != (pj.Y > p.Y)) &&
                                 (p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X);
                if (intersect)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Uses the same clamped projection as DistancePointToSegmentPx and returns the length
        /// through Dist.
        /// </summary>
        private static double DistPointToSegment(Point p, Point a, Point b)
        {
            var ab = b - a;
            double denom = ab.X * ab.X + ab.Y * ab.Y;
            if (denom < 1e-12)
                return Dist(p, a);

            var ap = p - a;
            double t = (ap.X * ab.X + ap.Y * ab.Y) / denom;
            t = Math.Max(0, Math.Min(1, t));
            var proj = new Point(a.X + t * ab.X, a.Y + t * ab.Y);
            return Dist(p, proj);
        }

        private static double Dist(Point a, Point b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Returns true while an area load is being placed or while any of its vertex, edge,
        /// whole-area or plane-point drags is active.
        /// </summary>
        private bool IsAreaEditingLocked()
        {
            // jakékoliv aktivní plošné zadání / editor plochy
            return _mode == ToolMode.AddAreaLoad
                   || _isPlacingAreaLoad
                   || _dragAreaLoad != null
                   || _dragAreaVertex
                   || _dragAreaEdge
                   || _dragAreaWhole
                   || _dragAreaPlanePoint;
        }

        // -----------------------------------------------------------------------
        // Správa stavu editoru (pan, zoom, mód zobrazení) u vlastníka okna.
        // -----------------------------------------------------------------------

        /// <summary>Po InitializeComponent — dodatečná napojení.</summary>
        private void InitializeCanvasPersistenceAfterConstruction()
        {
            // Each of the three entry points runs the same sequence. The install methods are
            // guarded by flags, so repeated calls do no harm. The restore is queued at Loaded
            // priority so it runs once the canvas has real ActualWidth and ActualHeight.
            InstallCanvasPersistenceHooks();
            InstallCanvasPersistenceVmHooks();
            QueueRestoreCanvasPersistenceStateFromOwner();
        }

        private void TryAttachCanvasPersistenceOwnerFromHost()
        {
            InstallCanvasPersistenceHooks();
            InstallCanvasPersistenceVmHooks();
            QueueRestoreCanvasPersistenceStateFromOwner();
        }

        public void AttachCanvasPersistenceOwner(MainWindow owner)
        {
            // A null owner keeps any owner already set; the hooks and queued restore still run.
            if (owner != null)
                _canvasPersistenceOwner = owner;

            InstallCanvasPersistenceHooks();
            InstallCanvasPersistenceVmHooks();
            QueueRestoreCanvasPersistenceStateFromOwner();
        }

        /// <summary>Stav scény v metrech; obrazovka odvozena od přiblížení kreslení (aktivní plátno) z ActualWidth/ActualHeight.</summary>
        public MainWindow.FloorLayoutCanvasStateDto CaptureCanvasPersistenceState()
        {
            // The core view state (zoom, pan in metres, fitted Y extent and grid mode) is filled
            // before the canvas block, so it is saved even if that block fails.
            var dto = new MainWindow.FloorLayoutCanvasStateDto
            {
                Scale = SafeNullableFinite(_zoom),
                OffsetX = SafeNullableFinite(_panX_m),
                OffsetY = SafeNullableFinite(_panY_m),
                FittedViewYMax_m = SafeNullableFinite(_viewYMax_m),
                GridDisplayMode = _gridDisplayMode.ToString()
            };

            try
            {
                if (EditorCanvas != null)
                {
                    dto.CanvasWidth = SafeNullableFinite(EditorCanvas.ActualWidth);
                    dto.CanvasHeight = SafeNullableFinite(EditorCanvas.ActualHeight);

                    // This matches a screen mapping with the beam span centred horizontally and Y
                    // flipped about the vertical centre. For example, w = 800, _Ltot = 6 and
                    // scaleX = 100 give span = 600 and originX = 100, so with no pan x = 0 m lands
                    // at 100 px and x = 6 m at 700 px.
                    double scaleX = SafeFinite(ScaleX, 1.0);
                    double w = Math.Max(1, EditorCanvas.ActualWidth);
                    double h = Math.Max(1, EditorCanvas.ActualHeight);
                    double span = _Ltot * scaleX;
                    double originX = 0.5 * (w - span);
                    double originY = h * 0.5;

                    dto.ViewMatrix = new MainWindow.CanvasMatrixDto
                    {
                        M11 = scaleX,
                        M12 = 0,
                        M21 = 0,
                        M22 = -scaleX,
                        OffsetX = originX - _panX_m * scaleX,
                        OffsetY = originY + _panY_m * scaleX
                    };

                    // The two canvas corners are turned back into world space. Min and max are
                    // needed because the flipped Y axis puts the larger world Y at the top-left
                    // corner.
                    Point wA = ScreenToWorld(new Point(0, 0));
                    Point wB = ScreenToWorld(new Point(w, h));
                    dto.ViewXMin_m = SafeNullableFinite(Math.Min(wA.X, wB.X));
                    dto.ViewXMax_m = SafeNullableFinite(Math.Max(wA.X, wB.X));
                    dto.ViewYMin_m = SafeNullableFinite(Math.Min(wA.Y, wB.Y));
                    dto.ViewYMax_m = SafeNullableFinite(Math.Max(wA.Y, wB.Y));
                }
            }
            catch
            {
            }

            // Editor options and the selection are captured after the view fields, and the
            // selected id depends on the kind found first.
            CaptureFloorLayoutEditorOptions(dto);
            dto.SelectedObjectKind = CaptureCanvasPersistenceSelectedKind();
            dto.SelectedObjectId = CaptureCanvasPersistenceSelectedId(dto.SelectedObjectKind);

            return dto;
        }

        public void RestoreCanvasPersistenceState(MainWindow.FloorLayoutCanvasStateDto dto)
        {
            if (dto == null)
                return;

            // While this flag is set, PropertyChanged from the view model and queued pushes are
            // ignored, so a restore can't write a half-applied state back to the owner. The
            // finally block clears it on every exit, including the early return and exceptions.
            _canvasPersistenceRestoring = true;
            try
            {
                bool changed = false;

                // changed tracks whether any field was applied; a DTO with no usable values causes
                // no redraw.
                changed |= RestoreFloorLayoutEditorOptions(dto);

                if (HasFiniteValue(dto.Scale))
                {
                    // Zoom is clamped to 0.25–8; for example, a stored 12 becomes 8.
                    _zoom = Clamp(dto.Scale.Value, 0.25, 8.0);
                    changed = true;
                }

                if (HasFiniteValue(dto.OffsetX))
                {
                    _panX_m = dto.OffsetX.Value;
                    changed = true;
                }

                if (HasFiniteValue(dto.OffsetY))
                {
                    _panY_m = dto.OffsetY.Value;
                    changed = true;
                }

                // FittedViewYMax_m is preferred. Older or partial states fall back to ViewYMax_m,
                // the top of the visible area at capture time.
                var fitYMax = HasFiniteValue(dto.FittedViewYMax_m) ? dto.FittedViewYMax_m : dto.ViewYMax_m;

                // Values at or below LineLoadSymbolZeroTolerance are ignored, and accepted values
                // are raised to at least 1.0 m, so 0.4 becomes 1.0.
                if (HasFiniteValue(fitYMax) && fitYMax.Value > LineLoadSymbolZeroTolerance)
                {
                    _viewYMax_m = Math.Max(1.0, fitYMax.Value);
                    changed = true;
                }

                // The enum is parsed without regard to case, and unknown names leave the current
                // grid mode in place.
                if (!string.IsNullOrWhiteSpace(dto.GridDisplayMode)
                    && Enum.TryParse<GridDisplayMode>(dto.GridDisplayMode, true, out var mode))
                {
                    _gridDisplayMode = mode;
                    changed = true;
                }

                if (!changed)
                    return;

                // The canvas is redrawn at once, then again at Loaded priority, when layout sizes
                // have settled.
                RedrawCanvasForPersistence();

                try
                {
                    // Redraw once more after layout has settled.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        RedrawCanvasForPersistence();
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                }
                catch
                {
                }
            }
            catch
            {
            }
            finally
            {
                _canvasPersistenceRestoring = false;
            }
        }

        public void PushCanvasPersistenceStateToOwner()
        {
            MainWindow.FloorLayoutCanvasStateDto state = CaptureCanvasPersistenceState();
            // A clone is kept as this window's fallback even when no owner is found, so a later
            // restore without an owner can still use it.
            _lastSessionFloorCanvasState = CloneCanvasPersistenceState(state);

            MainWindow owner = EnsureCanvasPersistenceOwner();
            if (owner == null)
                return;

            owner.UpdateFloorLayoutCanvasStateFromWindow(state);
        }

        private void QueueRestoreCanvasPersistenceStateFromOwner()
        {
            // If BeginInvoke throws, the restore runs at once instead.
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RestoreCanvasPersistenceStateFromOwner();
                }), DispatcherPriority.Loaded);
            }
            catch
            {
                RestoreCanvasPersistenceStateFromOwner();
            }
        }

        private void RestoreCanvasPersistenceStateFromOwner()
        {
            MainWindow owner = EnsureCanvasPersistenceOwner();
            // The owner's stored state wins; the last session copy is used only when the owner is
            // missing or returns null.
            MainWindow.FloorLayoutCanvasStateDto state = owner?.GetFloorLayoutCanvasStateForWindow();

            if (state == null)
                state = CloneCanvasPersistenceState(_lastSessionFloorCanvasState);

            if (state != null)
                RestoreCanvasPersistenceState(state);
        }

        private void InstallCanvasPersistenceHooks()
        {
            InstallCanvasPersistenceVmHooks();

            // Window events are subscribed only once, however many entry points call this.
            if (_canvasPersistenceHooksInstalled)
                return;

            _canvasPersistenceHooksInstalled = true;

            // On Loaded the view-model and canvas hooks are tried again, since _vm or EditorCanvas
            // may not have existed earlier. The state is restored before the first push is queued,
            // so the push sends the restored view rather than the defaults.
            Loaded += (_, __) =>
            {
                InstallCanvasPersistenceVmHooks();
                RestoreCanvasPersistenceStateFromOwner();
                InstallEditorCanvasPersistenceHooks();
                QueuePushCanvasPersistenceStateToOwner();
            };

            // Closing and Closed push at once instead of queueing, so the final view reaches the
            // owner without waiting on the dispatcher.
            Closing += (_, __) => PushCanvasPersistenceStateToOwner();
            Closed += (_, __) => PushCanvasPersistenceStateToOwner();
            SizeChanged += (_, __) => QueuePushCanvasPersistenceStateToOwner();

            InstallEditorCanvasPersistenceHooks();
        }

        private void InstallCanvasPersistenceVmHooks()
        {
            // The handler is attached once, and only after _vm exists; calls made before that
            // return without setting the flag.
            if (_canvasPersistenceVmHooksInstalled)
                return;

            if (_vm == null)
                return;

            _canvasPersistenceVmHooksInstalled = true;
            _vm.PropertyChanged += CanvasPersistenceVm_PropertyChanged;
        }

        private void CanvasPersistenceVm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes raised by the restore itself are ignored, so they are not pushed back to the
            // owner.
            if (_canvasPersistenceRestoring)
                return;

            if (IsFloorLayoutPersistenceVmProperty(e?.PropertyName))
                QueuePushCanvasPersistenceStateToOwner();
        }

        private static bool IsFloorLayoutPersistenceVmProperty(string name)
        {
            // An empty or null name means every property may have changed, so a push is queued.
            if (string.IsNullOrEmpty(name))
                return true;

            // Only selections, display toggles and the New* input values for slabs and point, line
            // and area loads count as state worth saving; any other property is ignored.
            switch (name)
            {
                case nameof(VM.SelectedLoadSet):
                case nameof(VM.SelectedExistingSlabLoadSet):
                case nameof(VM.SelectedSlabProp):
                case nameof(VM.ReplaceExistingLoads):
                case nameof(VM.ShowEquivalentLoads):
                case nameof(VM.ShowSlabInfoText):
                case nameof(VM.EquivalentLoadsPanelExpanded):
                case nameof(VM.SelectedEquivalentLoadGroupingMode):
                case nameof(VM.SelectedSlabColorMode):
                case nameof(VM.ApplyLoadSetToSlabs):
                case nameof(VM.ApplySlabPropToSlabs):
                case nameof(VM.NewSlabTransferMode):
                case nameof(VM.NewSlabShareToMain):
                case nameof(VM.NewSlabFillSpan):
                case nameof(VM.NewSlabIsRectangular):
                case nameof(VM.NewSlabB_m):
                case nameof(VM.NewSlabL_m):
                case nameof(VM.NewSlabL1_m):
                case nameof(VM.NewSlabL2_m):
                case nameof(VM.NewSlabGk_kNpm2):
                case nameof(VM.NewSlabQk_kNpm2):
                case nameof(VM.NewSlabSk_kNpm2):
                case nameof(VM.NewPointLoadG_kN):
                case nameof(VM.NewPointLoadQ_kN):
                case nameof(VM.NewPointLoadS_kN):
                case nameof(VM.NewPointLoadDistributionFactor):
                case nameof(VM.NewLineLoadGStart_kN):
                case nameof(VM.NewLineLoadQStart_kN):
                case nameof(VM.NewLineLoadSStart_kN):
                case nameof(VM.NewLineLoadGEnd_kN):
                case nameof(VM.NewLineLoadQEnd_kN):
                case nameof(VM.NewLineLoadSEnd_kN):
                case nameof(VM.NewLineLoadDistributionFactor):
                case nameof(VM.NewAreaLoadUseSlabGeometry):
                case nameof(VM.NewAreaLoadDistributionFactor):
                case nameof(VM.NewAreaLoadLockPlanePointsToFirstThreeVertices):
                case nameof(VM.NewAreaP1G_kNpm2):
                case nameof(VM.NewAreaP1Q_kNpm2):
                case nameof(VM.NewAreaP1S_kNpm2):
                case nameof(VM.NewAreaP2G_kNpm2):
                case nameof(VM.NewAreaP2Q_kNpm2):
                case nameof(VM.NewAreaP2S_kNpm2):
                case nameof(VM.NewAreaP3G_kNpm2):
                case nameof(VM.NewAreaP3Q_kNpm2):
                case nameof(VM.NewAreaP3S_kNpm2):
                    return true;

                default:
                    return false;
            }
        }

        private void InstallEditorCanvasPersistenceHooks()
        {
            if (_editorCanvasPersistenceHooksInstalled)
                return;

            if (EditorCanvas == null)
                return;

            _editorCanvasPersistenceHooksInstalled = true;

            // Pushes are queued so panning/dragging stays responsive.
            EditorCanvas.SizeChanged += (_, __) => QueuePushCanvasPersistenceStateToOwner();
            // AddHandler with handledEventsToo set to true still fires when the canvas's own
            // handlers mark the event handled, so pan, zoom and drag handlers can't hide changes
            // from persistence.
            EditorCanvas.AddHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler((_, __) => QueuePushCanvasPersistenceStateToOwner()), true);
            EditorCanvas.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, __) => QueuePushCanvasPersistenceStateToOwner()), true);
            EditorCanvas.AddHandler(UIElement.MouseRightButtonUpEvent, new MouseButtonEventHandler((_, __) => QueuePushCanvasPersistenceStateToOwner()), true);
            EditorCanvas.AddHandler(UIElement.MouseUpEvent, new MouseButtonEventHandler((_, __) => QueuePushCanvasPersistenceStateToOwner()), true);
            EditorCanvas.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler((sender, e) =>
            {
                // Moves count only while a button is held, that is during a drag or pan; plain
                // hovering queues nothing.
                if (e.LeftButton == MouseButtonState.Pressed
                    || e.MiddleButton == MouseButtonState.Pressed
                    || e.RightButton == MouseButtonState.Pressed)
                {
                    QueuePushCanvasPersistenceStateToOwner();
                }
            }), true);
        }

        private void QueuePushCanvasPersistenceStateToOwner()
        {
            // Pushes are skipped until the window hooks exist, so nothing is sent during
            // construction.
            if (!_canvasPersistenceHooksInstalled)
                return;

            // At most one push is pending at a time, so a stream of mouse moves becomes one
            // Background-priority capture.
            if (_canvasPersistenceRestoring || _canvasPersistencePushQueued)
                return;

            _canvasPersistencePushQueued = true;

            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The flag is cleared before the push, so events raised during or after it can
                    // queue a fresh one.
                    _canvasPersistencePushQueued = false;
                    PushCanvasPersistenceStateToOwner();
                }), DispatcherPriority.Background);
            }
            catch
            {
                // If BeginInvoke throws, the flag is cleared and the push runs at once.
                _canvasPersistencePushQueued = false;
                PushCanvasPersistenceStateToOwner();
            }
        }

        private MainWindow EnsureCanvasPersistenceOwner()
        {
            if (_canvasPersistenceOwner != null)
                return _canvasPersistenceOwner;

            // A found owner is cached; a null result is not, so later calls search again.
            _canvasPersistenceOwner = FindCanvasPersistenceOwner();
            return _canvasPersistenceOwner;
        }

        private MainWindow FindCanvasPersistenceOwner()
        {
            try
            {
                // The window's own Owner is tried first. Otherwise the first MainWindow among the
                // application's open windows is used.
                if (Owner is MainWindow owner)
                    return owner;
            }
            catch
            {
            }

            try
            {
                if (Application.Current != null && Application.Current.Windows != null)
                {
                    foreach (Window w in Application.Current.Windows)
                    {
                        if (w is MainWindow mw)
                            return mw;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private void RedrawCanvasForPersistence()
        {
            try
            {
                // Each step has its own try block, so a failure in grouping or redraw does not
                // stop the steps after it. The order is grid grouping, then the canvas redraw,
                // then the selection overlays.
                ApplyEquivalentLoadsGridGrouping();
            }
            catch
            {
            }

            try
            {
                Redraw();
            }
            catch
            {
            }

            try
            {
                RefreshSelectionOverlayVisuals();
            }
            catch
            {
            }
        }
    }
}
