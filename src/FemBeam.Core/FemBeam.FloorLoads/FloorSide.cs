namespace FemBeam.FloorLoads
{
    /// <summary>
    /// The side of the main beam a slab, transverse beam or floor load lies on, in plan:
    /// Left is the +Y side, Right the −Y side. The other names are the same two sides as
    /// the editors and importers call them.
    /// </summary>
    public enum FloorSide
    {
        Left,
        Right,
        Top = Left,
        PositiveY = Left,
        Positive = Left,
        Kikuli = Left,
        Bottom = Right,
        NegativeY = Right,
        Negative = Right,
        Dzuri = Right
    }
}
