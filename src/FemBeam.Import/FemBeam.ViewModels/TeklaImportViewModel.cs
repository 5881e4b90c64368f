/*
 * Holds one import session and edits it through TeklaImportSessionBuilder, which picks objects
 * over the adapter, maps slabs, removes entries and builds previews, and through
 * FemBeamImportCommitService, which validates. Each pick method first refreshes the connection and
 * stops when it is not connected. The pick, remap, reset, remove and rule methods then call
 * OnSessionChanged, which clears LastValidationResult, so ValidatePreview has to run again after
 * such edits. Status messages compare list counts before and after each builder call and end with
 * a summary built from a fresh preview.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using FemBeam.Import.Abstractions;
using FemBeam.Import.Common;
using FemBeam.Import.Models;
using FemBeam.Import.Tekla;

namespace FemBeam.ViewModels
{
    /// <summary>
    /// Binding source of the Tekla import window. It runs the import session through the
    /// session builder (picking, slab mapping) over the connector's import adapter, validates
    /// it before commit and reports each step in <see cref="StatusText"/>.
    /// </summary>
    public sealed class TeklaImportViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// RefreshConnectionState removes every issue with this code (any case) and adds one only
        /// when disconnected, so after a refresh at most one such issue remains.
        /// </summary>
        private const string NotConnectedIssueCode = "TEKLA_NOT_CONNECTED";

        private readonly ITeklaImportAdapter _adapter;
        private readonly TeklaImportSessionBuilder _builder;
        private readonly FemBeamImportCommitService _commitService;
        private TeklaImportSession _session;
        private TeklaImportResult _lastValidationResult;
        private bool _isConnected;
        private string _statusText;

        public TeklaImportViewModel(ITeklaImportAdapter adapter)
        {
            if (adapter == null)
                throw new ArgumentNullException("adapter");

            _adapter = adapter;
            // The builder uses the same adapter, so connection checks and picks go through one
            // connector.
            _builder = new TeklaImportSessionBuilder(adapter);
            _commitService = new FemBeamImportCommitService();
            _session = _builder.CreateEmptySession(true);
            _statusText = "Not connected yet (" + adapter.DisplayName + "). Click Refresh Connection.";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public TeklaImportSession Session
        {
            get { return _session; }
        }

        public TeklaImportResult LastValidationResult
        {
            get { return _lastValidationResult; }
            // Null means the session has not been validated since its last change through
            // OnSessionChanged.
            private set
            {
                _lastValidationResult = value;
                OnPropertyChanged("LastValidationResult");
            }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            private set
            {
                _isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        public string StatusText
        {
            get { return _statusText; }
            set
            {
                // Null is stored as empty, so bindings never receive null.
                _statusText = value ?? string.Empty;
                OnPropertyChanged("StatusText");
            }
        }

        public void LoadExistingSession(TeklaImportSession session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            // A session restored from a project file carries no slab mapping rules.
            if (session.SlabMappingRules.Count == 0)
                session.SlabMappingRules.AddRange(TeklaImportDefaults.CreateDefaultSlabRules());

            // The given object becomes the live session and is edited in place by later calls;
            // default rules were added to this same object.
            _session = session;
            OnSessionChanged();
            StatusText = "Loaded import session: " + DescribeSession() + ".";
        }

        public void RefreshConnectionState()
        {
            string error;
            bool connected = _builder.TryConnect(out error);
            IsConnected = connected;

            // Old not-connected issues are dropped whatever the outcome, so a successful reconnect
            // clears the earlier error.
            _session.Issues.RemoveAll(delegate (ImportIssue x)
            {
                return x != null && string.Equals(x.Code, NotConnectedIssueCode, StringComparison.OrdinalIgnoreCase);
            });

            if (connected)
            {
                StatusText = "Connected through " + _adapter.DisplayName + ".";
                return;
            }

            // A null or blank error gives the default text; otherwise the trimmed error is used
            // both as the issue message and as the status.
            string message = string.IsNullOrWhiteSpace(error) ? "Tekla Structures is not connected." : error.Trim();
            _session.Issues.Add(new ImportIssue
            {
                Severity = ImportIssueSeverity.Error,
                Code = NotConnectedIssueCode,
                Message = message
            });
            StatusText = message;
        }

        public void PickMainBeam()
        {
            if (!EnsureConnected())
                return;

            // The builder writes the picked beam into the session, so it is read back from there
            // rather than returned.
            _builder.PickAndSetMainBeam(_session);
            ImportedBeamDto beam = _session.Beam;
            OnSessionChanged();

            // A beam without a source id counts as nothing read, but its issues, if any, still
            // reach the status.
            if (beam == null || string.IsNullOrWhiteSpace(beam.SourceObjectId))
            {
                StatusText = "No main beam was read." + DescribeIssues(beam == null ? null : beam.Issues);
                return;
            }

            // The length is rounded to whole millimetres, so 5999.6 is shown as 6000.
            StatusText = "Main beam " + beam.Profile + " (id " + beam.SourceObjectId + "), " +
                beam.LengthMm.ToString("0", CultureInfo.InvariantCulture) + " mm long." +
                DescribeIssues(beam.Issues) + " Session: " + DescribeSession() + ".";
        }

        public void PickSupports()
        {
            if (!EnsureConnected())
                return;

            // Supports are appended, so the count before the call marks where the new ones start.
            // For example, 3 before and 5 after reports 2 supports with only their issues.
            int before = _session.Supports.Count;
            _builder.PickAndAppendSupports(_session);
            OnSessionChanged();
            StatusText = DescribeAdded(_session.Supports.Skip(before).SelectMany(x => x.Issues), _session.Supports.Count - before, "support(s)");
        }

        public void PickPointSupport()
        {
            if (!EnsureConnected())
                return;

            int before = _session.Supports.Count;
            _builder.PickAndAppendPointSupport(_session);
            OnSessionChanged();
            StatusText = DescribeAdded(_session.Supports.Skip(before).SelectMany(x => x.Issues), _session.Supports.Count - before, "point support(s)");
        }

        public void PickFloorElements()
        {
            if (!EnsureConnected())
                return;

            int before = _session.FloorElements.Count;
            _builder.PickAndAppendFloorElements(_session);
            OnSessionChanged();
            List<ImportedFloorElementDto> added = _session.FloorElements.Skip(before).ToList();
            // An element's issues also include those of its mapping result, when there is one.
            IEnumerable<ImportIssue> issues = added.SelectMany(x => x.MappingResult == null ? x.Issues : x.Issues.Concat(x.MappingResult.Issues));
            StatusText = DescribeAdded(issues, added.Count, "floor element(s)");
        }

        /// <summary>
        /// Unlike the pick methods, this does not refresh the connection first.
        /// </summary>
        public void RemapFloorElements()
        {
            _builder.ApplyMappingToAllFloorElements(_session);
            OnSessionChanged();
            StatusText = "Floor elements were mapped again. Session: " + DescribeSession() + ".";
        }

        public void ValidatePreview()
        {
            // The result is kept until the next OnSessionChanged clears it.
            TeklaImportResult result = _commitService.ValidateBeforeCommit(_session);
            LastValidationResult = result;
            StatusText = result.Message + DescribeIssues(result.Issues);
        }

        public void ResetSession(bool keepRules)
        {
            _builder.ResetSessionData(_session, keepRules);
            OnSessionChanged();
            StatusText = keepRules
                ? "The import session was reset; the slab mapping rules were kept."
                : "The import session and its slab mapping rules were reset; use Restore Default Rules to map floor elements.";
        }

        public void RemoveDisabledSupports()
        {
            // The number removed is the drop in count: 7 before and 4 after reports 3 removed.
            int before = _session.Supports.Count;
            _builder.RemoveDisabledSupports(_session);
            OnSessionChanged();
            StatusText = (before - _session.Supports.Count).ToString(CultureInfo.InvariantCulture) +
                " disabled or ignored support(s) removed. Session: " + DescribeSession() + ".";
        }

        public void RemoveUnresolvedFloorElements()
        {
            int before = _session.FloorElements.Count;
            _builder.RemoveUnresolvedFloorElements(_session);
            OnSessionChanged();
            StatusText = (before - _session.FloorElements.Count).ToString(CultureInfo.InvariantCulture) +
                " unresolved floor element(s) removed. Session: " + DescribeSession() + ".";
        }

        public void ReplaceDefaultRules()
        {
            _builder.ReplaceSlabMappingRules(_session, TeklaImportDefaults.CreateDefaultSlabRules(), true);
            OnSessionChanged();
            StatusText = "Default slab mapping rules restored (" + _session.SlabMappingRules.Count.ToString(CultureInfo.InvariantCulture) +
                " rules). Session: " + DescribeSession() + ".";
        }

        /// <summary>
        /// The session is not marked as changed here, so LastValidationResult is kept. errorMessage
        /// comes from the builder unchanged.
        /// </summary>
        public bool TryUpdateBeamProfile(string sourceObjectId, string profileString, out string errorMessage)
        {
            bool updated = _builder.TryUpdateBeamProfile(sourceObjectId, profileString, out errorMessage);
            StatusText = updated
                ? "Tekla beam " + sourceObjectId + " now has profile " + profileString + "."
                : "The Tekla beam profile was not updated: " + errorMessage;
            return updated;
        }

        /// <summary>
        /// The state is refreshed on every call, so each pick updates IsConnected and the
        /// not-connected issue before it proceeds.
        /// </summary>
        private bool EnsureConnected()
        {
            RefreshConnectionState();
            return _isConnected;
        }

        private void OnSessionChanged()
        {
            // The session changed after the last validation: it must be validated again.
            LastValidationResult = null;
            // Raised even though the reference is often the same object, so that bindings re-read
            // its edited contents.
            OnPropertyChanged("Session");
        }

        /// <summary>
        /// The result reads like "2 support(s) read.", followed by the issues and the session
        /// summary.
        /// </summary>
        private string DescribeAdded(IEnumerable<ImportIssue> issues, int count, string what)
        {
            return count.ToString(CultureInfo.InvariantCulture) + " " + what + " read." +
                DescribeIssues(issues) + " Session: " + DescribeSession() + ".";
        }

        private string DescribeSession()
        {
            // A preview is built on each call. The counts come from it, giving text such as "no
            // beam, 2 of 3 supports enabled, 0 of 0 floor elements mapped, 1 issue(s)".
            TeklaImportPreview preview = _builder.BuildPreview(_session);
            string beam = preview.Beam == null || string.IsNullOrWhiteSpace(preview.Beam.SourceObjectId)
                ? "no beam"
                : "beam " + preview.Beam.SourceObjectId + " " + preview.Beam.Profile;

            return beam + ", " +
                preview.EnabledSupportCount.ToString(CultureInfo.InvariantCulture) + " of " +
                preview.Supports.Count.ToString(CultureInfo.InvariantCulture) + " supports enabled, " +
                preview.ResolvedFloorElementCount.ToString(CultureInfo.InvariantCulture) + " of " +
                preview.FloorElements.Count.ToString(CultureInfo.InvariantCulture) + " floor elements mapped, " +
                preview.Issues.Count.ToString(CultureInfo.InvariantCulture) + " issue(s)";
        }

        /// <summary>
        /// Null or empty input gives an empty string. Otherwise each non-null issue's text is
        /// joined with spaces behind one leading space, so the result can follow a sentence
        /// directly.
        /// </summary>
        private static string DescribeIssues(IEnumerable<ImportIssue> issues)
        {
            List<string> lines = issues == null
                ? new List<string>()
                : issues.Where(x => x != null).Select(x => x.ToString()).ToList();

            return lines.Count == 0 ? string.Empty : " " + string.Join(" ", lines);
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
