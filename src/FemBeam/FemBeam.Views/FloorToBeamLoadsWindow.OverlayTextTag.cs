using System.Windows;
using System.Windows.Media;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>A label of the equivalent-load overlay: its text, its colour, and the plan point [m] it belongs to.</summary>
        private sealed class OverlayTextTag
        {
            public Point WorldPoint { get; set; }
            public Brush Brush { get; set; }
            public string Text { get; set; }
        }
    }
}
