// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: what an analysis run calculates.
using System.Xml.Linq;

namespace FemDesign.Calculate
{
    public sealed class Analysis
    {
        public Comb Comb { get; set; }
        public bool CalcCase { get; set; }
        public bool CalcComb { get; set; }
        public Freq Freq { get; set; }
        public bool CalcFreq { get; set; }
        public Stability Stability { get; set; }
        public bool CalcStab { get; set; }

        internal XElement ToStruxml()
        {
            return new XElement("analysis",
                new XAttribute("calc_case", CalcCase), new XAttribute("calc_comb", CalcComb),
                new XAttribute("calc_freq", CalcFreq), new XAttribute("calc_stab", CalcStab),
                Comb == null ? null : Comb.ToStruxml(),
                Freq == null ? null : Freq.ToStruxml(),
                Stability == null ? null : Stability.ToStruxml());
        }
    }
}
