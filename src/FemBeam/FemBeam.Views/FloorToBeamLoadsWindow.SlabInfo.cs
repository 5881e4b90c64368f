namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>A slab with its extent, for dimensioning the slabs of one side in order.</summary>
        private sealed class SlabInfo
        {
            public SlabSetVm Slab { get; set; }
            public SlabBox Box { get; set; }
        }
    }
}
