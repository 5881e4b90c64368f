/*
 * Computes the shear force at a physical position on a solved BeamResult. It sums, from the left
 * end up to the cut, vertical support reactions with their own sign, then subtracts uniform
 * element loads, trapezoidal loads and point loads. Every overload funnels into the core overload,
 * which takes a getDofIndex callback and a CutSide. The side decides whether a support or point
 * load lying exactly at the cut, within EPS, is counted: Left leaves it out, Right includes it,
 * and only Right adds PEnd.
 */
using System;
using FemBeam.CoreModel;
namespace FemBeam.Analysis
{
    /// <summary>
    /// Globalni evaluator poprečne sile V(x) za BeamResult (lijevo/desno semantika na oslonce).
    /// </summary>
    public static class ShearEvaluator
    {
        /// <summary>
        /// Positional tolerance in NodeX units, used for cut comparisons and to drop segments that
        /// collapse to nothing.
        /// </summary>
        private const double EPS = 1e-9;

        /// <summary>
        /// Ulazak s lijevom stranom presjeka.
        /// dofsPerNode: broj DOF-ova po čvoru (default = 2)
        /// verticalDofIndex: indeks vertikalnog DOF-a (0-based, default = 0)
        /// </summary>
        public static double EvaluateShearGlobal(BeamResult res, double xPhys,
            int dofsPerNode = 2, int verticalDofIndex = 0)
        {
            return EvaluateShearGlobal(res, xPhys, dofsPerNode, verticalDofIndex, CutSide.Left);
        }

        /// <summary>
        /// Ulazak s brojem DOF-ova po čvoru i stranom presjeka.
        /// side: CutSide.Left ili CutSide.Right
        /// </summary>
        public static double EvaluateShearGlobal(BeamResult res, double xPhys,
            int dofsPerNode, int verticalDofIndex,
            CutSide side)
        {
            if (res == null) throw new ArgumentNullException(nameof(res));
            // With fewer than two nodes this returns 0 before the DOF arguments are checked, so a
            // bad dofsPerNode or verticalDofIndex is not reported in that case.
            if (res.NodeX == null || res.NodeX.Length < 2) return 0.0;
            if (dofsPerNode <= 0) throw new ArgumentOutOfRangeException(nameof(dofsPerNode));
            if (verticalDofIndex < 0 || verticalDofIndex >= dofsPerNode) throw new ArgumentOutOfRangeException(nameof(verticalDofIndex));

            // Example: with dofsPerNode = 2, node 3 and local index 0 map to global index 6. The
            // checked context throws OverflowException instead of letting the index wrap.
            Func<int, int, int> getDof = (node, local) => checked(node * dofsPerNode + local);

            return EvaluateShearGlobal(res, xPhys, getDof, verticalDofIndex, side);
        }

        /// <summary>
        /// Ulazak s callback funkcijom getDofIndex(node, localDof) => globalIndex.
        /// verticalDofIndex: indeks vertikalnog DOF-a unutar local DOF skupa po čvoru.
        /// </summary>
        public static double EvaluateShearGlobal(
            BeamResult res,
            double xPhys,
            Func<int, int, int> getDofIndex,
            int verticalDofIndex = 0)
        {
            return EvaluateShearGlobal(res, xPhys, getDofIndex, verticalDofIndex, CutSide.Left);
        }

