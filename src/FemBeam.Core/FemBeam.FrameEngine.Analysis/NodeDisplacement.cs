namespace FemBeam.FrameEngine.Analysis
{
    /// <summary>Displacement of a node in global axes: Ux, Uz in m, Ry in rad (anticlockwise positive).</summary>
    public sealed class NodeDisplacement
    {
        public int NodeId { get; set; }

        public double Ux { get; set; }

        public double Uz { get; set; }

        public double Ry { get; set; }
    }
}
