// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Geometry3d.Vector): a direction,
// derived from Point as in Tekla.
namespace Tekla.Structures.Geometry3d
{
    public class Vector : Point
    {
        public Vector()
        {
        }

        public Vector(double x, double y, double z)
            : base(x, y, z)
        {
        }
    }
}
