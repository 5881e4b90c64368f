namespace FemBeam.Views
{
    /// <summary>A point of a section contour, in mm.</summary>
    public sealed class PointD
    {
        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }
}
