namespace FemBeam.FloorLoads
{
    /// <summary>
    /// How a slab passes its load to the main beam: straight onto the main beam (the slab bears on it,
    /// at the same level; the main beam is the longitudinal beam), or onto transverse beams that carry it
    /// to the main beam as point loads.
    /// </summary>
    public enum FloorLoadTransferMode
    {
        DirectToMainBeam,
        ViaTransverseBeams,
        SameLevel = DirectToMainBeam,
        LongitudinalBeam = DirectToMainBeam
    }
}
