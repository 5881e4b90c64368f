/*
 * Builds the LicenseStatus the program asks for. GetStatus uses the installed licence file when
 * one exists and the trial otherwise. A licence file that fails to read or verify gives an
 * unlicensed status; it does not fall back to the trial. FromLicense checks device binding, then
 * expiry, then the cloud lease, and stops at the first failure, so a status carries a single
 * reason. Installing verifies the text first and writes it through a temporary file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace FemBeam.Licensing
{
    /// <summary>
    /// Decides the licence status of this PC: the licence file installed in
    /// %LOCALAPPDATA%\FemBeam\license.fbl when there is one (verified, bound to this PC,
    /// not expired, cloud lease current), else the trial.
    /// </summary>
    public static class SignedLicenseManager
    {
        /// <summary>
        /// The device id is computed once per process on first use and shared by every status built
        /// afterwards.
        /// </summary>
        private static readonly Lazy<string> DeviceId = new Lazy<string>(ClientIdentity.GetDeviceId);

        public static string CurrentDeviceId
        {
            get { return DeviceId.Value; }
        }

        public static string CurrentWindowsUser
        {
            // Unlike the device id, the Windows user is read again on every access.
            get { return ClientIdentity.GetWindowsUser(); }
        }

        public static string InstalledLicensePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FemBeam",
                    "license.fbl");
            }
        }

        public static LicenseStatus GetStatus()
        {
            string path = InstalledLicensePath;
            // Only a missing file leads to the trial. Any file present, even a bad one, decides
            // the status by itself.
            if (!File.Exists(path))
                return FromTrial(TrialManager.GetStatusUtc());

            try
            {
                return FromLicense(LicenseFileCodec.Read(File.ReadAllText(path)), DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                LicenseStatus failed = NewStatus();
                // Only signature and format errors count as tampering. An I/O error, such as a
                // locked file, gives an unlicensed status with IsTampered false.
                failed.IsTampered = ex is CryptographicException || ex is InvalidDataException;
                failed.Message = "The installed licence could not be used: " + ex.Message;
                return failed;
            }
        }

        /// <summary>Installs the licence file after verifying it; a file that fails is refused (throws).</summary>
        public static void InstallLicenseFile(string path)
        {
            InstallLicenseText(File.ReadAllText(path));
        }

        public static void InstallLicenseText(string text)
        {
            // Read is called only so that it throws on a bad file; its result is discarded.
            // Nothing is written unless the text verifies.
            LicenseFileCodec.Read(text);

            string path = InstalledLicensePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The text goes to a side file first and is then moved over the target with overwrite.
            // An interrupted write therefore leaves the previous licence file in place.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            File.Move(tmp, path, true);
        }

        public static void RemoveInstalledLicense()
        {
            // After removal, the next GetStatus call falls back to the trial.
            if (File.Exists(InstalledLicensePath))
                File.Delete(InstalledLicensePath);
        }

        private static LicenseStatus FromLicense(SignedLicense license, DateTime now)
        {
            LicenseStatus status = NewStatus();
            status.Customer = license.Customer;
            status.Edition = license.Edition;
            status.LicensedUser = license.LicensedUser;
            status.LicenseFormatVersion = license.FormatVersion;
            status.HasExplicitFeatureClaims = license.HasExplicitFeatureClaims;
            status.Features = license.Features ?? new string[0];
            status.RequiresCloudSession = license.RequiresCloudSession;
            status.LicenseExpiryUtc = license.ExpiresUtc;
            status.OfflineValidUntilUtc = license.OfflineValidUntilUtc;
            // MinValue means no expiry and gives int.MaxValue. Otherwise partial days round up and
            // the result is floored at zero: 1.2 days left gives 2, and a past expiry gives 0.
            status.DaysRemaining = license.ExpiresUtc == DateTime.MinValue
                ? int.MaxValue
                : Math.Max(0, (int)Math.Ceiling((license.ExpiresUtc - now).TotalDays));

            // An empty DeviceId leaves the licence unbound, so it passes on any PC. In that case
            // status.DeviceId keeps this PC's id from NewStatus.
            if (!string.IsNullOrWhiteSpace(license.DeviceId))
            {
                status.DeviceId = license.DeviceId;
                if (!string.Equals(license.DeviceId, CurrentDeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    status.IsDeviceMismatch = true;
                    status.Message = "The licence was issued for another PC.";
                    return status;
                }
            }

            // A clock exactly at the expiry instant already counts as expired.
            if (license.ExpiresUtc != DateTime.MinValue && now >= license.ExpiresUtc)
            {
                status.IsExpired = true;
                status.Message = "The licence expired on " + license.ExpiresUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";
                return status;
            }

            // A cloud licence whose file lacks OfflineValidUntilUtc has MinValue there, so it
            // always needs a refresh.
            if (license.RequiresCloudSession && now >= license.OfflineValidUntilUtc)
            {
                status.NeedsCloudRefresh = true;
                status.Message = "The cloud licence must be refreshed online.";
                return status;
            }

            status.IsLicensed = true;
            status.Message = "Licensed.";
            return status;
        }

        private static LicenseStatus FromTrial(TrialStatus trial)
        {
            LicenseStatus status = NewStatus();
            status.IsTrial = true;
            status.IsLicensed = trial.IsActive;
            // An unreadable trial state comes back neither active nor tampered, so it is reported
            // as an ended trial.
            status.IsExpired = !trial.IsActive && !trial.IsTampered;
            status.IsTampered = trial.IsTampered;
            status.Edition = "Trial";
            status.LicenseExpiryUtc = trial.ExpiryUtc;
            status.DaysRemaining = trial.DaysRemaining;
            status.Message = trial.IsActive
                ? "Trial: " + trial.DaysRemaining.ToString(CultureInfo.InvariantCulture) + " days remaining."
                : trial.IsTampered
                    ? "The clock is earlier than the last time FemBeam ran: check the date and time of this PC."
                    : "The trial period has ended.";
            return status;
        }

        private static LicenseStatus NewStatus()
        {
            // Every status starts unlicensed with an empty Features array, so each early return in
            // FromLicense denies by default.
            return new LicenseStatus
            {
                DeviceId = CurrentDeviceId,
                WindowsUser = CurrentWindowsUser,
                Features = new string[0]
            };
        }
    }
}
