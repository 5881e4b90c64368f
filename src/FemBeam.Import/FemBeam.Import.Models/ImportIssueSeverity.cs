/*
 * Orders issue severities numerically, from Info up to Blocking.
 */
namespace FemBeam.Import.Models
{
    public enum ImportIssueSeverity
    {
        Info = 0,
        Warning = 1,
        Error = 2,
        Blocking = 3
    }
}
