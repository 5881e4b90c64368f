/*
 * Moves user preferences between the main window and two stored shapes, a UserOptionsSettings
 * object and a UserPrefs payload. The capture methods read the live load rows and display controls
 * into settings, and CreateUserPrefsPayload flattens the settings returned by
 * LoadUserOptionsSettingsSafe, with the design basis resolved by GetDesignBasisFromUserOptions.
 * The apply methods go the other way, wrapping almost every step in its own try so that one
 * failing control does not stop the rest. Every design basis passes through
 * ApplyDesignBasisSettingsToSession, which owns _projectDesignBasis and publishes it to
 * application properties and the combination generator. Display controls are reached by field name
 * through reflection helpers, and at startup the preferred section is applied once, late, after
 * the window has loaded.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;


using System.Windows.Threading;
using System.Windows.Controls.Ribbon;



using FemBeam;

using Microsoft.Win32;

using ZennoDor.SectionLibrary;

using FemBeam.BeamGeometry;


using FemBeam.CoreModel;






using FemBeam.TemporaryStructures;





using FemBeam.FrameEngine;





namespace FemBeam
{
    public partial class MainWindow : Window, FemBeam.Design.IJointsShearProvider, INotifyPropertyChanged
    {

        /// <summary>
        /// Fills the default-load part of the settings from the current UDL rows: the first G
        /// candidate and the first Q candidate each set an include flag and a kN/m value, and a
        /// missing candidate only clears the flag, leaving the stored value untouched.
        /// </summary>
        private void CaptureCurrentDefaultLoads(FemBeam.Preferences.UserOptionsSettings settings)
        {
            // Captures the effective UDL row defaults for permanent / variable values.
            if (settings == null) return;

            SimpleUdlInput preferredG = null;
            SimpleUdlInput preferredQ = null;

            // If the G query throws, neither query result is kept and both flags end up false; if
            // only the Q query throws, the G row found before it is still used.
            try
            {
                if (_simpleUdlInputs != null)
                {
                    // OrderByDescending on a bool puts whole-beam rows first, and the sort is
                    // stable, so ties keep list order. Example: rows [G partial 2.0, G whole 3.5,
                    // G whole 4.0] give 3.5.
                    preferredG = _simpleUdlInputs
                        .Where(u => IsUserDefaultCandidateSimpleUdl(u, "G"))
                        .OrderByDescending(u => u != null && u.WholeBeam)
                        .FirstOrDefault();

                    preferredQ = _simpleUdlInputs
                        .Where(u => IsUserDefaultCandidateSimpleUdl(u, "Q"))
                        .OrderByDescending(u => u != null && u.WholeBeam)
                        .FirstOrDefault();
                }
            }
            catch
            {
            }

            if (preferredG != null)
            {
                // Only the QkNpm value is stored; the row's extent and position are not part of
                // the default.
                settings.IncludeDefaultPermanentUdl = true;
                settings.DefaultPermanentUdl_kNpm = preferredG.QkNpm;
            }
            else
            {
                settings.IncludeDefaultPermanentUdl = false;
            }

            if (preferredQ != null)
            {
                settings.IncludeDefaultVariableUdl = true;
                settings.DefaultVariableUdl_kNpm = preferredQ.QkNpm;
            }
            else
            {
                settings.IncludeDefaultVariableUdl = false;
            }
        }

        /// <summary>
        /// Accepts a row as a default-load candidate when it is not self-weight generated and its
        /// Type, trimmed and compared case-insensitively, equals the given code, so " g " matches
        /// "G" and a null Type matches nothing.
        /// </summary>
        private bool IsUserDefaultCandidateSimpleUdl(SimpleUdlInput row, string type)
        {
            if (row == null) return false;
            try
            {
                // If the self-weight check throws, the exception is swallowed and the row is
                // judged on its Type alone, so it can still become a candidate.
                if (IsSelfWeightGeneratedSimpleUdl(row)) return false;
            }
            catch { /* defensive */ }
            return string.Equals((row.Type ?? string.Empty).Trim(), type, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the display controls into the settings, one try per value so a failing control
        /// keeps only its own setting at its prior value.
        /// </summary>
        private void CaptureCurrentDisplayOptions(FemBeam.Preferences.UserOptionsSettings settings)
        {
            if (settings == null) return;

            // A missing control or an unchecked or indeterminate (null) IsChecked stores false.
            try { settings.DisplaySectionLines = SectionLinesCheck != null && SectionLinesCheck.IsChecked == true; } catch { }
            try { settings.DisplayGridLabels = SectionLabelsCheck != null && SectionLabelsCheck.IsChecked == true; } catch { }
            try { settings.DisplayBeamSectionLabels = BeamSectionLabelsCheck != null && BeamSectionLabelsCheck.IsChecked == true; } catch { }
            try { settings.DisplaySectionLabelUnits = SectionLabelUnitsCheck != null && SectionLabelUnitsCheck.IsChecked == true; } catch { }
            try { settings.DisplayFixedDecimals = FixedDecimalsCheck != null && FixedDecimalsCheck.IsChecked == true; } catch { }
            // Unparsable grid-step or decimals text falls back to the value already in settings,
            // so bad input keeps the previous preference instead of storing zero.
            try { settings.DisplayGridStep_m = ParseUserOptionDouble(GridStepTextBox != null ? GridStepTextBox.Text : null, settings.DisplayGridStep_m); } catch { }
            try { settings.DisplayDecimals = ParseUserOptionInt(DecimalsTextBox != null ? DecimalsTextBox.Text : null, settings.DisplayDecimals); } catch { }

            // The collapse state is a private field, read by reflection.
            try
            {
                // If the field is absent or does not hold a bool, DisplayPanelCollapsed keeps its
                // previous value.
                FieldInfo collapsedField = GetType().GetField("_displayOptionsCollapsed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (collapsedField != null)
                {
                    object value = collapsedField.GetValue(this);
                    if (value is bool) settings.DisplayPanelCollapsed = (bool)value;
                }
            }
            catch { }
        }

        /// <summary>
        /// Parses with the invariant culture after turning commas into dots, so "1,5" and "1.5"
        /// both give 1.5; "1,234.5" becomes "1.234.5", fails, and returns the fallback, as do null
        /// and blank text.
        /// </summary>
        private static double ParseUserOptionDouble(string text, double fallback)
        {
            double value;
            return double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Integer parse only: " 3 " gives 3, while "3.0", "3,5" and blank text return the
        /// fallback.
        /// </summary>
        private static int ParseUserOptionInt(string text, int fallback)
        {
            int value;
            return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Takes the leading non-digit characters of the profile name as the series, falling back
        /// to "IPE". Example: "HEA 200" gives "HEA", "IPE200" gives "IPE", and "200" or a blank
        /// name gives "IPE".
        /// </summary>
        private static string GuessSectionSeriesForUserOptions(string profileName)
        {
            if (string.IsNullOrWhiteSpace(profileName)) return "IPE";
            string letters = new string(profileName.Trim().TakeWhile(ch => !char.IsDigit(ch)).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(letters) ? "IPE" : letters;
        }

        /// <summary>
        /// Builds the payload from the settings returned by LoadUserOptionsSettingsSafe, not from
        /// the live controls, so any unsaved UI change is not part of it.
        /// </summary>
        private UserPrefs CreateUserPrefsPayload()
        {
            FemBeam.Preferences.UserOptionsSettings settings = LoadUserOptionsSettingsSafe();

            // Each design-basis field below calls GetDesignBasisFromUserOptions again; that call
            // prefers the settings' structured DesignBasis object and only otherwise merges the
            // flat fields onto a preset.
            return new UserPrefs
            {
                // Startup profile.
                Series = settings.StartupSeries,
                Profilnr = settings.StartupProfilnr,
                StartupProfileName = settings.StartupProfileName,

                DefaultMaterialName = settings.DefaultMaterialName,
                BeamSolver = settings.BeamSolver,
                MaxElementLength_m = settings.MaxElementLength_m,
                DefaultSpanCount = settings.DefaultSpanCount,
                DefaultLastSupportType = settings.DefaultLastSupportType,

                AutoUpdate = settings.AutoUpdate,
                ShowEnvelope = settings.ShowEnvelope,
                IncludeSelfWeight = settings.IncludeSelfWeight,

                // Default loading, in kN/m.
                IncludeDefaultPermanentUdl = settings.IncludeDefaultPermanentUdl,
                DefaultPermanentUdl_kNpm = settings.DefaultPermanentUdl_kNpm,
                IncludeDefaultVariableUdl = settings.IncludeDefaultVariableUdl,
                DefaultVariableUdl_kNpm = settings.DefaultVariableUdl_kNpm,

                AutoCombinationMode = settings.AutoCombinationMode,
                DefaultDesignBasisPresetId = settings.DefaultDesignBasisPresetId,
                ReportNewPagePerChapter = settings.ReportNewPagePerChapter,
                ReportSummaryVisualPreference = settings.ReportSummaryVisualPreference,

                DesignCodeFamily = GetDesignBasisFromUserOptions(settings).DesignCodeFamily,
                EurocodeGeneration = GetDesignBasisFromUserOptions(settings).EurocodeGeneration,
                NationalAnnex = GetDesignBasisFromUserOptions(settings).NationalAnnex,
                UlsCombinationMethod = GetDesignBasisFromUserOptions(settings).UlsCombinationMethod,

                DesignBasisManualOverride = GetDesignBasisFromUserOptions(settings).CombinationFactorsAreCustom,

                GammaGUnfav = GetDesignBasisFromUserOptions(settings).GammaGUnfavorable,
                GammaGFav = GetDesignBasisFromUserOptions(settings).GammaGFavorable,
                GammaQUnfav = GetDesignBasisFromUserOptions(settings).GammaQUnfavorable,
                Xi610a = GetDesignBasisFromUserOptions(settings).Xi,
                Psi0Imposed = GetDesignBasisFromUserOptions(settings).Psi0Imposed,
                Psi1Imposed = GetDesignBasisFromUserOptions(settings).Psi1Imposed,
                Psi2Imposed = GetDesignBasisFromUserOptions(settings).Psi2Imposed,
                Psi0Snow = GetDesignBasisFromUserOptions(settings).Psi0Snow,
                Psi1Snow = GetDesignBasisFromUserOptions(settings).Psi1Snow,
                Psi2Snow = GetDesignBasisFromUserOptions(settings).Psi2Snow,

                SteelGammaM0 = GetDesignBasisFromUserOptions(settings).SteelGammaM0,
                SteelGammaM1 = GetDesignBasisFromUserOptions(settings).SteelGammaM1,
                SteelGammaM2 = GetDesignBasisFromUserOptions(settings).SteelGammaM2,

                DisplaySectionLines = settings.DisplaySectionLines,
                DisplayGridLabels = settings.DisplayGridLabels,
                DisplayBeamSectionLabels = settings.DisplayBeamSectionLabels,
                DisplaySectionLabelUnits = settings.DisplaySectionLabelUnits,
                DisplayFixedDecimals = settings.DisplayFixedDecimals,
                DisplayGridStep_m = settings.DisplayGridStep_m,
                DisplayDecimals = settings.DisplayDecimals,
                DisplayPanelCollapsed = settings.DisplayPanelCollapsed
            };
        }

        /// <summary>
        /// Applies a loaded payload to the session. Nullable values that are absent leave the
        /// current state alone, each setting has its own try, and display preferences are applied
        /// last.
        /// </summary>
        private void ApplyLoadedUserPrefsExtended(UserPrefs payload)
        {
            if (payload == null) return;

            try
            {
                string beamSolver = payload.BeamSolver;

                if (!string.IsNullOrWhiteSpace(beamSolver) && BeamSolverComboBox != null)
                {
                    // "Timoshenko" in any case selects index 1; any other non-blank name selects
                    // 0, while a blank name leaves the selection unchanged.
                    BeamSolverComboBox.SelectedIndex = string.Equals(beamSolver, "Timoshenko", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                }
            }
            catch { }

            try
            {
                if (payload.MaxElementLength_m.HasValue)
                {
                    double maxLenLoaded = payload.MaxElementLength_m.Value;

                    // Zero, negative or tiny lengths (at most 1e-9 m) are ignored so the current
                    // maximum element length stays.
                    if (maxLenLoaded > 1e-9)
                    {
                        MaxElementLength = maxLenLoaded;
                    }
                }
            }
            catch { }

            try
            {
                if (payload.AutoUpdate.HasValue && AutoUpdateCheckBox != null)
                {
                    AutoUpdateCheckBox.IsChecked = payload.AutoUpdate.Value;
                }
            }
            catch { }

            try
            {
                if (payload.ShowEnvelope.HasValue && ShowEnvelopeCheck != null)
                {
                    ShowEnvelopeCheck.IsChecked = payload.ShowEnvelope.Value;
                }
            }
            catch { }

            try
            {
                if (payload.IncludeSelfWeight.HasValue)
                {
                    IncludeSelfWeightFromMaterialSections = payload.IncludeSelfWeight.Value;
                }
            }
            catch { }

            try
            {
                if (!string.IsNullOrWhiteSpace(payload.DefaultMaterialName) && MaterialOptions != null)
                {
                    // A material name with no case-insensitive match in MaterialOptions leaves the
                    // current selection in place.
                    SteelMaterial mat = MaterialOptions.FirstOrDefault(m =>
                        m != null && string.Equals(m.Name, payload.DefaultMaterialName, StringComparison.OrdinalIgnoreCase));

                    if (mat != null)
                    {
                        SelectedMaterial = mat;
                    }
                }
            }
            catch { }


            try
            {
                global::CombinationAutoGenerator.AutoCombMode generatorMode;

                // Enum.TryParse ignores case here and also accepts numeric strings; an unparsable
                // mode leaves the generator's mode as it was.
                if (!string.IsNullOrWhiteSpace(payload.AutoCombinationMode) &&
                    Enum.TryParse<global::CombinationAutoGenerator.AutoCombMode>(payload.AutoCombinationMode, true, out generatorMode))
                {
                    global::CombinationAutoGenerator.SetMode(generatorMode);
                }
            }
            catch { }

            try
            {
                // A named preset wins unless DesignBasisManualOverride is true, and null counts as
                // not true. Example: preset id set and override null means the preset is applied
                // and the payload's gamma and psi values are ignored.
                if (!string.IsNullOrWhiteSpace(payload.DefaultDesignBasisPresetId) && payload.DesignBasisManualOverride != true)
                {
                    FemBeam.Preferences.DesignBasisSettings basisFromPreset = FemBeam.Preferences.DesignBasisPresetStore.GetSettingsOrDefault(payload.DefaultDesignBasisPresetId);
                    ApplyDesignBasisSettingsToSession(basisFromPreset, true);
                }
                else
                {
                    // Also reached when no preset id is stored; the payload values are then merged
                    // onto whatever GetSettingsOrDefault returns for a null id.
                    ApplyDesignBasisSettingsToSession(GetDesignBasisFromUserPrefs(payload), true);
                }
            }
            catch { }

            try
            {
                if (payload.ReportNewPagePerChapter.HasValue)
                {
                    ReportNewPagePerChapter = payload.ReportNewPagePerChapter.Value;
                }
            }
            catch { }

            try
            {
                FemBeam.Reporting.SummaryVisualPreference reportSummaryPreference;

                if (!string.IsNullOrWhiteSpace(payload.ReportSummaryVisualPreference) &&
                    Enum.TryParse<FemBeam.Reporting.SummaryVisualPreference>(payload.ReportSummaryVisualPreference, true, out reportSummaryPreference))
                {
                    ReportSummaryVisualPreference = reportSummaryPreference;
                }
            }
            catch { }

            try { ApplyDisplayPreferencesFromUserPrefs(payload); } catch { }
        }

        /// <summary>
        /// Applies a full options object to the session. Unlike the payload path, values are not
        /// optional, so each setting is assigned from the object as it stands after Normalize.
        /// </summary>
        private void ApplyUserOptionsToCurrentSession(FemBeam.Preferences.UserOptionsSettings settings)
        {
            if (settings == null) return;
            // Normalize runs first, so every value read below is the normalized one; the caller's
            // object is changed by this.
            settings.Normalize();

            // Modeling tab / global calculation settings.
            try { if (BeamSolverComboBox != null) BeamSolverComboBox.SelectedIndex = string.Equals(settings.BeamSolver, "Timoshenko", StringComparison.OrdinalIgnoreCase) ? 1 : 0; } catch { }
            // Assigned directly, without the positive-length check applied to loaded payloads.
            try { MaxElementLength = settings.MaxElementLength_m; } catch { }
            try { if (AutoUpdateCheckBox != null) AutoUpdateCheckBox.IsChecked = settings.AutoUpdate; } catch { }
            try { if (ShowEnvelopeCheck != null) ShowEnvelopeCheck.IsChecked = settings.ShowEnvelope; } catch { }
            try { IncludeSelfWeightFromMaterialSections = settings.IncludeSelfWeight; } catch { }

            try
            {
                if (!string.IsNullOrWhiteSpace(settings.DefaultMaterialName) && MaterialOptions != null)
                {
                    SteelMaterial mat = MaterialOptions.FirstOrDefault(m =>
                        m != null && string.Equals(m.Name, settings.DefaultMaterialName, StringComparison.OrdinalIgnoreCase));
                    if (mat != null) SelectedMaterial = mat;
                }
            }
            catch { }

            try
            {
                // A null profile from ResolveUserOptionProfile leaves SelectedProfileDesign
                // unchanged.
                SteelProfile selectedProfile = ResolveUserOptionProfile(settings);
                if (selectedProfile != null) SelectedProfileDesign = selectedProfile;
            }
            catch { }

            try
            {
                global::CombinationAutoGenerator.AutoCombMode generatorMode;
                if (Enum.TryParse<global::CombinationAutoGenerator.AutoCombMode>(settings.AutoCombinationMode ?? string.Empty, true, out generatorMode))
                {
                    global::CombinationAutoGenerator.SetMode(generatorMode);
                }
            }
            catch { }

            try
            {
                // Steel partial factors are always pushed along with the basis on this path.
                ApplyDesignBasisSettingsToSession(GetDesignBasisFromUserOptions(settings), true);
            }
            catch { }

            try
            {
                ReportNewPagePerChapter = settings.ReportNewPagePerChapter;
            }
            catch { }

            try
            {
                FemBeam.Reporting.SummaryVisualPreference preference;
                // A null preference string is parsed as empty, which fails, so the current report
                // preference stays.
                if (Enum.TryParse<FemBeam.Reporting.SummaryVisualPreference>(settings.ReportSummaryVisualPreference ?? string.Empty, true, out preference))
                    ReportSummaryVisualPreference = preference;
            }
            catch { }

            // Runs after the solver selection was set above, so the description reflects the new
            // choice.
            try { RefreshBeamSolverDescription(); } catch { }
        }

        /// <summary>
        /// One-shot Loaded handler: it unsubscribes itself first so later Loaded events do not
        /// reapply the section.
        /// </summary>
        private void MainWindow_ApplyPreferenceDefaultSectionAfterStartupLoaded(object sender, RoutedEventArgs e)
        {
            try { this.Loaded -= MainWindow_ApplyPreferenceDefaultSectionAfterStartupLoaded; } catch { }

            try
            {
                // ContextIdle queues the work behind pending normal, loaded, render and
                // data-binding work on the dispatcher, so it sees the window after startup has
                // settled.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    ApplyPreferenceDefaultSectionToStartupModelLate();
                }), DispatcherPriority.ContextIdle);
            }
            catch
            {
                // If the dispatcher call throws, the work runs synchronously instead so the
                // preference is still applied.
                ApplyPreferenceDefaultSectionToStartupModelLate();
            }
        }

        /// <summary>
        /// Applies the preferred section to the startup model unless a startup snapshot was already
        /// applied or a startup file is pending; a flag read that throws is ignored and the method
        /// continues.
        /// </summary>
        private void ApplyPreferenceDefaultSectionToStartupModelLate()
        {
            try { if (_startupDefaultProjectSnapshotApplied) return; } catch { }
            try { if (_startupFilePending) return; } catch { }

            FemBeam.Preferences.UserOptionsSettings settings = null;
            SteelProfile preferredSection = null;
            try
            {
                settings = LoadUserOptionsSettingsSafe();
                preferredSection = ResolveUserOptionProfile(settings);
            }
            catch
            {
            }

            // With no resolvable preferred profile nothing is changed, not even a redraw.
            if (preferredSection == null) return;

            bool oldInit = false;

            // The previous flag value is kept so the finally block restores it rather than forcing
            // false, keeping an outer initializing state intact.
            try { oldInit = _uiInitializing; } catch { }

            try
            {
                try { _uiInitializing = true; } catch { }

                try { SelectedDesignProfilnr = preferredSection.Profilnr; }
                catch { }

                try { SelectedDesignSeries = preferredSection.Series; }
                catch { }

                try { SelectedProfileDesign = preferredSection; }
                catch { }

                try
                {
                    if (SpanProfiles != null)
                    {
                        // Every span row gets the preferred profile number and its label
                        // re-resolved against SteelProfiles; null rows are skipped.
                        foreach (var row in SpanProfiles)
                        {
                            if (row == null) continue;

                            row.Profilnr = preferredSection.Profilnr;
                            row.ResolveProfileLabel(SteelProfiles);
                        }
                    }
                }
                catch { }

                // The span rows are synced and the active span profile updated after all rows
                // changed, then change notifications are raised for the four affected properties.
                try { SyncSpansFromSpanProfiles(); }
                catch { }

                try { UpdateActiveSpanProfile(); }
                catch { }

                try { Raise("SelectedProfileDesign"); }
                catch { }

                try { Raise("SelectedDesignProfilnr"); }
                catch { }

                try { Raise("SelectedDesignSeries"); }
                catch { }

                try { Raise("SpanProfiles"); }
                catch { }
            }
            finally
            {
                // Restored before drawing and recalculation below, so those run with the caller's
                // initializing state.
                try { _uiInitializing = oldInit; }
                catch { }
            }

            try { RedrawBeamSketch(); }
            catch { }

            try { Redraw(false); }
            catch { }

            // The selection was changed while initializing, so the recalculation is requested explicitly.
            try
            {
                // A missing checkbox counts as auto-update on; an unchecked or indeterminate box
                // skips the recalculation.
                if (AutoUpdateCheckBox == null || AutoUpdateCheckBox.IsChecked == true)
                {
                    RequestRecalcAndDesignRefresh();
                }
            }
            catch { }
        }


        /// <summary>
        /// Resolves the design basis held in options. A null settings object gives the Norway
        /// defaults; a structured DesignBasis is cloned and normalized so the settings object
        /// itself is not touched by Normalize.
        /// </summary>
        private FemBeam.Preferences.DesignBasisSettings GetDesignBasisFromUserOptions(FemBeam.Preferences.UserOptionsSettings settings)
        {
            if (settings == null) return FemBeam.Preferences.DesignBasisSettings.CreateNorwayDefaults();

            if (settings.DesignBasis != null)
            {
                FemBeam.Preferences.DesignBasisSettings basisFromObject = settings.DesignBasis.Clone();
                basisFromObject.Normalize();
                return basisFromObject;
            }

            // Without a structured object, the stored preset is the base and every flat field
            // below overwrites it unconditionally, including values left at their defaults.
            FemBeam.Preferences.DesignBasisSettings fallbackBasis = FemBeam.Preferences.DesignBasisPresetStore.GetSettingsOrDefault(settings.DefaultDesignBasisPresetId);
            fallbackBasis.DesignCodeFamily = settings.DesignCodeFamily;
            fallbackBasis.EurocodeGeneration = settings.EurocodeGeneration;
            fallbackBasis.NationalAnnex = settings.NationalAnnex;
            fallbackBasis.UlsCombinationMethod = settings.UlsCombinationMethod;
            fallbackBasis.CombinationFactorsAreCustom = settings.DesignBasisManualOverride;

            fallbackBasis.GammaGUnfavorable = settings.GammaGUnfav;
            fallbackBasis.GammaGFavorable = settings.GammaGFav;
            fallbackBasis.GammaQUnfavorable = settings.GammaQUnfav;
            fallbackBasis.Xi = settings.Xi610a;

            fallbackBasis.Psi0Imposed = settings.Psi0Imposed;
            fallbackBasis.Psi1Imposed = settings.Psi1Imposed;
            fallbackBasis.Psi2Imposed = settings.Psi2Imposed;
            fallbackBasis.Psi0Snow = settings.Psi0Snow;
            fallbackBasis.Psi1Snow = settings.Psi1Snow;
            fallbackBasis.Psi2Snow = settings.Psi2Snow;

            fallbackBasis.SteelGammaM0 = settings.SteelGammaM0;
            fallbackBasis.SteelGammaM1 = settings.SteelGammaM1;
            fallbackBasis.SteelGammaM2 = settings.SteelGammaM2;
            // The single manual-override flag drives both the combination-factor and the
            // steel-factor custom flags.
            fallbackBasis.SteelFactorsAreCustom = settings.DesignBasisManualOverride;
            fallbackBasis.Normalize();
            return fallbackBasis;
        }

        /// <summary>
        /// Builds a basis from a payload: start from the preset (a null payload passes a null id),
        /// then override only the fields that are present. Example: a payload with only GammaGUnfav
        /// = 1.2 yields the preset with that one factor replaced.
        /// </summary>
        private FemBeam.Preferences.DesignBasisSettings GetDesignBasisFromUserPrefs(UserPrefs payload)
        {
            FemBeam.Preferences.DesignBasisSettings basis = FemBeam.Preferences.DesignBasisPresetStore.GetSettingsOrDefault(payload?.DefaultDesignBasisPresetId);
            if (payload == null) return basis;

            // Blank strings and null numbers keep the preset value instead of clearing it.
            if (!string.IsNullOrWhiteSpace(payload.DesignCodeFamily)) basis.DesignCodeFamily = payload.DesignCodeFamily;
            if (!string.IsNullOrWhiteSpace(payload.EurocodeGeneration)) basis.EurocodeGeneration = payload.EurocodeGeneration;
            if (!string.IsNullOrWhiteSpace(payload.NationalAnnex)) basis.NationalAnnex = payload.NationalAnnex;
            if (!string.IsNullOrWhiteSpace(payload.UlsCombinationMethod)) basis.UlsCombinationMethod = payload.UlsCombinationMethod;
            if (payload.DesignBasisManualOverride.HasValue) basis.CombinationFactorsAreCustom = payload.DesignBasisManualOverride.Value;

            if (payload.GammaGUnfav.HasValue) basis.GammaGUnfavorable = payload.GammaGUnfav.Value;
            if (payload.GammaGFav.HasValue) basis.GammaGFavorable = payload.GammaGFav.Value;
            if (payload.GammaQUnfav.HasValue) basis.GammaQUnfavorable = payload.GammaQUnfav.Value;
            if (payload.Xi610a.HasValue) basis.Xi = payload.Xi610a.Value;

            if (payload.Psi0Imposed.HasValue) basis.Psi0Imposed = payload.Psi0Imposed.Value;
            if (payload.Psi1Imposed.HasValue) basis.Psi1Imposed = payload.Psi1Imposed.Value;
            if (payload.Psi2Imposed.HasValue) basis.Psi2Imposed = payload.Psi2Imposed.Value;
            if (payload.Psi0Snow.HasValue) basis.Psi0Snow = payload.Psi0Snow.Value;
            if (payload.Psi1Snow.HasValue) basis.Psi1Snow = payload.Psi1Snow.Value;
            if (payload.Psi2Snow.HasValue) basis.Psi2Snow = payload.Psi2Snow.Value;

            if (payload.SteelGammaM0.HasValue) basis.SteelGammaM0 = payload.SteelGammaM0.Value;
            if (payload.SteelGammaM1.HasValue) basis.SteelGammaM1 = payload.SteelGammaM1.Value;
            if (payload.SteelGammaM2.HasValue) basis.SteelGammaM2 = payload.SteelGammaM2.Value;

            basis.Normalize();
            return basis;
        }

        /// <summary>
        /// Lazily creates the Norway defaults when no basis exists yet, normalizes the stored one
        /// and hands back the result of Clone rather than the field instance.
        /// </summary>
        private FemBeam.Preferences.DesignBasisSettings GetCurrentProjectDesignBasisForPersistence()
        {
            if (_projectDesignBasis == null)
                _projectDesignBasis = FemBeam.Preferences.DesignBasisSettings.CreateNorwayDefaults();

            _projectDesignBasis.Normalize();
            return _projectDesignBasis.Clone();
        }

        private void SetProjectDesignBasisFromSnapshot(FemBeam.Preferences.DesignBasisSettings basis)
        {
            ApplyDesignBasisSettingsToSession(basis, true);
        }

        /// <summary>
        /// Central entry point for the session's design basis: a null basis becomes the Norway
        /// defaults, it is normalized in place (the caller's object included) and a clone is stored
        /// in _projectDesignBasis.
        /// </summary>
        private void ApplyDesignBasisSettingsToSession(FemBeam.Preferences.DesignBasisSettings basis, bool updateSteelFactors)
        {
            if (basis == null) basis = FemBeam.Preferences.DesignBasisSettings.CreateNorwayDefaults();
            basis.Normalize();
            _projectDesignBasis = basis.Clone();

            // Publish the selected design basis as application properties.
            try
            {
                if (Application.Current != null && Application.Current.Properties != null)
                {
                    // Published under fixed string keys in Application.Current.Properties; the
                    // combination generator gets the ULS method together with Xi.
                    Application.Current.Properties["FemBeam.DesignBasis.UlsCombinationMethod"] = basis.UlsCombinationMethod;
                    Application.Current.Properties["FemBeam.DesignBasis.NationalAnnex"] = basis.NationalAnnex;
                    Application.Current.Properties["FemBeam.DesignBasis.EurocodeGeneration"] = basis.EurocodeGeneration;
                    global::CombinationAutoGenerator.SetUlsCombinationMethod(basis.UlsCombinationMethod, basis.Xi);
                }
            }
            catch { }

            // Mirror the SLS deflection situation of the design basis into the runtime SlsSituation property.
            try
            {
                SlsDeflectionSituation sls;
                // A null situation is read as "Characteristic"; an unparsable value keeps the
                // current SlsSituation, but the change notification is raised either way.
                if (Enum.TryParse<SlsDeflectionSituation>(basis.SlsSituation ?? "Characteristic", true, out sls))
                    SlsSituation = sls;
                Raise(nameof(SlsSituation));
            }
            catch { }

            // Each callers shown passes true, so the three steel partial factors are always
            // updated, each with its own notification.
            if (updateSteelFactors)
            {
                try { DesignGammaM0 = basis.SteelGammaM0; Raise(nameof(DesignGammaM0)); } catch { }
                try { DesignGammaM1 = basis.SteelGammaM1; Raise(nameof(DesignGammaM1)); } catch { }
                try { DesignGammaM2 = basis.SteelGammaM2; Raise(nameof(DesignGammaM2)); } catch { }
            }
        }

        /// <summary>
        /// Starts from factory defaults, not the current UI, so a display value missing from the
        /// payload resets that option to its default.
        /// </summary>
        private void ApplyDisplayPreferencesFromUserPrefs(UserPrefs payload)
        {
            if (payload == null) return;

            FemBeam.Preferences.UserOptionsSettings settings = FemBeam.Preferences.UserOptionsSettings.CreateFactoryDefaults();

            if (payload.DisplaySectionLines.HasValue) settings.DisplaySectionLines = payload.DisplaySectionLines.Value;
            if (payload.DisplayGridLabels.HasValue) settings.DisplayGridLabels = payload.DisplayGridLabels.Value;
            if (payload.DisplayBeamSectionLabels.HasValue) settings.DisplayBeamSectionLabels = payload.DisplayBeamSectionLabels.Value;
            if (payload.DisplaySectionLabelUnits.HasValue) settings.DisplaySectionLabelUnits = payload.DisplaySectionLabelUnits.Value;
            if (payload.DisplayFixedDecimals.HasValue) settings.DisplayFixedDecimals = payload.DisplayFixedDecimals.Value;
            if (payload.DisplayGridStep_m.HasValue) settings.DisplayGridStep_m = payload.DisplayGridStep_m.Value;
            if (payload.DisplayDecimals.HasValue) settings.DisplayDecimals = payload.DisplayDecimals.Value;
            if (payload.DisplayPanelCollapsed.HasValue) settings.DisplayPanelCollapsed = payload.DisplayPanelCollapsed.Value;

            settings.Normalize();
            ApplyDisplayPreferencesFromUserOptions(settings);
        }

        /// <summary>
        /// Pushes display options to the controls by field name, sets the collapse field, then
        /// invokes the collapse-state, sketch and redraw methods by name; any missing member is
        /// skipped silently.
        /// </summary>
        private void ApplyDisplayPreferencesFromUserOptions(FemBeam.Preferences.UserOptionsSettings settings)
        {
            if (settings == null) return;
            settings.Normalize();

            TrySetCheckBoxByName_UserOptions("SectionLinesCheck", settings.DisplaySectionLines);
            TrySetCheckBoxByName_UserOptions("SectionLabelsCheck", settings.DisplayGridLabels);
            TrySetCheckBoxByName_UserOptions("BeamSectionLabelsCheck", settings.DisplayBeamSectionLabels);
            TrySetCheckBoxByName_UserOptions("SectionLabelUnitsCheck", settings.DisplaySectionLabelUnits);
            TrySetCheckBoxByName_UserOptions("FixedDecimalsCheck", settings.DisplayFixedDecimals);
            // The grid step is written in the current culture with up to three decimals, e.g.
            // 1.23456 becomes "1.235", or "1,235" in a comma culture; ParseUserOptionDouble turns
            // the comma back into a dot when reading.
            TrySetTextBoxByName_UserOptions("GridStepTextBox", settings.DisplayGridStep_m.ToString("0.###", CultureInfo.CurrentCulture));
            // Decimals use the invariant culture, matching ParseUserOptionInt on the way back.
            TrySetTextBoxByName_UserOptions("DecimalsTextBox", settings.DisplayDecimals.ToString(CultureInfo.InvariantCulture));
            TrySetPrivateField_UserOptions("_displayOptionsCollapsed", settings.DisplayPanelCollapsed);

            TryInvokeNoArg_UserOptions("ApplyDisplayOptionsCollapsedState");
            TryInvokeNoArg_UserOptions("RedrawBeamSketch");
            // Type.EmptyTypes restricts the lookup to a parameterless overload, so the
            // Redraw(bool) overload is never picked; without a parameterless one nothing is
            // called.
            TryInvokeNoArg_UserOptions("Redraw");
        }

        private void TrySetCheckBoxByName_UserOptions(string fieldName, bool value)
        {
            try
            {
                // GetType() returns the runtime type, and GetField on it does not return private
                // fields declared on base types. A missing field or a value that is not a CheckBox
                // leaves nothing changed.
                FieldInfo field = GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                CheckBox cb = field != null ? field.GetValue(this) as CheckBox : null;
                if (cb != null) cb.IsChecked = value;
            }
            catch { }
        }

        private void TrySetTextBoxByName_UserOptions(string fieldName, string value)
        {
            try
            {
                FieldInfo field = GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The as cast turns a field of another type into null, so only a real TextBox is
                // written.
                TextBox tb = field != null ? field.GetValue(this) as TextBox : null;
                if (tb != null) tb.Text = value;
            }
            catch { }
        }

        private void TrySetPrivateField_UserOptions(string fieldName, object value)
        {
            try
            {
                FieldInfo field = GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A value whose type does not match the field makes SetValue throw; the catch
                // swallows it and the field keeps its value.
                if (field != null) field.SetValue(this, value);
            }
            catch { }
        }

        private void TryInvokeNoArg_UserOptions(string methodName)
        {
            try
            {
                MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // Exceptions thrown by the invoked method arrive wrapped in
                // TargetInvocationException and are swallowed by the catch below.
                if (method != null) method.Invoke(this, null);
            }
            catch { }
        }
    }
}
