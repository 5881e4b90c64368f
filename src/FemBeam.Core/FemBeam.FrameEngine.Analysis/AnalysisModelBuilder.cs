/*
 * Produces a separate finite-element analysis copy of a 2D frame model (X/Z coordinates) and
 * leaves the caller's model untouched, because every step works on clones. Build runs up to three
 * optional steps in a fixed order on the shared analysis copy: merge coincident nodes, add nodes
 * where members cross, then split each member at every node lying on it and split its member loads
 * to match. The order matters because intersection nodes must already exist for the split step to
 * cut members at them. Every step appends to one shared diagnostics list, and the result also
 * carries counts and a map from new member IDs to drawing member IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FemBeam.FrameEngine.Core;

namespace FemBeam.FrameEngine.Analysis
{
    /// <summary>
    /// Builds a separate analysis model from the editable drawing model.
    ///
    /// - coincident nodes are merged into one analysis node
    /// - crossing members create virtual FEM nodes
    /// - every member is split at all nodes lying on it
    /// - loads and supports are remapped to the analysis nodes
    ///
    /// The drawing model is never changed by this class.
    /// </summary>
    public sealed class AnalysisModelBuilder
    {
        /// <summary>
        /// Works on two independent clones, so neither the returned DrawingModel nor the
        /// AnalysisModel is the caller's instance. A null options argument means all steps run with
        /// the default tolerance.
        /// </summary>
        public AnalysisModelBuildResult Build(FrameModel drawingModel, AnalysisModelBuildOptions options = null)
        {
            if (drawingModel == null) throw new ArgumentNullException(nameof(drawingModel));
            options = options ?? new AnalysisModelBuildOptions();

            var result = new AnalysisModelBuildResult
            {
                DrawingModel = CloneModel(drawingModel),
                AnalysisModel = CloneModel(drawingModel),
                Options = options,
                DrawingNodeCount = drawingModel.Nodes.Count,
                DrawingMemberCount = drawingModel.Members.Count
            };

            var model = result.AnalysisModel;
            // The tolerance is floored at 1e-12, so a zero or negative Tolerance still lets
            // exactly coincident points match.
            double tol = Math.Max(options.Tolerance, 1e-12);

            if (options.MergeCoincidentNodes)
            {
                result.MergedNodeCount = MergeCoincidentNodes(model, tol, result.Diagnostics);
            }

            if (options.CreateIntersectionNodes)
            {
                result.CreatedIntersectionNodeCount = CreateIntersectionNodes(model, tol, result.Diagnostics);
            }

            // With splitting disabled, member IDs stay unchanged and AnalysisMemberSourceMemberId
            // stays empty.
            if (options.SplitMembersAtNodes)
            {
                var split = SplitMembersAtExistingNodes(model, tol, result.Diagnostics);
                result.CreatedMemberSegmentCount = split.CreatedMemberSegmentCount;
                result.SplitMemberLoadCount = split.SplitMemberLoadCount;
                result.AnalysisMemberSourceMemberId = split.SourceMemberByAnalysisMemberId;
            }

            // The analysis counts are read after all steps, while the drawing counts were taken
            // from the input before any step ran.
            result.AnalysisNodeCount = model.Nodes.Count;
            result.AnalysisMemberCount = model.Members.Count;
            // Summary reads the counts set above, so this entry must be added last. Inserting at
            // index 0 puts it ahead of the per-step diagnostics.
            result.Diagnostics.Insert(0, new AnalysisModelDiagnostic
            {
                Code = "ANALYSIS-MODEL",
                Message = result.Summary
            });

            return result;
        }

        /// <summary>
        /// Builds a deep copy by creating new node, member, support and load objects. Only the
        /// properties assigned here are carried over, and source must not be null.
        /// </summary>
        public static FrameModel CloneModel(FrameModel source)
        {
            return new FrameModel
            {
                Name = source.Name,
                Nodes = source.Nodes.Select(n => new FrameNode
                {
                    Id = n.Id,
                    Name = n.Name,
                    X = n.X,
                    Z = n.Z
                }).ToList(),
                Members = source.Members.Select(m => new FrameMember
                {
                    Id = m.Id,
                    Name = m.Name,
                    StartNodeId = m.StartNodeId,
                    EndNodeId = m.EndNodeId,
                    E = m.E,
                    A = m.A,
                    I = m.I,
                    ProfileName = m.ProfileName,
                    ReleaseStartRy = m.ReleaseStartRy,
                    ReleaseEndRy = m.ReleaseEndRy
                }).ToList(),
                Supports = source.Supports.Select(s => new FrameSupport
                {
                    NodeId = s.NodeId,
                    Ux = s.Ux,
                    Uz = s.Uz,
                    Ry = s.Ry,
                    Kx = s.Kx,
                    Kz = s.Kz,
                    Kr = s.Kr
                }).ToList(),
                NodalLoads = source.NodalLoads.Select(l => new FrameNodalLoad
                {
                    NodeId = l.NodeId,
                    Fx = l.Fx,
                    Fz = l.Fz,
                    My = l.My,
                    LoadCase = l.LoadCase
                }).ToList(),
                MemberLoads = source.MemberLoads.Select(l => new FrameMemberLoad
                {
                    MemberId = l.MemberId,
                    QxStart = l.QxStart,
                    QzStart = l.QzStart,
                    QxEnd = l.QxEnd,
                    QzEnd = l.QzEnd,
                    StartRatio = l.StartRatio,
                    EndRatio = l.EndRatio,
                    ReferenceFrame = l.ReferenceFrame,
                    LoadCase = l.LoadCase
                }).ToList()
            };
        }

        /// <summary>
        /// Nodes are visited in ascending Id order and each one is compared only with nodes already
        /// kept, so in any cluster the lowest Id survives. Matching is greedy rather than
        /// transitive. With tol 1e-7 and nodes at X = 0, 0.8e-7 and 1.6e-7, the second node maps to
        /// the first, but the third is 1.6e-7 from the first and survives.
        /// </summary>
        private static int MergeCoincidentNodes(FrameModel model, double tol, List<AnalysisModelDiagnostic> diagnostics)
        {
            var survivors = new List<FrameNode>();
            // Maps every node Id, kept or merged, to its surviving Id. References to Ids outside
            // the node list fail the lookup below and keep their value.
            var replacement = new Dictionary<int, int>();
            int merged = 0;

            foreach (var node in model.Nodes.OrderBy(n => n.Id).ToList())
            {
                // A linear scan over the kept nodes makes this step quadratic in the node count.
                FrameNode existing = survivors.FirstOrDefault(r => Distance(r.X, r.Z, node.X, node.Z) <= tol);
                if (existing == null)
                {
                    survivors.Add(node);
                    replacement[node.Id] = node.Id;
                }
                else
                {
                    replacement[node.Id] = existing.Id;
                    merged++;
                    diagnostics.Add(new AnalysisModelDiagnostic
                    {
                        Code = "MERGE-NODE",
                        Message = $"Node {node.Id} coincides with node {existing.Id} and is mapped to node {existing.Id}."
                    });
                }
            }

            // Member ends are rewired to the surviving nodes. A member whose two ends merge into
            // one node becomes zero-length; the split step finds no cut points for it and drops
            // it.
            foreach (var m in model.Members)
            {
                if (replacement.TryGetValue(m.StartNodeId, out int s)) m.StartNodeId = s;
                if (replacement.TryGetValue(m.EndNodeId, out int e)) m.EndNodeId = e;
            }

            // Several supports or nodal loads can now point to the same node. They are left as
            // separate entries.
            foreach (var support in model.Supports)
            {
                if (replacement.TryGetValue(support.NodeId, out int n)) support.NodeId = n;
            }

            foreach (var load in model.NodalLoads)
            {
                if (replacement.TryGetValue(load.NodeId, out int n)) load.NodeId = n;
            }

            // Member loads refer to member IDs, not node IDs, so they need no remapping here.
            model.Nodes = survivors.OrderBy(n => n.Id).ToList();
            return merged;
        }

        /// <summary>
        /// Tests every pair of members once, which is quadratic in the member count. A crossing
        /// gets a new node only when it lies strictly inside both members. Members are not cut
        /// here; the split step later finds the new node on both members.
        /// </summary>
        private static int CreateIntersectionNodes(FrameModel model, double tol, List<AnalysisModelDiagnostic> diagnostics)
        {
            var nodeById = model.Nodes.ToDictionary(n => n.Id, n => n);
            var intersections = new List<(double x, double z, int memberA, int memberB)>();

            for (int i = 0; i < model.Members.Count; i++)
            {
                var a = model.Members[i];
                // Members whose end node IDs are missing from the node list are skipped.
                if (!nodeById.TryGetValue(a.StartNodeId, out FrameNode a1)) continue;
                if (!nodeById.TryGetValue(a.EndNodeId, out FrameNode a2)) continue;

                for (int j = i + 1; j < model.Members.Count; j++)
                {
                    var b = model.Members[j];
                    if (!nodeById.TryGetValue(b.StartNodeId, out FrameNode b1)) continue;
                    if (!nodeById.TryGetValue(b.EndNodeId, out FrameNode b2)) continue;

                    if (!TrySegmentIntersection(
                        a1.X, a1.Z, a2.X, a2.Z,
                        b1.X, b1.Z, b2.X, b2.Z,
                        out double x, out double z,
                        out double ta, out double tb))
                    {
                        continue;
                    }

                    // Ignore endpoint connections. Those are handled by node merge/split.
                    if (ta <= tol || ta >= 1.0 - tol || tb <= tol || tb >= 1.0 - tol)
                        continue;

                    // Several member pairs crossing at one point give one entry, which records the
                    // first pair found.
                    if (intersections.Any(p => Distance(p.x, p.z, x, z) <= tol))
                        continue;

                    // The pair IDs are kept only for the diagnostic message.
                    intersections.Add((CleanCoordinate(x), CleanCoordinate(z), a.Id, b.Id));
                }
            }

            int created = 0;
            foreach (var p in intersections)
            {
                // If a node already sits at the crossing, no node is added; the split step will
                // still cut both members there.
                if (model.Nodes.Any(n => Distance(n.X, n.Z, p.x, p.z) <= tol))
                    continue;

                int id = model.NextNodeId();
                model.Nodes.Add(new FrameNode
                {
                    Id = id,
                    Name = $"FEM{id}",
                    X = p.x,
                    Z = p.z
                });
                created++;

                diagnostics.Add(new AnalysisModelDiagnostic
                {
                    Code = "FEM-INTERSECTION",
                    Message = $"Created temporary FEM node {id} at X={p.x:0.###}, Z={p.z:0.###} for members {p.memberA} and {p.memberB}."
                });
            }

            return created;
        }

        /// <summary>
        /// Carries the split step's counts and the new-to-source member ID map back to Build.
        /// </summary>
        private sealed class SplitResult
        {
            public int CreatedMemberSegmentCount { get; set; }
            public int SplitMemberLoadCount { get; set; }
            public Dictionary<int, int> SourceMemberByAnalysisMemberId { get; set; } = new Dictionary<int, int>();
        }

        /// <summary>
        /// Rebuilds the member list from scratch and numbers new members from 1 in ascending order
        /// of the old member Id. New IDs can therefore equal unrelated old IDs, which is why the
        /// source map is returned. Members whose end nodes are missing are dropped, and their loads
        /// with them.
        /// </summary>
        private static SplitResult SplitMembersAtExistingNodes(FrameModel model, double tol, List<AnalysisModelDiagnostic> diagnostics)
        {
            var nodeById = model.Nodes.ToDictionary(n => n.Id, n => n);
            var oldMembers = model.Members.ToList();
            var oldLoads = model.MemberLoads.ToList();
            var oldToNewSegments = new Dictionary<int, List<(int memberId, double s0, double s1)>>();
            var sourceByNew = new Dictionary<int, int>();
            var newMembers = new List<FrameMember>();
            int nextMemberId = 1;
            int created = 0;

            foreach (var member in oldMembers.OrderBy(m => m.Id))
            {
                if (!nodeById.TryGetValue(member.StartNodeId, out FrameNode a)) continue;
                if (!nodeById.TryGetValue(member.EndNodeId, out FrameNode b)) continue;

                var cut = new List<(FrameNode node, double t)>();
                // Every node is tested, including the member's own end nodes, which give t = 0 and
                // t = 1. For a member from (0,0) to (10,0) with a node at X = 4, the cut list is t
                // = 0, 0.4, 1.
                foreach (var node in model.Nodes)
                {
                    if (TryPointOnSegmentParameter(node.X, node.Z, a.X, a.Z, b.X, b.Z, tol, out double t))
                        cut.Add((node, t));
                }

                // Sorts the cut points along the member and keeps the first entry for each node
                // Id.
                cut = cut.OrderBy(x => x.t).GroupBy(x => x.node.Id).Select(g => g.First()).ToList();
                var segments = new List<(int memberId, double s0, double s1)>();

                for (int i = 0; i < cut.Count - 1; i++)
                {
                    int nodeA = cut[i].node.Id;
                    int nodeB = cut[i + 1].node.Id;
                    double t0 = cut[i].t;
                    double t1 = cut[i + 1].t;
                    // Skips pairs with no length between them, such as two distinct nodes
                    // projecting to the same t when merging was off.
                    if (nodeA == nodeB || Math.Abs(t1 - t0) <= 1e-12) continue;

                    int newId = nextMemberId++;
                    // With more than two cut points, pieces are named with a 1-based suffix, e.g.
                    // "-FEM1" and "-FEM2". The start release goes only to the first piece and the
                    // end release only to the piece ending at the last cut point.
                    newMembers.Add(new FrameMember
                    {
                        Id = newId,
                        Name = cut.Count > 2 ? $"{member.Name}-FEM{i + 1}" : member.Name,
                        StartNodeId = nodeA,
                        EndNodeId = nodeB,
                        E = member.E,
                        A = member.A,
                        I = member.I,
                        ProfileName = member.ProfileName,
                        ReleaseStartRy = (i == 0 && member.ReleaseStartRy),
                        ReleaseEndRy = (i == cut.Count - 2 && member.ReleaseEndRy)
                    });
                    // The segment keeps its span [t0, t1] as fractions of the drawing member's
                    // length for the load split.
                    segments.Add((newId, t0, t1));
                    sourceByNew[newId] = member.Id;
                    created++;
                }

                if (segments.Count > 1)
                {
                    diagnostics.Add(new AnalysisModelDiagnostic
                    {
                        Code = "SPLIT-MEMBER",
                        Message = $"Drawing member {member.Id} is represented by {segments.Count} analysis segment(s)."
                    });
                }

                oldToNewSegments[member.Id] = segments;
            }

            model.Members = newMembers;
            // Loads are split only after every member's segments are known, and they are read from
            // the snapshot taken before the member list was replaced.
            var splitLoads = SplitMemberLoads(oldLoads, oldToNewSegments, diagnostics, out int splitLoadCount);
            model.MemberLoads = splitLoads;

            return new SplitResult
            {
                CreatedMemberSegmentCount = created,
                SplitMemberLoadCount = splitLoadCount,
                SourceMemberByAnalysisMemberId = sourceByNew
            };
        }

        /// <summary>
        /// Maps each drawing-member load onto the segments it overlaps. Intensities are
        /// interpolated linearly, with the Start values at the smaller ratio r0 and the End values
        /// at the larger ratio r1. Loads on members with no segments are dropped.
        /// </summary>
        private static List<FrameMemberLoad> SplitMemberLoads(
            List<FrameMemberLoad> oldLoads,
            Dictionary<int, List<(int memberId, double s0, double s1)>> oldToNewSegments,
            List<AnalysisModelDiagnostic> diagnostics,
            out int splitLoadCount)
        {
            var result = new List<FrameMemberLoad>();
            splitLoadCount = 0;

            foreach (var load in oldLoads)
            {
                if (!oldToNewSegments.TryGetValue(load.MemberId, out var segments) || segments.Count == 0)
                    continue;

                double r0 = NetFxCompat.Clamp(Math.Min(load.StartRatio, load.EndRatio), 0.0, 1.0);
                double r1 = NetFxCompat.Clamp(Math.Max(load.StartRatio, load.EndRatio), 0.0, 1.0);
                // A load whose ratio range has no length after clamping to [0, 1] is dropped.
                if (r1 <= r0 + 1e-12) continue;

                int before = result.Count;
                foreach (var seg in segments)
                {
                    double a = Math.Max(seg.s0, r0);
                    double b = Math.Min(seg.s1, r1);
                    // Segments overlapping the load by no more than 1e-10 of the member length get
                    // no piece.
                    if (b <= a + 1e-10) continue;

                    // Trace: a load from 0.2 to 0.8 with Qz 10 to 40 on segments (0, 0.4) and
                    // (0.4, 1). The first piece covers 0.2 to 0.4, giving Qz 10 to 20 and local
                    // ratios 0.5 to 1. The second covers 0.4 to 0.8, giving Qz 20 to 40 and local
                    // ratios 0 to about 0.667.
                    double lerpA = (a - r0) / (r1 - r0);
                    double lerpB = (b - r0) / (r1 - r0);

                    double qxA = Lerp(load.QxStart, load.QxEnd, lerpA);
                    double qzA = Lerp(load.QzStart, load.QzEnd, lerpA);
                    double qxB = Lerp(load.QxStart, load.QxEnd, lerpB);
                    double qzB = Lerp(load.QzStart, load.QzEnd, lerpB);

                    // Local ratios rescale the overlap from drawing-member fractions to fractions
                    // of this segment.
                    double denom = seg.s1 - seg.s0;
                    result.Add(new FrameMemberLoad
                    {
                        MemberId = seg.memberId,
                        QxStart = qxA,
                        QzStart = qzA,
                        QxEnd = qxB,
                        QzEnd = qzB,
                        StartRatio = denom > 1e-12 ? NetFxCompat.Clamp((a - seg.s0) / denom, 0.0, 1.0) : 0.0,
                        EndRatio = denom > 1e-12 ? NetFxCompat.Clamp((b - seg.s0) / denom, 0.0, 1.0) : 1.0,
                        ReferenceFrame = load.ReferenceFrame,
                        LoadCase = load.LoadCase
                    });
                }

                // The count adds the resulting pieces, and only for loads cut into more than one
                // piece; a load split into three adds 3.
                int added = result.Count - before;
                if (added > 1)
                {
                    splitLoadCount += added;
                    diagnostics.Add(new AnalysisModelDiagnostic
                    {
                        Code = "SPLIT-LOAD",
                        Message = $"Member load on drawing member {load.MemberId} is represented by {added} analysis load segment(s)."
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Projects the point onto the segment to get its parameter t (0 at the start, 1 at the
        /// end). It accepts the point only if it lies within tol of that foot point, and returns t
        /// clamped to [0, 1]. Segments shorter than tol are rejected.
        /// </summary>
        private static bool TryPointOnSegmentParameter(
            double px, double pz,
            double x1, double z1, double x2, double z2,
            double tol,
            out double t)
        {
            t = 0.0;
            double dx = x2 - x1;
            double dz = z2 - z1;
            double len2 = dx * dx + dz * dz;
            if (len2 <= tol * tol) return false;

            t = ((px - x1) * dx + (pz - z1) * dz) / len2;
            // This range check compares t, a fraction of the length, with tol. The distance check
            // below uses tol as a length.
            if (t < -tol || t > 1.0 + tol) return false;

            double ix = x1 + t * dx;
            double iz = z1 + t * dz;
            if (Distance(px, pz, ix, iz) > tol) return false;

            t = NetFxCompat.Clamp(t, 0.0, 1.0);
            return true;
        }

        /// <summary>
        /// Solves the two parametric lines with 2D cross products; ta and tb are the fractions
        /// along A and B. Example: A from (0,0) to (2,0) and B from (1,-1) to (1,1) give denom 4,
        /// ta = tb = 0.5 and the point (1,0).
        /// </summary>
        private static bool TrySegmentIntersection(
            double ax1, double az1, double ax2, double az2,
            double bx1, double bz1, double bx2, double bz2,
            out double x, out double z,
            out double ta, out double tb)
        {
            x = z = ta = tb = 0.0;
            double dax = ax2 - ax1;
            double daz = az2 - az1;
            double dbx = bx2 - bx1;
            double dbz = bz2 - bz1;

            double denom = Cross(dax, daz, dbx, dbz);
            // Parallel or collinear pairs report no crossing, so overlapping collinear members get
            // no intersection node from this test.
            if (Math.Abs(denom) < 1e-12) return false;

            double sx = bx1 - ax1;
            double sz = bz1 - az1;
            ta = Cross(sx, sz, dbx, dbz) / denom;
            tb = Cross(sx, sz, dax, daz) / denom;
            // The fixed 1e-9 slack admits crossings at or just past the ends; the caller filters
            // those with its own tolerance.
            if (ta < -1e-9 || ta > 1.0 + 1e-9 || tb < -1e-9 || tb > 1.0 + 1e-9)
                return false;

            x = ax1 + ta * dax;
            z = az1 + ta * daz;
            return true;
        }

        /// <summary>
        /// Z-component of the 2D cross product. It is zero for parallel vectors, and its sign gives
        /// their orientation.
        /// </summary>
        private static double Cross(double ax, double az, double bx, double bz)
        {
            return ax * bz - az * bx;
        }

        private static double Distance(double x1, double z1, double x2, double z2)
        {
            double dx = x2 - x1;
            double dz = z2 - z1;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Returns a at t = 0 and b at t = 1; t is not clamped.
        /// </summary>
        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        private static double CleanCoordinate(double value)
        {
            // Snaps values within 1e-10 of zero to exactly 0, so a computed crossing on an axis is
            // stored as 0 rather than as a tiny residue.
            return Math.Abs(value) < 1e-10 ? 0.0 : value;
        }
    }

    /// <summary>
    /// The three flags switch the Build steps on or off independently, and all default to on.
    /// </summary>
    public sealed class AnalysisModelBuildOptions
    {
        /// <summary>Distance tolerance. Use very small value for precision but enough for coordinate rounding.</summary>
        public double Tolerance { get; set; } = 1e-7;
        public bool MergeCoincidentNodes { get; set; } = true;
        public bool CreateIntersectionNodes { get; set; } = true;
        public bool SplitMembersAtNodes { get; set; } = true;
    }

    public sealed class AnalysisModelDiagnostic
    {
        public string Code { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Omits the "Code: " prefix when Code is blank.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Code) ? Message : $"{Code}: {Message}";
        }
    }

    /// <summary>
    /// The drawing counts describe the input before any step; the analysis counts describe the
    /// final analysis model.
    /// </summary>
    public sealed class AnalysisModelBuildResult
    {
        public int DrawingNodeCount { get; set; }
        public int DrawingMemberCount { get; set; }
        public int AnalysisNodeCount { get; set; }
        public int AnalysisMemberCount { get; set; }
        public int MergedNodeCount { get; set; }
        public int CreatedIntersectionNodeCount { get; set; }
        public int CreatedMemberSegmentCount { get; set; }
        public int SplitMemberLoadCount { get; set; }
        public FrameModel DrawingModel { get; set; } = new FrameModel();
        public FrameModel AnalysisModel { get; set; } = new FrameModel();
        public AnalysisModelBuildOptions Options { get; set; } = new AnalysisModelBuildOptions();
        public List<AnalysisModelDiagnostic> Diagnostics { get; set; } = new List<AnalysisModelDiagnostic>();

        /// <summary>Analysis member ID -> source drawing member ID.</summary>
        public Dictionary<int, int> AnalysisMemberSourceMemberId { get; set; } = new Dictionary<int, int>();

        /// <summary>
        /// Recomputed on every read from the current property values.
        /// </summary>
        public string Summary =>
            $"Analysis model: {DrawingNodeCount} drawing node(s), {DrawingMemberCount} drawing member(s) -> " +
            $"{AnalysisNodeCount} analysis node(s), {AnalysisMemberCount} analysis member(s). " +
            $"Merged nodes: {MergedNodeCount}; FEM intersection nodes: {CreatedIntersectionNodeCount}; " +
            $"member segments: {CreatedMemberSegmentCount}; split member loads: {SplitMemberLoadCount}.";
    }
}
