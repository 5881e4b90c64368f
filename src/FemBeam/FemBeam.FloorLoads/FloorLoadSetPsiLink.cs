/*
 * Keeps a process-wide, case-insensitive map from floor load set names to ψ category keys, and
 * pushes a chosen category onto the main window's load patterns and load cases. Names are trimmed,
 * and category inputs are reduced to a recognized key or null before storage, so the map holds
 * only non-blank names with recognized keys. A set with no entry falls back to reading its own
 * name as a category. Applying a category finds the main window, updates matching Live or Snow
 * items through reflection on conventional member names, then, if anything changed, rebuilds
 * combinations unless locked, calls refresh methods by name and updates open load case manager
 * windows. Every reflective step swallows exceptions, so a missing member only skips that step.
 */
using FemBeam.CoreModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace FemBeam.FloorLoads
{
    public static class FloorLoadSetPsiLink
    {
        /// <summary>
        /// Shared state mapping load set name to category key, compared ignoring case so "Floor 1"
        /// and "floor 1" share one entry. It is written only by SetPsiCategoryForLoadSet,
        /// RenameLoadSet and ImportCategories, and each of them stores normalized, non-blank keys.
        /// </summary>
        private static readonly Dictionary<string, string> _categoryByLoadSetName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Application.Properties key read by IsCombinationsLockedFromAutoUpdate; a stored bool
        /// true blocks combination rebuilds.
        /// </summary>
        private const string AppProp_LockCombinations = "FemBeam.LockCombinationsFromAutoUpdate";

        private static bool _syncSelectedLoadSetCategoryToLoadCases = false;

        /// <summary>
        /// Display text for the blank-key option; NormalizeCategoryKey maps this text back to null,
        /// so choosing it in a list clears the category.
        /// </summary>
        public const string NoCategoryText = "— no ψ category —";

        /// <summary>
        /// The first entry has an empty key and stands for no category; every other entry uses the
        /// same string as key and text. Keys beginning with "Kategori H" are the ones
        /// IsRoofCategory treats as roof categories.
        /// </summary>
        private static readonly List<FloorLoadSetPsiCategoryOption> _categoryOptions = new List<FloorLoadSetPsiCategoryOption>
        {
            new FloorLoadSetPsiCategoryOption { Key = string.Empty, Text = NoCategoryText },
            new FloorLoadSetPsiCategoryOption { Key = "Kategori A – Boliger", Text = "Kategori A – Boliger" },
            new FloorLoadSetPsiCategoryOption { Key = "Kategori B – Kontorer", Text = "Kategori B – Kontorer" },
            new FloorLoadSetPsiCategoryOption { Key = "Kategori C – Forsamling", Text = "Kategori C – Forsamling" },
            new FloorLoadSetPsiCategoryOption { Key = "Kategori D – Butikker", Text = "Kategori D – Butikker" },
            new FloorLoadSetPsiCategoryOption { Key = "Kategori E – Lager", Text = "Kategori E – Lager" },
            new FloorLoadSetPsiCategoryOption { Key = "Kategori F – Parkering (≤30kN)", Text = "Kategori F – Parkering (≤30kN)" },
            new FloorLoadSetPsiCategoryOption { Key = "Kategori G – Parkering (≤160kN)", Text = "Kategori G – Parkering (≤160kN)" },
            new FloorLoadSetPsiCategoryOption { Key = "Kategori H1 – Tak Snølast", Text = "Kategori H1 – Tak Snølast" },
            new FloorLoadSetPsiCategoryOption { Key = "Kategori H2 – Tak Vindlaster", Text = "Kategori H2 – Tak Vindlaster" },
            new FloorLoadSetPsiCategoryOption { Key = "Kategori H3 – Tak Temperatur", Text = "Kategori H3 – Tak Temperatur" }
        };

        public static IReadOnlyList<FloorLoadSetPsiCategoryOption> CategoryOptions => _categoryOptions;

        public static IEnumerable<string> StandardCategoryKeys
        {
            get
            {
                // Skips the blank no-category entry, yielding the ten remaining keys in list
                // order.
                return _categoryOptions
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                    .Select(x => x.Key);
            }
        }

        /// <summary>
        /// OFF by default.
        /// </summary>
        public static bool SyncSelectedLoadSetCategoryToLoadCases
        {
            get => _syncSelectedLoadSetCategoryToLoadCases;
            set => _syncSelectedLoadSetCategoryToLoadCases = value;
        }

        public static string NormalizeLoadSetName(string value)
        {
            // Trims only, turning null into empty, so callers test IsNullOrWhiteSpace afterwards;
            // case is kept because the map itself ignores case.
            value = (value ?? string.Empty).Trim();
            return value;
        }

        public static string NormalizeCategoryKey(string value)
        {
            // Returns a standard key or null. Blank input and the no-category text both give null.
            value = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (string.Equals(value, NoCategoryText, StringComparison.OrdinalIgnoreCase))
                return null;

            // Each option is compared, trimmed and ignoring case, against its key and then its
            // text, so " kategori b – kontorer " returns "Kategori B – Kontorer".
            for (int i = 0; i < _categoryOptions.Count; i++)
            {
                var opt = _categoryOptions[i];
                if (opt == null)
                    continue;

                if (string.Equals((opt.Key ?? string.Empty).Trim(), value, StringComparison.OrdinalIgnoreCase))
                    return string.IsNullOrWhiteSpace(opt.Key) ? null : opt.Key;

                // A match on the blank first option, by key or by text, yields null rather than
                // its empty key.
                if (string.Equals((opt.Text ?? string.Empty).Trim(), value, StringComparison.OrdinalIgnoreCase))
                    return string.IsNullOrWhiteSpace(opt.Key) ? null : opt.Key;
            }

            // A value outside the list survives only if the presets lookup accepts it, and is then
            // returned trimmed with the caller's casing; anything else becomes null.
            BuildingCategoryPsiPresets.PsiSet preset;
            if (BuildingCategoryPsiPresets.TryGet(value, out preset) && preset != null)
                return value;

            return null;
        }

        public static string GetPsiCategoryForLoadSet(string loadSetName)
        {
            // An explicit mapping wins; otherwise the load set name itself is tried as a category,
            // so a set named after a standard category resolves to it without a map entry.
            loadSetName = NormalizeLoadSetName(loadSetName);
            if (string.IsNullOrWhiteSpace(loadSetName))
                return null;

            string raw;
            // Stored values are normalized again on read, so the result is always a recognized key
            // or null.
            if (_categoryByLoadSetName.TryGetValue(loadSetName, out raw))
                return NormalizeCategoryKey(raw);

            return NormalizeCategoryKey(loadSetName);
        }

        public static void SetPsiCategoryForLoadSet(string loadSetName, string categoryKey)
        {
            loadSetName = NormalizeLoadSetName(loadSetName);
            // The category is normalized before the name check; a category that normalizes to null
            // removes any entry instead of storing a blank value.
            categoryKey = NormalizeCategoryKey(categoryKey);
            if (string.IsNullOrWhiteSpace(loadSetName))
                return;

            if (string.IsNullOrWhiteSpace(categoryKey))
            {
                _categoryByLoadSetName.Remove(loadSetName);
                return;
            }

            _categoryByLoadSetName[loadSetName] = categoryKey;
        }

        public static void RenameLoadSet(string oldName, string newName)
        {
            oldName = NormalizeLoadSetName(oldName);
            newName = NormalizeLoadSetName(newName);

            // Names equal ignoring case are a no-op because both already address the same map
            // entry.
            if (string.IsNullOrWhiteSpace(oldName) ||
                string.IsNullOrWhiteSpace(newName) ||
                string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
                return;

            string currentCategory;
            // An explicit entry is moved, overwriting any entry already under newName; a blank
            // stored value is simply dropped.
            if (_categoryByLoadSetName.TryGetValue(oldName, out currentCategory))
            {
                _categoryByLoadSetName.Remove(oldName);

                if (!string.IsNullOrWhiteSpace(currentCategory))
                    _categoryByLoadSetName[newName] = currentCategory;

                return;
            }

            // Without an entry, a category implied by the old name is pinned to the new name, so
            // renaming a set called "Kategori A – Boliger" to "Level 2" keeps category A.
            currentCategory = NormalizeCategoryKey(oldName);
            if (!string.IsNullOrWhiteSpace(currentCategory))
                _categoryByLoadSetName[newName] = currentCategory;
        }

        public static void RemoveLoadSet(string loadSetName)
        {
            loadSetName = NormalizeLoadSetName(loadSetName);
            if (string.IsNullOrWhiteSpace(loadSetName))
                return;

            // Only the explicit entry goes; a name that is itself a category still resolves
            // through the name fallback in GetPsiCategoryForLoadSet.
            _categoryByLoadSetName.Remove(loadSetName);
        }

        public static Dictionary<string, string> ExportCategories()
        {
            // Returns a copy with the same case-insensitive comparer, so changes to the result do
            // not touch the shared map.
            return new Dictionary<string, string>(_categoryByLoadSetName, StringComparer.OrdinalIgnoreCase);
        }

        public static void ImportCategories(IDictionary<string, string> categories)
        {
            // Replaces the whole map: it is cleared first, so a null argument leaves it empty.
            _categoryByLoadSetName.Clear();
            if (categories == null)
                return;

            foreach (var kv in categories)
            {
                // Pairs with a blank name or an unrecognized category are skipped; names differing
                // only by case collapse into one entry, with the later pair winning.
                var name = NormalizeLoadSetName(kv.Key);
                var key = NormalizeCategoryKey(kv.Value);
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(key))
                    continue;

                _categoryByLoadSetName[name] = key;
            }
        }

        public static bool IsRoofCategory(string categoryKey)
        {
            categoryKey = NormalizeCategoryKey(categoryKey);
            if (string.IsNullOrWhiteSpace(categoryKey))
                return false;

            // Roof means a recognized key starting with "Kategori H" (H1 to H3); blank or
            // unrecognized input is neither roof nor imposed.
            return categoryKey.StartsWith("Kategori H", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsImposedCategory(string categoryKey)
        {
            categoryKey = NormalizeCategoryKey(categoryKey);
            if (string.IsNullOrWhiteSpace(categoryKey))
                return false;

            // True for any recognized non-roof key, A through G.
            return !IsRoofCategory(categoryKey);
        }

        public static string GetCategoryDisplayForLoadSet(string loadSetName)
        {
            var cat = GetPsiCategoryForLoadSet(loadSetName);
            return string.IsNullOrWhiteSpace(cat) ? NoCategoryText : cat;
        }

        public static string BuildPreviewText(FloorLoadSet set)
        {
            if (set == null)
                return string.Empty;

            // Loads are printed with invariant culture and at most two decimals, e.g. 1.5, 2 and
            // 0.8 give "Gp=1.5  Q=2  S=0.8"; ψ is appended only when the set resolves to a
            // category.
            var cat = GetPsiCategoryForLoadSet(set.Name);
            if (string.IsNullOrWhiteSpace(cat))
                return string.Format(CultureInfo.InvariantCulture,
                    "Gp={0:0.##}  Q={1:0.##}  S={2:0.##}",
                    set.Gp_kNpm2, set.Qk_kNpm2, set.Sk_kNpm2);

            return string.Format(CultureInfo.InvariantCulture,
                "Gp={0:0.##}  Q={1:0.##}  S={2:0.##}  ψ={3}",
                set.Gp_kNpm2, set.Qk_kNpm2, set.Sk_kNpm2, cat);
        }

        public static bool TryApplyLoadSetCategoryToLoadCases(Window contextWindow, string loadSetName)
        {
            // The category comes from the explicit map or the name fallback; a set without one
            // makes the call return false.
            return TryApplyCategoryToLoadCases(contextWindow, GetPsiCategoryForLoadSet(loadSetName));
        }

        /// <summary>
        /// Returns true only when at least one pattern or case was changed; a blank or unrecognized
        /// category, or no main window, returns false before anything is touched.
        /// </summary>
        public static bool TryApplyCategoryToLoadCases(Window contextWindow, string categoryKey)
        {
            categoryKey = NormalizeCategoryKey(categoryKey);
            if (string.IsNullOrWhiteSpace(categoryKey))
                return false;

            var owner = FindMainWindowBestEffort(contextWindow);
            if (owner == null)
                return false;

            // Roof categories target Snow load types, all others Live; items of any other type are
            // left unchanged.
            var targetType = IsRoofCategory(categoryKey) ? LoadType.Snow : LoadType.Live;
            bool any = false;

            // Patterns are updated before cases; both sequences are found by reflection on the
            // owner and may be empty.
            foreach (var pattern in GetOwnerLoadPatternsBestEffort(owner))
            {
                if (pattern == null) continue;
                if (pattern.Type != targetType) continue;
                if (LoadCasePresets.ApplyPsiCategory(pattern, categoryKey))
                    any = true;
            }

            foreach (var lc in GetOwnerLoadCasesBestEffort(owner))
            {
                if (lc == null) continue;
                if (lc.Type != targetType) continue;
                if (LoadCasePresets.ApplyPsiCategory(lc, categoryKey))
                    any = true;
            }

            // When nothing changed, no rebuild or refresh runs.
            if (!any)
                return false;

            // Combinations are rebuilt first, then owner methods are called by name in this order;
            // a method that is missing or has a different parameter count is skipped, and the
            // trailing false is passed as its single argument.
            TryRebuildCombinations(owner);
            TryInvoke(owner, "RebuildLoadCasesWithAll");
            TryInvoke(owner, "RefreshLoadViews");
            TryInvoke(owner, "UpdateDesignAnalysis", false);
            TryInvoke(owner, "PerformDesignUpdate", false);

            // Open manager windows get the same category and load type so their working cases stay
            // in line with the owner's.
            TryUpdateOpenLoadCaseManagerWindows(owner, categoryKey, targetType);

            return true;
        }

        private static Window FindMainWindowBestEffort(Window contextWindow)
        {
            // Walks the Owner chain from contextWindow first, then scans the application's open
            // windows; a window matches only when its runtime type name is exactly "MainWindow".
            for (var w = contextWindow; w != null; w = w.Owner)
            {
                if (string.Equals(w.GetType().Name, "MainWindow", StringComparison.Ordinal))
                    return w;
            }

            try
            {
                var app = Application.Current;
                if (app != null)
                {
                    foreach (Window w in app.Windows)
                    {
                        if (w == null) continue;
                        if (string.Equals(w.GetType().Name, "MainWindow", StringComparison.Ordinal))
                            return w;
                    }
                }
            }
            catch { }

            return null;
        }

        private static IEnumerable<LoadCase> GetOwnerLoadCasesBestEffort(object owner)
        {
            if (owner == null)
                return Enumerable.Empty<LoadCase>();

            // Properties are probed before fields, each in the listed order, and the first value
            // that is an IEnumerable<LoadCase> wins; lookup or getter exceptions just move on to
            // the next name.
            var propNames = new[] { "LoadCases", "WorkingLoadCases", "Cases", "LoadCaseItems" };
            foreach (var propName in propNames)
            {
                try
                {
                    var pi = owner.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (pi == null) continue;
                    var value = pi.GetValue(owner, null) as IEnumerable<LoadCase>;
                    if (value != null) return value;
                }
                catch { }
            }

            var fieldNames = new[] { "_cases", "_loadCases", "LoadCases" };
            foreach (var fieldName in fieldNames)
            {
                try
                {
                    var fi = owner.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fi == null) continue;
                    var value = fi.GetValue(owner) as IEnumerable<LoadCase>;
                    if (value != null) return value;
                }
                catch { }
            }

            // Returns an empty sequence rather than null, so callers can enumerate without checks.
            return Enumerable.Empty<LoadCase>();
        }

        private static IEnumerable<LoadPattern> GetOwnerLoadPatternsBestEffort(object owner)
        {
            if (owner == null)
                return Enumerable.Empty<LoadPattern>();

            // Same probing scheme as for load cases, using pattern member names.
            var propNames = new[] { "LoadPatternsBase", "LoadPatterns", "Patterns" };
            foreach (var propName in propNames)
            {
                try
                {
                    var pi = owner.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (pi == null) continue;
                    var value = pi.GetValue(owner, null) as IEnumerable<LoadPattern>;
                    if (value != null) return value;
                }
                catch { }
            }

            var fieldNames = new[] { "_patterns", "LoadPatternsBase" };
            foreach (var fieldName in fieldNames)
            {
                try
                {
                    var fi = owner.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fi == null) continue;
                    var value = fi.GetValue(owner) as IEnumerable<LoadPattern>;
                    if (value != null) return value;
                }
                catch { }
            }

            return Enumerable.Empty<LoadPattern>();
        }

        /// <summary>
        /// Requires an ICollection&lt;LoadCombination&gt;, not just a sequence, and returns null
        /// rather than empty when nothing fits; TryRebuildCombinations treats null as nothing to
        /// rebuild.
        /// </summary>
        private static ICollection<LoadCombination> GetOwnerCombinationsBestEffort(object owner)
        {
            if (owner == null)
                return null;

            var propNames = new[] { "LoadCombinations", "Combinations" };
            foreach (var propName in propNames)
            {
                try
                {
                    var pi = owner.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (pi == null) continue;
                    var value = pi.GetValue(owner, null) as ICollection<LoadCombination>;
                    if (value != null) return value;
                }
                catch { }
            }

            var fieldNames = new[] { "_combinations", "LoadCombinations" };
            foreach (var fieldName in fieldNames)
            {
                try
                {
                    var fi = owner.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fi == null) continue;
                    var value = fi.GetValue(owner) as ICollection<LoadCombination>;
                    if (value != null) return value;
                }
                catch { }
            }

            return null;
        }

        private static void TryRebuildCombinations(object owner)
        {
            if (owner == null)
                return;

            // If the user explicitly locked combination generation, do not overwrite custom combinations
            // just because a category/load manager event happened. Load cases can still update.
            if (IsCombinationsLockedFromAutoUpdate())
                return;

            try
            {
                // Null cases are dropped and the sequence is materialized once before the rebuild.
                var cases = GetOwnerLoadCasesBestEffort(owner).Where(x => x != null).ToList();
                var combos = GetOwnerCombinationsBestEffort(owner);
                // No cases or no combination collection means the existing combinations are left
                // as they are.
                if (cases.Count == 0 || combos == null)
                    return;

                int spans = GetOwnerSpanCountBestEffort(owner);
                // Span count is clamped to 1..50, so 0 becomes 1 and 72 becomes 50.
                if (spans < 1) spans = 1;
                if (spans > 50) spans = 50;

                // Same deterministic rebuild path as Combination Editor.
                CombinationAutoGenerator.RebuildLikeEditor(cases, combos, spans);
            }
            catch
            {
                // best effort; Load Case Manager / Combination Editor will still be available manually.
            }
        }

        /// <summary>
        /// Only a stored bool counts; a missing entry, a non-bool value or no running application
        /// means unlocked.
        /// </summary>
        private static bool IsCombinationsLockedFromAutoUpdate()
        {
            try
            {
                var app = Application.Current;
                if (app == null)
                    return false;

                // MainWindow stores the toggle directly on Application.Properties.
                if (app.Properties.Contains(AppProp_LockCombinations))
                {
                    var value = app.Properties[AppProp_LockCombinations];
                    if (value is bool)
                        return (bool)value;
                }
            }
            catch { }

            return false;
        }

        private static int GetOwnerSpanCountBestEffort(object owner)
        {
            if (owner == null)
                return 1;

            try
            {
                // Counts SpanItems elements first; an absent, empty or throwing SpanItems falls
                // through to GetSpanLengths.
                var spansProp = owner.GetType().GetProperty("SpanItems", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var en = spansProp != null ? spansProp.GetValue(owner, null) as IEnumerable : null;
                if (en != null)
                {
                    int count = 0;
                    foreach (var _ in en)
                        count++;

                    if (count > 0)
                        return count;
                }
            }
            catch { }

            try
            {
                var mi = owner.GetType().GetMethod("GetSpanLengths", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi != null)
                {
                    // The return value must be an IList<double>; any other type is ignored and the
                    // result falls back to 1, so the count is always at least 1.
                    var result = mi.Invoke(owner, null) as IList<double>;
                    if (result != null && result.Count > 0)
                        return result.Count;
                }
            }
            catch { }

            return 1;
        }

        private static void TryUpdateOpenLoadCaseManagerWindows(object owner, string categoryKey, LoadType targetType)
        {
            try
            {
                var app = Application.Current;
                if (app == null)
                    return;

                // Only windows whose runtime type name is exactly LoadCaseManagerWindow are
                // touched.
                foreach (Window w in app.Windows)
                {
                    if (w == null) continue;
                    if (!string.Equals(w.GetType().Name, "LoadCaseManagerWindow", StringComparison.Ordinal))
                        continue;

                    try
                    {
                        // Skips manager windows owned by some other window than owner; windows
                        // with no owner are still updated.
                        if (owner is Window && w.Owner != null && !ReferenceEquals(w.Owner, owner))
                            continue;
                    }
                    catch { }

                    // Each window has its own try, so a failure in one window does not stop the
                    // others.
                    try
                    {
                        var workingProp = w.GetType().GetProperty("WorkingCases", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        var cases = workingProp != null ? workingProp.GetValue(w, null) as IEnumerable<LoadCase> : null;
                        if (cases == null)
                            continue;

                        // Same load type filter as in TryApplyCategoryToLoadCases, but whether
                        // anything changed is ignored here.
                        foreach (var lc in cases)
                        {
                            if (lc == null) continue;
                            if (lc.Type != targetType) continue;
                            LoadCasePresets.ApplyPsiCategory(lc, categoryKey);
                        }

                        try
                        {
                            // The detected preset is fed back into the preset combo, and only when
                            // both methods exist.
                            var detectMi = w.GetType().GetMethod("DetectPresetFromWorkingCases", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            var selectMi = w.GetType().GetMethod("SelectPresetComboByOption", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (detectMi != null && selectMi != null)
                            {
                                var opt = detectMi.Invoke(w, null);
                                selectMi.Invoke(w, new object[] { opt });
                            }
                        }
                        catch { }

                        TryInvoke(w, "UpdateFactorEditability");
                        TryInvoke(w, "RefreshGridBestEffort");
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void TryInvoke(object target, string methodName, params object[] args)
        {
            if (target == null || string.IsNullOrWhiteSpace(methodName))
                return;

            try
            {
                // Picks the first instance method, public or not, with the given name and
                // parameter count; argument types are not checked, so a type mismatch throws
                // inside Invoke and is swallowed.
                var mi = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == args.Length);
                if (mi != null)
                    mi.Invoke(target, args);
            }
            catch { }
        }
    }
}
