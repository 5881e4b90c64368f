namespace FemBeam.FrameEngine.Core
{
    /// <summary>How a support holds one degree of freedom of its node.</summary>
    public enum RestraintKind
    {
        Free,
        Fixed,
        Elastic
    }
}
