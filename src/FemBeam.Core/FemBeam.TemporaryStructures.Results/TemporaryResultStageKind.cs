namespace FemBeam.TemporaryStructures.Results
{
    /// <summary>Which analysis a temporary-structure result comes from.</summary>
    public enum TemporaryResultStageKind
    {
        SingleStage,
        Stage1LowerBeamOnly,
        Stage2FullStructure,
        FinalSuperimposed
    }
}
