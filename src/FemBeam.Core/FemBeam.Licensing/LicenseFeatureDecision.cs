namespace FemBeam.Licensing
{
    /// <summary>LicenseFeaturePolicy's answer for one feature of one licence status.</summary>
    public sealed class LicenseFeatureDecision
    {
        public bool IsAllowed { get; set; }

        /// <summary>What grants the feature ("Trial", "Licence file"); empty when denied.</summary>
        public string Source { get; set; }

        public string Message { get; set; }
    }
}
