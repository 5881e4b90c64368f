/*
 * Maps psi category names, matched ignoring case, to fixed psi0, psi1 and psi2 triples that
 * ApplyPsiCategory falls back on.
 */
using System;
using System.Collections.Generic;

namespace FemBeam.CoreModel
{
    public sealed class PsiPreset
    {
        public string Name { get; set; }
        public double Psi0 { get; set; }
        public double Psi1 { get; set; }
        public double Psi2 { get; set; }
    }

    public static class PsiPresets
    {
        /// <summary>
        /// Each key repeats its preset's Name; "Custom / fri" equals
        /// LoadCasePresets.PsiCategoryCustom.
        /// </summary>
        private static readonly Dictionary<string, PsiPreset> _map =
            new Dictionary<string, PsiPreset>(StringComparer.OrdinalIgnoreCase)
            {
                { "Custom / fri", new PsiPreset { Name="Custom / fri", Psi0=1.0, Psi1=1.0, Psi2=1.0 } },

                { "Residential", new PsiPreset { Name="Residential", Psi0=0.7, Psi1=0.5, Psi2=0.3 } },
                { "Office",      new PsiPreset { Name="Office",      Psi0=0.7, Psi1=0.5, Psi2=0.3 } },
                { "Storage",     new PsiPreset { Name="Storage",     Psi0=0.9, Psi1=0.8, Psi2=0.6 } },
                { "Snow",        new PsiPreset { Name="Snow",        Psi0=0.7, Psi1=0.5, Psi2=0.2 } }
            };

        public static IEnumerable<string> Names => _map.Keys;

        /// <summary>
        /// Blank or unknown names return false and leave preset null.
        /// </summary>
        public static bool TryGet(string name, out PsiPreset preset)
        {
            preset = null;
            if (string.IsNullOrWhiteSpace(name)) return false;
            return _map.TryGetValue(name, out preset);
        }
    }
}
