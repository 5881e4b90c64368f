// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a straight edge with the local y axis of what lies on it.
namespace FemDesign.Geometry
{
    public sealed class LineEdge : Edge
    {
        public LineEdge(Point3d startPoint, Point3d endPoint, Vector3d localY)
            : base(startPoint, endPoint)
        {
            LocalY = localY;
        }

        public LineEdge(Point3d startPoint, Point3d endPoint)
            : this(startPoint, endPoint, null)
        {
        }

        public Vector3d LocalY { get; }
    }
}
