// Stand-in for the Tekla Structures 2026 Open API (Tekla.Structures.Model.ContourPlate): a plate whose
// contour points lie on its mid-surface, with the thickness the model file gives.
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class ContourPlate : Part
    {
        public ContourPlate()
        {
            Contour = new List<Point>();
        }

        /// <summary>
        /// Tekla gives a public Contour object of ContourPoints. This stub keeps a plain internal
        /// list of points.
        /// </summary>
        internal List<Point> Contour { get; private set; }

        internal double Thickness { get; set; }

        internal override Solid BuildSolid()
        {
            return Solid.Prism(Contour, Thickness);
        }
    }
}
