using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace FemBeam
{
    /// <summary>
    /// Project files (.fbd): Save, Save As and Open on the File menu write and read
    /// <see cref="FemBeamProjectDto"/> (schema version 12) as JSON; an opened file is restored through
    /// ApplyProjectSnapshot_Phase1_Core / _Phase2_UlsPerSpanCache. The recent files and the dirty flag
    /// (_currentFbdPath / _fbdDirty, shown in the title) follow every save and open.
    /// </summary>
    public partial class MainWindow
    {
        private const string ProjectFileFilter = "FemBeam project (*.fbd)|*.fbd|All files (*.*)|*.*";
        private const string ProjectFileExtension = ".fbd";

        private static readonly RecentFilesStore RecentProjectFiles = new RecentFilesStore("FemBeam", "recent_projects.txt", RecentFilesMax);

        private static readonly JsonSerializerSettings ProjectJsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        // ---------------------------------------------------------------------
        // File menu
        // ---------------------------------------------------------------------

        private void FileOpen_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmSaveChanges())
                return;

            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Open project",
                Filter = ProjectFileFilter,
                DefaultExt = ProjectFileExtension,
                CheckFileExists = true
            };

            if (!string.IsNullOrWhiteSpace(_currentFbdPath))
                dlg.InitialDirectory = Path.GetDirectoryName(_currentFbdPath);

            if (dlg.ShowDialog(this) != true)
                return;

            OpenProjectFromMenu(dlg.FileName);
        }

        private void FileSave_Click(object sender, RoutedEventArgs e)
        {
            SaveProjectFromMenu(false);
        }

        private void FileSaveAs_Click(object sender, RoutedEventArgs e)
        {
            SaveProjectFromMenu(true);
        }

        private void RecentFile_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            string path = item != null ? item.Tag as string : null;
            if (string.IsNullOrWhiteSpace(path))
                return;

            if (!File.Exists(path))
            {
                MessageBox.Show(this, "The file no longer exists:\n" + path, "Open project", MessageBoxButton.OK, MessageBoxImage.Warning);
                RecentProjectFiles.Remove(path);
                RefreshRecentFilesMenu();
                return;
            }

            if (!ConfirmSaveChanges())
                return;

            OpenProjectFromMenu(path);
        }

        /// <summary>Asks to save unsaved changes before closing the program.</summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!e.Cancel && !ConfirmSaveChanges())
                e.Cancel = true;

            base.OnClosing(e);
        }

        // ---------------------------------------------------------------------
        // Open
        // ---------------------------------------------------------------------

        /// <summary>
        /// Opens a project file: reads the DTO and restores it into the window. Also the open-by-path method
        /// that InitializeStartupUi calls (by reflection) for a file given on the command line; errors are
        /// thrown to the caller, which shows them.
        /// </summary>
        public void OpenProject(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("No project file was given.", nameof(path));

            string fullPath = Path.GetFullPath(path);
            FemBeamProjectDto dto = ReadProjectFile(fullPath);

            CommitAllMainGridsEditsSafe();

            ApplyProjectSnapshot_Phase1_Core(dto);
            ApplyProjectSnapshot_Phase2_UlsPerSpanCache(dto);

            SyncSpanUiFromCurrentSpans();
            RefreshViewsAndBindings();
            RefreshAnalysisCaseComboItems();
            RehookDirtyTracking();
            SyncMaxElementLengthBox();

            try { Design?.NotifyProjectLoadedFromMainWindow(); } catch { }

            _currentFbdPath = fullPath;
            RecentProjectFiles.Add(fullPath);
            RefreshRecentFilesMenu();
            MarkProjectCleanWhenIdle();
        }

        private static FemBeamProjectDto ReadProjectFile(string fullPath)
        {
            string json = File.ReadAllText(fullPath, Encoding.UTF8);
            FemBeamProjectDto dto = JsonConvert.DeserializeObject<FemBeamProjectDto>(json, ProjectJsonSettings);
            if (dto == null)
                throw new InvalidDataException("The file holds no FemBeam project: " + fullPath);

            return dto;
        }

        private void OpenProjectFromMenu(string path)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                OpenProject(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The project could not be opened:\n" + path + "\n\n" + ex.Message, "Open project",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        // ---------------------------------------------------------------------
        // Save
        // ---------------------------------------------------------------------

        /// <summary>Saves to the current file, or asks for one (Save As, or a project never saved).</summary>
        private bool SaveProjectFromMenu(bool askForPath)
        {
            string path = _currentFbdPath;
            if (askForPath || string.IsNullOrWhiteSpace(path))
            {
                SaveFileDialog dlg = new SaveFileDialog
                {
                    Title = "Save project",
                    Filter = ProjectFileFilter,
                    DefaultExt = ProjectFileExtension,
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = string.IsNullOrWhiteSpace(path) ? "FemBeam project" + ProjectFileExtension : Path.GetFileName(path)
                };

                if (!string.IsNullOrWhiteSpace(path))
                    dlg.InitialDirectory = Path.GetDirectoryName(path);

                if (dlg.ShowDialog(this) != true)
                    return false;

                path = dlg.FileName;
            }

            try
            {
                SaveProject(path);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The project could not be saved:\n" + path + "\n\n" + ex.Message, "Save project",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>Writes the project to a file (through a temporary file, so a failed write keeps the old one).</summary>
        private void SaveProject(string path)
        {
            TryCommitAllGridsEdits_NoThrow();

            string fullPath = Path.GetFullPath(path);
            // BuildProjectSnapshot (MainWindow.Members.Snapshot.cs) is the mirror of ApplyProjectSnapshot_*.
            string json = JsonConvert.SerializeObject(BuildProjectSnapshot(), ProjectJsonSettings);

            string tempPath = fullPath + ".tmp";
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            File.Move(tempPath, fullPath, true);

            _currentFbdPath = fullPath;
            RecentProjectFiles.Add(fullPath);
            RefreshRecentFilesMenu();
            SetFbdDirty(false);
            UpdateWindowTitle();
        }

        // ---------------------------------------------------------------------
        // Dirty flag and recent files
        // ---------------------------------------------------------------------

        /// <summary>Unsaved changes: Yes saves (false when that is cancelled or fails), No discards, Cancel stops.</summary>
        private bool ConfirmSaveChanges()
        {
            if (!_fbdDirty)
                return true;

            string name = string.IsNullOrWhiteSpace(_currentFbdPath) ? "the new project" : Path.GetFileName(_currentFbdPath);
            MessageBoxResult answer = MessageBox.Show(this,
                "Save the changes to " + name + "?",
                "FemBeam",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (answer == MessageBoxResult.Cancel)
                return false;

            if (answer == MessageBoxResult.No)
                return true;

            return SaveProjectFromMenu(false);
        }

        /// <summary>
        /// Start-up and an opened file queue refreshes that touch the rows; once the window is idle the model is
        /// the one on disk (or the new one), so the project counts as unchanged.
        /// </summary>
        private void MarkProjectCleanWhenIdle()
        {
            SetFbdDirty(false);
            UpdateWindowTitle();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                SetFbdDirty(false);
                UpdateWindowTitle();
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Hooks the dirty tracking to the model's collections and their rows (again after a project is
        /// restored, since that replaces the material list). InitializeStartupUi calls it by name.
        /// </summary>
        private void RehookDirtyTracking()
        {
            HookDirtyCollection(_supportInputs);
            HookDirtyCollection(_pointLoadInputs);
            HookDirtyCollection(_distLoadInputs);
            HookDirtyCollection(_simpleUdlInputs);
            HookDirtyCollection(_cases);
            HookDirtyCollection(_combinations);
            HookDirtyCollection(_floorSlabs);
            HookDirtyCollection(_floorTransverseBeams);
            HookDirtyCollection(_floorPointLoads);
            HookDirtyCollection(_floorLineLoads);
            HookDirtyCollection(_floorAreaLoads);
            HookDirtyCollection(MaterialOptions);
            HookSpanProfilesDirtyTracking();
        }

        private void RefreshRecentFilesMenu()
        {
            if (RecentFilesMenuItem == null)
                return;

            RecentFilesMenuItem.Items.Clear();

            List<string> paths = RecentProjectFiles.Load();
            for (int i = 0; i < paths.Count; i++)
            {
                MenuItem item = new MenuItem
                {
                    Header = new TextBlock { Text = paths[i] },
                    Tag = paths[i]
                };
                item.Click += RecentFile_Click;
                RecentFilesMenuItem.Items.Add(item);
            }

            RecentFilesMenuItem.IsEnabled = paths.Count > 0;
        }
    }
}
