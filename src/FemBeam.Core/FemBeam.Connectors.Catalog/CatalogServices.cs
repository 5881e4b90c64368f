/*
 * Describes the outcome of checking one installed connector and turns that outcome into
 * user-facing status text, with ConnectorManifest as the serialized manifest model it carries. The
 * snapshot holds a manifest, a licence decision and boolean check results, all set by whoever
 * builds it. Its text properties use manifest fields when they are non-blank and otherwise fall
 * back to ConnectorCatalogService defaults keyed by the connector family. AvailabilityText and
 * BuildBlockingMessage test the flags in the same order, so the first failed check picks both the
 * short status and the long explanation.
 */
namespace FemBeam.Connectors.Catalog
{
    /// <summary>
    /// Nothing here computes the flags; they are plain setters, and CanUse is read first by
    /// AvailabilityText and ShortSummary, overriding every other flag there, so builders must keep
    /// it consistent with the individual checks.
    /// </summary>
    public sealed class ConnectorStatusSnapshot
    {
        public ConnectorManifest Manifest { get; set; }
        public FemBeam.Licensing.LicenseFeatureDecision LicenseDecision { get; set; }
        public string ManifestPath { get; set; }
        public string AssemblyPath { get; set; }
        public string AssemblyVersion { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>
        /// When non-blank this overrides the family derived from the manifest, so a caller that
        /// already knows the family can fix it even with a missing or incomplete manifest.
        /// </summary>
        public string ResolvedConnectorFamily { get; set; }
        public bool ManifestFound { get; set; }
        public bool ManifestValid { get; set; }
        public bool AssemblyExists { get; set; }
        public bool VersionMatches { get; set; }
        public bool CanUse { get; set; }

        public string ConnectorFamily
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ResolvedConnectorFamily))
                {
                    return ResolvedConnectorFamily;
                }

