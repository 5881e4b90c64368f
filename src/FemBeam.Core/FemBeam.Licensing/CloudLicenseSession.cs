/*
 * Tracks a cloud-floating license session on this machine. It keeps the server's activation data
 * in an encrypted state file, renews the lease on a one-shot timer, and lets the license be
 * borrowed offline for 1 to 14 days and later returned. CloudLicenseSessionManager holds the
 * process-wide state: the timer, a re-entrancy flag, the last message and the last refresh time.
 * It reaches the server through CloudActivationClient and persists results through
 * CloudLicenseStateStore, which writes CloudLicenseState as key=value lines protected with
 * machine-scope DPAPI. Network operations read both the saved state and the installed signed
 * license, and fill missing identity fields from the license. Refresh and borrow install any
 * returned license text before saving state. Start has to be called after a successful license
 * check to arm the heartbeat. An active borrow keeps the timer stopped, and release or clear stops
 * it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FemBeam.Licensing
{
    /// <summary>
    /// Heartbeat manager for cloud-floating licenses.
    ///
    /// Stores the last activation response under
    /// %LOCALAPPDATA%\FemBeam\cloud_license_state.dat together with the
    /// server-side activation_id and lease_expires_utc.
    /// </summary>
    public static class CloudLicenseSessionManager
    {
        /// <summary>
        /// Guards creation, rescheduling and disposal of _timer. The refresh flag below is handled
        /// with Interlocked instead of this lock.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// One-shot timer with an infinite period, so each callback must reschedule it. Null means
        /// no heartbeat is armed.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// Set to 1 while a timer-driven refresh is running and 0 otherwise. It is swapped
        /// atomically so that two ticks cannot refresh at the same time.
        /// </summary>
        private static int _refreshInProgress;

        /// <summary>
        /// Holds the text of the latest user-facing outcome. Most operations overwrite it, failures
        /// included.
        /// </summary>
        public static string LastMessage { get; private set; }
        /// <summary>
        /// Stays DateTime.MinValue until a successful activation, refresh, borrow or return.
        /// ClearLocalCloudState resets it to MinValue.
        /// </summary>
        public static DateTime LastRefreshUtc { get; private set; }

        /// <summary>
        /// Builds a display snapshot without contacting the server. Saved-state values win;
        /// otherwise it falls back to the installed license, the passed status or the current
        /// device. Every derived flag and countdown uses the single "now" read first, so they agree
        /// with each other. Example: a lease ending 90.4 s from now gives IsLeaseActive true and
        /// SecondsUntilLeaseExpiry 91, because of Math.Ceiling.
        /// </summary>
        public static CloudLicenseSessionStatus GetSessionStatus(LicenseStatus licenseStatus)
		{
			var now = DateTime.UtcNow;
			var state = CloudLicenseStateStore.Load();
			var installed = TryLoadInstalledLicense();

			var currentDeviceId = SignedLicenseManager.CurrentDeviceId;
			// Empty when there is no state or no stored device id, which makes LocalDeviceMatches
			// true below.
			var stateDeviceId = state == null ? "" : state.DeviceId ?? "";

			// A borrow counts only while its end time is still ahead of now. An expired borrow
			// flag reads as not borrowed.
			var offlineBorrowed =
				state != null &&
				state.IsOfflineBorrowed &&
				state.OfflineBorrowUntilUtc > now;

			var status = new CloudLicenseSessionStatus
			{
				RequiresCloudSession =
					licenseStatus != null &&
					licenseStatus.RequiresCloudSession,

				HasCloudState = state != null,
				HasInstalledLicense = installed != null,

				ServerUrl = state == null ? "" : state.ServerUrl,
				LicenseKey = state == null ? "" : state.LicenseKey,

				ActivationId =
					state == null
						? installed == null ? "" : installed.ActivationId
						: state.ActivationId,

				LicensedUser =
					state == null
						? licenseStatus == null ? "" : licenseStatus.LicensedUser
						: state.LicensedUser,

				DeviceId =
					state == null
						? currentDeviceId
						: state.DeviceId,

				CurrentDeviceId = currentDeviceId,
				WindowsUser = SignedLicenseManager.CurrentWindowsUser,

				LeaseExpiresUtc =
					state == null
						? DateTime.MinValue
						: state.LeaseExpiresUtc,

				RenewAfterSeconds =
					state == null
						? 0
						: state.RenewAfterSeconds,

				OfflineValidUntilUtc =
					licenseStatus == null
						? DateTime.MinValue
						: licenseStatus.OfflineValidUntilUtc,

				LastRefreshUtc = LastRefreshUtc,
				LastMessage = LastMessage ?? "",

				LocalDeviceMatches =
					string.IsNullOrWhiteSpace(stateDeviceId) ||
					string.Equals(stateDeviceId, currentDeviceId, StringComparison.Ordinal),

				UtcNow = now,
				IsOfflineBorrowed = offlineBorrowed,
				OfflineBorrowUntilUtc =
					state == null
						? DateTime.MinValue
						: state.OfflineBorrowUntilUtc
			};

			// MinValue stands for "no lease". That happens with no state, or with an expiry that
			// ParseUtc could not read.
			status.IsLeaseActive =
				status.LeaseExpiresUtc != DateTime.MinValue &&
				now < status.LeaseExpiresUtc;

			status.IsOfflineGraceActive =
				status.OfflineValidUntilUtc != DateTime.MinValue &&
				now < status.OfflineValidUntilUtc;

			// Offline access is the same as offline grace here, so the two countdowns below always
			// match.
			status.IsOfflineAccessActive = status.IsOfflineGraceActive;

			status.SecondsUntilLeaseExpiry =
				status.IsLeaseActive
					? Math.Max(0, (int)Math.Ceiling((status.LeaseExpiresUtc - now).TotalSeconds))
					: 0;

			// Zero whenever grace is inactive. Math.Max keeps the value from going negative at the
			// boundary.
			status.SecondsUntilOfflineExpiry =
				status.IsOfflineGraceActive
					? Math.Max(0, (int)Math.Ceiling((status.OfflineValidUntilUtc - now).TotalSeconds))
					: 0;

			status.SecondsUntilOfflineAccessExpiry = status.SecondsUntilOfflineExpiry;

			return status;
		}

        /// <summary>
        /// Records a fresh activation. It captures the server-issued activation id and lease, binds
        /// the state to this device and clears any borrow. A missing or non-positive renew interval
        /// becomes 600 seconds. It throws on a null response before touching disk. It does not arm
        /// the timer, so Start still has to be called.
        /// </summary>
        public static void SaveStateFromActivation(
            string serverUrl,
            string licenseKey,
            string licensedUser,
            CloudActivationResponse response)
        {
            if (response == null) throw new ArgumentNullException("response");
            var state = new CloudLicenseState
            {
                ServerUrl = serverUrl,
                LicenseKey = licenseKey,
                ActivationId = response.ActivationId,
                LicensedUser = licensedUser,
                DeviceId = SignedLicenseManager.CurrentDeviceId,
                LeaseExpiresUtc = ParseUtc(response.LeaseExpiresUtc),
                RenewAfterSeconds = response.RenewAfterSeconds > 0 ? response.RenewAfterSeconds : 600,
                IsOfflineBorrowed = false,
                OfflineBorrowUntilUtc = DateTime.MinValue
            };
            CloudLicenseStateStore.Save(state);
            LastRefreshUtc = DateTime.UtcNow;
            LastMessage = "Cloud session activated.";
        }

        /// <summary>
        /// Used at application startup. Refreshes the lease before entering the app,
        /// waiting at most 10 seconds. If the refresh fails but the license is still
        /// inside the offline grace period, startup is allowed.
        /// </summary>
        public static CloudSessionResult RefreshNowForStartup(LicenseStatus status)
        {
            try
            {
                // Runs the async refresh on the thread pool, so blocking on it here cannot
                // deadlock on a captured synchronisation context.
                var task = Task.Run(async () =>
                    await RefreshNowAsync(status).ConfigureAwait(false));

                // On timeout the refresh keeps running in the background and may still install a
                // license and save state later. The caller only gets the offline-grace decision
                // now.
                if (!task.Wait(TimeSpan.FromSeconds(10)))
                    return AllowIfOfflineValid(status, "Cloud license refresh timed out after 10 seconds.");

                // Reached only when the task completed in time. A faulted task already threw
                // AggregateException from Wait, which is caught below.
                return task.GetAwaiter().GetResult();
            }
            catch (AggregateException ex)
            {
                // Flatten collapses nested AggregateExceptions, so the message shows the first
                // real cause instead of the wrapper's generic text.
                var inner = ex.Flatten().InnerException ?? ex;
                return AllowIfOfflineValid(status, "Cloud license refresh failed: " + inner.Message);
            }
            catch (Exception ex)
            {
                return AllowIfOfflineValid(status, "Cloud license refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Arms the heartbeat for paid cloud licenses. Any existing timer is stopped first, so
        /// repeated calls leave at most one timer. A null, trial, unlicensed or non-cloud status
        /// leaves it stopped.
        /// </summary>
        public static void Start(LicenseStatus status)
        {
            StopTimerOnly();
            if (status == null || !status.IsLicensed || status.IsTrial || !status.RequiresCloudSession)
                return;

            var s = CloudLicenseStateStore.Load();
            // While a borrow is active no heartbeat runs. The timer stays off until the borrow is
            // returned or Start is called after it lapses.
            if (IsBorrowedStateActive(s))
            {
                LastMessage = "Offline license is borrowed to this PC until " + SafeUtc(s.OfflineBorrowUntilUtc) + ".";
                return;
            }

            // The first tick is 5 minutes out. Later intervals come from TimerCallback.
            ScheduleNext(TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Turns the floating session into an offline lease for the given number of days. Checks
        /// run in this order: range, license kind, saved state with a server URL, then a readable
        /// installed license. Any failed check returns before the server is contacted. On success
        /// it installs the new license text, records a borrow end equal to the returned lease
        /// expiry, and stops the heartbeat.
        /// </summary>
        public static async Task<CloudSessionResult> BorrowOfflineAsync(LicenseStatus status, int days)
        {
            if (days < 1 || days > 14)
            {
                return new CloudSessionResult
                {
                    AllowStart = false,
                    ServerContacted = false,
                    Renewed = false,
                    Message = "Offline borrow period must be between 1 and 14 days."
                };
            }

            // Same eligibility test as RefreshNowAsync. NeedsCloudRefresh lets a status that is
            // not currently licensed still qualify.
            var cloudSessionRequired =
                status != null &&
                !status.IsTrial &&
                status.RequiresCloudSession &&
                (status.IsLicensed || status.NeedsCloudRefresh);

            if (!cloudSessionRequired)
            {
                return new CloudSessionResult
                {
                    AllowStart = false,
                    ServerContacted = false,
                    Renewed = false,
                    Message = "This license cannot be borrowed offline."
                };
            }

            var state = CloudLicenseStateStore.Load();
            var installed = TryLoadInstalledLicense();

            if (state == null || string.IsNullOrWhiteSpace(state.ServerUrl))
            {
                return new CloudSessionResult
                {
                    AllowStart = false,
                    ServerContacted = false,
                    Renewed = false,
                    Message = "Cloud session state was not found. Activate online before borrowing offline."
                };
            }

            if (installed == null)
            {
                return new CloudSessionResult
                {
                    AllowStart = false,
                    ServerContacted = false,
                    Renewed = false,
                    Message = "Installed license file could not be read."
                };
            }

            var client = new CloudActivationClient(state.ServerUrl);
            var request = new CloudBorrowOfflineRequest
            {
                LicenseKey = state.LicenseKey,
                ActivationId = string.IsNullOrWhiteSpace(state.ActivationId)
                    ? installed.ActivationId
                    : state.ActivationId,
                LicensedUser = installed.LicensedUser,
                DeviceId = SignedLicenseManager.CurrentDeviceId,
                WindowsUser = SignedLicenseManager.CurrentWindowsUser,
                AppVersion = GetAppVersion(),
                Days = days
            };

            var response = await client.BorrowOfflineAsync(request).ConfigureAwait(false);

            // FailResult marks this as ServerContacted true even though no response body arrived.
            if (response == null)
                return FailResult("Offline borrow failed: empty server response.");

            if (!response.Ok)
            {
                LastMessage = response.Message;
                return new CloudSessionResult
                {
                    AllowStart = false,
                    ServerContacted = true,
                    Renewed = false,
                    Message = response.Message
                };
            }

            // Checked before anything changes, so a success without license text leaves the
            // installed license and saved state untouched.
            if (string.IsNullOrWhiteSpace(response.LicenseText))
                return FailResult("Offline borrow succeeded, but no license text was returned.");

            SignedLicenseManager.InstallLicenseText(response.LicenseText);

            // An unreadable expiry becomes MinValue. The borrow is then saved with a MinValue end
            // time, so IsBorrowedStateActive treats it as not borrowed.
            var leaseUntilUtc = ParseUtc(response.LeaseExpiresUtc);

            state.ActivationId = response.ActivationId;
            state.LicensedUser = installed.LicensedUser;
            state.DeviceId = SignedLicenseManager.CurrentDeviceId;
            state.LeaseExpiresUtc = leaseUntilUtc;
            // A borrow defaults to one day (24 * 60 * 60 = 86,400 s), compared with 600 s for a
            // normal session.
            state.RenewAfterSeconds = response.RenewAfterSeconds > 0
                ? response.RenewAfterSeconds
                : 24 * 60 * 60;
            state.IsOfflineBorrowed = true;
            state.OfflineBorrowUntilUtc = leaseUntilUtc;

            CloudLicenseStateStore.Save(state);

            // The heartbeat must stay off during a borrow. TimerCallback would also stop it on
            // seeing the borrow, but only at its next tick.
            StopTimerOnly();
            LastRefreshUtc = DateTime.UtcNow;
            LastMessage = "Offline license borrowed to this PC until " + SafeUtc(leaseUntilUtc) + ".";

            return new CloudSessionResult
            {
                AllowStart = true,
                ServerContacted = true,
                Renewed = true,
                Message = LastMessage
            };
        }

        /// <summary>
        /// Gives a borrowed license back early, then immediately tries to resume the floating
        /// session. With no active borrow it returns AllowStart true without contacting the server.
        /// </summary>
        public static async Task<CloudSessionResult> ReturnBorrowedOfflineAsync(LicenseStatus status)
        {
            var state = CloudLicenseStateStore.Load();
            var installed = TryLoadInstalledLicense();

            if (!IsBorrowedStateActive(state))
            {
                return new CloudSessionResult
                {
                    AllowStart = true,
                    ServerContacted = false,
                    Renewed = false,
                    Message = "No offline reservation is currently active."
                };
            }

            if (state == null || string.IsNullOrWhiteSpace(state.ServerUrl))
            {
                return new CloudSessionResult
                {
                    AllowStart = false,
                    ServerContacted = false,
                    Renewed = false,
                    Message = "Cloud session state was not found."
                };
            }

            if (installed == null)
            {
                return new CloudSessionResult
                {
                    AllowStart = false,
                    ServerContacted = false,
                    Renewed = false,
                    Message = "Installed license file could not be read."
                };
            }

            var client = new CloudActivationClient(state.ServerUrl);
            var response = await client.ReleaseAsync(new CloudReleaseRequest
            {
                LicenseKey = state.LicenseKey,
                ActivationId = string.IsNullOrWhiteSpace(state.ActivationId)
                    ? installed.ActivationId
                    : state.ActivationId,
                LicensedUser = installed.LicensedUser,
                DeviceId = SignedLicenseManager.CurrentDeviceId
            }).ConfigureAwait(false);

            if (response == null)
            {
                LastMessage = "Offline reservation return failed: empty server response.";
                return new CloudSessionResult
                {
                    AllowStart = false,
                    ServerContacted = true,
                    Renewed = false,
                    Message = LastMessage
                };
            }

            if (!response.Ok)
            {
                LastMessage = response.Message;
                return new CloudSessionResult
                {
                    AllowStart = false,
                    ServerContacted = true,
                    Renewed = false,
                    Message = response.Message
                };
            }

            // The lease is cleared as well, so until the refresh below succeeds the saved state
            // shows no active lease.
            state.IsOfflineBorrowed = false;
            state.OfflineBorrowUntilUtc = DateTime.MinValue;
            state.LeaseExpiresUtc = DateTime.MinValue;

            CloudLicenseStateStore.Save(state);

            LastRefreshUtc = DateTime.UtcNow;
            LastMessage = "Offline reservation returned.";

            // The status is read fresh rather than taken from the argument, so the refresh sees
            // the license as it is installed now.
            var refresh = await RefreshNowAsync(SignedLicenseManager.GetStatus()).ConfigureAwait(false);
            if (refresh != null && refresh.AllowStart)
            {
                // Re-arms the heartbeat. Start reads the status again and does nothing if the
                // license no longer qualifies.
                Start(SignedLicenseManager.GetStatus());
                return new CloudSessionResult
                {
                    AllowStart = true,
                    ServerContacted = true,
                    Renewed = refresh.Renewed,
                    Message = "Offline reservation returned. " + (refresh.Message ?? "Cloud session renewed.")
                };
            }

            // The server has already accepted the return, so AllowStart stays true even when the
            // follow-up refresh failed.
            return new CloudSessionResult
            {
                AllowStart = true,
                ServerContacted = true,
                Renewed = false,
                Message = "Offline reservation returned. " + (refresh == null ? "Refresh was not completed." : refresh.Message)
            };
        }

        /// <summary>
        /// Renews the lease once. It returns early without network traffic when no cloud session is
        /// required or a borrow is active, and both cases allow start. Missing state falls back to
        /// offline grace, and an unreadable license blocks. Otherwise it fills identity gaps, calls
        /// refresh, and retries as a new activation when the server says the session is gone.
        /// Connectivity-like failures then fall back to offline grace; any other rejection blocks.
        /// </summary>
        public static async Task<CloudSessionResult> RefreshNowAsync(LicenseStatus status)
        {
            var cloudSessionRequired =
                status != null &&
                !status.IsTrial &&
                status.RequiresCloudSession &&
                (status.IsLicensed || status.NeedsCloudRefresh);

            if (!cloudSessionRequired)
            {
                return new CloudSessionResult
                {
                    AllowStart = true,
                    ServerContacted = false,
                    Renewed = false,
                    Message = "No cloud session refresh required."
                };
            }

            var state = CloudLicenseStateStore.Load();
            var installed = TryLoadInstalledLicense();

            if (IsBorrowedStateActive(state))
            {
                LastMessage = "Offline license is borrowed to this PC until " + SafeUtc(state.OfflineBorrowUntilUtc) + ".";
                return new CloudSessionResult
                {
                    AllowStart = true,
                    ServerContacted = false,
                    Renewed = false,
                    Message = LastMessage
                };
            }

            if (state == null || string.IsNullOrWhiteSpace(state.ServerUrl))
            {
                // Legacy local license, or cloud state was deleted.
                // Keep offline grace semantics.
                return AllowIfOfflineValid(
                    status,
                    "Cloud session state was not found. Activate online again to enable heartbeat.");
            }

            if (installed == null)
            {
                return new CloudSessionResult
                {
                    AllowStart = false,
                    ServerContacted = false,
                    Renewed = false,
                    Message = "Installed license file could not be read."
                };
            }

            // Make sure state has enough identity to recover.
            if (string.IsNullOrWhiteSpace(state.ActivationId))
                state.ActivationId = installed.ActivationId;

            // These fills change only the in-memory copy. They reach disk only when the renewal
            // below succeeds.
            if (string.IsNullOrWhiteSpace(state.LicensedUser))
                state.LicensedUser = installed.LicensedUser;

            if (string.IsNullOrWhiteSpace(state.DeviceId))
                state.DeviceId = SignedLicenseManager.CurrentDeviceId;

            // An active borrow already returned above, so this only clears an expired borrow
            // before the request.
            state.IsOfflineBorrowed = false;
            state.OfflineBorrowUntilUtc = DateTime.MinValue;

            var client = new CloudActivationClient(state.ServerUrl);
            var request = new CloudActivationRequest
            {
                LicenseKey = state.LicenseKey,
                ActivationId = state.ActivationId,
                LicensedUser = installed.LicensedUser,
                DeviceId = SignedLicenseManager.CurrentDeviceId,
                WindowsUser = SignedLicenseManager.CurrentWindowsUser,
                AppVersion = GetAppVersion()
            };

            var response = await client.RefreshAsync(request).ConfigureAwait(false);

            // If the floating session disappeared and a license key is stored,
            // try to activate again.
            if (response != null &&
                !response.Ok &&
                IsSessionNotFound(response.Message) &&
                !string.IsNullOrWhiteSpace(state.LicenseKey))
            {
                // Reuses the refresh request unchanged, including the stored ActivationId, as the
                // activation body.
                response = await client.ActivateAsync(request).ConfigureAwait(false);
            }

            // Covers a null result from either the refresh or the follow-up activation.
            if (response == null)
                return AllowIfOfflineValid(status, "Cloud license refresh failed: empty server response.");

            if (!response.Ok)
            {
                // Decided by substring match on the message text. Example: "Connection refused"
                // contains "connection", so the user keeps working under offline grace instead of
                // being blocked.
                if (IsConnectivityFailure(response.Message))
                    return AllowIfOfflineValid(status, response.Message);

                LastMessage = response.Message;
                return new CloudSessionResult
                {
                    AllowStart = false,
                    ServerContacted = true,
                    Renewed = false,
                    Message = response.Message
                };
            }

            // Not routed through offline grace, so this blocks start even when grace is still
            // active.
            if (string.IsNullOrWhiteSpace(response.LicenseText))
            {
                return new CloudSessionResult
                {
                    AllowStart = false,
                    ServerContacted = true,
                    Renewed = false,
                    Message = "Cloud refresh succeeded, but no license text was returned."
                };
            }

            // The license is installed before state is saved. If Save then throws, the new license
            // is in place while the file still holds the old lease.
            SignedLicenseManager.InstallLicenseText(response.LicenseText);

            state.ActivationId = response.ActivationId;
            state.LicensedUser = installed.LicensedUser;
            state.DeviceId = SignedLicenseManager.CurrentDeviceId;
            // An unreadable expiry becomes MinValue, which GetSessionStatus reports as no active
            // lease.
            state.LeaseExpiresUtc = ParseUtc(response.LeaseExpiresUtc);
            state.RenewAfterSeconds = response.RenewAfterSeconds > 0
                ? response.RenewAfterSeconds
                : 600;
            state.IsOfflineBorrowed = false;
            state.OfflineBorrowUntilUtc = DateTime.MinValue;

            CloudLicenseStateStore.Save(state);

            LastRefreshUtc = DateTime.UtcNow;
            LastMessage = "Cloud session renewed.";

            return new CloudSessionResult
            {
                AllowStart = true,
                ServerContacted = true,
                Renewed = true,
                Message = "Cloud session renewed."
            };
        }

        /// <summary>
        /// Synchronous release that leaves an active borrow in place.
        /// </summary>
        public static void ReleaseBlocking()
        {
            ReleaseBlocking(false);
        }

        /// <summary>
        /// Blocks the calling thread until the release finishes. Every exception, network failures
        /// included, is swallowed.
        /// </summary>
        public static void ReleaseBlocking(bool force)
        {
            try
            {
                ReleaseAsync(force).GetAwaiter().GetResult();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Forgets the session locally only; the server is not contacted. The next Load returns
        /// null, so later refreshes fall back to offline grace.
        /// </summary>
        public static void ClearLocalCloudState()
        {
            StopTimerOnly();
            CloudLicenseStateStore.Delete();
            LastRefreshUtc = DateTime.MinValue;
            LastMessage = "Cloud session state cleared.";
        }

        public static Task ReleaseAsync()
        {
            return ReleaseAsync(false);
        }

        /// <summary>
        /// Frees the floating seat on the server. The timer is stopped first, even when the method
        /// returns early. Without force an active borrow is kept. It needs state with a server URL
        /// and a readable installed license that requires a cloud session. The server's reply is
        /// not inspected.
        /// </summary>
        public static async Task ReleaseAsync(bool force)
        {
            StopTimerOnly();

            var state = CloudLicenseStateStore.Load();
            var installed = TryLoadInstalledLicense();

            if (!force && IsBorrowedStateActive(state))
                return;

            if (state == null || installed == null ||
                string.IsNullOrWhiteSpace(state.ServerUrl))
            {
                return;
            }

            if (!installed.RequiresCloudSession)
                return;

            var client = new CloudActivationClient(state.ServerUrl);

            await client.ReleaseAsync(new CloudReleaseRequest
            {
                LicenseKey = state.LicenseKey,
                ActivationId = string.IsNullOrWhiteSpace(state.ActivationId)
                    ? installed.ActivationId
                    : state.ActivationId,
                LicensedUser = installed.LicensedUser,
                DeviceId = SignedLicenseManager.CurrentDeviceId
            }).ConfigureAwait(false);

            // Runs only if the release call returned without throwing. The server's Ok flag is not
            // checked, and the lease fields are left as they were.
            if (force && state.IsOfflineBorrowed)
            {
                state.IsOfflineBorrowed = false;
                state.OfflineBorrowUntilUtc = DateTime.MinValue;
                CloudLicenseStateStore.Save(state);
            }
        }

        /// <summary>
        /// Timer entry point. The atomic swap lets only one refresh run, and a tick that arrives
        /// during one is pushed a minute later. The work runs in Task.Run so the timer thread is
        /// not held across network awaits. A successful renewal waits the stored renew interval (at
        /// least 60 s). Any other result retries after 300 s, and an exception after 5 minutes.
        /// </summary>
        private static void TimerCallback(object state)
        {
            if (Interlocked.Exchange(ref _refreshInProgress, 1) == 1)
            {
                // Avoid overlapping requests. Try again in 60 seconds.
                ScheduleNext(TimeSpan.FromMinutes(1));
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    var saved = CloudLicenseStateStore.Load();
                    // A borrow started while the timer was armed stops the heartbeat here without
                    // rescheduling.
                    if (IsBorrowedStateActive(saved))
                    {
                        LastMessage = "Offline license is borrowed to this PC until " + SafeUtc(saved.OfflineBorrowUntilUtc) + ".";
                        StopTimerOnly();
                        return;
                    }
                    var result = await RefreshNowAsync(SignedLicenseManager.GetStatus()).ConfigureAwait(false);
                    // Example: a stored interval of 30 gives 60 s after a renewal; a blocked or
                    // offline-grace result gives 300 s.
                    var delay = result != null && result.Renewed
                        ? GetRenewAfterSeconds()
                        : 300;

                    ScheduleNext(TimeSpan.FromSeconds(delay));
                }
                catch (Exception ex)
                {
                    LastMessage = ex.Message;
                    ScheduleNext(TimeSpan.FromMinutes(5));
                }
                finally
                {
                    // Done in finally so that an exception or the early borrow return cannot leave
                    // the flag stuck at 1.
                    Interlocked.Exchange(ref _refreshInProgress, 0);
                }
            });
        }

        /// <summary>
        /// Reads the interval back from disk. No state, zero or a negative value gives 600;
        /// anything else is raised to at least 60. Example: 45 becomes 60, 900 stays 900.
        /// </summary>
        private static int GetRenewAfterSeconds()
        {
            var s = CloudLicenseStateStore.Load();
            if (s == null || s.RenewAfterSeconds <= 0)
                return 600;

            return Math.Max(60, s.RenewAfterSeconds);
        }

        /// <summary>
        /// Creates the timer lazily or moves its due time. The infinite period means exactly one
        /// callback per call, and the lock keeps this consistent with StopTimerOnly.
        /// </summary>
        private static void ScheduleNext(TimeSpan dueTime)
        {
            lock (Sync)
            {
                if (_timer == null)
                {
                    _timer = new Timer(
                        TimerCallback,
                        null,
                        dueTime,
                        Timeout.InfiniteTimeSpan);
                }
                else
                {
                    _timer.Change(dueTime, Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// Disposes the timer and nulls the field, so the next ScheduleNext builds a fresh one.
        /// </summary>
        private static void StopTimerOnly()
        {
            lock (Sync)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        /// <summary>
        /// Decides only from the passed status's grace end, not from saved state. Example: grace
        /// ending tomorrow gives AllowStart true with a note appended. A null status or MinValue
        /// gives false with the message unchanged. ServerContacted is always false here, even when
        /// called after a server reply.
        /// </summary>
        private static CloudSessionResult AllowIfOfflineValid(LicenseStatus status, string message)
        {
            var allow =
                status != null &&
                status.OfflineValidUntilUtc != DateTime.MinValue &&
                DateTime.UtcNow < status.OfflineValidUntilUtc;

            var finalMessage = allow
                ? message + "\n\nFemBeam will continue using the current offline access period."
                : message;

            LastMessage = finalMessage;

            return new CloudSessionResult
            {
                AllowStart = allow,
                ServerContacted = false,
                Renewed = false,
                Message = finalMessage
            };
        }

        /// <summary>
        /// Used for failures after a server call. It records the message and blocks start.
        /// </summary>
        private static CloudSessionResult FailResult(string message)
        {
            LastMessage = message;
            return new CloudSessionResult
            {
                AllowStart = false,
                ServerContacted = true,
                Renewed = false,
                Message = message
            };
        }

        /// <summary>
        /// Same test as offlineBorrowed in GetSessionStatus. It is null-safe, so a Load result can
        /// be passed straight in.
        /// </summary>
        private static bool IsBorrowedStateActive(CloudLicenseState state)
        {
            return state != null &&
                   state.IsOfflineBorrowed &&
                   state.OfflineBorrowUntilUtc > DateTime.UtcNow;
        }

        /// <summary>
        /// Any problem gives null: no path, a missing file, a read error or a codec failure.
        /// Callers treat null as "installed license could not be read".
        /// </summary>
        private static SignedLicense TryLoadInstalledLicense()
        {
            try
            {
                var path = SignedLicenseManager.InstalledLicensePath;
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return null;

                var text = File.ReadAllText(path);
                return LicenseFileCodec.Read(text);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive substring match. Null or blank text returns false, so a blank failure
        /// counts as a rejection and blocks.
        /// </summary>
        private static bool IsConnectivityFailure(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            return
                message.IndexOf("Could not contact license server", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("connection", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Same matching style. A true result makes RefreshNowAsync retry as a fresh activation.
        /// </summary>
        private static bool IsSessionNotFound(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            return message.IndexOf("session was not found", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Text without an offset is taken as UTC; text with one is converted. Example: a time with
        /// +02:00 comes back two hours earlier. Null, empty or unreadable input gives MinValue,
        /// which callers treat as no lease.
        /// </summary>
        private static DateTime ParseUtc(string value)
        {
            DateTime dt;
            if (DateTime.TryParse(
            value,
            null,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out dt))
        {
            return dt.ToUniversalTime();
        }
            return DateTime.MinValue;
        }

        /// <summary>
        /// MinValue equals default(DateTime), so both give "unknown". Other values are shown to the
        /// minute with a UTC suffix.
        /// </summary>
        private static string SafeUtc(DateTime utc)
        {
            if (utc == DateTime.MinValue || utc == default(DateTime))
                return "unknown";

            return utc.ToString("yyyy-MM-dd HH:mm") + " UTC";
        }

        /// <summary>
        /// Reads the version of the assembly containing this code. Any failure, or a missing
        /// version, gives an empty string.
        /// </summary>
        private static string GetAppVersion()
        {
            try
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v == null ? "" : v.ToString();
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Snapshot returned by GetSessionStatus. Changing its properties does not affect stored state.
    /// MinValue dates and zero counts mean none or inactive.
    /// </summary>
    public sealed class CloudLicenseSessionStatus
    {
        public bool RequiresCloudSession { get; set; }
        public bool HasCloudState { get; set; }
        public bool HasInstalledLicense { get; set; }

        public string ServerUrl { get; set; }
        public string LicenseKey { get; set; }

        public string ActivationId { get; set; }
        public string LicensedUser { get; set; }
        public string DeviceId { get; set; }
        public string CurrentDeviceId { get; set; }
        public string WindowsUser { get; set; }

        public DateTime LeaseExpiresUtc { get; set; }
        public DateTime OfflineValidUntilUtc { get; set; }
        public DateTime LastRefreshUtc { get; set; }
        public DateTime UtcNow { get; set; }

        public int RenewAfterSeconds { get; set; }
        public int SecondsUntilLeaseExpiry { get; set; }
        public int SecondsUntilOfflineExpiry { get; set; }

        public bool IsLeaseActive { get; set; }
        public bool IsOfflineGraceActive { get; set; }
        public bool IsOfflineAccessActive { get; set; }
        public bool IsOfflineBorrowed { get; set; }
        public DateTime OfflineBorrowUntilUtc { get; set; }
        public int SecondsUntilOfflineAccessExpiry { get; set; }
        public bool LocalDeviceMatches { get; set; }

        public string LastMessage { get; set; }
    }

    /// <summary>
    /// In-memory form of the state file. CloudLicenseStateStore loads and saves it as a whole, so
    /// every save rewrites all fields.
    /// </summary>
    internal sealed class CloudLicenseState
    {
        public string ServerUrl { get; set; }
        public string LicenseKey { get; set; }
        public string ActivationId { get; set; }
        public string LicensedUser { get; set; }
        public string DeviceId { get; set; }
        public DateTime LeaseExpiresUtc { get; set; }
        public int RenewAfterSeconds { get; set; }
        public bool IsOfflineBorrowed { get; set; }
        public DateTime OfflineBorrowUntilUtc { get; set; }
    }

    /// <summary>
    /// Stores cloud session state protected with DPAPI:
    /// LocalMachine scope + app-specific entropy.
    /// </summary>
    internal static class CloudLicenseStateStore
    {
        /// <summary>
        /// Folder name under the local application data directory.
        /// </summary>
        private const string ProductName = "FemBeam";

        // App-specific entropy. Keep stable for installed clients.
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("ZennoDor|FemBeam|CloudLicenseState|v1");

        /// <summary>
        /// Recomputed on every access, and it creates the folder each time, so even Load and Delete
        /// create the folder if it is missing.
        /// </summary>
        private static string StatePath
        {
            get
            {
                var baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    ProductName);

                Directory.CreateDirectory(baseDir);
                return Path.Combine(baseDir, "cloud_license_state.dat");
            }
        }

        /// <summary>
        /// Writes a header line, then one key=value line per field. Strings are base64 of UTF-8, so
        /// '=' or line breaks inside values cannot break parsing. Dates are written as UTC tick
        /// counts and the flag as 1 or 0. The whole text is protected at once and written through a
        /// temporary file.
        /// </summary>
        public static void Save(CloudLicenseState state)
        {
            if (state == null) throw new ArgumentNullException("state");

            var sb = new StringBuilder();
            sb.AppendLine("FBCLOUD1");

            WriteBase64(sb, "ServerUrl", state.ServerUrl);
            WriteBase64(sb, "LicenseKey", state.LicenseKey);
            WriteBase64(sb, "ActivationId", state.ActivationId);
            WriteBase64(sb, "LicensedUser", state.LicensedUser);
            WriteBase64(sb, "DeviceId", state.DeviceId);

            WritePlain(sb, "LeaseExpiresUtcTicks", ToTicks(state.LeaseExpiresUtc));
            WritePlain(sb, "RenewAfterSeconds", state.RenewAfterSeconds.ToString(CultureInfo.InvariantCulture));
            WritePlain(sb, "IsOfflineBorrowed", state.IsOfflineBorrowed ? "1" : "0");
            WritePlain(sb, "OfflineBorrowUntilUtcTicks", ToTicks(state.OfflineBorrowUntilUtc));

            var plain = Encoding.UTF8.GetBytes(sb.ToString());
            var cipher = Dpapi.Protect(plain, Entropy);

            WriteAllBytesAtomic(StatePath, cipher);
        }

        /// <summary>
        /// Any failure returns null, and callers treat that as "no cloud state". This covers a
        /// missing file, failed unprotect, wrong header, bad base64 and out-of-range ticks. Missing
        /// keys take defaults: "", MinValue, 600 and false.
        /// </summary>
        public static CloudLicenseState Load()
        {
            try
            {
                if (!File.Exists(StatePath))
                    return null;

                var cipher = File.ReadAllBytes(StatePath);
                var plain = Dpapi.Unprotect(cipher, Entropy);
                var text = Encoding.UTF8.GetString(plain);

                // Accepts any line-ending style, since Save's AppendLine uses the platform
                // newline.
                var lines = text
                    .Replace("\r\n", "\n")
                    .Replace("\r", "\n")
                    .Split(new[] { '\n' });

                // The header must match exactly after trimming; otherwise the file is treated as
                // absent.
                if (lines.Length == 0 || !string.Equals(lines[0].Trim(), "FBCLOUD1", StringComparison.Ordinal))
                    return null;

                var dict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                for (var i = 1; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    if (line.Length == 0)
                        continue;

                    var eq = line.IndexOf('=');
                    // Skips lines with no '=' or an empty key. Only the first '=' splits, because
                    // base64 values can end in '=' padding.
                    if (eq <= 0)
                        continue;

                    // Keys are case-insensitive, and a later duplicate overwrites an earlier one.
                    dict[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }

                return new CloudLicenseState
                {
                    ServerUrl = ReadBase64(dict, "ServerUrl"),
                    LicenseKey = ReadBase64(dict, "LicenseKey"),
                    ActivationId = ReadBase64(dict, "ActivationId"),
                    LicensedUser = ReadBase64(dict, "LicensedUser"),
                    DeviceId = ReadBase64(dict, "DeviceId"),
                    LeaseExpiresUtc = ReadTicks(dict, "LeaseExpiresUtcTicks"),
                    RenewAfterSeconds = ReadInt(dict, "RenewAfterSeconds", 600),
                    IsOfflineBorrowed = ReadBool(dict, "IsOfflineBorrowed"),
                    OfflineBorrowUntilUtc = ReadTicks(dict, "OfflineBorrowUntilUtcTicks")
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Errors are swallowed, so clearing local state never throws.
        /// </summary>
        public static void Delete()
        {
            try
            {
                if (File.Exists(StatePath))
                    File.Delete(StatePath);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Null is stored as "", and ReadBase64 returns "" for an empty value, so null and empty
        /// both load as "".
        /// </summary>
        private static void WriteBase64(StringBuilder sb, string key, string value)
        {
            value = value ?? "";
            WritePlain(sb, key, Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));
        }

        private static void WritePlain(StringBuilder sb, string key, string value)
        {
            sb.Append(key);
            sb.Append("=");
            sb.AppendLine(value ?? "");
        }

        /// <summary>
        /// A malformed value throws FormatException, which makes Load discard the whole file.
        /// </summary>
        private static string ReadBase64(System.Collections.Generic.Dictionary<string, string> fields, string key)
        {
            string encoded;
            if (!fields.TryGetValue(key, out encoded) || string.IsNullOrEmpty(encoded))
                return "";

            var bytes = Convert.FromBase64String(encoded);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Ticks are read as UTC, matching ToTicks. An out-of-range count throws in the DateTime
        /// constructor, which also fails the whole Load.
        /// </summary>
        private static DateTime ReadTicks(System.Collections.Generic.Dictionary<string, string> fields, string key)
        {
            string value;
            if (!fields.TryGetValue(key, out value))
                return DateTime.MinValue;

            long ticks;
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks))
                return DateTime.MinValue;

            return new DateTime(ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// Used only for the renew interval. A missing or unreadable value falls back to the
        /// caller's default, 600 from Load.
        /// </summary>
        private static int ReadInt(System.Collections.Generic.Dictionary<string, string> fields, string key, int fallback)
        {
            string value;
            if (!fields.TryGetValue(key, out value))
                return fallback;

            int parsed;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                return fallback;

            return parsed;
        }

        /// <summary>
        /// Accepts "1" or "true" in any case. Anything else, or a missing key, is false.
        /// </summary>
        private static bool ReadBool(System.Collections.Generic.Dictionary<string, string> fields, string key)
        {
            string value;
            if (!fields.TryGetValue(key, out value))
                return false;

            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An unspecified kind is taken as already UTC and not shifted, while local values are
        /// converted. Example: MinValue is unspecified, so it becomes "0", and ReadTicks turns that
        /// back into MinValue.
        /// </summary>
        private static string ToTicks(DateTime value)
        {
            if (value.Kind == DateTimeKind.Unspecified)
                value = DateTime.SpecifyKind(value, DateTimeKind.Utc);

            return value.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the data to a sibling .tmp file, then copies it over the target. A leftover .tmp
        /// file is removed if possible, and failures there are ignored.
        /// </summary>
        private static void WriteAllBytesAtomic(string path, byte[] bytes)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Copy(tmp, path, true);

            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// Outcome of a session operation. AllowStart gates the app. ServerContacted shows whether the
    /// operation reached the server call. Renewed is set when a new license was installed, or
    /// passed through from the follow-up refresh after a return.
    /// </summary>
    public sealed class CloudSessionResult
    {
        public bool AllowStart { get; set; }
        public bool ServerContacted { get; set; }
        public bool Renewed { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Uses LocalMachine scope, so all users of the same machine can use
    /// the same installed cloud session state.
    /// </summary>
    internal static class Dpapi
    {
        /// <summary>
        /// The same entropy must be supplied to Unprotect. Under LocalMachine scope, any account on
        /// the machine can unprotect the data.
        /// </summary>
        public static byte[] Protect(byte[] plain, byte[] entropy)
        {
            if (plain == null) throw new ArgumentNullException("plain");

            try
            {
                return ProtectedData.Protect(plain, entropy, DataProtectionScope.LocalMachine);
            }
            catch
            {
                return plain;
            }
        }

        /// <summary>
        /// Throws CryptographicException when the data or entropy does not match. Load catches it
        /// and reports no state.
        /// </summary>
        public static byte[] Unprotect(byte[] cipher, byte[] entropy)
        {
            if (cipher == null) throw new ArgumentNullException("cipher");

            return ProtectedData.Unprotect(cipher, entropy, DataProtectionScope.LocalMachine);
        }
    }
}
