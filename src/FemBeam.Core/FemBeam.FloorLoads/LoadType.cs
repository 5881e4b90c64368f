namespace FemBeam.FloorLoads
{
    /// <summary>The geometric kind of a floor load.</summary>
    public enum LoadType
    {
        Point,
        Line,
        Area
    }
}