                // Manifest is passed even when it is null, so the resolution of a family without a
                // manifest is left to the catalog service.
                return ConnectorCatalogService.ResolveConnectorFamily(Manifest);
            }
        }

        public string DisplayName
        {
            get
            {
                if (Manifest != null && !string.IsNullOrWhiteSpace(Manifest.DisplayName))
                {
                    return Manifest.DisplayName;
                }

                return ConnectorCatalogService.GetDefaultDisplayName(ConnectorFamily);
            }
        }

        public string ConnectorId
        {
            get
            {
                if (Manifest != null && !string.IsNullOrWhiteSpace(Manifest.ConnectorId))
                {
                    return Manifest.ConnectorId;
                }

                return ConnectorCatalogService.GetDefaultConnectorId(ConnectorFamily);
            }
        }

        public string TargetText
        {
            get
            {
                if (Manifest == null)
                {
                    return ConnectorCatalogService.GetDefaultTargetText(ConnectorFamily);
                }

                // For example, a blank TargetApplication with TargetVersion "7.1" yields "External
                // application 7.1"; with no manifest at all the service default is used instead of
                // this generic name.
                string target = string.IsNullOrWhiteSpace(Manifest.TargetApplication) ? "External application" : Manifest.TargetApplication;
                if (!string.IsNullOrWhiteSpace(Manifest.TargetVersion))
                {
                    return target + " " + Manifest.TargetVersion;
                }

                return target;
            }
        }

        public string ManifestVersionText
        {
            get
            {
                if (Manifest != null && !string.IsNullOrWhiteSpace(Manifest.ConnectorVersion))
                {
                    return Manifest.ConnectorVersion;
                }

                // The dash stands in for an absent value in display columns, matching
                // AssemblyVersionText.
                return "-";
            }
        }

        public string AssemblyVersionText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(AssemblyVersion))
                {
                    return AssemblyVersion;
                }

                return "-";
            }
        }

        public string LicenseText
        {
            get
            {
                // A missing decision is reported separately from a refusal, so an unchecked
                // licence is never shown as "Not licensed".
                if (LicenseDecision == null)
                {
                    return "Licence status unavailable";
                }

                if (!LicenseDecision.IsAllowed)
                {
                    return "Not licensed";
                }

                return "Licensed — " + LicenseDecision.Source;
            }
        }

        public string AvailabilityText
        {
            get
            {
                if (CanUse)
                {
                    return "Ready";
                }

                // Checks run from broadest to narrowest; for example, ManifestFound false with
                // AssemblyExists true gives "Installation incomplete" whatever the later flags
                // say.
                if (!ManifestFound && !AssemblyExists)
                {
                    return "Not installed";
                }

                if (!ManifestFound && AssemblyExists)
                {
                    return "Installation incomplete";
                }

                if (!ManifestValid)
                {
                    return "Manifest invalid";
                }

                if (!AssemblyExists)
                {
                    return "Connector DLL missing";
                }

                if (!VersionMatches)
                {
                    return "Version mismatch";
                }

                // A null LicenseDecision is not treated as unlicensed here, so that case falls
                // through to "Unavailable".
                if (LicenseDecision != null && !LicenseDecision.IsAllowed)
                {
                    return "Not licensed";
                }

                return "Unavailable";
            }
        }

        public string ShortSummary
        {
            get
            {
                if (CanUse)
                {
                    // The ready summary shows the assembly version rather than the manifest
                    // version.
                    return DisplayName + " " + AssemblyVersionText + " — installed and licensed.";
                }

                return DisplayName + " — " + AvailabilityText + ".";
            }
        }

        /// <summary>
        /// Produces a headline plus explanation separated by a blank line; a blank action becomes
        /// "This &lt;family product name&gt; operation", otherwise the action text is used verbatim
        /// as the sentence subject.
        /// </summary>
        public string BuildBlockingMessage(string action)
        {
            string family = ConnectorCatalogService.GetFamilyProductName(ConnectorFamily);
            string message = (string.IsNullOrWhiteSpace(action)
                ? "This " + family + " operation"
                : action) + " is not available.\n\n";

            // These branches mirror AvailabilityText in the same order, so the detailed message
            // always explains the same failure the short status names.
            if (!ManifestFound && !AssemblyExists)
            {
                message += "The FemBeam " + family + " Connector is not installed. Install the matching connector package and restart FemBeam.";
                return message;
            }

            if (!ManifestFound && AssemblyExists)
            {
                message += "The connector DLL was found, but its installation manifest is missing. Repair or reinstall the FemBeam " + family + " Connector.";
                return message;
            }

            if (!ManifestValid)
            {
                // Only this branch appends StatusMessage, after a blank line, so validation
                // details supplied by the builder reach the user.
                message += "The connector manifest is invalid. Repair or reinstall the connector.\n\n" + StatusMessage;
                return message;
            }

            if (!AssemblyExists)
            {
                message += "The connector manifest was found, but the connector DLL is missing. Repair or reinstall the FemBeam " + family + " Connector.";
                return message;
            }

            if (!VersionMatches)
            {
                message += "The connector manifest and connector assembly versions do not match. Repair or reinstall the FemBeam " + family + " Connector.";
                return message;
            }

            if (LicenseDecision != null && !LicenseDecision.IsAllowed)
            {
                // The manifest's own RequiredFeature wins; the family default is used when the
                // manifest is missing or the field is blank.
                string feature = Manifest == null || string.IsNullOrWhiteSpace(Manifest.RequiredFeature)
                    ? ConnectorCatalogService.GetRequiredFeature(ConnectorFamily)
                    : Manifest.RequiredFeature;
                message += "The connector is installed, but the current FemBeam licence does not include " + feature + ". Contact ZennoDor to activate this connector add-on.";
                return message;
            }

            // Reached when every individual check passed but the snapshot is still not usable, so
            // the builder's StatusMessage is the only explanation available.
            message += string.IsNullOrWhiteSpace(StatusMessage)
                ? "The connector is currently unavailable."
                : StatusMessage;
            return message;
        }
    }

    /// <summary>
    /// The DataMember names fix the serialized keys, so C# properties can be renamed freely but
    /// changing a Name value stops existing manifests from mapping onto this type.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public sealed class ConnectorManifest
    {
        [System.Runtime.Serialization.DataMember(Name = "schemaVersion")]
        public int SchemaVersion { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "product")]
        public string Product { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "publisher")]
        public string Publisher { get; set; }

        /// <summary>
        /// With EmitDefaultValue false a null family is left out when writing, unlike the other
        /// members; readers must tolerate its absence, as the snapshot does by resolving the family
        /// through the service.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "connectorFamily", EmitDefaultValue = false)]
        public string ConnectorFamily { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "connectorId")]
        public string ConnectorId { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "connectorVersion")]
        public string ConnectorVersion { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "targetApplication")]
        public string TargetApplication { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "targetVersion")]
        public string TargetVersion { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "requiredFeature")]
        public string RequiredFeature { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "assemblyFile")]
        public string AssemblyFile { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "implementationKind")]
        public string ImplementationKind { get; set; }
    }
}
