namespace FemBeam.FloorLoads
{
    /// <summary>
    /// The load a part of a floor line load (the part over one slab) puts on the main beam: a point load
    /// when the part projects onto one station, else a linearly varying line load between XLeft and XRight
    /// (and its values at the part's own start and end, for display), per load type G/Q/S.
    /// Point values in kN, line values in kN/m, stations in m along the beam.
    /// </summary>
    public sealed class LinePartEquivalentInfo
    {
        public bool IsPoint { get; set; }

        public double XPoint { get; set; }
        public double GPoint { get; set; }
        public double QPoint { get; set; }
        public double SPoint { get; set; }

        public double XLeft { get; set; }
        public double XRight { get; set; }
        public double GLeft { get; set; }
        public double GRight { get; set; }
        public double QLeft { get; set; }
        public double QRight { get; set; }
        public double SLeft { get; set; }
        public double SRight { get; set; }

        public double XStartDisplay { get; set; }
        public double XEndDisplay { get; set; }
        public double GStartDisplay { get; set; }
        public double GEndDisplay { get; set; }
        public double QStartDisplay { get; set; }
        public double QEndDisplay { get; set; }
        public double SStartDisplay { get; set; }
        public double SEndDisplay { get; set; }
    }
}
