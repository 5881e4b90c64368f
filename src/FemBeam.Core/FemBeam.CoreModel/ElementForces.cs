namespace FemBeam.CoreModel
{
    /// <summary>
    /// End forces of one finite element (K_e·u_e − f_e): V1/V2 upward positive, M1/M2 anticlockwise
    /// positive, so the sagging moment is −M1 at the left end and M2 at the right end.
    /// </summary>
    public class ElementForces
    {
        public int Node1 { get; set; }
        public int Node2 { get; set; }
        public double L { get; set; }

        /// <summary>Uniform load of the span the element lies in (kN/m, downward positive).</summary>
        public double q { get; set; }

        public double V1 { get; set; }
        public double M1 { get; set; }
        public double V2 { get; set; }
        public double M2 { get; set; }
    }
}
