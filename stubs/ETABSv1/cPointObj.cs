// Stand-in for the CSI ETABS 22 API (ETABSv1.dll), which ships only with ETABS: point objects: coordinates, restraints and springs.
using System;

namespace ETABSv1
{
    public sealed class cPointObj
    {
        private readonly cSapModel _model;

        internal cPointObj(cSapModel model)
        {
            _model = model;
        }

        /// <summary>Adds a point; a point already at these coordinates is merged with it and its name returned.</summary>
        public int AddCartesian(double x, double y, double z, ref string name, string userName = "")
        {
            EtabsModelData d = _model.Data;
            double l = _model.L;
            EtabsModelData.PointData same = d.Points.Find(p =>
                Math.Abs(p.X - x * l) < 1e-9 && Math.Abs(p.Y - y * l) < 1e-9 && Math.Abs(p.Z - z * l) < 1e-9);
            if (same != null)
            {
                name = same.Name;
                return 0;
            }

            name = d.NewName(userName, n => d.Point(n) != null);
            d.Points.Add(new EtabsModelData.PointData { Name = name, X = x * l, Y = y * l, Z = z * l });
            return 0;
        }

        /// <summary>Restraints of UX, UY, UZ, RX, RY, RZ.</summary>
        public int SetRestraint(string name, ref bool[] value, eItemType itemType = eItemType.Objects)
        {
            EtabsModelData.PointData p = _model.Data.Point(name);
            if (p == null || value == null || value.Length != 6) return 1;
            p.Restraint = (bool[])value.Clone();
            return 0;
        }

        /// <summary>Spring stiffnesses of UX, UY, UZ [F/L], RX, RY, RZ [FL/rad]; added to those there unless replace is set.</summary>
        public int SetSpring(string name, ref double[] k, eItemType itemType = eItemType.Objects, bool isLocalCSys = false, bool replace = false)
        {
            EtabsModelData.PointData p = _model.Data.Point(name);
            if (p == null || k == null || k.Length != 6) return 1;
            double f = _model.F, l = _model.L;
            for (int i = 0; i < 6; i++)
            {
                double v = i < 3 ? k[i] * f / l : k[i] * f * l;
                p.Spring[i] = replace ? v : p.Spring[i] + v;
            }

            p.SpringInLocalCSys = isLocalCSys;
            return 0;
        }
    }
}
