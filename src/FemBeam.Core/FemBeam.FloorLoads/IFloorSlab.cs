namespace FemBeam.FloorLoads
{
    /// <summary>
    /// A slab of the floor plan with one surface load, as <see cref="FloorToBeamLoadCalculator"/> reads it:
    /// its load type (G, Q or S) and value [kN/m²], the side of the main beam it lies on, how it passes its
    /// load on, the share of it the main beam takes when it bears on it directly, and its outline in plan [m]
    /// (x along the main beam, y across it).
    /// </summary>
    public interface IFloorSlab
    {
        string Type { get; }
        FloorSide Side { get; }
        double SurfaceLoad_kNpm2 { get; }
        FloorLoadTransferMode TransferMode { get; }
        double ShareToMain { get; }
        int VertexCount { get; }
        double VertexX(int index);
        double VertexY(int index);
    }
}
