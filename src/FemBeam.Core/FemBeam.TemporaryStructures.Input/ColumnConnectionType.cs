namespace FemBeam.TemporaryStructures.Input
{
    /// <summary>Connection of a prop end to the beam it meets.</summary>
    public enum ColumnConnectionType
    {
        Pinned,
        Fixed
    }
}
