/*
 * Holds the report options and cover data, keeps edits of the cover fields tied to the dirty
 * flags, and turns the model's collections into flat row lists for the report. Each Build… method
 * walks one collection, skips null entries and copies values into a new row, defaulting null text
 * to empty. The floor rows are numbered from 1 in the order they are added. Point, line and area
 * load rows look up a host slab in a de-duplicated slab list to fill in the load set and floor
 * type. Slab rows merge the per-type slabs that share an outline into one row. The formatting
 * helpers write invariant-culture numbers with up to three decimals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using FemBeam.CoreModel;
using FemBeam.FloorLoads;
using FemBeam.Reporting;

namespace FemBeam
{
    /// <summary>MainWindow: the report options, the cover fields and the report rows built from the model.</summary>
    public partial class MainWindow
    {
        // ---------------------------------------------------------------------
        // Report options (report options dialog; saved with the project)
        // ---------------------------------------------------------------------

        public ReportDetailLevel ReportDetailLevel { get; set; } = ReportDetailLevel.Full;

        /// <summary>
        /// Defaults used until the report options dialog or a loaded project sets them.
        /// </summary>
        public CombinationNameStyle ReportCombinationNameStyle { get; set; } = CombinationNameStyle.Short;

        public bool ReportShowCombinationBestEffortNote { get; set; } = true;

        public bool ReportIncludeJointDesignSummary { get; set; } = true;

        public bool ReportIncludeDetailedJointCalculations { get; set; } = true;

        // ---------------------------------------------------------------------
        // Cover
        // ---------------------------------------------------------------------

        /// <summary>Cover fields (project number, name, description, designed/controlled by, date).</summary>
        public ObservableCollection<ReportMetaField> ReportMetaFields { get; } = new ObservableCollection<ReportMetaField>();

        /// <summary>Cover page edited in the report cover dialog (logo included).</summary>
        public ReportCoverInfoVm ReportCoverVm { get; } = new ReportCoverInfoVm();

        /// <summary>
        /// Ensures CollectionChanged is subscribed only once, however often
        /// HookReportMetaFieldChanges runs.
        /// </summary>
        private bool _reportMetaFieldsHooked;

        private string GetReportCoverFieldText(string key)
        {
            return GetReportMetaValue(key);
        }

        /// <summary>Edits of the cover fields make the project and the report preview dirty.</summary>
        private void HookReportMetaFieldChanges()
        {
            // Only the first call subscribes to the collection itself.
            if (!_reportMetaFieldsHooked)
            {
                ReportMetaFields.CollectionChanged += ReportMetaFields_CollectionChanged;
                _reportMetaFieldsHooked = true;
            }

            foreach (ReportMetaField field in ReportMetaFields)
            {
                if (field == null) continue;
                // Removing before adding keeps one subscription per field on repeated calls.
                // Removing a handler that is not attached does nothing.
                field.PropertyChanged -= ReportMetaField_PropertyChanged;
                field.PropertyChanged += ReportMetaField_PropertyChanged;
            }
        }

        /// <summary>
        /// Keeps the field subscriptions in step with the collection: removed fields are unhooked
        /// and added fields are hooked once.
        /// </summary>
        private void ReportMetaFields_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (object o in e.OldItems)
                {
                    if (o is ReportMetaField f) f.PropertyChanged -= ReportMetaField_PropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (object o in e.NewItems)
                {
                    if (o is ReportMetaField f)
                    {
                        f.PropertyChanged -= ReportMetaField_PropertyChanged;
                        f.PropertyChanged += ReportMetaField_PropertyChanged;
                    }
                }
            }

            // Adding or removing a field marks the project dirty but does not schedule a refresh
            // of the shown preview.
            MarkProjectAndReportDirty(false);
        }

        private void ReportMetaField_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change of a field marks the project dirty and restarts the preview
            // refresh timer (600 ms in MarkProjectAndReportDirty) while a preview is shown.
            MarkProjectAndReportDirty(true);
        }

        // ---------------------------------------------------------------------
        // Images
        // ---------------------------------------------------------------------

        /// <summary>Renders a canvas of the window to a bitmap for the report.</summary>
        private static BitmapSource CaptureForReport(FrameworkElement element, double dpi, bool ignoreRenderTransform)
        {
            // No element gives no bitmap rather than an exception.
            if (element == null)
                return null;
            return ReportExporter.CaptureElementToBitmap(element, dpi, ignoreRenderTransform);
        }

        // ---------------------------------------------------------------------
        // Load and combination rows
        // ---------------------------------------------------------------------

        private List<LoadCaseRow> BuildLoadCaseRows()
        {
            var rows = new List<LoadCaseRow>();
            // No cases gives an empty list, never null.
            if (_cases == null)
                return rows;

            foreach (LoadCase c in _cases)
            {
                // Cases without a key are left out. The type is written as the enum member's name.
                if (c == null || string.IsNullOrWhiteSpace(c.Key))
                    continue;

                rows.Add(new LoadCaseRow
                {
                    Key = c.Key,
                    Name = c.Name ?? string.Empty,
                    Type = c.Type.ToString(),
                    Primary = c.IsPrimary,
                    Psi0 = c.Psi0,
                    Psi1 = c.Psi1,
                    Psi2 = c.Psi2,
                    GammaUlsUnfav = c.GammaUlsUnfav,
                    GammaUlsFav = c.GammaUlsFav,
                    GammaSls = c.GammaSls
                });
            }

            return rows;
        }

        private List<PointLoadRow> BuildPointLoadRows()
        {
            var rows = new List<PointLoadRow>();
            // A null entry is skipped, and a missing CaseKey or Type is written as empty text.
            if (_pointLoadInputs == null)
                return rows;

            foreach (PointLoadInput p in _pointLoadInputs)
            {
                if (p == null)
                    continue;

                rows.Add(new PointLoadRow
                {
                    CaseKey = p.CaseKey ?? string.Empty,
                    Beam = p.Beam,
                    X = p.X,
                    PkN = p.PkN,
                    Type = p.Type ?? string.Empty
                });
            }

            return rows;
        }

        private List<DistLoadRow> BuildDistLoadRows()
        {
            var rows = new List<DistLoadRow>();
            // Same rules as the point loads: null rows are skipped and text defaults to empty.
            if (_distLoadInputs == null)
                return rows;

            foreach (DistLoadInput d in _distLoadInputs)
            {
                if (d == null)
                    continue;

                rows.Add(new DistLoadRow
                {
                    CaseKey = d.CaseKey ?? string.Empty,
                    Beam = d.Beam,
                    XStart = d.XStart,
                    XEnd = d.XEnd,
                    QStart = d.QStart,
                    QEnd = d.QEnd,
                    Type = d.Type ?? string.Empty
                });
            }

            return rows;
        }

        /// <summary>One row a defined combination: name, limit state and its factor expression over the report's cases.</summary>
        private IEnumerable<CombinationRow> BuildCombinationRowsForReport(IEnumerable<LoadCaseRow> loadCases)
        {
            var rows = new List<CombinationRow>();
            if (_combinations == null)
                return rows;

            // Null cases are dropped once here, and the filtered list is passed to every
            // expression build.
            List<LoadCaseRow> cases = (loadCases ?? Enumerable.Empty<LoadCaseRow>()).Where(c => c != null).ToList();

            foreach (LoadCombination comb in _combinations)
            {
                // Combinations that IsEmptyLoadCombination rejects get no row.
                if (IsEmptyLoadCombination(comb))
                    continue;

                rows.Add(new CombinationRow
                {
                    Name = comb.Name,
                    LimitState = GetCombinationLimitState(comb) ?? string.Empty,
                    Expression = TryBuildCombinationExpression(comb, cases)
                });
            }

            return rows;
        }

        // ---------------------------------------------------------------------
        // Floor layout rows
        // ---------------------------------------------------------------------

        /// <summary>
        /// One row a slab of the floor layout. The model keeps one slab a load type (G/Q/S) on the same
        /// outline; the row joins them back into the slab's Gk/Qk/Sk.
        /// </summary>
        private List<FloorLayoutSlabReportRow> BuildFloorLayoutSlabRowsForReport()
        {
            var rows = new List<FloorLayoutSlabReportRow>();
            // Ordinal comparison: two slabs merge only when their geometry keys match exactly.
            var byKey = new Dictionary<string, FloorLayoutSlabReportRow>(StringComparer.Ordinal);

            foreach (FloorSlabModel s in _floorSlabs)
            {
                // An outline with fewer than three points encloses no area, so the slab is
                // skipped.
                if (s == null || s.Poly == null || s.Poly.Count < 3)
                    continue;

                string key = BuildFloorSlabGeometryKey(s);
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                // The first slab with a given outline creates the row and supplies its side, load
                // set, floor type, transfer mode and share. Later slabs with that key only add
                // load. ItemNo follows first-seen order: 1, 2, 3…
                if (!byKey.TryGetValue(key, out FloorLayoutSlabReportRow row))
                {
                    row = new FloorLayoutSlabReportRow
                    {
                        ItemNo = rows.Count + 1,
                        Side = s.Side.ToString(),
                        LoadSet = s.LoadSetName ?? string.Empty,
                        FloorType = s.SlabPropName ?? string.Empty,
                        TransferMode = s.TransferMode.ToString(),
                        ShareToMain = s.ShareToMain,
                        Outline = FormatFloorOutline(s.Poly)
                    };
                    byKey.Add(key, row);
                    rows.Add(row);
                }

                // A missing type counts as G. The result of BaseKey is upper-cased: Q and S go to
                // their own columns, and anything else goes to Gk. Example: two slabs on one
                // outline whose types reduce to G with 2.0 and 1.5 kN/m², plus one reducing to Q
                // with 3.0, give one row with Gk 3.5 and Qk 3.0.
                switch (BaseKey(s.Type ?? "G").ToUpperInvariant())
                {
                    case "Q": row.Qk_kNpm2 += s.SurfaceLoad_kNpm2; break;
                    case "S": row.Sk_kNpm2 += s.SurfaceLoad_kNpm2; break;
                    default: row.Gk_kNpm2 += s.SurfaceLoad_kNpm2; break;
                }
            }

            return rows;
        }

        private List<FloorTransverseBeamReportRow> BuildFloorTransverseBeamRowsForReport()
        {
            var rows = new List<FloorTransverseBeamReportRow>();
            // ItemNo counts only non-null beams, so numbering has no gaps.
            foreach (TransverseBeamModel b in _floorTransverseBeams)
            {
                if (b == null)
                    continue;

                rows.Add(new FloorTransverseBeamReportRow
                {
                    ItemNo = rows.Count + 1,
                    Side = b.Side.ToString(),
                    XOnMain_m = b.XOnMain_m,
                    Length_m = b.Length_m,
                    ReactionShareToMain = b.ReactionShareToMain
                });
            }
            return rows;
        }

        private List<FloorPointLoadReportRow> BuildFloorPointLoadRowsForReport()
        {
            var rows = new List<FloorPointLoadReportRow>();
            // The host list is built once per call and shared by every point load.
            List<FloorSlabModel> hosts = BuildUniqueHostSlabList(_floorSlabs);

            foreach (FloorPointLoadModel p in _floorPointLoads)
            {
                if (p == null)
                    continue;

                // With no host found, the load set and floor type are written as empty.
                FloorSlabModel host = FindHostSlabForPointLoad(p, hosts);
                rows.Add(new FloorPointLoadReportRow
                {
                    ItemNo = rows.Count + 1,
                    Name = p.Name ?? string.Empty,
                    Side = p.Side.ToString(),
                    LoadSet = host?.LoadSetName ?? string.Empty,
                    FloorType = host?.SlabPropName ?? string.Empty,
                    X_m = p.X,
                    Y_m = p.Y,
                    Gk_kN = p.Gk_kN,
                    Qk_kN = p.Qk_kN,
                    Sk_kN = p.Sk_kN,
                    DistributionFactor = p.DistributionFactor
                });
            }
            return rows;
        }

        private List<FloorLineLoadReportRow> BuildFloorLineLoadRowsForReport()
        {
            var rows = new List<FloorLineLoadReportRow>();
            List<FloorSlabModel> hosts = BuildUniqueHostSlabList(_floorSlabs);

            foreach (FloorLineLoadModel l in _floorLineLoads)
            {
                if (l == null)
                    continue;

                // The start point's host is used; the end point is tried only when the start has
                // none.
                FloorSlabModel host = FindHostSlabForLinePoint(l.Start, l.Side, hosts)
                                      ?? FindHostSlabForLinePoint(l.End, l.Side, hosts);
                rows.Add(new FloorLineLoadReportRow
                {
                    ItemNo = rows.Count + 1,
                    Name = l.Name ?? string.Empty,
                    Side = l.Side.ToString(),
                    LoadSet = host?.LoadSetName ?? string.Empty,
                    FloorType = host?.SlabPropName ?? string.Empty,
                    StartPoint = FormatFloorPoint(l.Start),
                    EndPoint = FormatFloorPoint(l.End),
                    StartLoad = FormatGqs(l.GkStart_kN, l.QkStart_kN, l.SkStart_kN, "kN/m"),
                    EndLoad = FormatGqs(l.GkEnd_kN, l.QkEnd_kN, l.SkEnd_kN, "kN/m"),
                    DistributionFactor = l.DistributionFactor
                });
            }
            return rows;
        }

        private List<FloorAreaLoadReportRow> BuildFloorAreaLoadRowsForReport()
        {
            var rows = new List<FloorAreaLoadReportRow>();
            List<FloorSlabModel> hosts = BuildUniqueHostSlabList(_floorSlabs);

            foreach (FloorAreaLoadModel a in _floorAreaLoads)
            {
                if (a == null)
                    continue;

                FloorSlabModel host = FindHostSlabForAreaLoad(a, hosts);
                // Null plane points are dropped. Each remaining point is written as its position
                // and its G/Q/S values, joined with "; ".
                string plane = string.Join("; ", new[] { a.PlaneP1, a.PlaneP2, a.PlaneP3 }
                    .Where(pp => pp != null)
                    .Select(pp => FormatFloorPoint(pp.Position) + " " + FormatGqs(pp.Gk_kNpm2, pp.Qk_kNpm2, pp.Sk_kNpm2, "kN/m²")));

                // Source text shows whether the load takes the slab's geometry or its own polygon.
                rows.Add(new FloorAreaLoadReportRow
                {
                    ItemNo = rows.Count + 1,
                    Name = a.Name ?? string.Empty,
                    Side = a.Side.ToString(),
                    LoadSet = host?.LoadSetName ?? string.Empty,
                    FloorType = host?.SlabPropName ?? string.Empty,
                    Source = a.UseSlabGeometry ? "Slab geometry" : "User polygon",
                    DistributionFactor = a.DistributionFactor,
                    PlaneDefinition = plane,
                    Outline = FormatFloorOutline(a.Polygon)
                });
            }
            return rows;
        }

        private static string FormatFloorPoint(Point p)
        {
            // Invariant culture keeps a decimal point whatever the locale. "0.###" drops trailing
            // zeros: 2.5 gives "2.5" and 1.23456 gives "1.235".
            return "(" + p.X.ToString("0.###", CultureInfo.InvariantCulture) + "; "
                + p.Y.ToString("0.###", CultureInfo.InvariantCulture) + ")";
        }

        private static string FormatFloorOutline(IEnumerable<Point> points)
        {
            // A null outline gives empty text. The points are separated by single spaces.
            if (points == null)
                return string.Empty;
            return string.Join(" ", points.Select(FormatFloorPoint));
        }

        private static string FormatGqs(double g, double q, double s, string unit)
        {
            // Example: FormatGqs(1.2, 0, 0.5, "kN/m") gives "G=1.2 Q=0 S=0.5 kN/m".
            return "G=" + g.ToString("0.###", CultureInfo.InvariantCulture)
                + " Q=" + q.ToString("0.###", CultureInfo.InvariantCulture)
                + " S=" + s.ToString("0.###", CultureInfo.InvariantCulture)
                + " " + unit;
        }
    }
}
