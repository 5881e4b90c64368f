namespace FemBeam
{
    /// <summary>A linear field over the floor plan, v(x, y) = A·x + B·y + C (an area load's intensity, say).</summary>
    public sealed class ScalarPlane2D
    {
        public double A, B, C;

        public double Eval(double x, double y) => A * x + B * y + C;
    }
}
