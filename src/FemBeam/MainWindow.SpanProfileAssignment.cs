using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using static FemBeam.Design.Eurocode3;
using FemBeam.FrameEngine;
using FemBeam.Import;
using FemBeam.TemporaryStructures;
using FemBeam.Views;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider
    {
        /// <summary>
        /// Only a non-Automatic legacy value is migrated. Any directional state already on the
        /// assignment takes precedence, and the legacy value is then dropped without being copied.
        /// </summary>
        private void MigrateLegacySectionClassIfNeeded(SpanProfileRow row)
        {
            if (row == null)
                return;

            if (!row.TryTakeLegacySectionClassForMigration(out SectionClassValue legacyValue))
                return;

            if (legacyValue == SectionClassValue.Automatic)
                return;

            // The assignment is attached to the row before the directional check, so the overrides
            // written below always land on the row's own instance.
            SectionClassificationAssignment assignment = row.SectionClassification ?? new SectionClassificationAssignment();
            if (!ReferenceEquals(row.SectionClassification, assignment))
                row.SectionClassification = assignment;

            if (Phase4EHasDirectionalClassState(assignment))
                return;

            if (assignment.MPlusOverride == null)
                assignment.MPlusOverride = new SectionClassOverride();
            if (assignment.MMinusOverride == null)
                assignment.MMinusOverride = new SectionClassOverride();

            // Both M+ and M− receive the same legacy value and are enabled, so either moment sign
            // uses it.
            assignment.MPlusOverride.Value = legacyValue;
            assignment.MPlusOverride.IsEnabled = true;
            assignment.MMinusOverride.Value = legacyValue;
            assignment.MMinusOverride.IsEnabled = true;
            row.DirectionalClassMigrationSource = "Legacy project migration";
            assignment.Source = "Legacy project migration";
            assignment.Note = "The obsolete single SectionClass value was migrated once to both M+ and M− span overrides. New project saves omit SectionClass.";
        }

        /// <summary>
        /// Directional state exists when any flange, web or calculated class is not Automatic, or
        /// when an override is enabled with a non-Automatic value. Disabled overrides, and
        /// overrides set to Automatic, do not count. Null means no state.
        /// </summary>
        private static bool Phase4EHasDirectionalClassState(SectionClassificationAssignment assignment)
        {
            if (assignment == null)
                return false;

            if (assignment.TopFlange != SectionClassValue.Automatic ||
                assignment.BottomFlange != SectionClassValue.Automatic ||
                assignment.WebMPlus != SectionClassValue.Automatic ||
                assignment.WebMMinus != SectionClassValue.Automatic ||
                assignment.CalculatedMPlus != SectionClassValue.Automatic ||
                assignment.CalculatedMMinus != SectionClassValue.Automatic)
            {
                return true;
            }

            if (assignment.MPlusOverride != null &&
                assignment.MPlusOverride.IsEnabled &&
                assignment.MPlusOverride.Value != SectionClassValue.Automatic)
            {
                return true;
            }

            if (assignment.MMinusOverride != null &&
                assignment.MMinusOverride.IsEnabled &&
                assignment.MMinusOverride.Value != SectionClassValue.Automatic)
            {
                return true;
            }

            return false;
        }

        public bool IsApplyingFromAdvancedDesign => _applyingFromAdvancedDesign;

        internal void RegisterAdvancedDesignWindow(Views.AdvancedDesignWindow win) => _advancedDesignWindow = win;

        /// <summary>
        /// Only the registered instance can clear the reference, so an older window closing does
        /// not unregister a newer one.
        /// </summary>
        internal void UnregisterAdvancedDesignWindow(Views.AdvancedDesignWindow win)
        {
            if (ReferenceEquals(_advancedDesignWindow, win))
                _advancedDesignWindow = null;
        }

        /// <summary>
        /// Nothing happens when Advanced Design is not open, and its failures never reach the main
        /// window.
        /// </summary>
        private void PushSpanClassToAdvancedDesign(int spanNo1Based, SectionClass cls)
        {
            try
            {
                if (_advancedDesignWindow == null)
                    return;

                _advancedDesignWindow.ApplySpanSectionClassFromMainWindow(spanNo1Based, cls);
            }
            catch
            {
            }
        }

        private void PushSpanProfileToAdvancedDesign(int spanNo1Based, SteelProfile prof)
        {
            try
            {
                if (_advancedDesignWindow == null)
                    return;

                _advancedDesignWindow.ApplySpanProfileFromMainWindow(spanNo1Based, prof);
            }
            catch
            {
            }
        }


/// <summary>
/// Setting the same value does nothing and does not rerun UpdateActiveSpanProfile, so callers that
/// need a refresh call it directly.
/// </summary>
public Nullable<int> ActiveSpanNo
        {
            get => _activeSpanNo;
            set
            {
                if (_activeSpanNo == value) return;
                _activeSpanNo = value;
                NotifyPropChanged(nameof(ActiveSpanNo));
                UpdateActiveSpanProfile();
            }
        }

        /// <summary>
        /// When a span is active, SelectedProfileDesign follows the active span's profile through
        /// UpdateActiveSpanProfile instead.
        /// </summary>
        public Nullable<int> SelectedDesignProfilnr
        {
            get => _selectedDesignProfilnr;
            set
            {
                if (_selectedDesignProfilnr == value) return;
                _selectedDesignProfilnr = value;
                NotifyPropChanged(nameof(SelectedDesignProfilnr));

                // If no span is active, keep SelectedProfileDesign synced directly
                if (!ActiveSpanNo.HasValue)
                {
                    UpdateSelectedProfileDesignFromProfile(GetProfileByProfilnrOrNull(_selectedDesignProfilnr));
                }
            }
        }


        /// <summary>
        /// A null value is ignored. The profile is also written to the active span, and
        /// ApplyProfileToSpan clears that span's Advanced Design override.
        /// </summary>
        public void ApplyDesignProfileFromAdvancedDesign(Nullable<int> profilnr)
        {
            if (profilnr == null) return;

            SelectedDesignProfilnr = profilnr.Value;

            if (ActiveSpanNo.HasValue)
            {
                ApplyProfileToSpan(ActiveSpanNo.Value, profilnr.Value);
            }
        }

        public bool UseSameProfileToAllSpan
        {
            get => _useSameProfileToAllSpan;
            set { if (_useSameProfileToAllSpan == value) return; _useSameProfileToAllSpan = value; Raise(nameof(UseSameProfileToAllSpan)); }
        }

        public bool UseSlsCamber
        {
            get => _useSlsCamber;
            set
            {
                if (_useSlsCamber == value)
                    return;

                _useSlsCamber = value;
                Raise(nameof(UseSlsCamber));

                // Until InitializeComponent has been loaded, not all inputs/UI are ready.
                // The binding initialization happens during InitializeComponent.
                if (_uiInitializing || _isApplyingProjectSnapshot)
                    return;

                // This is deferred at Background priority so the binding write finishes first.
                // Each step is guarded on its own so that one failure does not skip the rest.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { RecomputeServiceabilityChecks(); } catch { }
                    try { UpdateDesignSummaryBox(); } catch { }
                    try { RefreshDesignPreviewOverlayFromTables(); } catch { }
                    try { MarkProjectDirty(); } catch { }
                }), DispatcherPriority.Background);
            }
        }

        public bool TryGetProfileByProfilnr(int profilnr, out SteelProfile prof)
        {
            prof = null;

            var all = SteelProfiles;
            if (all == null) return false;

            prof = all.FirstOrDefault(p => p != null && p.Profilnr == profilnr);
            return prof != null;
        }

        private SteelProfile GetProfileByProfilnrOrNull(Nullable<int> profilnr)
        {
            if (!profilnr.HasValue)
                return null;

            SteelProfile p;
            return TryGetProfileByProfilnr(profilnr.Value, out p) ? p : null;
        }

        /// <summary>
        /// A per-span number that does not resolve to a profile falls through to the global
        /// selection. Null is returned when neither resolves.
        /// </summary>
        public SteelProfile GetProfileForSpanOrDefault(int spanNo1Based)
        {
            var row = SpanProfiles != null
                ? SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == spanNo1Based)
                : null;

            if (row != null)
            {
                // 1) Explicit per-span profile always wins.
                if (row.Profilnr.HasValue)
                {
                    var pSpan = GetProfileByProfilnrOrNull(row.Profilnr.Value);
                    if (pSpan != null)
                        return pSpan;
                }
            }

            // 2) Otherwise use the global design-selected profile.
            var pGlobal = GetProfileByProfilnrOrNull(SelectedDesignProfilnr);
            if (pGlobal != null)
                return pGlobal;

            // 3) No valid global profile either.
            return null;
        }

        public SteelProfile GetEffectiveDesignProfileForSpan(int spanIndex1Based)
        {
            return GetProfileForSpanOrDefault(spanIndex1Based);
        }

