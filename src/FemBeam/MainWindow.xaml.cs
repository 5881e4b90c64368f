using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using FemBeam.BeamGeometry;
using FemBeam.Connectors.Tekla;
using FemBeam.CoreModel;
using FemBeam.Views;
using ZennoDor.SectionLibrary;

namespace FemBeam
{
    /// <summary>
    /// The main window: its constructor and start-up path, the section catalogue it loads, and the menu
    /// items that open the windows nothing else opens (Tekla import, user options, section families).
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string SectionLibraryFolderName = "Profiles_Lib";
        private const string SectionLibraryFileName = "ZennoDorSections.json";
        private const string SectionLibraryPathKey = "SectionLibraryPath";

        public MainWindow()
        {
            ReadStartupFileFromApplication();

            _cases = new ObservableCollection<LoadCase>();
            _combinations = new ObservableCollection<LoadCombination>();
            _pointLoadInputs = new ObservableCollection<PointLoadInput>();
            _distLoadInputs = new ObservableCollection<DistLoadInput>();
            _simpleUdlInputs = new ObservableCollection<SimpleUdlInput>();
            _supportInputs = new ObservableCollection<SupportInput>();
            _materialOptions = new ObservableCollection<SteelMaterial>();
            _loadsFilterPredicate = FilterLoadsPredicate;

            InitializeComponent();

            _renderer = new FemBeam.Rendering.BeamRenderer(PlotCanvas);
            PlotCanvas.RenderTransform = _canvasTransform;

            PointLoadsView = CollectionViewSource.GetDefaultView(_pointLoadInputs);
            DistLoadsView = CollectionViewSource.GetDefaultView(_distLoadInputs);
            SimpleUdlView = CollectionViewSource.GetDefaultView(_simpleUdlInputs);
            DesignSituationCombo.ItemsSource = Enum.GetValues(typeof(SlsDeflectionSituation));

            DataContext = this;

            _cases.CollectionChanged += Cases_CollectionChanged;
            RehookDirtyTracking();

            Loaded += MainWindow_Loaded;
            Loaded += Window_Loaded;

            // The preferred start-up section goes into a new model only, never into a project opened at the start.
            if (!_startupFilePending)
                Loaded += MainWindow_ApplyPreferenceDefaultSectionAfterStartupLoaded;

            InitOverlayDefaults();

            bool newProject = !_startupFilePending;
            if (newProject)
                EnsureStartupMaterial();

            InitializeStartupUi();

            // The user's default loading (permanent and variable UDL) goes on a new model once it is shown.
            if (newProject)
                Dispatcher.BeginInvoke(new Action(AddDefaultSimpleUdls_FirstBeam), DispatcherPriority.Loaded);

            SyncMaxElementLengthBox();
            RefreshRecentFilesMenu();
            MarkProjectCleanWhenIdle();
        }

        /// <summary>The project file given on the command line (App puts it in Application.Properties).</summary>
        private void ReadStartupFileFromApplication()
        {
            _startupFilePath = null;
            _startupFilePending = false;

            Application app = Application.Current;
            if (app == null || app.Properties == null || !app.Properties.Contains("StartupFilePath"))
                return;

            string path = app.Properties["StartupFilePath"] as string;
            if (string.IsNullOrWhiteSpace(path))
                return;

            _startupFilePath = path.Trim().Trim('"');
            _startupFilePending = true;
        }

        /// <summary>The element length box shows the model's value (after start-up, an opened project, new options).</summary>
        private void SyncMaxElementLengthBox()
        {
            if (MaxElemLenTextBox != null)
                MaxElemLenTextBox.Text = MaxElementLength.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A new model starts with the user's default material (S355 when none is set) in the project's
        /// material list; a project file brings its own list.
        /// </summary>
        private void EnsureStartupMaterial()
        {
            if (MaterialOptions.Count == 0)
            {
                string name = ResolveDefaultMaterialNameForNewProject(LoadUserOptionsSettingsSafe());
                MaterialOptions.Add(new SteelMaterial
                {
                    Name = name,
                    StrengthClass = name
                });
            }

            if (SelectedMaterial == null)
                SelectedMaterial = MaterialOptions[0];
        }

        // ---------------------------------------------------------------------
        // Section catalogue
        // ---------------------------------------------------------------------

        /// <summary>
        /// Reads the section catalogue (Application.Properties["SectionLibraryPath"], else
        /// Profiles_Lib/ZennoDorSections.json beside the program) into steel profiles for the profile list.
        /// </summary>
        private List<SteelProfile> LoadSteelProfilesFromZennoDorLibrary()
        {
            string path = ResolveSectionLibraryPath();
            if (path == null)
            {
                throw new FileNotFoundException(
                    "The section catalogue was not found: " +
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SectionLibraryFolderName, SectionLibraryFileName),
                    SectionLibraryFileName);
            }

            _sectionLibraryRepository = SectionLibraryRepository.Load(path);

            Application app = Application.Current;
            if (app != null && app.Properties != null)
                app.Properties[SectionLibraryPathKey] = _sectionLibraryRepository.SourcePath;

            return ZennoDorSteelProfileFactory.CreateAll(_sectionLibraryRepository);
        }

