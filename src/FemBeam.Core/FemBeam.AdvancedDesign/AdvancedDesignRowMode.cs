namespace FemBeam.AdvancedDesign
{
    /// <summary>
    /// Which design rows the engine makes: the governing |M|max and |V|max points of each span and
    /// combination (the LTB check runs over the unbraced segments), or one row at each station.
    /// </summary>
    public enum AdvancedDesignRowMode
    {
        GoverningRows,
        Stations,
        Segments = GoverningRows,
        StationRows = Stations
    }
}
