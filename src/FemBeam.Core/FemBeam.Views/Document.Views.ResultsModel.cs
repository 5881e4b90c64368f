/*
 * Two sealed row types hold results purely as text: one row is identified by position X and
 * combination, the other by Name. Nothing here parses, checks or formats values, so whatever
 * strings a producer assigns are kept exactly as given.
 */
using FemBeam.CoreModel;

namespace FemBeam.Views
{
    /// <summary>
    /// Every property is a settable string with no initializer, so any value left unset stays null.
    /// </summary>
    public sealed class JointsStationResultRow
    {
        public string X { get; set; }
        public string Combination { get; set; }
        public string Profile { get; set; }
        public string VEd { get; set; }
        public string TopUtilization { get; set; }
        public string BottomUtilization { get; set; }
        public string TopRequiredThroat { get; set; }
        public string BottomRequiredThroat { get; set; }
        public string Status { get; set; }
    }

    public sealed class JointsResultRow
    {
        public string Name { get; set; }
        public string Share { get; set; }
        public string ParallelForce { get; set; }
        public string TransverseForce { get; set; }
        public string NormalForce { get; set; }
        public string ShelfVerticalForce { get; set; }
        public string Eccentricity { get; set; }
        public string SigmaBending { get; set; }
        public string ProvidedThroat { get; set; }
        public string WeldLines { get; set; }
        public string RequiredThroat { get; set; }
        public string Utilization { get; set; }
        /// <summary>
        /// Status is free text; no set of allowed values is enforced here.
        /// </summary>
        public string Status { get; set; }
    }
}
