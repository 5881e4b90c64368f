/*
 * Builds the beam tool's SteelProfile list from a section library repository. CreateAll puts the
 * library's non-null section definitions into a fixed order and gives each one a unique positive
 * profile number through ResolveProfileNumber. It then maps each definition through Create, which
 * copies identity fields, reads width and thickness from the loose dimensions dictionary, and
 * scales section properties through ApplyProperties. One HashSet of used numbers, shared across
 * the whole loop, keeps the numbers unique: a definition handled earlier keeps its preferred
 * number, and a later one that collides with it is shifted upward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using FemBeam.BeamGeometry;

namespace FemBeam.BeamGeometry
{
    internal static class ZennoDorSteelProfileFactory
    {
        public static List<SteelProfile> CreateAll(ZennoDor.SectionLibrary.SectionLibraryRepository repository)
        {
            if (repository == null) throw new ArgumentNullException("repository");

            // Sorting by material, then family, then name (ignoring case) fixes the numbering
            // order, so on a number collision the definition that sorts first keeps the number.
            System.Collections.Generic.List<ZennoDor.SectionLibrary.SectionDefinition> definitions = repository.Document.Sections
                .Where(x => x != null)
                .OrderBy(x => x.MaterialType)
                .ThenBy(x => x.Family, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            HashSet<int> usedNumbers = new HashSet<int>();
            List<SteelProfile> result = new List<SteelProfile>(definitions.Count);

            for (int i = 0; i < definitions.Count; i++)
            {
                ZennoDor.SectionLibrary.SectionDefinition definition = definitions[i];
                // Example: two definitions that both carry ProfileNumber 5 get 5 and 6, as long as
                // 6 is not already taken.
                int number = ResolveProfileNumber(definition, usedNumbers);
                result.Add(Create(definition, number));
            }

            return result;
        }

        private static SteelProfile Create(ZennoDor.SectionLibrary.SectionDefinition definition, int profileNumber)
        {
            SteelProfile profile = new SteelProfile
            {
                Profilnr = profileNumber,
                Profile = definition.Name,
                Series = definition.Family,
                Dim = definition.Size,
                LibrarySectionId = definition.Id,
                MaterialType = definition.MaterialType,
                SectionTopology = definition.Topology,
                DesignSupport = definition.DesignSupport
            };

            profile.B_mm = Dimension(definition, "b");
            // Thickness is the first positive value among t, tf and tw. For example, t missing, tf
            // 0 and tw 8 gives 8. If none of them is positive, it stays null.
            profile.T_mm = FirstNullable(Dimension(definition, "t"), Dimension(definition, "tf"), Dimension(definition, "tw"));
            ApplyProperties(profile, definition.Properties);

            return profile;
        }



        /// <summary>
        /// Converts library values in plain millimetre units into the profile's scaled fields.
        /// Areas are divided by 100, second moments and the torsion constant by 10^4, the warping
        /// constant by 10^6 and section moduli by 10^3, so AreaMm2 5380 becomes 53.8. Optional
        /// inputs that are null stay null. When properties are null or not valid, only the two
        /// class labels get the fixed unavailable text and the numeric fields keep what they held.
        /// A null profile is ignored.
        /// </summary>
        internal static void ApplyProperties(SteelProfile profile, ZennoDor.SectionLibrary.SectionProperties properties)
        {
            if (profile == null) return;

            if (properties != null && properties.IsValid)
            {
                profile.Ax10_2_mm2 = properties.AreaMm2 / 100.0;
                profile.Ay10_2_mm2 = properties.AyMm2.HasValue ? (double?)(properties.AyMm2.Value / 100.0) : null;
                profile.Az10_2_mm2 = properties.AzMm2.HasValue ? (double?)(properties.AzMm2.Value / 100.0) : null;
                profile.Iy10_4_mm4 = properties.IyMm4 / 10000.0;
                profile.Iz10_4_mm4 = properties.IzMm4 / 10000.0;
                profile.It10_4_mm4 = properties.ItMm4.HasValue ? (double?)(properties.ItMm4.Value / 10000.0) : null;
                profile.Iw10_6_mm6 = properties.IwMm6.HasValue ? (double?)(properties.IwMm6.Value / 1000000.0) : null;
                profile.Wy10_3_mm3 = properties.WyMm3 / 1000.0;
                profile.Wz10_3_mm3 = properties.WzMm3 / 1000.0;
                profile.Wyp10_3_mm3 = properties.WpyMm3.HasValue ? (double?)(properties.WpyMm3.Value / 1000.0) : null;
                profile.Wzp10_3_mm3 = properties.WpzMm3.HasValue ? (double?)(properties.WpzMm3.Value / 1000.0) : null;
                // A blank class is replaced by a label that names where the properties came from.
                profile.Y_Y = !string.IsNullOrWhiteSpace(properties.ClassY) ? properties.ClassY : PropertySourceLabel(properties);
                profile.Z_Z = !string.IsNullOrWhiteSpace(properties.ClassZ) ? properties.ClassZ : PropertySourceLabel(properties);
            }
            else
            {
                profile.Y_Y = "Property unavailable";
                profile.Z_Z = "Property unavailable";
            }
        }

        /// <summary>
        /// Turns the properties' Source into a display label. A blank source gives a fixed default,
        /// two known source keys map to friendlier text, and any other value is shown as it is.
        /// </summary>
        private static string PropertySourceLabel(ZennoDor.SectionLibrary.SectionProperties properties)
        {
            if (properties == null || string.IsNullOrWhiteSpace(properties.Source)) return "ZennoDor";
            if (properties.Source.Equals("steel_profiles_v3", StringComparison.OrdinalIgnoreCase)) return "Catalogue";
            if (properties.Source.Equals("OfflineCalculated", StringComparison.OrdinalIgnoreCase)) return "Calculated offline";
            return properties.Source;
        }

        /// <summary>
        /// A positive ProfileNumber on the definition wins. Otherwise the number is a hash of Id,
        /// or of Name when Id is null.
        /// </summary>
        private static int ResolveProfileNumber(ZennoDor.SectionLibrary.SectionDefinition definition, HashSet<int> used)
        {
            int candidate = definition != null && definition.ProfileNumber.HasValue && definition.ProfileNumber.Value > 0
                ? definition.ProfileNumber.Value
                : StablePositiveHash(definition == null ? string.Empty : (definition.Id ?? definition.Name));

            // Steps up by one until it finds a positive number not yet used, wrapping to 1 on
            // reaching int.MaxValue so the search stays positive.
            while (candidate <= 0 || used.Contains(candidate))
            {
                candidate++;
                if (candidate == int.MaxValue) candidate = 1;
            }
            used.Add(candidate);
            return candidate;
        }

        /// <summary>
        /// Gives the same number for the same text in every run and ignores letter case, because
        /// the text is upper-cased invariantly first. Each character is XORed into a 32-bit state,
        /// which is then multiplied, with overflow allowed by unchecked.
        /// </summary>
        private static int StablePositiveHash(string value)
        {
            unchecked
            {
                uint hash = 2166136261;
                string text = (value ?? string.Empty).ToUpperInvariant();
                for (int i = 0; i < text.Length; i++)
                {
                    hash ^= text[i];
                    hash *= 16777619;
                }
                // Clearing the sign bit makes the result non-negative, and 0 is mapped to 1, so
                // the result is always at least 1.
                int result = (int)(hash & 0x7fffffff);
                return result == 0 ? 1 : result;
            }
        }

        /// <summary>
        /// Looks up a dimension key without regard to case and returns it as a number. Returns null
        /// when the definition, the dictionary or the key is missing, or when the value does not
        /// parse.
        /// </summary>
        private static double? Dimension(ZennoDor.SectionLibrary.SectionDefinition definition, string name)
        {
            if (definition == null || definition.Dimensions == null) return null;
            Newtonsoft.Json.Linq.JToken token;
            if (!definition.Dimensions.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token)) return null;
            double value;
            // The token's value is turned into invariant text and then parsed, so both JSON
            // numbers and numeric strings such as "12.5" are accepted.
            return double.TryParse(Convert.ToString(((Newtonsoft.Json.Linq.JValue)token).Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? (double?)value : null;
        }

        private static double? FirstNullable(params double?[] values)
        {
            if (values == null) return null;
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i].HasValue && values[i].Value > 0.0) return values[i];
            }
            return null;
        }
    }
}
