// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a load case.
using System.Xml.Linq;

namespace FemDesign.Loads
{
    public sealed class LoadCase
    {
        public LoadCase(string name, LoadCaseType type, LoadCaseDuration durationClass)
        {
            Name = name;
            Type = type;
            DurationClass = durationClass;
        }

        public string Name { get; }
        public LoadCaseType Type { get; }
        public LoadCaseDuration DurationClass { get; }

        internal XElement ToStruxml()
        {
            return new XElement("load_case", new XAttribute("name", Name), new XAttribute("type", Type), new XAttribute("duration_class", DurationClass));
        }
    }
}
