using FemBeam.FrameEngine.Core;

namespace FemBeam.TemporaryStructures.Templates
{
    /// <summary>A frame model built from a template and the map of what its members are.</summary>
    public sealed class TemporaryStructureBuildResult
    {
        public FrameModel Model { get; set; } = new FrameModel();

        public TemporaryStructureMap Map { get; set; } = new TemporaryStructureMap();
    }
}
