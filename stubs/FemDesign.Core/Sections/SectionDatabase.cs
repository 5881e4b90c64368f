// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the section database, read from and written to a .struxml file (see loesections.struxml).
using System;
using System.Xml.Linq;

namespace FemDesign.Sections
{
    public sealed class SectionDatabase
    {
        public DatabaseSections Sections { get; } = new DatabaseSections();

        public static SectionDatabase DeserializeStruxml(string filePath)
        {
            SectionDatabase db = new SectionDatabase();
            foreach (XElement s in XDocument.Load(filePath).Descendants("section")) db.Sections.Section.Add(Section.FromStruxml(s));
            return db;
        }

        /// <summary>Adds a section; a section of the same name is replaced.</summary>
        public void AddNewSection(Section section)
        {
            if (section == null) throw new ArgumentNullException(nameof(section));
            Sections.Section.RemoveAll(s => string.Equals(s.Name, section.Name, StringComparison.OrdinalIgnoreCase));
            Sections.Section.Add(section);
        }

        public void SerializeSectionDatabase(string filePath)
        {
            XElement sections = new XElement("sections");
            foreach (Section s in Sections.Section) sections.Add(s.ToStruxml());
            new XDocument(new XElement("database", sections)).Save(filePath);
        }
    }
}
