// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Model.PolyBeam): a member along a
// polyline of points, with the section height and width the model file gives.
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class PolyBeam : Part
    {
        public PolyBeam()
        {
            Points = new List<Point>();
        }

        /// <summary>
        /// Tekla gives a public Contour of ContourPoints. This stub keeps an internal list of
        /// points.
        /// </summary>
        internal List<Point> Points { get; private set; }

        internal double SectionHeight { get; set; }

        internal double SectionWidth { get; set; }

        internal override Solid BuildSolid()
        {
            var segments = new List<Solid>();
            for (int i = 0; i + 1 < Points.Count; i++)
                segments.Add(Solid.Box(Points[i], Points[i + 1], SectionHeight, SectionWidth));

            return Solid.Join(segments);
        }
    }
}
