namespace FemBeam.CoreModel
{
    /// <summary>
    /// Supports of the FE nodes, one entry a node. A positive spring stiffness (Kz in kN/m,
    /// Kr in kNm/rad) replaces the rigid restraint of that DOF.
    /// </summary>
    public class BeamBoundary
    {
        public SupportType[] NodeSupports { get; set; }
        public double[] VerticalSpringStiffnesses { get; set; }
        public double[] RotationalSpringStiffnesses { get; set; }
    }
}
