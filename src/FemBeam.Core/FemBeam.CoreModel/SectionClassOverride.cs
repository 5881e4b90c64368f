namespace FemBeam.CoreModel
{
    /// <summary>A user's section class for one bending direction; used only while enabled.</summary>
    public class SectionClassOverride
    {
        public bool IsEnabled { get; set; }
        public SectionClassValue Value { get; set; }

        public SectionClassOverride Clone()
        {
            return new SectionClassOverride { IsEnabled = IsEnabled, Value = Value };
        }
    }
}
