/*
 * Plain data for one line-load segment: start and end stations [m], end intensities [kN/m] and a
 * load type string.
 */
namespace FemBeam.FloorLoads
{
    public sealed class GlobalDistSeg
    {
        public double X0_m, X1_m, Q0_kNpm, Q1_kNpm; public string Type; }
}
