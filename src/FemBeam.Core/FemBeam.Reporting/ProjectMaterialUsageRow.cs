/*
 * One material's entry in the project-level usage table that ReportData.MaterialsUsed collects,
 * with its stiffness, density and factor values and the span numbers it occurs in.
 */
using System.Collections.Generic;

namespace FemBeam.Reporting
{
    public sealed class ProjectMaterialUsageRow
    {
        public string Name { get; set; }
        public string Grade { get; set; }
        public string MaterialKindText { get; set; }
        public string DesignModuleKey { get; set; }
        public bool IsSteelDesignMaterial { get; set; }
        public List<int> Spans { get; set; } = new List<int>();
        public double? E_MPa { get; set; }
        public double? G_MPa { get; set; }
        public double? Nu { get; set; }
        public double? Density_tpm3 { get; set; }
        public double? GammaM0 { get; set; }
        public double? GammaM1 { get; set; }
        public double? GammaM2 { get; set; }
        /// <summary>
        /// Starts empty, like Spans, so either list can be iterated without a null check.
        /// </summary>
        public List<double> FyValues_MPa { get; set; } = new List<double>();
    }
}
