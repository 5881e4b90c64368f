/*
 * Carries one span's input as plain settable members, with the section class and buckling curve
 * types taken in through the two using static imports. Paired members separate what is known from
 * where it came from: the Has… flags tell whether an M+ or M− class exists, the …Source texts say
 * where it came from, and each C-factor or psi has a Used value next to an optional Override. kLTB
 * and kw start at 1.0, while every other number starts at its type's default.
 */
using static FemBeam.Design.Eurocode3;
using static FemBeam.Design.LateralTorsionalBuckling;

namespace FemBeam.AdvancedDesign
{
    /// <summary>
    /// Per-span input of an advanced design run: profile, material, section classes and the
    /// lateral-torsional buckling data (unbraced length, restraints, k-factors, C-factors, load point).
    /// LoadPoint and CantileverLoad hold the enum names as text.
    /// </summary>
    public sealed class AdvancedDesignSpanInput
    {
        public int SpanIndex { get; set; }
        public int? Profilnr { get; set; }
        public string ProfileName { get; set; }
        public string MaterialName { get; set; }
        public string MaterialSource { get; set; }
        public double? Fy_MPa { get; set; }

        public SectionClass SectionClass { get; set; }
        public bool HasSectionClassMPlus { get; set; }
        public SectionClass SectionClassMPlus { get; set; }
        public string SectionClassMPlusSource { get; set; }
        public bool HasSectionClassMMinus { get; set; }
        public SectionClass SectionClassMMinus { get; set; }
        public string SectionClassMMinusSource { get; set; }
        public BucklingCurve BucklingCurve { get; set; }

        public double Lspan_m { get; set; }
        /// <summary>
        /// Lb_m stays null when no unbraced length is given, whereas LbEff_m is a plain double that
        /// reads 0 until it is set.
        /// </summary>
        public double? Lb_m { get; set; }
        public bool LbManuallyOverridden { get; set; }
        public double LbEff_m { get; set; }
        public bool UseSegments { get; set; }
        public int Segs { get; set; }
        public string RestraintsRelText { get; set; }

        public bool IsCantilever { get; set; }
        public bool CantileverManuallyOverridden { get; set; }
        public string CantileverLoad { get; set; }

        public bool EditMaterialEG { get; set; }
        public double E_MPa { get; set; }
        public double G_MPa { get; set; }

        /// <summary>
        /// Both factors default to 1.0, so an input that never sets them carries unit factors
        /// rather than zero.
        /// </summary>
        public double kLTB { get; set; } = 1.0;
        public double kw { get; set; } = 1.0;
        /// <summary>
        /// These are nullable, so null marks a factor that was not given, as distinct from a real
        /// 0.
        /// </summary>
        public double? PsiLT { get; set; }
        public double? PsiOverride { get; set; }
        public double? C1Used { get; set; }
        public double? C2Used { get; set; }
        public double? C3Used { get; set; }
        public double? C1Override { get; set; }
        public double? C2Override { get; set; }
        public double? C3Override { get; set; }

        public string LoadPoint { get; set; }
        /// <summary>
        /// Load-point heights are in mm and stay null when not given.
        /// </summary>
        public double? Zg_mm { get; set; }
        public double? Zj_mm { get; set; }
    }
}
