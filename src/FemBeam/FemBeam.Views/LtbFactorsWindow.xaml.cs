using System.Windows;

namespace FemBeam.Views
{
    /// <summary>The C1/C2/C3 factors dialog of lateral-torsional buckling, opened from the advanced design window.</summary>
    public partial class LtbFactorsWindow : Window
    {
        public enum CFactorMethod
        {
            Manual,
            Annex_A_BS_EN_1993_1_1_2005,
            Annex_B_B1_BS_EN_1993_1_1_2005
        }

        public enum DefaultC2ModeKind
        {
            Mid,
            Quarter
        }
    }
}
