// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: frame objects: their end points, sections and loads.
using System;

namespace ETABSv1
{
    public sealed class cFrameObj
    {
        private readonly cSapModel _model;

        internal cFrameObj(cSapModel model)
        {
            _model = model;
        }

        public int AddByPoint(string point1, string point2, ref string name, string propName = "Default", string userName = "")
        {
            EtabsModelData d = _model.Data;
            if (d.Point(point1) == null || d.Point(point2) == null || string.Equals(point1, point2, StringComparison.OrdinalIgnoreCase)) return 1;
            name = d.NewName(userName, n => d.Frame(n) != null);
            d.Frames.Add(new EtabsModelData.FrameData { Name = name, PointI = d.Point(point1).Name, PointJ = d.Point(point2).Name, Section = propName });
            return 0;
        }

        /// <summary>
        /// In this stub itemType and the two variation arguments are ignored, and only the named
        /// frame changes; in ETABS, eItemType.Group or SelectedObjects applies the section to the
        /// frames of that group or to the selected frames.
        /// </summary>
        public int SetSection(string name, string propName, eItemType itemType = eItemType.Objects, double sVarRelStartLoc = 0, double sVarTotalLength = 0)
        {
            EtabsModelData.FrameData f = _model.Data.Frame(name);
            if (f == null || string.IsNullOrWhiteSpace(propName)) return 1;
            f.Section = propName;
            return 0;
        }

        public int GetSection(string name, ref string propName, ref string sAuto)
        {
            EtabsModelData.FrameData f = _model.Data.Frame(name);
            if (f == null) return 1;
            propName = f.Section;
            // This stub always returns sAuto empty, while ETABS returns the name of the auto
            // select list assigned to the frame when it has one.
            sAuto = string.Empty;
            return 0;
        }

        /// <summary>A point force (myType 1) or moment (2) in direction dir at dist, relative (0..1) or a length.</summary>
        public int SetLoadPoint(string name, string loadPat, int myType, int dir, double dist, double val, string cSys = "Global", bool relDist = true, bool replace = true, eItemType itemType = eItemType.Objects)
        {
            double r;
            if (!Check(name, loadPat, myType, dist, relDist, out r)) return 1;
            double v = myType == 1 ? val * _model.F : val * _model.F * _model.L;
            Add(name, loadPat, "Point", myType, dir, cSys, new[] { r }, new[] { v }, replace);
            return 0;
        }

        /// <summary>A force (myType 1) or moment (2) per length in direction dir from dist1 to dist2, varying from val1 to val2.</summary>
        public int SetLoadDistributed(string name, string loadPat, int myType, int dir, double dist1, double dist2, double val1, double val2, string cSys = "Global", bool relDist = true, bool replace = true, eItemType itemType = eItemType.Objects)
        {
            double r1, r2;
            if (!Check(name, loadPat, myType, dist1, relDist, out r1) || !Check(name, loadPat, myType, dist2, relDist, out r2) || r2 < r1) return 1;
            double unit = myType == 1 ? _model.F / _model.L : _model.F;
            Add(name, loadPat, "Distributed", myType, dir, cSys, new[] { r1, r2 }, new[] { val1 * unit, val2 * unit }, replace);
            return 0;
        }

        private bool Check(string name, string loadPat, int myType, double dist, bool relDist, out double relative)
        {
            relative = 0.0;
            EtabsModelData d = _model.Data;
            EtabsModelData.FrameData f = d.Frame(name);
            if (f == null || (myType != 1 && myType != 2)) return false;
            if (!d.LoadPatterns.Exists(p => string.Equals(p.Name, loadPat, StringComparison.OrdinalIgnoreCase))) return false;
            EtabsModelData.PointData i = d.Point(f.PointI), j = d.Point(f.PointJ);
            double length = Math.Sqrt((j.X - i.X) * (j.X - i.X) + (j.Y - i.Y) * (j.Y - i.Y) + (j.Z - i.Z) * (j.Z - i.Z));
            relative = relDist ? dist : dist * _model.L / length;
            return relative >= -1e-9 && relative <= 1.0 + 1e-9;
        }

        private void Add(string frame, string pattern, string kind, int myType, int dir, string cSys, double[] distances, double[] values, bool replace)
        {
            EtabsModelData d = _model.Data;
            if (replace)
                d.FrameLoads.RemoveAll(l => l.Kind == kind && string.Equals(l.Frame, frame, StringComparison.OrdinalIgnoreCase) && string.Equals(l.Pattern, pattern, StringComparison.OrdinalIgnoreCase));
            d.FrameLoads.Add(new EtabsModelData.FrameLoadData
            {
                Frame = d.Frame(frame).Name,
                Pattern = pattern,
                Kind = kind,
                LoadType = myType,
                Direction = dir,
                CSys = cSys,
                RelativeDistances = distances,
                Values = values,
            });
        }
    }
}
