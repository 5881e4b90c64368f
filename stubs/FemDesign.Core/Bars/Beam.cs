// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a beam bar on a line edge, with its material, section and end releases (null: rigid).
using System;
using System.Xml.Linq;
using FemDesign.GenericClasses;
using FemDesign.Geometry;
using FemDesign.Materials;
using FemDesign.Releases;
using FemDesign.Sections;

namespace FemDesign.Bars
{
    public sealed class Beam : IStructureElement, IStruxml
    {
        public Beam(Edge edge, Material material, Section section, Motions startMotions, Rotations startRotations, Motions endMotions, Rotations endRotations, string identifier)
        {
            Edge = edge ?? throw new ArgumentNullException(nameof(edge));
            Material = material ?? throw new ArgumentNullException(nameof(material));
            Section = section ?? throw new ArgumentNullException(nameof(section));
            if (section.RegionGroup == null || section.RegionGroup.Regions.Count == 0)
                throw new ArgumentException("Section '" + section.Name + "' has no region.", nameof(section));
            StartMotions = startMotions;
            StartRotations = startRotations;
            EndMotions = endMotions;
            EndRotations = endRotations;
            Identifier = identifier;
        }

        public Edge Edge { get; }
        public Material Material { get; }
        public Section Section { get; }
        public Motions StartMotions { get; }
        public Rotations StartRotations { get; }
        public Motions EndMotions { get; }
        public Rotations EndRotations { get; }
        public string Identifier { get; set; }

        XElement IStruxml.ToStruxml()
        {
            XElement e = new XElement("bar",
                new XAttribute("name", Identifier ?? string.Empty),
                new XAttribute("type", "beam"),
                new XAttribute("material", Material.Name),
                new XAttribute("section", Section.Name),
                Struxml.Point("start", Edge.StartPoint),
                Struxml.Point("end", Edge.EndPoint));
            if (StartMotions != null) e.Add(new XElement("start_release", StartMotions.ToStruxml(), StartRotations == null ? null : StartRotations.ToStruxml()));
            if (EndMotions != null) e.Add(new XElement("end_release", EndMotions.ToStruxml(), EndRotations == null ? null : EndRotations.ToStruxml()));
            return e;
        }
    }
}
