/*
 * Copies the window's model, settings, caches and report options into one FemBeamProjectDto. The
 * method first tries to commit pending grid edits. It then fills the DTO group by group: solver
 * and global settings, spans and supports, beam loads, the floor layout, load cases and
 * combinations, design basis and materials, the advanced-design and ULS caches, report options,
 * sections and joints. Every collection is read with null items dropped. Most items go through a
 * Clone method, while slab properties, cache rows and profile lists keep the same item references.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.FloorLoads;

namespace FemBeam
{
    /// <summary>
    /// MainWindow: the project snapshot (FemBeamProjectDto, SchemaVersion 12) built from the model, the
    /// mirror of ApplyProjectSnapshot_Phase1_Core/Phase2. The FEM-Design/ETABS export reads it, and a
    /// project file is this DTO serialised.
    /// </summary>
    public partial class MainWindow
    {
        private FemBeamProjectDto BuildProjectSnapshot()
        {
            // The commit is attempted before anything is read, so the snapshot is taken after it.
            // Any exception is swallowed, so the snapshot is still built from whatever state the
            // grids hold.
            try { TryCommitAllGridsEdits_NoThrow(); } catch { }

            // BeamSolver is "Timoshenko" only when the combo exists and has index 1 selected. A
            // missing combo or any other index gives "Euler".
            var dto = new FemBeamProjectDto
            {
                SavedUtc = DateTime.UtcNow,
                AutoCombinationMode = TryGetAppPropertyInt(AppProp_AutoCombMode),
                LockCombinationsFromAutoUpdate = TryGetAppPropertyBool(AppProp_LockCombinations),
                MaxElementLength = MaxElementLength,
                IncludeSelfWeightFromMaterialSections = IncludeSelfWeightFromMaterialSections,
                BeamSolver = BeamSolverComboBox != null && BeamSolverComboBox.SelectedIndex == 1 ? "Timoshenko" : "Euler",
                FloorEditorReplaceExistingLoads = _floorEditorReplaceExistingLoads,
                FloorEditorShowEquivalentLoads = _floorEditorShowEquivalentLoads,
                SlsLimit_L_over_delta = SlsLimit_L_over_delta,
                SlsSituation = SlsSituation
            };

            // Geometry: span rows (sections, hinges, materials) and supports.
            dto.SpanProfiles = SpanProfiles.Where(r => r != null).Select(CloneSpanRow).Where(r => r != null).ToList();
            // A null input collection is replaced by an empty one, so the DTO gets an empty list
            // rather than null. Span rows are also filtered after cloning, so a row that
            // CloneSpanRow turns into null is left out.
            dto.Supports = (_supportInputs ?? new ObservableCollection<SupportInput>()).Where(s => s != null).Select(CloneSupport).ToList();

            // Beam loads. Generated self-weight rows are not saved: they are rebuilt from the sections on open.
            dto.PointLoads = (_pointLoadInputs ?? new ObservableCollection<PointLoadInput>()).Where(p => p != null).Select(ClonePointLoad).ToList();
            dto.DistLoads = (_distLoadInputs ?? new ObservableCollection<DistLoadInput>()).Where(d => d != null).Select(CloneDistLoad).ToList();
            dto.SimpleUdls = (_simpleUdlInputs ?? new ObservableCollection<SimpleUdlInput>())
                .Where(u => u != null && !IsSelfWeightGeneratedSimpleUdl(u))
                .Select(CloneSimpleUdl)
                .ToList();

            // Floor layout.
            dto.FloorSlabs = _floorSlabs.Where(s => s != null).Select(CloneFloorSlab).ToList();
            dto.FloorTransverseBeams = _floorTransverseBeams.Where(b => b != null).Select(CloneTransverseBeam).ToList();
            dto.FloorPointLoads = _floorPointLoads.Where(p => p != null).Select(CloneFloorPointLoad).ToList();
            dto.FloorLineLoads = _floorLineLoads.Where(l => l != null).Select(CloneFloorLineLoad).ToList();
            dto.FloorAreaLoads = _floorAreaLoads.Where(a => a != null).Select(CloneFloorAreaLoad).ToList();
            // Load sets are cloned one by one, but slab properties are stored as the library's own
            // instances.
            dto.FloorLoadSets = FloorLoadSetLibrary.Items.Where(s => s != null).Select(s => s.Clone()).ToList();
            dto.SlabProps = SlabPropLibrary.Items.Where(p => p != null).ToList();

            // Load cases, combinations and the user's stored combination sets.
            dto.LoadCases = (_cases ?? new ObservableCollection<LoadCase>()).Where(c => c != null).Select(c => c.Clone()).ToList();
            dto.LoadCombinations = (_combinations ?? new ObservableCollection<LoadCombination>()).Where(c => c != null).Select(CloneCombination).ToList();
            // Each user-library read has its own try block. A failure leaves only that DTO member
            // at its initial value, and the rest of the snapshot is still filled.
            try { dto.LcmwCustomPresets = (ProjectUserLibraries.GetLcmwCustomPresets() ?? Enumerable.Empty<LcmwCustomPresetDefinition>()).ToList(); } catch { }
            try { dto.StoredCombinationSets = (ProjectUserLibraries.GetStoredCombinationSets() ?? new List<StoredCombinationSet>()).ToList(); } catch { }
            try { dto.ActiveStoredCombinationSetName = ProjectUserLibraries.GetActiveCombinationSetName(); } catch { }

            // Design basis and materials.
            dto.DesignBasis = GetCurrentProjectDesignBasisForPersistence();
            // SelectedMaterialName is null when no material is selected. DesignGammaM0 reads the
            // same factor as DesignGammaM.
            dto.Materials = new MaterialStateDto
            {
                MaterialOptions = (MaterialOptions ?? new ObservableCollection<SteelMaterial>()).Where(m => m != null).Select(m => m.Clone()).ToList(),
                SelectedMaterialName = SelectedMaterial?.Name,
                DesignGammaM0 = DesignGammaM0,
                DesignGammaM1 = DesignGammaM1,
                DesignGammaM2 = DesignGammaM2
            };
            dto.Extras = CapturePersistenceExtras();

            // Advanced design and ULS-per-span caches.
            dto.AdvancedDesignComputeSettings = GetAdvancedDesignComputeSettingsCache();
            dto.AdvancedDesignTopFlangeRestrainedSaggingNoLtb = AdvancedDesignTopFlangeRestrainedSaggingNoLtb;
            dto.AdvancedDesignRows = GetAdvancedDesignReportRowsCache().Where(r => r != null).ToList();
            dto.AdvancedDesignSpanLtb = GetAdvancedDesignSpanLtbInputsCache().Where(r => r != null).ToList();
            dto.AdvancedDesignCacheUtc = GetAdvancedDesignReportCacheUtc();
            // A null ULS cache result is stored as an empty list, so the DTO never holds null
            // here.
            dto.UlsPerSpanCacheRows = GetUlsPerSpanCacheRows_BestEffort() ?? new List<UlsPerSpanCacheRow>();
            dto.UlsPerSpanCacheUtc = GetUlsPerSpanCacheUtc_BestEffort();
            dto.UlsPerSpanGoverningInfo = DesignUlsGoverningInfo;

            // Report.
            dto.ReportMetaFields = ReportMetaFields.Where(f => f != null)
                .Select(f => new ReportMetaField { Key = f.Key, Value = f.Value })
                .ToList();
            dto.ReportLogoPath = _reportLogoPath;
            dto.ReportShowCombinationBestEffortNote = ReportShowCombinationBestEffortNote;
            dto.ReportNewPagePerChapter = ReportNewPagePerChapter;
            dto.ReportIncludeZeroFactorTermsInExpressions = ReportIncludeZeroFactorTermsInExpressions;
            dto.ReportIncludeJointDesignSummary = ReportIncludeJointDesignSummary;
            dto.ReportIncludeDetailedJointCalculations = ReportIncludeDetailedJointCalculations;
            // The three enum settings are stored as their names through ToString.
            dto.ReportCombinationNameStyle = ReportCombinationNameStyle.ToString();
            dto.ReportDetailLevel = ReportDetailLevel.ToString();
            dto.ReportSummaryVisualPreference = ReportSummaryVisualPreference.ToString();
            dto.ReportCoverProps = CaptureVmPropertyBag(ReportCoverVm);

            // Sections: the ones the spans use, and the user's own sections (negative numbers).
            var referenced = new List<SteelProfile>();
            // Collects the section of each span row once per Profilnr, in first-use order. For
            // example, spans using 12, 12 and 7 give [12, 7]. Rows without a number, and numbers
            // that GetProfileByNumber cannot resolve, are skipped.
            foreach (SpanProfileRow row in SpanProfiles)
            {
                if (row == null || !row.Profilnr.HasValue) continue;
                SteelProfile p = GetProfileByNumber(row.Profilnr.Value);
                if (p != null && !referenced.Any(x => x.Profilnr == p.Profilnr))
                    referenced.Add(p);
            }
            dto.ReferencedProfiles = referenced;

            // A negative Profilnr marks a user section.
            List<SteelProfile> custom = (_allProfiles ?? new BulkObservableCollection<SteelProfile>())
                .Where(p => p != null && p.Profilnr < 0)
                .ToList();
            dto.CustomProfiles = custom;
            // A section whose Series, trimmed and compared case-insensitively, equals "HATT" is
            // stored in both CustomProfiles and CustomHattProfiles.
            dto.CustomHattProfiles = custom
                .Where(p => string.Equals((p.Series ?? string.Empty).Trim(), "HATT", StringComparison.OrdinalIgnoreCase))
                .ToList();

            dto.TeklaImportSession = _lastTeklaImportSession;
            // Joint design state comes from the runtime store rather than from a window field.
            dto.Joints = FemBeam.Design.JointDesignRuntimeStore.Capture();

            return dto;
        }
    }
}
