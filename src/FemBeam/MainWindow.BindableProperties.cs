/*
 * Bindable state for the main window: analysis options, span, support and load collections, steel
 * profile and material selection, and section-design results, with helpers that pick startup
 * defaults from user settings. Most setters return early when the value is unchanged, store it,
 * and raise change notifications for the property and for any computed properties that read it.
 * Some setters also refresh collection views, push values into text boxes, or re-run geometry and
 * design analysis. The flags _uiInitializing, _isApplyingProjectSnapshot and _syncingDesignProfile
 * hold back those side effects during startup, project loading and nested profile syncing. A
 * design-list pick runs SelectedDesignProfile, then SelectedProfileDesign, then geometry, prefs
 * and recalculation.
 */
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using FemBeam.Preferences;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider, INotifyPropertyChanged
    {
        // ===== Options =====
        public double MaxElementLength
        {
            get => _maxElementLength;
            set
            {
                // A zero or negative length is replaced by MinScale, so the stored element length
                // is never zero or negative.
                if (value <= 0.0)
                    value = MinScale;
                _maxElementLength = value;
            }
        }

        public ICollectionView SimpleUdlView { get; private set; }
        public ICollectionView PointLoadsView { get; private set; }
        public ICollectionView DistLoadsView { get; private set; }

        // Section design (steel per span)
        public SteelProfile SelectedProfileDesign
        {
            get => _selectedProfileDesign;
            set
            {
                // Assigning the same instance again does nothing, so bindings that push back the
                // current profile start no recalculation.
                if (ReferenceEquals(_selectedProfileDesign, value))
                    return;

                _selectedProfileDesign = value;
                Raise(nameof(SelectedProfileDesign));

                // Keep nr mirror in sync (helps other code/diagnostics)
                if (_syncingDesignProfile)
                    return;

                // The guard is checked only after the field is stored and the change raised. A
                // nested assignment made during this sync still updates the value but skips the
                // work below. The finally block clears the guard even if a step throws.
                _syncingDesignProfile = true;
                try
                {
                    SelectedDesignProfilnr = value?.Profilnr;

                    // Keep design series aligned with selected profile during initialization and later.
                    if (value != null &&
                        !string.Equals(SelectedDesignSeries, value.Series, StringComparison.OrdinalIgnoreCase))
                    {
                        // During initialization the backing field is written and notified
                        // directly, bypassing the SelectedDesignSeries setter.
                        if (_uiInitializing)
                        {
                            _selectedDesignSeries = value.Series;
                            Raise(nameof(SelectedDesignSeries));
                        }
                        else
                        {
                            SelectedDesignSeries = value.Series;
                        }
                    }

                    // Nothing past this point runs during UI initialization, while a project
                    // snapshot is applied, or when the active span is driving the selection.
                    if (_uiInitializing)
                        return;

                    // When sync comes from span-list selection, geometry is updated in ActiveSpan_CurrentChanged.
                    if (_isApplyingProjectSnapshot)
                        return;
                    if (_syncingSelectedProfileDesignFromActiveSpan)
                        return;

                    // Apply on every change
                    ApplySelectedProfileToGeometry(value);

                    // IMPORTANT: update active span & analysis
                    _profilesView?.Refresh();
                    _designProfilesView?.Refresh();
                    SaveUserPrefsSafe();
                    ScrollToSelectedProfile();
                    RequestRecalcAndDesignRefresh();
                }
                finally { _syncingDesignProfile = false; }
            }
        }

        public int? ActiveSpanIndexForEdit
        {
            get => _activeSpanIndexForEdit;
            set
            {
                // Assigning the same nullable index (including null to null) raises nothing.
                // Otherwise the label and mode flag are notified as well, since both read this
                // value.
                if (_activeSpanIndexForEdit == value) return;
                _activeSpanIndexForEdit = value;
                Raise(nameof(ActiveSpanIndexForEdit));
                Raise(nameof(ActiveSpanLabel));
                Raise(nameof(IsSpanOverrideMode));
            }
        }

        /// <summary>
        /// A null index means global editing; any value, including 0, means a single span is being
        /// overridden.
        /// </summary>
        public bool IsSpanOverrideMode => ActiveSpanIndexForEdit.HasValue;

        /// <summary>
        /// For example, an index of 2 gives "Span 2", and null gives the global label.
        /// </summary>
        public string ActiveSpanLabel =>
            ActiveSpanIndexForEdit.HasValue
                ? string.Format("Span {0}", ActiveSpanIndexForEdit.Value)
                : "All spans (global)";

        // ===== Data =====
        public ObservableCollection<SpanItem> SpanItems => _spans;

        // ===== Supports =====
        public ObservableCollection<SupportInput> SupportInputs => _supportInputs;

        /// <summary>
        /// A new array is built on each read.
        /// </summary>
        public Array SupportTypes => new[] { SupportType.Free, SupportType.Pinned, SupportType.Fixed, SupportType.Simple };

        // ===== Loads =====
        public IEnumerable<LoadCase> LoadCasesBase =>
            _cases.Where(c => c != null
                              && !string.IsNullOrWhiteSpace(c.Key)
                              && !char.IsDigit(c.Key[c.Key.Length - 1]));

        public ObservableCollection<LoadCase> LoadCases => _cases;
        public ObservableCollection<LoadCombination> LoadCombinations => _combinations;

        public ObservableCollection<string> LoadCaseKeysWithAll => _loadCaseKeysWithAll;

        public ObservableCollection<SteelProfile> SteelProfiles => _allProfiles; // ViewSource.Source = denne

        public bool IsSectionFilterActive
        {
            get => _isSectionFilterActive;
            private set
            {
                if (_isSectionFilterActive == value) return;
                _isSectionFilterActive = value;
                Raise(nameof(IsSectionFilterActive));
            }
        }

        public string ProfileFilterText
        {
            get => _profileFilterText;
            set
            {
                // A whitespace-only filter text counts as no filter for IsSectionFilterActive.
                // Refreshing the view makes its filter run again against the new text.
                if (_profileFilterText != value)
                {
                    _profileFilterText = value;
                    Raise(nameof(ProfileFilterText));
                    IsSectionFilterActive = !string.IsNullOrWhiteSpace(_profileFilterText);
                    if (_profilesView != null)
                        _profilesView.Refresh();
                }
            }
        }

        public ObservableCollection<SteelMaterial> MaterialOptions
        {
            get => _materialOptions;
            set
            {
                // A null assignment is stored as an empty collection, so bindings get an empty
                // list instead of null.
                _materialOptions = value ?? new ObservableCollection<SteelMaterial>();
                Raise(nameof(MaterialOptions));
            }
        }

        public SteelMaterial SelectedMaterial
        {
            get => _selectedMaterial;
            set
            {
                // The change is raised for every property that reads SelectedMaterial, so E, kind,
                // status, warning and fy/fu displays all re-read.
                if (!ReferenceEquals(_selectedMaterial, value))
                {
                    _selectedMaterial = value;
                    Raise(nameof(SelectedMaterial));
                    Raise(nameof(SelectedMaterialE_Nmm2));
                    Raise(nameof(SelectedMaterialKind));
                    Raise(nameof(SelectedMaterialAnalysisStatus));
                    Raise(nameof(MaterialSectionCompatibilityWarning));
                    Raise(nameof(IsSteelDesignMaterialSelected));
                    Raise(nameof(DesignE_GPa));
                    Raise(nameof(DesignFy_MPa));
                    Raise(nameof(DesignFu_MPa));

                    if (_selectedMaterial != null && ETextBox != null)
                    {
                        // E in kN/m² is written to the E text box with no decimals and invariant
                        // culture, so the decimal separator does not depend on the user's locale.
                        ETextBox.Text = _selectedMaterial.E_kNpm2.ToString("0", CultureInfo.InvariantCulture);
                    }

                    // Exceptions from these two refreshes are swallowed, so the material change
                    // stays applied even if assignments or self-weight loads cannot be
                    // regenerated.
                    try { RefreshProjectDefaultMaterialAssignments(); } catch { }
                    try { RefreshSelfWeightGeneratedLoads(force: true); } catch { }
                }
            }
        }

        public double? SelectedMaterialE_Nmm2 => SelectedMaterial?.E_kNpm2;

        public BeamMaterialKind? SelectedMaterialKind => SelectedMaterial?.Kind;

        public string SelectedMaterialAnalysisStatus =>
            SelectedMaterial != null ? SelectedMaterial.AnalysisStatusText : string.Empty;

        public string MaterialSectionCompatibilityWarning
        {
            get
            {
                if (ActiveSpanProfile == null)
                    return string.Empty;

                // With an active span number, the material in effect for that span is checked.
                // Otherwise the globally selected material is used.
                SteelMaterial mat = ActiveSpanNo.HasValue ? GetEffectiveMaterialForSpan(ActiveSpanNo.Value) : SelectedMaterial;
                if (mat == null)
                    return string.Empty;

                string materialKind = mat.Kind.ToString();
                string sectionKind = ActiveSpanProfile.MaterialType.ToString();

                // Kinds are compared by their enum names as text. "Generic" on either side, or
                // matching names (ignoring case), gives no warning. Any other mismatch returns the
                // warning sentence.
                if (string.Equals(materialKind, "Generic", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sectionKind, "Generic", StringComparison.OrdinalIgnoreCase))
                    return string.Empty;

                if (string.Equals(materialKind, sectionKind, StringComparison.OrdinalIgnoreCase))
                    return string.Empty;

                return "Warning: " + materialKind + " material is used with a " + sectionKind + " section. " +
                       "Analysis is allowed, but material-specific design is not available.";
            }
        }

        public bool IsSteelDesignMaterialSelected =>
            SelectedMaterial != null && SelectedMaterial.Kind == BeamMaterialKind.Steel;

        // --- Design-resultater (vises i GroupBox "Section design") ---

        // MRd
        public double? DesignMRd_kNm
        {
            get => _designMRd_kNm;
            private set
            {
                if (_designMRd_kNm == value) return;
                _designMRd_kNm = value;
                Raise(nameof(DesignMRd_kNm));
            }
        }

        // η_M
        public double? DesignEta_M
        {
            get => _designEta_M;
            private set
            {
                if (_designEta_M == value) return;
                _designEta_M = value;
                Raise(nameof(DesignEta_M));
            }
        }

        // VRd (vi fyller denne NÅR vi har skjærfasthet)
        public double? DesignVRd_kN
        {
            get => _designVRd_kN;
            private set
            {
                if (_designVRd_kN == value) return;
                _designVRd_kN = value;
                Raise(nameof(DesignVRd_kN));
                // Shear-check availability depends on this value, so it is notified together with
                // it.
                Raise(nameof(DesignShearCheckAvailable));
            }
        }

        // η_V
        public double? DesignEta_V
        {
            get => _designEta_V;
            private set
            {
                if (_designEta_V == value) return;
                _designEta_V = value;
                Raise(nameof(DesignEta_V));
            }
        }

        /// <summary>
        /// A null or non-positive resistance counts as no shear check.
        /// </summary>
        public bool DesignShearCheckAvailable => DesignVRd_kN.HasValue && DesignVRd_kN.Value > 0.0;

        // ULS-status bøyning/skjær
        public bool? DesignPass_ULS
        {
            get => _designPass_ULS;
            private set
            {
                if (_designPass_ULS == value) return;
                _designPass_ULS = value;
                Raise(nameof(DesignPass_ULS));
            }
        }

        public bool? DesignPass_Shear
        {
            get => _designPass_Shear;
            private set
            {
                if (_designPass_Shear == value) return;
                _designPass_Shear = value;
                Raise(nameof(DesignPass_Shear));
            }
        }

        // (valgfritt) hvilken profil som er "verst" nå
        public string DesignGovProfileName
        {
            get => _designGovProfileName;
            private set
            {
                if (_designGovProfileName == value) return;
                _designGovProfileName = value;
                Raise(nameof(DesignGovProfileName));
            }
        }

        // Visning: gyldig Av + kilde (curated/lib fy)
        public string DesignShearNote
        {
            get
            {
                // Three outcomes: a source line when the check is available and a source is known,
                // an empty string when it is available without a source, and a skip message
                // otherwise.
                if (DesignShearCheckAvailable)
                {
                    if (!string.IsNullOrWhiteSpace(DesignAvSourceInfo))
                        return "Av source: " + DesignAvSourceInfo;
                    return "";
                }
                return "Shear check skipped: Av/A not found in profile data.";
            }
        }

        // For tekstbokser m.m. (bindes med Text="{Binding DesignSpan_m, StringFormat={}{0:F2}, ...}")
        public double DesignSpan_m
        {
            get => _designSpan_m;
            set
            {
                if (_designSpan_m != value)
                {
                    _designSpan_m = value;
                    Raise(nameof(DesignSpan_m));
                }
            }
        }

        public double? DesignMEd_kNm
        {
            get => _designMEd_kNm;
            set
            {
                if (_designMEd_kNm != value)
                {
                    _designMEd_kNm = value;
                    Raise(nameof(DesignMEd_kNm));
                }
            }
        }

        public double? DesignVEd_kN
        {
            get => _designVEd_kN;
            set
            {
                if (_designVEd_kN != value)
                {
                    _designVEd_kN = value;
                    // Dependent shear outputs are notified as well, so the shear display re-reads
                    // them.
                    Raise(nameof(DesignVEd_kN));
                    Raise(nameof(DesignVRd_kN));
                    Raise(nameof(DesignEta_V));
                    Raise(nameof(DesignPass_Shear));
                    Raise(nameof(DesignShearNote));
                }
            }
        }

        public string DesignAvSourceInfo { get; private set; }


        public double? DesignDelta_mm
        {
            get => _designDelta_mm;
            set
            {
                if (_designDelta_mm != value)
                {
                    _designDelta_mm = value;
                    Raise(nameof(DesignDelta_mm));
                }
            }
        }

        public double DesignE_GPa
        {
            // E is stored in kN/m², and 1 GPa equals 1,000,000 kN/m². For example, 210,000,000
            // kN/m² gives 210 GPa. With no material selected, 210 is returned.
            get => SelectedMaterial != null ? (SelectedMaterial.E_kNpm2 / 1000000.0) : 210.0;
        }

        public double DesignThickness_mm
        {
            get => _designThickness_mm;
            set
            {
                // Changes within 1e-9 mm are ignored. fy and fu are notified because both are
                // looked up by thickness.
                if (Math.Abs(_designThickness_mm - value) > 1e-9)
                {
                    _designThickness_mm = value;
                    Raise(nameof(DesignThickness_mm));
                    Raise(nameof(DesignFy_MPa));
                    Raise(nameof(DesignFu_MPa));
                }
            }
        }
        public double DesignFy_MPa
        {
            get
            {
                // No material gives 355 MPa, and a non-steel material gives 0. For steel, a
                // thickness lookup that returns zero or less also falls back to 355.
                if (SelectedMaterial == null)
                    return 355.0;

                if (SelectedMaterial.Kind != BeamMaterialKind.Steel)
                    return 0.0;

                double fy = SelectedMaterial.GetFyk_MPa(DesignThickness_mm);
                return fy > 0.0 ? fy : 355.0;
            }
        }

        public double DesignFu_MPa
        {
            get
            {
                // Same fallback as DesignFy_MPa, with 490 MPa as the default ultimate strength.
                if (SelectedMaterial == null)
                    return 490.0;

                if (SelectedMaterial.Kind != BeamMaterialKind.Steel)
                    return 0.0;

                double fu = SelectedMaterial.GetFuk_MPa(DesignThickness_mm);
                return fu > 0.0 ? fu : 490.0;
            }
        }


        public double DesignGammaM
        {
            get => _designGammaM;
            set
            {
                if (_designGammaM != value)
                {
                    _designGammaM = value;
                    Raise(nameof(DesignGammaM));
                }
            }
        }

        public string SpanProfileOverridesSummary
        {
            get
            {
                // Overrides are listed in span order as "S{span}:{name}". The name is the profile,
                // then the series if the profile is null, then "?". For example, span 1 with only
                // series HEA and span 2 with profile IPE300 give "S1:HEA, S2:IPE300".
                if (_spanProfileOverrides.Count == 0)
                    return "(none)";
                var parts = _spanProfileOverrides
                    .OrderBy(kv => kv.Key)
                    .Select(kv => string.Format("S{0}:{1}", kv.Key, kv.Value?.Profile ?? kv.Value?.Series ?? "?"));
                return string.Join(", ", parts);
            }
        }

        public double DesignSlsDeltaMax_mm
        {
            get => _designSlsDeltaMax_mm;
            set
            {
                // Unlike most setters here, this one always stores and notifies, even for an equal
                // value. It also notifies the ratio and pass flag that are derived from it.
                _designSlsDeltaMax_mm = value;
                Raise(nameof(DesignSlsDeltaMax_mm));
                Raise(nameof(DesignSlsLoverDeltaMin));
                Raise(nameof(DesignSlsPass));
            }
        }

        /// <summary>
        /// Gives span over deflection, with deflection converted from mm to m. For example, a 6 m
        /// span with 20 mm deflection gives 6 / 0.02 = 300. If either value is zero or negative,
        /// the result is 0.
        /// </summary>
        public double DesignSlsLoverDeltaMin =>
            (DesignSlsDeltaMax_mm > 0.0 && DesignSpan_m > 0.0)
                ? (DesignSpan_m / (DesignSlsDeltaMax_mm / 1000.0))
                : 0.0;

        /// <summary>
        /// The limit is L/250 with a 1e-9 tolerance. A ratio of 300 passes, and a ratio of 0 (no
        /// deflection or span) fails.
        /// </summary>
        public bool DesignSlsPass =>
            DesignSlsLoverDeltaMin >= (250.0 - 1e-9);

        public ObservableCollection<string> DesignSeriesOptions => _designSeriesOptions;

        public string SelectedDesignSeries
        {
            get => _selectedDesignSeries;
            set
            {
                // Compared without regard to case, so changing only the letter case does nothing.
                // During initialization the profile list is not refreshed.
                if (string.Equals(_selectedDesignSeries, value, StringComparison.OrdinalIgnoreCase))
                    return;

                _selectedDesignSeries = value;
                Raise(nameof(SelectedDesignSeries));

                // När serie ändras ska listan visa rätt profiler
                if (_uiInitializing) return;
                RefreshDesignProfilesView();
            }
        }

        public ICollectionView DesignProfilesView => _designProfilesView;

        public SteelProfile SelectedDesignProfile
        {
            get => _selectedDesignProfile;
            set
            {
                if (ReferenceEquals(_selectedDesignProfile, value))
                    return;

                _selectedDesignProfile = value;
                Raise(nameof(SelectedDesignProfile));

                // Skydda mot partiell init/snapshot
                if (_uiInitializing || _isApplyingProjectSnapshot)
                    return;

                if (_selectedDesignProfile != null)
                {
                    // Forwarding to SelectedProfileDesign runs its syncing, so the geometry and
                    // recalculation follow a pick in the design list.
                    SelectedProfileDesign = _selectedDesignProfile;

                    if (_selectedDesignProfile.Iy_m4.HasValue && ITextBox != null)
                    {
                        // Iy in m⁴ is written with six significant digits and invariant culture.
                        // Profiles without Iy leave the text box as it is.
                        ITextBox.Text =
                            _selectedDesignProfile.Iy_m4.Value.ToString("G6", CultureInfo.InvariantCulture);
                    }
                }

                if (_spans == null || _spans.Count == 0)
                    return;

                // The design is re-analyzed without re-applying geometry and loads, and only when
                // at least one span exists.
                UpdateDesignAnalysis(applyGeometryAndLoads: false);
            }
        }

        public string DesignAutoInfo
        {
            get => _designAutoInfo;
            set
            {
                if (_designAutoInfo != value)
                {
                    _designAutoInfo = value;
                    Raise(nameof(DesignAutoInfo));
                }
            }
        }

        public bool DesignPreviewActive
        {
            get => _designPreviewActive;
            set
            {
                if (_designPreviewActive == value) return;
                _designPreviewActive = value;
                Raise(nameof(DesignPreviewActive));

                // Preview vs Aktiv endrer hvilke listeverdier vi skal analysere på
                UpdateDesignAnalysis(applyGeometryAndLoads: _designPreviewActive);
            }
        }

        public ObservableCollection<SpanSlsCheck> DesignSpanChecks
        {
            get => _designSpanChecks;
            set { _designSpanChecks = value; Raise(nameof(DesignSpanChecks)); }
        }

        public bool DesignUseEnvelope
        {
            get => _designUseEnvelope;
            set
            {
                if (_designUseEnvelope == value) return;
                _designUseEnvelope = value;
                Raise(nameof(DesignUseEnvelope));

                // Switching between envelope and a single combination re-runs the analysis in the
                // current preview mode.
                UpdateDesignAnalysis(_designPreviewActive);
            }
        }

        public LoadCombination DesignSelectedCombination
        {
            get => _designSelectedCombination;
            set
            {
                if (_designSelectedCombination == value) return;
                _designSelectedCombination = value;
                Raise(nameof(DesignSelectedCombination));

                // When the envelope is used, the chosen combination does not affect the result, so
                // no re-analysis is started.
                if (!DesignUseEnvelope)
                    UpdateDesignAnalysis(_designPreviewActive);
            }
        }

        public string DesignMomentSourceInfo
        {
            get => _designMomentSourceInfo;
            private set
            {
                if (_designMomentSourceInfo == value) return;
                _designMomentSourceInfo = value;
                Raise(nameof(DesignMomentSourceInfo));
            }
        }

        // User prefs: remember last loaded profile & material
        private static string PrefsPath
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FemBeam", "user_prefs.json");
            }
        }

        private void ApplySavedBeamSolverOrLegacyDefault(string solverKey)
        {
            // Without the combo box nothing is set. An empty key or any key other than
            // "Timoshenko" (ignoring case) selects index 0, and "Timoshenko" selects index 1.
            if (BeamSolverComboBox == null)
                return;

            if (string.IsNullOrWhiteSpace(solverKey))
            {
                BeamSolverComboBox.SelectedIndex = 0;
                return;
            }

            if (solverKey.Equals("Timoshenko", StringComparison.OrdinalIgnoreCase))
            {
                BeamSolverComboBox.SelectedIndex = 1;
                return;
            }

            BeamSolverComboBox.SelectedIndex = 0; // Euler
        }

        /// <summary>
        /// Startup: load saved startup profile/beam, otherwise IPE300.
        /// This is a pure view/material default: it does not mark the project dirty.
        /// </summary>
        private SteelProfile ResolveUserOptionProfile(UserOptionsSettings settings)
        {
            // Returns null when there are no settings or no profiles loaded. Otherwise the search
            // goes in order: saved profile name (trimmed, ignoring case), then saved profile
            // number, then IPE300, then the first list entry.
            if (settings == null || _allProfiles == null || _allProfiles.Count == 0)
                return null;

            if (!string.IsNullOrWhiteSpace(settings.StartupProfileName))
            {
                var wanted = settings.StartupProfileName.Trim();
                var byName = _allProfiles.FirstOrDefault(p =>
                    p != null &&
                    string.Equals((p.Profile ?? string.Empty).Trim(), wanted, StringComparison.OrdinalIgnoreCase));
                if (byName != null)
                    return byName;
            }

            if (settings.StartupProfilnr.HasValue)
            {
                var byNr = _allProfiles.FirstOrDefault(p =>
                    p != null && p.Profilnr == settings.StartupProfilnr.Value);
                if (byNr != null)
                    return byNr;
            }

            return _allProfiles.FirstOrDefault(p =>
                       p != null &&
                       string.Equals((p.Profile ?? string.Empty).Trim(), "IPE300", StringComparison.OrdinalIgnoreCase))
                   ?? _allProfiles.FirstOrDefault();
        }

        private int ResolveDefaultProfileNumberForNewProject(UserOptionsSettings settings)
        {
            // Exceptions from bad settings fall through to FindStartupDefaultProfile. If that also
            // fails or finds nothing, profile number 1 is returned.
            try
            {
                var profile = ResolveUserOptionProfile(settings);
                if (profile != null)
                    return profile.Profilnr;
            }
            catch
            {
                // Ignore bad settings and fall back below.
            }

            try
            {
                var fallback = FindStartupDefaultProfile();
                if (fallback != null)
                    return fallback.Profilnr;
            }
            catch
            {
                // Ignore and use hard fallback below.
            }

            return 1;
        }

        private string ResolveDefaultMaterialNameForNewProject(UserOptionsSettings settings)
        {
            // A blank or whitespace saved name falls back to "S355". Any other name is returned as
            // stored, without trimming.
            if (settings != null && !string.IsNullOrWhiteSpace(settings.DefaultMaterialName))
                return settings.DefaultMaterialName;

            return "S355";
        }
    }
}
