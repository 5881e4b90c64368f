/*
 * Names one load case and gives its type, Dead/Permanent or Live.
 */
namespace IxneLia.Common
{
    public sealed class ExportLoadCase
    {
        public string Name { get; set; }
        public ExportLoadCaseType Type { get; set; }
    }
}
