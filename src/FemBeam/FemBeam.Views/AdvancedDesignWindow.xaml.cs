using System.ComponentModel;

namespace FemBeam.Views
{
    /// <summary>The advanced design window: the members its slices use and none of them holds.</summary>
    public partial class AdvancedDesignWindow
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
