using System;
using System.Globalization;
using System.Text.RegularExpressions;
using FemBeam.TemporaryStructures.Mapping;

namespace FemBeam.TemporaryStructures.Input
{
    /// <summary>
    /// Standard adjustable telescopic steel props to EN 1065, named by class and maximum extension in
    /// decimetres ("EN 1065 D35", "D35", "E 30"). Classes D and E carry the same nominal characteristic
    /// resistance over their whole extension (R_y,k = 34 kN and 51 kN); the design capacity is
    /// R_y,k / gamma_M with gamma_M = 1.1. A prop cannot be longer than its maximum extension.
    /// </summary>
    public static class TemporaryPropCatalog
    {
        private const double GammaM = 1.1;

        private static readonly Regex PropName = new Regex(
            @"^\s*(EN\s*1065\s*[-:]?\s*)?(?<class>[DE])\s*-?\s*(?<extension>\d{2})\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static bool IsStandardProp(string profile)
        {
            return TryParse(profile, out _, out _);
        }

        /// <summary>Design axial capacity (kN) of the prop at the given length, NaN where it has none.</summary>
        public static double GetDesignCapacity_kN(string profile, double length_m)
        {
            if (!TryParse(profile, out char propClass, out double maxExtension_m))
                return double.NaN;
            if (double.IsNaN(length_m) || length_m <= 0.0 || length_m > maxExtension_m + 1e-6)
                return double.NaN;

            double characteristic_kN = propClass == 'D' ? 34.0 : 51.0;
            return characteristic_kN / GammaM;
        }

        /// <summary>The lengths the prop can be set to, as text ("L <= 3.5 m").</summary>
        public static string GetCapacityRangeText(string profile)
        {
            if (!TryParse(profile, out _, out double maxExtension_m))
                return string.Empty;
            return "L <= " + maxExtension_m.ToString("0.0##", CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// The section a prop is analysed with. EN 1065 names a prop by class and extension, not by its
        /// tubes, so a standard prop keeps the stiffness of the fallback section and takes the prop name,
        /// by which its capacity is looked up later. Any other name resolves to the fallback itself.
        /// </summary>
        public static FemBeamSectionDto ResolveSection(string columnProfile, FemBeamSectionDto fallback)
        {
            if (fallback == null) throw new ArgumentNullException(nameof(fallback));
            if (!TryParse(columnProfile, out char propClass, out double maxExtension_m))
                return fallback;

            return new FemBeamSectionDto
            {
                ProfileName = "EN 1065 " + propClass + ((int)Math.Round(maxExtension_m * 10.0)).ToString(CultureInfo.InvariantCulture),
                E_kNpm2 = fallback.E_kNpm2,
                A_m2 = fallback.A_m2,
                I_m4 = fallback.I_m4
            };
        }

        private static bool TryParse(string profile, out char propClass, out double maxExtension_m)
        {
            propClass = ' ';
            maxExtension_m = 0.0;
            if (string.IsNullOrWhiteSpace(profile)) return false;

            Match match = PropName.Match(profile);
            if (!match.Success) return false;

            propClass = char.ToUpperInvariant(match.Groups["class"].Value[0]);
            maxExtension_m = int.Parse(match.Groups["extension"].Value, CultureInfo.InvariantCulture) / 10.0;
            return maxExtension_m > 0.0;
        }
    }
}
