using System.Collections.Generic;

namespace FemBeam.TemporaryStructures.Templates
{
    /// <summary>What each member of a built temporary-structure model is: its role, profile and place.</summary>
    public sealed class TemporaryStructureMap
    {
        public List<int> UpperBeamMemberIds { get; set; } = new List<int>();

        public List<int> LowerBeamMemberIds { get; set; } = new List<int>();

        /// <summary>The props whose forces are reported as contact forces.</summary>
        public List<int> ColumnMemberIds { get; set; } = new List<int>();

        public Dictionary<int, string> MemberRoleById { get; set; } = new Dictionary<int, string>();

        public Dictionary<int, string> MemberProfileById { get; set; } = new Dictionary<int, string>();

        /// <summary>Position of a prop along the beam (m).</summary>
        public Dictionary<int, double> MemberXById { get; set; } = new Dictionary<int, double>();

        /// <summary>Node at the top of the prop at a position along the beam.</summary>
        public Dictionary<double, int> TopContactNodeIdByX { get; set; } = new Dictionary<double, int>();
    }
}
