using System.Collections.Generic;
using FemBeam.FrameEngine.Core;

namespace FemBeam.FrameEngine.Analysis
{
    /// <summary>Result of one linear analysis of a frame model.</summary>
    public sealed class FrameResult
    {
        public FrameModel Model { get; set; }

        public bool Solved { get; set; }

        public string Summary { get; set; } = string.Empty;

        /// <summary>Global displacement vector: Ux, Uz, Ry of each node in the order of Model.Nodes.</summary>
        public double[] Displacements { get; set; } = new double[0];

        public List<NodeDisplacement> NodeDisplacements { get; set; } = new List<NodeDisplacement>();

        public List<MemberResult> MemberResults { get; set; } = new List<MemberResult>();

        public List<SupportReaction> SupportReactions { get; set; } = new List<SupportReaction>();
    }
}
