// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a point force [kN] in a load case.
using System;
using System.Xml.Linq;
using FemDesign.GenericClasses;
using FemDesign.Geometry;

namespace FemDesign.Loads
{
    public sealed class PointLoad : ILoadElement, IStruxml
    {
        private PointLoad(Point3d point, Vector3d force, LoadCase loadCase, string comment)
        {
            Point = point;
            Load = force;
            LoadCase = loadCase;
            Comment = comment;
        }

        public Point3d Point { get; }
        public Vector3d Load { get; }
        public LoadCase LoadCase { get; }
        public string Comment { get; }

        public static PointLoad Force(Point3d point, Vector3d force, LoadCase loadCase, string comment)
        {
            if (point == null) throw new ArgumentNullException(nameof(point));
            if (force == null) throw new ArgumentNullException(nameof(force));
            if (loadCase == null) throw new ArgumentNullException(nameof(loadCase));
            return new PointLoad(point, force, loadCase, comment);
        }

        XElement IStruxml.ToStruxml()
        {
            return new XElement("point_load",
                new XAttribute("load_case", LoadCase.Name),
                new XAttribute("comment", Comment ?? string.Empty),
                Struxml.Point("position", Point),
                Struxml.Vector("force", Load));
        }
    }
}
