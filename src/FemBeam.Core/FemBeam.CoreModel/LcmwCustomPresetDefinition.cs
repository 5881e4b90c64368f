using System.Collections.Generic;
using System.Linq;

namespace FemBeam.CoreModel
{
    /// <summary>
    /// A load-case preset the user saved in the load case manager: factors by case, and by load type
    /// for cases the preset does not name.
    /// </summary>
    public class LcmwCustomPresetDefinition
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public List<LcmwCustomCaseFactorProfile> CaseProfiles { get; set; } = new List<LcmwCustomCaseFactorProfile>();
        public LoadCaseFactorProfile GFactors { get; set; }
        public LoadCaseFactorProfile QFactors { get; set; }
        public LoadCaseFactorProfile SFactors { get; set; }
        public LoadCaseFactorProfile OtherFactors { get; set; }

        public LcmwCustomPresetDefinition Clone()
        {
            return new LcmwCustomPresetDefinition
            {
                Key = Key,
                Name = Name,
                CaseProfiles = CaseProfiles?.Where(x => x != null).Select(x => x.Clone()).ToList(),
                GFactors = GFactors?.Clone(),
                QFactors = QFactors?.Clone(),
                SFactors = SFactors?.Clone(),
                OtherFactors = OtherFactors?.Clone()
            };
        }
    }
}
