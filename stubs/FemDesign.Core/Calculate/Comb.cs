// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the load combination settings of an analysis.
using System.Collections.Generic;
using System.Xml.Linq;

namespace FemDesign.Calculate
{
    public sealed class Comb
    {
        public List<CombItem> CombItem { get; set; } = new List<CombItem>();

        public static Comb Default()
        {
            return new Comb();
        }

        internal XElement ToStruxml()
        {
            XElement e = new XElement("comb");
            foreach (CombItem item in CombItem ?? new List<CombItem>()) e.Add(item.ToStruxml());
            return e;
        }
    }
}
