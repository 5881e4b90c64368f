/*
 * Holds, as a JSON record, how far design is supported for one section in each discipline, plus
 * helpers that read a support level. IsImplemented accepts only Supported or Validated.
 * IsSatisfied also accepts NotApplicable, so a requirement that does not apply counts as met. The
 * steel flags are marked JsonIgnore and computed from the stored levels, so they are never written
 * to or read from JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZennoDor.SectionLibrary
{
    public static class DesignSupportLevelExtensions
    {
        public static bool IsImplemented(this DesignSupportLevel level)
        {
            return level == DesignSupportLevel.Supported || level == DesignSupportLevel.Validated;
        }

        public static bool IsSatisfied(this DesignSupportLevel level)
        {
            return level == DesignSupportLevel.Supported ||
                   level == DesignSupportLevel.Validated ||
                   level == DesignSupportLevel.NotApplicable;
        }
    }

    public sealed class SectionDesignSupport
    {
        [JsonProperty("elasticAnalysis")]
        public DesignSupportLevel ElasticAnalysis { get; set; }

        [JsonProperty("steelCrossSection")]
        public DesignSupportLevel SteelCrossSection { get; set; }

        [JsonProperty("steelMemberBuckling")]
        public DesignSupportLevel SteelMemberBuckling { get; set; }

        [JsonProperty("steelLtb")]
        public DesignSupportLevel SteelLtb { get; set; }

        [JsonProperty("timberCrossSection")]
        public DesignSupportLevel TimberCrossSection { get; set; }

        [JsonProperty("timberMemberDesign")]
        public DesignSupportLevel TimberMemberDesign { get; set; }

        [JsonProperty("concreteCrossSection")]
        public DesignSupportLevel ConcreteCrossSection { get; set; }

        [JsonProperty("concreteMemberDesign")]
        public DesignSupportLevel ConcreteMemberDesign { get; set; }

        /// <summary>
        /// This compares by the order in which the enum declares its values, so any level declared
        /// at or after Partial passes; reordering DesignSupportLevel changes the result.
        /// </summary>
        [JsonIgnore] public bool SupportsSteelCrossSection => SteelCrossSection >= DesignSupportLevel.Partial;
        [JsonIgnore] public bool SupportsSteelLtb => SteelLtb.IsImplemented();
        /// <summary>
        /// None is applicable but not satisfied, while NotApplicable is neither applicable nor
        /// required, which is why this differs from IsSteelLtbRequirementSatisfied.
        /// </summary>
        [JsonIgnore] public bool IsSteelLtbApplicable => SteelLtb != DesignSupportLevel.NotApplicable;
        [JsonIgnore] public bool IsSteelLtbRequirementSatisfied => SteelLtb.IsSatisfied();

        /// <summary>
        /// Starts as an empty list; the NullValueHandling setting leaves it out of the output only
        /// when it has been set to null.
        /// </summary>
        [JsonProperty("notes", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Notes { get; set; } = new List<string>();
    }
}
