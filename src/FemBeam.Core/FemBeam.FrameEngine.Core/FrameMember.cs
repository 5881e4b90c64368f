namespace FemBeam.FrameEngine.Core
{
    /// <summary>
    /// A straight member between two nodes. E in kN/m2, A in m2, I in m4. A released end carries no
    /// bending moment (hinge at that end of the member).
    /// </summary>
    public sealed class FrameMember
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public int StartNodeId { get; set; }

        public int EndNodeId { get; set; }

        public double E { get; set; }

        public double A { get; set; }

        public double I { get; set; }

        public string ProfileName { get; set; } = string.Empty;

        public bool ReleaseStartRy { get; set; }

        public bool ReleaseEndRy { get; set; }
    }
}
