/*
 * Code-behind for a point-load window whose layout and list view are defined in its XAML. The
 * constructor builds them through InitializeComponent, and the list view's load, selection,
 * double-click, key and context-menu events are wired to the handlers declared in this class.
 */
using System.Windows;

namespace FemBeam.Views
{
    /// <summary>
    /// Interakční logika pro PointLoadsWindow.xaml
    /// </summary>
    public partial class PointLoadsWindow : Window
    {
        public PointLoadsWindow()
        {
            InitializeComponent();
        }

        private void FirstStepPointLoadsListView_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void FirstStepPointLoadsListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }

        private void FirstStepPointLoadsListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void FirstStepPointLoadsListView_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        private void ListViewContextOpenPointLoad_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
