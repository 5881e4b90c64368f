/*
 * Data shapes exchanged between beam analysis and material design. There is an input per span and
 * combination, and a design result that holds per-check rows, warnings and a governing
 * utilisation. AnalysisOnly builds a placeholder result from the material's descriptor in
 * MaterialDesignModuleFactory for materials that have no design implementation.
 */
using System.Collections.Generic;
using FemBeam.CoreModel;

namespace FemBeam.Design
{
    /// <summary>
    /// One row of a design report; Demand, Capacity and Utilization are nullable so a row can carry
    /// only text, as the row built by AnalysisOnly does.
    /// </summary>
    public sealed class DesignCheckResult
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public double? Demand { get; set; }
        public double? Capacity { get; set; }
        public double? Utilization { get; set; }
        public string Unit { get; set; }
        public string Status { get; set; }
        public string Note { get; set; }
    }

    public sealed class BeamDesignResult
    {
        public BeamMaterialKind MaterialKind { get; set; }
        public string DesignModuleKey { get; set; }
        public MaterialDesignImplementationStatus ImplementationStatus { get; set; }
        /// <summary>
        /// Derived rather than stored: true only when ImplementationStatus is Implemented, so it
        /// follows any later change to that status.
        /// </summary>
        public bool IsImplemented => ImplementationStatus == MaterialDesignImplementationStatus.Implemented;
        public string StatusText { get; set; }
        public double? GoverningUtilization { get; set; }
        public string GoverningCheckName { get; set; }
        public bool IsOk { get; set; }
        public List<string> Warnings { get; set; }
        public List<DesignCheckResult> Checks { get; set; }

        /// <summary>
        /// Both lists start empty so callers can add to them directly; the setters stay public, so
        /// a caller can still replace them.
        /// </summary>
        public BeamDesignResult()
        {
            Warnings = new List<string>();
            Checks = new List<DesignCheckResult>();
        }

        /// <summary>
        /// Status is forced to AnalysisOnly whatever the descriptor's IsImplemented says, even for
        /// Steel, and IsOk is true because no check was run; an unknown kind gets the Generic
        /// descriptor's key and text.
        /// </summary>
        public static BeamDesignResult AnalysisOnly(BeamMaterialKind kind, string note)
        {
            var d = MaterialDesignModuleFactory.GetDescriptor(kind);
            var r = new BeamDesignResult
            {
                MaterialKind = kind,
                DesignModuleKey = d.DesignModuleKey,
                ImplementationStatus = MaterialDesignImplementationStatus.AnalysisOnly,
                StatusText = d.StatusText,
                IsOk = true
            };
            // The warning is added only when the note has text, but the single "Design" row below
            // is always added, even with a null note.
            if (!string.IsNullOrWhiteSpace(note))
                r.Warnings.Add(note);
            r.Checks.Add(new DesignCheckResult
            {
                Name = "Design",
                Description = note,
                Status = d.StatusText,
                Note = note
            });
            return r;
        }
    }

    public sealed class BeamDesignInput
    {
        public int SpanIndex { get; set; }
        public BeamMaterialKind MaterialKind { get; set; }
        public string MaterialName { get; set; }
        public string SectionName { get; set; }
        public string CombinationName { get; set; }
        public double? MEd_kNm { get; set; }
        public double? VEd_kN { get; set; }
        public double? Delta_mm { get; set; }
    }
}
