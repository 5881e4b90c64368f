// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: the interactive database tables. The stand-in has the two Section Designer tables: rows of
// Section Designer sections and of the steel plates they are made of. Applying edited tables makes a frame section of
// each Section Designer section, with the plates that name it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ETABSv1
{
    /// <summary>
    /// Here GetAvailableTables lists only these two tables, while ETABS offers many more, so
    /// nothing else is visible to a caller.
    /// </summary>
    public sealed class cDatabaseTables
    {
        internal const string SectionTable = "Frame Section Property Definitions - Section Designer";
        internal const string PlateTable = "Section Designer Shapes - Steel Plate";

        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            { SectionTable, new[] { "Name", "Base Material", "Design Type", "Color" } },
            { PlateTable, new[] { "SectionType", "SectionName", "ShapeName", "Material", "XCenter", "YCenter", "Rotation", "Width", "Thickness", "Color", "ZOrder" } },
        };

        private readonly cSapModel _model;
        private readonly Dictionary<string, EtabsModelData.TableData> _edited = new Dictionary<string, EtabsModelData.TableData>();

        internal cDatabaseTables(cSapModel model)
        {
            _model = model;
        }

        public int GetAvailableTables(ref int numberTables, ref string[] tableKey, ref string[] tableName, ref int[] importType)
        {
            tableKey = Known.Keys.ToArray();
            tableName = Known.Keys.ToArray();
            importType = tableKey.Select(k => 3).ToArray();
            numberTables = tableKey.Length;
            return 0;
        }

        /// <summary>
        /// groupName is ignored here, so every record of the table is returned; in ETABS it limits
        /// the records to the objects of that group.
        /// </summary>
        public int GetTableForEditingArray(string tableKey, string groupName, ref int tableVersion, ref string[] fieldsKeysIncluded, ref int numberRecords, ref string[] tableData)
        {
            if (tableKey == null || !Known.ContainsKey(tableKey)) return 1;
            EtabsModelData.TableData t;
            if (!_model.Data.Tables.TryGetValue(tableKey, out t)) t = new EtabsModelData.TableData { Fields = Known[tableKey] };
            tableVersion = 1;
            fieldsKeysIncluded = (string[])t.Fields.Clone();
            numberRecords = t.Rows.Count;
            tableData = t.Rows.SelectMany(r => r).ToArray();
            return 0;
        }

        public int SetTableForEditingArray(string tableKey, ref int tableVersion, ref string[] fieldsKeysIncluded, int numberRecords, ref string[] tableData)
        {
            if (tableKey == null || !Known.ContainsKey(tableKey) || fieldsKeysIncluded == null || fieldsKeysIncluded.Length == 0) return 1;
            int width = fieldsKeysIncluded.Length;
            if (numberRecords < 0 || (tableData ?? new string[0]).Length != numberRecords * width) return 1;
            EtabsModelData.TableData t = new EtabsModelData.TableData { Fields = (string[])fieldsKeysIncluded.Clone() };
            for (int i = 0; i < numberRecords; i++) t.Rows.Add(tableData.Skip(i * width).Take(width).ToArray());
            _edited[tableKey] = t;
            return 0;
        }

        public int ApplyEditedTables(bool fillImportLog, ref int numFatalErrors, ref int numErrorMsgs, ref int numWarnMsgs, ref int numInfoMsgs, ref string importLog)
        {
            numFatalErrors = numErrorMsgs = numWarnMsgs = numInfoMsgs = 0;
            List<string> log = new List<string>();
            if (_model.Data.Locked)
            {
                numFatalErrors = 1;
                log.Add("The model is locked.");
            }
            else
            {
                foreach (KeyValuePair<string, EtabsModelData.TableData> e in _edited) _model.Data.Tables[e.Key] = e.Value;
                _edited.Clear();
                MakeSections(log, ref numErrorMsgs);
                numInfoMsgs = log.Count - numErrorMsgs;
            }

            importLog = fillImportLog ? string.Join(Environment.NewLine, log) : string.Empty;
            return numFatalErrors > 0 ? 1 : 0;
        }

        private void MakeSections(List<string> log, ref int errors)
        {
            EtabsModelData.TableData sections, plates;
            if (!_model.Data.Tables.TryGetValue(SectionTable, out sections)) return;
            _model.Data.Tables.TryGetValue(PlateTable, out plates);
            int name = Array.IndexOf(sections.Fields, "Name"), mat = Array.IndexOf(sections.Fields, "Base Material");
            foreach (string[] row in sections.Rows)
            {
                EtabsModelData.SectionData s = new EtabsModelData.SectionData { Name = row[name], Shape = "SectionDesigner", Material = row[mat] };
                _model.Data.FrameSections.RemoveAll(x => string.Equals(x.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                _model.Data.FrameSections.Add(s);
                log.Add("Section Designer section '" + s.Name + "' defined.");
            }

            if (plates == null) return;
            int sec = Array.IndexOf(plates.Fields, "SectionName"), shape = Array.IndexOf(plates.Fields, "ShapeName");
            int w = Array.IndexOf(plates.Fields, "Width"), t = Array.IndexOf(plates.Fields, "Thickness");
            foreach (string[] row in plates.Rows)
            {
                EtabsModelData.SectionData s = sec < 0 ? null : _model.Data.FrameSections.Find(x => string.Equals(x.Name, row[sec], StringComparison.OrdinalIgnoreCase));
                if (s == null)
                {
                    errors++;
                    log.Add("Plate '" + (shape < 0 ? "" : row[shape]) + "' names a section that is not defined.");
                    continue;
                }

                double width, thick;
                string key = shape < 0 ? "Plate" + s.Dimensions.Count : row[shape];
                if (w >= 0 && double.TryParse(row[w], NumberStyles.Float, CultureInfo.CurrentCulture, out width)) s.Dimensions[key + " Width"] = width * _model.L;
                if (t >= 0 && double.TryParse(row[t], NumberStyles.Float, CultureInfo.CurrentCulture, out thick)) s.Dimensions[key + " Thickness"] = thick * _model.L;
            }
        }
    }
}
