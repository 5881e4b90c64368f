/*
 * Starts with the combination set "ULS/ALS only", all spans, TopFlangeRestrainedSaggingNoLtb on
 * and governing rows, while station mode defaults to a 0.5 m step that includes solver nodes and
 * critical stations.
 */
namespace FemBeam.AdvancedDesign
{
    /// <summary>Compute settings of an advanced design run (the Advanced Design window's options).</summary>
    public sealed class AdvancedDesignSettings
    {
        public string CombinationSetName { get; set; } = "ULS/ALS only";
        public string SelectedSpan { get; set; } = "All";
        public bool TopFlangeRestrainedSaggingNoLtb { get; set; } = true;
        public AdvancedDesignRowMode RowMode { get; set; } = AdvancedDesignRowMode.GoverningRows;
        public double StationStep_m { get; set; } = 0.5;
        public bool IncludeSolverNodesAsStations { get; set; } = true;
        public bool IncludeCriticalStations { get; set; } = true;
    }
}
