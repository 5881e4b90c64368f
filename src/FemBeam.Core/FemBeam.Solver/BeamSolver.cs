/*
 * Solves a straight continuous beam in bending by the direct stiffness method. BuildNodeXMulti
 * places nodes at span ends, at given positions and at subdivisions. SolveBeam builds one cubic
 * Hermite element between each pair of neighbouring nodes, adds consistent loads, springs and
 * restraints, and solves the free DOFs with TimoshenkoBeamSolver's Cholesky helpers. It then
 * recovers displacements, reactions and element end forces into a BeamResult. An internal hinge
 * gives the element to its right its own start-rotation DOF, numbered after the 2·n node DOFs, so
 * rotation can jump there.
 */
using System;
using System.Collections.Generic;

using FemBeam.CoreModel;

namespace FemBeam.Solver
{
    /// <summary>
    /// Euler-Bernoulli beam solver (direct stiffness method).
    /// Two DOFs a node (w upward, theta anticlockwise); an internal hinge adds a rotation DOF for the
    /// element on its right. Point loads P and distributed loads q are positive downwards.
    /// Element end forces are K_e·u_e − f_e (V upward, M anticlockwise positive); reactions are
    /// K·D − F (upward positive), and −k·u at elastic springs.
    /// </summary>
    public static class BeamSolver
    {
        /// <summary>
        /// Positions within a micrometre are merged, so a load at a span end does not create a
        /// near-zero-length element.
        /// </summary>
        private const double MergeTolerance_m = 1e-6;

        public static int GetDofIndex(int nodeIndex, int localDof, int dofPerNode)
        {
            // DOFs are interleaved by node. With two per node, the rotation of node 3 is index
            // 3·2+1 = 7.
            return nodeIndex * dofPerNode + localDof;
        }

