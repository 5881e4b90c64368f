/*
 * Holds the factors a saved preset assigns to one load case, keyed by case, pattern, span index
 * and load type.
 */
namespace FemBeam.CoreModel
{
    /// <summary>The factors a saved load-case preset holds for one load case.</summary>
    public class LcmwCustomCaseFactorProfile
    {
        public string CaseKey { get; set; }
        public string PatternKey { get; set; }
        public int SpanIndex { get; set; }
        public LoadType Type { get; set; }
        public LoadCaseFactorProfile Factors { get; set; }

        public LcmwCustomCaseFactorProfile Clone()
        {
            LcmwCustomCaseFactorProfile copy = (LcmwCustomCaseFactorProfile)MemberwiseClone();
            // The factors are cloned so that editing the copy's Factors leaves this profile's
            // unchanged; null stays null.
            copy.Factors = Factors?.Clone();
            return copy;
        }
    }
}
