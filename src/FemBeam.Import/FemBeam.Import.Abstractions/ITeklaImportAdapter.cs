/*
 * Defines what an import adapter offers: connecting, with an error message on failure; picking a
 * main beam; picking supports, a point support and floor elements relative to that beam; and
 * writing a profile string back to a source object. The profile update reports failure through a
 * return value and message rather than an exception.
 */
using System.Collections.Generic;
using FemBeam.Import.Models;

namespace FemBeam.Import.Abstractions
{
    public interface ITeklaImportAdapter
    {
        string AdapterId { get; }
        string DisplayName { get; }

        // --------------------------------------------------
        // Connection
        // --------------------------------------------------

        bool TryConnect(out string errorMessage);

        // --------------------------------------------------
        // Picking / selection
        // --------------------------------------------------

        ImportedBeamDto PickMainBeam();

        IList<ImportedSupportDto> PickSupports(ImportedBeamDto beam);

        ImportedSupportDto PickPointSupport(ImportedBeamDto beam);

        IList<ImportedFloorElementDto> PickFloorElements(ImportedBeamDto beam);

        bool TryUpdateBeamProfile(
            string sourceObjectId,
            string profileString,
            out string errorMessage);
    }
}
