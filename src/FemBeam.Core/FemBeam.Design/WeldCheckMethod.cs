namespace FemBeam.Design
{
    /// <summary>Fillet weld resistance method of EN 1993-1-8 4.5.3: directional (basic) or simplified.</summary>
    public enum WeldCheckMethod
    {
        Basic,
        Simplified
    }
}
