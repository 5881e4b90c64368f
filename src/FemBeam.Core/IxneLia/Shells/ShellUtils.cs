using IxneLia.Common;

namespace IxneLia.Shells
{
    /// <summary>
    /// Minimal axis data for ExportBar (centerline).
    /// </summary>
    public sealed class ShellBarAxis
    {
        public string BarId;
        public ShellPoint3 Start;
        public ShellPoint3 End;
        /// <summary>
        /// Stored separately from Start and End; this class neither derives nor checks it.
        /// </summary>
        public double Length;
    }



}
