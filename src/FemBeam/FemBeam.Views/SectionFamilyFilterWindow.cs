/*
 * Lets the user search and toggle the owner main window's section family filter items. A
 * ListCollectionView over the owner's collection applies a name filter, and the search box
 * refreshes it on every text change. A "visible / total" summary is recomputed after checkbox
 * clicks, after Show All/None calls back into the owner, and whenever an item raises an IsChecked
 * change. Handlers are attached to each item at construction and detached on close, because the
 * items belong to the owner and are shared with it.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace FemBeam.Views
{
    public partial class SectionFamilyFilterWindow : Window
    {
        private readonly MainWindow _ownerWindow;
        private readonly ListCollectionView _familyView;

        public SectionFamilyFilterWindow(MainWindow ownerWindow)
        {
            if (ownerWindow == null)
                throw new ArgumentNullException(nameof(ownerWindow));

            InitializeComponent();

            _ownerWindow = ownerWindow;
            Owner = ownerWindow;
            // The view wraps the owner's own collection, so ticking a row changes the owner's
            // filter item; the filter only hides rows in this list.
            _familyView = new ListCollectionView(_ownerWindow.SectionFamilyFilters);
            _familyView.Filter = FilterFamily;
            FamilyList.ItemsSource = _familyView;
            // Only items present at this point are subscribed, so items added to the collection
            // later do not refresh the summary through PropertyChanged.
            SubscribeToItems();
            UpdateSummary();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The items outlive this window, so the handlers must come off here or the items keep
            // referencing the closed window and keep calling UpdateSummary.
            UnsubscribeFromItems();
            base.OnClosed(e);
        }

        private bool FilterFamily(object value)
        {
            if (value == null)
                return false;

            // A missing search box or blank text counts as an empty query, which shows every item.
            string query = FamilySearchBox != null
                ? (FamilySearchBox.Text ?? string.Empty).Trim()
                : string.Empty;

            if (query.Length == 0)
                return true;

            // Name is read by reflection, so any item with a public string Name property can be
            // filtered. Items without one, or with a blank name, are hidden while a query is
            // active.
            PropertyInfo nameProperty = value.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
            string name = nameProperty != null
                ? nameProperty.GetValue(value, null) as string
                : null;

            if (string.IsNullOrWhiteSpace(name))
                return false;

            // Case-insensitive substring match: the query "hea" matches both "HEA" and "UB Heavy".
            return name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void FamilySearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _familyView.Refresh();
        }

        private void FamilyCheckBox_Click(object sender, RoutedEventArgs e)
        {
            UpdateSummary();
        }

        private void ShowAll_Click(object sender, RoutedEventArgs e)
        {
            _ownerWindow.SetAllSectionFamiliesVisibleFromFilterWindow(true);
            UpdateSummary();
        }

        private void ShowNone_Click(object sender, RoutedEventArgs e)
        {
            _ownerWindow.SetAllSectionFamiliesVisibleFromFilterWindow(false);
            UpdateSummary();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SubscribeToItems()
        {
            // The foreach casts each element to INotifyPropertyChanged, so an element that does
            // not implement it throws InvalidCastException here.
            foreach (INotifyPropertyChanged item in _ownerWindow.SectionFamilyFilters)
            {
                if (item == null)
                    continue;

                item.PropertyChanged += FamilyItem_PropertyChanged;
            }
        }

        private void UnsubscribeFromItems()
        {
            foreach (INotifyPropertyChanged item in _ownerWindow.SectionFamilyFilters)
            {
                if (item == null)
                    continue;

                item.PropertyChanged -= FamilyItem_PropertyChanged;
            }
        }

        private void FamilyItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsChecked changes affect the count, and the ordinal comparison needs the exact
            // property name.
            if (string.Equals(e.PropertyName, "IsChecked", StringComparison.Ordinal))
                UpdateSummary();
        }

        private void UpdateSummary()
        {
            int total = 0;
            int visible = 0;

            // Null entries count toward the total but never as visible. For example, four entries
            // with one null and two checked display "2 / 4".
            foreach (MainWindow.SectionFamilyFilterItem item in _ownerWindow.SectionFamilyFilters)
            {
                total++;

                if (item != null && item.IsChecked)
                    visible++;
            }

            if (SelectionSummaryText != null)
                SelectionSummaryText.Text = visible.ToString() + " / " + total.ToString();
        }
    }
}
