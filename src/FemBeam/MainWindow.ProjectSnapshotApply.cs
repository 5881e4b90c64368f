using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using static FemBeam.Design.Eurocode3;
using FemBeam.FrameEngine;
using FemBeam.Import;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace FemBeam
{
    public partial class MainWindow : Window, Design.IJointsShearProvider, INotifyPropertyChanged
    {
        // Application properties (in-memory, persists during app run)
        private const string AppProp_AutoCombMode = "FemBeam.AutoCombinationMode"; // int
        /// <summary>
        /// Set for the whole of Phase 1 and restored to its prior value afterwards.
        /// </summary>
        private bool _isApplyingProjectSnapshot = false;

        // Project load-time gating: rebuilding tables must not reset profiles/materials etc.
        private bool _suppressDesignAutoUpdate = false;

        private TeklaImportSessionDto _lastTeklaImportSession;

        /// <summary>
        /// Stored as a bool in Application.Properties, next to AppProp_AutoCombMode (int).
        /// </summary>
        private const string AppProp_LockCombinations = "FemBeam.LockCombinationsFromAutoUpdate";

        // Report logo: project / portable .fbx (base64 in JSON). Do not use [NonSerialized]; DataContract omits.
        private string _reportLogoPath;

        private bool _uiInitializing = false;

        // Step 1: defer expensive auto-updates while the user edits supports/hinges
        private AnalysisSnapshot _pendingHingeSnapshot;

        // -----------------------------
        // Core results + geometry support
        // -----------------------------
        private BeamResult _lastResult;

        // Cache timestamp for advanced design report (ALS/ELU analysis data)
        private DateTime _advancedDesignCacheUtc = DateTime.MinValue;

        // -----------------------------
        // Self-weight from the project's member sections
        // -----------------------------
        /// <summary>
        /// When enabled, the model adds automatically generated self-weight UDLs from the
        /// structural profile assigned to each span. These pseudo-loads are distinct from
        /// user-entered dead loads and are added alongside any manual loads at analysis time.
        /// </summary>
        public bool IncludeSelfWeightFromMaterialSections { get; set; } = false;

        /// <summary>
        /// Cleared at the end of Phase 1 so a freshly loaded project does not start dirty.
        /// </summary>
        private bool _designDirty = false;
        private bool _ltbDirty = false;

        // Report preferences (UI state; persisted in project). Toolbar checkboxes bind here;
        // Per-chapter page breaks remain available for outputs (e.g. Word) that honor this setting.
        public bool ReportNewPagePerChapter { get; set; } = false;

        /// <summary>
        /// Report renderer selection for SummaryAndTableVisual: Auto / Image / Native.
        /// </summary>
        public Reporting.SummaryVisualPreference ReportSummaryVisualPreference { get; set; } = Reporting.SummaryVisualPreference.Auto;

        // -----------------------------
        // Report preferences (union of legacy + current)
        // -----------------------------

        // Display/debug (part of report prefs in this project)
        public bool ReportIncludeZeroFactorTermsInExpressions { get; set; } = false;
        // -----------------------------

        // -----------------------------
        // Model building (Phase 1) : Loads tab host
        // -----------------------------
        private readonly ObservableCollection<PointLoadInput> _pointLoadInputs;
        private readonly ObservableCollection<DistLoadInput> _distLoadInputs;

        private ObservableCollection<SimpleUdlInput> _simpleUdlInputs;
        private readonly ObservableCollection<SupportInput> _supportInputs;
        private bool _floorEditorReplaceExistingLoads;
        private bool _floorEditorShowEquivalentLoads;

        private readonly ObservableCollection<LoadCase> _cases;
        private readonly ObservableCollection<LoadCombination> _combinations;

        // =====================================================================
        // Snapshot apply (SPLIT: Phase1=Core, Phase2=ULS per span cache)
        // =====================================================================
        private void ApplyProjectSnapshot_Phase1_Core(FemBeamProjectDto dto)
        {
            // Save the previous flag values and restore them in finally instead of forcing them to
            // false. A nested or re-entrant apply then leaves the outer caller's gating as it was,
            // even if a step throws.
            var wasFlag = _isApplyingProjectSnapshot;
            var wasSuppress = _suppressDesignAutoUpdate;
            var wasInit = _uiInitializing;
            _isApplyingProjectSnapshot = true;
            _suppressDesignAutoUpdate = true;
            _uiInitializing = true;

            try
            {
                // AppProperties -> in-memory Application.Properties
                try { ApplyAppPropertiesFromDto(dto); } catch { }

                // Project design assumptions: materialize profiles/materials BEFORE first LTB/design refresh.
                try { SetProjectDesignBasisFromSnapshot(dto?.DesignBasis); } catch { }
                // (2.1) Restore custom HATT profiles first
                try { RestoreCustomHattProfiles(dto?.CustomHattProfiles); } catch { }
                // Profile dictionary
                try
                {
                    // Start from the current in-memory list so that profiles loaded from
                    // JSON seed files (and any profiles added since the last save) are
                    // never wiped by an older project file that has fewer profiles.
                    // Then add the project's own ReferencedProfiles whose Profilnr is not yet present.
                    if (dto?.ReferencedProfiles != null && dto.ReferencedProfiles.Count > 0 && SteelProfiles != null)
                    {
                        // Custom HATT profiles were merged just before this. A referenced profile
                        // with the same Profilnr is skipped, so the HATT entry and any profile
                        // already in memory win over the saved copy. Any() is re-run each pass, so
                        // a Profilnr repeated inside the DTO is added only once.
                        foreach (var p in dto.ReferencedProfiles)
                        {
                            if (p == null) continue;
                            if (!SteelProfiles.Any(x => x != null && x.Profilnr == p.Profilnr))
                                SteelProfiles.Add(p);
                        }
                    }
                }
                catch { }


                // Span-profile assignments (primary)
                try
                {
                    if (SpanProfiles != null)
                    {
                        // Detach row listeners first
                        try { UnhookAllSpanProfileRows(); } catch { }

                        // Listeners are detached first so clearing does not fire per-row handlers
                        // on rows that are being discarded.
                        SpanProfiles.Clear();

                        if (dto?.SpanProfiles != null)
                        {
                            foreach (var r in dto.SpanProfiles)
                            {
                                if (r == null) continue;
                                // Rows are cloned so the live grid never shares instances with the
                                // DTO. The label is resolved against SteelProfiles after the
                                // profile merge above, so restored profile numbers can be found.
                                var clone = CloneSpanRow(r);
                                if (clone == null) continue;

                                try { clone.ResolveProfileLabel(SteelProfiles); } catch { }
                                try { InitializeSpanAssignmentDefaults(clone); } catch { }

                                SpanProfiles.Add(clone);
                                HookSpanProfileRow(clone);
                            }
                        }

                        // Ensure at least one row exists for single-span models
                        if (SpanProfiles.Count == 0)
                        {
                            // Fallback row for a project with no spans: one 2.0 m span using the
                            // selected design profile, Class 2, with no hinges.
                            var row = new SpanProfileRow
                            {
                                SpanNo = 1,
                                Length_m = 2.0,
                                Profilnr = SelectedDesignProfilnr,
                                SectionClass = FemBeam.Design.Eurocode3.SectionClass.Class2,
                                StartHinge = false,
                                EndHinge = false
                            };
                            row.ResolveProfileLabel(SteelProfiles);
                            SpanProfiles.Add(row);
                            HookSpanProfileRow(row);
                        }
                    }

                    // Keep Spans list in sync with SpanProfiles (SpanNo + length)
                    try { SyncSpansFromSpanProfiles(); } catch { }

                    // Supports: rebuild from spans (needed for interior supports & torsion flags),
                    // then allow overrides from DTO if consistent
                    try { RebuildSupportsFromSpans(false, false); } catch { }

                    // Active span selection
                    try
                    {
                        if (SpanProfiles != null && SpanProfiles.Count > 0)
                        {
                            // ActiveSpanNo is int? (nullable) - use null-coalescing
                            var a = ActiveSpanNo ?? 1;
                            // A stored span number past the last span is clamped, e.g. 5 with 3
                            // spans becomes 3. A null ActiveSpanNo becomes 1.
                            ActiveSpanNo = Math.Min(a, SpanProfiles.Count);
                        }
                    }
                    catch { }

                    try { UpdateActiveSpanProfile(); } catch { }
                    TryInvokeNoThrow("RedrawBeamSketch");
                }
                catch { }

                // Mesh length (FE element max length)
                try
                {
                    // A missing, zero or negative mesh length falls back to 0.5. Anything above
                    // 1e-12 is used as saved.
                    MaxElementLength = (dto != null && dto.MaxElementLength > 1e-12) ? dto.MaxElementLength : 0.5;
                }
                catch { }

                // Supports: if DTO contains authoritative Supports (DOF flags, SupportType, etc),
                // reuse them as-is. Do NOT canonicalize/rebuild here: it can revert user-defined
                // support types (e.g., Spring skeletons stored as Pin with k_y) on reload.
                bool hasDtoSupports = false;
                try
                {
                    // True only if the list has at least one non-null entry. A list of nulls takes
                    // the rebuild path below.
                    hasDtoSupports = dto?.Supports != null && dto.Supports.Any(s => s != null);
                }
                catch { hasDtoSupports = false; }

                try
                {
                    if (_supportInputs != null)
                    {
                        if (hasDtoSupports)
                        {
                            _supportInputs.Clear();
                            foreach (var s in dto.Supports)
                            {
                                if (s == null) continue;
                                _supportInputs.Add(CloneSupport(s));
                            }
                            // After a project load, the span geometry can be rebuilt shortly after this
                            // snapshot is applied. Keep the saved supports and only do a harmless
                            // normalization pass here. This prevents authored spring rows from being
                            // overwritten by generic grid presets during startup/reload.
                            try { NormalizeSupports_Authoritative_NoRebuild(); } catch { }
                            try { NormalizeElasticSupportRowsAfterSpanRebuild(); } catch { }

                            // Long families can drift after late span/profile restore. If the saved
                            // supports no longer line up with the current spans, rebuild them from the
                            // current geometry instead of keeping only the user families.
                            // This blocker does not merge user families across spans, so falling
                            // back to the canonical rebuild is the safe behavior here.
                            try
                            {
                                // A rebuild keeps the saved rows where it can (preferDtoSupports)
                                // but never merges user families across spans.
                                if (!SupportsAreCompatibleWithCurrentSpans())
                                    RebuildSupportsFromSpans(preferDtoSupports: true, mergeUserFamiliesAcrossSpans: false);
                            }
                            catch
                            {
                                // If the compatibility check itself throws, rebuild anyway rather
                                // than keep supports that could not be validated.
                                try { RebuildSupportsFromSpans(true, false); }
                                catch { }
                            }
                        }
                        else
                        {
                            // Supports were already rebuilt from spans above. Rebuild again only
                            // if they still do not line up.
                            try
                            {
                                if (!SupportsAreCompatibleWithCurrentSpans())
                                    RebuildSupportsFromSpans(preferDtoSupports: false, mergeUserFamiliesAcrossSpans: false);
                            }
                            catch { }
                        }
                    }
                }
                catch { }



                // Loads: PointLoads
                try
                {
                    if (_pointLoadInputs != null)
                    {
                        // Each load list is cleared even when the DTO has none, so loads from the
                        // previously open project do not carry over.
                        _pointLoadInputs.Clear();
                        if (dto?.PointLoads != null)
                        {
                            foreach (var pl in dto.PointLoads)
                            {
                                if (pl == null) continue;
                                _pointLoadInputs.Add(ClonePointLoad(pl));
                            }
                        }
                    }
                }
                catch { }

                // Loads: DistributedLoads
                try
                {
                    if (_distLoadInputs != null)
                    {
                        _distLoadInputs.Clear();
                        if (dto?.DistLoads != null)
                        {
                            foreach (var dl in dto.DistLoads)
                            {
                                if (dl == null) continue;
                                _distLoadInputs.Add(CloneDistLoad(dl));
                            }
                        }
                    }
                }
                catch { }

                // SimpleUdls
                try
                {
                    if (_simpleUdlInputs != null)
                    {
                        _simpleUdlInputs.Clear();
                        if (dto?.SimpleUdls != null)
                        {
                            foreach (var u in dto.SimpleUdls)
                            {
                                if (u == null) continue;
                                _simpleUdlInputs.Add(CloneSimpleUdl(u));
                            }
                        }
                    }
                }
                catch { }

                // Self-weight from material sections (manual dead loads remain unchanged)
                try
                {
                    // A null DTO turns self-weight off. The generated loads are refreshed only
                    // after the flag is set, and manual dead loads are left alone.
                    IncludeSelfWeightFromMaterialSections = dto?.IncludeSelfWeightFromMaterialSections ?? false;
                    RefreshSelfWeightGeneratedLoads(false);
                }
                catch { }

                // Beam solver preference
                try { ApplySavedBeamSolverOrLegacyDefault(dto?.BeamSolver); } catch { }

                // Floor load set library (3D-derived recommendations)
                try { RestoreFloorLoadSetLibrary(dto?.FloorLoadSets); } catch { }

                // FLOOR-domain slab props
                try { RestoreSlabPropLibrary(dto?.SlabProps); } catch { }

                // Floor editor preferences (default true; keeps prior per-load replace/append behavior)
                try { _floorEditorReplaceExistingLoads = dto?.FloorEditorReplaceExistingLoads ?? true; }
                catch { _floorEditorReplaceExistingLoads = true; }

                // A null DTO or a missing value gives true. A throw also gives true.
                try { _floorEditorShowEquivalentLoads = dto?.FloorEditorShowEquivalentLoads ?? true; }
                catch { _floorEditorShowEquivalentLoads = true; }

                // Floor load editor (richer subspan/load structure)
                try { RestoreFloorEditorModel(dto); } catch { }

                // Load cases + combinations
                try
                {
                    // Detach change hooks while replacing
                    try { _cases.CollectionChanged -= Cases_CollectionChanged; } catch { }

                    if (_cases != null)
                    {
                        _cases.Clear();
                        if (dto?.LoadCases != null)
                        {
                            foreach (var lc in dto.LoadCases)
                            {
                                if (lc == null) continue;
                                // Cases_CollectionChanged is detached above, so these adds do not
                                // trigger it once per case. Cases are cloned so the DTO's
                                // instances are not shared.
                                _cases.Add(lc.Clone());
                            }
                        }

                        // Migrate older saves: force IsPrimary=true for non-built-in cases.
                        // Detection: if the saved project has NO cases with IsPrimary=true (other than "All"),
                        // treat it as an older save and auto-include everything.
                        // Projects saved with the new Setup Loads tab will have IsPrimary flags from the checkbox.
                        ApplyIsPrimaryMigrationIfNeeded(dto?.SchemaVersion ?? 0, _cases);
                    }

                    if (_combinations != null)
                    {
                        _combinations.Clear();
                        if (dto?.LoadCombinations != null)
                        {
                            foreach (var cb in dto.LoadCombinations)
                            {
                                if (cb == null) continue;
                                _combinations.Add(CloneCombination(cb));
                            }
                        }
                    }

                    // Workspace LCMW presets (global user settings; not embedded in .fbx)
                    try { ProjectUserLibraries.SetLcmwCustomPresets(dto?.LcmwCustomPresets); } catch { }

                    try { ProjectUserLibraries.SetStoredCombinationSets(dto?.StoredCombinationSets); } catch { }
                    try { ProjectUserLibraries.SetActiveCombinationSetName(dto?.ActiveStoredCombinationSetName); } catch { }

                    // Reattach hooks
                    try { _cases.CollectionChanged += Cases_CollectionChanged; } catch { }

                    RebuildLoadCaseUiCollections_NoMutate();
                }
                catch { }

                // Materials (single authoritative path) — AFTER section lines so assigned material per line wins.
                try
                {
                    if (dto?.Materials != null)
                    {
                        // Materials are replaced only when the DTO carries a materials block. Null
                        // entries are dropped, and each material is cloned.
                        MaterialOptions = new ObservableCollection<SteelMaterial>(
                            (dto.Materials.MaterialOptions ?? new List<SteelMaterial>())
                            .Where(m => m != null)
                            .Select(m => m.Clone()));
                        if (!string.IsNullOrWhiteSpace(dto.Materials.SelectedMaterialName))
                        {
                            // The name match ignores case. An unknown name falls back to the first
                            // material, and the selection is null when the list is empty.
                            SelectedMaterial = MaterialOptions.FirstOrDefault(m => m != null &&
                                string.Equals(m.Name, dto.Materials.SelectedMaterialName, StringComparison.OrdinalIgnoreCase))
                                ?? MaterialOptions.FirstOrDefault();
                        }
                        else
                        {
                            SelectedMaterial = MaterialOptions.FirstOrDefault();
                        }
                        // Safety factors from the project. The setter recomputes the derived DesignFy.
                        SetDoublePropOrField("DesignGammaM0", dto.Materials.DesignGammaM0);
                        SetDoublePropOrField("DesignGammaM1", dto.Materials.DesignGammaM1);
                        SetDoublePropOrField("DesignGammaM2", dto.Materials.DesignGammaM2);
                    }
                }
                catch { }

                // Refresh span grid cells that bind to SelectedMaterial after explicit per-line material clone.
                try
                {
                    RefreshRestoredSpanMaterialAssignments();
                    if (SpansGrid != null)
                        SpansGrid.Items.Refresh();
                }
                catch { }

                // Serviceability (SLS) deflection parameters
                try
                {
                    if (dto != null)
                    {
                        SlsSituation = dto.SlsSituation;
                        SlsLimit_L_over_delta = dto.SlsLimit_L_over_delta;
                        ApplyPersistenceExtras(dto.Extras);
                    }
                }
                catch { }

                // Advanced design / report cache: MUST run even when this pass skips the heavy analysis below.
                try
                {
                    var saved = dto != null ? dto.AdvancedDesignComputeSettings : null;
                    if (saved != null)
                    {
                        UpdateAdvancedDesignComputeSettingsCache(saved);
                        UpdateAdvancedDesignTopFlangeRule(saved.TopFlangeRestrainedSaggingNoLtb);
                    }
                    else
                    {
                        // Backward compatibility with older project files that stored only this flag.
                        UpdateAdvancedDesignTopFlangeRule(dto?.AdvancedDesignTopFlangeRestrainedSaggingNoLtb ?? true);
                        UpdateAdvancedDesignComputeSettingsCache(new AdvancedDesignComputeSettingsSnapshot
                        {
                            CombinationSetName = "ULS/ALS only",
                            SelectedSpan = "All",
                            UseStationRows = false,
                            StationStepText = "0.5",
                            IncludeSolverNodesAsStations = true,
                            IncludeCriticalStations = true,
                            TopFlangeRestrainedSaggingNoLtb = dto?.AdvancedDesignTopFlangeRestrainedSaggingNoLtb ?? true
                        });
                    }
                }
                catch { }

                try
                {
                    if (dto != null)
                    {
                        // Null lists are replaced with empty ones, so the report cache is cleared
                        // rather than left with the previous project's rows.
                        UpdateAdvancedDesignReportCache(
                            dto.AdvancedDesignRows ?? new List<AdvancedDesignReportRow>(),
                            dto.AdvancedDesignSpanLtb ?? new List<AdvancedDesignSpanLtbInputSnapshot>());
                        SetAdvancedDesignReportCacheUtc(dto.AdvancedDesignCacheUtc);
                    }
                }
                catch { }

                // Report UI state + custom layout (see MainWindow.ReportExportSettings.cs)
                try
                {
                    if (dto != null)
                    {
                        _reportLogoPath = dto.ReportLogoPath;
                        ReportNewPagePerChapter = dto.ReportNewPagePerChapter;
                        ReportIncludeZeroFactorTermsInExpressions = dto.ReportIncludeZeroFactorTermsInExpressions;
                        ReportShowCombinationBestEffortNote = dto.ReportShowCombinationBestEffortNote;
                        // A null report flag falls back to the joints setting stored with the
                        // project, and then to true.
                        ReportIncludeJointDesignSummary = dto.ReportIncludeJointDesignSummary ?? (dto.Joints?.IncludeSummaryInReport ?? true);
                        ReportIncludeDetailedJointCalculations = dto.ReportIncludeDetailedJointCalculations ?? (dto.Joints?.IncludeDetailsInReport ?? true);
                        {
                            var st = (dto.ReportCombinationNameStyle ?? string.Empty).Trim();
                            // Parsing ignores case and surrounding spaces. Empty or unknown text
                            // gives Short.
                            if (Enum.TryParse<Reporting.CombinationNameStyle>(st, ignoreCase: true, out var cs))
                                ReportCombinationNameStyle = cs;
                            else
                                ReportCombinationNameStyle = Reporting.CombinationNameStyle.Short;
                        }
                        {
                            var s = (dto.ReportDetailLevel ?? string.Empty).Trim();
                            // Empty or unknown text gives Full.
                            if (Enum.TryParse<Reporting.ReportDetailLevel>(s, ignoreCase: true, out var rd))
                                ReportDetailLevel = rd;
                            else
                                ReportDetailLevel = Reporting.ReportDetailLevel.Full;
                        }

                        {
                            var st = (dto.ReportSummaryVisualPreference ?? string.Empty).Trim();
                            // Empty or unknown text gives Auto.
                            if (Enum.TryParse<Reporting.SummaryVisualPreference>(st, ignoreCase: true, out var pv))
                                ReportSummaryVisualPreference = pv;
                            else
                                ReportSummaryVisualPreference = Reporting.SummaryVisualPreference.Auto;
                        }

                        if (ReportMetaFields != null)
                        {
                            // Meta fields are added as stored, not cloned, and null entries are
                            // skipped.
                            ReportMetaFields.Clear();
                            if (dto.ReportMetaFields != null)
                                foreach (var f in dto.ReportMetaFields)
                                    if (f != null)
                                        ReportMetaFields.Add(f);
                        }

                        ApplyVmPropertyBag(ReportCoverVm, dto.ReportCoverProps);
                        TryRestoreLogoImageOnCoverVm(ReportCoverVm);
                    }
                }
                catch { }

                // If restoring joints throws, the store is reset so joint data from the previous
                // project does not survive.
                try { FemBeam.Design.JointDesignRuntimeStore.Restore(dto?.Joints); } catch { FemBeam.Design.JointDesignRuntimeStore.ResetForNewProject(); }
                try { _lastTeklaImportSession = dto.TeklaImportSession; } catch { }

                // Rebuild results (Phase 1 expectation: loads are loaded in model)
                try
                {
                    TryInvokeNoThrow("RefreshLoadViews");
                    TryInvokeNoThrow("RedrawAll");
                    try
                    {
                        // _lastResult is replaced only by a successful solve. Otherwise the
                        // earlier result stays.
                        if (TrySolveCurrentModel(out var solved) && solved != null)
                            _lastResult = solved;
                    }
                    catch { }
                    // This runs while the suppression and init flags from the top of this method
                    // are still set.
                    try { PerformDesignUpdate(force: true); } catch { }
                    try { RedrawBeamSketch(); } catch { }
                }
                catch { }

                // The explicit update above already reflects the loaded state, so the load itself
                // must not look like a pending edit. The deferred hinge snapshot is dropped.
                try { _designDirty = false; _ltbDirty = false; _pendingHingeSnapshot = null; }
                catch { }
            }
            finally
            {
                _isApplyingProjectSnapshot = wasFlag;
                _suppressDesignAutoUpdate = wasSuppress;
                _uiInitializing = wasInit;
            }
        }

        /// <summary>
        /// Restores the cached ULS-per-span rows and the governing text without re-running the
        /// checks.
        /// </summary>
        private void ApplyProjectSnapshot_Phase2_UlsPerSpanCache(FemBeamProjectDto dto)
        {
            string savedUlsGoverningInfo = null;

            try
            {
                // Restore persisted "ULS per span" cache first (fast UI restore).
                RestoreUlsPerSpanCacheRows_BestEffort(dto?.UlsPerSpanCacheRows);
                // A missing timestamp is stored as DateTime.MinValue.
                SetUlsPerSpanCacheUtc_BestEffort(dto?.UlsPerSpanCacheUtc ?? DateTime.MinValue);
            }
            catch { }

            try
            {
                // If a persisted governing string exists, prefer it.
                savedUlsGoverningInfo = dto?.UlsPerSpanGoverningInfo;

                // Backward compatibility: older project files won't have UlsPerSpanGoverningInfo,
                // but they do have cached rows. Reconstruct an equivalent governing-info string so
                // the report/UI match a fresh full update.
                if (string.IsNullOrWhiteSpace(savedUlsGoverningInfo)
                    && DesignUlsSpanChecks != null
                    && DesignUlsSpanChecks.Count > 0)
                {
                    // The row with the highest EtaMax governs. Null rows sort last via
                    // NegativeInfinity, and on equal EtaMax the earlier row wins because the sort
                    // is stable.
                    var gov = DesignUlsSpanChecks
                        .OrderByDescending(r => (r != null) ? r.EtaMax : double.NegativeInfinity)
                        .FirstOrDefault();
                    if (gov != null)
                    {
                        // The invariant culture keeps a point as the decimal separator. 0.###:
                        // 0.87345 -> "0.873", 1.0 -> "1".
                        savedUlsGoverningInfo = string.Format(CultureInfo.InvariantCulture,
                            "ULS per span loaded from cache. Governing: Span {0}, Profile {1}, Comb {2}, ηmax={3:0.###}.",
                            gov.SpanIndex,
                            gov.ProfileName ?? "(n/a)",
                            gov.CombinationName ?? "(n/a)",
                            gov.EtaMax);
                    }
                }
            }
            catch { }

            // IMPORTANT: Do NOT auto-run the full Steel Design update after loading a project.
            // This ULS-per-span table can be expensive (many span/profile/combination checks),
            // and expectation is that it runs only when the user explicitly presses
            // "Update Steel Design".
            try
            {
                UpdateDesignSummaryBox();
            }
            catch { }

            // Keep the (possibly expensive) UI update OUT of open path:
            // Set governing info string and refresh summary view after heavy work is done.
            try
            {
                // An empty saved string leaves the current governing text untouched.
                if (!string.IsNullOrWhiteSpace(savedUlsGoverningInfo))
                    DesignUlsGoverningInfo = savedUlsGoverningInfo;
            }
            catch { }

            try
            {
                // Notifications are raised after the rows and the text are both set, so bindings
                // read a consistent pair.
                NotifyPropChanged(nameof(DesignUlsSpanChecks));
            }
            catch { }

            try
            {
                NotifyPropChanged(nameof(DesignUlsGoverningInfo));
            }
            catch { }

            try
            {
                Redraw(updateResults: true);
            }
            catch
            {
                // If the full redraw throws, at least the beam sketch is redrawn.
                try { RedrawBeamSketch(); } catch { }
            }
        }

        /// <summary>
        /// Compatible means exactly one support more than there are spans. Supports must be in
        /// order, and each X must equal the running span sum within 1e-6. Only the first and last
        /// may be non-interior. Example: spans [4, 6] need X = 0, 4, 10 with IsInterior = false,
        /// true, false.
        /// </summary>
        private bool SupportsAreCompatibleWithCurrentSpans()
        {
            var spans = GetSpanLengths();
            // No spans counts as incompatible, so callers fall back to a rebuild rather than keep
            // supports against an empty beam.
            if (spans == null || spans.Count == 0)
                return false;

            if (_supportInputs == null)
                return false;

            int expectedCount = spans.Count + 1;
            if (_supportInputs.Count != expectedCount)
                return false;

            double cumulative = 0.0;
            for (int i = 0; i < expectedCount; i++)
            {
                var s = _supportInputs[i];
                if (s == null)
                    return false;

                if (Math.Abs((double)s.X - cumulative) > 1e-6)
                    return false;

                bool shouldBeInterior = (i > 0 && i < expectedCount - 1);
                if (s.IsInterior != shouldBeInterior)
                    return false;

                // The last support has no span after it, so the sum stops growing after
                // spans.Count steps.
                if (i < spans.Count)
                    cumulative += spans[i];
            }

            return true;
        }

        /// <summary>
        /// Clamps and re-orders the saved supports in place without changing their number or type.
        /// Rows are never regenerated, so authored spring or custom rows survive.
        /// </summary>
        private void NormalizeSupports_Authoritative_NoRebuild()
        {
            if (_supportInputs == null || _supportInputs.Count == 0)
                return;

            double totalLength = 0.0;

            // IMPORTANT: do not treat "no spans yet" as a valid 0 m beam here.
            // At project-open time the reconstructed beam/model can be temporarily 0 m,
            // and clamping every loaded support to X=0 m makes valid long families collapse
            // into a false "below 0 m" sequence. Preserve the saved support geometry unless
            // we actually have a positive span length to normalize against.
            try
            {
                if (SpanProfiles != null && SpanProfiles.Count > 0)
                {
                    for (int i = 0; i < SpanProfiles.Count; i++)
                    {
                        var row = SpanProfiles[i];
                        if (row == null) continue;
                        // Only positive span lengths count. Zero, negative or null rows add
                        // nothing to the total.
                        if (row.Length_m > 0.0)
                            totalLength += row.Length_m;
                    }
                }
            }
            catch
            {
                totalLength = 0.0;
            }

            // Without a positive total length, the X clamp and interior flags are skipped. The
            // sort below still runs.
            bool haveTotalLength = totalLength > 1e-9;
            double tol = 1e-6;

            try
            {
                if (haveTotalLength)
                {
                    for (int i = 0; i < _supportInputs.Count; i++)
                    {
                        var s = _supportInputs[i];
                        if (s == null) continue;

                        double x = s.X;
                        // Non-finite X becomes 0, then X is clamped to [0, total]. Example with
                        // total 10: -0.2 -> 0, 10.5 -> 10. IsInterior is then false at 0 and 10,
                        // and true at 4. A support within 1e-6 of either end counts as an end
                        // support.
                        if (double.IsNaN(x) || double.IsInfinity(x))
                            x = 0.0;
                        if (x < 0.0)
                            x = 0.0;
                        if (x > totalLength)
                            x = totalLength;

                        s.X = x;
                        s.IsInterior = x > tol && x < totalLength - tol;

                        // A fixed support is never left marked elastic.
                        if (s.Type == SupportType.Fixed)
                            s.IsElastic = false;
                    }
                }

                // Null rows are dropped here. OrderBy is stable, so supports at the same X keep
                // their saved relative order.
                var ordered = _supportInputs
                    .Where(s => s != null)
                    .OrderBy(s => s.X)
                    .ToList();

                // The collection is cleared and refilled rather than replaced, so bindings to
                // _supportInputs keep the same instance.
                _supportInputs.Clear();
                for (int i = 0; i < ordered.Count; i++)
                    _supportInputs.Add(ordered[i]);
            }
            catch { }
        }


        /// <summary>
        /// Migration applies only when schemaVersion &lt; 7, at least one non-null case exists, and
        /// no case other than "All" is primary. Every non-"All" case is then marked primary.
        /// Example: All, G and Q all unset gives G and Q primary, All unchanged. The "All" match
        /// trims and ignores case, and a null Key counts as not "All".
        /// </summary>
        private static void ApplyIsPrimaryMigrationIfNeeded(int schemaVersion, System.Collections.Generic.IEnumerable<FemBeam.CoreModel.LoadCase> cases)
        {
            if (cases == null)
                return;

            // Saves from schema v7+ already carry per-case IsPrimary flags from the new Setup Loads tab.
            if (schemaVersion >= 7)
                return;

            bool anyNonAllPrimary = false;
            bool hasAnyCases = false;
            foreach (var c in cases)
            {
                if (c == null) continue;
                hasAnyCases = true;
                if (!string.Equals((c.Key ?? "").Trim(), "All", StringComparison.OrdinalIgnoreCase) && c.IsPrimary)
                {
                    anyNonAllPrimary = true;
                    break;
                }
            }

            if (!hasAnyCases || anyNonAllPrimary)
                return;

            foreach (var c in cases)
            {
                if (c == null) continue;
                if (!string.Equals((c.Key ?? "").Trim(), "All", StringComparison.OrdinalIgnoreCase))
                    c.IsPrimary = true;
            }
        }

        // =====================================================================
        // AppProperties helpers
        // =====================================================================
        private static int? TryGetAppPropertyInt(string key)
        {
            try
            {
                var app = System.Windows.Application.Current;
                if (app == null || app.Properties == null) return null;
                if (!app.Properties.Contains(key)) return null;

                var v = app.Properties[key];
                if (v is int) return (int)v;
                // Accepts an int, or a string parsed as an invariant integer. Any other type or a
                // missing key gives null.
                if (v is string s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int iv)) return iv;
            }
            catch { }
            return null;
        }

        private static bool? TryGetAppPropertyBool(string key)
        {
            try
            {
                var app = System.Windows.Application.Current;
                if (app == null || app.Properties == null) return null;
                if (!app.Properties.Contains(key)) return null;

                var v = app.Properties[key];
                // Accepts a bool, a "true"/"false" string (case-insensitive), or an int, where
                // non-zero means true.
                if (v is bool) return (bool)v;
                if (v is string s && bool.TryParse(s, out bool bv)) return bv;
                if (v is int iv) return iv != 0;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Keys are written only when the DTO has a value. Otherwise the in-memory setting from
        /// earlier in the session stays.
        /// </summary>
        private static void ApplyAppPropertiesFromDto(FemBeamProjectDto dto)
        {
            if (dto == null) return;

            try
            {
                var app = System.Windows.Application.Current;
                if (app == null || app.Properties == null) return;

                if (dto.AutoCombinationMode.HasValue)
                    app.Properties[AppProp_AutoCombMode] = dto.AutoCombinationMode.Value;

                if (dto.LockCombinationsFromAutoUpdate.HasValue)
                    app.Properties[AppProp_LockCombinations] = dto.LockCombinationsFromAutoUpdate.Value;
            }
            catch { }
        }


        // =====================================================================
        // Custom HATT helpers / RestoreCustomHattProfiles
        // =====================================================================
        private void RestoreCustomHattProfiles(List<SteelProfile> hats)
        {
            if (hats == null || hats.Count == 0)
                return;

            if (SteelProfiles == null)
                return;

            // Merge: replace existing Profilnr if present (editing), else add.
            for (int i = 0; i < hats.Count; i++)
            {
                var hp = hats[i];
                if (hp == null)
                    continue;

                // Only restore profiles stored as series "HATT".
                if (!string.Equals(hp.Series, "HATT", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Restore as plain profile data only. Do not rebuild the drawing here,
                // or older stored default-claim values can reappear on every project load.
                try
                {
                    string msg;
                    // The message is discarded. A failed materialization does not stop the profile
                    // from being merged.
                    hp.TryMaterializeHattToJsonFields(out msg, persistDerivedTongueFlanges: true);
                }
                catch { }

                // A match replaces the existing entry so edits to a custom profile take effect.
                // Otherwise the profile is appended.
                int idx = FindExistingProfileIndexForMerge(hp);
                if (idx >= 0)
                    SteelProfiles[idx] = hp;
                else
                    SteelProfiles.Add(hp);
            }
        }

        private int FindExistingProfileIndexForMerge(SteelProfile p)
        {
            if (p == null || SteelProfiles == null) return -1;

            // Primary: Profilnr when set
            if (p.Profilnr > 0)
            {
                for (int i = 0; i < SteelProfiles.Count; i++)
                {
                    var x = SteelProfiles[i];
                    if (x != null && x.Profilnr == p.Profilnr) return i;
                }
            }

            // Secondary: series + profile (case-insensitive)
            var ps = (p.Series ?? "").Trim();
            var pp = (p.Profile ?? "").Trim();
            // A blank series or profile name can never match by name.
            if (ps.Length == 0 || pp.Length == 0) return -1;

            for (int i = 0; i < SteelProfiles.Count; i++)
            {
                var x = SteelProfiles[i];
                if (x == null) continue;
                if (string.Equals((x.Series ?? "").Trim(), ps, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals((x.Profile ?? "").Trim(), pp, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Copies identity and the listed dimension fields only. Any other SteelProfile members
        /// keep their defaults on the copy.
        /// </summary>
        private static SteelProfile CloneSteelProfileShallow(SteelProfile p)
        {
            if (p == null) return null;
            return new SteelProfile
            {
                Profilnr = p.Profilnr,
                Profile = p.Profile,
                Series = p.Series,
                H_mm = p.H_mm,
                Bt_mm = p.Bt_mm,
                D_mm = p.D_mm,
                Ttf_mm = p.Ttf_mm,
                Ts1_mm = p.Ts1_mm,
                Ts2_mm = p.Ts2_mm,
                C1_mm = p.C1_mm,
                C2_mm = p.C2_mm,
                Bb_mm = p.Bb_mm,
                Tbf_mm = p.Tbf_mm
            };
        }

        private void SetAdvancedDesignReportCacheUtc(DateTime utc)
        {
            try
            {
                // Local times are converted. Unspecified times are taken as already UTC, with no
                // shift.
                if (utc.Kind == DateTimeKind.Local)
                    utc = utc.ToUniversalTime();
                if (utc.Kind == DateTimeKind.Unspecified)
                    utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);

                // The field is written by name through reflection, so renaming
                // _advancedDesignCacheUtc makes this silently do nothing. The FieldType check also
                // skips the write if the field stops being a DateTime.
                var fi = GetType().GetField("_advancedDesignCacheUtc", BindingFlags.Instance | BindingFlags.NonPublic);
                if (fi != null && fi.FieldType == typeof(DateTime))
                {
                    fi.SetValue(this, utc);
                }
            }
            catch { }
        }
    }
}
