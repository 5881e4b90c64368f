/*
 * Holds the result and status objects passed between the ETABS connector loading code and its
 * callers, plus a static entry point that produces an export adapter. EtabsAdapterCompositionRoot
 * forwards each request to OptionalEtabsConnectorLoader and uses EtabsTargetVersion.Auto when no
 * target is given. When loading fails, Create wraps the load status in an
 * UnavailableEtabsExportAdapter, so the caller gets an adapter that reports why. TryCreate instead
 * exposes the success flag and the status directly.
 */
using IxneLia.Common;

namespace IxneLia.Etabs
{
    /// <summary>
    /// Availability snapshot reported to callers. The version fields keep the requested target
    /// separate from the version actually selected, along with the running and installed versions
    /// seen during selection.
    /// </summary>
    public sealed class EtabsAdapterAvailability
    {
        public bool IsAvailable { get; set; }
        public bool ConnectorAssemblyFound { get; set; }
        public bool EtabsApiFound { get; set; }
        public string ConnectorAssemblyPath { get; set; }
        public string EtabsApiAssemblyPath { get; set; }
        public string RequestedTargetVersion { get; set; }
        public string SelectedTargetVersion { get; set; }
        public string TargetEtabsMajorVersion { get; set; }
        public string SelectionReason { get; set; }
        /// <summary>
        /// Array properties start empty rather than null, so callers can enumerate them without a
        /// null check unless a setter later assigns null.
        /// </summary>
        public string[] RunningVersions { get; set; } = new string[0];
        public string[] InstalledVersions { get; set; } = new string[0];
        public bool RestartRequired { get; set; }
        public string LoadedEtabsMajorVersion { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Builds a not-available result that carries only a message. A null message is replaced by
        /// a generic default, and every other field keeps its default value.
        /// </summary>
        public static EtabsAdapterAvailability Unavailable(string message)
        {
            return new EtabsAdapterAvailability
            {
                IsAvailable = false,
                Message = message ?? "The ETABS connector is unavailable.",
            };
        }
    }

    /// <summary>
    /// Record of a single connector load attempt, filled in step by step by the loader, so its
    /// flags show how far the attempt got before it stopped.
    /// </summary>
    public sealed class EtabsConnectorLoadStatus
    {
        public bool SearchAttempted { get; set; }
        public bool ConnectorAssemblyFound { get; set; }
        public bool EtabsApiFound { get; set; }
        public bool AssemblyLoaded { get; set; }
        public bool AdapterActivated { get; set; }
        public bool RestartRequired { get; set; }
        public bool EtabsApiAlreadyLoaded { get; set; }
        public string ConnectorAssemblyPath { get; set; }
        public string EtabsApiAssemblyPath { get; set; }
        public string ConnectorId { get; set; }
        public string DisplayName { get; set; }
        public string ConnectorVersion { get; set; }
        public string RequestedTargetVersion { get; set; }
        public string SelectedTargetVersion { get; set; }
        public string TargetEtabsMajorVersion { get; set; }
        public string LoadedEtabsMajorVersion { get; set; }
        public string SelectionReason { get; set; }
        public string[] RunningVersions { get; set; } = new string[0];
        public string[] InstalledVersions { get; set; } = new string[0];
        public string ImplementationKind { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Result of choosing a target version without loading anything. CanAttemptConnection is the
    /// flag a caller reads to decide whether to try a connection.
    /// </summary>
    public sealed class EtabsConnectorSelectionPreview
    {
        public string RequestedTargetVersion { get; set; }
        public string SelectedTargetVersion { get; set; }
        public string SelectionReason { get; set; }
        public string[] RunningVersions { get; set; } = new string[0];
        public string[] InstalledVersions { get; set; } = new string[0];
        public string[] InstalledConnectorVersions { get; set; } = new string[0];
        public bool ConnectorAssemblyFound { get; set; }
        public bool EtabsApiFound { get; set; }
        public bool RestartRequired { get; set; }
        public string LoadedEtabsMajorVersion { get; set; }
        public bool CanAttemptConnection { get; set; }
        public string Message { get; set; }
    }

    public sealed class EtabsExportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// As with Fail, a null message falls back to a fixed default text, so Message is never
        /// null when the result is built through these factories.
        /// </summary>
        public static EtabsExportResult Ok(string message)
        {
            return new EtabsExportResult { Success = true, Message = message ?? "ETABS operation completed." };
        }

        public static EtabsExportResult Fail(string message)
        {
            return new EtabsExportResult { Success = false, Message = message ?? "ETABS operation failed." };
        }
    }

    public static class EtabsAdapterCompositionRoot
    {
        public static IEtabsExportAdapter Create()
        {
            return Create(EtabsTargetVersion.Auto);
        }

        /// <summary>
        /// On failure the status from the loader is kept and handed to the unavailable adapter, so
        /// that adapter's messages explain the failure.
        /// </summary>
        public static IEtabsExportAdapter Create(EtabsTargetVersion targetVersion)
        {
            IEtabsExportAdapter adapter;
            EtabsConnectorLoadStatus status;
            if (OptionalEtabsConnectorLoader.TryCreate(targetVersion, out adapter, out status))
            {
                return adapter;
            }

            return new UnavailableEtabsExportAdapter(status);
        }

        public static bool TryCreate(out IEtabsExportAdapter adapter, out EtabsConnectorLoadStatus status)
        {
            return TryCreate(EtabsTargetVersion.Auto, out adapter, out status);
        }

        /// <summary>
        /// Unlike Create, this builds no fallback adapter; on failure, adapter holds whatever value
        /// the loader assigned.
        /// </summary>
        public static bool TryCreate(EtabsTargetVersion targetVersion, out IEtabsExportAdapter adapter, out EtabsConnectorLoadStatus status)
        {
            return OptionalEtabsConnectorLoader.TryCreate(targetVersion, out adapter, out status);
        }

        public static EtabsConnectorSelectionPreview GetSelectionPreview(EtabsTargetVersion targetVersion)
        {
            return OptionalEtabsConnectorLoader.GetSelectionPreview(targetVersion);
        }
    }
}
