/*
 * Edits a list of load cases on copies and merges them back into the caller's collection only when
 * Apply or OK succeeds. The constructor clones the given cases into WorkingCases. The grid, the
 * add and remove buttons and the preset selector change only those clones. A commit trims and
 * de-duplicates keys, validates every case, then updates the bound collection by key, adds new
 * cases and drops the rest. Unless an application-wide lock flag is set, the owner window is then
 * reached by reflection to rebuild load combinations, keep IsPrimary flags and refresh its views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using FemBeam.CoreModel;

namespace FemBeam.Views
{
    public partial class LoadCaseManagerWindow : Window
    {
        /// <summary>
        /// Key looked up in Application.Properties. When it holds boolean true, Apply and OK commit
        /// the cases but skip rebuilding the owner's load combinations.
        /// </summary>
        private const string AppProp_LockCombinations = "FemBeam.LockCombinationsFromAutoUpdate";

        /// <summary>
        /// Clones of the caller's cases. The grid edits these, so nothing reaches the caller until
        /// CommitWorkingCasesToOwner succeeds.
        /// </summary>
        public ObservableCollection<LoadCase> WorkingCases { get; }
        /// <summary>
        /// Types offered in the type column, built once in the constructor.
        /// EnsureAllCasesHaveValidType also uses this list as the set of allowed types.
        /// </summary>
        public ObservableCollection<LoadTypeChoice> LoadTypeDisplayOptions { get; private set; }
        /// <summary>
        /// Built-in and saved custom presets. The list is rebuilt in place by ReloadPresetOptions,
        /// so the combo keeps the same collection object.
        /// </summary>
        public ObservableCollection<LcmwPresetOption> PresetOptions { get; private set; }
        public LoadType NewCaseDefaultType { get; set; } = LoadType.Dead;

        /// <summary>
        /// The caller's collection, or a new empty one when null was passed. It changes only in
        /// CommitWorkingCasesToOwner and AutoRebuildCombinationsOnOwnerIfUnlocked.
        /// </summary>
        private readonly ObservableCollection<LoadCase> _boundCases;
        /// <summary>
        /// Set while the preset combo is changed from code, so PresetCombo_SelectionChanged does
        /// not apply a preset's factors to every case.
        /// </summary>
        private bool _suppressPresetSelectionChanged;

        /// <summary>
        /// WorkingCases without null entries, evaluated lazily on each use. Callers that change the
        /// collection while looping call ToList first.
        /// </summary>
        private IEnumerable<LoadCase> WorkingNonNullCases
        {
            get
            {
                if (WorkingCases == null) return Enumerable.Empty<LoadCase>();
                return WorkingCases.Where(c => c != null);
            }
        }

        /// <summary>
        /// A null argument gives an empty bound collection. Null entries are not copied into the
        /// working list.
        /// </summary>
        public LoadCaseManagerWindow(ObservableCollection<LoadCase> cases)
        {
            InitializeComponent();
            // By default WPF formats bound values with en-US. Taking the window language from the
            // current culture makes numbers show and parse with the user's decimal separator.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);

            _boundCases = cases ?? new ObservableCollection<LoadCase>();

            // Each case is cloned so that edits, and a Cancel, leave the caller's objects
            // untouched.
            WorkingCases = new ObservableCollection<LoadCase>(
                _boundCases.Where(c => c != null).Select(c => c.Clone())
            );

            // Only enum values up to and including LoadType.Other in numeric order are offered.
            // Distinct drops names that share one underlying value.
            LoadTypeDisplayOptions = new ObservableCollection<LoadTypeChoice>(
                Enum.GetValues(typeof(LoadType)).Cast<LoadType>().Distinct().Where(t => t <= LoadType.Other).Select(t => new LoadTypeChoice
                {
                    Value = t,
                    Key = t.ToString(),
                    Name = GetLoadTypeDisplayName(t)
                }).ToList()
            );

            PresetOptions = new ObservableCollection<LcmwPresetOption>();
            // Null means no preferred key, so the selection comes from matching the working cases
            // against the presets.
            ReloadPresetOptions(null);
            // Any case whose type is outside the offered list is reset to the first offered type,
            // so the type combo in each row has a matching item.
            EnsureAllCasesHaveValidType();

            DataContext = this;
            // Runs after the grid exists. It swaps the bindings of the six factor columns for ones
            // that accept either decimal separator.
            PatchNumericColumnBindings();

            // Hooks and the owner's state are read in Loaded, because Owner and the visual tree
            // are set up only after construction.
            Loaded += LoadCaseManagerWindow_Loaded;
        }

        private void LoadCaseManagerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Installs the grid-wide handler for type changes once. Later Loaded events do not add
            // it again.
            EnsureHooks();
            TrySyncNewCaseTypeFromMainWindow();
            // Runs again because the sync above may change the new-case type selection, and the
            // cases must fit the list.
            EnsureAllCasesHaveValidType();

            if (NewCaseTypeCombo != null && NewCaseTypeCombo.SelectedIndex < 0)
                NewCaseTypeCombo.SelectedIndex = 0;

            if (PresetCombo != null)
            {
                // Selection from code is suppressed, so this only shows which preset the current
                // factors match and changes no values.
                SelectPresetComboByOption(DetectPresetFromWorkingCases());
                UpdateFactorEditability();
                UpdatePresetActionButtons();
            }

            RefreshGridBestEffort();
        }

        // ---------------- Buttons ----------------

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new InputTextDialog("New load case", "Enter load case name:", "New case") { Owner = this };
            if (dlg.ShowDialog() != true) return;

            var name = (dlg.ResultText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Name cannot be empty.", "Load case", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The type comes from the local combo, else the owner's Loads tab combo, else Dead.
            var type = GetNewCaseTypeBestEffort();
            bool addForAllSpans = GetAddForAllSpansFlag();
            // With the checkbox ticked, one case is made per span. For example, three spans and
            // the name "Live" give keys LIVE1, LIVE2 and LIVE3 when those are free, and names
            // "Live 1", "Live 2" and "Live 3".
            int spanCount = addForAllSpans ? GetSpanCountBestEffort() : 1;
            if (spanCount < 1) spanCount = 1;

            // Keeps letters and digits, upper-cases them and strips trailing digits. "Wind load 2"
            // gives WINDLOAD, so the suffix added below is the only number at the end.
            string baseKey = BuildBaseKeyFromName(name);
            if (string.IsNullOrWhiteSpace(baseKey))
                baseKey = "LC";

            var created = new List<LoadCase>();
            for (int i = 1; i <= spanCount; i++)
            {
                // The suffix search starts at the loop index. Each new case joins WorkingCases
                // before the next search, so keys made in this loop never collide.
                var key = AllocateUniqueKey(baseKey, i, WorkingCases);
                // The span index is read back from the generated key, not taken from the loop
                // counter.
                LoadCase.TryParsePatternAndSpan(key, out _, out int keySpan);

                LoadCase lc = new LoadCase
                {
                    Key = key,
                    SpanIndex = keySpan,
                    Name = (spanCount == 1) ? name : name + " " + i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Type = type,
                    IsPrimary = true
                };

                // The new case gets factors from the selected preset, or type defaults when user
                // values are selected.
                ApplyDefaultsForType(lc, forcePreset: true);

                WorkingCases.Add(lc);
                created.Add(lc);
            }

            if (created.Count > 0 && CasesGrid != null)
            {
                var last = created[created.Count - 1];
                CasesGrid.SelectedItem = last;
                CasesGrid.ScrollIntoView(last);
            }

            RefreshGridBestEffort();
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (CasesGrid == null) return;

            // All selected rows are removed together after a single confirmation.
            var selected = CasesGrid.SelectedItems.Cast<LoadCase>().ToList();
            if (selected.Count == 0) return;

            // Removal is refused when it would leave the list empty. The working list therefore
            // always keeps at least one case after this button.
            if (WorkingCases.Count - selected.Count < 1)
            {
                MessageBox.Show("At least one load case must remain.", "Load cases", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Remove {0} selected case(s)?", selected.Count),
                "Remove", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            foreach (var c in selected)
                WorkingCases.Remove(c);

            RefreshGridBestEffort();
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // A validation failure shows a message and leaves the window open, so nothing further
            // runs.
            if (!CommitWorkingCasesToOwner()) return;

            AutoRebuildCombinationsOnOwnerIfUnlocked();

            try
            {
                var owner = Owner as MainWindow;
                // Apply keeps the window open and asks the main window for a design update. An
                // exception there is ignored.
                owner?.PerformDesignUpdate(false);
            }
            catch { }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CommitWorkingCasesToOwner()) return;

            AutoRebuildCombinationsOnOwnerIfUnlocked();

            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Returns false only when a working case fails validation, and then the bound collection
        /// is unchanged. Matching uses trimmed keys compared case-insensitively. A bound case with
        /// a matching key is updated in place, so other references to it see the new values. A
        /// working case with no match is added as a clone. Bound cases whose keys no longer exist
        /// are removed.
        /// </summary>
        private bool CommitWorkingCasesToOwner()
        {
            if (_boundCases == null || WorkingCases == null) return true;

            // Pending cell text must reach the LoadCase objects before keys are fixed and values
            // validated.
            CommitGridEditsBestEffort();
            AutoFixEmptyAndDuplicateKeysInWorkingCases_Silent();

            string error;
            foreach (var lc in WorkingNonNullCases)
            {
                if (!lc.IsValid(out error))
                {
                    MessageBox.Show(error ?? "Invalid load case.", "Load cases", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            // Maps each key to the first bound case that has it. A later bound case with the same
            // key is dropped in the removal pass below.
            var existingByKey = new Dictionary<string, LoadCase>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _boundCases.Count; i++)
            {
                var x = _boundCases[i];
                if (x == null) continue;

                var k = NormalizeKey(x.Key);
                if (string.IsNullOrWhiteSpace(k)) continue;

                if (!existingByKey.ContainsKey(k))
                    existingByKey.Add(k, x);
            }

            var workingKeysNormalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var wc in WorkingNonNullCases)
            {
                var wk = NormalizeKey(wc.Key);
                if (string.IsNullOrWhiteSpace(wk)) continue;

                workingKeysNormalized.Add(wk);

                // Only the fields listed below are copied. The bound case keeps its object
                // identity, and its key is stored trimmed.
                if (existingByKey.TryGetValue(wk, out var exist) && exist != null)
                {
                    exist.Key = wk;
                    exist.Name = wc.Name;
                    exist.Type = wc.Type;
                    exist.IsPrimary = wc.IsPrimary;
                    exist.Psi0 = wc.Psi0;
                    exist.Psi1 = wc.Psi1;
                    exist.Psi2 = wc.Psi2;
                    exist.PsiCategory = wc.PsiCategory;
                    exist.GammaUlsUnfav = wc.GammaUlsUnfav;
                    exist.GammaUlsFav = wc.GammaUlsFav;
                    exist.GammaSls = wc.GammaSls;
                }
                else
                {
                    var added = wc.Clone();
                    _boundCases.Add(added);
                    // The new clone becomes the canonical object for its key, so the removal pass
                    // keeps it.
                    existingByKey[wk] = added;
                }
            }

            // The loop runs backwards so that RemoveAt never shifts an index that is still to be
            // visited. For example, bound keys "G1" and "g1" with working key "G1" keep the first
            // object and remove the second as non-canonical.
            for (int i = _boundCases.Count - 1; i >= 0; i--)
            {
                var x = _boundCases[i];
                if (x == null)
                {
                    _boundCases.RemoveAt(i);
                    continue;
                }

                var k = NormalizeKey(x.Key);
                if (string.IsNullOrWhiteSpace(k) || !workingKeysNormalized.Contains(k))
                {
                    _boundCases.RemoveAt(i);
                    continue;
                }

                if (existingByKey.TryGetValue(k, out var canonical) && canonical != null && x != canonical)
                    _boundCases.RemoveAt(i);
            }

            RefreshGridBestEffort();
            return true;
        }

        /// <summary>
        /// Every step is reflective and optional. Any exception ends the whole step quietly, after
        /// the cases themselves are already committed.
        /// </summary>
        private void AutoRebuildCombinationsOnOwnerIfUnlocked()
        {
            try
            {
                if (IsCombinationsLockedFromAutoUpdate()) return;

                var owner = Owner;
                if (owner == null) return;

                // The IsPrimary flags are saved before the rebuild. Whatever the generator or the
                // owner's refresh does to them, the saved values are written back afterwards.
                var keepPrimary = CaptureIsPrimaryByKey(_boundCases);

                var combsProp = owner.GetType().GetProperty(
                    "LoadCombinations",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                var combs = combsProp?.GetValue(owner, null) as
                    ObservableCollection<LoadCombination>;

                if (combs != null)
                {
                    // The span count is clamped to 1..5 before the combinations are generated. For
                    // example, 7 spans give 5 and 0 spans give 1.
                    int spanCount = GetOwnerSpanCountBestEffort(owner);
                    if (spanCount < 1) spanCount = 1;
                    if (spanCount > 5) spanCount = 5;

                    CombinationAutoGenerator.RebuildLikeEditor(_boundCases, combs, spanCount);
                    // The owner's active combination is reset to the first one, because the
                    // earlier selection may no longer be in the rebuilt list.
                    TrySetOwnerActiveCombinationToFirst(owner, combs);
                }

                TryInvokeOwnerRefresh(owner);

                var ownerCases = GetOwnerLoadCasesCollectionBestEffort(owner);
                // The flags are restored on the owner's own case collection too. The owner may
                // hold a collection other than _boundCases.
                if (ownerCases != null)
                    RestoreIsPrimaryByKey(ownerCases, keepPrimary);

                RestoreIsPrimaryByKey(_boundCases, keepPrimary);

                // The load views are refreshed once more so they show the restored flags.
                TryInvoke(owner, "RefreshLoadViews");
            }
            catch { }
        }

        /// <summary>
        /// Returns false when there is no Application, the key is missing or the value is not a
        /// boolean.
        /// </summary>
        private static bool IsCombinationsLockedFromAutoUpdate()
        {
            try
            {
                var app = System.Windows.Application.Current;
                if (app == null) return false;

                if (app.Properties.Contains(AppProp_LockCombinations))
                {
                    var v = app.Properties[AppProp_LockCombinations];
                    if (v is bool b) return b;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Counts the owner's SpanItems. If that is missing or empty, it counts the list returned
        /// by GetSpanLengths. If neither gives a positive count, it returns 1.
        /// </summary>
        private static int GetOwnerSpanCountBestEffort(object owner)
        {
            if (owner == null) return 1;

            try
            {
                var p = owner.GetType().GetProperty("SpanItems",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (p?.GetValue(owner, null) is System.Collections.IEnumerable en)
                {
                    int c = 0;
                    // A plain IEnumerable has no Count, so the items are counted by walking them.
                    foreach (var __ in en) c++;
                    if (c > 0) return c;
                }
            }
            catch { }

            try
            {
                var m = owner.GetType().GetMethod("GetSpanLengths",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (m != null)
                {
                    if (m.Invoke(owner, null) is IList<double> len && len.Count > 0)
                        return len.Count;
                }
            }
            catch { }

            return 1;
        }

        /// <summary>
        /// Sets the private field and also the public property when it is writable, so both hold
        /// the same first combination.
        /// </summary>
        private static void TrySetOwnerActiveCombinationToFirst(object owner, ObservableCollection<LoadCombination> combs)
        {
            if (owner == null) return;
            if (combs == null || combs.Count == 0) return;

            var first = combs[0];

            try
            {
                var f = owner.GetType().GetField("_activeCombination",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                f?.SetValue(owner, first);
            }
            catch { }

            try
            {
                var p = owner.GetType().GetProperty("DesignSelectedCombination",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (p != null && p.CanWrite)
                    p.SetValue(owner, first, null);
            }
            catch { }
        }

        /// <summary>
        /// The three owner methods are called in this order. Any of them that is missing is
        /// skipped.
        /// </summary>
        private static void TryInvokeOwnerRefresh(object owner)
        {
            if (owner == null) return;

            TryInvoke(owner, "RebuildLoadCasesWithAll");
            TryInvoke(owner, "RefreshLoadViews");
            TryInvoke(owner, "UpdateDesignAnalysis", new object[] { false });
        }

        /// <summary>
        /// Calls an instance method by name and passes Type.Missing for any parameter not given, so
        /// optional parameters take their defaults. A missing method, an overload match that is
        /// ambiguous or an exception thrown inside the call is ignored.
        /// </summary>
        private static void TryInvoke(object target, string methodName, object[] args = null)
        {
            try
            {
                var m = target.GetType().GetMethod(methodName,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (m == null) return;
                // Parameters past the given arguments are optional: they take their defaults.
                m.Invoke(target, m.GetParameters().Select((p, i) => args != null && i < args.Length ? args[i] : Type.Missing).ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Keys are trimmed and compared case-insensitively. When two cases share a key, the later
        /// one's flag wins.
        /// </summary>
        private static Dictionary<string, bool> CaptureIsPrimaryByKey(IEnumerable<LoadCase> cases)
        {
            var dict = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (cases == null) return dict;

            foreach (var lc in cases)
            {
                if (lc == null) continue;
                var k = NormalizeKey(lc.Key);
                if (string.IsNullOrWhiteSpace(k)) continue;
                dict[k] = lc.IsPrimary;
            }
            return dict;
        }

        /// <summary>
        /// Only cases whose key is in the snapshot are touched. Cases with new keys keep whatever
        /// flag they have now.
        /// </summary>
        private static void RestoreIsPrimaryByKey(IEnumerable<LoadCase> cases, Dictionary<string, bool> snapshot)
        {
            if (cases == null) return;
            if (snapshot == null || snapshot.Count == 0) return;

            foreach (var lc in cases)
            {
                if (lc == null) continue;
                var k = NormalizeKey(lc.Key);
                if (string.IsNullOrWhiteSpace(k)) continue;

                if (snapshot.TryGetValue(k, out var v))
                    lc.IsPrimary = v;
            }
        }

        /// <summary>
        /// Tries the property names in order, then the field names. The first value that is an
        /// ObservableCollection of LoadCase is returned, and otherwise null.
        /// </summary>
        private static ObservableCollection<LoadCase> GetOwnerLoadCasesCollectionBestEffort(object owner)
        {
            if (owner == null) return null;

            var names = new[] { "LoadCases", "WorkingLoadCases", "Cases", "LoadCaseItems" };
            foreach (var n in names)
            {
                try
                {
                    var p = owner.GetType().GetProperty(n,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (p == null) continue;

                    var val = p.GetValue(owner, null) as ObservableCollection<LoadCase>;
                    if (val != null) return val;
                }
                catch { }
            }

            var names2 = new[] { "_loadCases", "LoadCases" };
            foreach (var n in names2)
            {
                try
                {
                    var f = owner.GetType().GetField(n,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (f == null) continue;

                    var val = f.GetValue(owner) as ObservableCollection<LoadCase>;
                    if (val != null) return val;
                }
                catch { }
            }

            return null;
        }

        // ---------------- Preset selector ----------------

        private void ReloadPresetOptions(string preferredKey)
        {
            if (PresetOptions == null)
                PresetOptions = new ObservableCollection<LcmwPresetOption>();

            var options = LoadCasePresets.BuildLcmwPresetOptions(ProjectUserLibraries.GetLcmwCustomPresets());
            PresetOptions.Clear();
            foreach (var option in options)
                PresetOptions.Add(option);

            if (PresetCombo != null)
            {
                LcmwPresetOption selected = null;
                if (!string.IsNullOrWhiteSpace(preferredKey))
                    selected = PresetOptions.FirstOrDefault(x => x != null && string.Equals(x.Key, preferredKey.Trim(), StringComparison.OrdinalIgnoreCase));

                if (selected == null)
                    selected = DetectPresetFromWorkingCases();

                // The selection is made with change events suppressed, so reloading the list never
                // rewrites case factors.
                SelectPresetComboByOption(selected);
            }

            UpdatePresetActionButtons();
        }

        private static string NormalizePresetName(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// A custom preset suggests its own name, so saving overwrites it. A predefined preset
        /// suggests "Copy of" plus its name. User values or no selection suggest "Saved preset".
        /// </summary>
        private string SuggestPresetSaveName()
        {
            var option = GetSelectedPresetOption();
            if (option != null && option.IsCustomUserPreset && !string.IsNullOrWhiteSpace(option.Text))
                return option.Text.Trim();

            if (option != null && !option.IsUserValues && !string.IsNullOrWhiteSpace(option.Text))
                return "Copy of " + option.Text.Trim();

            return "Saved preset";
        }

        private void UpdatePresetActionButtons()
        {
            // Saving is always allowed. Deleting is allowed only for custom user presets, because
            // predefined presets and user values cannot be removed here.
            if (SavePresetButton != null)
                SavePresetButton.IsEnabled = true;

            if (DeletePresetButton != null)
            {
                var option = GetSelectedPresetOption();
                DeletePresetButton.IsEnabled = option != null && option.IsCustomUserPreset;
            }
        }

        private void SavePresetButton_Click(object sender, RoutedEventArgs e)
        {
            // Pending cell edits are committed first so the saved definition holds the values
            // shown in the grid.
            CommitGridEditsBestEffort();

            var dlg = new InputTextDialog("Save preset", "Enter preset name:", SuggestPresetSaveName()) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            string requestedName = NormalizePresetName(dlg.ResultText);
            if (string.IsNullOrWhiteSpace(requestedName))
            {
                MessageBox.Show(this, "Preset name cannot be empty.", "Save preset", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Names are compared trimmed and case-insensitively. Only predefined presets block a
            // name, while a clash with a custom preset leads to the overwrite question below.
            bool usedByPredefined = (PresetOptions ?? new ObservableCollection<LcmwPresetOption>())
                .Any(x => x != null && !x.IsCustomUserPreset && !x.IsUserValues
                          && string.Equals(NormalizePresetName(x.Text), requestedName, StringComparison.OrdinalIgnoreCase));
            if (usedByPredefined)
            {
                MessageBox.Show(this, "That name is already used by a predefined preset. Choose another name.", "Save preset", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var existing = ProjectUserLibraries.FindLcmwCustomPresetByName(requestedName);
            // Reusing the existing key makes the save replace that custom preset instead of adding
            // a second one with the same name.
            string existingKey = existing != null ? existing.Key : null;

            if (existing != null && MessageBox.Show(this, "A saved preset with this name already exists. Overwrite it?",
                "Save preset", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var definition = LoadCasePresets.CreateCustomPresetDefinition(requestedName, WorkingNonNullCases, existingKey);
            ProjectUserLibraries.SaveOrUpdateLcmwCustomPreset(definition);
            TryMarkOwnerProjectDirty();
            // The list is reloaded so the new or renamed preset appears and is selected.
            ReloadPresetOptions(definition.Key);
            UpdateFactorEditability();
        }

        private void DeletePresetButton_Click(object sender, RoutedEventArgs e)
        {
            var option = GetSelectedPresetOption();
            if (option == null || !option.IsCustomUserPreset) return;

            if (MessageBox.Show(this, "Delete saved preset '" + (option.Text ?? option.Key ?? "preset") + "'?",
                "Delete preset", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            ProjectUserLibraries.DeleteLcmwCustomPreset(option.Key);
            TryMarkOwnerProjectDirty();
            ReloadPresetOptions("USER_VALUES");
            // After deleting, the selection is decided by matching the working cases again, so it
            // shows whatever preset their factors still fit.
            SelectPresetComboByOption(DetectPresetFromWorkingCases());
            UpdateFactorEditability();
        }

        private void TryMarkOwnerProjectDirty()
        {
            try
            {
                var owner = Owner as MainWindow;
                owner?.MarkProjectDirty();
            }
            catch { }
        }

        private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressPresetSelectionChanged) return;
            // Only selections made by the user get here. The chosen preset's factors are written
            // into every working case.
            ApplyPresetFromComboToTargets(applyToAll: true, allowGridRefresh: true);
            UpdateFactorEditability();
            UpdatePresetActionButtons();
        }

        /// <summary>
        /// User values, or no selection, change no factors and only commit and refresh the grid.
        /// Any other preset is applied to every case when applyToAll is true. Otherwise it goes to
        /// the selected rows, or to every case when no row is selected.
        /// </summary>
        private void ApplyPresetFromComboToTargets(bool applyToAll, bool allowGridRefresh)
        {
            var selectedOption = GetSelectedPresetOption();
            UpdateFactorEditability();

            if (selectedOption == null || selectedOption.IsUserValues)
            {
                if (!allowGridRefresh) return;
                CommitGridEditsBestEffort();
                RefreshGridBestEffort();
                return;
            }

            var targets = applyToAll
                ? WorkingNonNullCases.ToList()
                : (CasesGrid != null && CasesGrid.SelectedItems.Count > 0
                    ? CasesGrid.SelectedItems.Cast<LoadCase>().Where(x => x != null).ToList()
                    : WorkingNonNullCases.ToList());

            foreach (var lc in targets)
                LoadCasePresets.ApplyLcmwPreset(lc, selectedOption);

            if (!allowGridRefresh) return;
            CommitGridEditsBestEffort();
            RefreshGridBestEffort();
        }

        private LcmwPresetOption GetSelectedPresetOption()
        {
            try
            {
                return PresetCombo?.SelectedItem as LcmwPresetOption;
            }
            catch { return null; }
        }

        /// <summary>
        /// Applies each non-user preset to a clone of every case and compares the result with the
        /// real values. A preset matches when no case would change. Exactly one match is returned.
        /// With zero matches, or several presets giving identical factors, it falls back to user
        /// values, then the default preset, then the first option. An empty case list returns the
        /// default preset first.
        /// </summary>
        private LcmwPresetOption DetectPresetFromWorkingCases()
        {
            if (PresetOptions == null || PresetOptions.Count == 0) return null;

            var userValues = PresetOptions.FirstOrDefault(x => x != null && x.IsUserValues);
            var cases = WorkingNonNullCases.ToList();
            if (cases.Count == 0)
                return LoadCasePresets.GetDefaultLcmwPresetOption() ?? userValues ?? PresetOptions.FirstOrDefault();

            var candidates = new List<LcmwPresetOption>();
            foreach (var option in PresetOptions.Where(x => x != null && !x.IsUserValues))
            {
                bool allMatch = true;
                foreach (var lc in cases)
                {
                    var probe = lc.Clone();
                    LoadCasePresets.ApplyLcmwPreset(probe, option);
                    if (!PresetRelevantValuesMatch(lc, probe))
                    {
                        allMatch = false;
                        break;
                    }
                }

                if (allMatch)
                    candidates.Add(option);
            }

            if (candidates.Count == 1)
                return candidates[0];

            return userValues ?? LoadCasePresets.GetDefaultLcmwPresetOption() ?? PresetOptions.FirstOrDefault();
        }

        /// <summary>
        /// Compares the six factors within an absolute tolerance. The psi category is compared,
        /// trimmed and case-insensitively, only for Live and Snow cases. The load type itself is
        /// not compared.
        /// </summary>
        private static bool PresetRelevantValuesMatch(LoadCase actual, LoadCase expected)
        {
            if (actual == null || expected == null) return false;
            if (!NearlyEqual(actual.Psi0, expected.Psi0)) return false;
            if (!NearlyEqual(actual.Psi1, expected.Psi1)) return false;
            if (!NearlyEqual(actual.Psi2, expected.Psi2)) return false;
            if (!NearlyEqual(actual.GammaUlsUnfav, expected.GammaUlsUnfav)) return false;
            if (!NearlyEqual(actual.GammaUlsFav, expected.GammaUlsFav)) return false;
            if (!NearlyEqual(actual.GammaSls, expected.GammaSls)) return false;

            if (actual.Type == LoadType.Live || actual.Type == LoadType.Snow)
            {
                if (!string.Equals(NormalizePsiCategory(actual.PsiCategory), NormalizePsiCategory(expected.PsiCategory), StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

        private static string NormalizePsiCategory(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Absolute tolerance: 0.35 and 0.35000000001 differ by 1e-11 and count as equal.
        /// </summary>
        private static bool NearlyEqual(double a, double b)
        {
            return Math.Abs(a - b) <= 1e-9;
        }

        /// <summary>
        /// Null means the default preset. The option is then swapped for the instance in
        /// PresetOptions with the same key, because the combo selects by object reference. If
        /// nothing is selected after that, the first item is used.
        /// </summary>
        private void SelectPresetComboByOption(LcmwPresetOption option)
        {
            if (PresetCombo == null) return;

            _suppressPresetSelectionChanged = true;
            try
            {
                if (option == null)
                    option = LoadCasePresets.GetDefaultLcmwPresetOption();

                if (option != null && PresetOptions != null)
                {
                    var found = PresetOptions.FirstOrDefault(x => x != null && string.Equals(x.Key, option.Key, StringComparison.OrdinalIgnoreCase));
                    if (found != null) option = found;
                }

                PresetCombo.SelectedItem = option;

                if (PresetCombo.SelectedIndex < 0 && PresetOptions != null && PresetOptions.Count > 0)
                    PresetCombo.SelectedIndex = 0;
            }
            finally
            {
                // Reset in finally so that an exception during selection cannot leave later user
                // selections ignored.
                _suppressPresetSelectionChanged = false;
            }
        }

        /// <summary>
        /// A preset other than user values makes the six factor columns read-only, and user values
        /// make them editable. Columns are found by binding path, so this still works after
        /// PatchNumericColumnBindings swaps the bindings. The psi category column is not affected.
        /// </summary>
        private void UpdateFactorEditability()
        {
            if (CasesGrid == null || CasesGrid.Columns == null) return;

            bool allowEditing = true;
            var option = GetSelectedPresetOption();
            if (option != null && !option.IsUserValues)
                allowEditing = false;

            var factorBindingNames = new HashSet<string>(StringComparer.Ordinal)
            {
                nameof(LoadCase.Psi0),
                nameof(LoadCase.Psi1),
                nameof(LoadCase.Psi2),
                nameof(LoadCase.GammaUlsUnfav),
                nameof(LoadCase.GammaUlsFav),
                nameof(LoadCase.GammaSls)
            };

            foreach (var dg in CasesGrid.Columns.OfType<DataGridBoundColumn>())
            {
                if (!(dg.Binding is Binding b) || b.Path == null) continue;
                string path = b.Path.Path;
                if (string.IsNullOrWhiteSpace(path)) continue;
                if (!factorBindingNames.Contains(path)) continue;

                dg.IsReadOnly = !allowEditing;
            }

            ApplyFactorGridVisualState(allowEditing);
            UpdatePresetActionButtons();
        }

        /// <summary>
        /// Locked factors are shown with grey fills and border. Editable ones get a white
        /// background.
        /// </summary>
        private void ApplyFactorGridVisualState(bool allowEditing)
        {
            if (CasesGrid == null) return;

            System.Windows.Media.Brush bg = allowEditing
                ? System.Windows.Media.Brushes.White
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 236, 236));

            System.Windows.Media.Brush rowBg = allowEditing
                ? System.Windows.Media.Brushes.White
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 242, 242));

            System.Windows.Media.Brush altBg = allowEditing
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 252, 252))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 232, 232));

            CasesGrid.Background = bg;
            CasesGrid.RowBackground = rowBg;
            CasesGrid.AlternatingRowBackground = altBg;
            CasesGrid.BorderBrush = allowEditing
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(171, 171, 171))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(190, 190, 190));
        }

        // ---------------- Grid hooks ----------------

        private bool _hooksInstalled;
        /// <summary>
        /// Set while defaults are applied after a type change, so combo selection events raised by
        /// that change or by the refresh do not start another round.
        /// </summary>
        private bool _applyingDefaults;

        private void EnsureHooks()
        {
            if (_hooksInstalled) return;

            try
            {
                if (CasesGrid != null)
                {
                    // handledEventsToo is true, so SelectionChanged from combo boxes inside grid
                    // cells is received even after a cell or the combo has marked it handled.
                    CasesGrid.AddHandler(
                        System.Windows.Controls.Primitives.Selector.SelectionChangedEvent,
                        new SelectionChangedEventHandler(GridComboBox_SelectionChanged),
                        true);
                }

                _hooksInstalled = true;
            }
            catch { }
        }

        private void GridComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_applyingDefaults) return;
            // The grid's own row selection raises this event too. Only events from a ComboBox
            // whose data item is a LoadCase go on.
            if (!(e.OriginalSource is ComboBox cb)) return;
            if (!(cb.DataContext is LoadCase lc)) return;

            // Work is deferred at Background priority so the binding has already written the newly
            // chosen type into the case before defaults are applied for it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_applyingDefaults) return;

                CommitGridEditsBestEffort();

                _applyingDefaults = true;
                try
                {
                    ApplyDefaultsForType(lc, forcePreset: true);
                }
                finally
                {
                    _applyingDefaults = false;
                }

                RefreshGridBestEffort();

            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// With forcePreset false nothing happens. Otherwise a locked preset is reapplied, or
        /// defaults for the case's type are used when user values or no preset is selected.
        /// </summary>
        private void ApplyDefaultsForType(LoadCase lc, bool forcePreset)
        {
            if (lc == null) return;
            if (!forcePreset) return;

            var option = GetSelectedPresetOption();
            if (option == null || option.IsUserValues)
            {
                LoadCasePresets.ApplyTypeDefaultsForType(lc);
                return;
            }

            LoadCasePresets.ApplyLcmwPreset(lc, option);
        }

        // ---------------- Keys auto-fix (vnitřní) ----------------

        private static string NormalizeKey(string key) => (key ?? string.Empty).Trim();

        /// <summary>
        /// The first pass trims every key and gives blank keys a new key built from the case name,
        /// for example "Dead load" becomes DEADLOAD1. The second pass groups keys
        /// case-insensitively. The first case in each group keeps its key, and the rest get the
        /// base with trailing digits stripped plus the lowest free suffix. For example, "Q1", "q1",
        /// "Q1" become Q1, Q2 and Q3.
        /// </summary>
        private void AutoFixEmptyAndDuplicateKeysInWorkingCases_Silent()
        {
            if (WorkingCases == null) return;

            for (int i = 0; i < WorkingCases.Count; i++)
            {
                var lc = WorkingCases[i];
                if (lc == null) continue;

                var k = NormalizeKey(lc.Key);

                if (string.IsNullOrWhiteSpace(k))
                {
                    var baseKey = BuildBaseKeyFromName((lc.Name ?? "").Trim());
                    if (string.IsNullOrWhiteSpace(baseKey)) baseKey = "LC";
                    lc.Key = AllocateUniqueKey(baseKey, startSuffix: 1, list: WorkingCases);
                    continue;
                }

                // Ordinal comparison, so only surrounding spaces are changed and the letter case
                // of the key is kept.
                if (!string.Equals(lc.Key, k, StringComparison.Ordinal))
                    lc.Key = k;
            }

            var dupGroups = WorkingNonNullCases
                .GroupBy(x => NormalizeKey(x.Key), StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1)
                .ToList();

            foreach (var g in dupGroups)
            {
                bool first = true;

                foreach (var lc in g)
                {
                    if (first)
                    {
                        first = false;
                        continue;
                    }

                    // Stripping the digits lets the new suffix count from 1 on the same stem
                    // instead of being appended after the old number.
                    var baseKey = StripTrailingDigits(NormalizeKey(lc.Key));
                    if (string.IsNullOrWhiteSpace(baseKey))
                        baseKey = BuildBaseKeyFromName((lc.Name ?? "").Trim());

                    if (string.IsNullOrWhiteSpace(baseKey)) baseKey = "LC";

                    // The set of taken keys is rebuilt on every call, so each renamed case blocks
                    // its new key for the next one in the group.
                    lc.Key = AllocateUniqueKey(baseKey, startSuffix: 1, list: WorkingCases);
                }
            }
        }

        /// <summary>
        /// Letters here include non-ASCII letters. "Snow 2b" gives SNOW2B with nothing stripped,
        /// because the last character is not a digit. An all-digit name such as "123" is returned
        /// as "123", since stripping would leave nothing.
        /// </summary>
        private static string BuildBaseKeyFromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            var chars = (name ?? "").Where(char.IsLetterOrDigit).ToArray();
            var raw = new string(chars).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(raw)) return "";
            return StripTrailingDigits(raw);
        }

        private static string StripTrailingDigits(string s)
        {
            // Null or blank input is returned as is. Input made only of digits is returned trimmed
            // but otherwise unchanged.
            if (string.IsNullOrWhiteSpace(s)) return s;
            s = s.Trim();

            int end = s.Length;
            while (end > 0 && char.IsDigit(s[end - 1])) end--;

            if (end <= 0) return s;
            return s.Substring(0, end);
        }

        /// <summary>
        /// Returns baseKey plus the first suffix, starting at startSuffix but never below 1, that
        /// no non-null case in list already uses, compared trimmed and case-insensitively. For
        /// example, with LC1 and LC2 taken and startSuffix 1, the result is LC3.
        /// </summary>
        private static string AllocateUniqueKey(string baseKey, int startSuffix, IEnumerable<LoadCase> list)
        {
            if (string.IsNullOrWhiteSpace(baseKey)) baseKey = "LC";

            var set = new HashSet<string>(
                list?.Where(x => x != null).Select(x => NormalizeKey(x.Key)).Where(k => !string.IsNullOrWhiteSpace(k))
                ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            int n = Math.Max(1, startSuffix);
            string candidate = baseKey + n.ToString(System.Globalization.CultureInfo.InvariantCulture);

            int guard = 0;
            // The search stops after at most 100000 increments.
            while (set.Contains(candidate) && guard++ < 100000)
            {
                n++;
                candidate = baseKey + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return candidate;
        }

        // ---------------- helpers: types / span count / sync ----------------

        private LoadType GetNewCaseTypeBestEffort()
        {
            // Tries the local type combo's SelectedItem, then its SelectedValue as a LoadType,
            // then its SelectedValue as a G/Q/S key string.
            try
            {
                var combo = FindName("NewCaseTypeCombo") as ComboBox;
                if (combo != null)
                {
                    if (combo.SelectedItem is LoadType lt) return lt;

                    if (combo.SelectedValue is LoadType lv) return lv;

                    if (combo.SelectedValue is string s)
                    {
                        var parsed = ParseLoadTypeKey(s);
                        if (parsed.HasValue) return parsed.Value;
                    }
                }
            }
            catch { }

            try
            {
                var owner = Owner;
                if (owner != null)
                {
                    // Falls back to the owner's Loads tab combo, read by field name, whose
                    // selected value is a G/Q/S key.
                    var fi = owner.GetType().GetField(
                        "LoadTypeCombo_LoadsTab",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                    var cb = fi?.GetValue(owner) as ComboBox;
                    if (cb != null)
                    {
                        var key = cb.SelectedValue as string;
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            var parsed = ParseLoadTypeKey(key);
                            if (parsed.HasValue) return parsed.Value;
                        }
                    }
                }
            }
            catch { }

            return LoadType.Dead;
        }

        /// <summary>
        /// Copies the owner's Loads tab type into the local combo only when it parses as G, Q or S.
        /// Otherwise the local selection stays as it is.
        /// </summary>
        private void TrySyncNewCaseTypeFromMainWindow()
        {
            try
            {
                var localCombo = FindName("NewCaseTypeCombo") as ComboBox;
                if (localCombo == null) return;

                var owner = Owner;
                if (owner == null) return;

                var fi = owner.GetType().GetField(
                    "LoadTypeCombo_LoadsTab",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                var ownerCombo = fi?.GetValue(owner) as ComboBox;
                if (ownerCombo != null)
                {
                    var key = ownerCombo.SelectedValue as string;
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        var parsed = ParseLoadTypeKey(key);
                        if (parsed.HasValue)
                            localCombo.SelectedValue = parsed.Value;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only G, Q and S are recognised, trimmed and in any letter case. Any other key gives
        /// null, so callers keep their fallback.
        /// </summary>
        private static LoadType? ParseLoadTypeKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            key = key.Trim().ToUpperInvariant();

            if (key == "G") return LoadType.Dead;
            if (key == "Q") return LoadType.Live;
            if (key == "S") return LoadType.Snow;

            return null;
        }

        private bool GetAddForAllSpansFlag()
        {
            try
            {
                var cb = FindName("AddForAllSpansCheckBox") as CheckBox;
                return cb?.IsChecked == true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Counts the owner's SpanProfiles, else the list from GetSpanLengths_ForAdvancedDesign,
        /// else returns 1. This is not the source used for rebuilding combinations, and the result
        /// is not clamped to 5.
        /// </summary>
        private int GetSpanCountBestEffort()
        {
            try
            {
                var owner = Owner;
                if (owner != null)
                {
                    var prop = owner.GetType().GetProperty(
                        "SpanProfiles",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                    if (prop != null)
                    {
                        var val = prop.GetValue(owner, null) as System.Collections.IEnumerable;
                        if (val != null)
                        {
                            int c = 0;
                            foreach (var __ in val) c++;
                            if (c > 0) return c;
                        }
                    }

                    var m = owner.GetType().GetMethod(
                        "GetSpanLengths_ForAdvancedDesign",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                    if (m != null)
                    {
                        if (m.Invoke(owner, null) is IList<double> len && len.Count > 0)
                            return len.Count;
                    }
                }
            }
            catch { }

            return 1;
        }

        private void PatchNumericColumnBindings()
        {
            if (CasesGrid == null || CasesGrid.Columns == null) return;

            var factorBindingNames = new HashSet<string>(StringComparer.Ordinal)
            {
                nameof(LoadCase.Psi0),
                nameof(LoadCase.Psi1),
                nameof(LoadCase.Psi2),
                nameof(LoadCase.GammaUlsUnfav),
                nameof(LoadCase.GammaUlsFav),
                nameof(LoadCase.GammaSls),
            };

            foreach (var dg in CasesGrid.Columns.OfType<DataGridBoundColumn>())
            {
                if (!(dg.Binding is Binding b) || b.Path == null) continue;

                string path = b.Path.Path;
                if (string.IsNullOrWhiteSpace(path)) continue;
                if (!factorBindingNames.Contains(path)) continue;

                // The new binding writes back when the cell loses focus. A null target shows as 0.
                // The converter receives the current culture. Parse exceptions become validation
                // errors on the cell instead of escaping to the application.
                dg.Binding = new Binding(path)
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                    TargetNullValue = 0.0,
                    Converter = new BothDecimalSeparatorConverter(),
                    ConverterCulture = System.Globalization.CultureInfo.CurrentCulture,
                    ValidatesOnExceptions = true,
                    NotifyOnValidationError = true
                };
            }
        }

        /// <summary>
        /// Any case whose type is not in the offered list is changed to the first offered type.
        /// </summary>
        private void EnsureAllCasesHaveValidType()
        {
            if (WorkingCases == null || LoadTypeDisplayOptions == null || LoadTypeDisplayOptions.Count == 0)
                return;

            var allowed = new HashSet<LoadType>(LoadTypeDisplayOptions.Select(x => x.Value));
            var fallback = LoadTypeDisplayOptions[0].Value;

            foreach (var lc in WorkingNonNullCases)
            {
                if (!allowed.Contains(lc.Type))
                    lc.Type = fallback;
            }
        }

        /// <summary>
        /// Dead, Live and Snow get readable names. Every other value shows its enum name.
        /// </summary>
        private static string GetLoadTypeDisplayName(LoadType t)
        {
            switch (t)
            {
                case LoadType.Dead: return "Dead Load";
                case LoadType.Live: return "Live Load";
                case LoadType.Snow: return "Snow Load";
                default: return t.ToString();
            }
        }

        /// <summary>
        /// Commits the cell first and then the row, so typed text reaches the LoadCase before
        /// values are read. An exception from either step is ignored.
        /// </summary>
        private void CommitGridEditsBestEffort()
        {
            try { CasesGrid?.CommitEdit(DataGridEditingUnit.Cell, true); } catch { }
            try { CasesGrid?.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
        }

        /// <summary>
        /// Re-reads every row so values changed from code show up in the grid.
        /// </summary>
        private void RefreshGridBestEffort()
        {
            try { CasesGrid?.Items?.Refresh(); } catch { }
        }
    }
}
