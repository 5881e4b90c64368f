namespace FemBeam.CoreModel
{
    /// <summary>Sense in which an end moment is counted positive.</summary>
    public enum MomentSignConvention
    {
        AntiClockwisePositive,
        ClockwisePositive
    }
}
