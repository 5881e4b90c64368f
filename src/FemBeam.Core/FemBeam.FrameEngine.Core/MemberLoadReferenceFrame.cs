namespace FemBeam.FrameEngine.Core
{
    /// <summary>
    /// Axes in which the intensities of a member load are given: global X/Z, or the member's own
    /// axis (x from start to end node) and its normal (z, x turned a quarter anticlockwise).
    /// </summary>
    public enum MemberLoadReferenceFrame
    {
        Global,
        Local
    }
}
