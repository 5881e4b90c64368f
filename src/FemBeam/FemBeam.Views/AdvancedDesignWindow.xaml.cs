using System.ComponentModel;

namespace FemBeam.Views
{
    /// <summary>The advanced design window: the members its slices use and none of them holds.</summary>
    public partial class AdvancedDesignWindow
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The global x range [X0, X1] of one span, in m.</summary>
        private sealed class SpanRange
        {
            public double X0 { get; set; }
            public double X1 { get; set; }
        }
    }
}
