/*
 * Holds one diagnostic raised during import: a severity (Info by default), a code, a message and
 * an optional source object id, with every string starting empty rather than null.
 */
namespace FemBeam.Import.Models
{
    public sealed class ImportIssue
    {
        public ImportIssueSeverity Severity { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public string SourceObjectId { get; set; }

        public ImportIssue()
        {
            Severity = ImportIssueSeverity.Info;
            Code = string.Empty;
            Message = string.Empty;
            SourceObjectId = string.Empty;
        }

        public override string ToString()
        {
            // A blank id drops the bracketed suffix, giving e.g. "Warning: text" instead of
            // "Warning: text [Source=12]".
            if (string.IsNullOrWhiteSpace(SourceObjectId))
            {
                return Severity + ": " + Message;
            }

            return Severity + ": " + Message + " [Source=" + SourceObjectId + "]";
        }
    }
}
