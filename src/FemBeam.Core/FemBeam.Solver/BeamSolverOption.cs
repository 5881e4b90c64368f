/*
 * Lists the two beam theories a solver option can choose between.
 */
namespace FemBeam.Solver
{
    public enum BeamSolverOption
    {
        EulerBernoulli,
        /// <summary>
        /// Timoshenko theory also counts shear deformation; Euler-Bernoulli does not.
        /// </summary>
        Timoshenko
    }
}
