/*
 * Runs the whole analysis for each load combination. The template builder makes a drawing model,
 * the analysis model builder prepares it, the 2D frame solver solves it and the post-processor
 * turns the result into tables. With construction stages on, each combination is solved twice,
 * first with the lower beam alone and then as the full structure, and both results go to the
 * staged combiner; otherwise it is solved once. An envelope is then built from results tagged
 * final superimposed or single stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FemBeam.FrameEngine.Analysis;
using FemBeam.TemporaryStructures.Input;
using FemBeam.TemporaryStructures.Mapping;
using FemBeam.TemporaryStructures.Results;
using FemBeam.TemporaryStructures.Templates;

namespace FemBeam.TemporaryStructures.Solving
{
    public sealed class TemporaryStructureRunner
    {
        /// <summary>
        /// One instance of each step is created per runner and reused for every combination and
        /// stage.
        /// </summary>
        private readonly TemporaryStructureTemplateBuilder _builder = new TemporaryStructureTemplateBuilder();
        private readonly AnalysisModelBuilder _analysisModelBuilder = new AnalysisModelBuilder();
        private readonly FrameSolver2D _solver = new FrameSolver2D();
        private readonly TemporaryStructurePostProcessor _postProcessor = new TemporaryStructurePostProcessor();
        private readonly TemporaryStagedResultCombiner _stagedCombiner = new TemporaryStagedResultCombiner();

        public TemporaryStructureRunResult Run(
            FemBeamFrameModelDto beam,
            TemporaryStructureInput input,
            IReadOnlyList<FemBeamLoadCombinationDto> combinations)
        {
            if (beam == null) throw new ArgumentNullException(nameof(beam));
            if (input == null) throw new ArgumentNullException(nameof(input));

            // With no combinations given, one is made from the beam's first load case name, or
            // from LC1 when the beam reports none.
            if (combinations == null || combinations.Count == 0)
            {
                string lc = beam.GetLoadCases().FirstOrDefault() ?? "LC1";
                combinations = new[] { FemBeamLoadCombinationDto.SingleLoadCase(lc) };
            }

            var result = new TemporaryStructureRunResult();

            foreach (var combination in combinations)
            {
                if (input.UseConstructionStages)
                {
                    var stage1Build = _builder.BuildStage1LowerBeamOnly(beam, input, combination);
                    var stage1 = SolveStage(
                        combination,
                        stage1Build,
                        TemporaryResultStageKind.Stage1LowerBeamOnly,
                        "Stage 1 - lower beam only");

                    var stage2Build = _builder.Build(beam, input, combination);
                    var stage2 = SolveStage(
                        combination,
                        stage2Build,
                        TemporaryResultStageKind.Stage2FullStructure,
                        "Stage 2 - full structure, upper loads only");

                    var superimposed = _stagedCombiner.Combine(combination.Name, stage1, stage2);

                    // Each staged combination adds three results in this order: stage 1, stage 2,
                    // then the combined result.
                    result.CombinationResults.Add(stage1);
                    result.CombinationResults.Add(stage2);
                    result.CombinationResults.Add(superimposed);
                }
                else
                {
                    var build = _builder.Build(beam, input, combination);
                    var single = SolveStage(
                        combination,
                        build,
                        TemporaryResultStageKind.SingleStage,
                        "Single stage");

                    result.CombinationResults.Add(single);
                }
            }

            // Stage 1 and stage 2 results carry their own kinds from SolveStage, so the filter
            // leaves them out of the envelope.
            var envelopeSource = result.CombinationResults
                .Where(r => r.StageKind == TemporaryResultStageKind.FinalSuperimposed ||
                            r.StageKind == TemporaryResultStageKind.SingleStage)
                .ToList();

            result.Envelope = TemporaryEnvelopeBuilder.Build(envelopeSource);

            return result;
        }

        /// <summary>
        /// The post-processor leaves StageKind and StageName at their defaults, so they must be set
        /// here after Process returns. The envelope filter in Run relies on StageKind.
        /// </summary>
        private TemporaryCombinationResult SolveStage(
            FemBeamLoadCombinationDto combination,
            TemporaryStructureBuildResult build,
            TemporaryResultStageKind stageKind,
            string stageName)
        {
            var analysisBuild = _analysisModelBuilder.Build(build.Model);
            var frameResult = _solver.Solve(analysisBuild.AnalysisModel);

            var combinationResult = _postProcessor.Process(combination, build, analysisBuild, frameResult);
            combinationResult.StageKind = stageKind;
            combinationResult.StageName = stageName;
            return combinationResult;
        }
    }
}
