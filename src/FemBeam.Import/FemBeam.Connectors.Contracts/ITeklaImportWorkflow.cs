using FemBeam.Import.Models;

namespace FemBeam.Connectors.Contracts
{
    /// <summary>
    /// Host-neutral contract of one Tekla import session as the import window and the main
    /// window drive it: picking from Tekla, slab mapping, validation and the profile push-back.
    /// </summary>
    public interface ITeklaImportWorkflow
    {
        object BindingSource { get; }

        TeklaImportSession Session { get; }

        TeklaImportValidationSnapshot LastValidationResult { get; }

        bool IsConnected { get; }

        string StatusText { get; set; }

        void LoadExistingSession(TeklaImportSession session);

        void RefreshConnectionState();

        void PickMainBeam();

        void PickSupports();

        void PickPointSupport();

        void PickFloorElements();

        void RemapFloorElements();

        void ValidatePreview();

        void ResetSession(bool keepRules);

        void RemoveDisabledSupports();

        void RemoveUnresolvedFloorElements();

        void ReplaceDefaultRules();

        bool TryUpdateBeamProfile(string sourceObjectId, string profileString, out string errorMessage);
    }
}
