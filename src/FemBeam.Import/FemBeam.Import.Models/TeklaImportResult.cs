/*
 * Carries a success flag, a message, an optional preview and a list of issues. The message starts
 * as an empty string and the issue list starts empty, never null.
 */
using System.Collections.Generic;

namespace FemBeam.Import.Models
{
    public sealed class TeklaImportResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public TeklaImportPreview Preview { get; set; }

        public List<ImportIssue> Issues { get; private set; }

        public TeklaImportResult()
        {
            Message = string.Empty;
            Issues = new List<ImportIssue>();
        }
    }
}
