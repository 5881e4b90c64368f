using System.Collections.Generic;

namespace FemBeam.Views
{
    /// <summary>Source of section outlines (contours in mm) for the section preview.</summary>
    public interface ISectionGeometryProvider
    {
        string LastError { get; }
        SectionContourMm TryGetContourMm(string fdNameType, string fdNameSize);
        List<SectionContourMm> TryGetContoursMm(string fdNameType, string fdNameSize);
    }
}
