using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using FemBeam.CoreModel;
using FemBeam.Design;
using static FemBeam.Design.Eurocode3;
using static FemBeam.Design.LateralTorsionalBuckling;
using FemBeam.BeamGeometry; // SteelProfile


namespace FemBeam.Views
{
    public partial class AdvancedDesignWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Restores Advanced Design page inputs from MainWindow active-file caches.
        /// Must NOT invoke MarkDirty(), apply result back into MainWindow or write the project cache.
        /// Span geometry remains owned by the project structural data; this method only restores per-span
        /// input metadata against the current structure.
        /// </summary>
        private void RestoreFromMainWindowPersistedCache(List<double> spans)
        {
            try
            {
                if (_mw == null)
                    return;

                _suspendAutoRefresh = true;
                try
                {
                    var compute = _mw.GetAdvancedDesignComputeSettingsCache();
                    if (compute != null)
                    {
                        ApplyComputeSettingsSnapshot(compute);
                    }
                    else
                    {
                        // Match MainWindow code-defaults behavior when the compute cache is missing.
                        TopFlangeRestrained_SaggingNoLTB = GetTopFlangeRuleFromMainWindowOrDefault();
                    }

                    var inputs = _mw.GetAdvancedDesignSpanLtbInputsCache();
                    if (inputs == null || inputs.Count == 0)
                        return;

                    foreach (var snap in inputs)
                    {
                        if (snap == null)
                            continue;
                        if (snap.SpanIndex < 1)
                            continue;
                        if (spans == null || snap.SpanIndex > spans.Count)
                            continue; // Do not restore stale rows against a changed structure.

                        var row = SpanLtbInputs.FirstOrDefault(x => x != null && x.SpanIndex == snap.SpanIndex);
                        if (row == null)
                            continue;

                        row.Lb_m = snap.Lb_m;
                        row.LbManuallyOverridden = snap.LbManuallyOverridden;

                        row.UseSegments = snap.UseSegments;
                        row.RestraintsRelText = snap.RestraintsRelText ?? "";
                        row.Segs = snap.Segs;

                        row.BucklingCurve = snap.BucklingCurve;
                        row.EditMaterialEG = snap.EditMaterialEG;
                        row.E_MPa = snap.E_MPa;
                        row.G_MPa = snap.G_MPa;

                        row.kLTB = snap.kLTB;
                        row.kw = snap.kw;
                        row.PsiOverride = snap.PsiOverride;

                        row.C1Override = snap.C1Override;
                        row.C2Override = snap.C2Override;
                        row.C3Override = snap.C3Override;
                        row.LoadPoint = snap.LoadPoint;
                        row.CustomZg_mm = snap.Zg_mm;
                        row.CustomZj_mm = snap.Zj_mm;

                        row.IsCantilever = snap.IsCantilever;
                        row.CantileverManuallyOverridden = snap.CantileverManuallyOverridden;

                        if (!string.IsNullOrWhiteSpace(snap.CantileverLoad))
                        {
                            try
                            {
                                if (Enum.TryParse(snap.CantileverLoad, true, out CantileverTransverseLoad cl))
                                    row.CantileverLoad = cl;
                            }
                            catch { }
                        }

                        row.CFactorMethodOverride = ParseCFactorMethodOrNull(snap.CFactorMethod);
                        row.DefaultC2ModeOverride = ParseDefaultC2ModeOrNull(snap.DefaultC2Mode);

                        // These textboxes track raw string for validation; keep them aligned for "*Used" labels.
                        row.PsiRaw = snap.PsiRaw;
                        row.ManualC1Raw = snap.ManualC1;
                        row.ManualC2Raw = snap.ManualC2;
                        row.ManualC3Raw = snap.ManualC3;

                        // Quarter moments restored from Results cache
                        row.AnnexIMomentsManuallyOverridden = snap.AnnexIMomentsManuallyOverridden;
                        row.MmaxSigned_kNm = snap.MmaxSigned_kNm;
                        row.M025_kNm = snap.M025_kNm;
                        row.M05_kNm = snap.M05_kNm;
                        row.M075_kNm = snap.M075_kNm;
                    }
                }
                finally
                {
                    _suspendAutoRefresh = false;
                }
            }
            catch
            {
                // Best effort only: keep defaults if cache contains unexpected values.
            }
        }

/// <summary>
/// Applies a span cross-section class selection initiated from MainWindow (Superstructure tab).
/// Assumption (per project workflow): this dialog represents a single MCA design combination,
/// hence a single governing section classification per span.
///
/// This method does not refresh the result table immediately; it queues a refresh once the UI is idle
/// so both UIs remain synchronized.
/// </summary>
public void ApplySpanSectionClassFromMainWindow(int spanNo1Based, SectionClass cls)
{
    try
    {
        if (spanNo1Based < 1)
            return;

        if (SpanLtbInputs == null)
            return;

        var row = SpanLtbInputs.FirstOrDefault(x => x != null && x.SpanIndex == spanNo1Based);
        if (row == null)
            return;

        _suspendAutoRefresh = true;
        try
        {
            // Update governing class
            row.SectionClass = cls;

            // Refresh derived directional classes so Class (Major) / Class (Minor) match MainWindow.
            // This keeps Advanced Design consistent with MainWindow's "effective section" assumption.
            RefreshDirectionalClassesFromMainWindow(row, spanNo1Based);
        }
        finally
        {
            _suspendAutoRefresh = false;
        }

        // Queue a refresh AFTER the main tab has finished its refresh to avoid overwriting
        // the just-queued request (e.g. restraint/segment changes).
        QueueRefreshAfterUiIdle();
    }
    catch { /* keep UX smooth */ }
}

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
{
    if (_skipClosingPrompt)
    {
        base.OnClosing(e);
        return;
    }

    if (_isDirty)
    {
        var r = MessageBox.Show(
            "Keep changes?",
            "Advanced Design",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (r == MessageBoxResult.Yes)
        {
            if (!TryApplyAndPersistChanges(showErrors: true))
            {
                e.Cancel = true;
                return;
            }
        }
        // else: close window without applying pending changes
    }

    base.OnClosing(e);
}


private void OkButton_Click(object sender, RoutedEventArgs e)
{
    if (!TryApplyAndPersistChanges(showErrors: true))
        return;

    _skipClosingPrompt = true;
    try
    {
        DialogResult = true;
        Close();
    }
    finally
    {
        _skipClosingPrompt = false;
    }
}

private void CancelButton_Click(object sender, RoutedEventArgs e)
{
    if (_isDirty)
    {
        var r = MessageBox.Show(
            "Keep changes?",
            "Advanced Design",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (r == MessageBoxResult.Yes)
        {
            if (!TryApplyAndPersistChanges(showErrors: true))
                return; // keep the dialog open if apply fails

            _skipClosingPrompt = true;
            try
            {
                DialogResult = true;
                Close();
            }
            finally
            {
                _skipClosingPrompt = false;
            }
            return;
        }
    }

    _skipClosingPrompt = true;
    try
    {
        DialogResult = false; // treat as close without applying
        Close();
    }
    finally
    {
        _skipClosingPrompt = false;
    }
}


private bool TryApplyAndPersistChanges(bool showErrors)
{
    try
    {
        SafeCommitLtbGridEdits();
        NormalizeSpanInputOverrides();

        // Advanced Design owns the Top-flange rule checkbox.
        // Persist it before computing/applying so closing the dialog cannot demote it to a stale read-only mirror.
        try
        {
            _mw.UpdateAdvancedDesignTopFlangeRule(TopFlangeRestrained_SaggingNoLTB);
        }
        catch { }

        // Persist settings by writing into MainWindow cache models.
        // If grids haven't been computed yet (e.g., user never refreshed), or an edit's refresh is still queued, compute once.
        SaveToCache();

        if (_lastEngineResult == null || _ltbRefreshQueued)
            RefreshNow();

        if (_lastEngineResult == null)
            throw new InvalidOperationException("Advanced design result is not available.");

        var spanSnapshot = BuildPersistableSpanSnapshots(_lastEngineResult.SpanSnapshots);

        var apply = new FemBeam.AdvancedDesign.AdvancedDesignApplyResult
        {
            SpanInputs = BuildEngineSpanInputs(),
            LtbRows = _lastEngineResult.LtbRows,
            ReportRows = _lastEngineResult.ReportRows,
            SpanSnapshots = spanSnapshot
        };

        // The sections and classes chosen here go to the span rows.
        ApplyProfilesAndClassesToMainWindow();

        // Persist results into the Results tab model. Failure here should not lose changes.
        try { _mw.ApplyAdvancedDesignResult(apply); } catch { /* ignore */ }

        _isDirty = false;
        return true;
    }
    catch (Exception ex)
    {
        if (showErrors)
            MessageBox.Show("Failed to apply changes: " + ex.Message);
        return false;
    }
}

private void MarkDirtyAndRefresh()
{
    if (_suspendAutoRefresh)
        return;

    _isDirty = true;
    QueueRefresh();
}



        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshNow();
        }

        private void BuildSpanOptions()
        {
            SpanOptions.Clear();
            SpanOptions.Add("All");

            var spans = _mw.GetSpanLengths_ForAdvancedDesign();
            if (spans == null) return;

            for (int i = 0; i < spans.Count; i++)
                SpanOptions.Add((i + 1).ToString(CultureInfo.InvariantCulture));

            SelectedSpan = "All"; // default
        }

        private void QueueRefresh()
        {
            if (_suspendAutoRefresh)
                return;

            if (_ltbRefreshQueued) return;
            _ltbRefreshQueued = true;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                _ltbRefreshQueued = false;

                // Commit any active edit so the binding sees the latest value.
                // If a DataGrid still has an uncommitted editor during the dispatcher callback,
                // WPF can throw: "Process reentrancy not supported".
                if (!SafeCommitLtbGridEdits())
                {
                    // Re-queue; by then the template is usually committed.
                    QueueRefresh();
                    return;
                }

                RefreshNow();
            }), DispatcherPriority.Background);
        }

        
        private bool SafeCommitLtbGridEdits()
        {
            try
            {
                if (LtbGrid == null) return true;

                bool cellOk = LtbGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                bool rowOk = LtbGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                return cellOk && rowOk;
            }
            catch
            {
                return false;
            }
        }

