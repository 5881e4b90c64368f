/*
 * Adds a Stage 1 result and a Stage 2 result together by linear superposition to make one final
 * construction-stage result. Combine first builds a new analysis build: the Stage 2 model, plus
 * Stage 1 loads carried over by member name and by node coordinates. It then merges member force
 * summaries, base reactions and displacements in case-insensitive keyed dictionaries, where Stage
 * 2 entries are cloned first and matching Stage 1 entries are added onto them. Contact forces come
 * from Stage 2 alone. The merged reactions and displacements must exist before
 * BuildFinalFrameResult runs, because it copies them into a new FrameResult that replaces the
 * Stage 2 one assigned at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FemBeam.FrameEngine.Core;
using FemBeam.TemporaryStructures.Input;
using FemBeam.TemporaryStructures.Results;

namespace FemBeam.TemporaryStructures.Solving
{
    /// <summary>
    /// Superimposes staged structure results into one final construction-stage result.
    /// Typical use: lower beam + top temporary structure.
    /// </summary>
    public sealed class TemporaryStagedResultCombiner
    {
        /// <summary>
        /// Returns a new result that owns cloned summaries, so the numeric lists of stage1 and
        /// stage2 are not changed by the additions. The one exception is the early return below.
        /// </summary>
        public TemporaryCombinationResult Combine(
            string combinationName,
            TemporaryCombinationResult stage1,
            TemporaryCombinationResult stage2)
        {
            // With no Stage 2 there is nothing to superimpose, so the same stage1 instance is
            // returned with no final warnings added. This is null when both inputs are null.
            if (stage2 == null)
            {
                return stage1;
            }

            // AnalysisBuild still points at the Stage 2 build, while Build gets the rebuilt final
            // model. FrameResult is a placeholder until it is reassigned after the merges.
            var final = new TemporaryCombinationResult
            {
                CombinationName = combinationName,
                StageKind = TemporaryResultStageKind.FinalSuperimposed,
                StageName = "Final - Stage 1 + Stage 2",

                // Final member force summaries must be consistent with Final BaseReactions and
                // Final FrameResult. Therefore the final build must be Stage 2 top structure
                // plus the Stage 1 lower-member loads transferred into the Stage 2 coordinate model.
                Build = BuildFinalBuild(stage1, stage2),

                // Keep Stage 2 model/result object for legacy consumers that expect AnalysisBuild
                // and FrameResult, but replace the final build/summary/displacement fields below.
                AnalysisBuild = stage2.AnalysisBuild,
                FrameResult = stage2.FrameResult
            };

            // The two fixed notes come first, followed by each stage's own warnings tagged with
            // their source stage, for example "Stage 2: <text>".
            final.Warnings.Add("Construction-stage final result = Stage 1 lower beam + Stage 2 full structure.");
            final.Warnings.Add("Linear elastic superposition is assumed. Prop gaps/preload/contact nonlinearity are not included.");

            // Stage 1 may be null here: the final result is then Stage 2 alone, with cloned
            // summaries and the final labels.
            if (stage1 != null)
            {
                final.Warnings.AddRange(stage1.Warnings.Select(w => "Stage 1: " + w));
            }

            final.Warnings.AddRange(stage2.Warnings.Select(w => "Stage 2: " + w));

            // Reactions and displacements must be merged before the frame result is rebuilt from
            // them. The order of these four calls does not matter otherwise.
            AddMemberForces(final, stage1, stage2);
            AddContactForces(final, stage2);
            AddBaseReactions(final, stage1, stage2);
            AddDisplacements(final, stage1, stage2);

            // Replaces the Stage 2 FrameResult so that its SupportReactions and NodeDisplacements
            // match the merged summaries.
            final.FrameResult = BuildFinalFrameResult(
                stage2.FrameResult,
                final.BaseReactions,
                final.Displacements);

            return final;
        }

        /// <summary>
        /// Merges member summaries keyed by role and name. Peak values are added field by field: a
        /// Stage 2 MaxAbsM_kNm of 40 plus a Stage 1 value of 15 for the same key gives 55.
        /// </summary>
        private static void AddMemberForces(
            TemporaryCombinationResult final,
            TemporaryCombinationResult stage1,
            TemporaryCombinationResult stage2)
        {
            // Keys compare case-insensitively, so "Beam|B1" and "beam|b1" merge into one entry.
            var dict = new Dictionary<string, TemporaryMemberForceSummary>(StringComparer.OrdinalIgnoreCase);

            if (stage2 != null)
            {
                foreach (var m in stage2.MemberForces)
                {
                    // If Stage 2 holds duplicate keys, the later entry overwrites the earlier one.
                    dict[MemberKey(m)] = CloneMember(m, final.CombinationName);
                }
            }

            if (stage1 != null)
            {
                foreach (var m in stage1.MemberForces)
                {
                    string key = MemberKey(m);
                    // The existing entry is a clone owned by the final result, so adding to it
                    // leaves the Stage 2 summary unchanged.
                    if (dict.TryGetValue(key, out TemporaryMemberForceSummary existing))
                    {
                        existing.MaxAbsN_kN += m.MaxAbsN_kN;
                        existing.MaxAbsV_kN += m.MaxAbsV_kN;
                        existing.MaxAbsM_kNm += m.MaxAbsM_kNm;
                    }
                    else
                    {
                        // A member that appears only in Stage 1 is carried over unchanged, with
                        // the final combination name.
                        dict[key] = CloneMember(m, final.CombinationName);
                    }
                }
            }

            // Output is ordered by MemberId. On a merged entry, MemberId is the Stage 2 id.
            foreach (var value in dict.Values.OrderBy(v => v.MemberId))
            {
                final.MemberForces.Add(value);
            }
        }

        /// <summary>
        /// Contact (prop) forces exist only in the Stage 2 structure, so they are copied over
        /// without any addition. Only the combination name changes.
        /// </summary>
        private static void AddContactForces(TemporaryCombinationResult final, TemporaryCombinationResult stage2)
        {
            if (stage2 == null)
            {
                return;
            }

            foreach (var c in stage2.ContactForces)
            {
                final.ContactForces.Add(new TemporaryContactForceResult
                {
                    CombinationName = final.CombinationName,
                    X_m = c.X_m,
                    TopNodeId = c.TopNodeId,
                    ColumnMemberId = c.ColumnMemberId,
                    Profile = c.Profile,
                    PropLength_m = c.PropLength_m,
                    AxialCompression_kN = c.AxialCompression_kN,
                    DesignCapacity_kN = c.DesignCapacity_kN,
                    Utilization = c.Utilization,
                    CapacityStatus = c.CapacityStatus,
                    EndShearAbs_kN = c.EndShearAbs_kN,
                    EndMomentAbs_kNm = c.EndMomentAbs_kNm
                });
            }
        }

        /// <summary>
        /// Merges reactions by location rather than by node id, because node ids can differ between
        /// the two stage models. A matched entry keeps the Stage 2 NodeId.
        /// </summary>
        private static void AddBaseReactions(
            TemporaryCombinationResult final,
            TemporaryCombinationResult stage1,
            TemporaryCombinationResult stage2)
        {
            var dict = new Dictionary<string, TemporarySupportReactionSummary>(StringComparer.OrdinalIgnoreCase);

            if (stage2 != null)
            {
                foreach (var r in stage2.BaseReactions)
                {
                    dict[ReactionKey(r)] = CloneReaction(r, final.CombinationName);
                }
            }

            if (stage1 != null)
            {
                foreach (var r in stage1.BaseReactions)
                {
                    string key = ReactionKey(r);
                    // For example, Stage 2 Rz 120 kN and Stage 1 Rz 30 kN at the same rounded X/Z
                    // give a final Rz of 150 kN.
                    if (dict.TryGetValue(key, out TemporarySupportReactionSummary existing))
                    {
                        existing.Rx_kN += r.Rx_kN;
                        existing.Rz_kN += r.Rz_kN;
                        existing.My_kNm += r.My_kNm;
                    }
                    else
                    {
                        dict[key] = CloneReaction(r, final.CombinationName);
                    }
                }
            }

            // Sorting by X and then Z gives a stable left-to-right order, whatever the insertion
            // order was.
            foreach (var value in dict.Values.OrderBy(v => v.X_m).ThenBy(v => v.Z_m))
            {
                final.BaseReactions.Add(value);
            }
        }

        /// <summary>
        /// Merges node displacements by rounded coordinates, the same way as reactions. The mm and
        /// rad components are added: Uz of -4 mm plus -1.5 mm gives -5.5 mm.
        /// </summary>
        private static void AddDisplacements(
            TemporaryCombinationResult final,
            TemporaryCombinationResult stage1,
            TemporaryCombinationResult stage2)
        {
            var dict = new Dictionary<string, TemporaryNodeDisplacementSummary>(StringComparer.OrdinalIgnoreCase);

            if (stage2 != null)
            {
                foreach (var d in stage2.Displacements)
                {
                    dict[NodeKey(d)] = CloneDisplacement(d, final.CombinationName);
                }
            }

            if (stage1 != null)
            {
                foreach (var d in stage1.Displacements)
                {
                    string key = NodeKey(d);
                    if (dict.TryGetValue(key, out TemporaryNodeDisplacementSummary existing))
                    {
                        existing.Ux_mm += d.Ux_mm;
                        existing.Uz_mm += d.Uz_mm;
                        existing.Ry_rad += d.Ry_rad;
                    }
                    else
                    {
                        dict[key] = CloneDisplacement(d, final.CombinationName);
                    }
                }
            }

            // These sorted entries are also the order in which BuildFinalFrameResult writes its
            // NodeDisplacements.
            foreach (var value in dict.Values.OrderBy(v => v.X_m).ThenBy(v => v.Z_m))
            {
                final.Displacements.Add(value);
            }
        }

        /// <summary>
        /// Builds the model for the final result: Stage 2 geometry carrying both stages' loads. Map
        /// is shared with the Stage 2 build, not copied.
        /// </summary>
        private static Templates.TemporaryStructureBuildResult BuildFinalBuild(
            TemporaryCombinationResult stage1,
            TemporaryCombinationResult stage2)
        {
            // Without a Stage 2 model there is nothing to load into, so the Stage 1 build is
            // returned, or null when stage1 or its Build is null.
            if (stage2 == null || stage2.Build == null || stage2.Build.Model == null)
            {
                return stage1?.Build;
            }

            // Stage 1 loads are added to the model returned by CloneModel, not to
            // stage2.Build.Model itself.
            var finalBuild = new Templates.TemporaryStructureBuildResult
            {
                Model = FrameEngine.Analysis.AnalysisModelBuilder.CloneModel(stage2.Build.Model),
                Map = stage2.Build.Map
            };

            if (stage1 != null && stage1.Build != null && stage1.Build.Model != null)
            {
                AddStage1LoadsToFinalBuild(finalBuild.Model, stage1.Build.Model);
            }

            return finalBuild;
        }

        /// <summary>
        /// Copies each Stage 1 member and nodal load onto the matching element of the final model.
        /// A load with no match is skipped silently, with no warning.
        /// </summary>
        private static void AddStage1LoadsToFinalBuild(FrameModel finalModel, FrameModel stage1Model)
        {
            if (finalModel == null || stage1Model == null) return;

            // Member ids may differ between the Stage 1 and final models.
            // Therefore Stage-1 member loads are transferred by member name.
            Dictionary<int, FrameMember> stage1MembersById = stage1Model.Members.ToDictionary(m => m.Id);
            // Names are matched case-insensitively. If several final members share a name, the
            // first in list order receives the load. Members with blank names can never be
            // targets.
            Dictionary<string, FrameMember> finalMembersByName = finalModel.Members
                .Where(m => !string.IsNullOrWhiteSpace(m.Name))
                .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // stage1MembersById requires unique member ids in the Stage 1 model, because
            // ToDictionary throws on a duplicate key.
            foreach (FrameMemberLoad load in stage1Model.MemberLoads)
            {
                // A load is skipped when its member id is unknown, its source member has no name,
                // or no final member has that name.
                if (!stage1MembersById.TryGetValue(load.MemberId, out FrameMember sourceMember)
                    || string.IsNullOrWhiteSpace(sourceMember.Name)
                    || !finalMembersByName.TryGetValue(sourceMember.Name, out FrameMember targetMember))
                {
                    continue;
                }

                // Values, ratios, reference frame and load case are copied as they are. Only
                // MemberId is remapped to the final model's id.
                finalModel.MemberLoads.Add(new FrameMemberLoad
                {
                    MemberId = targetMember.Id,
                    QxStart = load.QxStart,
                    QzStart = load.QzStart,
                    QxEnd = load.QxEnd,
                    QzEnd = load.QzEnd,
                    StartRatio = load.StartRatio,
                    EndRatio = load.EndRatio,
                    ReferenceFrame = load.ReferenceFrame,
                    LoadCase = load.LoadCase
                });
            }

            // Nodal loads are matched to final-model nodes by coordinates.
            foreach (FrameNodalLoad load in stage1Model.NodalLoads)
            {
                // If the load's node id does not exist in the Stage 1 model, the load is dropped.
                FrameNode sourceNode = stage1Model.Nodes.FirstOrDefault(n => n.Id == load.NodeId);
                if (sourceNode == null) continue;

                // A node matches when X and Z each differ by less than 1e-7. If several coincide,
                // the lowest id wins, so the choice is deterministic.
                FrameNode targetNode = finalModel.Nodes
                    .Where(n => Math.Abs(n.X - sourceNode.X) < 1e-7
                             && Math.Abs(n.Z - sourceNode.Z) < 1e-7)
                    .OrderBy(n => n.Id)
                    .FirstOrDefault();

                if (targetNode == null) continue;

                finalModel.NodalLoads.Add(new FrameNodalLoad
                {
                    NodeId = targetNode.Id,
                    Fx = load.Fx,
                    Fz = load.Fz,
                    My = load.My,
                    LoadCase = load.LoadCase
                });
            }
        }

        /// <summary>
        /// Produces a FrameResult whose reactions and node displacements come from the merged
        /// summaries, while Model, Displacements and per-member detail come from Stage 2.
        /// </summary>
        private static FrameEngine.Analysis.FrameResult BuildFinalFrameResult(
            FrameEngine.Analysis.FrameResult stage2Result,
            List<TemporarySupportReactionSummary> finalReactions,
            List<TemporaryNodeDisplacementSummary> finalDisplacements)
        {
            var frame = new FrameEngine.Analysis.FrameResult();

            // Model and Displacements are taken from Stage 2 as references. MemberResults are
            // copied element by element through CloneMemberResult, and null entries are dropped.
            if (stage2Result != null)
            {
                frame.Model = stage2Result.Model;
                frame.Solved = stage2Result.Solved;
                frame.Summary = "Final construction-stage result: Stage 1 + Stage 2.";
                frame.Displacements = stage2Result.Displacements;

                // Detailed per-member end forces are deliberately kept from Stage 2 display/model use.
                // viewer/report numeric summaries use MemberForces, BaseReactions, Displacements, keys, and warnings.
                // This preserves the useful Stage 2 drawing model while preventing inconsistent detailed final internal distribution claims.
                frame.MemberResults = stage2Result.MemberResults == null
                    ? new List<FrameEngine.Analysis.MemberResult>()
                    : stage2Result.MemberResults.Select(CloneMemberResult).Where(m => m != null).ToList();
            }
            else
            {
                // With no Stage 2 result, the frame is marked solved, and Model and MemberResults
                // keep their default values.
                frame.Solved = true;
                frame.Summary = "Final construction-stage result: Stage 1 + Stage 2.";
            }

            // The lists are replaced, not appended to, so nothing from Stage 2's own reaction list
            // is kept.
            frame.SupportReactions = new List<FrameEngine.Analysis.SupportReaction>();
            if (finalReactions != null)
            {
                foreach (TemporarySupportReactionSummary r in finalReactions)
                {
                    // Summary fields map directly to the engine's names: Rx_kN becomes Fx, Rz_kN
                    // becomes Fz, My_kNm becomes My, with no unit change.
                    frame.SupportReactions.Add(new FrameEngine.Analysis.SupportReaction
                    {
                        NodeId = r.NodeId,
                        Fx = r.Rx_kN,
                        Fz = r.Rz_kN,
                        My = r.My_kNm
                    });
                }
            }

            // Displacements are converted from millimetres to metres, for example Ux_mm 12 becomes
            // Ux 0.012. Rotation is already in radians and is copied as it is.
            frame.NodeDisplacements = new List<FrameEngine.Analysis.NodeDisplacement>();
            if (finalDisplacements != null)
            {
                foreach (TemporaryNodeDisplacementSummary d in finalDisplacements)
                {
                    frame.NodeDisplacements.Add(new FrameEngine.Analysis.NodeDisplacement
                    {
                        NodeId = d.NodeId,
                        Ux = d.Ux_mm / 1000.0,
                        Uz = d.Uz_mm / 1000.0,
                        Ry = d.Ry_rad
                    });
                }
            }

            return frame;
        }

        /// <summary>
        /// Copies a member result so the final list does not share LocalEndForces arrays with Stage
        /// 2. A missing array becomes six zeros.
        /// </summary>
        private static FrameEngine.Analysis.MemberResult CloneMemberResult(FrameEngine.Analysis.MemberResult source)
        {
            if (source == null) return null;

            return new FrameEngine.Analysis.MemberResult
            {
                MemberId = source.MemberId,
                StartNodeId = source.StartNodeId,
                EndNodeId = source.EndNodeId,
                LocalEndForces = source.LocalEndForces == null ? new double[6] : (double[])source.LocalEndForces.Clone(),
                Length = source.Length,
                AngleDeg = source.AngleDeg
            };
        }

        /// <summary>
        /// Null role or name counts as empty, so a member with role "Column" and name "C1" keys as
        /// "Column|C1", and one with neither keys as "|".
        /// </summary>
        private static string MemberKey(TemporaryMemberForceSummary m)
        {
            return (m.Role ?? string.Empty) + "|" + (m.Name ?? string.Empty);
        }

        /// <summary>
        /// Rounds to 6 decimals before formatting so nearly equal coordinates share a key: X
        /// 2.5000001 and Z 0 give "2.5|0".
        /// </summary>
        private static string ReactionKey(TemporarySupportReactionSummary r)
        {
            return Math.Round(r.X_m, 6).ToString("0.######") + "|" +
                   Math.Round(r.Z_m, 6).ToString("0.######");
        }

        /// <summary>
        /// Uses the same rounding and format as ReactionKey, so displacements at the same point
        /// merge even when their node ids differ.
        /// </summary>
        private static string NodeKey(TemporaryNodeDisplacementSummary d)
        {
            return Math.Round(d.X_m, 6).ToString("0.######") + "|" +
                   Math.Round(d.Z_m, 6).ToString("0.######");
        }

        /// <summary>
        /// Creates a new summary so that the additions in AddMemberForces change only the final
        /// result's object.
        /// </summary>
        private static TemporaryMemberForceSummary CloneMember(TemporaryMemberForceSummary m, string combinationName)
        {
            return new TemporaryMemberForceSummary
            {
                CombinationName = combinationName,
                MemberId = m.MemberId,
                Name = m.Name,
                Role = m.Role,
                Profile = m.Profile,
                MaxAbsN_kN = m.MaxAbsN_kN,
                MaxAbsV_kN = m.MaxAbsV_kN,
                MaxAbsM_kNm = m.MaxAbsM_kNm
            };
        }

        /// <summary>
        /// Copies a reaction and stamps it with the final combination name. Rx, Rz and My are then
        /// summed in place on this copy.
        /// </summary>
        private static TemporarySupportReactionSummary CloneReaction(TemporarySupportReactionSummary r, string combinationName)
        {
            return new TemporarySupportReactionSummary
            {
                CombinationName = combinationName,
                NodeId = r.NodeId,
                X_m = r.X_m,
                Z_m = r.Z_m,
                Rx_kN = r.Rx_kN,
                Rz_kN = r.Rz_kN,
                My_kNm = r.My_kNm
            };
        }

        /// <summary>
        /// Copies a displacement so that the in-place additions in AddDisplacements do not alter
        /// the source stage's summary.
        /// </summary>
        private static TemporaryNodeDisplacementSummary CloneDisplacement(TemporaryNodeDisplacementSummary d, string combinationName)
        {
            return new TemporaryNodeDisplacementSummary
            {
                CombinationName = combinationName,
                NodeId = d.NodeId,
                X_m = d.X_m,
                Z_m = d.Z_m,
                Ux_mm = d.Ux_mm,
                Uz_mm = d.Uz_mm,
                Ry_rad = d.Ry_rad
            };
        }
    }
}
