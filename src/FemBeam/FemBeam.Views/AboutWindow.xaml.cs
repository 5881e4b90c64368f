/*
 * Shows the about dialog. The version, the current year, the Tekla connector summary and the
 * licence feature summary are filled into plain properties before DataContext is set, so the
 * bindings read the finished values. After the connector status window closes, the summaries are
 * rebuilt and DataContext is reset to null and back to this, which makes the bindings read the new
 * values.
 */
using FemBeam.Connectors.Catalog;
using FemBeam.Licensing;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace FemBeam.Views
{
    public partial class AboutWindow : Window
    {
        public string VersionText { get; private set; }
        public string CopyrightYear { get; private set; }
        public string ConnectorSummaryText { get; private set; }
        public string LicenceFeatureSummaryText { get; private set; }

        public AboutWindow()
        {
            InitializeComponent();
            VersionText = "Version " + GetDisplayVersion();
            // The year comes from the local clock each time the window is built.
            CopyrightYear = DateTime.Now.Year.ToString();
            RefreshConnectorSummary();
            DataContext = this;
        }

        /// <summary>
        /// Any exception from the licence or connector lookup is caught and turned into fallback
        /// texts, so neither the constructor nor Connectors_Click fails on it.
        /// </summary>
        private void RefreshConnectorSummary()
        {
            try
            {
                LicenseStatus status = SignedLicenseManager.GetStatus();
                ConnectorStatusSnapshot tekla = ConnectorCatalogService.GetPreferredTeklaConnector(status);
                ConnectorSummaryText = tekla == null
                    ? "Tekla connector status is unavailable."
                    : tekla.ShortSummary;
                LicenceFeatureSummaryText = "Licence features: " + LicenseFeaturePolicy.GetFeatureSummary(status);
            }
            catch (Exception exc)
            {
                ConnectorSummaryText = "Connector status could not be read: " + exc.Message;
                LicenceFeatureSummaryText = "Licence feature status is unavailable.";
            }
        }

        private static string GetDisplayVersion()
        {
            try
            {
                Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
                if (assemblyVersion != null)
                    return assemblyVersion.ToString();
            }
            catch
            {
            }

            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

            try
            {
                System.Reflection.AssemblyInformationalVersionAttribute infoVersion =
                    assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();

                if (infoVersion != null && !string.IsNullOrWhiteSpace(infoVersion.InformationalVersion))
                    return infoVersion.InformationalVersion.Trim();
            }
            catch
            {
            }

            try
            {
                string path = assembly.Location;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    System.Diagnostics.FileVersionInfo info =
                        System.Diagnostics.FileVersionInfo.GetVersionInfo(path);

                    if (!string.IsNullOrWhiteSpace(info.ProductVersion))
                        return info.ProductVersion.Trim();

                    if (!string.IsNullOrWhiteSpace(info.FileVersion))
                        return info.FileVersion.Trim();
                }
            }
            catch
            {
            }

            return assembly.GetName().Version != null
                ? assembly.GetName().Version.ToString()
                : "1.0.0.0";
        }

        private void Connectors_Click(object sender, RoutedEventArgs e)
        {
            ConnectorStatusWindow wnd = new ConnectorStatusWindow();
            wnd.Owner = this;
            wnd.ShowDialog();
            RefreshConnectorSummary();
            // Clearing and restoring DataContext makes every binding re-read the strings that
            // RefreshConnectorSummary just rebuilt.
            DataContext = null;
            DataContext = this;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

    }
}
