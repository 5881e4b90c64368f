/*
 * Carries the outcome and message of an import validation; Failure builds an unsuccessful result
 * and turns a null message into an empty string.
 */
namespace FemBeam.Connectors.Contracts
{
    public sealed class TeklaImportValidationSnapshot
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public static TeklaImportValidationSnapshot Failure(string message)
        {
            return new TeklaImportValidationSnapshot
            {
                Success = false,
                Message = message ?? string.Empty
            };
        }
    }
}
