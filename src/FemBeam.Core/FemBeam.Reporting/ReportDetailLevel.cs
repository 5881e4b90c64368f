namespace FemBeam.Reporting
{
    /// <summary>The full design report, or the summary of one or two pages.</summary>
    public enum ReportDetailLevel
    {
        Full,
        Summary
    }
}
