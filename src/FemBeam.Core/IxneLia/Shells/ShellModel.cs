using System;
using System.Collections.Generic;
using System.Linq;

namespace IxneLia.Shells
{
    /// <summary>
    /// Container model for generated shell panels and associated beam-to-shell loads.
    ///
    /// Notes:
    /// - Loads are stored at the model level (not inside ShellPanel) because they reference panel ids.
    /// - Keep this as the single output of the ExportModel -> ShellModel conversion layer.
    /// </summary>
    public sealed class ShellModel
    {
        /// <summary>All shell panels (parts). Each panel is a finite plane element.</summary>
        public readonly List<ShellPanel> Panels = new List<ShellPanel>();

        /// <summary>
        /// Global shell-side load set derived from beam/structural loads.
        /// Expected to contain only shell loads (Area/Line), typically ShellAreaLoad for flange pressure.
        /// </summary>
        public readonly List<ShellLoad> Loads = new List<ShellLoad>();

        /// <summary>
        /// Optional index: beam axis (centerline) per source bar id.
        /// Useful for load mapping steps that need the original beam centerline (e.g. bar-axis distributed load -> web Area_Z).
        /// </summary>
        public Dictionary<string, ShellBarAxis> AxisByBarId = new Dictionary<string, ShellBarAxis>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Optional index: panels grouped by source bar id.
        /// Useful for utilities that need to operate on a single TaperedGirder segment/bar.
        /// </summary>
        public readonly Dictionary<string, List<ShellPanel>> PanelsByBarId = new Dictionary<string, List<ShellPanel>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Optional index: section topology T per source bar id.
        /// </summary>
        public readonly Dictionary<string, ShellSectionTopology> TopologyByBarId = new Dictionary<string, ShellSectionTopology>(StringComparer.OrdinalIgnoreCase);
    }
}
