/*
 * Holds and cleans up the design basis for load combinations and steel checks. It covers partial
 * factors for permanent, imposed and snow loads, the Xi factor for Eq. 6.10a/6.10b, psi
 * combination factors and steel material factors. Of the two factory presets, the general one is
 * built by changing the Norway one. FromJObject lays stored JSON over a fallback, and Normalize
 * then forces every value into a known set or range, so callers get canonical strings and finite
 * factors. DesignBasisPresetItem pairs a settings object with a name for selection lists.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FemBeam.Preferences
{
    /// <summary>
    /// The alias properties below read and write the same stored values under other names, so
    /// setting either name changes both, and Clone only needs to copy the stored ones.
    /// </summary>
    public sealed class DesignBasisSettings
    {
        public string PresetId { get; set; }
        public string PresetName { get; set; }
        public string DesignCodeFamily { get; set; }
        public string EurocodeGeneration { get; set; }
        public string NationalAnnex { get; set; }
        public string UlsCombinationMethod { get; set; }
        public string SlsSituation { get; set; }
        public bool ManualOverride { get; set; }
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
        public string SteelStandard { get; set; }

        /// <summary>
        /// The same flag as ManualOverride under a second name.
        /// </summary>
        public bool CombinationFactorsAreCustom
        {
            get { return ManualOverride; }
            set { ManualOverride = value; }
        }

        public double GammaGUnfavorable
        {
            get { return GammaGUnfav; }
            set { GammaGUnfav = value; }
        }

        public double GammaGFavorable
        {
            get { return GammaGFav; }
            set { GammaGFav = value; }
        }

        public double GammaQUnfavorable
        {
            get { return GammaQUnfav; }
            set { GammaQUnfav = value; }
        }

        public double Xi
        {
            get { return Xi610a; }
            set { Xi610a = value; }
        }

        /// <summary>
        /// Has its own stored value, unlike the aliases above.
        /// </summary>
        public bool SteelFactorsAreCustom { get; set; }

        /// <summary>
        /// Norway preset values. Normalize uses these same numbers as fallbacks for every preset.
        /// </summary>
        public static DesignBasisSettings CreateNorwayDefaults()
        {
            return new DesignBasisSettings
            {
                PresetId = "NO_EC1_610AB",
                PresetName = "Norway - Eurocode first generation",
                DesignCodeFamily = "Eurocode",
                EurocodeGeneration = "FirstGeneration",
                NationalAnnex = "Norway",
                UlsCombinationMethod = "Equation610a610b",
                SlsSituation = "Characteristic",
                ManualOverride = false,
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
                SteelStandard = "EN 1993-1-1",
                SteelGammaM0 = 1.05,
                SteelGammaM1 = 1.05,
                SteelGammaM2 = 1.25,
                SteelFactorsAreCustom = false
            };
        }

        /// <summary>
        /// Starts from the Norway preset and changes only the annex, combination method, Xi and
        /// steel factors, so the load and psi factors stay the Norway ones.
        /// </summary>
        public static DesignBasisSettings CreateGeneralEurocodeDefaults()
        {
            DesignBasisSettings settings = CreateNorwayDefaults();
            settings.PresetId = "EU_EC1_610";
            settings.PresetName = "General Eurocode - Eq. 6.10";
            settings.NationalAnnex = "General";
            settings.UlsCombinationMethod = "Equation610";
            settings.SlsSituation = "Characteristic";
            // If Xi later becomes invalid, Normalize falls back to 0.89, not to this value. The
            // same goes for the steel factors, which fall back to 1.05.
            settings.Xi610a = 0.85;
            settings.SteelGammaM0 = 1.00;
            settings.SteelGammaM1 = 1.00;
            settings.SteelGammaM2 = 1.25;
            settings.ManualOverride = false;
            settings.SteelFactorsAreCustom = false;
            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// The fallback is cloned, so it is never modified. Each key is read without regard to
        /// case, and a missing, null or unparseable value keeps the fallback's value. For example,
        /// {"GammaGUnfav":"1,2"} over the Norway preset changes only that factor, to 1.2. The
        /// result is always normalized.
        /// </summary>
        public static DesignBasisSettings FromJObject(JObject j, DesignBasisSettings fallback)
        {
            DesignBasisSettings s = fallback != null ? fallback.Clone() : CreateNorwayDefaults();
            if (j == null) return s;

            s.PresetId = ReadString(j, "PresetId", s.PresetId);
            s.PresetName = ReadString(j, "PresetName", s.PresetName);
            s.DesignCodeFamily = ReadString(j, "DesignCodeFamily", s.DesignCodeFamily);
            s.EurocodeGeneration = ReadString(j, "EurocodeGeneration", s.EurocodeGeneration);
            s.NationalAnnex = ReadString(j, "NationalAnnex", s.NationalAnnex);
            s.UlsCombinationMethod = ReadString(j, "UlsCombinationMethod", s.UlsCombinationMethod);
            s.SlsSituation = ReadString(j, "SlsSituation", s.SlsSituation);
            s.ManualOverride = ReadBool(j, "ManualOverride", s.ManualOverride);
            s.GammaGUnfav = ReadDouble(j, "GammaGUnfav", s.GammaGUnfav);
            s.GammaGFav = ReadDouble(j, "GammaGFav", s.GammaGFav);
            s.GammaQUnfav = ReadDouble(j, "GammaQUnfav", s.GammaQUnfav);
            s.GammaQFav = ReadDouble(j, "GammaQFav", s.GammaQFav);
            s.GammaSnowUnfav = ReadDouble(j, "GammaSnowUnfav", s.GammaSnowUnfav);
            s.GammaSnowFav = ReadDouble(j, "GammaSnowFav", s.GammaSnowFav);
            s.Xi610a = ReadDouble(j, "Xi610a", s.Xi610a);
            s.Psi0Imposed = ReadDouble(j, "Psi0Imposed", s.Psi0Imposed);
            s.Psi1Imposed = ReadDouble(j, "Psi1Imposed", s.Psi1Imposed);
            s.Psi2Imposed = ReadDouble(j, "Psi2Imposed", s.Psi2Imposed);
            s.Psi0Snow = ReadDouble(j, "Psi0Snow", s.Psi0Snow);
            s.Psi1Snow = ReadDouble(j, "Psi1Snow", s.Psi1Snow);
            s.Psi2Snow = ReadDouble(j, "Psi2Snow", s.Psi2Snow);
            s.SteelStandard = ReadString(j, "SteelStandard", s.SteelStandard);
            s.SteelGammaM0 = ReadDouble(j, "SteelGammaM0", s.SteelGammaM0);
            s.SteelGammaM1 = ReadDouble(j, "SteelGammaM1", s.SteelGammaM1);
            s.SteelGammaM2 = ReadDouble(j, "SteelGammaM2", s.SteelGammaM2);
            s.SteelFactorsAreCustom = ReadBool(j, "SteelFactorsAreCustom", s.SteelFactorsAreCustom);
            s.Normalize();
            return s;
        }

        /// <summary>
        /// Copies every stored value into a new instance. Strings are immutable, so changing the
        /// copy never affects the source.
        /// </summary>
        public DesignBasisSettings Clone()
        {
            return new DesignBasisSettings
            {
                PresetId = PresetId,
                PresetName = PresetName,
                DesignCodeFamily = DesignCodeFamily,
                EurocodeGeneration = EurocodeGeneration,
                NationalAnnex = NationalAnnex,
                UlsCombinationMethod = UlsCombinationMethod,
                SlsSituation = SlsSituation,
                ManualOverride = ManualOverride,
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
                SteelStandard = SteelStandard,
                SteelGammaM0 = SteelGammaM0,
                SteelGammaM1 = SteelGammaM1,
                SteelGammaM2 = SteelGammaM2,
                SteelFactorsAreCustom = SteelFactorsAreCustom
            };
        }

        /// <summary>
        /// Repairs the settings in place. Only the combination method and the SLS situation are
        /// forced into fixed sets. Exactly "Equation610" (any case) stays, and anything else,
        /// including unknown text, becomes "Equation610a610b". SLS text is matched without regard
        /// to case against a few spellings, and anything unrecognized becomes "Characteristic".
        /// </summary>
        public void Normalize()
        {
            // These strings are filled only when blank. Any other text is kept as it is.
            if (string.IsNullOrWhiteSpace(DesignCodeFamily)) DesignCodeFamily = "Eurocode";
            if (string.IsNullOrWhiteSpace(EurocodeGeneration)) EurocodeGeneration = "FirstGeneration";
            if (string.IsNullOrWhiteSpace(NationalAnnex)) NationalAnnex = "Norway";
            if (string.IsNullOrWhiteSpace(UlsCombinationMethod)) UlsCombinationMethod = "Equation610a610b";
            UlsCombinationMethod = string.Equals(UlsCombinationMethod, "Equation610", StringComparison.OrdinalIgnoreCase) ? "Equation610" : "Equation610a610b";
            if (string.IsNullOrWhiteSpace(SlsSituation)) SlsSituation = "Characteristic";
            if (SlsSituation.Equals("Frequent", StringComparison.OrdinalIgnoreCase)) SlsSituation = "Frequent";
            else if (SlsSituation.Equals("QuasiPermanent", StringComparison.OrdinalIgnoreCase) ||
                     SlsSituation.Equals("Quasi-permanent", StringComparison.OrdinalIgnoreCase) ||
                     SlsSituation.Equals("Quasi permanent", StringComparison.OrdinalIgnoreCase)) SlsSituation = "QuasiPermanent";
            else SlsSituation = "Characteristic";

            // Positive rejects NaN, infinity and values at or below zero. NonNegative allows zero,
            // which is the default for favourable variable actions. So GammaGUnfav 0 becomes 1.35,
            // while GammaQFav 0 stays 0.
            GammaGUnfav = Positive(GammaGUnfav, 1.35);
            GammaGFav = NonNegative(GammaGFav, 1.00);
            GammaQUnfav = Positive(GammaQUnfav, 1.50);
            GammaQFav = NonNegative(GammaQFav, 0.00);
            GammaSnowUnfav = Positive(GammaSnowUnfav, 1.50);
            GammaSnowFav = NonNegative(GammaSnowFav, 0.00);
            Xi610a = Positive(Xi610a, 0.89);
            // Psi factors must lie in [0, 1]. For example, 1.2 is replaced by the fallback.
            Psi0Imposed = Psi(Psi0Imposed, 0.70);
            Psi1Imposed = Psi(Psi1Imposed, 0.50);
            Psi2Imposed = Psi(Psi2Imposed, 0.30);
            Psi0Snow = Psi(Psi0Snow, 0.70);
            Psi1Snow = Psi(Psi1Snow, 0.50);
            Psi2Snow = Psi(Psi2Snow, 0.20);
            if (string.IsNullOrWhiteSpace(SteelStandard)) SteelStandard = "EN 1993-1-1";
            SteelGammaM0 = Positive(SteelGammaM0, 1.05);
            SteelGammaM1 = Positive(SteelGammaM1, 1.05);
            SteelGammaM2 = Positive(SteelGammaM2, 1.25);
        }

        /// <summary>
        /// Any method other than Equation610 is shown as the 6.10a + 6.10b pair, in line with how
        /// Normalize treats it.
        /// </summary>
        public string GetCombinationMethodDisplayText()
        {
            if (!string.Equals(UlsCombinationMethod, "Equation610", StringComparison.OrdinalIgnoreCase)) return "EN 1990 Eq. 6.10a + 6.10b";
            return "EN 1990 Eq. 6.10";
        }

        private static double Positive(double value, double fallback)
        {
            return (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0) ? fallback : value;
        }

        private static double NonNegative(double value, double fallback)
        {
            return (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0) ? fallback : value;
        }

        private static double Psi(double value, double fallback)
        {
            return (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0 || value > 1.0) ? fallback : value;
        }

        /// <summary>
        /// A string that is present but blank counts as missing.
        /// </summary>
        private static string ReadString(JObject j, string key, string fallback)
        {
            JToken t;
            if (j == null || !j.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out t) || t == null || t.Type == JTokenType.Null) return fallback;
            string s = t.ToString();
            return string.IsNullOrWhiteSpace(s) ? fallback : s;
        }

        /// <summary>
        /// Parses the token's text, so a JSON true and the string "TRUE" are both accepted.
        /// Anything else keeps the fallback.
        /// </summary>
        private static bool ReadBool(JObject j, string key, bool fallback)
        {
            JToken t;
            if (j == null || !j.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out t) || t == null) return fallback;
            bool v;
            return bool.TryParse(t.ToString(), out v) ? v : fallback;
        }

        /// <summary>
        /// Commas become dots before an invariant parse, so "1,35" and 1.35 both read as 1.35. Text
        /// with thousands separators such as "1,350.5" fails and keeps the fallback, as does a JSON
        /// null, whose text is empty.
        /// </summary>
        private static double ReadDouble(JObject j, string key, double fallback)
        {
            JToken t;
            if (j == null || !j.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out t) || t == null) return fallback;
            double v;
            return double.TryParse(t.ToString().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }
    }

    public sealed class DesignBasisPresetItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsFactoryPreset { get; set; }
        public DesignBasisSettings Settings { get; set; }

        /// <summary>
        /// Display text for lists: Name, else Id, else an empty string.
        /// </summary>
        public override string ToString()
        {
            return Name ?? Id ?? string.Empty;
        }
    }
}
