namespace FemBeam.Design
{
    /// <summary>Whether a material's design module exists or the span is analysis only.</summary>
    public enum MaterialDesignImplementationStatus
    {
        Implemented,
        AnalysisOnly
    }
}
