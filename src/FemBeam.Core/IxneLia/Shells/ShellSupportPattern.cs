namespace IxneLia.Shells
{
    /// <summary>
    /// Pattern of the shell supports at the support stiffeners. OneSpan13: vertical line support under
    /// the stiffener, lateral point supports at its bottom and top, longitudinal ones at the first support.
    /// </summary>
    public enum ShellSupportPattern
    {
        OneSpan13 = 0,
    }
}
