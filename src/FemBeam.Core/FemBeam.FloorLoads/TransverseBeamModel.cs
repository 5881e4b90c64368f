/*
 * Settings for one transverse beam resting on the main beam: its station there [m], its length,
 * its side and the share of its reaction passed to the main beam. The length defaults to 3.0 m and
 * the share to 0.5.
 */
namespace FemBeam.FloorLoads
{
    public sealed class TransverseBeamModel
    {
        public double XOnMain_m { get; set; }
        public double Length_m { get; set; } = 3.0;
        public FloorSide Side { get; set; }
        public double ReactionShareToMain { get; set; } = 0.5;
    }
}
