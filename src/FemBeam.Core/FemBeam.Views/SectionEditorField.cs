namespace FemBeam.Views
{
    /// <summary>
    /// One editable value of the section editors: a dimension of a custom section (mm), or the
    /// override of a catalogue section value (catalogue units: cm², cm⁴, cm³, cm⁶; empty = catalogue value).
    /// </summary>
    public sealed class SectionEditorField
    {
        public SectionEditorField(string key, string label, string unit, double? value, double? catalogueValue)
        {
            Key = key;
            Label = label;
            Unit = unit;
            Value = value;
            CatalogueValue = catalogueValue;
        }

        /// <summary>The SteelProfile property (dimensions) or SectionPropertyKey name (overrides).</summary>
        public string Key { get; private set; }

        public string Label { get; private set; }

        public string Unit { get; private set; }

        public double? Value { get; set; }

        /// <summary>The catalogue value an override replaces; null for dimensions.</summary>
        public double? CatalogueValue { get; private set; }
    }
}
