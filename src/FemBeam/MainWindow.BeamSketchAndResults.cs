/*
 * Builds the beam sketch from the span, support, hinge and profile grids, and formats an analysis
 * result as text. It also clears cached results, keeps plot strokes and labels the same on-screen
 * size under zoom, and builds per-material rows for reports. RedrawBeamSketch commits pending grid
 * edits and turns cumulative span lengths into node positions. It merges support inputs and hinge
 * positions into one list sorted by position, resolves a section label per span and hands it all
 * to the shared BeamRenderer. The stroke and text compensation both read the zoom from the canvas
 * matrix's M11 and walk the PlotCanvas visual tree recursively. Material rows are grouped by name,
 * ignoring case, and missing E, nu or G are filled with defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Windows.Shapes;
using FemBeam.CoreModel;
using FemBeam.BeamGeometry;

namespace FemBeam
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds the schematic sketch from the current grid contents. It returns early and draws
        /// nothing when the canvas is missing, when there are no spans or their total length is
        /// about zero, or when the canvas is under 10 px in either direction, as it is before
        /// layout has run.
        /// </summary>
        private void RedrawBeamSketch()
        {
            if (BeamSketchCanvas == null) return;

            // Commit edits so grid edits take effect without needing Enter
            try
            {
                // The cell commit pushes the pending value into the row item, and the row commit
                // then ends the row edit, so GetSpanLengths and the other readers see what is
                // typed. Any exception from these commits is swallowed so that an invalid edit
                // cannot stop the sketch from drawing.
                SpansGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SpansGrid?.CommitEdit(DataGridEditingUnit.Row, true);

                // Optional grids
                CommitOptionalDataGridEditsForRendering("SupportsGrid");

                // Loads
                PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);

                DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);

                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch { }

            List<double> L = GetSpanLengths();
            if (L == null || L.Count == 0) return;

            double totalL = L.Sum();
            if (totalL <= 1e-9) return;

            double W = BeamSketchCanvas.ActualWidth;
            double H = BeamSketchCanvas.ActualHeight;
            if (W < 10 || H < 10) return;

            // The renderer is created once for this canvas and reused. Display settings are
            // reapplied on every redraw so that setting changes show up without recreating it.
            if (_beamRenderer == null)
                _beamRenderer = new FemBeam.Rendering.BeamRenderer(BeamSketchCanvas);
            ApplyDisplaySettingsToRenderer(_beamRenderer);

            // supports
            List<FemBeam.Rendering.BeamRenderer.SketchSupport> sUi = new List<FemBeam.Rendering.BeamRenderer.SketchSupport>();
            List<double> tUi = new List<double>();

            // There is one node per span boundary, so the node count is span count + 1. For
            // example, L=[4,6] gives nodes at 0, 4 and 10, and only node 1 is interior. The clamp
            // to [0, totalL] stops accumulated rounding from putting the last node past the beam
            // end.
            double cumul = 0.0;
            int nS = L.Count + 1;

            for (int i = 0; i < nS; i++)
            {
                double node = Math.Max(0.0, Math.Min(totalL, cumul));
                tUi.Add(node);

                // Nodes without an entry in _supportInputs keep this pinned default, so every
                // boundary is drawn with a support.
                var sketchSup = new FemBeam.Rendering.BeamRenderer.SketchSupport
                {
                    X = node,
                    Type = SupportType.Pinned,
                    IsInterior = (i > 0 && i < nS - 1),
                    HasHinge = false,
                    HasHingeShear = false,
                    HingeVkN = 0.0
                };

                // _supportInputs is indexed by node position. A short list or a null entry leaves
                // the default in place.
                if (_supportInputs != null && i < _supportInputs.Count)
                {
                    var inp = _supportInputs[i];
                    if (inp != null)
                    {
                        sketchSup.Type = inp.Type;
                        sketchSup.IsInterior = (i > 0 && i < nS - 1);
                        // A fixed support is only drawn at the beam ends. An interior node marked
                        // Fixed is drawn as pinned.
                        if (sketchSup.IsInterior && sketchSup.Type == SupportType.Fixed)
                            sketchSup.Type = SupportType.Pinned;
                        ApplyElasticSupportRenderingData(sketchSup, inp);
                    }
                }

                sUi.Add(sketchSup);

                // The cumulative length is advanced after the node is added, so node i sits at the
                // sum of the first i spans.
                if (i < L.Count)
                    cumul += L[i];
            }

            // Hinges from LENGTH-based definitions (HingeLengthsGrid)
            List<double> hingeXFromLen = BuildHingeXFromSpans_WithOffsets_Silent(L);
            if (hingeXFromLen != null && hingeXFromLen.Count > 0)
            {
                for (int hk = 0; hk < hingeXFromLen.Count; hk++)
                {
                    double hx = hingeXFromLen[hk];
                    if (double.IsNaN(hx) || double.IsInfinity(hx)) continue;
                    hx = Math.Max(0.0, Math.Min(totalL, hx));

                    int idxMatch = -1;
                    // A hinge within 1e-6 m of an existing node marks that node's support as
                    // hinged. Otherwise a separate hinge-only marker is added. For example, with
                    // nodes 0/4/10, a hinge at 4.0000005 flags node 4, while a hinge at 7 adds a
                    // new entry at x=7.
                    for (int ii = 0; ii < tUi.Count; ii++)
                    {
                        if (Math.Abs(tUi[ii] - hx) <= 1e-6) { idxMatch = ii; break; }
                    }

                    if (idxMatch >= 0)
                    {
                        sUi[idxMatch].HasHinge = true;
                        sUi[idxMatch].HasHingeShear = false;
                        sUi[idxMatch].HingeVkN = 0.0;
                    }
                    else
                    {
                        sUi.Add(new FemBeam.Rendering.BeamRenderer.SketchSupport
                        {
                            X = hx,
                            Type = SupportType.RollerKy, // hinge-only marker on sketch
                            IsInterior = true,
                            HasHinge = true,
                            HasHingeShear = false,
                            HingeVkN = 0.0
                        });
                    }
                }
            }

            // Keep supports sorted (for display)
            sUi.Sort(delegate (FemBeam.Rendering.BeamRenderer.SketchSupport a, FemBeam.Rendering.BeamRenderer.SketchSupport b)
            {
                // Sorting by X puts added hinge markers between their neighbouring nodes.
                // List.Sort is not stable, so entries with equal X can come out in either order.
                return a.X.CompareTo(b.X);
            });


            string FmtLen(double v)
            {
                // Uses the invariant culture, so the decimal separator is always '.'. "0.###"
                // prints at most three decimals with no trailing zeros, for example 4.5 → "4.5"
                // and 6.0 → "6".
                return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            }

            // 1) Normalize exactly what is showing in LoadsGrid (ProfileLabel now; may auto-fill from ProfilNr if possible)
            if (SpanProfiles != null && SpanProfiles.Count > 0 && SteelProfiles != null && SteelProfiles.Count > 0)
            {
                // Each span row resolves its label against the profile catalogue before labels are
                // read below.
                for (int i2 = 0; i2 < SpanProfiles.Count; i2++)
                {
                    SpanProfileRow rr = SpanProfiles[i2];
                    if (rr == null) continue;
                    rr.ResolveProfileLabel(SteelProfiles);
                }
            }

            // 2) Build lookup SpanNo -> LoadsGrid row
            Dictionary<int, SpanProfileRow> rowBySpanNo = null;
            if (SpanProfiles != null && SpanProfiles.Count > 0)
            {
                // Grouping by SpanNo and keeping the first row means a duplicate span number keeps
                // its first occurrence. This also stops ToDictionary from throwing on duplicate
                // keys.
                rowBySpanNo = SpanProfiles
                    .Where(delegate (SpanProfileRow r) { return r != null; })
                    .GroupBy(delegate (SpanProfileRow r) { return r.SpanNo; })
                    .Select(delegate (IGrouping<int, SpanProfileRow> g) { return g.First(); })
                    .ToDictionary(delegate (SpanProfileRow r) { return r.SpanNo; }, delegate (SpanProfileRow r) { return r; });
            }

            var anns = new List<FemBeam.Rendering.BeamRenderer.SketchSpanAnnotation>();
            double x1 = 0.0;

            bool showProfiles = ShouldShowBeamSectionLabels();
            bool showUnits = ShouldShowSectionLabelUnits();

            // Span numbers come from the list index, so they stay aligned with the grid even when
            // a zero-length span is skipped. A skipped span does not advance x1, so the next
            // annotation starts where the previous one ended.
            for (int si = 0; si < L.Count; si++)
            {
                double Li = L[si];
                if (Li <= 1e-9) continue;

                int spanNo = si + 1;
                string profLabel = "";

                // 3) Use whatever is set in LoadsGrid (ProfileLabel first)
                if (rowBySpanNo != null)
                {
                    SpanProfileRow row;
                    if (rowBySpanNo.TryGetValue(spanNo, out row) && row != null)
                    {
                        // The label comes from ProfileLabel first. Only when that is blank is a
                        // catalogue profile with the same Profilnr looked up.
                        profLabel = (row.ProfileLabel ?? "").Trim();

                        // If ProfileLabel is empty, try to resolve from ProfilNr (back-compat)
                        if (string.IsNullOrWhiteSpace(profLabel) && row.Profilnr != null && SteelProfiles != null)
                        {
                            int pnr = row.Profilnr.Value;
                            var hit = SteelProfiles.FirstOrDefault(delegate (SteelProfile pp) { return pp != null && pp.Profilnr == pnr; });
                            if (hit != null)
                                profLabel = (hit.Profile ?? "").Trim();
                        }
                    }
                }

                // Each annotation covers [x1, x1+Li] on the beam. The profile text is null when
                // labels are hidden or no label could be resolved, so no profile text is drawn
                // then.
                anns.Add(new FemBeam.Rendering.BeamRenderer.SketchSpanAnnotation
                {
                    X1 = x1,
                    X2 = x1 + Li,
                    LengthText = "L=" + FmtLen(Li) + (showUnits ? "m" : ""),

                    // No "P<number>" fallback. Only show if ProfileLabel exists (or resolved).
                    ProfileText = (showProfiles && !string.IsNullOrWhiteSpace(profLabel)) ? profLabel : null
                });

                x1 += Li; // advance span start for next span (skip zero spans)
            }

            _beamRenderer.DrawSketchOnly(totalL, sUi, null, null, anns, 1.0, 1.0, 1.0, false);
        }

        /// <summary>
        /// An interior support always gets the pinned triangle, whatever its type. End supports are
        /// drawn by type, and types other than Pinned and Fixed draw nothing.
        /// </summary>
        private void DrawSupportSymbol(Canvas canvas, double Xc, double Yc,
                                       SupportInput sup)
        {
            if (sup.IsInterior)
            {
                DrawPinnedSymbol(canvas, Xc, Yc);
                return;
            }

            switch (sup.Type)
            {
                case SupportType.Pinned:
                    DrawPinnedSymbol(canvas, Xc, Yc);
                    break;
                case SupportType.Fixed:
                    DrawFixedSymbol(canvas, Xc, Yc);
                    break;
                default:
                    // Other support types have no sketch symbol.
                    break;
            }
        }

        private void DrawPinnedSymbol(Canvas canvas, double Xc, double Yc)
        {
            // The triangle is 20 px wide with its apex 10 px below (Xc, Yc), since the canvas y
            // axis points down. It therefore hangs beneath the beam point.
            Polygon tri = new Polygon
            {
                Fill = Brushes.Gray,
                Points = new PointCollection
                {
                    new System.Windows.Point(Xc - 10, Yc),
                    new System.Windows.Point(Xc + 10, Yc),
                    new System.Windows.Point(Xc, Yc + 10)
                }
            };
            canvas.Children.Add(tri);
        }

        private void DrawFixedSymbol(Canvas canvas, double Xc, double Yc)
        {
            // The 12×12 square is centred horizontally on Xc, and its top edge lies on Yc.
            Rectangle r = new Rectangle
            {
                Width = 12,
                Height = 12,
                Fill = Brushes.Gray
            };
            Canvas.SetLeft(r, Xc - 6);
            Canvas.SetTop(r, Yc);
            canvas.Children.Add(r);
        }

        /// <summary>
        /// Each node owns two degrees of freedom: the deflection at index 2n and the rotation at
        /// 2n+1. For example, node 2 maps to D[4] and D[5]. Reactions are read at the same indices.
        /// Displacements are in metres and are shown in mm after multiplying by 1000.
        /// </summary>
        private void ShowResults(BeamResult result)
        {
            double[] D = result.D;
            double[] R = result.Reactions;
            const int DOFS_PER_NODE = 2;

            int sup1Node = result.Support1Node;
            int sup2Node = result.Support2Node;
            int freeNode = result.FreeNode;

            int dofSup1_v = sup1Node * DOFS_PER_NODE;
            int dofSup1_t = sup1Node * DOFS_PER_NODE + 1;
            int dofSup2_v = sup2Node * DOFS_PER_NODE;
            int dofSup2_t = sup2Node * DOFS_PER_NODE + 1;
            int dofFree_v = freeNode * DOFS_PER_NODE;
            int dofFree_t = freeNode * DOFS_PER_NODE + 1;

            double v_sup1_mm = D[dofSup1_v] * 1000.0;
            double v_sup2_mm = D[dofSup2_v] * 1000.0;
            double v_free_mm = D[dofFree_v] * 1000.0;

            double V_sup1 = R[dofSup1_v];
            double M_sup1 = R[dofSup1_t];
            double V_sup2 = R[dofSup2_v];
            double M_sup2 = R[dofSup2_t];
            double V_free = R[dofFree_v];
            double M_free = R[dofFree_t];

            var sb = new System.Text.StringBuilder();
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;

            sb.AppendLine("Node displacements (v in mm, theta in rad):");
            sb.AppendLine(string.Format(ci, "Support 1 (x=0):       v = {0:E3} mm, theta = {1:E3}", v_sup1_mm, D[dofSup1_t]));
            sb.AppendLine(string.Format(ci, "Support 2 (x=L1):      v = {0:E3} mm, theta = {1:E3}", v_sup2_mm, D[dofSup2_t]));
            sb.AppendLine(string.Format(ci, "Free end (x=L1+L2):    v = {0:E3} mm, theta = {1:E3}", v_free_mm, D[dofFree_t]));
            sb.AppendLine();

            sb.AppendLine("Reactions (V in kN up, M in kNm sagging):");
            sb.AppendLine(string.Format(ci, "Support 1: V = {0:E3} kN, M = {1:E3} kNm", V_sup1, M_sup1));
            sb.AppendLine(string.Format(ci, "Support 2: V = {0:E3} kN, M = {1:E3} kNm", V_sup2, M_sup2));
            sb.AppendLine(string.Format(ci, "Free end:  V = {0:E3} kN, M = {1:E3} kNm", V_free, M_free));
            sb.AppendLine();

            // Point loads
            sb.AppendLine(string.Format("Point loads from grids: {0} pcs", result.PointLoads?.Count ?? 0));
            // The count line prints 0 when the list is null, and the item loop is skipped.
            if (result.PointLoads != null)
            {
                foreach (PointLoad pl in result.PointLoads)
                {
                    // Element indices are stored 0-based and printed 1-based.
                    sb.AppendLine(string.Format(ci,
                        "  Elem {0}, x_loc = {1:F3} m, P = {2:F3} kN, Type={3}",
                        pl.ElementIndex + 1, pl.XLocal, pl.P, pl.Type));
                }
            }

            // Distributed loads
            sb.AppendLine();
            sb.AppendLine(string.Format("Distributed loads (after splitting): {0} pcs", result.DistLoads?.Count ?? 0));
            if (result.DistLoads != null)
            {
                foreach (DistLoad dl in result.DistLoads)
                {
                    sb.AppendLine(string.Format(ci,
                        "  Elem {0}, x_loc=[{1:F3},{2:F3}] m, q=[{3:F3},{4:F3}] kN/m, Type={5}",
                        dl.ElementIndex + 1, dl.XStart, dl.XEnd, dl.qStart, dl.qEnd, dl.Type));
                }
            }

            sb.AppendLine();
            sb.AppendLine("Element forces (V in kN, M in kNm, 'q' is base UDL from q1/q2):");
            // For each element, the end forces come from ElementForces, and the end displacements
            // are read from the global vector through the element's two node numbers.
            for (int e = 0; e < result.Elements.Length; e++)
            {
                ElementForces ef = result.Elements[e];

                sb.AppendLine(string.Format(ci, "Element {0}: x = [{1:F3}, {2:F3}] m, L = {3:F3} m, q = {4:F3} kN/m",
                    e + 1, result.NodeX[ef.Node1], result.NodeX[ef.Node2], ef.L, ef.q));

                double V_n1 = ef.V1;
                double M_n1 = ef.M1;
                double V_n2 = ef.V2;
                double M_n2 = ef.M2;

                sb.AppendLine(string.Format(ci, "  End 1: V = {0:E3} kN, M = {1:E3} kNm", V_n1, M_n1));
                sb.AppendLine(string.Format(ci, "  End 2: V = {0:E3} kN, M = {1:E3} kNm", V_n2, M_n2));

                int n1 = ef.Node1;
                int n2 = ef.Node2;

                double u1_m = D[n1 * DOFS_PER_NODE];
                double t1 = D[n1 * DOFS_PER_NODE + 1];
                double u2_m = D[n2 * DOFS_PER_NODE];
                double t2 = D[n2 * DOFS_PER_NODE + 1];

                double u1_mm = u1_m * 1000.0;
                double u2_mm = u2_m * 1000.0;

                sb.AppendLine(string.Format(ci, "  End 1 disp: v = {0:E3} mm, theta = {1:E3} rad", u1_mm, t1));
                sb.AppendLine(string.Format(ci, "  End 2 disp: v = {0:E3} mm, theta = {1:E3} rad", u2_mm, t2));
            }

            ResultsTextBox.Text = sb.ToString();

            // The AutoDesign status line is appended after the result text, so it always ends the
            // box.
            ResultsTextBox.Text += Environment.NewLine +
                       "[AutoDesign] " + DesignAutoInfo +
                       Environment.NewLine;
        }


        /// <summary>
        /// Drops the cached analysis result, its overlays and derived caches, then redraws the base
        /// model. Each step is wrapped on its own so one failure does not skip the rest, and the
        /// outer catch swallows anything left over. With fullResetDesign false, the design summary
        /// numbers are kept.
        /// </summary>
        private void ClearAnalysisResults(bool fullResetDesign)
        {
            try
            {
                // Core cached results
                _lastResult = null;
                // Clearing this flag, together with nulling _lastResult, makes
                // ShouldShowDesignPreviewOverlay return false.
                _analysisResultsCurrentForManualDisplay = false;
                if (_renderer != null) _renderer.ClearAnalysisOverlays();

                // Historic design preview caches are also cleared so plots cannot resurrect old overlays.
                try { InvalidateEnvelopeCache(); } catch { }
                try { _envCache = null; } catch { }
                ClearCombinationResultCacheSafe();

                // UI summary lists
                try
                {
                    // A new collection is assigned instead of clearing the old one, and Raise
                    // tells bindings to pick up the new instance.
                    DesignSpanChecks = new System.Collections.ObjectModel.ObservableCollection<SpanSlsCheck>();
                    Raise(nameof(DesignSpanChecks));
                }
                catch { }

                // Design summary numbers
                if (fullResetDesign)
                {
                    DesignMEd_kNm = null;
                    DesignVEd_kN = null;
                    DesignDelta_mm = null;
                    DesignMomentSourceInfo = "Design not run";

                    Raise(nameof(DesignMEd_kNm));
                    Raise(nameof(DesignVEd_kN));
                    Raise(nameof(DesignDelta_mm));
                    Raise(nameof(DesignMomentSourceInfo));

                    // Also reset ULS/shear summary texts if present
                    try { UpdateDesignSummaryBox(); } catch { }
                    Raise(nameof(DesignMRd_kNm));
                    Raise(nameof(DesignEta_M));
                    Raise(nameof(DesignPass_ULS));

                    Raise(nameof(DesignVRd_kN));
                    Raise(nameof(DesignEta_V));
                    Raise(nameof(DesignPass_Shear));
                    Raise(nameof(DesignShearNote));
                    Raise(nameof(DesignShearCheckAvailable));
                }

                // Redraw base model without response overlays
                Redraw(fullContent: true);
            }
            catch { }
        }



        /// <summary>
        /// M11 is the horizontal scale of the canvas matrix. The scale is clamped to at least 1e-9
        /// so the division below cannot be by zero. If reading the matrix throws, the scale is
        /// treated as 1.
        /// </summary>
        private void UpdateNonScalingStrokeThickness()
        {
            if (PlotCanvas == null) return;

            double scale = 1.0;
            try { scale = _canvasMatrix.M11; } catch { scale = 1.0; }
            if (scale <= 1e-9) scale = 1e-9;

            ApplyNonScalingStrokeRecursive(PlotCanvas, scale);
        }
        /// <summary>
        /// Walks the visual tree depth first and divides each shape's base stroke by the zoom. For
        /// example, a base of 2 at zoom 4 becomes 0.5, which renders as 2 px on screen.
        /// </summary>
        private void ApplyNonScalingStrokeRecursive(DependencyObject parent, double scale)
        {
            if (parent == null) return;

            int n;
            try { n = VisualTreeHelper.GetChildrenCount(parent); }
            catch { return; }

            if (scale <= 1e-9) scale = 1e-9;

            for (int i = 0; i < n; i++)
            {
                DependencyObject child = null;
                try { child = VisualTreeHelper.GetChild(parent, i); }
                catch { continue; }

                Shape shape = child as Shape;
                if (shape != null)
                {
                    // Store the original stroke thickness once
                    double baseStroke = MainWindow.NonScalingStroke.GetBaseThickness(shape);
                    // The base thickness is stored once in an attached property. Later calls
                    // divide that stored value, not the already scaled one, so repeated zooming
                    // does not shrink strokes cumulatively. A zero or negative current thickness
                    // is stored as 1.
                    if (double.IsNaN(baseStroke) || baseStroke <= 0)
                    {
                        double cur = shape.StrokeThickness;
                        if (cur <= 0) cur = 1.0;
                        MainWindow.NonScalingStroke.SetBaseThickness(shape, cur);
                        baseStroke = cur;
                    }

                    shape.StrokeThickness = baseStroke / scale;
                }

                ApplyNonScalingStrokeRecursive(child, scale);
            }
        }

        /// <summary>
        /// Values are clamped to 6–60 px, so 80 becomes 60 and 3 becomes 6. NaN or infinite input
        /// is ignored and keeps the previous size.
        /// </summary>
        private void SetPlotLabelFontSizeFromUi(double fontSizePx)
        {
            if (double.IsNaN(fontSizePx) || double.IsInfinity(fontSizePx)) return;

            // store UI base size (screen pixels)
            _uiBaseLabelFontSize = Math.Max(6.0, Math.Min(60.0, fontSizePx));

            // apply immediately (no redraw needed)
            UpdateNonScalingTextCrisp();
        }

        /// <summary>
        /// Reapplies the stored label size and the inverse zoom to every TextBlock on the plot
        /// canvas. It uses the same M11 scale and clamp as the stroke update.
        /// </summary>
        private void UpdateNonScalingTextCrisp()
        {
            if (PlotCanvas == null) return;

            double scale = 1.0;
            try { scale = _canvasMatrix.M11; } catch { scale = 1.0; }
            if (scale <= 1e-9) scale = 1e-9;

            ApplyNonScalingTextCrispRecursive(PlotCanvas, scale);
        }

        /// <summary>
        /// At zoom 2 the transform is 0.5 × 0.5, so a 12 px label still renders at 12 px on screen.
        /// The origin at (0, 0) keeps each label's top-left corner at its canvas position while it
        /// is scaled.
        /// </summary>
        private void ApplyNonScalingTextCrispRecursive(DependencyObject parent, double scale)
        {
            if (parent == null) return;

            int n;
            try { n = VisualTreeHelper.GetChildrenCount(parent); }
            catch { return; }

            double inv = 1.0 / scale;

            for (int i = 0; i < n; i++)
            {
                DependencyObject child = null;
                try { child = VisualTreeHelper.GetChild(parent, i); }
                catch { continue; }

                TextBlock tb = child as TextBlock;
                if (tb != null)
                {
                    // Labels are not hit-testable or focusable, so mouse and keyboard input go to
                    // the plot underneath them.
                    tb.IsHitTestVisible = false;
                    tb.Focusable = false;

                    // keep your UI base size
                    tb.FontSize = _uiBaseLabelFontSize;

                    // compensate zoom
                    tb.RenderTransform = new ScaleTransform(inv, inv);
                    tb.RenderTransformOrigin = new System.Windows.Point(0.0, 0.0);

                    // Layout rounding, pixel snapping, aliased edges and Display formatting align
                    // the scaled glyphs to device pixels.
                    tb.UseLayoutRounding = true;
                    tb.SnapsToDevicePixels = true;
                    tb.SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);

                    TextOptions.SetTextFormattingMode(tb, TextFormattingMode.Display);
                    TextOptions.SetTextRenderingMode(tb, TextRenderingMode.ClearType);
                }

                ApplyNonScalingTextCrispRecursive(child, scale);
            }
        }

        /// <summary>
        /// The overlay needs a cached result plus one of three flags: preview active, the
        /// auto-update box checked, or results current for manual display. Only IsChecked == true
        /// counts as checked, so an indeterminate or unreadable checkbox counts as off.
        /// </summary>
        private bool ShouldShowDesignPreviewOverlay()
        {
            if (_lastResult == null) return false;
            bool liveDesignPreview = false;
            try
            {
                liveDesignPreview = AutoUpdateCheckBox?.IsChecked == true;
            }
            catch
            {
                liveDesignPreview = false;
            }
            return DesignPreviewActive || liveDesignPreview || _analysisResultsCurrentForManualDisplay;
        }

        private void RefreshDesignPreviewOverlayFromTables()
        {
            // Intentionally disabled.
            // Design response overlays may only be drawn from the last calculated analysis result.
        }

        /// <summary>
        /// When a single combination is selected, not the envelope, the row for that span and
        /// combination name is returned. The name match is trimmed and ignores case. Otherwise, or
        /// when no row matches, the span's row with the largest EtaMax is returned. It returns null
        /// when the table is empty or has no row for the span.
        /// </summary>
        private DesignUlsSpanRow GetPreviewUlsRowForSpan(int spanNo1Based)
        {
            if (DesignUlsSpanChecks == null || DesignUlsSpanChecks.Count == 0) return null;

            if (!DesignUseEnvelope &&
                DesignSelectedCombination != null &&
                !string.IsNullOrWhiteSpace(DesignSelectedCombination.Name))
            {
                string sel = DesignSelectedCombination.Name.Trim();

                DesignUlsSpanRow exact = DesignUlsSpanChecks.FirstOrDefault(
                    r => r != null && r.SpanIndex == spanNo1Based &&
                         string.Equals((r.CombinationName ?? "").Trim(), sel, StringComparison.OrdinalIgnoreCase));

                if (exact != null) return exact;
            }

            // Fall back to the strongest row in the current design table.
            return DesignUlsSpanChecks
                .Where(r => r != null && r.SpanIndex == spanNo1Based)
                .OrderByDescending(r => r.EtaMax)
                .FirstOrDefault();
        }

        // =========================
        // Section Properties
        // =========================

        /// <summary>
        /// Grid step used when computing section properties (A/Av/Iyy/Wel/Wpl/Iw).
        /// Falls back to 0.5 m when the entered value is not a positive number.
        /// </summary>
        public double GetSectionGridStepMetersForAdvancedDesign()
        {
            // Prefer the UI-configured value (top bar "Grid step").
            double raw = ParseDoubleOrDefault(GridStepTextBox?.Text, 0.5);

            // A non-finite, zero or negative entry falls back to 0.5 m, so "0" or "-3" yields 0.5.
            if (double.IsNaN(raw) || double.IsInfinity(raw) || raw <= 1e-9)
                raw = 0.5;

            return raw;
        }

        /// <summary>
        /// A null report object is ignored. Otherwise its material table is replaced with rows
        /// built from the current spans.
        /// </summary>
        private void EnrichSimplifiedReportData(FemBeam.Reporting.ReportData data)
        {
            if (data == null)
                return;

            data.MaterialsUsed = BuildProjectMaterialUsageRows();
        }

        /// <summary>
        /// For each span, the material name is taken from the span's effective name, then the span
        /// material's name, then the selected material, and finally "Material". Each lookup is
        /// wrapped so a failure moves on to the next fallback. Rows are keyed by trimmed name,
        /// ignoring case, and each span number is added once. For example, spans 1 and 2 both named
        /// "s355" and "S355" with fy 355 give one row with spans [1, 2] and fy [355].
        /// </summary>
        private List<FemBeam.Reporting.ProjectMaterialUsageRow> BuildProjectMaterialUsageRows()
        {
            Dictionary<string, FemBeam.Reporting.ProjectMaterialUsageRow> byKey =
                new Dictionary<string, FemBeam.Reporting.ProjectMaterialUsageRow>(StringComparer.OrdinalIgnoreCase);

            List<double> spansPreview = null;
            try { spansPreview = GetSpanLengths(); }
            catch { spansPreview = null; }

            int spanCount = spansPreview != null ? spansPreview.Count : 0;
            for (int spanNo = 1; spanNo <= spanCount; spanNo++)
            {
                SteelProfile prof = null;
                SteelMaterial mat = null;
                string matName = null;

                try { prof = GetEffectiveDesignProfileForSpan(spanNo); } catch { prof = null; }
                try { mat = GetEffectiveMaterialForSpan(spanNo); } catch { mat = null; }
                try { matName = GetEffectiveMaterialNameForSpan(spanNo); } catch { matName = null; }

                if (string.IsNullOrWhiteSpace(matName) && mat != null)
                    matName = mat.Name;
                if (string.IsNullOrWhiteSpace(matName) && SelectedMaterial != null)
                    matName = SelectedMaterial.Name;
                if (string.IsNullOrWhiteSpace(matName))
                    matName = "Material";

                matName = matName.Trim();

                FemBeam.Reporting.ProjectMaterialUsageRow row;
                if (!byKey.TryGetValue(matName, out row))
                {
                    row = CreateProjectMaterialUsageRow(matName, mat);
                    byKey.Add(matName, row);
                }

                if (!row.Spans.Contains(spanNo))
                    row.Spans.Add(spanNo);

                double fy = 0.0;
                try { fy = GetEffectiveFykForSpan(spanNo, prof, DesignFy_MPa); }
                catch { fy = DesignFy_MPa; }

                // An fy is recorded only for steel rows, only when it is finite and positive, and
                // only when it is not within 1e-6 MPa of an fy already listed. Several spans with
                // the same strength therefore add it once.
                if (row.IsSteelDesignMaterial && IsFinitePositiveReportValue(fy) &&
                    !row.FyValues_MPa.Any(x => Math.Abs(x - fy) <= 1e-6))
                {
                    row.FyValues_MPa.Add(fy);
                }
            }

            // With no spans, one row is still built from the selected material and the global fy,
            // so the report table is never empty.
            if (byKey.Count == 0)
            {
                SteelMaterial mat = null;
                try { mat = SelectedMaterial; } catch { mat = null; }

                string matName = mat != null && !string.IsNullOrWhiteSpace(mat.Name)
                    ? mat.Name.Trim()
                    : "Material";

                FemBeam.Reporting.ProjectMaterialUsageRow row = CreateProjectMaterialUsageRow(matName, mat);
                if (row.IsSteelDesignMaterial && IsFinitePositiveReportValue(DesignFy_MPa))
                    row.FyValues_MPa.Add(DesignFy_MPa);

                byKey[matName] = row;
            }

            // Rows are ordered by their lowest span number, and then by name, ignoring case. A row
            // without spans sorts last.
            return byKey.Values
                .OrderBy(x => x.Spans != null && x.Spans.Count > 0 ? x.Spans.Min() : int.MaxValue)
                .ThenBy(x => x.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds one report row with E, G and nu always filled. E is converted from kN/m² to MPa
        /// by × 0.001, so 210 000 000 becomes 210 000. G is computed as E / (2(1+nu)); with E = 210
        /// 000 and nu = 0.30 that gives about 80 769 MPa. Density has no default and stays null
        /// when invalid.
        /// </summary>
        private FemBeam.Reporting.ProjectMaterialUsageRow CreateProjectMaterialUsageRow(string materialName, SteelMaterial material)
        {
            double? e = null;
            double? g = null;
            double? nu = null;
            double? rho = null;
            string grade = null;
            string kind = "Steel";
            bool isSteel = true;

            if (material != null)
            {
                kind = material.Kind.ToString();
                isSteel = material.Kind == BeamMaterialKind.Steel;
                if (!string.IsNullOrWhiteSpace(material.StrengthClass))
                    grade = material.StrengthClass.Trim();

                // SteelMaterial uses kN/m² for E_kNpm2. Project report tables use MPa.
                double eMpa = material.E_kNpm2 * 0.001;
                double nuV = material.Nu;
                double rhoV = material.Rho_tpm3;

                if (IsFinitePositiveReportValue(eMpa))
                    e = eMpa;
                // nu is accepted only in the open range (-0.99, 0.4999). Otherwise it is treated
                // as missing and replaced by 0.30 for steel or 0.20 for other kinds.
                if (!double.IsNaN(nuV) && !double.IsInfinity(nuV) && nuV > -0.99 && nuV < 0.4999)
                    nu = nuV;
                if (!double.IsNaN(rhoV) && !double.IsInfinity(rhoV) && rhoV >= 0.0)
                    rho = rhoV;

                double nuForG = nu.HasValue ? nu.Value : (isSteel ? 0.30 : 0.20);
                if (e.HasValue)
                {
                    double gMpa = e.Value / (2.0 * (1.0 + nuForG));
                    if (IsFinitePositiveReportValue(gMpa))
                        g = gMpa;
                }
            }

            // When the material has no strength class, the grade is taken from the material name
            // instead.
            if (string.IsNullOrWhiteSpace(grade))
                grade = ExtractReportMaterialGrade(materialName);

            // Never leave the main material table half-empty.
            // If material metadata is incomplete, use report defaults.
            if (!e.HasValue)
                e = 210000.0;
            if (!nu.HasValue)
                nu = isSteel ? 0.30 : 0.20;
            if (!g.HasValue)
                g = e.Value / (2.0 * (1.0 + nu.Value));

            // The partial factors are filled only for steel rows and only when the global value is
            // finite and positive. Otherwise they stay null.
            FemBeam.Reporting.ProjectMaterialUsageRow row = new FemBeam.Reporting.ProjectMaterialUsageRow
            {
                Name = string.IsNullOrWhiteSpace(materialName) ? "Material" : materialName.Trim(),
                Grade = grade,
                MaterialKindText = kind,
                DesignModuleKey = ResolveReportDesignModuleKey(kind),
                IsSteelDesignMaterial = isSteel,
                E_MPa = e,
                G_MPa = g,
                Nu = nu,
                Density_tpm3 = rho,
                GammaM0 = isSteel && IsFinitePositiveReportValue(DesignGammaM0) ? (double?)DesignGammaM0 : null,
                GammaM1 = isSteel && IsFinitePositiveReportValue(DesignGammaM1) ? (double?)DesignGammaM1 : null,
                GammaM2 = isSteel && IsFinitePositiveReportValue(DesignGammaM2) ? (double?)DesignGammaM2 : null
            };

            return row;
        }
    }
}
