// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Model.Beam): a straight member from
// StartPoint to EndPoint. Its cross-section height and width come from the model file, standing in
// for Tekla's profile catalogue.
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class Beam : Part
    {
        public Beam()
        {
            StartPoint = new Point();
            EndPoint = new Point();
        }

        public Point StartPoint { get; set; }

        public Point EndPoint { get; set; }

        internal double SectionHeight { get; set; }

        internal double SectionWidth { get; set; }

        internal override Solid BuildSolid()
        {
            return Solid.Box(StartPoint, EndPoint, SectionHeight, SectionWidth);
        }
    }
}
