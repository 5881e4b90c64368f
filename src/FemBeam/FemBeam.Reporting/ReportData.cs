/*
 * Gathers what one design report needs into a single mutable object: layout switches, geometry,
 * supports, loads, section and material data, ULS and buckling results, floor-layout rows and
 * pre-rendered images. It only stores values, so other code fills it and later reads it back. The
 * List properties with an initializer start empty, and every other collection, image and
 * reference-type row starts null until assigned. The bool, enum and numeric report settings carry
 * defaults, so they hold usable values even if never set.
 */
using FemBeam.BeamGeometry;
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace FemBeam.Reporting
{
    public sealed class ReportData
    {
        public string Title { get; set; } = "FemBeam - Design Report";

        // Detailed ULS/LTB audit.
        public DateTime? DirectionalAuditGeneratedUtc { get; set; }
        public string DirectionalAuditNote { get; set; }
        /// <summary>
        /// These three audit lists start empty rather than null, so an audit that produced no rows
        /// still enumerates as zero items.
        /// </summary>
        public List<DirectionalClassSpanAuditRow> DirectionalClassSpans { get; set; } = new List<DirectionalClassSpanAuditRow>();
        public List<DirectionalUlsAuditRow> DirectionalUlsRows { get; set; } = new List<DirectionalUlsAuditRow>();
        public List<DirectionalLtbAuditRow> DirectionalLtbRows { get; set; } = new List<DirectionalLtbAuditRow>();

        // Used sections and custom section previews.

        public IEnumerable<SectionReportRow> UsedSections { get; set; }

        /// <summary>
        /// Unlike the audit lists, these IEnumerable properties have no initializer, so they stay
        /// null until assigned and must be checked before enumerating.
        /// </summary>
        public IEnumerable<SectionPreviewReportRow> CustomSectionPreviews { get; set; }

        // Floor layout snapshot and its report rows.
        public BitmapSource FloorLayoutSnapshot { get; set; }
        public IEnumerable<FloorLayoutSlabReportRow> FloorLayoutSlabs { get; set; }
        public IEnumerable<FloorTransverseBeamReportRow> FloorLayoutTransverseBeams { get; set; }
        public IEnumerable<FloorPointLoadReportRow> FloorLayoutPointLoads { get; set; }
        public IEnumerable<FloorLineLoadReportRow> FloorLayoutLineLoads { get; set; }
        public IEnumerable<FloorAreaLoadReportRow> FloorLayoutAreaLoads { get; set; }

        // Design-module context.
        public IEnumerable<AdvancedDesignReportRow> AdvancedDesignRows { get; set; }
        public IEnumerable<SpanLtbInputReportRow> SpanLtbInputs { get; set; }

        public bool IncludeAdvancedDesignDetails { get; set; } = true;
        /// <summary>
        /// Plain int with a default of 6; nothing here rejects 0 or negative values, so any bound
        /// is left to the code that reads it.
        /// </summary>
        public int AdvancedDesignMaxCombosPerSpan { get; set; } = 6;

        // Professional report/PDF controls
        public ReportCoverInfo Cover { get; set; }
        public bool PageBreakBeforeChapters { get; set; } = true;
        public bool KeepTablesTogether { get; set; } = true;

        // Raster resolution for table visuals.
        public double TableRasterDpi { get; set; } = 192.0;
        public ReportDetailLevel DetailLevel { get; set; } = ReportDetailLevel.Full;
        public CombinationNameStyle CombinationNameStyle { get; set; } = CombinationNameStyle.Short;
        public bool ShowCombinationBestEffortNote { get; set; } = true;

        // Project-level material usage summary.
        public List<ProjectMaterialUsageRow> MaterialsUsed { get; set; } = new List<ProjectMaterialUsageRow>();

        // Geometry
        public List<double> Spans_m { get; set; }
        public List<SpanGeometryRow> SpanGeometry { get; set; }

        // Material / section
        public double E_GPa { get; set; }
        /// <summary>
        /// Nullable, so a missing value stays distinct from 0, unlike E_GPa, which reads 0 when
        /// unset. It is in m4 while section rows use mm4: 8.36e7 mm4 is 8.36e-5 m4.
        /// </summary>
        public double? Istrong_m4 { get; set; }
        public SteelProfile Profile { get; set; }

        // Supports
        public List<SupportRow> Supports { get; set; }


        // Loads
        public List<LoadCaseRow> LoadCases { get; set; }
        public List<PointLoadRow> PointLoads { get; set; }
        public List<DistLoadRow> DistLoads { get; set; }
        public List<SimpleUdlRow> SimpleUdls { get; set; }

        // ULS per span.
        public List<UlsPerSpanRow> UlsPerSpan { get; set; }

        // Human-readable summary of the governing ULS scenario.
        public string UlsGoverningInfo { get; set; }

        public MaterialRow Material { get; set; }

        public IEnumerable<DesignBasisReportRow> DesignBasisRows { get; set; }
        public IEnumerable<CombinationRow> Combinations { get; set; }
        public IEnumerable<SpanSectionRow> SpanSections { get; set; }

        // Design-module section-class and ULS/LTB report rows.
        public double DesignMEd_kNm { get; set; }
        /// <summary>
        /// Like DesignMEd_kNm above, this and DesignGammaM are plain doubles, so an unset value
        /// reads as 0 instead of being absent.
        /// </summary>
        public double DesignFy_MPa { get; set; }
        public double DesignGammaM { get; set; }
        /// <summary>
        /// Typed as object, so the element type is not fixed here and each item must be tested or
        /// cast by whatever reads it.
        /// </summary>
        public IEnumerable<object> SpanChecks { get; set; }


        // Advanced settings used by the report.
        public AdvancedDesignSnapshot AdvancedDesign { get; set; }
        public SummaryVisualPreference SummaryVisual { get; set; }
        public JointDesignReportData Joints { get; set; }

        // Geometry & bending moment diagrams (graphics)
        public BitmapSource GeometrySketch { get; set; }
        public BitmapSource DiagramCurrent { get; set; }
        public BitmapSource DiagramUlsEnvelope { get; set; }
    }
}