        /// <summary>
        /// Jezgreni evaluator koji rješava side (Left / Right).
        /// </summary>
        public static double EvaluateShearGlobal(
            BeamResult res,
            double xPhys,
            Func<int, int, int> getDofIndex,
            int verticalDofIndex,
            CutSide side)
        {
            if (res == null) throw new ArgumentNullException(nameof(res));
            if (getDofIndex == null) throw new ArgumentNullException(nameof(getDofIndex));
            if (res.NodeX == null || res.NodeX.Length < 2) return 0.0;

            double[] xs = res.NodeX;
            int nNodes = xs.Length;
            int lastNode = nNodes - 1;

            // Predikati za prag hvatanja oslonca i sila/opterećenja
            Func<double, double, bool> loadTrig;
            Func<double, double, bool> suppTrig;

            // Example: a support at x = 4 with a cut at xPhys = 4 is skipped for Left (4 < 4 − EPS
            // is false) but counted for Right (4 <= 4 + EPS), so the two sides differ by exactly
            // that reaction.
            if (side == CutSide.Left)
            {
                // Left: samo ono strogo lijevo od x
                loadTrig = (xLoad, x) => xLoad < x - EPS;
                suppTrig = (xSup, x) => xSup < x - EPS;
            }
            else
            {
                // Right: sve na x i lijevo se primjenjuje
                loadTrig = (xLoad, x) => xLoad <= x + EPS;
                suppTrig = (xSup, x) => xSup <= x + EPS;
            }

            double sum = 0.0;

            // 1) reakcije — koristi NodeSupports/Reactions ako dostupno, inače fallback preko Support1/Support2
            if (res.NodeSupports != null && res.Reactions != null && res.NodeSupports.Length == nNodes)
            {
                // The per-node path is used only when NodeSupports has one entry per node. Nodes
                // typed None are skipped, and a reaction index that falls outside Reactions is
                // ignored rather than throwing.
                for (int n = 0; n < nNodes; n++)
                {
                    if (res.NodeSupports[n] == SupportType.None) continue;
                    if (!suppTrig(xs[n], xPhys)) continue;

                    int gdof = getDofIndex(n, verticalDofIndex);
                    if (InRange(res.Reactions, gdof)) sum += res.Reactions[gdof];
                }
            }
            else if (res.Reactions != null)
            {
                // The fallback counts at most Support1Node and Support2Node, each only when it is
                // a valid index on the counted side of the cut.
                if (ValidNode(res.Support1Node, nNodes) && suppTrig(xs[res.Support1Node], xPhys))
                {
                    int gdof = getDofIndex(res.Support1Node, verticalDofIndex);
                    if (InRange(res.Reactions, gdof)) sum += res.Reactions[gdof];
                }
                if (ValidNode(res.Support2Node, nNodes) && suppTrig(xs[res.Support2Node], xPhys))
                {
                    int gdof = getDofIndex(res.Support2Node, verticalDofIndex);
                    if (InRange(res.Reactions, gdof)) sum += res.Reactions[gdof];
                }
            }

            // 2) jednoliko raspoređena opterećenja iz ElementForces[].q
            if (res.Elements != null)
            {
                // Element e spans nodes e and e+1, so the count is capped at lastNode to keep xs[e
                // + 1] in range.
                int elemCount = Math.Min(res.Elements.Length, lastNode);
                for (int e = 0; e < elemCount; e++)
                {
                    ElementForces ef = res.Elements[e];
                    double qel = (ef != null) ? ef.q : 0.0;
                    if (Math.Abs(qel) < 1e-12) continue;

                    double xLeft = xs[e];
                    double xRight = xs[e + 1];
                    // Only the part of the element left of the cut is loaded, and the side does
                    // not matter here. Example: an element from 2 to 5 with q = 3 and xPhys = 4
                    // gives n = 2 and subtracts 6.
                    double xCap = Math.Min(xPhys, xRight);
                    if (xCap <= xLeft + EPS) continue;

                    double n = xCap - xLeft;
                    sum -= qel * n;
                }
            }

            // 3) DistLoads (trapezoidno raspoređena)
            if (res.DistLoads != null && lastNode > 0)
            {
                for (int i = 0; i < res.DistLoads.Count; i++)
                {
                    DistLoad dl = res.DistLoads[i];
                    if (dl == null) continue;
                    int e = dl.ElementIndex;
                    if (!ValidElem(e, lastNode)) continue;

                    double xLeftBeam = xs[e];
                    double xRightBeam = xs[e + 1];

                    // XStart and XEnd are offsets from the element's left node. The segment is
                    // reordered if reversed and clipped to the element.
                    double segStartBeam = xLeftBeam + dl.XStart;
                    double segEndBeam = xLeftBeam + dl.XEnd;
                    if (segEndBeam < segStartBeam) { var tmp = segStartBeam; segStartBeam = segEndBeam; segEndBeam = tmp; }
                    if (segStartBeam < xLeftBeam) segStartBeam = xLeftBeam;
                    if (segEndBeam > xRightBeam) segEndBeam = xRightBeam;
                    if (segEndBeam <= segStartBeam + EPS) continue;

                    if (xPhys <= segStartBeam + EPS) continue;
                    double upto = Math.Min(xPhys, segEndBeam);
                    double n = upto - segStartBeam;
                    if (n <= EPS) continue;

                    // V_int is the area under the linear intensity from segStart to upto. Example:
                    // qStart = 2, qEnd = 6, L = 4, n = 2 gives 2·2 + (4/8)·4 = 6.
                    double L = Math.Max(segEndBeam - segStartBeam, EPS);
                    double dq = dl.qEnd - dl.qStart;
                    double V_int = dl.qStart * n + (dq / (2.0 * L)) * n * n;

                    sum -= V_int;
                }
            }

            // 4) unutarnje točkaste sile
            if (res.PointLoads != null && lastNode > 0)
            {
                for (int i = 0; i < res.PointLoads.Count; i++)
                {
                    PointLoad pl = res.PointLoads[i];
                    if (pl == null) continue;
                    int e = pl.ElementIndex;
                    if (!ValidElem(e, lastNode)) continue;

                    double xLeftBeam = xs[e];
                    double xRightBeam = xs[e + 1];
                    // XLocal is measured from the element's left node. A load lying outside the
                    // element by more than EPS is ignored.
                    double pxGlob = xLeftBeam + pl.XLocal;

                    if (pxGlob < xLeftBeam - EPS || pxGlob > xRightBeam + EPS) continue;
                    if (loadTrig(pxGlob, xPhys)) sum += (-pl.P);
                }
            }

            // 5) završna točkasta sila dodaje se samo za Right
            double xEndGlobal = xs[nNodes - 1];
            // PEnd is added only for a Right cut at or past the last node.
            if (side == CutSide.Right && xPhys >= xEndGlobal - EPS)
                sum += (-res.PEnd);

            return sum;
        }

