using System;
using System.Collections.Generic;

namespace FemBeam.TemporaryStructures.Mapping
{
    /// <summary>A load combination: a factor for each load case it takes in.</summary>
    public sealed class FemBeamLoadCombinationDto
    {
        public string Name { get; set; } = string.Empty;

        public Dictionary<string, double> FactorsByLoadCase { get; set; } =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The factor of the load case, 0 for a load case the combination does not take in.</summary>
        public double GetFactor(string loadCase)
        {
            if (string.IsNullOrWhiteSpace(loadCase) || FactorsByLoadCase == null)
                return 0.0;
            return FactorsByLoadCase.TryGetValue(loadCase.Trim(), out double factor) ? factor : 0.0;
        }

        public static FemBeamLoadCombinationDto SingleLoadCase(string loadCase)
        {
            var combination = new FemBeamLoadCombinationDto { Name = loadCase };
            combination.FactorsByLoadCase[loadCase] = 1.0;
            return combination;
        }
    }
}
