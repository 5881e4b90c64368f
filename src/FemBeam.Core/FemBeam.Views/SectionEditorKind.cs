namespace FemBeam.Views
{
    /// <summary>
    /// What the section editors edit: the value overrides of a catalogue section, or the dimensions
    /// of a custom welded (Opp_Type I, BOX, HK, PLATE) or HATT section.
    /// </summary>
    public enum SectionEditorKind
    {
        Catalogue,
        WeldedI,
        WeldedBox,
        WeldedHk,
        WeldedPlate,
        Hatt
    }
}
