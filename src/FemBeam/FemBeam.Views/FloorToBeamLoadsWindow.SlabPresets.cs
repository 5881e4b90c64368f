/*
 * Keeps slab loads, the shared preset combos and the slab editor in step with the load-set and
 * slab-prop libraries, and also holds the editor refresh code, the slab and beam create buttons,
 * and plane and polygon helpers. After a library manager dialog closes, the matching Refresh
 * method refills the view-model list, picks a selection, recomputes every slab's loads, resyncs
 * the selected slab's combo and refreshes the displayed loads. A slab's Gk is the load set's extra
 * dead load plus the slab prop's self weight, while Qk and Sk come from the load set alone. The
 * _suspendSharedPresetAutoApply flag is raised around programmatic combo changes so that
 * AutoApplySharedPresetsToSelectedSlab ignores them. The _isApplySharedPresetsMode flag switches
 * click-to-apply mode, together with its cross cursor and status text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FemBeam.FloorLoads;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow : Window
    {
        /// <summary>
        /// Fills the editor's Gk/Qk/Sk fields either from the selected slab or, in add-new-slab
        /// mode, from the preview loads derived from the shared presets.
        /// </summary>
        private void RefreshEditorDisplayedLoads()
        {
            // Without a view model there is nothing to show, so the editor fields keep their
            // values.
            if (_vm == null) return;

            // When a slab already exists:
            // keep showing that slab's own computed loads (incl. self weight effect after prop change),
            // so switching combo boxes does NOT reset the slab to library-only values.
            if (_vm.SelectedSlab != null)
            {
                // Copies the slab's stored values as they are, so a self-weight change already
                // applied to the slab shows up here without any recomputation.
                _vm.EditorGk_kNpm2 = _vm.SelectedSlab.Gk_kNpm2;
                _vm.EditorQk_kNpm2 = _vm.SelectedSlab.Qk_kNpm2;
                _vm.EditorSk_kNpm2 = _vm.SelectedSlab.Sk_kNpm2;
                return;
            }

            // No selected slab => "add new slab" mode:
            // derive preview loads from currently selected shared presets.
            UpdateNewSlabDerivedLoadsFromSharedPresets();

            // The NewSlab values are refreshed by the call just above, so the preview matches the
            // current shared combo choices.
            _vm.EditorGk_kNpm2 = _vm.NewSlabGk_kNpm2;
            _vm.EditorQk_kNpm2 = _vm.NewSlabQk_kNpm2;
            _vm.EditorSk_kNpm2 = _vm.NewSlabSk_kNpm2;
        }
        /// <summary>
        /// Reloads the load-set list from the library, then resyncs selections and slab loads;
        /// ManageLoadSets_Click calls it after its dialog closes.
        /// </summary>
        void RefreshAvailableLoadSets()
        {
            if (_vm == null) return;

            // The name is read before Clear so that the previous choice can still be looked up
            // once the list has been rebuilt.
            var previous = _vm.SelectedLoadSet?.Name;
            _vm.AvailableLoadSets.Clear();

            // Refills the same collection instance item by item rather than replacing it, so
            // anything bound to AvailableLoadSets stays attached.
            var src = FloorLoadSetLibrary.Items;
            for (int i = 0; i < src.Count; i++)
                _vm.AvailableLoadSets.Add(src[i]);

            // Selection priority is the persisted name, then the previous name, then the first
            // item; if the list is empty and both lookups fail, the selection is left unchanged.
            if (!TrySelectSharedLoadSetByName(_persistedSharedLoadSetName) &&
                !TrySelectSharedLoadSetByName(previous) &&
                _vm.AvailableLoadSets.Count > 0)
            {
                _vm.SelectedLoadSet = _vm.AvailableLoadSets[0];
            }

            // Keep editable/edited slab loads intact.
            // We only resync the currently selected existing slab's own LoadSet selection.
            RecomputeAllSlabsFromCurrentLibraries();
            // Runs after the recompute because its fallback matches a load set by the slab's
            // Gk/Qk/Sk, and those values must already reflect the reloaded library.
            SyncSelectedExistingLoadSetSelection();

            // The preview is rebuilt first because RefreshEditorDisplayedLoads copies the NewSlab
            // values when no slab is selected.
            UpdateNewSlabDerivedLoadsFromSharedPresets();
            RefreshEditorDisplayedLoads();
            RememberCurrentSharedPresetSelections();

            // A single change notification goes out at the end, after all slabs and selections
            // have been updated.
            _vm.RaiseModelChanged();
        }

        /// <summary>
        /// Same sequence as RefreshAvailableLoadSets, applied to the slab-prop library and the
        /// SelectedSlabProp combo.
        /// </summary>
        void RefreshAvailableSlabProps()
        {
            if (_vm == null) return;

            var previous = _vm.SelectedSlabProp?.Name;
            _vm.AvailableSlabProps.Clear();

            var src = SlabPropLibrary.Items;
            for (int i = 0; i < src.Count; i++)
                _vm.AvailableSlabProps.Add(src[i]);

            if (!TrySelectSharedSlabPropByName(_persistedSharedSlabPropName) &&
                !TrySelectSharedSlabPropByName(previous) &&
                _vm.AvailableSlabProps.Count > 0)
            {
                _vm.SelectedSlabProp = _vm.AvailableSlabProps[0];
            }

            // Keep editable/edited slab loads intact.
            // We only resync the currently selected existing slab's own Slab Prop selection.
            RecomputeAllSlabsFromCurrentLibraries();
            // Only moves the shared combo to the selected slab's own prop, and only when that name
            // still exists in the reloaded list.
            SyncSelectedSlabPropSelection();

            UpdateNewSlabDerivedLoadsFromSharedPresets();
            RefreshEditorDisplayedLoads();
            RememberCurrentSharedPresetSelections();

            _vm.RaiseModelChanged();
        }

        /// <summary>
        /// Stores only the set's name on the slab; Gk/Qk/Sk stay as they are until a recompute
        /// reads the name back.
        /// </summary>
        static void ApplyLoadSetToSlab(SlabSetVm slab, FloorLoadSet set)
        {
            if (slab == null || set == null) return;

            slab.LoadSetName = set.Name;
        }

        /// <summary>
        /// Stores only the prop name; the slab's self-weight part of Gk is not touched here.
        /// </summary>
        static void ApplySlabPropToSlabNameOnly(SlabSetVm slab, SlabProp prop)
        {
            if (slab == null || prop == null) return;

            slab.SlabPropName = prop.Name;
        }

        /// <summary>
        /// Resolves the slab's stored prop name against AvailableSlabProps and returns its self
        /// weight, or 0 when the name is blank, the view model is missing or no prop matches.
        /// </summary>
        double GetSlabSelfWeightFromProp(SlabSetVm s)
        {
            var name = s?.SlabPropName ?? "";
            if (string.IsNullOrWhiteSpace(name) || _vm == null) return 0.0;

            // The match ignores case, and if names repeat the first entry in list order wins.
            var p = _vm.AvailableSlabProps.FirstOrDefault(x => string.Equals(x.Name ?? "", name, StringComparison.OrdinalIgnoreCase));
            if (p == null) return 0.0;

            // A negative self weight is clamped to 0 so it can never reduce Gk.
            return Math.Max(0.0, p.SelfWeight_kNpm2);
        }

       
        /// <summary>
        /// Rebuilds all three of a slab's loads from a load set and a slab prop; a null prop falls
        /// back to the prop named on the slab itself.
        /// </summary>
        void RecomputeSlabLoadsFromSelections(SlabSetVm slab, FloorLoadSet set, SlabProp prop)
        {
            if (slab == null) return;

            // Self weight comes ONLY from SlabProp (always included)
            var sw = prop != null ? Math.Max(0.0, prop.SelfWeight_kNpm2) : GetSlabSelfWeightFromProp(slab);

            // Extra dead load comes from selected LoadSet
            var gp = set != null ? set.Gp_kNpm2 : 0.0;
            // A null set gives 0 for Gp, Qk and Sk, so Gk becomes the self weight alone and any
            // variable and snow loads are cleared.
            var qk = set != null ? set.Qk_kNpm2 : 0.0;
            var sk = set != null ? set.Sk_kNpm2 : 0.0;

            // Example: set Gp 1.5 kN/m² and prop self weight 5.0 kN/m² give Gk 6.5 kN/m², while Qk
            // and Sk are copied straight from the set.
            slab.Gk_kNpm2 = gp + sw;
            slab.Qk_kNpm2 = qk;
            slab.Sk_kNpm2 = sk;
        }
        /// <summary>
        /// Points SelectedExistingSlabLoadSet at the load set the selected slab uses, first by name
        /// and then by comparing loads, and moves the shared combo along when a match is found.
        /// </summary>
        void SyncSelectedExistingLoadSetSelection()
        {
            if (_vm == null) return;

            var slab = _vm.SelectedSlab;
            if (slab == null)
            {
                // With no slab selected the existing-slab combo is cleared; the flag keeps the
                // auto-apply handler from reacting to that programmatic change.
                _suspendSharedPresetAutoApply = true;
                _vm.SelectedExistingSlabLoadSet = null;
                _suspendSharedPresetAutoApply = false;
                return;
            }

            FloorLoadSet match = null;
            if (!string.IsNullOrWhiteSpace(slab.LoadSetName))
            {
                // Name matching ignores case, just as the self-weight lookup does.
                match = _vm.AvailableLoadSets.FirstOrDefault(ls =>
                    string.Equals(ls.Name ?? "", slab.LoadSetName ?? "", StringComparison.OrdinalIgnoreCase));
            }

            // The fallback covers slabs whose set name is blank or no longer in the library, by
            // recognising a set from the slab's load values instead.
            if (match == null)
            {
                var sw = GetSlabSelfWeightFromProp(slab);
                // Takes away the prop's self weight to recover the extra dead load, e.g. Gk 6.5
                // minus self weight 5.0 gives 1.5, which is then compared with each set's Gp.
                var gp = slab.Gk_kNpm2 - sw;

                // All three components must agree within LineLoadSymbolZeroTolerance, and the
                // first set that does is used.
                match = _vm.AvailableLoadSets.FirstOrDefault(ls =>
                    Math.Abs(ls.Gp_kNpm2 - gp) <= LineLoadSymbolZeroTolerance &&
                    Math.Abs(ls.Qk_kNpm2 - slab.Qk_kNpm2) <= LineLoadSymbolZeroTolerance &&
                    Math.Abs(ls.Sk_kNpm2 - slab.Sk_kNpm2) <= LineLoadSymbolZeroTolerance);
            }

            _suspendSharedPresetAutoApply = true;
            // A null match is assigned too, so the existing-slab combo shows nothing when no set
            // fits.
            _vm.SelectedExistingSlabLoadSet = match;

            // The shared combo is only moved on a match, so a slab with custom loads leaves the
            // user's shared choice as it was.
            if (match != null)
                _vm.SelectedLoadSet = match;

            _suspendSharedPresetAutoApply = false;
        }

       
        /// <summary>
        /// Unlike the load-set sync, this matches by name only and changes nothing when no slab is
        /// selected or no prop matches.
        /// </summary>
        void SyncSelectedSlabPropSelection()
        {
            if (_vm == null) return;

            var slab = _vm.SelectedSlab;
            if (slab == null) return;

            var match = _vm.AvailableSlabProps.FirstOrDefault(p =>
                string.Equals(p.Name ?? "", slab.SlabPropName ?? "", StringComparison.OrdinalIgnoreCase));

            if (match != null)
            {
                _suspendSharedPresetAutoApply = true;
                _vm.SelectedSlabProp = match;
                _suspendSharedPresetAutoApply = false;
            }
        }

        /// <summary>
        /// ShowDialog blocks until the manager window closes, and the list is reloaded afterwards
        /// whatever the dialog's result.
        /// </summary>
        void ManageLoadSets_Click(object sender, RoutedEventArgs e)
        {
            var w = new FloorLoadSetManagerWindow { Owner = this };
            w.ShowDialog();
            RefreshAvailableLoadSets();
        }

        /// <summary>
        /// Same pattern for the slab-prop manager: modal dialog, then a full reload of the prop
        /// list.
        /// </summary>
        void ManageSlabProps_Click(object sender, RoutedEventArgs e)
        {
            var w = new SlabPropManagerWindow { Owner = this };
            w.ShowDialog();
            RefreshAvailableSlabProps();
        }

        bool HasAnyCheckedSharedPresetApply()
        {
            return _vm != null && (_vm.ApplyLoadSetToSlabs || _vm.ApplySlabPropToSlabs);
        }

        /// <summary>
        /// Writes the checked shared presets onto one slab; an unchecked preset falls back to the
        /// one named on the slab, and nothing happens when neither box is checked.
        /// </summary>
        void ApplyCurrentSharedPresetsToSlab(SlabSetVm slab)
        {
            if (_vm == null || slab == null) return;

            bool applyLoadSetChecked = _vm.ApplyLoadSetToSlabs;
            bool applySlabPropChecked = _vm.ApplySlabPropToSlabs;
            if (!applyLoadSetChecked && !applySlabPropChecked) return;

            // The previous self weight must be read before SlabPropName is overwritten below,
            // otherwise the old extra dead load could not be separated out; an unknown prop counts
            // as 0, so all of Gk is treated as extra load.
            var previousProp = FindSlabPropByName(slab.SlabPropName);
            var previousSelfWeight = previousProp != null ? Math.Max(0.0, previousProp.SelfWeight_kNpm2) : 0.0;
            var previousExtraGk = slab.Gk_kNpm2 - previousSelfWeight;

            // If LoadSet is checked but no shared set is selected, set stays null and the slab's
            // own load set is not used as a fallback.
            var set = applyLoadSetChecked ? _vm.SelectedLoadSet : FindLoadSetByName(slab.LoadSetName);
            var prop = applySlabPropChecked ? _vm.SelectedSlabProp : FindSlabPropByName(slab.SlabPropName);

            if (applyLoadSetChecked && _vm.SelectedLoadSet != null)
                slab.LoadSetName = _vm.SelectedLoadSet.Name;

            if (applySlabPropChecked && _vm.SelectedSlabProp != null)
                slab.SlabPropName = _vm.SelectedSlabProp.Name;

            // When a set resolves, whether it is the shared one or the slab's own, Qk and Sk are
            // replaced from it as well, not just Gk.
            if (set != null)
            {
                // Self-weight is still ALWAYS taken from SlabProp.
                RecomputeSlabLoadsFromSelections(slab, set, prop);
            }
            else if (applySlabPropChecked)
            {
                // Only SlabProp checked: replace just self-weight, keep user's extra loads unchanged.
                var newSelfWeight = prop != null ? Math.Max(0.0, prop.SelfWeight_kNpm2) : 0.0;
                // Example: Gk 6.5 with old self weight 5.0 leaves extra 1.5, and a new prop with
                // self weight 4.0 gives Gk 5.5; if LoadSet is checked without a selection and
                // SlabProp is unchecked, the loads stay untouched.
                slab.Gk_kNpm2 = previousExtraGk + newSelfWeight;
            }
        }
        /// <summary>
        /// Applies the shared presets to each slab in turn and returns how many non-null slabs were
        /// handled, whether or not their loads changed.
        /// </summary>
        int ApplyCurrentSharedPresetsToMultipleSlabs(IEnumerable<SlabSetVm> slabs)
        {
            if (_vm == null || slabs == null) return 0;

            int count = 0;

            foreach (var slab in slabs)
            {
                if (slab == null) continue;
                ApplyCurrentSharedPresetsToSlab(slab);
                count++;
            }

            // The editor refresh and change notification run once after the loop rather than once
            // per slab.
            if (count > 0)
            {
                RefreshSlabEditorFromSelection();
                _vm.RaiseModelChanged();
            }

            return count;
        }

        /// <summary>
        /// Applies the checked shared presets to the current selection when a shared combo changes,
        /// unless the flag guards, apply mode or unchecked boxes rule it out.
        /// </summary>
        void AutoApplySharedPresetsToSelectedSlab()
        {
            if (_vm == null) return;

            // Ignore automatic sync while window is opening / programmatically changing selection.
            if (_suspendSharedPresetAutoApply) return;

            // While in Apply mode, do not try to auto-apply to the current selection.
            // The user should explicitly pick target slabs by clicking them.
            if (_isApplySharedPresetsMode) return;

            if (!HasAnyCheckedSharedPresetApply()) return;

            // Works on a snapshot, so changes made while applying do not alter the list being
            // iterated.
            var targets = GetSelectedSlabsSnapshot();
            if (targets.Count == 0) return;

            // Single selection keeps the old behavior.
            if (targets.Count == 1)
            {
                // The one-slab path does the same work as the multi-slab path, but the editor and
                // model are refreshed here directly.
                ApplyCurrentSharedPresetsToSlab(targets[0]);
                RefreshSlabEditorFromSelection();
                _vm.RaiseModelChanged();
                return;
            }

            // Multiple selected slabs => apply immediately to the whole current selection.
            ApplyCurrentSharedPresetsToMultipleSlabs(targets);
        }

        /// <summary>
        /// Applies the checked presets at once to any selected slabs; with nothing selected it
        /// switches to a click-to-apply mode that Esc ends.
        /// </summary>
        void BeginApplySharedPresetsMode_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;

            // With neither preset checked, neither path would change anything, so the user is told
            // to check one first.
            if (!HasAnyCheckedSharedPresetApply())
            {
                MessageBox.Show(
                    "Check LoadSet and/or SlabProp first, then apply to slabs.",
                    "Apply shared presets",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var selectedNow = GetSelectedSlabsSnapshot();

            // If some slabs are already selected, apply immediately instead of forcing another clicking mode.
            if (selectedNow.Count > 0)
            {
                int n = ApplyCurrentSharedPresetsToMultipleSlabs(selectedNow);
                if (n > 0)
                {
                    // Example: n = 1 gives "1 slab" and n = 3 gives "3 slabs".
                    _vm.StatusText =
                        $"Applied checked shared presets to {n} slab{(n == 1 ? "" : "s")}.";
                    Redraw();
                    RefreshSelectionOverlayVisuals();
                }
                return;
            }

            // Forces the Select tool so that clicks pick slabs; the cross cursor set next marks
            // the mode.
            _isApplySharedPresetsMode = true;
            _mode = ToolMode.Select;
            _vm.StatusText = "Apply mode: click slabs to apply checked shared presets. Press Esc to finish.";
            UpdateEditorCursor();
            Redraw();
            RefreshSelectionOverlayVisuals();
        }
       /// <summary>
       /// Leaves click-to-apply mode and restores the normal select-mode status text; it does
       /// nothing if the mode is not active.
       /// </summary>
       void ExitApplySharedPresetsMode()
        {
            if (!_isApplySharedPresetsMode) return;

            _isApplySharedPresetsMode = false;
            if (_vm != null)
                _vm.StatusText =
                    "Select/drag. Middle mouse = pan. Drag on empty space to rectangle-select slabs. Side edges stay perpendicular to main beam.";

            UpdateEditorCursor();
            Redraw();
            RefreshSelectionOverlayVisuals();
        }

        /// <summary>
        /// Mouse.OverrideCursor applies to the whole application, so it is set to null whenever
        /// apply mode is not active.
        /// </summary>
        void UpdateEditorCursor()
        {
            if (_isApplySharedPresetsMode)
                Mouse.OverrideCursor = Cursors.Cross;
            else
                Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Clears the application-wide cursor override so a cross cursor does not outlive the
        /// window, and empties the selection overlay.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Mouse.OverrideCursor = null;
            if (SelectionOverlayCanvas != null)
                SelectionOverlayCanvas.Children.Clear();
            base.OnClosed(e);
        }

        /// <summary>
        /// Fills the slab editor boxes from the selected slab's current polygon, or from the
        /// new-slab defaults when no usable slab is selected.
        /// </summary>
        void RefreshSlabEditorFromSelection()
                {
                    // Returns early while any editor control is still null, so nothing is written
                    // before the controls exist.
                    if (SlabRectCheck == null || SlabBBox == null || SlabLBox == null ||
                        SlabL1Box == null || SlabL2Box == null || SlabShareBox == null || SlabTransferCombo == null)
                        return;

                    // If a slab is selected, show its CURRENT polygon dimensions in the editor boxes.
                    // This prevents old b / l1 / l2 values from being reused after resize handles are used.
                    if (_vm != null && _vm.SelectedSlab != null && _vm.SelectedSlab.Poly != null && _vm.SelectedSlab.Poly.Count >= 3)
                    {
                        var slab = _vm.SelectedSlab;

                        var box = GetSlabBox(slab);

                        // b is the polygon's extent along X, the main-beam direction, taken from
                        // its bounding box.
                        double bFromPoly = box.xMax - box.xMin;
                        double l1FromPoly = GetLeftEndLength(slab);
                        double l2FromPoly = GetRightEndLength(slab);

                        // Keep the checkbox in a consistent state:
                        // rectangular slab => both ends equal.
                        bool isRectFromPoly = Math.Abs(l1FromPoly - l2FromPoly) <= 1e-06;

                        SlabRectCheck.IsChecked = isRectFromPoly;
                        // "0.###" with invariant culture prints at most three decimals and a dot
                        // separator, e.g. 2.34567 shows as "2.346" and 3.0 as "3".
                        SlabBBox.Text = bFromPoly.ToString("0.###", CultureInfo.InvariantCulture);
                        SlabLBox.Text = l1FromPoly.ToString("0.###", CultureInfo.InvariantCulture);   // keep legacy boxes in sync too
                        SlabL1Box.Text = l1FromPoly.ToString("0.###", CultureInfo.InvariantCulture);
                        SlabL2Box.Text = l2FromPoly.ToString("0.###", CultureInfo.InvariantCulture);
                        SlabShareBox.Text = slab.ShareToMain.ToString("0.###", CultureInfo.InvariantCulture);
                        SlabTransferCombo.SelectedItem = slab.TransferMode;

                        return;
                    }

                    // No selected slab => show "create new slab" defaults from view model.
                    SlabRectCheck.IsChecked = _vm.NewSlabIsRectangular;
                    SlabBBox.Text = _vm.NewSlabB_m.ToString("0.###", CultureInfo.InvariantCulture);
                    SlabLBox.Text = _vm.NewSlabL_m.ToString("0.###", CultureInfo.InvariantCulture); // legacy box
                    SlabL1Box.Text = _vm.NewSlabL1_m.ToString("0.###", CultureInfo.InvariantCulture);
                    SlabL2Box.Text = _vm.NewSlabL2_m.ToString("0.###", CultureInfo.InvariantCulture);
                    SlabShareBox.Text = _vm.NewSlabShareToMain.ToString("0.###", CultureInfo.InvariantCulture);
                    SlabTransferCombo.SelectedItem = _vm.NewSlabTransferMode;
                }
        /// <summary>
        /// Copies the selected point load into the new-point-load fields, so those fields act as
        /// its edit form; with no selection only the preview text is cleared.
        /// </summary>
        void RefreshPointLoadEditorFromSelection()
        {
            if (_vm == null) return;

            if (_vm.SelectedPointLoad != null)
            {
                _vm.NewPointLoadX_m = _vm.SelectedPointLoad.Position.X;
                _vm.NewPointLoadY_m = _vm.SelectedPointLoad.Position.Y;
                _vm.NewPointLoadG_kN = _vm.SelectedPointLoad.Gk_kN;
                _vm.NewPointLoadQ_kN = _vm.SelectedPointLoad.Qk_kN;
                _vm.NewPointLoadS_kN = _vm.SelectedPointLoad.Sk_kN;
                _vm.NewPointLoadDistributionFactor = _vm.SelectedPointLoad.DistributionFactor;
                // The equivalent-load preview is rebuilt from the selected load itself, not from
                // the values just copied.
                _vm.SelectedPointLoadEquivalentPreview = BuildSelectedPointLoadEquivalentPreview(_vm.SelectedPointLoad);
            }
            else
            {
                _vm.SelectedPointLoadEquivalentPreview = "";
            }
        }

        /// <summary>
        /// Copies both end positions and the G/Q/S intensities at each end of the selected line
        /// load into the editor fields.
        /// </summary>
        void RefreshLineLoadEditorFromSelection()
        {
            if (_vm == null) return;

            if (_vm.SelectedLineLoad != null)
            {
                var ll = _vm.SelectedLineLoad;
                _vm.NewLineLoadStartX_m = ll.Start.X;
                _vm.NewLineLoadStartY_m = ll.Start.Y;
                _vm.NewLineLoadEndX_m = ll.End.X;
                _vm.NewLineLoadEndY_m = ll.End.Y;
                _vm.NewLineLoadGStart_kN = ll.GkStart_kN;
                _vm.NewLineLoadQStart_kN = ll.QkStart_kN;
                _vm.NewLineLoadSStart_kN = ll.SkStart_kN;
                _vm.NewLineLoadGEnd_kN = ll.GkEnd_kN;
                _vm.NewLineLoadQEnd_kN = ll.QkEnd_kN;
                _vm.NewLineLoadSEnd_kN = ll.SkEnd_kN;
                _vm.NewLineLoadDistributionFactor = ll.DistributionFactor;
                _vm.SelectedLineLoadEquivalentPreview = BuildSelectedLineLoadEquivalentPreview(ll);
            }
            else
            {
                _vm.SelectedLineLoadEquivalentPreview = "";
            }
        }

        /// <summary>
        /// Unlike the point and line editors, nothing is reset when no area load is selected; the
        /// fields keep their last values.
        /// </summary>
        void RefreshAreaLoadEditorFromSelection()
        {
            if (_vm == null) return;

            var load = _vm.SelectedAreaLoad;
            if (load == null) return;

            _vm.NewAreaLoadUseSlabGeometry = load.UseSlabGeometry;
            _vm.NewAreaLoadDistributionFactor = load.DistributionFactor;
            _vm.NewAreaLoadLockPlanePointsToFirstThreeVertices = load.LockPlanePointsToFirstThreeVertices;

            // Each of the three points carries its own G/Q/S intensities, and all nine values are
            // copied.
            _vm.NewAreaP1G_kNpm2 = load.P1.Gk_kNpm2;
            _vm.NewAreaP1Q_kNpm2 = load.P1.Qk_kNpm2;
            _vm.NewAreaP1S_kNpm2 = load.P1.Sk_kNpm2;

            _vm.NewAreaP2G_kNpm2 = load.P2.Gk_kNpm2;
            _vm.NewAreaP2Q_kNpm2 = load.P2.Qk_kNpm2;
            _vm.NewAreaP2S_kNpm2 = load.P2.Sk_kNpm2;

            _vm.NewAreaP3G_kNpm2 = load.P3.Gk_kNpm2;
            _vm.NewAreaP3Q_kNpm2 = load.P3.Qk_kNpm2;
            _vm.NewAreaP3S_kNpm2 = load.P3.Sk_kNpm2;
        }
        /// <summary>
        /// Parses editor text with any number style under invariant culture, after turning commas
        /// into dots so that "2,5" reads as 2.5.
        /// </summary>
        static double ParseEditorDouble(string text, double fallback)
        {
            if (double.TryParse((text ?? "").Trim().Replace(',', '.'),
                                System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out double v))
                return v;
            // Null, blank or unparseable text returns the fallback, e.g. "1.234,5" becomes
            // "1.234.5" and fails, giving the fallback.
            return fallback;
        }

        /// <summary>
        /// Recomputes Gk/Qk/Sk for all existing slabs from their currently selected LoadSetName / SlabPropName.
        /// Existing slab properties stay unchanged.
        /// </summary>
        private void RecomputeAllSlabsFromCurrentLibraries()
        {
            // Re-resolves every slab's stored set and prop names against the reloaded lists and
            // recomputes loads only where a resolved library entry supports it.
            if (_vm == null || _vm.Slabs == null) return;

            for (int i = 0; i < _vm.Slabs.Count; i++)
            {
                var slab = _vm.Slabs[i];
                if (slab == null) continue;

                FloorLoadSet set = null;
                SlabProp prop = null;

                // A blank name means no selection, and a slab with neither name is left entirely
                // unchanged.
                bool hasSetSelection = !string.IsNullOrWhiteSpace(slab.LoadSetName);
                bool hasPropSelection = !string.IsNullOrWhiteSpace(slab.SlabPropName);

                if (hasSetSelection)
                {
                    set = _vm.AvailableLoadSets.FirstOrDefault(ls =>
                        string.Equals(ls.Name ?? "", slab.LoadSetName ?? "", StringComparison.OrdinalIgnoreCase));
                }

                if (hasPropSelection)
                {
                    prop = _vm.AvailableSlabProps.FirstOrDefault(sp =>
                        string.Equals(sp.Name ?? "", slab.SlabPropName ?? "", StringComparison.OrdinalIgnoreCase));
                }

                // Only recompute when at least one library selection is still known.
                // This avoids wiping slabs with old/custom free-typed names after library refresh.
                if (hasSetSelection && set == null)
                    continue;

                // A named set that no longer resolves skipped the slab above, so this branch runs
                // with a known set or with no set name but a known prop.
                if (set != null || prop != null)
                {
                    var keepQk = slab.Qk_kNpm2;
                    var keepSk = slab.Sk_kNpm2;

                    if (set == null)
                    {
                        // SlabProp managed ONLY Gk self-weight.
                        // If no known LoadSet is selected, do NOT let SlabProp wipe out user-defined Qk/Sk.
                        // Gk keeps the user's extra dead load on top of the self-weight and never drops below it; keep existing Qk/Sk.
                        var sw = prop != null ? Math.Max(0.0, prop.SelfWeight_kNpm2) : 0.0;

                        // Only raises Gk to the self weight, e.g. Gk 3.0 with self weight 5.0
                        // becomes 5.0, while Gk 6.5 stays 6.5.
                        slab.Gk_kNpm2 = Math.Max(slab.Gk_kNpm2, sw);
                        slab.Qk_kNpm2 = keepQk;
                        slab.Sk_kNpm2 = keepSk;
                    }
                    else
                    {
                        // LoadSet explicitly selected => full recomputation from selections.
                        RecomputeSlabLoadsFromSelections(slab, set, prop);
                    }
                }
            }
        }
        /// <summary>
        /// Reads and clamps the slab editor boxes, stores them as the new-slab defaults, and, when
        /// a slab is selected, rebuilds its polygon around its current centre using those values.
        /// </summary>
        void CreateOrUpdateSlab_Click(object sender, RoutedEventArgs e)
        {
            bool isRect = SlabRectCheck.IsChecked ?? false;

            // Each box falls back to the view model's current default when its text does not
            // parse.
            double b = ParseEditorDouble(SlabBBox.Text, _vm.NewSlabB_m);
            double L = ParseEditorDouble(SlabLBox.Text, _vm.NewSlabL_m);
            double L1 = ParseEditorDouble(SlabL1Box.Text, _vm.NewSlabL1_m);
            double L2 = ParseEditorDouble(SlabL2Box.Text, _vm.NewSlabL2_m);
            double share = ParseEditorDouble(SlabShareBox.Text, _vm.NewSlabShareToMain);

            // clamp lengths
            b = Math.Max(MinEdgeLen_m, b);
            // Lengths are kept within 0 to MaxSlabLength_m, and the width is kept at MinEdgeLen_m
            // or more.
            L = Math.Min(MaxSlabLength_m, Math.Max(0.0, L));
            L1 = Math.Min(MaxSlabLength_m, Math.Max(0.0, L1));
            L2 = Math.Min(MaxSlabLength_m, Math.Max(0.0, L2));

            // The share to the main beam is a fraction between 0 and 1.
            share = Clamp(share, 0, 1);

            var transfer = _vm.NewSlabTransferMode;
            // The combo overrides the default only when its item is a transfer mode.
            if (SlabTransferCombo.SelectedItem is FloorLoadTransferMode ftm)
                transfer = ftm;

            // write back into VM (for new-slab defaults + status)
            _vm.NewSlabIsRectangular = isRect;
            _vm.NewSlabB_m = b;
            _vm.NewSlabL_m = L;   // legacy
            _vm.NewSlabL1_m = L1;
            _vm.NewSlabL2_m = L2;
            _vm.NewSlabShareToMain = share;
            _vm.NewSlabTransferMode = transfer;
            RememberCurrentSharedSlabEditorValues();
            UpdateNewSlabDerivedLoadsFromSharedPresets();
            RefreshEditorDisplayedLoads();

            if (_vm.SelectedSlab != null)
            {
                var s = _vm.SelectedSlab;

                var box = GetSlabBox(s);
                // The slab is resized symmetrically about its current centre along the main beam.
                double cx = 0.5 * (box.xMin + box.xMax);

                double x0 = cx - 0.5 * b;
                double x1 = cx + 0.5 * b;

                // Shifts the span back inside the beam, e.g. Ltot 10, centre 9 and b 4 give 7..11,
                // which is shifted to 6..10.
                if (x0 < 0) { x1 -= x0; x0 = 0; }
                if (x1 > _Ltot) { x0 -= (x1 - _Ltot); x1 = _Ltot; }

                // Covers spans wider than the beam, e.g. b 12 on Ltot 10 with centre 5 shifts to
                // -2..10 and is clamped to 0..10.
                x0 = Clamp(x0, 0, _Ltot);
                x1 = Clamp(x1, 0, _Ltot);

                var test = BuildNewSlabPolygon(s.Side, x0, x1, isRect, L, L1, L2);
                // A null polygon aborts the edit and leaves the slab as it was.
                if (test == null) return;

                // Keep the slab's current offset from the main beam.
                if (transfer != FloorLoadTransferMode.SameLevel)
                {
                    // For transfer modes other than SameLevel, the new polygon is shifted by the
                    // old near-edge offset so the slab keeps its gap from the main beam.
                    double nearEdgeOffset = GetNearEdgeOffsetFromMainBeam(s.Poly, s.Side);
                    if (Math.Abs(nearEdgeOffset) > 1e-9)
                        ShiftPolygonY(test, nearEdgeOffset);
                }

                // An invalid polygon aborts the edit, so the slab keeps its old shape, share and
                // transfer mode.
                if (!IsValidEditablePolygon(test, s.Side, transfer))
                    return;

                ReplacePoly(s.Poly, test);
                s.ShareToMain = share;
                s.TransferMode = transfer;

                RefreshSlabEditorFromSelection();
                _vm.RaiseModelChanged();
            }
            else
            {
                // With no slab selected only the defaults change, so the editor is refreshed and
                // listeners are notified.
                RefreshSlabEditorFromSelection();
                _vm.RaiseModelChanged();
            }
        }
        /// <summary>
        /// Places a transverse beam at the mouse position over the canvas, or selects an existing
        /// beam there, or just refreshes when a beam is already selected.
        /// </summary>
        void CreateOrUpdateBeam_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;

            // If a beam is currently selected, keep the current settings and refresh the view.
            if (_vm.SelectedBeam != null)
            {
                _vm.RaiseModelChanged();
                Redraw();
                return;
            }

            if (EditorCanvas == null) return;

            Point canvasPos = Mouse.GetPosition(EditorCanvas);
            Point w = ScreenToWorld(canvasPos);

            // X is clamped to the main beam length, then snapped to the grid.
            double xRaw = Clamp(w.X, 0, _Ltot);
            double xSnapped = SnapPlacementX_GridOnly(xRaw, canvasPos);

            // The sign of the world Y coordinate picks the side, and Y = 0 counts as Positive.
            FloorSide side = (w.Y >= 0) ? FloorSide.Positive : FloorSide.Negative;

            // Selecting the beam already at the snapped position avoids placing a duplicate on top
            // of it.
            var existing = FindExistingTransverseBeam(xSnapped, side);
            if (existing != null)
            {
                _vm.SelectedBeam = existing;
                _vm.SelectedSlab = null;
                Redraw();
                return;
            }

            // A new beam must be created on a free X position with minimum clear distance to existing beams.
            // If there is no free space, the new beam must not be created.
            double xNew;
            // The resolver may move X to keep the minimum clear spacing; when it finds no position
            // the beam is not created.
            if (!TryResolveTransverseBeamXWithMinSpacing(xSnapped, side, null, out xNew))
            {
                MessageBox.Show(
                    "No space left for a new transverse beam with minimum spacing 0.5 m.",
                    "Transverse beam",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The resolved X is checked again because it can land exactly on an existing beam.
            var existingAtResolved = FindExistingTransverseBeam(xNew, side);
            if (existingAtResolved != null)
            {
                _vm.SelectedBeam = existingAtResolved;
                _vm.SelectedSlab = null;
                Redraw();
                return;
            }

            // New beams start 3.0 m long with half of their reaction sent to the main beam.
            var beam = new TransBeamVm(new TransverseBeamModel
            {
                XOnMain_m = xNew,
                Side = side,
                Length_m = 3.0,
                ReactionShareToMain = 0.5
            });

            _vm.TransverseBeams.Add(beam);
            _vm.SelectedBeam = beam;
            _vm.SelectedSlab = null;
            _vm.RaiseModelChanged();
        }

        // ---------- Geometry helpers ----------

        /// <summary>Plane fitted through three 3D points with z given by scalar values (load intensity per plane).</summary>
        static bool TryBuildPlane(Point p1, double z1, Point p2, double z2, Point p3, double z3, out ScalarPlane2D plane)
        {
            plane = null;
            double x1 = p1.X, y1 = p1.Y;
            double x2 = p2.X, y2 = p2.Y;
            double x3 = p3.X, y3 = p3.Y;

            double denom = x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2);
            // Collinear or coincident points make denom zero, so no unique plane exists and the
            // method reports failure.
            if (Math.Abs(denom) <= 1e-12)
                return false;

            double A = (z1 * (y2 - y3) + z2 * (y3 - y1) + z3 * (y1 - y2)) / denom;
            double B = (z1 * (x3 - x2) + z2 * (x1 - x3) + z3 * (x2 - x1)) / denom;
            double C = (z1 * (x2 * y3 - x3 * y2) +
                        z2 * (x3 * y1 - x1 * y3) +
                        z3 * (x1 * y2 - x2 * y1)) / denom;

            plane = new ScalarPlane2D { A = A, B = B, C = C };
            return true;
        }

        /// <summary>
        /// Fits one plane each for G, Q and S through the same three positions; because denom
        /// depends only on those positions, either all three succeed or the G plane fails first.
        /// </summary>
        static bool TryBuildAreaLoadPlanes(FloorAreaLoadModel load,
                                           out ScalarPlane2D gPlane,
                                           out ScalarPlane2D qPlane,
                                           out ScalarPlane2D sPlane)
        {
            gPlane = null;
            qPlane = null;
            sPlane = null;
            if (load == null) return false;

            if (!TryBuildPlane(load.PlaneP1.Position, load.PlaneP1.Gk_kNpm2,
                               load.PlaneP2.Position, load.PlaneP2.Gk_kNpm2,
                               load.PlaneP3.Position, load.PlaneP3.Gk_kNpm2,
                               out gPlane))
                return false;

            if (!TryBuildPlane(load.PlaneP1.Position, load.PlaneP1.Qk_kNpm2,
                               load.PlaneP2.Position, load.PlaneP2.Qk_kNpm2,
                               load.PlaneP3.Position, load.PlaneP3.Qk_kNpm2,
                               out qPlane))
                return false;

            if (!TryBuildPlane(load.PlaneP1.Position, load.PlaneP1.Sk_kNpm2,
                               load.PlaneP2.Position, load.PlaneP2.Sk_kNpm2,
                               load.PlaneP3.Position, load.PlaneP3.Sk_kNpm2,
                               out sPlane))
                return false;

            return true;
        }

        /// <summary>
        /// Checks that no two non-adjacent edges intersect, where edge i runs from vertex i to
        /// vertex i + 1 and the last edge wraps back to vertex 0.
        /// </summary>
        static bool IsSimplePolygon(IList<Point> poly)
        {
            if (poly == null || poly.Count < 3) return false;

            int n = poly.Count;

            for (int i = 0; i < n; i++)
            {
                Point p1 = poly[i];
                Point p2 = poly[(i + 1) % n];

                for (int j = i + 1; j < n; j++)
                {
                    // Neighbouring edges share a vertex and would always count as touching, so
                    // they are skipped.
                    if (Math.Abs(i - j) <= 1) continue;
                    // The first and last edges meet at vertex 0, so they are adjacent too; a
                    // triangle therefore has no pairs to test and returns true.
                    if (i == 0 && j == n - 1) continue;

                    Point q1 = poly[j];
                    Point q2 = poly[(j + 1) % n];

                    if (SegmentsIntersect(p1, p2, q1, q2))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Even-odd ray casting: each edge that crosses the point's height to its right flips the
        /// result. Example: square (0,0),(2,0),(2,2),(0,2) with p (1,1) is crossed only at x 2, so
        /// it is inside.
        /// </summary>
        public static bool IsPointInPolygon(IList<Point> poly, Point p)
        {
            bool inside = false;
            int j = poly.Count - 1;

            for (int i = 0; i < poly.Count; j = i++)
            {
                // The first test picks edges whose endpoints lie on opposite sides of p.Y, and the
                // second compares p.X with the X where the edge crosses that height.
                bool intersect =
                    ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)) &&
                    (p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y + 1e-16) + poly[i].X);

                if (intersect) inside = !inside;
            }

            return inside;
        }
    }
}
