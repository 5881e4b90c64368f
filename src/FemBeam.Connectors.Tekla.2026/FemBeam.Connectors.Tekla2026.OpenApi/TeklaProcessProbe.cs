/*
 * Finds the process id of a running Tekla Structures 2026 instance to connect to. An id from the
 * environment variable is tried first. It is used only if it names a live TeklaStructures process
 * in the current Windows session with a matching version. Otherwise every process with that name
 * is scanned under the same filters. Survivors with a main window win, then the earliest readable
 * start time, then the lowest id. A failure while inspecting one process only drops that process,
 * and every Process object from the scan is disposed in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace FemBeam.Connectors.Tekla2026.OpenApi
{
    internal static class TeklaProcessProbe
    {
        private const string TeklaProcessName = "TeklaStructures";
        private const string TargetMajorVersion = "2026";
        /// <summary>
        /// Optional override; when it is unset, non-numeric, zero or negative, the scan is used.
        /// </summary>
        private const string TargetProcessIdEnvironmentVariable = "FEMBEAM_TEKLA_TARGET_PROCESS_ID";

        public static bool TryGetRunningProcessId(out int processId, out string errorMessage)
        {
            processId = 0;
            errorMessage = null;

            int requestedProcessId = ReadRequestedProcessId();
            // A requested id that fails validation does not fail the call; control falls through
            // to the normal scan.
            if (requestedProcessId > 0 && TryValidateRequestedProcess(requestedProcessId, out processId))
            {
                return true;
            }

            Process[] processes = null;
            try
            {
                int currentSessionId;
                using (var currentProcess = Process.GetCurrentProcess())
                    currentSessionId = currentProcess.SessionId;

                processes = Process.GetProcessesByName(TeklaProcessName);
                var candidates = new List<ProcessCandidate>();

                foreach (var process in processes)
                {
                    if (process == null)
                        continue;

                    // Any exception while inspecting one process, for example one that exits
                    // mid-check, skips only that process.
                    try
                    {
                        if (process.HasExited)
                            continue;

                        // Keeps only processes in the caller's session, so instances started by
                        // other logged-on users are never chosen.
                        if (process.SessionId != currentSessionId)
                            continue;

                        string executablePath = TryGetExecutablePath(process);
                        if (!MatchesTargetVersion(executablePath))
                            continue;

                        candidates.Add(new ProcessCandidate
                        {
                            ProcessId = process.Id,
                            StartTime = TryGetStartTime(process),
                            HasWindow = TryHasMainWindow(process)
                        });
                    }
                    catch
                    {
                    }
                }

                // Example: given one windowless instance and two with windows, the windowed ones
                // win. Between those two, the earlier start time is chosen, and if neither start
                // time was readable, the lower process id decides.
                var selected = candidates
                    .OrderByDescending(x => x.HasWindow)
                    .ThenBy(x => NormalizeStartTime(x.StartTime))
                    .ThenBy(x => x.ProcessId)
                    .FirstOrDefault();

                if (selected != null)
                {
                    processId = selected.ProcessId;
                    return true;
                }

                errorMessage = "Tekla Structures 2026 is not running in this Windows session. Start Tekla Structures 2026, open a model, and click Connect / Refresh.";
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = "Tekla Structures 2026 process detection failed: " + ex.Message;
                return false;
            }
            finally
            {
                // Disposes every Process that GetProcessesByName returned, including skipped ones,
                // on both success and failure.
                if (processes != null)
                {
                    for (int i = 0; i < processes.Length; i++)
                    {
                        if (processes[i] != null)
                            processes[i].Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Applies the scan's filters plus a name check, because GetProcessById returns any
        /// process. Any exception, including for an id with no running process, yields false.
        /// </summary>
        private static bool TryValidateRequestedProcess(int requestedProcessId, out int processId)
        {
            processId = 0;

            try
            {
                int currentSessionId;
                using (var currentProcess = Process.GetCurrentProcess())
                    currentSessionId = currentProcess.SessionId;

                using (var process = Process.GetProcessById(requestedProcessId))
                {
                    if (process.HasExited)
                        return false;

                    if (process.SessionId != currentSessionId)
                        return false;

                    if (!string.Equals(process.ProcessName, TeklaProcessName, StringComparison.OrdinalIgnoreCase))
                        return false;

                    string executablePath = TryGetExecutablePath(process);
                    if (!MatchesTargetVersion(executablePath))
                        return false;

                    processId = process.Id;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static int ReadRequestedProcessId()
        {
            int processId;
            if (!int.TryParse(Environment.GetEnvironmentVariable(TargetProcessIdEnvironmentVariable), out processId))
                return 0;

            return processId;
        }

        /// <summary>
        /// Accepts when the product version contains "2026", or the file version when the product
        /// version is null. If that fails or the version info cannot be read, the executable path
        /// containing "2026" is the fallback. A blank path is rejected, so a process whose main
        /// module cannot be read never matches.
        /// </summary>
        private static bool MatchesTargetVersion(string executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath))
                return false;

            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(executablePath);
                string productVersion = versionInfo.ProductVersion ?? versionInfo.FileVersion ?? string.Empty;
                if (productVersion.IndexOf(TargetMajorVersion, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch
            {
            }

            return executablePath.IndexOf(TargetMajorVersion, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reading MainModule can throw, for example when access is denied; an empty string is
        /// returned instead.
        /// </summary>
        private static string TryGetExecutablePath(Process process)
        {
            try
            {
                return process.MainModule?.FileName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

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
                return process.MainWindowHandle != IntPtr.Zero;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unreadable start times come back as MinValue, and mapping them to MaxValue sorts them
        /// last instead of first.
        /// </summary>
        private static DateTime NormalizeStartTime(DateTime value)
        {
            return value == DateTime.MinValue ? DateTime.MaxValue : value;
        }

        private sealed class ProcessCandidate
        {
            public int ProcessId { get; set; }
            public DateTime StartTime { get; set; }
            public bool HasWindow { get; set; }
        }
    }
}
