/*
 * Solves a beam on a line of nodes using shear-deformable (Timoshenko) finite elements, then
 * answers deflection queries on the solved result. SolveBeam validates the inputs and adds an
 * extra rotation DOF on the right side of each internal hinge. It then assembles element
 * stiffnesses and consistent load vectors, adds support springs, removes restrained DOFs, solves
 * the reduced system by Cholesky, and recovers reactions and element end forces. The per-element
 * DOF maps and shear parameters phi are attached to the returned BeamResult through a weak table.
 * The deflection queries read that table and return false for any result that SolveBeam here did
 * not register.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using FemBeam.CoreModel;

namespace FemBeam.Solver
{
    /// <summary>
    /// Experimental Timoshenko-Ehrenfest beam solver.
    /// Output-compatible with existing FemBeam.CoreModel.BeamResult.
    /// This version supports point loads, distributed loads, section-based
    /// elastic shear area As, internal hinges, and elastic vertical/rotational
    /// translation supports.
    /// Internal force sign convention follows the current FemBeam.Solver.BeamSolver.
    /// </summary>
    public static class TimoshenkoBeamSolver
    {
        /// <summary>
        /// Holds the extra data for one solved result that the deflection queries need to
        /// interpolate inside elements with the same shape functions the solve used.
        /// </summary>
        private sealed class ResultMetadata
        {
            /// <summary>
            /// Per element, four global DOF indices in the order vertical at node 1, rotation at
            /// node 1, vertical at node 2, rotation at node 2. A rotation entry may point to a
            /// hinge DOF numbered beyond the two per-node slots.
            /// </summary>
            public int[][] ElementDofMaps;
            /// <summary>
            /// Per element, phi = 12EI/(G As L^2); a value of zero makes the interpolation a plain
            /// cubic Hermite curve.
            /// </summary>
            public double[] PhiByElement;
            public double[] ShearAreaByElement;
            public double[] IByElement;
            /// <summary>
            /// Shear modulus in kN/m^2 used for the solve.
            /// </summary>
            public double G;
        }

        /// <summary>
        /// Keys are held weakly, so an entry lives only as long as its BeamResult is reachable and
        /// never needs explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<BeamResult, ResultMetadata> ResultMetadataTable =
            new ConditionalWeakTable<BeamResult, ResultMetadata>();

        /// <summary>
        /// Returns true only for results registered by SolveBeam; a null result gives false.
        /// </summary>
        public static bool IsTimoshenkoResult(BeamResult result)
        {
            if (result == null)
            {
                return false;
            }

            return ResultMetadataTable.TryGetValue(result, out _);
        }

        /// <summary>
        /// Interpolates the deflection inside one element from the four nodal DOFs. xLocal is
        /// clamped to [0, L], so a point past an element end gives the end value instead of
        /// failing. Returns false with 0 when the result is null or unregistered, the index has no
        /// element or metadata, L is not positive, or any mapped DOF lies outside D.
        /// </summary>
        public static bool TryEvaluateDeflection(
            BeamResult result,
            int elementIndex,
            double xLocal,
            out double displacement_m)
        {
            displacement_m = 0.0;

            if (result == null || result.D == null || result.Elements == null)
            {
                return false;
            }

            if (!ResultMetadataTable.TryGetValue(result, out ResultMetadata metadata) || metadata == null)
            {
                return false;
            }

            if (elementIndex < 0 || elementIndex >= result.Elements.Length)
            {
                return false;
            }

            if (metadata.ElementDofMaps == null || elementIndex >= metadata.ElementDofMaps.Length)
            {
                return false;
            }

            if (metadata.PhiByElement == null || elementIndex >= metadata.PhiByElement.Length)
            {
                return false;
            }

            var el = result.Elements[elementIndex];
            double L = el.L;

            if (!(L > 0.0))
            {
                return false;
            }

            if (xLocal < 0.0) xLocal = 0.0;
            if (xLocal > L) xLocal = L;

            var map = metadata.ElementDofMaps[elementIndex];
            if (map == null || map.Length != 4)
            {
                return false;
            }

            for (int k = 0; k < map.Length; k++)
            {
                if (map[k] < 0 || map[k] >= result.D.Length)
                {
                    return false;
                }
            }

            // The shape functions depend on the element's phi, so the same nodal values give a
            // different interior curve than Euler-Bernoulli interpolation. Because N1 + N3 = 1,
            // equal vertical DOFs of 0.01 with zero rotations give 0.01 everywhere in the element.
            EvaluateTransverseShapeFunctions(L, xLocal, metadata.PhiByElement[elementIndex], out double N1, out double N2, out double N3, out double N4);

            displacement_m =
                N1 * result.D[map[0]] +
                N2 * result.D[map[1]] +
                N3 * result.D[map[2]] +
                N4 * result.D[map[3]];

            return true;
        }

        /// <summary>
        /// Scans the elements in order and uses the first one whose node span, widened by 1e-9,
        /// contains xGlobal. At a node shared by two elements, the element on its left answers.
        /// Returns false when no element covers the point.
        /// </summary>
        public static bool TryEvaluateDeflection(
            BeamResult result,
            double xGlobal,
            out double displacement_m)
        {
            displacement_m = 0.0;

            if (result == null || result.NodeX == null || result.Elements == null)
            {
                return false;
            }

            if (!IsTimoshenkoResult(result))
            {
                return false;
            }

            for (int i = 0; i < result.Elements.Length; i++)
            {
                var el = result.Elements[i];
                double x1 = result.NodeX[el.Node1];
                double x2 = result.NodeX[el.Node2];

                // The 1e-9 slack lets a point just outside an end node still match. Its local
                // coordinate is then clamped by the element-level overload.
                if (xGlobal < x1 - 1e-9 || xGlobal > x2 + 1e-9)
                {
                    continue;
                }

                return TryEvaluateDeflection(result, i, xGlobal - x1, out displacement_m);
            }

            return false;
        }

        /// <summary>
        /// Finds the largest absolute deflection over a global x range; the endpoints may be given
        /// in either order. On each element the deflection is an exact cubic, so its extreme on any
        /// sub-range lies at a sub-range end or at a root of the derivative. Checking only those
        /// candidates therefore gives the exact maximum without sampling. Elements with bad node
        /// indices, non-positive length, bad DOF maps or 1 + phi &lt;= 0 are skipped. Returns false
        /// if nothing was evaluated.
        /// </summary>
        public static bool TryFindMaxAbsDeflection(
            BeamResult result,
            double xStartGlobal,
            double xEndGlobal,
            out double xAtMaximum,
            out double displacement_m)
        {
            xAtMaximum = xStartGlobal;
            displacement_m = 0.0;

            if (result == null || result.NodeX == null || result.Elements == null || result.D == null)
            {
                return false;
            }

            if (!ResultMetadataTable.TryGetValue(result, out ResultMetadata metadata) || metadata == null)
            {
                return false;
            }

            if (result.NodeX.Length < 2 || result.Elements.Length == 0)
            {
                return false;
            }

            if (metadata.ElementDofMaps == null || metadata.PhiByElement == null)
            {
                return false;
            }

            if (xEndGlobal < xStartGlobal)
            {
                double swap = xStartGlobal;
                xStartGlobal = xEndGlobal;
                xEndGlobal = swap;
            }

            // The range is clipped to the span from the first to the last NodeX entry; a range
            // lying wholly outside that span returns false.
            double firstNodeX = result.NodeX[0];
            double lastNodeX = result.NodeX[result.NodeX.Length - 1];

            xStartGlobal = Math.Max(xStartGlobal, firstNodeX);
            xEndGlobal = Math.Min(xEndGlobal, lastNodeX);

            if (xEndGlobal < xStartGlobal)
            {
                return false;
            }

            // The found and best values are shared across all elements through the lambda below.
            // Because the comparison is strict, a tie keeps the earlier candidate, so a shared
            // node reports the left element's value.
            bool found = false;
            double bestAbsolute = -1.0;
            double bestX = xStartGlobal;
            double bestDisplacement = 0.0;

            for (int elementIndex = 0; elementIndex < result.Elements.Length; elementIndex++)
            {
                // Stops at the first element that has no metadata entry, since none of the
                // remaining elements can be interpolated.
                if (elementIndex >= metadata.ElementDofMaps.Length || elementIndex >= metadata.PhiByElement.Length)
                {
                    break;
                }

                var element = result.Elements[elementIndex];

                if (element.Node1 < 0 || element.Node2 < 0 ||
                    element.Node1 >= result.NodeX.Length || element.Node2 >= result.NodeX.Length)
                {
                    continue;
                }

                double elementStart = result.NodeX[element.Node1];
                double elementEnd = result.NodeX[element.Node2];
                double L = element.L;

                if (!(L > 0.0))
                {
                    continue;
                }

                double xStart = Math.Max(xStartGlobal, elementStart);
                double xEnd = Math.Min(xEndGlobal, elementEnd);

                // Skips elements that do not overlap the range. The small tolerance still admits a
                // zero-length overlap that just touches an element end.
                if (xEnd < xStart - 1e-12)
                {
                    continue;
                }

                var map = metadata.ElementDofMaps[elementIndex];
                if (map == null || map.Length != 4)
                {
                    continue;
                }

                bool mapIsValid = true;
                for (int k = 0; k < map.Length; k++)
                {
                    if (map[k] < 0 || map[k] >= result.D.Length)
                    {
                        mapIsValid = false;
                        break;
                    }
                }

                if (!mapIsValid)
                {
                    continue;
                }

                double v1 = result.D[map[0]];
                double theta1 = result.D[map[1]];
                double v2 = result.D[map[2]];
                double theta2 = result.D[map[3]];
                double phi = metadata.PhiByElement[elementIndex];
                double denomPhi = 1.0 + phi;

                if (denomPhi <= 0.0)
                {
                    continue;
                }

                // Timoshenko deflection written as a cubic polynomial in xi = x / L.
                // This allows the internal maximum to be located even when the element has
                // several user-selected points.
                double a0 = v1;
                // These coefficients come from expanding N1..N4 in powers of xi and collecting
                // terms. Example: phi = 0, v1 = v2 = 0, theta1 = 0.01, theta2 = -0.01 and L = 2
                // give a1 = 0.02, a2 = -0.02 and a3 = 0. That yields w = 0.02xi - 0.02xi^2, which
                // peaks at xi = 0.5 with 0.005 m, at elementStart + 1.
                double a1 = (-phi * v1 + L * (1.0 + 0.5 * phi) * theta1 + phi * v2 - 0.5 * phi * L * theta2) / denomPhi;
                double a2 = (-3.0 * v1 - L * (2.0 + 0.5 * phi) * theta1 + 3.0 * v2 + L * (-1.0 + 0.5 * phi) * theta2) / denomPhi;
                double a3 = (2.0 * v1 + L * theta1 - 2.0 * v2 + L * theta2) / denomPhi;

                // Converts the overlap to local xi bounds inside [0, 1]. These bounds filter the
                // stationary points found below.
                double xiStart = (xStart - elementStart) / L;
                double xiEnd = (xEnd - elementStart) / L;
                xiStart = Math.Max(0.0, Math.Min(1.0, xiStart));
                xiEnd = Math.Max(0.0, Math.Min(1.0, xiEnd));

                // Accepts xi only inside this element's overlap, with 1e-10 slack, then clamps it.
                // It evaluates the cubic in Horner form and records the value when its magnitude
                // beats the best so far. A new closure is built on each iteration, so it sees that
                // element's a0..a3 and bounds.
                Action<double> addCandidate = xi =>
                {
                    if (xi < xiStart - 1e-10 || xi > xiEnd + 1e-10)
                    {
                        return;
                    }

                    xi = Math.Max(xiStart, Math.Min(xiEnd, xi));
                    double value = ((a3 * xi + a2) * xi + a1) * xi + a0;
                    double absolute = Math.Abs(value);

                    if (!found || absolute > bestAbsolute)
                    {
                        found = true;
                        bestAbsolute = absolute;
                        bestX = elementStart + xi * L;
                        bestDisplacement = value;
                    }
                };

                // Evaluate the requested endpoints of this overlap range.
                addCandidate(xiStart);
                // Both ends of the overlap are always candidates, because a cubic that is monotone
                // on the range peaks there.
                addCandidate(xiEnd);

                // Evaluate internal stationary points: w'(xi)=3*a3*xi^2+2*a2*xi+a1=0.
                double quadraticA = 3.0 * a3;
                // The derivative's coefficients set a scale, so the zero tests below are relative
                // to the size of the polynomial rather than absolute.
                double quadraticB = 2.0 * a2;
                double quadraticC = a1;
                double scale = Math.Max(1.0,
                    Math.Max(Math.Abs(quadraticA), Math.Max(Math.Abs(quadraticB), Math.Abs(quadraticC))));
                double epsilon = 1e-13 * scale;

                // When the cubic term is negligible, the derivative is linear with its one root at
                // -a1/(2a2). In the example above this is -0.02/(-0.04) = 0.5. When both terms
                // vanish, the deflection is linear and only the endpoints count.
                if (Math.Abs(quadraticA) <= epsilon)
                {
                    if (Math.Abs(quadraticB) > epsilon)
                    {
                        addCandidate(-quadraticC / quadraticB);
                    }
                }
                else
                {
                    double discriminant = quadraticB * quadraticB - 4.0 * quadraticA * quadraticC;
                    double discriminantTolerance =
                        1e-13 * Math.Max(1.0, quadraticB * quadraticB + Math.Abs(4.0 * quadraticA * quadraticC));

                    // A slightly negative discriminant caused by rounding is treated as a double
                    // root instead of being dropped. A clearly negative one means there is no
                    // interior stationary point. addCandidate rejects roots that fall outside the
                    // overlap.
                    if (discriminant >= -discriminantTolerance)
                    {
                        if (discriminant < 0.0)
                        {
                            discriminant = 0.0;
                        }

                        double sqrtDiscriminant = Math.Sqrt(discriminant);
                        double denominator = 2.0 * quadraticA;
                        addCandidate((-quadraticB - sqrtDiscriminant) / denominator);
                        addCandidate((-quadraticB + sqrtDiscriminant) / denominator);
                    }
                }
            }

            if (!found)
            {
                return false;
            }

            xAtMaximum = bestX;
            displacement_m = bestDisplacement;
            return true;
        }

        /// <summary>
        /// Units are kN and m. Element e joins nodes e and e + 1 of nodeX, which must strictly
        /// increase. L1 chooses between q1 and q2 and locates Support2Node; L2 is only copied into
        /// the result. P_kN acts at the last node. Returns null for fewer than two nodes. Throws
        /// ArgumentException for invalid E, G, array lengths, I, As or element length. The boundary
        /// helpers throw on a bad boundary, and the Cholesky solve throws when the restraints leave
        /// a mechanism.
        /// </summary>
        public static BeamResult SolveBeam(
            double L1,
            double L2,
            double E_kNpm2,
            double G_kNpm2,
            double[] Ielem_m4,
            double[] shearAreaElem_m2,
            double P_kN,
            double q1_kNpm,
            double q2_kNpm,
            double[] nodeX,
            List<PointLoad> pointLoads,
            List<DistLoad> distLoads,
            BeamBoundary boundary,
            IList<int> hingeNodes)
        {
            if (nodeX == null || nodeX.Length < 2)
            {
                return null;
            }

            if (E_kNpm2 <= 0.0 || double.IsNaN(E_kNpm2) || double.IsInfinity(E_kNpm2))
            {
                throw new ArgumentException("E must be a finite positive value in kN/m^2.");
            }

            if (G_kNpm2 <= 0.0 || double.IsNaN(G_kNpm2) || double.IsInfinity(G_kNpm2))
            {
                throw new ArgumentException("G must be a finite positive value in kN/m^2.");
            }

            int nElem = nodeX.Length - 1;
            int nNodes = nodeX.Length;

            if (Ielem_m4 == null || Ielem_m4.Length != nElem)
            {
                throw new ArgumentException("Ielem_m4 must have length nodeX.Length - 1.");
            }

            if (shearAreaElem_m2 == null || shearAreaElem_m2.Length != nElem)
            {
                throw new ArgumentException("shearAreaElem_m2 must have length nodeX.Length - 1.");
            }

            // Only internal nodes can be hinges: node 0, the last node and out-of-range indices
            // are ignored, and duplicates collapse.
            var hingeSet = new HashSet<int>();
            if (hingeNodes != null)
            {
                for (int k = 0; k < hingeNodes.Count; k++)
                {
                    int node = hingeNodes[k];
                    if (node > 0 && node < nNodes - 1)
                    {
                        hingeSet.Add(node);
                    }
                }
            }

            // Virtual right-side theta DOFs for internal hinges.
            var hingeRightThetaDof = new Dictionary<int, int>();
            // Hinge DOFs are numbered after the 2 * nNodes nodal slots, in the set's enumeration
            // order. For example, 6 nodes with hinges at 2 and 4 give extra DOFs 12 and 13 and
            // totalDof = 14.
            int baseDof = nNodes * 2;
            int h = 0;

            foreach (int hn in hingeSet)
            {
                hingeRightThetaDof[hn] = baseDof + h;
                h++;
            }

            int totalDof = baseDof + h;

            int GetVDof(int node)
            {
                return BeamSolver.GetDofIndex(node, 0, 2);
            }

            // Returns the node's own rotation DOF, except at a hinge when the right-side rotation
            // is requested.
            int GetThetaDof(int node, bool useLeftRotation)
            {
                int left = BeamSolver.GetDofIndex(node, 1, 2);
                if (!hingeSet.Contains(node))
                {
                    return left;
                }

                return useLeftRotation ? left : hingeRightThetaDof[node];
            }

            // An element's start node uses the hinge's right-side rotation, while its end node
            // always uses the node's own rotation. With a hinge at node 3, element 2 (nodes 2-3)
            // uses node 3's own rotation and element 3 (nodes 3-4) uses the extra DOF. The
            // vertical DOF is shared between them, so deflection stays continuous while the slope
            // can jump.
            int[] BuildElementDofMap(int n1, int n2)
            {
                bool left1 = !hingeSet.Contains(n1);
                bool left2 = true;

                return new int[]
                {
                    GetVDof(n1), GetThetaDof(n1, left1),
                    GetVDof(n2), GetThetaDof(n2, left2)
                };
            }

            // These node indices are only copied into the result; the actual restraints come from
            // boundary.
            int support1Node = 0;
            int support2Node = BeamSolver.FindNodeIndexAtX(nodeX, L1);
            int freeNode = nNodes - 1;

            // The global matrix and vector are dense, with one row and column per DOF, hinge DOFs
            // included.
            var K = new double[totalDof, totalDof];
            var F = new double[totalDof];
            var elements = new ElementForces[nElem];
            var elementDofMaps = new int[nElem][];
            var phiByElement = new double[nElem];

            // Loads are grouped per element. A load whose ElementIndex is outside [0, nElem) is
            // dropped without error, and a null list means no loads of that kind.
            List<PointLoad>[] pointsByElement = null;
            if (pointLoads != null)
            {
                pointsByElement = new List<PointLoad>[nElem];
                for (int k = 0; k < pointLoads.Count; k++)
                {
                    var load = pointLoads[k];
                    if (load.ElementIndex >= 0 && load.ElementIndex < nElem)
                    {
                        if (pointsByElement[load.ElementIndex] == null)
                        {
                            pointsByElement[load.ElementIndex] = new List<PointLoad>();
                        }

                        pointsByElement[load.ElementIndex].Add(load);
                    }
                }
            }

            List<DistLoad>[] distByElement = null;
            if (distLoads != null)
            {
                distByElement = new List<DistLoad>[nElem];
                for (int k = 0; k < distLoads.Count; k++)
                {
                    var load = distLoads[k];
                    if (load.ElementIndex >= 0 && load.ElementIndex < nElem)
                    {
                        if (distByElement[load.ElementIndex] == null)
                        {
                            distByElement[load.ElementIndex] = new List<DistLoad>();
                        }

                        distByElement[load.ElementIndex].Add(load);
                    }
                }
            }

            for (int e = 0; e < nElem; e++)
            {
                int n1 = e;
                int n2 = e + 1;
                double L = nodeX[n2] - nodeX[n1];

                // The negated comparison also rejects NaN lengths as well as zero and negative
                // ones.
                if (!(L > 0.0))
                {
                    throw new ArgumentException("All finite elements must have positive length.");
                }

                double Ie = Ielem_m4[e];
                if (Ie <= 0.0 || double.IsNaN(Ie) || double.IsInfinity(Ie))
                {
                    throw new ArgumentException($"Element {e + 1} has an invalid second moment of area I.");
                }

                double shearArea = shearAreaElem_m2[e];
                if (shearArea <= 0.0 || double.IsNaN(shearArea) || double.IsInfinity(shearArea))
                {
                    throw new ArgumentException($"Element {e + 1} has an invalid elastic shear area As. Select a section with Az or area data.");
                }

                // phi is kept per element so that the load vectors, the force recovery and the
                // later deflection queries all use the same interpolation.
                var ke = BuildLocalStiffnessMatrix(
                    L, E_kNpm2, Ie, G_kNpm2, shearArea, out double phi);

                int[] map = BuildElementDofMap(n1, n2);
                elementDofMaps[e] = map;
                phiByElement[e] = phi;

                AddKeToGlobalK(K, ke, map);

                var fe = new double[4];

                // The uniform load is chosen by element midpoint: q1 at or before L1 (with 1e-9
                // slack), otherwise q2. With nodes at 0, 1, 2, 3 and L1 = 2, midpoints 0.5 and 1.5
                // take q1 and 2.5 takes q2. An element that straddles L1 takes a single value.
                // Magnitudes at or below 1e-12 are skipped.
                double mid = 0.5 * (nodeX[n1] + nodeX[n2]);
                double qElement = (mid <= L1 + 1e-9) ? q1_kNpm : q2_kNpm;
                if (Math.Abs(qElement) > 1e-12)
                {
                    AddTrapezoidalLoadToElement(fe, L, 0.0, L, qElement, qElement, phi);
                }

                if (pointsByElement != null && pointsByElement[e] != null)
                {
                    var pts = pointsByElement[e];
                    for (int p = 0; p < pts.Count; p++)
                    {
                        var pl = pts[p];
                        AddPointLoadToElement(fe, L, pl.XLocal, pl.P, phi);
                    }
                }

                if (distByElement != null && distByElement[e] != null)
                {
                    var dists = distByElement[e];
                    for (int d2 = 0; d2 < dists.Count; d2++)
                    {
                        var dl = dists[d2];
                        AddTrapezoidalLoadToElement(
                            fe, L, dl.XStart, dl.XEnd, dl.qStart, dl.qEnd, phi);
                    }
                }

                AddFeToGlobalF(F, fe, map);

                // Node, length and q are stored now; the end forces are filled in after the solve.
                elements[e] = new ElementForces
                {
                    Node1 = n1,
                    Node2 = n2,
                    L = L,
                    q = qElement
                };
            }

            // The end load enters as -P on the last node's vertical DOF, the same sign used for
            // point loads, so a positive P acts opposite to positive displacement.
            int pEndDof = BeamSolver.GetDofIndex(freeNode, 0, 2);
            F[pEndDof] += -P_kN;

            // Springs are added to the diagonal before restraints are chosen. A node that has a
            // spring keeps that DOF free, and the spring supplies its stiffness.
            AddElasticSupportStiffnessesToGlobalK(K, boundary, nNodes, 2);

            // Throws if boundary or its NodeSupports is null or does not match the node count.
            // Only each node's own DOFs are fixed here.
            var fixedDofs = BuildFixedDofsFromBoundary(boundary, nNodes, 2);

            // Current result format has no rotation-support reaction scalar.
            // Retain the reaction-equilibrium hinge-left gauge for springless
            // free rotations, but leave any elastic rotational stiffness free.
            if (boundary != null && boundary.NodeSupports != null && hingeSet.Count > 0)
            {
                // At a hinge node with a rotational support and no rotational spring, the
                // right-side rotation is fixed too, so both sides of the hinge are held. When a
                // rotational spring is present, it acts only on the node's own rotation, and the
                // right side stays free.
                var rotationalSpring = BuildRotationalSpringStiffnessByNode(boundary, nNodes);
                for (int node = 0; node < nNodes; node++)
                {
                    if (hingeSet.Contains(node) &&
                        !(rotationalSpring[node] > 0.0) &&
                        boundary.NodeSupports[node] == SupportType.Rotational)
                    {
                        fixedDofs.Add(hingeRightThetaDof[node]);
                    }
                }
            }

            // Restrained displacements are zero, so the reduced system needs no load-transfer
            // terms, and fixed entries of D stay 0. The free DOFs are ascending, so Ds scatters
            // back by position.
            int[] freeDofs = GetFreeDofs(totalDof, fixedDofs);
            var Kss = ExtractSubMatrix(K, freeDofs);
            var Fs = ExtractSubVector(F, freeDofs);

            double[] Ds = SolveLinearSystemCholesky(Kss, Fs);

            var D = new double[totalDof];
            for (int k = 0; k < freeDofs.Length; k++)
            {
                D[freeDofs[k]] = Ds[k];
            }

            // Reactions are K·D − F over all DOFs using the full K, springs included. At a fixed
            // DOF this is the support force; at a free DOF it is only a near-zero solve residual.
            var reactions = new double[totalDof];
            for (int i = 0; i < totalDof; i++)
            {
                double sum = 0.0;
                for (int j = 0; j < totalDof; j++)
                {
                    sum += K[i, j] * D[j];
                }

                reactions[i] = sum - F[i];
            }

            // At spring DOFs the residual is near zero because the spring is already in K. These
            // entries are replaced with −k·u, the spring's force on the beam. For example, k =
            // 1000 and u = −0.002 give 2.
            AddElasticSupportReactionsToResultVector(reactions, D, boundary, nNodes, 2);

            // This second pass rebuilds the same ke and fe from the inputs and the stored phi. The
            // end forces ke·ue − fe come out in the order V1, M1, V2, M2.
            for (int e = 0; e < nElem; e++)
            {
                var ef = elements[e];
                int n1 = ef.Node1;
                int n2 = ef.Node2;
                double L = ef.L;

                var map = elementDofMaps[e];

                var ue = new double[4];
                for (int k = 0; k < 4; k++)
                {
                    ue[k] = D[map[k]];
                }

                // The phi output is discarded, since it equals phiByElement[e] for the same
                // inputs.
                var ke = BuildLocalStiffnessMatrix(
                    L, E_kNpm2, Ielem_m4[e], G_kNpm2, shearAreaElem_m2[e], out _);

                var fe = new double[4];
                double mid = 0.5 * (nodeX[n1] + nodeX[n2]);
                double qElement = (mid <= L1 + 1e-9) ? q1_kNpm : q2_kNpm;
                if (Math.Abs(qElement) > 1e-12)
                {
                    AddTrapezoidalLoadToElement(fe, L, 0.0, L, qElement, qElement, phiByElement[e]);
                }

                if (pointsByElement != null && pointsByElement[e] != null)
                {
                    var pts = pointsByElement[e];
                    for (int p = 0; p < pts.Count; p++)
                    {
                        var pl = pts[p];
                        AddPointLoadToElement(fe, L, pl.XLocal, pl.P, phiByElement[e]);
                    }
                }

                if (distByElement != null && distByElement[e] != null)
                {
                    var dists = distByElement[e];
                    for (int d2 = 0; d2 < dists.Count; d2++)
                    {
                        var dl = dists[d2];
                        AddTrapezoidalLoadToElement(
                            fe, L, dl.XStart, dl.XEnd, dl.qStart, dl.qEnd, phiByElement[e]);
                    }
                }

                var ndl = new double[4];
                for (int i = 0; i < 4; i++)
                {
                    double sum = 0.0;
                    for (int j = 0; j < 4; j++)
                    {
                        sum += ke[i, j] * ue[j];
                    }

                    ndl[i] = sum - fe[i];
                }

                ef.V1 = ndl[0];
                ef.M1 = ndl[1];
                ef.V2 = ndl[2];
                ef.M2 = ndl[3];

                elements[e] = ef;
            }

            double I0 = (Ielem_m4.Length != 0) ? Ielem_m4[0] : 0.0;

            var result = new BeamResult
            {
                L1 = L1,
                L2 = L2,
                E = E_kNpm2,
                I = I0,
                NodeX = nodeX,
                NodeSupports = boundary != null ? boundary.NodeSupports : null,
                VerticalSpringStiffnesses = boundary != null ? boundary.VerticalSpringStiffnesses : null,
                RotationalSpringStiffnesses = boundary != null ? boundary.RotationalSpringStiffnesses : null,

                Support1Node = support1Node,
                Support2Node = support2Node,
                FreeNode = freeNode,

                D = D,
                Reactions = reactions,
                Elements = elements,
                PointLoads = pointLoads,
                DistLoads = distLoads,
                PEnd = P_kN
            };

            var metadata = new ResultMetadata
            {
                ElementDofMaps = elementDofMaps,
                PhiByElement = phiByElement,
                ShearAreaByElement = (double[])shearAreaElem_m2.Clone(),
                IByElement = (double[])Ielem_m4.Clone(),
                G = G_kNpm2
            };

            // Without this registration, IsTimoshenkoResult and the deflection queries return
            // false for this result.
            ResultMetadataTable.Add(result, metadata);
            return result;
        }

        /// <summary>
        /// Builds the Timoshenko element stiffness in DOF order v1, θ1, v2, θ2. Example: EI = 1000
        /// kN·m^2, GAs = 1e5 kN and L = 2 give phi = 12000/400000 = 0.03 and f = 1000/(8·1.03) ≈
        /// 121.4. As GAs grows, phi tends to 0 and the matrix becomes the Euler-Bernoulli one. NaN,
        /// infinite or negative phi throws, for example after an overflow.
        /// </summary>
        private static double[,] BuildLocalStiffnessMatrix(
            double L,
            double E_kNpm2,
            double I_m4,
            double G_kNpm2,
            double shearArea_m2,
            out double phi)
        {
            double L2 = L * L;
            double L3 = L2 * L;

            double EI = E_kNpm2 * I_m4;
            double GAs = G_kNpm2 * shearArea_m2;

            phi = 12.0 * EI / (GAs * L2);

            if (double.IsNaN(phi) || double.IsInfinity(phi) || phi < 0.0)
            {
                throw new ArgumentException("Invalid Timoshenko shear-flexibility parameter phi.");
            }

            // Every entry shares this factor, which is applied after the bracketed pattern is
            // filled.
            double f = EI / (L3 * (1.0 + phi));

            var k = new double[,]
            {
                { 12.0,            6.0 * L,                 -12.0,           6.0 * L },
                { 6.0 * L,         (4.0 + phi) * L2,         -6.0 * L,        (2.0 - phi) * L2 },
                { -12.0,          -6.0 * L,                  12.0,          -6.0 * L },
                { 6.0 * L,         (2.0 - phi) * L2,         -6.0 * L,        (4.0 + phi) * L2 }
            };

            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    k[i, j] *= f;
                }
            }

            return k;
        }

        /// <summary>
        /// At xi = 0 only N1 is 1, and at xi = 1 only N3 is 1, for any phi; N2 and N4 vanish at
        /// both ends. Because N1 + N3 = 1, rigid vertical translation is reproduced exactly. x is
        /// clamped to [0, L]; callers pass L &gt; 0.
        /// </summary>
        private static void EvaluateTransverseShapeFunctions(
            double L,
            double x,
            double phi,
            out double N1,
            out double N2,
            out double N3,
            out double N4)
        {
            if (x < 0.0) x = 0.0;
            if (x > L) x = L;

            double xi = x / L;
            double xi2 = xi * xi;
            double xi3 = xi2 * xi;
            double denom = 1.0 + phi;

            N1 = (1.0 - 3.0 * xi2 + 2.0 * xi3 + phi * (1.0 - xi)) / denom;
            N2 = L * (xi - 2.0 * xi2 + xi3 + 0.5 * phi * (xi - xi2)) / denom;
            N3 = (3.0 * xi2 - 2.0 * xi3 + phi * xi) / denom;
            N4 = L * (-xi2 + xi3 - 0.5 * phi * (xi - xi2)) / denom;
        }

        /// <summary>
        /// Consistent nodal forces for a point load are −P times each shape function at the load
        /// point. For phi = 0 at midspan, N1 = N3 = 0.5, N2 = L/8 and N4 = −L/8. So P = 10 and L =
        /// 2 add −5, −2.5, −5 and +2.5.
        /// </summary>
        private static void AddPointLoadToElement(
            double[] elementLoad,
            double L,
            double xLocal,
            double P_kN,
            double phi)
        {
            EvaluateTransverseShapeFunctions(L, xLocal, phi,
                out double N1, out double N2, out double N3, out double N4);

            double fVert = -P_kN;

            elementLoad[0] += fVert * N1;
            elementLoad[1] += fVert * N2;
            elementLoad[2] += fVert * N3;
            elementLoad[3] += fVert * N4;
        }

        /// <summary>
        /// Spreads a linearly varying load on local [xStart, xEnd] clipped to [0, L]; an empty or
        /// reversed range adds nothing. Three-point Gauss-Legendre integration is exact up to
        /// degree 5, and linear q times a cubic shape function is degree 4, so the result is exact.
        /// For a uniform q over the full length, the entries for N1 and N2 are −qL/2 and −qL^2/12
        /// for any phi.
        /// </summary>
        private static void AddTrapezoidalLoadToElement(
            double[] elementLoad,
            double L,
            double xStart,
            double xEnd,
            double qStart_kNpm,
            double qEnd_kNpm,
            double phi)
        {
            if (xStart < 0.0) xStart = 0.0;
            if (xEnd > L) xEnd = L;

            if (xEnd <= xStart + 1e-12)
            {
                return;
            }

            var gp = new[]
            {
                -Math.Sqrt(3.0 / 5.0),
                 0.0,
                 Math.Sqrt(3.0 / 5.0)
            };

            var wg = new[]
            {
                5.0 / 9.0,
                8.0 / 9.0,
                5.0 / 9.0
            };

            double halfLen = 0.5 * (xEnd - xStart);
            double mid = 0.5 * (xEnd + xStart);

            for (int k = 0; k < 3; k++)
            {
                double x = mid + halfLen * gp[k];
                // t runs from 0 to 1 across the loaded span, so q interpolates from qStart to
                // qEnd.
                double t = (x - xStart) / (xEnd - xStart);

                double q = qStart_kNpm + (qEnd_kNpm - qStart_kNpm) * t;
                double wLoad = -q;

                // Multiplies by halfLen, the Jacobian from [−1, 1] to the loaded span; the Gauss
                // weights sum to 2.
                double weight = halfLen * wg[k];

                EvaluateTransverseShapeFunctions(L, x, phi,
                    out double N1, out double N2, out double N3, out double N4);

                elementLoad[0] += wLoad * N1 * weight;
                elementLoad[1] += wLoad * N2 * weight;
                elementLoad[2] += wLoad * N3 * weight;
                elementLoad[3] += wLoad * N4 * weight;
            }
        }

        /// <summary>
        /// Scatter-adds the element matrix into the global matrix, so DOFs shared by neighbouring
        /// elements accumulate contributions from both.
        /// </summary>
        private static void AddKeToGlobalK(double[,] K, double[,] ke, int[] map)
        {
            for (int a = 0; a < 4; a++)
            {
                int ia = map[a];
                for (int b = 0; b < 4; b++)
                {
                    K[ia, map[b]] += ke[a, b];
                }
            }
        }

        private static void AddFeToGlobalF(double[] F, double[] fe, int[] map)
        {
            for (int a = 0; a < 4; a++)
            {
                F[map[a]] += fe[a];
            }
        }

        /// <summary>
        /// The vertical DOF is fixed for Pinned, Rotational or Simple supports unless a vertical
        /// spring is present. The rotation DOF is fixed only for Rotational supports without a
        /// rotational spring. Other support types leave both DOFs free, and hinge right-side DOFs
        /// are never touched here.
        /// </summary>
        private static HashSet<int> BuildFixedDofsFromBoundary(BeamBoundary boundary, int nNodes, int dofPerNode)
        {
            if (boundary == null || boundary.NodeSupports == null)
            {
                throw new Exception("BeamBoundary / NodeSupports is null.");
            }

            if (boundary.NodeSupports.Length != nNodes)
            {
                throw new Exception("BeamBoundary.NodeSupports must have same length as nodeX.");
            }

            double[] verticalSpring = BuildVerticalSpringStiffnessByNode(boundary, nNodes);
            double[] rotationalSpring = BuildRotationalSpringStiffnessByNode(boundary, nNodes);

            var fixedDofs = new HashSet<int>();

            for (int node = 0; node < nNodes; node++)
            {
                SupportType t = boundary.NodeSupports[node];

                int dofW = BeamSolver.GetDofIndex(node, 0, dofPerNode);
                int dofT = BeamSolver.GetDofIndex(node, 1, dofPerNode);

                if (!(verticalSpring[node] > 0.0) &&
                    (t == SupportType.Pinned || t == SupportType.Rotational || t == SupportType.Simple))
                {
                    fixedDofs.Add(dofW);
                }

                if (!(rotationalSpring[node] > 0.0) && t == SupportType.Rotational)
                {
                    fixedDofs.Add(dofT);
                }
            }

            return fixedDofs;
        }

        /// <summary>
        /// Returns each node's Kz, or all zeros when the array is null, where zero means no spring.
        /// A length mismatch, a NaN or infinite value, or a negative value throws.
        /// </summary>
        private static double[] BuildVerticalSpringStiffnessByNode(BeamBoundary boundary, int nNodes)
        {
            var result = new double[nNodes];

            if (boundary == null || boundary.VerticalSpringStiffnesses == null)
            {
                return result;
            }

            if (boundary.VerticalSpringStiffnesses.Length != nNodes)
            {
                throw new Exception("BeamBoundary.VerticalSpringStiffnesses must have same length as nodeX.");
            }

            for (int i = 0; i < nNodes; i++)
            {
                double kz = boundary.VerticalSpringStiffnesses[i];
                if (double.IsNaN(kz) || double.IsInfinity(kz))
                {
                    throw new Exception("Elastic vertical translation stiffness Kz must be a finite number.");
                }

                if (kz < 0.0)
                {
                    throw new Exception("Elastic vertical translation stiffness Kz cannot be negative.");
                }

                result[i] = kz;
            }

            return result;
        }

        /// <summary>
        /// Returns each node's Kr with the same rules: null gives zeros, and a length mismatch, a
        /// NaN or infinite value, or a negative value throws.
        /// </summary>
        private static double[] BuildRotationalSpringStiffnessByNode(BeamBoundary boundary, int nNodes)
        {
            var result = new double[nNodes];

            if (boundary == null || boundary.RotationalSpringStiffnesses == null)
            {
                return result;
            }

            if (boundary.RotationalSpringStiffnesses.Length != nNodes)
            {
                throw new Exception("BeamBoundary.RotationalSpringStiffnesses must have same length as nodeX.");
            }

            for (int i = 0; i < nNodes; i++)
            {
                double kr = boundary.RotationalSpringStiffnesses[i];
                if (double.IsNaN(kr) || double.IsInfinity(kr))
                {
                    throw new Exception("Elastic rotational stiffness Kr must be a finite number.");
                }

                if (kr < 0.0)
                {
                    throw new Exception("Elastic rotational stiffness Kr cannot be negative.");
                }

                result[i] = kr;
            }

            return result;
        }

        /// <summary>
        /// Each spring adds to the diagonal of the node's own DOF. At a hinge, the rotational
        /// spring therefore acts on the rotation used by the element to the node's left.
        /// </summary>
        private static void AddElasticSupportStiffnessesToGlobalK(
            double[,] K,
            BeamBoundary boundary,
            int nNodes,
            int dofPerNode)
        {
            double[] verticalSpring = BuildVerticalSpringStiffnessByNode(boundary, nNodes);
            double[] rotationalSpring = BuildRotationalSpringStiffnessByNode(boundary, nNodes);

            for (int node = 0; node < nNodes; node++)
            {
                if (verticalSpring[node] > 0.0)
                {
                    int dofW = BeamSolver.GetDofIndex(node, 0, dofPerNode);
                    K[dofW, dofW] += verticalSpring[node];
                }

                if (rotationalSpring[node] > 0.0)
                {
                    int dofT = BeamSolver.GetDofIndex(node, 1, dofPerNode);
                    K[dofT, dofT] += rotationalSpring[node];
                }
            }
        }

        /// <summary>
        /// Overwrites the reaction entries at spring DOFs with −k·u. It must run after the K·D − F
        /// pass, or those values would be replaced.
        /// </summary>
        private static void AddElasticSupportReactionsToResultVector(
            double[] reactions,
            double[] displacements,
            BeamBoundary boundary,
            int nNodes,
            int dofPerNode)
        {
            if (reactions == null || displacements == null)
            {
                return;
            }

            double[] verticalSpring = BuildVerticalSpringStiffnessByNode(boundary, nNodes);
            double[] rotationalSpring = BuildRotationalSpringStiffnessByNode(boundary, nNodes);

            for (int node = 0; node < nNodes; node++)
            {
                if (verticalSpring[node] > 0.0)
                {
                    int dofW = BeamSolver.GetDofIndex(node, 0, dofPerNode);
                    reactions[dofW] = -verticalSpring[node] * displacements[dofW];
                }

                if (rotationalSpring[node] > 0.0)
                {
                    int dofT = BeamSolver.GetDofIndex(node, 1, dofPerNode);
                    reactions[dofT] = -rotationalSpring[node] * displacements[dofT];
                }
            }
        }

        /// <summary>
        /// Returns the free DOFs in ascending order, so the reduced matrix rows line up with
        /// positions in D.
        /// </summary>
        private static int[] GetFreeDofs(int totalDof, HashSet<int> fixedDofs)
        {
            var free = new List<int>();
            for (int i = 0; i < totalDof; i++)
            {
                if (!fixedDofs.Contains(i))
                {
                    free.Add(i);
                }
            }

            return free.ToArray();
        }

        /// <summary>
        /// Gathers the rows and columns listed in dofs; a symmetric K gives a symmetric result.
        /// </summary>
        internal static double[,] ExtractSubMatrix(double[,] K, int[] dofs)
        {
            int n = dofs.Length;
            var S = new double[n, n];

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    S[i, j] = K[dofs[i], dofs[j]];
                }
            }

            return S;
        }

        internal static double[] ExtractSubVector(double[] F, int[] dofs)
        {
            var v = new double[dofs.Length];
            for (int i = 0; i < dofs.Length; i++)
            {
                v[i] = F[dofs[i]];
            }

            return v;
        }

        /// <summary>
        /// Factors A = L·Lᵀ reading only the lower triangle, so A must be symmetric. A pivot at or
        /// below eps throws, which flags a mechanism or missing restraint. An empty system returns
        /// an empty array.
        /// </summary>
        internal static double[] SolveLinearSystemCholesky(double[,] A, double[] b)
        {
            int n = b.Length;

            if (A.GetLength(0) != n || A.GetLength(1) != n)
            {
                throw new ArgumentException("Matrix A must be square and match b length.");
            }

            var Lc = new double[n, n];

            double diagMax = 0.0;
            for (int i = 0; i < n; i++)
            {
                diagMax = Math.Max(diagMax, Math.Abs(A[i, i]));
            }

            // The threshold is relative to the largest diagonal: for example, diagMax = 1e6 gives
            // eps = 1e-6.
            double eps = Math.Max(1e-18, 1e-12 * diagMax);

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j <= i; j++)
                {
                    double sum = A[i, j];
                    for (int k = 0; k < j; k++)
                    {
                        sum -= Lc[i, k] * Lc[j, k];
                    }

                    if (i == j)
                    {
                        if (sum <= eps)
                        {
                            throw new Exception("Stiffness matrix is not positive definite (unstable / insufficient restraints).");
                        }

                        Lc[i, j] = Math.Sqrt(sum);
                    }
                    else
                    {
                        Lc[i, j] = sum / Lc[j, j];
                    }
                }
            }

            // Forward substitution solves L·y = b.
            var y = new double[n];
            for (int i = 0; i < n; i++)
            {
                double sum = b[i];
                for (int k = 0; k < i; k++)
                {
                    sum -= Lc[i, k] * y[k];
                }

                y[i] = sum / Lc[i, i];
            }

            // Back substitution solves Lᵀ·x = y; reading Lc[k, i] accesses the transpose without
            // building it.
            var x = new double[n];
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = y[i];
                for (int k = i + 1; k < n; k++)
                {
                    sum -= Lc[k, i] * x[k];
                }

                x[i] = sum / Lc[i, i];
            }

            return x;
        }
    }
}
