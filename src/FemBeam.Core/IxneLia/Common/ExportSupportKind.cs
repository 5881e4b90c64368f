namespace IxneLia.Common
{
    /// <summary>
    /// Support kinds. The main window and the connectors name some kinds differently;
    /// those names stand for the same kind here (Fixed = FullFixed = XYZ, Pinned = PinnedYZ = XY).
    /// </summary>
    public enum ExportSupportKind
    {
        FullFixed = 0,
        Pinned = 1,
        RollerX = 2,
        RollerY = 3,
        RollerZ = 4,
        RollerYZ = 5,
        RollerZNoTorsion = 6,
        Y = 7,
        Z = 8,
        LiftOff = 9,
        Fixed = FullFixed,
        XYZ = FullFixed,
        PinnedYZ = Pinned,
        XY = Pinned,
    }
}
