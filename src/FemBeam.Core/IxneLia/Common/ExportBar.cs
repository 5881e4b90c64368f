namespace IxneLia.Common
{
    /// <summary>A straight two-node bar with its section and material.</summary>
    public sealed class ExportBar
    {
        public string Id { get; set; }
        public string StartNodeId { get; set; }
        public string EndNodeId { get; set; }
        public ExportSection Section { get; set; }
        public string MaterialName { get; set; }
        public string MaterialKindText { get; set; }
    }
}
