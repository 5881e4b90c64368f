using System;
using System.Collections.Generic;
using System.Linq;

namespace FemBeam.FloorLoads
{
    /// <summary>
    /// The loads a floor layout puts on the main beam. The main beam runs along x from 0 to its length at y = 0;
    /// slabs on the Left side lie at y ≥ 0, on the Right side at y ≤ 0. Each slab carries one surface load
    /// w [kN/m²] of its type (G, Q or S), and passes it on in one of two ways:
    /// <list type="bullet">
    /// <item>directly to the main beam: the slab spans across the beam (in y) to a parallel support at its far
    /// edge, and the main beam takes the line load q(x) = w · d(x) · ShareToMain [kN/m], d(x) the distance of the
    /// slab's far edge from the beam at x (ShareToMain = 0.5 for a slab simply supported on the two beams);</item>
    /// <item>via transverse beams: the slab spans along the main beam (in x) between the transverse beams on its
    /// side. A strip dx of the slab, of depth h(x) across the beam, goes to the two transverse beams either side
    /// of it in inverse proportion to its distance from them (wholly to the outermost beam where it lies beyond
    /// it), so a part of a slab (an area load's strip, say) loads the beams its slab spans between. Each
    /// transverse beam passes ReactionShareToMain of the load it carries to the main beam, as a point load [kN]
    /// at its station. A slab with no transverse beam on its side puts no load on the main beam.</item>
    /// </list>
    /// Point loads of one type at one station are summed.
    /// </summary>
    public static class FloorToBeamLoadCalculator
    {
        private const double Tol = 1e-9;
        private const double StationTol_m = 1e-6;

        public static void Generate(
            IEnumerable<IFloorSlab> slabs,
            IEnumerable<TransverseBeamModel> transverseBeams,
            double totalLength_m,
            out List<GlobalDistSeg> distributed,
            out List<GlobalPointLoad> points)
        {
            distributed = new List<GlobalDistSeg>();
            points = new List<GlobalPointLoad>();

            if (slabs == null || !(totalLength_m > 0.0))
                return;

            List<TransverseBeamModel> beams = transverseBeams == null
                ? new List<TransverseBeamModel>()
                : transverseBeams.Where(b => b != null).ToList();

            var raw = new List<GlobalPointLoad>();
            foreach (IFloorSlab slab in slabs)
            {
                if (slab == null || slab.VertexCount < 3 || Math.Abs(slab.SurfaceLoad_kNpm2) <= Tol)
                    continue;

                string type = NormalizeType(slab.Type);
                if (slab.TransferMode == FloorLoadTransferMode.ViaTransverseBeams)
                    AddViaTransverseBeams(slab, type, beams, totalLength_m, raw);
                else
                    AddDirectToMainBeam(slab, type, totalLength_m, distributed);
            }

            points = MergePointLoads(raw);
        }

        private static void AddDirectToMainBeam(IFloorSlab slab, string type, double length_m, List<GlobalDistSeg> distributed)
        {
            List<double> xs = Stations(slab, null, 0.0, length_m);
            double k = slab.SurfaceLoad_kNpm2 * slab.ShareToMain;

            for (int i = 0; i + 1 < xs.Count; i++)
            {
                double x0 = xs[i];
                double x1 = xs[i + 1];
                if (x1 - x0 <= StationTol_m)
                    continue;

                LinearOn(x0, x1, x => FarEdgeDistance(slab, x), out double d0, out _, out double d1);
                double q0 = k * d0;
                double q1 = k * d1;
                if (Math.Abs(q0) <= Tol && Math.Abs(q1) <= Tol)
                    continue;

                distributed.Add(new GlobalDistSeg { X0_m = x0, X1_m = x1, Q0_kNpm = q0, Q1_kNpm = q1, Type = type });
            }
        }

        private static void AddViaTransverseBeams(
            IFloorSlab slab,
            string type,
            List<TransverseBeamModel> beams,
            double length_m,
            List<GlobalPointLoad> points)
        {
            double xMin = double.MaxValue;
            double xMax = double.MinValue;
            for (int i = 0; i < slab.VertexCount; i++)
            {
                xMin = Math.Min(xMin, slab.VertexX(i));
                xMax = Math.Max(xMax, slab.VertexX(i));
            }

            var carrying = new List<TransverseBeamModel>();
            foreach (TransverseBeamModel b in beams.Where(b => b.Side == slab.Side).OrderBy(b => b.XOnMain_m))
            {
                if (carrying.Count > 0 && b.XOnMain_m - carrying[carrying.Count - 1].XOnMain_m <= StationTol_m)
                    continue;
                carrying.Add(b);
            }

            if (carrying.Count == 0)
                return;

            double[] t = carrying.Select(b => b.XOnMain_m).ToArray();
            double[] carried = new double[t.Length];
            List<double> xs = Stations(slab, t, xMin, xMax);

            for (int i = 0; i + 1 < xs.Count; i++)
            {
                double a = xs[i];
                double b = xs[i + 1];
                if (b - a <= StationTol_m)
                    continue;

                // The slab's depth and each beam's share are linear on [a, b]: Simpson's rule is exact.
                LinearOn(a, b, x => Depth(slab, x), out double da, out double dm, out double db);
                double m = 0.5 * (a + b);
                int j = Array.FindLastIndex(t, tj => tj <= m);

                for (int k = 0; k < t.Length; k++)
                {
                    double sa = ShareOfBeam(t, j, k, a);
                    double sm = ShareOfBeam(t, j, k, m);
                    double sb = ShareOfBeam(t, j, k, b);
                    carried[k] += (b - a) / 6.0 * (da * sa + 4.0 * dm * sm + db * sb) * slab.SurfaceLoad_kNpm2;
                }
            }

            for (int k = 0; k < t.Length; k++)
            {
                double p = carried[k] * carrying[k].ReactionShareToMain;
                if (Math.Abs(p) <= Tol)
                    continue;

                points.Add(new GlobalPointLoad { X_m = Math.Max(0.0, Math.Min(length_m, t[k])), P_kN = p, Type = type });
            }
        }

