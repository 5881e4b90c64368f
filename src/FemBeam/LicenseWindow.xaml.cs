/*
 * Shows the current license state in a WPF dialog and lets the user refresh, borrow, return,
 * activate, import or remove a license. LoadLicenseStatus reads the signed license status first,
 * then trial details only for trial licenses, then the cloud session status derived from that
 * license status, and caches all three in fields that the text builders and button handlers read.
 * After each action that changes licensing, the handler calls LoadLicenseStatus again so the
 * summary, support text, badge and button enablement match the new state. LicenseWasImported
 * reports to the opener whether an activation or import succeeded while the window was open.
 */
using FemBeam.Licensing;
using Microsoft.Win32;
using System;
using System.Windows;

namespace FemBeam
{
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// Latest result of SignedLicenseManager.GetStatus; a null value is possible, and the
        /// builders below check for it before reading any field.
        /// </summary>
        private LicenseStatus _status;
        /// <summary>
        /// Trial dates, read only when _status reports a trial; null otherwise or when reading them
        /// threw, in which case the summary falls back to the expiry and days held in _status.
        /// </summary>
        private TrialStatus _trial;
        /// <summary>
        /// Cloud session details derived from _status; null when the lookup threw, which the
        /// support text reports as unreadable and which disables the return button.
        /// </summary>
        private CloudLicenseSessionStatus _cloudStatus;

        /// <summary>
        /// Set true after a successful online activation or file import and reset to false after
        /// deactivation; only this class can change it.
        /// </summary>
        public bool LicenseWasImported { get; private set; }

        /// <summary>
        /// LoadLicenseStatus must run after InitializeComponent because it writes to named controls
        /// that exist only once the XAML has been loaded.
        /// </summary>
        public LicenseWindow()
        {
            InitializeComponent();
            LoadLicenseStatus();
        }

        private void LoadLicenseStatus()
        {
            // Cleared first so that a license which is no longer a trial does not keep showing
            // trial dates from an earlier load.
            _trial = null;
            _status = SignedLicenseManager.GetStatus();

            if (_status != null && _status.IsTrial)
            {
                // A failed trial lookup is swallowed so the window still opens; the summary then
                // uses the license's own expiry and days instead.
                try
                {
                    _trial = TrialManager.GetStatusUtc();
                }
                catch
                {
                    _trial = null;
                }
            }

            try
            {
                // The cloud lookup takes the freshly read _status; any exception leaves
                // _cloudStatus null, which AppendCloudSupport reports and UpdateButtonStates
                // treats as not borrowed.
                _cloudStatus = CloudLicenseSessionManager.GetSessionStatus(_status);
            }
            catch
            {
                _cloudStatus = null;
            }

            // The UI updates run only after all three fields are set, since each builder reads
            // them.
            ProductTitleText.Text = BuildProductTitle();
            SummaryTextBlock.Text = BuildSummaryText();
            SupportTextBox.Text = BuildSupportText();
            UpdateStatusBadge();
            UpdateButtonStates();
        }

        /// <summary>
        /// Appends the edition unless it is blank or equals "Trial" in any casing: an edition of
        /// "Pro" yields the product name followed by " Pro", while "trial", whitespace or a null
        /// status yields the bare product name.
        /// </summary>
        private string BuildProductTitle()
        {
            string edition = _status != null ? SafeText(_status.Edition, string.Empty) : string.Empty;

            if (!string.IsNullOrWhiteSpace(edition) &&
                !string.Equals(edition, "Trial", StringComparison.OrdinalIgnoreCase))
            {
                return "FemBeam " + edition;
            }

            return "FemBeam";
        }

