using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FemBeam.Licensing
{
    /// <summary>
    /// The trial: it starts at the first run and lasts TrialDays. Its start is stored in
    /// %LOCALAPPDATA%\FemBeam\trial_state.dat (DPAPI-protected on Windows). A state file that
    /// cannot be read counts as an ended trial, never as a new one.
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

            if (!File.Exists(TrialStatePath))
            {
                start = now;
                SaveStartUtc(start);
            }
            else if (!TryLoadStartUtc(out start))
            {
                return new TrialStatus
                {
                    StartUtc = DateTime.MinValue,
                    ExpiryUtc = DateTime.MinValue,
                    DaysRemaining = 0,
                    IsActive = false
                };
            }

            DateTime expiry = start.AddDays(TrialDays);
            bool active = now >= start && now < expiry;
            return new TrialStatus
            {
                StartUtc = start,
                ExpiryUtc = expiry,
                DaysRemaining = active ? (int)Math.Ceiling((expiry - now).TotalDays) : 0,
                IsActive = active
            };
        }

        internal static void SaveStartUtc(DateTime startUtc)
        {
            string text = Header + "\nStartUtcTicks=" + startUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + "\n";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if (OperatingSystem.IsWindows())
                bytes = Dpapi.Protect(bytes, Entropy);

            Directory.CreateDirectory(Path.GetDirectoryName(TrialStatePath));
            File.WriteAllBytes(TrialStatePath, bytes);
        }

        private static bool TryLoadStartUtc(out DateTime startUtc)
        {
            startUtc = DateTime.MinValue;
            try
            {
                byte[] bytes = File.ReadAllBytes(TrialStatePath);
                if (OperatingSystem.IsWindows())
                    bytes = Dpapi.Unprotect(bytes, Entropy);

                string[] lines = Encoding.UTF8.GetString(bytes).Split('\n');
                const string prefix = "StartUtcTicks=";
                long ticks;
                if (lines.Length < 2 || lines[0].Trim() != Header || !lines[1].StartsWith(prefix, StringComparison.Ordinal) ||
                    !long.TryParse(lines[1].Substring(prefix.Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks))
                {
                    return false;
                }

                startUtc = new DateTime(ticks, DateTimeKind.Utc);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
