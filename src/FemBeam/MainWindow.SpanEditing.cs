/*
 * Handles the spans part of the main window: the spans grid, the profile picker and filter, and
 * adding and removing spans. Span geometry (length, hinges, hinge offsets) lives in _spans, while
 * SpanProfiles holds one grid row per span with its profile, section class, camber, material and
 * classification. SyncSpanProfilesFromSpans rebuilds the rows from _spans, keyed by span number,
 * and SyncSpansFromSpanProfiles writes row geometry back into _spans. The add and remove handlers
 * change _spans, rebuild rows, supports, elastic support rows, span split cases and load cases in
 * that order, then redraw, request a recalculation and pick the active span. Grid edits are
 * committed explicitly before values are read, and most handlers return early until the window is
 * loaded.
 */
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using static FemBeam.Design.Eurocode3;
using FemBeam.FrameEngine;
using FemBeam.TemporaryStructures;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider
    {
        /// <summary>
        /// Only a profile the user picks makes that row's span active and selected. The picked
        /// value is then pushed into the row and the grid's edit is committed, and any exception
        /// from the grid is ignored.
        /// </summary>
        private void SpansGrid_ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            if (_uiInitializing || _isApplyingProjectSnapshot) return;
            if (sender is not ComboBox combo) return;
            if (combo.DataContext is not SpanProfileRow row) return;
            // Rows rebuilt by the grid (Items.Refresh) select their profile too: only the user's pick activates the span.
            if (!combo.IsDropDownOpen && !combo.IsKeyboardFocusWithin) return;

            ActiveSpanNo = row.SpanNo;

            try
            {
                // The row is selected only when it differs from the current one, so the grid
                // selection matches the active span; a failure here does not stop the profile from
                // being written below.
                if (SpansGrid != null && SpansGrid.SelectedItem != row)
                    SpansGrid.SelectedItem = row;
            }
            catch
            {
            }

            // IMPORTANT: We are inside SelectionChanged for a ComboBox hosted in a DataGrid.
            // Updating the binding source here forces DataGrid cell/row editing changes immediately.
            try
            {
                // Pushes SelectedValue into the row right away instead of waiting for the grid to
                // commit when the cell loses focus.
                combo.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();

                // Ensure the DataGrid leaves its own editing pipeline.
                SpansGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                // Committing the row after the cell ends the whole row edit, so the grid is not
                // left in editing mode.
                SpansGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch
            {
            }
        }

        private void ProfilesListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!IsLoaded) return;
            // Double-click does the same as the apply-to-active-span button.
            ApplySelectedProfileToActiveSpan();
        }

        private void ProfileFilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A missing box counts as empty filter text; refreshing the view applies the new
            // filter text to the profile list.
            ProfileFilterText = ProfileFilterBox?.Text ?? string.Empty;
            try { _profilesView?.Refresh(); } catch { }
        }

        private void ProfileFilterBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e == null) return;
            if (e.Key is System.Windows.Input.Key.Escape)
            {
                // Setting Text also raises TextChanged, but the explicit clear and refresh still
                // run when the box is missing.
                if (ProfileFilterBox != null) ProfileFilterBox.Text = string.Empty;
                ProfileFilterText = string.Empty;
                try { _profilesView?.Refresh(); } catch { }
                // Marks Escape as handled so the key goes no further once it has cleared the
                // filter.
                e.Handled = true;
            }
        }
