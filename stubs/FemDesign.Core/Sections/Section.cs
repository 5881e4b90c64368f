// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a bar section: its regions, material kind and name "group, type, size".
using System.Xml.Linq;
using FemDesign.Geometry;
using FemDesign.Materials;

namespace FemDesign.Sections
{
    public sealed class Section
    {
        public Section(RegionGroup regionGroup, string type, MaterialTypeEnum materialType, string groupName, string typeName, string sizeName)
        {
            RegionGroup = regionGroup;
            Type = type;
            MaterialType = materialType;
            GroupName = groupName;
            TypeName = typeName;
            SizeName = sizeName;
        }

        public RegionGroup RegionGroup { get; }
        public string Type { get; }
        public MaterialTypeEnum MaterialType { get; }
        public string GroupName { get; }
        public string TypeName { get; }
        public string SizeName { get; }

        public string Name
        {
            get { return GroupName + ", " + TypeName + ", " + SizeName; }
        }

        internal static Section FromStruxml(XElement e)
        {
            System.Collections.Generic.List<Region> regions = new System.Collections.Generic.List<Region>();
            foreach (XElement r in e.Elements("region"))
            {
                System.Collections.Generic.List<Contour> contours = new System.Collections.Generic.List<Contour>();
                foreach (XElement c in r.Elements("contour"))
                {
                    System.Collections.Generic.List<Point3d> points = new System.Collections.Generic.List<Point3d>();
                    foreach (XElement p in c.Elements("point")) points.Add(new Point3d(Struxml.Read(p, "x"), Struxml.Read(p, "y"), 0.0));
                    System.Collections.Generic.List<Edge> edges = new System.Collections.Generic.List<Edge>();
                    for (int i = 0; i < points.Count; i++) edges.Add(new LineEdge(points[i], points[(i + 1) % points.Count]));
                    contours.Add(new Contour(edges));
                }

                regions.Add(new Region(contours, Plane.XY));
            }

            return new Section(
                new RegionGroup(regions),
                (string)e.Attribute("type"),
                (MaterialTypeEnum)System.Enum.Parse(typeof(MaterialTypeEnum), (string)e.Attribute("material_type"), true),
                (string)e.Attribute("group"),
                (string)e.Attribute("type_name"),
                (string)e.Attribute("size_name"));
        }

        internal XElement ToStruxml()
        {
            XElement e = new XElement("section",
                new XAttribute("group", GroupName ?? string.Empty),
                new XAttribute("type_name", TypeName ?? string.Empty),
                new XAttribute("size_name", SizeName ?? string.Empty),
                new XAttribute("type", Type ?? string.Empty),
                new XAttribute("material_type", MaterialType));
            if (RegionGroup == null) return e;
            foreach (Region r in RegionGroup.Regions)
            {
                XElement re = new XElement("region");
                foreach (Contour c in r.Contours)
                {
                    XElement ce = new XElement("contour");
                    foreach (Edge edge in c.Edges)
                        ce.Add(new XElement("point", new XAttribute("x", Struxml.Num(edge.StartPoint.X)), new XAttribute("y", Struxml.Num(edge.StartPoint.Y))));
                    re.Add(ce);
                }

                e.Add(re);
            }

            return e;
        }
    }
}
