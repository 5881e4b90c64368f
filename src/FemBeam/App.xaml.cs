using System.Windows;

namespace FemBeam
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (e.Args != null && e.Args.Length > 0 && !string.IsNullOrWhiteSpace(e.Args[0]))
                Properties["StartupFilePath"] = e.Args[0];

            MainWindow window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
