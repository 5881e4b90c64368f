/*
 * Turns a frame model into displacements, member end forces and support reactions in one call to
 * Solve. Solve first checks the model and its references. It gathers every problem into one
 * message and returns unsolved before any matrix is built. Each member then gets a local stiffness
 * and a consistent load vector, has its released rotations condensed out, and is rotated to global
 * axes. It is then scattered into one dense system together with the nodal loads. SolveSystem
 * solves that system over the unfixed directions, and the same assembled matrix and load vector
 * later give the reactions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FemBeam.FrameEngine.Core;

namespace FemBeam.FrameEngine.Analysis
{
    /// <summary>
    /// Linear static analysis of a plane frame by the direct stiffness method.
    ///
    /// Each node has three degrees of freedom in global axes: Ux, Uz (Z up) and Ry (anticlockwise).
    /// Members are Euler-Bernoulli frame elements (axial force, shear force and bending moment) with
    /// optional moment releases at their ends. Member loads become consistent nodal loads; supports
    /// fix a direction or hold it by a spring. A direction without any stiffness is held at zero when
    /// no load acts along it (e.g. the sway of a frame loaded only vertically); if a load acts along
    /// it the frame is a mechanism and the result is not solved.
    /// </summary>
    public sealed class FrameSolver2D
    {
        /// <summary>
        /// The global index of direction d of the node at list position i is i·3 + d, e.g. Ry of
        /// the node at position 2 is 8.
        /// </summary>
        private const int DofPerNode = 3;

        /// <summary>
        /// Per-member working data: node list positions (not ids), geometry, the local 6×6
        /// stiffness in the order [u1, w1, θ1, u2, w2, θ2], the summed fixed-end loads and the
        /// released local indices.
        /// </summary>
        private sealed class Element
        {
            public FrameMember Member;
            public int StartIndex;
            public int EndIndex;
            public double Length;
            public double Cos;
            public double Sin;
            /// <summary>
            /// Kept uncondensed; Condense and EndForces both read it and neither changes it.
            /// </summary>
            public double[,] K;
            /// <summary>
            /// Starts at zero and AddMemberLoad adds into it, so several loads on one member sum.
            /// </summary>
            public double[] F0 = new double[6];
            /// <summary>
            /// Holds 2 (start rotation), 5 (end rotation), both or neither.
            /// </summary>
            public int[] Released;
        }

        public FrameResult Solve(FrameModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            var result = new FrameResult { Model = model };
            // Problems are gathered instead of thrown so that one call reports every input error
            // together.
            var problems = new List<string>();

            // Maps node ids to their position in model.Nodes; that position, not the id, fixes the
            // DOF numbering. On a duplicate id the first node keeps the mapping.
            var indexByNodeId = new Dictionary<int, int>();
            for (int i = 0; i < model.Nodes.Count; i++)
            {
                if (indexByNodeId.ContainsKey(model.Nodes[i].Id))
                    problems.Add($"Node id {model.Nodes[i].Id} is used twice.");
                else
                    indexByNodeId[model.Nodes[i].Id] = i;
            }

            var elements = new Dictionary<int, Element>();
            foreach (FrameMember member in model.Members)
            {
                // CreateElement records its own problem and returns null, and the duplicate-id
                // check runs after it, so the first valid member with an id is kept.
                Element element = CreateElement(member, model, indexByNodeId, problems);
                if (element == null) continue;
                if (elements.ContainsKey(member.Id))
                    problems.Add($"Member id {member.Id} is used twice.");
                else
                    elements[member.Id] = element;
            }

            foreach (FrameMemberLoad load in model.MemberLoads)
            {
                // A load on a member that CreateElement rejected also fails this lookup and adds a
                // second message.
                if (elements.TryGetValue(load.MemberId, out Element element))
                    AddMemberLoad(element, load);
                else
                    problems.Add($"A member load refers to member {load.MemberId}, which is not in the model.");
            }

            // Three directions per node give a dense n×n system, e.g. 10 nodes give a 30×30
            // matrix.
            int n = model.Nodes.Count * DofPerNode;
            var stiffness = new double[n, n];
            var loads = new double[n];

            foreach (FrameNodalLoad load in model.NodalLoads)
            {
                if (!indexByNodeId.TryGetValue(load.NodeId, out int index))
                {
                    problems.Add($"A nodal load refers to node {load.NodeId}, which is not in the model.");
                    continue;
                }

                // Added, not assigned, so several nodal loads on one node sum.
                loads[index * DofPerNode] += load.Fx;
                loads[index * DofPerNode + 1] += load.Fz;
                loads[index * DofPerNode + 2] += load.My;
            }

            // A fixed direction is dropped from the solve entirely, so it wins over any spring
            // another support puts on it. Springs on the same direction add up.
            var fixedDof = new bool[n];
            var springs = new double[n];
            // A SortedSet reports each supported node once, ordered by id, even when several
            // supports name it.
            var supportedNodes = new SortedSet<int>();
            foreach (FrameSupport support in model.Supports)
            {
                if (!indexByNodeId.TryGetValue(support.NodeId, out int index))
                {
                    problems.Add($"A support refers to node {support.NodeId}, which is not in the model.");
                    continue;
                }

                supportedNodes.Add(support.NodeId);
                ApplyRestraint(support.Ux, support.Kx, index * DofPerNode, fixedDof, springs, support.NodeId, "Ux", problems);
                ApplyRestraint(support.Uz, support.Kz, index * DofPerNode + 1, fixedDof, springs, support.NodeId, "Uz", problems);
                ApplyRestraint(support.Ry, support.Kr, index * DofPerNode + 2, fixedDof, springs, support.NodeId, "Ry", problems);
            }

            // Leaves Displacements as its empty default, since nothing is assembled.
            if (problems.Count > 0)
            {
                result.Solved = false;
                result.Summary = "Frame not solved: " + string.Join(" ", problems);
                return result;
            }

            foreach (Element element in elements.Values)
            {
                // The condensed local stiffness k and loads f are rotated to global axes as Tᵀ·k·T
                // and Tᵀ·f. The element loads are work-equivalent nodal loads, so they add to the
                // applied nodal loads.
                Condense(element, out double[,] kc, out double[] fc);
                double[,] t = Transformation(element);
                double[,] kg = Multiply(Transpose(t), Multiply(kc, t));
                double[] fg = Multiply(Transpose(t), fc);
                int[] map = DofMap(element);
                for (int a = 0; a < 6; a++)
                {
                    loads[map[a]] += fg[a];
                    for (int b = 0; b < 6; b++)
                        stiffness[map[a], map[b]] += kg[a, b];
                }
            }

            // The returned vector has every direction; fixed and held ones are zero.
            double[] u = SolveSystem(stiffness, springs, fixedDof, loads, out List<int> heldDofs, out List<int> mechanismDofs);
            if (mechanismDofs.Count > 0)
            {
                result.Solved = false;
                result.Summary = "Frame not solved: it is a mechanism; the load acts along " +
                                 string.Join(", ", mechanismDofs.Select(d => DofName(model, d))) +
                                 ", which nothing holds.";
                return result;
            }

            result.Displacements = u;
            for (int i = 0; i < model.Nodes.Count; i++)
            {
                result.NodeDisplacements.Add(new NodeDisplacement
                {
                    NodeId = model.Nodes[i].Id,
                    Ux = u[i * DofPerNode],
                    Uz = u[i * DofPerNode + 1],
                    Ry = u[i * DofPerNode + 2]
                });
            }

            foreach (FrameMember member in model.Members)
            {
                // Reached only with no problems, so every member has an element under its id.
                Element element = elements[member.Id];
                result.MemberResults.Add(new MemberResult
                {
                    MemberId = member.Id,
                    StartNodeId = member.StartNodeId,
                    EndNodeId = member.EndNodeId,
                    Length = element.Length,
                    AngleDeg = Math.Atan2(element.Sin, element.Cos) * 180.0 / Math.PI,
                    LocalEndForces = EndForces(element, u)
                });
            }

            foreach (int nodeId in supportedNodes)
            {
                int index = indexByNodeId[nodeId];
                var reaction = new SupportReaction { NodeId = nodeId };
                double[] r = new double[DofPerNode];
                for (int d = 0; d < DofPerNode; d++)
                {
                    int dof = index * DofPerNode + d;
                    // Unrestrained directions of a supported node keep a reaction of 0.
                    if (!fixedDof[dof] && springs[dof] <= 0.0) continue;
                    // The reaction is the stiffness row times u minus the total load, member
                    // equivalents included. For a fixed direction the row still holds the member
                    // stiffness, since fixing only removed it from the solve. Springs were added
                    // only inside SolveSystem, so at a spring direction this gives −k·u, e.g. k =
                    // 1000 and u = −0.002 give +2.
                    double sum = -loads[dof];
                    for (int c = 0; c < n; c++)
                        sum += stiffness[dof, c] * u[c];
                    r[d] = sum;
                }

                reaction.Fx = r[0];
                reaction.Fz = r[1];
                reaction.My = r[2];
                result.SupportReactions.Add(reaction);
            }

            // Mechanism cases returned earlier, so held directions are the only unfixed ones
            // without a solved value.
            int freeCount = fixedDof.Count(f => !f) - heldDofs.Count;
            result.Solved = true;
            result.Summary = string.Format(CultureInfo.InvariantCulture,
                "Solved: {0} node(s), {1} member(s), {2} free degree(s) of freedom.",
                model.Nodes.Count, model.Members.Count, freeCount);
            if (heldDofs.Count > 0)
            {
                result.Summary += " Held at zero (no stiffness, no load): " +
                                  string.Join(", ", heldDofs.Select(d => DofName(model, d))) + ".";
            }

            return result;
        }

        private static Element CreateElement(FrameMember member, FrameModel model, Dictionary<int, int> indexByNodeId, List<string> problems)
        {
            if (!indexByNodeId.TryGetValue(member.StartNodeId, out int i) || !indexByNodeId.TryGetValue(member.EndNodeId, out int j))
            {
                problems.Add($"Member {member.Id} refers to a node that is not in the model.");
                return null;
            }

            FrameNode a = model.Nodes[i];
            FrameNode b = model.Nodes[j];
            double dx = b.X - a.X;
            double dz = b.Z - a.Z;
            double length = Math.Sqrt(dx * dx + dz * dz);
            if (length <= 1e-9)
            {
                problems.Add($"Member {member.Id} has no length.");
                return null;
            }

            if (!(member.E > 0.0) || !(member.A > 0.0) || !(member.I > 0.0))
            {
                problems.Add($"Member {member.Id} needs positive E, A and I.");
                return null;
            }

            // Axial terms EA/L sit on local indices 0 and 3. The Euler-Bernoulli bending block
            // goes to indices 1, 2, 4 and 5 through w, with no axial-bending coupling. E.g. L = 2
            // and EI = 8 give 12EI/L³ = 12, 6EI/L² = 12, 4EI/L = 16 and 2EI/L = 8.
            double ea = member.E * member.A / length;
            double ei = member.E * member.I;
            double l2 = length * length;
            double l3 = l2 * length;
            var k = new double[6, 6];
            k[0, 0] = ea; k[0, 3] = -ea; k[3, 0] = -ea; k[3, 3] = ea;
            int[] w = { 1, 2, 4, 5 };
            double[,] kb =
            {
                { 12.0 * ei / l3, 6.0 * ei / l2, -12.0 * ei / l3, 6.0 * ei / l2 },
                { 6.0 * ei / l2, 4.0 * ei / length, -6.0 * ei / l2, 2.0 * ei / length },
                { -12.0 * ei / l3, -6.0 * ei / l2, 12.0 * ei / l3, -6.0 * ei / l2 },
                { 6.0 * ei / l2, 2.0 * ei / length, -6.0 * ei / l2, 4.0 * ei / length }
            };
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    k[w[r], w[c]] = kb[r, c];

            // Released rotations are handled later by condensation; the uncondensed k is stored
            // here.
            var released = new List<int>();
            if (member.ReleaseStartRy) released.Add(2);
            if (member.ReleaseEndRy) released.Add(5);

            return new Element
            {
                Member = member,
                StartIndex = i,
                EndIndex = j,
                Length = length,
                Cos = dx / length,
                Sin = dz / length,
                K = k,
                Released = released.ToArray()
            };
        }

        /// <summary>Adds the consistent nodal loads (local axes) of a linearly varying partial line load.</summary>
        private static void AddMemberLoad(Element element, FrameMemberLoad load)
        {
            // Ratios are clamped to the member. A reversed range swaps both ratios and end values,
            // so the load keeps its shape, and a range no wider than 1e-12 adds nothing.
            double r0 = NetFxCompat.Clamp(load.StartRatio, 0.0, 1.0);
            double r1 = NetFxCompat.Clamp(load.EndRatio, 0.0, 1.0);
            double qx0 = load.QxStart, qz0 = load.QzStart, qx1 = load.QxEnd, qz1 = load.QzEnd;
            if (r1 < r0)
            {
                Swap(ref r0, ref r1);
                Swap(ref qx0, ref qx1);
                Swap(ref qz0, ref qz1);
            }

            if (r1 - r0 <= 1e-12) return;

            double c = element.Cos, s = element.Sin, length = element.Length;
            // Three-point Gauss-Legendre on [−1, 1] is mapped to [r0, r1] by mid + half·point. It
            // is exact up to degree 5, and cubic shapes times a linear load are degree 4, so the
            // integral is exact.
            double[] points = { -Math.Sqrt(0.6), 0.0, Math.Sqrt(0.6) };
            double[] weights = { 5.0 / 9.0, 8.0 / 9.0, 5.0 / 9.0 };
            double mid = 0.5 * (r0 + r1), half = 0.5 * (r1 - r0);

            for (int g = 0; g < 3; g++)
            {
                double xi = mid + half * points[g];
                // xi is the position along the whole member; t is the position within the loaded
                // part, 0 at r0 and 1 at r1.
                double t = (xi - r0) / (r1 - r0);
                double qx = qx0 + (qx1 - qx0) * t;
                double qz = qz0 + (qz1 - qz0) * t;
                // Rotates global components into local axes, e.g. for a member pointing up (c = 0,
                // s = 1) global (1, 0) becomes local (0, −1). The intensity is still integrated
                // over the member length.
                if (load.ReferenceFrame == MemberLoadReferenceFrame.Global)
                {
                    double gx = qx, gz = qz;
                    qx = c * gx + s * gz;
                    qz = -s * gx + c * gz;
                }

                // The weight times half maps the Gauss interval onto the ratio range, and length
                // turns ratios into length.
                double dx = weights[g] * half * length;
                double xi2 = xi * xi, xi3 = xi2 * xi;
                // Axial shapes are linear; transverse shapes are Hermite cubics. E.g. a uniform
                // full-length qz = q gives F0[1] = F0[4] = qL/2, F0[2] = qL²/12 and F0[5] =
                // −qL²/12.
                element.F0[0] += (1.0 - xi) * qx * dx;
                element.F0[3] += xi * qx * dx;
                element.F0[1] += (1.0 - 3.0 * xi2 + 2.0 * xi3) * qz * dx;
                element.F0[2] += length * (xi - 2.0 * xi2 + xi3) * qz * dx;
                element.F0[4] += (3.0 * xi2 - 2.0 * xi3) * qz * dx;
                element.F0[5] += length * (xi3 - xi2) * qz * dx;
            }
        }

        /// <summary>Statically condenses the released end rotations out of the local stiffness and loads.</summary>
        private static void Condense(Element element, out double[,] kc, out double[] fc)
        {
            // Clones, so the element keeps its uncondensed K and F0 for EndForces.
            kc = (double[,])element.K.Clone();
            fc = (double[])element.F0.Clone();
            int[] rel = element.Released;
            if (rel.Length == 0) return;

            // Computes kc = K − K[:,r]·K[r,r]⁻¹·K[r,:] and fc = f − K[:,r]·K[r,r]⁻¹·f[r]. Released
            // rows and columns become zero, so the member adds no stiffness to that node's
            // rotation. E.g. a released start turns the end term 4EI/L into 3EI/L, and a uniform
            // load's end moment −qL²/12 into −qL²/8.
            double[,] inv = InverseSmall(element.K, rel);
            for (int a = 0; a < 6; a++)
            {
                for (int p = 0; p < rel.Length; p++)
                {
                    double kaInv = 0.0;
                    for (int q = 0; q < rel.Length; q++)
                        kaInv += element.K[a, rel[q]] * inv[q, p];
                    // A zero product adds nothing to this row.
                    if (kaInv == 0.0) continue;
                    for (int b = 0; b < 6; b++)
                        kc[a, b] -= kaInv * element.K[rel[p], b];
                    fc[a] -= kaInv * element.F0[rel[p]];
                }
            }
        }

        /// <summary>Local end forces acting on the member: k·u − f0, released rotations recovered first.</summary>
        private static double[] EndForces(Element element, double[] u)
        {
            int[] map = DofMap(element);
            var ug = new double[6];
            for (int a = 0; a < 6; a++) ug[a] = u[map[a]];
            // The node rotation at a released end is not the member's own end rotation.
            double[] ul = Multiply(Transformation(element), ug);

            int[] rel = element.Released;
            if (rel.Length > 0)
            {
                // Recovers the released rotations from their own rows, K[r,r]·θr = f0[r] −
                // K[r,other]·u[other], which makes the released end moments come out zero.
                double[,] inv = InverseSmall(element.K, rel);
                var rhs = new double[rel.Length];
                for (int p = 0; p < rel.Length; p++)
                {
                    rhs[p] = element.F0[rel[p]];
                    for (int b = 0; b < 6; b++)
                    {
                        // Released indices are the unknowns, so they stay out of the right-hand
                        // side.
                        if (Array.IndexOf(rel, b) < 0)
                            rhs[p] -= element.K[rel[p], b] * ul[b];
                    }
                }

                for (int p = 0; p < rel.Length; p++)
                {
                    ul[rel[p]] = 0.0;
                    for (int q = 0; q < rel.Length; q++)
                        ul[rel[p]] += inv[p, q] * rhs[q];
                }
            }

            double[] f = Multiply(element.K, ul);
            for (int a = 0; a < 6; a++) f[a] -= element.F0[a];
            return f;
        }

        /// <summary>
        /// Solves (K + springs) u = F over the directions that are not fixed, by symmetric Gaussian
        /// elimination. A direction whose pivot vanishes has no stiffness left: it is held at zero
        /// when the load along it is nil, and reported as a mechanism otherwise.
        /// </summary>
        private static double[] SolveSystem(double[,] stiffness, double[] springs, bool[] fixedDof, double[] loads,
            out List<int> heldDofs, out List<int> mechanismDofs)
        {
            int n = loads.Length;
            heldDofs = new List<int>();
            mechanismDofs = new List<int>();
            // Only unfixed directions enter the reduced system. Springs are added to its diagonal
            // only here.
            int[] free = Enumerable.Range(0, n).Where(d => !fixedDof[d]).ToArray();
            int m = free.Length;
            var a = new double[m, m];
            var b = new double[m];
            var diagonal = new double[m];
            for (int r = 0; r < m; r++)
            {
                for (int c = 0; c < m; c++)
                    a[r, c] = stiffness[free[r], free[c]];
                a[r, r] += springs[free[r]];
                b[r] = loads[free[r]];
                diagonal[r] = a[r, r];
            }

            // Copies are taken before elimination so the residuals of held directions use the
            // unreduced equations.
            double[,] original = (double[,])a.Clone();
            double[] originalLoads = (double[])b.Clone();
            double maxDiagonal = diagonal.Length == 0 ? 0.0 : diagonal.Max(Math.Abs);
            var held = new bool[m];

            for (int p = 0; p < m; p++)
            {
                double pivot = a[p, p];
                // A pivot below 1e-10 of its starting diagonal or below 1e-14 of the largest
                // diagonal counts as no stiffness left. A zero or negative pivot also lands here.
                // The row is not eliminated and its x stays 0.
                if (pivot <= 1e-10 * Math.Abs(diagonal[p]) || pivot <= 1e-14 * maxDiagonal)
                {
                    held[p] = true;
                    continue;
                }

                for (int r = p + 1; r < m; r++)
                {
                    double factor = a[r, p] / pivot;
                    if (factor == 0.0) continue;
                    for (int c = p + 1; c < m; c++)
                        a[r, c] -= factor * a[p, c];
                    b[r] -= factor * b[p];
                }
            }

            var x = new double[m];
            for (int p = m - 1; p >= 0; p--)
            {
                if (held[p]) continue;
                double sum = b[p];
                for (int c = p + 1; c < m; c++)
                {
                    // Held directions enter back substitution as zero.
                    if (!held[c]) sum -= a[p, c] * x[c];
                }

                x[p] = sum / a[p, p];
            }

            double maxLoad = originalLoads.Length == 0 ? 0.0 : originalLoads.Max(Math.Abs);
            for (int p = 0; p < m; p++)
            {
                if (!held[p]) continue;
                // The residual is the held direction's original equation evaluated at the
                // solution. E.g. zero stiffness with load 0 gives residual 0 and is held. Load 5
                // gives −5, beyond 1e-6 × 5, so it is a mechanism. The 1e-9 floor covers an
                // all-zero load vector.
                double residual = -originalLoads[p];
                for (int c = 0; c < m; c++)
                    residual += original[p, c] * x[c];
                if (Math.Abs(residual) > 1e-6 * Math.Max(maxLoad, 1e-9))
                    mechanismDofs.Add(free[p]);
                else
                    heldDofs.Add(free[p]);
            }

            var u = new double[n];
            for (int p = 0; p < m; p++) u[free[p]] = x[p];
            return u;
        }

        private static void ApplyRestraint(RestraintKind kind, double k, int dof, bool[] fixedDof, double[] springs,
            int nodeId, string direction, List<string> problems)
        {
            // Any other restraint kind leaves the direction unrestrained.
            if (kind == RestraintKind.Fixed)
            {
                fixedDof[dof] = true;
            }
            else if (kind == RestraintKind.Elastic)
            {
                if (k > 0.0)
                    springs[dof] += k;
                else
                    problems.Add($"The elastic support {direction} at node {nodeId} needs a positive spring stiffness.");
            }
        }

        private static string DofName(FrameModel model, int dof)
        {
            string[] names = { "Ux", "Uz", "Ry" };
            // dof / 3 is the node position and dof % 3 the direction, e.g. dof 7 is Uz of the node
            // at position 2.
            return names[dof % DofPerNode] + " of node " + model.Nodes[dof / DofPerNode].Id;
        }

        private static int[] DofMap(Element element)
        {
            // E.g. start position 1 and end position 4 give 3, 4, 5, 12, 13 and 14.
            int i = element.StartIndex * DofPerNode, j = element.EndIndex * DofPerNode;
            return new[] { i, i + 1, i + 2, j, j + 1, j + 2 };
        }

        private static double[,] Transformation(Element element)
        {
            double c = element.Cos, s = element.Sin;
            // Block-diagonal rotation, local = T·global, with rotations unchanged. T is
            // orthogonal, so Tᵀ maps back.
            var t = new double[6, 6];
            for (int o = 0; o < 6; o += 3)
            {
                t[o, o] = c; t[o, o + 1] = s;
                t[o + 1, o] = -s; t[o + 1, o + 1] = c;
                t[o + 2, o + 2] = 1.0;
            }

            return t;
        }

        /// <summary>Inverse of the 1x1 or 2x2 block of k on the given indices.</summary>
        private static double[,] InverseSmall(double[,] k, int[] idx)
        {
            // Released holds only 2 and 5, whose diagonal entries are 4EI/L, so the 2×2
            // determinant is 16 − 4 = 12 (EI/L)².
            if (idx.Length == 1)
                return new[,] { { 1.0 / k[idx[0], idx[0]] } };

            double a = k[idx[0], idx[0]], b = k[idx[0], idx[1]], c = k[idx[1], idx[0]], d = k[idx[1], idx[1]];
            double det = a * d - b * c;
            return new[,] { { d / det, -b / det }, { -c / det, a / det } };
        }

        private static double[,] Transpose(double[,] m)
        {
            int rows = m.GetLength(0), cols = m.GetLength(1);
            var t = new double[cols, rows];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    t[c, r] = m[r, c];
            return t;
        }

        private static double[,] Multiply(double[,] x, double[,] y)
        {
            int rows = x.GetLength(0), inner = x.GetLength(1), cols = y.GetLength(1);
            var p = new double[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int k = 0; k < inner; k++)
                {
                    double v = x[r, k];
                    // Skipping zeros saves work on the sparse rotation matrix.
                    if (v == 0.0) continue;
                    for (int c = 0; c < cols; c++)
                        p[r, c] += v * y[k, c];
                }

            return p;
        }

        private static double[] Multiply(double[,] x, double[] v)
        {
            int rows = x.GetLength(0), cols = x.GetLength(1);
            var p = new double[rows];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    p[r] += x[r, c] * v[c];
            return p;
        }

        private static void Swap(ref double a, ref double b)
        {
            double t = a;
            a = b;
            b = t;
        }
    }
}