private void LtbGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            MarkDirtyAndRefresh();
        }


        private void LtbGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // Checkbox edits often arrive at row/cell commit rather than PreviewMouseLeftButtonUp.
            MarkDirtyAndRefresh();
        }
private void LtbGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            // Intentionally do not auto-refresh here.
            // Recomputing/rebinding the grid on simple focus movement can cancel an active checkbox edit.
            // Changes are refreshed on commit instead.
        }


        /// <summary>
        /// Selects the row under the mouse so the row context menu acts on it.
        /// </summary>
        private void LtbGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (LtbGrid == null)
                    return;

                DependencyObject dep = e.OriginalSource as DependencyObject;
                if (dep == null)
                    return;

                var row = ItemsControl.ContainerFromElement(LtbGrid, dep) as DataGridRow;
                if (row != null)
                {
                    row.IsSelected = true;
                    LtbGrid.SelectedItem = row.Item;
                    LtbGrid.Focus();
                }
            }
            catch
            {
            }
        }

        private void DesignGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (DesignGrid == null)
                    return;

                DependencyObject dep = e.OriginalSource as DependencyObject;
                if (dep == null)
                    return;

                var row = ItemsControl.ContainerFromElement(DesignGrid, dep) as DataGridRow;
                if (row != null)
                {
                    row.IsSelected = true;
                    DesignGrid.SelectedItem = row.Item;
                    DesignGrid.Focus();
                }
            }
            catch
            {
            }
        }

