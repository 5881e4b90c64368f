namespace IxneLia.Common
{
    /// <summary>An exporter of the export model to one target program.</summary>
    public interface IExporter
    {
        string Target { get; }

        void Export(ExportModel model, ExportOptions options);
    }
}
