using System.Collections.Generic;

namespace IxneLia.Common
{
    /// <summary>A load combination: load cases with their factors.</summary>
    public sealed class ExportCombination
    {
        public string Name { get; set; }
        public ExportCombinationType Type { get; set; }
        public List<ExportCombItem> Items { get; } = new List<ExportCombItem>();
    }
}
