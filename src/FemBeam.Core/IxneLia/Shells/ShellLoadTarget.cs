namespace IxneLia.Shells
{
    /// <summary>
    /// The plates a beam load is put on: over the web (on the top flange), the bottom flange (all, or one
    /// cantilever side), or, for building models, walls and slabs.
    /// </summary>
    public enum ShellLoadTarget
    {
        Web = 0,
        BottomFlange_All = 1,
        BottomFlange_C1 = 2,
        BottomFlange_C2 = 3,
        Wall = 4,
        Slab = 5,
        SlabAbove = 6,
        FoundationUnder = 7,
    }
}
