namespace IxneLia.FemDesign
{
    /// <summary>Unit of the displacements read back from FEM-Design.</summary>
    public enum FemDesignDisplacementUnit
    {
        mm = 0,
    }
}
