/*
 * Handles the interactive side of the beam diagram: middle-button panning and hover read-outs on
 * the plot canvas, Ctrl-drag of the sketch overlay panel, and a full rebuild of the sketch and
 * analysis overlays from the current UI state. Redraw is the central step: it turns span lengths,
 * supports, hinges and assembled loads into global-coordinate sketch items, hands them to the
 * renderer, then adds or clears result overlays and the design-ratio band. Panning and dragging
 * share state through flags and start points kept on the window (_isPlotPanning,
 * _plotPanLastHostPoint, _isDraggingSketchOverlay, _overlayDrag*). Every panel move ends by
 * clamping the panel and re-placing the collapse button and the fixed top info block, so those
 * follow the panel.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

using FemBeam.Import;
using FemBeam.CoreModel;
using ZennoDor.SectionLibrary;
using FemBeam.BeamGeometry;
using FemBeam.Diagnostics;
using FemBeam.Rendering;

namespace FemBeam
{
    public partial class MainWindow
        : Window
        , Design.IJointsShearProvider
        , INotifyPropertyChanged
    {
        /// <summary>
        /// While panning, moves the view; otherwise updates the hover tooltip for the point under
        /// the cursor. Pan mode is entered elsewhere and left in HandlePlotCanvasMouseUp.
        /// </summary>
        private void HandlePlotCanvasMouseMove(MouseEventArgs e)
        {
            if (PlotCanvas == null || e == null) return;

            // === Panning ===
            if (_isPlotPanning)
            {
                // Pan deltas are measured on the host, not on PlotCanvas, because the canvas
                // itself moves with the matrix and would give a shifting reference.
                var host = GetPlotPanHost();
                if (host == null) return;

                Point cur = e.GetPosition(host);
                // Incremental delta since the last event: from a stored point (100,50) to a cursor
                // at (104,47), the view shifts by (+4,-3), and that cursor point becomes the new
                // reference.
                Vector d = cur - _plotPanLastHostPoint;

                if (Math.Abs(d.X) > 0 || Math.Abs(d.Y) > 0)
                {
                    // The matrix is copied into a local, translated, then applied through
                    // ApplyCanvasMatrix, so the stored field changes only through that call.
                    var m = _canvasMatrix;
                    m.Translate(d.X, d.Y);
                    ApplyCanvasMatrix(m);
                    _plotPanLastHostPoint = cur;
                }

                // подсказка под курсором при пане не нужна
                try { _renderer?.HideHover(); } catch { }
                e.Handled = true;
                return;
            }

            // Hover needs both the renderer and an analysis result; before the first analysis,
            // mouse moves do nothing outside panning.
            if (_renderer == null || _lastResult == null) return;

            // важный момент: координыты считаем в logical-space PlotCanvas
            Point logical;
            // When the cursor cannot be mapped into canvas logical space, the tooltip is hidden so
            // no stale value stays visible.
            if (!TryGetPlotCanvasLogicalMousePoint(e, out logical))
            {
                try { _renderer.HideHover(); } catch { }
                return;
            }

            // масштабы для чтения (тот же источник, что и в отрисовке)
            double defSc = ParseDoubleOrDefault(DefScaleTextBox?.Text, 1.0);
            // Scales are read from the same text boxes and slider as in Redraw, so the hover value
            // lines up with the drawn diagram; unparsable text falls back to 1.0.
            double shearSc = ParseDoubleOrDefault(ShearScaleTextBox?.Text, 1.0);
            double momSc = ParseDoubleOrDefault(MomentScaleTextBox?.Text, 1.0);
            double globalUI = GlobalScaleSlider != null ? GlobalScaleSlider.Value : 1.0;
            // A NaN, infinite or non-positive slider value is treated as 1.0 so the renderer never
            // divides by or scales with an invalid factor.
            if (double.IsNaN(globalUI) || double.IsInfinity(globalUI) || globalUI <= 0.0) globalUI = 1.0;
            double zoom = GetPlotZoomScale();

            // Any exception inside the hover update hides the tooltip instead of surfacing from a
            // mouse event.
            try
            {
                PositionFixedTopInfoBelowDisplay();
                _renderer.UpdateHover(logical.X, logical.Y, defSc, shearSc, momSc, globalUI, zoom);
            }
            catch
            {
                try { _renderer.HideHover(); } catch { }
            }
        }

        /// <summary>
        /// Only a Middle-button release ends an active pan; other buttons released during a pan are
        /// ignored. With a null argument the pan ends as well.
        /// </summary>
        private void HandlePlotCanvasMouseUp(MouseButtonEventArgs e)
        {
            // средняя кнопка отпущена — выходим из режима панорамирования
            if (_isPlotPanning)
            {
                if (e != null && e.ChangedButton != MouseButton.Middle) return;

                // The flag is cleared before the hover refresh below, so that the call to
                // HandlePlotCanvasMouseMove takes the hover path rather than the pan path.
                _isPlotPanning = false;

                try { PlotCanvas.ReleaseMouseCapture(); } catch { }
                if (PlotCanvas != null) PlotCanvas.Cursor = Cursors.Arrow;

                // после окончания пана сразу обновляем подсказку под курсором
                if (e != null) HandlePlotCanvasMouseMove(e);
                if (e != null) e.Handled = true;
            }
        }

        /// <summary>
        /// During a pan the mouse is captured and may leave the canvas, so the tooltip is kept
        /// until the pan ends.
        /// </summary>
        private void HandlePlotCanvasMouseLeave()
        {
            // Чтобы не прятать подсказку во время активного панорамирования
            if (!_isPlotPanning)
                _renderer?.HideHover();
        }
        /// <summary>
        /// Clamps the sketch panel so it stays inside OverlayCanvas with a 4 px margin at the right
        /// and bottom, then re-places the elements that follow the panel.
        /// </summary>
        private void KeepSketchOverlayPanelInBounds()
        {
            if (OverlayCanvas == null || SketchOverlayPanel == null) return;

            // Если еще не было layout pass, размеры могут быть 0 — не перенастраиваем
            if (OverlayCanvas.ActualWidth <= 1 || OverlayCanvas.ActualHeight <= 1) return;

            double left = System.Windows.Controls.Canvas.GetLeft(SketchOverlayPanel);
            double top = System.Windows.Controls.Canvas.GetTop(SketchOverlayPanel);
            // An unset Canvas.Left/Top reads as NaN; 10 px is the default spot used here and in
            // the drag start.
            if (double.IsNaN(left)) left = 10.0;
            if (double.IsNaN(top)) top = 10.0;

            // Upper bound for the panel's left edge. With a canvas 800 wide and a panel 300 wide,
            // maxLeft is 496, so a left of 600 is pulled back to 496; a panel wider than the
            // canvas gives 0 and is pinned to the left edge.
            double maxLeft = Math.Max(0.0, OverlayCanvas.ActualWidth - SketchOverlayPanel.ActualWidth - 4.0);
            double maxTop = Math.Max(0.0, OverlayCanvas.ActualHeight - SketchOverlayPanel.ActualHeight - 4.0);

            left = ClampDouble(left, 0.0, maxLeft);
            top = ClampDouble(top, 0.0, maxTop);

            System.Windows.Controls.Canvas.SetLeft(SketchOverlayPanel, left);
            System.Windows.Controls.Canvas.SetTop(SketchOverlayPanel, top);
            PositionDisplayOptionsCollapseButton();
            PositionFixedTopInfoBelowDisplay();
        }

        /// <summary>
        /// Ends a Ctrl-drag: clears the flag, releases capture and re-clamps. Called on button up
        /// and when Ctrl is released mid-drag; does nothing when no drag is active.
        /// </summary>
        private void EndSketchOverlayPanelDrag()
        {
            if (_isDraggingSketchOverlay == false)
                return;

            _isDraggingSketchOverlay = false;
            try { SketchOverlayPanel.ReleaseMouseCapture(); } catch { }
            KeepSketchOverlayPanelInBounds();
            if (SketchOverlayPanel != null)
                SketchOverlayPanel.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Starts a drag only when Ctrl is held; without it, the click passes through unhandled to
        /// the panel's content.
        /// </summary>
        private void HandleSketchOverlayPanelMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (OverlayCanvas == null || SketchOverlayPanel == null || e == null)
                return;

            // Перетаскивание панели схемы выполняется только при удержании Ctrl.
            if (!IsCtrlKeyDownNow())
                return;

            _isDraggingSketchOverlay = true;
            // The start point and start position are stored so each move is computed from the drag
            // origin rather than accumulated step by step, which keeps rounding from drifting the
            // panel.
            _overlayDragStartPoint = e.GetPosition(OverlayCanvas);
            _overlayDragStartLeft = System.Windows.Controls.Canvas.GetLeft(SketchOverlayPanel);
            _overlayDragStartTop = System.Windows.Controls.Canvas.GetTop(SketchOverlayPanel);
            if (double.IsNaN(_overlayDragStartLeft)) _overlayDragStartLeft = 10.0;
            if (double.IsNaN(_overlayDragStartTop)) _overlayDragStartTop = 10.0;

            // Capture keeps move and up events arriving at the panel even when the cursor leaves
            // it during the drag.
            SketchOverlayPanel.CaptureMouse();
            SketchOverlayPanel.Cursor = Cursors.SizeAll;
            e.Handled = true;
        }

        private void HandleSketchOverlayPanelMouseMove(MouseEventArgs e)
        {
            if (SketchOverlayPanel == null || e == null)
                return;

            // When not dragging, the cursor only signals whether Ctrl would allow a drag.
            if (_isDraggingSketchOverlay == false)
            {
                SketchOverlayPanel.Cursor = IsCtrlKeyDownNow() ? Cursors.SizeAll : Cursors.Arrow;
                return;
            }

            // Releasing Ctrl during a drag ends it at the current, already clamped position.
            if (!IsCtrlKeyDownNow())
            {
                EndSketchOverlayPanelDrag();
                return;
            }

            if (OverlayCanvas == null)
                return;

            Point pNow = e.GetPosition(OverlayCanvas);
            Vector d = pNow - _overlayDragStartPoint;

            // New position is start position plus total mouse travel: a start at (10,10) and a
            // travel of (+50,-20) gives (60,-10), which the clamp below turns into (60,0).
            double left = _overlayDragStartLeft + d.X;
            double top = _overlayDragStartTop + d.Y;

            // Same bounds as KeepSketchOverlayPanelInBounds, applied on each move so the panel
            // never leaves the canvas while it is dragged.
            double maxLeft = Math.Max(0.0, OverlayCanvas.ActualWidth - SketchOverlayPanel.ActualWidth - 4.0);
            double maxTop = Math.Max(0.0, OverlayCanvas.ActualHeight - SketchOverlayPanel.ActualHeight - 4.0);

            left = ClampDouble(left, 0.0, maxLeft);
            top = ClampDouble(top, 0.0, maxTop);

            System.Windows.Controls.Canvas.SetLeft(SketchOverlayPanel, left);
            System.Windows.Controls.Canvas.SetTop(SketchOverlayPanel, top);
            PositionDisplayOptionsCollapseButton();
            PositionFixedTopInfoBelowDisplay();
            e.Handled = true;
        }

        /// <summary>
        /// Ends a drag started with Ctrl; a button-up with no drag in progress is left unhandled.
        /// </summary>
        private void HandleSketchOverlayPanelMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_isDraggingSketchOverlay == false)
                return;

            EndSketchOverlayPanelDrag();
            if (e != null) e.Handled = true;
        }

        private void HandleSketchOverlayPanelMouseEnter()
        {
            if (!_isDraggingSketchOverlay && SketchOverlayPanel != null)
                SketchOverlayPanel.Cursor = IsCtrlKeyDownNow() ? Cursors.SizeAll : Cursors.Arrow;
        }

        private void HandleSketchOverlayPanelMouseLeave()
        {
            if (!_isDraggingSketchOverlay && SketchOverlayPanel != null)
                SketchOverlayPanel.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// After a resize, the panel is re-clamped to the new bounds, and the fixed info host,
        /// caption host and collapse button are created if absent before they are positioned.
        /// </summary>
        private void HandleOverlayCanvasSizeChanged()
        {
            KeepSketchOverlayPanelInBounds();
            EnsureFixedTopInfoHost();
            EnsureAnalysisViewCaptionHost();
            EnsureDisplayOptionsCollapseButton();
            PositionDisplayOptionsCollapseButton();
            PositionFixedTopInfoBelowDisplay();
        }

        /// <summary>
        /// The collapse button and the top info block are placed relative to the panel, so they
        /// move whenever the panel changes size.
        /// </summary>
        private void SketchOverlayPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PositionDisplayOptionsCollapseButton();
            PositionFixedTopInfoBelowDisplay();
        }

        // =========================================================
        // Diagram & overlay initialization (needed at startup)
        // =========================================================
        private void InitOverlayDefaults()
        {
            if (_renderer == null) return;

            if (OverlayCanvas != null)
            {
                // Unsubscribing before subscribing keeps exactly one handler attached when this
                // runs more than once.
                OverlayCanvas.SizeChanged -= OverlayCanvas_SizeChanged;
                OverlayCanvas.SizeChanged += OverlayCanvas_SizeChanged;
            }
            if (SketchOverlayPanel != null)
            {
                SketchOverlayPanel.SizeChanged -= SketchOverlayPanel_SizeChanged;
                SketchOverlayPanel.SizeChanged += SketchOverlayPanel_SizeChanged;
            }

            EnsureFixedTopInfoHost();
            EnsureDisplayOptionsCollapseButton();
            PositionFixedTopInfoBelowDisplay();

            // Pending canvas state is applied before the display settings are pushed to the
            // renderer, so the renderer starts from the restored view.
            TryApplyPendingMainCanvasState();
            ApplyDisplaySettingsToRenderer(_renderer);
            ApplyOptionalDiagramRendererSettingsFromUI();
            ApplyBeamSketchRendererSettingsFromUI();
        }



        // =========================================================
        // Redraw
        // =========================================================
        private void ApplyDiagramSettingsFromUI()
        {
            if (_renderer != null)
            {
                ApplyDisplaySettingsToRenderer(_renderer);
                ApplyOptionalDiagramRendererSettingsFromUI();
                Redraw();
            }

            ApplyBeamSketchRendererSettingsFromUI();
            RedrawBeamSketch();
        }
        /// <summary>
        /// Rebuilds the whole diagram. The optional flags first run side tasks in a fixed order
        /// (undo snapshot, dropping the result, view reset, envelope build, result display, sketch
        /// fit), then the sketch and the analysis overlays are drawn.
        /// </summary>
        private void Redraw(
            bool forceOverlays = false,
            bool makeUndoSnapshot = false,
            bool resetView = false,
            bool forceEnvelopeBuild = false,
            bool fitSketch = false,
            bool updateResults = false,
            bool fullContent = false,
            bool clearResult = false,
            bool force = false,
            bool immediate = true)
        {
            // A deferred call posts the same request with immediate=true at Background priority
            // and returns, so nothing below runs now and every flag is carried over unchanged.
            if (!immediate)
            {
                // Redraw once the dispatcher has finished the pending input and layout work.
                Dispatcher.BeginInvoke(new Action(() => Redraw(forceOverlays, makeUndoSnapshot, resetView, forceEnvelopeBuild,
                    fitSketch, updateResults, fullContent, clearResult, force, true)), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            if (makeUndoSnapshot)
                TryCaptureState(out _lastStateSnapshot);
            // Clearing the result also clears the manual-display flag; with no result, the overlay
            // check further down always clears the overlays.
            if (clearResult)
            {
                _lastResult = null;
                _analysisResultsCurrentForManualDisplay = false;
            }
            if (resetView)
                ResetPlotView();
            // The envelope is built only when it is shown; a failure is swallowed so the sketch is
            // still drawn.
            if (forceEnvelopeBuild && _showEnvelope)
            {
                try { EnsureEnvelopesComputed(); } catch { }
            }
            if (updateResults && _lastResult != null)
                ShowResults(_lastResult);
            if (fitSketch)
                RedrawBeamSketch();

            // A forced or full-content redraw shows the analysis overlays of the last result.
            forceOverlays = forceOverlays || force || fullContent;

            // Base type key: leading letters of the type (G/S/W/P etc.), case tag removed.
            string BaseTypeKeyLocal(string mb)
            {
                if (string.IsNullOrWhiteSpace(mb)) return "G";

                mb = mb.Trim();
                // If a case tag is present (e.g. "G|Ghol#2"), cut it off first.
                int bar = mb.IndexOf('|');
                // The cut happens only when the bar is not the first character; a leading bar
                // leaves the text intact and, with no leading letters, ends in "G".
                if (bar > 0) mb = mb.Substring(0, bar);

                // Extract leading letters: G/S/W/P etc.
                int n = 0;
                while (n < mb.Length && char.IsLetter(mb[n])) n++;
                string mi = mb.Substring(0, n);
                if (!string.IsNullOrWhiteSpace(mi)) return mi.ToUpperInvariant();

                // Fallback to G (unknown) to keep rendering stable.
                return "G";
            }

            // "Base|CaseKey"; an empty case key falls back to the base type.
            string EncodeTypeAndCase(string baseType, string caseKey)
            {
                string bt = BaseTypeKeyLocal(baseType);
                string ck = (caseKey ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(ck)) ck = bt;
                return bt + "|" + ck;
            }

            // The checks for a missing canvas, missing spans and zero total length come after the
            // flag side effects, so those effects still happen when nothing is drawn.
            if (PlotCanvas == null) return;
            UpdateActiveAnalysisViewInfoText();

            // Pending grid edits on the supports table are committed first so the supports read
            // below include values still being typed.
            CommitOptionalDataGridEditsForRendering("SupportsGrid");

            EnsureFixedTopInfoHost();
            EnsureDisplayOptionsCollapseButton();


            TryApplyPendingMainCanvasState();
            ApplyDisplaySettingsToRenderer(_renderer);
            ApplyOptionalDiagramRendererSettingsFromUI();

            List<double> spans = GetSpanLengths();
            if (spans == null || spans.Count == 0) return;

            // Total beam length; every global x below is clamped into [0, Ltot].
            double Ltot = spans.Sum();
            if (Ltot <= 0) return;

            // Supports for sketch (nodes)
            List<BeamRenderer.SketchSupport> sketchSupports = new List<BeamRenderer.SketchSupport>();

            // Hinges (internal/joint) from UI: join detection from spans
            List<double> hingeX = BuildHingeXFromSpans_WithOffsets_Silent(spans);

            bool envOn = _showEnvelope;

            // Use user-entered support reactions (kN)
            if (_supportInputs != null)
            {
                for (int i = 0; i < _supportInputs.Count; i++)
                {
                    SupportInput s = _supportInputs[i];
                    if (s == null) continue;

                    // A support outside the beam is pinned to the nearest end, for example x =
                    // -0.5 becomes 0 and x = Ltot + 1 becomes Ltot.
                    double xx = Math.Max(0.0, Math.Min(Ltot, s.X));
                    BeamRenderer.SketchSupport ss = new BeamRenderer.SketchSupport
                    {
                        X = xx,
                        Type = s.Type,
                        IsInterior = s.IsInterior,
                        HasHinge = false,
                        RkN = envOn ? 0.0 : GetReactionAtX(xx),
                        HasHingeShear = false,
                        HingeVkN = 0.0
                    };
                    ApplyElasticSupportRenderingData(ss, s);
                    sketchSupports.Add(ss);
                }
            }

            // Add hinge nodes not already in supports list (even if support was removed in UI)
            if (hingeX != null && hingeX.Count > 0)
            {
                for (int i = 0; i < hingeX.Count; i++)
                {
                    double xh = hingeX[i];
                    if (double.IsNaN(xh) || double.IsInfinity(xh)) continue;
                    // Non-finite positions are skipped above; finite ones are clamped the same way
                    // as supports so both lists can be matched on x.
                    xh = Math.Max(0.0, Math.Min(Ltot, xh));

                    BeamRenderer.SketchSupport exist = null;
                    for (int k = 0; k < sketchSupports.Count; k++)
                    {
                        if (Math.Abs(sketchSupports[k].X - xh) <= 1e-6) { exist = sketchSupports[k]; break; }
                    }

                    if (exist != null)
                    {
                        exist.HasHinge = true;
                        // In envelope mode the hinge carries three shears (the right-side value
                        // plus min and max); otherwise a single shear from the element right of
                        // the hinge in the last result.
                        if (envOn)
                        {
                            double vRight; double vMin; double vMax;
                            if (TryGetEnvelopeShearAtX(exist.X, out vRight, out vMin, out vMax))
                            {
                                exist.HasHingeShear = true;
                                exist.HingeVkN = vRight;
                                exist.HasHingeShear2 = true;
                                exist.HingeVmin_kN = vMin;
                                exist.HingeVmax_kN = vMax;
                            }
                        }
                        else if (_lastResult != null)
                        {
                            double vh;
                            if (TryGetShearAtX_FromRightElement(_lastResult, exist.X, out vh))
                            {
                                exist.HingeVkN = vh;
                                exist.HasHingeShear = true;
                            }
                        }
                    }
                    else
                    {
                        // A bare hinge node: no support type, treated as interior, zero reaction
                        // and no shear until one of the lookups below succeeds.
                        BeamRenderer.SketchSupport hs = new BeamRenderer.SketchSupport
                        {
                            X = xh,
                            Type = SupportType.None,
                            IsInterior = true,
                            HasHinge = true,
                            RkN = 0.0,
                            HasHingeShear = false,
                            HingeVkN = 0.0,
                            HasHingeShear2 = false,
                            HingeVmin_kN = 0.0,
                            HingeVmax_kN = 0.0
                        };
                        if (envOn)
                        {
                            double vR; double vMn; double vMx;
                            if (TryGetEnvelopeShearAtX(xh, out vR, out vMn, out vMx))
                            {
                                hs.HasHingeShear = true;
                                hs.HingeVkN = vR;
                                hs.HasHingeShear2 = true;
                                hs.HingeVmin_kN = vMn;
                                hs.HingeVmax_kN = vMx;
                            }
                        }
                        else if (_lastResult != null)
                        {
                            double vh;
                            if (TryGetShearAtX_FromRightElement(_lastResult, xh, out vh))
                            {
                                hs.HingeVkN = vh;
                                hs.HasHingeShear = true;
                            }
                        }

                        sketchSupports.Add(hs);
                    }
                }
            }

            // Keep left-to-right ordering for rendering convenience
            sketchSupports.Sort((a, b) => a.X.CompareTo(b.X));

            // Assemble loads (manual + sum-loads modes)
            double pointSum; double distG1; double distG2;
            List<PointLoadInput> pointManual; List<DistLoadInput> distManual;
            // Gathers the loads that the analysis would use: manual point and distributed lists
            // plus the sum values pointSum, distG1 and distG2.
            AssembleEffectiveLoadsForAnalysis(out pointSum, out distG1, out distG2, out pointManual, out distManual);

            // Global x of the start of a beam (sum of the preceding spans).
            Func<int, double> beamStartX = (site) =>
            {
                double off = 0.0;
                for (int idx = 0; idx < site - 1 && idx < spans.Count; idx++) off += spans[idx];
                return off;
            };

            List<BeamRenderer.SketchPointLoad> rPointLoads = new List<BeamRenderer.SketchPointLoad>();
            if (pointManual != null)
            {
                for (int i = 0; i < pointManual.Count; i++)
                {
                    PointLoadInput pl = pointManual[i];
                    if (pl == null) continue;
                    // Loads on a beam number outside 1..span count are skipped rather than
                    // clamped.
                    if (pl.Beam < 1 || pl.Beam > spans.Count) continue;

                    double spanLen = spans[pl.Beam - 1];
                    // The local x is clamped into its own span before mapping, so a load beyond
                    // the span end sits at the span's end node.
                    double xl = Math.Max(0.0, Math.Min(spanLen, pl.X));
                    double xGlobal = beamStartX(pl.Beam) + xl;

                    rPointLoads.Add(new BeamRenderer.SketchPointLoad { X = Math.Max(0.0, Math.Min(Ltot, xGlobal)), PkN = pl.PkN, Type = EncodeTypeAndCase(pl.Type ?? "G", pl.CaseKey) });
                }
            }

            // A nonzero point sum is drawn as one G load at the right end of the beam, keyed to
            // the last span through the legacy key format.
            if (Math.Abs(pointSum) > 1e-9)
            {
                // total sum load (e.g. self-weight total) - treated as G
                // Keep this manual total-sum load as a G case so the case-aware notation stays valid.
                int lastSite = Math.Max(1, Math.Min(spans.Count, spans.Count));
                string caseKey = LoadCase.BuildLegacyKey("G", lastSite);
                // Positioned at the beam end.
                rPointLoads.Add(new BeamRenderer.SketchPointLoad { X = Ltot, PkN = pointSum, Type = EncodeTypeAndCase("G", caseKey) });
            }

            // Distributed loads: generate per-span segments from manual list (local->global mapping).
            List<BeamRenderer.SketchDistLoad> rDistLoadsSrc = new List<BeamRenderer.SketchDistLoad>();
            // Implicit sums (distG1/distG2) from joined spans keep their historical manual case key
            // so the enriched metadata is explicit and stable.
            if (spans.Count >= 1 && Math.Abs(distG1) > 1e-9)
            {
                double Ltot1 = spans[0];
                string caseKey = LoadCase.BuildLegacyKey("G", 1);
                rDistLoadsSrc.Add(new BeamRenderer.SketchDistLoad { X1 = 0.0, X2 = Ltot1, Q1_kNpm = distG1, Q2_kNpm = distG1, Type = EncodeTypeAndCase("G", caseKey) });
            }
            if (spans.Count >= 2 && Math.Abs(distG2) > 1e-9)
            {
                double x0 = spans[0];
                string caseKey = LoadCase.BuildLegacyKey("G", 2);
                rDistLoadsSrc.Add(new BeamRenderer.SketchDistLoad { X1 = x0, X2 = Ltot, Q1_kNpm = distG2, Q2_kNpm = distG2, Type = EncodeTypeAndCase("G", caseKey) });
            }

            if (distManual != null)
            {
                for (int i = 0; i < distManual.Count; i++)
                {
                    DistLoadInput dl = distManual[i];
                    if (dl == null) continue;
                    if (dl.Beam < 1 || dl.Beam > spans.Count) continue;

                    double spanLen = spans[dl.Beam - 1];
                    double xs = dl.XStart;
                    double xe = dl.XEnd;
                    double qs = dl.QStart;
                    double qe = dl.QEnd;

                    // A load entered right-to-left is flipped together with its intensities, so
                    // the shape of the load stays the same.
                    if (xe < xs)
                    {
                        double tx = xs; xs = xe; xe = tx;
                        double tq = qs; qs = qe; qe = tq;
                    }

                    // The load is clipped to [0, spanLen] and the end intensities are
                    // re-interpolated on the original line. Example: xs=-1, xe=3, qs=0, qe=8 on a
                    // 2 m span gives slope 2, clipped to x 0..2 with q 2..6; a zero-length input
                    // gets slope 0.
                    double xs0 = xs; double qs0 = qs; double dq = (xe - xs) > 1e-12 ? (qe - qs) / (xe - xs) : 0.0;
                    xs = Math.Max(0.0, xs);
                    xe = Math.Min(spanLen, xe);
                    // A load that lies wholly outside its span, or shrinks to under 1e-9 m after
                    // clipping, is dropped.
                    if (xe <= xs + 1e-9) continue;
                    qs = qs0 + dq * (xs - xs0); qe = qs0 + dq * (xe - xs0);

                    double x1 = beamStartX(dl.Beam) + xs;
                    double x2 = beamStartX(dl.Beam) + xe;

                    rDistLoadsSrc.Add(new BeamRenderer.SketchDistLoad
                    {
                        X1 = Math.Max(0.0, Math.Min(Ltot, x1)),
                        X2 = Math.Max(0.0, Math.Min(Ltot, x2)),
                        Q1_kNpm = qs,
                        Q2_kNpm = qe,
                        Type = EncodeTypeAndCase(dl.Type ?? "G", dl.CaseKey)
                    });
                }
            }

            // Sum-load mode stacks loads by type; otherwise each load is drawn individually in a
            // pile.
            bool drawSumLoads = (ShowSumLoadsCheck != null && ShowSumLoadsCheck.IsChecked == true);

            List<BeamRenderer.SketchDistLoad> rDistLoads;
            if (drawSumLoads)
            {
                _renderer.DrawLoadsPiled = false;

                // Stack loads by base type (case tag stripped) and combine them for stacking.
                var stackSrc = new List<BeamRenderer.SketchDistLoad>(rDistLoadsSrc.Count);
                for (int i = 0; i < rDistLoadsSrc.Count; i++)
                {
                    var d = rDistLoadsSrc[i];
                    stackSrc.Add(new BeamRenderer.SketchDistLoad { X1 = d.X1, X2 = d.X2, Q1_kNpm = d.Q1_kNpm, Q2_kNpm = d.Q2_kNpm, Type = BaseTypeKeyLocal(d.Type) });
                }

                rDistLoads = CombineForStacking(Ltot, stackSrc);
            }
            else
            {
                _renderer.DrawLoadsPiled = true;
                rDistLoads = rDistLoadsSrc;
            }

            // Parsed here as in the hover handler, with 1.0 for unparsable text; non-positive
            // global and load slider values also fall back to 1.0.
            double defScale = ParseDoubleOrDefault(DefScaleTextBox.Text, 1.0);
            double shearScale = ParseDoubleOrDefault(ShearScaleTextBox.Text, 1.0);
            double momentScale = ParseDoubleOrDefault(MomentScaleTextBox.Text, 1.0);
            double globalScaleUI = (GlobalScaleSlider != null) ? GlobalScaleSlider.Value : 1.0;
            if (globalScaleUI <= 0.0) globalScaleUI = 1.0;
            double loadScaleUI = (LoadScaleSlider != null) ? LoadScaleSlider.Value : 1.0;
            if (loadScaleUI <= 0.0) loadScaleUI = 1.0;
            double rScaleUI = (ReactionScaleSlider != null) ? ReactionScaleSlider.Value : 1.0;

            // Beam sketch annotations: section profiles and member lengths
            List<BeamRenderer.SketchSpanAnnotation> rSpanAnnotations = BuildSketchSpanAnnotations();
            if (rSpanAnnotations != null)
            {
                bool wantLabels = ShouldShowBeamSectionLabels();
                for (int i = 0; i < rSpanAnnotations.Count; i++)
                {
                    if (rSpanAnnotations[i] == null) continue;
                    rSpanAnnotations[i].LengthText = null;
                    if (!wantLabels)
                    {
                        rSpanAnnotations[i].ProfileText = null;
                    }
                }
            }
            PositionFixedTopInfoBelowDisplay();
            _renderer.DrawSketchOnly(
                Ltot,
                sketchSupports,
                rPointLoads,
                rDistLoads,
                rSpanAnnotations,
                globalScaleUI,
                loadScaleUI,
                rScaleUI,
                true);

            // Overlays need a result and one of: auto-update on, a forced/full redraw, or results
            // marked current for manual display. Otherwise the overlays and design band are
            // cleared.
            bool showAnalysisOverlays = ((AutoUpdateCheckBox != null && AutoUpdateCheckBox.IsChecked == true) || forceOverlays || _analysisResultsCurrentForManualDisplay) && _lastResult != null;
            if (showAnalysisOverlays)
            {
                var designSpans = BuildDesignRatioSpans();
                // The band is turned on only when at least one span entry exists.
                _renderer.SetDesignRatioBand(designSpans != null && designSpans.Count > 0, designSpans);
                _renderer.DrawAnalysisOverlays(
                    _lastResult,
                    defScale,
                    shearScale,
                    momentScale,
                    globalScaleUI);
            }
            else
            {
                _renderer.SetDesignRatioBand(false, null);
                _renderer.ClearAnalysisOverlays();
            }

            // The panel is re-clamped last because drawing may change the overlay layout.
            KeepSketchOverlayPanelInBounds();
            // После полного рендера HUD-метки и числа не должны масштабироваться
            // вместе с диаграммами — фиксируем им постоянную экранную толщину/размер.
            UpdateNonScalingStrokeThickness();
            UpdateNonScalingTextCrisp();
        }

        // =========================================================
        // Design ratio band builders
        // =========================================================


        private List<BeamRenderer.DesignRatioSpan> BuildDesignRatioSpans()
        {
            List<BeamRenderer.DesignRatioSpan> result = new List<BeamRenderer.DesignRatioSpan>();
            List<double> spans = GetSpanLengths();
            if (spans == null || spans.Count == 0) return result;

            double x = 0.0;
            for (int spanNo = 1; spanNo <= spans.Count; spanNo++)
            {
                double L = spans[spanNo - 1];
                DesignUlsSpanRow uls = GetPreviewUlsRowForSpan(spanNo);
                // Picks the span's SLS row with the smallest L/Δ, that is the largest deflection;
                // rows with L/Δ at or below 1e-9 sort as 0 and come first.
                SpanSlsCheck sls = DesignSpanChecks?
                    .Where(r => r != null && r.SpanIndex == spanNo)
                    .OrderBy(r => r.L_over_Delta > 1e-9 ? r.L_over_Delta : 0.0)
                    .FirstOrDefault();
                double? etaUls = null;
                string ulsMode = "";
                string ulsCombo = null;
                if (uls != null)
                {
                    etaUls = uls.EtaMax;
                    ulsCombo = uls.CombinationName;
                    double etaM = uls.EtaM;
                    double etaV = uls.EtaV;
                    double etaLT = (uls.EtaLT.HasValue && !double.IsNaN(uls.EtaLT.Value) && !double.IsInfinity(uls.EtaLT.Value))
                        ? uls.EtaLT.Value
                        : double.NegativeInfinity;
                    // Chooses the governing ULS effect with a 1e-6 tolerance. etaM 0.8, etaV 0.9,
                    // no LT gives "V"; etaM 0.8, etaV 0.7, etaLT 0.85 gives "LT"; near-ties go to
                    // "M". A missing or non-finite LT value is -Infinity and never wins.
                    if (etaV > etaM + 1e-6 && etaV > etaLT + 1e-6) ulsMode = "V";
                    else if (etaLT > etaM + 1e-6 && etaLT >= etaV - 1e-6) ulsMode = "LT";
                    else ulsMode = "M";
                }
                double? etaSls = null;
                string slsCombo = null;
                if (sls != null)
                {
                    slsCombo = sls.Combination;
                    // SLS ratio is limit over actual, e.g. limit 250 with L/Δ 200 gives 1.25; an
                    // L/Δ near zero gives +Infinity.
                    etaSls = sls.L_over_Delta > 1e-9 ? sls.Limit / sls.L_over_Delta : double.PositiveInfinity;
                }
                result.Add(new BeamRenderer.DesignRatioSpan
                {
                    X1_m = x,
                    X2_m = x + L,
                    EtaUls = etaUls,
                    EtaSls = etaSls,
                    EtaDesign = Math.Max(etaUls.GetValueOrDefault(), etaSls.GetValueOrDefault()),
                    UlsMode = ulsMode,
                    UlsCombination = ulsCombo,
                    SlsCombination = slsCombo
                });
                // The position advances for every span, so the band stays aligned with the spans
                // even when a span has no checks.
                x += L;
            }
            return result;
        }

        // =========================================================
        // Beam sketch annotations (section profile + member length)
        // =========================================================
        private List<BeamRenderer.SketchSpanAnnotation> BuildSketchSpanAnnotations()
        {
            List<BeamRenderer.SketchSpanAnnotation> result = new List<BeamRenderer.SketchSpanAnnotation>();
            if (SpanProfiles == null || SpanProfiles.Count == 0) return result;

            List<SpanProfileRow> rows = SpanProfiles
                .Where(r => r != null)
                .OrderBy(r => r.SpanNo)
                .ToList();

            if (SteelProfiles != null && SteelProfiles.Count > 0)
            {
                // Resolving labels changes the rows themselves, so ProfileLabel is ready when it
                // is read below.
                for (int i = 0; i < rows.Count; i++) rows[i].ResolveProfileLabel(SteelProfiles);
            }

            double x = 0.0;
            bool wantLabels = ShouldShowBeamSectionLabels();
            bool showUnits = ShouldShowSectionLabelUnits();
            for (int i = 0; i < rows.Count; i++)
            {
                SpanProfileRow r = rows[i];
                double len = r.Length_m;
                // Rows with zero or negative length are skipped without moving x: lengths 4, 0, 6
                // give the ranges [0,4] and [4,10].
                if (len <= 0.0) continue;

                double x1 = x;
                double x2 = x + len;

                // Invariant culture with up to three decimals: 4.5 shows as "L=4.5m" with units
                // on, and 3.12345 as "L=3.123".
                string lenText = "L=" + len.ToString("0.###", CultureInfo.InvariantCulture) + (showUnits ? "m" : "");
                string prof = (r.ProfileLabel ?? string.Empty).Trim();

                result.Add(new BeamRenderer.SketchSpanAnnotation
                {
                    X1 = x1,
                    X2 = x2,
                    LengthText = lenText,
                    ProfileText = (wantLabels && !string.IsNullOrWhiteSpace(prof)) ? prof : null
                });

                x = x2;
            }

            return result;
        }

    }
}
