/*
 * Builds the FEM-Design export adapter by handing the work to the optional connector loader. When
 * loading does not succeed, Create wraps the status the loader filled in a fallback adapter, so a
 * caller gets an adapter object either way. The other classes here are plain data holders for
 * availability, connector search and load details, and export outcomes. Their factory methods put
 * in a fixed default text when the message passed is null.
 */
using System.Runtime.CompilerServices;

namespace IxneLia.FemDesign
{
    public sealed class FemDesignAdapterAvailability
    {
        public bool IsAvailable { get; set; }
        public bool ConnectorAssemblyFound { get; set; }
        public bool FemDesignCoreFound { get; set; }
        public string ConnectorAssemblyPath { get; set; }
        public string FemDesignCoreAssemblyPath { get; set; }
        public string TargetFemDesignVersion { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Only IsAvailable and Message are set, so the found flags stay false and the path and
        /// version strings stay null.
        /// </summary>
        public static FemDesignAdapterAvailability Unavailable(string message)
        {
            return new FemDesignAdapterAvailability
            {
                IsAvailable = false,
                Message = message ?? "The FEM-Design connector is unavailable."
            };
        }
    }

    public sealed class FemDesignConnectorLoadStatus
    {
        public bool SearchAttempted { get; set; }
        public bool ConnectorAssemblyFound { get; set; }
        public string ConnectorAssemblyPath { get; set; }
        public string DependencyDirectory { get; set; }
        public bool FemDesignCoreFound { get; set; }
        public string FemDesignCoreAssemblyPath { get; set; }
        public bool DependencySetComplete { get; set; }
        public bool AssemblyLoaded { get; set; }
        public bool AdapterActivated { get; set; }
        public string ConnectorId { get; set; }
        public string DisplayName { get; set; }
        public string ConnectorVersion { get; set; }
        public string TargetFemDesignVersion { get; set; }
        public string ImplementationKind { get; set; }
        public string Message { get; set; }
    }

    public sealed class FemDesignExportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// A null message is replaced by a fixed success text, so Message is not null for the
        /// result built here; Fail below does the same with a failure text.
        /// </summary>
        public static FemDesignExportResult Ok(string message)
        {
            return new FemDesignExportResult
            {
                Success = true,
                Message = message ?? "FEM-Design export completed."
            };
        }

        public static FemDesignExportResult Fail(string message)
        {
            return new FemDesignExportResult
            {
                Success = false,
                Message = message ?? "FEM-Design export failed."
            };
        }
    }

    /// <summary>
    /// Tworzy adapter FEM-Design. Bez załadowanego connectora zwraca adapter niedostępny ze statusem ładowania.
    /// </summary>
    public static class FemDesignAdapterCompositionRoot
    {
        public static IFemDesignExportAdapter Create()
        {
            // On success the loader's adapter is returned as it came; on failure the status that
            // TryCreate filled is passed on, so the fallback can report how far loading got.
            if (TryCreate(out var adapter, out var status))
                return adapter;

            return new UnavailableFemDesignExportAdapter(status);
        }

        public static bool TryCreate(out IFemDesignExportAdapter adapter, out FemDesignConnectorLoadStatus status)
        {
            // Pure pass-through, so both the success flag and the status that callers of Create
            // see come straight from the loader.
            return OptionalFemDesignConnectorLoader.TryCreate(out adapter, out status);
        }
    }
}