// ----------------------------
        // Section table: column visibility context menu
        // ----------------------------
        private void SectionPropsGrid_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (SectionPropsGrid == null) return;

                var dep = e.OriginalSource as DependencyObject;
                if (dep == null) return;

                var header = dep as DataGridColumnHeader ?? FindVisualParent<DataGridColumnHeader>(dep);
                if (header == null || header.Column == null) return;

                OpenSectionPropsColumnMenu(header);
                e.Handled = true;
            }
            catch
            {
            }
        }

private void OpenSectionPropsColumnMenu(DataGridColumnHeader placementHeader)
{
    if (SectionPropsGrid == null || placementHeader == null)
        return;

    var cm = new ContextMenu
    {
        PlacementTarget = placementHeader,
        Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
    };

    cm.Items.Add(new MenuItem
    {
        Header = "Section-property columns",
        IsEnabled = false,
        FontWeight = FontWeights.SemiBold
    });

    var showAll = new MenuItem { Header = "Show all columns" };
    showAll.Click += ShowAllSectionPropsColumns_Click;
    cm.Items.Add(showAll);
    cm.Items.Add(new Separator());

    foreach (var col in SectionPropsGrid.Columns.OrderBy(c => c.DisplayIndex))
    {
        var item = new MenuItem
        {
            Header = GetDataGridColumnHeaderText(col),
            IsCheckable = true,
            IsChecked = col.Visibility == Visibility.Visible,
            StaysOpenOnClick = true,
            Tag = col,
            ToolTip = "Checked = visible"
        };
        item.Click += SectionPropsColumnVisibility_Click;
        cm.Items.Add(item);
    }

    cm.IsOpen = true;
}

        private void SectionPropsColumnVisibility_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = sender as MenuItem;
                var col = item != null ? item.Tag as DataGridColumn : null;
                if (item == null || col == null || SectionPropsGrid == null) return;

                bool show = item.IsChecked;
                if (!show)
                {
                    int visibleCount = SectionPropsGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
                    if (visibleCount <= 1)
                    {
                        item.IsChecked = true;
                        System.Media.SystemSounds.Beep.Play();
                        return;
                    }
                }

                col.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
            }
        }

        private void ShowAllSectionPropsColumns_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SectionPropsGrid == null) return;
                foreach (var col in SectionPropsGrid.Columns)
                    col.Visibility = Visibility.Visible;
            }
            catch
            {
            }
        }

