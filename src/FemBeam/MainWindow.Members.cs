using System.ComponentModel;

namespace FemBeam
{
    /// <summary>The main window: the members its slices use and none of them holds.</summary>
    public partial class MainWindow
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
