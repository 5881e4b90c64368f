using System.Windows;
using FemBeam.Licensing;

namespace FemBeam
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (e.Args != null && e.Args.Length > 0 && !string.IsNullOrWhiteSpace(e.Args[0]))
                Properties["StartupFilePath"] = e.Args[0];

            if (!PassLicenceGate())
            {
                Shutdown();
                return;
            }

            MainWindow window = new MainWindow();
            MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            CloudLicenseSessionManager.ReleaseBlocking();
            base.OnExit(e);
        }

        /// <summary>
        /// The licence gate: a cloud licence is refreshed with the server before the start and its
        /// heartbeat started; with neither a licence nor an active trial the licence window is shown,
        /// and the program ends if it is still unlicensed when that window closes.
        /// </summary>
        private bool PassLicenceGate()
        {
            LicenseStatus status = SignedLicenseManager.GetStatus();
            bool licensed = status.IsLicensed;

            if (status.RequiresCloudSession && !status.IsTrial)
            {
                CloudSessionResult result = CloudLicenseSessionManager.RefreshNowForStartup(status);
                status = SignedLicenseManager.GetStatus();
                licensed = result.AllowStart && status.IsLicensed;
                if (!result.AllowStart)
                    MessageBox.Show(result.Message, "FemBeam licence", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            if (!licensed)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                new LicenseWindow().ShowDialog();
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                MainWindow = null;

                status = SignedLicenseManager.GetStatus();
                if (!status.IsLicensed)
                    return false;
            }

            CloudLicenseSessionManager.Start(status);
            return true;
        }
    }
}
