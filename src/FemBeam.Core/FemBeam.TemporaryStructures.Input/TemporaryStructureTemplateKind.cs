namespace FemBeam.TemporaryStructures.Input
{
    /// <summary>How the prop positions of a temporary structure are laid out.</summary>
    public enum TemporaryStructureTemplateKind
    {
        /// <summary>Positions typed in by the user.</summary>
        Custom,

        /// <summary>UniformPropCount props evenly spaced over the whole beam.</summary>
        UniformProps,

        /// <summary>UniformPropCount props evenly spaced in every span.</summary>
        UniformPropsPerSpan,

        /// <summary>One prop TemplateFirstOffset_m from the start and one TemplateSecondOffset_m from the end.</summary>
        OffsetsFromEnds
    }
}
