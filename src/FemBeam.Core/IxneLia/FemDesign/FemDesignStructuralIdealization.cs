namespace IxneLia.FemDesign
{
    /// <summary>How the beam is modelled in FEM-Design: as bars, or as shell plates of its section.</summary>
    public enum FemDesignStructuralIdealization
    {
        Beam = 0,
        Shell = 1,
    }
}