private static string GetDataGridColumnHeaderText(DataGridColumn column)
{
    if (column == null || column.Header == null)
        return "(unnamed column)";

    // Most columns use a plain string header.
    var s0 = column.Header as string;
    if (!string.IsNullOrWhiteSpace(s0))
        return s0;

    // Styled headers can be TextBlock hosts.
    var tb = column.Header as TextBlock;
    if (tb != null && !string.IsNullOrWhiteSpace(tb.Text))
        return tb.Text;

    // Some controls expose the actual header via Content.
    var cc = column.Header as ContentControl;
    if (cc != null && cc.Content != null)
    {
        var s1 = Convert.ToString(cc.Content, CultureInfo.CurrentCulture);
        if (!string.IsNullOrWhiteSpace(s1))
            return s1;
    }

    // Fallback: use the object text representation.
    var s2 = Convert.ToString(column.Header, CultureInfo.CurrentCulture);
    if (!string.IsNullOrWhiteSpace(s2))
        return s2;

    return "(unnamed column)";
}


        private void OpenCFactors_FromDesignRow_Click(object sender, RoutedEventArgs e)
        {
            // Commit in-progress edits before reading/writing anything.
            try
            {
                DesignGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                DesignGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                LtbGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                LtbGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch
            {
            }

            // 1) Identify the governing combination from the row.
            var adRow = DesignGrid?.SelectedItem as AdvancedDesignRow;
            if (adRow == null)
            {
                MessageBox.Show("No design row selected.");
                return;
            }

            int spanIndex = adRow.SpanIndex;
            if (spanIndex < 1)
            {
                MessageBox.Show("Invalid span index in selected row.");
                return;
            }

            var combName = (adRow.CombinationName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(combName))
            {
                MessageBox.Show("Selected row has no combination name.");
                return;
            }

            var comb = (_mw.LoadCombinations ?? new System.Collections.ObjectModel.ObservableCollection<LoadCombination>())
                       .Where(c => c != null && !c.IsEmpty(1e-12))
                       .ToList()
                       .FirstOrDefault(c => string.Equals((c.Name ?? "").Trim(), combName, StringComparison.OrdinalIgnoreCase));

            if (comb == null)
            {
                MessageBox.Show("Could not find the combination '" + combName + "' in the project combinations.");
                return;
            }

            // 2) Identify the span input row + resolve the effective profile for that span.
            var spanInput = (SpanLtbInputs != null) ? SpanLtbInputs.FirstOrDefault(x => x != null && x.SpanIndex == spanIndex) : null;
            if (spanInput == null)
            {
                MessageBox.Show("No Span LTB input row found for span " + spanIndex + ".");
                return;
            }

            var fallbackProfile = GetGlobalProfileFallback();

            SteelProfile profile;
            if (!spanInput.ProfileManuallyOverridden || spanInput.ProfileOverride == null)
                profile = GetSpanProfileFromMainWindow(spanInput.SpanIndex, fallbackProfile) ?? fallbackProfile;
            else
                profile = spanInput.ProfileOverride;

            if (profile == null)
            {
                MessageBox.Show("No profile available for this span.");
                return;
            }

            double lb_m = (spanInput.Lb_m.HasValue && spanInput.Lb_m.Value > 1e-9) ? spanInput.Lb_m.Value : Math.Max(0.1, spanInput.Lspan_m);
            var mat = GetMaterialDefaultsOrFallback();
            double E_MPa = (spanInput.EditMaterialEG && spanInput.E_MPa > 1e-6) ? spanInput.E_MPa : mat.E_MPa;
            double G_MPa = (spanInput.EditMaterialEG && spanInput.G_MPa > 1e-6) ? spanInput.G_MPa : mat.G_MPa;

            double psiDefault = spanInput.PsiOverride.HasValue ? spanInput.PsiOverride.Value : (spanInput.PsiLT.HasValue ? spanInput.PsiLT.Value : 1.0);

            // 3) Annex I quarter moments (needed for CLT and payload updates).
            bool isCantilever = false;
            bool canComputeBMD = false;

            double M025 = spanInput.M025_kNm.GetValueOrDefault();
            double M05  = spanInput.M05_kNm.GetValueOrDefault();
            double M075 = spanInput.M075_kNm.GetValueOrDefault();
            double Mmax = spanInput.MmaxSigned_kNm.GetValueOrDefault();

            try
            {
                var spans = _mw.GetSpanLengths_ForAdvancedDesign();
                if (spans != null && spanIndex >= 1 && spanIndex <= spans.Count)
                {
                    var r = GetSpanRange(spans, spanIndex);
                    double span_x0 = r.X0;
                    double span_x1 = r.X1;
                    bool is1st = (spanIndex == 1);

                    BeamResult sol;
                    if (_mw.TrySolveCombination_ForAdvancedDesign(comb, out sol) && sol != null)
                    {
                        canComputeBMD = true;

// Auto-detect cantilever for cover/logic; UI can still override the resulting state.
				isCantilever = (_mw != null) && _mw.IsCantileverSpan(sol, span_x0, span_x1, null);

                        var qm = FemBeam.Design.AdvancedDesignPipeline.GetAnnexIQuarterMomentsForSpan(sol, span_x0, span_x1, is1st);
                        M025 = qm.M025_kNm; M05 = qm.M05_kNm; M075 = qm.M075_kNm; Mmax = qm.Mmax_kNm;

                        // Update everything in one shot so the dialog cannot open “half-computed”.
                        _suspendAutoRefresh = true;
                        try
                        {
                            spanInput.MmaxSigned_kNm = Mmax;
                            spanInput.M025_kNm = M025;
                            spanInput.M05_kNm  = M05;
                            spanInput.M075_kNm = M075;
                            // Only auto-update cantilever if the user has not explicitly overridden it for this span.
                            if (!spanInput.CantileverManuallyOverridden)
                                spanInput.IsCantilever = isCantilever;
                        }
                        finally { _suspendAutoRefresh = false; }
                    }
                }
            }
            catch
            {
                // Best-effort; C-factors dialog will still work but will show placeholder BMD signs unless corrected.
            }

            // If cantilever was auto-detected, keep spanInput aligned unless the user explicitly overrode it.
            bool isCantileverResolved = spanInput.CantileverManuallyOverridden
                ? spanInput.IsCantilever
                : (canComputeBMD ? isCantilever : spanInput.IsCantilever);

            // 4) Build the C-factors VM seeded from the governing row + span settings.
            var vm = new LtbFactorsWindow.Vm
            {
                TitleLine = "C-factors / Mcr calculator",
                SubtitleLine = string.Format(CultureInfo.InvariantCulture, "Span {0}: {1} / {2}", spanInput.SpanIndex, SafeProfileName(profile), combName),

                Profile = profile,
                Lb_m = lb_m,
                kLTB = (spanInput.kLTB > 1e-9) ? spanInput.kLTB : 1.0,
                kw = (spanInput.kw > 1e-9) ? spanInput.kw : 1.0,
                E_MPa = E_MPa,
                G_MPa = G_MPa,

                IsCantilever = isCantileverResolved,
                CantileverLoad = spanInput.CantileverLoad,
                LoadPoint = spanInput.LoadPoint,
                Zg_mm = spanInput.CustomZg_mm ?? 0.0,
                Zj_mm = spanInput.CustomZj_mm ?? 0.0,

                Psi = psiDefault,
                Mmax_kNm = Mmax,

                M025_kNm = M025,
                M05_kNm  = M05,
                M075_kNm = M075
            };

            // Prefer the cached override values (if present).
            if (spanInput.C1Override.HasValue || spanInput.C2Override.HasValue || spanInput.C3Override.HasValue)
            {
                vm.SelectedMethod = LtbFactorsWindow.CFactorMethod.Manual;
                if (spanInput.C1Override.HasValue) vm.ManualC1 = spanInput.C1Override.Value;
                if (spanInput.C2Override.HasValue) vm.ManualC2 = spanInput.C2Override.Value;
                if (spanInput.C3Override.HasValue) vm.ManualC3 = spanInput.C3Override.Value;
            }
            else
            {
                vm.SelectedMethod = isCantileverResolved
                    ? LtbFactorsWindow.CFactorMethod.Annex_B_B1_BS_EN_1993_1_1_2005
                    : LtbFactorsWindow.CFactorMethod.Annex_A_BS_EN_1993_1_1_2005;

                // Default C2 policy: inherit Advanced Design input.
                if (spanInput.LoadPoint == LoadApplicationPoint.Center)
                    vm.DefaultC2Mode = LtbFactorsWindow.DefaultC2ModeKind.Mid;
                else
                    vm.DefaultC2Mode = LtbFactorsWindow.DefaultC2ModeKind.Quarter;
            }

            vm.Recalculate();

            var dlg = new LtbFactorsWindow(vm)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            bool ok = dlg.ShowDialog() == true;
            if (!ok) return;

            // 5) Apply results back into the span input (then let SaveToCache() write them into MainWindow rows).
            _suspendAutoRefresh = true;
            try
            {
                if (spanInput.IsCantilever != vm.IsCantilever)
                {
                    spanInput.IsCantilever = vm.IsCantilever;
                    spanInput.CantileverManuallyOverridden = true;
                }

                spanInput.CantileverLoad = vm.CantileverLoad;

                // Quarter moments (signed) typed in the dialog must be the basis for redistribution and governance.
                spanInput.M025_kNm = vm.M025_kNm;
                spanInput.M05_kNm = vm.M05_kNm;
                spanInput.M075_kNm = vm.M075_kNm;

                // Persist factorised Mcr basis into the span row so the main grid and payload remain consistent.
                spanInput.C1Override = vm.C1Calc;
                spanInput.C2Override = vm.C2Calc;
                spanInput.C3Override = vm.C3Calc;

                spanInput.LoadPoint = vm.LoadPoint;
                spanInput.CustomZg_mm = vm.Zg_mm;
                spanInput.CustomZj_mm = vm.Zj_mm;

                // Keep kLTB, kw, Lb aligned with the dialog basis.
                spanInput.Lb_m = vm.Lb_m;
                spanInput.kLTB = vm.kLTB;
                spanInput.kw = vm.kw;

                // Cache displayed Mcr and μcr for reporting/payload and grid tooltips.
                spanInput.McrUsed_kNm = vm.Mcr_kNm;
                spanInput.MuCrUsed = vm.MuCr;

// Store CLT factors (kw, zg, zj) for display requirements.
spanInput.KappaWtUsed = vm.KappaWt;
spanInput.ZetaGUsed = vm.ZetaG;
spanInput.ZetaJUsed = vm.ZetaJ;

            }
            finally { _suspendAutoRefresh = false; }


            _isDirty = true;
            QueueRefreshAfterUiIdle();

        }

        /// <summary>
        /// Resolves the combination corresponding to the span's worst EtaLT in the Advanced Design grid,
        /// using the DesignRows entry for the governing M path of that span.
        /// </summary>
        private LoadCombination TryResolveWorstEtaLtCombinationForSpan(int spanIndex, List<LoadCombination> all, out double worstEtaLT)
        {
            worstEtaLT = double.NaN;

            try
            {
                if (DesignRows == null || DesignRows.Count == 0)
                    return null;

                AdvancedDesignRow best = null;
                foreach (var r in DesignRows)
                {
                    if (r == null) continue;
                    if (r.SpanIndex != spanIndex) continue;

                    // Use Governing=="Mmax" as a guard so we never accidentally treat MEd rows as EtaLT drivers.
                    if (!string.Equals(r.Governing ?? "", "Mmax", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!r.EtaLT.HasValue) continue;

                    double e = r.EtaLT.Value;
                    if (double.IsNaN(e) || double.IsInfinity(e))
                        continue;

                    if (best == null || e > best.EtaLT.Value)
                        best = r;
                }

                if (best == null) return null;

                worstEtaLT = best.EtaLT.Value;

                string combName = (best.CombinationName ?? "").Trim();
                if (string.IsNullOrWhiteSpace(combName))
                    return null;

                // Match by name (case-insensitive) and ensure non-empty.
                if (all == null) return null;

                return all.FirstOrDefault(c => c != null
                    && !c.IsEmpty(1e-12)
                    && string.Equals((c.Name ?? "").Trim(), combName, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                worstEtaLT = double.NaN;
                return null;
            }
        }

        private static TParent FindVisualParent<TParent>(DependencyObject child) where TParent : DependencyObject
        {
            while (child != null)
            {
                var parent = child as TParent;
                if (parent != null) return parent;
                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }

            return null;
        }
    }
}
