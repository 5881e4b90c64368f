/*
 * Holds one plane frame as plain mutable lists of nodes, members, supports and loads. These are
 * linked by integer node and member ids, not by object references, and NextNodeId hands out new
 * node ids.
 */
using System.Collections.Generic;
using System.Linq;

namespace FemBeam.FrameEngine.Core
{
    /// <summary>A plane frame: nodes, members, supports and the loads of one load case or combination.</summary>
    public sealed class FrameModel
    {
        public string Name { get; set; } = string.Empty;

        public List<FrameNode> Nodes { get; set; } = new List<FrameNode>();

        public List<FrameMember> Members { get; set; } = new List<FrameMember>();

        public List<FrameSupport> Supports { get; set; } = new List<FrameSupport>();

        public List<FrameNodalLoad> NodalLoads { get; set; } = new List<FrameNodalLoad>();

        public List<FrameMemberLoad> MemberLoads { get; set; } = new List<FrameMemberLoad>();

        public int NextNodeId()
        {
            // Takes the highest id plus one, not the count plus one, so gaps are skipped and ids
            // stay unique. Ids 1, 2 and 7 give 8, and an empty list gives 1.
            return Nodes.Count == 0 ? 1 : Nodes.Max(n => n.Id) + 1;
        }
    }
}
