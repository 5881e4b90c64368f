// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the material database, read from a .struxml file (see loematerials.struxml).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace FemDesign.Materials
{
    public sealed class MaterialDatabase
    {
        private readonly List<Material> _materials = new List<Material>();

        public static MaterialDatabase DeserializeStruxml(string filePath)
        {
            MaterialDatabase db = new MaterialDatabase();
            foreach (XElement m in XDocument.Load(filePath).Descendants("material"))
            {
                MaterialTypeEnum type = (MaterialTypeEnum)Enum.Parse(typeof(MaterialTypeEnum), (string)m.Attribute("type"), true);
                db._materials.Add(new Material((string)m.Attribute("name"), type, Struxml.Read(m, "E")));
            }

            return db;
        }

        /// <summary>The material of that name (case and surrounding blanks ignored), or null.</summary>
        public Material MaterialByName(string materialName)
        {
            string name = (materialName ?? string.Empty).Trim();
            return _materials.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
