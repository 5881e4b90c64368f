namespace FemBeam.Design
{
    /// <summary>How the longitudinal shear flow is shared between the two webs of a welded section.</summary>
    public enum WeldShearDistributionMode
    {
        ByWebThickness,
        EqualSplit
    }
}
