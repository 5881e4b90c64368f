// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: frame section properties: imported from a property library file or given as circles and rectangles.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ETABSv1
{
    public sealed class cPropFrame
    {
        private readonly cSapModel _model;

        internal cPropFrame(cSapModel model)
        {
            _model = model;
        }

        /// <summary>Imports section propName of the XML property library fileName (an element whose LABEL is propName) as name.</summary>
        public int ImportProp(string name, string matProp, string fileName, string propName, int color = -1, string notes = "", string guid = "")
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName)) return 1;
            XElement found;
            try
            {
                found = XDocument.Load(fileName).Descendants()
                    .FirstOrDefault(e => e.Elements().Any(c => string.Equals(c.Name.LocalName, "LABEL", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(c.Value.Trim(), propName, StringComparison.OrdinalIgnoreCase)));
            }
            catch (System.Xml.XmlException)
            {
                return 1;
            }

            if (found == null) return 1;
            EtabsModelData.SectionData s = new EtabsModelData.SectionData { Name = name, Shape = found.Name.LocalName, Material = matProp };
            foreach (XElement c in found.Elements())
            {
                double v;
                if (double.TryParse(c.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) s.Dimensions[c.Name.LocalName] = v;
            }

            return Put(s);
        }

        /// <summary>
        /// The color, notes and guid arguments are ignored in this stub, as they are in ImportProp
        /// and SetRectangle, unlike ETABS, which gives the section that display color (or picks one
        /// for -1), those notes and that GUID.
        /// </summary>
        public int SetCircle(string name, string matProp, double t3, int color = -1, string notes = "", string guid = "")
        {
            if (string.IsNullOrWhiteSpace(name) || !(t3 > 0)) return 1;
            EtabsModelData.SectionData s = new EtabsModelData.SectionData { Name = name, Shape = "Circle", Material = matProp };
            s.Dimensions["t3"] = t3 * _model.L;
            return Put(s);
        }

        public int SetRectangle(string name, string matProp, double t3, double t2, int color = -1, string notes = "", string guid = "")
        {
            if (string.IsNullOrWhiteSpace(name) || !(t3 > 0) || !(t2 > 0)) return 1;
            EtabsModelData.SectionData s = new EtabsModelData.SectionData { Name = name, Shape = "Rectangle", Material = matProp };
            s.Dimensions["t3"] = t3 * _model.L;
            s.Dimensions["t2"] = t2 * _model.L;
            return Put(s);
        }

        private int Put(EtabsModelData.SectionData s)
        {
            if (!_model.Data.Materials.Exists(m => string.Equals(m.Name, s.Material, StringComparison.OrdinalIgnoreCase))) return 1;
            _model.Data.FrameSections.RemoveAll(x => string.Equals(x.Name, s.Name, StringComparison.OrdinalIgnoreCase));
            _model.Data.FrameSections.Add(s);
            return 0;
        }
    }
}
