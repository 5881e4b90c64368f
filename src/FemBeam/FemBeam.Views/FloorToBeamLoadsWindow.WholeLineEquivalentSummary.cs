namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>
        /// What a whole floor line load puts on the main beam: one point load [kN] when every part of it
        /// projects onto one station, else line loads between XStart and XEnd with their summed values at those
        /// two stations [kN/m], per load type G/Q/S (point parts of a mixed load are added as point values).
        /// </summary>
        private sealed class WholeLineEquivalentSummary
        {
            public bool IsPoint { get; set; }
            public double XPoint { get; set; }
            public double GPoint { get; set; }
            public double QPoint { get; set; }
            public double SPoint { get; set; }
            public double XStart { get; set; }
            public double XEnd { get; set; }
            public double GStart { get; set; }
            public double GEnd { get; set; }
            public double QStart { get; set; }
            public double QEnd { get; set; }
            public double SStart { get; set; }
            public double SEnd { get; set; }
        }
    }
}
