// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the settings of an eigenfrequency analysis.
using System.Xml.Linq;

namespace FemDesign.Calculate
{
    public sealed class Freq
    {
        public int NumShapes { get; set; }
        public int AutoIter { get; set; }
        public bool X { get; set; }
        public bool Y { get; set; }
        public bool Z { get; set; }

        internal XElement ToStruxml()
        {
            return new XElement("freq", new XAttribute("num_shapes", NumShapes), new XAttribute("auto_iter", AutoIter),
                new XAttribute("x", X), new XAttribute("y", Y), new XAttribute("z", Z));
        }
    }
}
