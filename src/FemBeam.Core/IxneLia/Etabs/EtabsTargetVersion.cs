namespace IxneLia.Etabs
{
    /// <summary>Which ETABS version the export targets; Auto lets the loader choose.</summary>
    public enum EtabsTargetVersion
    {
        Auto = 0,
        Etabs23 = 23,
        Etabs22 = 22,
    }
}
