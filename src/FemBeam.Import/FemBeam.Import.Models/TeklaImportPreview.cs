/*
 * Holds the picked beam, supports, floor elements and issues for preview. Its counts are
 * recomputed from the lists on every read, so they follow any edits to the lists.
 */
using System.Collections.Generic;
using System.Linq;

namespace FemBeam.Import.Models
{
    public sealed class TeklaImportPreview
    {
        public ImportedBeamDto Beam { get; set; }

        public List<ImportedSupportDto> Supports { get; private set; }

        public List<ImportedFloorElementDto> FloorElements { get; private set; }

        public List<ImportIssue> Issues { get; private set; }

        /// <summary>
        /// A support counts only when it is enabled and its final kind is not Ignored.
        /// </summary>
        public int EnabledSupportCount
        {
            get { return Supports.Count(x => x.IsEnabled && x.FinalSupportKind != SupportKind.Ignored); }
        }

        public int ResolvedFloorElementCount
        {
            get { return FloorElements.Count(x => x.MappingResult != null && x.MappingResult.IsResolved); }
        }

        /// <summary>
        /// An element with no mapping result counts as unresolved, so the resolved and unresolved
        /// counts always add up to the number of floor elements.
        /// </summary>
        public int UnresolvedFloorElementCount
        {
            get { return FloorElements.Count(x => x.MappingResult == null || !x.MappingResult.IsResolved); }
        }

        public TeklaImportPreview()
        {
            Supports = new List<ImportedSupportDto>();
            FloorElements = new List<ImportedFloorElementDto>();
            Issues = new List<ImportIssue>();
        }
    }
}
