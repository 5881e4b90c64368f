// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a point [m].
using System;

namespace FemDesign.Geometry
{
    public sealed class Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d operator -(Point3d a, Point3d b)
        {
            return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }
    }
}