        private static string ResolveSectionLibraryPath()
        {
            Application app = Application.Current;
            string configured = app != null && app.Properties != null
                ? app.Properties[SectionLibraryPathKey] as string
                : null;
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
                return configured;

            string besideApp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SectionLibraryFolderName, SectionLibraryFileName);
            return File.Exists(besideApp) ? besideApp : null;
        }

        // ---------------------------------------------------------------------
        // Display options of the plot (checkboxes and text boxes of the overlay panel)
        // ---------------------------------------------------------------------

        private void DisplayOptions_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
                return;

            ApplyDiagramSettingsFromUI();
        }

        // ---------------------------------------------------------------------
        // Windows opened from the menu
        // ---------------------------------------------------------------------

        /// <summary>Tekla import: the import window, then the accepted session is committed to the model.</summary>
        private void FileTeklaImport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TeklaImportWindow window = new TeklaImportWindow(_lastTeklaConnectionTarget ?? TeklaConnectionTarget.Disconnected())
                {
                    Owner = this,
                    InitialSession = ToRuntimeTeklaImportSession(_lastTeklaImportSession)
                };

                _teklaImportWindow = window;
                window.ShowDialog();

                _lastTeklaConnectionTarget = window.SelectedTarget;

                FemBeam.Import.Models.TeklaImportSession session = window.Workflow != null ? window.Workflow.Session : null;
                if (!window.WasAccepted || session == null || session.Beam == null)
                    return;

                CommitTeklaImportSession(session);
                _lastTeklaImportSession = CloneTeklaImportSession(session);
                MarkProjectDirty();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Tekla import", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>User options: the settings are saved as the user's defaults and applied to this session.</summary>
        private void UserOptions_Click(object sender, RoutedEventArgs e)
        {
            FemBeam.Preferences.UserOptionsSettings settings = LoadUserOptionsSettingsSafe();

            IEnumerable<string> sectionNames = (SteelProfiles ?? new ObservableCollection<SteelProfile>())
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Profile))
                .Select(p => p.Profile);
            IEnumerable<string> materialNames = (MaterialOptions ?? new ObservableCollection<SteelMaterial>())
                .Where(m => m != null && !string.IsNullOrWhiteSpace(m.Name))
                .Select(m => m.Name);

            UserOptionsWindow window = new UserOptionsWindow(settings, sectionNames, materialNames) { Owner = this };
            if (window.ShowDialog() != true || window.Settings == null)
                return;

            FemBeam.Preferences.UserOptionsSettings result = window.Settings;
            if (window.SaveCurrentAsDefaultsRequested)
            {
                CaptureCurrentDefaultLoads(result);
                CaptureCurrentDisplayOptions(result);
            }

            result.Normalize();
            try
            {
                result.Save(FemBeam.Preferences.UserOptionsSettings.DefaultPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The options could not be saved:\n" + ex.Message, "User options",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            ApplyUserOptionsToCurrentSession(result);
            ApplyDisplayPreferencesFromUserOptions(result);
            SyncMaxElementLengthBox();
            SaveUserPrefsSafe();
            RequestAutoRecalc();
        }

        /// <summary>Section families shown in the profile list (one window, kept open beside the main window).</summary>
        private void SectionFamilyFilter_Click(object sender, RoutedEventArgs e)
        {
            if (_sectionFamilyFilterWindow != null && _sectionFamilyFilterWindow.IsLoaded)
            {
                _sectionFamilyFilterWindow.Activate();
                return;
            }

            _sectionFamilyFilterWindow = new SectionFamilyFilterWindow(this);
            _sectionFamilyFilterWindow.Closed += (s, args) => _sectionFamilyFilterWindow = null;
            _sectionFamilyFilterWindow.Show();
        }

        /// <summary>The stored combination sets of the project (save, load, delete whole combination lists).</summary>
        private void StoredCombinationSets_Click(object sender, RoutedEventArgs e)
        {
            ShowStoredCombinationSetsManager();
        }

        private void FileExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
