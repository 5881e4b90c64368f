namespace FemBeam.FrameEngine.Analysis
{
    /// <summary>Force the support exerts on the frame, in global axes (kN, kNm anticlockwise positive).</summary>
    public sealed class SupportReaction
    {
        public int NodeId { get; set; }

        public double Fx { get; set; }

        public double Fz { get; set; }

        public double My { get; set; }
    }
}
