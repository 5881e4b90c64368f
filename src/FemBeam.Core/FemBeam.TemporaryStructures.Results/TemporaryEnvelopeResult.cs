/*
 * Has the same four tables and warning list as a per-combination result. The runner fills it from
 * single-stage and final superimposed results only, and each row keeps its CombinationName.
 */
using System.Collections.Generic;

namespace FemBeam.TemporaryStructures.Results
{
    public sealed class TemporaryEnvelopeResult
    {
        public List<TemporaryContactForceResult> ContactForces { get; set; } = new List<TemporaryContactForceResult>();

        public List<TemporaryMemberForceSummary> MemberForces { get; set; } = new List<TemporaryMemberForceSummary>();

        public List<TemporarySupportReactionSummary> BaseReactions { get; set; } = new List<TemporarySupportReactionSummary>();

        public List<TemporaryNodeDisplacementSummary> Displacements { get; set; } = new List<TemporaryNodeDisplacementSummary>();

        public List<string> Warnings { get; set; } = new List<string>();
    }
}
