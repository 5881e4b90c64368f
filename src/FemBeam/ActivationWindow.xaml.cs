/*
 * Activates the program online: the typed key and user, the device id, the Windows user and the
 * assembly version go to the activation client. A successful answer installs the returned licence
 * text, saves the cloud session state and starts the session. A refused answer or an exception
 * only shows a warning and leaves the dialog open. The button is disabled while the request runs,
 * so a further click cannot start a second activation.
 */
using System;
using System.Reflection;
using System.Windows;
using FemBeam.Licensing;

namespace FemBeam
{
    /// <summary>Online activation: sends the activation key to the licence server the client's
    /// setting names, installs the signed licence it returns and stores the cloud session.</summary>
    public partial class ActivationWindow : Window
    {
        private readonly CloudActivationClient _client = new CloudActivationClient(null);

        public bool ActivationSucceeded { get; private set; }

        public ActivationWindow()
        {
            InitializeComponent();
            LicensedUserTextBox.Text = SignedLicenseManager.CurrentWindowsUser;
            ServerText.Text = "Licence server: " + _client.ServerUrl;
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            string key = LicenseKeyTextBox.Text.Trim();
            string user = LicensedUserTextBox.Text.Trim();
            ActivateButton.IsEnabled = false;
            try
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                CloudActivationResponse response = await _client.ActivateAsync(new CloudActivationRequest
                {
                    LicenseKey = key,
                    LicensedUser = user,
                    DeviceId = SignedLicenseManager.CurrentDeviceId,
                    WindowsUser = SignedLicenseManager.CurrentWindowsUser,
                    AppVersion = version == null ? "" : version.ToString()
                });

                if (!response.Ok)
                {
                    MessageBox.Show(this, response.Message, "Activation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SignedLicenseManager.InstallLicenseText(response.LicenseText);
                CloudLicenseSessionManager.SaveStateFromActivation(_client.ServerUrl, key, user, response);
                // Start is given the status read after InstallLicenseText, so it sees the newly
                // installed licence; this call must stay after the install.
                CloudLicenseSessionManager.Start(SignedLicenseManager.GetStatus());
                ActivationSucceeded = true;
                // Only reached on success; setting DialogResult closes a dialog opened with
                // ShowDialog.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Activation failed.\n\n" + ex.Message, "Activation", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                ActivateButton.IsEnabled = true;
            }
        }
    }
}
