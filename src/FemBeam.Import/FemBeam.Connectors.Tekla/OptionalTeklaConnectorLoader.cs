/*
 * Finds the optional connector assembly for one target version, loads it once per process and
 * creates its module. TryCreate first resolves the version through ResolveTargetVersion and
 * locates the file through FindConnectorAssembly. It then loads the file with Assembly.LoadFrom,
 * picks a concrete ITeklaConnectorModule type that has a parameterless constructor, and accepts
 * the module only when its contract version and target major version both match. All static state
 * is read and written under the Sync lock. ConfigureTarget should run before TryCreate so that the
 * target's version and process id are used. Problems are reported by returning false with a
 * message in the status.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using FemBeam.Connectors.Infrastructure;
using FemBeam.Import.Abstractions;

namespace FemBeam.Connectors.Tekla
{
    /// <summary>
    /// Finds and activates the optional connector assembly FemBeam.Connectors.Tekla.&lt;version&gt;.dll
    /// for the selected Tekla Structures version. The assembly is looked for where
    /// FEMBEAM_TEKLA_CONNECTOR_PATH points (a file or a folder), else under Connectors\Tekla beside
    /// FemBeam. One connector version can be loaded per process; another one needs a restart.
    /// </summary>
    internal static class OptionalTeklaConnectorLoader
    {
        /// <summary>
        /// The module's ContractVersion must equal this value exactly; any other value, higher or
        /// lower, is rejected.
        /// </summary>
        private const int SupportedContractVersion = 3;
        /// <summary>
        /// File names are this prefix plus the version plus .dll. ResolveTargetVersion also reads a
        /// version back out of a configured file name that starts with it.
        /// </summary>
        private const string ConnectorFilePrefix = "FemBeam.Connectors.Tekla.";
        private const string ConnectorPathEnvironmentVariable = "FEMBEAM_TEKLA_CONNECTOR_PATH";
        /// <summary>
        /// An explicit version choice. An empty value or Auto (in any case) falls through to the
        /// next source in ResolveTargetVersion.
        /// </summary>
        private const string TargetVersionEnvironmentVariable = "FEMBEAM_TEKLA_TARGET_VERSION";
        // Read by the connector's process probe to attach to the chosen Tekla session.
        private const string TargetProcessIdEnvironmentVariable = "FEMBEAM_TEKLA_TARGET_PROCESS_ID";

        /// <summary>
        /// Each public method takes this lock, so configuring, reading and loading never interleave
        /// between threads.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Never null after ConfigureTarget, which stores a disconnected target in place of null.
        /// </summary>
        private static TeklaConnectionTarget _target = TeklaConnectionTarget.Disconnected();
        /// <summary>
        /// Once set, it is never cleared. Together with the path and version fields it pins the
        /// process to one connector version.
        /// </summary>
        private static Assembly _loadedAssembly;
        private static string _loadedAssemblyPath = string.Empty;
        private static string _loadedTargetVersion = string.Empty;

        public static void ConfigureTarget(TeklaConnectionTarget target)
        {
            lock (Sync)
            {
                _target = target == null ? TeklaConnectionTarget.Disconnected() : target.Clone();
                // Publishes the process id for the connector to read. A value of zero or less
                // removes the variable, because SetEnvironmentVariable with null deletes it.
                Environment.SetEnvironmentVariable(
                    TargetProcessIdEnvironmentVariable,
                    _target.ProcessId > 0 ? _target.ProcessId.ToString(CultureInfo.InvariantCulture) : null);
            }
        }

        /// <summary>
        /// Empty until TryCreate first loads an assembly; after that, the version that assembly was
        /// loaded for.
        /// </summary>
        public static string GetLoadedTargetVersion()
        {
            lock (Sync)
            {
                return _loadedTargetVersion;
            }
        }

        public static bool TryCreate(out ITeklaConnectorModule module, out TeklaConnectorLoadStatus status)
        {
            lock (Sync)
            {
                module = null;
                // Resolved again on each call, so a changed target or environment is seen before
                // any lookup.
                string version = ResolveTargetVersion();
                status = new TeklaConnectorLoadStatus
                {
                    ModuleSearchAttempted = true,
                    RequestedTargetTeklaMajorVersion = version,
                    TargetProcessId = _target.ProcessId
                };

                if (!Environment.Is64BitProcess)
                {
                    status.Message = "FemBeam is running as a 32-bit process. The Tekla connector requires the x64 FemBeam build.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(version))
                {
                    status.Message = "No Tekla Structures version was selected, found running or installed. Set " +
                        TargetVersionEnvironmentVariable + " or " + ConnectorPathEnvironmentVariable + ".";
                    return false;
                }

                // Once a version is loaded, a request for another version (compared ignoring case)
                // cannot be served. The status asks for a restart and keeps the loaded path. For
                // example, with version A loaded and B requested, the result is RestartRequired.
                if (_loadedAssembly != null && !string.Equals(_loadedTargetVersion, version, StringComparison.OrdinalIgnoreCase))
                {
                    status.RestartRequired = true;
                    status.AssemblyPath = _loadedAssemblyPath;
                    status.Message = "The Tekla Structures " + _loadedTargetVersion + " connector is already loaded. Restart FemBeam before switching to Tekla Structures " + version + ".";
                    return false;
                }

                try
                {
                    // For the already loaded version the stored path is reused instead of
                    // searching again. File.Exists is still required, so a deleted file ends the
                    // call here even though the assembly stays loaded.
                    string path = _loadedAssembly != null ? _loadedAssemblyPath : FindConnectorAssembly(version);
                    status.AssemblyPath = path ?? string.Empty;
                    status.ModuleAssemblyFound = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
                    if (!status.ModuleAssemblyFound)
                    {
                        status.Message = "The optional FemBeam Tekla Structures " + version + " connector is not installed. Expected " +
                            ConnectorFilePrefix + version + ".dll under Connectors\\Tekla, or set " + ConnectorPathEnvironmentVariable + ".";
                        return false;
                    }

                    if (_loadedAssembly == null)
                    {
                        // The fields are set only after LoadFrom returns, so a failed load records
                        // nothing and the next call searches again.
                        _loadedAssembly = Assembly.LoadFrom(path);
                        _loadedAssemblyPath = path;
                        _loadedTargetVersion = version;
                    }

                    status.ModuleLoaded = true;

                    // GetTypes throws ReflectionTypeLoadException when some types cannot load;
                    // that case is caught below. Sorting by full name, ignoring case, makes the
                    // choice repeatable when several types qualify.
                    Type moduleType = _loadedAssembly.GetTypes()
                        .Where(type => type != null
                                       && !type.IsAbstract
                                       && !type.IsInterface
                                       && typeof(ITeklaConnectorModule).IsAssignableFrom(type)
                                       && type.GetConstructor(Type.EmptyTypes) != null)
                        .OrderBy(type => type.FullName, StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault();

                    if (moduleType == null)
                    {
                        status.Message = "The Tekla connector assembly contains no public parameterless ITeklaConnectorModule implementation.";
                        return false;
                    }

                    // A new instance is created on each successful call, all from the same loaded
                    // assembly.
                    ITeklaConnectorModule candidate = Activator.CreateInstance(moduleType) as ITeklaConnectorModule;
                    if (candidate == null)
                    {
                        status.Message = "The Tekla connector module could not be instantiated.";
                        return false;
                    }

                    // Identity fields are filled before the checks, so a rejected module still
                    // reports what it is.
                    status.ConnectorId = candidate.ConnectorId ?? string.Empty;
                    status.DisplayName = candidate.DisplayName ?? string.Empty;
                    status.ConnectorVersion = candidate.ConnectorVersion ?? string.Empty;
                    status.TargetTeklaMajorVersion = candidate.TargetTeklaMajorVersion ?? string.Empty;
                    status.ImplementationKind = candidate.ImplementationKind ?? string.Empty;

                    if (candidate.ContractVersion != SupportedContractVersion)
                    {
                        status.Message = "Tekla connector contract version " + candidate.ContractVersion.ToString(CultureInfo.InvariantCulture) +
                            " is not supported by this FemBeam build. Expected " + SupportedContractVersion.ToString(CultureInfo.InvariantCulture) + ".";
                        return false;
                    }

                    // A file given directly by path need not carry the version in its name. This
                    // comparison is what ties the module to the requested version.
                    if (!string.Equals(candidate.TargetTeklaMajorVersion, version, StringComparison.OrdinalIgnoreCase))
                    {
                        status.Message = "The loaded connector targets Tekla Structures " + candidate.TargetTeklaMajorVersion +
                            ", but Tekla Structures " + version + " was selected.";
                        return false;
                    }

                    module = candidate;
                    status.Message = "Loaded optional Tekla Structures " + version + " connector from: " + path + ".";
                    return true;
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // Entries that are null are skipped, and each remaining loader exception is
                    // reduced to its innermost message. The messages are joined with "; ".
                    string details = ex.LoaderExceptions == null
                        ? RootMessage(ex)
                        : string.Join("; ", ex.LoaderExceptions.Where(x => x != null).Select(RootMessage).ToArray());
                    status.Message = "The Tekla connector could not load its types. " + details;
                    return false;
                }
                catch (Exception ex)
                {
                    status.Message = "The optional Tekla connector could not be loaded. " + RootMessage(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Sources are tried in this order: the configured target's version, the version variable
        /// unless it is empty or Auto, the already loaded version, a version parsed from the
        /// connector path's file name, and the preferred installed version. Because the loaded
        /// version comes before the file name and installs, later calls without a target keep
        /// asking for the loaded version.
        /// </summary>
        private static string ResolveTargetVersion()
        {
            if (_target != null && _target.HasVersion)
                return _target.MajorVersion.Trim();

            string configured = (Environment.GetEnvironmentVariable(TargetVersionEnvironmentVariable) ?? string.Empty).Trim();
            if (configured.Length > 0 && !string.Equals(configured, "Auto", StringComparison.OrdinalIgnoreCase))
                return configured;

            if (!string.IsNullOrWhiteSpace(_loadedTargetVersion))
                return _loadedTargetVersion;

            // An unset path gives an empty file name, and the prefix test fails. A name such as
            // FemBeam.Connectors.Tekla.V.dll yields V, while a bare prefix yields nothing because
            // of the length check.
            string configuredFile = Path.GetFileNameWithoutExtension(ReadConnectorPathSetting());
            if (configuredFile.StartsWith(ConnectorFilePrefix, StringComparison.OrdinalIgnoreCase) &&
                configuredFile.Length > ConnectorFilePrefix.Length)
                return configuredFile.Substring(ConnectorFilePrefix.Length);

            return TeklaSessionDiscovery.GetPreferredInstalledTargetVersion();
        }

        /// <summary>
        /// The search order is: the configured path as a file (any name), the configured path as a
        /// folder holding the versioned name, Connectors\Tekla\&lt;version&gt;, Connectors\Tekla,
        /// then the base directory. The first existing file wins and is returned as a full path;
        /// null is returned if none exists.
        /// </summary>
        private static string FindConnectorAssembly(string version)
        {
            string fileName = ConnectorFilePrefix + version + ".dll";
            string configured = ReadConnectorPathSetting();
            if (configured.Length > 0)
            {
                if (File.Exists(configured))
                    return Path.GetFullPath(configured);

                string inConfiguredDirectory = Path.Combine(configured, fileName);
                if (File.Exists(inConfiguredDirectory))
                    return Path.GetFullPath(inConfiguredDirectory);
            }

            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string[] directories =
            {
                Path.Combine(baseDirectory, "Connectors", "Tekla", version),
                Path.Combine(baseDirectory, "Connectors", "Tekla"),
                baseDirectory
            };

            for (int i = 0; i < directories.Length; i++)
            {
                string candidate = Path.Combine(directories[i], fileName);
                if (File.Exists(candidate))
                    return Path.GetFullPath(candidate);
            }

            return null;
        }

        /// <summary>
        /// The value is trimmed, and %NAME% references inside it are expanded. The result is empty
        /// when the variable is unset or blank.
        /// </summary>
        private static string ReadConnectorPathSetting()
        {
            string value = (Environment.GetEnvironmentVariable(ConnectorPathEnvironmentVariable) ?? string.Empty).Trim();
            return value.Length == 0 ? string.Empty : Environment.ExpandEnvironmentVariables(value);
        }

        /// <summary>
        /// Activator.CreateInstance wraps a constructor's exception in TargetInvocationException,
        /// so the innermost message is the one reported. A blank or missing message becomes
        /// "Unknown error."
        /// </summary>
        private static string RootMessage(Exception exception)
        {
            Exception current = exception;
            while (current != null && current.InnerException != null)
                current = current.InnerException;

            return current == null || string.IsNullOrWhiteSpace(current.Message) ? "Unknown error." : current.Message;
        }
    }
}
