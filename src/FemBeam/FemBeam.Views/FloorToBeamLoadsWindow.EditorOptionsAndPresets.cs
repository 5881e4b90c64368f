/*
 * Saves and restores the floor-to-beam loads editor's options through a canvas-state DTO, and
 * keeps the shared slab preset values in step with the view model. Capture copies view-model
 * settings into the DTO. Selected load sets and slab properties are stored as names, and
 * non-finite doubles become null. Restore reads them back, applying only values that are present,
 * parseable, finite or matched by name, and reports whether it assigned anything. While restoring
 * preset selections, it suspends shared-preset auto-apply and selection sync, and puts the
 * previous flags back in a finally block. Other helpers record the selected canvas object's kind
 * and id, deep-copy the DTO, cache shared slab editor values in fields, and derive new-slab Gk, Qk
 * and Sk from the selected load set and slab property.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using FemBeam.FloorLoads;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow : System.Windows.Window
    {
        /// <summary>
        /// Writes the editor options into dto; with a null dto or null _vm it returns and leaves
        /// dto untouched. Any exception inside is swallowed without rethrowing, so fields assigned
        /// before the throw hold new values while later fields keep whatever dto already held.
        /// </summary>
        private void CaptureFloorLayoutEditorOptions(
            MainWindow.FloorLayoutCanvasStateDto dto)
        {
            if (dto == null || _vm == null)
                return;

            try
            {
                dto.SlabColorMode =
                    _vm.SelectedSlabColorMode;

                dto.EquivalentLoadGroupingMode =
                    _vm.SelectedEquivalentLoadGroupingMode;

                dto.EquivalentLoadsPanelExpanded =
                    _vm.EquivalentLoadsPanelExpanded;

                dto.ShowEquivalentLoads =
                    _vm.ShowEquivalentLoads;

                dto.ShowSlabInfoText =
                    _vm.ShowSlabInfoText;

                dto.ReplaceExistingLoads =
                    _vm.ReplaceExistingLoads;

                dto.ApplyLoadSetToSlabs =
                    _vm.ApplyLoadSetToSlabs;

                dto.ApplySlabPropToSlabs =
                    _vm.ApplySlabPropToSlabs;

                // Selections are stored by name rather than by reference, so Restore can match
                // them against whatever load-set and slab-property lists exist at that time; null
                // means nothing was selected.
                dto.SelectedLoadSetName =
                    _vm.SelectedLoadSet != null
                        ? _vm.SelectedLoadSet.Name
                        : null;

                dto.SelectedExistingSlabLoadSetName =
                    _vm.SelectedExistingSlabLoadSet != null
                        ? _vm.SelectedExistingSlabLoadSet.Name
                        : null;

                dto.SelectedSlabPropName =
                    _vm.SelectedSlabProp != null
                        ? _vm.SelectedSlabProp.Name
                        : null;

                dto.NewSlabFillSpan =
                    _vm.NewSlabFillSpan;

                dto.NewSlabIsRectangular =
                    _vm.NewSlabIsRectangular;

                // The transfer mode is stored as its enum name string. Restore parses it back
                // case-insensitively, so a renamed enum member would not be restored from older
                // saved values.
                dto.NewSlabTransferMode =
                    _vm.NewSlabTransferMode.ToString();

                // SafeNullableFinite turns NaN or infinity into null. A NaN width is therefore
                // saved as null, and Restore's ApplyFinite later skips it, so the editor keeps its
                // current width instead of receiving NaN.
                dto.NewSlabB_m =
                    SafeNullableFinite(_vm.NewSlabB_m);

                dto.NewSlabL_m =
                    SafeNullableFinite(_vm.NewSlabL_m);

                dto.NewSlabL1_m =
                    SafeNullableFinite(_vm.NewSlabL1_m);

                dto.NewSlabL2_m =
                    SafeNullableFinite(_vm.NewSlabL2_m);

                dto.NewSlabGk_kNpm2 =
                    SafeNullableFinite(_vm.NewSlabGk_kNpm2);

                dto.NewSlabQk_kNpm2 =
                    SafeNullableFinite(_vm.NewSlabQk_kNpm2);

                dto.NewSlabSk_kNpm2 =
                    SafeNullableFinite(_vm.NewSlabSk_kNpm2);

                dto.NewSlabShareToMain =
                    SafeNullableFinite(_vm.NewSlabShareToMain);

                dto.NewPointLoadG_kN =
                    SafeNullableFinite(_vm.NewPointLoadG_kN);

                dto.NewPointLoadQ_kN =
                    SafeNullableFinite(_vm.NewPointLoadQ_kN);

                dto.NewPointLoadS_kN =
                    SafeNullableFinite(_vm.NewPointLoadS_kN);

                dto.NewPointLoadDistributionFactor =
                    SafeNullableFinite(_vm.NewPointLoadDistributionFactor);

                dto.NewLineLoadGStart_kN =
                    SafeNullableFinite(_vm.NewLineLoadGStart_kN);

                dto.NewLineLoadQStart_kN =
                    SafeNullableFinite(_vm.NewLineLoadQStart_kN);

                dto.NewLineLoadSStart_kN =
                    SafeNullableFinite(_vm.NewLineLoadSStart_kN);

                dto.NewLineLoadGEnd_kN =
                    SafeNullableFinite(_vm.NewLineLoadGEnd_kN);

                dto.NewLineLoadQEnd_kN =
                    SafeNullableFinite(_vm.NewLineLoadQEnd_kN);

                dto.NewLineLoadSEnd_kN =
                    SafeNullableFinite(_vm.NewLineLoadSEnd_kN);

                dto.NewLineLoadDistributionFactor =
                    SafeNullableFinite(_vm.NewLineLoadDistributionFactor);

                dto.NewAreaLoadUseSlabGeometry =
                    _vm.NewAreaLoadUseSlabGeometry;

                dto.NewAreaLoadDistributionFactor =
                    SafeNullableFinite(_vm.NewAreaLoadDistributionFactor);

                dto.NewAreaLoadLockPlanePointsToFirstThreeVertices =
                    _vm.NewAreaLoadLockPlanePointsToFirstThreeVertices;

                dto.NewAreaP1G_kNpm2 =
                    SafeNullableFinite(_vm.NewAreaP1G_kNpm2);

                dto.NewAreaP1Q_kNpm2 =
                    SafeNullableFinite(_vm.NewAreaP1Q_kNpm2);

                dto.NewAreaP1S_kNpm2 =
                    SafeNullableFinite(_vm.NewAreaP1S_kNpm2);

                dto.NewAreaP2G_kNpm2 =
                    SafeNullableFinite(_vm.NewAreaP2G_kNpm2);

                dto.NewAreaP2Q_kNpm2 =
                    SafeNullableFinite(_vm.NewAreaP2Q_kNpm2);

                dto.NewAreaP2S_kNpm2 =
                    SafeNullableFinite(_vm.NewAreaP2S_kNpm2);

                dto.NewAreaP3G_kNpm2 =
                    SafeNullableFinite(_vm.NewAreaP3G_kNpm2);

                dto.NewAreaP3Q_kNpm2 =
                    SafeNullableFinite(_vm.NewAreaP3Q_kNpm2);

                dto.NewAreaP3S_kNpm2 =
                    SafeNullableFinite(_vm.NewAreaP3S_kNpm2);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true if at least one view-model property was assigned, even when the assigned
        /// value equals the current one. Each option is applied on its own: a null, blank,
        /// unrecognized, unparseable or non-finite entry leaves the current value in place. An
        /// exception ends the remaining steps, but the method still returns the changed flag
        /// gathered so far.
        /// </summary>
        private bool RestoreFloorLayoutEditorOptions(
            MainWindow.FloorLayoutCanvasStateDto dto)
        {
            if (dto == null || _vm == null)
                return false;

            bool changed = false;

            try
            {
                // The grouping mode is applied whenever it is non-blank; unlike the slab color
                // mode below, it is not checked against a list of modes.
                if (!string.IsNullOrWhiteSpace(dto.EquivalentLoadGroupingMode))
                {
                    _vm.SelectedEquivalentLoadGroupingMode =
                        dto.EquivalentLoadGroupingMode;

                    changed = true;
                }

                // Color modes are accepted only if IsAvailableSlabColorMode recognizes them,
                // either from the view model's list or from the three fixed fallback names.
                if (!string.IsNullOrWhiteSpace(dto.SlabColorMode) &&
                    IsAvailableSlabColorMode(dto.SlabColorMode))
                {
                    _vm.SelectedSlabColorMode =
                        dto.SlabColorMode;

                    changed = true;
                }

                // Restore the persisted expander state after valid coloring
                // options. This is safe for old canvases because null keeps the
                // current/default state.
                if (dto.EquivalentLoadsPanelExpanded.HasValue)
                {
                    _vm.EquivalentLoadsPanelExpanded =
                        dto.EquivalentLoadsPanelExpanded.Value;

                    changed = true;
                }

                if (dto.ShowEquivalentLoads.HasValue)
                {
                    _vm.ShowEquivalentLoads =
                        dto.ShowEquivalentLoads.Value;

                    changed = true;
                }

                if (dto.ShowSlabInfoText.HasValue)
                {
                    _vm.ShowSlabInfoText =
                        dto.ShowSlabInfoText.Value;

                    changed = true;
                }

                if (dto.ReplaceExistingLoads.HasValue)
                {
                    _vm.ReplaceExistingLoads =
                        dto.ReplaceExistingLoads.Value;

                    changed = true;
                }

                if (dto.ApplyLoadSetToSlabs.HasValue)
                {
                    _vm.ApplyLoadSetToSlabs =
                        dto.ApplyLoadSetToSlabs.Value;

                    changed = true;
                }

                if (dto.ApplySlabPropToSlabs.HasValue)
                {
                    _vm.ApplySlabPropToSlabs =
                        dto.ApplySlabPropToSlabs.Value;

                    changed = true;
                }

                // Preset auto-apply and selection sync are suspended while the
                // persisted presets are restored.
                bool oldSuspendAutoApply = _suspendSharedPresetAutoApply;
                // Both flags are saved before being forced to true, so an enclosing caller that
                // had already suspended them still finds them suspended after this block ends.
                bool oldSuspendSelectionSync = _suspendSharedPresetSelectionSync;

                _suspendSharedPresetAutoApply = true;
                _suspendSharedPresetSelectionSync = true;

                try
                {
                    // The |= keeps a true gathered from earlier steps. The name-based helpers
                    // return true only when the selected reference actually changes, unlike the
                    // HasValue branches, which count any assignment.
                    changed |= TryRestoreSelectedLoadSetByName(
                        dto.SelectedLoadSetName,
                        existingSlabSelection: false);

                    // The same name lookup is used here, but the result is written to
                    // SelectedExistingSlabLoadSet instead of SelectedLoadSet.
                    changed |= TryRestoreSelectedLoadSetByName(
                        dto.SelectedExistingSlabLoadSetName,
                        existingSlabSelection: true);

                    changed |= TryRestoreSelectedSlabPropByName(
                        dto.SelectedSlabPropName);
                }
                finally
                {
                    // Runs even if a restore helper throws, so the suspension flags never stay
                    // forced on after this method.
                    _suspendSharedPresetAutoApply =
                        oldSuspendAutoApply;

                    _suspendSharedPresetSelectionSync =
                        oldSuspendSelectionSync;
                }

                // The new-slab values are assigned after the preset selections, so the stored
                // values are the last writes this method makes to these properties.
                if (dto.NewSlabFillSpan.HasValue)
                {
                    _vm.NewSlabFillSpan =
                        dto.NewSlabFillSpan.Value;

                    changed = true;
                }

                if (dto.NewSlabIsRectangular.HasValue)
                {
                    _vm.NewSlabIsRectangular =
                        dto.NewSlabIsRectangular.Value;

                    changed = true;
                }

                // TryParse ignores case here, so "oneway" matches a member named OneWay.
                // Enum.TryParse also accepts numeric strings, so a stored digit string parses to
                // the enum value with that number.
                if (!string.IsNullOrWhiteSpace(dto.NewSlabTransferMode) &&
                    Enum.TryParse<FloorLoadTransferMode>(
                        dto.NewSlabTransferMode,
                        true,
                        out FloorLoadTransferMode transferMode))
                {
                    _vm.NewSlabTransferMode =
                        transferMode;

                    changed = true;
                }

                // ApplyFinite calls the setter and returns true only for a non-null finite value.
                // Null, NaN and infinity leave the current editor value unchanged and add nothing
                // to changed.
                changed |= ApplyFinite(
                    dto.NewSlabB_m,
                    value => _vm.NewSlabB_m = value);

                changed |= ApplyFinite(
                    dto.NewSlabL_m,
                    value => _vm.NewSlabL_m = value);

                changed |= ApplyFinite(
                    dto.NewSlabL1_m,
                    value => _vm.NewSlabL1_m = value);

                changed |= ApplyFinite(
                    dto.NewSlabL2_m,
                    value => _vm.NewSlabL2_m = value);

                changed |= ApplyFinite(
                    dto.NewSlabGk_kNpm2,
                    value => _vm.NewSlabGk_kNpm2 = value);

                changed |= ApplyFinite(
                    dto.NewSlabQk_kNpm2,
                    value => _vm.NewSlabQk_kNpm2 = value);

                changed |= ApplyFinite(
                    dto.NewSlabSk_kNpm2,
                    value => _vm.NewSlabSk_kNpm2 = value);

                changed |= ApplyFinite(
                    dto.NewSlabShareToMain,
                    value => _vm.NewSlabShareToMain = value);

                changed |= ApplyFinite(
                    dto.NewPointLoadG_kN,
                    value => _vm.NewPointLoadG_kN = value);

                changed |= ApplyFinite(
                    dto.NewPointLoadQ_kN,
                    value => _vm.NewPointLoadQ_kN = value);

                changed |= ApplyFinite(
                    dto.NewPointLoadS_kN,
                    value => _vm.NewPointLoadS_kN = value);

                changed |= ApplyFinite(
                    dto.NewPointLoadDistributionFactor,
                    value => _vm.NewPointLoadDistributionFactor = value);

                changed |= ApplyFinite(
                    dto.NewLineLoadGStart_kN,
                    value => _vm.NewLineLoadGStart_kN = value);

                changed |= ApplyFinite(
                    dto.NewLineLoadQStart_kN,
                    value => _vm.NewLineLoadQStart_kN = value);

                changed |= ApplyFinite(
                    dto.NewLineLoadSStart_kN,
                    value => _vm.NewLineLoadSStart_kN = value);

                changed |= ApplyFinite(
                    dto.NewLineLoadGEnd_kN,
                    value => _vm.NewLineLoadGEnd_kN = value);

                changed |= ApplyFinite(
                    dto.NewLineLoadQEnd_kN,
                    value => _vm.NewLineLoadQEnd_kN = value);

                changed |= ApplyFinite(
                    dto.NewLineLoadSEnd_kN,
                    value => _vm.NewLineLoadSEnd_kN = value);

                changed |= ApplyFinite(
                    dto.NewLineLoadDistributionFactor,
                    value => _vm.NewLineLoadDistributionFactor = value);

                if (dto.NewAreaLoadUseSlabGeometry.HasValue)
                {
                    _vm.NewAreaLoadUseSlabGeometry =
                        dto.NewAreaLoadUseSlabGeometry.Value;

                    changed = true;
                }

                changed |= ApplyFinite(
                    dto.NewAreaLoadDistributionFactor,
                    value => _vm.NewAreaLoadDistributionFactor = value);

                if (dto.NewAreaLoadLockPlanePointsToFirstThreeVertices.HasValue)
                {
                    _vm.NewAreaLoadLockPlanePointsToFirstThreeVertices =
                        dto.NewAreaLoadLockPlanePointsToFirstThreeVertices.Value;

                    changed = true;
                }

                changed |= ApplyFinite(
                    dto.NewAreaP1G_kNpm2,
                    value => _vm.NewAreaP1G_kNpm2 = value);

                changed |= ApplyFinite(
                    dto.NewAreaP1Q_kNpm2,
                    value => _vm.NewAreaP1Q_kNpm2 = value);

                changed |= ApplyFinite(
                    dto.NewAreaP1S_kNpm2,
                    value => _vm.NewAreaP1S_kNpm2 = value);

                changed |= ApplyFinite(
                    dto.NewAreaP2G_kNpm2,
                    value => _vm.NewAreaP2G_kNpm2 = value);

                changed |= ApplyFinite(
                    dto.NewAreaP2Q_kNpm2,
                    value => _vm.NewAreaP2Q_kNpm2 = value);

                changed |= ApplyFinite(
                    dto.NewAreaP2S_kNpm2,
                    value => _vm.NewAreaP2S_kNpm2 = value);

                changed |= ApplyFinite(
                    dto.NewAreaP3G_kNpm2,
                    value => _vm.NewAreaP3G_kNpm2 = value);

                changed |= ApplyFinite(
                    dto.NewAreaP3Q_kNpm2,
                    value => _vm.NewAreaP3Q_kNpm2 = value);

                changed |= ApplyFinite(
                    dto.NewAreaP3S_kNpm2,
                    value => _vm.NewAreaP3S_kNpm2 = value);
            }
            catch
            {
            }

            // False when dto or _vm is null, when dto holds no usable value, or when an exception
            // occurred before any assignment.
            return changed;
        }

        /// <summary>
        /// Restores a selected load set by name without changing unrelated editor settings.
        /// </summary>
        private bool TryRestoreSelectedLoadSetByName(
            string name,
            bool existingSlabSelection)
        {
            // Returns false for a blank or unknown name, and also when the matched set is already
            // the selected instance. It returns true only when it assigns a new selection.
            FloorLoadSet selectedSet =
                FindAvailableLoadSetByName(name);

            if (selectedSet == null)
                return false;

            if (existingSlabSelection)
            {
                if (ReferenceEquals(
                        _vm.SelectedExistingSlabLoadSet,
                        selectedSet))
                {
                    return false;
                }

                _vm.SelectedExistingSlabLoadSet = selectedSet;

                return true;
            }

            if (ReferenceEquals(
                    _vm.SelectedLoadSet,
                    selectedSet))
            {
                return false;
            }

            _vm.SelectedLoadSet = selectedSet;

            return true;
        }

        /// <summary>
        /// Restores a selected slab property by name without changing unrelated editor settings.
        /// </summary>
        private bool TryRestoreSelectedSlabPropByName(
            string name)
        {
            SlabProp selectedSlabProp =
                FindAvailableSlabPropByName(name);

            if (selectedSlabProp == null)
                return false;

            // Compared by reference, so an equal but distinct instance with the same name would
            // still be assigned and reported as a change.
            if (ReferenceEquals(
                    _vm.SelectedSlabProp,
                    selectedSlabProp))
            {
                return false;
            }

            _vm.SelectedSlabProp = selectedSlabProp;

            return true;
        }

        /// <summary>
        /// Searches in two passes: exact ordinal match first, then case-insensitive. An exact match
        /// therefore wins even if a case variant comes earlier in the list. With sets "roof" and
        /// "Roof", the name "Roof" returns the second set and "ROOF" returns the first. Null
        /// entries are skipped; a blank name, null _vm or null list returns null.
        /// </summary>
        private FloorLoadSet FindAvailableLoadSetByName(
            string name)
        {
            if (_vm == null ||
                _vm.AvailableLoadSets == null ||
                string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            foreach (FloorLoadSet set in _vm.AvailableLoadSets)
            {
                if (set != null &&
                    string.Equals(
                        set.Name,
                        name,
                        StringComparison.Ordinal))
                {
                    return set;
                }
            }

            foreach (FloorLoadSet set in _vm.AvailableLoadSets)
            {
                if (set != null &&
                    string.Equals(
                        set.Name,
                        name,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return set;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same two-pass lookup as FindAvailableLoadSetByName: an exact ordinal name wins
        /// over a case-insensitive one, null entries are skipped, and a blank name or missing list
        /// yields null.
        /// </summary>
        private SlabProp FindAvailableSlabPropByName(
            string name)
        {
            if (_vm == null ||
                _vm.AvailableSlabProps == null ||
                string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            foreach (SlabProp slabProp in _vm.AvailableSlabProps)
            {
                if (slabProp != null &&
                    string.Equals(
                        slabProp.Name,
                        name,
                        StringComparison.Ordinal))
                {
                    return slabProp;
                }
            }

            foreach (SlabProp slabProp in _vm.AvailableSlabProps)
            {
                if (slabProp != null &&
                    string.Equals(
                        slabProp.Name,
                        name,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return slabProp;
                }
            }

            return null;
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive in both steps, so "default" is rejected. A mode
        /// missing from SlabColorModes is still accepted if it is one of the three fixed names,
        /// whether the list is null or merely lacks it.
        /// </summary>
        private bool IsAvailableSlabColorMode(
            string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
                return false;

            if (_vm != null &&
                _vm.SlabColorModes != null)
            {
                foreach (string available in _vm.SlabColorModes)
                {
                    if (string.Equals(
                            available,
                            mode,
                            StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            // Fall back to the known canonical modes if the combo list has not
            // finished initializing.
            return
                string.Equals(
                    mode,
                    "Default",
                    StringComparison.Ordinal) ||
                string.Equals(
                    mode,
                    "By LoadSet",
                    StringComparison.Ordinal) ||
                string.Equals(
                    mode,
                    "By SlabProp",
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks the selections in priority order (area load, line load, point load, transverse
        /// beam, slab) and returns the first kind that has a selection. It returns null when
        /// nothing is selected, _vm is null or an exception is thrown. The kind string is the key
        /// CaptureCanvasPersistenceSelectedId expects.
        /// </summary>
        private string CaptureCanvasPersistenceSelectedKind()
        {
            try
            {
                if (_vm == null)
                    return null;

                if (_vm.SelectedAreaLoad != null)
                    return "AreaLoad";

                if (_vm.SelectedLineLoad != null)
                    return "LineLoad";

                if (_vm.SelectedPointLoad != null)
                    return "PointLoad";

                if (_vm.SelectedBeam != null)
                    return "TransverseBeam";

                // A slab counts as selected if the multi-selection list has entries or the view
                // model has a single selected slab.
                if ((_selectedSlabs != null && _selectedSlabs.Count > 0) ||
                    _vm.SelectedSlab != null)
                {
                    return "Slab";
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Produces an identifier for the given kind: the area load's Id formatted with "D", the
        /// line or point load's Name, a side and position pair for a beam, or the slab's
        /// DisplayName. A kind that does not match, or whose object is no longer selected, yields
        /// null. A null _vm throws inside the try and also yields null.
        /// </summary>
        private string CaptureCanvasPersistenceSelectedId(string kind)
        {
            try
            {
                if (string.Equals(kind, "AreaLoad", StringComparison.Ordinal) &&
                    _vm.SelectedAreaLoad != null)
                {
                    return _vm.SelectedAreaLoad.Id.ToString("D");
                }

                if (string.Equals(kind, "LineLoad", StringComparison.Ordinal) &&
                    _vm.SelectedLineLoad != null)
                {
                    return _vm.SelectedLineLoad.Name;
                }

                if (string.Equals(kind, "PointLoad", StringComparison.Ordinal) &&
                    _vm.SelectedPointLoad != null)
                {
                    return _vm.SelectedPointLoad.Name;
                }

                if (string.Equals(kind, "TransverseBeam", StringComparison.Ordinal) &&
                    _vm.SelectedBeam != null)
                {
                    // Uses invariant culture so the decimal separator is always a dot, with at
                    // most eight decimals and no trailing zeros. A position of 2.5 gives
                    // "<side>:2.5", and one third gives "<side>:0.33333333".
                    return string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}:{1:0.########}",
                        _vm.SelectedBeam.Side,
                        _vm.SelectedBeam.XOnMain_m);
                }

                if (string.Equals(kind, "Slab", StringComparison.Ordinal))
                {
                    // A non-empty multi-selection takes precedence; its first entry identifies the
                    // slab, even if _vm.SelectedSlab refers to a different slab.
                    SlabSetVm slab =
                        _selectedSlabs != null && _selectedSlabs.Count > 0
                            ? _selectedSlabs[0]
                            : _vm.SelectedSlab;

                    if (slab != null)
                        return slab.DisplayName;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// A null setter is treated like a missing value: nothing is called and false is returned.
        /// </summary>
        private static bool ApplyFinite(
            double? value,
            Action<double> setter)
        {
            if (!HasFiniteValue(value) || setter == null)
                return false;

            setter(value.Value);

            return true;
        }

        /// <summary>
        /// Maps NaN, positive infinity and negative infinity to null and passes every finite value
        /// through unchanged, including zero and negative values.
        /// </summary>
        private static double? SafeNullableFinite(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value)
                ? (double?)null
                : value;
        }

        /// <summary>
        /// Returns fallback in place of NaN or infinity. For example, SafeFinite(double.NaN, 3.0)
        /// gives 3.0, while SafeFinite(-1.0, 3.0) gives -1.0.
        /// </summary>
        private static double SafeFinite(
            double value,
            double fallback)
        {
            return double.IsNaN(value) || double.IsInfinity(value)
                ? fallback
                : value;
        }

        /// <summary>
        /// True only for a non-null, non-NaN, non-infinite value.
        /// </summary>
        private static bool HasFiniteValue(double? value)
        {
            return value.HasValue &&
                   !double.IsNaN(value.Value) &&
                   !double.IsInfinity(value.Value);
        }

        /// <summary>
        /// Builds a new DTO and, when the source has a view matrix, a new CanvasMatrixDto, so later
        /// edits to the copy's matrix object do not reach the source. Members are assigned one by
        /// one, so any DTO member not listed here stays at its default in the copy. A null source
        /// gives null.
        /// </summary>
        private static MainWindow.FloorLayoutCanvasStateDto CloneCanvasPersistenceState(
            MainWindow.FloorLayoutCanvasStateDto src)
        {
            if (src == null)
                return null;

            return new MainWindow.FloorLayoutCanvasStateDto
            {
                ViewMatrix = src.ViewMatrix == null ? null : new MainWindow.CanvasMatrixDto
                {
                    M11 = src.ViewMatrix.M11,
                    M12 = src.ViewMatrix.M12,
                    M21 = src.ViewMatrix.M21,
                    M22 = src.ViewMatrix.M22,
                    OffsetX = src.ViewMatrix.OffsetX,
                    OffsetY = src.ViewMatrix.OffsetY
                },
                ViewXMin_m = src.ViewXMin_m,
                ViewYMin_m = src.ViewYMin_m,
                ViewXMax_m = src.ViewXMax_m,
                ViewYMax_m = src.ViewYMax_m,
                FittedViewYMax_m = src.FittedViewYMax_m,
                Scale = src.Scale,
                OffsetX = src.OffsetX,
                OffsetY = src.OffsetY,
                CanvasWidth = src.CanvasWidth,
                CanvasHeight = src.CanvasHeight,
                GridDisplayMode = src.GridDisplayMode,
                SlabColorMode = src.SlabColorMode,
                EquivalentLoadGroupingMode = src.EquivalentLoadGroupingMode,
                EquivalentLoadsPanelExpanded = src.EquivalentLoadsPanelExpanded,
                ShowEquivalentLoads = src.ShowEquivalentLoads,
                ShowSlabInfoText = src.ShowSlabInfoText,

                ReplaceExistingLoads = src.ReplaceExistingLoads,
                ApplyLoadSetToSlabs = src.ApplyLoadSetToSlabs,
                ApplySlabPropToSlabs = src.ApplySlabPropToSlabs,

                SelectedLoadSetName = src.SelectedLoadSetName,
                SelectedExistingSlabLoadSetName = src.SelectedExistingSlabLoadSetName,
                SelectedSlabPropName = src.SelectedSlabPropName,

                NewSlabFillSpan = src.NewSlabFillSpan,
                NewSlabIsRectangular = src.NewSlabIsRectangular,
                NewSlabTransferMode = src.NewSlabTransferMode,

                NewSlabB_m = src.NewSlabB_m,
                NewSlabL_m = src.NewSlabL_m,
                NewSlabL1_m = src.NewSlabL1_m,
                NewSlabL2_m = src.NewSlabL2_m,

                NewSlabGk_kNpm2 = src.NewSlabGk_kNpm2,
                NewSlabQk_kNpm2 = src.NewSlabQk_kNpm2,
                NewSlabSk_kNpm2 = src.NewSlabSk_kNpm2,
                NewSlabShareToMain = src.NewSlabShareToMain,

                NewPointLoadG_kN = src.NewPointLoadG_kN,
                NewPointLoadQ_kN = src.NewPointLoadQ_kN,
                NewPointLoadS_kN = src.NewPointLoadS_kN,
                NewPointLoadDistributionFactor = src.NewPointLoadDistributionFactor,

                NewLineLoadGStart_kN = src.NewLineLoadGStart_kN,
                NewLineLoadQStart_kN = src.NewLineLoadQStart_kN,
                NewLineLoadSStart_kN = src.NewLineLoadSStart_kN,
                NewLineLoadGEnd_kN = src.NewLineLoadGEnd_kN,
                NewLineLoadQEnd_kN = src.NewLineLoadQEnd_kN,
                NewLineLoadSEnd_kN = src.NewLineLoadSEnd_kN,
                NewLineLoadDistributionFactor = src.NewLineLoadDistributionFactor,

                NewAreaLoadUseSlabGeometry = src.NewAreaLoadUseSlabGeometry,
                NewAreaLoadDistributionFactor = src.NewAreaLoadDistributionFactor,
                NewAreaLoadLockPlanePointsToFirstThreeVertices = src.NewAreaLoadLockPlanePointsToFirstThreeVertices,

                NewAreaP1G_kNpm2 = src.NewAreaP1G_kNpm2,
                NewAreaP1Q_kNpm2 = src.NewAreaP1Q_kNpm2,
                NewAreaP1S_kNpm2 = src.NewAreaP1S_kNpm2,
                NewAreaP2G_kNpm2 = src.NewAreaP2G_kNpm2,
                NewAreaP2Q_kNpm2 = src.NewAreaP2Q_kNpm2,
                NewAreaP2S_kNpm2 = src.NewAreaP2S_kNpm2,
                NewAreaP3G_kNpm2 = src.NewAreaP3G_kNpm2,
                NewAreaP3Q_kNpm2 = src.NewAreaP3Q_kNpm2,
                NewAreaP3S_kNpm2 = src.NewAreaP3S_kNpm2,

                SelectedObjectKind = src.SelectedObjectKind,
                SelectedObjectId = src.SelectedObjectId
            };
        }

        /// <summary>
        /// Copies the current geometry, share, shape and transfer-mode values into the
        /// _persistedShared fields. The slab loads Gk, Qk and Sk are not recorded here.
        /// </summary>
        private void RememberCurrentSharedSlabEditorValues()
        {
            if (_vm == null) return;
            _persistedSharedB_m = _vm.NewSlabB_m;
            _persistedSharedL_m = _vm.NewSlabL_m;
            _persistedSharedL1_m = _vm.NewSlabL1_m;
            _persistedSharedL2_m = _vm.NewSlabL2_m;
            _persistedSharedShareToMain = _vm.NewSlabShareToMain;
            _persistedSharedIsRectangular = _vm.NewSlabIsRectangular;
            _persistedSharedTransferMode = _vm.NewSlabTransferMode;
        }

        /// <summary>
        /// Pulls the slab editor controls' current contents into the view model, then records them
        /// with RememberCurrentSharedSlabEditorValues. If any of the seven controls is null, it
        /// returns before touching the view model, so a partial update never happens.
        /// </summary>
        private void CaptureSharedSlabEditorValuesFromUi()
        {
            if (_vm == null) return;

            if (SlabRectCheck == null ||
                SlabBBox == null ||
                SlabLBox == null ||
                SlabL1Box == null ||
                SlabL2Box == null ||
                SlabShareBox == null ||
                SlabTransferCombo == null)
            {
                return;
            }

            // IsChecked is nullable; an unchecked or indeterminate box both set false.
            _vm.NewSlabIsRectangular = SlabRectCheck.IsChecked == true;
            // Each box's text goes through ParseEditorDouble with the property's current value as
            // the second argument.
            _vm.NewSlabB_m = ParseEditorDouble(SlabBBox.Text, _vm.NewSlabB_m);
            _vm.NewSlabL_m = ParseEditorDouble(SlabLBox.Text, _vm.NewSlabL_m);
            _vm.NewSlabL1_m = ParseEditorDouble(SlabL1Box.Text, _vm.NewSlabL1_m);
            _vm.NewSlabL2_m = ParseEditorDouble(SlabL2Box.Text, _vm.NewSlabL2_m);
            _vm.NewSlabShareToMain = ParseEditorDouble(SlabShareBox.Text, _vm.NewSlabShareToMain);
            // The transfer mode changes only when the combo's selected item is a
            // FloorLoadTransferMode; any other item or no selection keeps the current mode.
            if (SlabTransferCombo.SelectedItem is FloorLoadTransferMode)
                _vm.NewSlabTransferMode = (FloorLoadTransferMode)SlabTransferCombo.SelectedItem;
            RememberCurrentSharedSlabEditorValues();
        }

        /// <summary>
        /// Single case-insensitive pass that returns the first match, unlike
        /// FindAvailableLoadSetByName, which prefers an exact-case match. Null names are compared
        /// as empty strings, so they never match the non-blank name required here.
        /// </summary>
        private FloorLoadSet FindLoadSetByName(string name)
        {
            if (_vm == null || string.IsNullOrWhiteSpace(name))
                return null;

            return _vm.AvailableLoadSets.FirstOrDefault(ls =>
                string.Equals(ls.Name ?? "", name ?? "", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Same single-pass, case-insensitive, first-match lookup as FindLoadSetByName, applied to
        /// the available slab properties.
        /// </summary>
        private SlabProp FindSlabPropByName(string name)
        {
            if (_vm == null || string.IsNullOrWhiteSpace(name))
                return null;

            return _vm.AvailableSlabProps.FirstOrDefault(sp =>
                string.Equals(sp.Name ?? "", name ?? "", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns true whenever a matching set exists, even if it was already selected. This
        /// differs from TryRestoreSelectedLoadSetByName, which returns false in that case. The
        /// reference check only avoids reassigning the same instance.
        /// </summary>
        private bool TrySelectSharedLoadSetByName(string name)
        {
            if (_vm == null || string.IsNullOrWhiteSpace(name))
                return false;

            FloorLoadSet match = FindLoadSetByName(name);
            if (match == null)
                return false;

            if (!ReferenceEquals(_vm.SelectedLoadSet, match))
                _vm.SelectedLoadSet = match;

            return true;
        }

        /// <summary>
        /// Returns true for any existing match and assigns SelectedSlabProp only when the match is
        /// a different instance.
        /// </summary>
        private bool TrySelectSharedSlabPropByName(string name)
        {
            if (_vm == null || string.IsNullOrWhiteSpace(name))
                return false;

            SlabProp match = FindSlabPropByName(name);
            if (match == null)
                return false;

            if (!ReferenceEquals(_vm.SelectedSlabProp, match))
                _vm.SelectedSlabProp = match;

            return true;
        }

        /// <summary>
        /// Names are recorded only when the selection exists and has a non-blank name, so clearing
        /// a selection keeps the previously remembered name. ShowSlabInfoText is recorded every
        /// time.
        /// </summary>
        private void RememberCurrentSharedPresetSelections()
        {
            if (_vm == null) return;

            if (_vm.SelectedLoadSet != null && !string.IsNullOrWhiteSpace(_vm.SelectedLoadSet.Name))
                _persistedSharedLoadSetName = _vm.SelectedLoadSet.Name;

            if (_vm.SelectedSlabProp != null && !string.IsNullOrWhiteSpace(_vm.SelectedSlabProp.Name))
                _persistedSharedSlabPropName = _vm.SelectedSlabProp.Name;

            _persistedShowSlabInfoText = _vm.ShowSlabInfoText;
        }

        /// <summary>
        /// Sets the new slab's Gk to the load set's Gp plus the slab property's self-weight,
        /// clamped at zero, and copies Qk and Sk from the load set. A missing selection contributes
        /// 0. For example, Gp 1.5 and self-weight 5.0 give Gk 6.5, while a self-weight of -2.0 is
        /// clamped so Gk stays 1.5.
        /// </summary>
        private void UpdateNewSlabDerivedLoadsFromSharedPresets()
        {
            if (_vm == null)
                return;

            double slabSelfWeight = _vm.SelectedSlabProp != null
                ? Math.Max(0.0, _vm.SelectedSlabProp.SelfWeight_kNpm2)
                : 0.0;

            double gp = _vm.SelectedLoadSet != null ? _vm.SelectedLoadSet.Gp_kNpm2 : 0.0;
            double qk = _vm.SelectedLoadSet != null ? _vm.SelectedLoadSet.Qk_kNpm2 : 0.0;
            double sk = _vm.SelectedLoadSet != null ? _vm.SelectedLoadSet.Sk_kNpm2 : 0.0;

            _vm.NewSlabGk_kNpm2 = gp + slabSelfWeight;
            _vm.NewSlabQk_kNpm2 = qk;
            _vm.NewSlabSk_kNpm2 = sk;
        }
    }
}
