namespace FemBeam.FrameEngine.Analysis
{
    /// <summary>
    /// End forces of one member in its local axes, acting on the member:
    /// [N start, V start, M start, N end, V end, M end] (kN, kNm).
    /// </summary>
    public sealed class MemberResult
    {
        public int MemberId { get; set; }

        public int StartNodeId { get; set; }

        public int EndNodeId { get; set; }

        public double[] LocalEndForces { get; set; } = new double[6];

        public double Length { get; set; }

        /// <summary>Angle of the member axis from global X, anticlockwise (degrees).</summary>
        public double AngleDeg { get; set; }
    }
}
