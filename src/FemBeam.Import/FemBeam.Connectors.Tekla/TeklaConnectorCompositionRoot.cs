/*
 * Chooses which Tekla import workflow the application gets and records why. Unless the mode
 * variable says "legacy", CreateImportWorkflow asks OptionalTeklaConnectorLoader for a connector
 * module and wraps the module's adapter in a TeklaImportWorkflow. Otherwise it falls back to a
 * workflow built on UnavailableTeklaImportAdapter. Every outcome passes through StoreAndLog, which
 * keeps the latest status behind StatusLock for GetLastLoadStatus and appends a line to the Tekla
 * connector log. The target overload hands the selected session to the loader before loading, or
 * defers when no session with a version is selected.
 */
using System;
using System.IO;
using FemBeam.Connectors.Contracts;
using FemBeam.Connectors.Infrastructure;
using FemBeam.Import.Abstractions;
using FemBeam.ViewModels;

namespace FemBeam.Connectors.Tekla
{
    internal static class TeklaConnectorCompositionRoot
    {
        private const string ModeEnvironmentVariable = "FEMBEAM_TEKLA_CONNECTOR_MODE";

        private static readonly object StatusLock = new object();
        /// <summary>
        /// GetLastLoadStatus reports this value until the first StoreAndLog call replaces it. It is
        /// read and written only under StatusLock.
        /// </summary>
        private static TeklaConnectorLoadStatus _lastLoadStatus = new TeklaConnectorLoadStatus
        {
            Mode = "not-created",
            Message = "No Tekla import workflow has been created yet."
        };

        /// <summary>
        /// "module" and "auto" take the same path here and differ only in the Mode recorded. Each
        /// call stores exactly one status, and every outcome except a successful activation returns
        /// the unavailable workflow.
        /// </summary>
        public static ITeklaImportWorkflow CreateImportWorkflow()
        {
            string mode = ReadMode();

            if (!string.Equals(mode, "legacy", StringComparison.OrdinalIgnoreCase))
            {
                ITeklaConnectorModule module;
                TeklaConnectorLoadStatus loadStatus;

                if (OptionalTeklaConnectorLoader.TryCreate(out module, out loadStatus) && module != null)
                {
                    loadStatus.Mode = mode;

                    try
                    {
                        ITeklaImportAdapter adapter = module.CreateImportAdapter();

                        // A null adapter is turned into an exception so that it takes the same
                        // fallback path as a failing CreateImportAdapter call.
                        if (adapter == null)
                            throw new InvalidOperationException("The connector module returned no Tekla import adapter.");

                        ITeklaImportWorkflow workflow = CreateWorkflow(adapter);
                        loadStatus.ModuleActivated = true;
                        loadStatus.UsingLegacyFallback = false;
                        loadStatus.Message = loadStatus.Message + " Activated adapter: " + adapter.GetType().FullName + "; host workflow: " + workflow.GetType().FullName + ".";
                        StoreAndLog(loadStatus);
                        return workflow;
                    }
                    catch (Exception ex)
                    {
                        loadStatus.ModuleActivated = false;
                        loadStatus.UsingLegacyFallback = true;
                        // Control falls through to the unavailable workflow at the end of the
                        // method.
                        loadStatus.Message = loadStatus.Message + " Module activation failed: " + RootMessage(ex) + ". The unavailable host workflow was used; direct Tekla commands are unavailable.";
                        StoreAndLog(loadStatus);
                    }
                }
                else
                {
                    loadStatus.Mode = mode;
                    loadStatus.UsingLegacyFallback = true;
                    StoreAndLog(loadStatus);
                }
            }
            else
            {
                StoreAndLog(new TeklaConnectorLoadStatus { Mode = "legacy", ModuleSearchAttempted = false, UsingLegacyFallback = true, Message = "The Tekla-neutral unavailable workflow was forced by " + ModeEnvironmentVariable + "=legacy." });
            }

            return CreateUnavailableImportWorkflow();
        }

