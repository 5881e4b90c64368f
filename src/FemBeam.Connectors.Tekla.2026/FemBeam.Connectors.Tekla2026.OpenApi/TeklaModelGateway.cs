/*
 * Holds one Tekla Model connection and decides on each call whether it can be reused. TryConnect
 * is the single gate: it asks TeklaProcessProbe for a matching running process and drops the
 * cached Model if the probe fails or the target process changed. It then reuses a connection that
 * still reports live, or creates a new Model and keeps it only if its status is connected. The
 * last error text is kept so CreateNotConnectedIssue can say why the previous attempt failed.
 * Model and IsConnected rerun TryConnect on every access, so each read repeats the process scan.
 */
using System;
using Tekla.Structures.Model;
using FemBeam.Import.Models;

namespace FemBeam.Connectors.Tekla2026.OpenApi
{
    internal sealed class TeklaModelGateway : ITeklaModelGateway
    {
        private Model _model;
        /// <summary>
        /// Lets BuildNotConnectedMessage tell "never tried" apart from "tried and failed".
        /// </summary>
        private bool _connectAttempted;
        /// <summary>
        /// Process id the cached Model was created against; 0 means no model is cached.
        /// </summary>
        private int _modelProcessId;
        private string _lastConnectionError;

        /// <summary>
        /// Throws InvalidOperationException carrying the connection reason when no connection can
        /// be made, so a returned Model is never null.
        /// </summary>
        public Model Model
        {
            get
            {
                string error;
                if (!TryConnect(out error))
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? "Tekla Structures is not connected." : error);

                return _model;
            }
        }

        public bool IsConnected
        {
            get
            {
                string error;
                return TryConnect(out error);
            }
        }

        public bool TryConnect(out string errorMessage)
        {
            errorMessage = null;
            _connectAttempted = true;

            int processId;
            string processError;
            if (!TeklaProcessProbe.TryGetRunningProcessId(out processId, out processError))
            {
                ResetModel();
                _lastConnectionError = string.IsNullOrWhiteSpace(processError)
                    ? "Tekla Structures is not running. Start Tekla Structures, open a model, and click Connect / Refresh."
                    : processError;
                errorMessage = _lastConnectionError;
                return false;
            }

            try
            {
                // A cached model bound to process A is discarded when the probe now returns
                // process B, such as after Tekla was restarted.
                if (_model != null && _modelProcessId != 0 && _modelProcessId != processId)
                    ResetModel();

                if (HasLiveConnection())
                {
                    _lastConnectionError = null;
                    errorMessage = null;
                    return true;
                }

                // The new Model is cached only if it reports connected. When Tekla runs but no
                // model is open yet, nothing is cached and the "could not connect" text is
                // returned.
                var candidate = new Model();
                if (candidate == null || !candidate.GetConnectionStatus())
                {
                    _model = null;
                    _modelProcessId = 0;
                    _lastConnectionError = "Tekla Structures is running, but FemBeam could not connect to an open model. Finish opening a model and click Connect / Refresh again.";
                    errorMessage = _lastConnectionError;
                    return false;
                }

                _model = candidate;
                _modelProcessId = processId;
                _lastConnectionError = null;
                return true;
            }
            catch (Exception ex)
            {
                ResetModel();
                _lastConnectionError = "FemBeam could not connect to Tekla Structures: " + ex.Message;
                errorMessage = _lastConnectionError;
                return false;
            }
        }

        public ImportIssue CreateNotConnectedIssue()
        {
            return new ImportIssue
            {
                Severity = ImportIssueSeverity.Error,
                Code = "TEKLA_NOT_CONNECTED",
                Message = BuildNotConnectedMessage()
            };
        }

        /// <summary>
        /// Exceptions from the status call count as not live, which sends TryConnect on to create a
        /// fresh Model.
        /// </summary>
        private bool HasLiveConnection()
        {
            try
            {
                return _model != null && _model.GetConnectionStatus();
            }
            catch
            {
                return false;
            }
        }

        private void ResetModel()
        {
            _model = null;
            _modelProcessId = 0;
        }

        /// <summary>
        /// Order of precedence: the last recorded error, then a "not checked" hint if TryConnect
        /// was never called, then a generic text.
        /// </summary>
        private string BuildNotConnectedMessage()
        {
            if (!string.IsNullOrWhiteSpace(_lastConnectionError))
                return _lastConnectionError;

            if (!_connectAttempted)
                return "Tekla connection has not been checked. Start Tekla Structures, open a model, and click Connect / Refresh.";

            return "Tekla Structures is not connected.";
        }
    }
}
