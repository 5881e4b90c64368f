using System.Linq;
using System.Windows;

namespace FemBeam
{
    /// <summary>Asks for how many days (1 to 14, the range the licence server lends) to borrow the licence offline.</summary>
    public partial class BorrowOfflineWindow : Window
    {
        public int BorrowDays { get; private set; }

        public BorrowOfflineWindow()
        {
            InitializeComponent();
            DaysComboBox.ItemsSource = Enumerable.Range(1, 14).ToList();
            DaysComboBox.SelectedItem = 7;
        }

        private void Borrow_Click(object sender, RoutedEventArgs e)
        {
            BorrowDays = (int)DaysComboBox.SelectedItem;
            DialogResult = true;
        }
    }
}
