// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the section list of a section database.
using System.Collections.Generic;

namespace FemDesign.Sections
{
    public sealed class DatabaseSections
    {
        public List<Section> Section { get; } = new List<Section>();
    }
}
