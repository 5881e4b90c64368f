namespace IxneLia.Common
{
    /// <summary>
    /// A bar section: a standard catalogue section by name, or a custom fabricated one
    /// (HSQ/HK, HATT, welded I, plate) given by its parameters.
    /// </summary>
    public sealed class ExportSection
    {
        public bool IsCustom { get; set; }
        public CustomSectionType CustomType { get; set; }
        public string StandardName { get; set; }
        public string StandardFullName { get; set; }
        public string MaterialKindText { get; set; }
        public HsqParams Hsq { get; set; }
        public HattParams Hatt { get; set; }
        public WeldedIParams WeldedI { get; set; }
        public PlateParams Plate { get; set; }
    }
}
