/*
 * Lists connector statuses together with the application version and licence texts. It also lets
 * the user copy or save diagnostics text and open the log folder. RefreshStatus reads the licence
 * status once and passes that single object to the summary, the feature text and the connector
 * list, so all three match. Connectors is refilled in place, while the string properties are plain
 * and rely on DataContext being reset. Each diagnostics action catches exceptions and reports them
 * in a warning message box owned by this window.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using FemBeam.Connectors.Catalog;
using FemBeam.Diagnostics;
using FemBeam.Licensing;

namespace FemBeam.Views
{
    public partial class ConnectorStatusWindow : Window
    {
        public ObservableCollection<ConnectorStatusSnapshot> Connectors { get; private set; }

        public string ApplicationVersionText { get; private set; }
        public string LicenseSummaryText { get; private set; }
        public string LicenseFeatureText { get; private set; }

        public ConnectorStatusWindow()
        {
            // Created before InitializeComponent and RefreshStatus, so the collection exists
            // whenever the bindings or the refill touch it.
            Connectors = new ObservableCollection<ConnectorStatusSnapshot>();
            InitializeComponent();
            DataContext = this;
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            LicenseStatus status = SignedLicenseManager.GetStatus();

            ApplicationVersionText = FemBeamDiagnosticsBuilder.GetDisplayVersion();
            LicenseSummaryText = BuildLicenseSummary(status);
            LicenseFeatureText = LicenseFeaturePolicy.GetFeatureSummary(status);

            // Cleared and refilled rather than replaced, so the same bound collection instance
            // reports each change.
            Connectors.Clear();
            foreach (ConnectorStatusSnapshot item in ConnectorCatalogService.GetConnectorStatuses(status))
                Connectors.Add(item);

            // Resetting DataContext makes the bindings re-read the string properties set above.
            DataContext = null;
            DataContext = this;
        }

        /// <summary>
        /// Null gives "Unavailable". Unlicensed gives its message or "Not licensed". Licensed gives
        /// the mode, edition and customer, with "-" for blanks; for example, paid with edition
        /// "Pro" and no customer yields "Paid | Edition: Pro | Customer: -".
        /// </summary>
        private static string BuildLicenseSummary(LicenseStatus status)
        {
            if (status == null)
                return "Unavailable";

            if (!status.IsLicensed)
            {
                if (!string.IsNullOrWhiteSpace(status.Message))
                    return status.Message;

                return "Not licensed";
            }

            string licenceMode = status.IsTrial ? "Trial" : "Paid";
            string edition = string.IsNullOrWhiteSpace(status.Edition) ? "-" : status.Edition;
            string customer = string.IsNullOrWhiteSpace(status.Customer) ? "-" : status.Customer;

            return licenceMode + " | Edition: " + edition + " | Customer: " + customer;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshStatus();
        }

        private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(FemBeamDiagnosticsBuilder.BuildText());
                MessageBox.Show(
                    this,
                    "FemBeam diagnostics were copied to the clipboard.",
                    "Diagnostics",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception exc)
            {
                MessageBox.Show(
                    this,
                    "Could not copy diagnostics.\n\n" + exc.Message,
                    "Diagnostics",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void SaveDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Title = "Save FemBeam diagnostics";
                dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                // The suggested name carries the local time in yyyyMMdd_HHmmss form, so repeated
                // saves get distinct default names.
                dialog.FileName = "FemBeam_Diagnostics_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
                dialog.AddExtension = true;
                dialog.DefaultExt = ".txt";

                // ShowDialog returns bool?, so both cancel (false) and null leave without writing.
                // An existing file chosen in the dialog is overwritten by WriteAllText.
                if (dialog.ShowDialog(this) != true)
                    return;

                File.WriteAllText(dialog.FileName, FemBeamDiagnosticsBuilder.BuildText());
                MessageBox.Show(
                    this,
                    "Diagnostics saved to:\n" + dialog.FileName,
                    "Diagnostics",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception exc)
            {
                MessageBox.Show(
                    this,
                    "Could not save diagnostics.\n\n" + exc.Message,
                    "Diagnostics",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void OpenLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Creating the folder first (a no-op if it already exists) gives the shell a path
                // to open. UseShellExecute makes the OS open the folder instead of trying to run
                // it as a program.
                Directory.CreateDirectory(FemBeamDiagnosticsBuilder.LogDirectory);
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = FemBeamDiagnosticsBuilder.LogDirectory;
                info.UseShellExecute = true;
                Process.Start(info);
            }
            catch (Exception exc)
            {
                MessageBox.Show(
                    this,
                    "Could not open the FemBeam log folder.\n\n" + exc.Message,
                    "Diagnostics",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
