using System.ComponentModel;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>The floor editor's view model: the members its other part does not hold.</summary>
        private sealed partial class VM
        {
            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
