namespace FemBeam.TemporaryStructures.Input
{
    /// <summary>Which end of the upper beam, if any, is held horizontally.</summary>
    public enum UpperBeamHorizontalRestraint
    {
        None,
        Start,
        End
    }
}
