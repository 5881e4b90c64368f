/*
 * Hosts a Tekla import workflow and manages which running Tekla Structures target it talks to. The
 * workflow supplies the data context and does the picking, validation and session work. The window
 * holds the selected target and builds a new workflow when a different version is chosen, carrying
 * the current or initial session across the swap. After loading, a background-priority dispatcher
 * call checks the connection once and prompts for a target if none has a version. Button handlers
 * delegate to the workflow and report exceptions in message boxes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FemBeam.Connectors.Contracts;
using FemBeam.Connectors.Tekla;
using FemBeam.FloorLoads;
using FemBeam.Import.Models;

namespace FemBeam.Views
{
    public partial class TeklaImportWindow : Window
    {
        /// <summary>
        /// Replaced only through SetWorkflow, which also rebinds the data context.
        /// </summary>
        private ITeklaImportWorkflow _workflow;
        private TeklaConnectionTarget _selectedTarget;
        /// <summary>
        /// Ensures the deferred connection check is queued just once, even if Loaded is raised
        /// again.
        /// </summary>
        private bool _initialConnectionCheckQueued;
        /// <summary>
        /// True while the current workflow came from a versioned target or was injected. A later
        /// pick of the same version keeps that workflow instead of rebuilding it.
        /// </summary>
        private bool _connectorWorkflowRequested;
        /// <summary>
        /// Loaded into the workflow on Loaded, after a workflow swap when the old workflow has no
        /// session, and by Reuse Last Session.
        /// </summary>
        public TeklaImportSession InitialSession { get; set; }
        public bool WasAccepted { get; private set; }

        public TeklaImportWindow() : this(TeklaConnectionTarget.Disconnected())
        {
        }

        public TeklaImportWindow(TeklaConnectionTarget target)
        {
            InitializeComponent();
            // A null target becomes a disconnected one, which yields the unavailable workflow.
            _selectedTarget = target == null ? TeklaConnectionTarget.Disconnected() : target.Clone();
            SetWorkflow(CreateWorkflowForTarget(_selectedTarget));
            Loaded += TeklaImportWindow_Loaded;
            UpdateTargetText();
        }

        public TeklaImportWindow(ITeklaImportWorkflow workflow)
        {
            if (workflow == null)
                throw new ArgumentNullException(nameof(workflow));

            InitializeComponent();
            _selectedTarget = TeklaConnectionTarget.Disconnected();
            // An injected workflow counts as a connector workflow even though the target starts
            // disconnected, so the deferred check will prompt for a target.
            _connectorWorkflowRequested = true;
            SetWorkflow(workflow);
            Loaded += TeklaImportWindow_Loaded;
            UpdateTargetText();
        }

        public ITeklaImportWorkflow Workflow { get { return _workflow; } }

        public TeklaConnectionTarget SelectedTarget
        {
            // Callers get a clone rather than the stored instance.
            get { return _selectedTarget == null ? null : _selectedTarget.Clone(); }
        }

        private ITeklaImportWorkflow CreateWorkflowForTarget(TeklaConnectionTarget target)
        {
            // With no version, the window gets the unavailable workflow and clears the flag, so a
            // later pick of any version builds a real one.
            if (target == null || !target.HasVersion)
            {
                _connectorWorkflowRequested = false;
                return TeklaConnectorCompositionRoot.CreateUnavailableImportWorkflow();
            }

            _connectorWorkflowRequested = true;
            return TeklaConnectorCompositionRoot.CreateImportWorkflow(target);
        }

        private void SetWorkflow(ITeklaImportWorkflow workflow)
        {
            if (workflow == null)
                throw new ArgumentNullException(nameof(workflow));

            _workflow = workflow;
            DataContext = _workflow.BindingSource;
        }

        private void TeklaImportWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (InitialSession != null)
                _workflow.LoadExistingSession(InitialSession);

            if (_initialConnectionCheckQueued)
                return;

            _initialConnectionCheckQueued = true;
            // Background priority runs the check after the window has opened, so any selection
            // prompt appears over a visible window.
            Dispatcher.BeginInvoke(new Action(RefreshConnectionAfterWindowOpened), DispatcherPriority.Background);
        }

        private void RefreshConnectionAfterWindowOpened()
        {
            try
            {
                // If the prompt is cancelled or the version switch is refused, nothing is
                // configured or refreshed.
                if (_selectedTarget == null || !_selectedTarget.HasVersion)
                {
                    if (!TrySelectOrUpdateTarget())
                        return;
                }

                TeklaConnectorCompositionRoot.ConfigureTargetProcess(_selectedTarget);
                _workflow.RefreshConnectionState();
                UpdateTargetText();
            }
            catch (Exception ex)
            {
                // Errors from this unprompted check go to the workflow's status text rather than a
                // message box.
                _workflow.StatusText = "Tekla connection could not be checked: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns false when the chooser is cancelled or another connector version is already
        /// loaded. Returns true otherwise, including when the chosen entry has no version, which
        /// keeps the current target.
        /// </summary>
        private bool TrySelectOrUpdateTarget()
        {
            TeklaConnectionTarget selected;
            if (!TeklaTargetSelectionService.TryChooseTarget(this, out selected))
                return false;

            if (selected == null || !selected.HasVersion)
            {
                if (_selectedTarget == null)
                    _selectedTarget = TeklaConnectionTarget.Disconnected();

                UpdateTargetText();
                return true;
            }

            string loadedVersion = TeklaConnectorCompositionRoot.GetLoadedTargetVersion();
            // Once a connector version is loaded, another major version is refused. With 2025
            // loaded, choosing 2026 shows the restart notice and returns false without touching
            // the target.
            if (!string.IsNullOrWhiteSpace(loadedVersion) &&
                !string.Equals(loadedVersion, selected.MajorVersion, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    this,
                    "FemBeam has already loaded the Tekla Structures " + loadedVersion + " connector.\n\n" +
                        "Restart FemBeam before switching to Tekla Structures " + selected.MajorVersion + ".",
                    "Switch Tekla Structures version",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            // Computed before _selectedTarget is overwritten, because it compares the old target
            // with the new one.
            bool sameVersion = _selectedTarget != null &&
                string.Equals(_selectedTarget.MajorVersion, selected.MajorVersion, StringComparison.OrdinalIgnoreCase);
            _selectedTarget = selected.Clone();
            TeklaConnectorCompositionRoot.ConfigureTargetProcess(_selectedTarget);

            // Same major version with a connector workflow already in place: only the process
            // target is reconfigured and the existing workflow is kept.
            if (sameVersion && _connectorWorkflowRequested)
            {
                UpdateTargetText();
                return true;
            }

            // The old workflow's session is captured before the swap so work carries into the new
            // workflow, with InitialSession as the fallback.
            TeklaImportSession currentSession = _workflow == null ? null : _workflow.Session;
            ITeklaImportWorkflow nextWorkflow = TeklaConnectorCompositionRoot.CreateImportWorkflow(_selectedTarget);
            _connectorWorkflowRequested = true;
            SetWorkflow(nextWorkflow);

            if (currentSession != null)
                _workflow.LoadExistingSession(currentSession);
            else if (InitialSession != null)
                _workflow.LoadExistingSession(InitialSession);

            UpdateTargetText();
            return true;
        }

        private void UpdateTargetText()
        {
            if (TargetTeklaText == null)
                return;

            if (_selectedTarget == null || !_selectedTarget.HasVersion)
            {
                TargetTeklaText.Text = "Target: no running Tekla Structures 2025/2026 session selected";
                return;
            }

            // PID details appear only for a positive process id. For example, version 2025, PID
            // 1234 and three sessions reads "Target: Tekla Structures 2025 | PID 1234 | first
            // opened of 3 same-version sessions".
            string text = "Target: Tekla Structures " + _selectedTarget.MajorVersion;
            if (_selectedTarget.ProcessId > 0)
            {
                text += " | PID " + _selectedTarget.ProcessId;
                if (_selectedTarget.SameVersionSessionCount > 1)
                    text += " | first opened of " + _selectedTarget.SameVersionSessionCount + " same-version sessions";
            }

            TargetTeklaText.Text = text;
        }

        private void ChooseTekla_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!TrySelectOrUpdateTarget())
                    return;

                // The connection is rechecked whether the workflow was kept or replaced.
                _workflow.RefreshConnectionState();
                UpdateTargetText();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Choose Tekla Structures", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ReuseLastSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without InitialSession only a notice is shown, and the current session is left
                // as it is.
                if (InitialSession == null)
                {
                    MessageBox.Show(this, "No previous Tekla import session is available.", "Tekla Import",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                _workflow.LoadExistingSession(InitialSession);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Reuse Last Session", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RefreshConnection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Re-prompts when there is no versioned target or its known process is no longer
                // running. A target with ProcessId 0 is used as it is. If the prompt returns
                // false, the refresh stops.
                if ((_selectedTarget == null || !_selectedTarget.HasVersion ||
                     (_selectedTarget.ProcessId > 0 && !TeklaSessionDiscovery.IsTargetProcessRunning(_selectedTarget))) &&
                    !TrySelectOrUpdateTarget())
                    return;

                TeklaConnectorCompositionRoot.ConfigureTargetProcess(_selectedTarget);
                _workflow.RefreshConnectionState();
                UpdateTargetText();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Refresh Connection", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Picking, validation and cleanup buttons go through ExecuteWorkflowAction, which shows
        /// any exception under the button's caption.
        /// </summary>
        private void PickMainBeam_Click(object sender, RoutedEventArgs e)
        {
            ExecuteWorkflowAction(() => _workflow.PickMainBeam(), "Pick Main Beam");
        }

        private void PickSupports_Click(object sender, RoutedEventArgs e)
        {
            ExecuteWorkflowAction(() => _workflow.PickSupports(), "Pick Supports");
        }

        private void PickPointSupport_Click(object sender, RoutedEventArgs e)
        {
            ExecuteWorkflowAction(() => _workflow.PickPointSupport(), "Pick Point Support");
        }

        private void PickFloorElements_Click(object sender, RoutedEventArgs e)
        {
            ExecuteWorkflowAction(() => _workflow.PickFloorElements(), "Pick Floor Elements");
        }

        private void RemapFloorElements_Click(object sender, RoutedEventArgs e)
        {
            ExecuteWorkflowAction(() => _workflow.RemapFloorElements(), "Remap Floor Elements");
        }

        private void ValidatePreview_Click(object sender, RoutedEventArgs e)
        {
            ExecuteWorkflowAction(() => _workflow.ValidatePreview(), "Validate Preview");
        }

        private void ResetSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageBoxResult answer = MessageBox.Show(
                    this,
                    "Reset current import session and keep slab mapping rules?",
                    "Reset Session",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (answer == MessageBoxResult.Cancel)
                    return;

                // Yes passes true and No passes false, following the question about keeping slab
                // mapping rules. Cancel leaves the session untouched.
                _workflow.ResetSession(answer == MessageBoxResult.Yes);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Reset Session",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void RemoveDisabledSupports_Click(object sender, RoutedEventArgs e)
        {
            ExecuteWorkflowAction(() => _workflow.RemoveDisabledSupports(), "Remove Disabled Supports");
        }

        private void RemoveUnresolvedFloorElements_Click(object sender, RoutedEventArgs e)
        {
            ExecuteWorkflowAction(() => _workflow.RemoveUnresolvedFloorElements(), "Remove Unresolved Floor Elements");
        }

        private void RestoreDefaultRules_Click(object sender, RoutedEventArgs e)
        {
            ExecuteWorkflowAction(() => _workflow.ReplaceDefaultRules(), "Restore Default Rules");
        }
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is not set, so acceptance is reported only through WasAccepted.
            WasAccepted = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            WasAccepted = false;
            Close();
        }

        /// <summary>
        /// Runs one workflow action and shows any exception message under the given title. A failed
        /// action leaves the window open, with the workflow in whatever state the action reached.
        /// </summary>
        private void ExecuteWorkflowAction(Action action, string title)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            try
            {
                action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
