using System.Collections.Generic;

namespace IxneLia.Common
{
    /// <summary>Settings shared by every exporter; the warnings collect the fallbacks an export took.</summary>
    public class ExportOptions
    {
        public string OutputDir { get; set; }

        public List<string> Warnings { get; } = new List<string>();

        public void AddWarning(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            if (!Warnings.Contains(message)) Warnings.Add(message);
        }
    }
}
