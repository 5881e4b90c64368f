// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a support along an edge, rigid in the degrees of freedom given true.
using System;
using System.Xml.Linq;
using FemDesign.GenericClasses;
using FemDesign.Geometry;
using FemDesign.Releases;

namespace FemDesign.Supports
{
    public sealed class LineSupport : IStructureElement, IStruxml
    {
        public LineSupport(Edge edge, bool tx, bool ty, bool tz, bool rx, bool ry, bool rz, bool movingLocal, string identifier)
        {
            Edge = edge ?? throw new ArgumentNullException(nameof(edge));
            Motions = Motions.FromFixity(tx, ty, tz);
            Rotations = Rotations.FromFixity(rx, ry, rz);
            MovingLocal = movingLocal;
            Identifier = identifier;
        }

        public Edge Edge { get; }
        public Motions Motions { get; }
        public Rotations Rotations { get; }
        public bool MovingLocal { get; }
        public string Identifier { get; set; }

        XElement IStruxml.ToStruxml()
        {
            return new XElement("line_support",
                new XAttribute("name", Identifier ?? string.Empty),
                new XAttribute("moving_local", MovingLocal),
                Struxml.Point("start", Edge.StartPoint),
                Struxml.Point("end", Edge.EndPoint),
                Motions.ToStruxml(),
                Rotations.ToStruxml());
        }
    }
}
