/*
 * Holds the data for a joint design report as plain mutable classes. JointDesignReportData carries
 * two include flags and the lists of summary rows and detail blocks. Each JointReportDetail
 * carries its own weld-line rows and warnings. Nothing here validates or computes values. Numeric
 * fields are nullable so a row can leave a value out, and suffixes such as _MPa, _kN, _m, _mm and
 * _NPerMm state the unit of the number.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace FemBeam.Reporting
{
    public sealed class JointDesignReportData
    {
        /// <summary>
        /// Both sections are included unless a caller switches them off.
        /// </summary>
        public bool IncludeSummary { get; set; } = true;
        public bool IncludeDetails { get; set; } = true;

        /// <summary>
        /// The lists start empty rather than null, but the setters still accept null.
        /// </summary>
        public List<JointReportSummaryRow> SummaryRows { get; set; } = new List<JointReportSummaryRow>();
        public List<JointReportDetail> Details { get; set; } = new List<JointReportDetail>();
    }

    public sealed class JointReportSummaryRow
    {
        public string Joint { get; set; }
        public string Location { get; set; }
        public string Type { get; set; }
        public string Section { get; set; }
        public string Material { get; set; }
        public string Topology { get; set; }
        public string ActionSource { get; set; }
        public string GoverningCheck { get; set; }
        public double? Utilization { get; set; }
        public string Status { get; set; }
    }

    public sealed class JointReportDetail
    {
        public string Joint { get; set; }
        public string JointId { get; set; }
        public string Location { get; set; }
        public string Type { get; set; }
        public string Section { get; set; }
        public string Material { get; set; }
        public string MaterialSource { get; set; }
        public string Topology { get; set; }
        public string ActionSource { get; set; }
        public string ShelfEffects { get; set; }

        public double? Fy_MPa { get; set; }
        public double? Fu_MPa { get; set; }
        public double? BetaW { get; set; }
        public double? GammaM2 { get; set; }

        public double? GoverningX_m { get; set; }
        public double? GoverningVEd_kN { get; set; }
        public string GoverningCombination { get; set; }
        public string GoverningInterface { get; set; }

        public double? RequiredThroat_mm { get; set; }
        public double? RequiredLeg_mm { get; set; }
        public double? ProvidedThroat_mm { get; set; }
        /// <summary>
        /// This text and the nullable number above are set independently of each other.
        /// </summary>
        public string ProvidedThroatText { get; set; }
        public string StrengthText { get; set; }
        public string GoverningStationText { get; set; }
        public double? Utilization { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// Images are held as WPF ImageSource values from System.Windows.Media, not as file paths.
        /// </summary>
        public ImageSource CrossSectionWeldImage { get; set; }
        public ImageSource UtilizationAlongBeamImage { get; set; }

        public List<JointWeldLineReportRow> WeldLines { get; set; } = new List<JointWeldLineReportRow>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class JointWeldLineReportRow
    {
        public string Interface { get; set; }
        /// <summary>
        /// A plain count, unlike the nullable values around it, so it reads 0 when not set.
        /// </summary>
        public int WeldLines { get; set; }
        public double? Parallel_NPerMm { get; set; }
        public double? Transverse_NPerMm { get; set; }
        public double? Normal_NPerMm { get; set; }
        public double? ProvidedThroat_mm { get; set; }
        public double? RequiredThroat_mm { get; set; }
        public double? RequiredLeg_mm { get; set; }
        public double? Utilization { get; set; }
        public string Status { get; set; }
    }
}
