/*
 * Code-behind for a window whose layout and list view come from its XAML. The constructor builds
 * that layout through InitializeComponent, and the list view's load, selection, double-click, key
 * and context-menu events are wired to handlers declared here.
 */
using System.Windows;
using System.Windows.Controls;

namespace FemBeam.Views
{
    /// <summary>
    /// Interakční logika pro ElementPanelsWindow.xaml
    /// </summary>
    public partial class ElementPanelsWindow : Window
    {
        public ElementPanelsWindow()
        {
            InitializeComponent();
        }

        private void FirstStepPanelsListView_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void FirstStepPanelsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void FirstStepPanelsListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void FirstStepPanelsListView_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        private void ListViewContextOpen_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
