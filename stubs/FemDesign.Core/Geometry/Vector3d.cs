// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a vector.
using System;

namespace FemDesign.Geometry
{
    public sealed class Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d UnitX
        {
            get { return new Vector3d(1, 0, 0); }
        }

        public static Vector3d UnitY
        {
            get { return new Vector3d(0, 1, 0); }
        }

        public static Vector3d UnitZ
        {
            get { return new Vector3d(0, 0, 1); }
        }

        public double Length()
        {
            return Math.Sqrt(X * X + Y * Y + Z * Z);
        }
    }
}
