/*
 * One row per drawing member and combination, holding the largest absolute axial force, shear and
 * moment at either end of any analysis segment mapped to that member.
 */
namespace FemBeam.TemporaryStructures.Results
{
    public sealed class TemporaryMemberForceSummary
    {
        public string CombinationName { get; set; } = string.Empty;

        public int MemberId { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Role { get; set; } = string.Empty;

        public string Profile { get; set; } = string.Empty;

        public double MaxAbsN_kN { get; set; }

        public double MaxAbsV_kN { get; set; }

        public double MaxAbsM_kNm { get; set; }
    }
}
