namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>
        /// The extent of a slab in plan [m]: from xMin to xMax along the main beam, and across it from the edge
        /// nearest the beam (yNear) to the edge farthest from it (yFar), both signed as the slab's side.
        /// </summary>
        private struct SlabBox
        {
            public double xMin;
            public double xMax;
            public double yNear;
            public double yFar;
        }
    }
}
