/*
 * Shows a welded-section weld check inside a WPF user control. It pulls the design yield strength,
 * active beam profile, profile list, inherited material and analysis shear stations from the host
 * MainWindow into a JointsTabVM. It redraws a cross-section sketch with weld markers and a
 * utilization-along-beam plot whenever relevant view-model properties or canvas sizes change.
 * View-model changes are copied into the first case of JointDesignRuntimeStore, and that case is
 * imported back on Loaded. The static BuildJointReportDataForHost rebuilds a separate view model
 * from the stored case and the host, recalculates, and turns the envelope result into report rows,
 * optionally rendering both canvases offscreen as bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Reflection;
using FemBeam.BeamGeometry;
using FemBeam.Design;
using FemBeam.Reporting;

namespace FemBeam.Views
{
    public partial class JointsTab : UserControl
    {
        /// <summary>
        /// View model that is also the DataContext; it is created once in the constructor and feeds
        /// both canvases, the runtime store and the host refresh.
        /// </summary>
        private readonly JointsTabVM _vm;
        /// <summary>
        /// True only while ApplyHostMaterialToVm runs, so a SelectedProfile change raised during
        /// that call cannot start another material refresh and recurse.
        /// </summary>
        private bool _refreshingHostMaterial = false;
        /// <summary>
        /// Gates capture to and restore from the runtime store; InitializeStateAndReporting sets it
        /// before the PropertyChanged subscription exists.
        /// </summary>
        private bool _jointStateInitialized = false;
        /// <summary>
        /// True while stored state is being imported, and for the whole offscreen render tab, so
        /// CaptureStateToRuntimeStore does not write half-applied or report-only state back into
        /// the store.
        /// </summary>
        private bool _applyingJointState = false;

        public JointsTab()
        {
            InitializeComponent();

            _vm = new JointsTabVM();
            DataContext = _vm;

            InitializeStateAndReporting();

            Loaded += JointsTab_Loaded;
            IsVisibleChanged += JointsTab_IsVisibleChanged;
            // Subscribed after DataContext and initialization are set, so nothing done above
            // triggers a capture or redraw through this handler.
            _vm.PropertyChanged += Vm_PropertyChanged;

            // Both canvases redraw on resize because the drawing scales to their ActualWidth and
            // ActualHeight.
            if (SectionCanvas != null)
                SectionCanvas.SizeChanged += VisualCanvas_SizeChanged;
            if (BeamCanvas != null)
                BeamCanvas.SizeChanged += VisualCanvas_SizeChanged;
        }

        /// <summary>
        /// Stored state is imported first, then the host refresh runs, so every value
        /// RefreshFromHostWindow sets (design fy, profile, profiles, material, stations) is applied
        /// after the imported state.
        /// </summary>
        private void JointsTab_Loaded(object sender, RoutedEventArgs e)
        {
            RestoreStateFromRuntimeStore();
            RefreshFromHostWindow(refreshAnalysisIfPossible: true, showAnalysisError: false);
            RedrawVisuals();
        }

        /// <summary>
        /// Refreshes only when the loaded control becomes visible; hiding does nothing, and
        /// analysis errors are kept quiet in favour of the generic hint.
        /// </summary>
        private void JointsTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsLoaded || !IsVisible)
                return;

            RefreshFromHostWindow(refreshAnalysisIfPossible: true, showAnalysisError: false);
        }

        /// <summary>
        /// Every property change is offered to the runtime store first. A SelectedProfile change
        /// re-derives the inherited material unless a material refresh is already in progress.
        /// Redraw happens for a null or empty name (all properties changed) or for the four
        /// properties the canvases read.
        /// </summary>
        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            CaptureStateToRuntimeStore();

            if (e != null && e.PropertyName == "SelectedProfile" && !_refreshingHostMaterial)
                RefreshInheritedMaterialFromHost();

            if (e == null || string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "LastEnvelopeResult" || e.PropertyName == "SelectedProfile" || e.PropertyName == "StationResultRows" || e.PropertyName == "ResultRows")
                RedrawVisuals();
        }

        private void VisualCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RedrawVisuals();
        }

        /// <summary>
        /// Reloads profile, fy and material data only; the analysis stations already in the view
        /// model stay untouched.
        /// </summary>
        private void RefreshProfiles_Click(object sender, RoutedEventArgs e)
        {
            RefreshFromHostWindow(refreshAnalysisIfPossible: false, showAnalysisError: false);
        }

        /// <summary>
        /// Same as the load-time refresh, but when stations cannot be read the extractor's own
        /// message is shown instead of the generic hint.
        /// </summary>
        private void RefreshAnalysisShear_Click(object sender, RoutedEventArgs e)
        {
            RefreshFromHostWindow(refreshAnalysisIfPossible: true, showAnalysisError: true);
        }

        private void UseMaterialPreset_Click(object sender, RoutedEventArgs e)
        {
            _vm.ApplyMaterialPresetFromDesignFy();
        }

        private void Calculate_Click(object sender, RoutedEventArgs e)
        {
            _vm.Recalculate();
        }

        private void ApplyRequiredThroat_Click(object sender, RoutedEventArgs e)
        {
            _vm.ApplyRequiredThroatToProvided();
        }

        private void AddManualStation_Click(object sender, RoutedEventArgs e)
        {
            _vm.AddManualStation();
        }

        private void RemoveManualStation_Click(object sender, RoutedEventArgs e)
        {
            _vm.RemoveSelectedManualStation();
        }

        private void ClearManualStations_Click(object sender, RoutedEventArgs e)
        {
            _vm.ClearManualStations();
        }

        /// <summary>
        /// Pushes host data into the view model in a fixed order: fy, beam profile with its source
        /// text, profile list, inherited material, then analysis stations if requested. Any
        /// exception becomes a view-model error message rather than escaping the event handler.
        /// Analysis outcome has three cases: stations found, failure reported with the extractor's
        /// text when showAnalysisError is set, or failure reported with a fixed hint.
        /// </summary>
        private void RefreshFromHostWindow(bool refreshAnalysisIfPossible, bool showAnalysisError)
        {
            try
            {
                MainWindow mw = Window.GetWindow(this) as MainWindow;
                // Window.GetWindow returns the containing window; if it is not a MainWindow
                // nothing can be read, so an error is set and the refresh stops.
                if (mw == null)
                {
                    _vm.SetError("Could not find MainWindow. Open the Joints tab from the main application window.");
                    return;
                }

                _vm.SetDesignFy(mw.DesignFy_MPa);

                string profileSource;
                SteelProfile p = JointsHostProfileExtractor.TryGetActiveBeamProfile(mw, out profileSource);
                _vm.SetBeamProfile(p, profileSource);
                _vm.SetProfiles(mw.SteelProfiles);

                RefreshInheritedMaterialFromHost(mw);

                if (refreshAnalysisIfPossible)
                {
                    List<JointsShearStation> analysis;
                    string stationSource;
                    if (JointsAnalysisShearExtractor.TryGetShearStations(mw, out analysis, out stationSource))
                        _vm.SetAnalysisStations(analysis, "Loaded from analysis");
                    else if (showAnalysisError)
                        _vm.SetAnalysisUnavailable(stationSource);
                    else
                        _vm.SetAnalysisUnavailable("No analysis shear stations loaded yet. Use manual input or connect IJointsShearProvider on MainWindow.");
                }
            }
            catch (Exception ex)
            {
                _vm.SetError("Could not refresh from host window: " + ex.Message);
            }
        }

        /// <summary>
        /// Overload used from the PropertyChanged handler; it silently does nothing when the
        /// control is not hosted in a MainWindow.
        /// </summary>
        private void RefreshInheritedMaterialFromHost()
        {
            MainWindow mw = Window.GetWindow(this) as MainWindow;
            if (mw == null)
                return;

            RefreshInheritedMaterialFromHost(mw);
        }

        /// <summary>
        /// Applies host material for the active span, with the flag preventing re-entry through
        /// SelectedProfile changes.
        /// </summary>
        private void RefreshInheritedMaterialFromHost(MainWindow mw)
        {
            if (mw == null || _refreshingHostMaterial)
                return;

            try
            {
                _refreshingHostMaterial = true;
                // A missing or non-positive active span falls back to span 1; for example
                // ActiveSpanNo 3 gives 3, while null or 0 gives 1.
                int spanNo = mw.ActiveSpanNo.HasValue && mw.ActiveSpanNo.Value > 0 ? mw.ActiveSpanNo.Value : 1;
                ApplyHostMaterialToVm(mw, _vm, spanNo);
            }
            finally
            {
                // Cleared in finally so a throwing material lookup does not leave material
                // refreshes permanently blocked.
                _refreshingHostMaterial = false;
            }
        }

        private void RedrawVisuals()
        {
            DrawSectionSketch();
            DrawBeamDiagram();
        }

        /// <summary>
        /// Clears the canvas and shows a grey hint when no profile is selected or a red message
        /// when the geometry cannot be built. Otherwise it scales the section uniformly to fit
        /// inside a 16 px margin, draws the plates, the four weld markers, optional shelf load
        /// arrows and a caption.
        /// </summary>
        private void DrawSectionSketch()
        {
            if (SectionCanvas == null)
                return;

            SectionCanvas.Children.Clear();

            SteelProfile p = _vm.SelectedProfile;
            if (p == null)
            {
                AddCanvasText(SectionCanvas, "Select a supported welded profile", 8, 30, Brushes.Gray, 12, FontWeights.Normal);
                return;
            }

            List<JointSketchRect> rects;
            double width;
            double height;
            double leftWebX;
            double rightWebX;
            double webBottomZ;
            double webTopZ;
            string error;
            if (!TryBuildWeldedSectionSketch(p, out rects, out width, out height, out leftWebX, out rightWebX, out webBottomZ, out webTopZ, out error))
            {
                AddCanvasText(SectionCanvas, error, 8, 30, Brushes.DarkRed, 12, FontWeights.Normal);
                return;
            }

            // Canvas size is floored at 80 px so the sketch still has positive room before the
            // control is laid out (ActualWidth 0).
            double canvasW = Math.Max(80, SectionCanvas.ActualWidth);
            double canvasH = Math.Max(80, SectionCanvas.ActualHeight);
            double margin = 16;
            // Uniform scale keeps proportions. For example, a 330 x 150 canvas with a section 500
            // wide and 420 high gives min(298/500, 118/420) = min(0.596, 0.281) = 0.281, so height
            // governs.
            double scale = Math.Min((canvasW - 2 * margin) / width, (canvasH - 2 * margin) / height);
            // Fallback keeps coordinates finite if the scale comes out non-positive or non-finite.
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) scale = 1;

            Func<double, double> sx = x => margin + x * scale;
            // Section z grows upward but canvas y grows downward, so z = 0 maps to margin + height
            // * scale and z = height maps to the top margin.
            Func<double, double> sy = z => margin + (height - z) * scale;

            Brush fill = new SolidColorBrush(Color.FromRgb(233, 238, 244));
            Brush stroke = new SolidColorBrush(Color.FromRgb(70, 80, 90));
            for (int i = 0; i < rects.Count; i++)
            {
                JointSketchRect r = rects[i];
                Rectangle rect = new Rectangle();
                rect.Width = Math.Max(1, r.Width * scale);
                rect.Height = Math.Max(1, r.Height * scale);
                rect.Fill = fill;
                rect.Stroke = stroke;
                rect.StrokeThickness = 1.0;
                Canvas.SetLeft(rect, sx(r.X));
                // Canvas top is the plate's upper edge, z + Height, flipped through sy.
                Canvas.SetTop(rect, sy(r.Z + r.Height));
                SectionCanvas.Children.Add(rect);
            }

            // Without an envelope result every marker gets utilization 0 and is drawn grey.
            HattWebFlangeWeldCheckResult gov = _vm.LastEnvelopeResult != null ? _vm.LastEnvelopeResult.GoverningResult : null;
            // Labels: T/B for top or bottom flange interface, L/R for left or right web, matching
            // GetLineUtil's two flags.
            DrawWeldMarker(SectionCanvas, sx(leftWebX), sy(webTopZ), GetLineUtil(gov, true, true), "TL");
            DrawWeldMarker(SectionCanvas, sx(rightWebX), sy(webTopZ), GetLineUtil(gov, true, false), "TR");
            DrawWeldMarker(SectionCanvas, sx(leftWebX), sy(webBottomZ), GetLineUtil(gov, false, true), "BL");
            DrawWeldMarker(SectionCanvas, sx(rightWebX), sy(webBottomZ), GetLineUtil(gov, false, false), "BR");

            // Arrows are drawn only when shelf effects apply and the shelf load model is chosen,
            // one per side with a nonzero load and a positive outstand. Missing C1, C2, Bt or Tbf
            // read as 0, which suppresses the matching arrow. The left arrow sits at mid c1, the
            // right at c1 + bt + c2/2, running from 0.6 * height above the bottom flange down to
            // its top face.
            if (_vm.ShelfEffectsApplicable && _vm.UseBottomShelfLoadModel)
            {
                double c1 = p.C1_mm.HasValue ? p.C1_mm.Value : 0;
                double c2 = p.C2_mm.HasValue ? p.C2_mm.Value : 0;
                double bt = p.Bt_mm.HasValue ? p.Bt_mm.Value : 0;
                double tbf = p.Tbf_mm.HasValue ? p.Tbf_mm.Value : 0;
                if (Math.Abs(_vm.BottomShelfLoadLeft_kNPerM) > 1e-12 && c1 > 1e-9)
                    DrawShelfLoadArrow(SectionCanvas, sx(0.5 * c1), sy(tbf + 0.6 * height), sy(tbf), "P1=" + F(_vm.BottomShelfLoadLeft_kNPerM));
                if (Math.Abs(_vm.BottomShelfLoadRight_kNPerM) > 1e-12 && c2 > 1e-9)
                    DrawShelfLoadArrow(SectionCanvas, sx(c1 + bt + 0.5 * c2), sy(tbf + 0.6 * height), sy(tbf), "P2=" + F(_vm.BottomShelfLoadRight_kNPerM));
            }

            // Caption sits 18 px above the canvas bottom and combines the topology label with the
            // view model's weld caption.
            AddCanvasText(SectionCanvas, FemBeam.Design.WeldBetweenPlatesDesign.GetWeldedSectionTopologyLabel(p) + "; " + _vm.SectionWeldCaption, 8, canvasH - 18, Brushes.DimGray, 11, FontWeights.Normal);
        }

        /// <summary>
        /// Builds plate rectangles in section coordinates (x from the left edge, z up from the
        /// underside) plus weld marker positions. HSQ/HATT sections use their own parameter set,
        /// and others are handled by Opp_Type I, BOX or HK. On any failure it returns false with an
        /// error text, an empty plate list and zero outputs.
        /// </summary>
        private static bool TryBuildWeldedSectionSketch(SteelProfile p, out List<JointSketchRect> plates, out double sectionWidth, out double sectionHeight, out double leftWeldX, out double rightWeldX, out double bottomWeldZ, out double topWeldZ, out string error)
        {
            plates = new List<JointSketchRect>();
            sectionWidth = 0;
            sectionHeight = 0;
            leftWeldX = 0;
            rightWeldX = 0;
            bottomWeldZ = 0;
            topWeldZ = 0;
            error = null;

            // HSQ/HATT is recognised from the topology label, compared case-insensitively.
            if (string.Equals(FemBeam.Design.WeldBetweenPlatesDesign.GetWeldedSectionTopologyLabel(p), "HSQ/HATT", StringComparison.OrdinalIgnoreCase))
            {
                if (!p.Bt_mm.HasValue || !p.Ttf_mm.HasValue || !p.Tbf_mm.HasValue || !p.H_mm.HasValue || !p.D_mm.HasValue || !p.Ts1_mm.HasValue || !p.Ts2_mm.HasValue || !p.C1_mm.HasValue || !p.C2_mm.HasValue)
                {
                    error = "Missing HSQ/HATT geometry";
                    return false;
                }
                double bt = p.Bt_mm.Value;
                double ttf = p.Ttf_mm.Value;
                double tbf = p.Tbf_mm.Value;
                double h = p.H_mm.Value;
                double d = p.D_mm.Value;
                double ts1 = p.Ts1_mm.Value;
                double ts2 = p.Ts2_mm.Value;
                double c1 = p.C1_mm.Value;
                double c2 = p.C2_mm.Value;
                // Worked case: bt 300, c1 = c2 = 100, ts1 = ts2 = 10, tbf 20, h 400, d 30 give
                // width 500, webClear 280, height 420 and hattWebH 370, all positive so the sketch
                // is built.
                double width = bt + c1 + c2;
                double webClear = bt - ts1 - ts2;
                double height = tbf + h;
                double hattWebH = height - d - tbf;
                if (width <= 0 || webClear <= 0 || height <= 0 || hattWebH <= 0)
                {
                    error = "Invalid HSQ/HATT geometry";
                    return false;
                }
                // Bottom plate spans the full width including both outstands c1 and c2; webs stand
                // on it at x = c1 and x = c1 + bt - ts2, each hattWebH tall.
                plates.Add(new JointSketchRect { X = 0, Z = 0, Width = width, Height = tbf });
                plates.Add(new JointSketchRect { X = c1, Z = tbf, Width = ts1, Height = hattWebH });
                plates.Add(new JointSketchRect { X = c1 + bt - ts2, Z = tbf, Width = ts2, Height = hattWebH });
                // Top plate fills the clear gap between the inner faces of the webs and sits ttf
                // below the overall height.
                plates.Add(new JointSketchRect { X = c1 + ts1, Z = height - ttf, Width = webClear, Height = ttf });
                sectionWidth = width;
                sectionHeight = height;
                // HSQ/HATT weld markers use web centrelines; top welds sit at the underside of the
                // top plate and bottom welds at the top of the bottom plate.
                leftWeldX = c1 + 0.5 * ts1;
                rightWeldX = c1 + bt - 0.5 * ts2;
                bottomWeldZ = tbf;
                topWeldZ = height - ttf;
                return true;
            }

            // Null type becomes empty and falls through to the unsupported-topology error;
            // upper-casing makes "box" and "BOX" equivalent.
            string typ = (p.Opp_Type ?? "").Trim().ToUpperInvariant();
            if (!p.Opp_H_mm.HasValue || !p.Opp_B_mm.HasValue)
            {
                error = "Missing welded-section geometry";
                return false;
            }

            double H = p.Opp_H_mm.Value;
            double B = p.Opp_B_mm.Value;
            double flange;
            double web;
            bool box;
            // Welded I: separate flange (Tf) and web (Tw) thicknesses, one central web.
            if (typ == "I")
            {
                if (!p.Opp_Tf_mm.HasValue || !p.Opp_Tw_mm.HasValue)
                {
                    error = "Missing welded I geometry";
                    return false;
                }
                flange = p.Opp_Tf_mm.Value;
                web = p.Opp_Tw_mm.Value;
                box = false;
            }
            else if (typ == "BOX")
            {
                // Welded BOX: the single thickness T is used for both flanges and webs.
                if (!p.Opp_T_mm.HasValue)
                {
                    error = "Missing welded BOX geometry";
                    return false;
                }
                flange = p.Opp_T_mm.Value;
                web = p.Opp_T_mm.Value;
                box = true;
            }
            else if (typ == "HK")
            {
                // HK: T for the flanges and Tw for the webs, with webs inset by Opp_C.
                if (!p.Opp_T_mm.HasValue || !p.Opp_Tw_mm.HasValue)
                {
                    error = "Missing welded HK geometry";
                    return false;
                }
                flange = p.Opp_T_mm.Value;
                web = p.Opp_Tw_mm.Value;
                box = true;
            }
            else
            {
                error = "Unsupported welded-section topology";
                return false;
            }

            // Clear web height between flanges; for example H 500 and flange 20 give 460, while
            // flanges adding up to H or more make it non-positive and rejected.
            double webH = H - 2 * flange;
            if (H <= 0 || B <= 0 || flange <= 0 || web <= 0 || webH <= 0)
            {
                error = "Invalid welded-section geometry";
                return false;
            }

            plates.Add(new JointSketchRect { X = 0, Z = 0, Width = B, Height = flange });
            plates.Add(new JointSketchRect { X = 0, Z = H - flange, Width = B, Height = flange });
            if (!box)
            {
                double x = 0.5 * (B - web);
                plates.Add(new JointSketchRect { X = x, Z = flange, Width = web, Height = webH });
                leftWeldX = x;
                rightWeldX = x + web;
            }
            else
            {
                // Negative Opp_C is clamped to 0 and a missing value reads as 0, so HK webs then
                // sit flush with the flange edges.
                double cc = p.Opp_C_mm.HasValue ? Math.Max(0, p.Opp_C_mm.Value) : 0;
                double leftWebX = cc;
                double rightWebX = B - cc - web;
                // BOX always puts its webs flush with the flange edges, whatever Opp_C holds; typ
                // is already upper case, so this only matches "BOX".
                if (string.Equals(typ, "BOX", StringComparison.OrdinalIgnoreCase)) { leftWebX = 0; rightWebX = B - web; }
                plates.Add(new JointSketchRect { X = leftWebX, Z = flange, Width = web, Height = webH });
                plates.Add(new JointSketchRect { X = rightWebX, Z = flange, Width = web, Height = webH });
                leftWeldX = leftWebX + 0.5 * web;
                rightWeldX = rightWebX + 0.5 * web;
            }

            sectionWidth = B;
            sectionHeight = H;
            // For I, BOX and HK the bottom welds sit on top of the bottom flange and the top welds
            // under the top flange.
            bottomWeldZ = flange;
            topWeldZ = H - flange;
            return true;
        }

        /// <summary>
        /// Plots top and bottom weld utilization against station x, with an η = 1 reference line
        /// and a vertical marker at the governing station. It shows a grey hint when there is no
        /// envelope or no stations.
        /// </summary>
        private void DrawBeamDiagram()
        {
            if (BeamCanvas == null)
                return;

            BeamCanvas.Children.Clear();

            HattWebFlangeWeldEnvelopeResult env = _vm.LastEnvelopeResult;
            if (env == null || env.Stations.Count == 0)
            {
                AddCanvasText(BeamCanvas, "No station results", 8, 30, Brushes.Gray, 12, FontWeights.Normal);
                return;
            }

            // Minimum sizes keep the plot area at least 20 px in each direction before layout has
            // given the canvas a real size.
            double w = Math.Max(120, BeamCanvas.ActualWidth);
            double h = Math.Max(90, BeamCanvas.ActualHeight);
            double left = 36;
            double right = 12;
            double top = 12;
            double bottom = 26;
            double pw = Math.Max(20, w - left - right);
            double ph = Math.Max(20, h - top - bottom);

            // Sorting a copy orders the polylines left to right without reordering env.Stations
            // itself.
            List<HattWebFlangeWeldStationSummary> stations = new List<HattWebFlangeWeldStationSummary>(env.Stations);
            stations.Sort(delegate(HattWebFlangeWeldStationSummary a, HattWebFlangeWeldStationSummary b) { return a.X_m.CompareTo(b.X_m); });

            double minX = stations[0].X_m;
            double maxX = stations[stations.Count - 1].X_m;
            // A single station, or all at the same x, would divide by zero in sx; widening by 0.5
            // m each side centres it, e.g. x = 2.0 plots across 1.5 to 2.5.
            if (Math.Abs(maxX - minX) < 1e-9)
            {
                minX -= 0.5;
                maxX += 0.5;
            }

            // The axis top is at least 1.0 and gets 10 % headroom: a peak of 1.4 gives 1.54, while
            // all values below 1 give 1.1, keeping the η = 1 line always inside the plot.
            double maxEta = 1.0;
            for (int i = 0; i < stations.Count; i++)
            {
                maxEta = Math.Max(maxEta, stations[i].TopUtilization);
                maxEta = Math.Max(maxEta, stations[i].BottomUtilization);
            }
            maxEta = Math.Max(1.0, maxEta) * 1.10;

            Func<double, double> sx = x => left + (x - minX) / (maxX - minX) * pw;
            // Flipped so higher utilization plots higher; η = 0 lands on the x-axis at top + ph.
            Func<double, double> sy = eta => top + (maxEta - eta) / maxEta * ph;

            AddLine(BeamCanvas, left, top + ph, left + pw, top + ph, Brushes.DimGray, 1.0);
            AddLine(BeamCanvas, left, top, left, top + ph, Brushes.DimGray, 1.0);
            AddLine(BeamCanvas, left, sy(1.0), left + pw, sy(1.0), Brushes.DarkRed, 1.0);
            AddCanvasText(BeamCanvas, "η=1", 2, sy(1.0) - 8, Brushes.DarkRed, 10, FontWeights.Normal);

            Polyline topLine = new Polyline();
            topLine.Stroke = Brushes.SteelBlue;
            topLine.StrokeThickness = 2.0;
            Polyline bottomLine = new Polyline();
            bottomLine.Stroke = Brushes.SeaGreen;
            bottomLine.StrokeThickness = 2.0;
            for (int i = 0; i < stations.Count; i++)
            {
                double x = sx(stations[i].X_m);
                topLine.Points.Add(new Point(x, sy(stations[i].TopUtilization)));
                bottomLine.Points.Add(new Point(x, sy(stations[i].BottomUtilization)));
            }
            BeamCanvas.Children.Add(topLine);
            BeamCanvas.Children.Add(bottomLine);

            // Points are added after the polylines so they are drawn on top of them.
            for (int i = 0; i < stations.Count; i++)
            {
                double x = sx(stations[i].X_m);
                DrawSmallPoint(BeamCanvas, x, sy(stations[i].TopUtilization), Brushes.SteelBlue);
                DrawSmallPoint(BeamCanvas, x, sy(stations[i].BottomUtilization), Brushes.SeaGreen);
            }

            if (env.GoverningStation != null)
            {
                double gx = sx(env.GoverningStation.X_m);
                AddLine(BeamCanvas, gx, top, gx, top + ph, Brushes.OrangeRed, 1.5);
            }

            AddCanvasText(BeamCanvas, "top", left + 6, top + 4, Brushes.SteelBlue, 11, FontWeights.SemiBold);
            AddCanvasText(BeamCanvas, "bottom", left + 42, top + 4, Brushes.SeaGreen, 11, FontWeights.SemiBold);
            AddCanvasText(BeamCanvas, "x [m]", left + pw - 30, top + ph + 8, Brushes.DimGray, 10, FontWeights.Normal);
        }

        /// <summary>
        /// Returns the utilization of the first line matching the flange and web flags. It returns
        /// 0 (grey marker) when there is no result, no line list or no match.
        /// </summary>
        private static double GetLineUtil(HattWebFlangeWeldCheckResult result, bool top, bool left)
        {
            if (result == null || result.Lines == null)
                return 0;

            for (int i = 0; i < result.Lines.Count; i++)
            {
                HattWebFlangeWeldLineResult line = result.Lines[i];
                if (line.IsTopFlange == top && line.IsLeftWeb == left)
                    return line.Utilization;
            }
            return 0;
        }

        /// <summary>
        /// Draws a 12 px circle centred on the weld point with its label just to the right, both
        /// coloured by utilization.
        /// </summary>
        private static void DrawWeldMarker(Canvas canvas, double x, double y, double util, string label)
        {
            Brush b = BrushForUtilization(util);
            Ellipse e = new Ellipse();
            e.Width = 12;
            e.Height = 12;
            e.Fill = b;
            e.Stroke = Brushes.Black;
            e.StrokeThickness = 0.7;
            Canvas.SetLeft(e, x - 6);
            Canvas.SetTop(e, y - 6);
            canvas.Children.Add(e);
            AddCanvasText(canvas, label, x + 7, y - 8, b, 10, FontWeights.SemiBold);
        }

        /// <summary>
        /// Thresholds: above 1.0 orange-red, above 0.80 dark orange, above 0 green. Zero, negative
        /// values and NaN (every comparison false) stay grey.
        /// </summary>
        private static Brush BrushForUtilization(double util)
        {
            if (util > 1.0) return Brushes.OrangeRed;
            if (util > 0.80) return Brushes.DarkOrange;
            if (util > 0.0) return Brushes.ForestGreen;
            return Brushes.Gray;
        }

        private static void AddLine(Canvas canvas, double x1, double y1, double x2, double y2, Brush stroke, double thickness)
        {
            Line l = new Line();
            l.X1 = x1;
            l.Y1 = y1;
            l.X2 = x2;
            l.Y2 = y2;
            l.Stroke = stroke;
            l.StrokeThickness = thickness;
            canvas.Children.Add(l);
        }

        private static void DrawSmallPoint(Canvas canvas, double x, double y, Brush fill)
        {
            Ellipse e = new Ellipse();
            e.Width = 5;
            e.Height = 5;
            e.Fill = fill;
            e.Stroke = Brushes.White;
            e.StrokeThickness = 0.6;
            Canvas.SetLeft(e, x - 2.5);
            Canvas.SetTop(e, y - 2.5);
            canvas.Children.Add(e);
        }

        /// <summary>
        /// A vertical line with a triangular head whose tip touches yBottom and whose base lies 8
        /// px higher; the label with its kN/m unit is placed above the line's start.
        /// </summary>
        private static void DrawShelfLoadArrow(Canvas canvas, double x, double yTop, double yBottom, string label)
        {
            Brush b = Brushes.Goldenrod;
            AddLine(canvas, x, yTop, x, yBottom, b, 2.0);
            Polygon arr = new Polygon();
            arr.Fill = b;
            arr.Points.Add(new Point(x - 5, yBottom - 8));
            arr.Points.Add(new Point(x + 5, yBottom - 8));
            arr.Points.Add(new Point(x, yBottom));
            canvas.Children.Add(arr);
            AddCanvasText(canvas, label + " kN/m", x + 4.0, yTop - 12, b, 10, FontWeights.SemiBold);
        }

        /// <summary>
        /// Null text shows as empty, so error strings passed straight through cannot break the
        /// TextBlock.
        /// </summary>
        private static void AddCanvasText(Canvas canvas, string text, double x, double y, Brush brush, double fontSize, FontWeight weight)
        {
            TextBlock tb = new TextBlock();
            tb.Text = text ?? "";
            tb.Foreground = brush;
            tb.FontSize = fontSize;
            tb.FontWeight = weight;
            Canvas.SetLeft(tb, x);
            Canvas.SetTop(tb, y);
            canvas.Children.Add(tb);
        }

        /// <summary>
        /// Non-finite values print as "-"; others use up to three decimals with invariant culture,
        /// e.g. 12.34567 becomes "12.346" and 5.0 becomes "5".
        /// </summary>
        private static string F(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "-";
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Its only effect is to enable capture and restore.
        /// </summary>
        private void InitializeStateAndReporting()
        {
            _jointStateInitialized = true;
        }

        /// <summary>
        /// Writes the view model's exported state into the first case of the runtime store's
        /// project. It creates the project, case list and case when missing, and overwrites the
        /// name and design type each time. It skips when not initialized or while state is being
        /// imported. Only case index 0 is ever used.
        /// </summary>
        private void CaptureStateToRuntimeStore()
        {
            if (!_jointStateInitialized || _applyingJointState || _vm == null)
                return;

            JointDesignProjectState project = JointDesignRuntimeStore.Capture();
            if (project == null)
                project = new JointDesignProjectState();
            if (project.Cases == null)
                project.Cases = new List<JointDesignCaseState>();

            JointDesignCaseState c = project.Cases.Count > 0 ? project.Cases[0] : null;
            if (c == null)
            {
                c = new JointDesignCaseState();
                project.Cases.Add(c);
            }

            c.Name = "Welded-section weld";
            c.DesignType = JointDesignType.WeldedSectionWeld;
            try
            {
                // The span number is stored only when the host reports a positive active span;
                // lookup failures are swallowed so the weld state is still saved.
                MainWindow mw = Window.GetWindow(this) as MainWindow;
                if (mw != null && mw.ActiveSpanNo.HasValue && mw.ActiveSpanNo.Value > 0)
                    c.SpanNo = mw.ActiveSpanNo.Value;
            }
            catch
            {
            }
            c.WeldedSection = _vm.ExportJointState();

            // The modified project is written back through Restore.
            JointDesignRuntimeStore.Restore(project);
        }

        /// <summary>
        /// Imports the first stored case's welded-section state when present. The flag makes the
        /// PropertyChanged events raised during import skip capturing, so a partly imported state
        /// never overwrites the stored one.
        /// </summary>
        private void RestoreStateFromRuntimeStore()
        {
            if (!_jointStateInitialized || _vm == null)
                return;

            JointDesignProjectState project = JointDesignRuntimeStore.Capture();
            if (project == null || project.Cases == null || project.Cases.Count == 0)
                return;

            JointDesignCaseState c = project.Cases[0];
            if (c == null || c.WeldedSection == null)
                return;

            try
            {
                _applyingJointState = true;
                _vm.ImportJointState(c.WeldedSection);
            }
            finally
            {
                _applyingJointState = false;
            }
        }

        /// <summary>
        /// Rebuilds the welded-section check for reporting without any visible tab. It returns null
        /// when the store has no first case of type WeldedSectionWeld with welded-section state, or
        /// when recalculation yields no envelope. Each host read is wrapped separately, so a
        /// failing read only leaves that part at the view model's default.
        /// </summary>
        public static JointDesignReportData BuildJointReportDataForHost(MainWindow host, bool includeSummary, bool includeDetails, double dpi, bool includeImages)
        {
            JointDesignProjectState project = JointDesignRuntimeStore.Capture();
            if (project == null || project.Cases == null || project.Cases.Count == 0)
                return null;
            JointDesignCaseState state = project.Cases[0];
            if (state == null || state.DesignType != JointDesignType.WeldedSectionWeld || state.WeldedSection == null)
                return null;

            // Span choice: stored span if positive, else the host's positive active span, else 1;
            // for example stored 0 with host span 2 gives 2.
            int spanNo = state.SpanNo > 0 ? state.SpanNo : 1;
            if (host != null && state.SpanNo <= 0 && host.ActiveSpanNo.HasValue && host.ActiveSpanNo.Value > 0)
                spanNo = host.ActiveSpanNo.Value;

            JointsTabVM vm = new JointsTabVM();
            if (host != null)
            {
                try { vm.SetDesignFy(host.DesignFy_MPa); } catch { }
                try
                {
                    SteelProfile profile = null;
                    string source = "Span " + spanNo.ToString(CultureInfo.InvariantCulture);
                    // Prefers the host's effective design profile for the span; if that is null or
                    // throws, it falls back to the active beam profile and takes the extractor's
                    // source text.
                    try { profile = host.GetEffectiveDesignProfileForSpan(spanNo); } catch { }
                    if (profile == null)
                        profile = JointsHostProfileExtractor.TryGetActiveBeamProfile(host, out source);
                    vm.SetBeamProfile(profile, source);
                }
                catch { }
                try { vm.SetProfiles(host.SteelProfiles); } catch { }
                try
                {
                    List<JointsShearStation> analysis;
                    string source;
                    if (JointsAnalysisShearExtractor.TryGetShearStations(host, out analysis, out source))
                        vm.SetAnalysisStations(analysis, "Loaded from analysis");
                }
                catch { }
            }
            // Order: host data, then stored state, then host material for the span, and
            // recalculation last so the envelope reflects all of them.
            vm.ImportJointState(state.WeldedSection);
            if (host != null)
                ApplyHostMaterialToVm(host, vm, spanNo);
            vm.Recalculate();

            HattWebFlangeWeldEnvelopeResult env = vm.LastEnvelopeResult;
            if (env == null)
                return null;

            JointDesignReportData data = new JointDesignReportData();
            data.IncludeSummary = includeSummary;
            data.IncludeDetails = includeDetails;

            HattWebFlangeWeldCheckResult gov = env.GoverningResult;
            HattWebFlangeWeldStationSummary station = env.GoverningStation;
            // Topology comes from the governing result when there is one, otherwise from the
            // selected profile's label.
            string topology = gov != null ? gov.TopologyLabel : FemBeam.Design.WeldBetweenPlatesDesign.GetWeldedSectionTopologyLabel(vm.SelectedProfile);
            string actionSource = ActionSourceLabel(vm.ActionSourceKey);
            string status = env.IsOk ? "OK" : "NOT OK";
            // A governing station gives text such as "x = 3.5 m"; without one the location reads
            // "Manual".
            string location = station != null ? "x = " + F(station.X_m) + " m" : "Manual";
            string governingCheck = gov != null && gov.GoverningLine != null ? gov.GoverningLine.Name : "-";
            string materialName = string.IsNullOrWhiteSpace(vm.MaterialNameText) ? "-" : vm.MaterialNameText;

            if (includeSummary)
            {
                data.SummaryRows.Add(new JointReportSummaryRow
                {
                    Joint = string.IsNullOrWhiteSpace(state.Name) ? "Welded-section weld" : state.Name,
                    Location = location,
                    Type = "Welded-section weld",
                    Section = gov != null ? gov.ProfileName : (vm.SelectedProfile != null ? vm.SelectedProfile.Profile : "-"),
                    Material = materialName,
                    Topology = topology,
                    ActionSource = actionSource,
                    GoverningCheck = governingCheck,
                    Utilization = env.GoverningUtilization,
                    Status = status
                });
            }

            if (includeDetails)
            {
                JointReportDetail d = new JointReportDetail();
                d.Joint = string.IsNullOrWhiteSpace(state.Name) ? "Welded-section weld" : state.Name;
                d.JointId = state.Id;
                d.Location = location;
                d.Type = "Welded-section weld";
                d.Section = gov != null ? gov.ProfileName : (vm.SelectedProfile != null ? vm.SelectedProfile.Profile : "-");
                d.Material = materialName;
                d.MaterialSource = vm.MaterialSourceText;
                d.Topology = topology;
                d.ActionSource = actionSource;
                // Three states: shelf effects not applicable, applicable but not selected, or
                // included.
                d.ShelfEffects = gov != null && gov.ShelfEffectsApplicable ? (vm.UseBottomShelfLoadModel ? "Included" : "Available, not selected") : "Not applicable";
                d.Fy_MPa = vm.DesignFyForReport;
                d.Fu_MPa = vm.Fu_MPa;
                d.BetaW = vm.BetaW;
                d.GammaM2 = vm.GammaM2;
                d.GoverningX_m = station != null ? (double?)station.X_m : null;
                d.GoverningVEd_kN = station != null ? (double?)station.VEd_kN : null;
                d.GoverningCombination = station != null ? station.CombinationName : null;
                d.GoverningInterface = governingCheck;
                d.RequiredThroat_mm = env.RequiredThroat_mm;
                d.RequiredLeg_mm = env.RequiredLeg_mm;
                d.ProvidedThroat_mm = gov != null ? (double?)gov.ProvidedThroat_mm : null;
                d.ProvidedThroatText = vm.ProvidedThroatText;
                d.StrengthText = vm.StrengthText;
                d.GoverningStationText = vm.GoverningStationText;
                d.Utilization = env.GoverningUtilization;
                d.Status = status;
                // The images are rendered from this freshly calculated view model, not from any
                // visible tab.
                if (includeImages)
                {
                    BitmapSource crossImage;
                    BitmapSource beamImage;
                    BuildJointVisualImagesForReport(vm, dpi, out crossImage, out beamImage);
                    d.CrossSectionWeldImage = crossImage;
                    d.UtilizationAlongBeamImage = beamImage;
                }

                // One row per non-null weld line of the governing result; blank warnings are
                // dropped below.
                if (gov != null && gov.Lines != null)
                {
                    for (int i = 0; i < gov.Lines.Count; i++)
                    {
                        HattWebFlangeWeldLineResult line = gov.Lines[i];
                        if (line == null)
                            continue;
                        d.WeldLines.Add(new JointWeldLineReportRow
                        {
                            Interface = line.Name,
                            WeldLines = line.WeldLines,
                            Parallel_NPerMm = line.DesignParallel_NPerMm,
                            Transverse_NPerMm = line.DesignTransverse_NPerMm,
                            Normal_NPerMm = line.DesignNormal_NPerMm,
                            ProvidedThroat_mm = line.ProvidedThroat_mm,
                            RequiredThroat_mm = line.RequiredThroat_mm,
                            RequiredLeg_mm = line.RequiredLeg_mm,
                            Utilization = line.Utilization,
                            Status = line.IsOk ? "OK" : "NOT OK"
                        });
                    }
                }
                if (env.Warnings != null)
                {
                    for (int i = 0; i < env.Warnings.Count; i++)
                        if (!string.IsNullOrWhiteSpace(env.Warnings[i])) d.Warnings.Add(env.Warnings[i]);
                }

                data.Details.Add(d);
            }

            return data;
        }

        /// <summary>
        /// Derives characteristic fy, fu, βw and γM2 for the span and hands them to the view model
        /// as inherited material. The profile is the view model's selected one, or else the host's
        /// span profile. βw always comes from the recommended preset chosen by the characteristic
        /// fy.
        /// </summary>
        private static void ApplyHostMaterialToVm(MainWindow host, JointsTabVM vm, int spanNo)
        {
            if (host == null || vm == null)
                return;
            if (spanNo <= 0)
                spanNo = 1;

            SteelProfile profile = vm.SelectedProfile;
            if (profile == null)
            {
                try { profile = host.GetEffectiveDesignProfileForSpan(spanNo); } catch { }
            }

            // A host fy of about zero falls back to 355 MPa as the base value passed to the span
            // lookup.
            double sourceFy = host.DesignFy_MPa > 1e-06 ? host.DesignFy_MPa : 355.0;
            double sourceFk = host.GetEffectiveFykForSpan(spanNo, profile, sourceFy);
            WeldMaterialPreset recommended = FemBeam.Design.WeldBetweenPlatesDesign.GetRecommendedWeldMaterialPreset(sourceFk);
            // The preset's fu is passed as the base value for the host's span-specific fu.
            double fu = host.GetEffectiveFukForSpan(spanNo, profile, recommended.Fu_MPa);
            // The host γM2 is used when positive, otherwise the preset's value.
            double gamma = host.DesignGammaM2 > 1e-09 ? host.DesignGammaM2 : recommended.GammaM2;
            string materialName = host.GetEffectiveMaterialNameForSpan(spanNo);
            // Produces e.g. "Span 2 material override; inherited from Material properties." for an
            // explicit span assignment, or "Project material; inherited from Material properties."
            // otherwise.
            string source = (host.IsExplicitMaterialAssignmentForSpan(spanNo) ? "Span " + spanNo.ToString(CultureInfo.InvariantCulture) + " material override" : "Project material") + "; inherited from Material properties.";

            vm.SetInheritedMaterial(materialName, source, sourceFk, fu, recommended.BetaW, gamma, promoteFromSource: true);
        }

        /// <summary>
        /// Renders both canvases offscreen through a throwaway JointsTab that holds a copy of the
        /// view model's visual state. Its flag stays set so copying state does not touch the
        /// runtime store. Any failure yields two null images instead of an exception.
        /// </summary>
        private static void BuildJointVisualImagesForReport(JointsTabVM sourceVm, double dpi, out BitmapSource sectionImage, out BitmapSource beamImage)
        {
            sectionImage = null;
            beamImage = null;
            if (sourceVm == null)
                return;

            JointsTab renderTab = null;
            try
            {
                renderTab = new JointsTab();
                renderTab._applyingJointState = true;
                renderTab._vm.CopyVisualStateFrom(sourceVm);
                // Sizing before the redraw gives the canvases real ActualWidth and ActualHeight,
                // which the drawing code scales to.
                PrepareReportCanvas(renderTab.SectionCanvas, 330, 150);
                PrepareReportCanvas(renderTab.BeamCanvas, 430, 150);
                renderTab.RedrawVisuals();
                // Laid out again so the newly added shapes are measured and arranged before
                // capture.
                PrepareReportCanvas(renderTab.SectionCanvas, 330, 150);
                PrepareReportCanvas(renderTab.BeamCanvas, 430, 150);

                // DPI values of 20 or less fall back to 144.
                double renderDpi = dpi > 20 ? dpi : 144.0;
                sectionImage = FemBeam.Reporting.ReportExporter.CaptureElementToBitmap(renderTab.SectionCanvas, renderDpi, true);
                beamImage = FemBeam.Reporting.ReportExporter.CaptureElementToBitmap(renderTab.BeamCanvas, renderDpi, true);
                TryFreeze(sectionImage);
                TryFreeze(beamImage);
            }
            catch
            {
                sectionImage = null;
                beamImage = null;
            }
            finally
            {
                if (renderTab != null)
                    renderTab._applyingJointState = false;
            }
        }

        /// <summary>
        /// Fixes the element's size and forces measure, arrange and layout synchronously, as the
        /// element is not shown in a window that would lay it out.
        /// </summary>
        private static void PrepareReportCanvas(FrameworkElement element, double width, double height)
        {
            if (element == null)
                return;
            element.Width = width;
            element.Height = height;
            element.Measure(new Size(width, height));
            element.Arrange(new Rect(0, 0, width, height));
            element.UpdateLayout();
        }

        /// <summary>
        /// Freezing makes the bitmap read-only and usable across threads; failures are ignored and
        /// leave it unfrozen.
        /// </summary>
        private static void TryFreeze(BitmapSource bitmap)
        {
            if (bitmap == null)
                return;
            try { if (bitmap.CanFreeze) bitmap.Freeze(); } catch { }
        }

        /// <summary>
        /// Maps the action-source key case-insensitively; any other key, including null, is
        /// reported as a manual single station.
        /// </summary>
        private static string ActionSourceLabel(string key)
        {
            if (string.Equals(key, "AUTO_MAX", StringComparison.OrdinalIgnoreCase))
                return "Automatic maximum |VEd| + manual weld actions";
            if (string.Equals(key, "AUTO_STATIONS", StringComparison.OrdinalIgnoreCase))
                return "Automatic analysis stations + manual weld actions";
            if (string.Equals(key, "MANUAL_STATIONS", StringComparison.OrdinalIgnoreCase))
                return "Manual station table";
            return "Manual single station";
        }

        /// <summary>
        /// Reads a public or non-public instance property by case-insensitive name via reflection.
        /// It returns null for a null target, blank name, missing property or any exception, such
        /// as an ambiguous name match.
        /// </summary>
        private static object TryReadObject(object target, string name)
        {
            if (target == null || string.IsNullOrWhiteSpace(name))
                return null;
            try
            {
                PropertyInfo prop = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                return prop != null ? prop.GetValue(target, null) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts the property value with invariant culture; null when the property is absent,
        /// null, or conversion throws.
        /// </summary>
        private static string TryReadString(object target, string name)
        {
            object v = TryReadObject(target, name);
            if (v == null)
                return null;
            try { return Convert.ToString(v, CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        /// <summary>
        /// Plate rectangle in section coordinates: X from the left edge, Z up from the underside,
        /// Width along X and Height along Z, in the profile's dimension units.
        /// </summary>
        private sealed class JointSketchRect
        {
            public double X;
            public double Z;
            public double Width;
            public double Height;
        }
    }
}
