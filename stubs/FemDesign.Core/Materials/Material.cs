// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a material of the material database.
namespace FemDesign.Materials
{
    public sealed class Material
    {
        internal Material(string name, MaterialTypeEnum type, double youngsModulus)
        {
            Name = name;
            Type = type;
            YoungsModulus = youngsModulus;
        }

        public string Name { get; }

        public MaterialTypeEnum Type { get; }

        /// <summary>E [MPa].</summary>
        public double YoungsModulus { get; }
    }
}
