/*
 * Holds the open or closed state of the input sections, the visibility of the input and results
 * panels, and the drawing toggles for the temporary-structure view. Section and panel flags start
 * true and the Show flags start false, so a new instance opens every section and draws no extras.
 */
namespace FemBeam.TemporaryStructuresUi
{
    public sealed class TemporaryStructureDisplayOptions
    {
        public bool TemplateExpanded { get; set; } = true;
        public bool TemplateParametersExpanded { get; set; } = true;
        public bool GeometryExpanded { get; set; } = true;
        public bool ConstructionStagesExpanded { get; set; } = true;
        public bool ProfilesExpanded { get; set; } = true;
        public bool ConnectionsSupportsExpanded { get; set; } = true;
        public bool InputPanelVisible { get; set; } = true;
        public bool ResultsPanelVisible { get; set; } = true;
        public bool ShowNodeLabels { get; set; }
        /// <summary>
        /// Has no default here, but when TemporaryStructureSessionState stores or returns a copy, a
        /// null or blank value becomes "N1".
        /// </summary>
        public string NodeLabelMode { get; set; }
        public bool ShowMemberIds { get; set; }
        public bool ShowProfiles { get; set; }
        public bool ShowLoads { get; set; }
        public bool ShowReactions { get; set; }
        public bool ShowPropForces { get; set; }
        public bool ShowBeamSummaries { get; set; }
        public bool ShowLegend { get; set; }
    }
}
