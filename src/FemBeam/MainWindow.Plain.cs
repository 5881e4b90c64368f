using System.Windows;
using System.Windows.Controls;

namespace FemBeam
{
    /// <summary>
    /// The main window of the plain build (FemBeamUi not set), in which MainWindow's slices and its XAML
    /// (MainWindow.xaml, built only with -p:FemBeamUi=true) are left out until they all compile together.
    /// </summary>
    public class MainWindow : Window
    {
        public MainWindow()
        {
            Title = "FemBeam";
            Width = 1280;
            Height = 800;
            Content = new TextBlock
            {
                Text = "This build of FemBeam holds no main window; build with -p:FemBeamUi=true.",
                Margin = new Thickness(12)
            };
        }
    }
}
