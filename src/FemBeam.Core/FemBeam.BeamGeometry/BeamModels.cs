/*
 * Declares two enums: the bending axis, where Iy and YPositive are aliases of Y, and a list of
 * section property keys.
 */
using ZennoDor.SectionLibrary;

namespace FemBeam.BeamGeometry


{
    public enum BendingAxis
    {
        Y = 0,
        Z = 1,
        Iy = Y,
        YPositive = Y
    }

    public enum SectionPropertyKey
    {
        A,
        Ay,
        Az,
        Iy,
        Iz,
        It,
        Iw,
        Wy,
        WplY,
        Wz,
        WplZ
    }


}
