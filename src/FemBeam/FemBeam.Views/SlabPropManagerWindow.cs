/*
 * Dialog for editing the shared slab property library in a grid. The private view model exposes
 * SlabPropLibrary.Items and tracks the current selection. Adding and deleting go through the
 * library, and the handlers then move the selection. Deletion is blocked whenever the library's
 * CanDelete check fails. Colours are edited in a separate picker dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using FemBeam.FloorLoads;

namespace FemBeam.Views
{
    public partial class SlabPropManagerWindow : Window
    {
        private readonly VM _vm;

        public SlabPropManagerWindow()
        {
            InitializeComponent();
            // Defaults are ensured before the view model is built, because the view model selects
            // the first item only if the list already has entries.
            SlabPropLibrary.EnsureDefaults();

            _vm = new VM();
            DataContext = _vm;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            SlabProp created = SlabPropLibrary.AddNew();
            // Selecting the new entry and scrolling it into view puts it in front of the user for
            // editing.
            _vm.SelectedSlabProp = created;
            SlabPropGrid.ScrollIntoView(created);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            SlabProp selected = _vm.SelectedSlabProp;

            if (selected == null)
                return;

            if (!SlabPropLibrary.CanDelete(selected))
            {
                MessageBox.Show("At least one slab property must remain.",
                                "Delete slab property",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                return;
            }

            MessageBoxResult answer = MessageBox.Show(
                "Delete selected slab property?",
                "Delete slab property",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (answer != MessageBoxResult.Yes)
                return;

            // The index is taken before deletion so the selection can move to the row that takes
            // its place. Deleting index 2 of 5 selects the new index 2, while deleting index 4 of
            // 5 clamps to 3.
            int oldIndex = _vm.SlabProps.IndexOf(selected);
            SlabPropLibrary.Delete(selected);

            if (_vm.SlabProps.Count > 0)
            {
                // IndexOf returned -1, meaning the item was not in the list, so the first row is
                // selected.
                if (oldIndex < 0)
                    oldIndex = 0;

                if (oldIndex >= _vm.SlabProps.Count)
                    oldIndex = _vm.SlabProps.Count - 1;

                _vm.SelectedSlabProp = _vm.SlabProps[oldIndex];
            }
            else
            {
                _vm.SelectedSlabProp = null;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        // Called by the EditColor_Click button inside the grid cell template
        private void EditColor_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as FrameworkElement;
            if (btn == null) return;

            var sp = btn.DataContext as SlabProp;
            if (sp == null) return;

            // The picker starts from the current colour, and ColorHex changes only when the picker
            // returns true, so cancelling leaves it untouched.
            var picker = new ColorPickerWindow(sp.ColorHex) { Owner = this };
            if (picker.ShowDialog() == true)
            {
                sp.ColorHex = picker.SelectedHex;
            }
        }

        // ViewModel for setting SelectedSlabProp
        private sealed class VM : INotifyPropertyChanged
        {
            private SlabProp _selectedSlabProp;

            public ObservableCollection<SlabProp> SlabProps { get; private set; }

            public SlabProp SelectedSlabProp
            {
                get { return _selectedSlabProp; }
                set
                {
                    // Reassigning the same instance raises no notification.
                    if (ReferenceEquals(_selectedSlabProp, value))
                        return;

                    _selectedSlabProp = value;
                    OnPropertyChanged("SelectedSlabProp");
                }
            }

            public VM()
            {
                SlabProps = SlabPropLibrary.Items;

                if (SlabProps.Count > 0)
                    SelectedSlabProp = SlabProps[0];
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged([CallerMemberName] string n = null)
            {
                var h = PropertyChanged;
                if (h != null) h(this, new PropertyChangedEventArgs(n));
            }
        }
    }
}
