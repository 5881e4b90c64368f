/*
 * Keeps design-basis presets in a JSON file under the user's application-data folder and merges
 * them with two built-in factory presets. LoadPresets starts from CreateFactoryPresets, overlays
 * file entries matched by case-insensitive Id, and sorts factory presets first, then by name.
 * GetSettingsOrDefault and GetPresetName search that merged list. SaveCustomPreset rereads only
 * the non-factory entries, replaces any entry with the same derived Id, and rewrites the whole
 * file. Nothing is cached, so every lookup reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace FemBeam.Preferences
{
    public static class DesignBasisPresetStore
    {
        public const string NorwayFirstGenPresetId = "NO_EC1_610AB";
        public const string GeneralEurocode610PresetId = "EU_EC1_610";


        /// <summary>
        /// Recomputed on each access from the current user's application-data folder.
        /// </summary>
        public static string PresetPath
        {
            get
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(folder, "FemBeam", "design_basis_presets.json");
            }
        }

        public static List<DesignBasisPresetItem> LoadPresets()
        {
            List<DesignBasisPresetItem> presets = CreateFactoryPresets();

            // On any exception the list stays as built so far: the factory presets plus any file
            // entries merged before the failure.
            try
            {
                string path = PresetPath;
                if (!File.Exists(path))
                    return presets;

                string json = File.ReadAllText(path);

                if (string.IsNullOrWhiteSpace(json))
                    return presets;

                List<DesignBasisPresetItem> customPresets = JsonConvert.DeserializeObject<List<DesignBasisPresetItem>>(json);

                if (customPresets == null)
                    return presets;

                foreach (DesignBasisPresetItem item in customPresets)
                {
                    // Entries without an Id or Settings are skipped instead of failing the whole
                    // load.
                    if (item == null || string.IsNullOrWhiteSpace(item.Id) || item.Settings == null)
                        continue;

                    // Forced to false even when the entry overrides a factory Id. Such an entry
                    // then replaces the built-in preset and sorts among the custom ones.
                    item.IsFactoryPreset = false;
                    item.Settings.Normalize();

                    int existingIndex = presets.FindIndex(x => string.Equals(x.Id, item.Id, StringComparison.OrdinalIgnoreCase));

                    if (existingIndex >= 0)
                        presets[existingIndex] = item;
                    else
                        presets.Add(item);
                }
            }
            catch
            {
                // Keep factory presets if local custom preset file is broken.
            }

            // Sorting on the flag in descending order puts true before false, so factory presets
            // come first.
            return presets
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id))
                .OrderByDescending(x => x.IsFactoryPreset)
                .ThenBy(x => x.Name)
                .ToList();
        }

        /// <summary>
        /// An unknown or null Id falls back to Norway defaults. A match is returned as a normalized
        /// clone.
        /// </summary>
        public static DesignBasisSettings GetSettingsOrDefault(string presetId)
        {
            var preset = LoadPresets()
                .FirstOrDefault(x => string.Equals(x.Id, presetId, StringComparison.OrdinalIgnoreCase));

            if (preset?.Settings != null)
            {
                DesignBasisSettings clone = preset.Settings.Clone();
                clone.Normalize();
                return clone;
            }

            return DesignBasisSettings.CreateNorwayDefaults();
        }

        public static string GetPresetName(string presetId)
        {
            var preset = LoadPresets()
                .FirstOrDefault(x => string.Equals(x.Id, presetId, StringComparison.OrdinalIgnoreCase));

            // The fallback text is the same as the Norway factory preset's name.
            return preset == null ? "Norway - Eurocode first generation" : preset.Name;
        }

        public static void SaveCustomPreset(string name, DesignBasisSettings settings)
        {
            if (string.IsNullOrWhiteSpace(name))
                name = "Custom design basis";

            if (settings == null)
                settings = DesignBasisSettings.CreateNorwayDefaults();

            // Normalizes the caller's object in place before it is cloned.
            settings.Normalize();

            // Example: "My beam, v2" becomes MY_BEAM_V2, so the Id is CUSTOM_MY_BEAM_V2.
            string id = "CUSTOM_" + MakeSafeId(name);

            // This applies when the safe part is under three characters. For example, "!!" gives
            // "CUSTOM_" of length 7. Two such saves in the same second share an Id, and the later
            // one replaces the earlier.
            if (id.Length < 10)
                id = "CUSTOM_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");

            // Factory presets are never written to the file. If the file is unreadable, this
            // returns an empty list and the write below discards the file's previous contents.
            List<DesignBasisPresetItem> custom = LoadCustomPresetsOnly();

            // Saving again under the same name, in any letter case, overwrites the earlier preset.
            custom.RemoveAll(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));

            custom.Add(new DesignBasisPresetItem
            {
                Id = id,
                Name = name.Trim(),
                IsFactoryPreset = false,
                Settings = settings.Clone()
            });

            string folder = Path.GetDirectoryName(PresetPath);

            if (!string.IsNullOrWhiteSpace(folder))
                Directory.CreateDirectory(folder);

            File.WriteAllText(PresetPath, JsonConvert.SerializeObject(custom, Formatting.Indented));
        }

        /// <summary>
        /// Builds new settings objects on every call, so callers can change them without affecting
        /// each other.
        /// </summary>
        public static List<DesignBasisPresetItem> CreateFactoryPresets()
        {
            DesignBasisSettings norway = DesignBasisSettings.CreateNorwayDefaults();
            norway.PresetId = NorwayFirstGenPresetId;
            norway.PresetName = "Norway - Eurocode first generation";

            DesignBasisSettings general = DesignBasisSettings.CreateGeneralEurocodeDefaults();
            general.PresetId = GeneralEurocode610PresetId;
            general.PresetName = "General Eurocode - Eq. 6.10";

            return new List<DesignBasisPresetItem>
            {
                new DesignBasisPresetItem
                {
                    Id = NorwayFirstGenPresetId,
                    Name = norway.PresetName,
                    IsFactoryPreset = true,
                    Settings = norway
                },
                new DesignBasisPresetItem
                {
                    Id = GeneralEurocode610PresetId,
                    Name = general.PresetName,
                    IsFactoryPreset = true,
                    Settings = general
                }
            };
        }

        private static List<DesignBasisPresetItem> LoadCustomPresetsOnly()
        {
            try
            {
                if (!File.Exists(PresetPath))
                    return new List<DesignBasisPresetItem>();

                List<DesignBasisPresetItem> all = JsonConvert.DeserializeObject<List<DesignBasisPresetItem>>(File.ReadAllText(PresetPath));

                // File entries flagged as factory are dropped here, although LoadPresets would
                // accept them.
                return all?.Where(x => x != null && !x.IsFactoryPreset).ToList()
                    ?? new List<DesignBasisPresetItem>();
            }
            catch
            {
                return new List<DesignBasisPresetItem>();
            }
        }

        /// <summary>
        /// Uppercases the text, turns every non-letter-or-digit into an underscore, trims edge
        /// underscores and collapses runs of them. Unicode letters are kept.
        /// </summary>
        private static string MakeSafeId(string value)
        {
            char[] chars = (value ?? string.Empty).ToUpperInvariant().ToCharArray();

            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]))
                    chars[i] = '_';
            }

            string text = new string(chars).Trim('_');

            while (text.Contains("__"))
                text = text.Replace("__", "_");

            return text;
        }
    }
}
