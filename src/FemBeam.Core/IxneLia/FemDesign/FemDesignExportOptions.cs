/*
 * Holds the settings for FEM-Design export, including a nested group of shell (plate) model
 * settings and a group of shell support settings. ShellOptionMapper copies part of the Shell group
 * into the option objects of the shell model builder and of the beam-to-shell load mapper. Many
 * shell flags, such as the weld, calculation and full-bar-length load settings, are not copied by
 * either mapping here.
 */
using IxneLia.Common;
using IxneLia.Shells;

namespace IxneLia.FemDesign
{
    /// <summary>
    /// Ustawienia shell/powłokowe dla konwertera do formatu FEM-Design.
    /// </summary>
    public sealed class ShellModelOptions
    {
        public bool UseBeamLocalPlane { get; set; } = true;
        public bool DecomposeStandardSectionsToPlates { get; set; } = true;
        public double MainPlateConnectionTolerance { get; set; } = 0.03;
        public bool CloseSectionIfPossible { get; set; }
        public ShellSectionTopology SectionTopology { get; set; }
        public bool HotRolledIUseZonedModel { get; set; }
        public double HotRolledIRootZoneRadiusFactor { get; set; } = 1.0;
        public double HotRolledIFlangeRootAreaShare { get; set; } = 0.5;
        /// <summary>
        /// Copied unchanged into the builder options; no range check is done in this class, so zero
        /// or negative values pass through as given.
        /// </summary>
        public int DivisionsAlongBar { get; set; } = 1;
        public double MaxSegmentLength { get; set; }
        public bool UsePlateThicknessFromSection { get; set; } = true;
        public double FallbackThickness { get; set; } = 0.010;
        public bool CalcCases { get; set; } = true;
        public bool CalcCombs { get; set; } = true;
        public bool CalcStability { get; set; }
        public bool CalcFrequency { get; set; }
        public ShellLoadRepresentation LoadRepresentation { get; set; } = ShellLoadRepresentation.AreaLoad;
        public ShellLoadTarget LoadTarget { get; set; }
        public bool ConvertLineToPressureUsingFlangeWidth { get; set; } = true;
        public double PointLoadPatchLength { get; set; } = 0.300;
        public double PointLoadPatchWidth { get; set; } = 0.300;
        public bool ShellLoadsUseFullBarLength { get; set; } = true;
        public bool CreateWeldPlates { get; set; }
        public double WeldMaxEdgeGap { get; set; } = 0.03;
        public double WeldParallelAngleTolDeg { get; set; } = 5.0;
        public double WeldVertexTolerance { get; set; } = 0.001;
        public bool WeldThicknessUseMinOfConnectedPlates { get; set; } = true;
        public double WeldThickness { get; set; }
        public double WeldLeg { get; set; } = 0.006;
        public bool WeldUseRealGeometry { get; set; } = true;
        public bool WeldWebToTopPlateWithOffset { get; set; } = true;
        public bool WeldWebToBottomPlateWithOffset { get; set; } = true;
        public double WeldWebFlangeMaxEdgeGap { get; set; } = 0.20;
        public bool WeldStiffenersToBeamPlates { get; set; } = true;
    }

    public sealed class FemDesignExportOptions : ExportOptions
    {
        public bool KeepFemDesignOpen { get; set; } = true;
        public string SectionLibraryJsonPath { get; set; }
        public string BaseMaterialsStruxmlPath { get; set; } = "loematerials.struxml";
        public string BaseSectionsStruxmlPath { get; set; } = "loesections.struxml";
        /// <summary>
        /// This is separate from Shell.DivisionsAlongBar, and the shell mapping below reads only
        /// the Shell value.
        /// </summary>
        public int BarDivisions { get; set; } = 1;
        public bool CalcLoadCases { get; set; } = true;
        public bool CalcLoadCombinations { get; set; } = true;
        /// <summary>
        /// CalcFrequency and CalcStability exist both here and under Shell, and the shell mapping
        /// reads neither copy.
        /// </summary>
        public bool CalcFrequency { get; set; }
        public bool CalcStability { get; set; }
        public bool AutoAddEndHingesIfNoSupports { get; set; } = true;
        public FemDesignDisplacementUnit DisplacementUnit { get; set; }
        public bool AllowLooseSectionMatching { get; set; } = true;
        public bool ThrowIfSectionNotFound { get; set; } = true;

        /// <summary>
        /// Both groups are get-only and created with the instance, so they are never null and are
        /// changed in place rather than replaced.
        /// </summary>
        public ShellModelOptions Shell { get; } = new ShellModelOptions();
        public ShellSupportOptions ShellSupport { get; } = new ShellSupportOptions();
        public FemDesignStructuralIdealization Idealization { get; set; }
    }

    internal static class ShellOptionMapper
    {
        /// <summary>
        /// Builds a new builder options object on each call. UseGlobalZUp is always set to true,
        /// and Shell.UseBeamLocalPlane is not read. DecomposeStandardSectionsToPlates is carried
        /// over under the builder's own name DecomposeSingleRegionByContours.
        /// </summary>
        public static ShellModelBuilder.Options ToShellBuilder(FemDesignExportOptions opt)
        {
            // Shell is never null, so only a null opt fails here, with a NullReferenceException.
            var s = opt.Shell;
            return new ShellModelBuilder.Options
            {
                DivisionsAlongBar = s.DivisionsAlongBar,
                MaxSegmentLength = s.MaxSegmentLength,
                UsePlateThicknessFromSection = s.UsePlateThicknessFromSection,
                FallbackThickness = s.FallbackThickness,
                UseGlobalZUp = true,
                SectionTopology = s.SectionTopology,
                DecomposeSingleRegionByContours = s.DecomposeStandardSectionsToPlates,
                HotRolledIUseZonedModel = s.HotRolledIUseZonedModel,
                HotRolledIRootZoneRadiusFactor = s.HotRolledIRootZoneRadiusFactor,
                HotRolledIFlangeRootAreaShare = s.HotRolledIFlangeRootAreaShare
            };
        }

        /// <summary>
        /// Maps only the load representation, the target, the flange-width conversion and the point
        /// patch size; the shell group's other load settings are not passed to the load mapper.
        /// </summary>
        public static BeamToShellLoadMapper.Options ToLoadMapper(FemDesignExportOptions opt)
        {
            var s = opt.Shell;
            return new BeamToShellLoadMapper.Options
            {
                Representation = s.LoadRepresentation,
                Target = s.LoadTarget,
                ConvertLineToPressureUsingFlangeWidth = s.ConvertLineToPressureUsingFlangeWidth,
                PointPatchLength = s.PointLoadPatchLength,
                PointPatchWidth = s.PointLoadPatchWidth
            };
        }
    }
}
