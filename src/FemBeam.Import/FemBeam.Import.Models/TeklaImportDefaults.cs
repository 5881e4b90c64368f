/*
 * Builds a new list of four slab mapping rules on each call. Callers can therefore edit the
 * returned list or its rules without changing what later calls return.
 */
using System.Collections.Generic;

namespace FemBeam.Import.Models
{
    public static class TeklaImportDefaults
    {
        public static List<SlabMappingRule> CreateDefaultSlabRules()
        {
            // The last rule sets IsDefaultRule, with no thickness and no name pattern, and maps to
            // a generic slab and load set. All four rules set TransferDirection to "MainBeam".
            return new List<SlabMappingRule>
            {
                new SlabMappingRule
                {
                    // The first two rules set only a thickness (200 and 265 mm) as match data. The
                    // third adds a TeklaNameContains of "HC" at 320 mm. Each of the three sets
                    // TargetThicknessMm equal to its ThicknessMm.
                    RuleName = "HC 200 by thickness",
                    ThicknessMm = 200.0,
                    FemBeamSlabName = "HollowCore200",
                    FemBeamLoadSetName = "Default HC200",
                    TargetThicknessMm = 200.0,
                    TransferDirection = "MainBeam"
                },
                new SlabMappingRule
                {
                    RuleName = "HC 265 by thickness",
                    ThicknessMm = 265.0,
                    FemBeamSlabName = "HollowCore265",
                    FemBeamLoadSetName = "Default HC265",
                    TargetThicknessMm = 265.0,
                    TransferDirection = "MainBeam"
                },
                new SlabMappingRule
                {
                    RuleName = "HC pattern 320",
                    TeklaNameContains = "HC",
                    ThicknessMm = 320.0,
                    FemBeamSlabName = "HollowCore320",
                    FemBeamLoadSetName = "Default HC320",
                    TargetThicknessMm = 320.0,
                    TransferDirection = "MainBeam"
                },
                new SlabMappingRule
                {
                    RuleName = "Fallback default slab",
                    IsDefaultRule = true,
                    FemBeamSlabName = "GenericConcreteSlab",
                    FemBeamLoadSetName = "Default Slab Loadset",
                    TransferDirection = "MainBeam"
                }
            };
        }
    }
}
