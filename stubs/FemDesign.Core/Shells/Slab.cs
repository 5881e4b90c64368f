// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a flat plate.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using FemDesign.GenericClasses;
using FemDesign.Geometry;
using FemDesign.Materials;

namespace FemDesign.Shells
{
    public sealed class Slab : IStructureElement, IStruxml
    {
        private Slab(List<Point3d> points, double thickness, Material material, string identifier)
        {
            Points = points;
            Thickness = thickness;
            Material = material;
            Identifier = identifier;
        }

        public List<Point3d> Points { get; }
        public double Thickness { get; }
        public Material Material { get; }
        public string Identifier { get; set; }

        /// <summary>A plate on the quadrilateral p1-p2-p3-p4 with thickness [m].</summary>
        public static Slab FromFourPoints(
            Point3d p1,
            Point3d p2,
            Point3d p3,
            Point3d p4,
            double thickness,
            Material material,
            EdgeConnection edgeConnection,
            ShellEccentricity eccentricity,
            ShellOrthotropy orthotropy,
            string identifier)
        {
            if (p1 == null || p2 == null || p3 == null || p4 == null) throw new ArgumentNullException(nameof(p1), "A slab needs four points.");
            if (material == null) throw new ArgumentNullException(nameof(material));
            if (!(thickness > 0.0)) throw new ArgumentException("Slab thickness must be positive.", nameof(thickness));
            // The edge connection, eccentricity and orthotropy are dropped in this stub, whereas
            // FemDesign applies them to the plate.
            return new Slab(new List<Point3d> { p1, p2, p3, p4 }, thickness, material, identifier);
        }

        XElement IStruxml.ToStruxml()
        {
            XElement e = new XElement("slab",
                new XAttribute("name", Identifier ?? string.Empty),
                new XAttribute("thickness", Struxml.Num(Thickness)),
                new XAttribute("material", Material.Name));
            foreach (Point3d p in Points) e.Add(Struxml.Point("point", p));
            return e;
        }
    }
}
