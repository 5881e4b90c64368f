// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Geometry3d.Point): a point in
// global model coordinates, millimetres.
namespace Tekla.Structures.Geometry3d
{
    public class Point
    {
        public double X;
        public double Y;
        public double Z;

        public Point()
        {
        }

        public Point(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
