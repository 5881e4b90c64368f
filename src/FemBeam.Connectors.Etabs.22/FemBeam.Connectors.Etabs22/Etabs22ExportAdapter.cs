/*
 * Connects the FemBeam export pipeline to ETABS 22 through the ETABS API wrapper
 * EtabsSimpleRunner. GetAvailability checks whether the ETABS API assembly can be located. Export
 * fills in a missing program path and section library path, attaches to or starts ETABS, rejects a
 * connected instance of another major version, and hands the model to the runner.
 * CloseRunningInstance attaches the same way and asks ETABS to exit. Exceptions in both operations
 * become failed results carrying only the innermost message. Warnings added to the options during
 * export are appended to the success message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using IxneLia.Common;
using IxneLia.Etabs;
using ETABSv1;

namespace FemBeam.Connectors.Etabs22
{
    /// <summary>
    /// Version-specific FemBeam connector for ETABS 22.
    /// </summary>
    public sealed class Etabs22ExportAdapter : IEtabsExportAdapter
    {
        /// <summary>
        /// Compared with the major version that the connected ETABS reports, and echoed in every
        /// availability field that names a target.
        /// </summary>
        private const string TargetMajor = "22";
        /// <summary>
        /// Fallback variable, read only when the ETABS 22 specific variable below yields no
        /// existing file.
        /// </summary>
        private const string GeneralSectionLibraryEnvironmentVariable = "FEMBEAM_ETABS_SECTION_LIBRARY";
        private const string SectionLibraryEnvironmentVariable = "FEMBEAM_ETABS22_SECTION_LIBRARY";

        public int ContractVersion { get { return 1; } }
        public string ConnectorId { get { return "zennodor.fembeam.etabs.22"; } }
        public string DisplayName { get { return "FemBeam ETABS Connector 22"; } }
        public string ConnectorVersion { get { return "2.0.1"; } }
        public string TargetEtabsMajorVersion { get { return TargetMajor; } }
        public string ImplementationKind { get { return "OpenApiAdapter"; } }

        public EtabsAdapterAvailability GetAvailability()
        {
            string apiPath = GetApiAssemblyPath();
            // If the API assembly cannot be loaded, GetApiAssemblyPath returns an empty path, so
            // ETABS is reported as unavailable rather than throwing.
            bool etabsFound = !string.IsNullOrWhiteSpace(apiPath) && File.Exists(apiPath);
            return new EtabsAdapterAvailability
            {
                IsAvailable = etabsFound,
                ConnectorAssemblyFound = true,
                EtabsApiFound = etabsFound,
                ConnectorAssemblyPath = GetType().Assembly.Location,
                EtabsApiAssemblyPath = apiPath,
                RequestedTargetVersion = TargetMajor,
                SelectedTargetVersion = TargetMajor,
                TargetEtabsMajorVersion = TargetMajor,
                SelectionReason = "Version-specific ETABS 22 adapter.",
                Message = etabsFound ? "ETABS 22 connector is ready." : "ETABS 22 API assembly is not available."
            };
        }

        public EtabsExportResult Export(ExportModel model, EtabsExportOptions options, Action<string> progress)
        {
            if (model == null) return EtabsExportResult.Fail("The FemBeam export model is null.");
            if (options == null) return EtabsExportResult.Fail("ETABS export settings are null.");

            try
            {
                // Must run before the section library report below, because it may fill
                // SectionLibraryPath. In seed mode without an executable it throws
                // FileNotFoundException, which the outer catch turns into a failed result.
                PrepareVersionSpecificPaths(options);
                // Clears warnings left by an earlier run so the success message lists only this
                // export's fallbacks. Any error here, such as a null list, is ignored.
                try { options.Warnings.Clear(); } catch { }
                Report(progress, string.IsNullOrWhiteSpace(options.SectionLibraryPath)
                    ? "ETABS section library was not found. Existing model sections can still be assigned, but missing standard sections cannot be imported."
                    : "ETABS section library: " + options.SectionLibraryPath);

                bool attachExisting = options.ModelMode == EtabsModelMode.ExistingModel;
                Report(progress, attachExisting
                    ? "Attaching to running ETABS 22..."
                    : "Starting ETABS 22...");

                using (EtabsSimpleRunner runner = new EtabsSimpleRunner())
                {
                    runner.Connect(attachExisting, options.ProgramPath);
                    // Blocks for up to 60 s until GetVersion answers, so the version check below
                    // sees a responsive API.
                    runner.WaitUntilReady(60000);
                    // Throws when the instance reports a different major version, for example an
                    // attached ETABS 23. An unknown version passes.
                    ValidateConnectedVersion(runner);

                    if (!attachExisting)
                    {
                        // Returning here still disposes the runner, which releases its COM
                        // references. The seed model is actually opened inside runner.ExportModel,
                        // so this message is reported ahead of that step.
                        if (string.IsNullOrWhiteSpace(options.SeedModelPath))
                            return EtabsExportResult.Fail("The ETABS seed model path is empty.");
                        Report(progress, "Opening seed ETABS model...");
                    }
                    else
                    {
                        Report(progress, "Using the attached ETABS model...");
                    }

                    Report(progress, "Exporting objects to ETABS...");
                    // In seed mode this opens the seed file, and optionally saves it under a new
                    // name, before any objects are written.
                    runner.ExportModel(model, options);
                    Report(progress, "Finalizing ETABS export...");
                }

                return EtabsExportResult.Ok(BuildSuccessMessage("ETABS 22 export completed.", options));
            }
            catch (Exception ex)
            {
                // Only the innermost exception's message is kept, so wrapper exceptions do not
                // hide the ETABS error text.
                return EtabsExportResult.Fail(RootMessage(ex));
            }
        }

        private static string BuildSuccessMessage(string baseMessage, EtabsExportOptions options)
        {
            // Example: with warnings "A" and "B", the result is the base message, a blank line,
            // "Warnings / fallbacks:", then "- A" and "- B", each on its own line.
            if (options == null || options.Warnings == null || options.Warnings.Count == 0)
                return baseMessage;

            string message = baseMessage + Environment.NewLine + Environment.NewLine + "Warnings / fallbacks:";
            for (int i = 0; i < options.Warnings.Count; i++)
                message += Environment.NewLine + "- " + options.Warnings[i];
            return message;
        }

        public EtabsExportResult CloseRunningInstance(bool saveOnExit, Action<string> progress)
        {
            try
            {
                Report(progress, "Attaching to running ETABS 22...");
                using (EtabsSimpleRunner runner = new EtabsSimpleRunner())
                {
                    // Always attaches and never starts ETABS, so the call fails when no instance
                    // is running.
                    runner.Connect(true);
                    runner.WaitUntilReady(60000);
                    ValidateConnectedVersion(runner);
                    Report(progress, "Requesting ETABS exit...");
                    // CloseEtabs ignores errors from the exit call, so an Ok result only confirms
                    // that the attach and the version check succeeded.
                    runner.CloseEtabs(saveOnExit);
                }
                return EtabsExportResult.Ok("ETABS 22 was closed.");
            }
            catch (Exception ex)
            {
                return EtabsExportResult.Fail(RootMessage(ex));
            }
        }

        private static void PrepareVersionSpecificPaths(EtabsExportOptions options)
        {
            string apiPath = GetApiAssemblyPath();
            string installDirectory = ResolveInstallDirectory(apiPath);

            // A path that the caller already supplied takes precedence. ETABS.exe is used only if
            // it exists in the resolved install directory.
            if (string.IsNullOrWhiteSpace(options.ProgramPath) && !string.IsNullOrWhiteSpace(installDirectory))
            {
                string exe = Path.Combine(installDirectory, "ETABS.exe");
                if (File.Exists(exe)) options.ProgramPath = exe;
            }

            if (string.IsNullOrWhiteSpace(options.SectionLibraryPath))
                options.SectionLibraryPath = ResolveSectionLibraryPath(installDirectory);

            // Only seed mode must start ETABS. Attach mode works without an executable path.
            if (options.ModelMode == EtabsModelMode.SeedModel && string.IsNullOrWhiteSpace(options.ProgramPath))
                throw new FileNotFoundException("ETABS 22 executable was not found from the ETABS API location '" + apiPath + "'.");
        }

        /// <summary>
        /// Searches upward from the API assembly's folder for ETABS.exe. Example: for an assembly
        /// in install\a\b, it checks b, then a, then install.
        /// </summary>
        private static string ResolveInstallDirectory(string apiPath)
        {
            if (string.IsNullOrWhiteSpace(apiPath)) return string.Empty;
            string dir = Path.GetDirectoryName(apiPath);
            string original = dir;
            // Checks the starting folder and at most five ancestors, and stops at the root, where
            // the parent is null.
            for (int i = 0; i < 6 && !string.IsNullOrWhiteSpace(dir); i++)
            {
                if (File.Exists(Path.Combine(dir, "ETABS.exe"))) return dir;
                DirectoryInfo parent;
                try { parent = Directory.GetParent(dir); }
                catch { parent = null; }
                dir = parent == null ? null : parent.FullName;
            }
            // When no ETABS.exe is found, returns the assembly folder itself. The caller's
            // File.Exists check on ETABS.exe then fails, and ProgramPath stays empty.
            return original ?? string.Empty;
        }

        private static string ResolveSectionLibraryPath(string installDirectory)
        {
            // Lookup order: the ETABS 22 variable, the general variable, Nordic.xml under the
            // install's Property Libraries, and then pattern matches. A variable that names a
            // missing file falls through to the next source.
            string configured = ResolveExistingFile(
                (Environment.GetEnvironmentVariable(SectionLibraryEnvironmentVariable) ?? string.Empty).Trim());
            if (!string.IsNullOrWhiteSpace(configured)) return configured;

            configured = ResolveExistingFile(
                (Environment.GetEnvironmentVariable(GeneralSectionLibraryEnvironmentVariable) ?? string.Empty).Trim());
            if (!string.IsNullOrWhiteSpace(configured)) return configured;

            if (string.IsNullOrWhiteSpace(installDirectory)) return string.Empty;
            string propertyLibraries = Path.Combine(installDirectory, "Property Libraries");
            string nordic = Path.Combine(propertyLibraries, "Nordic.xml");
            if (File.Exists(nordic)) return Path.GetFullPath(nordic);

            if (!Directory.Exists(propertyLibraries)) return string.Empty;
            // Patterns are tried in this order, .xml before .pro, recursively through subfolders.
            // Within a pattern, the case-insensitive alphabetically first path wins.
            string[] patterns = { "Nordic*.xml", "*Nordic*.xml", "Nordic*.pro", "*Nordic*.pro" };
            for (int i = 0; i < patterns.Length; i++)
            {
                try
                {
                    string candidate = Directory.GetFiles(propertyLibraries, patterns[i], SearchOption.AllDirectories)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                        return Path.GetFullPath(candidate);
                }
                catch { }
            }

            return string.Empty;
        }

        private static string ResolveExistingFile(string configured)
        {
            if (string.IsNullOrWhiteSpace(configured)) return string.Empty;
            try
            {
                // Expands references such as %USERPROFILE% before the existence check. The result
                // is returned as a full path, or empty when no such file exists.
                string expanded = Environment.ExpandEnvironmentVariables(configured);
                return File.Exists(expanded) ? Path.GetFullPath(expanded) : string.Empty;
            }
            catch { return string.Empty; }
        }

        private static void ValidateConnectedVersion(EtabsSimpleRunner runner)
        {
            string connectedMajor = runner.GetConnectedMajorVersion();
            // An unrecognized version skips validation instead of blocking the export.
            if (string.IsNullOrWhiteSpace(connectedMajor)) return;
            if (!string.Equals(connectedMajor, TargetMajor, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The ETABS 22 connector attached to " + runner.GetConnectedProductDescription() +
                    ". Select the matching ETABS version in FemBeam or restart FemBeam before switching ETABS versions.");
            }
        }

        private static string GetApiAssemblyPath()
        {
            // Reading the location forces the ETABSv1 assembly to load. A load failure yields an
            // empty path.
            try { return typeof(cOAPI).Assembly.Location; }
            catch { return string.Empty; }
        }

        private static void Report(Action<string> progress, string message)
        {
            if (progress != null) progress(message);
        }

        private static string RootMessage(Exception ex)
        {
            Exception root = ex;
            while (root != null && root.InnerException != null) root = root.InnerException;
            return root == null ? "Unknown ETABS error." : root.Message;
        }
    }
}
