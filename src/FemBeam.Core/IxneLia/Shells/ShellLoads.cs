using System.Collections.Generic;

namespace IxneLia.Shells
{
    /// <summary>
    /// Base type for entries in ShellModel.Loads. Derived types locate the load either as a line
    /// P0–P1 or by panel ids.
    /// </summary>
    public abstract class ShellLoad
    {
        /// <summary>Case name as in YAML (e.g. "ELU_A1", "ELE_RARA", etc.).</summary>
        public string LoadCaseName;

        /// <summary>Where the load acts: portions of the girder, mainly flanges or webs.</summary>
        public ShellLoadTarget Target;

        /// <summary>Optional debug/traceability: beam entity that generated the load.</summary>
        public string SourceBarId;
    }

    public sealed class ShellLineLoad : ShellLoad
    {
        public ShellPoint3 P0, P1;
        public double Q_kN_per_m;
    }

    public sealed class ShellAreaLoad : ShellLoad
    {
        /// <summary>
        /// Panels are referenced by id, not by object.
        /// </summary>
        public readonly List<string> PanelIds = new List<string>();
        public double Pressure_kN_per_m2;
    }
}
