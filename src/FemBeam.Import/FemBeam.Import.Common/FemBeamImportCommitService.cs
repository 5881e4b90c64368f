/*
 * Runs session validation through one privately owned ImportValidationService. The check is
 * offered either on its own, returning the result to the caller, or as a guard before committing.
 */
using System;
using FemBeam.Import;
using FemBeam.Import.Models;
using FemBeam.Import.Services;

namespace FemBeam.Import.Common
{
    public sealed class FemBeamImportCommitService
    {
        private readonly ImportValidationService _validationService;

        public FemBeamImportCommitService()
        {
            _validationService = new ImportValidationService();
        }

        public TeklaImportResult ValidateBeforeCommit(TeklaImportSession session)
        {
            return _validationService.ValidateSession(session);
        }

        /// <summary>
        /// Throws ArgumentNullException for a null session. Throws InvalidOperationException with
        /// the validation message when the validation result is not successful.
        /// </summary>
        public void CommitToFemBeam(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            var validation = _validationService.ValidateSession(session);

            if (!validation.Success)
            {
                throw new InvalidOperationException(validation.Message);
            }
        }
    }
}
