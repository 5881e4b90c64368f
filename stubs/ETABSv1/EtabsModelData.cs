// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: what an ETABS model holds, in kN and m; File.Save writes it as JSON.
using System;
using System.Collections.Generic;

namespace ETABSv1
{
    internal sealed class EtabsModelData
    {
        public string Units { get; set; } = "kN, m";
        public bool Locked { get; set; }
        public List<PointData> Points { get; set; } = new List<PointData>();
        public List<FrameData> Frames { get; set; } = new List<FrameData>();
        public List<MaterialData> Materials { get; set; } = new List<MaterialData>();
        public List<SectionData> FrameSections { get; set; } = new List<SectionData>();
        public List<PatternData> LoadPatterns { get; set; } = new List<PatternData>();
        public List<string> LoadCases { get; set; } = new List<string>();
        public List<FrameLoadData> FrameLoads { get; set; } = new List<FrameLoadData>();
        public List<ComboData> Combinations { get; set; } = new List<ComboData>();
        public Dictionary<string, TableData> Tables { get; set; } = new Dictionary<string, TableData>();

        public PointData Point(string name)
        {
            return Points.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public FrameData Frame(string name)
        {
            return Frames.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The user's name when free, else the lowest free number.</summary>
        public string NewName(string userName, Func<string, bool> taken)
        {
            if (!string.IsNullOrWhiteSpace(userName) && !taken(userName.Trim())) return userName.Trim();
            int i = 1;
            while (taken(i.ToString(System.Globalization.CultureInfo.InvariantCulture))) i++;
            return i.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal sealed class PointData
        {
            public string Name { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
            public bool[] Restraint { get; set; } = new bool[6];
            public double[] Spring { get; set; } = new double[6];
            public bool SpringInLocalCSys { get; set; }
        }

        internal sealed class FrameData
        {
            public string Name { get; set; }
            public string PointI { get; set; }
            public string PointJ { get; set; }
            public string Section { get; set; }
        }

        internal sealed class MaterialData
        {
            public string Name { get; set; }
            public string Type { get; set; }
        }

        internal sealed class SectionData
        {
            public string Name { get; set; }
            public string Shape { get; set; }
            public string Material { get; set; }
            public Dictionary<string, double> Dimensions { get; set; } = new Dictionary<string, double>();
        }

        internal sealed class PatternData
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public double SelfWeightMultiplier { get; set; }
        }

        /// <summary>A frame load: Kind Point or Distributed; LoadType 1 force, 2 moment; distances relative (0..1).</summary>
        internal sealed class FrameLoadData
        {
            public string Frame { get; set; }
            public string Pattern { get; set; }
            public string Kind { get; set; }
            public int LoadType { get; set; }
            public int Direction { get; set; }
            public string CSys { get; set; }
            public double[] RelativeDistances { get; set; }
            public double[] Values { get; set; }
        }

        internal sealed class ComboData
        {
            public string Name { get; set; }
            public int ComboType { get; set; }
            public List<ComboCaseData> Cases { get; set; } = new List<ComboCaseData>();
        }

        internal sealed class ComboCaseData
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public double Factor { get; set; }
        }

        internal sealed class TableData
        {
            public string[] Fields { get; set; }
            public List<string[]> Rows { get; set; } = new List<string[]>();
        }
    }
}
