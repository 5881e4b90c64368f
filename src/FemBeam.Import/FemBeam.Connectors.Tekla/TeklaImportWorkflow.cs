/*
 * Adapts the Tekla import view model to the connector workflow contract by forwarding each command
 * and state property to the single wrapped TeklaImportViewModel. It holds no state beyond that
 * reference. Only LastValidationResult reshapes data, and BindingSource hands out the view model
 * itself for data binding.
 */
using System;
using FemBeam.Connectors.Contracts;
using FemBeam.Import.Models;
using FemBeam.ViewModels;

namespace FemBeam.Connectors.Tekla
{
    /// <summary>
    /// Connector-side artefact for Tekla Structures.  It deliberately exposes
    /// host-neutral connector contracts and adapts them to the existing FemBeam
    /// view-model without allowing Tekla API types to leak downwards.
    /// </summary>
    internal sealed class TeklaImportWorkflow : ITeklaImportWorkflow
    {
        private readonly TeklaImportViewModel _viewModel;

        /// <summary>
        /// A null view model is rejected here, so every forwarding member can use _viewModel
        /// without a check.
        /// </summary>
        public TeklaImportWorkflow(TeklaImportViewModel viewModel)
        {
            if (viewModel == null)
                throw new ArgumentNullException("viewModel");

            _viewModel = viewModel;
        }

        /// <summary>
        /// Exposes the wrapped view model typed only as object, so no view-model type appears
        /// through the contract.
        /// </summary>
        public object BindingSource
        {
            get { return _viewModel; }
        }

        public TeklaImportSession Session
        {
            get { return _viewModel.Session; }
        }

        /// <summary>
        /// Builds a new snapshot from the view model's result on each read. A null result stays
        /// null, and a null message becomes an empty string.
        /// </summary>
        public TeklaImportValidationSnapshot LastValidationResult
        {
            get
            {
                var result = _viewModel.LastValidationResult;
                if (result == null)
                    return null;

                return new TeklaImportValidationSnapshot
                {
                    Success = result.Success,
                    Message = result.Message ?? string.Empty
                };
            }
        }

        public bool IsConnected
        {
            get { return _viewModel.IsConnected; }
        }

        public string StatusText
        {
            get { return _viewModel.StatusText; }
            // The setter writes straight through to the view model's StatusText.
            set { _viewModel.StatusText = value; }
        }

        public void LoadExistingSession(TeklaImportSession session)
        {
            _viewModel.LoadExistingSession(session);
        }

        public void RefreshConnectionState()
        {
            _viewModel.RefreshConnectionState();
        }

        public void PickMainBeam()
        {
            _viewModel.PickMainBeam();
        }

        public void PickSupports()
        {
            _viewModel.PickSupports();
        }

        public void PickPointSupport()
        {
            _viewModel.PickPointSupport();
        }

        public void PickFloorElements()
        {
            _viewModel.PickFloorElements();
        }

        public void RemapFloorElements()
        {
            _viewModel.RemapFloorElements();
        }

        public void ValidatePreview()
        {
            _viewModel.ValidatePreview();
        }

        public void ResetSession(bool keepRules)
        {
            _viewModel.ResetSession(keepRules);
        }

        public void RemoveDisabledSupports()
        {
            _viewModel.RemoveDisabledSupports();
        }

        public void RemoveUnresolvedFloorElements()
        {
            _viewModel.RemoveUnresolvedFloorElements();
        }

        public void ReplaceDefaultRules()
        {
            _viewModel.ReplaceDefaultRules();
        }

        /// <summary>
        /// Both the return value and the out message come directly from the view model.
        /// </summary>
        public bool TryUpdateBeamProfile(string sourceObjectId, string profileString, out string errorMessage)
        {
            return _viewModel.TryUpdateBeamProfile(sourceObjectId, profileString, out errorMessage);
        }
    }
}
