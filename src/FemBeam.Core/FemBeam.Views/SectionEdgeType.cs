namespace FemBeam.Views
{
    /// <summary>Kind of a section contour edge.</summary>
    public enum SectionEdgeType
    {
        Line,
        Arc
    }
}
