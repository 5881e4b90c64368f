/*
 * Wires the main window's UI events to drawing and load-case logic, and converts the current beam
 * model into the frame model and load combinations used by the temporary-structure dialog. The
 * button handler builds a FemBeamFrameModelDto from span lengths, then adds section zones, point
 * loads, line loads, simple uniform loads and supports, all at global x measured from the left
 * end. It opens the dialog modally and then refreshes a summary from shared session state.
 * Reflection helpers read load and profile objects by trying several member names in order, with
 * defaults as a fallback. The load-case handlers keep _cases, the load lists and the case combo
 * boxes in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FemBeam.CoreModel;
using FemBeam.TemporaryStructures.Mapping;
using FemBeam.TemporaryStructuresUi;

namespace FemBeam
{
    public partial class MainWindow
    {
        /// <summary>
        /// Read-only view of the _uiInitializing flag, so code outside the window can test it
        /// without being able to change it.
        /// </summary>
        public bool IsUiInitializing
        {
            get { return _uiInitializing; }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag and the unsubscribe together make the startup work run once, even if Loaded
            // fires again (for example after the window is re-parented).
            if (_startupInitialized)
                return;

            _startupInitialized = true;
            Loaded -= MainWindow_Loaded;

            // The startup work is queued at ContextIdle rather than run inline, so it runs after
            // higher-priority dispatcher work such as layout and rendering has finished.
            Dispatcher.BeginInvoke(
                new Action(delegate
                {
                    // Order matters here: spans must exist before an active span can be chosen and
                    // before support geometry is derived from the display. Groups and the coverage
                    // indicator come next, and all redraws run last, on the finished state.
                    EnsureDefaultSpans();
                    if (ActiveSpanNo == null && SpanItems.Count > 0)
                        ActiveSpanNo = SpanItems[0].No;

                    EnsureSpanSupportGeometryFromDisplay(resetExisting: true);

                    UpdateSectionCoverageIndicator();
                    EnsureDefaultGroups();

                    RedrawBeamSketch();
                    Redraw(false);
                    RefreshAxisLinesDisplayNow();
                    RefreshAll();
                }),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void SpansGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events can fire while the grid is still being populated before the window
            // has loaded; these are ignored so ActiveSpanNo is not changed during startup.
            if (!IsLoaded)
                return;

            var grid = sender as DataGrid;
            // Only rows of type SpanProfileRow can set the active span. A cleared selection or any
            // other item type leaves ActiveSpanNo unchanged.
            var row = grid != null ? grid.SelectedItem as SpanProfileRow : null;
            if (row == null)
                return;

            ActiveSpanNo = row.SpanNo;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            InitializeSketchOverlayPanelPosition();
        }

        /// <summary>
        /// The canvas and overlay handlers below only forward to their Handle* counterparts, so
        /// XAML event wiring stays separate from the interaction logic.
        /// </summary>
        private void PlotCanvas_MouseWheel(object sender, MouseWheelEventArgs e) { HandlePlotCanvasMouseWheel(e); }
        private void PlotCanvas_MouseDown(object sender, MouseButtonEventArgs e) { HandlePlotCanvasMouseDown(e); }
        private void PlotCanvas_MouseMove(object sender, MouseEventArgs e) { HandlePlotCanvasMouseMove(e); }
        private void PlotCanvas_MouseUp(object sender, MouseButtonEventArgs e) { HandlePlotCanvasMouseUp(e); }

        private void PlotCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            HandlePlotCanvasMouseLeave();
        }

        private void SketchOverlayPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { HandleSketchOverlayPanelMouseLeftButtonDown(e); }
        private void SketchOverlayPanel_MouseMove(object sender, MouseEventArgs e) { HandleSketchOverlayPanelMouseMove(e); }
        private void SketchOverlayPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { HandleSketchOverlayPanelMouseLeftButtonUp(e); }

        private void SketchOverlayPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            HandleSketchOverlayPanelMouseEnter();
        }

        private void SketchOverlayPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            HandleSketchOverlayPanelMouseLeave();
        }

        private void OverlayCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            HandleOverlayCanvasSizeChanged();
        }

        private void ActivateSpanRowFromEditor(object sender)
        {
        }

        private void SpanGridInteractiveControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void SpanGridInteractiveControl_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        private void SpanGridInteractiveCombo_DropDownOpened(object sender, EventArgs e)
        {
        }

        private void AddCaseButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal and owned by this window. Cancelling, or closing it without a
            // true result, leaves _cases unchanged.
            var dlg = new InputTextDialog("New load case", "Enter load case name:", "New case");
            dlg.Owner = this;
            if (dlg.ShowDialog() != true) return;

            var name = dlg.ResultText;
            if (string.IsNullOrWhiteSpace(name)) { MessageBox.Show("Name cannot be empty.", "Load case", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Simple unique key
            var key = new string(name.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            // The key keeps only letters and digits, in upper case. For example, "Snow load 2!"
            // becomes "SNOWLOAD2". A name with no letters or digits falls back to "LC".
            if (string.IsNullOrWhiteSpace(key)) key = "LC";
            // On a clash, a counter is appended starting at 1, and the first free key is taken. If
            // "LOAD1" exists, the result is "LOAD11", or "LOAD12" if that is also taken. The
            // comparison ignores case.
            if (_cases.Any(c => c.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
            {
                int n = 1; var baseKey = key;
                while (_cases.Any(c => c.Key.Equals(baseKey + n.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase))) n++;
                key = baseKey + n.ToString(CultureInfo.InvariantCulture);
            }
            // Each new case starts as a permanent primary case. SyncCaseTypeComboToActiveCase then
            // reflects that type in the type combo.
            var lc = new LoadCase { Key = key, Type = LoadType.Permanent, IsPrimary = true };
            _cases.Add(lc);

            // Select it
            if (ActiveCaseCombo_LoadsTab != null)
                ActiveCaseCombo_LoadsTab.SelectedValue = key;
            // Both combos are pointed at the new key so the loads tab and the analysis view agree
            // on the active case. Either combo may be null and is then skipped.
            if (AnalysisCaseCombo != null)
                AnalysisCaseCombo.SelectedValue = key;

            SyncCaseTypeComboToActiveCase();
            RefreshLoadViews();
            RequestAutoRecalc();
        }

        private void RemoveCaseButton_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveCaseCombo_LoadsTab == null)
                return;

            // All comparisons below use BaseKey of each key, so one removal covers every case that
            // shares the selected case's base key.
            var key = ActiveCaseCombo_LoadsTab.SelectedValue as string;
            if (string.IsNullOrWhiteSpace(key)) return;
            var baseKey = BaseKey(key);

            // Removal is refused unless at least one case with a different base key would remain.
            // This holds even when _cases has several entries that all share the base key.
            if (_cases.Count <= 1 || !_cases.Any(c => c != null && !string.Equals(BaseKey(c.Key), baseKey, StringComparison.OrdinalIgnoreCase))) { MessageBox.Show("At least one load case is required."); return; }
            if (MessageBox.Show("Remove load case '" + baseKey + "' (and all its span cases) and all loads assigned to it?",
                                "Remove load case", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // Remove loads that are tagged with that case
            for (int i = _pointLoadInputs.Count - 1; i >= 0; --i)
                if (string.Equals(BaseKey(_pointLoadInputs[i].CaseKey ?? "G"), baseKey, StringComparison.OrdinalIgnoreCase))
                    _pointLoadInputs.RemoveAt(i);

            // Both load lists are walked backwards so RemoveAt does not shift entries still to be
            // visited. A load whose CaseKey is null counts as case "G", so it is removed when "G"
            // is the case being deleted.
            for (int i = _distLoadInputs.Count - 1; i >= 0; --i)
                if (string.Equals(BaseKey(_distLoadInputs[i].CaseKey ?? "G"), baseKey, StringComparison.OrdinalIgnoreCase))
                    _distLoadInputs.RemoveAt(i);

            // Remove matching case(s)
            var toRemove = _cases.Where(c => c != null && string.Equals(BaseKey(c.Key), baseKey, StringComparison.OrdinalIgnoreCase)).ToList();
            // The matching cases are first copied with ToList, so _cases is not changed while the
            // query over it is still being enumerated.
            for (int i = 0; i < toRemove.Count; i++) _cases.Remove(toRemove[i]);

            // After removal, the first remaining case becomes active. The guard above means at
            // least one case is left at this point.
            var first = _cases.FirstOrDefault();
            if (first != null)
            {
                // OBS: ActiveCase er en base key (LU1/LU2/G)
                _activeCaseKey = BaseKey(first.Key);
                ActiveCaseCombo_LoadsTab.SelectedValue = _activeCaseKey;
                if (AnalysisCaseCombo != null)
                    AnalysisCaseCombo.SelectedValue = _activeCaseKey;
            }

            RefreshLoadViews();
            RedrawBeamSketch();
            Redraw(false);
            RequestAutoRecalc();
        }

        private void TemporaryStructureButton_Click(object sender, RoutedEventArgs e)
        {
            // Both the beam model and the combinations are built from the current window state
            // just before the dialog opens, so the dialog sees a snapshot of it.
            var beam = BuildTemporaryStructureBeamDtoFromCurrentFemBeamModel();
            var combinations = BuildTemporaryStructureCombinationsFromCurrentFemBeamModel();
            var window = new TemporaryStructureWindow(beam, combinations) { Owner = this };
            window.ShowDialog();
            // The tab summary text is read from TemporaryStructureSessionState after the dialog
            // closes. That static state, not the dialog's return value, carries the result back.
            UpdateTemporaryStructureTabSummary();
        }

        private FemBeamFrameModelDto BuildTemporaryStructureBeamDtoFromCurrentFemBeamModel()
        {
            // Span lengths drive every global coordinate. Boundaries are running sums; for spans 4
            // and 5 the boundaries are 0, 4 and 9, and Length_m is 9.
            var spans = GetTemporaryStructureSpanLengths();
            double total = spans.Sum();

            var dto = new FemBeamFrameModelDto { Name = "FemBeam temporary structure model", Length_m = total };
            dto.SpanBoundaryPositions_m.Add(0d);

            double x = 0d;
            for (int i = 0; i < spans.Count; i++)
            {
                x += spans[i];
                dto.SpanBoundaryPositions_m.Add(CleanTemporaryX(x));
            }

            // The library is added first. AddTemporaryProfile never replaces an existing name, so
            // a library entry wins over a section-zone section with the same ProfileName.
            AddTemporaryStructureProfileLibrary(dto);
            AddTemporaryStructureSectionZones(dto, spans);
            AddTemporaryStructurePointLoads(dto, spans);
            AddTemporaryStructureDistributedLoads(dto, spans);
            AddTemporaryStructureSimpleUdls(dto, spans);
            AddTemporaryStructureExistingSupports(dto);
            dto.Normalize();
            return dto;
        }

        private IReadOnlyList<FemBeamLoadCombinationDto> BuildTemporaryStructureCombinationsFromCurrentFemBeamModel()
        {
            var result = new List<FemBeamLoadCombinationDto>();

            // Combinations reported empty within 1e-12 are dropped before conversion. A null
            // LoadCombinations collection is treated as empty.
            var source = (LoadCombinations ?? new ObservableCollection<LoadCombination>())
                .Where(c => c != null && !c.IsEmpty(1e-12))
                .ToList();

            foreach (var combination in source)
            {
                var dto = new FemBeamLoadCombinationDto
                {
                    Name = !string.IsNullOrWhiteSpace(combination.Name) ? combination.Name.Trim() : "Combination"
                };

                if (combination.Factors != null)
                {
                    foreach (var factor in combination.Factors)
                    {
                        // Blank keys and factors with magnitude up to 1e-12 are skipped. Keys are
                        // trimmed, so " G" and "G" share one slot, and the later factor overwrites
                        // the earlier one.
                        if (string.IsNullOrWhiteSpace(factor.Key) || Math.Abs(factor.Value) <= 1e-12)
                            continue;
                        dto.FactorsByLoadCase[factor.Key.Trim()] = factor.Value;
                    }
                }

                // A combination is kept only if at least one factor survives, so a combination
                // made up only of zero factors adds nothing.
                if (dto.FactorsByLoadCase.Count > 0)
                    result.Add(dto);
            }

            if (result.Count == 0)
            {
                // If no usable combination exists, each load case found in a freshly built beam
                // model gets a single-case combination. This builds the beam model a second time.
                foreach (var loadCase in BuildTemporaryStructureBeamDtoFromCurrentFemBeamModel().GetLoadCases())
                    result.Add(FemBeamLoadCombinationDto.SingleLoadCase(loadCase));
            }

            // Last resort: with no loads and no combinations, one "LC1" combination is returned,
            // so the result is never empty.
            if (result.Count == 0)
                result.Add(FemBeamLoadCombinationDto.SingleLoadCase("LC1"));

            return result;
        }

        private List<double> GetTemporaryStructureSpanLengths()
        {
            var result = new List<double>();

            // Sources are tried in order: GetSpanLengths, then SpanProfiles lengths, then
            // SpanItems lengths. A later source is used only when every earlier one gave no value
            // that passes IsFinitePositive. An exception from GetSpanLengths is swallowed, and the
            // next source is tried.
            try
            {
                var lengths = GetSpanLengths();
                if (lengths != null)
                {
                    foreach (var length in lengths)
                    {
                        if (IsFinitePositive(length))
                            result.Add(length);
                    }
                }
            }
            catch
            {
            }

            if (result.Count == 0 && SpanProfiles != null)
            {
                foreach (var row in SpanProfiles)
                {
                    if (row != null && IsFinitePositive(row.Length_m))
                        result.Add(row.Length_m);
                }
            }

            if (result.Count == 0 && SpanItems != null)
            {
                foreach (var item in SpanItems)
                {
                    if (item != null && IsFinitePositive(item.Length))
                        result.Add(item.Length);
                }
            }

            // A single 1 m span is the fallback, so callers can always index spans[0] and
            // spans[beam - 1] after clamping.
            if (result.Count == 0)
                result.Add(1d);

            return result;
        }

        private void AddTemporaryStructureProfileLibrary(FemBeamFrameModelDto dto)
        {
            if (dto == null)
                return;

            if (SteelProfiles != null)
            {
                // Every non-null entry in SteelProfiles is converted with a null fallback name. A
                // profile with no readable name is therefore stored as "Generic", and only the
                // first such profile is kept.
                foreach (object profile in SteelProfiles)
                {
                    if (profile == null)
                        continue;
                    var section = BuildTemporarySectionFromProfile(profile, null);
                    AddTemporaryProfile(dto, section);
                }
            }

            // These two sections are always offered, in addition to the steel-profile library,
            // unless a profile of the same name was added earlier.
            AddTemporaryProfile(dto, new FemBeamSectionDto { ProfileName = "HEA100", E_kNpm2 = 2.1e+08, A_m2 = 0.0021, I_m4 = 3.49e-06 });
            AddTemporaryProfile(dto, new FemBeamSectionDto { ProfileName = "HEA160", E_kNpm2 = 2.1e+08, A_m2 = 0.0039, I_m4 = 1.673e-05 });
        }

        private void AddTemporaryStructureSectionZones(FemBeamFrameModelDto dto, List<double> spans)
        {
            if (dto == null || spans == null || spans.Count == 0)
                return;

            double x = 0d;

            if (SpanProfiles != null && SpanProfiles.Count > 0)
            {
                for (int i = 0; i < spans.Count; i++)
                {
                    double length = spans[i];
                    object profile = null;
                    string name = "Upper beam";

                    // Spans are matched by SpanNo equal to i + 1, which is 1-based, not by row
                    // order. When no row matches, the span uses the effective design profile and
                    // the name "Upper beam".
                    var row = SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == i + 1);
                    if (row != null)
                    {
                        if (row.Profilnr.HasValue)
                            profile = FindSteelProfileByProfilnr(row.Profilnr.Value);
                        if (!string.IsNullOrWhiteSpace(row.ProfileLabel))
                            name = row.ProfileLabel;
                    }

                    // The profile's own name, when readable, takes precedence over the label. The
                    // label or "Upper beam" is used only when the profile has no name.
                    var section = BuildTemporarySectionFromProfile(profile ?? GetEffectiveDesignProfileForSpan(i + 1), name);
                    // Zones are laid end to end from the running x. For spans 4 and 5 this gives
                    // zones [0, 4] and [4, 9], with rounded ends so that adjacent zones share the
                    // same boundary value.
                    dto.SectionZones.Add(new FemBeamSectionZoneDto
                    {
                        X1_m = CleanTemporaryX(x),
                        X2_m = CleanTemporaryX(x + length),
                        Section = section
                    });
                    AddTemporaryProfile(dto, section);
                    x += length;
                }
                return;
            }

            // When there are no span profile rows, a single zone over the full length uses
            // SelectedDesignProfile.
            var fallback = BuildTemporarySectionFromProfile(SelectedDesignProfile, "Upper beam");
            dto.SectionZones.Add(new FemBeamSectionZoneDto
            {
                X1_m = 0d,
                X2_m = spans.Sum(),
                Section = fallback
            });
            AddTemporaryProfile(dto, fallback);
        }

        private void AddTemporaryStructurePointLoads(FemBeamFrameModelDto dto, List<double> spans)
        {
            if (dto == null || spans == null)
                return;

            var starts = BuildSpanStartArray(spans);

            foreach (var load in _pointLoadInputs ?? new ObservableCollection<PointLoadInput>())
            {
                if (load == null)
                    continue;

                // The span index is clamped to 1..spans.Count, and the local X is clamped into
                // that span. With spans 4 and 5, a load on Beam 3 at X 6 lands on span 2 at local
                // 5, which is global x 9.
                int beam = Math.Max(1, load.Beam);
                if (beam > spans.Count)
                    beam = spans.Count;

                double x = starts[beam - 1] + Clamp(load.X, 0d, spans[beam - 1]);
                // Fz is the negated PkN, so a positive input magnitude becomes a negative Fz. Fx
                // and My are always 0.
                dto.PointLoads.Add(new FemBeamPointLoadDto
                {
                    X_m = CleanTemporaryX(x),
                    Fx_kN = 0d,
                    Fz_kN = -load.PkN,
                    My_kNm = 0d,
                    LoadCase = GetLoadCaseKey(load, load.Type)
                });
            }
        }

        private void AddTemporaryStructureDistributedLoads(FemBeamFrameModelDto dto, List<double> spans)
        {
            if (dto == null || spans == null)
                return;

            var starts = BuildSpanStartArray(spans);

            foreach (var load in _distLoadInputs ?? new ObservableCollection<DistLoadInput>())
            {
                if (load == null)
                    continue;

                int beam = Math.Max(1, load.Beam);
                if (beam > spans.Count)
                    beam = spans.Count;

                double length = spans[beam - 1];
                // Both ends are clamped into the span and then ordered. For example, XStart 3 and
                // XEnd 1 on a 4 m span give x1 1 and x2 3.
                double x1 = Clamp(load.XStart, 0d, length);
                double x2 = Clamp(load.XEnd, 0d, length);
                if (x2 < x1)
                {
                    double tmp = x1;
                    x1 = x2;
                    x2 = tmp;
                }

                // Loads whose clamped length is 1e-9 m or less are dropped. This includes loads
                // that lie wholly outside the span, since both of their ends clamp to the same
                // edge.
                if (x2 <= x1 + 1e-09)
                    continue;

                dto.LineLoads.Add(new FemBeamLineLoadDto
                {
                    X1_m = CleanTemporaryX(starts[beam - 1] + x1),
                    X2_m = CleanTemporaryX(starts[beam - 1] + x2),
                    Qx1_kNpm = 0d,
                    Qx2_kNpm = 0d,
                    Qz1_kNpm = -load.QStart,
                    Qz2_kNpm = -load.QEnd,
                    LoadCase = GetLoadCaseKey(load, load.Type)
                });
            }
        }

        private void AddTemporaryStructureSimpleUdls(FemBeamFrameModelDto dto, List<double> spans)
        {
            if (dto == null || spans == null || _simpleUdlInputs == null)
                return;

            double total = spans.Sum();
            var starts = BuildSpanStartArray(spans);

            // Simple UDL items are read only through reflection. Missing members fall back: Beam
            // to 1, WholeBeam to false, QkNpm to 0 and Type to "G".
            foreach (object udl in _simpleUdlInputs)
            {
                if (udl == null)
                    continue;

                // Convert.ToInt32 rounds a fractional Beam value to the nearest integer, with ties
                // going to even; for example, 2.5 becomes 2.
                int beam = Math.Max(1, Convert.ToInt32(GetOptionalDouble(udl, "Beam", 1d)));
                bool wholeBeam = GetOptionalBool(udl, "WholeBeam", false);
                double q = GetOptionalDouble(udl, "QkNpm", 0d);
                string type = GetOptionalString(udl, "Type") ?? "G";
                string loadCase = GetLoadCaseKey(udl, type);

                double x1, x2;
                // A whole-beam load spans 0..total and ignores Beam. Otherwise the load covers the
                // full length of the clamped span. A span-bound load on Beam 2 with spans 4 and 5
                // runs from 4 to 9.
                if (wholeBeam)
                {
                    x1 = 0d;
                    x2 = total;
                }
                else
                {
                    if (beam > spans.Count)
                        beam = spans.Count;
                    x1 = starts[beam - 1];
                    x2 = starts[beam - 1] + spans[beam - 1];
                }

                if (x2 <= x1 + 1e-09)
                    continue;

                dto.LineLoads.Add(new FemBeamLineLoadDto
                {
                    X1_m = CleanTemporaryX(x1),
                    X2_m = CleanTemporaryX(x2),
                    Qx1_kNpm = 0d,
                    Qx2_kNpm = 0d,
                    Qz1_kNpm = -q,
                    Qz2_kNpm = -q,
                    LoadCase = loadCase
                });
            }
        }

        private void AddTemporaryStructureExistingSupports(FemBeamFrameModelDto dto)
        {
            if (dto == null || SupportInputs == null)
                return;

            foreach (var support in SupportInputs)
            {
                // Supports of type None produce no entry. Every other support is fixed vertically,
                // either rigidly or through a spring.
                if (support == null || support.Type == SupportType.None)
                    continue;

                // IsElastic moves rotational restraint on a Fixed support from rigid to a spring.
                // ElasticZ is set whenever IsElastic is true, whatever the support type.
                bool isElastic = GetOptionalBool(support, "IsElastic", false);
                var supportDto = new FemBeamSupportDto
                {
                    X_m = CleanTemporaryX(support.X),
                    FixX = support.Type == SupportType.Pinned || support.Type == SupportType.Fixed,
                    FixZ = true,
                    FixRotation = support.Type == SupportType.Fixed && !isElastic,
                    ElasticZ = isElastic,
                    Kz_kNpm = GetOptionalDouble(support, "Kz", GetOptionalDouble(support, "VerticalSpringStiffness", 0d)),
                    ElasticRotation = support.Type == SupportType.Fixed && isElastic,
                    Kr_kNmPerRad = GetOptionalDouble(support, "Kr", GetOptionalDouble(support, "RotationalSpringStiffness", 0d))
                };
                dto.Supports.Add(supportDto);
            }
        }

        /// <summary>
        /// The result holds the global start of each span. For spans 4 and 5 it is [0, 4]. It has
        /// no entry for the end of the last span.
        /// </summary>
        private static double[] BuildSpanStartArray(List<double> spans)
        {
            var starts = new double[spans.Count];
            double x = 0d;
            for (int i = 0; i < spans.Count; i++)
            {
                starts[i] = x;
                x += spans[i];
            }
            return starts;
        }

        private object FindSteelProfileByProfilnr(int profilnr)
        {
            if (SteelProfiles == null)
                return null;

            foreach (object profile in SteelProfiles)
            {
                if (profile == null)
                    continue;
                // The profile number is read under any of three member names. GetOptionalInt
                // rounds the value, and the first profile whose number matches is returned.
                int? nr = GetOptionalInt(profile, "Profilnr", "ProfileNr", "ProfileNo");
                if (nr.HasValue && nr.Value == profilnr)
                    return profile;
            }
            return null;
        }

        private FemBeamSectionDto BuildTemporarySectionFromProfile(object profile, string fallbackName)
        {
            string name = fallbackName;
            if (profile != null)
            {
                // The name is read from the first member that gives non-blank text. The fallback
                // name is used only if no such member exists, and "Generic" is used if even that
                // is blank.
                string profileName = GetOptionalString(profile, "Profile", "Name", "ProfileName", "Betegnelse");
                if (!string.IsNullOrWhiteSpace(profileName))
                    name = profileName.Trim();
            }
            if (string.IsNullOrWhiteSpace(name))
                name = "Generic";

            // These defaults remain for any quantity that the profile does not supply as a finite
            // positive value, and for a null profile.
            double e = 2.1e+08;
            double area = 0.01;
            double inertia = 8e-05;

            if (profile != null)
            {
                // Small values are treated as scaled. A value below 10000, such as 210, is
                // multiplied by 1e6 to give 2.1e8. Larger values are used as they are.
                double eValue = GetOptionalDouble(profile, "E_kNpm2", "E");
                if (IsFinitePositive(eValue))
                    e = eValue < 10000d ? eValue * 1e+06 : eValue;

                double areaM2 = GetOptionalDouble(profile, "A_m2", "Area_m2", "Ax_m2");
                double areaMm2 = GetOptionalDouble(profile, "A_mm2", "Area_mm2", "Areal_mm2");
                double areaCm2 = GetOptionalDouble(profile, "A_cm2", "Area_cm2", "Areal_cm2");
                // Area sources are tried in the order m², mm², cm². For example, A_mm2 2120
                // becomes 0.00212 m², and A_cm2 21.2 becomes the same value.
                if (IsFinitePositive(areaM2))
                    area = areaM2;
                else if (IsFinitePositive(areaMm2))
                    area = areaMm2 * 1e-06;
                else if (IsFinitePositive(areaCm2))
                    area = areaCm2 * 0.0001;

                double inertiaM4 = GetOptionalDouble(profile, "Iy_m4", "I_m4", "Iz_m4", "StrongI_m4");
                double inertiaMm4 = GetOptionalDouble(profile, "Iy_mm4", "I_mm4", "Iz_mm4");
                double inertia10_4Mm4 = GetOptionalDouble(profile, "Iy10_4_mm4", "I10_4_mm4", "Iz10_4_mm4");
                // The second moment of area follows the same priority. A value in 10^4 mm⁴ units
                // is multiplied by 1e-8, so 349 becomes 3.49e-6 m⁴.
                if (IsFinitePositive(inertiaM4))
                    inertia = inertiaM4;
                else if (IsFinitePositive(inertiaMm4))
                    inertia = inertiaMm4 * 1e-12;
                else if (IsFinitePositive(inertia10_4Mm4))
                    inertia = inertia10_4Mm4 * 1e-08;
            }

            return new FemBeamSectionDto { ProfileName = name, E_kNpm2 = e, A_m2 = area, I_m4 = inertia };
        }

        private static void AddTemporaryProfile(FemBeamFrameModelDto dto, FemBeamSectionDto section)
        {
            if (dto == null || section == null || string.IsNullOrWhiteSpace(section.ProfileName))
                return;

            // The first section added under a name is kept. Later sections with the same name are
            // ignored rather than replacing it.
            if (!dto.ProfilesByName.ContainsKey(section.ProfileName))
                dto.ProfilesByName.Add(section.ProfileName, section);
        }

        private static string GetLoadCaseKey(object load, string fallbackType)
        {
            // Explicit case members are tried in order. If none gives text, the load's type is
            // used as the case, and "LC1" is used if the type is blank.
            string key = GetOptionalString(load, "CaseKey", "LoadCase", "LoadCaseKey", "LoadCaseName", "Case");
            if (!string.IsNullOrWhiteSpace(key))
                return key.Trim();
            if (!string.IsNullOrWhiteSpace(fallbackType))
                return fallbackType.Trim();
            return "LC1";
        }

        private static int? GetOptionalInt(object obj, params string[] names)
        {
            double value = GetOptionalDouble(obj, names);
            // NaN, which is what GetOptionalDouble returns when no member is found or readable,
            // and infinities both give null. Other values are rounded by Convert.ToInt32.
            if (double.IsNaN(value) || double.IsInfinity(value))
                return null;
            return Convert.ToInt32(value);
        }

        private static bool GetOptionalBool(object obj, string name, bool fallback)
        {
            if (obj == null || string.IsNullOrWhiteSpace(name))
                return fallback;

            object value = GetOptionalMemberValue(obj, name);
            if (value == null)
                return fallback;
            // A stored bool is returned as it is. Text is then parsed as a bool, such as "True".
            // Failing that, it is parsed as a number, where any magnitude above 1e-12 counts as
            // true, so "0.5" gives true and "0" gives false.
            if (value is bool)
                return (bool)value;

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            bool parsedBool;
            if (bool.TryParse(text, out parsedBool))
                return parsedBool;

            double parsedNumber;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedNumber))
                return Math.Abs(parsedNumber) > 1e-12;

            return fallback;
        }

        private static string GetOptionalString(object obj, params string[] names)
        {
            if (obj == null || names == null)
                return null;

            for (int i = 0; i < names.Length; i++)
            {
                // Each name is tried in order, and the first value that converts to non-blank
                // invariant text wins. For example, an int 5 gives "5", while a member holding
                // only spaces is skipped.
                object value = GetOptionalMemberValue(obj, names[i]);
                if (value == null)
                    continue;
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
            return null;
        }

        private static double GetOptionalDouble(object obj, params string[] names)
        {
            // The first name becomes the primary candidate and the rest follow it, with NaN as the
            // fallback. Calls that pass a double third argument, such as ("Beam", 1d), bind to the
            // overload below instead.
            return GetOptionalDouble(
                obj,
                names != null && names.Length != 0 ? names[0] : null,
                double.NaN,
                names != null ? names.Skip(1).ToArray() : new string[0]);
        }

        private static double GetOptionalDouble(object obj, string name, double fallback, params string[] additionalNames)
        {
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(name))
                candidates.Add(name);
            if (additionalNames != null)
                candidates.AddRange(additionalNames.Where(s => !string.IsNullOrWhiteSpace(s)));

            for (int i = 0; i < candidates.Count; i++)
            {
                object value = GetOptionalMemberValue(obj, candidates[i]);
                if (value == null)
                    continue;

                try
                {
                    // Common numeric types are converted directly. Other values are parsed as
                    // text, first with the invariant culture and then with the current culture.
                    // For example, "2,5" fails the invariant parse but gives 2.5 in a culture that
                    // uses a decimal comma.
                    if (value is double) return (double)value;
                    if (value is float) return (float)value;
                    if (value is int) return (int)value;
                    if (value is long) return (long)value;
                    if (value is decimal) return (double)(decimal)value;

                    string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    double parsed;
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                        return parsed;
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
                        return parsed;
                }
                catch
                {
                }
            }
            return fallback;
        }

        private static object GetOptionalMemberValue(object obj, string name)
        {
            if (obj == null || string.IsNullOrWhiteSpace(name))
                return null;

            var type = obj.GetType();
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            // Public and non-public instance members are both searched. A readable property takes
            // precedence over a field of the same name. A value of null and a missing member both
            // return null.
            var property = type.GetProperty(name, flags);
            if (property != null && property.CanRead)
                return property.GetValue(obj, null);

            var field = type.GetField(name, flags);
            if (field != null)
                return field.GetValue(obj);

            return null;
        }

        private static double CleanTemporaryX(double value)
        {
            // Rounding to 9 decimals removes floating-point noise from running sums. For example,
            // 0.1 + 0.2 becomes 0.3, so span boundaries and zone ends compare equal.
            return Math.Round(value, 9);
        }

        private void UpdateTemporaryStructureTabSummary()
        {
            // The text block is looked up by name at run time. If it is not found, the summary
            // update is skipped.
            var textBlock = FindName("TemporaryStructureLastResultTextBlock") as TextBlock;
            if (textBlock != null)
                textBlock.Text = TemporaryStructureSessionState.SummaryText;
        }
    }
}
