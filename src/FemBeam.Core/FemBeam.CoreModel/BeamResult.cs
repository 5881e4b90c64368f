using System.Collections.Generic;

namespace FemBeam.CoreModel
{
    /// <summary>
    /// Result of one beam solve (FemBeam.Solver.BeamSolver or TimoshenkoBeamSolver), in kN, m and rad.
    /// D and Reactions hold two entries a node (vertical w up, rotation theta anticlockwise),
    /// followed by the right-hand rotations of internal hinges.
    /// </summary>
    public class BeamResult
    {
        public double L1 { get; set; }
        public double L2 { get; set; }
        public double E { get; set; }
        public double I { get; set; }

        public double[] NodeX { get; set; }
        public SupportType[] NodeSupports { get; set; }
        public bool[] NodeHinges { get; set; }
        public double[] VerticalSpringStiffnesses { get; set; }
        public double[] RotationalSpringStiffnesses { get; set; }

        public int Support1Node { get; set; }
        public int Support2Node { get; set; }
        public int FreeNode { get; set; }

        public double[] D { get; set; }
        public double[] Reactions { get; set; }
        public ElementForces[] Elements { get; set; }
        public List<PointLoad> PointLoads { get; set; }
        public List<DistLoad> DistLoads { get; set; }

        /// <summary>Point load at the free end (last node), kN, downward positive.</summary>
        public double PEnd { get; set; }
    }
}
