/*
 * Holds a flat record of one connector load attempt: the search, found, loaded and activated
 * flags, the target process, and the paths, versions and message that go with them. The
 * constructor sets every string property to a non-null value. Clone gives a copy that callers can
 * change without touching the original. ToString renders the state as one semicolon-separated
 * diagnostic line.
 */
using System;

namespace FemBeam.Connectors.Infrastructure
{
    /// <summary>
    /// Lightweight diagnostics for how FemBeam resolved the Tekla connector module.
    /// It intentionally stores only paths, versions and state flags; it does not retain
    /// Tekla model or UI objects after the load/activation attempt has finished.
    /// </summary>
    public sealed class TeklaConnectorLoadStatus
    {
        /// <summary>
        /// Strings start empty rather than null, so ToString and callers need no null checks on a
        /// fresh instance. Mode starts as "auto", and TimestampUtc records the moment of
        /// construction in UTC.
        /// </summary>
        public TeklaConnectorLoadStatus()
        {
            TimestampUtc = DateTime.UtcNow;
            Mode = "auto";
            RequestedTargetTeklaMajorVersion = string.Empty;
            AssemblyPath = string.Empty;
            ConnectorId = string.Empty;
            DisplayName = string.Empty;
            ConnectorVersion = string.Empty;
            TargetTeklaMajorVersion = string.Empty;
            ImplementationKind = string.Empty;
            Message = string.Empty;
        }

        public DateTime TimestampUtc { get; set; }
        public string Mode { get; set; }
        public bool ModuleSearchAttempted { get; set; }
        public bool ModuleAssemblyFound { get; set; }
        public bool ModuleLoaded { get; set; }
        public bool ModuleActivated { get; set; }
        public bool UsingLegacyFallback { get; set; }
        public bool RestartRequired { get; set; }
        public int TargetProcessId { get; set; }
        public string RequestedTargetTeklaMajorVersion { get; set; }
        public string AssemblyPath { get; set; }
        public string ConnectorId { get; set; }
        public string DisplayName { get; set; }
        public string ConnectorVersion { get; set; }
        public string TargetTeklaMajorVersion { get; set; }
        public string ImplementationKind { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Every property is copied across. All of them are strings or value types, so setting a
        /// property on the copy never changes the original.
        /// </summary>
        public TeklaConnectorLoadStatus Clone()
        {
            return new TeklaConnectorLoadStatus
            {
                TimestampUtc = TimestampUtc,
                Mode = Mode,
                ModuleSearchAttempted = ModuleSearchAttempted,
                ModuleAssemblyFound = ModuleAssemblyFound,
                ModuleLoaded = ModuleLoaded,
                ModuleActivated = ModuleActivated,
                UsingLegacyFallback = UsingLegacyFallback,
                RestartRequired = RestartRequired,
                TargetProcessId = TargetProcessId,
                RequestedTargetTeklaMajorVersion = RequestedTargetTeklaMajorVersion,
                AssemblyPath = AssemblyPath,
                ConnectorId = ConnectorId,
                DisplayName = DisplayName,
                ConnectorVersion = ConnectorVersion,
                TargetTeklaMajorVersion = TargetTeklaMajorVersion,
                ImplementationKind = ImplementationKind,
                Message = Message
            };
        }

        /// <summary>
        /// TimestampUtc and ConnectorId are left out of this line, and booleans print as "True" or
        /// "False". For example, Mode "  auto ", TargetProcessId 0 and a blank Message give
        /// "Mode=auto; …; TargetProcessId=0; …; Message=-".
        /// </summary>
        public override string ToString()
        {
            return "Mode=" + Safe(Mode) +
                "; RequestedTarget=" + Safe(RequestedTargetTeklaMajorVersion) +
                "; TargetProcessId=" + TargetProcessId.ToString() +
                "; SearchAttempted=" + ModuleSearchAttempted.ToString() +
                "; AssemblyFound=" + ModuleAssemblyFound.ToString() +
                "; Loaded=" + ModuleLoaded.ToString() +
                "; Activated=" + ModuleActivated.ToString() +
                "; RestartRequired=" + RestartRequired.ToString() +
                "; LegacyFallback=" + UsingLegacyFallback.ToString() +
                "; Connector=" + Safe(DisplayName) +
                "; Version=" + Safe(ConnectorVersion) +
                "; TargetTekla=" + Safe(TargetTeklaMajorVersion) +
                "; Kind=" + Safe(ImplementationKind) +
                "; Path=" + Safe(AssemblyPath) +
                "; Message=" + Safe(Message);
        }

        /// <summary>
        /// Null, empty and whitespace-only values become "-", and other values are trimmed, so "
        /// 2025 " prints as "2025".
        /// </summary>
        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }
    }
}
