/*
 * Turns one solved frame analysis into the reporting tables of a single combination. Solver
 * results are keyed by analysis member, so each one is mapped back to the drawing member it came
 * from, or kept under its own id when it has no source. Member force rows and prop rows are then
 * built per drawing member, and prop rows add drawing length and a catalogue capacity check that
 * warns on overload. Reactions and displacements are copied per node, in node order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FemBeam.FrameEngine.Analysis;
using FemBeam.FrameEngine.Core;
using FemBeam.TemporaryStructures.Input;
using FemBeam.TemporaryStructures.Mapping;
using FemBeam.TemporaryStructures.Results;
using FemBeam.TemporaryStructures.Templates;

namespace FemBeam.TemporaryStructures.Solving
{
    public sealed class TemporaryStructurePostProcessor
    {
        public TemporaryCombinationResult Process(
            FemBeamLoadCombinationDto combination,
            TemporaryStructureBuildResult build,
            AnalysisModelBuildResult analysisBuild,
            FrameResult result)
        {
            var summary = new TemporaryCombinationResult
            {
                CombinationName = combination.Name,
                Build = build,
                AnalysisBuild = analysisBuild,
                FrameResult = result
            };

            // Analysis-model diagnostics come first in the warning list. An unsolved result adds
            // its summary text, and the tables below are still built from whatever the result
            // holds.
            summary.Warnings.AddRange(analysisBuild.Diagnostics.Select(d => d.ToString()));
            if (!result.Solved)
                summary.Warnings.Add(result.Summary);

            // ToDictionary throws on a repeated Id, so drawing members, analysis members and
            // member results must each have unique ids.
            var drawingMemberById = build.Model.Members.ToDictionary(m => m.Id);
            var analysisMemberById = result.Model.Members.ToDictionary(m => m.Id);
            var memberResultById = result.MemberResults.ToDictionary(r => r.MemberId);
            // Without a source map, every analysis member is treated as its own drawing member.
            var sourceByAnalysisMemberId = analysisBuild.AnalysisMemberSourceMemberId ?? new Dictionary<int, int>();

            // Example: if analysis members 101 and 102 both map to drawing member 7, both return
            // 7, while an unmapped id 15 returns 15.
            int GetDrawingMemberId(int analysisMemberId)
            {
                return sourceByAnalysisMemberId.TryGetValue(analysisMemberId, out var drawingMemberId)
                    ? drawingMemberId
                    : analysisMemberId;
            }

            // Grouping merges all segments of one drawing member into one row, and rows come out
            // in ascending drawing member id.
            foreach (var group in result.MemberResults
                .GroupBy(r => GetDrawingMemberId(r.MemberId))
                .OrderBy(g => g.Key))
            {
                int drawingMemberId = group.Key;
                // Member stays null for ids that exist only in the analysis model, and the
                // fallbacks below cover that case.
                drawingMemberById.TryGetValue(drawingMemberId, out var member);

                string role = build.Map.MemberRoleById.TryGetValue(drawingMemberId, out var foundRole)
                    ? foundRole
                    : "Analysis member";

                // Profile precedence is the build's map, then the drawing member's profile name,
                // then the first analysis profile found in the group, then an empty string.
                string profile = build.Map.MemberProfileById.TryGetValue(drawingMemberId, out var foundProfile)
                    ? foundProfile
                    : member?.ProfileName ?? ResolveFirstAnalysisProfile(group, analysisMemberById);

                string name = member?.Name ?? $"Analysis {drawingMemberId}";

                // Indexes 0/3, 1/4 and 2/5 of each local end-force vector are read as both ends of
                // axial force, shear and moment, and each value is the largest absolute value over
                // both ends and all segments.
                summary.MemberForces.Add(new TemporaryMemberForceSummary
                {
                    CombinationName = combination.Name,
                    MemberId = drawingMemberId,
                    Name = name,
                    Role = role,
                    Profile = profile,
                    MaxAbsN_kN = MaxAbsGroup(group, 0, 3),
                    MaxAbsV_kN = MaxAbsGroup(group, 1, 4),
                    MaxAbsM_kNm = MaxAbsGroup(group, 2, 5)
                });
            }

            // Only columns listed in the build's map get a prop row. A column with no analysis
            // results is skipped, so it gets neither a row nor a warning.
            foreach (int drawingMemberId in build.Map.ColumnMemberIds)
            {
                var colResults = result.MemberResults
                    .Where(r => GetDrawingMemberId(r.MemberId) == drawingMemberId)
                    .ToList();

                if (colResults.Count == 0)
                    continue;

                drawingMemberById.TryGetValue(drawingMemberId, out var member);

                double x = build.Map.MemberXById.TryGetValue(drawingMemberId, out var mx) ? mx : 0.0;

                string profile = build.Map.MemberProfileById.TryGetValue(drawingMemberId, out var foundProfile)
                    ? foundProfile
                    : member?.ProfileName ?? ResolveFirstAnalysisProfile(colResults, analysisMemberById);

                // The drawing member's start node is reported as the top node, and 0 is used when
                // the member is not in the drawing model.
                int topNodeId = member?.StartNodeId ?? 0;

                // Length comes from the drawing nodes, so a column split into several analysis
                // segments is checked at its full length.
                double propLength = GetDrawingMemberLength(build, member);

                // Absolute value, so a tensile end force is compared with the capacity just as a
                // compressive one is.
                double axialCompression = MaxAbsGroup(colResults, 0, 3);

                double designCapacity = TemporaryPropCatalog.GetDesignCapacity_kN(profile, propLength);
                // A capacity that is NaN or at most 1e-9 gives NaN instead of a division by near
                // zero. Example: 45 kN over 60 kN gives 0.75.
                double utilization = double.IsNaN(designCapacity) || designCapacity <= 1e-9
                    ? double.NaN
                    : axialCompression / designCapacity;

                string capacityStatus = BuildCapacityStatus(profile, propLength, designCapacity, utilization);

                summary.ContactForces.Add(new TemporaryContactForceResult
                {
                    CombinationName = combination.Name,
                    X_m = x,
                    TopNodeId = topNodeId,
                    ColumnMemberId = drawingMemberId,
                    Profile = profile,
                    PropLength_m = propLength,
                    AxialCompression_kN = axialCompression,
                    DesignCapacity_kN = designCapacity,
                    Utilization = utilization,
                    CapacityStatus = capacityStatus,
                    EndShearAbs_kN = MaxAbsGroup(colResults, 1, 4),
                    EndMomentAbs_kNm = MaxAbsGroup(colResults, 2, 5)
                });

                // Only OVER statuses warn. Example: 72 kN over 60 kN on member 12 gives "PROP
                // CAPACITY: M12 <profile> OVER 1.2". A non-standard profile has an empty status
                // and never warns here.
                if (!string.IsNullOrWhiteSpace(capacityStatus) &&
                    capacityStatus.StartsWith("OVER", StringComparison.OrdinalIgnoreCase))
                {
                    summary.Warnings.Add($"PROP CAPACITY: M{drawingMemberId} {profile} {capacityStatus}");
                }
            }

            // Coordinates come from the analysis model's nodes, and a node not found there gets X
            // and Z of 0.
            var nodesById = result.Model.Nodes.ToDictionary(n => n.Id);

            foreach (var reaction in result.SupportReactions.OrderBy(r => r.NodeId))
            {
                nodesById.TryGetValue(reaction.NodeId, out var node);

                summary.BaseReactions.Add(new TemporarySupportReactionSummary
                {
                    CombinationName = combination.Name,
                    NodeId = reaction.NodeId,
                    X_m = node?.X ?? 0.0,
                    Z_m = node?.Z ?? 0.0,
                    Rx_kN = reaction.Fx,
                    Rz_kN = reaction.Fz,
                    My_kNm = reaction.My
                });
            }

            // Translations are multiplied by 1000 for the _mm fields, so a Uz of -0.0042 becomes
            // -4.2. Rotation is copied unchanged.
            foreach (var disp in result.NodeDisplacements.OrderBy(d => d.NodeId))
            {
                nodesById.TryGetValue(disp.NodeId, out var node);

                summary.Displacements.Add(new TemporaryNodeDisplacementSummary
                {
                    CombinationName = combination.Name,
                    NodeId = disp.NodeId,
                    X_m = node?.X ?? 0.0,
                    Z_m = node?.Z ?? 0.0,
                    Ux_mm = disp.Ux * 1000.0,
                    Uz_mm = disp.Uz * 1000.0,
                    Ry_rad = disp.Ry
                });
            }

            return summary;
        }

        /// <summary>
        /// Straight-line distance between the drawing member's end nodes, so (0, 0) to (0, 3.2)
        /// gives 3.2. A missing model, node list, member or end node gives 0, which is still passed
        /// to the capacity lookup.
        /// </summary>
        private static double GetDrawingMemberLength(TemporaryStructureBuildResult build, FrameMember member)
        {
            if (build == null || build.Model == null || build.Model.Nodes == null || member == null)
                return 0.0;

            var start = build.Model.Nodes.FirstOrDefault(n => n.Id == member.StartNodeId);
            var end = build.Model.Nodes.FirstOrDefault(n => n.Id == member.EndNodeId);

            if (start == null || end == null)
                return 0.0;

            double dx = end.X - start.X;
            double dz = end.Z - start.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Checks run in order. A non-standard profile gives an empty status, and a missing or
        /// non-positive capacity gives a message with the length and, if known, the catalogue
        /// range. Otherwise the status is OK up to 1.0 and OVER above it, with up to three
        /// decimals.
        /// </summary>
        private static string BuildCapacityStatus(string profile, double length_m, double capacity_kN, double utilization)
        {
            if (!TemporaryPropCatalog.IsStandardProp(profile))
                return string.Empty;

            if (double.IsNaN(capacity_kN) || capacity_kN <= 1e-9)
            {
                string range = TemporaryPropCatalog.GetCapacityRangeText(profile);
                if (!string.IsNullOrWhiteSpace(range))
                    return $"{profile}: no Dim.Kap value for L={length_m:0.###} m (range {range})";
                return $"{profile}: no Dim.Kap value for L={length_m:0.###} m";
            }

            if (double.IsNaN(utilization))
                return string.Empty;

            if (utilization > 1.0)
                return "OVER " + utilization.ToString("0.###");

            return "OK " + utilization.ToString("0.###");
        }

        /// <summary>
        /// Returns the profile of the first result, in the given order, whose member exists in the
        /// analysis model, or an empty string when none does.
        /// </summary>
        private static string ResolveFirstAnalysisProfile(
            IEnumerable<MemberResult> results,
            Dictionary<int, FrameMember> analysisMemberById)
        {
            foreach (var r in results)
            {
                if (analysisMemberById.TryGetValue(r.MemberId, out var m))
                    return m.ProfileName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Starts from 0, so an empty group gives 0 and the result is never negative.
        /// </summary>
        private static double MaxAbsGroup(IEnumerable<MemberResult> results, params int[] indexes)
        {
            double value = 0.0;
            foreach (var result in results)
            {
                value = Math.Max(value, MaxAbs(result.LocalEndForces, indexes));
            }

            return value;
        }

        /// <summary>
        /// Indexes outside the array are ignored, so a shorter end-force vector contributes only
        /// the entries it has.
        /// </summary>
        private static double MaxAbs(double[] values, params int[] indexes)
        {
            double value = 0.0;
            foreach (int i in indexes)
            {
                if (i >= 0 && i < values.Length)
                    value = Math.Max(value, Math.Abs(values[i]));
            }

            return value;
        }
    }
}
