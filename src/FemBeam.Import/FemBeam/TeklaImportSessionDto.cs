using System.Collections.Generic;
using FemBeam.Import.Models;

namespace FemBeam
{
    /// <summary>
    /// Transport / UI adatmodell az imported Tekla session számára.
    /// Itt nem Tekla SDK típusok szerepelnek.
    /// </summary>
    public sealed class TeklaImportSessionDto
    {
        /// <summary>
        /// Starts as LargeSlab. Both lists start non-null, but the public setters can still replace
        /// them with null.
        /// </summary>
        public TeklaSlabImportModel SlabImportMode { get; set; }

        public ImportedBeamDto Beam { get; set; }
        public List<ImportedSupportDto> Supports { get; set; }
        public List<ImportedFloorElementDto> FloorElements { get; set; }

        public TeklaImportSessionDto()
        {
            Supports = new List<ImportedSupportDto>();
            FloorElements = new List<ImportedFloorElementDto>();
            SlabImportMode = TeklaSlabImportModel.LargeSlab;
        }
    }
}
