/*
 * Provides a resizable dialog for saving the owner window's current combination list under a name,
 * reloading a stored list, or deleting one, with a preview of the selected stored set. The window
 * keeps its own cloned copies of the owner's stored-set library in an observable collection bound
 * to the combo box. RefreshUi rebuilds those copies, restores a selection, and updates the status
 * text and the preview. Each button handler hands the actual change to the owner and calls
 * RefreshUi only when the owner reports success. The partial MainWindow part also adds two nested
 * enums and a private struct for support export data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FemBeam.CoreModel;
using IxneLia.Common;

namespace FemBeam
{
    public partial class MainWindow : Window, Design.IJointsShearProvider
    {
        /// <summary>
        /// Explicit values fix the integer behind each situation, so casts and stored integers keep
        /// their meaning if the members are reordered.
        /// </summary>
        public enum SlsDeflectionSituation
        {
            Characteristic = 0,
            Frequent = 1,
            QuasiPermanent = 2,
        }

        /// <summary>
        /// Plain value holder for one support's export data; being a struct, it is copied on
        /// assignment.
        /// </summary>
        private struct SupportExportInfo
        {
            public double X;
            public ExportSupportKind Kind;
            public bool IsElastic;
            public double Kz;
            public double Kr;
        }

        public enum UlsResultState
        {
            NotOk = 0,
            Ok = 1,
            OkWarning = 2,
        }
    }

    internal sealed class StoredCombinationSetsWindow : Window
    {
        /// <summary>
        /// Source of the stored library, the current-state detection and every save, load and
        /// delete operation; the handlers do nothing when it is null.
        /// </summary>
        private readonly MainWindow _owner;
        /// <summary>
        /// Declared non-null but assigned in BuildContent, which the constructor runs before any
        /// handler can fire.
        /// </summary>
        private ComboBox _setCombo = null!;
        private TextBlock _currentStateText = null!;
        private ListBox _previewList = null!;
        /// <summary>
        /// Bound as the combo's ItemsSource, so Clear and Add in RefreshUi update the drop-down
        /// directly.
        /// </summary>
        private readonly ObservableCollection<StoredCombinationSet> _sets = new ObservableCollection<StoredCombinationSet>();

        public StoredCombinationSetsWindow(MainWindow owner)
        {
            _owner = owner;
            Title = "Stored combination sets";
            Width = 680;
            Height = 420;
            MinWidth = 560;
            MinHeight = 320;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.CanResize;

            Content = BuildContent();
            // Populating on Loaded rather than in the constructor means the lists and status
            // reflect the owner's state when the window first appears.
            Loaded += (_, __) => RefreshUi();
        }

        private UIElement BuildContent()
        {
            var root = new DockPanel { Margin = new Thickness(10) };

            var top = new StackPanel { Orientation = Orientation.Vertical };
            DockPanel.SetDock(top, Dock.Top);
            _currentStateText = new TextBlock();
            top.Children.Add(_currentStateText);

            var controlsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 8)
            };

            controlsRow.Children.Add(new TextBlock
            {
                Text = "Saved set:",
                VerticalAlignment = VerticalAlignment.Center
            });

            _setCombo = new ComboBox
            {
                Width = 280,
                Margin = new Thickness(8, 0, 8, 0),
                DisplayMemberPath = nameof(StoredCombinationSet.Name),
                ItemsSource = _sets
            };
            // RefreshUi's Clear and reselection also raise this event, so the preview may rebuild
            // more than once during a refresh.
            _setCombo.SelectionChanged += (_, __) => RefreshPreview();
            controlsRow.Children.Add(_setCombo);

            var saveCurrentAsButton = new Button
            {
                Content = "Save current as...",
                Width = 120,
                Margin = new Thickness(0, 0, 8, 0)
            };
            saveCurrentAsButton.Click += SaveCurrentAs_Click;
            controlsRow.Children.Add(saveCurrentAsButton);

            var loadSelectedButton = new Button
            {
                Content = "Load selected",
                Width = 105,
                Margin = new Thickness(0, 0, 8, 0)
            };
            loadSelectedButton.Click += LoadSelected_Click;
            controlsRow.Children.Add(loadSelectedButton);

            var deleteSelectedButton = new Button
            {
                Content = "Delete selected",
                Width = 110
            };
            deleteSelectedButton.Click += DeleteSelected_Click;
            controlsRow.Children.Add(deleteSelectedButton);

            top.Children.Add(controlsRow);
            top.Children.Add(new TextBlock
            {
                Text = "Stored sets are project-specific snapshots of the whole combination list.",
                Foreground = Brushes.DimGray
            });

            root.Children.Add(top);

            var bottom = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            DockPanel.SetDock(bottom, Dock.Bottom);

            // There is no Click handler; this relies on IsCancel, which also binds the Esc key to
            // this button.
            var closeButton = new Button
            {
                Content = "Close",
                Width = 90,
                IsCancel = true
            };
            bottom.Children.Add(closeButton);
            root.Children.Add(bottom);

            // Added last so that DockPanel, which fills with its last child by default, gives the
            // preview all remaining space.
            _previewList = new ListBox();
            root.Children.Add(_previewList);

            return root;
        }

        /// <summary>
        /// Rebuilds the local copies from the owner's library and keeps the user's place where
        /// possible.
        /// </summary>
        private void RefreshUi()
        {
            // Preference order is the current combo selection's name, then the owner's detected
            // current set name, then empty. For example, with nothing selected and the live list
            // matching "ULS", "ULS" is reselected after the reload.
            string selectedName = _setCombo != null && _setCombo.SelectedItem is StoredCombinationSet selectedSet
                ? selectedSet.Name ?? string.Empty
                : _owner?.DetectCurrentCombinationSetName() ?? string.Empty;

            _sets.Clear();
            // A null owner yields an empty list, and null library entries are skipped. Cloning
            // keeps the displayed sets separate from the owner's objects.
            foreach (var set in _owner?.GetStoredCombinationSetsLibrary() ?? new List<StoredCombinationSet>())
            {
                if (set != null)
                    _sets.Add(set.Clone());
            }

            StoredCombinationSet? selected = null;
            if (!string.IsNullOrWhiteSpace(selectedName))
            {
                // Names are compared trimmed and case-insensitively, so a remembered " uls " finds
                // a set named "ULS".
                selected = _sets.FirstOrDefault(x =>
                    x != null &&
                    string.Equals((x.Name ?? string.Empty).Trim(), selectedName.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            // Falls back to the first set; with an empty library the selection stays null.
            if (selected == null)
                selected = _sets.FirstOrDefault();

            if (_setCombo != null)
                _setCombo.SelectedItem = selected;

            if (_currentStateText != null)
            {
                // The status reflects the owner's live combination list, independent of which set
                // is selected.
                var currentStateName = _owner?.DetectCurrentCombinationSetName();
                _currentStateText.Text = string.IsNullOrWhiteSpace(currentStateName)
                    ? "Current combination list does not match any stored set."
                    : $"Current combination list matches saved set: {currentStateName}";
            }

            // Called explicitly so the preview matches the final selection even if no selection
            // change was raised.
            RefreshPreview();
        }

        /// <summary>
        /// Looks up each name as a public instance property of LoadCombination and returns the
        /// first readable value that is a non-blank string. Missing, unreadable or non-string
        /// properties are skipped, and any exception moves on to the next name. Returns null when
        /// none qualifies.
        /// </summary>
        private static string TryGetOptionalLabel(LoadCombination combination, params string[] propertyNames)
        {
            if (combination == null || propertyNames == null)
                return null;

            foreach (var propertyName in propertyNames)
            {
                if (string.IsNullOrWhiteSpace(propertyName))
                    continue;

                try
                {
                    var prop = typeof(LoadCombination).GetProperty(
                        propertyName,
                        BindingFlags.Instance | BindingFlags.Public);

                    if (prop == null || !prop.CanRead)
                        continue;

                    var rawValue = prop.GetValue(combination, null);
                    var raw = rawValue as string;

                    if (!string.IsNullOrWhiteSpace(raw))
                        return raw;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Lists the selected set's combination count and one label per combination, or a
        /// placeholder when nothing is selected.
        /// </summary>
        private void RefreshPreview()
        {
            if (_previewList == null)
                return;

            _previewList.Items.Clear();
            var item = _setCombo != null ? _setCombo.SelectedItem as StoredCombinationSet : null;
            if (item == null)
            {
                _previewList.Items.Add("(No saved set selected)");
                return;
            }

            // A null list counts as empty, and null entries are dropped, so the count covers only
            // real combinations.
            var combinations = (item.Combinations ?? new List<LoadCombination>())
                .Where(x => x != null)
                .ToList();

            // The count is formatted with the invariant culture, followed by a blank spacer line.
            _previewList.Items.Add($"Combinations: {combinations.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            _previewList.Items.Add(string.Empty);

            foreach (var combination in combinations)
            {
                // Label order is Name, then EffectiveFullName, then FullName (found by
                // reflection), then a fixed placeholder.
                var label =
                    !string.IsNullOrWhiteSpace(combination.Name)
                        ? combination.Name
                        : TryGetOptionalLabel(combination,
                            "EffectiveFullName",
                            "FullName");

                if (string.IsNullOrWhiteSpace(label))
                    label = "(unnamed combination)";

                _previewList.Items.Add(label);
            }
        }

        private void SaveCurrentAs_Click(object sender, RoutedEventArgs e)
        {
            if (_owner == null)
                return;

            // The detected current set name is offered as the default, so re-saving an unchanged
            // list defaults to overwriting its own entry.
            string suggestedName = _owner.DetectCurrentCombinationSetName();
            if (string.IsNullOrWhiteSpace(suggestedName))
                suggestedName = "Combination set";

            var dlg = new InputTextDialog("Save combination set", "Enter set name:", suggestedName)
            {
                Owner = this
            };

            if (dlg.ShowDialog() != true)
                return;

            // The name is trimmed before the empty check and the duplicate lookup, so "  " is
            // rejected.
            var newName = (dlg.ResultText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(newName))
            {
                MessageBox.Show(this, "Set name cannot be empty.", "Combination sets", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The duplicate check goes against ProjectUserLibraries, not the local copies;
            // declining the overwrite aborts without saving.
            var existing = ProjectUserLibraries.FindStoredCombinationSetByName(newName);
            if (existing != null)
            {
                var overwrite = MessageBox.Show(
                    this,
                    "A stored combination set with this name already exists. Overwrite it?",
                    "Combination sets",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (overwrite != MessageBoxResult.Yes)
                    return;
            }

            // A false return is reported as having nothing to save, and the refresh is skipped.
            if (!_owner.SaveCurrentCombinationSetAs(newName))
            {
                MessageBox.Show(this, "There are no combinations to save.", "Combination sets", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            RefreshUi();
        }

        /// <summary>
        /// Loads by the selected copy's name, so the owner resolves the set from its own library;
        /// on success the refresh updates the match status.
        /// </summary>
        private void LoadSelected_Click(object sender, RoutedEventArgs e)
        {
            var item = _setCombo != null ? _setCombo.SelectedItem as StoredCombinationSet : null;
            if (_owner == null || item == null)
                return;

            if (_owner.LoadStoredCombinationSetByName(item.Name))
                RefreshUi();
        }

        /// <summary>
        /// Asks for confirmation first, showing "set" when the name is null, and refreshes only if
        /// the owner reports a deletion.
        /// </summary>
        private void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            var item = _setCombo != null ? _setCombo.SelectedItem as StoredCombinationSet : null;
            if (_owner == null || item == null)
                return;

            var result = MessageBox.Show(
                this,
                $"Delete stored combination set '{item.Name ?? "set"}'?",
                "Combination sets",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            if (_owner.DeleteStoredCombinationSetByName(item.Name))
                RefreshUi();
        }
    }
}
