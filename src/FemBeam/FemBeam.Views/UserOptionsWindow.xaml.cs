/*
 * A WPF options dialog that edits a clone of the user settings, or factory defaults when none are
 * given. The constructor cleans the section and material name lists, fills the preset combo from
 * the preset store, and then copies the settings into the controls through LoadToUi. The OK and
 * save-as-defaults buttons both write the controls back through StoreFromUi, which parses text
 * with clamping, resolves the design-basis preset, copies its factors into flat settings fields
 * and normalizes. Callers read Settings and SaveCurrentAsDefaultsRequested once DialogResult is
 * true. Restore defaults replaces Settings with a new object and only refreshes the controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FemBeam.Preferences;

namespace FemBeam.Views
{
    public partial class UserOptionsWindow : Window
    {
        private readonly IList<string> _sectionNames;
        private readonly IList<string> _materialNames;

        public UserOptionsWindow(UserOptionsSettings settings, IEnumerable<string> sectionNames, IEnumerable<string> materialNames)
        {
            InitializeComponent();
            Settings = settings != null ? settings.Clone() : UserOptionsSettings.CreateFactoryDefaults();

            // A null list becomes empty, blank names are dropped, names that differ only in case
            // are merged into one, and the result is sorted. For example, "ipe300", "IPE300" and "
            // " leave a single entry.
            _sectionNames = (sectionNames ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s)
                .ToList();

            _materialNames = (materialNames ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s)
                .ToList();

            StartupSectionCombo.ItemsSource = _sectionNames;
            DefaultMaterialCombo.ItemsSource = _materialNames;
            // The preset list is filled before LoadToUi runs, so SelectPresetComboById has items
            // to match against.
            DefaultDesignBasisPresetCombo.ItemsSource = FemBeam.Preferences.DesignBasisPresetStore.LoadPresets();

            LoadToUi(Settings);
        }

        public UserOptionsSettings Settings { get; private set; }

        /// <summary>
        /// This is true only when the dialog was closed with the save-current-as-defaults button.
        /// OK clears it.
        /// </summary>
        public bool SaveCurrentAsDefaultsRequested { get; private set; }

        private void LoadToUi(UserOptionsSettings s)
        {
            if (s == null)
                s = UserOptionsSettings.CreateFactoryDefaults();

            // The combo text is set directly, so a stored name that is not in the list still
            // shows. Null values fall back to fixed names.
            StartupSectionCombo.Text = s.StartupProfileName ?? "IPE300";
            DefaultMaterialCombo.Text = s.DefaultMaterialName ?? "S355";
            DefaultSpanCountTextBox.Text = s.DefaultSpanCount.ToString(CultureInfo.InvariantCulture);
            SelectComboByTag(DefaultLastSupportCombo, s.DefaultLastSupportType ?? "Pinned");

            AutoUpdateCheckBox.IsChecked = s.AutoUpdate;
            IncludeSelfWeightCheckBox.IsChecked = s.IncludeSelfWeight;
            SelectComboByTag(SolverCombo, s.BeamSolver ?? "Timoshenko");
            // Doubles are shown in the current culture with up to three decimals and no trailing
            // zeros, so 0.5 shows as "0,5" in a comma culture. ParseDouble reads this back because
            // it maps commas to dots.
            MaxElementLengthTextBox.Text = s.MaxElementLength_m.ToString("0.###", CultureInfo.CurrentCulture);
            ShowEnvelopeCheckBox.IsChecked = s.ShowEnvelope;

            IncludeDefaultGCheckBox.IsChecked = s.IncludeDefaultPermanentUdl;
            DefaultGTextBox.Text = s.DefaultPermanentUdl_kNpm.ToString("0.###", CultureInfo.CurrentCulture);
            IncludeDefaultQCheckBox.IsChecked = s.IncludeDefaultVariableUdl;
            DefaultQTextBox.Text = s.DefaultVariableUdl_kNpm.ToString("0.###", CultureInfo.CurrentCulture);
            SelectComboByTag(AutoCombinationCombo, s.AutoCombinationMode ?? "Chess");

            ReportNewPageCheckBox.IsChecked = s.ReportNewPagePerChapter;
            SelectComboByTag(ReportSummaryVisualCombo, s.ReportSummaryVisualPreference ?? "Auto");

            LoadDesignBasisToUi(s);

            DisplaySectionLinesCheckBox.IsChecked = s.DisplaySectionLines;
            DisplayGridLabelsCheckBox.IsChecked = s.DisplayGridLabels;
            DisplayBeamSectionLabelsCheckBox.IsChecked = s.DisplayBeamSectionLabels;
            DisplaySectionLabelUnitsCheckBox.IsChecked = s.DisplaySectionLabelUnits;
            DisplayFixedDecimalsCheckBox.IsChecked = s.DisplayFixedDecimals;
            DisplayGridStepTextBox.Text = s.DisplayGridStep_m.ToString("0.###", CultureInfo.CurrentCulture);
            DisplayDecimalsTextBox.Text = s.DisplayDecimals.ToString(CultureInfo.InvariantCulture);
            DisplayPanelCollapsedCheckBox.IsChecked = s.DisplayPanelCollapsed;
        }

        /// <summary>
        /// The passed object is changed in place. Each text field is parsed with its own fallback
        /// and range, and Normalize runs only after every field, including the design basis, has
        /// been written.
        /// </summary>
        private void StoreFromUi(UserOptionsSettings s)
        {
            s.StartupProfileName = (StartupSectionCombo.Text ?? string.Empty).Trim();
            // The series is derived again from the typed name, and the stored profile number is
            // cleared.
            s.StartupSeries = GuessSeries(s.StartupProfileName);
            s.StartupProfilnr = null;

            s.DefaultMaterialName = (DefaultMaterialCombo.Text ?? string.Empty).Trim();
            // The fallback is 2 and the range is 1 to 10, so "15" becomes 10 and "abc" becomes 2.
            s.DefaultSpanCount = ParseInt(DefaultSpanCountTextBox.Text, 2, 1, 10);
            s.DefaultLastSupportType = GetSelectedTag(DefaultLastSupportCombo, "Pinned");

            s.AutoUpdate = AutoUpdateCheckBox.IsChecked == true;
            s.IncludeSelfWeight = IncludeSelfWeightCheckBox.IsChecked == true;
            s.BeamSolver = GetSelectedTag(SolverCombo, "Timoshenko");
            // The minimum is 0.01, so "0" is stored as 0.01, and "0,25" is stored as 0.25.
            s.MaxElementLength_m = ParseDouble(MaxElementLengthTextBox.Text, 0.5, 0.01, 100.0);
            s.ShowEnvelope = ShowEnvelopeCheckBox.IsChecked == true;

            s.IncludeDefaultPermanentUdl = IncludeDefaultGCheckBox.IsChecked == true;
            // The range is symmetric, so negative permanent and variable loads are accepted as
            // typed.
            s.DefaultPermanentUdl_kNpm = ParseDouble(DefaultGTextBox.Text, 20.0, -100000.0, 100000.0);
            s.IncludeDefaultVariableUdl = IncludeDefaultQCheckBox.IsChecked == true;
            s.DefaultVariableUdl_kNpm = ParseDouble(DefaultQTextBox.Text, 10.0, -100000.0, 100000.0);
            s.AutoCombinationMode = GetSelectedTag(AutoCombinationCombo, "Chess");

            s.ReportNewPagePerChapter = ReportNewPageCheckBox.IsChecked == true;
            s.ReportSummaryVisualPreference = GetSelectedTag(ReportSummaryVisualCombo, "Auto");

            StoreDesignBasisFromUi(s);

            s.DisplaySectionLines = DisplaySectionLinesCheckBox.IsChecked == true;
            s.DisplayGridLabels = DisplayGridLabelsCheckBox.IsChecked == true;
            s.DisplayBeamSectionLabels = DisplayBeamSectionLabelsCheckBox.IsChecked == true;
            s.DisplaySectionLabelUnits = DisplaySectionLabelUnitsCheckBox.IsChecked == true;
            s.DisplayFixedDecimals = DisplayFixedDecimalsCheckBox.IsChecked == true;
            s.DisplayGridStep_m = ParseDouble(DisplayGridStepTextBox.Text, 0.5, 0.01, 100.0);
            s.DisplayDecimals = ParseInt(DisplayDecimalsTextBox.Text, 1, 0, 6);
            s.DisplayPanelCollapsed = DisplayPanelCollapsedCheckBox.IsChecked == true;

            s.Normalize();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentAsDefaultsRequested = false;
            // Settings is updated before DialogResult is set, so the caller sees the stored values
            // as soon as ShowDialog returns.
            StoreFromUi(Settings);
            DialogResult = true;
            Close();
        }

        private void SaveCurrentDefaults_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentAsDefaultsRequested = true;
            StoreFromUi(Settings);
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// A blank preset id falls back to "NO_EC1_610AB". If that id is not in the combo, the
        /// first preset is selected instead.
        /// </summary>
        private void LoadDesignBasisToUi(UserOptionsSettings s)
        {
            if (DefaultDesignBasisPresetCombo == null)
                return;

            string presetId = s != null ? s.DefaultDesignBasisPresetId : null;
            if (string.IsNullOrWhiteSpace(presetId))
                presetId = "NO_EC1_610AB";

            SelectPresetComboById(DefaultDesignBasisPresetCombo, presetId);
        }

        private void StoreDesignBasisFromUi(UserOptionsSettings s)
        {
            if (s == null)
                return;

            // The existing basis is kept when its PresetId matches the selected id, ignoring case.
            // For example, a basis with "no_ec1_610ab" is kept when "NO_EC1_610AB" is selected.
            // Otherwise the store's settings for the selected id are used.
            string presetId = GetSelectedPresetId(DefaultDesignBasisPresetCombo, "NO_EC1_610AB");
            // The basis the design-basis window handed back stays while its preset is the one selected.
            DesignBasisSettings basis = s.DesignBasis != null && string.Equals(s.DesignBasis.PresetId, presetId, StringComparison.OrdinalIgnoreCase)
                ? s.DesignBasis.Clone()
                : FemBeam.Preferences.DesignBasisPresetStore.GetSettingsOrDefault(presetId);
            // The id is overwritten with the combo's spelling, and the name is looked up again,
            // before normalizing.
            basis.PresetId = presetId;
            basis.PresetName = FemBeam.Preferences.DesignBasisPresetStore.GetPresetName(presetId);
            basis.Normalize();

            s.DefaultDesignBasisPresetId = presetId;
            s.DesignBasis = basis;

            // These flat fields are copied from the normalized basis, so after each store they
            // match Settings.DesignBasis.
            s.DesignCodeFamily = basis.DesignCodeFamily;
            s.EurocodeGeneration = basis.EurocodeGeneration;
            s.NationalAnnex = basis.NationalAnnex;
            s.UlsCombinationMethod = basis.UlsCombinationMethod;
            s.DesignBasisManualOverride = basis.CombinationFactorsAreCustom;

            s.GammaGUnfav = basis.GammaGUnfavorable;
            s.GammaGFav = basis.GammaGFavorable;
            s.GammaQUnfav = basis.GammaQUnfavorable;
            s.GammaQFav = basis.GammaQFav;
            s.GammaSnowUnfav = basis.GammaSnowUnfav;
            s.GammaSnowFav = basis.GammaSnowFav;

            s.Xi610a = basis.Xi;
            s.Psi0Imposed = basis.Psi0Imposed;
            s.Psi1Imposed = basis.Psi1Imposed;
            s.Psi2Imposed = basis.Psi2Imposed;
            s.Psi0Snow = basis.Psi0Snow;
            s.Psi1Snow = basis.Psi1Snow;
            s.Psi2Snow = basis.Psi2Snow;

            s.SteelGammaM0 = basis.SteelGammaM0;
            s.SteelGammaM1 = basis.SteelGammaM1;
            s.SteelGammaM2 = basis.SteelGammaM2;
        }

        private void ManageDesignBasisPresets_Click(object sender, RoutedEventArgs e)
        {
            // The controls are stored first, so Settings.DesignBasis matches the currently
            // selected preset before the nested dialog opens.
            StoreFromUi(Settings);

            // The nested dialog receives a clone of the current basis. It falls back to the
            // store's settings for the default preset id only when no basis is present.
            DesignBasisStandardsWindow dlg = new DesignBasisStandardsWindow(Settings != null && Settings.DesignBasis != null
                ? Settings.DesignBasis.Clone()
                : FemBeam.Preferences.DesignBasisPresetStore.GetSettingsOrDefault(Settings != null ? Settings.DefaultDesignBasisPresetId : null));
            dlg.Owner = this;
            bool? ok = dlg.ShowDialog();
            if (ok == true && dlg.SelectedDesignBasis != null)
            {
                // The dialog's selected id comes first, then the returned basis's own PresetId,
                // and finally the default preset id.
                string presetId = string.IsNullOrWhiteSpace(dlg.SelectedPresetId) ? dlg.SelectedDesignBasis.PresetId : dlg.SelectedPresetId;
                if (string.IsNullOrWhiteSpace(presetId))
                    presetId = "NO_EC1_610AB";

                Settings.DefaultDesignBasisPresetId = presetId;
                Settings.DesignBasis = dlg.SelectedDesignBasis.Clone();
                Settings.DesignBasis.PresetId = presetId;
                Settings.DesignBasis.Normalize();

                // The presets are reloaded before reselecting, so the combo shows the store as it
                // is now.
                DefaultDesignBasisPresetCombo.ItemsSource = FemBeam.Preferences.DesignBasisPresetStore.LoadPresets();
                // Only the combo is updated here. The flat fields follow on the next StoreFromUi,
                // which keeps this basis as long as its preset id is still the selected one.
                LoadDesignBasisToUi(Settings);
            }
        }

        /// <summary>
        /// The match is on Id, ignoring case. If nothing matches, the first item is selected. An
        /// empty combo is left unchanged.
        /// </summary>
        private static void SelectPresetComboById(ComboBox combo, string id)
        {
            if (combo == null)
                return;

            foreach (object item in combo.Items)
            {
                DesignBasisPresetItem preset = item as DesignBasisPresetItem;
                if (preset != null && string.Equals(preset.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }

            if (combo.Items.Count > 0)
                combo.SelectedIndex = 0;
        }

        /// <summary>
        /// The fallback is used when nothing is selected, when the item is not a preset, or when
        /// its Id is blank.
        /// </summary>
        private static string GetSelectedPresetId(ComboBox combo, string fallback)
        {
            DesignBasisPresetItem item = combo != null ? combo.SelectedItem as DesignBasisPresetItem : null;
            string id = item != null ? item.Id : null;
            if (!string.IsNullOrWhiteSpace(id))
                return id;

            return fallback;
        }

        private void OpenPreferencesFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder holding the default settings file is created if it is missing, so
                // Explorer has something to open. Any exception shows a message instead of being
                // thrown.
                string folder = Path.GetDirectoryName(UserOptionsSettings.DefaultPath);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    Directory.CreateDirectory(folder);
                    System.Diagnostics.Process.Start("explorer.exe", folder);
                }
            }
            catch
            {
                MessageBox.Show(this, "Could not open the preferences folder.", "Options", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void RestoreDefaults_Click(object sender, RoutedEventArgs e)
        {
            // Settings is replaced with a new object rather than reset in place. The preset list
            // is not reloaded, and nothing is kept unless the dialog is then closed with a save
            // button.
            Settings = UserOptionsSettings.CreateFactoryDefaults();
            LoadToUi(Settings);
        }

        /// <summary>
        /// Each item's Tag is converted to a string and compared ignoring case. Items that are not
        /// ComboBoxItem are skipped. If no tag matches, the first item is selected, and an empty
        /// combo is left as it is.
        /// </summary>
        private static void SelectComboByTag(ComboBox combo, string tag)
        {
            if (combo == null)
                return;

            foreach (object item in combo.Items)
            {
                ComboBoxItem cbi = item as ComboBoxItem;
                if (cbi == null)
                    continue;

                if (string.Equals(Convert.ToString(cbi.Tag), tag, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = cbi;
                    return;
                }
            }

            if (combo.Items.Count > 0)
                combo.SelectedIndex = 0;
        }

        /// <summary>
        /// A missing selection, a null Tag or a blank Tag all return the fallback.
        /// </summary>
        private static string GetSelectedTag(ComboBox combo, string fallback)
        {
            ComboBoxItem cbi = combo != null ? combo.SelectedItem as ComboBoxItem : null;
            string tag = cbi != null ? Convert.ToString(cbi.Tag) : null;
            return string.IsNullOrWhiteSpace(tag) ? fallback : tag;
        }

        /// <summary>
        /// The text is parsed with the invariant culture, and a leading sign is allowed. A failed
        /// parse uses the fallback, which is then clamped as well, so the result is always within
        /// min and max.
        /// </summary>
        private static int ParseInt(string text, int fallback, int min, int max)
        {
            int v;
            if (!int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                v = fallback;

            if (v < min)
                v = min;
            if (v > max)
                v = max;
            return v;
        }

        /// <summary>
        /// Commas are replaced with dots before the invariant parse, so "1,5" gives 1.5. "1,234.5"
        /// becomes "1.234.5", which fails to parse and falls back. The value is then clamped to the
        /// range.
        /// </summary>
        private static double ParseDouble(string text, double fallback, double min, double max)
        {
            double v;
            string norm = (text ?? string.Empty).Trim().Replace(',', '.');
            if (!double.TryParse(norm, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                v = fallback;

            if (v < min)
                v = min;
            if (v > max)
                v = max;
            return v;
        }

        /// <summary>
        /// The series is the profile name's leading non-digit characters, trimmed. "HEA 200" gives
        /// "HEA". A blank name or one that starts with a digit, such as "300", gives "IPE".
        /// </summary>
        private static string GuessSeries(string profileName)
        {
            if (string.IsNullOrWhiteSpace(profileName))
                return "IPE";

            string prefix = new string(profileName.Trim().TakeWhile(ch => !char.IsDigit(ch)).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(prefix) ? "IPE" : prefix;
        }
    }
}
