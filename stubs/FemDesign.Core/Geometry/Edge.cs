// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a straight edge between two points.
using System;

namespace FemDesign.Geometry
{
    public class Edge
    {
        public Edge(Point3d startPoint, Point3d endPoint)
        {
            StartPoint = startPoint ?? throw new ArgumentNullException(nameof(startPoint));
            EndPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
        }

        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
    }
}
