namespace FemBeam.Design
{
    /// <summary>Height at which the transverse load acts, for z_g in M_cr (EN 1993-1-1 Annex I).</summary>
    public enum LoadApplicationPoint
    {
        Center,
        TopFlange,
        BottomFlange,
        Custom
    }
}
