/*
 * Plain data for one point load: its station [m], magnitude [kN] and a load type string.
 */
namespace FemBeam.FloorLoads
{
    public sealed class GlobalPointLoad { public double X_m, P_kN; public string Type; }
}
