/*
 * Holds the user's preferences as one flat object plus a nested DesignBasis, and moves them to and
 * from a JSON file. CreateFactoryDefaults supplies the starting values. LoadOrDefault clones those
 * defaults, overlays each key found in the file through the tolerant Read helpers, builds
 * DesignBasis, and then calls Normalize. Normalize repairs blank or out-of-range values, pushes
 * the flat design factors into DesignBasis and reads them back afterwards. Save normalizes the
 * instance in place and writes it with Newtonsoft.Json. Any failure while loading yields plain
 * factory defaults instead of an exception.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FemBeam.Preferences
{
    /// <summary>
    /// Every property has a public setter, so the object is mutable. Because DesignBasis is a
    /// reference that plain assignment would share, callers that need an independent copy must use
    /// Clone.
    /// </summary>
    public sealed class UserOptionsSettings
    {
        public string StartupProfileName { get; set; }
        public string StartupSeries { get; set; }
        /// <summary>
        /// Null means no number is set; LoadOrDefault keeps null when neither StartupProfilnr nor
        /// Profilnr parses as an int.
        /// </summary>
        public int? StartupProfilnr { get; set; }

        public string DefaultMaterialName { get; set; }
        public string BeamSolver { get; set; }
        /// <summary>
        /// Normalize replaces a value at or below 1e-9, NaN or infinity with 0.5.
        /// </summary>
        public double MaxElementLength_m { get; set; }

        /// <summary>
        /// Normalize clamps this to the range 1..10.
        /// </summary>
        public int DefaultSpanCount { get; set; }
        /// <summary>
        /// After Normalize only "Free" or "Pinned" remain here.
        /// </summary>
        public string DefaultLastSupportType { get; set; }
        public bool AutoUpdate { get; set; }
        public bool ShowEnvelope { get; set; }

        public bool IncludeSelfWeight { get; set; }
        public bool IncludeDefaultPermanentUdl { get; set; }
        /// <summary>
        /// Normalize replaces only NaN or infinity in either UDL value (with 0.0); negative
        /// magnitudes pass through unchanged.
        /// </summary>
        public double DefaultPermanentUdl_kNpm { get; set; }
        public bool IncludeDefaultVariableUdl { get; set; }
        public double DefaultVariableUdl_kNpm { get; set; }

        public string AutoCombinationMode { get; set; }
        public string DefaultDesignBasisPresetId { get; set; }
        public bool ReportNewPagePerChapter { get; set; }
        public string ReportSummaryVisualPreference { get; set; }

        // ---------------- Eurocode / Norwegian NA defaults ----------------
        public string DesignCodeFamily { get; set; }
        /// <summary>
        /// These strings, DesignCodeFamily above and DesignBasisManualOverride mirror the same
        /// settings in DesignBasis; Normalize fills a blank one from DesignBasis.
        /// </summary>
        public string EurocodeGeneration { get; set; }
        public string NationalAnnex { get; set; }
        public string UlsCombinationMethod { get; set; }
        public bool DesignBasisManualOverride { get; set; }

        /// <summary>
        /// The factors from here through SteelGammaM2 are pushed into DesignBasis by Normalize and
        /// read back after DesignBasis.Normalize runs, so whatever it adjusts shows up here too.
        /// </summary>
        public double GammaGUnfav { get; set; }
        public double GammaGFav { get; set; }
        public double GammaQUnfav { get; set; }
        public double GammaQFav { get; set; }
        public double GammaSnowUnfav { get; set; }
        public double GammaSnowFav { get; set; }

        public double Xi610a { get; set; }
        public double Psi0Imposed { get; set; }
        public double Psi1Imposed { get; set; }
        public double Psi2Imposed { get; set; }
        public double Psi0Snow { get; set; }
        public double Psi1Snow { get; set; }
        public double Psi2Snow { get; set; }

        public double SteelGammaM0 { get; set; }
        public double SteelGammaM1 { get; set; }
        public double SteelGammaM2 { get; set; }

        public bool DisplaySectionLines { get; set; }
        public bool DisplayGridLabels { get; set; }
        public bool DisplayBeamSectionLabels { get; set; }
        public bool DisplaySectionLabelUnits { get; set; }
        public bool DisplayFixedDecimals { get; set; }
        /// <summary>
        /// Normalize keeps this in (1e-9, 100]: it uses 0.5 for non-positive or non-finite values
        /// and 100 for anything above the cap.
        /// </summary>
        public double DisplayGridStep_m { get; set; }
        /// <summary>
        /// Normalize clamps this to 0..6.
        /// </summary>
        public int DisplayDecimals { get; set; }
        public bool DisplayPanelCollapsed { get; set; }

        /// <summary>
        /// This is serialized as its own JSON object under the "DesignBasis" key and read back
        /// through DesignBasisSettings.FromJObject.
        /// </summary>
        public DesignBasisSettings DesignBasis { get; set; }

        public static string DefaultPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FemBeam",
                "user_prefs.json"
            );

        /// <summary>
        /// Returns a new instance on each call, so callers may change it freely. The fallback
        /// strings in Normalize repeat several of these values and must be kept in step with them.
        /// </summary>
        public static UserOptionsSettings CreateFactoryDefaults()
        {
            return new UserOptionsSettings
            {
                StartupProfileName = "IPE300",
                StartupSeries = "IPE",
                StartupProfilnr = null,

                DefaultMaterialName = "S355",
                BeamSolver = "Timoshenko",
                MaxElementLength_m = 0.5,

                DefaultSpanCount = 2,
                DefaultLastSupportType = "Pinned",
                AutoUpdate = true,
                ShowEnvelope = false,

                IncludeSelfWeight = false,
                IncludeDefaultPermanentUdl = true,
                DefaultPermanentUdl_kNpm = 20.0,
                IncludeDefaultVariableUdl = true,
                DefaultVariableUdl_kNpm = 10.0,

                AutoCombinationMode = "Chess",
                DefaultDesignBasisPresetId = "NO_EC1_610AB",
                ReportNewPagePerChapter = false,
                ReportSummaryVisualPreference = "Auto",

                DesignCodeFamily = "Eurocode",
                EurocodeGeneration = "FirstGeneration",
                NationalAnnex = "Norway",
                UlsCombinationMethod = "Equation610a610b",
                DesignBasisManualOverride = false,

                GammaGUnfav = 1.35,
                GammaGFav = 1.00,
                GammaQUnfav = 1.50,
                GammaQFav = 0.00,
                GammaSnowUnfav = 1.50,
                GammaSnowFav = 0.00,

                Xi610a = 0.89,
                Psi0Imposed = 0.70,
                Psi1Imposed = 0.50,
                Psi2Imposed = 0.30,
                Psi0Snow = 0.70,
                Psi1Snow = 0.50,
                Psi2Snow = 0.20,

                SteelGammaM0 = 1.05,
                SteelGammaM1 = 1.05,
                SteelGammaM2 = 1.25,

                DisplaySectionLines = true,
                DisplayGridLabels = true,
                DisplayBeamSectionLabels = true,
                DisplaySectionLabelUnits = true,
                DisplayFixedDecimals = false,
                DisplayGridStep_m = 0.5,
                DisplayDecimals = 1,
                DisplayPanelCollapsed = false,

                DesignBasis = DesignBasisSettings.CreateNorwayDefaults()
            };
        }

        public static UserOptionsSettings LoadOrDefault(string path)
        {
            // d stays untouched as the result for every failure path. File values go only into the
            // clone o, so an exception halfway through still returns pure defaults.
            var d = CreateFactoryDefaults();

            try
            {
                // A blank path, a missing file or a blank file is not treated as an error and
                // yields the defaults.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return d;

                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                    return d;

                // Parse throws on malformed JSON or on a root that is not an object, such as an
                // array; the catch turns either case into defaults.
                JObject j = JObject.Parse(json);
                var o = d.Clone();

                // The inner Read runs first, so the alternate key Profile supplies the fallback. A
                // file holding only {"Profile":"HEA200"} yields HEA200, while a usable
                // StartupProfileName wins when both keys are present.
                o.StartupProfileName = ReadString(j, "StartupProfileName", ReadString(j, "Profile", d.StartupProfileName));
                o.StartupSeries = ReadString(j, "StartupSeries", ReadString(j, "Series", d.StartupSeries));
                // The same two-key chain applies to the number. A value like "12.5" is not an
                // integer, so it falls through to Profilnr and then to the default null.
                o.StartupProfilnr = ReadNullableInt(j, "StartupProfilnr", ReadNullableInt(j, "Profilnr", d.StartupProfilnr));

                // Every key below is matched case-insensitively. A key that is absent or
                // unparsable keeps the default; strings also keep it when null or blank.
                o.DefaultMaterialName = ReadString(j, "DefaultMaterialName", d.DefaultMaterialName);
                o.BeamSolver = ReadString(j, "BeamSolver", d.BeamSolver);
                o.MaxElementLength_m = ReadDouble(j, "MaxElementLength_m", d.MaxElementLength_m);

                o.DefaultSpanCount = ReadInt(j, "DefaultSpanCount", d.DefaultSpanCount);
                o.DefaultLastSupportType = ReadString(j, "DefaultLastSupportType", d.DefaultLastSupportType);
                o.AutoUpdate = ReadBool(j, "AutoUpdate", d.AutoUpdate);
                o.ShowEnvelope = ReadBool(j, "ShowEnvelope", d.ShowEnvelope);

                o.IncludeSelfWeight = ReadBool(j, "IncludeSelfWeight", d.IncludeSelfWeight);
                o.IncludeDefaultPermanentUdl = ReadBool(j, "IncludeDefaultPermanentUdl", d.IncludeDefaultPermanentUdl);
                o.DefaultPermanentUdl_kNpm = ReadDouble(j, "DefaultPermanentUdl_kNpm", d.DefaultPermanentUdl_kNpm);
                o.IncludeDefaultVariableUdl = ReadBool(j, "IncludeDefaultVariableUdl", d.IncludeDefaultVariableUdl);
                o.DefaultVariableUdl_kNpm = ReadDouble(j, "DefaultVariableUdl_kNpm", d.DefaultVariableUdl_kNpm);

                o.AutoCombinationMode = ReadString(j, "AutoCombinationMode", d.AutoCombinationMode);
                o.DefaultDesignBasisPresetId = ReadString(j, "DefaultDesignBasisPresetId", d.DefaultDesignBasisPresetId);
                o.ReportNewPagePerChapter = ReadBool(j, "ReportNewPagePerChapter", d.ReportNewPagePerChapter);
                o.ReportSummaryVisualPreference = ReadString(j, "ReportSummaryVisualPreference", d.ReportSummaryVisualPreference);

                o.DesignCodeFamily = ReadString(j, "DesignCodeFamily", d.DesignCodeFamily);
                o.EurocodeGeneration = ReadString(j, "EurocodeGeneration", d.EurocodeGeneration);
                o.NationalAnnex = ReadString(j, "NationalAnnex", d.NationalAnnex);
                o.UlsCombinationMethod = ReadString(j, "UlsCombinationMethod", d.UlsCombinationMethod);
                o.DesignBasisManualOverride = ReadBool(j, "DesignBasisManualOverride", d.DesignBasisManualOverride);

                o.GammaGUnfav = ReadDouble(j, "GammaGUnfav", d.GammaGUnfav);
                o.GammaGFav = ReadDouble(j, "GammaGFav", d.GammaGFav);
                o.GammaQUnfav = ReadDouble(j, "GammaQUnfav", d.GammaQUnfav);
                o.GammaQFav = ReadDouble(j, "GammaQFav", d.GammaQFav);
                o.GammaSnowUnfav = ReadDouble(j, "GammaSnowUnfav", d.GammaSnowUnfav);
                o.GammaSnowFav = ReadDouble(j, "GammaSnowFav", d.GammaSnowFav);

                o.Xi610a = ReadDouble(j, "Xi610a", d.Xi610a);
                o.Psi0Imposed = ReadDouble(j, "Psi0Imposed", d.Psi0Imposed);
                o.Psi1Imposed = ReadDouble(j, "Psi1Imposed", d.Psi1Imposed);
                o.Psi2Imposed = ReadDouble(j, "Psi2Imposed", d.Psi2Imposed);
                o.Psi0Snow = ReadDouble(j, "Psi0Snow", d.Psi0Snow);
                o.Psi1Snow = ReadDouble(j, "Psi1Snow", d.Psi1Snow);
                o.Psi2Snow = ReadDouble(j, "Psi2Snow", d.Psi2Snow);

                o.SteelGammaM0 = ReadDouble(j, "SteelGammaM0", d.SteelGammaM0);
                o.SteelGammaM1 = ReadDouble(j, "SteelGammaM1", d.SteelGammaM1);
                o.SteelGammaM2 = ReadDouble(j, "SteelGammaM2", d.SteelGammaM2);

                o.DisplaySectionLines = ReadBool(j, "DisplaySectionLines", d.DisplaySectionLines);
                o.DisplayGridLabels = ReadBool(j, "DisplayGridLabels", d.DisplayGridLabels);
                o.DisplayBeamSectionLabels = ReadBool(j, "DisplayBeamSectionLabels", d.DisplayBeamSectionLabels);
                o.DisplaySectionLabelUnits = ReadBool(j, "DisplaySectionLabelUnits", d.DisplaySectionLabelUnits);
                o.DisplayFixedDecimals = ReadBool(j, "DisplayFixedDecimals", d.DisplayFixedDecimals);
                o.DisplayGridStep_m = ReadDouble(j, "DisplayGridStep_m", d.DisplayGridStep_m);
                o.DisplayDecimals = ReadInt(j, "DisplayDecimals", d.DisplayDecimals);
                o.DisplayPanelCollapsed = ReadBool(j, "DisplayPanelCollapsed", d.DisplayPanelCollapsed);

                // The nested object is used only when the key holds a JSON object. A missing key,
                // a null or any other token type takes the else branch.
                if (j.TryGetValue("DesignBasis", StringComparison.OrdinalIgnoreCase, out var dbToken) && dbToken is JObject dbObj)
                {
                    // d.DesignBasis supplies the values for keys that are absent from the nested
                    // object.
                    o.DesignBasis = DesignBasisSettings.FromJObject(dbObj, d.DesignBasis);
                }
                else
                {
                    // Without a nested object, DesignBasis is rebuilt from Norway defaults and
                    // seeded from the flat fields just read.
                    o.DesignBasis = DesignBasisSettings.CreateNorwayDefaults();
                    o.DesignBasis.DesignCodeFamily = o.DesignCodeFamily;
                    o.DesignBasis.EurocodeGeneration = o.EurocodeGeneration;
                    o.DesignBasis.NationalAnnex = o.NationalAnnex;
                    o.DesignBasis.UlsCombinationMethod = o.UlsCombinationMethod;
                    o.DesignBasis.CombinationFactorsAreCustom = o.DesignBasisManualOverride;
                    o.DesignBasis.GammaGUnfavorable = o.GammaGUnfav;
                    o.DesignBasis.GammaGFavorable = o.GammaGFav;
                    o.DesignBasis.GammaQUnfavorable = o.GammaQUnfav;
                    o.DesignBasis.Xi = o.Xi610a;
                    o.DesignBasis.Psi0Imposed = o.Psi0Imposed;
                    o.DesignBasis.Psi1Imposed = o.Psi1Imposed;
                    o.DesignBasis.Psi2Imposed = o.Psi2Imposed;
                    o.DesignBasis.Psi0Snow = o.Psi0Snow;
                    o.DesignBasis.Psi1Snow = o.Psi1Snow;
                    o.DesignBasis.Psi2Snow = o.Psi2Snow;
                    o.DesignBasis.SteelGammaM0 = o.SteelGammaM0;
                    o.DesignBasis.SteelGammaM1 = o.SteelGammaM1;
                    o.DesignBasis.SteelGammaM2 = o.SteelGammaM2;
                }

                // Normalize runs last so that its repairs and the flat-to-DesignBasis push apply
                // to the loaded values; any exception it throws also lands in the catch.
                o.Normalize();
                return o;
            }
            catch
            {
                // Any exception, whether from I/O, parsing or the DesignBasis handling, discards
                // partial results and returns the untouched defaults.
                return d;
            }
        }

        /// <summary>
        /// Writes this instance as indented JSON and overwrites any existing file; a blank path is
        /// silently ignored. The property names in the output are the keys that LoadOrDefault looks
        /// for.
        /// </summary>
        public void Save(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            // Normalize mutates this object before writing, so the caller's instance also holds
            // the repaired values afterwards.
            Normalize();

            // For a bare file name, GetDirectoryName returns an empty string, so no folder is
            // created and the file lands relative to the current directory.
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            // I/O exceptions here are not caught and reach the caller, unlike in LoadOrDefault.
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Copies each property one by one, so a new property must be added here or clones fall
        /// back to its type default. DesignBasis is copied through DesignBasisSettings.Clone, or
        /// replaced by Norway defaults when it is null.
        /// </summary>
        public UserOptionsSettings Clone()
        {
            return new UserOptionsSettings
            {
                StartupProfileName = StartupProfileName,
                StartupSeries = StartupSeries,
                StartupProfilnr = StartupProfilnr,

                DefaultMaterialName = DefaultMaterialName,
                BeamSolver = BeamSolver,
                MaxElementLength_m = MaxElementLength_m,

                DefaultSpanCount = DefaultSpanCount,
                DefaultLastSupportType = DefaultLastSupportType,
                AutoUpdate = AutoUpdate,
                ShowEnvelope = ShowEnvelope,

                IncludeSelfWeight = IncludeSelfWeight,
                IncludeDefaultPermanentUdl = IncludeDefaultPermanentUdl,
                DefaultPermanentUdl_kNpm = DefaultPermanentUdl_kNpm,
                IncludeDefaultVariableUdl = IncludeDefaultVariableUdl,
                DefaultVariableUdl_kNpm = DefaultVariableUdl_kNpm,

                AutoCombinationMode = AutoCombinationMode,
                DefaultDesignBasisPresetId = DefaultDesignBasisPresetId,
                ReportNewPagePerChapter = ReportNewPagePerChapter,
                ReportSummaryVisualPreference = ReportSummaryVisualPreference,

                DesignCodeFamily = DesignCodeFamily,
                EurocodeGeneration = EurocodeGeneration,
                NationalAnnex = NationalAnnex,
                UlsCombinationMethod = UlsCombinationMethod,
                DesignBasisManualOverride = DesignBasisManualOverride,

                GammaGUnfav = GammaGUnfav,
                GammaGFav = GammaGFav,
                GammaQUnfav = GammaQUnfav,
                GammaQFav = GammaQFav,
                GammaSnowUnfav = GammaSnowUnfav,
                GammaSnowFav = GammaSnowFav,

                Xi610a = Xi610a,
                Psi0Imposed = Psi0Imposed,
                Psi1Imposed = Psi1Imposed,
                Psi2Imposed = Psi2Imposed,
                Psi0Snow = Psi0Snow,
                Psi1Snow = Psi1Snow,
                Psi2Snow = Psi2Snow,

                SteelGammaM0 = SteelGammaM0,
                SteelGammaM1 = SteelGammaM1,
                SteelGammaM2 = SteelGammaM2,

                DisplaySectionLines = DisplaySectionLines,
                DisplayGridLabels = DisplayGridLabels,
                DisplayBeamSectionLabels = DisplayBeamSectionLabels,
                DisplaySectionLabelUnits = DisplaySectionLabelUnits,
                DisplayFixedDecimals = DisplayFixedDecimals,
                DisplayGridStep_m = DisplayGridStep_m,
                DisplayDecimals = DisplayDecimals,
                DisplayPanelCollapsed = DisplayPanelCollapsed,

                DesignBasis = DesignBasis != null ? DesignBasis.Clone() : DesignBasisSettings.CreateNorwayDefaults()
            };
        }

        /// <summary>
        /// Repairs values in place and aligns the flat design fields with DesignBasis. For the
        /// fields clamped here, a second call changes nothing.
        /// </summary>
        public void Normalize()
        {
            // Blank strings fall back to the same values that CreateFactoryDefaults uses.
            if (string.IsNullOrWhiteSpace(StartupProfileName))
                StartupProfileName = "IPE300";

            if (string.IsNullOrWhiteSpace(StartupSeries))
                StartupSeries = "IPE";

            if (string.IsNullOrWhiteSpace(DefaultMaterialName))
                DefaultMaterialName = "S355";

            if (string.IsNullOrWhiteSpace(BeamSolver))
                BeamSolver = "Timoshenko";

            // Example: 0, -1, NaN and +infinity all become 0.5, and 1e-12 is treated as zero as
            // well.
            if (MaxElementLength_m <= 0.000000001 || double.IsNaN(MaxElementLength_m) || double.IsInfinity(MaxElementLength_m))
                MaxElementLength_m = 0.5;

            // Example: 0 becomes 1 and 15 becomes 10.
            if (DefaultSpanCount < 1) DefaultSpanCount = 1;
            if (DefaultSpanCount > 10) DefaultSpanCount = 10;

            if (string.IsNullOrWhiteSpace(DefaultLastSupportType))
                DefaultLastSupportType = "Pinned";

            // Any letter case of free, such as "FREE", becomes "Free"; every other value, such as
            // "Fixed", becomes "Pinned".
            DefaultLastSupportType = string.Equals(DefaultLastSupportType, "Free", StringComparison.OrdinalIgnoreCase)
                ? "Free"
                : "Pinned";

            // Only non-finite values are replaced; a negative load is kept as entered.
            if (double.IsNaN(DefaultPermanentUdl_kNpm) || double.IsInfinity(DefaultPermanentUdl_kNpm))
                DefaultPermanentUdl_kNpm = 0.0;

            if (double.IsNaN(DefaultVariableUdl_kNpm) || double.IsInfinity(DefaultVariableUdl_kNpm))
                DefaultVariableUdl_kNpm = 0.0;

            if (string.IsNullOrWhiteSpace(AutoCombinationMode))
                AutoCombinationMode = "Chess";

            if (string.IsNullOrWhiteSpace(DefaultDesignBasisPresetId))
                DefaultDesignBasisPresetId = "NO_EC1_610AB";

            if (string.IsNullOrWhiteSpace(ReportSummaryVisualPreference))
                ReportSummaryVisualPreference = "Auto";

            // Example: 0 or NaN becomes 0.5, and 250 is capped to 100 by the next check.
            if (double.IsNaN(DisplayGridStep_m) || double.IsInfinity(DisplayGridStep_m) || DisplayGridStep_m <= 1e-9)
                DisplayGridStep_m = 0.5;

            if (DisplayGridStep_m > 100.0)
                DisplayGridStep_m = 100.0;

            // Example: -2 becomes 0 and 9 becomes 6.
            if (DisplayDecimals < 0)
                DisplayDecimals = 0;

            if (DisplayDecimals > 6)
                DisplayDecimals = 6;

            // A null DesignBasis is rebuilt from the preset named by DefaultDesignBasisPresetId.
            if (DesignBasis == null)
            {
                DesignBasis = DesignBasisPresetStore.GetSettingsOrDefault(DefaultDesignBasisPresetId);
            }

            if (DesignBasis != null)
            {
                // PresetId is always overwritten, but PresetName is filled only when blank, so a
                // stored name survives even if the id changed.
                DesignBasis.PresetId = DefaultDesignBasisPresetId;
                if (string.IsNullOrWhiteSpace(DesignBasis.PresetName))
                    DesignBasis.PresetName = DesignBasisPresetStore.GetPresetName(DefaultDesignBasisPresetId);
            }

            // Blank flat strings do not overwrite DesignBasis; the copy-back at the end then fills
            // the blank flat field from DesignBasis.
            if (!string.IsNullOrWhiteSpace(DesignCodeFamily))
                DesignBasis.DesignCodeFamily = DesignCodeFamily;
            if (!string.IsNullOrWhiteSpace(EurocodeGeneration))
                DesignBasis.EurocodeGeneration = EurocodeGeneration;
            if (!string.IsNullOrWhiteSpace(NationalAnnex))
                DesignBasis.NationalAnnex = NationalAnnex;
            if (!string.IsNullOrWhiteSpace(UlsCombinationMethod))
                DesignBasis.UlsCombinationMethod = UlsCombinationMethod;

            // Unlike the strings, the override flag and every numeric factor are pushed
            // unconditionally, so the flat values replace what DesignBasis held. This includes
            // values read from its own nested JSON object, where they differ from the flat keys.
            DesignBasis.ManualOverride = DesignBasisManualOverride;

            DesignBasis.GammaGUnfav = GammaGUnfav;
            DesignBasis.GammaGFav = GammaGFav;
            DesignBasis.GammaQUnfav = GammaQUnfav;
            DesignBasis.GammaQFav = GammaQFav;
            DesignBasis.GammaSnowUnfav = GammaSnowUnfav;
            DesignBasis.GammaSnowFav = GammaSnowFav;
            DesignBasis.Xi610a = Xi610a;
            DesignBasis.Psi0Imposed = Psi0Imposed;
            DesignBasis.Psi1Imposed = Psi1Imposed;
            DesignBasis.Psi2Imposed = Psi2Imposed;
            DesignBasis.Psi0Snow = Psi0Snow;
            DesignBasis.Psi1Snow = Psi1Snow;
            DesignBasis.Psi2Snow = Psi2Snow;
            DesignBasis.SteelGammaM0 = SteelGammaM0;
            DesignBasis.SteelGammaM1 = SteelGammaM1;
            DesignBasis.SteelGammaM2 = SteelGammaM2;
            // DesignBasis.Normalize runs between the push and the copy-back below, so any
            // adjustment it makes reaches the flat fields too.
            DesignBasis.Normalize();

            DesignCodeFamily = DesignBasis.DesignCodeFamily;
            EurocodeGeneration = DesignBasis.EurocodeGeneration;
            NationalAnnex = DesignBasis.NationalAnnex;
            UlsCombinationMethod = DesignBasis.UlsCombinationMethod;
            DesignBasisManualOverride = DesignBasis.ManualOverride;
            GammaGUnfav = DesignBasis.GammaGUnfav;
            GammaGFav = DesignBasis.GammaGFav;
            GammaQUnfav = DesignBasis.GammaQUnfav;
            GammaQFav = DesignBasis.GammaQFav;
            GammaSnowUnfav = DesignBasis.GammaSnowUnfav;
            GammaSnowFav = DesignBasis.GammaSnowFav;
            Xi610a = DesignBasis.Xi610a;
            Psi0Imposed = DesignBasis.Psi0Imposed;
            Psi1Imposed = DesignBasis.Psi1Imposed;
            Psi2Imposed = DesignBasis.Psi2Imposed;
            Psi0Snow = DesignBasis.Psi0Snow;
            Psi1Snow = DesignBasis.Psi1Snow;
            Psi2Snow = DesignBasis.Psi2Snow;
            SteelGammaM0 = DesignBasis.SteelGammaM0;
            SteelGammaM1 = DesignBasis.SteelGammaM1;
            SteelGammaM2 = DesignBasis.SteelGammaM2;
        }

        /// <summary>
        /// An absent key, a JSON null or a blank string yields fallback. A non-string token returns
        /// its text, so 5 becomes "5".
        /// </summary>
        private static string ReadString(JObject j, string key, string fallback)
        {
            if (j == null)
                return fallback;

            if (!j.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var t) || t == null)
                return fallback;

            string s = t.Type == JTokenType.Null ? null : t.ToString();
            return !string.IsNullOrWhiteSpace(s) ? s : fallback;
        }

        /// <summary>
        /// Returns fallback unless TryReadInt succeeds.
        /// </summary>
        private static int ReadInt(JObject j, string key, int fallback)
        {
            return TryReadInt(j, key, out int v) ? v : fallback;
        }

        /// <summary>
        /// Allows a null fallback, which the chained StartupProfilnr lookups rely on.
        /// </summary>
        private static int? ReadNullableInt(JObject j, string key, int? fallback)
        {
            return TryReadInt(j, key, out int v) ? v : fallback;
        }

        /// <summary>
        /// Parses the token's text with int.TryParse under the current culture. "7" succeeds, while
        /// "7.5", "true" or an object fails, returning false with value 0.
        /// </summary>
        private static bool TryReadInt(JObject j, string key, out int value)
        {
            value = 0;

            if (j == null)
                return false;

            if (!j.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var t) || t == null)
                return false;

            return int.TryParse(t.ToString(), out value);
        }

        /// <summary>
        /// Accepts either decimal separator: commas become dots and the invariant culture parses
        /// the result, so "0,5" and "0.5" both give 0.5. Text holding both separators, like
        /// "1,234.5", turns into "1.234.5", fails and falls back.
        /// </summary>
        private static double ReadDouble(JObject j, string key, double fallback)
        {
            if (j == null)
                return fallback;

            if (!j.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var t) || t == null)
                return fallback;

            double v;
            string s = t.ToString().Replace(',', '.');

            if (double.TryParse(
                    s,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out v))
            {
                return v;
            }

            return fallback;
        }

        /// <summary>
        /// Accepts true or false in any letter case. It also accepts integers, where 0 is false and
        /// any other integer, like 2 or -1, is true; anything else keeps fallback.
        /// </summary>
        private static bool ReadBool(JObject j, string key, bool fallback)
        {
            if (j == null)
                return fallback;

            if (!j.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var t) || t == null)
                return fallback;

            if (bool.TryParse(t.ToString(), out bool v))
                return v;

            if (int.TryParse(t.ToString(), out int iv))
                return iv != 0;

            return fallback;
        }
    }
}
