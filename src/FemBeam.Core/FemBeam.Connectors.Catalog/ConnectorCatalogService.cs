/*
 * Builds a catalogue of connector installations by searching known folders for JSON manifests.
 * Each manifest is checked against a fixed per-family policy table and compared with the assembly
 * file it names. Manifest entries come first, then assemblies that no manifest claims, then a
 * not-installed placeholder for each family still absent, and the combined list is sorted. The
 * GetPreferred methods filter that list to one family and pick either an exact target version or
 * the newest usable entry. Every lookup rescans the file system, and overloads without a licence
 * argument re-read the licence status; nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using FemBeam.Connectors.Contracts;
using FemBeam.Licensing;

namespace FemBeam.Connectors.Catalog
{
    public static class ConnectorCatalogService
    {
        public const string Tekla2025ConnectorId = "zennodor.fembeam.tekla.2025";
        public const string Tekla2026ConnectorId = "zennodor.fembeam.tekla.2026";
        /// <summary>
        /// The value a manifest's Product field must equal, ignoring case, and the first word of
        /// every generated display name.
        /// </summary>
        private const string ProductName = "FemBeam";

        /// <summary>
        /// Evaluates against the licence status that SignedLicenseManager currently reports.
        /// </summary>
        public static IReadOnlyList<ConnectorStatusSnapshot> GetConnectorStatuses()
        {
            return GetConnectorStatuses(SignedLicenseManager.GetStatus());
        }

        /// <summary>
        /// Each call rescans all search roots, so the result reflects files added or removed since
        /// the previous call.
        /// </summary>
        public static IReadOnlyList<ConnectorStatusSnapshot> GetConnectorStatuses(LicenseStatus licenseStatus)
        {
            var statuses = new List<ConnectorStatusSnapshot>();
            var manifestFiles = FindManifestFiles();
            for (int i = 0; i < manifestFiles.Count; i++)
            {
                statuses.Add(ReadStatus(manifestFiles[i], licenseStatus));
            }

            // Must run after the manifest pass, because an assembly counts as an orphan only when
            // no manifest status already points at its full path.
            AddOrphanAssemblies(statuses, licenseStatus);
            // Must run last so that a family represented only by orphan assemblies does not also
            // get a placeholder.
            AddMissingFamilyStatuses(statuses, licenseStatus);

            // Known families follow their policy SortOrder and unknown ones go last via
            // int.MaxValue. Within a family, usable entries come before unusable ones, then higher
            // numeric target versions, then display name ignoring case.
            return statuses
                .OrderBy(x => GetFamilySortOrder(x.ConnectorFamily))
                .ThenByDescending(x => x.CanUse)
                .ThenByDescending(x => ParseTargetVersion(x.Manifest == null ? null : x.Manifest.TargetVersion))
                .ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static ConnectorStatusSnapshot GetPreferredTeklaConnector()
        {
            return GetPreferredTeklaConnector(SignedLicenseManager.GetStatus());
        }

        public static ConnectorStatusSnapshot GetPreferredTeklaConnector(LicenseStatus licenseStatus)
        {
            // An unset or blank variable gives an empty target, which GetPreferredConnector treats
            // as automatic selection.
            var requestedTarget = (Environment.GetEnvironmentVariable("FEMBEAM_TEKLA_TARGET_VERSION") ?? string.Empty).Trim();
            return GetPreferredConnector("tekla", requestedTarget, licenseStatus);
        }

        /// <summary>
        /// A null, blank or "Auto" target selects automatically; any other value asks for that
        /// exact version.
        /// </summary>
        public static ConnectorStatusSnapshot GetPreferredEtabsConnector(string targetVersion)
        {
            return GetPreferredConnector("etabs", targetVersion, SignedLicenseManager.GetStatus());
        }

        /// <summary>
        /// Pins the target to "25", so only an exact match is returned; otherwise the result is a
        /// not-installed placeholder for that version.
        /// </summary>
        public static ConnectorStatusSnapshot GetPreferredFemDesignConnector()
        {
            return GetPreferredConnector("femdesign", "25", SignedLicenseManager.GetStatus());
        }

        /// <summary>
        /// Never returns null. An explicit target yields the matching entry or a placeholder, while
        /// a blank or "Auto" target picks the best available entry.
        /// </summary>
        public static ConnectorStatusSnapshot GetPreferredConnector(string connectorFamily, string targetVersion, LicenseStatus licenseStatus)
        {
            var family = NormalizeFamily(connectorFamily);
            var policy = FindPolicy(family);
            var statuses = GetConnectorStatuses(licenseStatus)
                .Where(x => string.Equals(x.ConnectorFamily, family, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Blank targets and "Auto" in any case skip this block and fall through to automatic
            // selection.
            if (!string.IsNullOrWhiteSpace(targetVersion) && !string.Equals(targetVersion, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                var requestedTarget = targetVersion.Trim();
                // An exact match is returned even when it cannot be used, so the caller sees why
                // that version is unavailable instead of being switched to another version.
                var exact = statuses.FirstOrDefault(x => x.Manifest != null && string.Equals(x.Manifest.TargetVersion, requestedTarget, StringComparison.OrdinalIgnoreCase));
                if (exact != null)
                {
                    return exact;
                }

                // The placeholder carries the requested version: target "24" yields a connector ID
                // and an assembly file name ending in "24".
                return CreateNotInstalledStatus(policy, licenseStatus, requestedTarget);
            }

            // Automatic choice takes the highest numeric target among usable entries.
            // OrderByDescending is stable, so ties keep the catalogue order from
            // GetConnectorStatuses.
            var usable = statuses
                .Where(x => x.CanUse)
                .OrderByDescending(x => ParseTargetVersion(x.Manifest == null ? null : x.Manifest.TargetVersion))
                .FirstOrDefault();
            if (usable != null)
            {
                return usable;
            }

            // When nothing is usable, falls back to the newest entry whose manifest passed
            // validation and whose assembly is present. Such an entry may be blocked only by
            // licence or by a version mismatch.
            var fallback = statuses
                .Where(x => x.ManifestValid && x.AssemblyExists)
                .OrderByDescending(x => ParseTargetVersion(x.Manifest == null ? null : x.Manifest.TargetVersion))
                .FirstOrDefault();
            // After AddMissingFamilyStatuses a known family always has at least one entry, so the
            // final placeholder is reached only for a family with no policy.
            return fallback ?? statuses.FirstOrDefault() ?? CreateNotInstalledStatus(policy, licenseStatus, null);
        }

        /// <summary>
        /// Maps a manifest to a family key. A declared family that has a policy wins. Otherwise the
        /// first policy whose ID prefix starts the connector ID, or whose token appears in the
        /// target application text, is used. Failing both, the normalized declared value is
        /// returned, which may be unknown or empty.
        /// </summary>
        internal static string ResolveConnectorFamily(ConnectorManifest manifest)
        {
            if (manifest == null)
            {
                return string.Empty;
            }

            var declaredFamily = NormalizeFamily(manifest.ConnectorFamily);
            if (FindPolicy(declaredFamily) != null)
            {
                return declaredFamily;
            }

            var connectorId = (manifest.ConnectorId ?? string.Empty).Trim();
            var targetApplication = (manifest.TargetApplication ?? string.Empty).Trim();
            // Policies are tried in array order, so when a manifest would match several, the
            // earlier entry wins.
            for (int i = 0; i < Policies.Length; i++)
            {
                var policy = Policies[i];
                if (connectorId.StartsWith(policy.ConnectorIdPrefix, StringComparison.OrdinalIgnoreCase)
                    || targetApplication.IndexOf(policy.TargetApplicationToken, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return policy.Family;
                }
            }

            return declaredFamily;
        }

        /// <summary>
        /// These helpers supply per-family display defaults and fall back to generic text when the
        /// family has no policy.
        /// </summary>
        internal static string GetDefaultDisplayName(string family)
        {
            var policy = FindPolicy(family);
            return policy == null ? ProductName + " Connector" : ProductName + " " + policy.ProductDisplayName + " Connector";
        }

        /// <summary>
        /// A policy with prefix "p." and default target "25" gives "p.25"; an unknown family gives
        /// an empty string.
        /// </summary>
        internal static string GetDefaultConnectorId(string family)
        {
            var policy = FindPolicy(family);
            return policy == null ? string.Empty : policy.ConnectorIdPrefix + policy.DefaultTargetVersion;
        }

        internal static string GetDefaultTargetText(string family)
        {
            var policy = FindPolicy(family);
            return policy == null ? "External application" : policy.TargetApplicationDisplayName + " " + policy.DefaultTargetVersion;
        }

        internal static string GetFamilyProductName(string family)
        {
            var policy = FindPolicy(family);
            return policy == null ? "external" : policy.ProductDisplayName;
        }

        /// <summary>
        /// Gives an empty string for an unknown family, and that string is then passed to
        /// LicenseFeaturePolicy.Evaluate as the feature.
        /// </summary>
        internal static string GetRequiredFeature(string family)
        {
            var policy = FindPolicy(family);
            return policy == null ? string.Empty : policy.RequiredFeature;
        }

        /// <summary>
        /// Builds a snapshot for one manifest file and returns early at the first failed stage:
        /// manifest validation, assembly presence, then assembly identity and version. CanUse
        /// becomes true only when every stage passes and the licence decision allows it. The
        /// licence decision is filled in on every path, so callers can report licence state even
        /// for broken installs.
        /// </summary>
        private static ConnectorStatusSnapshot ReadStatus(string manifestPath, LicenseStatus licenseStatus)
        {
            // VersionMatches starts true so that entries stopping before the assembly comparison
            // are not reported as mismatched.
            var snapshot = new ConnectorStatusSnapshot
            {
                ManifestFound = true,
                ManifestPath = manifestPath,
                VersionMatches = true
            };

            try
            {
                var manifest = ReadManifest(manifestPath);
                snapshot.Manifest = manifest;
                // The family is resolved before validation so that even an invalid manifest is
                // grouped and sorted under its family.
                snapshot.ResolvedConnectorFamily = ResolveConnectorFamily(manifest);
                var policy = FindPolicy(snapshot.ResolvedConnectorFamily);
                var validationMessage = ValidateManifest(manifest, policy);
                if (!string.IsNullOrWhiteSpace(validationMessage))
                {
                    snapshot.ManifestValid = false;
                    snapshot.StatusMessage = validationMessage;
                    snapshot.LicenseDecision = LicenseFeaturePolicy.Evaluate(licenseStatus, ResolveRequiredFeature(manifest, policy));
                    return snapshot;
                }
                snapshot.ManifestValid = true;

                // GetDirectoryName returns null for a root path, in which case the application
                // base directory is used.
                var manifestDirectory = Path.GetDirectoryName(manifestPath) ?? AppDomain.CurrentDomain.BaseDirectory;
                var assemblyPath = ResolveAssemblyPath(manifestDirectory, manifest.AssemblyFile);
                snapshot.AssemblyPath = assemblyPath;
                snapshot.AssemblyExists = File.Exists(assemblyPath);
                snapshot.LicenseDecision = LicenseFeaturePolicy.Evaluate(licenseStatus, ResolveRequiredFeature(manifest, policy));
                if (!snapshot.AssemblyExists)
                {
                    snapshot.StatusMessage = "Connector assembly not found: " + assemblyPath;
                    return snapshot;
                }

                // GetAssemblyName reads identity metadata without loading the assembly into the
                // process. An unreadable or non-.NET file throws and ends in the catch below.
                var assemblyName = AssemblyName.GetAssemblyName(assemblyPath);
                snapshot.AssemblyVersion = assemblyName.Version == null ? string.Empty : assemblyName.Version.ToString();
                var expectedAssemblyName = Path.GetFileNameWithoutExtension(manifest.AssemblyFile);
                var assemblyIdentityMatches = string.Equals(assemblyName.Name, expectedAssemblyName, StringComparison.OrdinalIgnoreCase);
                // The file name without extension must equal the assembly's simple name, and the
                // manifest version must agree with the assembly version up to the build number.
                snapshot.VersionMatches = assemblyIdentityMatches
                    && VersionsCompatible(manifest.ConnectorVersion, snapshot.AssemblyVersion);
                if (!snapshot.VersionMatches)
                {
                    snapshot.StatusMessage = !assemblyIdentityMatches
                        ? "Manifest assembly identity " + expectedAssemblyName + " does not match " + (assemblyName.Name ?? "unknown") + "."
                        : "Manifest version " + manifest.ConnectorVersion + " does not match assembly version " + snapshot.AssemblyVersion + ".";
                    return snapshot;
                }

                // A null licence decision counts as not allowed.
                snapshot.CanUse = snapshot.LicenseDecision != null && snapshot.LicenseDecision.IsAllowed;
                snapshot.StatusMessage = snapshot.CanUse
                    ? "Connector installation and licence are ready."
                    : snapshot.LicenseDecision == null ? "Licence status is unavailable." : snapshot.LicenseDecision.Message;
                return snapshot;
            }
            catch (Exception ex)
            {
                // Any exception, including JSON parse and file access errors, yields an unusable
                // entry. If ReadManifest threw, the family is still empty and the required feature
                // resolves to an empty string.
                snapshot.ManifestValid = false;
                snapshot.CanUse = false;
                snapshot.StatusMessage = "Could not read connector manifest: " + RootMessage(ex);
                snapshot.LicenseDecision = LicenseFeaturePolicy.Evaluate(licenseStatus, GetRequiredFeature(snapshot.ResolvedConnectorFamily));
                return snapshot;
            }
        }

        private static ConnectorManifest ReadManifest(string path)
        {
            var serializer = new DataContractJsonSerializer(typeof(ConnectorManifest));
            using (var stream = File.OpenRead(path))
            {
                // The "as" cast yields null for a result of another type, which ValidateManifest
                // reports as an empty manifest.
                return serializer.ReadObject(stream) as ConnectorManifest;
            }
        }

        /// <summary>
        /// Returns null when the manifest is acceptable, otherwise the message of the first failing
        /// rule. Checks run in a fixed order, so the message names the earliest problem: schema,
        /// product, publisher, family policy, required fields, then naming rules.
        /// </summary>
        private static string ValidateManifest(ConnectorManifest manifest, ConnectorFamilyPolicy policy)
        {
            if (manifest == null)
            {
                return "The connector manifest is empty.";
            }

            if (manifest.SchemaVersion != 1)
            {
                return "Unsupported connector manifest schema version: " + manifest.SchemaVersion + ".";
            }

            if (!string.Equals(manifest.Product, ProductName, StringComparison.OrdinalIgnoreCase))
            {
                return "The connector manifest is not for FemBeam.";
            }

            if (!string.Equals(manifest.Publisher, "ZennoDor", StringComparison.OrdinalIgnoreCase))
            {
                return "The connector manifest publisher is not ZennoDor.";
            }

            if (policy == null)
            {
                return "The connector manifest identifies an unsupported connector family.";
            }

            if (string.IsNullOrWhiteSpace(manifest.ConnectorId))
            {
                return "The connector manifest does not define connectorId.";
            }

            if (string.IsNullOrWhiteSpace(manifest.DisplayName))
            {
                return "The connector manifest does not define displayName.";
            }

            if (string.IsNullOrWhiteSpace(manifest.ConnectorVersion))
            {
                return "The connector manifest does not define connectorVersion.";
            }

            if (string.IsNullOrWhiteSpace(manifest.TargetVersion))
            {
                return "The connector manifest does not define targetVersion.";
            }

            // The ID must be the family prefix plus the trimmed target. With prefix "p." and
            // target " 25 ", only "p.25" is accepted, and the ID itself is compared untrimmed.
            var expectedConnectorId = policy.ConnectorIdPrefix + manifest.TargetVersion.Trim();
            if (!string.Equals(manifest.ConnectorId, expectedConnectorId, StringComparison.OrdinalIgnoreCase))
            {
                return "The connectorId does not match the connector family and target version.";
            }

            // The manifest cannot choose its own licence feature; it must name the one fixed by
            // the family policy.
            if (!string.Equals(manifest.RequiredFeature, policy.RequiredFeature, StringComparison.OrdinalIgnoreCase))
            {
                return "The connector manifest must require " + policy.RequiredFeature + ".";
            }

            if (!string.Equals(manifest.ImplementationKind, policy.ImplementationKind, StringComparison.OrdinalIgnoreCase))
            {
                return "The connector manifest implementationKind must be " + policy.ImplementationKind + ".";
            }

            if (string.IsNullOrWhiteSpace(manifest.AssemblyFile))
            {
                return "The connector manifest does not define assemblyFile.";
            }

            // The assembly must be a bare file name beside the manifest. Rooted paths, any "..",
            // and any directory part, which would make GetFileName differ, are all rejected.
            if (Path.IsPathRooted(manifest.AssemblyFile)
                || manifest.AssemblyFile.IndexOf("..", StringComparison.Ordinal) >= 0
                || !string.Equals(Path.GetFileName(manifest.AssemblyFile), manifest.AssemblyFile, StringComparison.OrdinalIgnoreCase))
            {
                return "The connector manifest assemblyFile must be a local relative file name.";
            }

            // With assembly prefix "A." and target "25", the file must be exactly "A.25.dll",
            // ignoring case.
            var expectedAssemblyFile = policy.AssemblyPrefix + manifest.TargetVersion.Trim() + ".dll";
            if (!string.Equals(manifest.AssemblyFile, expectedAssemblyFile, StringComparison.OrdinalIgnoreCase))
            {
                return "The connector manifest assemblyFile does not match the connector family and target version.";
            }

            return null;
        }

        /// <summary>
        /// The policy feature takes precedence. The manifest's own value is used only when no
        /// policy matched, and a blank value becomes empty.
        /// </summary>
        private static string ResolveRequiredFeature(ConnectorManifest manifest, ConnectorFamilyPolicy policy)
        {
            if (policy != null)
            {
                return policy.RequiredFeature;
            }

            if (manifest == null || string.IsNullOrWhiteSpace(manifest.RequiredFeature))
            {
                return string.Empty;
            }

            return manifest.RequiredFeature;
        }

        private static string ResolveAssemblyPath(string manifestDirectory, string assemblyFile)
        {
            return Path.GetFullPath(Path.Combine(manifestDirectory, assemblyFile ?? string.Empty));
        }

        private static bool VersionsCompatible(string manifestVersion, string assemblyVersion)
        {
            Version manifest;
            Version assembly;
            if (!Version.TryParse(manifestVersion, out manifest) || !Version.TryParse(assemblyVersion, out assembly))
            {
                return string.Equals((manifestVersion ?? string.Empty).Trim(), (assemblyVersion ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            }

            return manifest.Major == assembly.Major
                && manifest.Minor == assembly.Minor
                && NormalizeBuild(manifest.Build) == NormalizeBuild(assembly.Build);
        }

        /// <summary>
        /// Version.Build is -1 when only two components were given.
        /// </summary>
        private static int NormalizeBuild(int build)
        {
            return build < 0 ? 0 : build;
        }

        /// <summary>
        /// Returns the full paths of manifest files under every existing search root. Paths are
        /// de-duplicated ignoring case, so nested or repeated roots report a file once, and sorted
        /// so the pre-sort status order is deterministic.
        /// </summary>
        private static List<string> FindManifestFiles()
        {
            var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var roots = GetSearchRoots();
            for (int i = 0; i < roots.Count; i++)
            {
                var root = roots[i];
                if (!Directory.Exists(root))
                {
                    continue;
                }

                // Both "*.connector.json" and plain "connector.json" names are accepted, searched
                // recursively.
                AddFiles(root, "*.connector.json", SearchOption.AllDirectories, results);
                AddFiles(root, "connector.json", SearchOption.AllDirectories, results);
            }

            return results.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Roots are the Connectors and Adapters folders under the application base directory, plus
        /// one optional path per policy from its environment variable. Roots that do not exist are
        /// still returned, and callers skip them.
        /// </summary>
        private static List<string> GetSearchRoots()
        {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            AddRoot(roots, Path.Combine(baseDirectory, "Connectors"));
            AddRoot(roots, Path.Combine(baseDirectory, "Adapters"));

            for (int i = 0; i < Policies.Length; i++)
            {
                var configuredPath = (Environment.GetEnvironmentVariable(Policies[i].ConnectorPathEnvironmentVariable) ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(configuredPath))
                {
                    configuredPath = Environment.ExpandEnvironmentVariables(configuredPath);
                    // A variable that names a file contributes that file's folder, so it may point
                    // at a manifest or assembly directly.
                    if (File.Exists(configuredPath))
                    {
                        AddRoot(roots, Path.GetDirectoryName(configuredPath));
                    }
                    else
                    {
                        AddRoot(roots, configuredPath);
                    }
                }
            }

            return roots.ToList();
        }

        /// <summary>
        /// Normalizes to a full path so the same folder written two ways is stored once; if
        /// normalization throws, the raw text is kept.
        /// </summary>
        private static void AddRoot(HashSet<string> roots, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                roots.Add(Path.GetFullPath(path));
            }
            catch
            {
                roots.Add(path);
            }
        }

        /// <summary>
        /// Enumeration errors such as access denial are swallowed, so an unreadable root
        /// contributes no files for that pattern and the scan continues.
        /// </summary>
        private static void AddFiles(string root, string pattern, SearchOption searchOption, HashSet<string> results)
        {
            try
            {
                var files = Directory.GetFiles(root, pattern, searchOption);
                for (int i = 0; i < files.Length; i++)
                {
                    results.Add(Path.GetFullPath(files[i]));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds an unusable entry for each assembly matching a policy's AssemblyPrefix that no
        /// manifest status refers to. Only statuses whose manifest passed validation have
        /// AssemblyPath set, so the assembly named by an invalid manifest is also listed here.
        /// </summary>
        private static void AddOrphanAssemblies(List<ConnectorStatusSnapshot> statuses, LicenseStatus licenseStatus)
        {
            // Both sides are normalized the same way, so comparison is by full path, ignoring
            // case.
            var existingAssemblyPaths = new HashSet<string>(statuses
                .Where(x => !string.IsNullOrWhiteSpace(x.AssemblyPath))
                .Select(x => SafeFullPath(x.AssemblyPath)), StringComparer.OrdinalIgnoreCase);
            var roots = GetSearchRoots();

            for (int p = 0; p < Policies.Length; p++)
            {
                var policy = Policies[p];
                // Prefix "A." gives "A.*.dll", which matches every target version of that family.
                var pattern = policy.AssemblyPrefix + "*.dll";
                for (int i = 0; i < roots.Count; i++)
                {
                    var root = roots[i];
                    if (!Directory.Exists(root))
                    {
                        continue;
                    }

                    string[] assemblies;
                    try
                    {
                        assemblies = Directory.GetFiles(root, pattern, SearchOption.AllDirectories);
                    }
                    catch
                    {
                        continue;
                    }

                    for (int j = 0; j < assemblies.Length; j++)
                    {
                        var assemblyPath = SafeFullPath(assemblies[j]);
                        if (existingAssemblyPaths.Contains(assemblyPath))
                        {
                            continue;
                        }

                        // A version that cannot be read leaves the field empty instead of dropping
                        // the entry.
                        var assemblyVersion = string.Empty;
                        try
                        {
                            var assemblyName = AssemblyName.GetAssemblyName(assemblyPath);
                            assemblyVersion = assemblyName.Version == null ? string.Empty : assemblyName.Version.ToString();
                        }
                        catch
                        {
                        }

                        // The family comes from the file name pattern that matched, not from any
                        // manifest.
                        statuses.Add(new ConnectorStatusSnapshot
                        {
                            ManifestFound = false,
                            ManifestValid = false,
                            AssemblyExists = true,
                            VersionMatches = false,
                            CanUse = false,
                            ResolvedConnectorFamily = policy.Family,
                            AssemblyPath = assemblyPath,
                            AssemblyVersion = assemblyVersion,
                            LicenseDecision = LicenseFeaturePolicy.Evaluate(licenseStatus, policy.RequiredFeature),
                            StatusMessage = "Connector assembly exists, but its installation manifest is missing."
                        });
                    }
                }
            }
        }

        private static void AddMissingFamilyStatuses(List<ConnectorStatusSnapshot> statuses, LicenseStatus licenseStatus)
        {
            for (int i = 0; i < Policies.Length; i++)
            {
                var policy = Policies[i];
                // Any entry of the family, usable or not, suppresses the placeholder.
                var exists = statuses.Any(x => string.Equals(x.ConnectorFamily, policy.Family, StringComparison.OrdinalIgnoreCase));
                if (!exists)
                {
                    statuses.Add(CreateNotInstalledStatus(policy, licenseStatus));
                }
            }
        }

        /// <summary>
        /// Builds a not-installed entry. With a policy, it synthesizes a manifest from the policy
        /// defaults so callers can show the expected ID, display name and assembly file. Without a
        /// policy, it has no manifest, family or licence decision.
        /// </summary>
        private static ConnectorStatusSnapshot CreateNotInstalledStatus(ConnectorFamilyPolicy policy, LicenseStatus licenseStatus, string targetVersion = null)
        {
            if (policy == null)
            {
                return new ConnectorStatusSnapshot
                {
                    ManifestFound = false,
                    ManifestValid = false,
                    AssemblyExists = false,
                    VersionMatches = false,
                    CanUse = false,
                    StatusMessage = "The connector is not installed."
                };
            }

            // A blank target uses the policy default, so a default of "23" gives an ID ending in
            // "23" and an assembly named AssemblyPrefix + "23.dll".
            var version = string.IsNullOrWhiteSpace(targetVersion) ? policy.DefaultTargetVersion : targetVersion.Trim();
            var manifest = new ConnectorManifest
            {
                SchemaVersion = 1,
                Product = ProductName,
                Publisher = "ZennoDor",
                ConnectorFamily = policy.Family,
                ConnectorId = policy.ConnectorIdPrefix + version,
                DisplayName = ProductName + " " + policy.ProductDisplayName + " Connector " + version,
                TargetApplication = policy.TargetApplicationDisplayName,
                TargetVersion = version,
                RequiredFeature = policy.RequiredFeature,
                AssemblyFile = policy.AssemblyPrefix + version + ".dll",
                ImplementationKind = policy.ImplementationKind
            };
            return new ConnectorStatusSnapshot
            {
                Manifest = manifest,
                ManifestFound = false,
                ManifestValid = false,
                AssemblyExists = false,
                VersionMatches = false,
                CanUse = false,
                ResolvedConnectorFamily = policy.Family,
                LicenseDecision = LicenseFeaturePolicy.Evaluate(licenseStatus, policy.RequiredFeature),
                StatusMessage = "The " + ProductName + " " + policy.ProductDisplayName + " Connector " + version + " is not installed."
            };
        }

        /// <summary>
        /// Matching uses the normalized key, so surrounding spaces and capitals in the input do not
        /// matter.
        /// </summary>
        private static ConnectorFamilyPolicy FindPolicy(string family)
        {
            var normalized = NormalizeFamily(family);
            return Policies.FirstOrDefault(x => string.Equals(x.Family, normalized, StringComparison.OrdinalIgnoreCase));
        }

        private static string NormalizeFamily(string value)
        {
            // Null becomes empty, which matches no policy.
            return (value ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static int GetFamilySortOrder(string family)
        {
            var policy = FindPolicy(family);
            return policy == null ? int.MaxValue : policy.SortOrder;
        }

        /// <summary>
        /// Reads only the leading digits: "2026" gives 2026, "23.1" gives 23 and "v23" gives 0.
        /// Blank input, or more digits than an int holds, also gives 0. Versions therefore rank
        /// numerically, so "25" sorts above "9".
        /// </summary>
        private static int ParseTargetVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            int parsed;
            return int.TryParse(new string(value.TakeWhile(char.IsDigit).ToArray()), out parsed) ? parsed : 0;
        }

        /// <summary>
        /// Falls back to the raw path, or to empty for null, when the path cannot be normalized.
        /// </summary>
        private static string SafeFullPath(string path)
        {
            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path ?? string.Empty;
            }
        }

        /// <summary>
        /// Walks to the innermost exception so the status shows the underlying cause; a blank
        /// message is replaced by the exception type name.
        /// </summary>
        private static string RootMessage(Exception ex)
        {
            if (ex == null)
            {
                return "Unknown error.";
            }

            var root = ex;
            while (root.InnerException != null)
            {
                root = root.InnerException;
            }

            return string.IsNullOrWhiteSpace(root.Message) ? root.GetType().Name : root.Message;
        }

        /// <summary>
        /// Fixed table of supported families. Array order sets precedence in ResolveConnectorFamily
        /// and the order of environment roots, while SortOrder sets list order. Arguments follow
        /// the constructor order: key, product name, target application name, ID prefix, assembly
        /// prefix, required feature, implementation kind, default target, path variable and sort
        /// order.
        /// </summary>
        private static readonly ConnectorFamilyPolicy[] Policies =
        {
            new ConnectorFamilyPolicy(
                "tekla",
                "Tekla",
                "Tekla Structures",
                "zennodor.fembeam.tekla.",
                "FemBeam.Connectors.Tekla.",
                "connector.tekla",
                "OpenApiAdapter",
                "2026",
                "FEMBEAM_TEKLA_CONNECTOR_PATH",
                0),
            new ConnectorFamilyPolicy(
                "etabs",
                "ETABS",
                "ETABS",
                "zennodor.fembeam.etabs.",
                "FemBeam.Connectors.Etabs.",
                "connector.etabs",
                "OpenApiAdapter",
                "23",
                "FEMBEAM_ETABS_CONNECTOR_PATH",
                1),
            new ConnectorFamilyPolicy(
                "femdesign",
                "FEM-Design",
                "FEM-Design",
                "zennodor.fembeam.femdesign.",
                "FemBeam.Connectors.FemDesign.",
                "connector.femdesign",
                "FemDesignCoreAdapter",
                "25",
                "FEMBEAM_FEMDESIGN_CONNECTOR_PATH",
                2)
        };

        /// <summary>
        /// Describes one family's naming and licensing rules; every value is set once in the
        /// constructor and only read afterwards.
        /// </summary>
        private sealed class ConnectorFamilyPolicy
        {
            public ConnectorFamilyPolicy(string family, string productDisplayName, string targetApplicationDisplayName, string connectorIdPrefix, string assemblyPrefix, string requiredFeature, string implementationKind, string defaultTargetVersion, string connectorPathEnvironmentVariable, int sortOrder)
            {
                Family = family;
                ProductDisplayName = productDisplayName;
                TargetApplicationDisplayName = targetApplicationDisplayName;
                // The token matched against a manifest's TargetApplication is the product display
                // name, not the target application display name.
                TargetApplicationToken = productDisplayName;
                ConnectorIdPrefix = connectorIdPrefix;
                AssemblyPrefix = assemblyPrefix;
                RequiredFeature = requiredFeature;
                ImplementationKind = implementationKind;
                DefaultTargetVersion = defaultTargetVersion;
                ConnectorPathEnvironmentVariable = connectorPathEnvironmentVariable;
                SortOrder = sortOrder;
            }

            public string Family { get; private set; }
            public string ProductDisplayName { get; private set; }
            public string TargetApplicationDisplayName { get; private set; }
            public string TargetApplicationToken { get; private set; }
            public string ConnectorIdPrefix { get; private set; }
            public string AssemblyPrefix { get; private set; }
            public string RequiredFeature { get; private set; }
            public string ImplementationKind { get; private set; }
            public string DefaultTargetVersion { get; private set; }
            public string ConnectorPathEnvironmentVariable { get; private set; }
            public int SortOrder { get; private set; }
        }
    }
}
