/*
 * Assembles a plain-text diagnostics report from the running process, the licence status, the
 * connector catalogue, connector environment variables, loaded assembly versions and the tails of
 * local log files. BuildText is the single entry point and writes the sections in a fixed order
 * into one StringBuilder. Each section uses the Safe* helpers to turn null, blank or unset values
 * into "-" or "Unknown", so a missing value prints a placeholder instead of failing. The log path
 * properties all share one folder under local application data, and AppendLogTail reads those same
 * paths back when the report is built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace FemBeam.Diagnostics
{
    public static class FemBeamDiagnosticsBuilder
    {
        /// <summary>
        /// Folder under the per-user local application data directory that every log path below is
        /// combined from. The Tekla connector composition root appends to tekla-connector.log in
        /// this same folder.
        /// </summary>
        public static string LogDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FemBeam");
            }
        }

        public static string TeklaConnectorLogPath
        {
            get { return Path.Combine(LogDirectory, "tekla-connector.log"); }
        }

        public static string EtabsConnectorLogPath
        {
            get { return Path.Combine(LogDirectory, "etabs-connector.log"); }
        }

        public static string FemDesignConnectorLogPath
        {
            get { return Path.Combine(LogDirectory, "femdesign-connector.log"); }
        }

        /// <summary>
        /// Resolves to the Tekla connector log, so callers using it read the same file as
        /// TeklaConnectorLogPath.
        /// </summary>
        public static string ConnectorLogPath
        {
            get { return TeklaConnectorLogPath; }
        }

        public static string StartupLogPath
        {
            get { return Path.Combine(LogDirectory, "startup.log"); }
        }

        /// <summary>
        /// Writes the sections in this order: application, licence, connectors, connector
        /// environment, loaded assemblies, then four log tails of at most 25 lines each. Only the
        /// assembly enumeration and the log reads are wrapped in try/catch here, so an exception
        /// from the licence or catalogue calls reaches the caller.
        /// </summary>
        public static string BuildText()
        {
            var sb = new StringBuilder();

            // GetEntryAssembly can return null when the process was not started from a managed
            // executable, so the executing assembly is the fallback. The public GetDisplayVersion
            // overload resolves the same pair.
            Assembly executingAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

            // The status is read once and reused for the licence section and for the connector
            // catalogue query, so both sections describe the same snapshot.
            Licensing.LicenseStatus license = Licensing.SignedLicenseManager.GetStatus();

            sb.AppendLine("FemBeam diagnostics");
            sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();

            sb.AppendLine("=== Application ===");
            sb.AppendLine("Product: FemBeam");
            sb.AppendLine("Version: " + GetDisplayVersion(executingAssembly));
            sb.AppendLine("Assembly version: " + SafeVersion(executingAssembly.GetName().Version));
            sb.AppendLine("Executable: " + SafeAssemblyLocation(executingAssembly));
            sb.AppendLine("Base directory: " + AppDomain.CurrentDomain.BaseDirectory);
            sb.AppendLine("64-bit process: " + Environment.Is64BitProcess);
            sb.AppendLine("64-bit operating system: " + Environment.Is64BitOperatingSystem);
            sb.AppendLine("OS: " + Environment.OSVersion?.ToString());
            sb.AppendLine("Machine: " + Environment.MachineName);
            sb.AppendLine("Windows user: " + Licensing.SignedLicenseManager.CurrentWindowsUser);
            sb.AppendLine();

            sb.AppendLine("=== Licence ===");
            // A null status prints a single "unavailable" line instead of the field list.
            if (license == null)
            {
                sb.AppendLine("Status: unavailable");
            }
            else
            {
                sb.AppendLine("Licensed: " + license.IsLicensed);
                sb.AppendLine("Mode: " + (license.IsTrial ? "Trial" : "Paid"));
                sb.AppendLine("Message: " + SafeText(license.Message));
                sb.AppendLine("Customer: " + SafeText(license.Customer));
                sb.AppendLine("Edition: " + SafeText(license.Edition));
                sb.AppendLine("Licensed user: " + SafeText(license.LicensedUser));
                sb.AppendLine("Device ID: " + MaskDeviceId(license.DeviceId));
                // Trial licences print "Trial". Otherwise a positive format version gets the
                // prefix, so version 2 prints "FBL2", and zero or a negative value prints
                // "Unknown".
                sb.AppendLine("Format: " + (license.IsTrial
                    ? "Trial"
                    : (license.LicenseFormatVersion > 0
                        ? "FBL" + license.LicenseFormatVersion
                        : "Unknown")));
                sb.AppendLine("Explicit feature claims: " + license.HasExplicitFeatureClaims);
                sb.AppendLine("Features: " + Licensing.LicenseFeaturePolicy.GetDiagnosticSummary(license));
                sb.AppendLine("Requires cloud session: " + license.RequiresCloudSession);
                sb.AppendLine("Needs cloud refresh: " + license.NeedsCloudRefresh);
                sb.AppendLine("Commercial expiry: " + SafeLocalDateTime(license.LicenseExpiryUtc));
                sb.AppendLine("Offline valid until: " + SafeLocalDateTime(license.OfflineValidUntilUtc));
            }
            sb.AppendLine();

            sb.AppendLine("=== Connectors ===");

            System.Collections.Generic.IReadOnlyList<Connectors.Catalog.ConnectorStatusSnapshot> connectors =
                Connectors.Catalog.ConnectorCatalogService.GetConnectorStatuses(license);

            // A null or empty list prints one placeholder line. Otherwise entries are numbered
            // from 1 in list order.
            if (connectors == null || connectors.Count == 0)
            {
                sb.AppendLine("No connector status entries.");
            }
            else
            {
                for (int i = 0; i < connectors.Count; i++)
                {
                    Connectors.Catalog.ConnectorStatusSnapshot connector = connectors[i];

                    sb.AppendLine("Connector " + (i + 1) + ": " + connector.DisplayName);
                    sb.AppendLine("  ID: " + connector.ConnectorId);
                    sb.AppendLine("  Availability: " + connector.AvailabilityText);
                    sb.AppendLine("  Ready: " + connector.CanUse);
                    sb.AppendLine("  Target: " + connector.TargetText);
                    sb.AppendLine("  Manifest version: " + connector.ManifestVersionText);
                    sb.AppendLine("  Assembly version: " + connector.AssemblyVersionText);
                    sb.AppendLine("  Licence: " + connector.LicenseText);
                    sb.AppendLine("  Manifest: " + SafeText(connector.ManifestPath));
                    sb.AppendLine("  Assembly: " + SafeText(connector.AssemblyPath));
                    sb.AppendLine("  Message: " + SafeText(connector.StatusMessage));
                }
            }
            sb.AppendLine();

            sb.AppendLine("=== Connector environment ===");
            // SafeText turns an unset (null) or blank variable into "-", so every listed variable
            // always gets a line.
            sb.AppendLine("FEMBEAM_TEKLA_TARGET_VERSION: " + SafeText(Environment.GetEnvironmentVariable("FEMBEAM_TEKLA_TARGET_VERSION")));
            sb.AppendLine("FEMBEAM_TEKLA_CONNECTOR_PATH: " + SafeText(Environment.GetEnvironmentVariable("FEMBEAM_TEKLA_CONNECTOR_PATH")));
            sb.AppendLine("FEMBEAM_TEKLA_CONNECTOR_MODE: " + SafeText(Environment.GetEnvironmentVariable("FEMBEAM_TEKLA_CONNECTOR_MODE")));
            sb.AppendLine("FEMBEAM_ETABS_TARGET_VERSION: " + SafeText(Environment.GetEnvironmentVariable("FEMBEAM_ETABS_TARGET_VERSION")));
            sb.AppendLine("FEMBEAM_ETABS_CONNECTOR_PATH: " + SafeText(Environment.GetEnvironmentVariable("FEMBEAM_ETABS_CONNECTOR_PATH")));
            sb.AppendLine("FEMBEAM_ETABS23_API_DLL: " + SafeText(Environment.GetEnvironmentVariable("FEMBEAM_ETABS23_API_DLL")));
            sb.AppendLine("FEMBEAM_ETABS22_API_DLL: " + SafeText(Environment.GetEnvironmentVariable("FEMBEAM_ETABS22_API_DLL")));
            sb.AppendLine("FEMBEAM_FEMDESIGN_CONNECTOR_PATH: " + SafeText(Environment.GetEnvironmentVariable("FEMBEAM_FEMDESIGN_CONNECTOR_PATH")));
            sb.AppendLine();

            sb.AppendLine("=== Loaded FemBeam / ZennoDor assemblies ===");
            try
            {
                // Null entries are dropped and the rest are sorted by simple name, ignoring case,
                // before the prefix filter below, so the printed list is alphabetical.
                var assemblies = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(
                        AppDomain.CurrentDomain.GetAssemblies(),
                        x => x != null),
                    x => x.GetName().Name,
                    StringComparer.OrdinalIgnoreCase));
                foreach (Assembly asm in assemblies)
                {
                    AssemblyName an = asm.GetName();
                    string name = an.Name ?? string.Empty;

                    // Only names beginning with one of the two prefixes, in any letter case, are
                    // printed. A missing name is treated as empty and therefore skipped.
                    if (!name.StartsWith("FemBeam", StringComparison.OrdinalIgnoreCase) &&
                        !name.StartsWith("ZennoDor", StringComparison.OrdinalIgnoreCase))
                        continue;

                    sb.AppendLine(name + " " + SafeVersion(an.Version));
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("Could not enumerate loaded assemblies: " + ex.Message);
            }
            sb.AppendLine();

            // Each log gets its own section even when the file is absent, so the report always
            // shows where each log was looked for.
            AppendLogTail(sb, "Startup log", StartupLogPath, 25);
            AppendLogTail(sb, "Tekla connector log", TeklaConnectorLogPath, 25);
            AppendLogTail(sb, "ETABS connector log", EtabsConnectorLogPath, 25);
            AppendLogTail(sb, "FEM-Design connector log", FemDesignConnectorLogPath, 25);

            sb.AppendLine();
            sb.AppendLine("Note: this report does not contain the activation key, signed licence text, or private keys.");

            return sb.ToString();
        }

        public static string GetDisplayVersion()
        {
            return GetDisplayVersion(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Tries three sources in turn and returns the first non-blank one, trimmed: the
        /// informational version attribute, then the file's product version, then its file version.
        /// An exception in either try block is swallowed so that the next source is tried. The
        /// assembly's own version, or "Unknown", is the last resort, and a null assembly returns
        /// "Unknown" at once.
        /// </summary>
        private static string GetDisplayVersion(Assembly assembly)
        {
            if (assembly == null)
                return "Unknown";

            try
            {
                var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();

                if (informational != null && !string.IsNullOrWhiteSpace(informational.InformationalVersion))
                    return informational.InformationalVersion.Trim();
            }
            catch
            {
            }

            try
            {
                // Location is empty for assemblies loaded from memory; in that case the file
                // version lookup is skipped.
                string location = assembly.Location;

                if (!string.IsNullOrWhiteSpace(location))
                {
                    FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(location);

                    if (!string.IsNullOrWhiteSpace(fileInfo.ProductVersion))
                        return fileInfo.ProductVersion.Trim();

                    if (!string.IsNullOrWhiteSpace(fileInfo.FileVersion))
                        return fileInfo.FileVersion.Trim();
                }
            }
            catch
            {
            }

            return SafeVersion(assembly.GetName().Version);
        }

        /// <summary>
        /// Writes a titled section with the path and the last maxLines lines of the file. A missing
        /// file prints "(not found)". A read failure, such as a locked file, prints the exception
        /// message instead of the lines. Either way the section ends with a blank line.
        /// </summary>
        private static void AppendLogTail(StringBuilder sb, string title, string path, int maxLines)
        {
            sb.AppendLine("=== " + title + " ===");
            sb.AppendLine("Path: " + path);

            if (!File.Exists(path))
            {
                sb.AppendLine("(not found)");
                sb.AppendLine();
                return;
            }

            try
            {
                System.Collections.Generic.Queue<string> lines = new System.Collections.Generic.Queue<string>();

                foreach (string line in File.ReadLines(path))
                {
                    lines.Enqueue(line);
                    while (lines.Count > maxLines)
                        lines.Dequeue();
                }

                foreach (string line in lines)
                    sb.AppendLine(line);
            }
            catch (Exception ex)
            {
                sb.AppendLine("Could not read log: " + ex.Message);
            }

            sb.AppendLine();
        }

        /// <summary>
        /// An empty Location gives "-", and any exception from reading it also yields "-".
        /// </summary>
        private static string SafeAssemblyLocation(Assembly assembly)
        {
            try
            {
                return string.IsNullOrWhiteSpace(assembly.Location)
                    ? "-"
                    : assembly.Location;
            }
            catch
            {
                return "-";
            }
        }

        private static string SafeVersion(Version version)
        {
            return version == null ? "Unknown" : version.ToString();
        }

        private static string SafeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        /// <summary>
        /// An unset value (DateTime.MinValue) prints "-". Otherwise the value is converted to local
        /// time and formatted to the minute, with "-" if the conversion throws.
        /// </summary>
        private static string SafeLocalDateTime(DateTime utc)
        {
            if (utc == DateTime.MinValue || utc == default(DateTime))
                return "-";

            try
            {
                return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            catch
            {
                return "-";
            }
        }

        /// <summary>
        /// Blank input gives "-". After trimming, values of up to 12 characters are shown whole.
        /// Longer ones keep the first 4 and last 8 characters, so "ABCD1234EFGH5678IJKL" prints as
        /// "ABCD...5678IJKL".
        /// </summary>
        private static string MaskDeviceId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "-";

            value = value.Trim();

            if (value.Length <= 12)
                return value;

            return value.Substring(0, 4) + "..." + value.Substring(value.Length - 8, 8);
        }
    }
}