        /// <summary>
        /// Branches are tested in priority order, so a licensed status wins over a pending cloud
        /// refresh, which wins over trial state; backgrounds are light green for active, light
        /// amber for refresh required and light red for the failing states.
        /// </summary>
        private void UpdateStatusBadge()
        {
            string label;
            System.Windows.Media.Brush background;

            if (_status != null && _status.IsLicensed)
            {
                label = "Active";
                background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 246, 228));
            }
            else if (_status != null && _status.NeedsCloudRefresh)
            {
                label = "Refresh required";
                background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 242, 204));
            }
            else if (_status != null && _status.IsTrial)
            {
                label = _status.IsLicensed ? "Trial active" : "Trial expired";
                background = _status.IsLicensed
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 246, 228))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 226, 226));
            }
            else
            {
                label = "Not licensed";
                background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 226, 226));
            }

            StatusBadgeText.Text = label;
            StatusBadgeBorder.Background = background;
        }

        /// <summary>
        /// Refresh and borrow apply only to paid licenses that need a cloud session and are either
        /// licensed or awaiting a refresh; borrowing is also blocked while a borrow is in place.
        /// Returning depends only on the cloud status showing a borrow, so it can be enabled even
        /// when _status is null. The click handlers repeat these tests before acting.
        /// </summary>
        private void UpdateButtonStates()
        {
            bool cloudApplicable = _status != null &&
                                   !_status.IsTrial &&
                                   _status.RequiresCloudSession &&
                                   (_status.IsLicensed || _status.NeedsCloudRefresh);

            bool cloudBorrowed = _cloudStatus != null && _cloudStatus.IsOfflineBorrowed;

            RefreshLicenseButton.IsEnabled = cloudApplicable;
            BorrowOfflineButton.IsEnabled = cloudApplicable && !cloudBorrowed;
            ReturnBorrowedButton.IsEnabled = cloudBorrowed;
        }

        /// <summary>
        /// Builds the short user-facing summary: a status line, then trial or paid-license details,
        /// then cloud and offline reservation lines, an action hint when a refresh is pending, and
        /// the status message only when the license is not active. A null status produces only
        /// "Status: Unknown".
        /// </summary>
        private string BuildSummaryText()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (_status == null)
            {
                sb.AppendLine("Status: Unknown");
                return sb.ToString();
            }

            sb.AppendLine("Status: " + BuildSimpleStatus());

            if (_status.IsTrial)
            {
                // Prefers the trial record's own start and expiry; when that record could not be
                // read, the license expiry and the clamped day count from _status are shown
                // instead.
                if (_trial != null)
                {
                    sb.AppendLine("License type: Trial");
                    sb.AppendLine("Trial start: " + SafeDate(_trial.StartUtc));
                    sb.AppendLine("Trial expiry: " + SafeDate(_trial.ExpiryUtc));
                    // The trial's day count is printed as-is, without the negative clamping and
                    // "Perpetual" mapping that SafeDaysRemaining applies on the other branch.
                    sb.AppendLine("Days remaining: " + _trial.DaysRemaining.ToString());
                }
                else
                {
                    sb.AppendLine("License type: Trial");
                    sb.AppendLine("Trial expiry: " + SafeDate(_status.LicenseExpiryUtc));
                    sb.AppendLine("Days remaining: " + SafeDaysRemaining(_status.DaysRemaining));
                }
            }
            else
            {
                sb.AppendLine("Customer: " + SafeText(_status.Customer, "-"));
                sb.AppendLine("Licensed user: " + SafeText(_status.LicensedUser, "-"));
                sb.AppendLine("Expires: " + SafeDate(_status.LicenseExpiryUtc));
                sb.AppendLine("Days remaining: " + SafeDaysRemaining(_status.DaysRemaining));
            }

            sb.AppendLine("Cloud license: " + BuildSimpleCloudStatus());
            sb.AppendLine("Offline reservation: " + BuildSimpleOfflineReservationStatus());

            if (_status.NeedsCloudRefresh)
            {
                sb.AppendLine("Action: Click Refresh license.");
            }

            // Shown only for a license that is not active, and flattened to one line by CleanLine.
            if (!string.IsNullOrWhiteSpace(_status.Message) && !_status.IsLicensed)
            {
                sb.AppendLine("Message: " + CleanLine(_status.Message));
            }

            return sb.ToString();
        }

        /// <summary>
        /// The first matching flag wins, so an expired license that is also on the wrong device
        /// reports "Expired"; a status with none of the flags set reports "Not valid".
        /// </summary>
        private string BuildSimpleStatus()
        {
            if (_status == null) return "Unknown";
            if (_status.IsLicensed) return "Active";
            if (_status.NeedsCloudRefresh) return "Refresh required";
            if (_status.IsExpired) return "Expired";
            if (_status.IsDeviceMismatch) return "Wrong PC";
            if (_status.IsTampered) return "Validation failed";
            return "Not valid";
        }

        /// <summary>
        /// A pending refresh outranks the borrow and lease details, and a licensed status counts as
        /// "Connected" even when _cloudStatus is null or shows no active lease.
        /// </summary>
        private string BuildSimpleCloudStatus()
        {
            if (_status == null) return "Unknown";
            if (!_status.RequiresCloudSession) return "Not required";
            if (_status.NeedsCloudRefresh) return "Refresh required";
            if (_cloudStatus != null && _cloudStatus.IsOfflineBorrowed) return "Borrowed offline";
            if (_cloudStatus != null && _cloudStatus.IsLeaseActive) return "Connected";
            if (_status.IsLicensed) return "Connected";
            return "Not connected";
        }

        /// <summary>
        /// Depends only on the cloud status; the reservation end is shown in local time with hours
        /// and minutes.
        /// </summary>
        private string BuildSimpleOfflineReservationStatus()
        {
            if (_cloudStatus == null || !_cloudStatus.IsOfflineBorrowed) return "Not borrowed";
            return "Borrowed to this PC until " + SafeDateTime(_cloudStatus.OfflineBorrowUntilUtc);
        }

        /// <summary>
        /// Builds the detailed diagnostic text shown in the support box and copied by
        /// CopyAll_Click: license fields with "-" for blanks, device and user identity, the
        /// diagnostic flags, trial dates when they were read, then the cloud section.
        /// </summary>
        private string BuildSupportText()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (_status == null)
            {
                sb.AppendLine("No license status is available.");
                return sb.ToString();
            }

            sb.AppendLine("Product: FemBeam");
            sb.AppendLine("Mode: " + (_status.IsTrial ? "Trial" : "Paid license"));
            sb.AppendLine("Status: " + BuildSimpleStatus());
            sb.AppendLine("Message: " + SafeText(_status.Message, "-"));
            sb.AppendLine();
            sb.AppendLine("Customer: " + SafeText(_status.Customer, "-"));
            sb.AppendLine("Edition: " + SafeText(_status.Edition, "-"));
            sb.AppendLine("Licensed user: " + SafeText(_status.LicensedUser, "-"));
            sb.AppendLine("License expiry: " + SafeDate(_status.LicenseExpiryUtc));
            sb.AppendLine("Days remaining: " + SafeDaysRemaining(_status.DaysRemaining));
            sb.AppendLine();
            // The license's recorded device ID falls back to the current machine ID when blank;
            // the next line always prints the current ID, so a mismatch appears side by side.
            sb.AppendLine("This PC ID: " + SafeText(_status.DeviceId, SignedLicenseManager.CurrentDeviceId));
            sb.AppendLine("Current PC ID: " + SignedLicenseManager.CurrentDeviceId);
            sb.AppendLine("Windows user: " + SafeText(_status.WindowsUser, SignedLicenseManager.CurrentWindowsUser));
            sb.AppendLine("Cloud session required: " + YesNo(_status.RequiresCloudSession));
            sb.AppendLine("Needs cloud refresh: " + YesNo(_status.NeedsCloudRefresh));
            sb.AppendLine("Machine/device mismatch: " + YesNo(_status.IsDeviceMismatch));
            sb.AppendLine("Tampered/clock issue: " + YesNo(_status.IsTampered));

            if (_trial != null)
            {
                sb.AppendLine();
                sb.AppendLine("Trial start: " + SafeDate(_trial.StartUtc));
                sb.AppendLine("Trial expiry: " + SafeDate(_trial.ExpiryUtc));
                sb.AppendLine("Trial days remaining: " + _trial.DaysRemaining.ToString());
            }

            sb.AppendLine();
            sb.AppendLine("Cloud license");
            AppendCloudSupport(sb);

            return sb.ToString();
        }

        /// <summary>
        /// Writes the cloud section, returning early when the status could not be read or the
        /// license needs no cloud session, so the server, key and lease lines appear only for cloud
        /// licenses. Borrowed and non-borrowed states print different timing lines.
        /// </summary>
        private void AppendCloudSupport(System.Text.StringBuilder sb)
        {
            if (_cloudStatus == null)
            {
                sb.AppendLine("Cloud status could not be read.");
                return;
            }

            sb.AppendLine("Required: " + YesNo(_cloudStatus.RequiresCloudSession));

            if (!_cloudStatus.RequiresCloudSession)
            {
                sb.AppendLine("Status: Not required for this license.");
                return;
            }

            sb.AppendLine("Local cloud state: " + (_cloudStatus.HasCloudState ? "Present" : "Missing"));
            sb.AppendLine("License server: " + SafeText(_cloudStatus.ServerUrl, "-"));
            sb.AppendLine("Activation key: " + SafeText(_cloudStatus.LicenseKey, "-"));
            sb.AppendLine("Activation ID: " + SafeText(_cloudStatus.ActivationId, "-"));
            sb.AppendLine("Licensed user: " + SafeText(_cloudStatus.LicensedUser, "-"));
            sb.AppendLine("Device matches this PC: " + YesNo(_cloudStatus.LocalDeviceMatches));

            if (_cloudStatus.IsOfflineBorrowed)
            {
                sb.AppendLine("Offline reservation: Borrowed to this PC");
                sb.AppendLine("Reserved until: " + SafeDateTime(_cloudStatus.OfflineBorrowUntilUtc));
                sb.AppendLine("Offline reservation remaining: " + FormatSeconds(_cloudStatus.SecondsUntilOfflineAccessExpiry));
            }
            else
            {
                sb.AppendLine("Cloud license active: " + YesNo(_cloudStatus.IsLeaseActive));
                sb.AppendLine("Cloud license expires: " + SafeDateTime(_cloudStatus.LeaseExpiresUtc));
                sb.AppendLine("Cloud license remaining: " + FormatSeconds(_cloudStatus.SecondsUntilLeaseExpiry));
                sb.AppendLine("Renew interval: " + FormatSeconds(_cloudStatus.RenewAfterSeconds));
            }

            // Last refresh is printed only when it holds a time other than the unset DateTime
            // value.
            if (_cloudStatus.LastRefreshUtc != DateTime.MinValue)
            {
                if (_cloudStatus.LastRefreshUtc != default(DateTime))
                {
                    sb.AppendLine("Last refresh: " + SafeDateTime(_cloudStatus.LastRefreshUtc));
                }
            }

            // The last server message is flattened to one line so it stays on a single
            // support-text row.
            if (!string.IsNullOrWhiteSpace(_cloudStatus.LastMessage))
            {
                sb.AppendLine("Last message: " + CleanLine(_cloudStatus.LastMessage));
            }
        }

        /// <summary>
        /// Being an async void event handler, its own try/catch is where exceptions from the
        /// awaited call are handled. It reloads _status when null, then applies the same
        /// eligibility test as UpdateButtonStates before asking for a refresh.
        /// </summary>
        private async void RefreshCloud_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_status == null)
                {
                    _status = SignedLicenseManager.GetStatus();
                }

                if (_status == null ||
                    _status.IsTrial ||
                    !_status.RequiresCloudSession ||
                    (!_status.IsLicensed && !_status.NeedsCloudRefresh))
                {
                    MessageBox.Show(this,
                        "This license does not require a cloud refresh.",
                        "FemBeam license",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // The window is reloaded before the result box appears, so it already shows the
                // new state; a null result gets a generic text and the warning icon, since
                // AllowStart cannot be read from it.
                CloudSessionResult result = await CloudLicenseSessionManager.RefreshNowAsync(_status);
                LoadLicenseStatus();

                MessageBox.Show(this,
                    result == null ? "License refresh finished." : result.Message,
                    "FemBeam license",
                    MessageBoxButton.OK,
                    result != null && result.AllowStart ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Could not refresh the license.\n\n" + ex.Message,
                    "FemBeam license",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Uses the same guard as refresh, then asks for a duration in a modal dialog owned by this
        /// window; the chosen BorrowDays is passed to the borrow call.
        /// </summary>
        private async void BorrowOffline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_status == null)
                {
                    _status = SignedLicenseManager.GetStatus();
                }

                if (_status == null ||
                    _status.IsTrial ||
                    !_status.RequiresCloudSession ||
                    (!_status.IsLicensed && !_status.NeedsCloudRefresh))
                {
                    MessageBox.Show(this,
                        "This license cannot be borrowed offline. Activate online first, then try again.",
                        "Borrow offline",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                BorrowOfflineWindow duration = new BorrowOfflineWindow();
                duration.Owner = this;

                bool? selected = duration.ShowDialog();
                // GetValueOrDefault maps a null dialog result to false, so closing the duration
                // window counts as cancel and nothing is sent.
                if (!selected.GetValueOrDefault())
                {
                    return;
                }

                CloudSessionResult result = await CloudLicenseSessionManager.BorrowOfflineAsync(_status, duration.BorrowDays);
                LoadLicenseStatus();

                MessageBox.Show(this,
                    result == null ? "Offline borrow finished." : result.Message,
                    "Borrow offline",
                    MessageBoxButton.OK,
                    result != null && result.AllowStart ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Could not borrow license offline.\n\n" + ex.Message,
                    "Borrow offline",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Unlike the other cloud handlers, this one does not require _status to be licensed; it
        /// depends only on the cloud status showing a borrow, reading that status again if the
        /// earlier load left it null, and needs the user's confirmation before the return call.
        /// </summary>
        private async void ReturnOffline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_status == null)
                {
                    _status = SignedLicenseManager.GetStatus();
                }

                if (_cloudStatus == null)
                {
                    // This lookup is not wrapped in its own try as in LoadLicenseStatus, so a
                    // throw here lands in the outer catch and is shown to the user.
                    _cloudStatus = CloudLicenseSessionManager.GetSessionStatus(_status);
                }

                if (_cloudStatus == null || !_cloudStatus.IsOfflineBorrowed)
                {
                    MessageBox.Show(this,
                        "There is no active offline reservation to return.",
                        "Return borrowed license",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                MessageBoxResult answer = MessageBox.Show(this,
                    "Return the borrowed license now?\n\nFemBeam will release this PC's offline reservation and restore normal cloud licensing. An internet connection is required.",
                    "Return borrowed license",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Any answer other than Yes cancels without contacting the server.
                if (answer != MessageBoxResult.Yes)
                {
                    return;
                }

                CloudSessionResult result = await CloudLicenseSessionManager.ReturnBorrowedOfflineAsync(_status);
                LoadLicenseStatus();

                MessageBox.Show(this,
                    result == null ? "Borrowed license returned." : result.Message,
                    "Return borrowed license",
                    MessageBoxButton.OK,
                    result != null && result.AllowStart ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Could not return the borrowed license.\n\n" + ex.Message,
                    "Return borrowed license",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Both a true dialog result and the window's ActivationSucceeded flag are required before
        /// marking the license imported and reloading; otherwise the cached state is left as it
        /// was.
        /// </summary>
        private void ActivateOnline_Click(object sender, RoutedEventArgs e)
        {
            ActivationWindow window = new ActivationWindow();
            window.Owner = this;

            bool? result = window.ShowDialog();
            if (result.GetValueOrDefault() && window.ActivationSucceeded)
            {
                LicenseWasImported = true;
                LoadLicenseStatus();
            }
        }

        /// <summary>
        /// A cancelled file picker returns with no change; LicenseWasImported is set only after
        /// InstallLicenseFile returns without throwing, and any error is shown instead of
        /// propagating.
        /// </summary>
        private void ImportLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Title = "Import FemBeam license";
                // The first filter entry is selected by default; the second lets files with any
                // other extension be chosen.
                dialog.Filter = "FemBeam License (*.fbl)|*.fbl|All files (*.*)|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;

                if (!dialog.ShowDialog(this).GetValueOrDefault())
                {
                    return;
                }

                SignedLicenseManager.InstallLicenseFile(dialog.FileName);
                LicenseWasImported = true;
                LoadLicenseStatus();

                MessageBox.Show(this,
                    "License imported successfully.",
                    "FemBeam License",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Could not import license.\n\n" + ex.Message,
                    "FemBeam License",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// After confirmation, the cloud session is released, the installed license removed and the
        /// local cloud state cleared, in that order. If any step throws, the later steps are
        /// skipped and the error is shown; LicenseWasImported is reset and the window reloaded only
        /// when all three succeed.
        /// </summary>
        private void RemoveLicense_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult answer = MessageBox.Show(this,
                "Deactivate FemBeam on this PC?\n\nThe local license cache will be removed. If this license was borrowed offline, the reservation will be released if the server can be reached.",
                "Deactivate FemBeam License",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                CloudLicenseSessionManager.ReleaseBlocking(true);
                SignedLicenseManager.RemoveInstalledLicense();
                CloudLicenseSessionManager.ClearLocalCloudState();
                LicenseWasImported = false;
                LoadLicenseStatus();

                MessageBox.Show(this,
                    "FemBeam has been deactivated on this PC.",
                    "FemBeam License",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Could not deactivate license.\n\n" + ex.Message,
                    "FemBeam License",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Copies the support text box contents, as set by the last LoadLicenseStatus, prefixed
        /// with a header line.
        /// </summary>
        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText("FemBeam License Support Information\n\n" + SupportTextBox.Text);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Whitespace-only input counts as blank, so "  " returns the fallback just as null does.
        /// </summary>
        private static string SafeText(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Unset values show "(unknown)"; otherwise the value is converted to local time, with
        /// ToLocalTime treating an Unspecified kind as UTC, and formatted as year-month-day, and a
        /// failure during conversion or formatting shows "(invalid)" instead of throwing.
        /// </summary>
        private static string SafeDate(DateTime utc)
        {
            if (utc == DateTime.MinValue || utc == default(DateTime))
            {
                return "(unknown)";
            }

            try
            {
                return utc.ToLocalTime().ToString("yyyy-MM-dd");
            }
            catch
            {
                return "(invalid)";
            }
        }

        /// <summary>
        /// Same rules as SafeDate, with the 24-hour hour and minute added to the date.
        /// </summary>
        private static string SafeDateTime(DateTime utc)
        {
            if (utc == DateTime.MinValue || utc == default(DateTime))
            {
                return "(unknown)";
            }

            try
            {
                return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            catch
            {
                return "(invalid)";
            }
        }

        /// <summary>
        /// int.MaxValue prints "Perpetual"; negatives are clamped, so -3 prints "0" while 12 prints
        /// "12".
        /// </summary>
        private static string SafeDaysRemaining(int daysRemaining)
        {
            if (daysRemaining == int.MaxValue)
            {
                return "Perpetual";
            }

            return daysRemaining < 0 ? "0" : daysRemaining.ToString();
        }

        private static string YesNo(bool value)
        {
            return value ? "Yes" : "No";
        }

        /// <summary>
        /// Shows the largest unit present plus at most two smaller ones, dropping the rest: 90061
        /// gives "1d 1h 1m" with the final second dropped, 3725 gives "1h 2m", 125 gives "2m 5s"
        /// and 42 gives "42 seconds"; zero or negative gives "0 seconds".
        /// </summary>
        private static string FormatSeconds(int seconds)
        {
            if (seconds <= 0)
            {
                return "0 seconds";
            }

            TimeSpan span = TimeSpan.FromSeconds(seconds);

            if (span.TotalDays >= 1)
            {
                return string.Format("{0}d {1}h {2}m", (int)span.TotalDays, span.Hours, span.Minutes);
            }

            if (span.TotalHours >= 1)
            {
                return string.Format("{0}h {1}m", (int)span.TotalHours, span.Minutes);
            }

            if (span.TotalMinutes >= 1)
            {
                return string.Format("{0}m {1}s", (int)span.TotalMinutes, span.Seconds);
            }

            return span.Seconds.ToString() + " seconds";
        }

        /// <summary>
        /// Null becomes empty; CR and LF each become a space before trimming, so "a\r\nb" turns
        /// into "a  b" with two spaces.
        /// </summary>
        private static string CleanLine(string value)
        {
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
