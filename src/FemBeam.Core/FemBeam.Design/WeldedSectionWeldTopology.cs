namespace FemBeam.Design
{
    /// <summary>Welded section kinds the web-to-flange weld check handles.</summary>
    public enum WeldedSectionWeldTopology
    {
        HsqHatt,
        WeldedI,
        WeldedBox,
        WeldedHk
    }
}
