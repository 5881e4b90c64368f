/*
 * A small 3D vector value type with length, normalization and scaling. ShellGeom adds cross and
 * dot products of vectors and linear interpolation between points.
 */
using System;

namespace IxneLia.Shells
{
    public struct ShellVector3
    {
        public double X, Y, Z;

        public ShellVector3(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double Length()
        {
            return Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        public ShellVector3 Normalize()
        {
            double L = Length();
            // A near-zero vector returns the unit X axis instead of dividing by almost zero.
            if (L <= 1e-12) return new ShellVector3(1, 0, 0);
            return new ShellVector3(X / L, Y / L, Z / L);
        }

        public static ShellVector3 operator *(ShellVector3 v, double s)
        {
            return new ShellVector3(v.X * s, v.Y * s, v.Z * s);
        }
    }

    internal static class ShellGeom
    {
        /// <summary>
        /// Right-handed cross product: (1,0,0) × (0,1,0) gives (0,0,1).
        /// </summary>
        internal static ShellVector3 Cross(ShellVector3 a, ShellVector3 b)
        {
            return new ShellVector3(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }
        internal static double Dot(ShellVector3 a, ShellVector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
        /// <summary>
        /// t is not clamped: t = 0 gives a, t = 1 gives b, t = 0.5 the midpoint, and values outside
        /// 0 to 1 extrapolate.
        /// </summary>
        internal static ShellPoint3 Lerp(ShellPoint3 a, ShellPoint3 b, double t)
        {
            return new ShellPoint3(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t,
                a.Z + (b.Z - a.Z) * t);
        }
    }

}
