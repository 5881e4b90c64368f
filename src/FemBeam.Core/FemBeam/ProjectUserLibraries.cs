using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FemBeam.CoreModel;
using Newtonsoft.Json;

namespace FemBeam
{
    /// <summary>
    /// The user's libraries that outlive a project: stored combination sets (whole combination lists saved
    /// by name in the combination editor) and the load case manager's custom ψ/γ presets. Each library is a
    /// JSON file under the user's local application data (FemBeam folder), read on every call so that all
    /// windows see the same state. The active set name belongs to the open project and is kept in memory.
    /// </summary>
    public static class ProjectUserLibraries
    {
        private static string _activeCombinationSetName;

        public static string StoredCombinationSetsPath
        {
            get { return Path.Combine(LibraryFolder, "stored_combination_sets.json"); }
        }

        public static string LcmwCustomPresetsPath
        {
            get { return Path.Combine(LibraryFolder, "load_case_presets.json"); }
        }

        private static string LibraryFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FemBeam");
            }
        }

        // ---------------- Stored combination sets ----------------

        public static LoadCombination CloneCombination(LoadCombination c)
        {
            if (c == null) return null;

            LoadCombination copy = new LoadCombination
            {
                Name = c.Name,
                FullName = c.FullName,
                LimitState = c.LimitState,
                Factors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            };

            if (c.Factors != null)
            {
                foreach (KeyValuePair<string, double> kv in c.Factors)
                    copy.Factors[kv.Key] = kv.Value;
            }

            return copy;
        }

        public static IReadOnlyList<StoredCombinationSet> GetStoredCombinationSets()
        {
            return ReadList<StoredCombinationSet>(StoredCombinationSetsPath)
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name))
                .Select(x => x.Clone())
                .ToList();
        }

        public static StoredCombinationSet FindStoredCombinationSetByName(string name)
        {
            string wanted = NormalizeName(name);
            if (wanted.Length == 0) return null;

            return GetStoredCombinationSets().FirstOrDefault(x =>
                string.Equals(NormalizeName(x.Name), wanted, StringComparison.OrdinalIgnoreCase));
        }

        public static void SaveOrUpdateStoredCombinationSet(StoredCombinationSet set)
        {
            if (set == null || NormalizeName(set.Name).Length == 0) return;

            List<StoredCombinationSet> sets = GetStoredCombinationSets().ToList();
            StoredCombinationSet copy = set.Clone();
            copy.Name = NormalizeName(set.Name);

            int index = sets.FindIndex(x => string.Equals(NormalizeName(x.Name), copy.Name, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                sets[index] = copy;
            else
                sets.Add(copy);

            WriteList(StoredCombinationSetsPath, sets);
        }

        public static void DeleteStoredCombinationSet(string name)
        {
            string wanted = NormalizeName(name);
            List<StoredCombinationSet> sets = GetStoredCombinationSets().ToList();
            int removed = sets.RemoveAll(x => string.Equals(NormalizeName(x.Name), wanted, StringComparison.OrdinalIgnoreCase));
            if (removed == 0) return;

            WriteList(StoredCombinationSetsPath, sets);

            if (string.Equals(NormalizeName(_activeCombinationSetName), wanted, StringComparison.OrdinalIgnoreCase))
                _activeCombinationSetName = null;
        }

        /// <summary>
        /// Takes the sets an opened project carries into the library: each is added, or replaces the one
        /// of the same name. Sets the project doesn't carry stay in the user's library.
        /// </summary>
        public static void SetStoredCombinationSets(List<StoredCombinationSet> sets)
        {
            foreach (StoredCombinationSet set in sets ?? new List<StoredCombinationSet>())
                SaveOrUpdateStoredCombinationSet(set);
        }

        public static string GetActiveCombinationSetName()
        {
            return _activeCombinationSetName;
        }

        public static void SetActiveCombinationSetName(string name)
        {
            string clean = NormalizeName(name);
            _activeCombinationSetName = clean.Length == 0 ? null : clean;
        }

        // ---------------- Load case manager custom presets ----------------

        public static IEnumerable<LcmwCustomPresetDefinition> GetLcmwCustomPresets()
        {
            return ReadList<LcmwCustomPresetDefinition>(LcmwCustomPresetsPath)
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key) && !string.IsNullOrWhiteSpace(x.Name))
                .Select(x => x.Clone())
                .ToList();
        }

        public static LcmwCustomPresetDefinition FindLcmwCustomPresetByName(string name)
        {
            string wanted = NormalizeName(name);
            if (wanted.Length == 0) return null;

            return GetLcmwCustomPresets().FirstOrDefault(x =>
                string.Equals(NormalizeName(x.Name), wanted, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Replaces the preset with the same key (or, failing that, the same name), else adds it.</summary>
        public static void SaveOrUpdateLcmwCustomPreset(LcmwCustomPresetDefinition definition)
        {
            if (definition == null || string.IsNullOrWhiteSpace(definition.Key) || NormalizeName(definition.Name).Length == 0)
                return;

            List<LcmwCustomPresetDefinition> presets = GetLcmwCustomPresets().ToList();
            LcmwCustomPresetDefinition copy = definition.Clone();
            copy.Key = copy.Key.Trim();
            copy.Name = NormalizeName(copy.Name);

            int index = presets.FindIndex(x => string.Equals(x.Key.Trim(), copy.Key, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                index = presets.FindIndex(x => string.Equals(NormalizeName(x.Name), copy.Name, StringComparison.OrdinalIgnoreCase));

            if (index >= 0)
                presets[index] = copy;
            else
                presets.Add(copy);

            WriteList(LcmwCustomPresetsPath, presets);
        }

        public static void DeleteLcmwCustomPreset(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return;

            List<LcmwCustomPresetDefinition> presets = GetLcmwCustomPresets().ToList();
            if (presets.RemoveAll(x => string.Equals(x.Key.Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase)) > 0)
                WriteList(LcmwCustomPresetsPath, presets);
        }

        /// <summary>
        /// Takes the presets an opened project carries into the user's presets (global user settings):
        /// each is added, or replaces the one with the same key or name.
        /// </summary>
        public static void SetLcmwCustomPresets(List<LcmwCustomPresetDefinition> presets)
        {
            foreach (LcmwCustomPresetDefinition preset in presets ?? new List<LcmwCustomPresetDefinition>())
                SaveOrUpdateLcmwCustomPreset(preset);
        }

        // ---------------- Files ----------------

        private static string NormalizeName(string name)
        {
            return (name ?? string.Empty).Trim();
        }

        private static List<T> ReadList<T>(string path)
        {
            if (!File.Exists(path))
                return new List<T>();

            string json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
                return new List<T>();

            try
            {
                return JsonConvert.DeserializeObject<List<T>>(json) ?? new List<T>();
            }
            catch (JsonException)
            {
                // A broken library file reads as empty; the next save writes a valid one.
                return new List<T>();
            }
        }

        private static void WriteList<T>(string path, List<T> items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(items, Formatting.Indented));
        }
    }
}
