namespace FemBeam.FrameEngine.Core
{
    /// <summary>A node of the 2D frame. X is horizontal, Z points up (m).</summary>
    public sealed class FrameNode
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public double X { get; set; }

        public double Z { get; set; }
    }
}
