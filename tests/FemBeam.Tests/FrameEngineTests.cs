/*
 * These tests build small frames in code, solve them and compare the results with closed-form
 * values. Each frame-solving test fills a FrameModel with nodes, members, supports and loads,
 * passes it to FrameSolver2D.Solve, and reads SupportReactions, MemberResults and
 * NodeDisplacements from the FrameResult. The last test first passes the model through
 * AnalysisModelBuilder, which merges nodes, adds intersection nodes and splits members and their
 * loads into a new model. It then solves that model. The helpers number nodes from 1 in the order
 * they are given, so the node ids in each test follow the order of the coordinates.
 */
using System.Linq;
using FemBeam.FrameEngine.Analysis;
using FemBeam.FrameEngine.Core;
using Xunit;

namespace FemBeam.Tests
{
    public class FrameEngineTests
    {
        private const double E = 2.1e8, A = 53.8e-4, I = 8356e-8;

        private static FrameModel Model(params (double x, double z)[] nodes)
        {
            var model = new FrameModel();
            for (int i = 0; i < nodes.Length; i++)
                model.Nodes.Add(new FrameNode { Id = i + 1, X = nodes[i].x, Z = nodes[i].z });
            return model;
        }

        /// <summary>
        /// The area can be overridden so that a test can make axial strain negligible without
        /// changing the bending stiffness.
        /// </summary>
        private static FrameMember Member(int id, int a, int b, double area = A) =>
            new FrameMember { Id = id, Name = "M" + id, StartNodeId = a, EndNodeId = b, E = E, A = area, I = I };

        private static FrameSupport Support(int node, RestraintKind ux, RestraintKind uz, RestraintKind ry) =>
            new FrameSupport { NodeId = node, Ux = ux, Uz = uz, Ry = ry };

        /// <summary>
        /// Single throws if the node has no reaction or more than one, so a missing support
        /// reaction fails the test.
        /// </summary>
        private static SupportReaction At(FrameResult r, int node) => r.SupportReactions.Single(x => x.NodeId == node);

        [Fact]
        public void ProppedCantileverGivesTextbookReactionsUnderLineAndPointLoad()
        {
            const double L = 6.0, q = 10.0, P = 40.0;
            // Node 2 at midspan splits the span into two members, so the point load acts at a node
            // and the line load is given once per member.
            var model = Model((0, 0), (L / 2, 0), (L, 0));
            model.Members.Add(Member(1, 1, 2));
            model.Members.Add(Member(2, 2, 3));
            model.Supports.Add(Support(1, RestraintKind.Fixed, RestraintKind.Fixed, RestraintKind.Fixed));
            model.Supports.Add(Support(3, RestraintKind.Free, RestraintKind.Fixed, RestraintKind.Free));
            model.MemberLoads.Add(new FrameMemberLoad { MemberId = 1, QzStart = -q, QzEnd = -q, StartRatio = 0, EndRatio = 1 });
            model.MemberLoads.Add(new FrameMemberLoad { MemberId = 2, QzStart = -q, QzEnd = -q, StartRatio = 0, EndRatio = 1 });
            model.NodalLoads.Add(new FrameNodalLoad { NodeId = 2, Fz = -P });

            FrameResult r = new FrameSolver2D().Solve(model);

            Assert.True(r.Solved, r.Summary);
            // UDL: RB = 3qL/8, MA = qL²/8; midspan point load: RB = 5P/16, MA = 3PL/16.
            Assert.Equal(3 * q * L / 8 + 5 * P / 16, At(r, 3).Fz, 6);
            Assert.Equal(5 * q * L / 8 + 11 * P / 16, At(r, 1).Fz, 6);
            Assert.Equal(q * L * L / 8 + 3 * P * L / 16, At(r, 1).My, 6);
            Assert.Equal(0.0, At(r, 1).Fx, 9);
            Assert.Equal(q * L * L / 8 + 3 * P * L / 16, r.MemberResults.Single(m => m.MemberId == 1).LocalEndForces[2], 6);
        }

