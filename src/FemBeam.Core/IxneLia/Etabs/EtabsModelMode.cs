namespace IxneLia.Etabs
{
    /// <summary>
    /// Where the export writes in ETABS: a new model, a seed model opened (and saved under a new name) first,
    /// or the model of a running ETABS (AttachToRunningInstance is the same mode as ExistingModel).
    /// </summary>
    public enum EtabsModelMode
    {
        NewBlankModel = 0,
        SeedModel = 1,
        ExistingModel = 2,
        AttachToRunningInstance = ExistingModel,
    }
}
