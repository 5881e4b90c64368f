// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the mesh settings of the global configuration.
namespace FemDesign.Calculate
{
    public sealed class MeshElements
    {
        /// <summary>Number of finite elements each bar is divided into.</summary>
        public int ElemSizeDiv { get; set; } = 1;
    }
}
