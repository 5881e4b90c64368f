using System.Collections.Generic;

namespace FemBeam.Design
{
    /// <summary>Supplies the design shear stations along the beam for the joint and weld checks.</summary>
    public interface IJointsShearProvider
    {
        bool TryGetJointsShearStations(out List<JointsShearStation> stations, out string error);
    }
}
