namespace FemBeam.FrameEngine.Core
{
    /// <summary>Force (kN) and moment (kNm, anticlockwise positive) on a node, in global axes.</summary>
    public sealed class FrameNodalLoad
    {
        public int NodeId { get; set; }

        public double Fx { get; set; }

        public double Fz { get; set; }

        public double My { get; set; }

        public string LoadCase { get; set; } = string.Empty;
    }
}
