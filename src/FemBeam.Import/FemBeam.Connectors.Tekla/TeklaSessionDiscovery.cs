/*
 * Finds running TeklaStructures processes in the caller's Windows session and works out a
 * supported major version for each one. The version comes from the executable's version info, its
 * path or its window title. For each version it keeps one representative session along with the
 * count of same-version sessions. TeklaTargetSelectionService builds on that discovery: no
 * sessions yields a disconnected target, one session is taken directly, and several open a
 * selection dialog. IsTargetProcessRunning rechecks a saved target by PID and version.
 * GetPreferredInstalledTargetVersion falls back from running sessions to adapter DLLs beside the
 * application, then to install folders. Process objects are disposed inside discovery, and the
 * returned targets hold only copied values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace FemBeam.Connectors.Tekla
{
    /// <summary>
    /// Plain value holder for a chosen session. A default instance, with no version and PID 0,
    /// stands for the disconnected state.
    /// </summary>
    public sealed class TeklaConnectionTarget
    {
        public TeklaConnectionTarget()
        {
            MajorVersion = string.Empty;
            WindowTitle = string.Empty;
            ExecutablePath = string.Empty;
            ProcessStartTime = DateTime.MinValue;
            SameVersionSessionCount = 0;
        }

        public string MajorVersion { get; set; }
        public int ProcessId { get; set; }
        public DateTime ProcessStartTime { get; set; }
        public string WindowTitle { get; set; }
        public string ExecutablePath { get; set; }
        public int SameVersionSessionCount { get; set; }

        public bool HasVersion
        {
            get { return !string.IsNullOrWhiteSpace(MajorVersion); }
        }

        public string DisplayName
        {
            get
            {
                if (!HasVersion)
                {
                    return "Tekla Structures";
                }

                return "Tekla Structures " + MajorVersion;
            }
        }

        /// <summary>
        /// Builds two lines: the window title or a placeholder, then the PID, start time and
        /// duplicate note. Title "Model A", PID 1234 and a count of 3 give "Model A", then "PID
        /// 1234 | started … | first opened of 3 same-version sessions".
        /// </summary>
        public string SessionSummary
        {
            get
            {
                string window = string.IsNullOrWhiteSpace(WindowTitle)
                    ? "Model/window title is not available yet."
                    : WindowTitle.Trim();
                string process = ProcessId > 0
                    ? "PID " + ProcessId.ToString(CultureInfo.InvariantCulture)
                    : "No running process";
                // DateTime.MinValue marks an unknown start time, so the start segment is omitted
                // rather than printing year 0001.
                string start = ProcessStartTime == DateTime.MinValue
                    ? string.Empty
                    : " | started " + ProcessStartTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
                // A count of 0 or 1 means no other session of this version was seen, so no
                // duplicate note is added.
                string duplicate = SameVersionSessionCount > 1
                    ? " | first opened of " + SameVersionSessionCount.ToString(CultureInfo.InvariantCulture) + " same-version sessions"
                    : string.Empty;

                return window + Environment.NewLine + process + start + duplicate;
            }
        }

        /// <summary>
        /// All properties are strings or value types, so the copy is fully detached from this
        /// instance.
        /// </summary>
        public TeklaConnectionTarget Clone()
        {
            return new TeklaConnectionTarget
            {
                MajorVersion = MajorVersion,
                ProcessId = ProcessId,
                ProcessStartTime = ProcessStartTime,
                WindowTitle = WindowTitle,
                ExecutablePath = ExecutablePath,
                SameVersionSessionCount = SameVersionSessionCount
            };
        }

        public static TeklaConnectionTarget Disconnected()
        {
            return new TeklaConnectionTarget();
        }
    }

    internal static class TeklaSessionDiscovery
    {
        /// <summary>
        /// Order matters. ResolveMajorVersion tests "2026" before "2025", results are produced in
        /// this order, and GetPreferredInstalledTargetVersion therefore prefers 2026 whenever both
        /// are present.
        /// </summary>
        private static readonly string[] SupportedVersions = new[] { "2026", "2025" };
        private const string ProcessName = "TeklaStructures";

        public static IList<TeklaConnectionTarget> DiscoverFirstOpenedSessions()
        {
            var candidates = new List<ProcessCandidate>();
            Process[] processes = null;
            try
            {
                int currentSessionId;
                // Only processes in the same logon session as this application are kept, which
                // skips instances belonging to other users or sessions.
                using (var currentProcess = Process.GetCurrentProcess())
                {
                    currentSessionId = currentProcess.SessionId;
                }

                processes = Process.GetProcessesByName(ProcessName);
                for (int i = 0; i < processes.Length; i++)
                {
                    Process process = processes[i];
                    if (process == null)
                    {
                        continue;
                    }

                    try
                    {
                        // Exited processes and processes from other sessions are skipped. Reading
                        // SessionId or HasExited can throw, and the inner catch absorbs that.
                        if (process.HasExited || process.SessionId != currentSessionId)
                        {
                            continue;
                        }

                        string executablePath = TryGetExecutablePath(process);
                        string windowTitle = TryGetWindowTitle(process);
                        string version = ResolveMajorVersion(executablePath, windowTitle);
                        // An unresolved version is the empty string, which IsSupported rejects, so
                        // the process is dropped.
                        if (!IsSupported(version))
                        {
                            continue;
                        }

                        candidates.Add(new ProcessCandidate
                        {
                            MajorVersion = version,
                            ProcessId = process.Id,
                            StartTime = TryGetStartTime(process),
                            HasMainWindow = TryHasMainWindow(process),
                            WindowTitle = windowTitle,
                            ExecutablePath = executablePath
                        });
                    }
                    catch
                    {
                        // Process can disappear or deny metadata while Tekla is starting/exiting.
                        // Ignore it and continue with the remaining candidates.
                    }
                }
            }
            catch
            {
                // A failure before or during enumeration yields an empty list. The finally block
                // still disposes whatever was fetched.
                return new List<TeklaConnectionTarget>();
            }
            finally
            {
                // Every Process fetched is disposed, including skipped ones. Candidates keep only
                // copied values, so nothing returned refers to a disposed Process.
                if (processes != null)
                {
                    for (int i = 0; i < processes.Length; i++)
                    {
                        if (processes[i] != null)
                        {
                            processes[i].Dispose();
                        }
                    }
                }
            }

            var results = new List<TeklaConnectionTarget>();
            for (int i = 0; i < SupportedVersions.Length; i++)
            {
                string version = SupportedVersions[i];
                // Ranks same-version candidates by three keys in turn. Processes with a main
                // window come first, then the earliest start, where an unknown start sorts last,
                // then the lowest PID. For example, A (PID 500, has a window, started 10:05) beats
                // B (PID 300, no window, started 09:00), because the window check comes first.
                var sameVersion = candidates
                    .Where(x => string.Equals(x.MajorVersion, version, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(x => x.HasMainWindow)
                    .ThenBy(x => NormalizeStartTime(x.StartTime))
                    .ThenBy(x => x.ProcessId)
                    .ToList();
                if (sameVersion.Count == 0)
                {
                    continue;
                }

                ProcessCandidate selected = sameVersion[0];
                results.Add(new TeklaConnectionTarget
                {
                    MajorVersion = selected.MajorVersion,
                    ProcessId = selected.ProcessId,
                    ProcessStartTime = selected.StartTime,
                    WindowTitle = selected.WindowTitle,
                    ExecutablePath = selected.ExecutablePath,
                    SameVersionSessionCount = sameVersion.Count
                });
            }

            return results;
        }

        /// <summary>
        /// Checks that a previously chosen target still exists and still resolves to the same major
        /// version. This guards against the PID having been reused by an unrelated process.
        /// </summary>
        public static bool IsTargetProcessRunning(TeklaConnectionTarget target)
        {
            if (target == null || target.ProcessId <= 0)
            {
                return false;
            }

            try
            {
                // GetProcessById throws when no process has that id, and the catch turns that into
                // false.
                using (var process = Process.GetProcessById(target.ProcessId))
                {
                    if (process.HasExited)
                    {
                        return false;
                    }

                    string version = ResolveMajorVersion(
                        TryGetExecutablePath(process),
                        TryGetWindowTitle(process));
                    return string.Equals(version, target.MajorVersion, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries three sources in order. First the version of the first discovered session, then an
        /// adapter DLL in the application's Connectors\Tekla folder, then a Tekla install
        /// directory. Each file and folder step checks 2026 before 2025.
        /// </summary>
        public static string GetPreferredInstalledTargetVersion()
        {
            var sessions = DiscoverFirstOpenedSessions();
            if (sessions.Count > 0)
            {
                return sessions[0].MajorVersion;
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            for (int i = 0; i < SupportedVersions.Length; i++)
            {
                string version = SupportedVersions[i];
                // For "2026" this checks
                // <base>\Connectors\Tekla\FemBeam.Connectors.Tekla.2026.dll.
                string adapterPath = Path.Combine(baseDir, "Connectors", "Tekla", "FemBeam.Connectors.Tekla." + version + ".dll");
                if (File.Exists(adapterPath))
                {
                    return version;
                }
            }

            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            for (int i = 0; i < SupportedVersions.Length; i++)
            {
                string version = SupportedVersions[i];
                // Install folders are named with a ".0" suffix, so "2025" checks for a directory
                // named "2025.0" under each root.
                string releaseDirectory = version + ".0";
                string[] candidates =
                {
                    Path.Combine(programFiles, "Tekla Structures", releaseDirectory),
                    Path.Combine(programFiles, "Trimble", "Tekla Structures", releaseDirectory),
                    Path.Combine(@"C:\TeklaStructures", releaseDirectory)
                };
                for (int j = 0; j < candidates.Length; j++)
                {
                    if (Directory.Exists(candidates[j]))
                    {
                        return version;
                    }
                }
            }

            // Empty means no running session, adapter or install folder was found for any
            // supported version.
            return string.Empty;
        }

        private static bool IsSupported(string version)
        {
            for (int i = 0; i < SupportedVersions.Length; i++)
            {
                if (string.Equals(SupportedVersions[i], version, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks three pieces of evidence in order, stopping at the first that contains any
        /// supported version as a substring: the product version, then the path, then the window
        /// title. Product version "2025.0.1234" yields "2025" even if the title contains "2026".
        /// Because this is a plain substring match, a title containing "2025" anywhere also
        /// matches.
        /// </summary>
        private static string ResolveMajorVersion(string executablePath, string windowTitle)
        {
            string productVersion = TryGetProductVersion(executablePath);
            string[] evidence =
            {
                productVersion,
                executablePath ?? string.Empty,
                windowTitle ?? string.Empty
            };

            for (int valueIndex = 0; valueIndex < evidence.Length; valueIndex++)
            {
                string value = evidence[valueIndex] ?? string.Empty;
                for (int versionIndex = 0; versionIndex < SupportedVersions.Length; versionIndex++)
                {
                    string version = SupportedVersions[versionIndex];
                    if (value.IndexOf(version, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return version;
                    }
                }
            }

            return string.Empty;
        }

        private static string TryGetProductVersion(string executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return string.Empty;
            }

            try
            {
                var info = FileVersionInfo.GetVersionInfo(executablePath);
                // ProductVersion falls back to FileVersion, then to the empty string.
                return info.ProductVersion ?? info.FileVersion ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string TryGetExecutablePath(Process process)
        {
            try
            {
                // Reading MainModule throws when the module list cannot be read, and the catch
                // maps that to an empty path.
                return process.MainModule != null ? (process.MainModule.FileName ?? string.Empty) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string TryGetWindowTitle(Process process)
        {
            try
            {
                return process.MainWindowTitle ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// DateTime.MinValue is the "unknown" marker that NormalizeStartTime and SessionSummary
        /// both recognise.
        /// </summary>
        private static DateTime TryGetStartTime(Process process)
        {
            try
            {
                return process.StartTime;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        private static bool TryHasMainWindow(Process process)
        {
            try
            {
                // A zero handle means the process has no main window yet, for example while it is
                // still starting.
                return process.MainWindowHandle != IntPtr.Zero;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps an unknown start time to DateTime.MaxValue so such candidates sort after every
        /// process whose start time was read.
        /// </summary>
        private static DateTime NormalizeStartTime(DateTime value)
        {
            return value == DateTime.MinValue ? DateTime.MaxValue : value;
        }

        /// <summary>
        /// Discovery-only snapshot of one process, holding the sort keys alongside the values
        /// copied into TeklaConnectionTarget.
        /// </summary>
        private sealed class ProcessCandidate
        {
            public string MajorVersion { get; set; }
            public int ProcessId { get; set; }
            public DateTime StartTime { get; set; }
            public bool HasMainWindow { get; set; }
            public string WindowTitle { get; set; }
            public string ExecutablePath { get; set; }
        }
    }

    internal static class TeklaTargetSelectionService
    {
        /// <summary>
        /// Returns false only when the dialog is cancelled or closed without a selection, and
        /// target is then null. In all other outcomes it returns true with a non-null target, which
        /// may be the disconnected one.
        /// </summary>
        public static bool TryChooseTarget(Window owner, out TeklaConnectionTarget target)
        {
            var sessions = TeklaSessionDiscovery.DiscoverFirstOpenedSessions();
            if (sessions.Count == 0)
            {
                // No Tekla instance is open. FemBeam can stay disconnected, so do not run
                // version/module detection just to open the application.
                target = TeklaConnectionTarget.Disconnected();
                return true;
            }

            if (sessions.Count == 1)
            {
                // A clone is returned so the caller's target is separate from the discovery list.
                target = sessions[0].Clone();
                return true;
            }

            var window = new FemBeam.Views.TeklaSessionSelectionWindow(sessions);
            if (owner != null)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // ShowDialog returns a nullable bool, so only an explicit true, together with a
            // selected target, counts as a choice.
            if (window.ShowDialog() != true || window.SelectedTarget == null)
            {
                target = null;
                return false;
            }

            target = window.SelectedTarget.Clone();
            return true;
        }
    }
}
