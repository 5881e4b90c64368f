/*
 * Holds everything produced for one load combination at one construction stage: the drawing-level
 * build, the analysis model built from it, the raw solver result, the member, prop, support and
 * node tables derived from them, and warnings. The post-processor fills the tables and warnings,
 * and the runner then sets StageKind and StageName.
 */
using System.Collections.Generic;
using FemBeam.FrameEngine.Analysis;
using FemBeam.TemporaryStructures.Input;
using FemBeam.TemporaryStructures.Templates;

namespace FemBeam.TemporaryStructures.Results
{
    public sealed class TemporaryCombinationResult
    {
        public string CombinationName { get; set; } = string.Empty;

        public TemporaryResultStageKind StageKind { get; set; }

        /// <summary>
        /// SolveStage overwrites this default with the name of the stage it solved.
        /// </summary>
        public string StageName { get; set; } = "Single stage";

        public TemporaryStructureBuildResult Build { get; set; } = new TemporaryStructureBuildResult();

        public AnalysisModelBuildResult AnalysisBuild { get; set; } = new AnalysisModelBuildResult();

        public FrameResult FrameResult { get; set; } = new FrameResult();

        public List<TemporaryContactForceResult> ContactForces { get; set; } = new List<TemporaryContactForceResult>();

        public List<TemporaryMemberForceSummary> MemberForces { get; set; } = new List<TemporaryMemberForceSummary>();

        public List<TemporarySupportReactionSummary> BaseReactions { get; set; } = new List<TemporarySupportReactionSummary>();

        public List<TemporaryNodeDisplacementSummary> Displacements { get; set; } = new List<TemporaryNodeDisplacementSummary>();

        public List<string> Warnings { get; set; } = new List<string>();
    }
}
