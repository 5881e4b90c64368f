/*
 * Checks a material list and the three γM factors in a fixed order, and returns the first failure
 * as a message, or null when every check passes. Materials are checked row by row, so a fault in a
 * later row is not reported while an earlier row fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FemBeam.CoreModel
{
    /// <summary>What the material library must hold before it replaces the project's materials and γM values.</summary>
    public static class MaterialLibraryRules
    {
        /// <summary>The first reason the library cannot be used, or null when it can.</summary>
        public static string Validate(IList<SteelMaterial> materials, double gammaM0, double gammaM1, double gammaM2)
        {
            if (materials == null || materials.Count == 0)
                return "The library needs at least one material.";

            // Names are trimmed and compared case-insensitively, so 'S355' and ' s355 ' count as
            // the same name.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < materials.Count; i++)
            {
                SteelMaterial m = materials[i];
                string row = "Material " + (i + 1).ToString(CultureInfo.InvariantCulture);
                if (m == null || string.IsNullOrWhiteSpace(m.Name))
                    return row + " has no name.";
                if (!names.Add(m.Name.Trim()))
                    return "The name '" + m.Name.Trim() + "' is used twice.";
                // The negated comparison also rejects NaN, because every ordered comparison with
                // NaN is false.
                if (!(m.E_kNpm2 > 0.0) || double.IsInfinity(m.E_kNpm2))
                    return m.Name + ": E must be positive.";
                if (!(m.Nu >= 0.0 && m.Nu < 0.5))
                    return m.Name + ": Poisson's ratio must lie in [0, 0.5).";
                if (!(m.Rho_tpm3 >= 0.0) || double.IsInfinity(m.Rho_tpm3))
                    return m.Name + ": the density must not be negative.";
                // Only steel needs a readable grade; at zero thickness GetFyk_MPa returns 0 when
                // it finds no S-number.
                if (m.Kind == BeamMaterialKind.Steel && !(m.GetFyk_MPa(0.0) > 0.0))
                    return m.Name + ": the steel grade (S235 … S460) cannot be read from the strength class or the name.";
            }

            // The γM values are checked only after every material has passed.
            if (!Positive(gammaM0) || !Positive(gammaM1) || !Positive(gammaM2))
                return "γM0, γM1 and γM2 must be positive.";

            return null;
        }

        private static bool Positive(double value)
        {
            return value > 0.0 && !double.IsInfinity(value);
        }
    }
}
