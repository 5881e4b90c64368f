using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using FemBeam.Reporting;
using Microsoft.Win32;

namespace FemBeam.Views
{
    /// <summary>
    /// Edits the report cover (project, description, designed/controlled by, date, logo) on the copy
    /// of the cover it is given; the caller takes <see cref="Model"/> back when the dialog returns true.
    /// </summary>
    public partial class ReportCoverDialog : Window
    {
        public ReportCoverInfoVm Model { get; private set; }

        public ReportCoverDialog(ReportCoverInfoVm model)
        {
            InitializeComponent();
            Model = model ?? new ReportCoverInfoVm();
            if (!Model.Date.HasValue)
                Model.Date = DateTime.Today;
            DataContext = Model;
        }

        private void BrowseLogo_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Choose logo",
                Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files (*.*)|*.*"
            };
            if (!string.IsNullOrWhiteSpace(Model.LogoPath) && File.Exists(Model.LogoPath))
                dlg.InitialDirectory = Path.GetDirectoryName(Model.LogoPath);

            if (dlg.ShowDialog(this) != true)
                return;

            try
            {
                // OnLoad: the image is read now and the file is not kept locked.
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(dlg.FileName, UriKind.Absolute);
                image.EndInit();
                image.Freeze();

                Model.LogoImage = image;
                Model.LogoPath = dlg.FileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The logo could not be read: " + ex.Message, "Report cover",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ClearLogo_Click(object sender, RoutedEventArgs e)
        {
            Model.LogoPath = null;
            Model.LogoImage = null;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
