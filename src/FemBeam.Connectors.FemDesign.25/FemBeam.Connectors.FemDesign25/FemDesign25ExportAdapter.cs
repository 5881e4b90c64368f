/*
 * Exposes a fixed-identity export adapter that checks whether the FemDesign core assembly can be
 * loaded and runs FemDesignExporter over an ExportModel. Export does not throw for null input or
 * when the exporter fails: both become a failed FemDesignExportResult. A successful result carries
 * a message listing any warnings left in the options.
 */
using System;
using System.IO;
using IxneLia.Common;
using IxneLia.FemDesign;

namespace FemBeam.Connectors.FemDesign25
{
    /// <summary>
    /// FemBeam FEM-Design Connector 25 entry point.
    ///
    /// A thin implementation of IxneLia.FemDesign.IFemDesignExportAdapter that
    /// delegates the export to FemDesignExporter.
    /// </summary>
    public sealed class FemDesign25ExportAdapter : IFemDesignExportAdapter
    {
        /// <summary>
        /// These are fixed descriptive values that the host reads to identify the connector; none
        /// of them is computed.
        /// </summary>
        public int ContractVersion { get { return 1; } }

        public string ConnectorId { get { return "zennodor.fembeam.femdesign.25"; } }

        public string DisplayName { get { return "FemBeam FEM-Design Connector 25"; } }

        public string ConnectorVersion { get { return "1.0.0"; } }

        public string TargetFemDesignVersion { get { return "25.1"; } }

        public string ImplementationKind { get { return "FemDesignCoreAdapter"; } }

        public FemDesignAdapterAvailability GetAvailability()
        {
            // Resolving typeof(FemDesign.FemDesignConnection) makes the core assembly load. If
            // that throws, the path stays empty and the adapter reports itself unavailable instead
            // of failing.
            string femDesignCorePath = string.Empty;
            try { femDesignCorePath = typeof(global::FemDesign.FemDesignConnection).Assembly.Location; }
            catch { }

            bool available = !string.IsNullOrWhiteSpace(femDesignCorePath) && File.Exists(femDesignCorePath);
            // ConnectorAssemblyFound is set true unconditionally. Only the core assembly path
            // decides IsAvailable and FemDesignCoreFound.
            return new FemDesignAdapterAvailability
            {
                IsAvailable = available,
                ConnectorAssemblyFound = true,
                FemDesignCoreFound = available,
                ConnectorAssemblyPath = GetType().Assembly.Location,
                FemDesignCoreAssemblyPath = femDesignCorePath,
                TargetFemDesignVersion = TargetFemDesignVersion,
                Message = available ? "FEM-Design 25 connector is ready." : "FemDesign.Core.dll is not available."
            };
        }

        public FemDesignExportResult Export(ExportModel model, FemDesignExportOptions options, Action<string> progress)
        {
            // Null inputs return a failure result rather than throwing, which matches the catch
            // below, so callers only need to inspect the result.
            if (model == null) return FemDesignExportResult.Fail("The FemBeam export model is null.");
            if (options == null) return FemDesignExportResult.Fail("FEM-Design export settings are null.");

            try
            {
                Report(progress, "Preparing FEM-Design model...");
                var exporter = new FemDesignExporter();
                exporter.Export(model, options);
                Report(progress, "FEM-Design export completed.");
                // The success text appends whatever options.Warnings holds once the export has
                // run.
                return FemDesignExportResult.Ok(BuildSuccessMessage("FEM-Design export completed.", options));
            }
            catch (Exception ex)
            {
                // Any exporter exception, including a wrapped one, is reported by its innermost
                // message.
                return FemDesignExportResult.Fail(RootMessage(ex));
            }
        }

        private static string BuildSuccessMessage(string baseMessage, FemDesignExportOptions options)
        {
            // With two warnings A and B, the result is the base message, a blank line, the
            // heading, then the lines "- A" and "- B".
            if (options == null || options.Warnings == null || options.Warnings.Count == 0) return baseMessage;

            string msg = baseMessage + System.Environment.NewLine + System.Environment.NewLine + "Warnings / fallbacks:";
            for (int i = 0; i < options.Warnings.Count; i++)
                msg += System.Environment.NewLine + "- " + options.Warnings[i];
            return msg;
        }

        private static void Report(Action<string> progress, string message)
        {
            if (progress != null) progress(message);
        }

        private static string RootMessage(Exception ex)
        {
            // Follows InnerException down to the deepest exception; a null ex gives the fixed
            // fallback text.
            Exception current = ex;
            while (current != null && current.InnerException != null) current = current.InnerException;
            return current == null ? "Unknown FEM-Design error." : current.Message;
        }
    }
}
