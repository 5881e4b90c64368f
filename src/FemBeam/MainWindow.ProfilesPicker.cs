using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Newtonsoft.Json;
using FemBeam.BeamGeometry;        // SteelProfile
using FemBeam.CoreModel;           // LoadCombination, PsiKind
using FemBeam.Design;              // Eurocode3

namespace FemBeam

{
    /// <summary>
    /// Loads grid editing, case/combination selectors, startup profile selection
    /// and EC3 design capacities / utilizations.
    /// </summary>
    
    public partial class MainWindow : Window, Design.IJointsShearProvider, INotifyPropertyChanged
    {
        // Un solo clic: selecciona la fila y entra en edición de la celda
        private void DataGrid_OneClickEdit_FullRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var dg = sender as DataGrid;
            if (dg == null)
                return;

            DependencyObject src = e.OriginalSource as DependencyObject;
            if (src == null)
                return;

            // No interceptar si el click cayó dentro de un editor real.
            if (FindVisualParent<TextBoxBase>(src) != null)
                return;
            if (FindVisualParent<ComboBox>(src) != null)
                return;
            if (FindVisualParent<System.Windows.Controls.Primitives.ToggleButton>(src) != null)
                return;

            DataGridCell cell = FindVisualParent<DataGridCell>(src);
            if (cell == null)
                return;

            DataGridRow row = FindVisualParent<DataGridRow>(cell);
            if (row == null)
                return;

            // Selecciono fila actual
            if (!row.IsSelected)
            {
                dg.SelectedItem = row.Item;
                row.IsSelected = true;
            }

            // Si es editable, entro en edición en 1 solo click
            if (!cell.IsEditing && !cell.IsReadOnly)
            {
                // Handling the click stops the grid's own mouse processing, which could otherwise
                // end the edit that was just started.
                dg.CurrentCell = new DataGridCellInfo(row.Item, cell.Column);
                dg.BeginEdit();
                e.Handled = true;
            }
        }
        private void LoadsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var dg = sender as DataGrid;
            if (dg == null)
                return;

            var src = e.OriginalSource as DependencyObject;

            // Si el click es sobre ComboBox o CheckBox, dejamos actuar normal
            if (FindVisualParent<ComboBox>(src) != null ||
                FindVisualParent<CheckBox>(src) != null)
                return;

            // Si el click cae dentro de un TextBox, dejamos editar normal
            if (FindVisualParent<TextBoxBase>(src) != null)
                return;

            var cell = FindVisualParent<DataGridCell>(src);
            if (cell == null)
                return;

            var rowItem = cell.DataContext;

            // Forzar selección de fila y celda SIEMPRE (así el checkbox no se “pisa” por la selección)
            if (!object.Equals(dg.SelectedItem, rowItem))
                dg.SelectedItem = rowItem;

            if (dg.CurrentCell.Item != rowItem || dg.CurrentCell.Column != cell.Column)
                dg.CurrentCell = new DataGridCellInfo(rowItem, cell.Column);

            // The grid takes keyboard focus so that Delete reaches LoadsGrid_PreviewKeyDown.
            dg.Focus();

