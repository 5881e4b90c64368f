/*
 * Collects the working state of one import: the beam, its supports, floor elements, slab mapping
 * rules and issues, plus the slab import mode. The mode starts as LargeSlab, and the lists can be
 * replaced only from inside the class.
 */
using System.Collections.Generic;

namespace FemBeam.Import.Models
{
    public sealed class TeklaImportSession
    {
        public ImportedBeamDto Beam { get; set; }

        public List<ImportedSupportDto> Supports { get; private set; }

        public List<ImportedFloorElementDto> FloorElements { get; private set; }

        public List<SlabMappingRule> SlabMappingRules { get; private set; }

        public List<ImportIssue> Issues { get; private set; }

        public TeklaSlabImportModel SlabImportMode { get; set; }

        public TeklaImportSession()
        {
            Supports = new List<ImportedSupportDto>();
            FloorElements = new List<ImportedFloorElementDto>();
            SlabMappingRules = new List<SlabMappingRule>();
            Issues = new List<ImportIssue>();
            SlabImportMode = TeklaSlabImportModel.LargeSlab;
        }

        /// <summary>
        /// Resets the beam, supports, floor elements and issues. It keeps the slab mapping rules
        /// and the chosen import mode.
        /// </summary>
        public void ClearAll()
        {
            Beam = null;
            Supports.Clear();
            FloorElements.Clear();
            Issues.Clear();
        }
    }
}
