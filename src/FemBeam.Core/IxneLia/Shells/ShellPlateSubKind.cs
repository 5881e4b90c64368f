namespace IxneLia.Shells
{
    /// <summary>Finer kind of a panel: the cantilever side (C1/C2) of a flange, or a slab or foundation plate.</summary>
    public enum ShellPlateSubKind
    {
        None = 0,
        C1 = 1,
        C2 = 2,
        Slab = 3,
        Foundation = 4,
    }
}
