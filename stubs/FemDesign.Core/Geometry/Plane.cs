// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a plane by its origin and local x and y axes.
namespace FemDesign.Geometry
{
    public sealed class Plane
    {
        public Plane(Point3d origin, Vector3d localX, Vector3d localY)
        {
            Origin = origin;
            LocalX = localX;
            LocalY = localY;
        }

        public static Plane XY
        {
            get { return new Plane(new Point3d(0, 0, 0), Vector3d.UnitX, Vector3d.UnitY); }
        }

        public Point3d Origin { get; }
        public Vector3d LocalX { get; }
        public Vector3d LocalY { get; }
    }
}