/// <summary>
/// Both moment sides are resolved, and the larger SectionClass value wins. If only one side
/// resolves, that side is used. If neither resolves, Class4 is returned.
/// </summary>
public SectionClass GetEffectiveSectionClassForSpan(int spanIndex1Based)
        {
            SectionClass positiveClass;
            SectionClass negativeClass;
            string positiveReason;
            string negativeReason;

            bool hasPositive = TryGetEffectiveSectionClassForSpan(spanIndex1Based, MomentSide.Positive, out positiveClass, out positiveReason);
            bool hasNegative = TryGetEffectiveSectionClassForSpan(spanIndex1Based, MomentSide.Negative, out negativeClass, out negativeReason);

            if (hasPositive && hasNegative)
                return positiveClass >= negativeClass ? positiveClass : negativeClass;

            if (hasPositive)
                return positiveClass;

            if (hasNegative)
                return negativeClass;

            return SectionClass.Class4;
        }

        // >>> GraphicsWindow WRAPPERS (used by GraphicsWindow code) <<<
        public SteelProfile ActiveSpanProfile
        {
            get => _activeSpanProfile;
            private set
            {
                if (ReferenceEquals(_activeSpanProfile, value)) return;
                _activeSpanProfile = value;
                NotifyPropChanged(nameof(ActiveSpanProfile));
            }
        }

        /// <summary>
        /// The property is found by name, including non-public ones. The flag is raised during the
        /// write so that code reacting to it can tell it comes from the active-span sync. A
        /// read-only property only gets a change notification.
        /// </summary>
        private void UpdateSelectedProfileDesignFromProfile(SteelProfile p)
        {
            try
            {
                var t = GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                var prop = t.GetProperty("SelectedProfileDesign", flags);
                if (prop != null && prop.CanWrite)
                {
                    _syncingSelectedProfileDesignFromActiveSpan = true;
                    try
                    {
                        prop.SetValue(this, p);
                    }
                    finally
                    {
                        _syncingSelectedProfileDesignFromActiveSpan = false;
                    }
                    return;
                }

                // If SelectedProfileDesign is computed, at least notify binding
                NotifyPropChanged(nameof(SelectedProfileDesign));
            }
            catch
            {
                // Intentionally silent: don't break UI if reflection fails
                try { NotifyPropChanged(nameof(SelectedProfileDesign)); } catch { }
            }
        }

        private void HookSpanProfileRow(SpanProfileRow row)
        {
            if (row == null)
                return;

            // Make sure new spans always start with the project-wide defaults.
            InitializeSpanAssignmentDefaults(row);

            // Removing the handler before adding it keeps a row subscribed once, even if it is
            // hooked repeatedly.
            row.PropertyChanged -= SpanProfileRow_PropertyChanged;
            row.PropertyChanged += SpanProfileRow_PropertyChanged;

            row.DesignInputsChanged -= SpanProfileRow_DesignInputsChanged;
            row.DesignInputsChanged += SpanProfileRow_DesignInputsChanged;
        }

        private void UnhookSpanProfileRow(SpanProfileRow row)
        {
            if (row == null)
                return;

            row.PropertyChanged -= SpanProfileRow_PropertyChanged;
            row.DesignInputsChanged -= SpanProfileRow_DesignInputsChanged;
        }

        private void UnhookAllSpanProfileRows()
        {
            try
            {
                if (SpanProfiles == null)
                    return;

                // The list is copied first so that the loop is unaffected if the collection
                // changes while handlers are removed.
                foreach (var row in SpanProfiles.ToList())
                    UnhookSpanProfileRow(row);
            }
            catch
            {
            }
        }

        private bool IsDesignPreviewRefreshSuspended => _designPreviewRefreshSuspendCount > 0;

        /// <summary>
        /// Suspensions nest. Refresh resumes only when every Begin has a matching End.
        /// </summary>
        private void BeginDesignPreviewRefreshSuspend()
        {
            _designPreviewRefreshSuspendCount++;
        }

        private void EndDesignPreviewRefreshSuspend()
        {
            // An End without a matching Begin is ignored, so the count never goes below zero.
            if (_designPreviewRefreshSuspendCount > 0)
                _designPreviewRefreshSuspendCount--;
        }

        private void RefreshDesignPreviewOverlayFromTablesSafe()
        {
            if (IsDesignPreviewRefreshSuspended)
                return;

            RefreshDesignPreviewOverlayFromTables();
        }

        private void SpanProfileRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
{
    if (e == null || string.IsNullOrEmpty(e.PropertyName))
        return;

    var row = sender as SpanProfileRow;
    if (row == null)
        return;

    // Until the window is actually loaded / wired, ignore noisy grid edit-end events.
    if (!IsLoaded)
        return;

    // In Loaded handler (before UI/bindings are fully initialized), ignore changes completely.
    if (_uiInitializing || _isApplyingProjectSnapshot)
        return;

    // Guard to avoid getting stuck if an exception occurs.
    if (_clampingHingeUi)
        return;

    // Bulk operations (e.g., "same profile to all spans") will apply many changes.
    // We suppress per-row reactions here for performance, and do a single refresh afterwards.
    if (_bulkApplyingSpanProfiles)
    {
        if (e.PropertyName == nameof(SpanProfileRow.Profilnr))
        {
            try { row.ResolveProfileLabel(SteelProfiles); } catch { }
        }
        return;
    }

    // >>> PROFILE SELECTION <<<


    if (e.PropertyName == nameof(SpanProfileRow.Profilnr))
    {
        try { row.ResolveProfileLabel(SteelProfiles); } catch { }

        // Edits made in the grid clear Advanced Design's profile and class override for this span.
        // Changes applied from Advanced Design keep their override.
        if (!_applyingFromAdvancedDesign)
        {
            try { ClearAdvancedDesignProfileAndClassOverrideForSpan(row.SpanNo); } catch { }
        }

        try { RefreshSpanSectionClassification(row.SpanNo); } catch { }

        if (ActiveSpanNo.HasValue && ActiveSpanNo.Value == row.SpanNo)
        {
            UpdateActiveSpanProfile();
        }

        try { RefreshSelfWeightGeneratedLoads(force: false); } catch { }

        // Also refresh the global design summary cache so Design tab stays consistent
        // even if the user never clicks the Advanced Design window again.
        TryQueueSpanSystemRefresh(affectsLtb: true, showClampMessage: false);

        return;
    }
    // In-grid material changes must refresh the analytical preview and design result.
    // INotifyPropertyChanged does NOT carry a new object value, so do not try to read MaterialAssignment from e.
    if (IsSpanMaterialProperty(e.PropertyName))
    {
        HandleSpanMaterialAssignmentChanged(row);
        if (ActiveSpanNo.HasValue && ActiveSpanNo.Value == row.SpanNo)
            NotifyActiveSpanMaterialChanged();
        return;
    }

    if (e.PropertyName == nameof(SpanProfileRow.SectionClassification))
    {
        if (_applyingFromAdvancedDesign)
            return;

        try { MarkProjectDirty(); } catch { }
        try { MarkDesignDirty(clearSummary: true); } catch { }
        try { SpansGrid?.Items.Refresh(); } catch { }
        // While section classes are being refreshed, this handler does not start another LTB pass.
        // The refresh itself writes SectionClassification, so starting one here would re-enter it.
        if (!_refreshingSpanSectionClassification && !_refreshingAllSpanSectionClassifications)
        {
            try { QueueEnsureAdvancedDesignLtbLive(waitForCanvasRedraw: true); }
            catch
            {
                // Phase 4A: fallback must use the same effective-class path.
                try { PerformDesignUpdate(redrawIfAllowed: false); } catch { }
            }
        }
        return;
    }
    // The legacy single class only marks the project dirty and redraws the grid. It does not
    // invalidate the design.
    if (e.PropertyName == nameof(SpanProfileRow.SectionClass))
    {
        if (_applyingFromAdvancedDesign)
            return;

        try { MarkProjectDirty(); } catch { }
        try { SpansGrid?.Items.Refresh(); } catch { }
        return;
    }

    bool affectsHinges =
        e.PropertyName == nameof(SpanProfileRow.StartHinge) ||
        e.PropertyName == nameof(SpanProfileRow.EndHinge) ||
        e.PropertyName == nameof(SpanProfileRow.StartHingeOffset_m) ||
        e.PropertyName == nameof(SpanProfileRow.EndHingeOffset_m);

    bool showClampMessage =
        e.PropertyName == nameof(SpanProfileRow.StartHingeOffset_m) ||
        e.PropertyName == nameof(SpanProfileRow.EndHingeOffset_m);

    bool affectsLengths =
        e.PropertyName == nameof(SpanProfileRow.Length_m);

    // We intentionally do NOT include Camber_mm here,
    // because camber is only used for output/geometry display.
    if (affectsHinges || affectsLengths)
    {
        TryQueueSpanSystemRefresh(affectsLtb: true, showClampMessage: showClampMessage);
        return;
    }
}

        /// <summary>
        /// Requests are coalesced into one Background pass. The flags are OR-ed, so a later call
        /// can widen the pending pass but never narrow it. While a pass is pending, further calls
        /// only merge their flags.
        /// </summary>
        private void TryQueueSpanSystemRefresh(bool affectsLtb, bool showClampMessage)
        {
            if (_uiInitializing
                || _isApplyingProjectSnapshot
                || _suppressDesignAutoUpdate)
                return;

            _pendingSpanRefreshAffectsLtb |= affectsLtb;
            _pendingSpanRefreshShowClampMessage |= showClampMessage;

            if (_spanRowUpdatePending)
                return;

            _spanRowUpdatePending = true;

            // The queued pass (ProcessPendingSpanRefresh): lengths and hinges to the spans, supports, cases, redraw, analysis.
            Dispatcher.BeginInvoke(new Action(ProcessPendingSpanRefresh), DispatcherPriority.Background);
        }

        public void RebuildSpanProfilesFromLengths(IList<double> lengths_m)
        {
            // Old rows are unhooked before they are cleared so that they stop calling the
            // handlers.
            UnhookAllSpanProfileRows();
            SpanProfiles.Clear();

            // Null lengths leave the span list empty and return early. ActiveSpanNo and the active
            // profile are not updated.
            if (lengths_m == null)
                return;

            // Every new span starts with the currently selected design profile.
            var defaultProfilnr = SelectedDesignProfilnr;

            for (int i = 0; i < lengths_m.Count; i++)
            {
                var row = new SpanProfileRow
                {
                    SpanNo = i + 1,
                    Length_m = lengths_m[i],
                    Profilnr = defaultProfilnr,

                    // Defaults: Class 2 + 20 mm
                    SectionClass = SectionClass.Class2,
                    Camber_mm = 20.0,

                    MaterialAssignment = CreateProjectDefaultMaterialAssignment(),

                    SectionClassification = new SectionClassificationAssignment()
                };
                row.ResolveProfileLabel(SteelProfiles);
                HookSpanProfileRow(row);
                SpanProfiles.Add(row);
            }

            if (SpanProfiles.Count > 0)
            {
                // Keep existing selection if possible
                if (!ActiveSpanNo.HasValue)
                    ActiveSpanNo = 1;
            }

            // Ensure selected profile is updated even if ActiveSpanNo stayed on 1
            UpdateActiveSpanProfile();
        }

        /// <summary>
        /// The lookup is by SpanNo. If no row matches and the value is not negative, it retries
        /// with value + 1, so 0 reaches span 1. With spans 1–2 only, passing 3 tries 4, finds
        /// nothing and returns without a change.
        /// </summary>
        public void ApplyProfileToSpan(int spanNo1Based, Nullable<int> profilnr)
        {
            if (SpanProfiles == null) return;

            // Accept either 1-based span number (preferred) or 0-based index (loose API safety)
            int spanCandidate = spanNo1Based;
            var row = SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == spanCandidate);

            if (row == null && spanCandidate >= 0)
            {
                spanCandidate += 1;
                row = SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == spanCandidate);
            }

            if (row == null) return;

            Nullable<int> effectiveProfilnr = StabilizeProfilnrAndEnsureInSteelProfiles(profilnr);

            row.Profilnr = effectiveProfilnr;

            row.ResolveProfileLabel(SteelProfiles);

            // Keep an explicit per-span override in sync (even if profile isn't in SteelProfiles yet).
            // 0 is treated as "unset" by design.
            TrySetSpanProfileOverride(row.SpanNo, effectiveProfilnr);

            // Manual per-span profile changes belong to Span Input.
            // Do NOT copy them back into Advanced Design per-span controls, and do NOT mutate the
            // main SelectedDesignProfilnr here. Any previous Advanced Design profile/class override
            // for this span must be cleared so Advanced Design shows the current Span Input value.
            try { ClearAdvancedDesignProfileAndClassOverrideForSpan(row.SpanNo); } catch { }

            if (ActiveSpanNo.HasValue && ActiveSpanNo.Value == row.SpanNo)
            {
                UpdateActiveSpanProfile();
            }

            RefreshProfileViewsAndGrid();
            try { RedrawBeamSketch(); } catch { }
            try { MarkProjectDirty(); } catch { }
        }

        /// <summary>
        /// The ListBox selection takes priority over SelectedDesignProfilnr. With neither, nothing
        /// is applied.
        /// </summary>
        private void ApplySelectedProfileToActiveSpan()
        {
            if (!ActiveSpanNo.HasValue) return;

            SteelProfile picked = null;
            try
            {
                picked = (ProfilesListBox != null) ? (ProfilesListBox.SelectedItem as SteelProfile) : null;
            }
            catch
            {
                picked = null;
            }

            Nullable<int> profilnr;
            if (picked != null)
                profilnr = StabilizeProfileObjectAndEnsureInSteelProfiles(picked);
            else
            {
                if (!SelectedDesignProfilnr.HasValue) return;
                profilnr = StabilizeProfilnrAndEnsureInSteelProfiles(SelectedDesignProfilnr.Value);
            }

            ApplyProfileToSpan(ActiveSpanNo.Value, profilnr);
        }

        /// <summary>
        /// Per-row reactions are suppressed for the loop, and the flag is reset in finally even if
        /// a row throws. The span system is then rebuilt once below.
        /// </summary>
        private void ApplySelectedProfileToAllSpans()
        {
            if (SpanProfiles == null || SpanProfiles.Count == 0) return;

            SteelProfile picked = null;
            try
            {
                picked = (ProfilesListBox != null) ? (ProfilesListBox.SelectedItem as SteelProfile) : null;
            }
            catch
            {
                picked = null;
            }

            Nullable<int> effective;
            if (picked != null)
                effective = StabilizeProfileObjectAndEnsureInSteelProfiles(picked);
            else
            {
                if (!SelectedDesignProfilnr.HasValue) return;
                effective = StabilizeProfilnrAndEnsureInSteelProfiles(SelectedDesignProfilnr.Value);
            }

            // If nothing valid to apply, do nothing
            if (!effective.HasValue || effective.Value == 0) return;

            // Keep selected design profile in sync (important for new profiles without Profilnr)
            try { SelectedDesignProfilnr = effective; } catch { }

            // Ensure the ListBox view sees any newly created profiles (e.g., negative Profilnr for unsaved custom profiles).
            RefreshSteelProfilesView();

            _bulkApplyingSpanProfiles = true;
            try
            {
                // Apply the chosen profile to ALL spans in one go
                for (int i = 0; i < SpanProfiles.Count; i++)
                {
                    var r = SpanProfiles[i];
                    if (r == null) continue;

                    r.Profilnr = effective;
                    r.ResolveProfileLabel(SteelProfiles);

                    // Keep explicit per-span overrides aligned for every span.
                    TrySetSpanProfileOverride(r.SpanNo, effective);

                    // Manual bulk profile assignment belongs to Span Input.
                    // Clear stale Advanced Design profile/class overrides so Advanced Design displays
                    // the applied Span Input profile after return.
                    try { ClearAdvancedDesignProfileAndClassOverrideForSpan(r.SpanNo); } catch { }
                }
            }
            finally
            {
                _bulkApplyingSpanProfiles = false;
            }

            // Update the UI tables once (much faster)
            RefreshSpanProfilesViewAndGrid();


            // Force binding commit in case the window is focused on a dropdown/grid editor.
            // Critical when applying to all spans while the user is still focused on the profile ListBox.
            try { CommitSupportStiffnessBindingsNow(); } catch { }

            // ENFORCE SYSTEM REFRESH:
            // This is critical for "Apply Profile to All". 
            // We must manually trigger the rebuild because individual row PropertyChanged 
            // notifications are suppressed during bulk updates.
            try { SyncSpansFromSpanProfiles(); } catch { }
            try { RebuildSupportsFromSpans(preserveUserSupports: true, preserveExistingStiffness: false); } catch { }
            try { NormalizeElasticSupportRowsAfterSpanRebuild(); } catch { }
            try { EnsureSpanSplitCases(); } catch { }
            try { RebuildLoadCasesWithAll(); } catch { }

            // Ensure UI reflects new geometry and labels
            try { UpdateActiveSpanProfile(); } catch { }
            try { RedrawBeamSketch(); } catch { }
            try { MarkProjectDirty(); } catch { }
            try { MarkDesignDirty(clearSummary: true); } catch { }

            // With auto-update on, a full recalculation runs. Otherwise only a redraw happens, and
            // the previous result is kept.
            if (AutoUpdateCheckBox?.IsChecked == true)
            {
                try { RequestAutoRecalc(redrawIfAllowed: true); } catch { }
            }
            else
            {
                try { Redraw(clearResult: false); } catch { }
            }
        }

        /// <summary>
        /// Called whenever ActiveSpanNo changes to keep ActiveSpanProfile correct.
        /// </summary>
        public void UpdateActiveSpanProfile()
        {
            // With no active span, span 1's profile is shown.
            int spanNo = ActiveSpanNo.HasValue ? ActiveSpanNo.Value : 1;
            ActiveSpanProfile = GetProfileForSpanOrDefault(spanNo);
            UpdateSelectedProfileDesignFromProfile(ActiveSpanProfile);

            NotifyActiveSpanMaterialChanged();
            NotifyActiveSpanMaterialChanged();
        }

        /// <summary>
        /// Null stays null, and a positive number is returned unchanged after the catalog list is
        /// checked for it. Zero or negative numbers are resolved to a profile object when one
        /// exists in SteelProfiles, or to a ListBox selection with the same number. Such an object
        /// may then receive a new negative number. Otherwise the result comes from
        /// EnsureSelectedProfilnrIsStable and can still be 0.
        /// </summary>
        private Nullable<int> StabilizeProfilnrAndEnsureInSteelProfiles(Nullable<int> profilnr)
        {
            if (!profilnr.HasValue)
                return null;

            int pn = profilnr.Value;

            // Keep Settings.cs project/browsing stable:
            // - Positive profilnr must exist in the catalog database.
            // - Only unsaved custom profiles may use negative profilnr.
            // Do not create or persist global positive profiles from the currently active span/material.
            if (pn > 0)
            {
                EnsureProfilePresentInSteelProfilesByProfilnr(pn);
                return pn;
            }

            // pn == 0 or negative: prefer the currently selected/existing profile object.
            SteelProfile p = null;

            // 1) If SteelProfiles already contains this profilnr-object, use it
            try
            {
                if (SteelProfiles != null)
                    p = SteelProfiles.FirstOrDefault(x => x != null && x.Profilnr == pn);
            }
            catch { }

            // 2) Fallback to ListBox selected item (only if it matches)
            try
            {
                if (p == null && ProfilesListBox != null)
                {
                    var picked = ProfilesListBox.SelectedItem as SteelProfile;
                    if (picked != null && picked.Profilnr == pn) p = picked;
                }
            }
            catch { }

            if (p != null)
                return StabilizeProfileObjectAndEnsureInSteelProfiles(p);

            // We still keep the old helper for safety, but new code never creates dynamic catalog profiles.
            int stable = EnsureSelectedProfilnrIsStable(pn);

            // If EnsureSelectedProfilnrIsStable promoted a custom profile to a positive id,
            // also make sure the resulting object is visible to SteelProfiles.
            if (stable > 0)
                EnsureProfilePresentInSteelProfilesByProfilnr(stable);
            else if (stable < 0)
                EnsureProfilePresentInSteelProfilesByProfilnr(stable);

            return stable;
        }

        /// <summary>
        /// A profile with Profilnr 0 gets a fresh negative number on the same object, so references
        /// already held by SteelProfiles and the ListBox stay valid. Non-zero numbers are kept as
        /// they are.
        /// </summary>
        private Nullable<int> StabilizeProfileObjectAndEnsureInSteelProfiles(SteelProfile profile)
        {
            if (profile == null)
                return null;

            if (profile.Profilnr == 0)
            {
                // Assign a unique negative Profilnr for custom profile
                int newId = AllocateCustomProfilnr();

                // ALWAYS keep the same object identity
                profile.Profilnr = newId;

                // Ensure name has a readable placeholder if empty
                try
                {
                    // Naming rule for new customs. With both Profile and Series empty, id -4
                    // becomes "Custom -4". With only Series set, Profile copies Series. A
                    // non-empty Profile is left alone.
                    if (string.IsNullOrWhiteSpace(profile.Profile) &&
                        string.IsNullOrWhiteSpace(profile.Series))
                    {
                        profile.Profile = "Custom " + newId.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (string.IsNullOrWhiteSpace(profile.Profile) &&
                             !string.IsNullOrWhiteSpace(profile.Series))
                    {
                        profile.Profile = profile.Series;
                    }
                }
                catch { }

                // Changing SelectedDesignProfilnr also pushes the profile into
                // SelectedProfileDesign when no span is active.
                try { SelectedDesignProfilnr = newId; } catch { }
            }

            // Also ensure the object is inside SteelProfiles collection
            try
            {
                if (SteelProfiles != null && !SteelProfiles.Contains(profile))
                    SteelProfiles.Add(profile);
            }
            catch { }

            // Refresh the view so custom profiles (even unsaved temporary ones) appear.
            RefreshSteelProfilesView();

            return profile.Profilnr;
        }

        /// <summary>
        /// This never creates a profile. It only copies a matching object from the ListBox items
        /// into SteelProfiles. Zero, a null list, an existing match or no match in the ListBox all
        /// leave SteelProfiles unchanged.
        /// </summary>
        private void EnsureProfilePresentInSteelProfilesByProfilnr(int profilnr)
        {
            if (profilnr == 0) return;
            if (SteelProfiles == null) return;

            try
            {
                if (SteelProfiles.Any(p => p != null && p.Profilnr == profilnr))
                    return;
            }
            catch { }

            // Try to find a matching profile object from currently shown ListBox items first
            SteelProfile fromList = null;
            try
            {
                if (ProfilesListBox != null)
                {
                    foreach (var item in ProfilesListBox.Items)
                    {
                        var p = item as SteelProfile;
                        if (p != null && p.Profilnr == profilnr)
                        {
                            fromList = p;
                            break;
                        }
                    }
                }
            }
            catch { }

            if (fromList != null)
            {
                try { SteelProfiles.Add(fromList); } catch { }
                RefreshSteelProfilesView();
            }
        }

        private void RefreshSteelProfilesView()
        {
            try
            {
                CollectionViewSource.GetDefaultView(SteelProfiles)?.Refresh();
            }
            catch { }
        }

        private void RefreshSpanProfilesViewAndGrid()
        {
            try
            {
                CollectionViewSource.GetDefaultView(SpanProfiles)?.Refresh();
            }
            catch { }

            try
            {
                SpansGrid?.Items.Refresh();
            }
            catch { }

            try
            {
                SpansGrid?.UpdateLayout();
            }
            catch { }
        }

        private void RefreshProfileViewsAndGrid()
        {
            RefreshSteelProfilesView();
            RefreshSpanProfilesViewAndGrid();
        }

        /// <summary>
        /// A positive number passes through. Otherwise the ListBox selection decides, and while an
        /// item is selected its number is returned whatever the argument was. A selected item with
        /// Profilnr 0 gets a new negative number and becomes the design selection. With nothing
        /// selected the argument is returned unchanged, including 0.
        /// </summary>
        private int EnsureSelectedProfilnrIsStable(int profilnr)
        {
            if (profilnr > 0)
            {
                EnsureProfilePresentInSteelProfilesByProfilnr(profilnr);
                return profilnr;
            }

            // Custom/unsaved selection progression handling.
            var selected = (ProfilesListBox != null) ? (ProfilesListBox.SelectedItem as SteelProfile) : null;

            if (selected != null)
            {
                // First incremental step: Profilnr == 0 → request a negative profilnr but KEEP same object.
                if (selected.Profilnr == 0)
                {
                    int newId = AllocateCustomProfilnr();
                    selected.Profilnr = newId;

                    if (SteelProfiles != null)
                    {
                        bool exists = false;
                        try { exists = SteelProfiles.Any(p => p != null && p.Profilnr == newId); } catch { }
                        if (!exists)
                        {
                            try { SteelProfiles.Add(selected); } catch { }
                        }
                    }

                    RefreshSteelProfilesView();

                    try { SelectedDesignProfilnr = newId; } catch { }

                    return newId;
                }

                // Now it has a valid negative (or positive) profilnr
                EnsureProfilePresentInSteelProfilesByProfilnr(selected.Profilnr);
                return selected.Profilnr;
            }

            // Explicit custom id (e.g., converter or external code passes -999)
            return profilnr;
        }

        /// <summary>
        /// Custom numbers are always negative and lower than every existing number. With Profilnr
        /// values 12, 40 and -3 the result is -4. With only positive values such as 5 and 9, or
        /// with an empty or null list, the result is -1. Null entries are skipped, and if anything
        /// throws the result is -1.
        /// </summary>
        private int AllocateCustomProfilnr()
        {
            // Negative-only: custom profiles must have negative ProfilNr
            int newId = -1;
            try
            {
                if (SteelProfiles != null && SteelProfiles.Count > 0)
                {
                    int minNeg = int.MaxValue;
                    for (int i = 0; i < SteelProfiles.Count; i++)
                    {
                        var p = SteelProfiles[i];
                        if (p == null) continue;
                        int pn = p.Profilnr;
                        // Remember the smallest (most negative) existing Profilnr
                        if (pn < minNeg) minNeg = pn;
                    }

                    // If we found a non-positive profilnr, create the next more-negative one
                    if (minNeg != int.MaxValue && minNeg <= 0)
                        newId = minNeg - 1;
                }
            }
            catch { }
            return newId;
        }

        /// <summary>
        /// The dictionary is reached through the non-generic IDictionary, and its value type is
        /// read by reflection. Values are stored by that type: int, int? or object store the
        /// number, and SteelProfile-typed values store the profile found by number. Any other type
        /// goes through Convert.ChangeType with InvariantCulture. Null or 0 removes the span's
        /// entry, span numbers below 1 are ignored, and any failure leaves the dictionary
        /// unchanged.
        /// </summary>
        private void TrySetSpanProfileOverride(int spanNo1Based, Nullable<int> profilnr)
        {
            if (spanNo1Based < 1) return;

            try
            {
                if (_spanProfileOverrides == null) return;

                // Zero is treated like null, so it removes the override.
                if (profilnr.HasValue && profilnr.Value == 0)
                    profilnr = null; // 0 means unset by design

                var dict = _spanProfileOverrides as System.Collections.IDictionary;
                if (dict == null) return;

                if (!profilnr.HasValue)
                {
                    if (dict.Contains(spanNo1Based))
                        dict.Remove(spanNo1Based);
                    return;
                }

                // Determine value type of the dictionary: Dictionary<int, T>
                Type valType = null;
                try
                {
                    var t = _spanProfileOverrides.GetType();
                    if (t.IsGenericType)
                    {
                        var ga = t.GetGenericArguments();
                        if (ga != null && ga.Length == 2)
                            valType = ga[1];
                    }
                }
                catch { }

                object boxed;
                if (valType == typeof(int))
                    boxed = profilnr.Value;
                else if (valType == typeof(int?))
                    boxed = profilnr.Value; // implicit conversion (int -> int?) boxes into Nullable<int> box
                else if (valType == typeof(object) || valType == null)
                    boxed = profilnr.Value;
                else if (typeof(SteelProfile).IsAssignableFrom(valType))
                {
                    // Profile-valued overrides hold the section itself, looked up by its number.
                    boxed = GetProfileByNumber(profilnr.Value);
                    // An unknown profile number leaves any existing entry for this span unchanged
                    // rather than storing null.
                    if (boxed == null) return;
                }
                else
                {
                    // Attempt conversion (e.g., enum or custom types)
                    try
                    {
                        Type underlying = Nullable.GetUnderlyingType(valType) ?? valType;
                        boxed = Convert.ChangeType(profilnr.Value, underlying, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return; // cannot convert; silently ignore
                    }
                }

                dict[spanNo1Based] = boxed;
            }
            catch
            {
                // Never break UI flow due to dictionary sync issues
            }
        }

        /// <summary>
        /// Selecting a profile here never changes span profiles. Profiles reach spans only through
        /// the explicit apply actions.
        /// </summary>
        private void ProfilesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // User request: clicking in the profile list must NOT change span profiles.
            if (!IsLoaded) return;
        }
    }
}
