namespace IxneLia.Common
{
    /// <summary>Load case types; Permanent and Dead are the same kind.</summary>
    public enum ExportLoadCaseType
    {
        Dead = 0,
        Live = 1,
        Permanent = Dead,
    }
}