        public static ITeklaImportWorkflow CreateImportWorkflow(TeklaConnectionTarget target)
        {
            // Without a target that has a version, no module search happens. The deferred status
            // records the target's major version and process id, or an empty string and 0 when the
            // target is null.
            if (target == null || !target.HasVersion)
            {
                StoreAndLog(new TeklaConnectorLoadStatus
                {
                    Mode = "deferred",
                    RequestedTargetTeklaMajorVersion = target == null ? string.Empty : target.MajorVersion,
                    TargetProcessId = target == null ? 0 : target.ProcessId,
                    ModuleSearchAttempted = false,
                    UsingLegacyFallback = true,
                    Message = "No running supported Tekla Structures session was selected. The connector remains deferred until Connect / Refresh."
                });
                return CreateUnavailableImportWorkflow();
            }

            ConfigureTargetProcess(target);
            return CreateImportWorkflow();
        }

        public static ITeklaImportWorkflow CreateUnavailableImportWorkflow()
        {
            return CreateWorkflow(new UnavailableTeklaImportAdapter());
        }

        public static void ConfigureTargetProcess(TeklaConnectionTarget target)
        {
            OptionalTeklaConnectorLoader.ConfigureTarget(target);
        }

        public static string GetLoadedTargetVersion()
        {
            return OptionalTeklaConnectorLoader.GetLoadedTargetVersion();
        }

        public static TeklaConnectorLoadStatus GetLastLoadStatus()
        {
            lock (StatusLock)
            {
                // Callers receive Clone() of the stored status rather than the field itself. A
                // null field yields a new empty status.
                return _lastLoadStatus == null ? new TeklaConnectorLoadStatus() : _lastLoadStatus.Clone();
            }
        }

        private static ITeklaImportWorkflow CreateWorkflow(ITeklaImportAdapter adapter)
        {
            if (adapter == null)
                throw new ArgumentNullException("adapter");

            return new TeklaImportWorkflow(new TeklaImportViewModel(adapter));
        }

        private static string ReadMode()
        {
            // Unset, blank or unrecognised values all map to "auto". Case and surrounding spaces
            // are ignored, so " Legacy " selects legacy.
            string value = (Environment.GetEnvironmentVariable(ModeEnvironmentVariable) ?? string.Empty).Trim();

            if (string.Equals(value, "legacy", StringComparison.OrdinalIgnoreCase))
                return "legacy";

            if (string.Equals(value, "module", StringComparison.OrdinalIgnoreCase))
                return "module";

            return "auto";
        }

        /// <summary>
        /// The status is stored before the file write, so GetLastLoadStatus reflects it even when
        /// logging fails. Each log line is the local time to the millisecond, " | ", then the
        /// status's string form.
        /// </summary>
        private static void StoreAndLog(TeklaConnectorLoadStatus status)
        {
            if (status == null)
                status = new TeklaConnectorLoadStatus { Message = "Connector status was not supplied." };

            lock (StatusLock)
            {
                _lastLoadStatus = status.Clone();
            }

            try
            {
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FemBeam");

                // The folder is created first because File.AppendAllText creates a missing file
                // but not a missing directory.
                Directory.CreateDirectory(directory);

                string path = Path.Combine(directory, "tekla-connector.log");
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + status + Environment.NewLine;
                File.AppendAllText(path, line);
            }
            catch
            {
                // Logging must never prevent the workflow from being created.
            }
        }

        /// <summary>
        /// Reflection wraps the real error in TargetInvocationException, so the chain is unwrapped
        /// only while the current exception is of that type. A TargetInvocationException around a
        /// FileNotFoundException therefore yields the inner message. A blank message falls back to
        /// the exception type's full name.
        /// </summary>
        private static string RootMessage(Exception exception)
        {
            if (exception == null)
                return string.Empty;

            Exception current = exception;
            while (current.InnerException != null &&
                   current is System.Reflection.TargetInvocationException)
            {
                current = current.InnerException;
            }

            return string.IsNullOrWhiteSpace(current.Message) ? current.GetType().FullName : current.Message;
        }
    }
}
