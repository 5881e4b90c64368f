/*
 * Describes a loadable connector module by its identity and version metadata, and acts as the
 * factory that produces its import adapter.
 */
using FemBeam.Import.Abstractions;

namespace FemBeam.Import.Abstractions
{
    public interface ITeklaConnectorModule
    {
        int ContractVersion { get; }
        string ConnectorId { get; }
        string DisplayName { get; }
        string ConnectorVersion { get; }
        string TargetTeklaMajorVersion { get; }
        string ImplementationKind { get; }
        ITeklaImportAdapter CreateImportAdapter();
    }
}