        [Fact]
        public void FixedPortalFrameUnderHorizontalLoadGivesTextbookMoments()
        {
            // Equal I, h = L, axial strain made negligible: base moments 2Hh/7, knee moments 3Hh/14.
            const double h = 4.0, H = 10.0;
            // The frame is square, with columns 1→2 and 4→3 both running upward from their base.
            // An area of 1.0 m² makes EA very large compared with EI, so the frame behaves almost
            // as if its members were axially rigid.
            var model = Model((0, 0), (0, h), (h, h), (h, 0));
            model.Members.Add(Member(1, 1, 2, 1.0));
            model.Members.Add(Member(2, 2, 3, 1.0));
            model.Members.Add(Member(3, 4, 3, 1.0));
            model.Supports.Add(Support(1, RestraintKind.Fixed, RestraintKind.Fixed, RestraintKind.Fixed));
            model.Supports.Add(Support(4, RestraintKind.Fixed, RestraintKind.Fixed, RestraintKind.Fixed));
            model.NodalLoads.Add(new FrameNodalLoad { NodeId = 2, Fx = H });

            FrameResult r = new FrameSolver2D().Solve(model);

            Assert.True(r.Solved, r.Summary);
            // Both bases together resist H, so their horizontal reactions add up to −10. The value
            // for each base is checked only to two decimals, because axial strain is small but not
            // zero.
            Assert.Equal(-H, At(r, 1).Fx + At(r, 4).Fx, 9);
            Assert.Equal(-H / 2, At(r, 1).Fx, 2);
            // 2Hh/7 = 80/7 ≈ 11.43 kNm at each base. The vertical reaction at node 4 is then (Hh −
            // 2·2Hh/7)/L = 3H/7 ≈ 4.29 kN.
            Assert.Equal(2 * H * h / 7, At(r, 1).My, 2);
            Assert.Equal(2 * H * h / 7, At(r, 4).My, 2);
            Assert.Equal(3 * H * h / 7 / h, At(r, 4).Fz, 2);
            // The knee moment 3Hh/14 ≈ 8.57 kNm is read at index 5, the end-node moment of column
            // 1. It is compared as an absolute value, so its sign does not matter.
            Assert.Equal(3 * H * h / 14, System.Math.Abs(r.MemberResults.Single(m => m.MemberId == 1).LocalEndForces[5]), 2);
            Assert.True(r.NodeDisplacements.Single(d => d.NodeId == 2).Ux > 0);
        }

        [Fact]
        public void ReleasesSpringsAndMechanismsFollowTheirRules()
        {
            const double L = 5.0, P = 12.0, k = 2000.0;

            // A hinge at the member end over a fixed support behaves as the roller of a propped cantilever.
            var hinged = Model((0, 0), (L, 0));
            // ReleaseEndRy frees the rotation at node 2 for this member only. The support stays
            // fully fixed, so the moment reaction there must come out as zero.
            hinged.Members.Add(new FrameMember { Id = 1, StartNodeId = 1, EndNodeId = 2, E = E, A = A, I = I, ReleaseEndRy = true });
            hinged.Supports.Add(Support(1, RestraintKind.Fixed, RestraintKind.Fixed, RestraintKind.Fixed));
            hinged.Supports.Add(Support(2, RestraintKind.Fixed, RestraintKind.Fixed, RestraintKind.Fixed));
            hinged.MemberLoads.Add(new FrameMemberLoad { MemberId = 1, QzStart = -4, QzEnd = -4, StartRatio = 0, EndRatio = 1, ReferenceFrame = MemberLoadReferenceFrame.Local });
            FrameResult h = new FrameSolver2D().Solve(hinged);
            // 3·4·5/8 = 7.5 kN, the propped-cantilever roller reaction for a 4 kN/m load on 5 m.
            Assert.Equal(3 * 4 * L / 8, At(h, 2).Fz, 6);
            Assert.Equal(0.0, At(h, 2).My, 6);
            Assert.Equal(0.0, h.MemberResults[0].LocalEndForces[5], 6);

            // A cantilever on a tip spring: deflection P / (k + 3EI/L³), the spring takes k·deflection.
            var sprung = Model((0, 0), (L, 0));
            sprung.Members.Add(Member(1, 1, 2));
            sprung.Supports.Add(Support(1, RestraintKind.Fixed, RestraintKind.Fixed, RestraintKind.Fixed));
            sprung.Supports.Add(new FrameSupport { NodeId = 2, Uz = RestraintKind.Elastic, Kz = k });
            sprung.NodalLoads.Add(new FrameNodalLoad { NodeId = 2, Fz = -P });
            FrameResult s = new FrameSolver2D().Solve(sprung);
            // 3EI/L³ = 3·2.1e8·8356e-8/125 ≈ 421.1 kN/m, so delta ≈ 12/2421.1 ≈ 4.96 mm. The
            // spring then takes about 2000·0.00496 ≈ 9.91 kN.
            double delta = P / (k + 3 * E * I / (L * L * L));
            // NodeDisplacements is indexed by position, so this check relies on node 2 being the
            // second entry.
            Assert.Equal(-delta, s.NodeDisplacements[1].Uz, 9);
            Assert.Equal(k * delta, At(s, 2).Fz, 6);

            // Two rollers: vertical load alone is carried (sway held), a horizontal load is a mechanism.
            var rollers = Model((0, 0), (L, 0));
            rollers.Members.Add(Member(1, 1, 2));
            rollers.Supports.Add(Support(1, RestraintKind.Free, RestraintKind.Fixed, RestraintKind.Free));
            rollers.Supports.Add(Support(2, RestraintKind.Free, RestraintKind.Fixed, RestraintKind.Free));
            rollers.NodalLoads.Add(new FrameNodalLoad { NodeId = 1, Fz = -P });
            // The same model is reused below: each Add changes it in place, so every later solve
            // also carries the earlier loads and supports.
            Assert.True(new FrameSolver2D().Solve(rollers).Solved);
            rollers.NodalLoads.Add(new FrameNodalLoad { NodeId = 2, Fx = P });
            FrameResult m = new FrameSolver2D().Solve(rollers);
            Assert.False(m.Solved);
            Assert.Contains("mechanism", m.Summary);

            // This adds a second support entry for node 1 with an elastic Ux and no stiffness set.
            // The solve is expected to be refused with a message about spring stiffness.
            rollers.Supports.Add(new FrameSupport { NodeId = 1, Ux = RestraintKind.Elastic });
            Assert.Contains("positive spring stiffness", new FrameSolver2D().Solve(rollers).Summary);
        }

