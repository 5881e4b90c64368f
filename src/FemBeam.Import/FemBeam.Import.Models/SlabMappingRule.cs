/*
 * Defines one mapping rule: match criteria (exact name, name fragment, optional thickness) and the
 * slab name, load set, target thickness and transfer direction to assign. New rules start enabled
 * and non-default.
 */
namespace FemBeam.Import.Models
{
    public sealed class SlabMappingRule
    {
        public string RuleName { get; set; }
        public string TeklaNameExact { get; set; }
        public string TeklaNameContains { get; set; }
        /// <summary>
        /// Null makes SlabMappingService's thickness check fail for this rule, so it can then only
        /// match by exact name alone or as a default.
        /// </summary>
        public double? ThicknessMm { get; set; }

        public string FemBeamSlabName { get; set; }
        public string FemBeamLoadSetName { get; set; }
        public double? TargetThicknessMm { get; set; }
        public string TransferDirection { get; set; }

        public bool IsDefaultRule { get; set; }
        public bool IsEnabled { get; set; }

        public SlabMappingRule()
        {
            RuleName = string.Empty;
            TeklaNameExact = string.Empty;
            TeklaNameContains = string.Empty;
            FemBeamSlabName = string.Empty;
            FemBeamLoadSetName = string.Empty;
            TransferDirection = string.Empty;
            IsEnabled = true;
        }

        public override string ToString()
        {
            return RuleName;
        }
    }
}
