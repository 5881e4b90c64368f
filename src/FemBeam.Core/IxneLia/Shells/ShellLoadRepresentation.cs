namespace IxneLia.Shells
{
    /// <summary>How beam loads are given to the shell plates.</summary>
    public enum ShellLoadRepresentation
    {
        AreaLoad = 0,
    }
}
