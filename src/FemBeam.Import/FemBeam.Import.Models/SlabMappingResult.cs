/*
 * Records how one floor element was mapped: the match status, target slab and load-set names,
 * thickness, transfer direction, matched rule name and any issues. A new result starts Unresolved
 * with empty strings.
 */
using System.Collections.Generic;

namespace FemBeam.Import.Models
{
    public sealed class SlabMappingResult
    {
        public SlabMappingStatus Status { get; set; }
        public string FemBeamSlabName { get; set; }
        public string FemBeamLoadSetName { get; set; }
        public double ThicknessMm { get; set; }
        public string TransferDirection { get; set; }
        public string MatchedRuleName { get; set; }

        public List<ImportIssue> Issues { get; private set; }

        /// <summary>
        /// True for every status except Unresolved.
        /// </summary>
        public bool IsResolved
        {
            get { return Status != SlabMappingStatus.Unresolved; }
        }

        public SlabMappingResult()
        {
            Status = SlabMappingStatus.Unresolved;
            FemBeamSlabName = string.Empty;
            FemBeamLoadSetName = string.Empty;
            TransferDirection = string.Empty;
            MatchedRuleName = string.Empty;
            Issues = new List<ImportIssue>();
        }
    }
}
