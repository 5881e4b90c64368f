// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the units results are read in.
namespace FemDesign.Results
{
    public sealed class UnitResults
    {
        public Displacement Displacement { get; set; }

        public static UnitResults Default()
        {
            return new UnitResults { Displacement = Displacement.mm };
        }
    }
}
