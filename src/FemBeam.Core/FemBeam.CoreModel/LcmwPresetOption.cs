namespace FemBeam.CoreModel
{
    /// <summary>One entry of the load case manager's preset list (built-in, user values or saved).</summary>
    public class LcmwPresetOption
    {
        public string Key { get; set; }
        public string Text { get; set; }
        public bool IsUserValues { get; set; }
        public bool IsCustomMinimal { get; set; }
        public bool IsCustomUserPreset { get; set; }
        public string ImposedLoadCategory { get; set; }
        public string SnowCategory { get; set; }
        public LcmwCustomPresetDefinition CustomDefinition { get; set; }
    }
}
