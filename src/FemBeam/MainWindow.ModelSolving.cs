/*
 * Builds a finite-element beam model from the span, support, hinge and load inputs, solves it, and
 * feeds the result into design and serviceability checks. SolveWithCaseMultipliers is the core
 * path: it maps per-span loads to positions along the whole beam, meshes with nodes at those
 * positions, splits distributed loads onto elements and calls the selected solver.
 * TryApplyOrRollback wraps an edit in a snapshot of spans and supports, so a change that leaves
 * the model unsolvable is undone. PerformDesignUpdate runs the design steps in a fixed order and
 * is gated by the shared _suppressDesignAutoUpdate and _isApplyingProjectSnapshot flags. The
 * remaining helpers read deflection and shear from results or the envelope cache, and keep the
 * base G, Q and optional S load patterns present with default factors.
 */
using FemBeam.CoreModel;
using FemBeam.Solver;
using Microsoft.Win32;
using WInterop = System.Windows.Interop;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FemBeam.Import;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using FemBeam.TemporaryStructures;
using FemBeam.BeamGeometry;
using Newtonsoft.Json;
using FemBeam.FrameEngine;
using FemBeam.Design;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider
    {
        /// <summary>
        /// Returns false when there are no spans, the total length is about zero, any step throws,
        /// or the solver returns null; res is null in all of those cases except a null solver
        /// result, where it holds that null.
        /// </summary>
        private bool SolveWithCaseMultipliers(Dictionary<string, double> caseMult, out BeamResult res)
        {
            res = null;
            try
            {
                try
                {
                    // Pending cell and row edits are committed first so values still being typed
                    // reach the bound collections before they are read; a failing commit is
                    // ignored and the solve goes on.
                    PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                    DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                    SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                    SupportsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    SupportsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch { }

                var spans = GetSpanLengths();
                // Start of a 1-based span measured from the left end of the beam, found by summing
                // the spans before it. For spans [4, 6, 5], beam 3 starts at 4 + 6 = 10 and beam 1
                // at 0.
                double spanOffset(int beamIndex)
                {
                    double s = 0;
                    for (int i = 0; i < beamIndex - 1 && i < spans.Count; i++) s += spans[i];
                    return s;
                }

                if (spans == null || spans.Count == 0) return false;
                int n = spans.Count;
                double Ltot = spans.Sum();
                if (Ltot <= 1e-12) return false;

                double L1 = spans[0];
                // L2 is the total of every span after the first: [4, 6, 5] gives L1 = 4 and L2 =
                // 11, and a single span gives L2 = 0.
                double L2 = spans.Count > 1 ? spans.Skip(1).Sum() : 0;

                double E = ParseDouble(ETextBox.Text);

                // A null map or an "All" key skips the per-span expansion, so the loads are
                // assembled with mSpanKeys left null.
                bool isAll = (caseMult == null) || caseMult.ContainsKey("All");
                Dictionary<string, double> mSpanKeys = null;

                if (!isAll)
                {
                    mSpanKeys = ExpandToSpanKeys(caseMult, n);
                }

                AssembleEffectiveLoads_WithCaseMultipliers(mSpanKeys, out double Ggov, out double Qgov, out double SkyGov, out var pLoadsIn, out var dLoadsIn);

                // xReq gathers every position the mesh must contain as a node: point load
                // positions, both ends of each distributed load and the hinge positions, all
                // clamped to [0, Ltot].
                var xReq = new List<double>();
                if (pLoadsIn != null)
                {
                    for (int i = 0; i < pLoadsIn.Count; i++)
                    {
                        var pl = pLoadsIn[i];
                        if (pl == null) continue;
                        // Loads that point to a span number outside 1..spans.Count are dropped
                        // here and again when the element loads are built.
                        if (pl.Beam < 1 || pl.Beam > spans.Count) continue;
                        // The local position is clamped to the span, so on spans [4, 6, 5] a load
                        // on beam 2 at X = 7 becomes 6 and lands at 4 + 6 = 10.
                        double ls = spans[pl.Beam - 1]; double xLocal = pl.X; double xLoc = Math.Max(0.0, Math.Min(ls, xLocal));
                        double xPhys = spanOffset(pl.Beam) + xLoc;
                        xPhys = Math.Max(0.0, Math.Min(Ltot, xPhys));
                        xReq.Add(xPhys);
                    }
                }
                if (dLoadsIn != null)
                {
                    for (int i = 0; i < dLoadsIn.Count; i++)
                    {
                        var dl0 = dLoadsIn[i];
                        if (dl0 == null) continue;
                        if (dl0.Beam < 1 || dl0.Beam > spans.Count) continue;
                        double ls = spans[dl0.Beam - 1];
                        double a = Math.Max(0.0, Math.Min(ls, Math.Min(dl0.XStart, dl0.XEnd)));
                        double b = Math.Max(0.0, Math.Min(ls, Math.Max(dl0.XStart, dl0.XEnd)));
                        // A distributed load that shrinks to almost nothing after clamping adds no
                        // mesh positions.
                        if (b <= a + 1e-9) continue;
                        double aPhys = Math.Max(0.0, spanOffset(dl0.Beam) + a);
                        double bPhys = Math.Min(Ltot, spanOffset(dl0.Beam) + b);
                        xReq.Add(aPhys);
                        xReq.Add(bPhys);
                    }
                }
                var hingeXList = BuildHingeXFromSpans_WithOffsets_Silent(spans);
                if (hingeXList != null && hingeXList.Count > 0)
                {
                    for (int i = 0; i < hingeXList.Count; i++)
                    {
                        double xh = hingeXList[i];
                        // Non-finite hinge positions are skipped rather than clamped, because
                        // clamping NaN would not give a usable position.
                        if (double.IsNaN(xh) || double.IsInfinity(xh)) continue;
                        xh = Math.Max(0.0, Math.Min(Ltot, xh));
                        xReq.Add(xh);
                    }
                }
                var nodeX = BeamSolver.BuildNodeXMulti(spans, MaxElementLength, xReq);
                int nNodes = nodeX.Length;
                // Neighbouring nodes bound each element, so there is one fewer element than there
                // are nodes.
                int nEl = nNodes - 1;

                var spanIList = GetSpanI_m4_WithFallback(spans);
                var elementI = BuildElementI_m4(nodeX, spans, spanIList);
                // E is normalized before the stiffness scaling uses it, and the normalized value
                // is the one passed to the solver.
                E = NormalizeReferenceSolverE(E);
                elementI = ApplySpanMaterialStiffnessScaling(nodeX, spans, elementI, E);

                var pLoads = new List<PointLoad>();
                if (pLoadsIn != null)
                {
                    for (int i = 0; i < pLoadsIn.Count; i++)
                    {
                        var pl = pLoadsIn[i];
                        if (pl == null) continue;
                        if (pl.Beam < 1 || pl.Beam > spans.Count) continue;
                        // The physical position is worked out the same way as in the xReq pass, so
                        // the load falls on a node or element that the mesh was built around.
                        double ls = spans[pl.Beam - 1]; double xLocal = pl.X; double xLoc = Math.Max(0.0, Math.Min(ls, xLocal));
                        double xPhys = spanOffset(pl.Beam) + xLoc;
                        if (xPhys < 0.0 || xPhys > Ltot) continue;

                        int elemIndex = FindElementIndex(nodeX, xPhys);
                        // A position that matches no element is dropped instead of failing the
                        // solve.
                        if (elemIndex < 0 || elemIndex >= nEl) continue;
                        double xLocElem = xPhys - nodeX[elemIndex];
                        // A non-blank CaseKey takes precedence over Type as the load's tag.
                        string t = !string.IsNullOrWhiteSpace(pl.CaseKey) ? pl.CaseKey : pl.Type;
                        pLoads.Add(new PointLoad { ElementIndex = elemIndex, XLocal = xLocElem, P = pl.PkN, Type = t });
                    }
                }

                var dLoads = new List<DistLoad>();
                if (dLoadsIn != null)
                    for (int i = 0; i < dLoadsIn.Count; i++)
                    {
                        var dl0 = dLoadsIn[i];
                        if (dl0 == null) continue;
                        if (dl0.Beam < 1 || dl0.Beam > spans.Count) continue;
                        double Ls = spans[dl0.Beam - 1];
                        double a = dl0.XStart; double b = dl0.XEnd; double qa = dl0.QStart; double qb = dl0.QEnd;
                        // When the ends are given in reverse, the intensities are swapped with
                        // them so the linear profile keeps its direction along the beam.
                        if (b < a) { var t = a; a = b; b = t; var tq = qa; qa = qb; qb = tq; }
                        // dq is the change in intensity per metre along the load as it was
                        // entered; a zero-length load gets slope 0.
                        double a0 = a; double qa0 = qa; double dq = (b - a) > 1e-12 ? (qb - qa) / (b - a) : 0.0;
                        a = Math.Max(0.0, a); b = Math.Min(Ls, b); if (b <= a + 1e-9) continue;
                        // The intensities are re-evaluated on the original line after clamping. A
                        // load from -1 to 3 with q going 0 to 4 has dq = 1, so clamping a to 0
                        // gives qa = 1 and qb = 4.
                        qa = qa0 + dq * (a - a0); qb = qa0 + dq * (b - a0);
                        double aPhys = Math.Max(0.0, spanOffset(dl0.Beam) + a);
                        double bPhys = Math.Min(Ltot, spanOffset(dl0.Beam) + b);
                        double Lt = bPhys - aPhys; if (Lt <= 1e-9) continue;
                        string t2 = !string.IsNullOrWhiteSpace(dl0.CaseKey) ? dl0.CaseKey : dl0.Type;
                        // The load is cut into one piece per element it overlaps, in element-local
                        // coordinates with the intensity interpolated linearly. For aPhys = 2,
                        // bPhys = 6, q 1 to 5 and an element from 4 to 8, the piece runs 0 to 2
                        // locally with q 3 to 5.
                        for (int e = 0; e < nodeX.Length - 1; e++)
                        {
                            double x0 = nodeX[e]; double x1 = nodeX[e + 1]; double xs = Math.Max(x0, aPhys); double xe = Math.Min(x1, bPhys);
                            if (xe <= xs + 1e-9) continue;
                            double s = (xs - aPhys) / Lt; double ee = (xe - aPhys) / Lt; double q1 = qa + (qb - qa) * s; double q2 = qa + (qb - qa) * ee;
                            dLoads.Add(new DistLoad { ElementIndex = e, XStart = xs - x0, XEnd = xe - x0, qStart = q1, qEnd = q2, Type = t2 });
                        }
                    }

                var boundary = BuildBoundaryFromSupportInputs(nodeX, Ltot);

                var hingeNodes = BuildHingeNodesFromHingeX(nodeX, hingeXList, Ltot);
                // Supports and hinges are turned into node-based constraints on the same nodeX
                // used for the loads, so all of them refer to one node numbering.
                res = SolveBeamWithSelectedSolver(spans, L1, L2, E, elementI, Ggov, Qgov, SkyGov, nodeX, pLoads, dLoads, boundary, hingeNodes);
                return res != null;
            }
            catch { res = null; return false; }
        }
        /// <summary>
        /// Solves with no case multipliers, the same path as the "All" case.
        /// </summary>
        private bool TrySolveCurrentModel(out BeamResult res)
        {
            return SolveWithCaseMultipliers(null, out res) && (res != null);
        }

        /// <summary>
        /// New SpanItem and SupportInput objects are created, so later edits to the live rows do
        /// not alter the snapshot; only length and hinge flags, and position, type and interior
        /// flag, are copied.
        /// </summary>
        private AnalysisSnapshot CaptureAnalysisSnapshot()
{
    return new AnalysisSnapshot
    {
        Spans = _spans.Select(s => new SpanItem
        {
            Length = s.Length,
            StartHinge = s.StartHinge,
            EndHinge = s.EndHinge
        }).ToList(),
        Supports = _supportInputs.Select(s => new SupportInput
        {
            X = s.X,
            Type = s.Type,
            IsInterior = s.IsInterior
        }).ToList()
    };
}
/// <summary>
/// A null snapshot is ignored. The snapshot's own objects become the live rows, and span profiles,
/// the sketch and the automatic recalculation are refreshed after that.
/// </summary>
private void RestoreAnalysisSnapshot(AnalysisSnapshot snap)
{
    if (snap == null) return;

    _spans.Clear();
    for (int i = 0; i < snap.Spans.Count; i++)
        _spans.Add(snap.Spans[i]);

    _supportInputs.Clear();
    for (int i = 0; i < snap.Supports.Count; i++)
        _supportInputs.Add(snap.Supports[i]);

    SyncSpanProfilesFromSpans();
    RedrawBeamSketch();
    RequestAutoRecalc();
}

/// <summary>
/// Automatic design updates are suppressed while the change runs and the model is solved. On
/// success the result becomes _lastResult; otherwise spans and supports are restored and a warning
/// is shown.
/// </summary>
private bool TryApplyOrRollback(Action applyChange, string failMessage)
{
    var snap = CaptureAnalysisSnapshot();
    bool oldSuppress = _suppressDesignAutoUpdate;
    _suppressDesignAutoUpdate = true;

    try
    {
        applyChange();

        if (TrySolveCurrentModel(out var r))
        {
            _lastResult = r;
            return true;
        }

        RestoreAnalysisSnapshot(snap);
        MessageBox.Show(
            failMessage,
            "Unstable structure",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }
    finally
    {
        // The previous flag value is put back, not false, so a call made while updates are already
        // suppressed leaves them suppressed, including when applyChange throws.
        _suppressDesignAutoUpdate = oldSuppress;
    }
}
/// <summary>
/// Only the end moments M1 and M2 of each element are compared; a null or empty result gives 0.
/// </summary>
private static double GetMaxAbsMoment(BeamResult r)
{
    if (r == null || r.Elements == null || r.Elements.Length == 0)
        return 0.0;

    double m = 0.0;
    for (int i = 0; i < r.Elements.Length; i++)
    {
        var e = r.Elements[i];
        double a1 = Math.Abs(e.M1);
        double a2 = Math.Abs(e.M2);
        if (a1 > m) m = a1;
        if (a2 > m) m = a2;
    }
    return m;
}
        /// <summary>
        /// Gives 0 when camber is switched off. Otherwise it uses the camber of the profile row
        /// whose SpanNo equals the index plus one if that value is finite and non-negative, and 20
        /// mm when the row is missing, the value is not accepted, or the lookup throws.
        /// </summary>
        private double GetEffectiveSlsCamberForSpan_mm(int spanIndex0Based)
        {
            if (!UseSlsCamber) return 0.0;
            const double DefaultCamber_mm = 20.0;
            try
            {
                if (SpanProfiles != null)
                {
                    var row = SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == (spanIndex0Based + 1));
                    if (row != null)
                    {
                        double c = row.Camber_mm;
                        if (!double.IsNaN(c) && !double.IsInfinity(c) && c >= 0)
                            return c;
                    }
                }
            }
            catch { }
            return DefaultCamber_mm;
        }
        /// <summary>
        /// Produces one deflection check per span for each SLS combination that solves; a
        /// combination with a null result adds no rows. Missing spans, no combinations or any
        /// exception leave an empty list.
        /// </summary>
        private void RecomputeServiceabilityChecks()
        {
            try
            {
                var spans = GetSpanLengths();
                if (spans == null || spans.Count == 0)
                {
                    DesignSpanChecks = new ObservableCollection<SpanSlsCheck>();
                    Raise(nameof(DesignSpanChecks));
                    return;
                }

                var slsCombos = GetSlsCombinationsForChosenSituation();
                // The envelope scope is set before the empty check, so it also receives a null or
                // empty combination list.
                SetDeflectionEnvelopeSlsScopeFromDesign(slsCombos);

                if (slsCombos == null || slsCombos.Count == 0)
                {
                    DesignSpanChecks = new ObservableCollection<SpanSlsCheck>();
                    Raise(nameof(DesignSpanChecks));

                    if (ShowEnvelopeCheck != null && ShowEnvelopeCheck.IsChecked == true)
                    {
                        RedrawEnvelopeOrNormal();
                    }
                    return;
                }

                // A non-positive configured limit falls back to L/300.
                double limit = (SlsLimit_L_over_delta > 0) ? SlsLimit_L_over_delta : 300.0;
                var local = new List<SpanSlsCheck>();

                foreach (var c in slsCombos)
                {
                    var r = SolveCombination(c);
                    if (r == null) continue;

                    // x walks from span to span so that xs and xe are the physical bounds of span
                    // i.
                    double x = 0.0;
                    for (int i = 0; i < spans.Count; i++)
                    {
                        double L = spans[i];          // meters
                        double xs = x;
                        double xe = x + L;

                        var (_, vMin_m) = FindMaxAbsDeflectionInRangeCompatible(r, xs, xe);

                        // Only the size of the deflection counts; metres are converted to
                        // millimetres.
                        double delta_mm = Math.Abs(vMin_m) * 1000.0;

                        double camber_mm = GetEffectiveSlsCamberForSpan_mm(i);
                        // Camber is subtracted and the result clipped at zero: 18 mm of deflection
                        // with 20 mm camber gives 0, and L/delta then becomes infinity.
                        double delta_net_mm = Math.Max(0.0, delta_mm - camber_mm);
                        
                        // L/delta uses millimetres for both, so a 6 m span with 12 mm net
                        // deflection gives 6000 / 12 = 500.
                        double LoverD = (delta_net_mm > 1e-12) ? (L * 1000.0) / delta_net_mm : double.PositiveInfinity;
                        if (double.IsNaN(LoverD)) LoverD = 0.0;
                        // A cantilever span gets half the limit, so 300 becomes 150.
                        double spanLimit = IsCantileverSpan(r, xs, xe, null) ? limit * 0.5 : limit;

                        local.Add(new SpanSlsCheck
                        {
                            SpanIndex = i + 1,
                            Combination = c.Name,
                            L_m = L,
                            Delta_mm = delta_net_mm,
                            L_over_Delta = LoverD,
                            Limit = spanLimit
                        });

                        x = xe;
                    }
                }

                // The whole list is published as a new collection in one step, so bindings see it
                // only once it is complete.
                DesignSpanChecks = new ObservableCollection<SpanSlsCheck>(local);
                Raise(nameof(DesignSpanChecks));
                UpdateDesignSummaryBox();

                if (ShowEnvelopeCheck != null && ShowEnvelopeCheck.IsChecked == true)
                {
                    RedrawEnvelopeOrNormal();
                }
            }
            catch (Exception)
            {
                DesignSpanChecks = new ObservableCollection<SpanSlsCheck>();
                Raise(nameof(DesignSpanChecks));
            }
        }

        /// <summary>
        /// A null profile is ignored. The full calculation runs only when auto-update is checked,
        /// while the serviceability checks are recomputed in either case.
        /// </summary>
        private void SelectProfileAndRecalc(FemBeam.BeamGeometry.SteelProfile p)
        {
            if (p == null) return;
            SelectedDesignProfilnr = p.Profilnr;
            SelectedProfileDesign = p;

            if (AutoUpdateCheckBox?.IsChecked == true)
                CalculateButton_Click(null, null);

            RecomputeServiceabilityChecks();
        }
        /// <summary>
        /// Takes the first element whose node range contains xPhys within 1e-9, so at a shared node
        /// the earlier element is used. Returns false when result arrays are missing or no element
        /// contains the position.
        /// </summary>
        private static bool TryEvalDeflectionAt(FemBeam.CoreModel.BeamResult res, double xPhys, out double v_m)
        {
            v_m = 0.0;
            if (res?.NodeX == null || res.Elements == null || res.D == null) return false;
            var nodeX = res.NodeX;
            for (int e = 0; e < res.Elements.Length; e++)
            {
                var ef = res.Elements[e];
                int n1 = ef.Node1, n2 = ef.Node2;
                double x1 = nodeX[n1], x2 = nodeX[n2];
                if (xPhys < x1 - 1e-9 || xPhys > x2 + 1e-9) continue;

                double L = ef.L;
                double xLoc = Math.Max(0.0, Math.Min(L, xPhys - x1));
                // The Timoshenko evaluation is tried first; the cubic interpolation below is used
                // only when it declines.
                if (TimoshenkoBeamSolver.TryEvaluateDeflection(res, e, xLoc, out v_m))
                    return true;
                // Reads the two DOFs with local indices 0 and 1 at each end node, which the
                // interpolation below uses as displacement and rotation.
                double v1 = res.D[GetDofIndex(n1, 0, 2)];
                double th1 = res.D[GetDofIndex(n1, 1, 2)];
                double v2 = res.D[GetDofIndex(n2, 0, 2)];
                double th2 = res.D[GetDofIndex(n2, 1, 2)];

                // Cubic Hermite shape functions: t = 0 gives v1 and t = 1 gives v2 exactly, and at
                // t = 0.5 the weights are 0.5, 0.125L, 0.5 and -0.125L.
                double t = xLoc / L;
                double N1 = 1 - 3 * t * t + 2 * t * t * t;
                double N2 = L * (t - 2 * t * t + t * t * t);
                double N3 = 3 * t * t - 2 * t * t * t;
                double N4 = L * (-t * t + t * t * t);
                v_m = N1 * v1 + N2 * th1 + N3 * v2 + N4 * th2;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Nothing runs while a project snapshot is being applied. The steps go in order: commit
        /// edits, sync controls, SLS checks, analysis, ULS per span, summary, LTB, report caches
        /// and the optional redraw.
        /// </summary>
        public void PerformDesignUpdate(
            bool forceDiagrams = false,
            bool updateControlsFromProfiles = true,
            bool refreshDependentDesigns = true,
            bool runLtb = true,
            bool force = false,
            bool forceUpdate = false,
            bool allowDiagrams = true,
            bool redrawIfAllowed = true)
        {
            if (_isApplyingProjectSnapshot) return;
            // A forced update runs even while automatic design updates are suppressed.
            if (_suppressDesignAutoUpdate && !force && !forceUpdate) return;

            try
            {
                TryCommitDesignRelevantEdits();

                // Design controls (active span section, material, class) follow the span rows.
                if (updateControlsFromProfiles)
                    UpdateActiveSpanProfile();

                RecomputeServiceabilityChecks();
                UpdateDesignAnalysis(preferDesignSelection: false);
                UpdateDesignUls_PerSpanProfiles();
                UpdateDesignSummaryBox();

                // LTB results depend on the design; queue the live LTB pass once when they are stale.
                if (runLtb && _ltbDirty)
                {
                    // The flag is cleared before queueing, so a failure of the queued call, which
                    // is swallowed, still leaves it cleared.
                    _ltbDirty = false;
                    try { QueueEnsureAdvancedDesignLtbLive(true); } catch { }
                }

                // An open Advanced Design window publishes its results to the report caches again.
                if (refreshDependentDesigns)
                    TryPushAdvancedDesignReportingCaches();

                // Diagrams are redrawn only when forced or when the preview overlay is shown, only
                // if allowDiagrams and redrawIfAllowed are both true, and only once a result
                // exists.
                bool wantFullDesignModelRefresh = (forceDiagrams || ShouldShowDesignPreviewOverlay()) && allowDiagrams && redrawIfAllowed;
                if (wantFullDesignModelRefresh && _lastResult != null)
                    Redraw(true);

                // The dirty flag is cleared only when every step succeeded, because an exception
                // jumps straight to the message box.
                _designDirty = false;
                DesignAutoInfo = wantFullDesignModelRefresh
                    ? "Design updated (diagrams updated)."
                    : "Design updated (diagrams unchanged).";
                Raise(nameof(DesignAutoInfo));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Design update error: " + ex.Message);
            }
        }

        /// <summary>
        /// Treats element i as lying between node i and node i + 1. It uses the start shear of the
        /// element to the right of the node, and for the last node the end shear of the element to
        /// the left; it returns false when no node sits at x.
        /// </summary>
        private static bool TryGetShearAtX_FromRightElement(BeamResult res, double x, out double VkN)
        {
            VkN = 0.0;
            if (res == null || res.NodeX == null || res.NodeX.Length < 2 || res.Elements == null) return false;

            int nodeIndex = BeamSolver.FindNodeIndexAtX(res.NodeX, x);
            if (nodeIndex < 0) return false;

            int nElem = res.NodeX.Length - 1;
            int elemRight = nodeIndex;
            if (elemRight >= 0 && elemRight < nElem) { VkN = res.Elements[elemRight].V1; return true; }

            int elemLeft = nodeIndex - 1;
            if (elemLeft >= 0 && elemLeft < nElem) { VkN = res.Elements[elemLeft].V2; return true; }

            return false;
        }

        /// <summary>
        /// Reads the cached shear envelope: positions outside the sampled range take the end
        /// values, and positions inside are interpolated linearly. With Xv [0, 2], Vmin [-10, -6]
        /// and Vmax [4, 8], x = 0.5 gives t = 0.25, min -9, max 5 and absolute max 9.
        /// </summary>
        private bool TryGetEnvelopeShearAtX(double x, out double vAbsMax_kN, out double vMin_kN, out double vMax_kN)
        {
            vAbsMax_kN = 0.0; vMin_kN = 0.0; vMax_kN = 0.0;

            try
            {
                if (_envCache == null) return false;

                var Xv = _envCache.Xv;
                var vMin = _envCache.Vmin;
                var vMax = _envCache.Vmax;
                if (Xv == null || vMin == null || vMax == null) return false;
                // The arrays must have matching lengths and at least two samples, so that seg + 1
                // is always a valid index.
                if (Xv.Length < 2 || vMin.Length != Xv.Length || vMax.Length != Xv.Length) return false;

                if (x <= Xv[0])
                {
                    vMin_kN = vMin[0]; vMax_kN = vMax[0];
                    vAbsMax_kN = Math.Max(Math.Abs(vMin_kN), Math.Abs(vMax_kN));
                    return true;
                }
                if (x >= Xv[Xv.Length - 1])
                {
                    int last = Xv.Length - 1;
                    vMin_kN = vMin[last]; vMax_kN = vMax[last];
                    vAbsMax_kN = Math.Max(Math.Abs(vMin_kN), Math.Abs(vMax_kN));
                    return true;
                }

                int seg = 0;
                for (int i = 0; i < Xv.Length - 1; i++)
                {
                    // The first matching segment wins, so a position exactly on a sample point
                    // uses the segment that ends there.
                    if (x >= Xv[i] && x <= Xv[i + 1]) { seg = i; break; }
                }

                double xa = Xv[seg], xb = Xv[seg + 1];
                double t = (Math.Abs(xb - xa) < 1e-12) ? 0.0 : (x - xa) / (xb - xa);

                vMin_kN = vMin[seg] + (vMin[seg + 1] - vMin[seg]) * t;
                vMax_kN = vMax[seg] + (vMax[seg + 1] - vMax[seg]) * t;
                vAbsMax_kN = Math.Max(Math.Abs(vMin_kN), Math.Abs(vMax_kN));
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Exposes the same collection instance as _patterns, so changes made through it act on the
        /// patterns directly.
        /// </summary>
        public ObservableCollection<LoadPattern> LoadPatternsBase => _patterns;

        private void EnsureLoadsFilterPredicateInitialized()
        {
            var predicate = _loadsFilterPredicate;
        }

        private Predicate<object> GetLoadsFilterPredicate()
        {
            return FilterLoadsPredicate;
        }
        /// <summary>
        /// G and Q are always ensured. S is added when forced, when an S pattern already exists
        /// (key trimmed, case ignored), or when any load case is of type Snow.
        /// </summary>
        private void EnsureBasePatternsExist(bool forceSnow)
        {
            if (_patterns == null) _patterns = new ObservableCollection<LoadPattern>();

            EnsureOne("G", "Dead load", LoadType.Dead);
            EnsureOne("Q", "Live load", LoadType.Live);
            bool wantSnow = forceSnow || _patterns.Any(p => p != null &&
                        string.Equals((p.Key ?? "").Trim(), "S", StringComparison.OrdinalIgnoreCase))
                        || (_cases != null && _cases.Any(c => c != null && c.Type == LoadType.Snow));
            if (wantSnow)
            {
                EnsureOne("S", "Snow load", LoadType.Snow);
            }
            else
            {
                for (int i = _patterns.Count - 1; i >= 0; i--)
                {
                    var p = _patterns[i];
                    if (p == null) continue;
                    if (string.Equals((p.Key ?? "").Trim(), "S", StringComparison.OrdinalIgnoreCase))
                        _patterns.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Applies the default preset option to every non-null pattern; a null collection is left
        /// alone.
        /// </summary>
        private void ApplyPreset_EnLike_GQ_Default_ToPatterns()
        {
            if (_patterns == null) return;
            var opt = FemBeam.CoreModel.LoadCasePresets.GetDefaultLcmwPresetOption();
            foreach (var p in _patterns)
            {
                if (p == null) continue;
                FemBeam.CoreModel.LoadCasePresets.ApplyLcmwPreset(p, opt);
            }
        }
        /// <summary>
        /// An existing pattern (key matched ignoring case) has its type overwritten, but only blank
        /// or non-positive fields are filled in: name, unfavourable factor 1.35 for dead and 1.5
        /// otherwise, favourable factor, SLS factor 1.0 and psi category.
        /// </summary>
        private void EnsureOne(string key, string name, LoadType type)
        {
            var existing = _patterns.FirstOrDefault(x => x != null && string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            // The favourable ULS factor is 1.0 for dead load and 0.0 for other types.
            double inactiveFavGamma = (type == LoadType.Dead) ? 1.0 : 0.0;

            if (existing != null)
            {
                existing.Type = type;
                if (string.IsNullOrWhiteSpace(existing.Name)) existing.Name = name;

                if (existing.GammaUlsUnfav <= 0.0)
                    existing.GammaUlsUnfav = (type == LoadType.Dead) ? 1.35 : 1.5;

                if (existing.GammaUlsFav <= 0.0)
                    existing.GammaUlsFav = inactiveFavGamma;

                if (existing.GammaSls <= 0.0)
                    existing.GammaSls = 1.0;

                if (string.IsNullOrWhiteSpace(existing.PsiCategory))
                    existing.PsiCategory = "Custom / fri";

                return;
            }

            var p = new LoadPattern { Key = key, Name = name, Type = type };
            FemBeam.CoreModel.LoadCasePresets.ApplyTypeDefaultsForType(p);
            // Set after the type defaults so that those defaults cannot change the favourable
            // factor.
            p.GammaUlsFav = inactiveFavGamma;
            _patterns.Add(p);
        }
    }
}
