// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a closed loop of edges.
using System.Collections.Generic;

namespace FemDesign.Geometry
{
    public sealed class Contour
    {
        public Contour(List<Edge> edges)
        {
            Edges = edges ?? new List<Edge>();
        }

        public List<Edge> Edges { get; }
    }
}
