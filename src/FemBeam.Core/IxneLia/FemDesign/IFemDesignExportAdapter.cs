using System;
using IxneLia.Common;

namespace IxneLia.FemDesign
{
    /// <summary>
    /// The contract between FemBeam and an optional FEM-Design connector assembly,
    /// which OptionalFemDesignConnectorLoader finds and activates at run time.
    /// </summary>
    public interface IFemDesignExportAdapter
    {
        int ContractVersion { get; }
        string ConnectorId { get; }
        string DisplayName { get; }
        string ConnectorVersion { get; }
        string TargetFemDesignVersion { get; }
        string ImplementationKind { get; }

        FemDesignAdapterAvailability GetAvailability();

        FemDesignExportResult Export(ExportModel model, FemDesignExportOptions options, Action<string> progress);
    }
}
