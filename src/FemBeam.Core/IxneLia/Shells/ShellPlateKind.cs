namespace IxneLia.Shells
{
    /// <summary>What a shell panel is: a plate of the beam section, a weld strip, a stiffener or a building plate.</summary>
    public enum ShellPlateKind
    {
        Web = 0,
        TopFlange = 1,
        BottomFlange = 2,
        WeldPlate = 3,
        SupportStiffener = 4,
        WebStiffenerWeld = 5,
        WebMain = 6,
        FlangeMain = 7,
        SingleMain = 8,
        ColumnPatch = 9,
        ColumnWallPatch = 10,
        Wall = 11,
        Slab = 12,
    }
}
