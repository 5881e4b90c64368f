namespace IxneLia.Common
{
    /// <summary>Custom section kinds; the upper-case names are the same kinds under the connectors' spelling.</summary>
    public enum CustomSectionType
    {
        None = 0,
        Hsq = 1,
        Hatt = 2,
        WeldedI = 3,
        Plate = 4,
        HSQ = Hsq,
        HATT = Hatt,
        WELDED_I = WeldedI,
        PLATE = Plate,
    }
}
