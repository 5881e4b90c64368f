// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a load combination: load cases with their factors.
using System.Collections.Generic;
using System.Xml.Linq;

namespace FemDesign.Loads
{
    public sealed class LoadCombination
    {
        public LoadCombination(string name, LoadCombType type, params (LoadCase LoadCase, double Factor)[] loadCaseAndFactor)
        {
            Name = name;
            Type = type;
            Items = new List<(LoadCase LoadCase, double Factor)>(loadCaseAndFactor ?? new (LoadCase, double)[0]);
        }

        public string Name { get; }
        public LoadCombType Type { get; }
        public List<(LoadCase LoadCase, double Factor)> Items { get; }

        internal XElement ToStruxml()
        {
            XElement e = new XElement("load_combination", new XAttribute("name", Name), new XAttribute("type", Type));
            foreach (var item in Items)
                e.Add(new XElement("load_case", new XAttribute("name", item.LoadCase.Name), new XAttribute("factor", Struxml.Num(item.Factor))));
            return e;
        }
    }
}
