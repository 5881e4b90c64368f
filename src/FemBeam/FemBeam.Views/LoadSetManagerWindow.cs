/*
 * Shows the floor load-set library in a grid for editing. Each row wraps one FloorLoadSet, while
 * its psi category is stored in FloorLoadSetPsiLink under the load set's current name. The
 * constructor prepares the library and builds the rows first, and only then subscribes to the view
 * model. After that, changing the selection or the sync flag pushes the selected row's category to
 * the load cases. Rows report name and category edits back to the window. The Add, Add Category
 * Sets and Delete handlers keep the library, the psi link and the row collection in step.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using FemBeam.FloorLoads;

namespace FemBeam.Views
{
    public partial class FloorLoadSetManagerWindow : Window
    {
        /// <summary>
        /// Single view model, shared by every handler and used as the DataContext.
        /// </summary>
        private readonly VM _vm;

        public FloorLoadSetManagerWindow()
        {
            InitializeComponent();
            FloorLoadSetLibrary.EnsureDefaults();

            _vm = new VM();
            // Rows are built before Vm_PropertyChanged is attached, so selecting the first row
            // here does not push a category to the load cases during construction.
            RebuildRowsFromLibrary();

            _vm.PropertyChanged += Vm_PropertyChanged;
            DataContext = _vm;
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or blank property name means every property may have changed, so the apply
            // step runs without checking which one.
            string prop = e?.PropertyName;
            if (string.IsNullOrWhiteSpace(prop))
            {
                TryApplySelectedRowCategoryToLoadCases();
                return;
            }

            // Only selection and sync-flag changes matter here; other notifications, such as row
            // collection changes, are ignored.
            if (string.Equals(prop, nameof(VM.SelectedRow), StringComparison.Ordinal)
                || string.Equals(prop, nameof(VM.SyncSelectedCategoryToLoadCases), StringComparison.Ordinal))
            {
                TryApplySelectedRowCategoryToLoadCases();
            }
        }

        private void RebuildRowsFromLibrary()
        {
            _vm.Rows.Clear();

            // Null library entries get no row.
            foreach (var set in FloorLoadSetLibrary.Items.Where(x => x != null))
            {
                var row = CreateRow(set);
                _vm.Rows.Add(row);
            }

            // The first row is selected only when nothing is selected yet.
            if (_vm.Rows.Count > 0 && _vm.SelectedRow == null)
                _vm.SelectedRow = _vm.Rows[0];
        }

        private LoadSetRowVm CreateRow(FloorLoadSet set)
        {
            var row = new LoadSetRowVm(set);
            // Every row is subscribed here, so category edits made in the grid reach the window.
            row.PsiCategoryChanged += Row_PsiCategoryChanged;
            return row;
        }

        private void Row_PsiCategoryChanged(LoadSetRowVm row)
        {
            if (row == null)
                return;

            // Category edits on rows other than the selected one do not push anything to the load
            // cases.
            if (!ReferenceEquals(_vm.SelectedRow, row))
                return;

            TryApplySelectedRowCategoryToLoadCases();
        }

        /// <summary>
        /// Does nothing unless the sync flag is on and a row is selected; the psi link then looks
        /// up the category from the row's name.
        /// </summary>
        private void TryApplySelectedRowCategoryToLoadCases()
        {
            if (_vm == null)
                return;

            if (!_vm.SyncSelectedCategoryToLoadCases)
                return;

            if (_vm.SelectedRow == null)
                return;

            FloorLoadSetPsiLink.TryApplyLoadSetCategoryToLoadCases(this, _vm.SelectedRow.Name);
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // A null result from the library adds no row.
            var created = FloorLoadSetLibrary.AddNew();
            if (created == null)
                return;

            var row = CreateRow(created);
            _vm.Rows.Add(row);
            _vm.SelectedRow = row;
            LoadSetGrid.ScrollIntoView(row);

            TryApplySelectedRowCategoryToLoadCases();
        }

        private void AddCategorySets_Click(object sender, RoutedEventArgs e)
        {
            // Iterates over a copied list of the standard keys.
            foreach (string category in FloorLoadSetPsiLink.StandardCategoryKeys.ToList())
            {
                if (string.IsNullOrWhiteSpace(category))
                    continue;

                // A row matches key K when its name equals K, or its normalized psi category
                // equals K, both ignoring case, so an existing set is reused rather than
                // duplicated.
                LoadSetRowVm existingRow = _vm.Rows.FirstOrDefault(r =>
                    r != null &&
                    (string.Equals(r.Name ?? string.Empty, category, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(FloorLoadSetPsiLink.NormalizeCategoryKey(r.PsiCategory) ?? string.Empty, category, StringComparison.OrdinalIgnoreCase)));

                if (existingRow != null)
                {
                    // Goes through the row setter, which normalizes the key and does nothing if
                    // the value is already assigned.
                    existingRow.PsiCategory = category;
                    continue;
                }

                FloorLoadSet created = FloorLoadSetLibrary.AddNew();
                if (created == null)
                    continue;

                // The name is set before linking because the psi link keys categories by load-set
                // name; the new set starts with zero Gp, Qk and Sk.
                created.Name = category;
                created.Gp_kNpm2 = 0.0;
                created.Qk_kNpm2 = 0.0;
                created.Sk_kNpm2 = 0.0;
                FloorLoadSetPsiLink.SetPsiCategoryForLoadSet(created.Name, category);

                LoadSetRowVm row = CreateRow(created);
                _vm.Rows.Add(row);
            }

            if (_vm.Rows.Count > 0 && _vm.SelectedRow == null)
                _vm.SelectedRow = _vm.Rows[0];

            // Redraws all grid items once after the whole batch of category assignments and
            // additions.
            LoadSetGrid.Items.Refresh();
            TryApplySelectedRowCategoryToLoadCases();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var row = _vm.SelectedRow;
            if (row == null || row.Inner == null)
                return;

            var target = row.Inner;

            // When the library refuses the deletion, an information box is shown and nothing is
            // removed.
            if (!FloorLoadSetLibrary.CanDelete(target))
            {
                MessageBox.Show("At least one load set must remain.", "Delete load set",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show("Delete selected load set?", "Delete load set",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The index is read before removal so a neighbour can be selected. Example: with 4
            // rows, deleting index 3 leaves 3 rows and clamps the index to 2; deleting index 1
            // selects the row that followed it.
            int index = _vm.Rows.IndexOf(row);
            // The psi link entry is removed by name while the set still carries that name.
            FloorLoadSetPsiLink.RemoveLoadSet(target.Name);
            FloorLoadSetLibrary.Delete(target);
            _vm.Rows.Remove(row);

            if (_vm.Rows.Count > 0)
            {
                if (index < 0) index = 0;
                if (index >= _vm.Rows.Count) index = _vm.Rows.Count - 1;
                _vm.SelectedRow = _vm.Rows[index];
            }
            else
            {
                _vm.SelectedRow = null;
            }

            TryApplySelectedRowCategoryToLoadCases();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void EditColor_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the grid row it sits in.
            var fe = sender as FrameworkElement;
            if (fe == null)
                return;

            var row = fe.DataContext as LoadSetRowVm;
            if (row == null || row.Inner == null)
                return;

            var win = new ColorPickerWindow(row.ColorHex)
            {
                Owner = this
            };

            // The colour changes only when the picker returns true; cancelling keeps the old
            // value.
            if (win.ShowDialog() == true)
                row.ColorHex = win.SelectedHex;
        }

        /// <summary>
        /// Wraps one FloorLoadSet for grid binding. Name, loads and colour read and write the
        /// wrapped set and return defaults when Inner is null, while PsiCategory and
        /// PsiCategoryDisplay are looked up in the psi link by the current Name.
        /// </summary>
        private sealed class LoadSetRowVm : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public event Action<LoadSetRowVm> PsiCategoryChanged;

            public FloorLoadSet Inner { get; private set; }

            public LoadSetRowVm(FloorLoadSet inner)
            {
                Inner = inner;
            }

            public string Name
            {
                get { return Inner == null ? string.Empty : Inner.Name; }
                set
                {
                    if (Inner == null)
                        return;

                    // Null names count as empty; the ordinal comparison means a change of letter
                    // case alone still counts as a rename.
                    string old = Inner.Name ?? string.Empty;
                    string val = value ?? string.Empty;

                    if (string.Equals(old, val, StringComparison.Ordinal))
                        return;

                    Inner.Name = val;
                    // The link entry is renamed too, so the category stays with this load set
                    // under its new name.
                    FloorLoadSetPsiLink.RenameLoadSet(old, val);

                    OnPropertyChanged(nameof(Name));
                    // PsiCategory and its display text are read by name, so both change with the
                    // rename.
                    OnPropertyChanged(nameof(PsiCategory));
                    OnPropertyChanged(nameof(PsiCategoryDisplay));

                    // Listeners are told the category may have changed because the name lookup
                    // moved.
                    var handler = PsiCategoryChanged;
                    if (handler != null)
                        handler(this);
                }
            }

            public double Gp_kNpm2
            {
                get { return Inner == null ? 0.0 : Inner.Gp_kNpm2; }
                set
                {
                    if (Inner == null)
                        return;

                    // Differences below 1e-12 are ignored, so writing 2.5 over 2.5 raises no
                    // notification.
                    if (Math.Abs(Inner.Gp_kNpm2 - value) < 1e-12)
                        return;

                    Inner.Gp_kNpm2 = value;
                    OnPropertyChanged(nameof(Gp_kNpm2));
                }
            }

            public double Qk_kNpm2
            {
                get { return Inner == null ? 0.0 : Inner.Qk_kNpm2; }
                set
                {
                    if (Inner == null)
                        return;

                    if (Math.Abs(Inner.Qk_kNpm2 - value) < 1e-12)
                        return;

                    Inner.Qk_kNpm2 = value;
                    OnPropertyChanged(nameof(Qk_kNpm2));
                }
            }

            public double Sk_kNpm2
            {
                get { return Inner == null ? 0.0 : Inner.Sk_kNpm2; }
                set
                {
                    if (Inner == null)
                        return;

                    if (Math.Abs(Inner.Sk_kNpm2 - value) < 1e-12)
                        return;

                    Inner.Sk_kNpm2 = value;
                    OnPropertyChanged(nameof(Sk_kNpm2));
                }
            }

            public string ColorHex
            {
                get { return Inner == null ? string.Empty : Inner.ColorHex; }
                set
                {
                    if (Inner == null)
                        return;

                    // Null and empty colours count as equal.
                    if (string.Equals(Inner.ColorHex ?? string.Empty, value ?? string.Empty, StringComparison.Ordinal))
                        return;

                    Inner.ColorHex = value;
                    OnPropertyChanged(nameof(ColorHex));
                }
            }

            public string PsiCategory
            {
                // Returns empty when the psi link has no category for this name.
                get { return FloorLoadSetPsiLink.GetPsiCategoryForLoadSet(Name) ?? string.Empty; }
                set
                {
                    string normalized = FloorLoadSetPsiLink.NormalizeCategoryKey(value);
                    // The normalized value is compared ignoring case, so changing only the letter
                    // case of a category stores nothing and raises no event.
                    if (string.Equals(FloorLoadSetPsiLink.GetPsiCategoryForLoadSet(Name) ?? string.Empty,
                                      normalized ?? string.Empty,
                                      StringComparison.OrdinalIgnoreCase))
                        return;

                    FloorLoadSetPsiLink.SetPsiCategoryForLoadSet(Name, normalized);
                    OnPropertyChanged(nameof(PsiCategory));
                    OnPropertyChanged(nameof(PsiCategoryDisplay));

                    var handler = PsiCategoryChanged;
                    if (handler != null)
                        handler(this);
                }
            }

            /// <summary>
            /// Has no backing field; it is refreshed only by the notifications raised in the Name
            /// and PsiCategory setters.
            /// </summary>
            public string PsiCategoryDisplay => FloorLoadSetPsiLink.GetCategoryDisplayForLoadSet(Name);

            private void OnPropertyChanged([CallerMemberName] string n = null)
            {
                var eh = PropertyChanged;
                if (eh != null)
                    eh(this, new System.ComponentModel.PropertyChangedEventArgs(n));
            }
        }

        /// <summary>
        /// Holds the rows, the category choices for the grid, the selected row and the sync flag;
        /// the flag is mirrored into FloorLoadSetPsiLink.
        /// </summary>
        private sealed class VM : System.ComponentModel.INotifyPropertyChanged
        {
            private LoadSetRowVm _selectedRow;
            private bool _syncSelectedCategoryToLoadCases;

            public ObservableCollection<LoadSetRowVm> Rows { get; private set; }
            public ObservableCollection<FloorLoadSetPsiCategoryOption> CategoryOptions { get; private set; }

            public LoadSetRowVm SelectedRow
            {
                get { return _selectedRow; }
                set
                {
                    // Compares by reference, so re-selecting the same row raises nothing.
                    if (ReferenceEquals(_selectedRow, value))
                        return;

                    _selectedRow = value;
                    OnPropertyChanged(nameof(SelectedRow));
                }
            }

            public bool SyncSelectedCategoryToLoadCases
            {
                get { return _syncSelectedCategoryToLoadCases; }
                set
                {
                    if (_syncSelectedCategoryToLoadCases == value)
                        return;

                    _syncSelectedCategoryToLoadCases = value;
                    // Writes through to the FloorLoadSetPsiLink setting, so the psi link always
                    // sees the flag shown here.
                    FloorLoadSetPsiLink.SyncSelectedLoadSetCategoryToLoadCases = value;
                    OnPropertyChanged(nameof(SyncSelectedCategoryToLoadCases));
                }
            }

            public VM()
            {
                Rows = new ObservableCollection<LoadSetRowVm>();
                CategoryOptions = new ObservableCollection<FloorLoadSetPsiCategoryOption>(
                    FloorLoadSetPsiLink.CategoryOptions.Where(x => x != null));
                // The field starts false, so this only runs the setter body when the psi link's
                // flag is true; at this point nothing is subscribed yet.
                SyncSelectedCategoryToLoadCases = FloorLoadSetPsiLink.SyncSelectedLoadSetCategoryToLoadCases;
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged([CallerMemberName] string n = null)
            {
                var eh = PropertyChanged;
                if (eh != null)
                    eh(this, new System.ComponentModel.PropertyChangedEventArgs(n));
            }
        }
    }
}
