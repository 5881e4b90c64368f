using System.Collections.Generic;

namespace FemBeam.Views
{
    /// <summary>One closed contour of a section outline (mm); a hole when IsHole is set.</summary>
    public sealed class SectionContourMm
    {
        public List<SectionEdgeMm> Edges { get; } = new List<SectionEdgeMm>();
        public bool IsHole { get; set; }
    }
}
