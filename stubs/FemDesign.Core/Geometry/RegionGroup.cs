// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the regions that make up a section.
using System.Collections.Generic;

namespace FemDesign.Geometry
{
    public sealed class RegionGroup
    {
        public RegionGroup(List<Region> regions)
        {
            Regions = regions ?? new List<Region>();
        }

        public List<Region> Regions { get; }
    }
}