        /// <summary>Index of the node nearest to x, or −1 when there are no nodes.</summary>
        public static int FindNodeIndexAtX(double[] nodeX, double x)
        {
            if (nodeX == null || nodeX.Length == 0)
            {
                return -1;
            }

            int best = 0;
            double bestDistance = Math.Abs(nodeX[0] - x);
            for (int i = 1; i < nodeX.Length; i++)
            {
                double distance = Math.Abs(nodeX[i] - x);
                // The comparison is strict, so a tie keeps the lower index: a point midway between
                // nodes 0 and 1 returns 0.
                if (distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }

            return best;
        }

        /// <summary>
        /// FE node positions of a continuous beam: the span ends, the extra positions (loads, supports,
        /// hinges; clamped to the beam), and equal subdivisions so that no element is longer than
        /// maxElementLength (no subdivision when it is not positive).
        /// </summary>
        public static double[] BuildNodeXMulti(IList<double> spans, double maxElementLength, IList<double> extraX)
        {
            // Zero is always a key, and span ends accumulate: spans of 4 and 6 give keys 0, 4 and
            // 10.
            var keys = new List<double> { 0.0 };
            double total = 0.0;
            if (spans != null)
            {
                for (int i = 0; i < spans.Count; i++)
                {
                    total += spans[i];
                    AddIfNew(keys, total);
                }
            }

            if (extraX != null)
            {
                for (int i = 0; i < extraX.Count; i++)
                {
                    double x = extraX[i];
                    if (double.IsNaN(x) || double.IsInfinity(x))
                    {
                        continue;
                    }

                    // Extras are clamped into [0, total]. With a total of 10, x = 12 becomes 10
                    // and merges with the end key. With null spans, the total is 0 and every extra
                    // collapses onto 0.
                    AddIfNew(keys, Math.Max(0.0, Math.Min(total, x)));
                }
            }

            // Keys are sorted because the extras may arrive in any order and after the span ends.
            keys.Sort();

            var nodes = new List<double> { keys[0] };
            for (int k = 1; k < keys.Count; k++)
            {
                double a = keys[k - 1];
                double b = keys[k];
                int parts = 1;
                if (maxElementLength > 0.0)
                {
                    // The 1e-9 keeps round-off from adding a piece to an exact multiple. A gap of
                    // 4 with a maximum of 2 gives 2 parts, not 3. A gap of 5 gives 3 parts of
                    // about 1.667 each.
                    parts = Math.Max(1, (int)Math.Ceiling((b - a) / maxElementLength - 1e-9));
                }

                for (int p = 1; p < parts; p++)
                {
                    nodes.Add(a + (b - a) * p / parts);
                }

                nodes.Add(b);
            }

            return nodes.ToArray();
        }

        private static void AddIfNew(List<double> keys, double x)
        {
            // Each candidate is compared with every existing key, not only the last one. The value
            // already stored wins, so the first position given for a point is kept.
            for (int i = 0; i < keys.Count; i++)
            {
                if (Math.Abs(keys[i] - x) <= MergeTolerance_m)
                {
                    return;
                }
            }

            keys.Add(x);
        }

        /// <summary>
        /// Solves the beam. q1 acts on the elements up to x = L1 and q2 beyond it; P acts downward at
        /// the last node. Ielem_m4 holds one value an element; boundary one support a node.
        /// </summary>
        public static BeamResult SolveBeam(
            double L1,
            double L2,
            double E_kNpm2,
            double[] Ielem_m4,
            double P_kN,
            double q1_kNpm,
            double q2_kNpm,
            double[] nodeX,
            List<PointLoad> pointLoads,
            List<DistLoad> distLoads,
            BeamBoundary boundary,
            IList<int> hingeNodes)
        {
            // Fewer than two nodes return null instead of throwing, so callers must check for
            // null.
            if (nodeX == null || nodeX.Length < 2)
            {
                return null;
            }

            if (E_kNpm2 <= 0.0 || double.IsNaN(E_kNpm2) || double.IsInfinity(E_kNpm2))
            {
                throw new ArgumentException("E must be a finite positive value in kN/m^2.");
            }

            int nNodes = nodeX.Length;
            int nElem = nNodes - 1;

            if (Ielem_m4 == null || Ielem_m4.Length != nElem)
            {
                throw new ArgumentException("Ielem_m4 must have length nodeX.Length - 1.");
            }

            // Right-hand rotation DOF of every internal hinge, after the 2 DOFs a node.
            var hingeRightTheta = new Dictionary<int, int>();
            var nodeHinges = new bool[nNodes];
            int totalDof = 2 * nNodes;
            if (hingeNodes != null)
            {
                for (int k = 0; k < hingeNodes.Count; k++)
                {
                    int node = hingeNodes[k];
                    // End nodes, out-of-range indices and repeated entries are skipped. Each
                    // remaining hinge takes the next index: with 5 nodes (10 node DOFs), hinges at
                    // nodes 2 and 3 get DOFs 10 and 11.
                    if (node > 0 && node < nNodes - 1 && !hingeRightTheta.ContainsKey(node))
                    {
                        hingeRightTheta[node] = totalDof++;
                        nodeHinges[node] = true;
                    }
                }
            }

            // Null spring lists become zeros. A list of the wrong length, or one with a negative
            // or non-finite value, throws.
            double[] kz = SpringsByNode(boundary != null ? boundary.VerticalSpringStiffnesses : null, nNodes, "vertical translation stiffness Kz");
            double[] kr = SpringsByNode(boundary != null ? boundary.RotationalSpringStiffnesses : null, nNodes, "rotational stiffness Kr");

            var K = new double[totalDof, totalDof];
            var F = new double[totalDof];
            var maps = new int[nElem][];
            var loadVectors = new double[nElem][];
            var elements = new ElementForces[nElem];

            for (int e = 0; e < nElem; e++)
            {
                double L = nodeX[e + 1] - nodeX[e];
                // nodeX must be strictly increasing. The negated test also rejects NaN lengths.
                if (!(L > 0.0))
                {
                    throw new ArgumentException("All finite elements must have positive length.");
                }

                double Ie = Ielem_m4[e];
                if (Ie <= 0.0 || double.IsNaN(Ie) || double.IsInfinity(Ie))
                {
                    throw new ArgumentException($"Element {e + 1} has an invalid second moment of area I.");
                }

                // Element e starts at node e. At a hinge node the element uses the extra DOF as
                // its start rotation, while the element on the left keeps the node's own theta as
                // its end rotation.
                int thetaStart = hingeRightTheta.TryGetValue(e, out int right) ? right : GetDofIndex(e, 1, 2);
                int[] map =
                {
                    GetDofIndex(e, 0, 2), thetaStart,
                    GetDofIndex(e + 1, 0, 2), GetDofIndex(e + 1, 1, 2)
                };
                maps[e] = map;

                double[,] ke = ElementStiffness(L, E_kNpm2 * Ie);
                for (int a = 0; a < 4; a++)
                {
                    for (int b = 0; b < 4; b++)
                    {
                        K[map[a], map[b]] += ke[a, b];
                    }
                }

                double mid = 0.5 * (nodeX[e] + nodeX[e + 1]);
                // An element takes q1 when its midpoint is at or before L1 and q2 otherwise. An
                // element straddling L1 therefore gets a single intensity, the one of the side its
                // midpoint lies on.
                double qElement = (mid <= L1 + 1e-9) ? q1_kNpm : q2_kNpm;
                var fe = new double[4];
                if (Math.Abs(qElement) > 1e-12)
                {
                    AddLinearLoad(fe, L, 0.0, L, qElement, qElement);
                }

                if (pointLoads != null)
                {
                    foreach (PointLoad pl in pointLoads)
                    {
                        if (pl != null && pl.ElementIndex == e)
                        {
                            // Point loads are matched by ElementIndex, and XLocal is measured from
                            // the element's start node.
                            AddPointLoad(fe, L, pl.XLocal, pl.P);
                        }
                    }
                }

                if (distLoads != null)
                {
                    foreach (DistLoad dl in distLoads)
                    {
                        if (dl != null && dl.ElementIndex == e)
                        {
                            AddLinearLoad(fe, L, dl.XStart, dl.XEnd, dl.qStart, dl.qEnd);
                        }
                    }
                }

                // The element load vector is kept because end-force recovery below subtracts it
                // again.
                loadVectors[e] = fe;
                for (int a = 0; a < 4; a++)
                {
                    F[map[a]] += fe[a];
                }

                elements[e] = new ElementForces { Node1 = e, Node2 = e + 1, L = L, q = qElement };
            }

            int freeNode = nNodes - 1;
            // P is positive downward while w is positive upward, so it enters F negated at the
            // last node's translation DOF.
            F[GetDofIndex(freeNode, 0, 2)] += -P_kN;

            // FixedDofs runs before the hinge loop, which reads boundary.NodeSupports, and throws
            // first on a null boundary or one of the wrong length.
            HashSet<int> fixedDofs = FixedDofs(boundary, nNodes, kz, kr);
            foreach (KeyValuePair<int, int> hinge in hingeRightTheta)
            {
                // As TimoshenkoBeamSolver: a hinge at a rigid rotational support is clamped on both sides.
                if (boundary.NodeSupports[hinge.Key] == SupportType.Rotational && !(kr[hinge.Key] > 0.0))
                {
                    fixedDofs.Add(hinge.Value);
                }
            }

            // Springs go on the diagonal of the node's own DOFs. At a hinge node, the rotational
            // spring therefore acts only on the left element's rotation.
            for (int node = 0; node < nNodes; node++)
            {
                K[GetDofIndex(node, 0, 2), GetDofIndex(node, 0, 2)] += kz[node];
                K[GetDofIndex(node, 1, 2), GetDofIndex(node, 1, 2)] += kr[node];
            }

            // Restrained DOFs are dropped from the system with zero displacement, so F needs no
            // correction for prescribed values.
            var free = new List<int>();
            for (int i = 0; i < totalDof; i++)
            {
                if (!fixedDofs.Contains(i))
                {
                    free.Add(i);
                }
            }

            int[] freeDofs = free.ToArray();
            // The reduced matrix must be positive definite. That holds only when supports and
            // springs prevent every rigid-body motion and every hinge mechanism.
            double[] Dfree = TimoshenkoBeamSolver.SolveLinearSystemCholesky(
                TimoshenkoBeamSolver.ExtractSubMatrix(K, freeDofs), TimoshenkoBeamSolver.ExtractSubVector(F, freeDofs));
            var D = new double[totalDof];
            for (int i = 0; i < free.Count; i++)
            {
                D[free[i]] = Dfree[i];
            }

            var reactions = new double[totalDof];
            for (int i = 0; i < totalDof; i++)
            {
                double sum = 0.0;
                for (int j = 0; j < totalDof; j++)
                {
                    sum += K[i, j] * D[j];
                }

                // At a restrained DOF this is the support reaction (upward or anticlockwise
                // positive). At a free DOF it is only round-off.
                reactions[i] = sum - F[i];
            }

            for (int node = 0; node < nNodes; node++)
            {
                int w = GetDofIndex(node, 0, 2);
                int t = GetDofIndex(node, 1, 2);
                // A spring DOF is free, so K·D − F there is round-off; the spring force −k·u
                // replaces it. With k = 1000 kN/m and w = −0.002 m, this gives 2 kN upward.
                if (kz[node] > 0.0) reactions[w] = -kz[node] * D[w];
                if (kr[node] > 0.0) reactions[t] = -kr[node] * D[t];
            }

            for (int e = 0; e < nElem; e++)
            {
                double[,] ke = ElementStiffness(elements[e].L, E_kNpm2 * Ielem_m4[e]);
                var end = new double[4];
                for (int a = 0; a < 4; a++)
                {
                    double sum = 0.0;
                    for (int b = 0; b < 4; b++)
                    {
                        sum += ke[a, b] * D[maps[e][b]];
                    }

                    // End forces are ke·ue − fe. For one fixed–fixed element with q = 10 kN/m
                    // downward and L = 6 m, D is zero, giving V1 = V2 = 30 kN, M1 = 30 kNm and M2
                    // = −30 kNm.
                    end[a] = sum - loadVectors[e][a];
                }

                elements[e].V1 = end[0];
                elements[e].M1 = end[1];
                elements[e].V2 = end[2];
                elements[e].M2 = end[3];
            }

            return new BeamResult
            {
                L1 = L1,
                L2 = L2,
                E = E_kNpm2,
                I = Ielem_m4.Length != 0 ? Ielem_m4[0] : 0.0,
                NodeX = nodeX,
                NodeSupports = boundary.NodeSupports,
                NodeHinges = nodeHinges,
                VerticalSpringStiffnesses = boundary.VerticalSpringStiffnesses,
                RotationalSpringStiffnesses = boundary.RotationalSpringStiffnesses,
                Support1Node = 0,
                Support2Node = FindNodeIndexAtX(nodeX, L1),
                FreeNode = freeNode,
                D = D,
                Reactions = reactions,
                Elements = elements,
                PointLoads = pointLoads,
                DistLoads = distLoads,
                PEnd = P_kN
            };
        }

        private static double[,] ElementStiffness(double L, double EI)
        {
            // Rows and columns run in the order w1, θ1, w2, θ2, matching the map used in assembly.
            double f = EI / (L * L * L);
            double L2 = L * L;
            return new double[,]
            {
                { 12.0 * f,      6.0 * L * f,  -12.0 * f,      6.0 * L * f },
                { 6.0 * L * f,   4.0 * L2 * f, -6.0 * L * f,   2.0 * L2 * f },
                { -12.0 * f,    -6.0 * L * f,   12.0 * f,     -6.0 * L * f },
                { 6.0 * L * f,   2.0 * L2 * f, -6.0 * L * f,   4.0 * L2 * f }
            };
        }

        /// <summary>Hermite shape functions of the cubic beam element at x.</summary>
        private static void Shape(double L, double x, out double N1, out double N2, out double N3, out double N4)
        {
            // x is clamped to the element, so a position slightly outside it acts at the nearer
            // end.
            double xi = Math.Max(0.0, Math.Min(1.0, x / L));
            double xi2 = xi * xi;
            double xi3 = xi2 * xi;
            N1 = 1.0 - 3.0 * xi2 + 2.0 * xi3;
            N2 = L * (xi - 2.0 * xi2 + xi3);
            N3 = 3.0 * xi2 - 2.0 * xi3;
            N4 = L * (xi3 - xi2);
        }

        private static void AddPointLoad(double[] fe, double L, double xLocal, double P_kN)
        {
            Shape(L, xLocal, out double N1, out double N2, out double N3, out double N4);
            // Loads are subtracted because P is downward and w is upward. At midspan N1 = N3 = 0.5
            // and N2 = −N4 = L/8, which gives [−P/2, −PL/8, −P/2, +PL/8].
            fe[0] -= P_kN * N1;
            fe[1] -= P_kN * N2;
            fe[2] -= P_kN * N3;
            fe[3] -= P_kN * N4;
        }

        /// <summary>Consistent nodal loads of a linear load (3-point Gauss: exact for cubic × linear).</summary>
        private static void AddLinearLoad(double[] fe, double L, double xStart, double xEnd, double qStart, double qEnd)
        {
            // Limits are clipped to the element. A range that is empty, reversed or wholly outside
            // it adds nothing.
            double a = Math.Max(0.0, xStart);
            double b = Math.Min(L, xEnd);
            if (b <= a + 1e-12)
            {
                return;
            }

            double g = Math.Sqrt(0.6);
            double[] points = { -g, 0.0, g };
            double[] weights = { 5.0 / 9.0, 8.0 / 9.0, 5.0 / 9.0 };
            double half = 0.5 * (b - a);
            double mid = 0.5 * (a + b);

            for (int k = 0; k < 3; k++)
            {
                double x = mid + half * points[k];
                // Interpolation uses the unclipped range, so clipping keeps the load's slope. The
                // divisor is nonzero because b > a implies xEnd > xStart.
                double q = qStart + (qEnd - qStart) * (x - xStart) / (xEnd - xStart);
                Shape(L, x, out double N1, out double N2, out double N3, out double N4);
                // The Gauss weight is scaled by the half-width and negated for a downward q. A
                // uniform q over the whole element gives [−qL/2, −qL²/12, −qL/2, +qL²/12].
                double w = -q * half * weights[k];
                fe[0] += w * N1;
                fe[1] += w * N2;
                fe[2] += w * N3;
                fe[3] += w * N4;
            }
        }

        private static double[] SpringsByNode(double[] stiffnesses, int nNodes, string name)
        {
            var result = new double[nNodes];
            if (stiffnesses == null)
            {
                return result;
            }

            if (stiffnesses.Length != nNodes)
            {
                throw new Exception("The elastic " + name + " list must have the same length as nodeX.");
            }

            for (int i = 0; i < nNodes; i++)
            {
                double k = stiffnesses[i];
                // Zero is allowed and means no spring, since only values above zero change
                // restraints or reactions.
                if (double.IsNaN(k) || double.IsInfinity(k) || k < 0.0)
                {
                    throw new Exception("Elastic " + name + " must be a finite number >= 0.");
                }

                result[i] = k;
            }

            return result;
        }

        /// <summary>
        /// Pinned (and its aliases) restrains w, Fixed/Rotational restrains w and theta, unless a spring
        /// of that DOF is given.
        /// </summary>
        private static HashSet<int> FixedDofs(BeamBoundary boundary, int nNodes, double[] kz, double[] kr)
        {
            if (boundary == null || boundary.NodeSupports == null)
            {
                throw new Exception("BeamBoundary / NodeSupports is null.");
            }

            if (boundary.NodeSupports.Length != nNodes)
            {
                throw new Exception("BeamBoundary.NodeSupports must have same length as nodeX.");
            }

            var fixedDofs = new HashSet<int>();
            for (int node = 0; node < nNodes; node++)
            {
                SupportType t = boundary.NodeSupports[node];
                // w is restrained for Pinned, Fixed and Simple, and theta only for Fixed. A
                // positive spring on a DOF leaves it free so that the spring carries it, and nodes
                // of any other type add nothing.
                if (!(kz[node] > 0.0) && (t == SupportType.Pinned || t == SupportType.Fixed || t == SupportType.Simple))
                {
                    fixedDofs.Add(GetDofIndex(node, 0, 2));
                }

                if (!(kr[node] > 0.0) && t == SupportType.Fixed)
                {
                    fixedDofs.Add(GetDofIndex(node, 1, 2));
                }
            }

            return fixedDofs;
        }
    }
}
