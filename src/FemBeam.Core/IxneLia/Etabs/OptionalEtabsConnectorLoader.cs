/*
 * Picks which supported ETABS major version to connect to, finds the matching connector assembly
 * and ETABSv1.dll API, and loads and activates an IEtabsExportAdapter from the connector by
 * reflection. BuildSelectionPreview does the choosing for both public entry points: an explicit
 * request, an already-loaded ETABSv1, running ETABS processes, and installed files, in that order
 * of priority. TryCreate then registers an AssemblyResolve handler for ETABSv1 before loading the
 * connector and checks the adapter's contract and target version. The static fields for the API
 * path, the loaded version and the resolver flag persist for the life of the process, because a
 * loaded ETABSv1 cannot be swapped for another version. Both entry points lock on Sync, and
 * TryCreate appends one log line on every outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace IxneLia.Etabs
{
    /// <summary>
    /// Only the shared static state below ties calls together; there is no instance state, so every
    /// caller sees the same loaded version and resolver registration.
    /// </summary>
    internal static class OptionalEtabsConnectorLoader
    {
        /// <summary>
        /// An adapter is rejected unless its ContractVersion equals this value exactly. A value
        /// above or below it fails the same way.
        /// </summary>
        private const int SupportedContractVersion = 1;

        /// <summary>
        /// This may name either the connector file itself or a folder that holds it. It is read
        /// only after the version-specific variable gives no usable path, and it is matched against
        /// each version's own connector file name.
        /// </summary>
        private const string GeneralConnectorPathEnvironmentVariable =
            "FEMBEAM_ETABS_CONNECTOR_PATH";

        /// <summary>
        /// This is read only when the caller passes a target other than Etabs23 or Etabs22. It
        /// accepts "23", "ETABS23" or "ETABS 23" (and the same for 22), ignoring case and outer
        /// spaces.
        /// </summary>
        private const string TargetVersionEnvironmentVariable =
            "FEMBEAM_ETABS_TARGET_VERSION";

        /// <summary>
        /// Serializes GetSelectionPreview and TryCreate, since both read and TryCreate writes the
        /// static fields and the resolver registration.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// The order matters: newest first. Auto selection takes element 0 of the installed,
        /// connector and coherent lists, which keep this order, so "newest" here means "earliest in
        /// this array". FindDescriptor also scans it, so a version not listed is treated as
        /// unsupported everywhere.
        /// </summary>
        private static readonly EtabsVersionDescriptor[] SupportedVersions =
        {
            new EtabsVersionDescriptor(
                majorVersion: "23",
                connectorFileName: "FemBeam.Connectors.Etabs.23.dll",
                connectorPathEnvironmentVariable: "FEMBEAM_ETABS23_CONNECTOR_PATH",
                apiDllEnvironmentVariable: "FEMBEAM_ETABS23_API_DLL",
                programFolderName: "ETABS 23"),
            new EtabsVersionDescriptor(
                majorVersion: "22",
                connectorFileName: "FemBeam.Connectors.Etabs.22.dll",
                connectorPathEnvironmentVariable: "FEMBEAM_ETABS22_CONNECTOR_PATH",
                apiDllEnvironmentVariable: "FEMBEAM_ETABS22_API_DLL",
                programFolderName: "ETABS 22")
        };

        /// <summary>
        /// This is the ETABSv1.dll path that ResolveEtabsAssembly serves.
        /// RegisterEtabsAssemblyResolver overwrites it, and TryGetLoadedEtabsAssembly returns it as
        /// the default path.
        /// </summary>
        private static string _etabsApiDllPath;
        /// <summary>
        /// This is the major version last registered or activated. TryGetLoadedEtabsAssembly
        /// prefers it over inferring a version from the loaded assembly's path.
        /// </summary>
        private static string _loadedEtabsMajorVersion;
        /// <summary>
        /// Ensures the AssemblyResolve handler is attached at most once, however many times
        /// TryCreate reaches registration.
        /// </summary>
        private static bool _resolverRegistered;

        /// <summary>
        /// Read-only counterpart of TryCreate: it reports which version would be chosen and why,
        /// without loading anything or writing the log.
        /// </summary>
        public static EtabsConnectorSelectionPreview GetSelectionPreview(
            EtabsTargetVersion requestedTarget)
        {
            lock (Sync)
            {
                return BuildSelectionPreview(requestedTarget);
            }
        }

        /// <summary>
        /// Returns true only when an adapter was created whose contract and target version both
        /// match. On every false path, adapter stays null and status.Message says which step
        /// stopped it.
        /// </summary>
        public static bool TryCreate(
            EtabsTargetVersion requestedTarget,
            out IEtabsExportAdapter adapter,
            out EtabsConnectorLoadStatus status)
        {
            lock (Sync)
            {
                adapter = null;
                // The preview is rebuilt under the lock, so the selection matches the current
                // processes, files and loaded assemblies.
                EtabsConnectorSelectionPreview preview =
                    BuildSelectionPreview(requestedTarget);
                status = CreateStatus(preview);
                // This marks the status as coming from an actual load attempt, unlike the preview
                // copy made by CreateStatus.
                status.SearchAttempted = true;

                // This is checked before anything is loaded: a 32-bit process fails here whatever
                // the preview found.
                if (!Environment.Is64BitProcess)
                {
                    status.Message =
                        "FemBeam is running as a 32-bit process. ETABS integration requires the x64 FemBeam build.";
                    WriteLog(status);
                    return false;
                }

                // The preview already determined that a different or unidentifiable ETABSv1 is in
                // the process, so nothing more is attempted.
                if (preview.RestartRequired)
                {
                    status.Message = preview.Message;
                    WriteLog(status);
                    return false;
                }

                // FindDescriptor returns null for any version text not in SupportedVersions.
                EtabsVersionDescriptor descriptor =
                    FindDescriptor(preview.SelectedTargetVersion);

                if (descriptor == null)
                {
                    status.Message =
                        "No supported ETABS connector was selected. Supported versions are ETABS 23 and ETABS 22.";
                    WriteLog(status);
                    return false;
                }

                try
                {
                    // Both paths are searched again here, not taken from the preview, and the
                    // existence checks below are repeated on the returned paths.
                    string connectorPath =
                        FindConnectorAssembly(descriptor);

                    string apiPath =
                        FindEtabsApiAssembly(descriptor);
                    status.ConnectorAssemblyPath = connectorPath;
                    status.ConnectorAssemblyFound =
                        !string.IsNullOrWhiteSpace(connectorPath) &&
                        File.Exists(connectorPath);
                    status.EtabsApiAssemblyPath = apiPath;
                    status.EtabsApiFound =
                        !string.IsNullOrWhiteSpace(apiPath) &&
                        File.Exists(apiPath);

                    if (!status.ConnectorAssemblyFound)
                    {
                        status.Message =
                            "The optional FemBeam ETABS " +
                            descriptor.MajorVersion +
                            " connector is not installed. Expected " +
                            descriptor.ConnectorFileName +
                            " under Connectors\\Etabs\\" +
                            descriptor.MajorVersion + ".";
                        WriteLog(status);
                        return false;
                    }

                    if (!status.EtabsApiFound)
                    {
                        status.Message =
                            descriptor.DisplayName +
                            " API was not found. Install " +
                            descriptor.DisplayName +
                            ", or set " +
                            descriptor.ApiDllEnvironmentVariable +
                            " to the full ETABSv1.dll path.";
                        WriteLog(status);
                        return false;
                    }

                    // This is the second loaded-assembly check in this method, made just before
                    // the connector is loaded. A matching version skips registration, so the
                    // existing ETABSv1 and resolver stay in use.
                    string loadedMajorVersion;
                    string loadedPath;
                    bool alreadyLoaded =
                        TryGetLoadedEtabsAssembly(
                            out loadedMajorVersion,
                            out loadedPath);

                    status.EtabsApiAlreadyLoaded = alreadyLoaded;
                    status.LoadedEtabsMajorVersion = loadedMajorVersion;

                    if (alreadyLoaded)
                    {
                        // A loaded ETABSv1 whose version cannot be determined counts as a
                        // mismatch. For example, a loaded 22 with descriptor 23 sets
                        // RestartRequired.
                        if (string.IsNullOrWhiteSpace(loadedMajorVersion) ||
                            !string.Equals(
                                loadedMajorVersion,
                                descriptor.MajorVersion,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            status.RestartRequired = true;
                            status.Message =
                                "ETABSv1.dll is already loaded" +
                                (string.IsNullOrWhiteSpace(loadedMajorVersion)
                                    ? string.Empty
                                    : " for ETABS " + loadedMajorVersion) +
                                ". Restart FemBeam before switching to ETABS " +
                                descriptor.MajorVersion + ".";
                            WriteLog(status);
                            return false;
                        }
                    }
                    else
                    {
                        // The resolver must be in place before Assembly.LoadFrom and GetTypes
                        // below, because the connector's references to ETABSv1 are resolved
                        // through it. Without it, type loading can fail with a
                        // ReflectionTypeLoadException.
                        RegisterEtabsAssemblyResolver(
                            apiPath,
                            descriptor.MajorVersion);
                    }

                    // LoadFrom uses the load-from context, so the connector's own dependencies can
                    // be found next to it. GetTypes may throw ReflectionTypeLoadException, which
                    // is caught below.
                    Assembly assembly =
                        Assembly.LoadFrom(connectorPath);
                    status.AssemblyLoaded = true;

                    // Candidates are concrete, implement IEtabsExportAdapter and have a public
                    // parameterless constructor. Sorting by full name, ignoring case, makes the
                    // choice repeatable when several qualify.
                    Type adapterType =
                        assembly.GetTypes()
                            .Where(type =>
                                type != null &&
                                !type.IsAbstract &&
                                !type.IsInterface &&
                                typeof(IEtabsExportAdapter).IsAssignableFrom(type) &&
                                type.GetConstructor(Type.EmptyTypes) != null)
                            .OrderBy(
                                type => type.FullName,
                                StringComparer.OrdinalIgnoreCase)
                            .FirstOrDefault(type =>
                            {
                                // Each candidate is instantiated just to read its
                                // TargetEtabsMajorVersion. A constructor or property that throws
                                // simply makes that type not match, and the next one is tried.
                                try
                                {
                                    IEtabsExportAdapter candidate =
                                        Activator.CreateInstance(type)
                                            as IEtabsExportAdapter;

                                    return candidate != null &&
                                           string.Equals(
                                               candidate.TargetEtabsMajorVersion,
                                               descriptor.MajorVersion,
                                               StringComparison.OrdinalIgnoreCase);
                                }
                                catch
                                {
                                    return false;
                                }
                            });

                    // Reached when no type qualifies or none targets the selected version.
                    if (adapterType == null)
                    {
                        status.Message =
                            "The ETABS connector assembly contains no public parameterless IEtabsExportAdapter implementation for ETABS " +
                            descriptor.MajorVersion + ".";
                        WriteLog(status);
                        return false;
                    }

                    // The matching type is instantiated again, and the checks below run on this
                    // new instance, not the one used during the search.
                    IEtabsExportAdapter candidateAdapter =
                        Activator.CreateInstance(adapterType)
                            as IEtabsExportAdapter;

                    if (candidateAdapter == null)
                    {
                        status.Message =
                            "The ETABS connector adapter could not be instantiated.";
                        WriteLog(status);
                        return false;
                    }

                    // For example, an adapter reporting 2 against SupportedContractVersion 1 is
                    // refused before it is handed out.
                    if (candidateAdapter.ContractVersion !=
                        SupportedContractVersion)
                    {
                        status.Message =
                            "ETABS connector contract version " +
                            candidateAdapter.ContractVersion +
                            " is not supported by this FemBeam build. Expected " +
                            SupportedContractVersion + ".";
                        WriteLog(status);
                        return false;
                    }

                    // This re-checks the target on the returned instance, since its value comes
                    // from connector code and is read again here.
                    if (!string.Equals(
                        candidateAdapter.TargetEtabsMajorVersion,
                        descriptor.MajorVersion,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        status.Message =
                            "The loaded connector targets ETABS " +
                            candidateAdapter.TargetEtabsMajorVersion +
                            ", but ETABS " + descriptor.MajorVersion +
                            " was selected.";
                        WriteLog(status);
                        return false;
                    }

                    adapter = candidateAdapter;
                    // Recording the version makes later previews and TryGetLoadedEtabsAssembly
                    // report this version without inferring it from a path.
                    _loadedEtabsMajorVersion = descriptor.MajorVersion;
                    status.AdapterActivated = true;
                    status.ConnectorId =
                        candidateAdapter.ConnectorId;
                    status.DisplayName =
                        candidateAdapter.DisplayName;
                    status.ConnectorVersion =
                        candidateAdapter.ConnectorVersion;
                    status.TargetEtabsMajorVersion =
                        candidateAdapter.TargetEtabsMajorVersion;
                    // On success the selected and target versions reported are the adapter's own
                    // value, replacing the preview's choice.
                    status.SelectedTargetVersion =
                        candidateAdapter.TargetEtabsMajorVersion;
                    status.ImplementationKind =
                        candidateAdapter.ImplementationKind;
                    status.Message =
                        "Loaded optional ETABS " +
                        descriptor.MajorVersion +
                        " connector from: " + connectorPath +
                        ". Selection: " + preview.SelectionReason;
                    WriteLog(status);
                    return true;
                }
                catch (ReflectionTypeLoadException reflectionEx)
                {
                    // LoaderExceptions usually names the missing dependency. Each one is reduced
                    // to its innermost message and joined with "; ", skipping null entries.
                    string loaderDetails =
                        reflectionEx.LoaderExceptions == null
                            ? RootMessage(reflectionEx)
                            : string.Join(
                                "; ",
                                reflectionEx.LoaderExceptions
                                    .Where(x => x != null)
                                    .Select(RootMessage)
                                    .ToArray());

                    status.Message =
                        "The ETABS connector could not load its types. " +
                        loaderDetails;
                    WriteLog(status);
                    return false;
                }
                catch (Exception ex)
                {
                    // Covers every other failure in the try block, such as a bad image or a
                    // constructor that throws at 216. Only the innermost exception message is
                    // kept.
                    status.Message =
                        "The optional ETABS connector could not be loaded. " +
                        RootMessage(ex);
                    WriteLog(status);
                    return false;
                }
            }
        }

        /// <summary>
        /// The returned preview never sets CanAttemptConnection when a restart is needed, or when
        /// the connector or the API file is missing.
        /// </summary>
        private static EtabsConnectorSelectionPreview BuildSelectionPreview(
            EtabsTargetVersion requestedTarget)
        {
            // This is "23", "22" or "Auto". Only "Auto" lets the fallback chain below run.
            string requested = ResolveRequestedTargetText(requestedTarget);
            string loadedMajor;
            string loadedPath;

            // The out values default to the cached static fields even when this returns false.
            bool loadedAssemblyPresent =
                TryGetLoadedEtabsAssembly(
                    out loadedMajor,
                    out loadedPath);

            // Already sorted newest first, so element 0 is the highest running major.
            string[] running =
                DetectRunningSupportedVersions();

            // These are versions whose ETABSv1.dll is found through the environment variable or
            // Program Files, listed in SupportedVersions order.
            string[] installed =
                SupportedVersions
                    .Where(x => !string.IsNullOrWhiteSpace(
                        FindEtabsApiAssembly(x)))
                    .Select(x => x.MajorVersion)
                    .ToArray();

            // These are versions whose connector file is found through either environment variable
            // or the application folders, also in SupportedVersions order.
            string[] connectors =
                SupportedVersions
                    .Where(x => !string.IsNullOrWhiteSpace(
                        FindConnectorAssembly(x)))
                    .Select(x => x.MajorVersion)
                    .ToArray();

            string selectedTarget;
            string reason;
            if (!string.Equals(
                requested,
                "Auto",
                StringComparison.OrdinalIgnoreCase))
            {
                selectedTarget = requested;
                reason = "The user explicitly selected ETABS " +
                    selectedTarget + ".";
            }
            else if (loadedAssemblyPresent &&
                     IsSupportedMajor(loadedMajor))
            {
                // IsSupportedMajor guards this branch, so a loaded ETABSv1 of an unknown version
                // falls through to the running or installed checks.
                selectedTarget = loadedMajor;
                reason = "ETABS " + loadedMajor +
                    " is already loaded in this FemBeam process.";
            }
            else if (running.Length > 0)
            {
                // For example, if ETABS 22 and 23 are both running, running is ["23","22"] and 23
                // is chosen with the "Multiple" reason.
                selectedTarget = running[0];
                reason = running.Length == 1
                    ? "A running ETABS " + selectedTarget +
                      " instance was detected."
                    : "Multiple supported ETABS versions are running; Auto selected the newest running version, ETABS " +
                      selectedTarget + ".";
            }
            else
            {
                // Versions with both API and connector present are preferred over those with only
                // one half.
                string[] coherent =
                    SupportedVersions
                        .Where(x => installed.Contains(x.MajorVersion) &&
                            connectors.Contains(x.MajorVersion))
                        .Select(x => x.MajorVersion)
                        .ToArray();

                if (coherent.Length > 0)
                {
                    selectedTarget = coherent[0];
                    reason = "No supported ETABS instance is running; Auto selected the newest installed connector/API pair, ETABS " +
                        selectedTarget + ".";
                }
                else if (installed.Length > 0)
                {
                    // With only the API installed, this choice still lacks a connector, which the
                    // message below reports.
                    selectedTarget = installed[0];
                    reason = "No supported ETABS instance is running; Auto selected the newest installed ETABS API, ETABS " +
                        selectedTarget + ".";
                }
                else if (connectors.Length > 0)
                {
                    selectedTarget = connectors[0];
                    reason = "No supported ETABS installation was found; Auto selected the newest installed FemBeam ETABS connector, version " +
                        selectedTarget + ".";
                }
                else
                {
                    // With nothing found at all, the target is a fixed value so that the preview
                    // always names a version.
                    selectedTarget = "23";
                    reason = "No supported ETABS installation or connector was found; Auto defaults to ETABS 23.";
                }
            }

            EtabsVersionDescriptor descriptor =
                FindDescriptor(selectedTarget);

            string connectorPath =
                descriptor == null
                    ? null
                    : FindConnectorAssembly(descriptor);

            string apiPath =
                descriptor == null
                    ? null
                    : FindEtabsApiAssembly(descriptor);

            bool connectorFound =
                !string.IsNullOrWhiteSpace(connectorPath) &&
                File.Exists(connectorPath);

            bool apiFound =
                !string.IsNullOrWhiteSpace(apiPath) &&
                File.Exists(apiPath);

            // A loaded ETABSv1 forces a restart unless its major is supported and equals the
            // selection. For example, loaded "22" with Auto choosing "22" needs no restart, but an
            // explicit "23" does.
            bool restartRequired =
                loadedAssemblyPresent &&
                (!IsSupportedMajor(loadedMajor) ||
                 !string.Equals(
                    loadedMajor,
                    selectedTarget,
                    StringComparison.OrdinalIgnoreCase));

            string message;
            if (restartRequired)
            {
                message =
                    "ETABSv1.dll is already loaded" +
                    (string.IsNullOrWhiteSpace(loadedMajor)
                        ? string.Empty
                        : " for ETABS " + loadedMajor) +
                    ". Restart FemBeam before switching to ETABS " +
                    selectedTarget + ".";
            }
            else if (!connectorFound && !apiFound)
            {
                // The messages are checked in priority order, so the restart message hides
                // missing-file messages.
                message =
                    "ETABS " + selectedTarget +
                " and its FemBeam connector are not available.";
            }
            else if (!connectorFound)
            {
                message =
                    "ETABS " + selectedTarget +
                    " is installed, but the FemBeam ETABS " +
                    selectedTarget + " connector is not installed.";
            }
            else if (!apiFound)
            {
                message =
                    "The FemBeam ETABS " + selectedTarget +
                    " connector is installed, but ETABS " +
                    selectedTarget + " was not found.";
            }
            else
            {
                message =
                    "ETABS " + selectedTarget +
                    " is ready. " + reason;
            }

            // Returns the raw arrays. CreateStatus substitutes empty arrays only if they are null.
            return new EtabsConnectorSelectionPreview
            {
                RequestedTargetVersion = requested,
                SelectedTargetVersion = selectedTarget,
                SelectionReason = reason,
                RunningVersions = running,
                InstalledVersions = installed,
                InstalledConnectorVersions = connectors,
                ConnectorAssemblyFound = connectorFound,
                EtabsApiFound = apiFound,
                RestartRequired = restartRequired,
                LoadedEtabsMajorVersion = loadedMajor,
                CanAttemptConnection =
                    connectorFound &&
                    apiFound &&
                    !restartRequired,
                Message = message
            };
        }

        /// <summary>
        /// Seeds a load status from the preview. TryCreate then fills in paths, load flags and
        /// adapter details, and overwrites Message on each outcome.
        /// </summary>
        private static EtabsConnectorLoadStatus CreateStatus(
            EtabsConnectorSelectionPreview preview)
        {
            return new EtabsConnectorLoadStatus
            {
                RequestedTargetVersion =
                    preview.RequestedTargetVersion,
                SelectedTargetVersion =
                    preview.SelectedTargetVersion,
                TargetEtabsMajorVersion =
                    preview.SelectedTargetVersion,
                LoadedEtabsMajorVersion =
                    preview.LoadedEtabsMajorVersion,
                SelectionReason =
                    preview.SelectionReason,
                RunningVersions =
                    preview.RunningVersions ?? new string[0],
                InstalledVersions =
                    preview.InstalledVersions ?? new string[0],
                ConnectorAssemblyFound =
                    preview.ConnectorAssemblyFound,
                EtabsApiFound =
                    preview.EtabsApiFound,
                RestartRequired =
                    preview.RestartRequired,
                Message =
                    preview.Message
            };
        }

        /// <summary>
        /// Explicit enum values win. Any other value, including Auto, consults the environment
        /// variable.
        /// </summary>
        private static string ResolveRequestedTargetText(
            EtabsTargetVersion requestedTarget)
        {
            if (requestedTarget == EtabsTargetVersion.Etabs23)
            {
                return "23";
            }

            if (requestedTarget == EtabsTargetVersion.Etabs22)
            {
                return "22";
            }

            // Whitespace is trimmed, so " ETABS 23 " is accepted. "ETABS  23", with two inner
            // spaces, is not, and yields Auto.
            string overrideText =
                (Environment.GetEnvironmentVariable(
                    TargetVersionEnvironmentVariable) ?? string.Empty)
                .Trim();

            if (string.Equals(overrideText, "23",
                StringComparison.OrdinalIgnoreCase) ||
                string.Equals(overrideText, "ETABS23",
                    StringComparison.OrdinalIgnoreCase) ||
                string.Equals(overrideText, "ETABS 23",
                    StringComparison.OrdinalIgnoreCase))
            {
                return "23";
            }

            if (string.Equals(overrideText, "22",
                StringComparison.OrdinalIgnoreCase) ||
                string.Equals(overrideText, "ETABS22",
                    StringComparison.OrdinalIgnoreCase) ||
                string.Equals(overrideText, "ETABS 22",
                    StringComparison.OrdinalIgnoreCase))
            {
                return "22";
            }

            // An unset, blank or unrecognised override means automatic selection.
            return "Auto";
        }

        /// <summary>
        /// Returns a full path or null. The search order is the version-specific variable, then the
        /// general variable, then four folders under the application base directory; the first hit
        /// wins.
        /// </summary>
        private static string FindConnectorAssembly(
            EtabsVersionDescriptor descriptor)
        {
            if (descriptor == null)
            {
                return null;
            }

            // Taken alone, a value here that yields no existing connector file is ignored. The
            // search then continues with the general variable.
            string configured =
                (Environment.GetEnvironmentVariable(
                    descriptor.ConnectorPathEnvironmentVariable) ?? string.Empty)
                .Trim();

            string versionSpecific =
                ResolveConnectorOverride(
                    configured,
                    descriptor.ConnectorFileName);

            if (!string.IsNullOrWhiteSpace(versionSpecific))
            {
                return versionSpecific;
            }

            string generalConfigured =
                (Environment.GetEnvironmentVariable(
                    GeneralConnectorPathEnvironmentVariable) ?? string.Empty)
                .Trim();

            string general =
                ResolveConnectorOverride(
                    generalConfigured,
                    descriptor.ConnectorFileName);

            if (!string.IsNullOrWhiteSpace(general))
            {
                return general;
            }

            // BaseDirectory is the application's own folder, so the folder fallbacks are relative
            // to the executable, not the working directory.
            string baseDirectory =
                AppDomain.CurrentDomain.BaseDirectory;

            // The folders are searched from most to least specific: the versioned Connectors
            // folder, the shared Connectors folder, the versioned Adapters folder, then the base
            // directory itself.
            foreach (string folder in new[]
            {
                Path.Combine(
                    baseDirectory,
                    "Connectors",
                    "Etabs",
                    descriptor.MajorVersion),
                Path.Combine(
                    baseDirectory,
                    "Connectors",
                    "Etabs"),
                Path.Combine(
                    baseDirectory,
                    "Adapters",
                    "Etabs",
                    descriptor.MajorVersion),
                baseDirectory
            })
            {
                string candidate =
                    Path.Combine(
                        folder,
                        descriptor.ConnectorFileName);

                if (File.Exists(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns an environment variable value into a connector path or null. Values such as
        /// %USERPROFILE% are expanded first.
        /// </summary>
        private static string ResolveConnectorOverride(
            string configured,
            string connectorFileName)
        {
            if (string.IsNullOrWhiteSpace(configured))
            {
                return null;
            }

            string expanded =
                Environment.ExpandEnvironmentVariables(configured);

            // A path to a file counts only if the file name matches. For example, pointing the 23
            // variable at FemBeam.Connectors.Etabs.22.dll returns null rather than a wrong-version
            // assembly.
            if (File.Exists(expanded))
            {
                if (!string.Equals(
                    Path.GetFileName(expanded),
                    connectorFileName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return Path.GetFullPath(expanded);
            }

            // A folder value is accepted when it holds the expected file name, which lets the
            // general variable point at one folder containing both versions' connectors.
            if (Directory.Exists(expanded))
            {
                string candidate =
                    Path.Combine(
                        expanded,
                        connectorFileName);

                if (File.Exists(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first existing ETABSv1.dll: the version's environment variable if it names
        /// an existing file (any file name, folders not accepted), otherwise the standard install
        /// folder under Program Files.
        /// </summary>
        private static string FindEtabsApiAssembly(
            EtabsVersionDescriptor descriptor)
        {
            if (descriptor == null)
            {
                return null;
            }

            string configured =
                (Environment.GetEnvironmentVariable(
                    descriptor.ApiDllEnvironmentVariable) ?? string.Empty)
                .Trim();

            if (!string.IsNullOrWhiteSpace(configured))
            {
                string expanded =
                    Environment.ExpandEnvironmentVariables(configured);

                if (File.Exists(expanded))
                {
                    return Path.GetFullPath(expanded);
                }
            }

            // ProgramW6432 and the ProgramFiles special folder often name the same folder.
            // AddDistinct keeps one copy, so each root is probed only once.
            List<string> roots =
                new List<string>();

            AddDistinct(
                roots,
                Environment.GetEnvironmentVariable("ProgramW6432"));

            AddDistinct(
                roots,
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles));

            // The probed path is root, the vendor folder, then the version's ProgramFolderName,
            // ending with ETABSv1.dll.
            for (int i = 0; i < roots.Count; i++)
            {
                string candidate =
                    Path.Combine(
                        roots[i],
                        "Computers and Structures",
                        descriptor.ProgramFolderName,
                        "ETABSv1.dll");

                if (File.Exists(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the distinct supported majors of processes named ETABS, newest first, or an
        /// empty array if processes cannot be listed.
        /// </summary>
        private static string[] DetectRunningSupportedVersions()
        {
            HashSet<string> versions =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Process[] processes = new Process[0];

            try
            {
                // The process name is matched without the .exe extension.
                processes =
                    Process.GetProcessesByName("ETABS");
            }
            catch
            {
                return new string[0];
            }

            // A process that exits or denies access is skipped without affecting the others. Each
            // process is disposed even when detection throws.
            for (int i = 0; i < processes.Length; i++)
            {
                Process process =
                    processes[i];

                try
                {
                    string major =
                        DetectProcessMajorVersion(process);

                    if (IsSupportedMajor(major))
                    {
                        versions.Add(major);
                    }
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        process.Dispose();
                    }
                    catch
                    {
                    }
                }
            }

            return SortVersionsDescending(versions);
        }

        /// <summary>
        /// Tries the executable's file version first and falls back to scanning several text
        /// sources with InferMajorVersion. Returns null when nothing names 22 or 23.
        /// </summary>
        private static string DetectProcessMajorVersion(
            Process process)
        {
            if (process == null)
            {
                return null;
            }

            // Sources are collected in order: window title, executable path, product name, product
            // version, file description. The first that yields a supported major wins.
            List<string> name =
                new List<string>();

            try
            {
                name.Add(process.MainWindowTitle);
            }
            catch
            {
            }

            try
            {
                // Reading MainModule can throw for processes of another bitness or without access.
                // The catch below then leaves only the window title to scan.
                string path =
                    process.MainModule == null
                        ? null
                        : process.MainModule.FileName;

                name.Add(path);

                if (!string.IsNullOrWhiteSpace(path) &&
                    File.Exists(path))
                {
                    FileVersionInfo info =
                        FileVersionInfo.GetVersionInfo(path);

                    name.Add(info.ProductName);
                    name.Add(info.ProductVersion);
                    name.Add(info.FileDescription);

                    // ProductMajorPart is read from the file's version resource, so this answer
                    // skips text parsing. Other numbers fall through to the text scan.
                    if (info.ProductMajorPart == 22 ||
                        info.ProductMajorPart == 23)
                    {
                        return info.ProductMajorPart
                            .ToString(
                                CultureInfo.InvariantCulture);
                    }
                }
            }
            catch
            {
            }

            for (int i = 0; i < name.Count; i++)
            {
                string major =
                    InferMajorVersion(name[i]);

                if (IsSupportedMajor(major))
                {
                    return major;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true when an assembly named ETABSv1 is loaded in this AppDomain. The version
        /// comes from the cached field, else it is inferred from the assembly's location.
        /// </summary>
        private static bool TryGetLoadedEtabsAssembly(
            out string majorVersion,
            out string assemblyPath)
        {
            // The outputs default to the cached values, which callers see even when the method
            // returns false.
            majorVersion = _loadedEtabsMajorVersion;
            assemblyPath = _etabsApiDllPath;

            try
            {
                // Matching is by simple name only, so any ETABSv1 counts, wherever it was loaded
                // from.
                Assembly assembly =
                    AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(x =>
                            x != null &&
                            string.Equals(
                                x.GetName().Name,
                                "ETABSv1",
                                StringComparison.OrdinalIgnoreCase));

                if (assembly == null)
                {
                    return false;
                }

                try
                {
                    // Location can throw or be empty for some assemblies. The cached path is then
                    // kept.
                    assemblyPath = assembly.Location;
                }
                catch
                {
                }

                if (string.IsNullOrWhiteSpace(majorVersion))
                {
                    majorVersion =
                        InferMajorVersion(assemblyPath);
                }

                if (string.IsNullOrWhiteSpace(majorVersion))
                {
                    majorVersion = _loadedEtabsMajorVersion;
                }

                return true;
            }
            catch
            {
                // If scanning the loaded assemblies fails, only a previously recorded version lets
                // the method report a loaded API.
                return !string.IsNullOrWhiteSpace(
                    _loadedEtabsMajorVersion);
            }
        }

        /// <summary>
        /// Returns "22" or "23" found in free text, or null. Other numbers are never returned.
        /// </summary>
        private static string InferMajorVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Matches ETABS followed by optional spaces, underscores or hyphens and the number,
            // which must not be followed by another digit. "ETABS_23 Ultimate" gives 23, but
            // "ETABS 220" does not match.
            Match explicitMatch =
                Regex.Match(
                    text,
                    @"(?i)ETABS(?:\s|_|-)*(22|23)(?:\D|$)");

            if (explicitMatch.Success)
            {
                return explicitMatch.Groups[1].Value;
            }

            // This is the fallback for dotted version strings with no digit on either side.
            // "22.1.0" gives 22, "122.1" is rejected, and a bare "22" without a dot does not
            // match.
            Match versionMatch =
                Regex.Match(
                    text,
                    @"(?<!\d)(22|23)(?:\.\d+)+(?!\d)");

            if (!versionMatch.Success)
            {
                return null;
            }

            return versionMatch.Groups[1].Value;
        }

        /// <summary>
        /// Stores the path and version for ResolveEtabsAssembly on every call, but subscribes the
        /// handler only once. Later calls only change which file it serves.
        /// </summary>
        private static void RegisterEtabsAssemblyResolver(
            string apiDllPath,
            string majorVersion)
        {
            _etabsApiDllPath = apiDllPath;
            _loadedEtabsMajorVersion = majorVersion;

            if (_resolverRegistered)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve +=
                ResolveEtabsAssembly;
            _resolverRegistered = true;
        }

        /// <summary>
        /// AssemblyResolve fires only after normal probing fails, so this serves ETABSv1 from the
        /// stored path. Any other name, or a failure, returns null so other handlers or the default
        /// failure apply.
        /// </summary>
        private static Assembly ResolveEtabsAssembly(
            object sender,
            ResolveEventArgs args)
        {
            try
            {
                // AssemblyName parses the full display name, so version, culture and key token are
                // ignored and only the simple name is compared.
                AssemblyName requested =
                    new AssemblyName(args.Name);

                if (!string.Equals(
                    requested.Name,
                    "ETABSv1",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                string path =
                    _etabsApiDllPath;

                // The path is read at resolve time, so it reflects the most recent registration.
                if (string.IsNullOrWhiteSpace(path) ||
                    !File.Exists(path))
                {
                    return null;
                }

                return Assembly.LoadFrom(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches ignoring case and returns null for null or unlisted text. IsSupportedMajor is
        /// built on this.
        /// </summary>
        private static EtabsVersionDescriptor FindDescriptor(
            string majorVersion)
        {
            return SupportedVersions
                .FirstOrDefault(x =>
                    string.Equals(
                        x.MajorVersion,
                        majorVersion,
                        StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsSupportedMajor(
            string majorVersion)
        {
            return FindDescriptor(majorVersion) != null;
        }

        /// <summary>
        /// Filters to supported majors, removes duplicates ignoring case, and orders by numeric
        /// value. For example, {"22","23","22"} gives ["23","22"].
        /// </summary>
        private static string[] SortVersionsDescending(
            IEnumerable<string> versions)
        {
            return (versions ?? new string[0])
                .Where(IsSupportedMajor)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(x => ParseMajor(x))
                .ToArray();
        }

        /// <summary>
        /// Unparseable text gives 0, which sorts last. After the filter in SortVersionsDescending,
        /// only listed majors reach this.
        /// </summary>
        private static int ParseMajor(string text)
        {
            int value;

            if (!int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value))
            {
                return 0;
            }

            return value;
        }

        /// <summary>
        /// Ignores a null list, blank values and values already present ignoring case, and keeps
        /// first-seen order.
        /// </summary>
        private static void AddDistinct(
            List<string> values,
            string value)
        {
            if (values == null ||
                string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (!values.Any(x =>
                string.Equals(
                    x,
                    value,
                    StringComparison.OrdinalIgnoreCase)))
            {
                values.Add(value);
            }
        }

        /// <summary>
        /// Follows InnerException to the deepest exception. For example, a wrapper around a
        /// FileNotFoundException reports the file message; a null exception gives "Unknown error.".
        /// </summary>
        private static string RootMessage(Exception ex)
        {
            Exception current = ex;

            while (current != null &&
                   current.InnerException != null)
            {
                current = current.InnerException;
            }

            if (current != null)
            {
                return current.Message;
            }

            return "Unknown error.";
        }

        /// <summary>
        /// Appends one line per TryCreate outcome to etabs-connector.log under the local
        /// application data folder. Every failure is swallowed, so logging never changes the result
        /// returned to the caller.
        /// </summary>
        private static void WriteLog(
            EtabsConnectorLoadStatus status)
        {
            try
            {
                string directory =
                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                        "FemBeam");

                // CreateDirectory does nothing if the folder exists, so each call may safely run
                // it before appending.
                Directory.CreateDirectory(directory);

                string path =
                    Path.Combine(
                        directory,
                        "etabs-connector.log");

                // The timestamp uses local time with milliseconds. Null strings are written as
                // empty, so every key is always present in a fixed order.
                string line =
                    DateTime.Now.ToString(
                        "yyyy-MM-dd HH:mm:ss.fff") +
                    " | SearchAttempted=" +
                    status.SearchAttempted +
                    "; RequestedTarget=" +
                    (status.RequestedTargetVersion ?? string.Empty) +
                    "; SelectedTarget=" +
                    (status.SelectedTargetVersion ?? string.Empty) +
                    "; SelectionReason=" +
                    (status.SelectionReason ?? string.Empty) +
                    "; RunningVersions=" +
                    Join(status.RunningVersions) +
                    "; InstalledVersions=" +
                    Join(status.InstalledVersions) +
                    "; ConnectorAssemblyFound=" +
                    status.ConnectorAssemblyFound +
                    "; EtabsApiFound=" +
                    status.EtabsApiFound +
                    "; EtabsApiAlreadyLoaded=" +
                    status.EtabsApiAlreadyLoaded +
                    "; LoadedEtabs=" +
                    (status.LoadedEtabsMajorVersion ?? string.Empty) +
                    "; RestartRequired=" +
                    status.RestartRequired +
                    "; AssemblyLoaded=" +
                    status.AssemblyLoaded +
                    "; AdapterActivated=" +
                    status.AdapterActivated +
                    "; Connector=" +
                    (status.DisplayName ?? string.Empty) +
                    "; Version=" +
                    (status.ConnectorVersion ?? string.Empty) +
                    "; TargetEtabs=" +
                    (status.TargetEtabsMajorVersion ?? string.Empty) +
                    "; Kind=" +
                    (status.ImplementationKind ?? string.Empty) +
                    "; ConnectorPath=" +
                    (status.ConnectorAssemblyPath ?? string.Empty) +
                    "; ApiPath=" +
                    (status.EtabsApiAssemblyPath ?? string.Empty) +
                    "; Message=" +
                    (status.Message ?? string.Empty) +
                    Environment.NewLine;

                File.AppendAllText(path, line);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null or empty array becomes an empty string; otherwise values are joined with commas
        /// and no spaces.
        /// </summary>
        private static string Join(string[] values)
        {
            return values == null || values.Length == 0
                ? string.Empty
                : string.Join(",", values);
        }

        /// <summary>
        /// Holds the per-version names that drive every search. The properties are set only in the
        /// constructor, so each entry in SupportedVersions is fixed after initialization.
        /// </summary>
        private sealed class EtabsVersionDescriptor
        {
            public EtabsVersionDescriptor(
                string majorVersion,
                string connectorFileName,
                string connectorPathEnvironmentVariable,
                string apiDllEnvironmentVariable,
                string programFolderName)
            {
                MajorVersion = majorVersion;
                ConnectorFileName = connectorFileName;
                ConnectorPathEnvironmentVariable =
                    connectorPathEnvironmentVariable;
                ApiDllEnvironmentVariable =
                    apiDllEnvironmentVariable;
                ProgramFolderName = programFolderName;
                // DisplayName is derived rather than passed in. For example, major "22" gives
                // "ETABS 22", which is used in the missing-API message.
                DisplayName = "ETABS " + majorVersion;
            }

            public string MajorVersion { get; private set; }

            public string ConnectorFileName { get; private set; }

            public string ConnectorPathEnvironmentVariable { get; private set; }

            public string ApiDllEnvironmentVariable { get; private set; }

            public string ProgramFolderName { get; private set; }

            public string DisplayName { get; private set; }
        }
    }
}