private void ApplyProfileToActiveSpan_Click(object sender, RoutedEventArgs e)
        {
            ApplySelectedProfileToActiveSpan();
        }

        private void ApplyProfileToAllSpans_Click(object sender, RoutedEventArgs e)
        {
            ApplySelectedProfileToAllSpans();
        }

        private void SpansGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            if (!IsLoaded) return;
            if (_uiInitializing || _isApplyingProjectSnapshot) return;
            var grid = sender as DataGrid;
            if (grid?.CurrentItem is not SpanProfileRow row) return;
            // Moving the current cell to another row makes that row's span active; the value is
            // only set when it changes.
            if (ActiveSpanNo != row.SpanNo)
                ActiveSpanNo = row.SpanNo;
        }
       
        private void SpansGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (!IsLoaded) return;
            // Capture the stable analysis state once, before the user changes any value.
            // This avoids writing an already edited pending snapshot during the first edited cell.
            if (_uiInitializing || _isApplyingProjectSnapshot || _suppressDesignAutoUpdate) return;
            _pendingSpanEditSnapshot = CaptureAnalysisSnapshot();
            // Flags that a span edit is in progress, paired with the snapshot taken just before
            // it.
            _spanEditInProgress = true;
        }

        private void SpansGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (!IsLoaded) return;
            // Deferred at Background priority so the commit runs after the current edit-ending has
            // finished and the cell value has been written back.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    SpansGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    SpansGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch { }
            }), DispatcherPriority.Background);
        }


        private void InitDefaultSpans()
        {
            // Delegates to EnsureDefaultSpansIfEmpty.
            EnsureDefaultSpansIfEmpty();
        }

        private void SyncSpanUiFromCurrentSpans()
        {
            // Rows are rebuilt first, so the count checked below is the current span count.
            SyncSpanProfilesFromSpans();

            if (SpanProfiles != null && SpanProfiles.Count > 0)
            {
                int idx = ActiveSpanNo ?? 1;
                // An out-of-range active span resets to the first one, not the last: active span 4
                // with 3 spans becomes 1, and grid index 0 is selected.
                if (idx < 1 || idx > SpanProfiles.Count) idx = 1;

                ActiveSpanNo = idx;

                if (SpansGrid != null)
                    SpansGrid.SelectedIndex = idx - 1;
            }
            else
            {
                // With no rows there is no active span and the grid selection is cleared.
                ActiveSpanNo = null;

                if (SpansGrid != null)
                    SpansGrid.SelectedIndex = -1;
            }

            // Each notification has its own try, so a failure in one does not skip the others.
            try { Raise(nameof(MainWindow.SpanProfiles)); } catch { }
            try { Raise(nameof(MainWindow.SpanItems)); } catch { }
            try { Raise(nameof(MainWindow.SupportInputs)); } catch { }

            UpdateActiveSpanProfile();
            RedrawBeamSketch();
        }

        private void EnsureDefaultSpansIfEmpty()
        {
            // Existing spans are only shown again; the defaults below are used only when the list
            // is empty.
            if (_spans != null && _spans.Count > 0)
            {
                SyncSpanUiFromCurrentSpans();
                return;
            }

            
            _spans.Clear();

            // Seeds two spans of 5.00 m and 2.00 m, both without hinges.
            _spans.Add(new SpanItem
            {
                Length = 5.00,
                StartHinge = false,
                EndHinge = false
            });

            _spans.Add(new SpanItem
            {
                Length = 2.00,
                StartHinge = false,
                EndHinge = false
            });

            // Same rebuild order as the add and remove handlers; the rows are rebuilt afterwards
            // in SyncSpanUiFromCurrentSpans.
            RebuildSupportsFromSpans(keepExisting: true);
            NormalizeElasticSupportRowsAfterSpanRebuild();
            EnsureSpanSplitCases();
            RebuildLoadCasesWithAll();

            SyncSpanUiFromCurrentSpans();
            RequestAutoRecalc();
        }

        private void AddSpanButton_Click(object sender, RoutedEventArgs e)
        {
            // Caps the beam at 5 spans; the check comes before any state is touched.
            if (_spans.Count >= 5)
            {
                MessageBox.Show($"Maximum number of spans is {5}.",
                    "Spans", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The change runs inside TryApplyOrRollback, which is given the message to show if the
            // new structure is unstable.
            TryApplyOrRollback(() =>
            {
                _spans.Add(new SpanItem { Length = 2.00, StartHinge = false, EndHinge = false });
                SyncSpanProfilesFromSpans();
                // Only adding a span passes preserveNewSpanElasticDefaults, so the new span's
                // support keeps its elastic defaults.
                RebuildSupportsFromSpans(keepExisting: true, preserveNewSpanElasticDefaults: true);
        NormalizeElasticSupportRowsAfterSpanRebuild();
                EnsureSpanSplitCases();
                RebuildLoadCasesWithAll();

                RedrawBeamSketch();
                RequestAutoRecalc();

                // The new span becomes selected and active: with 4 rows, grid index 3 and span
                // number 4.
                if (SpansGrid != null && SpanProfiles.Count > 0)
                {
                    SpansGrid.SelectedIndex = SpanProfiles.Count - 1;
                    ActiveSpanNo = SpanProfiles.Count;
                }
                UpdateActiveSpanProfile();
            }, "Adding this span makes the structure unstable. The previous stable state has been restored.");
        }

        private void RemoveSelectedSpanButton_Click(object sender, RoutedEventArgs e)
        {
            if (_spans.Count <= 1)
            {
                MessageBox.Show("At least one span is required.",
                    "Spans", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Takes the index from the grid selection when it is in range, otherwise from the
            // active span number; for example ActiveSpanNo 3 gives index 2.
            int idx = -1;
            if (SpansGrid != null && SpansGrid.SelectedIndex >= 0 && SpansGrid.SelectedIndex < _spans.Count)
                idx = SpansGrid.SelectedIndex;
            else if (ActiveSpanNo.HasValue)
                idx = ActiveSpanNo.Value - 1;

            // Neither source gave a usable index, so nothing is removed.
            if (idx < 0 || idx >= _spans.Count)
            {
                MessageBox.Show("Select a span first.",
                    "Spans", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _spans.RemoveAt(idx);
            SyncSpanProfilesFromSpans();
            RebuildSupportsFromSpans(keepExisting: true);
        NormalizeElasticSupportRowsAfterSpanRebuild();
            EnsureSpanSplitCases();
            RebuildLoadCasesWithAll();

            RedrawBeamSketch();
            RequestAutoRecalc();

            if (SpansGrid != null && SpanProfiles.Count > 0)
            {
                // Selection stays at the same position, clamped to the new last row: removing
                // index 3 of 4 spans gives min(3, 2) = 2, which is span 3.
                int newIdx = Math.Min(idx, SpanProfiles.Count - 1);
                SpansGrid.SelectedIndex = newIdx;
                ActiveSpanNo = newIdx + 1;
            }
            UpdateActiveSpanProfile();
        }

        private void RemoveSpanButton_Click(object sender, RoutedEventArgs e)
        {
            // Remove last span.
            if (_spans.Count <= 1)
            {
                MessageBox.Show("At least one span is required.",
                    "Spans", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _spans.RemoveAt(_spans.Count - 1);
            SyncSpanProfilesFromSpans();
            RebuildSupportsFromSpans(keepExisting: true);
        NormalizeElasticSupportRowsAfterSpanRebuild();
            EnsureSpanSplitCases();
            RebuildLoadCasesWithAll();

            RedrawBeamSketch();
            RequestAutoRecalc();

            if (SpansGrid != null && SpanProfiles.Count > 0)
            {
                // The new last span becomes selected and active.
                SpansGrid.SelectedIndex = SpanProfiles.Count - 1;
                ActiveSpanNo = SpanProfiles.Count;
            }
            UpdateActiveSpanProfile();
        }

        /// <summary>
        /// Row settings are remembered by span number, not by span object. After span 2 of 3 is
        /// removed, the old span 3 becomes span 2 and takes the remembered settings of span number
        /// 2.
        /// </summary>
        private void SyncSpanProfilesFromSpans()
        {
            // Capture existing selections by SpanNo (index + 1)
            var oldProfiles = new Dictionary<int, int?>();
            var oldSectionClass = new Dictionary<int, FemBeam.Design.Eurocode3.SectionClass>();
            var oldCamber = new Dictionary<int, double>();
var oldMaterial = new Dictionary<int, CoreModel.SpanMaterialAssignment>();
var oldClassification = new Dictionary<int, CoreModel.SectionClassificationAssignment>();

            for (int i = 0; i < SpanProfiles.Count; i++)
            {
                var r = SpanProfiles[i];
                if (r == null) continue;

                // If two rows share a span number, the first one's values are kept.
                if (!oldProfiles.ContainsKey(r.SpanNo))
                    oldProfiles[r.SpanNo] = r.Profilnr;

                if (!oldSectionClass.ContainsKey(r.SpanNo))
                    oldSectionClass[r.SpanNo] = r.SectionClass;

                if (!oldCamber.ContainsKey(r.SpanNo))
                    oldCamber[r.SpanNo] = r.Camber_mm;

                // Material and classification are cloned so the new rows do not share objects with
                // the discarded rows; null values are not remembered and fall back to defaults
                // below.
                if (!oldMaterial.ContainsKey(r.SpanNo) && r.MaterialAssignment != null)
                    oldMaterial[r.SpanNo] = r.MaterialAssignment.Clone();

                if (!oldClassification.ContainsKey(r.SpanNo) && r.SectionClassification != null)
                    oldClassification[r.SpanNo] = r.SectionClassification.Clone();

            }

            // Old rows are unhooked before the collection is cleared; each new row is hooked with
            // HookSpanProfileRow below.
            UnhookAllSpanProfileRows();
            SpanProfiles.Clear();

            for (int i = 0; i < _spans.Count; i++)
            {
                int spanNo = i + 1;
                _spans[i].No = spanNo; // the span-length boxes show the number

                // New span numbers get defaults: the selected design profile, Class2, 20.0 mm
                // camber, the project default material and an empty classification.
                if (!oldProfiles.TryGetValue(spanNo, out var prof))
                    prof = SelectedDesignProfilnr;

                if (!oldSectionClass.TryGetValue(spanNo, out var sc))
                    sc = FemBeam.Design.Eurocode3.SectionClass.Class2;

                if (!oldCamber.TryGetValue(spanNo, out var camber))
                    camber = 20.0;

                if (!oldMaterial.TryGetValue(spanNo, out var material) || material == null)
                    material = CreateProjectDefaultMaterialAssignment();

                if (!oldClassification.TryGetValue(spanNo, out var classification) || classification == null)
                    classification = new CoreModel.SectionClassificationAssignment();

                var row = new SpanProfileRow
                {
                    SpanNo = spanNo,
                    Length_m = _spans[i].Length,
                    Profilnr = prof,
                    SectionClass = sc,
                    Camber_mm = camber,
                    MaterialAssignment = material,
                    SectionClassification = classification,
                    StartHinge = _spans[i].StartHinge,
                    EndHinge = _spans[i].EndHinge,
                    StartHingeOffset_m = _spans[i].StartHingeOffset_m,
                    EndHingeOffset_m = _spans[i].EndHingeOffset_m
                };

                // Resolves the row's profile label from the steel profile library.
                row.ResolveProfileLabel(SteelProfiles);

                HookSpanProfileRow(row);
                SpanProfiles.Add(row);
            }

            if (SpanProfiles.Count > 0)
                ActiveSpanNo = Math.Min(ActiveSpanNo ?? 1, SpanProfiles.Count);

            UpdateActiveSpanProfile();

            // IMPORTANT: SpanProfiles are the authoritative classification manifest.
            // After spans are added/removed, drop stale spans and classify only current spans.
            try { RefreshAllSpanSectionClassifications(); } catch { }
        }

        private void SyncSpansFromSpanProfiles()
        {
            if (SpanProfiles == null) return;
            if (_spans == null) return;

            // Resizes _spans to the row count, but never below one span. Trimming is from the end,
            // and added spans are 2.00 m without hinges.
            int want = SpanProfiles.Count;
            if (want <= 0) want = 1;

            while (_spans.Count > want)
                _spans.RemoveAt(_spans.Count - 1);

            while (_spans.Count < want)
                _spans.Add(new SpanItem { Length = 2.00, StartHinge = false, EndHinge = false });

            // With zero rows, want is 1 but this loop copies nothing, so the remaining span keeps
            // its earlier values.
            for (int i = 0; i < Math.Min(_spans.Count, SpanProfiles.Count); i++)
            {
                _spans[i].Length = SpanProfiles[i].Length_m;
                _spans[i].StartHinge = SpanProfiles[i].StartHinge;
                _spans[i].EndHinge = SpanProfiles[i].EndHinge;
                _spans[i].StartHingeOffset_m = SpanProfiles[i].StartHingeOffset_m;
                _spans[i].EndHingeOffset_m = SpanProfiles[i].EndHingeOffset_m;
            }
        }

        private List<double> GetSpanI_m4_FromProfilesOrFallback()
        {
            // Make sure any active editor cell is committed to the ObservableCollection
            // before we read SpanProfiles.
            try
            {
                SpansGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SpansGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch { }

            // Always return one entry per span.
            var Is = new List<double>();

            // The list length follows SpanProfiles.Count, not _spans.Count.
            for (int i = 0; i < SpanProfiles.Count; i++)
            {
                var r = SpanProfiles[i];
                if (r != null)
                {
                    if (r.Profilnr.HasValue)
                    {
                        var prof = GetProfileByProfilnrOrNull(r.Profilnr);
                        if (prof != null)
                        {
                            // Store I in [m^4] (bending about strong axis)
                            double Ii = ProfileProps.I_m4(prof, BendingAxis.Iy);
                            if (Ii > 1e-20)
                            {
                                Is.Add(Ii);
                                continue;
                            }
                        }
                    }
                }

                // Fallback to the manual I textbox if no database profile is set
                double fallbackCm4 = ParseDoubleSafe(ITextBox?.Text);
                double fallbackM4  = fallbackCm4; // keep legacy: treat fallback as already m^4
                if (fallbackM4 < 1e-20) fallbackM4 = 1e-20;
                Is.Add(fallbackM4);
            }

            return Is;
        }

        /// <summary>
        /// Tries the current culture first, then the invariant one. Under a comma-decimal culture
        /// "1.5" fails the first parse (Float allows no group separators) and gives 1.5 from the
        /// second. Blank or unparseable text gives 0.0.
        /// </summary>
        private static double ParseDoubleSafe(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0.0;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)) return v;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            return 0.0;
        }
    }
}
