// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: response combinations.
using System;

namespace ETABSv1
{
    public sealed class cCombo
    {
        private readonly cSapModel _model;

        internal cCombo(cSapModel model)
        {
            _model = model;
        }

        /// <summary>Adds a combination; comboType 0 linear additive, 1 envelope, 2 absolute, 3 SRSS, 4 range.</summary>
        public int Add(string name, int comboType)
        {
            EtabsModelData d = _model.Data;
            if (string.IsNullOrWhiteSpace(name) || comboType < 0 || comboType > 4 || Find(name) != null) return 1;
            d.Combinations.Add(new EtabsModelData.ComboData { Name = name, ComboType = comboType });
            return 0;
        }

        /// <summary>Puts a load case or combination with its scale factor into the combination.</summary>
        public int SetCaseList(string name, ref eCNameType cNameType, string cName, double sf)
        {
            EtabsModelData d = _model.Data;
            EtabsModelData.ComboData combo = Find(name);
            bool known = cNameType == eCNameType.LoadCase
                ? d.LoadCases.Exists(c => string.Equals(c, cName, StringComparison.OrdinalIgnoreCase))
                : Find(cName) != null && !string.Equals(cName, name, StringComparison.OrdinalIgnoreCase);
            if (combo == null || !known) return 1;
            combo.Cases.RemoveAll(c => string.Equals(c.Name, cName, StringComparison.OrdinalIgnoreCase));
            combo.Cases.Add(new EtabsModelData.ComboCaseData { Name = cName, Type = cNameType.ToString(), Factor = sf });
            return 0;
        }

        private EtabsModelData.ComboData Find(string name)
        {
            return _model.Data.Combinations.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
