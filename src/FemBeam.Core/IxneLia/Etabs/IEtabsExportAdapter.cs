using System;
using IxneLia.Common;

namespace IxneLia.Etabs
{
    /// <summary>
    /// The contract between FemBeam and an optional, version-specific ETABS connector assembly,
    /// which OptionalEtabsConnectorLoader finds and activates at run time.
    /// </summary>
    public interface IEtabsExportAdapter
    {
        int ContractVersion { get; }
        string ConnectorId { get; }
        string DisplayName { get; }
        string ConnectorVersion { get; }
        string TargetEtabsMajorVersion { get; }
        string ImplementationKind { get; }

        EtabsAdapterAvailability GetAvailability();

        EtabsExportResult Export(ExportModel model, EtabsExportOptions options, Action<string> progress);

        EtabsExportResult CloseRunningInstance(bool saveOnExit, Action<string> progress);
    }
}
