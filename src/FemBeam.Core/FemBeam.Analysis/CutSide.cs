namespace FemBeam.Analysis
{
    /// <summary>Side of a section cut: Left takes what lies strictly left of x, Right includes x.</summary>
    public enum CutSide
    {
        Left,
        Right
    }
}
