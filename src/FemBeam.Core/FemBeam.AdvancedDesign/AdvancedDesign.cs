/*
 * Declares an empty internal class in the AdvancedDesign namespace.
 */
using FemBeam.CoreModel;

namespace FemBeam.AdvancedDesign
{
    internal class AdvancedDesign
    {
    }
}