        private static bool InRange(double[] arr, int i) => arr != null && i >= 0 && i < arr.Length;
        private static bool ValidNode(int idx, int n) => idx >= 0 && idx < n;
        private static bool ValidElem(int idx, int nElem) => idx >= 0 && idx < nElem;
    }

    /// <summary>
    /// Praktične extension-metode za jednostavnije pozive (V(...), VLeft(...), VRight(...)).
    /// </summary>
    public static class BeamResultExtensions
    {
        /// <summary>
        /// V and VLeft are identical; both evaluate the left side of the cut.
        /// </summary>
        public static double V(this BeamResult res, double xPhys, int dofsPerNode = 2, int verticalDofIndex = 0)
            => ShearEvaluator.EvaluateShearGlobal(res, xPhys, dofsPerNode, verticalDofIndex, CutSide.Left);

        public static double VLeft(this BeamResult res, double xPhys, int dofsPerNode = 2, int verticalDofIndex = 0)
            => ShearEvaluator.EvaluateShearGlobal(res, xPhys, dofsPerNode, verticalDofIndex, CutSide.Left);

        public static double VRight(this BeamResult res, double xPhys, int dofsPerNode = 2, int verticalDofIndex = 0)
            => ShearEvaluator.EvaluateShearGlobal(res, xPhys, dofsPerNode, verticalDofIndex, CutSide.Right);
    }
}
