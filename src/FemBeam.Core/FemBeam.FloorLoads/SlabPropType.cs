namespace FemBeam.FloorLoads
{
    /// <summary>Kind of slab: a hollow-core unit with a catalogue self-weight, or a solid slab.</summary>
    public enum SlabPropType
    {
        Hollowcore,
        Solid
    }
}
