// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: rotational stiffnesses [kNm/rad] of a support about each axis and sense.
using System.Xml.Linq;

namespace FemDesign.Releases
{
    public sealed class Rotations
    {
        public const double ValueRigidPoint = 1e10;

        public Rotations(double xNeg, double xPos, double yNeg, double yPos, double zNeg, double zPos)
        {
            XNeg = xNeg;
            XPos = xPos;
            YNeg = yNeg;
            YPos = yPos;
            ZNeg = zNeg;
            ZPos = zPos;
        }

        public double XNeg { get; }
        public double XPos { get; }
        public double YNeg { get; }
        public double YPos { get; }
        public double ZNeg { get; }
        public double ZPos { get; }

        internal static Rotations FromFixity(bool x, bool y, bool z)
        {
            double vx = x ? ValueRigidPoint : 0.0, vy = y ? ValueRigidPoint : 0.0, vz = z ? ValueRigidPoint : 0.0;
            return new Rotations(vx, vx, vy, vy, vz, vz);
        }

        internal XElement ToStruxml()
        {
            return new XElement("rotations",
                new XAttribute("x_neg", Struxml.Num(XNeg)), new XAttribute("x_pos", Struxml.Num(XPos)),
                new XAttribute("y_neg", Struxml.Num(YNeg)), new XAttribute("y_pos", Struxml.Num(YPos)),
                new XAttribute("z_neg", Struxml.Num(ZNeg)), new XAttribute("z_pos", Struxml.Num(ZPos)));
        }
    }
}
