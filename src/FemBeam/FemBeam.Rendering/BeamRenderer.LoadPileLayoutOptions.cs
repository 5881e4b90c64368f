namespace FemBeam.Rendering
{
    public partial class BeamRenderer
    {
        /// <summary>
        /// Layout of the distributed-load lanes of the sketch: gap of the first lane from the beam,
        /// gap between lanes and the room kept above each load for its label (all in pixels).
        /// </summary>
        private struct LoadPileLayoutOptions
        {
            public double baseGapPx;
            public double laneGapPx;
            public double labelAllowancePx;
        }
    }
}
