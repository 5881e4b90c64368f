/*
 * Holds the state behind the temporary-structure window and raises change notifications for the
 * bindings. The constructor keeps the beam and the non-null combinations, selects the first
 * combination, and builds an input that PlaceProps lays out as one prop per span. Edits reach the
 * input through its setter, the two position-text properties and the template and line-load
 * commands. Run passes the beam, the input and the chosen combinations to a new runner;
 * RestoreLastResult then refills the result list and selects a governing result, and that
 * selection refills the five result tables. SaveSessionState stores the input, the combination
 * name, the result, the summary lines and the display options together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using FemBeam.FrameEngine.Core;
using FemBeam.TemporaryStructures.Input;
using FemBeam.TemporaryStructures.Mapping;
using FemBeam.TemporaryStructures.Results;
using FemBeam.TemporaryStructures.Solving;
using FemBeam.TemporaryStructures.Templates;

namespace FemBeam.TemporaryStructuresUi
{
    /// <summary>
    /// State of the temporary-structure window: the beam and its combinations, the input being
    /// edited, the panels and drawing options, and the results of the last run.
    /// </summary>
    public sealed class TemporaryStructureViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Set only in the constructor and normalized there; layout, preview, run and the new-load
        /// defaults all read its length and span boundaries.
        /// </summary>
        private readonly FemBeamFrameModelDto _beam;
        /// <summary>
        /// A single builder is reused for every preview, while Run creates a new runner each time.
        /// </summary>
        private readonly TemporaryStructureTemplateBuilder _builder = new TemporaryStructureTemplateBuilder();
        private TemporaryStructureInput _input;
        private FemBeamLoadCombinationDto _selectedCombination;
        private TemporaryStructureRunResult _lastResult;
        private TemporaryCombinationResult _selectedResultView;

        /// <summary>
        /// Panel flags start expanded or visible; of the drawing flags, only profiles, loads,
        /// reactions and prop forces start shown.
        /// </summary>
        private bool _templateExpanded = true;
        private bool _templateParametersExpanded = true;
        private bool _geometryExpanded = true;
        private bool _constructionStagesExpanded = true;
        private bool _profilesExpanded = true;
        private bool _connectionsSupportsExpanded = true;
        private bool _inputPanelVisible = true;
        private bool _resultsPanelVisible = true;
        private bool _showNodeLabels;
        private string _nodeLabelMode = "N1";
        private bool _showMemberIds;
        private bool _showProfiles = true;
        private bool _showLoads = true;
        private bool _showReactions = true;
        private bool _showPropForces = true;
        private bool _showBeamSummaries;
        private bool _showLegend;
        private bool _showAnalysisMesh;

        public TemporaryStructureViewModel(FemBeamFrameModelDto beam, IEnumerable<FemBeamLoadCombinationDto> combinations)
        {
            _beam = beam ?? throw new ArgumentNullException(nameof(beam));
            _beam.Normalize();

            // Null entries are dropped here, so later name lookups never meet a null combination.
            // With none given, the selection starts null and Run falls back to the whole, empty
            // list.
            Combinations = new ObservableCollection<FemBeamLoadCombinationDto>((combinations ?? Enumerable.Empty<FemBeamLoadCombinationDto>()).Where(c => c != null));
            _selectedCombination = Combinations.FirstOrDefault();

            // A fresh input asks for one prop per span; with a count of 1, PlaceProps puts each
            // prop at its span's midpoint, so spans 0 to 4 and 4 to 10 give 2 and 7.
            _input = new TemporaryStructureInput { TemplateKind = TemporaryStructureTemplateKind.UniformPropsPerSpan, UniformPropCount = 1 };
            PlaceProps(_input);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public FemBeamFrameModelDto Beam => _beam;

        public ObservableCollection<FemBeamLoadCombinationDto> Combinations { get; }

        public FemBeamLoadCombinationDto SelectedCombination
        {
            get => _selectedCombination;
            set => Set(ref _selectedCombination, value);
        }

        /// <summary>The input being edited. Changing it marks the drawing as out of date.</summary>
        public TemporaryStructureInput Input
        {
            get => _input;
            set
            {
                // Null is replaced by an empty input, so Input is never null and the getters below
                // can read it without checks.
                Set(ref _input, value ?? new TemporaryStructureInput());
                // These two are raised even when Set saw the same object and returned early, so
                // the text boxes refresh after the edited input is reassigned.
                OnPropertyChanged(nameof(PropPositionsText));
                OnPropertyChanged(nameof(ExtraLowerBeamSupportPositionsText));
            }
        }

        /// <summary>The prop positions of the Custom template (m), as text separated by spaces, commas or semicolons.</summary>
        public string PropPositionsText
        {
            get => FormatPositions(Input.PropPositions_m);
            set
            {
                // The parsed list replaces the positions as typed: it is not sorted, Normalize is
                // not called here, and only this text property is re-notified, not Input.
                Input.PropPositions_m = ParsePositions(value);
                OnPropertyChanged(nameof(PropPositionsText));
            }
        }

        /// <summary>Positions of the extra roller supports under the lower beam (m), as text separated by spaces, commas or semicolons.</summary>
        public string ExtraLowerBeamSupportPositionsText
        {
            get => FormatPositions(Input.ExtraLowerBeamSupportPositions_m);
            set
            {
                // Same parsing as the prop positions: bad tokens are dropped and the list is
                // stored unsorted.
                Input.ExtraLowerBeamSupportPositions_m = ParsePositions(value);
                OnPropertyChanged(nameof(ExtraLowerBeamSupportPositionsText));
            }
        }

        public ObservableCollection<TemporaryCombinationResult> ResultViews { get; } = new ObservableCollection<TemporaryCombinationResult>();

        public ObservableCollection<TemporaryContactForceResult> ContactForces { get; } = new ObservableCollection<TemporaryContactForceResult>();

        public ObservableCollection<TemporaryMemberForceSummary> MemberForces { get; } = new ObservableCollection<TemporaryMemberForceSummary>();

        public ObservableCollection<TemporarySupportReactionSummary> BaseReactions { get; } = new ObservableCollection<TemporarySupportReactionSummary>();

        public ObservableCollection<TemporaryNodeDisplacementSummary> Displacements { get; } = new ObservableCollection<TemporaryNodeDisplacementSummary>();

        public ObservableCollection<string> Warnings { get; } = new ObservableCollection<string>();

        public TemporaryStructureRunResult LastResult
        {
            get => _lastResult;
            private set => Set(ref _lastResult, value);
        }

        /// <summary>The stage or combination result picked in the result list; its tables fill the result tabs.</summary>
        public TemporaryCombinationResult SelectedResultView
        {
            get => _selectedResultView;
            set
            {
                // Stops when Set reports no change, so picking the current result again does not
                // rebuild the tables.
                if (!Set(ref _selectedResultView, value)) return;
                FillResultTables();
                // SelectedCombinationResult is computed from this field, so it needs its own
                // notification.
                OnPropertyChanged(nameof(SelectedCombinationResult));
            }
        }

        public TemporaryCombinationResult SelectedCombinationResult => _selectedResultView;

        public bool TemplateExpanded { get => _templateExpanded; set => Set(ref _templateExpanded, value); }

        public bool TemplateParametersExpanded { get => _templateParametersExpanded; set => Set(ref _templateParametersExpanded, value); }

        public bool GeometryExpanded { get => _geometryExpanded; set => Set(ref _geometryExpanded, value); }

        public bool ConstructionStagesExpanded { get => _constructionStagesExpanded; set => Set(ref _constructionStagesExpanded, value); }

        public bool ProfilesExpanded { get => _profilesExpanded; set => Set(ref _profilesExpanded, value); }

        public bool ConnectionsSupportsExpanded { get => _connectionsSupportsExpanded; set => Set(ref _connectionsSupportsExpanded, value); }

        public bool InputPanelVisible { get => _inputPanelVisible; set => Set(ref _inputPanelVisible, value); }

        public bool ResultsPanelVisible { get => _resultsPanelVisible; set => Set(ref _resultsPanelVisible, value); }

        public bool ShowNodeLabels { get => _showNodeLabels; set => Set(ref _showNodeLabels, value); }

        /// <summary>
        /// Null or blank falls back to "N1", the starting mode, so a stored empty mode restores the
        /// default.
        /// </summary>
        public string NodeLabelMode { get => _nodeLabelMode; set => Set(ref _nodeLabelMode, string.IsNullOrWhiteSpace(value) ? "N1" : value); }

        public bool ShowMemberIds { get => _showMemberIds; set => Set(ref _showMemberIds, value); }

        public bool ShowProfiles { get => _showProfiles; set => Set(ref _showProfiles, value); }

        public bool ShowLoads { get => _showLoads; set => Set(ref _showLoads, value); }

        public bool ShowReactions { get => _showReactions; set => Set(ref _showReactions, value); }

        public bool ShowPropForces { get => _showPropForces; set => Set(ref _showPropForces, value); }

        public bool ShowBeamSummaries { get => _showBeamSummaries; set => Set(ref _showBeamSummaries, value); }

        public bool ShowLegend { get => _showLegend; set => Set(ref _showLegend, value); }

        /// <summary>Draw the split analysis model instead of the template model.</summary>
        public bool ShowAnalysisMesh { get => _showAnalysisMesh; set => Set(ref _showAnalysisMesh, value); }

        /// <summary>Takes over a stored input and selects the combination of that name, if the beam has it.</summary>
        public void ApplyInput(TemporaryStructureInput input, string combinationName)
        {
            // A null input is ignored and the selection is left as it was.
            if (input == null) return;
            // Goes through the Input setter, so the text properties are notified; the stored prop
            // positions are kept and not laid out again by template.
            Input = input;

            FemBeamLoadCombinationDto combination = Combinations.FirstOrDefault(c =>
                string.Equals(c.Name, combinationName, StringComparison.OrdinalIgnoreCase));
            // An unknown name keeps the current combination selected.
            if (combination != null)
                SelectedCombination = combination;
        }

        public void ApplyDisplayOptions(TemporaryStructureDisplayOptions options)
        {
            // Copied field by field; ShowAnalysisMesh is not among the options and keeps its
            // current value.
            if (options == null) return;
            TemplateExpanded = options.TemplateExpanded;
            TemplateParametersExpanded = options.TemplateParametersExpanded;
            GeometryExpanded = options.GeometryExpanded;
            ConstructionStagesExpanded = options.ConstructionStagesExpanded;
            ProfilesExpanded = options.ProfilesExpanded;
            ConnectionsSupportsExpanded = options.ConnectionsSupportsExpanded;
            InputPanelVisible = options.InputPanelVisible;
            ResultsPanelVisible = options.ResultsPanelVisible;
            ShowNodeLabels = options.ShowNodeLabels;
            NodeLabelMode = options.NodeLabelMode;
            ShowMemberIds = options.ShowMemberIds;
            ShowProfiles = options.ShowProfiles;
            ShowLoads = options.ShowLoads;
            ShowReactions = options.ShowReactions;
            ShowPropForces = options.ShowPropForces;
            ShowBeamSummaries = options.ShowBeamSummaries;
            ShowLegend = options.ShowLegend;
        }

        public TemporaryStructureDisplayOptions BuildDisplayOptions()
        {
            // The mirror image of ApplyDisplayOptions, so a save followed by an apply round-trips
            // the same flags.
            return new TemporaryStructureDisplayOptions
            {
                TemplateExpanded = TemplateExpanded,
                TemplateParametersExpanded = TemplateParametersExpanded,
                GeometryExpanded = GeometryExpanded,
                ConstructionStagesExpanded = ConstructionStagesExpanded,
                ProfilesExpanded = ProfilesExpanded,
                ConnectionsSupportsExpanded = ConnectionsSupportsExpanded,
                InputPanelVisible = InputPanelVisible,
                ResultsPanelVisible = ResultsPanelVisible,
                ShowNodeLabels = ShowNodeLabels,
                NodeLabelMode = NodeLabelMode,
                ShowMemberIds = ShowMemberIds,
                ShowProfiles = ShowProfiles,
                ShowLoads = ShowLoads,
                ShowReactions = ShowReactions,
                ShowPropForces = ShowPropForces,
                ShowBeamSummaries = ShowBeamSummaries,
                ShowLegend = ShowLegend
            };
        }

        /// <summary>Shows a stored run again, selecting the final or single-stage result of the selected combination.</summary>
        public void RestoreLastResult(TemporaryStructureRunResult result)
        {
            // Order matters: ResultViews is refilled before the selection is set, so the picked
            // result is already in that list.
            LastResult = result;
            ResultViews.Reset(result?.CombinationResults);
            // A null result, or one without combination results, selects nothing.
            SelectedResultView = PickResult(result);
        }

        /// <summary>Stores input, display options and the last result for the rest of the FemBeam session.</summary>
        public void SaveSessionState()
        {
            // Summary lines are built only when the result reports results; the combination name
            // is null when nothing is selected.
            TemporaryStructureSessionState.Save(
                Input,
                SelectedCombination?.Name,
                LastResult,
                LastResult != null && LastResult.HasResults ? BuildSummaryLines(LastResult) : null,
                BuildDisplayOptions());
        }

        /// <summary>Lays out the prop positions by the template kind of the input.</summary>
        public void ApplySelectedTemplate()
        {
            // PlaceProps rewrites the positions for the uniform and end-offset kinds and keeps the
            // current list for any other kind, so both Input and its text are re-notified.
            PlaceProps(Input);
            OnPropertyChanged(nameof(Input));
            OnPropertyChanged(nameof(PropPositionsText));
        }

        /// <summary>Adds a lower-beam line load over the whole beam, to be given its intensities.</summary>
        public void AddManualLowerBeamLoad()
        {
            // The new load spans the whole beam and is numbered after the existing ones: with two
            // already present, its note is "Manual 3".
            Input.ManualLowerBeamLoads.Add(new TemporaryLowerBeamLineLoadInput
            {
                X1_m = 0.0,
                X2_m = _beam.Length_m,
                Note = "Manual " + (Input.ManualLowerBeamLoads.Count + 1).ToString(CultureInfo.InvariantCulture)
            });
            // The list is changed in place and no setter runs, so the notification is raised
            // directly.
            OnPropertyChanged(nameof(Input));
        }

        public void RemoveLastManualLowerBeamLoad()
        {
            // With no manual loads this does nothing and raises no notification.
            if (Input.ManualLowerBeamLoads.Count == 0) return;
            Input.ManualLowerBeamLoads.RemoveAt(Input.ManualLowerBeamLoads.Count - 1);
            OnPropertyChanged(nameof(Input));
        }

        /// <summary>Runs the selected combination, or all of them, and shows the result.</summary>
        public TemporaryStructureRunResult Run(bool allCombinations)
        {
            // All combinations run when asked or when none is selected; with nothing selected and
            // allCombinations false, every combination is still run.
            List<FemBeamLoadCombinationDto> combinations = allCombinations || SelectedCombination == null
                ? Combinations.ToList()
                : new List<FemBeamLoadCombinationDto> { SelectedCombination };

            // Each run gets a new runner; its result replaces the shown one through
            // RestoreLastResult and is also returned to the caller.
            TemporaryStructureRunResult result = new TemporaryStructureRunner().Run(_beam, Input, combinations);
            RestoreLastResult(result);
            return result;
        }

        /// <summary>The template model of the current input under the selected combination, for the drawing.</summary>
        public FrameModel BuildPreviewModel()
        {
            // With no selection, the preview uses a single-load-case combination of the beam's
            // first load case, or of "LC1" when the beam lists none.
            FemBeamLoadCombinationDto combination = SelectedCombination
                ?? FemBeamLoadCombinationDto.SingleLoadCase(_beam.GetLoadCases().FirstOrDefault() ?? "LC1");
            return _builder.Build(_beam, Input, combination).Model;
        }

        public FrameModel GetSelectedFrameModel()
        {
            return SelectedCombinationResult?.Build?.Model;
        }

        private TemporaryCombinationResult PickResult(TemporaryStructureRunResult result)
        {
            // A null or empty run selects nothing.
            if (result == null || result.CombinationResults.Count == 0) return null;

            // Governing results are the final superimposed stage or a single-stage result. For
            // results [A stage, A final, B final] with B selected, this picks B final; with
            // nothing selected it picks A final; with no governing result at all, it picks A
            // stage, the first result.
            IEnumerable<TemporaryCombinationResult> governing = result.CombinationResults.Where(r =>
                r.StageKind == TemporaryResultStageKind.FinalSuperimposed || r.StageKind == TemporaryResultStageKind.SingleStage);
            return governing.FirstOrDefault(r => SelectedCombination != null &&
                                                 string.Equals(r.CombinationName, SelectedCombination.Name, StringComparison.OrdinalIgnoreCase))
                   ?? governing.FirstOrDefault()
                   ?? result.CombinationResults[0];
        }

        private void FillResultTables()
        {
            // Each table is refilled from the selected result's lists, or from null when nothing
            // is selected, then notified under its own name.
            TemporaryCombinationResult selected = _selectedResultView;
            ContactForces.Reset(selected?.ContactForces);
            MemberForces.Reset(selected?.MemberForces);
            BaseReactions.Reset(selected?.BaseReactions);
            Displacements.Reset(selected?.Displacements);
            Warnings.Reset(selected?.Warnings);
            OnPropertyChanged(nameof(ContactForces));
            OnPropertyChanged(nameof(MemberForces));
            OnPropertyChanged(nameof(BaseReactions));
            OnPropertyChanged(nameof(Displacements));
            OnPropertyChanged(nameof(Warnings));
        }

        private void PlaceProps(TemporaryStructureInput input)
        {
            double length = _beam.Length_m;
            // Counts of zero or below are treated as one prop.
            int count = Math.Max(1, input.UniformPropCount);
            var positions = new List<double>();

            switch (input.TemplateKind)
            {
                case TemporaryStructureTemplateKind.UniformProps:
                    // The props split the whole length into count+1 equal parts: a length of 10
                    // and a count of 4 give 2, 4, 6 and 8.
                    positions.AddRange(Enumerable.Range(1, count).Select(i => length * i / (count + 1)));
                    break;

                case TemporaryStructureTemplateKind.UniformPropsPerSpan:
                    // The span boundaries plus both beam ends, deduplicated and sorted, give the
                    // spans; bounds [0, 4, 10] with a count of 2 give 1.333, 2.667, 6 and 8.
                    List<double> bounds = _beam.SpanBoundaryPositions_m.Concat(new[] { 0.0, length }).Distinct().OrderBy(x => x).ToList();
                    for (int s = 0; s < bounds.Count - 1; s++)
                    {
                        double a = bounds[s], b = bounds[s + 1];
                        positions.AddRange(Enumerable.Range(1, count).Select(i => a + (b - a) * i / (count + 1)));
                    }
                    break;

                case TemporaryStructureTemplateKind.OffsetsFromEnds:
                    // The prop count is not used here: the first offset is measured from the start
                    // and the second back from the end, so a length of 10 with offsets 1.5 and 2
                    // gives 1.5 and 8.
                    positions.Add(input.TemplateFirstOffset_m);
                    positions.Add(length - input.TemplateSecondOffset_m);
                    break;

                default:
                    // Any other kind keeps the current positions, and a null list becomes empty.
                    positions.AddRange(input.PropPositions_m ?? new List<double>());
                    break;
            }

            input.PropPositions_m = positions;
            input.Normalize(length);
        }

        private static string FormatPositions(IEnumerable<double> positions)
        {
            // Uses invariant culture, single spaces and at most three decimals: 1.5, 3 and 2.34567
            // give "1.5 3 2.346".
            return string.Join(" ", (positions ?? Enumerable.Empty<double>()).Select(x => x.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        private static List<double> ParsePositions(string text)
        {
            // Commas split tokens and never act as decimal separators, and unparsable tokens are
            // dropped: "1,5; 3 x 4.5" gives 1, 5, 3 and 4.5.
            return (text ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? x : double.NaN)
                .Where(x => !double.IsNaN(x))
                .ToList();
        }

        private List<string> BuildSummaryLines(TemporaryStructureRunResult result)
        {
            // The heading line reads, for example, "Temporary structure: 3 prop(s), height 2.5 m,
            // 4 result(s)."
            var lines = new List<string>
            {
                string.Format(CultureInfo.InvariantCulture, "Temporary structure: {0} prop(s), height {1:0.###} m, {2} result(s).",
                    Input.PropPositions_m.Count, Input.Height_m, result.CombinationResults.Count)
            };

            // One line per enveloped prop contact; TrimEnd removes the trailing spaces left when
            // the combination name or capacity status is empty.
            foreach (TemporaryContactForceResult contact in result.Envelope.ContactForces)
            {
                lines.Add(string.Format(CultureInfo.InvariantCulture, "Prop at x = {0:0.###} m ({1}): N = {2:0.##} kN, {3} {4}",
                    contact.X_m, contact.Profile, contact.AxialCompression_kN, contact.CombinationName, contact.CapacityStatus).TrimEnd());
            }

            // Only envelope warnings beginning with "PROP CAPACITY", matched case-sensitively,
            // join the summary.
            lines.AddRange(result.Envelope.Warnings.Where(w => w.StartsWith("PROP CAPACITY", StringComparison.Ordinal)));
            return lines;
        }

        private bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Values equal by the default comparer leave the field as is, raise nothing and return
            // false; CallerMemberName supplies the property name.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
