/*
 * Runs the beam analysis for the main window and handles the input events that feed it. The
 * analysis commits pending grid edits, reads span lengths and effective loads, and places every
 * load on one global x axis running across all spans. It then builds a FEM node mesh that has
 * nodes at load, hinge and support stations, and turns each load into element-local point and
 * distributed loads. Finally it solves, stores the result per load combination and refreshes the
 * views and the bound design properties. Text-box handlers clean up numeric input and request
 * recalculation, and the section editor handler merges an edited profile into SteelProfiles,
 * either in place or as a new entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;


using Microsoft.Win32;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Rendering;
using FemBeam.Solver;
using FemBeam.Design;
using Newtonsoft.Json;
using MessageBox = System.Windows.MessageBox;






namespace FemBeam
{
    public partial class MainWindow : IJointsShearProvider
    {
        /// <summary>
        /// Runs the same pipeline as CalculateButton_Click, with these differences: it does not
        /// commit SpansGrid, check that the total length is positive, skip null load entries, or
        /// add hinge stations to the mesh. Hinges are only matched to existing nodes here. It also
        /// leaves _designTraceCycle and _analysisResultsCurrentForManualDisplay untouched, and it
        /// calls RecomputeServiceabilityChecks after redrawing.
        /// </summary>
        private void CalculateButton_Click_0(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each grid commits the cell first and then the row, so the edited cell value
                // reaches the row item before the row is committed. Exceptions from these commits
                // are ignored, and analysis continues with whatever values are already bound.
                try
                {
                    PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                    DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                    SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                    SupportsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    SupportsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch
                {
                }

                // Make sure any edited support stiffness cell is committed before analysis.
                // Without this, a changed value may only appear after toggling AutoUpdate.
                CommitSupportStiffnessBindingsNow();

                // Spans are read only after the commits above, so a value still being edited is
                // included.
                List<double> spans = GetSpanLengths();

                // Returns the global x where the 1-based span beamIndex starts, as the sum of the
                // spans before it. For spans [4, 6, 5], beamIndex 1 gives 0 and beamIndex 3 gives
                // 4 + 6 = 10. It captures spans but is only called after the empty check below.
                double SpanOffset(int beamIndex)
                {
                    double s = 0.0;

                    for (int idx = 0; idx < beamIndex - 1 && idx < spans.Count; idx++)
                    {
                        s += spans[idx];
                    }

                    return s;
                }

                if (spans == null || spans.Count == 0)
                {
                    MessageBox.Show("Define at least one span.");
                    return;
                }

                // L is the total beam length. Every global station and load range is clamped to
                // [0, L].
                double L = spans.Sum();

                double span1 = spans[0];

                // span1 is the first span and span2 is the sum of all later spans, both passed to
                // the solver. For [4, 6, 5] this gives span1 = 4 and span2 = 11.
                double span2 = (spans.Count > 1)
                    ? spans.Skip(1).Sum()
                    : 0.0;

                double E = ParseDouble(ETextBox.Text); // kN/m2

                // Produces two things: the scalar loads P1, P2 and qq, passed directly to the
                // solver, and the point and distributed load lists that drive the mesh stations
                // and the element loads below.
                AssembleEffectiveLoadsForAnalysis(
                    out double P1,
                    out double P2,
                    out double qq,
                    out List<PointLoadInput> effectivePointLoads,
                    out List<DistLoadInput> effectiveDistributedLoads);

                // Use the assembled effective loads for the later FEM steps as well.
                double _P1 = P1, _P2 = P2, _qq = qq;

                // Global x positions that must become mesh nodes, so that point loads and
                // load-range ends fall on element boundaries.
                List<double> extraX = new List<double>();

                // Add point loads
                foreach (PointLoadInput pl in effectivePointLoads)
                {
                    // Beam is a 1-based span index. A load pointing at a missing span is skipped
                    // here and again in the element-load pass, so the mesh and the loads stay
                    // consistent.
                    if (pl.Beam < 1 || pl.Beam > spans.Count)
                    {
                        continue;
                    }

                    double spanLen = spans[pl.Beam - 1];

                    // The local position is clamped into its span before the span offset is added.
                    // With spans [4, 6, 5], Beam 2 and X = 7, xLocal becomes 6 and the station is
                    // 4 + 6 = 10.
                    double xLocal = Math.Max(0, Math.Min(spanLen, pl.X));

                    double x = SpanOffset(pl.Beam) + xLocal;

                    x = Math.Max(0, Math.Min(L, x));

                    extraX.Add(x);
                }

                // Add distributed load boundaries
                foreach (DistLoadInput dl in effectiveDistributedLoads)
                {
                    if (dl.Beam < 1 || dl.Beam > spans.Count)
                    {
                        continue;
                    }

                    double spanLen = spans[dl.Beam - 1];

                    double xA = dl.XStart;
                    double xB = dl.XEnd;

                    // A range entered backwards is swapped so that xA <= xB before clipping.
                    if (xB < xA)
                    {
                        double t = xA;
                        xA = xB;
                        xB = t;
                    }

                    xA = Math.Max(0, xA);
                    xB = Math.Min(spanLen, xB);

                    // A range left empty after clipping to the span is dropped. For example,
                    // XStart 7 and XEnd 9 on a 6 m span give xA = 7 and xB = 6, so no station is
                    // added.
                    if (xB <= xA + 1e-9)
                    {
                        continue;
                    }

                    double xStart = Math.Max(0, SpanOffset(dl.Beam) + xA);
                    double xEnd = Math.Min(L, SpanOffset(dl.Beam) + xB);

                    extraX.Add(xStart);
                    extraX.Add(xEnd);
                }

                // Adds the support positions, bounded by L, to the same station list, so supports
                // also fall on nodes.
                AddSupportXsToMesh(extraX, L);

                // The node coordinates built here are the reference for every element index, local
                // offset, boundary and hinge node that follows.
                double[] nodeX = FemBeam.Solver.BeamSolver.BuildNodeXMulti(
                    spans,
                    MaxElementLength,
                    extraX);

                // ne is the element count, one less than the node count. It is the exclusive upper
                // bound for a valid element index.
                int ne = nodeX.Length - 1;
                int nElem = nodeX.Length;

                // Gets one second moment of area per span, in m4. BuildElementI_m4 then expands it
                // to one value per element, using the element positions in nodeX.
                List<double> spanI = GetSpanI_m4_WithFallback(spans);

                double[] I = BuildElementI_m4(
                    nodeX,
                    spans,
                    spanI);

                // E is normalized before the per-span material scaling, so
                // ApplySpanMaterialStiffnessScaling receives the same E that the solver later
                // uses.
                E = NormalizeReferenceSolverE(E);
                I = ApplySpanMaterialStiffnessScaling(nodeX, spans, I, E);
                List<PointLoad> pointLoads = new List<PointLoad>();

                // Second pass over the point loads. It repeats the clamping of the mesh pass, so
                // each load's x matches a station already placed in nodeX.
                foreach (PointLoadInput pl in effectivePointLoads)
                {
                    if (pl.Beam < 1 || pl.Beam > spans.Count)
                    {
                        continue;
                    }

                    double spanLen = spans[pl.Beam - 1];

                    double xLocal = Math.Max(0, Math.Min(spanLen, pl.X));

                    double x = SpanOffset(pl.Beam) + xLocal;

                    if (x < 0 || x > L)
                    {
                        continue;
                    }

                    // Element lookup. An index below 0 or at or above ne means the position could
                    // not be matched to an element, and the load is skipped.
                    int el = FindElementIndex(nodeX, x);

                    if (el < 0 || el >= ne)
                    {
                        continue;
                    }

                    // Offset of the load from the element's start node. If x = 3.75 falls in the
                    // element starting at node 3.5, XLocal becomes 0.25.
                    double xLoc = x - nodeX[el];

                    pointLoads.Add(new PointLoad
                    {
                        ElementIndex = el,
                        XLocal = xLoc,
                        P = pl.PkN,
                        Type = pl.Type
                    });
                }

                List<DistLoad> distLoads = new List<DistLoad>();

                foreach (DistLoadInput dl in effectiveDistributedLoads)
                {
                    if (dl.Beam < 1 || dl.Beam > spans.Count)
                    {
                        continue;
                    }

                    double spanLen = spans[dl.Beam - 1];

                    double xA = dl.XStart;
                    double xB = dl.XEnd;

                    // The end intensities are read alongside the positions so that they can be
                    // swapped together and stay attached to their ends.
                    double qA = dl.QStart;
                    double qB = dl.QEnd;

                    if (xB < xA)
                    {
                        double t = xA;
                        xA = xB;
                        xB = t;

                        double tq = qA;
                        qA = qB;
                        qB = tq;
                    }

                    xA = Math.Max(0, xA);
                    xB = Math.Min(spanLen, xB);

                    if (xB <= xA + 1e-9)
                    {
                        continue;
                    }

                    double xStart = Math.Max(0, SpanOffset(dl.Beam) + xA);
                    double xEnd = Math.Min(L, SpanOffset(dl.Beam) + xB);

                    // Length of the clipped load on the global axis. It is the denominator of the
                    // interpolation fractions below.
                    double segLen = xEnd - xStart;

                    if (segLen <= 1e-9)
                    {
                        continue;
                    }

                    // Clip the physical user load before distributing it over FEM elements,
                    // so that no element receives load outside the real x-range.
                    for (int el = 0; el < nodeX.Length - 1; el++)
                    {
                        double elStart = nodeX[el];
                        double elEnd = nodeX[el + 1];

                        // Overlap of this element with the load range. Elements with no overlap,
                        // or one shorter than 1e-9, get nothing.
                        double clipStart = Math.Max(elStart, xStart);
                        double clipEnd = Math.Min(elEnd, xEnd);

                        if (clipEnd <= clipStart + 1e-9)
                        {
                            continue;
                        }

                        // Fractions along the load where the overlap starts and ends, used for
                        // linear interpolation of q. For a load from 2 to 6 m with q from 10 to 30
                        // and an element from 3 to 4 m: tA = 0.25 and tB = 0.5, giving q from 15
                        // to 20 over local x 0 to 1.
                        double tA = (clipStart - xStart) / segLen;
                        double tB = (clipEnd - xStart) / segLen;

                        double qAelem = qA + (qB - qA) * tA;
                        double qBelem = qA + (qB - qA) * tB;

                        double elLen = elEnd - elStart;
                        // The load's start and end are stored relative to the element's start
                        // node, as the PointLoad offsets are.
                        double xElem1 = clipStart - elStart;
                        double xElem2 = clipEnd - elStart;

                        distLoads.Add(new DistLoad
                        {
                            ElementIndex = el,
                            XStart = xElem1,
                            XEnd = xElem2,
                            qStart = qAelem,
                            qEnd = qBelem,
                            Type = dl.Type
                        });
                    }
                }

                // Support conditions are mapped onto the final mesh, so this call must come after
                // nodeX is built.
                BeamBoundary boundary = BuildBoundaryFromSupportInputs(nodeX, L);

                // Hinge positions in global x are matched to node indices of the same mesh.
                List<double> hingeX = BuildHingeXFromSpans_WithOffsets_Silent(spans);
                List<int> hingeNodes = BuildHingeNodesFromHingeX(nodeX, hingeX, L);

                // The solver receives both the scalar loads from AssembleEffectiveLoadsForAnalysis
                // and the mesh-based element loads built above.
                BeamResult res = SolveBeamWithSelectedSolver(
                    spans,
                    span1,
                    span2,
                    E,
                    I,
                    P1,
                    P2,
                    qq,
                    nodeX,
                    pointLoads,
                    distLoads,
                    boundary,
                    hingeNodes);

                // The latest result is kept in _lastResult before it is cached and displayed.
                _lastResult = res;

                DesignSpan_m = L;

                // If the selected item is not a LoadCombination, or nothing is selected, combo is
                // null and is passed on that way.
                LoadCombination combo = AnalysisCombCombo?.SelectedItem as LoadCombination;

                CacheCombinationResult(combo, spans, nodeX, res);

                ShowResults(res);

                // The envelope cache is cleared before redrawing, so the envelope is rebuilt with
                // this new result included.
                InvalidateEnvelopeCache();
                RedrawEnvelopeOrNormal();
                RecomputeServiceabilityChecks();

            }
            catch (Exception ex)
            {
                // Any exception in the pipeline is shown as a message. The Raise calls below run
                // after success and after a caught error, but not after the early returns inside
                // the try.
                MessageBox.Show("Error during analysis: " + ex.Message);
            }

            // Change notifications, so every bound design field re-reads its value after the run.
            Raise(nameof(SelectedMaterial));
            Raise(nameof(DesignE_GPa));
            Raise(nameof(DesignFy_MPa));
            Raise(nameof(DesignFu_MPa));
            Raise(nameof(DesignSpan_m));
            Raise(nameof(DesignMEd_kNm));
            Raise(nameof(DesignVEd_kN));
            Raise(nameof(DesignDelta_mm));
            Raise(nameof(DesignMRd_kNm));
            Raise(nameof(DesignEta_M));
            Raise(nameof(DesignPass_ULS));
            Raise(nameof(DesignVRd_kN));
            Raise(nameof(DesignEta_V));
            Raise(nameof(DesignPass_Shear));
            Raise(nameof(DesignShearNote));
            Raise(nameof(DesignShearCheckAvailable));
        }

        private void CalculateButton_Click(object sender, RoutedEventArgs e)
        {
            // Each run increments the trace cycle. The manual-display flag stays false until a
            // solve succeeds, so an early return or an exception leaves the results marked as not
            // current.
            _designTraceCycle++;
            _analysisResultsCurrentForManualDisplay = false;
            try
            {
                try
                {
                    PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                    DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                    SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                    SupportsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    SupportsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                    // Also commit Spans (editable length) before analysis.
                    SpansGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    SpansGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch
                {
                }

                // Make sure any edited support stiffness cell is committed before analysis.
                // Without this, a changed value may only appear after toggling AutoUpdate.
                CommitSupportStiffnessBindingsNow();

                List<double> spans = GetSpanLengths();

                double SpanOffset(int beamIndex)
                {
                    double s = 0.0;

                    for (int idx = 0; idx < beamIndex - 1 && idx < spans.Count; idx++)
                    {
                        s += spans[idx];
                    }

                    return s;
                }

                if (spans == null || spans.Count == 0)
                {
                    MessageBox.Show("Define at least one span.");
                    return;
                }

                double L = spans.Sum();

                // A total length of zero or less is rejected before any division by a length can
                // happen.
                if (L <= 1e-12)
                {
                    MessageBox.Show("Total length must be > 0.");
                    return;
                }

                double span1 = spans[0];
                double span2 = (spans.Count > 1) ? spans.Skip(1).Sum() : 0.0;

                double E = ParseDouble(ETextBox.Text); // kN/m2

                AssembleEffectiveLoadsForAnalysis(
                    out double P1,
                    out double P2,
                    out double qq,
                    out List<PointLoadInput> effectivePointLoads,
                    out List<DistLoadInput> effectiveDistributedLoads);

                // Use the assembled effective loads for the later FEM steps as well.
                double _P1 = P1;
                double _P2 = P2;
                double _qq = qq;
                // A null list is replaced by an empty one, and the loops below also skip null
                // entries.
                List<PointLoadInput> PLLoads = effectivePointLoads ?? new List<PointLoadInput>();
                List<DistLoadInput> DLoads = effectiveDistributedLoads ?? new List<DistLoadInput>();

                List<double> extraX = new List<double>();

                if (PLLoads != null)
                {
                    foreach (PointLoadInput pl in PLLoads)
                    {
                        if (pl == null)
                        {
                            continue;
                        }

                        if (pl.Beam < 1 || pl.Beam > spans.Count)
                        {
                            continue;
                        }

                        double spanLen = spans[pl.Beam - 1];
                        double xLocal = Math.Max(0, Math.Min(spanLen, pl.X));
                        double x = SpanOffset(pl.Beam) + xLocal;
                        x = Math.Max(0, Math.Min(L, x));
                        extraX.Add(x);
                    }
                }

                if (DLoads != null)
                {
                    foreach (DistLoadInput dl in DLoads)
                    {
                        if (dl == null)
                        {
                            continue;
                        }

                        if (dl.Beam < 1 || dl.Beam > spans.Count)
                        {
                            continue;
                        }

                        double spanLen = spans[dl.Beam - 1];

                        double xA = dl.XStart;
                        double xB = dl.XEnd;
                        if (xB < xA)
                        {
                            double t = xA; xA = xB; xB = t;
                        }

                        xA = Math.Max(0, xA);
                        xB = Math.Min(spanLen, xB);
                        if (xB <= xA + 1e-9)
                        {
                            continue;
                        }

                        double xStart = Math.Max(0, SpanOffset(dl.Beam) + xA);
                        double xEnd = Math.Min(L, SpanOffset(dl.Beam) + xB);

                        extraX.Add(xStart);
                        extraX.Add(xEnd);
                    }
                }

                bool hingeAdjusted = false;
                string hingeMsg = null;

                // Hinges are physical stations and must be present in the same FEM
                // mesh as the distributed loads. If a hinge is on a load boundary,
                // there is no middle element to release and the hinge silently fails.
                List<double> hingeX = BuildHingeXFromSpans_WithOffsets_Silent(spans);
                // The same hingeX list is later passed to BuildHingeNodesFromHingeX, so hinges are
                // matched against nodes created from these exact positions. NaN or infinite
                // positions are skipped, and the rest are clamped to [0, L].
                if (hingeX != null && hingeX.Count > 0)
                {
                    for (int i = 0; i < hingeX.Count; i++)
                    {
                        double hx = hingeX[i];
                        if (double.IsNaN(hx) || double.IsInfinity(hx))
                        {
                            continue;
                        }

                        hx = Math.Max(0, Math.Min(L, hx));
                        extraX.Add(hx);
                    }
                }

                AddSupportXsToMesh(extraX, L);

                double[] nodeX = FemBeam.Solver.BeamSolver.BuildNodeXMulti(spans, MaxElementLength, extraX);

                // ne is the exclusive upper bound for element indices found by FindElementIndex.
                int ne = nodeX.Length - 1;

                // ---------------------------------------------------------
                // MULTI-SPAN: span-specific effective I
                // ---------------------------------------------------------
                List<double> spanI = GetSpanI_m4_WithFallback(spans);

                double[] I = BuildElementI_m4(nodeX, spans, spanI);

                // E is normalized before scaling, so the element stiffness and the solver use the
                // same reference E.
                E = NormalizeReferenceSolverE(E);
                I = ApplySpanMaterialStiffnessScaling(nodeX, spans, I, E);
                // Local point loads (Type aware)
                List<PointLoad> pointLoads = new List<PointLoad>();
                if (PLLoads != null)
                {
                    foreach (PointLoadInput pl in PLLoads)
                    {
                        if (pl == null)
                        {
                            continue;
                        }

                        if (pl.Beam < 1 || pl.Beam > spans.Count)
                        {
                            continue;
                        }

                        double spanLen = spans[pl.Beam - 1];

                        // The same clamping as the station pass, so the load position coincides
                        // with a mesh node.
                        double xLocal = Math.Max(0, Math.Min(spanLen, pl.X));
                        double x = SpanOffset(pl.Beam) + xLocal;

                        if (x < 0 || x > L)
                        {
                            continue;
                        }

                        // An element index outside [0, ne) means the position could not be placed,
                        // and the load is dropped.
                        int el = FindElementIndex(nodeX, x);
                        if (el < 0 || el >= ne)
                        {
                            continue;
                        }

                        // Distance from the element's start node. For example, x = 3.75 in the
                        // element starting at 3.5 gives 0.25.
                        double xLoc = x - nodeX[el];

                        pointLoads.Add(new PointLoad
                        {
                            ElementIndex = el,
                            XLocal = xLoc,
                            P = pl.PkN,
                            Type = pl.Type
                        });
                    }
                }

                // Local distributed loads
                List<DistLoad> distLoads = new List<DistLoad>();
                if (DLoads != null)
                {
                    foreach (DistLoadInput dl in DLoads)
                    {
                        if (dl == null)
                        {
                            continue;
                        }

                        if (dl.Beam < 1 || dl.Beam > spans.Count)
                        {
                            continue;
                        }

                        double spanLen = spans[dl.Beam - 1];

                        double xA = dl.XStart;
                        double xB = dl.XEnd;

                        double qA = dl.QStart;
                        double qB = dl.QEnd;

                        // Positions and intensities are swapped together, so each q value stays
                        // with its end.
                        if (xB < xA)
                        {
                            double t = xA; xA = xB; xB = t;

                            double tq = qA; qA = qB; qB = tq;
                        }

                        // The slope dq is taken from the unclipped range, so clipping to the span
                        // re-evaluates q at the new ends instead of keeping the end values. For
                        // XStart 4, XEnd 8 and q from 10 to 30 on a 6 m span, dq = 5 per m, xB is
                        // clipped to 6, and qB becomes 10 + 5 * 2 = 20. A range of zero length
                        // gives dq = 0.
                        double xA0 = xA; double qA0 = qA; double dq = (xB - xA) > 1e-12 ? (qB - qA) / (xB - xA) : 0.0;
                        xA = Math.Max(0, xA); xB = Math.Min(spanLen, xB);
                        if (xB <= xA + 1e-9)
                        {
                            continue;
                        }
                        qA = qA0 + dq * (xA - xA0); qB = qA0 + dq * (xB - xA0);

                        double xStart = Math.Max(0, SpanOffset(dl.Beam) + xA);
                        double xEnd = Math.Min(L, SpanOffset(dl.Beam) + xB);

                        // Global length of the clipped load, used to turn element overlaps into
                        // interpolation fractions.
                        double segLen = xEnd - xStart;
                        if (segLen <= 1e-9)
                        {
                            continue;
                        }

                        // Clip the physical user load before distributing it over FEM elements,
                        // so that no element receives load outside the real x-range.
                        for (int el = 0; el < nodeX.Length - 1; el++)
                        {
                            double elStart = nodeX[el];
                            double elEnd = nodeX[el + 1];

                            // Overlap of the element with the load. Elements touching the load
                            // over no more than 1e-9 are skipped.
                            double clipStart = Math.Max(elStart, xStart);
                            double clipEnd = Math.Min(elEnd, xEnd);

                            if (clipEnd <= clipStart + 1e-9)
                            {
                                continue;
                            }

                            // Linear interpolation along the clipped load. For a load from 2 to 6
                            // m with q from 10 to 30, the element from 3 to 4 m gets q from 15 to
                            // 20.
                            double tA = (clipStart - xStart) / segLen;
                            double tB = (clipEnd - xStart) / segLen;

                            double qAelem = qA + (qB - qA) * tA;
                            double qBelem = qA + (qB - qA) * tB;

                            double elLen = elEnd - elStart;
                            // Start and end relative to the element's first node, as the solver's
                            // DistLoad uses.
                            double xElem1 = clipStart - elStart;
                            double xElem2 = clipEnd - elStart;

                            distLoads.Add(new DistLoad
                            {
                                ElementIndex = el,
                                XStart = xElem1,
                                XEnd = xElem2,
                                qStart = qAelem,
                                qEnd = qBelem,
                                Type = dl.Type
                            });
                        }
                    }
                }

                // Supports are mapped onto the final nodeX, so the boundary indices match the
                // element loads.
                BeamBoundary boundary = BuildBoundaryFromSupportInputs(nodeX, L);

                // Matched against the same hinge positions that were added as mesh stations.
                List<int> hingeNodes = BuildHingeNodesFromHingeX(nodeX, hingeX, L);

                // Solve with the selected FEM solver. Keep this shared by manual and
                // auto update calculations.
                var comboForAnalysis = AnalysisCombCombo?.SelectedItem as LoadCombination;

                BeamResult res = SolveBeamWithSelectedSolver(
                    spans, span1, span2, E, I, P1, P2, qq, nodeX,
                    pointLoads, distLoads, boundary, hingeNodes);

                _lastResult = res;
                // Set only after a successful solve, which marks the displayed results as current.
                _analysisResultsCurrentForManualDisplay = true;

                if (hingeAdjusted && !string.IsNullOrWhiteSpace(hingeMsg))
                {
                    MessageBox.Show(hingeMsg, "Hinge distance adjusted", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                DesignSpan_m = L;

                // Stores the result under the combination selected at the start of this run.
                CacheCombinationResult(comboForAnalysis, spans, nodeX, res);

                ShowResults(res);

                // Recompute every cell from CombinationCache instead of reusing old BeamResult objects.
                InvalidateEnvelopeCache();
                RedrawEnvelopeOrNormal();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error during analysis: " + ex.Message);
            }

            Raise(nameof(SelectedMaterial));
            Raise(nameof(DesignE_GPa));
            Raise(nameof(DesignFy_MPa));
            Raise(nameof(DesignFu_MPa));
            Raise(nameof(DesignSpan_m));
            Raise(nameof(DesignMEd_kNm));
            Raise(nameof(DesignVEd_kN));
            Raise(nameof(DesignDelta_mm));
            Raise(nameof(DesignMRd_kNm));
            Raise(nameof(DesignEta_M));
            Raise(nameof(DesignPass_ULS));
            Raise(nameof(DesignVRd_kN));
            Raise(nameof(DesignEta_V));
            Raise(nameof(DesignPass_Shear));
            Raise(nameof(DesignShearNote));
            Raise(nameof(DesignShearCheckAvailable));
        }

        private void SumLoadsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Redraws without rerunning the analysis.
            Redraw(false);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Size events can arrive before the renderer exists, so drawing is skipped until it is
            // created.
            if (_renderer == null)
            {
                return;
            }

            Redraw(false);
            RedrawBeamSketch();
            HandleOverlayCanvasSizeChanged();
        }

        // Auto-recalc for input boxes: runs analysis AFTER the user finishes editing.
        private void GeometryOrSimpleInput_LostFocus(object sender, RoutedEventArgs e)
        {
            // Only text boxes are handled. An empty box returns without requesting a
            // recalculation.
            if (!(sender is TextBox tb))
            {
                return;
            }

            // Normalize simple numeric editors to a real double string on focus loss.
            // This avoids leaving locale-invalid text in the editor, which would
            // otherwise fail parsing before AutoUpdate can run.
            string t = tb.Text?.Trim();
            if (string.IsNullOrEmpty(t))
            {
                return;
            }

            // Invariant culture is tried first and the current culture second, and the value is
            // written back in invariant form. For example, in a culture that uses a comma as the
            // decimal separator, "2,5" fails the invariant parse, then parses as 2.5 and becomes
            // "2.5". Text that neither parse accepts is left unchanged, but a recalculation is
            // still requested.
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            {
                // G6 keeps six significant digits. For example, 1.23456789 becomes "1.23457".
                tb.Text = v.ToString("G6", CultureInfo.InvariantCulture);
            }
            else if (double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
            {
                tb.Text = v.ToString("G6", CultureInfo.InvariantCulture);
            }

            RequestAutoRecalc();
        }

        private void SpanLengthTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The span whose length was edited comes from the text box's DataContext. Without a
            // SpanItem, nothing changes.
            if (!(sender is TextBox tb))
            {
                return;
            }

            if (!(tb.DataContext is SpanItem span))
            {
                return;
            }

            double val;
            // Unparseable text becomes 1.0, and zero or negative values become MinScale, so a span
            // length is never stored at zero or below.
            if (!double.TryParse(tb.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out val)
                && !double.TryParse(tb.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out val))
            {
                val = 1.0;
            }

            if (val <= 0)
            {
                val = MinScale;
            }

            span.Length = val;
            // The box shows at most three decimals while Length keeps the full value. For example,
            // 2.34567 is displayed as "2.346".
            tb.Text = val.ToString("0.###", CultureInfo.InvariantCulture);
            // The spans table (its rows' L, the sketch labels and the design) follows the new length.
            SyncSpanProfilesFromSpans();

            // Same PAD/derived-span preservation as within-grid cell edits.
            CommitSupportStiffnessBindingsNow();
            // Pending stiffness edits are committed first, so preserveData carries them into the
            // rebuilt support rows.
            RebuildSupportsFromSpans(preserveData: true, keepUserLocks: false);
            NormalizeElasticSupportRowsAfterSpanRebuild();

            // Always refresh the sketch after a span edit.
            RedrawBeamSketch();

            // Recalculation is requested even when the analyzer is off, because a length change
            // alters the whole geometry.
            RequestAutoRecalc(forceWhenAnalyzerOff: true);
        }

        private void MaxElemLenTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = MaxElemLenTextBox;
            if (tb == null)
            {
                return;
            }

            double val;
            // Unparseable text falls back to 0.5, and zero or negative values become MinScale, so
            // BuildNodeXMulti always receives a positive maximum element length.
            if (!double.TryParse(tb.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out val)
                && !double.TryParse(tb.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out val))
            {
                val = 0.5;
            }

            if (val <= 0)
            {
                val = MinScale;
            }

            MaxElementLength = val;
            tb.Text = MaxElementLength.ToString("0.###", CultureInfo.InvariantCulture);
            // MaxElemLen changes the FEM mesh, so the solver is re-run when AutoUpdate is checked.
            RedrawBeamSketch();

            CheckBox auTb = AutoUpdateCheckBox;
            // With AutoUpdate checked, the full analysis runs at once and any exception from it is
            // ignored. Otherwise only the plot is redrawn, and results stay on the old mesh until
            // the next calculation.
            if (auTb != null && auTb.IsChecked == true)
            {
                try
                {
                    CalculateButton_Click(this, new RoutedEventArgs());
                }
                catch
                {
                }
            }
            else
            {
                Redraw(false);
            }
        }

        private void SimpleUdlWholeBeam_Click(object sender, RoutedEventArgs e)
        {
            // Defer the real sync call until UI focus has settled.
            this.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                (Action)(() => OnSimpleUdlInputsChanged()));
        }

        private void MaterialLibrary_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives the current materials, selection and gamma factors. Nothing
            // changes unless it closes with OK.
            var window = new FemBeam.Views.MaterialLibraryWindow(
                MaterialOptions,
                SelectedMaterial,
                DesignGammaM0,
                DesignGammaM1,
                DesignGammaM2);

            window.Owner = this;

            bool? ok = window.ShowDialog();
            if (ok == true)
            {
                // A null material list from the dialog keeps the existing options.
                MaterialOptions = window.ResultMaterials ?? MaterialOptions;

                if (!string.IsNullOrWhiteSpace(window.ResultSelectedName))
                {
                    // The name match is exact and case-sensitive. If no name matches, the first
                    // material is used, and if the list is empty, SelectedMaterial becomes null.
                    SelectedMaterial = MaterialOptions.FirstOrDefault(m => m.Name == window.ResultSelectedName)
                                       ?? MaterialOptions.FirstOrDefault();
                }
                else
                {
                    SelectedMaterial = MaterialOptions.FirstOrDefault();
                }

                DesignGammaM0 = window.ResultGammaM0;
                DesignGammaM1 = window.ResultGammaM1;
                DesignGammaM2 = window.ResultGammaM2;

                Raise(nameof(MaterialOptions));
                Raise(nameof(SelectedMaterial));
                Raise(nameof(SelectedMaterialE_Nmm2));
                Raise(nameof(DesignGammaM0));
                Raise(nameof(DesignGammaM1));
                Raise(nameof(DesignGammaM2));
            }
        }

        private void ClearResultsButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the analysis results and fully resets the design values.
            ClearAnalysisResults(fullResetDesign: true);
        }

        /// <summary>
/// Opens the Custom Section Editor window and stores the result
/// as a new or updated profile in SteelProfiles.
///
/// NOTE: UserSectionEditorWindow stores results on its ResultProfile property.
/// </summary>
        private void CustomHatt_Click(object sender, RoutedEventArgs e)
        {
            // CUSTOM HATT reformat preservation (2026-02-09):
            // If the currently selected profile is a Z/Welded (and the editor was launched to edit it),
            // treat this edit as an UPDATE and preserve the ORIGINAL Profilnr and Profile(name key)
            // and ALSO preserve the Series/Opp_Type strings from the original (e.g. "Z (Welded)").
            //
            // IMPORTANT:
            //  - We still ADD the updated profile to SteelProfiles (editor returns a *new* SteelProfile).
            //  - We wire the span Profilnr to the preserved (old) Profilnr so UI highlight + persistence
            //    continue to follow the same logical section.

            SteelProfile originalProfile = null;
            // Any exception while reading the selection is treated as no selection, which leads to
            // the add-new path.
            try
            {
                originalProfile = ProfilesListBox != null ? ProfilesListBox.SelectedItem as SteelProfile : null;
            }
            catch
            {
                originalProfile = null;
            }

            // Only treat as "editing" for HSQ/Z-like or Welded-like series.
            // This keeps the normal add-new workflow unchanged for standard profiles.
            if (originalProfile != null)
            {
                // Only HSQ or HATT series, or welded-like sections (non-empty Opp_Type, or series
                // "Welded" or "Oppsveist"), keep originalProfile. Every other profile is edited as
                // a new section.
                string ser = (originalProfile.Series ?? "").Trim();
                bool isHsqOrZ = string.Equals(ser, "HSQ", StringComparison.OrdinalIgnoreCase) || string.Equals(ser, "HATT", StringComparison.OrdinalIgnoreCase);
                bool isWeld = !string.IsNullOrWhiteSpace(originalProfile.Opp_Type)
                              || string.Equals(ser, "Welded", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(ser, "Oppsveist", StringComparison.OrdinalIgnoreCase);

                if (!isHsqOrZ && !isWeld)
                {
                    originalProfile = null;
                }
            }

            string originalProfileName = null;
            string originalSnapshotJson = null;
            try
            {
                if (originalProfile != null)
                {
                    originalProfileName = (originalProfile.Profile ?? "").Trim();
                    int originalProfilnr = originalProfile.Profilnr;
                    _ = originalProfilnr;
                    // A JSON snapshot taken before editing. It is compared with the profile after
                    // the in-place copy to see whether anything changed.
                    originalSnapshotJson = JsonConvert.SerializeObject(originalProfile);
                }
            }
            catch
            {
                originalSnapshotJson = null;
            }

            // With no active span, span 1 is used. Its material name, fy and classification seed
            // the editor.
            int activeSpan = ActiveSpanNo.HasValue ? ActiveSpanNo.Value : 1;
            SteelProfile workingSection = originalProfile ?? SelectedProfileDesign;
            string referenceMaterialName = GetEffectiveMaterialNameForSpan(activeSpan);
            double referenceFy = GetEffectiveFykForSpan(activeSpan, workingSection, DesignFy_MPa);

            var win = new FemBeam.Views.UserSectionEditorWindow(
                originalProfile,
                referenceMaterialName,
                referenceFy,
                GetSectionClassificationForSpan(activeSpan))
            {
                Owner = this
            };

            bool? dr = win.ShowDialog();
            // A cancelled dialog changes nothing.
            if (dr != true) return;

            SteelProfile edited = win.ResultProfile;

            // When the editor returns only a classification and no profile, that classification is
            // applied to the active span and the method then stops below.
            if (win.ResultClassification != null && edited == null)
                ApplySectionClassificationFromEditor(activeSpan, win.ResultClassification);

            if (edited == null) return;

            string matErr;
            double newI;
            // Converts the edited section and gives its second moment of area. On failure, the
            // reason is shown and nothing is added or changed.
            if (!TryMaterializeCustomProfile(edited, out matErr, out newI))
            {
                MessageBox.Show(matErr, "Custom section", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try { if (ITextBox != null) ITextBox.Text = newI.ToString("G6", CultureInfo.InvariantCulture); }
            catch { }


            // Structural-change rule (2026-02-09):
            // - reformat-only (same Profile name string) -> overwrite BOTH Profile + Series/Opp_Type, KEEP Profilnr
            // - structural change (Profile name changed) -> clean add new section with a NEW Profilnr

            bool structuralChange = false;
            // The names are compared trimmed and case-insensitively. "Custom 1" against "custom 1"
            // counts as a reformat, while a different name is a structural change, as is the
            // add-new path.
            try
            {
                if (originalProfile != null)
                {
                    string oldName = (originalProfile.Profile ?? "").Trim();
                    string newName = (edited.Profile ?? "").Trim();

                    if (!string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
                        structuralChange = true;
                }
                else
                {
                    // Add-new path is structural by definition (new section).
                    structuralChange = true;
                }
            }
            catch
            {
                // Safety fallback: if anything is odd, prefer structural behavior.
                structuralChange = true;
            }

            if (SteelProfiles == null)
            {
                MessageBox.Show("SteelProfiles collection is not initialized.", "Profiles",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SteelProfile finalProfileRef = null;

            bool addedNewSection = false;
            bool preservedReformat = false;

            // REFORMAT-ONLY: overwrite the SAME instance of the profile object (keeps all existing column bindings / span links).
            // NOTE: The editor returns a NEW SteelProfile instance, so we copy its values into the existing profile object.
            if (!structuralChange && originalProfile != null)
            {
                try
                {
                    // A profile that still has Profilnr 0 is given a number before the copy, which
                    // keeps the existing number.
                    if (originalProfile.Profilnr == 0)
                        originalProfile.Profilnr = AllocateCustomProfileProfilnr_AnySeries();

                    // Values are copied into the existing instance, so grid bindings and span
                    // links that point at it stay valid.
                    CopySteelProfileInPlace(originalProfile, edited, keepProfilnr: true);

                    // Ensure Series/Opp_Type are also aligned to edited output (even if identity is preserved).
                    try
                    {
                        originalProfile.Series = edited.Series;
                    }
                    catch { }

                    finalProfileRef = originalProfile;

                    // Only treat as a meaningful "change" if the serialized values differ.
                    try
                    {
                        string after = JsonConvert.SerializeObject(originalProfile);
                        // preservedReformat is true only when the serialized profile differs from
                        // the snapshot. A serialization error counts as changed.
                        preservedReformat = !string.Equals(originalSnapshotJson ?? "", after ?? "", StringComparison.Ordinal);
                    }
                    catch { preservedReformat = true; }
                }
                catch
                {
                    // If copy-in-place fails for any reason, fall back to adding a new profile (safe path).
                    structuralChange = true;
                }
            }

            if (structuralChange)
            {
                // STRUCTURAL: clean cut -> new instance, new Profilnr, add as new list entry.
                try
                {
                    // A new section always gets a freshly allocated Profilnr before it is added to
                    // the collection.
                    edited.Profilnr = AllocateCustomProfileProfilnr_AnySeries();
                    SteelProfiles.Add(edited);
                    finalProfileRef = edited;
                    addedNewSection = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not add custom profile.\n\n" + ex.Message,
                                    "Profiles", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            if (finalProfileRef == null) return;

            try
            {
                // Clears an active filter, so the new or updated profile is visible in the list.
                if (!string.IsNullOrWhiteSpace(ProfileFilterBox?.Text))
                {
                    ProfileFilterBox.Text = "";
                    ProfileFilterText = "";
                }
            }
            catch { }

            try
            {
                // Both the filtered view and the collection's default view are refreshed, so the
                // copied values or the new entry show up.
                _profilesView?.Refresh();
            }
            catch { }

            try
            {
                CollectionViewSource.GetDefaultView(SteelProfiles)?.Refresh();
            }
            catch { }

            try
            {
                SelectedDesignProfilnr = finalProfileRef.Profilnr;
            }
            catch { }

            try
            {
                if (ProfilesListBox != null)
                {
                    // The selection is queued at Background priority, so it runs after the
                    // higher-priority dispatcher work caused by the refreshes.
                    ProfilesListBox.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
                    {
                        try
                        {
                            ProfilesListBox.SelectedItem = finalProfileRef;
                            ProfilesListBox.ScrollIntoView(finalProfileRef);
                        }
                        catch { }
                    }));
                }
            }
            catch { }

            // Prompt user to apply this profile to all spans (bulk apply).
            bool canApplyToAllPrompt = false;
            string applyPromptMsg = null;

            // A new section always gets the apply-to-all prompt. An in-place reformat gets it only
            // when the original name is "manual" and the serialized values changed.
            if (addedNewSection)
            {
                // Added a brand new SteelProfile instance -> always offer bulk apply.
                canApplyToAllPrompt = true;
                applyPromptMsg = "The custom profile has been created.\nDo you want to apply it to all spans in the beam now?";
            }
            else if (originalProfile != null
                     && string.Equals((originalProfileName ?? "").Trim(), "manual", StringComparison.OrdinalIgnoreCase)
                     && preservedReformat)
            {
                // Reformatted an existing manual section -> offer bulk apply when something changed.
                canApplyToAllPrompt = true;
                applyPromptMsg = "The custom profile has been updated.\nDo you want to apply it to all spans in the beam now?";
            }

            if (canApplyToAllPrompt)
            {
                bool applyAll = MessageBox.Show(
                    applyPromptMsg,
                    "Apply custom profile",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes;

                if (applyAll)
                {
                    try
                    {
                        // Select the new/updated profile so ApplySelectedProfileToAllSpans() uses the intended object.
                        if (ProfilesListBox != null)
                            ProfilesListBox.SelectedItem = finalProfileRef;
                    }
                    catch { }

                    try
                    {
                        SelectedDesignProfilnr = finalProfileRef.Profilnr;
                    }
                    catch { }

                    try
                    {
                        ApplySelectedProfileToAllSpans();
                    }
                    catch { }
                }
            }

            // Drop-in reformat (2026-02-09):
            // Reformat edits to profiles (like Z/Welded custom sections) should behave
            // like structural changes: they must mark the project dirty and trigger
            // an automatic recalculation (when Analyze/auto-update is enabled).
            // This keeps UI + persistence + FEM results in sync.
            try
            {
                // Reached whenever a profile was added or updated in place, even if nothing
                // changed. The project is marked dirty and a recalculation is requested.
                MarkProjectDirty();
            }
            catch { }

            try
            {
                RequestAutoRecalc();
            }
            catch { }
        }
        /// <summary>
        /// Serialize a profile so we can detect reformat-only edits that keep the same logical profile.
        /// </summary>
        private static string SerializeProfileForChangeCheck(SteelProfile profile)
        {
            // A null profile and a serialization error both give an empty string, so two such
            // profiles compare equal.
            if (profile == null) return string.Empty;

            try
            {
                return JsonConvert.SerializeObject(profile) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }

}
