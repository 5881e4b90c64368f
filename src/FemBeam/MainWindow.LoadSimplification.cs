/*
 * Builds compact equivalent load sets for the beam and connects the floor-load editor and the load
 * DataGrids to the main window. Distributed rows are grouped by beam, load type and case key.
 * SumDistributedLoadsByOverlap cuts each group at every row boundary, sums the overlapping values
 * in each sub-interval, and hands the pieces to MergeColinearSpanDist. SimplifySpanDistRuns splits
 * sorted rows into contiguous same-family runs and greedily collapses each run within a value
 * tolerance. Point loads that round to the same position are summed. The UI handlers commit
 * pending grid edits first, then defer work to the Dispatcher so bound rows hold the new values
 * before redraw, dirty marking and optional recalculation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Shapes = System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using FemBeam.CoreModel;
using FemBeam.Design;
using FemBeam.FloorLoads;
using FemBeam.FrameEngine;
using FemBeam.Import;
using FemBeam.TemporaryStructures;
using FemBeam.Views;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZennoDor.SectionLibrary;
using Color = System.Windows.Media.Color;
using FrameworkElement = System.Windows.FrameworkElement;

// aliasy na okno podglądu

using WpfCanvas = System.Windows.Controls.Canvas;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace FemBeam
{
    /// <summary>
    /// Equivalent load overlap helpers.
    /// APP stores one summed distributed load and one summed point load per:
    ///   span + load type (G/Q/S/...) + case (only meaningful for Q) + equivalent coordinates.
    /// </summary>
    public partial class MainWindow : Window, IJointsShearProvider
    {
        /// <summary>
        /// Returns the allowed gap between two load intensities: 2% of the larger magnitude, but
        /// never less than 0.05 and with a magnitude floor of 1.0. Example: a=3, b=2 gives scale 3
        /// and max(0.05, 0.06)=0.06; a=1, b=0.5 gives max(0.05, 0.02)=0.05.
        /// </summary>
        private static double GetDistSimplifyTolerance(double a, double b)
        {
            // Magnitudes below 1.0 are treated as 1.0, so small loads all share the absolute 0.05
            // floor.
            double scale = Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
            return Math.Max(0.05, 0.02 * scale); // kN/m
        }

        /// <summary>
        /// Decides whether rows startIndex..endIndex can be replaced by one piece that runs from
        /// the first row's start value to the last row's end value. Each row's own start and end
        /// values must lie within GetDistSimplifyTolerance of what EvalLinearBetween yields from
        /// those outer control points at the row's ends.
        /// </summary>
        private static bool CanApproximateDistRun(List<DistLoadInput> family, int startIndex, int endIndex)
        {
            if (family == null || family.Count == 0) return false;
            // Out-of-range or inverted indices give false, so callers cannot read past the list.
            if (startIndex < 0 || endIndex < startIndex || endIndex >= family.Count) return false;

            var a = family[startIndex];
            var b = family[endIndex];
            // Null endpoint rows make the run unusable rather than throwing.
            if (a == null || b == null) return false;

            // A single row is already a valid linear approximation of itself.
            double xStart = a.XStart;
            double qStart = a.QStart;
            double xEnd = b.XEnd;
            double qEnd = b.QEnd;

            // A run of zero or negative total length has no chord to test against; false keeps the
            // caller's run at its current size.
            if (xEnd <= xStart + 1e-12)
                return false;

            // Each row in the run is tested, not just the interior boundaries, so any single row
            // drifting past tolerance stops the merge.
            for (int i = startIndex; i <= endIndex; i++)
            {
                var row = family[i];
                if (row == null) return false;

                // qA and qB are the approximation's values at this row's own ends, compared below
                // against the row's stored QStart and QEnd.
                double qA = EvalLinearBetween(xStart, qStart, xEnd, qEnd, row.XStart);
                double qB = EvalLinearBetween(xStart, qStart, xEnd, qEnd, row.XEnd);

                // The tolerance scales with the pair being compared, so heavy loads accept larger
                // absolute deviations.
                if (Math.Abs(qA - row.QStart) > GetDistSimplifyTolerance(qA, row.QStart))
                    return false;

                if (Math.Abs(qB - row.QEnd) > GetDistSimplifyTolerance(qB, row.QEnd))
                    return false;
            }

            return true;
        }

        // Collapse a geometry-by-span family into a small stable set of control pieces.
        // Important: this only operates on an already closed connected family
        // (same Beam + Type + CaseKey) within a single span, so it cannot merge
        // distinct floors/stories/families.
        private static List<DistLoadInput> SimplifyContiguousSpanDistFamily(List<DistLoadInput> family)
        {
            // Walks the family left to right and emits one output row per greedy run, so the
            // output never has more rows than the input.
            var result = new List<DistLoadInput>();
            if (family == null || family.Count == 0) return result;

            int i = 0;
            // Each pass starts a run at i and grows runEnd. The loop always advances by at least
            // one row because runEnd starts at i.
            while (i < family.Count)
            {
                int runStart = i;
                int runEnd = i;

                // Extend greedily as long as the current 4-control-value approximation
                // still stays within tolerance for the whole run.
                for (int j = i + 1; j < family.Count; j++)
                {
                    // A gap or overlap larger than 1e-6 between neighbours ends the run, so pieces
                    // are never bridged across unloaded stretches.
                    if (Math.Abs(family[j - 1].XEnd - family[j].XStart) > 1e-6)
                        break;

                    // Growth stops at the first extension that breaks tolerance. The result is
                    // greedy rather than the fewest possible pieces.
                    if (!CanApproximateDistRun(family, runStart, j))
                        break;

                    runEnd = j;
                }

                // The merged piece keeps only the outer control values. Example: [0,1] 2→3
                // followed by [1,2] 3→4 collapses to [0,2] 2→4 when the midpoint value 3 passes
                // the tolerance check. Beam, Type, CaseKey and Origin come from the run's first
                // row.
                result.Add(new DistLoadInput
                {
                    Beam = family[runStart].Beam,
                    XStart = family[runStart].XStart,
                    XEnd = family[runEnd].XEnd,
                    QStart = family[runStart].QStart,
                    QEnd = family[runEnd].QEnd,
                    Type = family[runStart].Type,
                    CaseKey = family[runStart].CaseKey,
                    Origin = family[runStart].Origin
                });

                // The next run begins immediately after the last row absorbed by this one.
                i = runEnd + 1;
            }

            return result;
        }

        /// <summary>
        /// Sorts rows into families, then simplifies each maximal contiguous same-family stretch
        /// through SimplifyContiguousSpanDistFamily. Null rows are dropped, and an empty or null
        /// input yields an empty list.
        /// </summary>
        private static List<DistLoadInput> SimplifySpanDistRuns(List<DistLoadInput> rows)
        {
            if (rows == null || rows.Count == 0) return new List<DistLoadInput>();

            // Sorting by beam, type, case and then XStart places the rows of each family next to
            // each other in position order, which the single forward pass below depends on. Type
            // and case compare without regard to case.
            var normalized = rows
                .Where(r => r != null)
                .OrderBy(r => r.Beam)
                .ThenBy(r => r.Type, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.CaseKey, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.XStart)
                .ToList();

            var result = new List<DistLoadInput>();
            var current = new List<DistLoadInput>();

            for (int i = 0; i < normalized.Count; i++)
            {
                var r = normalized[i];

                // The first row seeds the current run. Cloning keeps later edits to the output
                // from touching the caller's rows.
                if (current.Count == 0)
                {
                    current.Add(Clone(r));
                    continue;
                }

                // Family membership is decided by SameDistLoadFamily against the run's first row;
                // contiguity is checked only against the run's last row.
                bool sameFamily = SameDistLoadFamily(current[0], r);
                // Rows count as contiguous when the previous XEnd and this XStart differ by at
                // most 1e-6.
                bool contiguous = Math.Abs(current[current.Count - 1].XEnd - r.XStart) <= 1e-6;

                if (sameFamily && contiguous)
                {
                    current.Add(Clone(r));
                }
                else
                {
                    // Any break in family or contiguity flushes the accumulated run through the
                    // greedy simplifier before a new run starts with this row.
                    result.AddRange(SimplifyContiguousSpanDistFamily(current));

                    current.Clear();
                    current.Add(Clone(r));
                }
            }

            // The final run is flushed after the loop, because the loop only flushes when a later
            // row breaks the run.
            if (current.Count > 0)
                result.AddRange(SimplifyContiguousSpanDistFamily(current));

            return result;
        }
        /// <summary>
        /// Merges consecutive pieces of the same beam, type and case into single linear pieces,
        /// whenever CanExtendLinearRun accepts the next piece into the current run. Used as the
        /// last step of SumDistributedLoadsByOverlap.
        /// </summary>
        private static List<DistLoadInput> MergeColinearSpanDist(List<DistLoadInput> rows)
        {
            if (rows == null || rows.Count == 0)
                return new List<DistLoadInput>();

            // tylko w obrębie tego samego przęsła, typu i case
            var list = rows
                .Where(r => r != null)
                .OrderBy(r => r.Beam)
                .ThenBy(r => r.Type, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.CaseKey, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.XStart) // kolejność po pozycji w przęśle
                .ToList();

            // run holds clones of the pieces being merged; outList receives one row per finished
            // run.
            var outList = new List<DistLoadInput>();
            var run = new List<DistLoadInput>();

            for (int i = 0; i < list.Count; i++)
            {
                var r = list[i];
                if (run.Count == 0)
                {
                    run.Add(Clone(r));
                    continue;
                }

                // CanExtendLinearRun alone decides whether r continues the run. The family
                // grouping here comes only from the sort order above.
                if (CanExtendLinearRun(run, r))
                {
                    run.Add(Clone(r));
                    continue;
                }

                // A run ends when r cannot extend it. The emitted piece spans from the run's first
                // XStart and QStart to its last XEnd and QEnd, and drops the values in between.
                outList.Add(new DistLoadInput
                {
                    Beam = run[0].Beam,
                    XStart = run[0].XStart,
                    XEnd = run[run.Count - 1].XEnd,
                    QStart = run[0].QStart,
                    QEnd = run[run.Count - 1].QEnd,
                    Type = run[0].Type,
                    CaseKey = run[0].CaseKey,
                    Origin = run[0].Origin
                });

                run.Clear();
                run.Add(Clone(r));
            }

            // Emits the last open run, which the loop never flushes because no later row ends it.
            if (run.Count > 0)
            {
                outList.Add(new DistLoadInput
                {
                    Beam = run[0].Beam,
                    XStart = run[0].XStart,
                    XEnd = run[run.Count - 1].XEnd,
                    QStart = run[0].QStart,
                    QEnd = run[run.Count - 1].QEnd,
                    Type = run[0].Type,
                    CaseKey = run[0].CaseKey,
                    Origin = run[0].Origin
                });
            }

            return outList;
        }

        /// <summary>
        /// Copies the eight load properties into a new DistLoadInput, so the simplifiers can return
        /// rows without sharing the caller's instances.
        /// </summary>
        private static DistLoadInput Clone(DistLoadInput r)
        {
            return new DistLoadInput
            {
                Beam = r.Beam,
                XStart = r.XStart,
                XEnd = r.XEnd,
                QStart = r.QStart,
                QEnd = r.QEnd,
                Type = r.Type,
                CaseKey = r.CaseKey,
                Origin = r.Origin
            };
        }

        /// <summary>
        /// Maps a load type string to one of three base types by its first letter after trimming
        /// and upper-casing. Example: "q1" → "Q", " snow" → "S", "" or null → "G", and any other
        /// letter such as "W" → "G".
        /// </summary>
        private static string NormalizeBaseType(string t)
        {
            if (string.IsNullOrWhiteSpace(t)) return "G";
            t = t.Trim().ToUpperInvariant();
            if (t.StartsWith("Q")) return "Q";
            if (t.StartsWith("S")) return "S";
            return "G";
        }

        // =================================================================
        // DIST (UDL) overlap sum by piecewise integration
        // =================================================================

        private static double ClampL(double v, double a, double b)
        {
            // Clamps v into [a, b]; this assumes a ≤ b.
            if (v < a) return a;
            if (v > b) return b;
            return v;
        }

        /// <summary>
        /// Exchanges two doubles in place through ref parameters.
        /// </summary>
        private static void Swap(ref double a, ref double b)
        {
            var t = a; a = b; b = t;
        }

        /// <summary>
        /// Turns overlapping distributed loads into non-overlapping pieces whose values are the
        /// sums of every load present there. Rows are grouped by beam, base type and trimmed case
        /// key; each group is cut at every XStart and XEnd; each sub-interval gets a linear total.
        /// Example: [0,4] q=2 and [2,6] q=3 give cuts 0,2,4,6 and pieces 2, 5 and 3 before merging.
        /// </summary>
        private static List<DistLoadInput> SumDistributedLoadsByOverlap(List<DistLoadInput> rows, double tol = 1e-6)
        {
            if (rows == null || rows.Count == 0)
                return new List<DistLoadInput>();

            var result = new List<DistLoadInput>();

            // family = beamIdx + baseType + case
            var fams = rows
                .Where(r => r != null)
                .GroupBy(r => $"{r.Beam}|{NormalizeBaseType(r.Type)}|{(r.CaseKey ?? "").Trim()}", StringComparer.OrdinalIgnoreCase);

            foreach (var fam in fams)
            {
                // Beam, base type and case key are taken from the first row, which is valid
                // because every row in the group produced the same key.
                var famRows = fam.ToList();
                if (famRows.Count == 0) continue;

                int beamIndex = famRows[0].Beam;
                string baseType = NormalizeBaseType(famRows[0].Type);
                string baseCase = (famRows[0].CaseKey ?? "").Trim();

                // zbierz granice w obrębie family
                var pts = new SortedSet<double>();
                foreach (var r in famRows)
                {
                    // The SortedSet removes duplicate boundaries and keeps them in ascending
                    // order, so consecutive entries form the sub-intervals.
                    pts.Add(r.XStart);
                    pts.Add(r.XEnd);
                }

                var cuts = pts.ToList();

                // With fewer than two distinct boundaries, such as all rows of zero length at one
                // x, there is no interval to sum.
                if (cuts.Count < 2) continue;

                // pionowe krojenie
                for (int i = 0; i < cuts.Count - 1; i++)
                {
                    double x0 = cuts[i];
                    double x1 = cuts[i + 1];
                    // Sub-intervals no wider than tol are skipped. This keeps near-coincident
                    // boundaries from producing sliver pieces.
                    if (x1 <= x0 + tol) continue;

                    // sample just inside the sub-interval ends and at its middle
                    double eps = Math.Min(1e-6, ImportedSlabSnapTol_m * (x1 - x0));
                    // Samples are taken just inside each end so that a load ending exactly at x0
                    // or starting exactly at x1 does not add its value at a shared boundary.
                    double xL = x0 + eps;
                    double xR = x1 - eps;
                    double mid = 0.5 * (x0 + x1);

                    // sumuj wartości w 3 punktach; na ich podstawie odtwórz liniowy w tym podprzedziale
                    double qL = 0.0, qR = 0.0, qM = 0.0;

                    // Each load is linear over the sub-interval or zero there, because no boundary
                    // lies inside it. Their sum is therefore linear, and three samples are enough
                    // to rebuild it.
                    for (int kk = 0; kk < famRows.Count; kk++)
                    {
                        qL += EvalDist(famRows[kk], xL);
                        qR += EvalDist(famRows[kk], xR);
                        qM += EvalDist(famRows[kk], mid);
                    }

                    // jeżeli wszystko 0, pomijamy
                    if (Math.Abs(qL) <= 1e-12 && Math.Abs(qR) <= 1e-12 && Math.Abs(qM) <= 1e-12)
                        continue;

                    // qA and qB are the summed intensities extrapolated to the exact ends x0 and
                    // x1.
                    double qA;
                    double qB;

                    // When xL and xR coincide, no slope can be formed and the piece is taken as
                    // constant at the middle value.
                    if (Math.Abs(xR - xL) <= 1e-12)
                    {
                        qA = qM;
                        qB = qM;
                    }
                    else
                    {
                        // line through the middle value with the slope of the inner samples
                        double slope = (qR - qL) / (xR - xL);
                        // For a linear sum this extrapolation is exact. Example: samples 2 at xL
                        // and 4 at xR over [0,2] with mid 1 give a slope near 1, so qA=2 and qB=4.
                        qA = qM + slope * (x0 - mid);
                        qB = qM + slope * (x1 - mid);
                    }

                    // Per-fragment dodaj jako ogniwo, potem scal geometrycznie z filtrem runów
                    // (MergeColinearSpanDist robi run-split po faktycznych punktach współliniowych)
                    result.Add(new DistLoadInput
                    {
                        Beam = beamIndex,
                        Type = baseType,
                        CaseKey = baseCase,
                        XStart = x0,
                        XEnd = x1,
                        QStart = qA,
                        QEnd = qB,
                        Origin = LoadOrigin.AutoGeneratedFloor
                    });
                }
            }

            // Po vertical cuts: scal współliniowe na tym samym przęśle
            return MergeColinearSpanDist(result);
        }

        /// <summary>
        /// Returns a load's intensity at x by linear interpolation between its ends. The result is
        /// 0 outside the load, widened by 1e-9, and 0 for a zero-length load. Example: [2,4] with
        /// 1→5 at x=3 gives p=0.5 and 3.
        /// </summary>
        private static double EvalDist(DistLoadInput s, double x)
        {
            double x0 = s.XStart;
            double x1 = s.XEnd;
            // Reversed rows with XEnd below XStart are handled by ordering the span here and
            // swapping the values below.
            if (x1 < x0) { var t = x0; x0 = x1; x1 = t; }
            // The 1e-9 margin keeps points sitting on an endpoint from dropping to zero through
            // floating-point error.
            if (x < x0 - 1e-9 || x > x1 + 1e-9) return 0.0;

            double L = x1 - x0;
            if (Math.Abs(L) < 1e-12) return 0.0;

            double p = (x - x0) / L;

            double qStart = s.QStart;
            // For a reversed row [4,2] with values 5→1, the swap pairs 1 with x0=2 and 5 with
            // x1=4, so the value at x=4 is still 5.
            double qEnd   = s.QEnd;
            // Hard guarantee: ALWAYS interpolate from smaller X to larger X.
            if (s.XEnd < s.XStart) { var tq = qStart; qStart = qEnd; qEnd = tq; }

            // p is clamped because x may lie up to 1e-9 outside the span, which would otherwise
            // extrapolate slightly.
            p = Math.Max(0.0, Math.Min(1.0, p));
            return qStart + (qEnd - qStart) * p;
        }

        /// <summary>
        /// Sums point loads that share beam, base type, trimmed case key and position rounded to a
        /// multiple of tol. One point load is returned per group.
        /// </summary>
        private static List<PointLoadInput> SumPointLoadsSameX(List<PointLoadInput> rows, double tol = 1e-6)
        {
            if (rows == null || rows.Count == 0)
                return new List<PointLoadInput>();

            var result = new List<PointLoadInput>();

            // family = beam + type + case + zaokrąglone X
            var fams = rows
                .Where(p => p != null)
                .GroupBy(p =>
                {
                    // Example with tol=1e-6: X=1.2000004 rounds to 1.2 and X=1.1999996 also rounds
                    // to 1.2, so both fall in one group. The invariant format keeps the key stable
                    // across locales.
                    double xRounded = Math.Round(p.X / tol) * tol;
                    return $"{p.Beam}|{NormalizeBaseType(p.Type)}|{(p.CaseKey ?? "").Trim()}|{xRounded.ToString("0.######", CultureInfo.InvariantCulture)}";
                }, StringComparer.OrdinalIgnoreCase);

            foreach (var fam in fams)
            {
                var famRows = fam.ToList();
                if (famRows.Count == 0) continue;

                // The group's first point supplies beam, case, origin and the unrounded X, so the
                // summed load sits at that point's exact position.
                var p = famRows[0];
                // Opposite-signed loads can cancel to zero. The summed row is still emitted.
                double sum = famRows.Sum(pp => pp.PkN);

                result.Add(new PointLoadInput
                {
                    Beam = p.Beam,
                    Type = NormalizeBaseType(p.Type),
                    CaseKey = (p.CaseKey ?? "").Trim(),
                    X = p.X,          // zostawiamy oryginalny X pierwszego punktu z grupy
                    PkN = sum,        // suma jako kN
                    Origin = p.Origin
                });
            }

            return result;
        }

        /// <summary>
        /// Replaces the five floor-model collections with the editor's outputs. The collections are
        /// cleared and refilled in place rather than reassigned; a null window leaves them
        /// unchanged.
        /// </summary>
        private void CopyFloorEditorOutputsFromWindow(FloorToBeamLoadsWindow win)
        {
            if (win == null) return;

            _floorSlabs.Clear();
            foreach (var s in win.OutputSlabs)
                _floorSlabs.Add(s);

            _floorTransverseBeams.Clear();
            foreach (var tb in win.OutputTransverseBeams)
                _floorTransverseBeams.Add(tb);

            _floorPointLoads.Clear();
            foreach (var p in win.OutputPointLoads)
                _floorPointLoads.Add(p);

            _floorLineLoads.Clear();
            foreach (var lo in win.OutputLineLoads)
                _floorLineLoads.Add(lo);
            _floorAreaLoads.Clear();
            foreach (var a in win.OutputAreaLoads)
                _floorAreaLoads.Add(a);
        }


        /// <summary>
        /// Opens the floor-to-beam load editor as a modal dialog, seeded with the current floor
        /// model, and writes its results back when the dialog returns true. Editor settings are
        /// kept even when the dialog is cancelled.
        /// </summary>
        private void OpenFloorLoadEditorButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Użytkownik może mieć aktualnie otwartą/modyfikowaną komórkę w jakimkolwiek DataGrid.
                // Musimy to zcommitować przed odczytem wartości, żeby UI nie pokazywało 0/10.
                CommitAllMainGridsEditsSafe();
                // lMax is the total beam length as the sum of all span lengths. With no spans, or
                // all lengths zero, the editor is not opened.
                var spans = GetSpanLengths();
                double lMax = (spans != null) ? spans.Sum() : 0.0;
                if (lMax <= 1e-9)
                {
                    MessageBox.Show("Define span lengths first (Geometry tab) before generating floor loads.");
                    return;
                }

                // ToList hands the editor new lists, so clearing or adding in the dialog does not
                // change the main window's collections until OK.
                var win = new FloorToBeamLoadsWindow(
                    L_span: lMax,
                    span_m: spans,
                    initialSlabs: _floorSlabs.ToList(),
                    initialGirders: _floorTransverseBeams.ToList(),
                    initialPointLoads: _floorPointLoads.ToList(),
                    initialLineLoads: _floorLineLoads.ToList(),
                    initialAreaLoads: _floorAreaLoads.ToList(),
                    initialReplaceExistingLoads: _floorEditorReplaceExistingLoads,
                    initialShowEquivalentLoads: _floorEditorShowEquivalentLoads);
                win.Owner = this;

                // Live-update: while user types values in floor editor, re-apply to main model immediately.
                win.SetInitialLiveUpdate(_floorEditorLiveUpdate);

                // While the dialog is open, each output change in the editor calls back here, and
                // the main model is updated without waiting for the dialog to close.
                win.LiveUpdateSink = () =>
                {
                    // Called from floor editor when outputs change.
                    _floorEditorLiveUpdate = win.LiveUpdateEnabled;
                    ApplyLiveFloorEditorFromWindow(win);
                };

                // ShowDialog blocks until the editor closes. The three settings below are read
                // back whatever the dialog result.
                var ok = win.ShowDialog();

                _floorEditorReplaceExistingLoads = win.ReplaceExistingLoads;
                _floorEditorShowEquivalentLoads = win.ShowEquivalentLoads;
                _floorEditorLiveUpdate = win.LiveUpdateEnabled;

                // Only OK copies the outputs and the report layout snapshot and regenerates loads.
                // Cancel keeps the floor model as it was, except for changes already pushed by
                // live updates.
                if (ok == true)
                {
                    CopyFloorEditorOutputsFromWindow(win);
                    _floorLayoutReportSnapshot = win.ReportLayoutSnapshot;

                    // With live update on, replacement of loads with the same generated case keys
                    // is forced on, whatever ReplaceExistingLoads says.
                    if (win.LiveUpdateEnabled)
                        ApplyFloorModelToLoads(replaceLoadsForSameGeneratedCaseKeys: true);
                    else
                        ApplyFloorModelToLoads(replaceLoadsForSameGeneratedCaseKeys: win.ReplaceExistingLoads);
                }
            }
            catch (Exception ex)
            {
                // Any exception from building, showing or applying the editor ends up in this
                // message box instead of propagating.
                MessageBox.Show("Floor UI failed:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Turns every floor-generated load in the three load lists into a manual one by changing
        /// its Origin. Null rows are skipped, and nothing is refreshed unless at least one row
        /// changed.
        /// </summary>
        private void ConvertAllAutoLoadsToManual_Click(object sender, RoutedEventArgs e)
        {
            int changed = 0;

            // SimpleUdl rows
            for (int i = 0; i < _simpleUdlInputs.Count; i++)
            {
                var r = _simpleUdlInputs[i];
                if (r == null) continue;
                if (r.Origin == LoadOrigin.AutoGeneratedFloor)
                {
                    r.Origin = LoadOrigin.Manual;
                    changed++;
                }
            }

            // Point loads
            for (int i = 0; i < _pointLoadInputs.Count; i++)
            {
                var p = _pointLoadInputs[i];
                if (p == null) continue;
                if (p.Origin == LoadOrigin.AutoGeneratedFloor)
                {
                    p.Origin = LoadOrigin.Manual;
                    changed++;
                }
            }

            // Dist loads
            for (int i = 0; i < _distLoadInputs.Count; i++)
            {
                var d = _distLoadInputs[i];
                if (d == null) continue;
                if (d.Origin == LoadOrigin.AutoGeneratedFloor)
                {
                    d.Origin = LoadOrigin.Manual;
                    changed++;
                }
            }

            // Grid views are refreshed because Origin is changed on existing items; the lists
            // themselves are not modified.
            if (changed > 0)
            {
                try
                {
                    CollectionViewSource.GetDefaultView(SimpleUdlGrid.ItemsSource)?.Refresh();
                    CollectionViewSource.GetDefaultView(PointLoadsGrid.ItemsSource)?.Refresh();
                    CollectionViewSource.GetDefaultView(DistLoadsGrid.ItemsSource)?.Refresh();
                }
                catch { }

                // The redraw is made without an undo snapshot, and any failure in refresh or
                // redraw is ignored.
                try { Redraw(makeUndoSnapshot: false); } catch { }
            }
        }

        /// <summary>
        /// Commits any open cell edit and then its row in each main DataGrid, so the model objects
        /// hold the typed values before they are read. Grids that are null are skipped. One try
        /// block covers every grid, so an exception from one grid skips the grids after it.
        /// </summary>
        private void CommitAllMainGridsEditsSafe()
        {
            try
            {
                // The cell is committed before the row, because a row commit is what pushes the
                // row's values to the bound item.
                SpansGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SpansGrid?.CommitEdit(DataGridEditingUnit.Row, true);

                PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);

                DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);

                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Row, true);

                SupportsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SupportsGrid?.CommitEdit(DataGridEditingUnit.Row, true);

                // Supports tab stiffness columns are bound without UpdateSourceTrigger=PropertyChanged,
                // so make edited textboxes update the SupportInput model before recalculation.
                CommitSupportStiffnessBindingsNow();
            }
            catch { }
        }

        /// <summary>
        /// Snaps value to the nearest multiple of grid; a zero or negative grid returns value
        /// unchanged. Example: 1.37 on a 0.25 grid gives round(5.48)=5, so 1.25. Math.Round rounds
        /// exact halves to even, so 0.125 on 0.25 gives 0.
        /// </summary>
        private static double RoundToGrid(double value, double grid)
        {
            if (grid <= 0) return value;
            return Math.Round(value / grid) * grid;
        }

        
    
/// <summary>
/// A different grid selection refreshes the load views, sketch and preview, then requests
/// recalculation only when auto-update is checked.
/// </summary>
private void GridCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
            RefreshLoadViews();
            RedrawBeamSketch();
            Redraw(makeUndoSnapshot: false);

            if (AutoUpdateCheckBox?.IsChecked == true)
                RequestAutoRecalc();
        }

/// <summary>
/// Reacts to a committed cell edit in the point or distributed load grids. The work is deferred so
/// that it runs after WPF has written the edited value into the row.
/// </summary>
private void LoadsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Ignore during initialization or undo/redo bursts
            if (!IsLoaded) return;

            // We only care about Commit (Enter / focus loss with edits / etc.)
            if (e.EditAction != DataGridEditAction.Commit) return;

            // A sender that is not a DataGrid is ignored.
            var dg = sender as DataGrid;
            if (dg == null) return;

            // Important: DataGrid may hold edited cell state until the editor fully commits.
            // Trigger a deferred handler on the Dispatcher with a lighter priority than Render,
            // so it runs AFTER the edit is committed back to the row VM.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Commit current cell/row so bindings are updated
                try { dg.CommitEdit(DataGridEditingUnit.Row, true); }
                catch { /* ignore */ }

                // Save double-redo / staged workflow
                _lastStateSnapshot = TryCaptureState(out var s) ? s : null;

                // Now drain the pending redo/save queue (double Enter pops queued snapshot)
                DrainPendingRedoSnapshots();

                // The edited point/distributed load goes into the sketch and the analysis.
                OnPointOrDistInputsChanged();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Re-commits the row after a committed row edit, deferred at Background priority so it
        /// runs after WPF has processed the original commit. No redraw or recalculation starts from
        /// here.
        /// </summary>
        private void LoadsGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            if (!IsLoaded) return;

            if (e.EditAction != DataGridEditAction.Commit) return;

            var dg = sender as DataGrid;
            if (dg == null) return;

            // Run after the row commit got processed by WPF bindings
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Exceptions from the deferred commit are ignored.
                try { dg.CommitEdit(DataGridEditingUnit.Row, true); }
                catch { }
            }), DispatcherPriority.Background);
        }


        /// <summary>
        /// Common follow-up after point or distributed loads change: commit edits, refresh the
        /// filtered views, mark project and design dirty, then either request recalculation or
        /// redraw. Each step has its own try block, so a failure in one does not stop the steps
        /// after it.
        /// </summary>
        private void OnPointOrDistInputsChanged()
        {
            // 1) zatrzymaj edycję DataGrid (commit komórki i wiersza)
            try
            {
                // commit aktualnie edytowanej komórki i wiersza
                PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);

                DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch
            {
                // nic nie robimy, samo wywołanie CommitEdit nie powinno wywalić aplikacji
            }

            // 2) po commit aktualizujemy ItemsView (dla porządku / spójności)
            try
            {
                // Per its name, ApplyLoadsFilterNowOrDefer may apply the filter now or later.
                ApplyLoadsFilterNowOrDefer();
            }
            catch
            {
                // nic nie robimy
            }

            // Both dirty flags are set before any recalculation or redraw starts.
            try { MarkProjectDirty(); } catch { }
            try { MarkDesignDirty(true); } catch { }
            // 3) Preview ma NIE zależeć od Auto-update.
            // Auto-update dotyczy wyłącznie obliczeń.
            if (AutoUpdateCheckBox?.IsChecked == true)
            {
                // With auto-update on, only RequestAutoRecalc is called here; the direct sketch
                // and preview redraw below runs only when auto-update is off.
                try { RequestAutoRecalc(true); } catch { /* nic nie robimy */ }
            }
            else
            {
                // bezpośrednie odrysowanie schematu i preview
                try { RedrawBeamSketch(); } catch { }
                try { Redraw(makeUndoSnapshot: false); } catch { }
            }
        }

        /// <summary>
        /// Handles committed edits in the supports grid. Unlike the load grids, it has no IsLoaded
        /// check. The row commit, redraws and optional recalculation are deferred until after the
        /// edit has reached the row.
        /// </summary>
        private void SupportsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit) return;
            var dg = sender as DataGrid;
            if (dg == null) return;

            // One try block covers the commit, both redraws and the recalculation request, so a
            // failure in one skips the rest.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    dg.CommitEdit(DataGridEditingUnit.Row, true);
                    RedrawBeamSketch();
                    Redraw(makeUndoSnapshot: false);

                    // A new support type changes the structure: the analysis runs again (Auto update).
                    if (AutoUpdateCheckBox?.IsChecked == true)
                        RequestAutoRecalc(true);
                }
                catch { }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Commits the open cell and row of the simple UDL grid and ignores any exception.
        /// </summary>
        private void CommitSimpleUdlGridEdits()
        {
            try
            {
                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch { }
        }

        /// <summary>
        /// Forwards a committed simple UDL cell edit to OnSimpleUdlInputsChanged, deferred at
        /// Background priority so it runs after the value reaches the row.
        /// </summary>
        private void SimpleUdlGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // do not react each keystroke, only after edit committed
            if (e.EditAction != DataGridEditAction.Commit) return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // !!! IMPORTANT !!!
                // Do NOT call CommitSimpleUdlGridEdits() here.
                // Committing rows here can throw Offset/FD errors on the "last opened" grid.

                OnSimpleUdlInputsChanged();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Starts editing on the first mouse click in an editable cell instead of needing a second
        /// click. Clicks inside text boxes, combo boxes and toggle buttons keep their normal
        /// behaviour.
        /// </summary>
        private void DataGrid_OneClickEdit_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var dg = sender as DataGrid;
            if (dg == null) return;

            // Ignore clicks that are not inside a DataGrid cell.
            var src = e.OriginalSource as DependencyObject;
            // OriginalSource is the element actually hit; the visual-tree walks below start from
            // it.
            if (src == null) return;

            // If the user clicked directly inside an editor, let normal WPF focus/caret behavior work.
            if (FindVisualParent<TextBoxBase>(src) != null) return;
            if (FindVisualParent<ComboBox>(src) != null) return;
            if (FindVisualParent<ToggleButton>(src) != null) return;

            var cell = FindVisualParent<DataGridCell>(src);
            if (cell == null) return;
            if (cell.IsReadOnly) return;

            // The row is needed for its item, which together with the column identifies the cell
            // as CurrentCell.
            var row = FindVisualParent<DataGridRow>(cell);
            if (row == null) return;

            // The new-item placeholder row is only selected and focused, not opened for editing.
            if (row.IsNewItem || row.Item == CollectionView.NewItemPlaceholder)
            {
                dg.SelectedItem = row.Item;
                dg.CurrentCell = new DataGridCellInfo(row.Item, cell.Column);
                dg.Focus();
                return;
            }

            // Selection follows the grid's selection unit: a full-row grid selects the row, any
            // other unit selects the single cell. An existing selection is cleared only when the
            // clicked row or cell is not already selected.
            if (dg.SelectionUnit == DataGridSelectionUnit.FullRow)
            {
                if (!row.IsSelected)
                {
                    dg.SelectedItems.Clear();
                    row.IsSelected = true;
                }
            }
            else
            {
                if (!cell.IsSelected)
                {
                    dg.SelectedCells.Clear();
                    cell.IsSelected = true;
                }
            }

            // BeginEdit acts on the current cell, so CurrentCell must point at the clicked cell
            // first.
            dg.CurrentCell = new DataGridCellInfo(row.Item, cell.Column);

            if (!cell.IsEditing)
            {
                // Marking the event handled stops the default click handling only when editing was
                // just started here. Clicks on a cell that is already editing pass through.
                dg.BeginEdit();
                e.Handled = true;
            }
        }
    }
}
