/*
 * Stands in for a real adapter when no connector can be used. Both Try methods hand back one
 * stored message and return false. Every pick method throws an InvalidOperationException that
 * carries that same message.
 */
using System;
using System.Collections.Generic;
using FemBeam.Import.Models;

namespace FemBeam.Import.Abstractions
{
    public sealed class UnavailableTeklaImportAdapter : ITeklaImportAdapter
    {
        private readonly string _message;

        /// <summary>
        /// Chains to the message constructor with a text that points to the connector log location.
        /// </summary>
        public UnavailableTeklaImportAdapter()
            : this("The optional FEMBeam Tekla connector is not installed or could not be loaded. Rebuild FEMBeam as x64 and inspect %LOCALAPPDATA%\\FemBeam\\tekla-connector.log.")
        {
        }

        /// <summary>
        /// A null, empty or whitespace-only message falls back to a generic text. Any other message
        /// is trimmed before it is stored, so callers always receive non-blank text.
        /// </summary>
        public UnavailableTeklaImportAdapter(string message)
        {
            _message = string.IsNullOrWhiteSpace(message)
                ? "The optional FEMBeam Tekla connector is unavailable."
                : message.Trim();
        }

        public string AdapterId { get { return "zennodor.fembeam.tekla.unavailable"; } }

        public string DisplayName { get { return "Tekla connector unavailable"; } }

        public bool TryConnect(out string errorMessage)
        {
            errorMessage = _message;
            return false;
        }

        public ImportedBeamDto PickMainBeam()
        {
            throw CreateUnavailableException();
        }

        public IList<ImportedSupportDto> PickSupports(ImportedBeamDto beam)
        {
            throw CreateUnavailableException();
        }

        public ImportedSupportDto PickPointSupport(ImportedBeamDto beam)
        {
            throw CreateUnavailableException();
        }

        public IList<ImportedFloorElementDto> PickFloorElements(ImportedBeamDto beam)
        {
            throw CreateUnavailableException();
        }

        public bool TryUpdateBeamProfile(string sourceObjectId, string profileString, out string errorMessage)
        {
            errorMessage = _message;
            return false;
        }

        /// <summary>
        /// All four pick methods share this builder, so callers see one exception type and one
        /// message whatever they pick.
        /// </summary>
        private InvalidOperationException CreateUnavailableException()
        {
            return new InvalidOperationException(_message);
        }
    }
}
