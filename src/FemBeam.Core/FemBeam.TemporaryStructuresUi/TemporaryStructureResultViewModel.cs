/*
 * Pairs a temporary-structure run result with a selected combination result as plain settable
 * properties that have no checks.
 */
using FemBeam.TemporaryStructures.Results;

namespace FemBeam.TemporaryStructuresUi
{
    public sealed class TemporaryStructureResultViewModel
    {
        public TemporaryStructureRunResult RunResult { get; set; }

        public TemporaryCombinationResult SelectedCombination { get; set; }
    }
}
