/*
 * Keeps a span's section classes: the computed flange, web and overall classes copied from a
 * calculation, and the user's optional M+ and M− overrides. The used classes are worked out on
 * each read and left out of JSON, so only the stored classes and overrides are serialised.
 * ApplyCalculation refreshes the computed values and leaves the overrides as they are.
 */
using Newtonsoft.Json;

namespace FemBeam.CoreModel
{
    /// <summary>
    /// Section classification of one span: the calculated classes and the user's M+/M− overrides.
    /// The used class of a direction is its enabled override, else the calculated class.
    /// </summary>
    public class SectionClassificationAssignment
    {
        public SectionClassValue TopFlange { get; set; }
        public SectionClassValue BottomFlange { get; set; }
        public SectionClassValue WebMPlus { get; set; }
        public SectionClassValue WebMMinus { get; set; }
        public SectionClassValue CalculatedMPlus { get; set; }
        public SectionClassValue CalculatedMMinus { get; set; }

        public SectionClassOverride MPlusOverride { get; set; }
        public SectionClassOverride MMinusOverride { get; set; }

        public string MaterialName { get; set; }
        public double? Fy_MPa { get; set; }
        public string Method { get; set; }
        public string Source { get; set; }
        public string Note { get; set; }

        [JsonIgnore]
        public SectionClassValue UsedMPlus => Used(MPlusOverride, CalculatedMPlus);

        [JsonIgnore]
        public SectionClassValue UsedMMinus => Used(MMinusOverride, CalculatedMMinus);

        public void ApplyCalculation(SectionClassificationCalculation calculation)
        {
            // A null calculation leaves every stored value as it was.
            if (calculation == null)
                return;

            TopFlange = calculation.TopFlange;
            BottomFlange = calculation.BottomFlange;
            WebMPlus = calculation.WebMPlus;
            WebMMinus = calculation.WebMMinus;
            CalculatedMPlus = calculation.CalculatedMPlus;
            CalculatedMMinus = calculation.CalculatedMMinus;
            MaterialName = calculation.MaterialName;
            Fy_MPa = calculation.Fy_MPa;
            Method = calculation.Method;
            Source = calculation.Source;
            Note = calculation.Note;
        }

        public SectionClassificationAssignment Clone()
        {
            // MemberwiseClone shares the override objects, so each is cloned to keep the copy's
            // overrides independent.
            SectionClassificationAssignment copy = (SectionClassificationAssignment)MemberwiseClone();
            copy.MPlusOverride = MPlusOverride?.Clone();
            copy.MMinusOverride = MMinusOverride?.Clone();
            return copy;
        }

        private static SectionClassValue Used(SectionClassOverride classOverride, SectionClassValue calculated)
        {
            // An enabled override set to Automatic counts as no override. For example, an enabled
            // override with Automatic gives the calculated class.
            if (classOverride != null && classOverride.IsEnabled && classOverride.Value != SectionClassValue.Automatic)
                return classOverride.Value;

            // A missing or disabled override also falls back to the calculated class.
            return calculated;
        }
    }
}
