/*
 * Checks the beam solvers against closed-form statics. Each test builds a beam through Solve:
 * nodes from the span lengths, supports, optional vertical and rotational springs, internal
 * hinges, and a uniform load split per element. It then runs either BeamSolver or
 * TimoshenkoBeamSolver on the same input. Node, Sagging and Reaction read the result at a
 * position, so the asserts can name metres instead of node indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FemBeam.Analysis;
using FemBeam.CoreModel;
using FemBeam.Solver;
using Xunit;

namespace FemBeam.Tests
{
    public class BeamSolverTests
    {
        private const double E = 2.1e8;      // kN/m²
        private const double I = 8.356e-5;   // IPE 300, m⁴
        private const double Q = 10.0;       // kN/m

        // Builds the mesh and loads as MainWindow does: nodes from BuildNodeXMulti, the UDL cut into
        // one DistLoad an element, supports put on the nearest node.
        private static BeamResult Solve(double[] spans, double[] supportX, SupportType type0, double q,
            List<PointLoad> points = null, double[] kz = null, double[] kr = null, int[] hinges = null,
            double[] extraX = null, bool timoshenko = false, double iy = I, double az = 0.0)
        {
            // Extra positions beyond the beam add no node: in the first test 9.0 lies past the 6 m
            // span, and the last node stays at 6.0.
            double[] x = BeamSolver.BuildNodeXMulti(spans, 0.5, extraX ?? new double[0]);
            var boundary = new BeamBoundary { NodeSupports = new SupportType[x.Length] };
            for (int i = 0; i < supportX.Length; i++)
                boundary.NodeSupports[BeamSolver.FindNodeIndexAtX(x, supportX[i])] = i == 0 ? type0 : SupportType.Pinned;
            // The spring sits at the one node nearest kz[0], with stiffness kz[1]; every other
            // node gets zero.
            if (kz != null) { boundary.VerticalSpringStiffnesses = new double[x.Length]; boundary.VerticalSpringStiffnesses[BeamSolver.FindNodeIndexAtX(x, kz[0])] = kz[1]; }
            // The rotational spring always acts at node 0, the first node of the beam.
            if (kr != null) { boundary.RotationalSpringStiffnesses = new double[x.Length]; boundary.RotationalSpringStiffnesses[0] = kr[0]; }
            var dist = new List<DistLoad>();
            // With q equal to zero no DistLoad is added. Otherwise each element carries q over its
            // whole length, from local 0 to its own length.
            for (int e = 0; e < x.Length - 1 && q != 0.0; e++)
                dist.Add(new DistLoad { ElementIndex = e, XStart = 0, XEnd = x[e + 1] - x[e], qStart = q, qEnd = q, Type = "G" });
            double[] ie = Enumerable.Repeat(iy, x.Length - 1).ToArray();
            var hingeNodes = (hinges ?? new int[0]).Select(h => BeamSolver.FindNodeIndexAtX(x, h)).ToList();
            // The Timoshenko path takes G = E/2.6, the shear modulus for a Poisson ratio of 0.3,
            // and gives every element the same shear area az.
            return timoshenko
                ? TimoshenkoBeamSolver.SolveBeam(spans.Sum(), 0, E, E / 2.6, ie, Enumerable.Repeat(az, x.Length - 1).ToArray(), 0, 0, 0, x, points, dist, boundary, hingeNodes)
                : BeamSolver.SolveBeam(spans.Sum(), 0, E, ie, 0, 0, 0, x, points, dist, boundary, hingeNodes);
        }

        private static int Node(BeamResult r, double x) => BeamSolver.FindNodeIndexAtX(r.NodeX, x);
        private static double Sagging(BeamResult r, double x) => -r.Elements[Node(r, x)].M1;
        private static double Reaction(BeamResult r, double x) => r.Reactions[BeamSolver.GetDofIndex(Node(r, x), 0, 2)];

        [Fact]
        public void SimplySupportedUdlGivesStaticsAndElasticDeflection()
        {
            // A Simple support restrains the deflection as a Pinned one does.
            BeamResult r = Solve(new[] { 6.0 }, new[] { 0.0, 6.0 }, SupportType.Simple, Q, extraX: new[] { 2.25, 3.0, 9.0 });

            Assert.Equal(14, r.NodeX.Length);                   // 0.5 m grid between 0, 2.25, 3 and 6
            Assert.Contains(2.25, r.NodeX);
            Assert.Equal(6.0, r.NodeX.Last());
            Assert.Equal(Q * 6 / 2, Reaction(r, 0), 6);
            Assert.Equal(Q * 6 / 2, Reaction(r, 6), 6);
            Assert.Equal(Q * 36 / 8, Sagging(r, 3), 6);
            Assert.Equal(Q * 36 / 8, r.Elements[Node(r, 3) - 1].M2, 6);
            // D holds two values per node, with the deflection at the even index, negative
            // downward: 5·10·6⁴/(384·17547.6) ≈ 0.00962 m.
            Assert.Equal(-5 * Q * Math.Pow(6, 4) / (384 * E * I), r.D[2 * Node(r, 3)], 9);
            // Shear just left of 1.5 m is the reaction less the load so far: 30 − 10·1.5 = 15 kN.
            Assert.Equal(15.0, ShearEvaluator.EvaluateShearGlobal(r, 1.5, 2, 0, CutSide.Left), 6);
        }

        [Fact]
        public void PointLoadFollowsLeverRule()
        {
            // On the 0.5 m grid element 4 starts at 2 m, so XLocal 0 puts the load at that node.
            var p = new List<PointLoad> { new PointLoad { ElementIndex = 4, XLocal = 0.0, P = 12.0 } }; // x = 2 m
            BeamResult r = Solve(new[] { 6.0 }, new[] { 0.0, 6.0 }, SupportType.Pinned, 0.0, p);

            // By the lever rule the reactions are 12·4/6 = 8 kN and 12·2/6 = 4 kN, and the moment
            // under the load is 16 kNm.
            Assert.Equal(8.0, Reaction(r, 0), 6);
            Assert.Equal(4.0, Reaction(r, 6), 6);
            Assert.Equal(12.0 * 2 * 4 / 6, Sagging(r, 2), 6);
            Assert.Equal(-12.0 * 4 * 16 / (3 * E * I * 6), r.D[2 * Node(r, 2)], 9);
            // The shear jumps by the 12 kN load at 2 m, so the cut side picks +8 or −4.
            Assert.Equal(8.0, ShearEvaluator.EvaluateShearGlobal(r, 2.0, 2, 0, CutSide.Left), 6);
            Assert.Equal(-4.0, ShearEvaluator.EvaluateShearGlobal(r, 2.0, 2, 0, CutSide.Right), 6);
        }

        [Fact]
        public void InternalHingeCarriesNoMomentAndUnstableBeamIsRefused()
        {
            // Cantilever 0-4 clamped at 0, hinge at 4, suspended span 4-8 pinned at 8 (Gerber beam), UDL.
            BeamResult r = Solve(new[] { 4.0, 4.0 }, new[] { 0.0, 8.0 }, SupportType.Fixed, Q, hinges: new[] { 4 });

            Assert.True(r.NodeHinges[Node(r, 4)]);
            Assert.Equal(0.0, Sagging(r, 4), 6);
            // The suspended span 4–8 carries qL/2 = 20 kN to each end, and the hinge passes its 20
            // kN to the cantilever. That gives 40 + 20 = 60 kN at the clamp and a clamp moment of
            // −(80 + 80) = −160 kNm.
            Assert.Equal(Q * 4 / 2, Reaction(r, 8), 6);
            Assert.Equal(Q * 4 + Q * 4 / 2, Reaction(r, 0), 6);
            Assert.Equal(-(Q * 16 / 2 + Q * 4 / 2 * 4), Sagging(r, 0), 6);

            // With the clamp replaced by a pin, the hinged beam is a mechanism and solving must
            // fail.
            Assert.ThrowsAny<Exception>(() => Solve(new[] { 4.0, 4.0 }, new[] { 0.0, 8.0 }, SupportType.Pinned, Q, hinges: new[] { 4 }));
        }

        [Fact]
        public void ElasticSpringsShareLoadByStiffnessInBothSolvers()
        {
            // Midspan spring as stiff as the beam itself takes half of a midspan load.
            double k = 48 * E * I / 216.0;
            var p = new List<PointLoad> { new PointLoad { ElementIndex = 6, XLocal = 0.0, P = 20.0 } };
            BeamResult r = Solve(new[] { 6.0 }, new[] { 0.0, 6.0, 3.0 }, SupportType.Pinned, 0.0, p, kz: new[] { 3.0, k });

            Assert.Equal(-10.0 / k, r.D[2 * Node(r, 3)], 9);
            Assert.Equal(10.0, Reaction(r, 3), 6);
            Assert.Equal(5.0, Reaction(r, 0), 6);

            // Fixed end on a rotational spring Kr, pinned far end, UDL: M_A = qL²/8 / (1 + 3EI/(Kr·L)).
            double kr = 3 * E * I / 6.0;
            double expected = -Q * 36 / 8 / 2;
            BeamResult eb = Solve(new[] { 6.0 }, new[] { 0.0, 6.0 }, SupportType.Fixed, Q, kr: new[] { kr });
            // A shear area of 1e3 makes shear strain negligible, so the Timoshenko results match
            // the Euler–Bernoulli ones to 3 decimals.
            BeamResult ts = Solve(new[] { 6.0 }, new[] { 0.0, 6.0 }, SupportType.Fixed, Q, kr: new[] { kr }, timoshenko: true, az: 1e3);
            // Without Kr the clamp is rigid and the propped-cantilever moment is −qL²/8 = −45 kNm.
            BeamResult rigid = Solve(new[] { 6.0 }, new[] { 0.0, 6.0 }, SupportType.Fixed, Q, timoshenko: true, az: 1e3);
            Assert.Equal(expected, Sagging(eb, 0), 6);
            Assert.Equal(expected, Sagging(ts, 0), 3);
            Assert.Equal(-Q * 36 / 8, Sagging(rigid, 0), 3);
            Assert.Equal(expected, PlotMomentHelpers.GetEndMomentsForPlot(eb, MomentSignConvention.AntiClockwisePositive, MomentSignConvention.ClockwisePositive).Mb_start, 6);
        }

        [Fact]
        public void TimoshenkoAddsShearDeflectionForDeepSpansOnly()
        {
            // IPE 600 over 2 m (deep) and IPE 300 over 20 m (slender), UDL, simply supported.
            double iDeep = 9.208e-4, azDeep = 8.378e-3, azSlender = 2.568e-3;
            double Mid(BeamResult r, double x) => r.D[2 * Node(r, x)];

            BeamResult ebDeep = Solve(new[] { 2.0 }, new[] { 0.0, 2.0 }, SupportType.Pinned, Q, iy: iDeep);
            BeamResult tsDeep = Solve(new[] { 2.0 }, new[] { 0.0, 2.0 }, SupportType.Simple, Q, timoshenko: true, iy: iDeep, az: azDeep);
            // The midspan shear deflection of a simple UDL span is qL²/(8·G·Az):
            // 40/(8·8.08e7·8.378e-3) ≈ 7.4e-6 m. Added to the bending deflection of ≈ 1.08e-5 m,
            // the ratio is about 1.69.
            double shear = Q * 4 / (8 * E / 2.6 * azDeep);
            Assert.Equal(Mid(ebDeep, 1) - shear, Mid(tsDeep, 1), 9);
            Assert.True(Mid(tsDeep, 1) / Mid(ebDeep, 1) > 1.5);

            BeamResult ebSlender = Solve(new[] { 20.0 }, new[] { 0.0, 20.0 }, SupportType.Pinned, Q);
            BeamResult tsSlender = Solve(new[] { 20.0 }, new[] { 0.0, 20.0 }, SupportType.Pinned, Q, timoshenko: true, az: azSlender);
            // Over 20 m, shear adds under 0.5 % to the deflection. The moment is unchanged because
            // a simply supported beam is statically determinate.
            Assert.InRange(Mid(tsSlender, 10) / Mid(ebSlender, 10), 1.0, 1.005);
            Assert.Equal(Sagging(ebSlender, 10), Sagging(tsSlender, 10), 6);
        }
    }
}
