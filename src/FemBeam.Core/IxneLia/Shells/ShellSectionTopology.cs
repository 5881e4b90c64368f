namespace IxneLia.Shells
{
    /// <summary>How a section is built from plates; Auto lets the shell builder read it off the section regions.</summary>
    public enum ShellSectionTopology
    {
        Auto = 0,
        None = 1,
        HotRolledI = 2,
        WeldedI = 3,
        WeldedBox = 4,
        RHS_SHS = 5,
        RhsSquare = 6,
        ShsRectangular = 7,
        Angle = 8,
        CHannel = 9,
        GenericRectangularRegions = 10,
    }
}
