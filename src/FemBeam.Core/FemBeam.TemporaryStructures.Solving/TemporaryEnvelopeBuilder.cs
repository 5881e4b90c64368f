/*
 * Merges the results of several load combinations into one envelope. Contact forces, member
 * forces, base reactions and displacements are each flattened across all combinations, grouped by
 * a string key built from position or identity, cut to one governing entry per group, then sorted.
 * Warnings are pooled. Null combination entries are dropped, and a null input gives an empty
 * envelope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FemBeam.TemporaryStructures.Results;

namespace FemBeam.TemporaryStructures.Solving
{
    public static class TemporaryEnvelopeBuilder
    {
        public static TemporaryEnvelopeResult Build(IEnumerable<TemporaryCombinationResult> combinationResults)
        {
            var results = combinationResults?.Where(r => r != null).ToList() ?? new List<TemporaryCombinationResult>();
            var envelope = new TemporaryEnvelopeResult();

            // Contacts at the same rounded X with the same profile count as one contact. The one
            // with the largest absolute axial compression is kept. On ties, the first in input
            // order wins, because OrderByDescending is stable.
            envelope.ContactForces = results
                .SelectMany(r => r.ContactForces)
                .GroupBy(ContactKey)
                .Select(g => g.OrderByDescending(x => Math.Abs(x.AxialCompression_kN)).First())
                .OrderBy(x => x.X_m)
                .ToList();

            envelope.MemberForces = results
                .SelectMany(r => r.MemberForces)
                .GroupBy(MemberKey, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var first = g.First();
                    // N, V and M peaks are each taken on their own, so one summary can hold peaks
                    // from different combinations.
                    var maxN = g.OrderByDescending(x => x.MaxAbsN_kN).First();
                    var maxV = g.OrderByDescending(x => x.MaxAbsV_kN).First();
                    var maxM = g.OrderByDescending(x => x.MaxAbsM_kNm).First();
                    // The governing row only supplies MemberId and CombinationName, and it
                    // compares kN against kNm directly. For example, rows (N=50, V=10, M=80) and
                    // (N=120, V=5, M=20) make the second row governing at 120, although the M peak
                    // of 80 comes from the first.
                    var governing = g.OrderByDescending(x => Math.Max(x.MaxAbsN_kN, Math.Max(x.MaxAbsV_kN, x.MaxAbsM_kNm))).First();
                    return new TemporaryMemberForceSummary
                    {
                        MemberId = governing.MemberId,
                        Name = first.Name,
                        Role = first.Role,
                        Profile = first.Profile,
                        CombinationName = DisplayName(governing),
                        MaxAbsN_kN = maxN.MaxAbsN_kN,
                        MaxAbsV_kN = maxV.MaxAbsV_kN,
                        MaxAbsM_kNm = maxM.MaxAbsM_kNm
                    };
                })
                .OrderBy(x => x.Role)
                .ThenBy(x => x.MemberId)
                .ToList();

            // Reactions are ranked by |Rz|+|Rx|+|My|, which adds kN and kNm values without
            // weighting.
            envelope.BaseReactions = results
                .SelectMany(r => r.BaseReactions)
                .GroupBy(ReactionKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(x => Math.Abs(x.Rz_kN) + Math.Abs(x.Rx_kN) + Math.Abs(x.My_kNm)).First())
                .OrderBy(x => x.X_m)
                .ThenBy(x => x.Z_m)
                .ToList();

            envelope.Displacements = results
                .SelectMany(r => r.Displacements)
                .GroupBy(NodeKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(x => Math.Abs(x.Ux_mm) + Math.Abs(x.Uz_mm)).First())
                .OrderBy(x => x.X_m)
                .ThenBy(x => x.Z_m)
                .ToList();

            // Distinct compares warnings by exact, case-sensitive text and keeps the order of
            // first occurrence.
            envelope.Warnings = results.SelectMany(r => r.Warnings).Where(w => !string.IsNullOrWhiteSpace(w)).Distinct().ToList();
            return envelope;
        }

        /// <summary>
        /// Rounding to six decimals merges positions that differ by less than a millionth of a
        /// metre. The format also drops trailing zeros, so 1.5 becomes "1.5".
        /// </summary>
        private static string ContactKey(TemporaryContactForceResult c) =>
            Math.Round(c.X_m, 6).ToString("0.######") + "|" + (c.Profile ?? string.Empty);

        /// <summary>
        /// Members are grouped by Role and Name, ignoring case, not by MemberId.
        /// </summary>
        private static string MemberKey(TemporaryMemberForceSummary m) =>
            (m.Role ?? string.Empty) + "|" + (m.Name ?? string.Empty);

        private static string ReactionKey(TemporarySupportReactionSummary r) =>
            Math.Round(r.X_m, 6).ToString("0.######") + "|" + Math.Round(r.Z_m, 6).ToString("0.######");

        private static string NodeKey(TemporaryNodeDisplacementSummary d) =>
            Math.Round(d.X_m, 6).ToString("0.######") + "|" + Math.Round(d.Z_m, 6).ToString("0.######");

        /// <summary>
        /// Returns an empty string rather than null, whether the summary or its name is missing.
        /// </summary>
        private static string DisplayName(TemporaryMemberForceSummary summary)
        {
            if (summary == null) return string.Empty;
            return summary.CombinationName ?? string.Empty;
        }
    }
}
