namespace FemBeam.Reporting
{
    /// <summary>Which picture the summary report shows: chosen from what the project has, the beam sketch, the floor layout, or both.</summary>
    public enum SummaryVisualPreference
    {
        Auto,
        BeamSketch,
        FloorLayout,
        Both
    }
}
