/*
 * Describes one imported support: source identity and type, a global point, a station and an
 * offset relative to the beam in millimetres, suggested and final support kinds, an enabled flag
 * and its own issues. A new support starts enabled with both kinds Unknown.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace FemBeam.Import.Models
{
    public sealed class ImportedSupportDto
    {
        public string SourceObjectId { get; set; }
        public string SourceName { get; set; }
        public SupportSourceType SourceType { get; set; }

        public Point3D GlobalPoint { get; set; }
        public double StationMm { get; set; }
        public double OffsetToBeamMm { get; set; }

        public SupportKind SuggestedSupportKind { get; set; }
        public SupportKind FinalSupportKind { get; set; }

        /// <summary>
        /// RemoveDisabledSupports drops the support when this is false or when FinalSupportKind is
        /// Ignored.
        /// </summary>
        public bool IsEnabled { get; set; }

        public ImportConfidence Confidence { get; set; }

        public List<ImportIssue> Issues { get; private set; }

        public ImportedSupportDto()
        {
            SourceObjectId = string.Empty;
            SourceName = string.Empty;
            SourceType = SupportSourceType.Unknown;
            SuggestedSupportKind = SupportKind.Unknown;
            FinalSupportKind = SupportKind.Unknown;
            IsEnabled = true;
            Confidence = ImportConfidence.Unknown;
            Issues = new List<ImportIssue>();
        }
    }
}
