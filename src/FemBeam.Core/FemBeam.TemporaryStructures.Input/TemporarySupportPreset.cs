namespace FemBeam.TemporaryStructures.Input
{
    /// <summary>Support chosen for an end of the lower beam.</summary>
    public enum TemporarySupportPreset
    {
        Free,
        Roller,
        Pinned,
        Fixed,
        ElasticVertical,
        ElasticFixed
    }
}
