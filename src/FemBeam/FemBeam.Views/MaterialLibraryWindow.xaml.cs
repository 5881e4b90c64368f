/*
 * Edits the project's material library in a dialog and hands back the result only when OK
 * succeeds. The constructor keeps clones of the non-null materials, and Load fills the grid and
 * the γ boxes. Add, Copy and Remove change the ObservableCollection the grid shows. OK calls
 * ReadLibrary, which commits the pending row edit, parses the γ values, trims the names and
 * validates with MaterialLibraryRules. Only after that does OK fill the Result* properties and set
 * DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FemBeam.CoreModel;

namespace FemBeam.Views
{
    /// <summary>
    /// The project's material library (a MainWindow.MaterialLibraryDto): the materials, the one the project
    /// uses and the partial factors γM0, γM1, γM2.
    /// </summary>
    public partial class MaterialLibraryWindow : Window
    {
        private ObservableCollection<SteelMaterial> _materials;

        public MaterialLibraryWindow(
            IEnumerable<SteelMaterial> materials,
            SteelMaterial selected,
            double gammaM0,
            double gammaM1,
            double gammaM2)
        {
            InitializeComponent();
            // Offers every BeamMaterialKind value in the Kind column.
            KindColumn.ItemsSource = Enum.GetValues(typeof(BeamMaterialKind));
            Load(new MainWindow.MaterialLibraryDto
            {
                Materials = (materials ?? Enumerable.Empty<SteelMaterial>()).Where(m => m != null).Select(m => m.Clone()).ToList(),
                SelectedMaterialName = selected != null ? selected.Name : null,
                GammaM0 = gammaM0,
                GammaM1 = gammaM1,
                GammaM2 = gammaM2
            });
        }

        /// <summary>
        /// The Result* properties are set only by a successful OK. Otherwise they keep their
        /// defaults.
        /// </summary>
        public ObservableCollection<SteelMaterial> ResultMaterials { get; private set; }

        public string ResultSelectedName { get; private set; }

        public double ResultGammaM0 { get; private set; }

        public double ResultGammaM1 { get; private set; }

        public double ResultGammaM2 { get; private set; }

        private void Load(MainWindow.MaterialLibraryDto library)
        {
            _materials = new ObservableCollection<SteelMaterial>((library.Materials ?? new List<SteelMaterial>()).Where(m => m != null));
            MaterialsGrid.ItemsSource = _materials;
            // Matches the name exactly, case-sensitive. With no match it selects the first
            // material, and with an empty list it selects nothing.
            MaterialsGrid.SelectedItem = _materials.FirstOrDefault(m => m.Name == library.SelectedMaterialName) ?? _materials.FirstOrDefault();
            // Written with invariant culture and at most three decimals, so 1.0 shows as "1" and
            // 1.1 as "1.1".
            GammaM0Box.Text = library.GammaM0.ToString("0.###", CultureInfo.InvariantCulture);
            GammaM1Box.Text = library.GammaM1.ToString("0.###", CultureInfo.InvariantCulture);
            GammaM2Box.Text = library.GammaM2.ToString("0.###", CultureInfo.InvariantCulture);
            UpdateInfo();
        }

        /// <summary>The edited library, or null (after telling the user why) when it cannot be used.</summary>
        private MainWindow.MaterialLibraryDto ReadLibrary()
        {
            // Commits the row still being edited, so typed values reach the materials before they
            // are read and validated.
            MaterialsGrid.CommitEdit(DataGridEditingUnit.Row, true);

            double g0, g1, g2;
            if (!TryParseNumber(GammaM0Box.Text, out g0) || !TryParseNumber(GammaM1Box.Text, out g1) || !TryParseNumber(GammaM2Box.Text, out g2))
            {
                MessageBox.Show(this, "γM0, γM1 and γM2 must be numbers.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            // Names are trimmed in place before validation, so Validate and the returned library
            // both see the trimmed names.
            foreach (SteelMaterial m in _materials)
                m.Name = (m.Name ?? string.Empty).Trim();

            string error = MaterialLibraryRules.Validate(_materials, g0, g1, g2);
            if (error != null)
            {
                MessageBox.Show(this, error, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            SteelMaterial selected = MaterialsGrid.SelectedItem as SteelMaterial;
            return new MainWindow.MaterialLibraryDto
            {
                Materials = _materials.ToList(),
                SelectedMaterialName = selected != null ? selected.Name : _materials[0].Name,
                GammaM0 = g0,
                GammaM1 = g1,
                GammaM2 = g2
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.MaterialLibraryDto library = ReadLibrary();
            if (library == null)
                return;

            ResultMaterials = new ObservableCollection<SteelMaterial>(library.Materials);
            ResultSelectedName = library.SelectedMaterialName;
            ResultGammaM0 = library.GammaM0;
            ResultGammaM1 = library.GammaM1;
            ResultGammaM2 = library.GammaM2;
            DialogResult = true;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // UniqueName gives "New material", or "New material 2" and so on if that name is
            // taken.
            SteelMaterial material = new SteelMaterial { Name = UniqueName("New material") };
            _materials.Add(material);
            MaterialsGrid.SelectedItem = material;
            MaterialsGrid.ScrollIntoView(material);
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            SteelMaterial selected = MaterialsGrid.SelectedItem as SteelMaterial;
            if (selected == null)
                return;

            // The pending edit is committed first, so the copy includes values still being typed.
            MaterialsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            SteelMaterial copy = selected.Clone();
            copy.Name = UniqueName((selected.Name ?? string.Empty).Trim() + " (copy)");
            // The copy is placed directly below its original.
            _materials.Insert(_materials.IndexOf(selected) + 1, copy);
            MaterialsGrid.SelectedItem = copy;
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            SteelMaterial selected = MaterialsGrid.SelectedItem as SteelMaterial;
            if (selected == null)
                return;

            // The same index is selected after removal, or the new last row when the last row was
            // removed.
            int index = _materials.IndexOf(selected);
            _materials.Remove(selected);
            if (_materials.Count > 0)
                MaterialsGrid.SelectedItem = _materials[Math.Min(index, _materials.Count - 1)];
        }

        private void MaterialsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateInfo();
        }

        private void MaterialsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // The edit reaches the material after this event.
            Dispatcher.BeginInvoke(new Action(UpdateInfo), DispatcherPriority.Background);
        }

        private void UpdateInfo()
        {
            SteelMaterial m = MaterialsGrid.SelectedItem as SteelMaterial;
            if (m == null)
            {
                InfoText.Text = string.Empty;
                return;
            }

            // Non-steel kinds get a short note instead of steel strengths.
            if (m.Kind != BeamMaterialKind.Steel)
            {
                InfoText.Text = m.Name + ": " + m.Kind + " – the steel design values (fy, fu) do not apply.";
                return;
            }

            // Written as !(fy > 0) so that a NaN strength is also treated as no grade.
            if (!(m.GetFyk_MPa(0.0) > 0.0))
            {
                InfoText.Text = m.Name + ": no steel grade (S235 … S460) in the strength class or the name.";
                return;
            }

            // Thicknesses 0 and 80 mm stand for the two ranges, t ≤ 40 mm and 40 < t ≤ 80 mm,
            // printed in the message.
            InfoText.Text = string.Format(
                CultureInfo.InvariantCulture,
                "{0}: fy = {1:0} MPa, fu = {2:0} MPa for t ≤ 40 mm; fy = {3:0} MPa, fu = {4:0} MPa for 40 < t ≤ 80 mm (EN 1993-1-1 Table 3.1).",
                m.Name,
                m.GetFyk_MPa(0.0),
                m.GetFuk_MPa(0.0),
                m.GetFyk_MPa(80.0),
                m.GetFuk_MPa(80.0));
        }

        private string UniqueName(string stem)
        {
            string name = stem;
            // Names are compared trimmed and case-insensitively. Example: with "New material" and
            // "new material 2" taken, the result is "New material 3".
            for (int i = 2; _materials.Any(m => string.Equals((m.Name ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase)); i++)
                name = stem + " " + i.ToString(CultureInfo.InvariantCulture);
            return name;
        }

        private static bool TryParseNumber(string text, out double value)
        {
            // A comma becomes a dot and parsing uses invariant culture, so "1,05" and "1.05" both
            // give 1.05.
            return double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
