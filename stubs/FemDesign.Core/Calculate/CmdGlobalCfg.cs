// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the global calculation configuration.
using System.Xml.Linq;

namespace FemDesign.Calculate
{
    public sealed class CmdGlobalCfg
    {
        public MeshElements MeshElements { get; set; } = new MeshElements();

        public static CmdGlobalCfg Default()
        {
            return new CmdGlobalCfg();
        }

        internal XElement ToStruxml()
        {
            return new XElement("cmd_global_cfg", new XAttribute("elem_size_div", MeshElements == null ? 1 : MeshElements.ElemSizeDiv));
        }
    }
}
