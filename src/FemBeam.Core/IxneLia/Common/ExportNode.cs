namespace IxneLia.Common
{
    /// <summary>A node of the export model; coordinates in the model units (metres).</summary>
    public sealed class ExportNode
    {
        public string Id { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}
