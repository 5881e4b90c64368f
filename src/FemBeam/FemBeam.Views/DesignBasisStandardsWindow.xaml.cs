/*
 * Hosts a dialog for editing a design basis: partial factors for loads, psi combination factors
 * for imposed load and snow, steel material factors, and the code, annex and combination choices.
 * Values travel one way from a DesignBasisSettings into the text boxes and combos through
 * LoadToUi, and back through ReadFromUi, which parses and clamps each field. LoadToUi keeps a
 * private clone in _workingBasis so that ReadFromUi can carry over properties the window does not
 * show. Two flags silence the selection handlers while the window fills its own controls. Ok and
 * SaveCustom publish the result through the public Selected properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FemBeam.CoreModel;
using FemBeam.Preferences;

namespace FemBeam.Views
{
    public partial class DesignBasisStandardsWindow : Window
    {
        /// <summary>
        /// Presets read from DesignBasisPresetStore; this list is rebuilt after each custom save.
        /// </summary>
        private List<DesignBasisPresetItem> _presets;
        private List<LcmwPresetOption> _loadCasePresetOptions;
        /// <summary>
        /// True while LoadToUi is filling controls. This stops the annex, preset and load-case
        /// handlers from reacting to changes the window makes itself.
        /// </summary>
        private bool _loadingPreset;
        /// <summary>
        /// True while SelectBestLoadCasePresetForCurrentPsiValues picks an entry, so the psi boxes
        /// keep their values.
        /// </summary>
        private bool _loadingLoadCasePreset;
        /// <summary>
        /// Clone of the basis last loaded into the window. ReadFromUi copies it, so any property
        /// without a control keeps its loaded value.
        /// </summary>
        private DesignBasisSettings _workingBasis;

        public DesignBasisSettings SelectedDesignBasis { get; private set; }
        public string SelectedPresetId { get; private set; }
        public bool ApplyToCurrentProjectRequested { get; private set; }

        /// <summary>
        /// Set only in Ok_Click, where it mirrors ApplyToCurrentProjectRequested.
        /// </summary>
        public bool RegenerateCombinationsRequested { get; private set; }

        public DesignBasisStandardsWindow(DesignBasisSettings currentBasis)
        {
            InitializeComponent();

            // Works on a clone, so edits in the dialog never touch the caller's object.
            SelectedDesignBasis = currentBasis != null
                ? currentBasis.Clone()
                : DesignBasisSettings.CreateNorwayDefaults();
            SelectedDesignBasis.Normalize();

            // The load-case options must exist before any LoadToUi call. Otherwise
            // SelectBestLoadCasePresetForCurrentPsiValues finds an empty list and returns without
            // selecting anything.
            LoadLoadCasePresetOptions();
            LoadPresets();
            // Runs last, so the passed-in basis is what the fields finally show, whatever the
            // preset selection in LoadPresets loaded.
            LoadToUi(SelectedDesignBasis);
        }

        private void LoadPresets()
        {
            _presets = DesignBasisPresetStore.LoadPresets();
            PresetCombo.ItemsSource = _presets;

            // Falls back to the first preset when the id is blank or not in the list. An empty
            // list leaves the combo with no selection.
            var selectedId = SelectedDesignBasis != null ? SelectedDesignBasis.PresetId : null;
            if (string.IsNullOrWhiteSpace(selectedId)) selectedId = "NO_EC1_610AB";

            var item = _presets.FirstOrDefault(x => string.Equals(x.Id, selectedId, StringComparison.OrdinalIgnoreCase));
            PresetCombo.SelectedItem = item ?? _presets.FirstOrDefault();
        }

        private void LoadLoadCasePresetOptions()
        {
            // Null options are dropped here, so later lookups over this list need not guard
            // against them.
            _loadCasePresetOptions = LoadCasePresets.GetLcmwPresetOptions().Where(x => x != null).ToList();
            LoadCasePresetCombo.ItemsSource = _loadCasePresetOptions;
        }

        private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections made while LoadToUi is filling controls.
            if (_loadingPreset) return;

            var item = PresetCombo.SelectedItem as DesignBasisPresetItem;
            // A preset without settings leaves the current fields unchanged.
            if (item == null || item.Settings == null) return;

            LoadToUi(item.Settings);
        }

        private void LoadToUi(DesignBasisSettings basis)
        {
            if (basis == null) basis = DesignBasisSettings.CreateNorwayDefaults();
            // Normalize runs on the caller's object in place, and then on the clone the window
            // keeps.
            basis.Normalize();
            _workingBasis = basis.Clone();
            _workingBasis.Normalize();

            // Setting the combos below can raise their SelectionChanged handlers. Without this
            // flag, NationalAnnexCombo_SelectionChanged would reload defaults and overwrite the
            // values being loaded.
            _loadingPreset = true;
            try
            {
                // A null stored name is replaced by the store's name for the preset id.
                PresetNameTextBox.Text = _workingBasis.PresetName ?? DesignBasisPresetStore.GetPresetName(_workingBasis.PresetId);

                SelectComboByTag(DesignCodeFamilyCombo, _workingBasis.DesignCodeFamily ?? "Eurocode");
                SelectComboByTag(EurocodeGenerationCombo, _workingBasis.EurocodeGeneration ?? "FirstGeneration");
                SelectComboByTag(NationalAnnexCombo, _workingBasis.NationalAnnex ?? "Norway");
                SelectComboByTag(UlsCombinationMethodCombo, _workingBasis.UlsCombinationMethod ?? "Equation610a610b");
                SelectComboByTag(SlsSituationCombo, _workingBasis.SlsSituation ?? "Characteristic");

                // The format prints up to three decimals in the current culture, for example 1.35
                // or "1,35". ParseDouble accepts either separator when it reads the text back.
                GammaGUnfavTextBox.Text = _workingBasis.GammaGUnfavorable.ToString("0.###", CultureInfo.CurrentCulture);
                GammaGFavTextBox.Text = _workingBasis.GammaGFavorable.ToString("0.###", CultureInfo.CurrentCulture);
                GammaQUnfavTextBox.Text = _workingBasis.GammaQUnfavorable.ToString("0.###", CultureInfo.CurrentCulture);
                GammaQFavTextBox.Text = _workingBasis.GammaQFav.ToString("0.###", CultureInfo.CurrentCulture);
                GammaSnowUnfavTextBox.Text = _workingBasis.GammaSnowUnfav.ToString("0.###", CultureInfo.CurrentCulture);
                Xi610aTextBox.Text = _workingBasis.Xi.ToString("0.###", CultureInfo.CurrentCulture);

                SteelGammaM0TextBox.Text = _workingBasis.SteelGammaM0.ToString("0.###", CultureInfo.CurrentCulture);
                SteelGammaM1TextBox.Text = _workingBasis.SteelGammaM1.ToString("0.###", CultureInfo.CurrentCulture);
                SteelGammaM2TextBox.Text = _workingBasis.SteelGammaM2.ToString("0.###", CultureInfo.CurrentCulture);

                DesignBasisManualOverrideCheckBox.IsChecked = _workingBasis.CombinationFactorsAreCustom;
                SteelFactorsManualOverrideCheckBox.IsChecked = _workingBasis.SteelFactorsAreCustom;

                LoadPsiValuesToUi(_workingBasis);
                // Always selects the user-values entry, so loading a basis never overwrites its
                // psi values with a preset.
                SelectBestLoadCasePresetForCurrentPsiValues();
            }
            finally
            {
                _loadingPreset = false;
            }
        }

        private void LoadPsiValuesToUi(DesignBasisSettings basis)
        {
            if (basis == null) basis = DesignBasisSettings.CreateNorwayDefaults();

            Psi0ImposedTextBox.Text = basis.Psi0Imposed.ToString("0.###", CultureInfo.CurrentCulture);
            Psi1ImposedTextBox.Text = basis.Psi1Imposed.ToString("0.###", CultureInfo.CurrentCulture);
            Psi2ImposedTextBox.Text = basis.Psi2Imposed.ToString("0.###", CultureInfo.CurrentCulture);
            // The category labels get fixed text here. ApplyLoadCasePresetToPsiUi replaces them
            // with the category of the chosen preset.
            ImposedPsiCategoryTextBlock.Text = "Current Q/default variable factors";

            Psi0SnowTextBox.Text = basis.Psi0Snow.ToString("0.###", CultureInfo.CurrentCulture);
            Psi1SnowTextBox.Text = basis.Psi1Snow.ToString("0.###", CultureInfo.CurrentCulture);
            Psi2SnowTextBox.Text = basis.Psi2Snow.ToString("0.###", CultureInfo.CurrentCulture);
            SnowPsiCategoryTextBlock.Text = "Snow / roof snow category";
        }

        private void SelectBestLoadCasePresetForCurrentPsiValues()
        {
            if (_loadCasePresetOptions == null || _loadCasePresetOptions.Count == 0) return;

            _loadingLoadCasePreset = true;
            try
            {
                // Prefer the user-values entry so the current factors are not mistaken for a fixed preset.
                var chosen = _loadCasePresetOptions.FirstOrDefault(x => x != null && x.IsUserValues);
                // Falls back to the first option when no entry is marked as user values.
                LoadCasePresetCombo.SelectedItem = chosen ?? _loadCasePresetOptions.FirstOrDefault();
            }
            finally
            {
                _loadingLoadCasePreset = false;
            }
        }

        private void LoadCasePresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingPreset || _loadingLoadCasePreset) return;

            var option = LoadCasePresetCombo.SelectedItem as LcmwPresetOption;
            // Choosing the user-values entry keeps whatever is in the psi boxes.
            if (option == null || option.IsUserValues) return;

            ApplyLoadCasePresetToPsiUi(option);
        }

        /// <summary>
        /// Changes only the psi text boxes and their labels, not _workingBasis. The values reach
        /// the basis when ReadFromUi parses the boxes.
        /// </summary>
        private void ApplyLoadCasePresetToPsiUi(LcmwPresetOption option)
        {
            if (option == null) return;

            // Use two temporary sample cases to ask the same resolver used by the rest of the program.
            var temporaryImposed = new LoadCase { Key = "Q1", Type = LoadType.Imposed, IsPrimary = true };
            var temporarySnow = new LoadCase { Key = "S1", Type = LoadType.Snow, IsPrimary = true };

            LoadCasePresets.ApplyLcmwPreset(temporaryImposed, option);
            LoadCasePresets.ApplyLcmwPreset(temporarySnow, option);

            // Each sample case now holds the psi factors the preset gives its load type, and these
            // are copied into the matching boxes.
            Psi0ImposedTextBox.Text = temporaryImposed.Psi0.ToString("0.###", CultureInfo.CurrentCulture);
            Psi1ImposedTextBox.Text = temporaryImposed.Psi1.ToString("0.###", CultureInfo.CurrentCulture);
            Psi2ImposedTextBox.Text = temporaryImposed.Psi2.ToString("0.###", CultureInfo.CurrentCulture);
            ImposedPsiCategoryTextBlock.Text = string.IsNullOrWhiteSpace(temporaryImposed.PsiCategory) ? "Imposed/default Q" : temporaryImposed.PsiCategory;

            Psi0SnowTextBox.Text = temporarySnow.Psi0.ToString("0.###", CultureInfo.CurrentCulture);
            Psi1SnowTextBox.Text = temporarySnow.Psi1.ToString("0.###", CultureInfo.CurrentCulture);
            Psi2SnowTextBox.Text = temporarySnow.Psi2.ToString("0.###", CultureInfo.CurrentCulture);
            SnowPsiCategoryTextBlock.Text = string.IsNullOrWhiteSpace(temporarySnow.PsiCategory) ? "Snow" : temporarySnow.PsiCategory;
        }

        private DesignBasisSettings ReadFromUi()
        {
            var preset = PresetCombo.SelectedItem as DesignBasisPresetItem;
            // Starts from the loaded clone rather than from defaults, so settings without a
            // control survive the round trip.
            var basis = _workingBasis != null ? _workingBasis.Clone() : DesignBasisSettings.CreateNorwayDefaults();
            // With no preset selected, the basis gets the built-in preset id and, unless a name
            // was typed, the name "Custom design basis".
            basis.PresetId = preset != null ? preset.Id : "NO_EC1_610AB";
            basis.PresetName = string.IsNullOrWhiteSpace(PresetNameTextBox.Text)
                ? (preset != null ? preset.Name : "Custom design basis")
                : PresetNameTextBox.Text.Trim();

            basis.DesignCodeFamily = GetSelectedTag(DesignCodeFamilyCombo, "Eurocode");
            basis.EurocodeGeneration = GetSelectedTag(EurocodeGenerationCombo, "FirstGeneration");
            basis.NationalAnnex = GetSelectedTag(NationalAnnexCombo, "Norway");
            basis.UlsCombinationMethod = GetSelectedTag(UlsCombinationMethodCombo, "Equation610a610b");
            basis.SlsSituation = GetSelectedTag(SlsSituationCombo, "Characteristic");

            // Each value is clamped to its range. For example, "12" for a gamma factor becomes
            // 10.0, and "1.2" for a psi factor becomes 1.0.
            basis.GammaGUnfavorable = ParseDouble(GammaGUnfavTextBox.Text, 1.35, 0.0, 10.0);
            basis.GammaGFavorable = ParseDouble(GammaGFavTextBox.Text, 1.0, 0.0, 10.0);
            basis.GammaQUnfavorable = ParseDouble(GammaQUnfavTextBox.Text, 1.50, 0.0, 10.0);
            basis.GammaQFav = ParseDouble(GammaQFavTextBox.Text, 0.0, 0.0, 10.0);
            basis.GammaSnowUnfav = ParseDouble(GammaSnowUnfavTextBox.Text, 1.50, 0.0, 10.0);
            // The favourable snow factor has no text box and is always written as zero.
            basis.GammaSnowFav = 0.0;
            basis.Xi = ParseDouble(Xi610aTextBox.Text, 0.89, 0.0, 10.0);

            basis.Psi0Imposed = ParseDouble(Psi0ImposedTextBox.Text, 0.7, 0.0, 1.0);
            basis.Psi1Imposed = ParseDouble(Psi1ImposedTextBox.Text, 0.5, 0.0, 1.0);
            basis.Psi2Imposed = ParseDouble(Psi2ImposedTextBox.Text, 0.3, 0.0, 1.0);
            basis.Psi0Snow = ParseDouble(Psi0SnowTextBox.Text, 0.7, 0.0, 1.0);
            basis.Psi1Snow = ParseDouble(Psi1SnowTextBox.Text, 0.5, 0.0, 1.0);
            basis.Psi2Snow = ParseDouble(Psi2SnowTextBox.Text, 0.2, 0.0, 1.0);

            // The steel standard is written as a fixed string whatever was loaded.
            basis.SteelStandard = "EN 1993-1-1";
            basis.SteelGammaM0 = ParseDouble(SteelGammaM0TextBox.Text, 1.05, 0.0, 10.0);
            basis.SteelGammaM1 = ParseDouble(SteelGammaM1TextBox.Text, 1.05, 0.0, 10.0);
            basis.SteelGammaM2 = ParseDouble(SteelGammaM2TextBox.Text, 1.25, 0.0, 10.0);

            basis.CombinationFactorsAreCustom = DesignBasisManualOverrideCheckBox.IsChecked == true;
            basis.SteelFactorsAreCustom = SteelFactorsManualOverrideCheckBox.IsChecked == true;

            basis.Normalize();
            return basis;
        }

        /// <summary>
        /// Picking an annex replaces every field with that annex's defaults, so unsaved edits to
        /// factors are lost.
        /// </summary>
        private void NationalAnnexCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingPreset) return;

            // Reload the UI from the default basis matching the selected annex.
            var selectedAnnex = GetSelectedTag(NationalAnnexCombo, "Norway");
            // Only the tag "General" selects the general Eurocode defaults; any other tag loads
            // the Norway defaults.
            var newBasis = string.Equals(selectedAnnex, "General", StringComparison.OrdinalIgnoreCase)
                ? DesignBasisSettings.CreateGeneralEurocodeDefaults()
                : DesignBasisSettings.CreateNorwayDefaults();

            // Keeps the code family and generation the user has already chosen instead of taking
            // them from the defaults.
            newBasis.DesignCodeFamily = GetSelectedTag(DesignCodeFamilyCombo, newBasis.DesignCodeFamily);
            newBasis.EurocodeGeneration = GetSelectedTag(EurocodeGenerationCombo, newBasis.EurocodeGeneration);
            LoadToUi(newBasis);
        }

        private void NorwayDefaults_Click(object sender, RoutedEventArgs e)
        {
            LoadToUi(DesignBasisSettings.CreateNorwayDefaults());
        }

        private void SaveCustom_Click(object sender, RoutedEventArgs e)
        {
            // Saving reads the fields just as OK does, but it leaves the dialog open and sets no
            // DialogResult.
            var basis = ReadFromUi();
            var name = string.IsNullOrWhiteSpace(PresetNameTextBox.Text)
                ? "Custom design basis"
                : PresetNameTextBox.Text.Trim();

            DesignBasisPresetStore.SaveCustomPreset(name, basis);
            SelectedDesignBasis = basis;
            // Reloading selects the preset whose id the basis already carried, not the one just
            // saved. The lookup below then moves the selection to the saved entry.
            LoadPresets();
            // Finds the saved entry by its name, ignoring case. When several presets share that
            // name, the first in the list is used. If none matches, the id and name stay as
            // ReadFromUi set them.
            var saved = _presets.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (saved != null)
            {
                // If this selection runs PresetCombo_SelectionChanged, the fields reload from the
                // stored copy of the preset.
                PresetCombo.SelectedItem = saved;
                SelectedPresetId = saved.Id;
                if (SelectedDesignBasis != null)
                {
                    SelectedDesignBasis.PresetId = saved.Id;
                    SelectedDesignBasis.PresetName = saved.Name;
                }
            }

            MessageBox.Show(this, "Custom design-basis preset was saved.", "Design basis", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            SetAllExpanders(false);
        }

        /// <summary>
        /// Each expander is checked for null before it is used.
        /// </summary>
        private void SetAllExpanders(bool isExpanded)
        {
            if (PresetExpander != null) PresetExpander.IsExpanded = isExpanded;
            if (DesignBasisExpander != null) DesignBasisExpander.IsExpanded = isExpanded;
            if (LoadPartialFactorsExpander != null) LoadPartialFactorsExpander.IsExpanded = isExpanded;
            if (VariablePsiFactorsExpander != null) VariablePsiFactorsExpander.IsExpanded = isExpanded;
            if (MaterialFactorsExpander != null) MaterialFactorsExpander.IsExpanded = isExpanded;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            SelectedDesignBasis = ReadFromUi();
            SelectedPresetId = SelectedDesignBasis.PresetId;
            // Combinations are to be regenerated exactly when applying to the current project was
            // requested.
            ApplyToCurrentProjectRequested = ApplyToCurrentProjectCheckBox.IsChecked == true;
            RegenerateCombinationsRequested = ApplyToCurrentProjectRequested;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Matches the item's Tag as text, ignoring case.
        /// </summary>
        private static void SelectComboByTag(ComboBox combo, string tag)
        {
            if (combo == null) return;
            foreach (var obj in combo.Items)
            {
                var item = obj as ComboBoxItem;
                if (item != null && string.Equals(Convert.ToString(item.Tag), tag, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }

            // With no matching tag, the first item is selected, so a combo is never left empty
            // while it has items.
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>
        /// A missing selection, or a blank or null Tag, returns the fallback.
        /// </summary>
        private static string GetSelectedTag(ComboBox combo, string fallback)
        {
            var item = combo != null ? combo.SelectedItem as ComboBoxItem : null;
            var tag = item != null ? Convert.ToString(item.Tag) : null;
            if (!string.IsNullOrWhiteSpace(tag)) return tag;
            return fallback;
        }

        /// <summary>
        /// Commas become dots before the text is parsed with the invariant culture. So "1,35" and
        /// "1.35" both give 1.35, while "1,350.5" fails and gives the fallback.
        /// </summary>
        private static double ParseDouble(string text, double fallback, double min, double max)
        {
            double value;
            if (!double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                value = fallback;
            }

            // The fallback is clamped too. Every fallback passed in this file already lies within
            // its range.
            if (value < min) value = min;
            if (value > max) value = max;
            return value;
        }
    }
}
