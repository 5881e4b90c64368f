/*
 * Builds the grid of equivalent main-beam loads and keeps it in step with the editor selection.
 * RefreshEquivalentLoadRows clears _vm.EquivalentLoadRows and refills it from every slab, point
 * load, line load and area load, turning each source into distributed or point rows for the G, Q
 * and S load types. Slabs and area parts in DirectToMainBeam mode are integrated here from polygon
 * depth or sampled intensity. Other modes go through FloorToBeamLoadCalculator.Generate together
 * with the transverse beams. Picking a grid row selects its source object, and a selection in the
 * editor highlights the rows whose SourceObject matches. _suppressEquivalentGridSelectionSync is
 * raised while this code changes rows or the selected row, so those changes do not feed back into
 * the grid's SelectionChanged handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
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
        /// Regroups and resorts the default collection view of EquivalentLoadRows to match
        /// _vm.SelectedEquivalentLoadGroupingMode. Object mode groups by SourceGroupName, and every
        /// other mode value falls into type grouping, which puts the type key first. The property
        /// names are plain strings, so they must match the row type's properties exactly because
        /// nothing checks them at compile time.
        /// </summary>
        private void ApplyEquivalentLoadsGridGrouping()
        {
            if (_vm == null || _vm.EquivalentLoadRows == null)
            {
                return;
            }

            // The default view is shared by every control bound to this same collection instance,
            // so the grouping set here shows in all of them.
            ICollectionView view = CollectionViewSource.GetDefaultView(_vm.EquivalentLoadRows);
            if (view == null)
            {
                return;
            }

            // This is an ordinal comparison against the label constant, so a mode string that
            // differs in any way, including letter case, is treated as type grouping.
            bool byObject = string.Equals(_vm.SelectedEquivalentLoadGroupingMode, EquivalentLoadGroupByObjectLabel, StringComparison.Ordinal);

            // Both description lists are cleared before new entries are added, so repeated calls
            // replace the grouping instead of stacking extra levels.
            view.GroupDescriptions.Clear();
            view.SortDescriptions.Clear();

            if (byObject)
            {
                view.GroupDescriptions.Add(new PropertyGroupDescription("SourceGroupName"));
                // Sort descriptions apply in the order they are added. Within one source group,
                // rows are ordered by source kind, then name, then load type, then start x.
                view.SortDescriptions.Add(new SortDescription("SourceSortKey", ListSortDirection.Ascending));
                view.SortDescriptions.Add(new SortDescription("SourceName", ListSortDirection.Ascending));
                view.SortDescriptions.Add(new SortDescription("TypeSortKey", ListSortDirection.Ascending));
                view.SortDescriptions.Add(new SortDescription("X0Sort", ListSortDirection.Ascending));
            }
            else
            {
                view.GroupDescriptions.Add(new PropertyGroupDescription("TypeGroupName"));
                view.SortDescriptions.Add(new SortDescription("TypeSortKey", ListSortDirection.Ascending));
                view.SortDescriptions.Add(new SortDescription("SourceSortKey", ListSortDirection.Ascending));
                view.SortDescriptions.Add(new SortDescription("SourceName", ListSortDirection.Ascending));
                view.SortDescriptions.Add(new SortDescription("X0Sort", ListSortDirection.Ascending));
            }

            view.Refresh();
        }

        private void EquivalentLoadsGroupByType_Click(object sender, RoutedEventArgs e)
        {
            SetEquivalentLoadsGrouping(EquivalentLoadGroupByTypeLabel);
        }

        private void EquivalentLoadsGroupByObject_Click(object sender, RoutedEventArgs e)
        {
            SetEquivalentLoadsGrouping(EquivalentLoadGroupByObjectLabel);
        }

        /// <summary>
        /// The mode is stored on the view model before regrouping, because
        /// ApplyEquivalentLoadsGridGrouping reads the mode back from _vm rather than taking it as
        /// an argument.
        /// </summary>
        private void SetEquivalentLoadsGrouping(string mode)
        {
            if (_vm == null)
            {
                return;
            }

            _vm.SelectedEquivalentLoadGroupingMode = mode;
            ApplyEquivalentLoadsGridGrouping();
        }

        /// <summary>
        /// Turns a user pick in the grid into a selection of the row's source object. The row is
        /// read from _vm.SelectedEquivalentLoadRow, not from the event args. The handler returns
        /// early while the suppress flag is set, so row changes made by this code do not re-enter
        /// the selection logic.
        /// </summary>
        private void EquivalentLoadsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEquivalentGridSelectionSync)
            {
                return;
            }

            if (_vm == null)
            {
                return;
            }

            EquivalentLoadRowVm row = _vm.SelectedEquivalentLoadRow;
            if (row == null || row.SourceObject == null)
            {
                return;
            }

            SelectEquivalentLoadRowSource(row.SourceObject);
        }

        /// <summary>
        /// Switches to the select tool and makes the given source the only selected item of its
        /// kind, then refreshes that item's editor, the row highlights and the drawing. For point,
        /// line and area loads, the other load selections, the beam selection and the slab
        /// selection are cleared first. A source of any other type only changes the tool mode.
        /// </summary>
        private void SelectEquivalentLoadRowSource(object source)
        {
            if (_vm == null || source == null)
            {
                return;
            }

            SetMode(ToolMode.Select);

            if (source is SlabSetVm slab)
            {
                SetSingleSlabSelection(slab);
                RefreshSlabEditorFromSelection();
                // UpdateEquivalentLoadHighlights sets SelectedEquivalentLoadRow under the suppress
                // flag, so the grid settles on a row of this source without calling back into this
                // method.
                UpdateEquivalentLoadHighlights();
                Redraw();
                return;
            }

            if (source is PointLoadVm pointLoad)
            {
                ClearSlabSelection();
                _vm.SelectedBeam = null;
                _vm.SelectedLineLoad = null;
                _vm.SelectedAreaLoad = null;
                _vm.SelectedPointLoad = pointLoad;
                RefreshPointLoadEditorFromSelection();
                UpdateEquivalentLoadHighlights();
                Redraw();
                return;
            }

            if (source is LineLoadVm lineLoad)
            {
                ClearSlabSelection();
                _vm.SelectedBeam = null;
                _vm.SelectedPointLoad = null;
                _vm.SelectedAreaLoad = null;
                _vm.SelectedLineLoad = lineLoad;
                RefreshLineLoadEditorFromSelection();
                UpdateEquivalentLoadHighlights();
                Redraw();
                return;
            }

            if (source is AreaLoadVm areaLoad)
            {
                ClearSlabSelection();
                _vm.SelectedBeam = null;
                _vm.SelectedPointLoad = null;
                _vm.SelectedLineLoad = null;
                _vm.SelectedAreaLoad = areaLoad;
                RefreshAreaLoadEditorFromSelection();
                UpdateEquivalentLoadHighlights();
                Redraw();
            }
        }

        /// <summary>
        /// Rebuilds all equivalent rows from scratch in a fixed source order: slabs, point loads,
        /// line loads, then area loads; the view's sort descriptions decide the displayed order.
        /// The suppress flag stays raised for the whole rebuild and is lowered in finally even if a
        /// calculation throws. Without that, grid picks would stop syncing to the editor.
        /// </summary>
        private void RefreshEquivalentLoadRows()
        {
            if (_vm == null || _vm.EquivalentLoadRows == null)
            {
                return;
            }

            _suppressEquivalentGridSelectionSync = true;
            try
            {
                // Clearing removes the previously selected row from the collection, which can
                // raise SelectionChanged on a bound grid; the flag set above makes the handler
                // ignore it.
                _vm.EquivalentLoadRows.Clear();

                for (int i = 0; i < _vm.Slabs.Count; i++)
                {
                    AppendEquivalentRowsForSlab(_vm.Slabs[i]);
                }

                for (int i = 0; i < _vm.PointLoads.Count; i++)
                {
                    AppendEquivalentRowsForPointLoad(_vm.PointLoads[i]);
                }

                for (int i = 0; i < _vm.LineLoads.Count; i++)
                {
                    AppendEquivalentRowsForLineLoad(_vm.LineLoads[i]);
                }

                for (int i = 0; i < _vm.AreaLoads.Count; i++)
                {
                    AppendEquivalentRowsForAreaLoad(_vm.AreaLoads[i]);
                }

                // Highlights are recomputed for the new row objects with false, so the selected
                // grid row is not reassigned in the middle of the rebuild.
                UpdateEquivalentLoadHighlightsCore(false);

                ICollectionView view = CollectionViewSource.GetDefaultView(_vm.EquivalentLoadRows);
                if (view != null)
                {
                    view.Refresh();
                }
            }
            finally
            {
                _suppressEquivalentGridSelectionSync = false;
            }
        }

        private void UpdateEquivalentLoadHighlights()
        {
            UpdateEquivalentLoadHighlightsCore(true);
        }

        /// <summary>
        /// Marks each row whose SourceObject is one of the currently selected slabs, point load,
        /// line load or area load, and clears the mark on every other row. Matching uses reference
        /// equality because both operands are typed as object. When updateSelectedGridRow is true,
        /// the grid keeps its current row if that row is still highlighted and present. Otherwise
        /// it moves to the first highlighted row in collection order, or to null when nothing
        /// matches.
        /// </summary>
        private void UpdateEquivalentLoadHighlightsCore(bool updateSelectedGridRow)
        {
            if (_vm == null || _vm.EquivalentLoadRows == null)
            {
                return;
            }

            List<object> selectedSources = new List<object>();

            // Slabs can contribute several selected objects, while point, line and area loads each
            // add at most one.
            List<SlabSetVm> selectedSlabs = GetSelectedSlabsSnapshot();
            for (int i = 0; i < selectedSlabs.Count; i++)
            {
                selectedSources.Add(selectedSlabs[i]);
            }

            if (_vm.SelectedPointLoad != null)
            {
                selectedSources.Add(_vm.SelectedPointLoad);
            }

            if (_vm.SelectedLineLoad != null)
            {
                selectedSources.Add(_vm.SelectedLineLoad);
            }

            if (_vm.SelectedAreaLoad != null)
            {
                selectedSources.Add(_vm.SelectedAreaLoad);
            }

            EquivalentLoadRowVm firstMatch = null;

            for (int i = 0; i < _vm.EquivalentLoadRows.Count; i++)
            {
                EquivalentLoadRowVm row = _vm.EquivalentLoadRows[i];
                bool highlight = false;

                if (row != null && row.SourceObject != null)
                {
                    for (int j = 0; j < selectedSources.Count; j++)
                    {
                        if (row.SourceObject == selectedSources[j])
                        {
                            highlight = true;
                            break;
                        }
                    }
                }

                if (row != null)
                {
                    row.IsHighlighted = highlight;
                    if (highlight && firstMatch == null)
                    {
                        firstMatch = row;
                    }
                }
            }

            if (updateSelectedGridRow)
            {
                _suppressEquivalentGridSelectionSync = true;
                try
                {
                    EquivalentLoadRowVm current = _vm.SelectedEquivalentLoadRow;
                    // Example: a slab is selected, its G and Q rows are both highlighted and the Q
                    // row is already current, so the Q row stays selected instead of jumping to G.
                    bool keepCurrent = current != null && current.IsHighlighted && _vm.EquivalentLoadRows.Contains(current);
                    _vm.SelectedEquivalentLoadRow = keepCurrent ? current : firstMatch;
                }
                finally
                {
                    _suppressEquivalentGridSelectionSync = false;
                }
            }
        }

        /// <summary>
        /// Skips slabs with a null polygon or fewer than three vertices. Otherwise it emits rows
        /// separately for the slab's G, Q and S surface loads.
        /// </summary>
        private void AppendEquivalentRowsForSlab(SlabSetVm slab)
        {
            if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
            {
                return;
            }

            AppendEquivalentRowsForSlabType(slab, "G", slab.Gk_kNpm2);
            AppendEquivalentRowsForSlabType(slab, "Q", slab.Qk_kNpm2);
            AppendEquivalentRowsForSlabType(slab, "S", slab.Sk_kNpm2);
        }

        /// <summary>
        /// Converts one surface load type of a slab into equivalent rows, and a load within
        /// LineLoadSymbolZeroTolerance of zero produces nothing. DirectToMainBeam slabs are
        /// integrated locally from polygon depth and yield only distributed rows. Every other
        /// transfer mode builds one temporary FloorSlabModel and runs
        /// FloorToBeamLoadCalculator.Generate with the current transverse beams over _Ltot. It then
        /// adds both the distributed segments and the point loads that come back.
        /// </summary>
        private void AppendEquivalentRowsForSlabType(SlabSetVm slab, string type, double surfaceLoad_kNpm2)
        {
            if (slab == null || Math.Abs(surfaceLoad_kNpm2) <= LineLoadSymbolZeroTolerance)
            {
                return;
            }

            string sourceName = BuildSlabEquivalentSourceName(slab);
            // Invariant culture with the format 0.### gives a dot decimal and at most three
            // decimals, so 2.5 becomes "surface=2.5 kN/m²".
            string note = string.Format(
                CultureInfo.InvariantCulture,
                "surface={0:0.###} kN/m²",
                surfaceLoad_kNpm2);

            if (slab.TransferMode == FloorLoadTransferMode.DirectToMainBeam)
            {
                List<FloorLoads.GlobalDistSeg> directSegs =
                    BuildDirectToMainBeamVariableSegmentsForGrid(slab, surfaceLoad_kNpm2, type);

                AddDistributedEquivalentRows(
                    directSegs,
                    slab,
                    "Slab",
                    sourceName,
                    slab.Side.ToString(),
                    slab.TransferMode.ToString(),
                    note);
                return;
            }

            // The polygon is built as a new list of new Point values, so the calculator gets its
            // own list rather than the slab's collection.
            FloorLoads.FloorSlabModel model = new FloorLoads.FloorSlabModel
            {
                Side = slab.Side,
                ShareToMain = slab.ShareToMain,
                TransferMode = slab.TransferMode,
                Type = type,
                SurfaceLoad_kNpm2 = surfaceLoad_kNpm2,
                LoadSetName = slab.LoadSetName,
                SlabPropName = slab.SlabPropName,
                Poly = slab.Poly.Select(p => new Point(p.X, p.Y)).ToList()
            };

            List<FloorLoads.TransverseBeamModel> transBeams = BuildTransverseBeamModelsForGrid();

            List<FloorLoads.GlobalDistSeg> dist;
            List<FloorLoads.GlobalPointLoad> pts;
            FloorLoads.FloorToBeamLoadCalculator.Generate(
                new List<FloorLoads.FloorSlabModel> { model },
                transBeams,
                _Ltot,
                out dist,
                out pts);

            AddDistributedEquivalentRows(
                dist,
                slab,
                "Slab",
                sourceName,
                slab.Side.ToString(),
                slab.TransferMode.ToString(),
                note);

            AddPointEquivalentRows(
                pts,
                slab,
                "Slab",
                sourceName,
                slab.Side.ToString(),
                slab.TransferMode.ToString(),
                note);
        }

        /// <summary>
        /// Produces distributed segments for a DirectToMainBeam slab by splitting the x axis at
        /// every polygon vertex x, each passed through Clamp with the bounds 0 and _Ltot. At both
        /// ends of each interval the intensity is the surface load times the GetSlabDepthAtX depth
        /// times ShareToMain, and the segment runs linearly between them. For a polygon whose edges
        /// do not cross, each edge is linear in x between consecutive vertex x values, so the depth
        /// is too. Example: 2 kN/m², a 3 m depth and ShareToMain 0.5 give 3 kN/m at that end.
        /// </summary>
        private List<FloorLoads.GlobalDistSeg> BuildDirectToMainBeamVariableSegmentsForGrid(SlabSetVm slab, double surfaceLoad_kNpm2, string type)
        {
            List<FloorLoads.GlobalDistSeg> segs = new List<FloorLoads.GlobalDistSeg>();

            if (slab == null || slab.Poly == null || slab.Poly.Count < 3)
            {
                return segs;
            }

            if (Math.Abs(surfaceLoad_kNpm2) <= 1e-12)
            {
                return segs;
            }

            // The SortedSet drops duplicate x values, so vertices that share an x give one
            // breakpoint.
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
            // If all clamped vertices share one x, as when the polygon lies wholly beyond one end
            // of the beam, fewer than two breakpoints remain and no segments are produced.
            if (xvals.Count < 2)
            {
                return segs;
            }

            for (int i = 0; i < xvals.Count - 1; i++)
            {
                double x0 = xvals[i];
                double x1 = xvals[i + 1];
                // When two breakpoints are closer than LineLoadSymbolZeroTolerance, the sliver
                // between them is dropped and the next interval starts at the later point.
                if (x1 <= x0 + LineLoadSymbolZeroTolerance)
                {
                    continue;
                }

                double depth0 = GetSlabDepthAtX(slab, x0);
                double depth1 = GetSlabDepthAtX(slab, x1);

                double q0 = surfaceLoad_kNpm2 * depth0 * slab.ShareToMain;
                double q1 = surfaceLoad_kNpm2 * depth1 * slab.ShareToMain;

                AddEquivalentLineSeg(segs, x0, x1, q0, q1, type);
            }

            return segs;
        }

        /// <summary>
        /// Projects a point load onto the main beam through the slab that FindSlabUnderPoint
        /// returns for its position. If there is no host slab or the projection fails, the load
        /// adds no rows. Each characteristic force is scaled by the projection's direction factor
        /// and the load's DistributionFactor, where a factor of zero or below counts as 1. Example:
        /// direction factor 0.5, DistributionFactor 0 and Gk 10 kN give a G row of 5 kN at
        /// xOnMain_m.
        /// </summary>
        private void AppendEquivalentRowsForPointLoad(PointLoadVm load)
        {
            if (load == null)
            {
                return;
            }

            SlabSetVm host = FindSlabUnderPoint(load.Position);
            if (host == null)
            {
                return;
            }

            double xOnMain_m;
            double directionFactor;
            if (!TryProjectEditorPointLoadToMainBeam(host, load.Position.X, load.Position.Y, out xOnMain_m, out directionFactor))
            {
                return;
            }

            double userFactor = load.DistributionFactor > 0.0 ? load.DistributionFactor : 1.0;
            double effectiveFactor = directionFactor * userFactor;

            string sourceName = BuildPointLoadEquivalentSourceName(load);
            string note = string.Format(
                CultureInfo.InvariantCulture,
                "projection factor={0:0.###}",
                effectiveFactor);

            // The side and transfer columns come from the host slab, not from the load. Load types
            // with zero force are dropped inside AddPointEquivalentRow.
            AddPointEquivalentRow("G", xOnMain_m, load.Gk_kN * effectiveFactor, load, "Point load", sourceName, host.Side.ToString(), host.TransferMode.ToString(), note);
            AddPointEquivalentRow("Q", xOnMain_m, load.Qk_kN * effectiveFactor, load, "Point load", sourceName, host.Side.ToString(), host.TransferMode.ToString(), note);
            AddPointEquivalentRow("S", xOnMain_m, load.Sk_kN * effectiveFactor, load, "Point load", sourceName, host.Side.ToString(), host.TransferMode.ToString(), note);
        }

        /// <summary>
        /// Splits a line load into the slab parts it crosses using TryResolveLineLoadHostParts, and
        /// collects each part's distributed segments and point loads into shared lists. If the
        /// hosts cannot be resolved, the error text is discarded and the load adds no rows. The
        /// transfer column is fixed at "Projected" for all of this load's rows.
        /// </summary>
        private void AppendEquivalentRowsForLineLoad(LineLoadVm load)
        {
            if (load == null)
            {
                return;
            }

            List<LineSlabClipPart> loadedParts;
            string resolveError;
            if (!TryResolveLineLoadHostParts(load.Start, load.End, load.Side, out loadedParts, out resolveError))
            {
                return;
            }

            List<FloorLoads.GlobalDistSeg> dist = new List<FloorLoads.GlobalDistSeg>();
            List<FloorLoads.GlobalPointLoad> pts = new List<FloorLoads.GlobalPointLoad>();

            for (int i = 0; i < loadedParts.Count; i++)
            {
                AppendLineLoadPartEquivalent(load, loadedParts[i], dist, pts);
            }

            // Normalization runs once over the combined segments of all parts and does not touch
            // the point loads.
            dist = NormalizePreviewDistributedLoads(dist);

            string sourceName = BuildLineLoadEquivalentSourceName(load);
            string note = string.Format(
                CultureInfo.InvariantCulture,
                "distribution factor={0:0.###}",
                load.DistributionFactor > 0.0 ? load.DistributionFactor : 1.0);

            AddDistributedEquivalentRows(dist, load, "Line load", sourceName, load.Side.ToString(), "Projected", note);
            AddPointEquivalentRows(pts, load, "Line load", sourceName, load.Side.ToString(), "Projected", note);
        }

        /// <summary>
        /// Emits rows separately for each host slab part that an area load is clipped into. An area
        /// load over two slabs therefore yields two sets of rows, each with its own part's side,
        /// transfer mode and note. Parts with no slab, no polygon or fewer than three vertices are
        /// skipped.
        /// </summary>
        private void AppendEquivalentRowsForAreaLoad(AreaLoadVm area)
        {
            if (area == null || area.Polygon == null || area.Polygon.Count < 3)
            {
                return;
            }

            List<AreaSlabClipPart> parts;
            FloorSide side;
            string hostError;
            if (!TryResolveAreaLoadHosts(area, out parts, out side, out hostError))
            {
                return;
            }

            string sourceName = BuildAreaLoadEquivalentSourceName(area);
            string noteBase = string.Format(
                CultureInfo.InvariantCulture,
                "distribution factor={0:0.###}",
                area.DistributionFactor > 0.0 ? area.DistributionFactor : 1.0);

            for (int i = 0; i < parts.Count; i++)
            {
                AreaSlabClipPart part = parts[i];
                if (part == null || part.Slab == null || part.Polygon == null || part.Polygon.Count < 3)
                {
                    continue;
                }

                List<FloorLoads.GlobalDistSeg> dist = new List<FloorLoads.GlobalDistSeg>();
                List<FloorLoads.GlobalPointLoad> pts = new List<FloorLoads.GlobalPointLoad>();

                string note = noteBase;
                // When the host slab's load set name is not blank, it is appended to the note
                // after " | host LS=".
                if (!string.IsNullOrWhiteSpace(part.Slab.LoadSetName))
                {
                    note = note + " | host LS=" + part.Slab.LoadSetName;
                }

                // DirectToMainBeam parts are sampled along x and fill only dist. Other modes go
                // through temporary slab patches and the calculator, whose out parameters replace
                // both lists. When no patches come back, both lists stay empty and the part adds
                // no rows.
                if (part.Slab.TransferMode == FloorLoadTransferMode.DirectToMainBeam)
                {
                    AppendAreaPartDirectEquivalentSegments(area, part.Slab, part.Polygon, dist);
                }
                else
                {
                    List<FloorLoads.FloorSlabModel> slabModels =
                        ConvertSelectedAreaPartToTemporarySlabPatches(area, part.Slab, part.Polygon, 0.25);

                    if (slabModels != null && slabModels.Count > 0)
                    {
                        List<FloorLoads.TransverseBeamModel> transBeams = BuildTransverseBeamModelsForGrid();

                        FloorLoads.FloorToBeamLoadCalculator.Generate(
                            slabModels,
                            transBeams,
                            _Ltot,
                            out dist,
                            out pts);
                    }
                }

                // Here normalization runs per part, unlike line loads where it runs over all parts
                // together.
                dist = NormalizePreviewDistributedLoads(dist);
                AddDistributedEquivalentRows(dist, area, "Area load", sourceName, part.Slab.Side.ToString(), part.Slab.TransferMode.ToString(), note);
                AddPointEquivalentRows(pts, area, "Area load", sourceName, part.Slab.Side.ToString(), part.Slab.TransferMode.ToString(), note);
            }
        }

        /// <summary>
        /// Builds distributed segments for an area part in DirectToMainBeam mode. The part's x
        /// extent, limited to 0.._Ltot, is cut into strips no wider than 0.25 m. Each strip gets
        /// one linear G, Q and S segment from intensities computed near its two ends by
        /// TryComputeSelectedAreaLineIntensityToMain. A strip where either computation fails is
        /// left out, leaving a gap.
        /// </summary>
        private void AppendAreaPartDirectEquivalentSegments(
            AreaLoadVm area,
            SlabSetVm host,
            IList<Point> polygon,
            List<FloorLoads.GlobalDistSeg> dist)
        {
            if (area == null || host == null || polygon == null || polygon.Count < 3 || dist == null)
            {
                return;
            }

            double x0 = polygon.Min(p => p.X);
            double x1 = polygon.Max(p => p.X);

            x0 = Math.Max(0.0, Math.Min(_Ltot, x0));
            x1 = Math.Max(0.0, Math.Min(_Ltot, x1));

            if (x1 <= x0 + LineLoadSymbolZeroTolerance)
            {
                return;
            }

            const double stepMax_m = 0.25;

            // Example: an extent from 1.0 m to 1.6 m gives the strips 1.0–1.25, 1.25–1.5 and
            // 1.5–1.6.
            for (double xa = x0; xa < x1 - LineLoadSymbolZeroTolerance; xa += stepMax_m)
            {
                double xb = Math.Min(xa + stepMax_m, x1);
                if (xb <= xa + LineLoadSymbolZeroTolerance)
                {
                    continue;
                }

                // Probes sit 1e-6 m inside each strip end, or a quarter of the strip width if that
                // is smaller, so each end value is taken from inside the strip rather than on its
                // boundary.
                double probeEps = Math.Min(1e-6, 0.25 * (xb - xa));
                double x0Probe = xa + probeEps;
                double x1Probe = xb - probeEps;
                if (x1Probe < x0Probe)
                {
                    x0Probe = x1Probe = 0.5 * (xa + xb);
                }

                double g0, q0, s0;
                double g1, q1, s1;

                if (!TryComputeSelectedAreaLineIntensityToMain(area, host, polygon, x0Probe, out g0, out q0, out s0))
                {
                    continue;
                }

                if (!TryComputeSelectedAreaLineIntensityToMain(area, host, polygon, x1Probe, out g1, out q1, out s1))
                {
                    continue;
                }

                AddEquivalentLineSeg(dist, xa, xb, g0, g1, "G");
                AddEquivalentLineSeg(dist, xa, xb, q0, q1, "Q");
                AddEquivalentLineSeg(dist, xa, xb, s0, s1, "S");
            }
        }

        /// <summary>
        /// Collects CloneModel results for each non-null transverse beam. When _vm or its beam
        /// collection is null, the calculator receives an empty list.
        /// </summary>
        private List<FloorLoads.TransverseBeamModel> BuildTransverseBeamModelsForGrid()
        {
            List<FloorLoads.TransverseBeamModel> beams = new List<FloorLoads.TransverseBeamModel>();

            if (_vm == null || _vm.TransverseBeams == null)
            {
                return beams;
            }

            for (int i = 0; i < _vm.TransverseBeams.Count; i++)
            {
                TransBeamVm beam = _vm.TransverseBeams[i];
                if (beam == null)
                {
                    continue;
                }

                beams.Add(beam.CloneModel());
            }

            return beams;
        }

        /// <summary>
        /// Adds one grid row for each usable distributed segment. Reversed segments are flipped so
        /// X0 lies below X1, and the intensities swap with their positions. Segments shorter than
        /// LineLoadSymbolZeroTolerance, or with both end intensities within it, are dropped.
        /// Example: a segment from x 5 to x 3 with Q0 2 and Q1 4 becomes a row from 3 to 5 with W0
        /// 4 and W1 2.
        /// </summary>
        private void AddDistributedEquivalentRows(
            IEnumerable<FloorLoads.GlobalDistSeg> segs,
            object sourceObject,
            string sourceType,
            string sourceName,
            string side,
            string transfer,
            string note)
        {
            if (segs == null || _vm == null || _vm.EquivalentLoadRows == null)
            {
                return;
            }

            foreach (FloorLoads.GlobalDistSeg seg in segs)
            {
                if (seg == null)
                {
                    continue;
                }

                double x0 = seg.X0_m;
                double x1 = seg.X1_m;
                double q0 = seg.Q0_kNpm;
                double q1 = seg.Q1_kNpm;

                if (x1 < x0)
                {
                    double tmp = x0;
                    x0 = x1;
                    x1 = tmp;

                    tmp = q0;
                    q0 = q1;
                    q1 = tmp;
                }

                if (x1 <= x0 + LineLoadSymbolZeroTolerance)
                {
                    continue;
                }

                if (Math.Abs(q0) <= LineLoadSymbolZeroTolerance && Math.Abs(q1) <= LineLoadSymbolZeroTolerance)
                {
                    continue;
                }

                // The type is normalized once and used for both the displayed type and its sort
                // key, so the two always agree.
                string normalizedType = NormalizeLoadType(seg.Type);
                _vm.EquivalentLoadRows.Add(new EquivalentLoadRowVm
                {
                    Type = normalizedType,
                    TypeSortKey = GetLoadTypeSortKey(normalizedType),
                    SourceSortKey = GetSourceSortKey(sourceType),
                    SourceType = sourceType,
                    SourceName = sourceName,
                    SourceObject = sourceObject,
                    Shape = GetDistributedShapeName(q0, q1),
                    X0_m = x0,
                    X1_m = x1,
                    W0_kNpm = q0,
                    W1_kNpm = q1,
                    Side = side,
                    Transfer = transfer,
                    Note = note
                });
            }
        }

        /// <summary>
        /// Passes each non-null point load to AddPointEquivalentRow with the shared source columns;
        /// a null list adds nothing.
        /// </summary>
        private void AddPointEquivalentRows(
            IEnumerable<FloorLoads.GlobalPointLoad> pts,
            object sourceObject,
            string sourceType,
            string sourceName,
            string side,
            string transfer,
            string note)
        {
            if (pts == null)
            {
                return;
            }

            foreach (FloorLoads.GlobalPointLoad pt in pts)
            {
                if (pt == null)
                {
                    continue;
                }

                AddPointEquivalentRow(pt.Type, pt.X_m, pt.P_kN, sourceObject, sourceType, sourceName, side, transfer, note);
            }
        }

        /// <summary>
        /// Adds a single "Point" row that stores the position in X0_m and the force in P_kN. Forces
        /// within LineLoadSymbolZeroTolerance of zero are skipped, so a load with only Gk set
        /// produces no Q or S rows.
        /// </summary>
        private void AddPointEquivalentRow(
            string type,
            double x_m,
            double p_kN,
            object sourceObject,
            string sourceType,
            string sourceName,
            string side,
            string transfer,
            string note)
        {
            if (_vm == null || _vm.EquivalentLoadRows == null)
            {
                return;
            }

            if (Math.Abs(p_kN) <= LineLoadSymbolZeroTolerance)
            {
                return;
            }

            type = NormalizeLoadType(type);
            _vm.EquivalentLoadRows.Add(new EquivalentLoadRowVm
            {
                Type = type,
                TypeSortKey = GetLoadTypeSortKey(type),
                SourceSortKey = GetSourceSortKey(sourceType),
                SourceType = sourceType,
                SourceName = sourceName,
                SourceObject = sourceObject,
                Shape = "Point",
                X0_m = x_m,
                P_kN = p_kN,
                Side = side,
                Transfer = transfer,
                Note = note
            });
        }

        /// <summary>
        /// Names the shape from its end intensities: ends equal within tolerance give "UDL", one
        /// end near zero gives "Triangular", and anything else gives "Trapezoid". Example: 2 and 2
        /// give UDL, 0 and 3 give Triangular, and 2 and 3 give Trapezoid. The equality test runs
        /// first, so two near-zero ends would read as UDL.
        /// </summary>
        private static string GetDistributedShapeName(double q0, double q1)
        {
            if (Math.Abs(q0 - q1) <= LineLoadSymbolZeroTolerance)
            {
                return "UDL";
            }

            if (Math.Abs(q0) <= LineLoadSymbolZeroTolerance || Math.Abs(q1) <= LineLoadSymbolZeroTolerance)
            {
                return "Triangular";
            }

            return "Trapezoid";
        }
    }
}
