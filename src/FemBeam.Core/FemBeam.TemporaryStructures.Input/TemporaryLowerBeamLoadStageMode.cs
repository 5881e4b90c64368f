namespace FemBeam.TemporaryStructures.Input
{
    /// <summary>In which construction stage the lower-beam loads act.</summary>
    public enum TemporaryLowerBeamLoadStageMode
    {
        Stage1Only,
        Stage2Only,
        BothStages
    }
}
