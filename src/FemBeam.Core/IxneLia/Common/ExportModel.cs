using System.Collections.Generic;

namespace IxneLia.Common
{
    /// <summary>
    /// The beam as the exporters see it: nodes, bars with their sections, supports, loads,
    /// load cases and combinations. Built by the main window, read by the FEM-Design and ETABS connectors.
    /// </summary>
    public sealed class ExportModel
    {
        public ExportUnits Units { get; set; }
        public List<ExportNode> Nodes { get; } = new List<ExportNode>();
        public List<ExportBar> Bars { get; } = new List<ExportBar>();
        public List<ExportSupport> Supports { get; } = new List<ExportSupport>();
        public List<ExportLoad> Loads { get; } = new List<ExportLoad>();
        public List<ExportLoadCase> LoadCases { get; } = new List<ExportLoadCase>();
        public List<ExportCombination> Combinations { get; } = new List<ExportCombination>();
    }
}
