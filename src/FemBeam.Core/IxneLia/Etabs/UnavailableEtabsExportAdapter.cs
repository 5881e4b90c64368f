/*
 * Implements the ETABS adapter contract with a fixed load status, so callers still get a working
 * adapter object when no connector was loaded. The identity properties return constants, except
 * TargetEtabsMajorVersion, which comes from the status. GetAvailability copies the status fields
 * into a report marked not available. Export and CloseRunningInstance both return a failure that
 * carries the status message and do nothing else.
 */
using System;
using IxneLia.Common;

namespace IxneLia.Etabs
{
    /// <summary>Stands in for the ETABS connector when none could be loaded; every call reports why.</summary>
    internal sealed class UnavailableEtabsExportAdapter : IEtabsExportAdapter
    {
        private readonly EtabsConnectorLoadStatus _status;

        public UnavailableEtabsExportAdapter(EtabsConnectorLoadStatus status)
        {
            // A null status is replaced by one that holds only a generic message, so later reads
            // of _status need no null check.
            _status = status ?? new EtabsConnectorLoadStatus
            {
                Message = "The ETABS connector is unavailable.",
            };
        }

        public int ContractVersion
        {
            get { return 1; }
        }

        public string ConnectorId
        {
            get { return "zennodor.fembeam.etabs.unavailable"; }
        }

        public string DisplayName
        {
            get { return "FemBeam ETABS Connector"; }
        }

        public string ConnectorVersion
        {
            get { return string.Empty; }
        }

        public string TargetEtabsMajorVersion
        {
            // A missing version is reported as an empty string, as ConnectorVersion is.
            get { return _status.TargetEtabsMajorVersion ?? string.Empty; }
        }

        public string ImplementationKind
        {
            get { return "Unavailable"; }
        }

        public EtabsAdapterAvailability GetAvailability()
        {
            // IsAvailable is false whatever the status says. Null version lists become empty
            // arrays, so consumers can enumerate them directly.
            return new EtabsAdapterAvailability
            {
                IsAvailable = false,
                ConnectorAssemblyFound = _status.ConnectorAssemblyFound,
                EtabsApiFound = _status.EtabsApiFound,
                ConnectorAssemblyPath = _status.ConnectorAssemblyPath,
                EtabsApiAssemblyPath = _status.EtabsApiAssemblyPath,
                RequestedTargetVersion = _status.RequestedTargetVersion,
                SelectedTargetVersion = _status.SelectedTargetVersion,
                TargetEtabsMajorVersion = _status.TargetEtabsMajorVersion,
                SelectionReason = _status.SelectionReason,
                RunningVersions = _status.RunningVersions ?? new string[0],
                InstalledVersions = _status.InstalledVersions ?? new string[0],
                RestartRequired = _status.RestartRequired,
                LoadedEtabsMajorVersion = _status.LoadedEtabsMajorVersion,
                Message = _status.Message,
            };
        }

        /// <summary>
        /// The model, options and progress callback are not used, and no progress is reported.
        /// </summary>
        public EtabsExportResult Export(ExportModel model, EtabsExportOptions options, Action<string> progress)
        {
            return EtabsExportResult.Fail(_status.Message);
        }

        public EtabsExportResult CloseRunningInstance(bool saveOnExit, Action<string> progress)
        {
            return EtabsExportResult.Fail(_status.Message);
        }
    }
}
