/*
 * Carries one classification result, with flange, web and overall classes for M+ and M− plus the
 * material, yield strength, method, source and note, which
 * SectionClassificationAssignment.ApplyCalculation copies field by field into a span's assignment.
 */
namespace FemBeam.CoreModel
{
    /// <summary>EN 1993-1-1 Table 5.2 classes of a section, as SectionClassificationService computes them.</summary>
    public class SectionClassificationCalculation
    {
        public SectionClassValue TopFlange { get; set; }
        public SectionClassValue BottomFlange { get; set; }
        public SectionClassValue WebMPlus { get; set; }
        public SectionClassValue WebMMinus { get; set; }
        public SectionClassValue CalculatedMPlus { get; set; }
        public SectionClassValue CalculatedMMinus { get; set; }
        public string MaterialName { get; set; }
        public double? Fy_MPa { get; set; }
        public string Method { get; set; }
        public string Source { get; set; }
        public string Note { get; set; }
    }
}
