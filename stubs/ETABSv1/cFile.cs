// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: the model's file: new models, open and save. A saved model is a readable JSON file.
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ETABSv1
{
    public sealed class cFile
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };
        private readonly cSapModel _model;

        internal cFile(cSapModel model)
        {
            _model = model;
        }

        public int NewBlank()
        {
            _model.Data = new EtabsModelData();
            _model.FilePath = null;
            return 0;
        }

        /// <summary>A steel building grid: columns at every grid crossing between the storeys, beams along both grid directions at each floor.</summary>
        public int NewSteelDeck(int numberStorys, double typicalStoryHeight, double bottomStoryHeight, int numberLinesX, int numberLinesY, double spacingX, double spacingY)
        {
            // Unlike ETABS, whose steel deck template also has stories, grid lines and deck areas,
            // this stub makes only points, columns and beams.
            if (numberStorys < 1 || numberLinesX < 1 || numberLinesY < 1 || typicalStoryHeight <= 0 || bottomStoryHeight <= 0 || spacingX <= 0 || spacingY <= 0) return 1;
            NewBlank();
            EtabsModelData d = _model.Data;
            double l = _model.L;
            Func<int, int, int, string> name = (s, i, j) => string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}", s, i, j);
            for (int s = 0; s <= numberStorys; s++)
            {
                double z = s == 0 ? 0.0 : bottomStoryHeight + (s - 1) * typicalStoryHeight;
                for (int i = 0; i < numberLinesX; i++)
                {
                    for (int j = 0; j < numberLinesY; j++)
                    {
                        d.Points.Add(new EtabsModelData.PointData { Name = name(s, i, j), X = i * spacingX * l, Y = j * spacingY * l, Z = z * l, Restraint = new[] { s == 0, s == 0, s == 0, false, false, false } });
                        if (s == 0) continue;
                        d.Frames.Add(new EtabsModelData.FrameData { Name = "C" + name(s, i, j), PointI = name(s - 1, i, j), PointJ = name(s, i, j), Section = "Default" });
                        if (i > 0) d.Frames.Add(new EtabsModelData.FrameData { Name = "BX" + name(s, i, j), PointI = name(s, i - 1, j), PointJ = name(s, i, j), Section = "Default" });
                        if (j > 0) d.Frames.Add(new EtabsModelData.FrameData { Name = "BY" + name(s, i, j), PointI = name(s, i, j - 1), PointJ = name(s, i, j), Section = "Default" });
                    }
                }
            }

            return 0;
        }

        public int OpenFile(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName)) return 1;
            try
            {
                EtabsModelData data = JsonSerializer.Deserialize<EtabsModelData>(File.ReadAllText(fileName));
                if (data == null) return 1;
                _model.Data = data;
                _model.FilePath = Path.GetFullPath(fileName);
                return 0;
            }
            catch (JsonException)
            {
                return 1;
            }
        }

        /// <summary>Writes the model to the file named (empty: its present file) and makes that its file.</summary>
        public int Save(string fileName)
        {
            string path = string.IsNullOrWhiteSpace(fileName) ? _model.FilePath : fileName;
            if (string.IsNullOrWhiteSpace(path)) return 1;
            File.WriteAllText(path, JsonSerializer.Serialize(_model.Data, Json));
            _model.FilePath = Path.GetFullPath(path);
            return 0;
        }
    }
}
