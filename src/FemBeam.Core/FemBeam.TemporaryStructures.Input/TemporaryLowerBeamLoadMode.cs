namespace FemBeam.TemporaryStructures.Input
{
    /// <summary>Which loads the lower beam carries itself.</summary>
    public enum TemporaryLowerBeamLoadMode
    {
        None,
        CopyUpperBeamLoads,
        ManualLowerBeamLoads,
        CopyUpperAndManual
    }
}
