/*
 * Lets the user edit a shared list of load combinations, with one factor column per load case, and
 * keeps that list in step with a library of named stored sets and with the owner window. The two
 * collections passed in are edited in place. Before any add, remove, save, apply or column
 * rebuild, TryCommitEdits pushes pending grid edits into the objects. Every change that counts as
 * applied raises CombinationsApplied and then drives the owner's refresh methods by name through
 * reflection. An application-wide lock flag and an auto-generation mode combo are also managed
 * here. The _suppress* flags stop handlers from reacting to changes the code makes itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using FemBeam.CoreModel;

namespace FemBeam
{
    public partial class LoadCombinationEditor : Window
    {
        /// <summary>
        /// Key in Application.Current.Properties under which the lock state is kept as a bool.
        /// GetLockFlag reads it and SetLockFlag writes it, so the value outlives this window and is
        /// shared with any code that uses the same key.
        /// </summary>
        private const string AppProp_LockCombinations = "FemBeam.LockCombinationsFromAutoUpdate";
        /// <summary>
        /// Caller-owned collection that is only read. Its CollectionChanged event triggers a full
        /// column rebuild.
        /// </summary>
        private readonly ObservableCollection<LoadCase> _cases;
        /// <summary>
        /// Caller-owned list that is edited in place by every operation here. The owner sees the
        /// results without any copy-back step, so the reference must never be replaced.
        /// </summary>
        private readonly ObservableCollection<LoadCombination> _combinations;
        /// <summary>
        /// Combo items are clones of the library's sets, rebuilt by RefreshStoredSetLibraryUi.
        /// Selecting or holding one never changes the library itself.
        /// </summary>
        private readonly ObservableCollection<StoredCombinationSet> _storedSets = new ObservableCollection<StoredCombinationSet>();
        /// <summary>
        /// True while code sets LockAutoUpdateCheck itself, so LockAutoUpdateCheck_Changed does not
        /// write the flag a second time.
        /// </summary>
        private bool _suppressLockEvents;
        /// <summary>
        /// Set before the close reminder is shown and never cleared, so the reminder appears at
        /// most once for this window instance.
        /// </summary>
        private bool _lockReminderShownThisCloseAttempt;
        /// <summary>
        /// True while InitAutoModeComboFromApp selects an item, so the generator mode is not
        /// written back from that selection.
        /// </summary>
        private bool _suppressModeEvents;
        /// <summary>
        /// True while the stored-set combo is being refilled, so SelectionChanged does not update
        /// the status text for each step of the rebuild.
        /// </summary>
        private bool _suppressStoredSetEvents;

        /// <summary>
        /// The order of steps matters. Controls exist only after InitializeComponent, and columns
        /// must exist before ItemsSource is set. Limit states are inferred before the first
        /// stored-set match is computed.
        /// </summary>
        public LoadCombinationEditor(ObservableCollection<LoadCase> cases, ObservableCollection<LoadCombination> combinations)
        {
            // Both collections are used without further null checks later, so null is rejected up
            // front.
            if (cases == null) throw new ArgumentNullException(nameof(cases));
            if (combinations == null) throw new ArgumentNullException(nameof(combinations));

            InitializeComponent();

            // Force decimal comma (or whatever the OS uses) in decimal numbers
            this.Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);

            _cases = cases;
            _combinations = combinations;

            // Loading the checkbox from the stored flag fires its Changed event. The suppression
            // stops that event from writing the same value back.
            _suppressLockEvents = true;
            try
            {
                // Each named control is null-checked, so the window still builds if the markup
                // lacks it.
                if (LockAutoUpdateCheck != null)
                    LockAutoUpdateCheck.IsChecked = GetLockFlag();
            }
            finally
            {
                _suppressLockEvents = false;
            }

            // Selects the mode item from the generator's current mode. _suppressModeEvents keeps
            // that selection from calling SetMode.
            InitAutoModeComboFromApp();

            // The combo binds to the cloned list, which RefreshStoredSetLibraryUi fills below.
            if (StoredSetCombo != null)
                StoredSetCombo.ItemsSource = _storedSets;

            // Any add, remove or replace of load cases rebuilds every column. BuildColumns also
            // gives each combination a 0.0 entry for new case keys.
            if (_cases is INotifyCollectionChanged ncc)
            {
                ncc.CollectionChanged += (s, e) =>
                {
                    BuildColumns();
                };
            }

            // Builds the columns from the cases as they are at construction time.
            BuildColumns();

            CombGrid.ItemsSource = _combinations;
            // Names are checked first, so combinations with a ULS default whose names imply
            // another state are corrected before display and before signature matching.
            EnsureLimitStateFilledFromNames();
            CombGrid.Items.Refresh();
            // No preferred name is passed, so the combo selects the set matching the current list,
            // or else the library's active set.
            RefreshStoredSetLibraryUi();

            // The close handler commits edits and may offer to lock combinations. It never cancels
            // the close.
            Closing += LoadCombinationEditor_Closing;
        }

        /// <summary>
        /// Raised by add, remove, apply, OK, stored-set load and auto-generate, before the owner's
        /// refresh chain runs.
        /// </summary>
        public event EventHandler CombinationsApplied;

        private void RaiseCombinationsApplied()
        {
            EventHandler handler = CombinationsApplied;
            if (handler != null)
                handler(this, EventArgs.Empty);

            // Subscribers are notified first. Then the owner is refreshed by reflection, which
            // does nothing when the window has no owner.
            RefreshOwnerDesignPipelineAfterCombinationsApplied();
        }

        /// <summary>
        /// Calls owner methods by name in a fixed order: active combination, caches, dirty mark,
        /// load views, design update, then advanced-design publishing. A method the owner lacks is
        /// skipped. A call that throws is caught inside TryInvokeOwnerMethod, so later steps still
        /// run.
        /// </summary>
        private void RefreshOwnerDesignPipelineAfterCombinationsApplied()
        {
            object owner = Owner;
            if (owner == null)
                return;

            try
            {
                // The grid selection is preferred. With no selection, the first non-null
                // combination is used, so after a removal the owner still gets a valid active
                // combination.
                LoadCombination selectedCombination = GetCurrentCombinationForOwnerBestEffort();
                if (selectedCombination != null)
                    TrySetOwnerActiveCombinationBestEffort(selectedCombination);

                // Clears cached envelopes before the redesign below, so it is not built from
                // results of the old combination list.
                TryInvokeOwnerMethod(owner, "InvalidateEnvelopeCache", null);
                // MarkDesignDirty is passed true. If its only overload cannot take a bool, the
                // invoke fails and this step is skipped.
                TryInvokeOwnerMethod(owner, "MarkDesignDirty", new object[] { true });

                // Keep LoadCases view synchronized if it has been loaded/bound.
                TryInvokeOwnerMethod(owner, "RebuildLoadCasesWithAll", null);
                // Reloads the owner's load views after the load-case list rebuild above.
                TryInvokeOwnerMethod(owner, "RefreshLoadViews", null);

                // Main ULS refresh path.
                if (!TryInvokeOwnerMethod(owner, "PerformDesignUpdate", new object[] { false }))
                {
                    // Best-effort fallback chain when PerformDesignUpdate is unavailable.
                    TryInvokeOwnerMethod(owner, "RecomputeServiceabilityChecks", null);
                    // The fallback runs whenever PerformDesignUpdate returns false. That happens
                    // both when the owner has no such method and when calling it threw, because
                    // both cases report false.
                    TryInvokeOwnerMethod(owner, "UpdateDesignAnalysis", new object[] { false });
                    TryInvokeOwnerMethod(owner, "UpdateDesignUls_PerSpanProfiles", null);
                    TryInvokeOwnerMethod(owner, "UpdateDesignSummaryBox", null);
                }

                // Refresh all outputs that can be selected in ULS profile design categories.
                if (!TryInvokeOwnerMethod(owner, "ScheduleAdvancedDesignLtbPublishToUls", new object[] { false }))
                {
                    // This chain runs only when ScheduleAdvancedDesignLtbPublishToUls could not be
                    // called. It repeats the per-span and summary updates, because those may run
                    // here without having run above.
                    TryInvokeOwnerMethod(owner, "RefreshAdvancedDesignCachesFromMainWindowState", null);
                    TryInvokeOwnerMethod(owner, "EnsureAdvancedDesignLtbLiveNow", null);
                    TryInvokeOwnerMethod(owner, "TryPushAdvancedDesignReportingCaches", null);
                    TryInvokeOwnerMethod(owner, "UpdateDesignUls_PerSpanProfiles", null);
                    TryInvokeOwnerMethod(owner, "ApplyAdvancedDesignLtbToCurrentUlsTable_NoSolve", null);
                    TryInvokeOwnerMethod(owner, "RefreshAfterAdvancedDesignApply", null);
                    TryInvokeOwnerMethod(owner, "UpdateDesignSummaryBox", null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the grid's SelectedItem, else its CurrentItem, else the first non-null
        /// combination. It returns null only when the list has no non-null entries.
        /// </summary>
        private LoadCombination GetCurrentCombinationForOwnerBestEffort()
        {
            try
            {
                if (CombGrid != null)
                {
                    LoadCombination selected = CombGrid.SelectedItem as LoadCombination;
                    if (selected != null)
                        return selected;

                    selected = CombGrid.CurrentItem as LoadCombination;
                    if (selected != null)
                        return selected;
                }
            }
            catch
            {
            }

            if (_combinations == null)
                return null;

            return _combinations.FirstOrDefault(c => c != null);
        }

        /// <summary>
        /// Finds the first instance method, public or not, whose name matches exactly and whose
        /// parameters beyond args are all optional. It fills those parameters with Type.Missing so
        /// their defaults apply. The overload is picked by reflection order, not by argument types.
        /// If the first match rejects the argument types, the exception is caught, false is
        /// returned, and later overloads are not tried. For example, MarkDesignDirty(bool, int
        /// level = 0) with args {true} is invoked as (true, Missing).
        /// </summary>
        private static bool TryInvokeOwnerMethod(object owner, string methodName, object[] args)
        {
            if (owner == null || string.IsNullOrWhiteSpace(methodName))
                return false;

            // A null args means a call with no arguments. Only parameterless methods, or methods
            // whose parameters are all optional, can then match.
            if (args == null)
                args = new object[0];

            try
            {
                MethodInfo[] methods = owner.GetType().GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo mi = methods[i];
                    if (mi == null)
                        continue;

                    if (!string.Equals(mi.Name, methodName, StringComparison.Ordinal))
                        continue;

                    ParameterInfo[] parms = mi.GetParameters();
                    // Rejects overloads that need more arguments than given, or that have a
                    // required parameter after the supplied ones.
                    if (parms == null || parms.Length < args.Length || parms.Skip(args.Length).Any(p => !p.IsOptional))
                        continue;

                    // Parameters past the given arguments are optional: they take their defaults.
                    mi.Invoke(owner, args.Concat(Enumerable.Repeat(Type.Missing, parms.Length - args.Length)).ToArray());
                    // True means only that the call returned without throwing. The method's own
                    // return value is ignored.
                    return true;
                }
            }
            catch
            {
            }

            // Reached when nothing matched, the owner or name was missing, or the invoked method
            // threw (wrapped by reflection and caught above).
            return false;
        }

        /// <summary>
        /// Commits edits and re-infers limit states on every close path, including the title-bar
        /// close. Choosing No, or dismissing the box, still lets the window close.
        /// </summary>
        private void LoadCombinationEditor_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            TryCommitEdits();
            EnsureLimitStateFilledFromNames();

            if (!_lockReminderShownThisCloseAttempt)
            {
                // An indeterminate (null) IsChecked counts as unlocked.
                if (LockAutoUpdateCheck == null || !(LockAutoUpdateCheck.IsChecked == true))
                {
                    // Set before showing the box, so a second Closing event, such as one raised
                    // while the box is open, cannot show it again.
                    _lockReminderShownThisCloseAttempt = true;

                    MessageBoxResult r = MessageBox.Show(
                        "Combinations are not locked.\n\nIf load cases change later (adding/removing cases or changing definitions), the application may auto-regenerate or adjust combinations.\n\nDo you want to lock combinations from auto-update now?",
                        "Load combinations",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Exclamation);

                    // Updates the checkbox with its Changed handler suppressed, then writes the
                    // flag once, explicitly.
                    if (r == MessageBoxResult.Yes)
                    {
                        _suppressLockEvents = true;
                        try
                        {
                            if (LockAutoUpdateCheck != null)
                                LockAutoUpdateCheck.IsChecked = true;
                        }
                        finally
                        {
                            _suppressLockEvents = false;
                        }

                        SetLockFlag(true);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the checkbox state straight to the application flag. Indeterminate maps to false.
        /// </summary>
        private void LockAutoUpdateCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressLockEvents)
                return;

            SetLockFlag(LockAutoUpdateCheck != null && LockAutoUpdateCheck.IsChecked == true);
        }

        /// <summary>
        /// Returns false when there is no current Application, the key is absent, or the stored
        /// value is not a bool.
        /// </summary>
        private static bool GetLockFlag()
        {
            try
            {
                Application app = Application.Current;
                if (app == null)
                    return false;

                if (app.Properties.Contains(AppProp_LockCombinations))
                {
                    object v = app.Properties[AppProp_LockCombinations];
                    if (v is bool)
                        return (bool)v;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Without a current Application nothing is stored, so GetLockFlag will keep returning
        /// false.
        /// </summary>
        private static void SetLockFlag(bool value)
        {
            try
            {
                Application app = Application.Current;
                if (app == null)
                    return;

                app.Properties[AppProp_LockCombinations] = value;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looked up through FindName rather than a generated field, so markup without an element
        /// named AutoModeCombo just yields null, and callers fall back to their defaults.
        /// </summary>
        private ComboBox FindAutoModeCombo()
        {
            try
            {
                return this.FindName("AutoModeCombo") as ComboBox;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Maps the generator's mode to a tag: Simple becomes 1 and every other mode becomes 0. It
        /// then selects the item carrying that tag, or else the item at that index.
        /// </summary>
        private void InitAutoModeComboFromApp()
        {
            ComboBox cb = FindAutoModeCombo();
            if (cb == null)
                return;

            if (cb.Items.Count <= 0)
                return;

            _suppressModeEvents = true;
            try
            {

                // Tag 2, used by AutoGenerate_Click for merged generation, is never chosen here,
                // because the generator mode has no merged value.
                int want = (global::CombinationAutoGenerator.GetMode() == global::CombinationAutoGenerator.AutoCombMode.Simple) ? 1 : 0;

                int idx = FindIndexByTag(cb, want);
                // Falls back to treating the tag as an index. For example, Simple with no item
                // tagged 1 selects index 1. If the combo has only one item, the range check below
                // turns that into 0.
                if (idx < 0)
                    idx = want;

                cb.SelectedIndex = (idx >= 0 && idx < cb.Items.Count) ? idx : 0;
            }
            finally
            {
                _suppressModeEvents = false;
            }
        }

        /// <summary>
        /// Returns the index of the first ComboBoxItem whose tag reads as wantTag, or -1. Items
        /// that are not ComboBoxItem, such as plain strings, are skipped.
        /// </summary>
        private static int FindIndexByTag(ComboBox cb, int wantTag)
        {
            if (cb == null)
                return -1;

            for (int i = 0; i < cb.Items.Count; i++)
            {
                ComboBoxItem item = cb.Items[i] as ComboBoxItem;
                if (item == null)
                    continue;

                int tagInt;
                if (TryGetComboItemTagInt(item, out tagInt) && tagInt == wantTag)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Accepts an int tag, or a string tag that parses as an invariant-culture integer.
        /// NumberStyles.Integer allows surrounding white space, so " 1 " gives 1. Any other tag
        /// returns false with tagInt left at 0.
        /// </summary>
        private static bool TryGetComboItemTagInt(ComboBoxItem item, out int tagInt)
        {
            tagInt = 0;
            if (item == null)
                return false;

            if (item.Tag is int)
            {
                tagInt = (int)item.Tag;
                return true;
            }

            string s = item.Tag as string;
            int parsed;
            if (!string.IsNullOrWhiteSpace(s) &&
                int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                tagInt = parsed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tag 0 sets Chess and tag 1 sets Simple. Any other tag, such as 2, leaves the generator
        /// mode as it was, and only AutoGenerate_Click acts on it.
        /// </summary>
        private void AutoModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressModeEvents) return;

            int modeTag = GetAutoModeTag();

            if (modeTag == 0)
                global::CombinationAutoGenerator.SetMode(global::CombinationAutoGenerator.AutoCombMode.Chess);
            else if (modeTag == 1)
                global::CombinationAutoGenerator.SetMode(global::CombinationAutoGenerator.AutoCombMode.Simple);
        }

        /// <summary>
        /// Uses the selected item's tag, else SelectedIndex, which is -1 when nothing is selected.
        /// Returns 0, meaning Chess, when the combo is absent.
        /// </summary>
        private int GetAutoModeTag()
        {
            ComboBox cb = FindAutoModeCombo();
            if (cb == null)
                return 0;

            ComboBoxItem item = cb.SelectedItem as ComboBoxItem;
            int tagInt;
            if (item != null && TryGetComboItemTagInt(item, out tagInt))
                return tagInt;

            return cb.SelectedIndex;
        }

        /// <summary>
        /// Replaces all columns: Name, Limit State, then one factor column per load case with a
        /// non-blank key, in case order. Pending edits are committed first so typed values reach
        /// the objects before the columns holding them are removed.
        /// </summary>
        private void BuildColumns()
        {
            TryCommitEdits();
            CombGrid.Columns.Clear();

            // PropertyChanged updates the Name on each keystroke. The factor columns below update
            // only on LostFocus.
            CombGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Name",
                Binding = new Binding(nameof(LoadCombination.Name))
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = 240
            });

            // Offers every value of CombinationLimitState. Edits here can still be overridden by
            // EnsureLimitStateFilledFromNames, but only while the value is ULS.
            CombGrid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = "Limit State",
                SelectedItemBinding = new Binding(nameof(LoadCombination.LimitState))
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                ItemsSource = Enum.GetValues(typeof(CombinationLimitState)),
                Width = 160
            });

            // Each Factors[key] binding needs an existing entry, so missing case keys are added as
            // 0.0. Entries for keys with no current case are kept but get no column.
            foreach (LoadCombination comb in _combinations)
            {
                if (comb == null)
                    continue;

                // A newly created dictionary ignores case, so keys "q1" and "Q1" share one entry.
                // An existing dictionary keeps whatever comparer it already has.
                if (comb.Factors == null)
                    comb.Factors = new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                foreach (LoadCase lc in _cases)
                {
                    if (lc == null || string.IsNullOrWhiteSpace(lc.Key))
                        continue;

                    if (!comb.Factors.ContainsKey(lc.Key))
                        comb.Factors[lc.Key] = 0.0;
                }
            }

            // One converter instance is shared by every factor column.
            FemBeam.Views.BothDecimalSeparatorConverter conv = new FemBeam.Views.BothDecimalSeparatorConverter();

            foreach (LoadCase lc in _cases)
            {
                if (lc == null || string.IsNullOrWhiteSpace(lc.Key))
                    continue;

                // An indexer path: key G1 gives "Factors[G1]". LostFocus means a value reaches the
                // dictionary only when the cell loses focus or TryCommitEdits forces it.
                // Conversion and set exceptions surface as validation errors on the cell rather
                // than propagating.
                Binding b = new Binding(string.Format(CultureInfo.InvariantCulture, "Factors[{0}]", lc.Key))
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                    TargetNullValue = 0.0,
                    Converter = conv,
                    ConverterCulture = CultureInfo.CurrentCulture,
                    ValidatesOnExceptions = true,
                    NotifyOnValidationError = true
                };

                // The header shows the case type followed by its key in brackets. Star width
                // shares the space left after the fixed Name and Limit State widths.
                CombGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = string.Format(CultureInfo.InvariantCulture, "{0} [{1}]", lc.Type, lc.Key),
                    Binding = b,
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star)
                });
            }
        }

        /// <summary>
        /// User selections only update the status text. Loading a set needs the Load button.
        /// </summary>
        private void StoredSetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressStoredSetEvents)
                return;

            UpdateStoredSetStateText();
        }

        /// <summary>
        /// Commits and normalises first, so the saved copy and the match check see what the grid
        /// shows.
        /// </summary>
        private void SaveStoredSet_Click(object sender, RoutedEventArgs e)
        {
            TryCommitEdits();
            EnsureLimitStateFilledFromNames();

            if (_combinations == null || !_combinations.Any(c => c != null))
            {
                MessageBox.Show("There are no combinations to save.", "Stored combination sets", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Suggested name order: the stored set the current list already matches, else the
            // selected set, else "Combination set".
            string suggestedName = DetectCurrentCombinationSetNameLocal();
            if (string.IsNullOrWhiteSpace(suggestedName))
            {
                StoredCombinationSet selected = GetSelectedStoredSet();
                if (selected != null)
                    suggestedName = selected.Name;
            }
            if (string.IsNullOrWhiteSpace(suggestedName))
                suggestedName = "Combination set";
            InputTextDialog dlg = new InputTextDialog(
                "Save combination set",
                "Enter combination set name:",
                suggestedName);
            dlg.Owner = this;
            if (dlg.ShowDialog() != true)
                return;

            // The name is trimmed, so "  Set A " is stored as "Set A". A blank result is rejected.
            string name = (dlg.ResultText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Combination set name cannot be empty.", "Stored combination sets", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Overwriting an existing name needs confirmation. The match rule for names is the
            // library's.
            StoredCombinationSet existing = ProjectUserLibraries.FindStoredCombinationSetByName(name);
            if (existing != null)
            {
                MessageBoxResult replace = MessageBox.Show(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "A saved combination set named '{0}' already exists.\n\nOverwrite it?",
                        existing.Name),
                    "Stored combination sets",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (replace != MessageBoxResult.Yes)
                    return;
            }

            // Stores the list from CloneCurrentCombinationList, which drops null rows, rather than
            // the live collection.
            ProjectUserLibraries.SaveOrUpdateStoredCombinationSet(new StoredCombinationSet
            {
                Name = name,
                Combinations = CloneCurrentCombinationList()
            });
            TryMarkProjectDirty();
            // Passing the saved name keeps it selected after the combo is refilled.
            RefreshStoredSetLibraryUi(name);
            MessageBox.Show("Combination set saved.", "Stored combination sets", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Replaces the contents of the shared collection in place, so the owner's reference stays
        /// valid. Columns are then rebuilt, combinations are locked from auto-update, the set is
        /// recorded as active, and the change is applied at once.
        /// </summary>
        private void LoadStoredSet_Click(object sender, RoutedEventArgs e)
        {
            StoredCombinationSet selected = GetSelectedStoredSet();
            if (selected == null)
            {
                MessageBox.Show("Select a saved combination set first.", "Stored combination sets", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBoxResult replaceRes = MessageBox.Show(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Replace the current combination list with saved set '{0}'?",
                    selected.Name),
                "Stored combination sets",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (replaceRes != MessageBoxResult.Yes)
                return;

            if (_combinations != null)
            {
                _combinations.Clear();

                // A set with null Combinations leaves the list empty. Null entries inside a set
                // are skipped.
                foreach (LoadCombination c in (selected.Combinations ?? new List<LoadCombination>()))
                {
                    if (c != null)
                        _combinations.Add(ProjectUserLibraries.CloneCombination(c));
                }
            }

            // Saved sets may lack keys for cases added since they were saved. Those keys get 0.0
            // so every factor cell binds.
            EnsureEveryCombinationHasAllCaseKeys();
            EnsureLimitStateFilledFromNames();
            BuildColumns();
            CombGrid.Items.Refresh();

            // A loaded set is always locked. The checkbox update is suppressed because
            // SetLockFlag(true) already wrote the flag.
            _suppressLockEvents = true;
            try
            {
                SetLockFlag(true);
                if (LockAutoUpdateCheck != null)
                    LockAutoUpdateCheck.IsChecked = true;
            }
            finally
            {
                _suppressLockEvents = false;
            }

            ProjectUserLibraries.SetActiveCombinationSetName(selected.Name);
            // If the loaded set was empty, FirstOrDefault yields null and no owner property is
            // set.
            TrySetOwnerActiveCombinationBestEffort(_combinations.FirstOrDefault());
            TryMarkProjectDirty();
            RefreshStoredSetLibraryUi(selected.Name);
            RaiseCombinationsApplied();

            MessageBox.Show("Combination set loaded.", "Stored combination sets", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Deletes by the selected clone's name. The current combination list itself is not
        /// touched.
        /// </summary>
        private void DeleteStoredSet_Click(object sender, RoutedEventArgs e)
        {
            StoredCombinationSet selected = GetSelectedStoredSet();
            if (selected == null)
            {
                MessageBox.Show("Select a saved combination set first.", "Stored combination sets", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBoxResult deleteRes = MessageBox.Show(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Delete saved combination set '{0}'?",
                    selected.Name),
                "Stored combination sets",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (deleteRes != MessageBoxResult.Yes)
                return;

            ProjectUserLibraries.DeleteStoredCombinationSet(selected.Name);

            TryMarkProjectDirty();
            // With no preferred name, the refresh selects the matching or active set. The deleted
            // one is gone from the list.
            RefreshStoredSetLibraryUi(null);
            MessageBox.Show("Saved combination set deleted.", "Stored combination sets", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns the selected clone from _storedSets, or null when nothing is selected or the
        /// combo is missing.
        /// </summary>
        private StoredCombinationSet GetSelectedStoredSet()
        {
            try
            {
                if (StoredSetCombo == null)
                    return null;
                return StoredSetCombo.SelectedItem as StoredCombinationSet;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Detects which stored set the current list matches and records that name as the library's
        /// active set. It then refills the combo with sorted clones and selects preferredName, else
        /// the detected name, else the active name. The match uses trimmed, case-insensitive names,
        /// so " Basic " selects a set named "basic".
        /// </summary>
        private void RefreshStoredSetLibraryUi(string preferredName = null)
        {
            string detected = DetectCurrentCombinationSetNameLocal();
            try { ProjectUserLibraries.SetActiveCombinationSetName(detected); } catch { }
            string wantedName;
            if (!string.IsNullOrWhiteSpace(preferredName))
                wantedName = preferredName;
            else if (!string.IsNullOrWhiteSpace(detected))
                wantedName = detected;
            else
                wantedName = ProjectUserLibraries.GetActiveCombinationSetName();
            // Suppression keeps SelectionChanged from updating the status text mid-rebuild. The
            // text is set once, after the finally block.
            _suppressStoredSetEvents = true;
            try
            {
                _storedSets.Clear();
                // Null sets are skipped, and the list is sorted by name ignoring case.
                foreach (StoredCombinationSet set in ProjectUserLibraries.GetStoredCombinationSets()
                    .Where(x => x != null)
                    .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    _storedSets.Add(set.Clone());
                }

                StoredCombinationSet selected = null;
                if (!string.IsNullOrWhiteSpace(wantedName))
                {
                    selected = _storedSets.FirstOrDefault(x =>
                        x != null &&
                        string.Equals((x.Name ?? string.Empty).Trim(), wantedName.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                // A null selection, when nothing matches, clears the combo.
                if (StoredSetCombo != null)
                    StoredSetCombo.SelectedItem = selected;
            }
            finally
            {
                _suppressStoredSetEvents = false;
            }

            UpdateStoredSetStateText(detected);
        }

        /// <summary>
        /// Priority order: a matching stored set, then the selected set's count of non-null
        /// combinations, then a no-match message. A blank name passed in is recomputed.
        /// </summary>
        private void UpdateStoredSetStateText(string detectedName = null)
        {
            if (StoredSetStateText == null)
                return;

            if (string.IsNullOrWhiteSpace(detectedName))
                detectedName = DetectCurrentCombinationSetNameLocal();

            StoredCombinationSet selected = GetSelectedStoredSet();

            if (!string.IsNullOrWhiteSpace(detectedName))
            {
                StoredSetStateText.Text = "Current combination list matches saved set: " + detectedName;
                return;
            }

            if (selected != null)
            {
                int count = (selected.Combinations ?? new List<LoadCombination>()).Count(x => x != null);
                StoredSetStateText.Text = string.Format(
                    CultureInfo.InvariantCulture,
                    "Selected saved set contains {0} combination(s).",
                    count);
                return;
            }

            StoredSetStateText.Text = "Current combination list does not match any saved set.";
        }

        /// <summary>
        /// Null rows are dropped, and each remaining combination is copied through
        /// ProjectUserLibraries.CloneCombination.
        /// </summary>
        private List<LoadCombination> CloneCurrentCombinationList()
        {
            return (_combinations ?? new ObservableCollection<LoadCombination>())
                .Where(c => c != null)
                .Select(ProjectUserLibraries.CloneCombination)
                .ToList();
        }

        /// <summary>
        /// Returns the trimmed name of the first library set whose signature equals the current
        /// list's, or null. An empty current list gives the same signature as a set with no
        /// non-null combinations, so it matches that set.
        /// </summary>
        private string DetectCurrentCombinationSetNameLocal()
        {
            string currentSignature = MakeCombinationSetSignature(CloneCurrentCombinationList());

            foreach (StoredCombinationSet set in ProjectUserLibraries.GetStoredCombinationSets())
            {
                if (set == null)
                    continue;

                string setSignature = MakeCombinationSetSignature(set.Combinations);
                if (string.Equals(currentSignature, setSignature, StringComparison.Ordinal))
                    return (set.Name ?? string.Empty).Trim();
            }

            return null;
        }

        /// <summary>
        /// Each combination's signature is sorted ordinally, then joined with newlines. Row order
        /// does not change the result, but duplicate rows do.
        /// </summary>
        private static string MakeCombinationSetSignature(IEnumerable<LoadCombination> combinations)
        {
            List<string> signatures = (combinations ?? Enumerable.Empty<LoadCombination>())
                .Where(c => c != null)
                .Select(MakeCombinationSignature)
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();

            return string.Join("\n", signatures);
        }

        /// <summary>
        /// Builds "limitStateNumber|fullName|name|key=value;…" with keys in case-insensitive order.
        /// For limit state value 0, name "ULS  1" and factors {Q:1.50, G:1} the result is "0||ULS
        /// 1|G=1;Q=1.5;". A zero factor still appears as "Q=0;", so a zero entry and an absent key
        /// give different signatures.
        /// </summary>
        private static string MakeCombinationSignature(LoadCombination comb)
        {
            if (comb == null)
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            // Reads EffectiveFullName, or FullName if the first is blank or absent, through
            // reflection. Either property may be missing, which gives an empty field.
            string fullName = NormalizeCombinationLabel(GetOptionalCombinationLabel(comb, "EffectiveFullName", "FullName"));
            string name = NormalizeCombinationLabel(comb.Name);

            sb.Append((int)comb.LimitState).Append("|").Append(fullName).Append("|").Append(name).Append("|");

            if (comb.Factors != null)
            {
                foreach (KeyValuePair<string, double> kv in comb.Factors.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // "0.###############" writes up to 15 decimals with no trailing zeros, using
                    // invariant culture. So 1.50 becomes "1.5" whatever the OS decimal separator.
                    sb.Append((kv.Key ?? string.Empty).Trim())
                      .Append("=")
                      .Append(kv.Value.ToString("0.###############", CultureInfo.InvariantCulture))
                      .Append(";");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the first readable public string property in the given order whose value is not
        /// blank. Missing, non-string or throwing properties are skipped, and null is returned when
        /// none qualifies.
        /// </summary>
        private static string GetOptionalCombinationLabel(LoadCombination combination, params string[] propertyNames)
        {
            if (combination == null || propertyNames == null)
                return null;

            foreach (string propertyName in propertyNames)
            {
                if (string.IsNullOrWhiteSpace(propertyName))
                    continue;

                try
                {
                    PropertyInfo pi = typeof(LoadCombination).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                    if (pi == null || !pi.CanRead)
                        continue;

                    string value = pi.GetValue(combination, null) as string;
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Turns non-breaking spaces into spaces, collapses every whitespace run to one space, and
        /// removes spaces just inside parentheses and before commas. For example, " ULS ( G ,  Q )
        /// " becomes "ULS (G, Q)".
        /// </summary>
        private static string NormalizeCombinationLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Split with a null separator splits on any whitespace character. RemoveEmptyEntries
            // drops the leading, trailing and repeated gaps.
            string[] parts = value.Replace('\u00A0', ' ').Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts)
                .Replace("( ", "(")
                .Replace(" )", ")")
                .Replace(" ,", ",")
                .Trim();
        }

        /// <summary>
        /// Gives every combination a 0.0 entry for each non-blank case key it lacks. Existing
        /// values and extra keys are left alone.
        /// </summary>
        private void EnsureEveryCombinationHasAllCaseKeys()
        {
            foreach (LoadCombination comb in _combinations)
            {
                if (comb == null)
                    continue;

                if (comb.Factors == null)
                    comb.Factors = new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                foreach (LoadCase lc in _cases)
                {
                    if (lc == null || string.IsNullOrWhiteSpace(lc.Key))
                        continue;

                    if (!comb.Factors.ContainsKey(lc.Key))
                        comb.Factors[lc.Key] = 0.0;
                }
            }
        }

        /// <summary>
        /// Calls MainWindow.MarkProjectDirty directly when the owner is a MainWindow. For other
        /// owners it looks up a method of that name and invokes it with no arguments. With no owner
        /// it does nothing, and any failure is swallowed.
        /// </summary>
        private void TryMarkProjectDirty()
        {
            try
            {
                MainWindow mainWindow = Owner as MainWindow;
                if (mainWindow != null)
                {
                    mainWindow.MarkProjectDirty();
                    return;
                }
            }
            catch
            {
            }

            try
            {
                Window w = Owner;
                if (w == null)
                    return;

                MethodInfo mi = w.GetType().GetMethod("MarkProjectDirty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi != null)
                    mi.Invoke(w, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries the property names in order and sets the first one that is writable and can hold a
        /// LoadCombination. A property that throws on set is passed over and the next name is
        /// tried. It stops after the first successful set.
        /// </summary>
        private void TrySetOwnerActiveCombinationBestEffort(LoadCombination combination)
        {
            if (combination == null)
                return;

            Window owner = Owner;
            if (owner == null)
                return;

            string[] wanted = new string[] { "ActiveCombination", "SelectedCombination", "CurrentCombination", "SelectedLoadCombination" };

            for (int i = 0; i < wanted.Length; i++)
            {
                try
                {
                    PropertyInfo pi = owner.GetType().GetProperty(wanted[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (pi == null || !pi.CanWrite)
                        continue;
                    // IsAssignableFrom also accepts base types, so an object-typed property with
                    // one of these names would be set too.
                    if (!pi.PropertyType.IsAssignableFrom(typeof(LoadCombination)))
                        continue;

                    pi.SetValue(owner, combination, null);
                    break;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Names the new row "Combination n" with the smallest n from 1 not already taken, using a
        /// case-sensitive comparison. With "Combination 1" and "Combination 3" present,
        /// "Combination 2" is used.
        /// </summary>
        private void AddComb_Click(object sender, RoutedEventArgs e)
        {
            TryCommitEdits();
            string baseName = "Combination";
            int n = 1;
            string name = baseName + " " + n.ToString(CultureInfo.InvariantCulture);

            while (_combinations.Any(c => c != null && string.Equals(c.Name, name, StringComparison.Ordinal)))
            {
                n++;
                name = baseName + " " + n.ToString(CultureInfo.InvariantCulture);
            }

            // New rows start as ULS with a 0.0 factor for every current case key.
            LoadCombination comb = new LoadCombination
            {
                Name = name,
                LimitState = CombinationLimitState.ULS
            };

            if (comb.Factors == null)
                comb.Factors = new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (LoadCase lc in _cases)
            {
                if (lc == null || string.IsNullOrWhiteSpace(lc.Key))
                    continue;

                comb.Factors[lc.Key] = 0.0;
            }

            _combinations.Add(comb);

            // Selects and scrolls to the new row, so the next edit and the owner's active
            // combination both land on it.
            CombGrid.SelectedItem = comb;
            CombGrid.ScrollIntoView(comb);

            // The list changed, so the stored-set match and the status text are worked out again.
            RefreshStoredSetLibraryUi(null);
            TryMarkProjectDirty();
            // Adding takes effect at once, so the owner refreshes without Apply.
            RaiseCombinationsApplied();
        }

        /// <summary>
        /// Removes every selected row, or else only the current cell's row. It does nothing when
        /// neither exists.
        /// </summary>
        private void RemoveComb_Click(object sender, RoutedEventArgs e)
        {
            TryCommitEdits();

            List<LoadCombination> selectedItems = CombGrid.SelectedItems.OfType<LoadCombination>().ToList();
            if (selectedItems.Count == 0)
            {
                LoadCombination current = CombGrid.CurrentItem as LoadCombination;
                if (current != null)
                    selectedItems.Add(current);
            }

            if (selectedItems.Count == 0)
                return;

            MessageBoxResult res = MessageBox.Show(
                selectedItems.Count == 1
                    ? string.Format(CultureInfo.InvariantCulture, "Remove combination '{0}'?", selectedItems[0].Name)
                    : string.Format(CultureInfo.InvariantCulture, "Remove {0} combinations?", selectedItems.Count),
                "Remove combinations",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (res != MessageBoxResult.Yes)
                return;

            // A snapshot list is iterated, so removing items does not disturb the loop over
            // SelectedItems.
            foreach (LoadCombination comb in selectedItems)
                _combinations.Remove(comb);

            CombGrid.SelectedItems.Clear();
            CombGrid.Items.Refresh();
            RefreshStoredSetLibraryUi(null);
            TryMarkProjectDirty();
            RaiseCombinationsApplied();
        }

        /// <summary>
        /// Posting at Background priority lets input and binding work queued by the click run
        /// first. The edit that lost focus to the button is then already written back when
        /// ApplyChanges checks names.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ApplyChanges(showInfoMessage: true))
                {
                    CombGrid.Items.Refresh();
                    RefreshStoredSetLibraryUi(null);
                    TryMarkProjectDirty();
                    RaiseCombinationsApplied();
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// DialogResult can be set only on a window opened with ShowDialog. Close() then runs the
        /// Closing handler, which may still show the lock reminder.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
            if (ApplyChanges(showInfoMessage: false))
            {
                RefreshStoredSetLibraryUi(null);
                TryMarkProjectDirty();
                RaiseCombinationsApplied();
                DialogResult = true;
                Close();
            }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Fills missing case keys, calls PruneZeros with 1e-12 on each combination, re-infers
        /// limit states, then validates names. Factor changes stay even when validation fails and
        /// false is returned.
        /// </summary>
        private bool ApplyChanges(bool showInfoMessage)
        {
            TryCommitEdits();

            foreach (LoadCombination comb in _combinations)
            {
                if (comb == null)
                    continue;

                if (comb.Factors == null)
                    comb.Factors = new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                foreach (LoadCase lc in _cases)
                {
                    if (lc == null || string.IsNullOrWhiteSpace(lc.Key))
                        continue;

                    if (!comb.Factors.ContainsKey(lc.Key))
                        comb.Factors[lc.Key] = 0.0;
                }

                comb.PruneZeros(1e-12);
            }

            EnsureLimitStateFilledFromNames();

            // A null row is reported with the same empty-name message.
            if (_combinations.Any(c => c == null || string.IsNullOrWhiteSpace(c.Name)))
            {
                MessageBox.Show("Combination name cannot be empty.", "Load combinations", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Names are trimmed but compared case-sensitively. "ULS 1" and "ULS 1 " clash, while
            // "uls 1" and "ULS 1" do not. Only the first duplicate group is reported.
            var dup = _combinations
                .Where(c => c != null)
                .GroupBy(c => c.Name.Trim(), StringComparer.Ordinal)
                .FirstOrDefault(g => g.Count() > 1);

            if (dup != null)
            {
                MessageBox.Show(
                    string.Format(CultureInfo.InvariantCulture, "Duplicate combination name: '{0}'.", dup.Key),
                    "Load combinations",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            if (showInfoMessage)
            {
                MessageBox.Show("Changes applied.", "Load combinations", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return true;
        }

        /// <summary>
        /// Moves logical focus to the window and clears keyboard focus, so LostFocus bindings push
        /// their text. It then commits the cell, the row, and any item the collection view still
        /// has open for editing. All failures are ignored.
        /// </summary>
        private void TryCommitEdits()
        {
            try
            {
                try
                {
                    FocusManager.SetFocusedElement(this, this);
                    Keyboard.ClearFocus();
                }
                catch
                {
                }

                CombGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                CombGrid.CommitEdit(DataGridEditingUnit.Row, true);

                // The DataGrid edits through the default view of its ItemsSource. That view can
                // still hold an open item after the grid commits.
                IEditableCollectionView icv = CollectionViewSource.GetDefaultView(CombGrid.ItemsSource) as IEditableCollectionView;
                if (icv != null && icv.IsEditingItem)
                    icv.CommitEdit();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only combinations currently set to ULS are reconsidered, and the name's inferred state
        /// wins when it is not ULS. Another state chosen explicitly is never reset. A ULS choice on
        /// a name that infers another state is overwritten on the next call.
        /// </summary>
        private void EnsureLimitStateFilledFromNames()
        {
            foreach (LoadCombination c in _combinations)
            {
                if (c == null)
                    continue;

                if (c.LimitState == CombinationLimitState.ULS)
                {
                    CombinationLimitState inferred = c.InferLimitStateFromName();
                    if (inferred != CombinationLimitState.ULS)
                        c.LimitState = inferred;
                }
            }
        }

        /// <summary>
        /// Replaces the combinations with generated ones after confirmation. With no load cases it
        /// does nothing.
        /// </summary>
        private void AutoGenerate_Click(object sender, RoutedEventArgs e)
        {
            if (_cases == null || _cases.Count == 0)
                return;

            MessageBoxResult r = MessageBox.Show(
                "Replace existing combinations with auto-generated sets?",
                "Auto-generate",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (r != MessageBoxResult.Yes)
                return;

            int spans = 1;
            try
            {
                int maxSpan = 1;
                foreach (LoadCase lc in _cases)
                {
                    string pat;
                    int sp;
                    // Keys that do not parse as pattern plus span are ignored. Only the largest
                    // span found counts.
                    if (lc != null && !string.IsNullOrWhiteSpace(lc.Key) && LoadCase.TryParsePatternAndSpan(lc.Key, out pat, out sp) && sp > maxSpan)
                        maxSpan = sp;
                }
                // Clamps the span count to 1–5. For example, parsed spans 2 and 7 give 5, and no
                // parseable keys give 1.
                spans = Math.Min(5, Math.Max(1, maxSpan));
            }
            catch
            {
                // A failure while parsing keys falls back to a single span rather than stopping
                // generation.
                spans = 1;
            }

            // Determine effective mode explicitly so Simple/Chess merge is applied when requested.
            int modeTag = GetAutoModeTag();

            // Build combinations in one shot (no need to click Apply afterwards)
            if (modeTag == 2)
            {
                // Merge: build both Simple and Chess sets
                global::CombinationAutoGenerator.RebuildMergedSimpleAndChess(_cases, _combinations, spans);
            }
            else
            {
                // Make sure the generator mode matches the dropdown selection before rebuilding
                if (modeTag == 1)
                    global::CombinationAutoGenerator.SetMode(global::CombinationAutoGenerator.AutoCombMode.Simple);
                else
                    global::CombinationAutoGenerator.SetMode(global::CombinationAutoGenerator.AutoCombMode.Chess);

                // The shared collections are passed directly. The grid is rebuilt afterwards from
                // whatever they then contain.
                global::CombinationAutoGenerator.RebuildLikeEditor(_cases, _combinations, spans);
            }
            // Refresh grid so columns and factors are visible immediately
            BuildColumns();
            // Generated names go through the same limit-state inference as user-entered ones.
            EnsureLimitStateFilledFromNames();
            CombGrid.Items.Refresh();
            // The new list is matched against stored sets again, so the status text shows whether
            // it equals a saved set.
            RefreshStoredSetLibraryUi(null);
            TryMarkProjectDirty();

            MessageBox.Show(
                "Combinations generated.",
                "Auto-generate",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Raised after the modal message box is dismissed, so the owner's refresh runs only
            // once the user has closed it.
            RaiseCombinationsApplied();
        }
    }
}
