// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Geometry3d.LineSegment): the
// segment from Point1 to Point2.
namespace Tekla.Structures.Geometry3d
{
    public class LineSegment
    {
        public LineSegment(Point point1, Point point2)
        {
            Point1 = point1;
            Point2 = point2;
        }

        public Point Point1 { get; set; }

        public Point Point2 { get; set; }
    }
}
