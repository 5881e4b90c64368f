// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the settings of a stability analysis: the combinations and the number of buckling shapes of each.
using System.Collections.Generic;
using System.Xml.Linq;

namespace FemDesign.Calculate
{
    public sealed class Stability
    {
        public List<string> CombNames { get; set; } = new List<string>();
        public List<int> NumShapes { get; set; } = new List<int>();

        internal XElement ToStruxml()
        {
            XElement e = new XElement("stability");
            for (int i = 0; i < CombNames.Count; i++)
                e.Add(new XElement("comb", new XAttribute("name", CombNames[i]), new XAttribute("num_shapes", i < NumShapes.Count ? NumShapes[i] : 0)));
            return e;
        }
    }
}