        // The share beam k takes of a strip at x, for x in the bay that begins at beam j (j = -1: before the first beam).
        private static double ShareOfBeam(double[] t, int j, int k, double x)
        {
            if (j < 0)
                return k == 0 ? 1.0 : 0.0;
            if (j >= t.Length - 1)
                return k == t.Length - 1 ? 1.0 : 0.0;

            double bay = t[j + 1] - t[j];
            if (k == j)
                return (t[j + 1] - x) / bay;
            if (k == j + 1)
                return (x - t[j]) / bay;
            return 0.0;
        }

        // f is linear on (a, b): its values at a, the midpoint and b, from two points inside.
        private static void LinearOn(double a, double b, Func<double, double> f, out double fa, out double fm, out double fb)
        {
            double h = b - a;
            double f1 = f(a + 0.25 * h);
            double f3 = f(a + 0.75 * h);
            double half = 0.5 * (f3 - f1);
            fm = 0.5 * (f1 + f3);
            fa = fm - 2.0 * half;
            fb = fm + 2.0 * half;
        }

        // The vertex stations of the slab (and extra stations), clamped to [lo, hi], sorted and distinct.
        private static List<double> Stations(IFloorSlab slab, double[] extra, double lo, double hi)
        {
            var raw = new List<double>();
            for (int i = 0; i < slab.VertexCount; i++)
                raw.Add(Math.Max(lo, Math.Min(hi, slab.VertexX(i))));
            if (extra != null)
                raw.AddRange(extra.Select(x => Math.Max(lo, Math.Min(hi, x))));

            raw.Sort();
            var xs = new List<double>();
            foreach (double x in raw)
            {
                if (xs.Count == 0 || x - xs[xs.Count - 1] > StationTol_m)
                    xs.Add(x);
            }

            return xs;
        }

        private static double FarEdgeDistance(IFloorSlab slab, double x)
        {
            List<double> ys = CutAt(slab, x);
            if (ys.Count == 0)
                return 0.0;

            return slab.Side == FloorSide.Right ? Math.Max(0.0, -ys.Min()) : Math.Max(0.0, ys.Max());
        }

        private static double Depth(IFloorSlab slab, double x)
        {
            List<double> ys = CutAt(slab, x);
            return ys.Count == 0 ? 0.0 : ys.Max() - ys.Min();
        }

        // Where the line through x across the beam crosses the slab's outline (x not at a vertex).
        private static List<double> CutAt(IFloorSlab slab, double x)
        {
            var ys = new List<double>();
            int n = slab.VertexCount;
            for (int i = 0; i < n; i++)
            {
                double ax = slab.VertexX(i);
                double ay = slab.VertexY(i);
                double bx = slab.VertexX((i + 1) % n);
                double by = slab.VertexY((i + 1) % n);

                if (Math.Abs(bx - ax) <= Tol || x < Math.Min(ax, bx) || x > Math.Max(ax, bx))
                    continue;

                ys.Add(ay + (x - ax) / (bx - ax) * (by - ay));
            }

            return ys;
        }

        private static List<GlobalPointLoad> MergePointLoads(List<GlobalPointLoad> raw)
        {
            var merged = new List<GlobalPointLoad>();
            foreach (GlobalPointLoad p in raw)
            {
                GlobalPointLoad same = merged.FirstOrDefault(m =>
                    m.Type == p.Type && Math.Abs(m.X_m - p.X_m) <= StationTol_m);

                if (same == null)
                    merged.Add(new GlobalPointLoad { X_m = p.X_m, P_kN = p.P_kN, Type = p.Type });
                else
                    same.P_kN += p.P_kN;
            }

            merged.RemoveAll(p => Math.Abs(p.P_kN) <= Tol);
            return merged;
        }

        private static string NormalizeType(string type)
        {
            string t = (type ?? "").Trim().ToUpperInvariant();
            if (t.StartsWith("Q", StringComparison.Ordinal))
                return "Q";
            if (t.StartsWith("S", StringComparison.Ordinal))
                return "S";
            return "G";
        }
    }
}
