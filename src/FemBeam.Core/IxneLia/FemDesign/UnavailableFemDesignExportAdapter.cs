/*
 * Stands in for a FEM-Design connector that could not be loaded, so callers can still query
 * availability and call Export and get the stored failure reason instead of a null adapter. Its
 * identity properties return fixed values, while its availability and export results are built
 * from the FemDesignConnectorLoadStatus given to the constructor.
 */
using System;
using IxneLia.Common;

namespace IxneLia.FemDesign
{
    internal sealed class UnavailableFemDesignExportAdapter : IFemDesignExportAdapter
    {
        private readonly FemDesignConnectorLoadStatus _status;

        public UnavailableFemDesignExportAdapter(FemDesignConnectorLoadStatus status)
        {
            // A null status is replaced by one carrying a generic message, so later reads of
            // _status never need a null check.
            _status = status ?? new FemDesignConnectorLoadStatus
            {
                Message = "The FEM-Design connector is unavailable.",
            };
        }

        public int ContractVersion
        {
            get { return 1; }
        }

        public string ConnectorId
        {
            get { return "zennodor.fembeam.femdesign.unavailable"; }
        }

        public string DisplayName
        {
            get { return "FemBeam FEM-Design Connector"; }
        }

        public string ConnectorVersion
        {
            get { return string.Empty; }
        }

        public string TargetFemDesignVersion
        {
            get { return "25"; }
        }

        public string ImplementationKind
        {
            get { return "Unavailable"; }
        }

        /// <summary>
        /// IsAvailable is always false here; the other fields are copied from the stored status.
        /// </summary>
        public FemDesignAdapterAvailability GetAvailability()
        {
            return new FemDesignAdapterAvailability
            {
                IsAvailable = false,
                ConnectorAssemblyFound = _status.ConnectorAssemblyFound,
                FemDesignCoreFound = _status.FemDesignCoreFound,
                ConnectorAssemblyPath = _status.ConnectorAssemblyPath,
                FemDesignCoreAssemblyPath = _status.FemDesignCoreAssemblyPath,
                TargetFemDesignVersion = _status.TargetFemDesignVersion,
                Message = _status.Message,
            };
        }

        /// <summary>
        /// Always fails without using its arguments and reports the stored status message.
        /// </summary>
        public FemDesignExportResult Export(ExportModel model, FemDesignExportOptions options, Action<string> progress)
        {
            return FemDesignExportResult.Fail(_status.Message);
        }
    }
}