        [Fact]
        public void AnalysisModelBuilderSplitsMembersAsItsOptionsSay()
        {
            // Beam 0..6 with a support node at x = 2 lying on it and a post crossing it at x = 4,
            // a duplicate node at the beam end, and a line load over x = 1..5.
            var model = Model((0, 0), (6, 0), (2, 0), (4, -1), (4, 1), (6, 0));
            model.Members.Add(Member(1, 1, 2));
            model.Members.Add(Member(2, 4, 5));
            model.Supports.Add(Support(3, RestraintKind.Free, RestraintKind.Fixed, RestraintKind.Free));
            model.Supports.Add(Support(6, RestraintKind.Fixed, RestraintKind.Fixed, RestraintKind.Free));
            model.MemberLoads.Add(new FrameMemberLoad { MemberId = 1, QzStart = -6, QzEnd = -6, StartRatio = 1.0 / 6, EndRatio = 5.0 / 6 });

            AnalysisModelBuildResult full = new AnalysisModelBuilder().Build(model);
            // The beam splits at x = 2 and x = 4, giving 3 parts, and the post splits at its
            // crossing, giving 2, for 5 members. The load over x = 1..5 covers the parts 0–2, 2–4
            // and 4–6, so it becomes 3 loads.
            Assert.Equal(1, full.MergedNodeCount);
            Assert.Equal(1, full.CreatedIntersectionNodeCount);
            Assert.Equal(5, full.AnalysisMemberCount);
            Assert.Equal(3, full.SplitMemberLoadCount);
            // The loaded lengths are 1 + 2 + 1 = 4 m, so splitting keeps the loaded length of the
            // original load.
            Assert.Equal(4, full.AnalysisModel.MemberLoads.Sum(l => (l.EndRatio - l.StartRatio) * Length(full.AnalysisModel, l.MemberId)), 9);
            // The support given on node 6 must end up on node 2 after the merge. The unchanged
            // member count of the input model shows that Build writes its result into a separate
            // model.
            Assert.Equal(2, full.AnalysisModel.Supports.Single(s => s.Ux == RestraintKind.Fixed).NodeId);
            Assert.Equal(2, model.Members.Count);

            FrameResult r = new FrameSolver2D().Solve(full.AnalysisModel);
            // 6 kN/m over 4 m gives 24 kN. This total is the check that the split loads still
            // carry the full load.
            Assert.Equal(24.0, r.SupportReactions.Sum(x => x.Fz), 6);

            AnalysisModelBuildResult plain = new AnalysisModelBuilder().Build(model, new AnalysisModelBuildOptions
            {
                MergeCoincidentNodes = false,
                CreateIntersectionNodes = false
            });
            // Without merging or intersections, the beam splits only at node 3. Node 6 sits at the
            // beam's end and adds no split, so there are 2 beam parts plus the post, and the load
            // falls on 2 parts.
            Assert.Equal(3, plain.AnalysisMemberCount);
            Assert.Equal(2, plain.SplitMemberLoadCount);
            Assert.Equal(2, new AnalysisModelBuilder().Build(model, new AnalysisModelBuildOptions { SplitMembersAtNodes = false }).AnalysisMemberCount);
        }

        private static double Length(FrameModel m, int memberId)
        {
            FrameMember member = m.Members.Single(x => x.Id == memberId);
            // Single throws if the member or either end node is missing, so a broken reference in
            // the built model fails the length sum above.
            FrameNode a = m.Nodes.Single(n => n.Id == member.StartNodeId), b = m.Nodes.Single(n => n.Id == member.EndNodeId);
            return System.Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Z - a.Z) * (b.Z - a.Z));
        }
    }
}
