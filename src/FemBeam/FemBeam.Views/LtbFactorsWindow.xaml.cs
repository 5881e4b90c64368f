using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FemBeam.Views
{
    /// <summary>The C1/C2/C3 factors dialog of lateral-torsional buckling, opened from the advanced design window.</summary>
    public partial class LtbFactorsWindow : Window
    {
        // The dialog's methods, as the advanced design window's help text describes them:
        // Annex A = general beam, C1 from the quarter-point moments; Annex B.1 = cantilever (Annex I);
        // Table F.1.1 = C1/C3 from the end-moment ratio ψ (legacy); Manual = C1/C2/C3 typed in.
        public enum CFactorMethod
        {
            Manual,
            Annex_A_BS_EN_1993_1_1_2005,
            Annex_B_B1_BS_EN_1993_1_1_2005,
            Table_F11_ENV_1993_1_1_1992
        }

        // The C2 the general methods use: a transverse load at mid-span or loads at the quarter points.
        public enum DefaultC2ModeKind
        {
            Mid,
            Quarter
        }

        public LtbFactorsWindow(Vm model)
        {
            InitializeComponent();
            DataContext = model;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // OK by the Enter key leaves the focused box unsaved: write its value before closing.
            TextBox box = Keyboard.FocusedElement as TextBox;
            if (box != null)
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

            DialogResult = true;
        }
    }
}
