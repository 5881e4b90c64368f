/*
 * Holds every stage result of every combination in run order, plus the envelope. HasResults checks
 * only the per-combination list.
 */
using System.Collections.Generic;
using FemBeam.TemporaryStructures.Input;

namespace FemBeam.TemporaryStructures.Results
{
    public sealed class TemporaryStructureRunResult
    {
        public List<TemporaryCombinationResult> CombinationResults { get; set; } = new List<TemporaryCombinationResult>();

        public TemporaryEnvelopeResult Envelope { get; set; } = new TemporaryEnvelopeResult();

        public bool HasResults => CombinationResults.Count > 0;
    }
}
