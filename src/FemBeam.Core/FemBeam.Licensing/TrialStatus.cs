using System;

namespace FemBeam.Licensing
{
    /// <summary>The trial period of this user, as TrialManager stores it.</summary>
    public sealed class TrialStatus
    {
        public DateTime StartUtc { get; set; }
        public DateTime ExpiryUtc { get; set; }
        public int DaysRemaining { get; set; }

        /// <summary>The clock is between the stored start and the expiry.</summary>
        public bool IsActive { get; set; }

        /// <summary>The clock is earlier than the latest time TrialManager has seen.</summary>
        public bool IsTampered { get; set; }
    }
}
