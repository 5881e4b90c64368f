/*
 * Validates a session by copying its beam, supports and floor elements into a new preview and
 * adding issues for a missing beam, no supports, or floor elements without a resolved slab
 * mapping. Only the missing beam is an Error; the other two are Warnings and do not affect
 * Success. The result's issues are just those found here, since session.Issues is never read.
 */
using System.Linq;
using FemBeam.Import.Models;

namespace FemBeam.Import.Services
{
    public sealed class ImportValidationService
    {
        public TeklaImportResult ValidateSession(TeklaImportSession session)
        {
            if (session == null)
            {
                throw new System.ArgumentNullException(nameof(session));
            }

            TeklaImportResult result = new TeklaImportResult();

            TeklaImportPreview preview = new TeklaImportPreview();
            preview.Beam = session.Beam;
            preview.Supports.AddRange(session.Supports);
            preview.FloorElements.AddRange(session.FloorElements);

            if (session.Beam == null)
            {
                preview.Issues.Add(new ImportIssue
                {
                    Severity = ImportIssueSeverity.Error,
                    Code = "NO_BEAM",
                    Message = "No beam has been selected for import."
                });
            }

            if (preview.Supports.Count == 0)
            {
                preview.Issues.Add(new ImportIssue
                {
                    Severity = ImportIssueSeverity.Warning,
                    Code = "NO_SUPPORTS",
                    Message = "No supports have been selected."
                });
            }

            // A null MappingResult also counts as unresolved; any number of such elements raises
            // this one warning.
            if (preview.FloorElements.Any(delegate(ImportedFloorElementDto x) { return x.MappingResult == null || !x.MappingResult.IsResolved; }))
            {
                preview.Issues.Add(new ImportIssue
                {
                    Severity = ImportIssueSeverity.Warning,
                    Code = "UNRESOLVED_SLABS",
                    Message = "One or more floor elements are unresolved in slab mapping."
                });
            }

            result.Preview = preview;
            result.Issues.AddRange(preview.Issues);
            // Success depends solely on Error issues, so a preview with only warnings still
            // passes.
            result.Success = !preview.Issues.Any(delegate(ImportIssue x) { return x.Severity == ImportIssueSeverity.Error; });
            result.Message = result.Success ? "Import preview validated." : "Import preview contains blocking errors.";

            return result;
        }
    }
}
