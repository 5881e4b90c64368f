namespace FemBeam.Reporting
{
    /// <summary>How the report writes load combination names: as shown in the program, shortened, or in full.</summary>
    public enum CombinationNameStyle
    {
        DisplayName,
        Short,
        Full
    }
}
