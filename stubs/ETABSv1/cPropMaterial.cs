// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: material properties.
using System;
using System.Linq;

namespace ETABSv1
{
    public sealed class cPropMaterial
    {
        private readonly cSapModel _model;

        internal cPropMaterial(cSapModel model)
        {
            _model = model;
        }

        /// <summary>Adds the material, or changes the type of the one of that name.</summary>
        public int SetMaterial(string name, eMatType matType, int color = -1, string notes = "", string guid = "")
        {
            // This stub ignores color, notes and guid, which ETABS keeps with the material.
            if (string.IsNullOrWhiteSpace(name) || !Enum.IsDefined(typeof(eMatType), matType)) return 1;
            _model.Data.Materials.RemoveAll(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            _model.Data.Materials.Add(new EtabsModelData.MaterialData { Name = name, Type = matType.ToString() });
            return 0;
        }

        public int GetNameList(ref int numberNames, ref string[] myName)
        {
            myName = _model.Data.Materials.Select(m => m.Name).ToArray();
            numberNames = myName.Length;
            return 0;
        }
    }
}
