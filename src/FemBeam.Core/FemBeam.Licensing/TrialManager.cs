/*
 * Tracks a per-user trial period in one state file that holds the start time and the latest time
 * seen, both as UTC ticks. GetStatusUtc creates the state on the first run and reports a clock
 * earlier than the stored latest time as tampering. Otherwise it moves the latest time forward on
 * every call. SaveState and TryLoadState share a three-line text format, which is DPAPI-protected
 * with a fixed entropy on Windows and plain UTF-8 elsewhere.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FemBeam.Licensing
{
    /// <summary>
    /// The trial: it starts at the first run and lasts TrialDays. Its start is stored in
    /// %LOCALAPPDATA%\FemBeam\trial_state.dat (DPAPI-protected on Windows). A state file that
    /// cannot be read counts as an ended trial, never as a new one. The file also keeps the latest
    /// time seen: a clock set back before it is a clock issue (tampered), not a running trial.
    /// </summary>
    public static class TrialManager
    {
        public const int TrialDays = 30;

        private const string Header = "FBTRIAL1";

        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZennoDor|FemBeam|TrialState|v1");

        public static string TrialStatePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FemBeam",
                    "trial_state.dat");
            }
        }

        public static TrialStatus GetStatusUtc()
        {
            DateTime now = DateTime.UtcNow;
            DateTime start;
            DateTime lastSeen;

            // A missing file starts the trial now. It is saved below like any other run, which
            // fixes the start from this call on.
            if (!File.Exists(TrialStatePath))
            {
                start = now;
                lastSeen = now;
            }
            else if (!TryLoadState(out start, out lastSeen))
            {
                // A corrupt or undecryptable file is not rewritten, so every later call also
                // reports an ended trial.
                return new TrialStatus
                {
                    StartUtc = DateTime.MinValue,
                    ExpiryUtc = DateTime.MinValue,
                    DaysRemaining = 0,
                    IsActive = false
                };
            }

            DateTime expiry = start.AddDays(TrialDays);
            bool tampered = now < lastSeen;
            // When the clock is behind, the state is left unchanged. The stored latest time stays
            // ahead, so every call reports tampering until the clock passes it again.
            if (!tampered)
                SaveState(start, now);

            // DaysRemaining rounds up, so a first run with exactly 30 days to expiry shows 30, and
            // 29.1 days left also shows 30.
            bool active = !tampered && now >= start && now < expiry;
            return new TrialStatus
            {
                StartUtc = start,
                ExpiryUtc = expiry,
                DaysRemaining = active ? (int)Math.Ceiling((expiry - now).TotalDays) : 0,
                IsActive = active,
                IsTampered = tampered
            };
        }

        internal static void SaveState(DateTime startUtc, DateTime lastSeenUtc)
        {
            string text = Header + "\nStartUtcTicks=" + startUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) +
                "\nLastSeenUtcTicks=" + lastSeenUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + "\n";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if (OperatingSystem.IsWindows())
                bytes = Dpapi.Protect(bytes, Entropy);

            Directory.CreateDirectory(Path.GetDirectoryName(TrialStatePath));
            File.WriteAllBytes(TrialStatePath, bytes);
        }

        private static bool TryLoadState(out DateTime startUtc, out DateTime lastSeenUtc)
        {
            startUtc = DateTime.MinValue;
            lastSeenUtc = DateTime.MinValue;
            try
            {
                byte[] bytes = File.ReadAllBytes(TrialStatePath);
                // Any exception from reading or unprotecting the bytes is caught below and counts
                // as an unreadable state.
                if (OperatingSystem.IsWindows())
                    bytes = Dpapi.Unprotect(bytes, Entropy);

                string[] lines = Encoding.UTF8.GetString(bytes).Split('\n');
                const string prefix = "StartUtcTicks=";
                const string lastSeenPrefix = "LastSeenUtcTicks=";
                long ticks;
                long lastSeenTicks;
                // The header, the StartUtcTicks line and the LastSeenUtcTicks line must come first
                // and in that order. Any lines after them are ignored.
                if (lines.Length < 3 || lines[0].Trim() != Header || !lines[1].StartsWith(prefix, StringComparison.Ordinal) ||
                    !long.TryParse(lines[1].Substring(prefix.Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) ||
                    !lines[2].StartsWith(lastSeenPrefix, StringComparison.Ordinal) ||
                    !long.TryParse(lines[2].Substring(lastSeenPrefix.Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out lastSeenTicks))
                {
                    return false;
                }

                // Ticks outside the DateTime range make the constructor throw, and the catch turns
                // that into false.
                startUtc = new DateTime(ticks, DateTimeKind.Utc);
                lastSeenUtc = new DateTime(lastSeenTicks, DateTimeKind.Utc);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
