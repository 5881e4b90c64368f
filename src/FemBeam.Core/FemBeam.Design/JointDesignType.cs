namespace FemBeam.Design
{
    /// <summary>Kind of joint a joint design case checks (one state class each in JointDesignCaseState).</summary>
    public enum JointDesignType
    {
        WeldedSectionWeld,
        SimpleShearPlate,
        SteelCorbel
    }
}
