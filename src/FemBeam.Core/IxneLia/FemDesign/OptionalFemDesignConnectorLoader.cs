/*
 * Finds, checks and activates an optional FEM-Design 25 connector assembly at run time, returning
 * its IFemDesignExportAdapter together with a status record of how far the attempt got. TryCreate
 * first locates the connector file, trying an environment override and then fixed folders under
 * the application base directory. It then checks that the dependency folder holds every required
 * DLL, registers an AssemblyResolve handler pointing at that folder, loads the assembly,
 * instantiates the first suitable adapter type, and checks the adapter's contract and target
 * version. Every return path of TryCreate appends one line to a local log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IxneLia.FemDesign
{
    internal static class OptionalFemDesignConnectorLoader
    {
        /// <summary>
        /// A connector adapter must report exactly this value in ContractVersion, or it is
        /// rejected.
        /// </summary>
        private const int SupportedContractVersion = 1;
        private const string PreferredConnectorFileName = "FemBeam.Connectors.FemDesign.25.dll";
        /// <summary>
        /// Fallback file mask, used when the preferred file name is absent from a folder.
        /// </summary>
        private const string ConnectorFilePattern = "FemBeam.Connectors.FemDesign*.dll";
        private const string ConnectorPathEnvironmentVariable = "FEMBEAM_FEMDESIGN_CONNECTOR_PATH";
        private const string DependencyDirectoryEnvironmentVariable = "FEMBEAM_FEMDESIGN_DEPENDENCY_DIR";
        /// <summary>
        /// Simple assembly names that must exist as .dll files in the dependency folder and that
        /// the resolver will serve. Requests for any other assembly are left to normal resolution.
        /// </summary>
        private static readonly string[] ConnectorDependencyNames = new[]
        {
            "FemDesign.Core",
            "FuzzySharp",
            "Newtonsoft.Json",
        };
        /// <summary>
        /// Guards the registration flag and the shared directory that the resolver reads.
        /// </summary>
        private static readonly object ResolverLock = new object();
        private static string _dependencyDirectory;
        private static bool _resolverRegistered;

        /// <summary>
        /// Returns true only when a connector was loaded, passed both version checks and was
        /// assigned to adapter. On every false return, adapter stays null and status.Message says
        /// why.
        /// </summary>
        public static bool TryCreate(out IFemDesignExportAdapter adapter, out FemDesignConnectorLoadStatus status)
        {
            adapter = null;
            status = new FemDesignConnectorLoadStatus
            {
                SearchAttempted = true,
                TargetFemDesignVersion = "25",
            };

            // This check runs before any connector search, so a 32-bit process fails without
            // looking for files.
            if (!Environment.Is64BitProcess)
            {
                status.Message = "FemBeam is running as a 32-bit process. FEM-Design integration requires the x64 FemBeam build.";
                WriteLog(status);
                return false;
            }

            try
            {
                var connectorPath = FindConnectorAssembly();
                status.ConnectorAssemblyPath = connectorPath;
                // A path counts as found only if it is non-blank and the file exists;
                // FindConnectorAssembly returns null when nothing matches.
                status.ConnectorAssemblyFound = !string.IsNullOrWhiteSpace(connectorPath)
                    && File.Exists(connectorPath);

                if (!status.ConnectorAssemblyFound)
                {
                    status.Message = "The optional FemBeam FEM-Design 25 connector is not installed. Expected " + PreferredConnectorFileName + " under Connectors\\FemDesign\\25.";
                    WriteLog(status);
                    return false;
                }

                // This is the connector's own folder unless the dependency directory environment
                // variable names an existing folder.
                var dependencyDirectory = FindDependencyDirectory(connectorPath);
                status.DependencyDirectory = dependencyDirectory;
                var femDesignCorePath = string.IsNullOrWhiteSpace(dependencyDirectory)
                    ? null
                    : Path.Combine(dependencyDirectory, "FemDesign.Core.dll");
                status.FemDesignCoreAssemblyPath = femDesignCorePath;
                status.FemDesignCoreFound = !string.IsNullOrWhiteSpace(femDesignCorePath)
                    && File.Exists(femDesignCorePath);

                var missingDependencies = FindMissingDependencies(dependencyDirectory);
                status.DependencySetComplete = missingDependencies.Count == 0;

                // FemDesign.Core.dll is also in the dependency list, so its name appears in the
                // message when it is missing. When the folder itself is missing, the message lists
                // only the connector dependency directory.
                if (!status.FemDesignCoreFound || !status.DependencySetComplete)
                {
                    status.Message = "The FEM-Design connector installation is incomplete. Missing: " + string.Join(", ", missingDependencies.ToArray()) + ".";
                    WriteLog(status);
                    return false;
                }

                // Registration must come before LoadFrom, because loading the connector and
                // enumerating its types can request dependency assemblies that only this resolver
                // knows where to find.
                RegisterDependencyResolver(dependencyDirectory);
                var connectorAssembly = Assembly.LoadFrom(connectorPath);
                status.AssemblyLoaded = true;

                // GetTypes can throw ReflectionTypeLoadException when a dependency fails to load,
                // and the first catch handles that case. A candidate type must be concrete,
                // implement the interface and have a public parameterless constructor. Sorting by
                // full name, ignoring case, keeps the choice stable when several types qualify.
                var adapterType = connectorAssembly.GetTypes()
                    .Where(type => type != null
                                   && !type.IsAbstract
                                   && !type.IsInterface
                                   && typeof(IFemDesignExportAdapter).IsAssignableFrom(type)
                                   && type.GetConstructor(Type.EmptyTypes) != null)
                    .OrderBy(type => type.FullName, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();

                if (adapterType == null)
                {
                    status.Message = "The FEM-Design connector assembly contains no public parameterless IFemDesignExportAdapter implementation.";
                    WriteLog(status);
                    return false;
                }

                var instance = Activator.CreateInstance(adapterType) as IFemDesignExportAdapter;
                if (instance == null)
                {
                    status.Message = "The FEM-Design connector adapter could not be instantiated.";
                    WriteLog(status);
                    return false;
                }

                // This check runs before any other member is read, so a connector built against a
                // different contract is rejected first.
                if (instance.ContractVersion != SupportedContractVersion)
                {
                    status.Message = "FEM-Design connector contract version " + instance.ContractVersion + " is not supported by this FemBeam build. Expected " + SupportedContractVersion + ".";
                    WriteLog(status);
                    return false;
                }

                // Only "25" and "25.1" are accepted, compared ignoring case. A connector reporting
                // "24", for example, is rejected even though its file name matched the search
                // mask.
                if (!string.Equals(instance.TargetFemDesignVersion, "25", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(instance.TargetFemDesignVersion, "25.1", StringComparison.OrdinalIgnoreCase))
                {
                    status.Message = "The loaded connector targets FEM-Design " + instance.TargetFemDesignVersion + ", but this adapter slot targets FEM-Design 25.";
                    WriteLog(status);
                    return false;
                }

                // Status fields are copied from the instance only after every check passes, so a
                // failed attempt keeps TargetFemDesignVersion at the initial "25".
                adapter = instance;
                status.AdapterActivated = true;
                status.ConnectorId = instance.ConnectorId;
                status.DisplayName = instance.DisplayName;
                status.ConnectorVersion = instance.ConnectorVersion;
                status.TargetFemDesignVersion = instance.TargetFemDesignVersion;
                status.ImplementationKind = instance.ImplementationKind;
                status.Message = "Loaded optional FEM-Design connector from: " + connectorPath;
                WriteLog(status);
                return true;
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Joins the innermost message of each non-null loader exception into a single
                // line. When the array is null, it falls back to the outer exception's root
                // message.
                var loaderMessages = ex.LoaderExceptions == null
                    ? RootMessage(ex)
                    : string.Join("; ", ex.LoaderExceptions.Where(x => x != null).Select(RootMessage).ToArray());
                status.Message = "The FEM-Design connector could not load its types. " + loaderMessages;
                WriteLog(status);
                return false;
            }
            catch (Exception ex)
            {
                status.Message = "The optional FEM-Design connector could not be loaded. " + RootMessage(ex);
                WriteLog(status);
                return false;
            }
        }

        /// <summary>
        /// Search order is the connector path environment variable, which may name a file or a
        /// folder, then three fixed subfolders of the application base directory, then the base
        /// directory itself. The first hit wins.
        /// </summary>
        private static string FindConnectorAssembly()
        {
            var overridePath = (Environment.GetEnvironmentVariable(ConnectorPathEnvironmentVariable) ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                var expanded = Environment.ExpandEnvironmentVariables(overridePath);
                if (File.Exists(expanded))
                {
                    return Path.GetFullPath(expanded);
                }

                // A folder override with no matching file, or an override that names nothing that
                // exists, does not end the search; it continues with the default folders.
                if (Directory.Exists(expanded))
                {
                    var inDirectory = FindBestConnectorInDirectory(expanded);
                    if (!string.IsNullOrWhiteSpace(inDirectory))
                    {
                        return inDirectory;
                    }
                }
            }

            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var candidates = new[]
            {
                Path.Combine(baseDirectory, "Connectors", "FemDesign", "25"),
                Path.Combine(baseDirectory, "Connectors", "FemDesign"),
                Path.Combine(baseDirectory, "Adapters", "FemDesign", "25"),
                baseDirectory,
            };

            foreach (var candidate in candidates)
            {
                var path = FindBestConnectorInDirectory(candidate);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null for a blank or missing folder. For example, a folder holding
        /// FemBeam.Connectors.FemDesign.24.dll and FemBeam.Connectors.FemDesign.26.dll but no .25
        /// file returns the .24 file, since it comes first in name order ignoring case. TryCreate
        /// later rejects that file unless it reports version 25.
        /// </summary>
        private static string FindBestConnectorInDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return null;
            }

            var preferred = Path.Combine(directory, PreferredConnectorFileName);
            if (File.Exists(preferred))
            {
                return Path.GetFullPath(preferred);
            }

            return Directory.GetFiles(directory, ConnectorFilePattern, SearchOption.TopDirectoryOnly)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }

        /// <summary>
        /// An override that expands to an existing folder wins. Otherwise, including when the
        /// override names a missing folder, the connector's own folder is used.
        /// </summary>
        private static string FindDependencyDirectory(string connectorPath)
        {
            var overridePath = (Environment.GetEnvironmentVariable(DependencyDirectoryEnvironmentVariable) ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                var expanded = Environment.ExpandEnvironmentVariables(overridePath);
                if (Directory.Exists(expanded))
                {
                    return Path.GetFullPath(expanded);
                }
            }

            return string.IsNullOrWhiteSpace(connectorPath)
                ? null
                : Path.GetDirectoryName(connectorPath);
        }

        /// <summary>
        /// Returns an empty list when all three DLLs are present. A blank or missing folder yields
        /// a single placeholder entry instead of per-file names.
        /// </summary>
        private static List<string> FindMissingDependencies(string dependencyDirectory)
        {
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(dependencyDirectory) || !Directory.Exists(dependencyDirectory))
            {
                missing.Add("connector dependency directory");
                return missing;
            }

            for (var index = 0; index < ConnectorDependencyNames.Length; index++)
            {
                var fileName = ConnectorDependencyNames[index] + ".dll";
                if (!File.Exists(Path.Combine(dependencyDirectory, fileName)))
                {
                    missing.Add(fileName);
                }
            }

            return missing;
        }

        /// <summary>
        /// The directory is updated on every call, even when the handler is already attached, so
        /// the most recent load decides where dependencies are resolved from. The flag keeps the
        /// handler from being attached twice.
        /// </summary>
        private static void RegisterDependencyResolver(string dependencyDirectory)
        {
            lock (ResolverLock)
            {
                _dependencyDirectory = dependencyDirectory;
                if (_resolverRegistered)
                {
                    return;
                }

                AppDomain.CurrentDomain.AssemblyResolve += ResolveConnectorDependency;
                _resolverRegistered = true;
            }
        }

        /// <summary>
        /// Returns null, letting normal resolution continue, for names outside the dependency list,
        /// when no folder has been set, or when the file is absent. Any exception is turned into
        /// null, so a failure here never escapes into the assembly load that raised the event.
        /// </summary>
        private static Assembly ResolveConnectorDependency(object sender, ResolveEventArgs args)
        {
            try
            {
                var name = new AssemblyName(args.Name).Name;
                if (!ConnectorDependencyNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    return null;
                }

                // The shared field is copied to a local once, so the blank check and the combined
                // path use the same value.
                var directory = _dependencyDirectory;
                if (string.IsNullOrWhiteSpace(directory))
                {
                    return null;
                }

                var candidate = Path.Combine(directory, name + ".dll");
                if (!File.Exists(candidate))
                {
                    return null;
                }

                return Assembly.LoadFrom(candidate);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Follows InnerException links to the deepest exception, so a wrapped failure reports its
        /// underlying message. A null argument yields "Unknown error."
        /// </summary>
        private static string RootMessage(Exception ex)
        {
            var current = ex;
            while (current != null && current.InnerException != null)
            {
                current = current.InnerException;
            }

            return current == null ? "Unknown error." : current.Message;
        }

        /// <summary>
        /// Appends one line per call, with fields separated by semicolons, to
        /// femdesign-connector.log in a FemBeam folder under local application data, creating the
        /// folder if needed. Null text fields are written as empty strings. Any failure to write is
        /// ignored, so logging never changes the load result.
        /// </summary>
        private static void WriteLog(FemDesignConnectorLoadStatus status)
        {
            try
            {
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FemBeam");
                Directory.CreateDirectory(root);
                var path = Path.Combine(root, "femdesign-connector.log");
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                    + " | SearchAttempted=" + status.SearchAttempted
                    + "; ConnectorAssemblyFound=" + status.ConnectorAssemblyFound
                    + "; FemDesignCoreFound=" + status.FemDesignCoreFound
                    + "; DependencySetComplete=" + status.DependencySetComplete
                    + "; AssemblyLoaded=" + status.AssemblyLoaded
                    + "; AdapterActivated=" + status.AdapterActivated
                    + "; Connector=" + (status.DisplayName ?? string.Empty)
                    + "; Version=" + (status.ConnectorVersion ?? string.Empty)
                    + "; TargetFemDesign=" + (status.TargetFemDesignVersion ?? string.Empty)
                    + "; Kind=" + (status.ImplementationKind ?? string.Empty)
                    + "; ConnectorPath=" + (status.ConnectorAssemblyPath ?? string.Empty)
                    + "; DependencyDirectory=" + (status.DependencyDirectory ?? string.Empty)
                    + "; FemDesignCorePath=" + (status.FemDesignCoreAssemblyPath ?? string.Empty)
                    + "; Message=" + (status.Message ?? string.Empty)
                    + Environment.NewLine;
                File.AppendAllText(path, line);
            }
            catch
            {
            }
        }
    }
}
