using System;

namespace FemBeam.Licensing
{
    /// <summary>
    /// What SignedLicenseManager found on this PC: an installed signed licence or the trial.
    /// IsLicensed is true only for a verified, current licence or an active trial.
    /// </summary>
    public sealed class LicenseStatus
    {
        public bool IsLicensed { get; set; }
        public bool IsTrial { get; set; }
        public bool IsExpired { get; set; }
        public bool IsTampered { get; set; }
        public bool IsDeviceMismatch { get; set; }
        public bool RequiresCloudSession { get; set; }
        public bool NeedsCloudRefresh { get; set; }
        public bool HasExplicitFeatureClaims { get; set; }

        public string Message { get; set; }
        public string Edition { get; set; }
        public string Customer { get; set; }
        public string LicensedUser { get; set; }
        public string DeviceId { get; set; }
        public string WindowsUser { get; set; }
        public int LicenseFormatVersion { get; set; }

        /// <summary>Features the licence names (connector.tekla, ...); empty when it names none.</summary>
        public string[] Features { get; set; }

        public DateTime LicenseExpiryUtc { get; set; }
        public DateTime OfflineValidUntilUtc { get; set; }

        /// <summary>Whole days left; int.MaxValue for a licence without an expiry.</summary>
        public int DaysRemaining { get; set; }
    }
}
