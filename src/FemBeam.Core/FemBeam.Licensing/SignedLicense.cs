using System;

namespace FemBeam.Licensing
{
    /// <summary>The fields of a licence file (*.fbl) whose signature LicenseFileCodec has verified.</summary>
    public sealed class SignedLicense
    {
        public int FormatVersion { get; set; }
        public string Customer { get; set; }
        public string Edition { get; set; }
        public string LicensedUser { get; set; }

        /// <summary>The PC the licence is bound to; empty when it is not bound.</summary>
        public string DeviceId { get; set; }

        public string ActivationId { get; set; }

        /// <summary>DateTime.MinValue for a licence without an expiry.</summary>
        public DateTime ExpiresUtc { get; set; }

        /// <summary>Until when a cloud licence may run without contacting the server.</summary>
        public DateTime OfflineValidUntilUtc { get; set; }

        public bool RequiresCloudSession { get; set; }

        /// <summary>True when the file has a Features line, even an empty one.</summary>
        public bool HasExplicitFeatureClaims { get; set; }

        public string[] Features { get; set; }
    }
}
