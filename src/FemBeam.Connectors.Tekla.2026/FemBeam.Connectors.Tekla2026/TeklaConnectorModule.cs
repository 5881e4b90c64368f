/*
 * Exposes the Tekla 2026 connector's identity and contract metadata, and CreateImportAdapter
 * returns a new TeklaOpenApiImportAdapter on each call.
 */
using System;
using FemBeam.Import.Abstractions;
using FemBeam.Connectors.Tekla2026.OpenApi;

namespace FemBeam.Connectors.Tekla2026
{
    public sealed class TeklaConnectorModule : ITeklaConnectorModule
    {
        public int ContractVersion => 3;

        public string ConnectorId => "zennodor.fembeam.tekla.2026";

        public string DisplayName => "FemBeam Tekla Connector 2026";

        /// <summary>
        /// Uses the assembly's version, or "1.0.0" when it has none.
        /// </summary>
        public string ConnectorVersion => GetType().Assembly.GetName().Version?.ToString() ?? "1.0.0";

        public string TargetTeklaMajorVersion => "2026";

        public string ImplementationKind => "OpenApiAdapter";

        public ITeklaImportAdapter CreateImportAdapter()
        {
            return new TeklaOpenApiImportAdapter();
        }
    }
}
