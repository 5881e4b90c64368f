namespace FemBeam.FrameEngine.Core
{
    /// <summary>
    /// Linearly varying line load (kN per m of member length) from StartRatio to EndRatio of the
    /// member length, measured from its start node.
    /// </summary>
    public sealed class FrameMemberLoad
    {
        public int MemberId { get; set; }

        public double QxStart { get; set; }

        public double QzStart { get; set; }

        public double QxEnd { get; set; }

        public double QzEnd { get; set; }

        public double StartRatio { get; set; }

        public double EndRatio { get; set; } = 1.0;

        public MemberLoadReferenceFrame ReferenceFrame { get; set; }

        public string LoadCase { get; set; } = string.Empty;
    }
}
