namespace FemBeam.BeamGeometry
{
    /// <summary>One span of the span editor: length (m) and the hinges at its ends.</summary>
    public class SpanItem
    {
        public int No { get; set; }
        public double Length { get; set; }
        public bool StartHinge { get; set; }
        public bool EndHinge { get; set; }
        public double StartHingeOffset_m { get; set; }
        public double EndHingeOffset_m { get; set; }
    }
}
