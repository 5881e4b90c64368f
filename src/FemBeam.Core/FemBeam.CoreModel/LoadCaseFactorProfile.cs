/*
 * Captures the ψ category, the three ψ values and the three γ values of a load case, and writes
 * them back onto a load case or a load pattern. A profile taken with FromLoadCase and passed to
 * ApplyTo copies the same seven values from one case onto another.
 */
namespace FemBeam.CoreModel
{
    /// <summary>The ψ and γ factors of a load case or pattern, as a saved load-case preset keeps them.</summary>
    public class LoadCaseFactorProfile
    {
        public string PsiCategory { get; set; }
        public double Psi0 { get; set; }
        public double Psi1 { get; set; }
        public double Psi2 { get; set; }
        public double GammaUlsUnfav { get; set; }
        public double GammaUlsFav { get; set; }
        public double GammaSls { get; set; }

        public static LoadCaseFactorProfile FromLoadCase(LoadCase lc)
        {
            // With no case there is no profile, so callers must allow for a null result.
            if (lc == null)
                return null;

            return new LoadCaseFactorProfile
            {
                PsiCategory = lc.PsiCategory,
                Psi0 = lc.Psi0,
                Psi1 = lc.Psi1,
                Psi2 = lc.Psi2,
                GammaUlsUnfav = lc.GammaUlsUnfav,
                GammaUlsFav = lc.GammaUlsFav,
                GammaSls = lc.GammaSls
            };
        }

        public void ApplyTo(LoadCase lc)
        {
            // A null target is ignored, not thrown on.
            if (lc == null)
                return;

            lc.PsiCategory = PsiCategory;
            lc.Psi0 = Psi0;
            lc.Psi1 = Psi1;
            lc.Psi2 = Psi2;
            lc.GammaUlsUnfav = GammaUlsUnfav;
            lc.GammaUlsFav = GammaUlsFav;
            lc.GammaSls = GammaSls;
        }

        public void ApplyTo(LoadPattern pattern)
        {
            if (pattern == null)
                return;

            pattern.PsiCategory = PsiCategory;
            pattern.Psi0 = Psi0;
            pattern.Psi1 = Psi1;
            pattern.Psi2 = Psi2;
            pattern.GammaUlsUnfav = GammaUlsUnfav;
            pattern.GammaUlsFav = GammaUlsFav;
            pattern.GammaSls = GammaSls;
        }

        /// <summary>
        /// A shallow copy is enough here: every field is a string or a double, so nothing can be
        /// changed through the copy and show up in this profile.
        /// </summary>
        public LoadCaseFactorProfile Clone()
        {
            return (LoadCaseFactorProfile)MemberwiseClone();
        }
    }
}
