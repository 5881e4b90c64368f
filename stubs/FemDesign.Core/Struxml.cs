// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: helpers that write numbers and points into the readable model file.
using System.Globalization;
using System.Xml.Linq;
using FemDesign.Geometry;

namespace FemDesign
{
    internal static class Struxml
    {
        public static string Num(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        public static XElement Point(string name, Point3d p)
        {
            return new XElement(name, new XAttribute("x", Num(p.X)), new XAttribute("y", Num(p.Y)), new XAttribute("z", Num(p.Z)));
        }

        public static XElement Vector(string name, Vector3d v)
        {
            return new XElement(name, new XAttribute("x", Num(v.X)), new XAttribute("y", Num(v.Y)), new XAttribute("z", Num(v.Z)));
        }

        public static double Read(XElement e, string attribute)
        {
            XAttribute a = e.Attribute(attribute);
            return a == null ? 0.0 : double.Parse(a.Value, CultureInfo.InvariantCulture);
        }
    }
}
