/*
 * Keeps the last temporary-structure input, run result, combination name, summary text, display
 * options and label offsets in static fields for the lifetime of the application, so a view can
 * restore them when it reopens. Input, display options and label offsets are cloned when stored
 * and cloned again when read, so later edits by a caller do not reach the stored copy. The run
 * result is stored and handed back as the same reference. Save and SaveDisplayOptions raise
 * Changed after all their fields are updated, while SaveLabelOffsets raises nothing. None of the
 * members take a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FemBeam.TemporaryStructures.Input;
using FemBeam.TemporaryStructures.Results;

namespace FemBeam.TemporaryStructuresUi
{
    public static class TemporaryStructureSessionState
    {
        private static TemporaryStructureInput _lastInput;
        private static TemporaryStructureRunResult _lastResult;
        private static string _lastCombinationName;
        private static string _summaryText;
        private static TemporaryStructureDisplayOptions _lastDisplayOptions;
        /// <summary>
        /// Stays null until SaveLabelOffsets is first called, and GetLastLabelOffsets turns that
        /// into an empty dictionary.
        /// </summary>
        private static Dictionary<string, Point> _lastLabelOffsets;

        /// <summary>
        /// The class is static, so handlers always receive a null sender and must read the new
        /// state through the static members.
        /// </summary>
        public static event EventHandler Changed;

        public static bool HasInput { get { return _lastInput != null; } }
        /// <summary>
        /// Needs a stored result that also reports HasResults, so a Save that passes a null or
        /// empty result leaves this false while HasInput can still be true.
        /// </summary>
        public static bool HasResult { get { return _lastResult != null && _lastResult.HasResults; } }
        public static string LastCombinationName { get { return _lastCombinationName; } }
        /// <summary>
        /// A null, empty or whitespace summary, such as one built from an empty list of lines,
        /// shows the not-yet-run message instead.
        /// </summary>
        public static string SummaryText { get { return string.IsNullOrWhiteSpace(_summaryText) ? "No temporary-structure analysis has been run yet." : _summaryText; } }

        public static TemporaryStructureInput GetLastInput()
        {
            // Returns null before the first Save, and otherwise a fresh copy on each call.
            return CloneInput(_lastInput);
        }

        public static TemporaryStructureDisplayOptions GetLastDisplayOptions()
        {
            // Returns null when nothing has been saved, because the clone passes null through, so
            // a caller gets null rather than a default options object.
            return CloneDisplayOptions(_lastDisplayOptions);
        }

        public static void SaveDisplayOptions(TemporaryStructureDisplayOptions displayOptions)
        {
            _lastDisplayOptions = CloneDisplayOptions(displayOptions);
            // Copying the delegate to a local first means that a handler removed between the null
            // check and the call cannot cause a null invocation.
            var handler = Changed;
            if (handler != null)
                handler(null, EventArgs.Empty);
        }

        public static Dictionary<string, Point> GetLastLabelOffsets()
        {
            // Never returns null: with nothing saved the caller gets an empty dictionary it may
            // fill and pass back to SaveLabelOffsets.
            return CloneLabelOffsets(_lastLabelOffsets);
        }

        public static void SaveLabelOffsets(Dictionary<string, Point> labelOffsets)
        {
            _lastLabelOffsets = CloneLabelOffsets(labelOffsets);
        }

        public static TemporaryStructureRunResult GetLastResult()
        {
            // Not cloned, so changes to the returned object also change the stored session result.
            return _lastResult;
        }

        public static void Save(TemporaryStructureInput input, string combinationName, TemporaryStructureRunResult result, IEnumerable<string> summaryLines)
        {
            // Reuses the current display options, which the other overload clones again, so a
            // blank NodeLabelMode is normalised even when the options are unchanged.
            Save(input, combinationName, result, summaryLines, _lastDisplayOptions);
        }

        public static void Save(TemporaryStructureInput input, string combinationName, TemporaryStructureRunResult result, IEnumerable<string> summaryLines, TemporaryStructureDisplayOptions displayOptions)
        {
            // Every field is replaced on each call, so passing null input clears HasInput.
            _lastInput = CloneInput(input);
            _lastCombinationName = combinationName;
            _lastResult = result;
            _lastDisplayOptions = CloneDisplayOptions(displayOptions);
            // The lines are joined with the platform newline, so ["A", "B"] becomes "A", a line
            // break, then "B". A null sequence falls back to a run message or a stored-only
            // message, chosen by result.HasResults.
            _summaryText = summaryLines != null
                ? string.Join(Environment.NewLine, summaryLines.ToArray())
                : (result != null && result.HasResults ? "Temporary-structure analysis has been run." : "Temporary-structure input has been stored for this FemBeam session.");

            // Raised only after all six fields are written, so handlers read a state that matches
            // this call.
            var handler = Changed;
            if (handler != null)
                handler(null, EventArgs.Empty);
        }

        private static Dictionary<string, Point> CloneLabelOffsets(Dictionary<string, Point> source)
        {
            if (source == null) return new Dictionary<string, Point>();
            var clone = new Dictionary<string, Point>();
            foreach (var pair in source)
            {
                // Keys that are null, empty or whitespace are dropped, so they are never stored or
                // returned.
                if (!string.IsNullOrWhiteSpace(pair.Key))
                    clone[pair.Key] = pair.Value;
            }
            return clone;
        }

        private static TemporaryStructureDisplayOptions CloneDisplayOptions(TemporaryStructureDisplayOptions source)
        {
            if (source == null) return null;
            // Copies field by field, so any property later added to the options class must also be
            // listed here or it resets to its default on every save and read.
            return new TemporaryStructureDisplayOptions
            {
                TemplateExpanded = source.TemplateExpanded,
                TemplateParametersExpanded = source.TemplateParametersExpanded,
                GeometryExpanded = source.GeometryExpanded,
                ConstructionStagesExpanded = source.ConstructionStagesExpanded,
                ProfilesExpanded = source.ProfilesExpanded,
                ConnectionsSupportsExpanded = source.ConnectionsSupportsExpanded,
                InputPanelVisible = source.InputPanelVisible,
                ResultsPanelVisible = source.ResultsPanelVisible,
                ShowNodeLabels = source.ShowNodeLabels,
                NodeLabelMode = string.IsNullOrWhiteSpace(source.NodeLabelMode) ? "N1" : source.NodeLabelMode,
                ShowMemberIds = source.ShowMemberIds,
                ShowProfiles = source.ShowProfiles,
                ShowLoads = source.ShowLoads,
                ShowReactions = source.ShowReactions,
                ShowPropForces = source.ShowPropForces,
                ShowBeamSummaries = source.ShowBeamSummaries,
                ShowLegend = source.ShowLegend
            };
        }

        private static TemporaryStructureInput CloneInput(TemporaryStructureInput source)
        {
            if (source == null) return null;
            // Copies the lists into new lists and turns null lists into empty ones, so the copy's
            // lists are never null. Each manual load becomes a new object and null entries are
            // removed, so three entries with one null in the middle come back as two. The other
            // properties are assigned as they are, and any new input property has to be added here
            // to survive a save.
            return new TemporaryStructureInput
            {
                TemplateKind = source.TemplateKind,
                TemplateName = source.TemplateName,
                Height_m = source.Height_m,
                PropPositions_m = source.PropPositions_m != null ? new List<double>(source.PropPositions_m) : new List<double>(),
                UniformPropCount = source.UniformPropCount,
                TemplateFirstOffset_m = source.TemplateFirstOffset_m,
                TemplateSecondOffset_m = source.TemplateSecondOffset_m,
                ColumnProfile = source.ColumnProfile,
                LowerBeamProfile = source.LowerBeamProfile,
                UseTwoStoryPropping = source.UseTwoStoryPropping,
                SecondStoryHeight_m = source.SecondStoryHeight_m,
                SecondLowerBeamProfile = source.SecondLowerBeamProfile,
                SecondLowerBeamUsesFirstLowerBeamProfile = source.SecondLowerBeamUsesFirstLowerBeamProfile,
                LowerBeamUsesMainBeamGeometryProfileAndSupports = source.LowerBeamUsesMainBeamGeometryProfileAndSupports,
                UseMainBeamSupportsForLowerBeam = source.UseMainBeamSupportsForLowerBeam,
                UseFullSupportsOnUpperBeam = source.UseFullSupportsOnUpperBeam,
                IncludeLowerBeam = source.IncludeLowerBeam,
                UpperBeamUxRestraint = source.UpperBeamUxRestraint,
                LowerBeamLeftSupport = source.LowerBeamLeftSupport,
                LowerBeamRightSupport = source.LowerBeamRightSupport,
                ColumnTopConnection = source.ColumnTopConnection,
                ColumnBottomConnection = source.ColumnBottomConnection,
                ExtraLowerBeamSupportPositions_m = source.ExtraLowerBeamSupportPositions_m != null ? new List<double>(source.ExtraLowerBeamSupportPositions_m) : new List<double>(),
                UseConstructionStages = source.UseConstructionStages,
                LowerBeamLoadMode = source.LowerBeamLoadMode,
                LowerBeamLoadStageMode = source.LowerBeamLoadStageMode,
                ManualLowerBeamLoads = source.ManualLowerBeamLoads != null
                    ? source.ManualLowerBeamLoads.Select(l => l == null ? null : new TemporaryLowerBeamLineLoadInput
                    {
                        X1_m = l.X1_m,
                        X2_m = l.X2_m,
                        Qx1_kNpm = l.Qx1_kNpm,
                        Qz1_kNpm = l.Qz1_kNpm,
                        Qx2_kNpm = l.Qx2_kNpm,
                        Qz2_kNpm = l.Qz2_kNpm,
                        Note = l.Note
                    }).Where(l => l != null).ToList()
                    : new List<TemporaryLowerBeamLineLoadInput>(),
                ElasticKz_kNpm = source.ElasticKz_kNpm,
                ElasticKr_kNmPerRad = source.ElasticKr_kNmPerRad
            };
        }
    }
}
