// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the calculation settings of one load combination.
using System.Xml.Linq;

namespace FemDesign.Calculate
{
    public sealed class CombItem
    {
        public CombItem(int impfRqd, int stabRqd, bool nle, bool pl, bool nls, bool cr, bool f2nd, int im, double amplitude, int waterlevel)
        {
            ImpfRqd = impfRqd;
            StabRqd = stabRqd;
            NLE = nle;
            PL = pl;
            NLS = nls;
            Cr = cr;
            this.f2nd = f2nd;
            Im = im;
            Amplitude = amplitude;
            Waterlevel = waterlevel;
        }

        public string CombName { get; set; }
        public bool Calc { get; set; }
        public int ImpfRqd { get; set; }
        public int StabRqd { get; set; }
        public bool NLE { get; set; }
        public bool PL { get; set; }
        public bool NLS { get; set; }
        public bool Cr { get; set; }
        public bool f2nd { get; set; }
        public int Im { get; set; }
        public double Amplitude { get; set; }
        public int Waterlevel { get; set; }

        internal XElement ToStruxml()
        {
            return new XElement("comb_item",
                new XAttribute("name", CombName ?? string.Empty), new XAttribute("calc", Calc),
                new XAttribute("nle", NLE), new XAttribute("pl", PL), new XAttribute("nls", NLS), new XAttribute("cr", Cr),
                new XAttribute("f2nd", f2nd), new XAttribute("impf_rqd", ImpfRqd), new XAttribute("stab_rqd", StabRqd),
                new XAttribute("im", Im), new XAttribute("amplitude", Struxml.Num(Amplitude)), new XAttribute("waterlevel", Waterlevel));
        }
    }
}
