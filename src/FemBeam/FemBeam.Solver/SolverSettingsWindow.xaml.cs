/*
 * Keeps the caller's solver choice in UseTimoshenko and overwrites it with the radio state only on
 * OK, so closing the window any other way returns the starting value and no dialog result of true.
 */
using System.Windows;

namespace FemBeam.Solver
{
    /// <summary>Chooses the beam solver of the analysis: Euler-Bernoulli or Timoshenko (UseTimoshenko).</summary>
    public partial class SolverSettingsWindow : Window
    {
        public SolverSettingsWindow(bool useTimoshenko)
        {
            InitializeComponent();
            UseTimoshenko = useTimoshenko;
            TimoshenkoRadio.IsChecked = useTimoshenko;
            EulerBernoulliRadio.IsChecked = !useTimoshenko;
        }

        public bool UseTimoshenko { get; private set; }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            UseTimoshenko = TimoshenkoRadio.IsChecked == true;
            DialogResult = true;
        }
    }
}
