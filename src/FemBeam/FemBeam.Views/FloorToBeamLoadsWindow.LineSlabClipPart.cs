using System.Windows;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>
        /// The part of a floor line load that lies over one slab: its end points in plan [m] and the
        /// parameters T0..T1 (0 = start, 1 = end of the whole line load) it spans.
        /// </summary>
        private sealed class LineSlabClipPart
        {
            public SlabSetVm Slab;
            public Point Start;
            public Point End;
            public double T0;
            public double T1;
        }
    }
}
