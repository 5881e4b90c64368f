// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a line force [kN/m] along an edge, varying linearly from its start to its end, in a load case.
using System;
using System.Xml.Linq;
using FemDesign.GenericClasses;
using FemDesign.Geometry;

namespace FemDesign.Loads
{
    public sealed class LineLoad : ILoadElement, IStruxml
    {
        private LineLoad(Edge edge, Vector3d startForce, Vector3d endForce, LoadCase loadCase, string comment, bool constLoadDir)
        {
            Edge = edge;
            StartForce = startForce;
            EndForce = endForce;
            LoadCase = loadCase;
            Comment = comment;
            ConstLoadDir = constLoadDir;
        }

        public Edge Edge { get; }
        public Vector3d StartForce { get; }
        public Vector3d EndForce { get; }
        public LoadCase LoadCase { get; }
        public string Comment { get; }
        public bool ConstLoadDir { get; }

        public static LineLoad VariableForce(Edge edge, Vector3d startForce, Vector3d endForce, LoadCase loadCase, string comment, bool constLoadDir)
        {
            if (edge == null) throw new ArgumentNullException(nameof(edge));
            if (startForce == null || endForce == null) throw new ArgumentNullException(nameof(startForce));
            if (loadCase == null) throw new ArgumentNullException(nameof(loadCase));
            return new LineLoad(edge, startForce, endForce, loadCase, comment, constLoadDir);
        }

        XElement IStruxml.ToStruxml()
        {
            return new XElement("line_load",
                new XAttribute("load_case", LoadCase.Name),
                new XAttribute("comment", Comment ?? string.Empty),
                new XAttribute("const_load_dir", ConstLoadDir),
                Struxml.Point("start", Edge.StartPoint),
                Struxml.Point("end", Edge.EndPoint),
                Struxml.Vector("start_force", StartForce),
                Struxml.Vector("end_force", EndForce));
        }
    }
}
