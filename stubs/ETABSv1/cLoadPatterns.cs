// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: load patterns.
using System;

namespace ETABSv1
{
    public sealed class cLoadPatterns
    {
        private readonly cSapModel _model;

        internal cLoadPatterns(cSapModel model)
        {
            _model = model;
        }

        /// <summary>Adds a load pattern, and with addAnalysisCase a linear static load case of the same name.</summary>
        public int Add(string name, eLoadPatternType myType, double selfWTMultiplier = 0, bool addAnalysisCase = true)
        {
            EtabsModelData d = _model.Data;
            if (string.IsNullOrWhiteSpace(name) || d.LoadPatterns.Exists(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))) return 1;
            d.LoadPatterns.Add(new EtabsModelData.PatternData { Name = name, Type = myType.ToString(), SelfWeightMultiplier = selfWTMultiplier });
            if (addAnalysisCase && !d.LoadCases.Exists(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase))) d.LoadCases.Add(name);
            return 0;
        }
    }
}
