/*
 * Value-type point in global shell coordinates; adding a ShellVector3 moves it, and subtracting
 * two points gives the vector between them.
 */
namespace IxneLia.Shells
{
    /// <summary>A point of the shell model in global coordinates [m].</summary>
    public struct ShellPoint3
    {
        public double X, Y, Z;

        public ShellPoint3(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public static ShellPoint3 operator +(ShellPoint3 p, ShellVector3 v)
        {
            return new ShellPoint3(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        }

        /// <summary>
        /// The result points from b to a: for a (3,0,0) and b (1,0,0) it is (2,0,0).
        /// </summary>
        public static ShellVector3 operator -(ShellPoint3 a, ShellPoint3 b)
        {
            return new ShellVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }
    }
}
