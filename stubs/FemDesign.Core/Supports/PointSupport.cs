// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a support at a point, with the stiffness of each degree of freedom.
using System.Xml.Linq;
using FemDesign.GenericClasses;
using FemDesign.Geometry;
using FemDesign.Releases;

namespace FemDesign.Supports
{
    public sealed class PointSupport : IStructureElement, IStruxml
    {
        public PointSupport(Plane plane, Motions motions, Rotations rotations, string identifier)
        {
            Plane = plane;
            Motions = motions;
            Rotations = rotations;
            Identifier = identifier;
        }

        /// <summary>A support rigid in the degrees of freedom given true, free in the others.</summary>
        public PointSupport(Plane plane, bool tx, bool ty, bool tz, bool rx, bool ry, bool rz, string identifier)
            : this(plane, Motions.FromFixity(tx, ty, tz), Rotations.FromFixity(rx, ry, rz), identifier)
        {
        }

        public Plane Plane { get; }
        public Motions Motions { get; }
        public Rotations Rotations { get; }
        public string Identifier { get; set; }

        /// <summary>Rigid in translation, free in rotation.</summary>
        public static PointSupport Hinged(Point3d point, string identifier)
        {
            return new PointSupport(new Plane(point, Vector3d.UnitX, Vector3d.UnitY), true, true, true, false, false, false, identifier);
        }

        XElement IStruxml.ToStruxml()
        {
            return new XElement("point_support",
                new XAttribute("name", Identifier ?? string.Empty),
                Struxml.Point("position", Plane.Origin),
                Motions.ToStruxml(),
                Rotations.ToStruxml());
        }
    }
}