            // NO hacemos dg.BeginEdit() aquí.
            // No BeginEdit celdas de dropdown para que despliegue al primer clic
        }
        // Delete: elimina las filas seleccionadas de la grilla
        private void LoadsGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Delete)
                return;

            var dg = sender as DataGrid;
            if (dg == null)
                return;

            // Si estás escribiendo en una celda, dejá que el TextBox maneje el Delete
            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase)
                return;

            // Asegurar commit por si hay edición abierta
            dg.CommitEdit(DataGridEditingUnit.Cell, true);
            // Open edits are committed first, so no row is removed while it is still being edited.
            dg.CommitEdit(DataGridEditingUnit.Row, true);

            // Si SelectedItems está vacío pero CurrentItem existe, usarlo
            if (dg.SelectedItems == null || dg.SelectedItems.Count == 0)
            {
                // A current cell with no selection still deletes its row.
                if (dg.CurrentItem != null)
                    dg.SelectedItem = dg.CurrentItem;
            }

            if (dg.SelectedItems == null || dg.SelectedItems.Count == 0)
                return;

            // The selection is copied because removing items changes SelectedItems during the
            // loop.
            var toRemove = new System.Collections.Generic.List<object>();
            foreach (var it in dg.SelectedItems)
                toRemove.Add(it);

            // Removal goes through the editable view when possible, then through a mutable IList.
            // If neither allows it, nothing is removed and the key stays unhandled.
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(dg.ItemsSource) as System.ComponentModel.IEditableCollectionView;
            if (view != null && view.CanRemove)
            {
                foreach (var it in toRemove)
                    view.Remove(it);

                RequestAutoRecalc();
                e.Handled = true;
                return;
            }

            var list = dg.ItemsSource as System.Collections.IList;
            if (list != null && !list.IsReadOnly && !list.IsFixedSize)
            {
                foreach (var it in toRemove)
                    list.Remove(it);

                RequestAutoRecalc();
                e.Handled = true;
                return;
            }
        }
        private void LoadsGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Primero intenta directo; si no, busca adentro del ContentPresenter/Border
            var cb = e.EditingElement as ComboBox;
            if (cb == null)
                cb = FindVisualChild<ComboBox>(e.EditingElement);

            if (cb != null)
            {
                // Input priority runs this after the grid has finished preparing the editor. Focus
                // and the opened dropdown then stick on the first click.
                cb.Dispatcher.BeginInvoke(new Action(() =>
                {
                    cb.Focus();
                    cb.IsDropDownOpen = true; // <- abre al primer click real
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
        /// <summary>
        /// When user picks a case from the analysis toolbar:
        ///  - turns the envelope view off,
        ///  - sets case mode and _activeCaseKey,
        ///  - syncs the Active Case / Show all loads controls in Loads Definition,
        ///  - refreshes the beam sketch,
        ///  - if auto-update is on → request a new calculation for this case.
        /// </summary>
        private void AnalysisCaseCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This guard stops re-entry when the selectors set here raise their own
            // SelectionChanged.
            if (_isSyncingCaseCombSelectors)
                return;

            if (AnalysisCaseCombo == null)
                return;

            if (ShowEnvelopeCheck != null && ShowEnvelopeCheck.IsChecked.GetValueOrDefault())
            {
                ShowEnvelopeCheck.IsChecked = false;
                _showEnvelope = false;
            }

            // Normaliza selección: si viene null/empty, lo tratamos como All
            string sel = AnalysisCaseCombo.SelectedValue as string;
            // A null or blank selection is treated as "All". Other values are trimmed before use.
            if (string.IsNullOrWhiteSpace(sel))
                sel = "All";
            else
                sel = sel.Trim();

            if (ShowEnvelopeCheck != null && ShowEnvelopeCheck.IsChecked.GetValueOrDefault())
                ShowEnvelopeCheck.IsChecked = false;

            try
            {
                // The guard is set inside try and cleared in finally, so an exception cannot leave
                // the selectors locked.
                _isSyncingCaseCombSelectors = true;
                SetActiveMode(AnalysisMode.Case, "AnalysisCaseCombo_SelectionChanged");

                if (string.Equals(sel, "All", StringComparison.OrdinalIgnoreCase))
                {
                    _activeCaseKey = "All";

                    if (ShowAllLoadsCheckBox != null)
                        ShowAllLoadsCheckBox.IsChecked = true;
                }
                else
                {
                    _activeCaseKey = sel;

                    if (ShowAllLoadsCheckBox != null)
                        ShowAllLoadsCheckBox.IsChecked = false;

                    // Sync current case in Loads Definition combo
                    if (ActiveCaseCombo_LoadsTab != null)
                        ActiveCaseCombo_LoadsTab.SelectedValue = sel;
                }

                ApplyLoadsFilterNowOrDefer();
                RedrawBeamSketch();
                Redraw();
                if (AutoUpdateCheckBox?.IsChecked == true)
                    RequestAutoRecalc();
            }
            finally
            {
                _isSyncingCaseCombSelectors = false;
            }
        }
        /// <summary>
        /// Combination choice in the analysis toolbar: turns the envelope view off (selecting the
        /// combination radio), stores the combination and, in combination mode, recalculates.
        /// </summary>
        private void AnalysisCombCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isSyncingCaseCombSelectors)
                return;

            if (AnalysisCombCombo == null)
                return;

            // A cleared selection is ignored, and the previous combination is kept.
            var c = AnalysisCombCombo.SelectedItem as LoadCombination;
            if (c == null)
                return;

            bool envelopeWasOn = ShowEnvelopeCheck != null && ShowEnvelopeCheck.IsChecked == true;
            if (envelopeWasOn)
            {
                ShowEnvelopeCheck.IsChecked = false;
                _showEnvelope = false;

                if (CombRadio != null)
                    CombRadio.IsChecked = true;
            }

            // The combination is stored even outside combination mode, so it is ready when the
            // mode switches.
            _activeCombination = c;

            bool combModeOn = CombRadio != null && CombRadio.IsChecked == true;
            // In case mode, without the envelope having been on, only the stored combination
            // changes. Nothing is recalculated.
            if (!combModeOn && !envelopeWasOn)
                return;

            EndLoadsEditing();
            _activeMode = AnalysisMode.Combination;

            if (AnalysisCaseCombo != null)
                AnalysisCaseCombo.IsEnabled = false;
            if (AnalysisCombCombo != null)
                AnalysisCombCombo.IsEnabled = true;

            ApplyLoadsFilterNowOrDefer();
            RedrawBeamSketch();
            Redraw();
            RequestAutoRecalc();
        }
        /// <summary>
        /// Envelope toggle: when on, shows the envelope over all cases (case mode, "All");
        /// when off, restores the case / combination selectors according to the radios.
        /// </summary>
        private void ShowEnvelopeCheck_Changed_UiBehavior(object sender, RoutedEventArgs e)
        {
            // Changes made by the case and combination handlers are ignored while they hold the
            // guard.
            if (_isSyncingCaseCombSelectors) return;

            // back-compat: keep _showEnvelope as the single internal flag
            bool on = ShowEnvelopeCheck != null && ShowEnvelopeCheck.IsChecked == true;
            _showEnvelope = on;

            try
            {
                _isSyncingCaseCombSelectors = true;

                if (on)
                {
                    _activeMode = AnalysisMode.Case;                       // we still solve by case; the resultant is an envelope view
                    _activeCaseKey = "All";

                    if (CaseRadio != null) CaseRadio.IsChecked = true;
                    if (CombRadio != null) CombRadio.IsChecked = false;
                    RefreshAnalysisCaseComboItems();
                    if (AnalysisCaseCombo != null)
                    {
                        AnalysisCaseCombo.IsEnabled = true;
                        AnalysisCaseCombo.SelectedValue = "All";
                    }

                    // Index -1 clears the case picked in Loads Definition while the envelope
                    // covers every case.
                    if (ActiveCaseCombo_LoadsTab != null)
                        ActiveCaseCombo_LoadsTab.SelectedIndex = -1;

                    if (ShowAllLoadsCheckBox != null) ShowAllLoadsCheckBox.IsChecked = true;
                    if (AnalysisCombCombo != null)
                    {
                        AnalysisCombCombo.SelectedIndex = -1;
                        AnalysisCombCombo.IsEnabled = false;
                    }
                }
                else
                {
                    // ---- Back to normal single-case display ----
                    if (AnalysisCombCombo != null)
                        AnalysisCombCombo.IsEnabled = CombRadio != null && CombRadio.IsChecked == true;
                    // A missing CaseRadio counts as case mode, so the case selector stays enabled.
                    if (AnalysisCaseCombo != null)
                        AnalysisCaseCombo.IsEnabled = CaseRadio == null || CaseRadio.IsChecked == true;
                }
            }
            finally
            {
                _isSyncingCaseCombSelectors = false;
            }

            // Invalidate envelopes cached (geometry or case set changed)
            try { InvalidateEnvelopeCache(); } catch { }

            // When the envelope is on, it is computed and drawn. Any failure falls back to a plain
            // redraw.
            if (on)
            {
                try { EnsureEnvelopesComputed(); } catch { }
                try { RedrawEnvelopeOrNormal(); }
                catch { Redraw(); }
            }
            else
            {
                Redraw();
                // Turning the envelope off triggers a recalculation only when auto-update is
                // checked.
                if (AutoUpdateCheckBox != null && AutoUpdateCheckBox.IsChecked == true)
                    RequestAutoRecalc();
            }
        }

        /// <summary>
        /// Loads Definition case selector: commits pending grid edits and recalculates.
        /// </summary>
        private void CaseCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any exception from a commit also skips the recalculation.
            try
            {
                // si había edición pendiente, aplicarla
                PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                SupportsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SupportsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                // opcionalmente, recalcular
                RequestAutoRecalc();
            }
            catch
            {
                // silencioso para evitar popups inesperados al cambiar de páginas
            }
        }
        /// <summary>
        /// Psi factor dropdown: stores the selected ψ factor and re-runs the analysis.
        /// </summary>
        private void PsiUseCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PsiUseCombo == null) return;
            var txt = (PsiUseCombo.SelectedItem as ComboBoxItem)?.Content as string;
            // Text that does not match, or no selection at all, falls through to Psi3.
            if (txt == "ψ0") _psiUse = PsiKind.Psi0;
            else if (txt == "ψ1") _psiUse = PsiKind.Psi1;
            else if (txt == "ψ2") _psiUse = PsiKind.Psi2;
            else _psiUse = PsiKind.Psi3;
            RequestAutoRecalc();
        }

        /// <summary>
        /// Design situation dropdown in the Loads toolbar: re-runs the analysis.
        /// </summary>
        private void DesignSituationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RequestAutoRecalc();
        }

        /// <summary>
        /// Material combo: schedules a recalculation and marks the project as modified.
        /// </summary>
        private void MaterialCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised before the window is loaded are ignored.
            if (!IsLoaded)
                return;

            // Material changed -> recalc needed (loads/analysis dependent)
            Dispatcher.BeginInvoke(new Action(() =>
            {
                CalculateButton_Click(null, null);
            }), System.Windows.Threading.DispatcherPriority.Background);

            MarkProjectDirty();
        }

        /// <summary>Returns the list of span lengths from the beam span editor.</summary>
        public List<double> GetSpanLengths()
        {
            // The order of _spans defines the 1-based span numbering used by HitTestSpanIndex.
            return _spans.Select(s => s.Length).ToList();
        }
        
        // ---------------- Design ----------------


        private void RecomputeDesignCapacitiesFromProfile(SteelProfile profile)
        {
            // Reset
            if (profile == null)
            {
                DesignMRd_kNm = null;
                DesignVRd_kN = null;
                DesignAvSourceInfo = null;
                DesignGovProfileName = null;
                RecomputeDesignUtilizationsAndPass();
                return;
            }

            // The name falls back from the profile name to the series, then to "(section)".
            DesignGovProfileName = profile.Profile ?? profile.Series ?? "(section)";

            string fallbackWhy;
            // When design cannot run, both capacities are cleared and the reason is kept in
            // DesignAvSourceInfo for display.
            if (!CanRunSteelCrossSectionDesign(profile, out fallbackWhy))
            {
                DesignMRd_kNm = null;
                DesignVRd_kN = null;
                DesignAvSourceInfo = fallbackWhy;
                RecomputeDesignUtilizationsAndPass();
                return;
            }

            // Bending capacity
            DesignMRd_kNm = Eurocode3.BendingResistance_MRd_kNm(profile, DesignFy_MPa, DesignGammaM);

            // Shear capacity
            string avInfo;
            // avInfo reports where the shear area came from. It is stored even when VRd is null.
            double? vrd = Eurocode3.ShearResistance_VRd_kN(profile, DesignFy_MPa, DesignGammaM, out avInfo);
            DesignVRd_kN = vrd;
            DesignAvSourceInfo = avInfo;

            RecomputeDesignUtilizationsAndPass();
        }
        // ---------------- Interno (extra) ----------------

        /// <summary>
        /// Sets the design summary values directly and refreshes utilizations.
        /// </summary>
        private void SetDesignSummaryDirect(string governingProfileName, double? MRd_kNm, double? VRd_kN, string avSourceInfo)
        {
            DesignGovProfileName = governingProfileName;
            DesignMRd_kNm = MRd_kNm;
            DesignVRd_kN = VRd_kN;
            DesignAvSourceInfo = avSourceInfo;

            RecomputeDesignUtilizationsAndPass();
        }

        /// <summary>Shared η ratios and pass flags.</summary>
        private void RecomputeDesignUtilizationsAndPass()
        {
            // The absolute MEd is used, so a negative moment is checked like a positive one. MRd
            // must be above zero, otherwise η is null and there is no division by zero.
            DesignEta_M = (DesignMEd_kNm.HasValue && DesignMRd_kNm.HasValue && DesignMRd_kNm.Value > 0)
                ? Math.Abs(DesignMEd_kNm.Value) / DesignMRd_kNm.Value
                : (double?)null;

            if (DesignVEd_kN.HasValue && DesignShearCheckAvailable)
            {
                Eurocode3.ShearUtilizationEta(DesignVEd_kN.Value, SelectedProfileDesign, DesignFy_MPa, DesignGammaM, out _);
                DesignEta_V = (DesignVRd_kN.HasValue && DesignVRd_kN.Value > 0)
                    ? Math.Abs(DesignVEd_kN.Value) / DesignVRd_kN.Value
                    : (double?)null;
            }
            else
                DesignEta_V = null;

            // The 1e-9 margin keeps a rounding result such as η = 1.0000000004 from failing. η =
            // 1.001 still fails.
            DesignPass_ULS = DesignMEd_kNm.HasValue && DesignEta_M.HasValue
                ? DesignEta_M.Value <= 1.0 + 1e-9
                : (bool?)null;

            // Shear pass stays null, not false, when VEd is missing, the shear check is
            // unavailable, or no VRd gave an η.
            if (!DesignVEd_kN.HasValue)
                DesignPass_Shear = null;
            else if (!DesignShearCheckAvailable)
                DesignPass_Shear = null;
            else if (!DesignEta_V.HasValue)
                DesignPass_Shear = null;
            else
                DesignPass_Shear = DesignEta_V.Value <= 1.0 + 1e-9;
        }


        // ---------------- Public API (UI wiring) ----------------

        /// <summary>
        /// Removes the profile override of a span (1-based index).
        /// </summary>
        public void ClearSpanProfileOverride(int spanIndex1Based)

        {
            // Indices of zero or less are ignored. Listeners are notified only when an override
            // was actually removed.
            if (spanIndex1Based <= 0)
                return;

            if (_spanProfileOverrides.Remove(spanIndex1Based))
                Raise(nameof(SpanProfileOverridesSummary));
        }
        // Notificación de cambios para bindings WPF
        private void Raise([CallerMemberName] string propertyName = "")
        {
            // An empty property name is dropped, because WPF reads an empty name as "all
            // properties changed".
            if (string.IsNullOrEmpty(propertyName))
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    
        private void AfterProfilesLoadedHook()
        {
            // Prefs are applied before the refresh, so both views filter on the restored
            // selection.
            TryLoadUserPrefsAndApply();

            _profilesView?.Refresh();
            _designProfilesView?.Refresh();
        }

        private void TryLoadUserPrefsAndApply()
        {
            // The flag is set before any work, so a throw further down still counts as applied.
            // Later profile loads never overwrite what the user has chosen since.
            if (_prefsAppliedOnce)
                return;
            _prefsAppliedOnce = true;

            try
            {
                // 0) Base por defecto ultra segura:
                //    apenas la librería está lista, se usa un perfil conocido y definido para poblar tramos/UI.
                SteelProfile defaultProfile = FindStartupDefaultProfile();
                // The default is applied first, so a section is selected even when the prefs file
                // is missing, empty or unreadable.
                if (defaultProfile != null)
                    ApplyStartupDefaultProfile(defaultProfile);

                // 1) Leer preferencias si existen
                if (!File.Exists(PrefsPath))
                {
                    // sin archivo: nos quedamos con el perfil por defecto
                    EnsureStartupSpanProfilesHaveValidSection();
                    return;
                }

                string json = File.ReadAllText(PrefsPath);
                UserPrefs prefs = JsonConvert.DeserializeObject<UserPrefs>(json);
                if (prefs == null)
                {
                    EnsureStartupSpanProfilesHaveValidSection();
                    return;
                }

                // 2) Restaurar preferencias "no dependientes" de las listas
                // Solver
                try
                {
                    // The solver is read from the raw JSON, not from UserPrefs. A missing key or
                    // any other text leaves the combo as it is.
                    var j = Newtonsoft.Json.Linq.JObject.Parse(json);
                    string solverString = (string)j["BeamSolver"];

                    if (BeamSolverComboBox != null &&
                        string.Equals(solverString, "Timoshenko", StringComparison.OrdinalIgnoreCase))
                    {
                        BeamSolverComboBox.SelectedIndex = 1; // asumiendo [0]=Euler–Bernoulli, [1]=Timoshenko
                    }
                    else if (BeamSolverComboBox != null &&
                             string.Equals(solverString, "EulerBernoulli", StringComparison.OrdinalIgnoreCase))
                    {
                        BeamSolverComboBox.SelectedIndex = 0;
                    }
                }
                catch { /* si falla, mantenemos default del ComboBox */ }

                ApplyLoadedUserPrefsExtended(prefs);

                // 3) Reaplicar último Perfil activo (promovido a Option profile por compatibilidad)
                SteelProfile startupProfile = null;
                try
                {
                    startupProfile = ResolveUserOptionProfile(LoadUserOptionsSettingsSafe());
                }
                catch
                {
                }

                // The option profile takes precedence. The saved StartupProfileName is only tried
                // when the option profile is null or has no area, and it is matched trimmed and
                // case-insensitive.
                if (!IsStartupAnalysisSafeProfile(startupProfile) &&
                    !string.IsNullOrWhiteSpace(prefs.StartupProfileName))
                {
                    string wanted = prefs.StartupProfileName.Trim();
                    startupProfile = _allProfiles?.FirstOrDefault(
                        p => p != null && string.Equals((p.Profile ?? string.Empty).Trim(), wanted, StringComparison.OrdinalIgnoreCase));
                }

                // When neither source gives a usable profile, the default found in step 0 is
                // applied again over whatever the prefs step selected.
                if (IsStartupAnalysisSafeProfile(startupProfile))
                {
                    ApplyStartupDefaultProfile(startupProfile);
                }
                else if (defaultProfile != null)
                {
                    ApplyStartupDefaultProfile(defaultProfile);
                }

                // 4) Garantizar una sección válida en todos los tramos.
                EnsureStartupSpanProfilesHaveValidSection();
            }
            catch
            {
                // fallback de seguridad: nunca dejamos la app sin sección válida
                try
                {
                    // In the error path the default is applied only when nothing is selected yet.
                    TrySelectDefaultProfileIpe300();
                    EnsureStartupSpanProfilesHaveValidSection();
                }
                catch { }
            }
        }

        private void TrySelectDefaultProfileIpe300()
        {
            try
            {
                SteelProfile defaultProfile = FindStartupDefaultProfile();
                if (defaultProfile == null)
                    return;

                // A profile already selected is kept. The default only fills an empty selection.
                if (SelectedProfileDesign == null)
                    ApplyStartupDefaultProfile(defaultProfile);

                EnsureStartupSpanProfilesHaveValidSection();
            }
            catch { }
        }

        private SteelProfile FindStartupDefaultProfile()
        {
            if (_allProfiles == null || _allProfiles.Count == 0)
                return null;

            // First preference: IPE300 when present.
            SteelProfile ipe300 = _allProfiles.FirstOrDefault(
                p => p != null && string.Equals((p.Profile ?? string.Empty).Trim(), "IPE300", StringComparison.OrdinalIgnoreCase));
            if (ipe300 != null)
                return ipe300;

            // Fallback: a conventional, analysis-safe section from the library list.
            return _allProfiles
                    .Where(IsStartupAnalysisSafeProfile)
                    .OrderBy(p => p, SteelProfileNaturalComparer.Instance)
                    .FirstOrDefault();
        }

        private static bool IsStartupAnalysisSafeProfile(SteelProfile profile)
        {
            if (profile == null)
                return false;

            double area = 0.0;
            if (profile.Az_m2.HasValue) area = Math.Max(area, profile.Az_m2.Value);
            if (profile.Ay_m2.HasValue) area = Math.Max(area, profile.Ay_m2.Value);
            if (profile.Ax_m2.HasValue) area = Math.Max(area, profile.Ax_m2.Value);

            // A profile counts as usable when the largest of Az, Ay and Ax is above 1e-12 m². If
            // all three are null or zero, the area stays 0 and the profile is rejected.
            return area > 1e-12;
        }

        private void ApplyStartupDefaultProfile(SteelProfile profile)
        {
            if (profile == null)
                return;

            // The number and the profile are both assigned, so the selected Profilnr and the
            // selected object stay in step.
            SelectedDesignProfilnr = profile.Profilnr;
            SelectedProfileDesign = profile;
        }

        private void EnsureStartupSpanProfilesHaveValidSection()
        {
            try
            {
                if (SpanProfiles == null || SpanProfiles.Count == 0)
                    return;

                SteelProfile startupProfile = null;
                try
                {
                    startupProfile = ResolveUserOptionProfile(LoadUserOptionsSettingsSafe());
                }
                catch
                {
                }

                // This resolves the profile in the same order as startup: the option profile
                // first, then the library default.
                if (!IsStartupAnalysisSafeProfile(startupProfile))
                    startupProfile = FindStartupDefaultProfile();

                if (startupProfile == null)
                    return;

                // Every invalid row gets this same profile number.
                int? startupPnr = startupProfile.Profilnr;
                bool changed = false;

                foreach (var row in SpanProfiles)
                {
                    if (row == null)
                        continue;

                    SteelProfile rowProfile = null;
                    if (row.Profilnr.HasValue)
                        rowProfile = GetProfileByProfilnrOrNull(row.Profilnr.Value);

                    // A row is reset when it has no Profilnr, when the number is not found, or
                    // when the profile has no area. Rows that already have a usable profile are
                    // left alone.
                    if (!IsStartupAnalysisSafeProfile(rowProfile))
                    {
                        row.Profilnr = startupPnr;
                        row.ResolveProfileLabel(SteelProfiles);
                        TrySetSpanProfileOverride(row.SpanNo, startupPnr);
                        changed = true;
                    }
                }

                // The design selection is replaced only when it has no usable area.
                if (!IsStartupAnalysisSafeProfile(SelectedProfileDesign))
                    ApplyStartupDefaultProfile(startupProfile);

                // The grid and active span are refreshed only when at least one row was reset.
                if (changed)
                {
                    RefreshSpanProfilesViewAndGrid();
                    UpdateActiveSpanProfile();
                }
            }
            catch { }
        }

        /// <summary>
        /// Enfoca el item seleccionado en la lista de perfiles si existe en la lista completa.
        /// No obliga a scrollear si ya está visible.
        /// </summary>
        private void ScrollToSelectedProfile()
        {
            try
            {
                if (ProfilesListBox == null)
                    return;

                if (SelectedDesignProfilnr == null)
                    return;

                // The target must exist in the full list. The scroll is deferred at Background
                // priority, after layout work already queued.
                var item = _allProfiles?.FirstOrDefault(p => p.Profilnr == SelectedDesignProfilnr.Value);
                if (item == null)
                    return;

                // Hacemos visible el item
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ProfilesListBox.ScrollIntoView(item);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }


        private void InitDesignPickers()
        {
            // 1) llenar series
            DesignSeriesOptions.Clear();
            // Blank series are skipped. Duplicates differing only in case collapse to one, sorted
            // case-insensitive.
            foreach (var s in _allProfiles
                                .Select(p => p.Series)
                                .Where(s => !string.IsNullOrWhiteSpace(s))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
            {
                DesignSeriesOptions.Add(s);
            }

            // 2) preparar vista
            _designProfilesView = new ListCollectionView(_allProfiles);
            _designProfilesView.Filter = FilterDesignProfiles;
            Raise(nameof(DesignProfilesView));

            // 3) si ya hay algo seleccionado (del arranque o de prefs), mantenerlo
            if (SelectedProfileDesign != null)
            {
                // The backing fields are written and raised by hand rather than set through the
                // properties.
                _selectedDesignSeries = SelectedProfileDesign.Series;
                Raise(nameof(SelectedDesignSeries));

                _selectedDesignProfilnr = SelectedProfileDesign.Profilnr;
                Raise(nameof(SelectedDesignProfilnr));
            }
            else
            {
                // With no series at all this is null, and the query below then matches profiles
                // whose Series is null.
                _selectedDesignSeries = DesignSeriesOptions.FirstOrDefault();
                Raise(nameof(SelectedDesignSeries));

                var firstForSeries = _allProfiles
                    .Where(p => string.Equals(p.Series, _selectedDesignSeries, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p.Profile, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();

                if (firstForSeries != null)
                {
                    _selectedDesignProfilnr = firstForSeries.Profilnr;
                    Raise(nameof(SelectedDesignProfilnr));

                    _selectedProfileDesign = firstForSeries;
                    Raise(nameof(SelectedProfileDesign));
                }
            }

            _designProfilesView.Refresh();
        }


        private void ApplySelectedProfileToGeometry(SteelProfile profile, int spanIndex1Based)
        {
        }

        /// <summary>
        /// Convierte una coordenada X horizontal (metros) en un índice de tramo (1-based),
        /// usando las longitudes definidas en SpanEditor (_spans).
        /// Devuelve null si cae fuera del conjunto de tramos.
        /// </summary>
        public int? HitTestSpanIndex(double x_m)
        {
            var lengths = GetSpanLengths();
            if (lengths == null || lengths.Count == 0)
                return null;

            double acc = 0;
            for (int i = 0; i < lengths.Count; i++)
            {
                double left = acc;
                double right = acc + lengths[i];

                // Both ends get a 1e-9 m tolerance, and the first matching span wins, so a point
                // on a shared support goes to the left span. With spans [4, 6], x = 4 gives 1, x =
                // 7 gives 2, x = 10.0000000005 gives 2, and x = -0.1 gives null.
                if (x_m >= left - 1e-9 && x_m <= right + 1e-9)
                    return i + 1; // 1-based

                acc = right;
            }

            return null;
        }
    }
}
