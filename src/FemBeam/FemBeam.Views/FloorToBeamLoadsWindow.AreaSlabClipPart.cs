using System.Collections.Generic;
using System.Windows;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>The part of a floor area load that lies over one slab: that slab and the clipped polygon [m].</summary>
        private sealed class AreaSlabClipPart
        {
            public SlabSetVm Slab;
            public List<Point> Polygon;
        }
    }
}
