// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a plane region: its outer contour first, then its holes.
using System.Collections.Generic;

namespace FemDesign.Geometry
{
    public sealed class Region
    {
        public Region(List<Contour> contours, Plane plane)
        {
            Contours = contours ?? new List<Contour>();
            Plane = plane;
        }

        public List<Contour> Contours { get; }
        public Plane Plane { get; }
    }
}
