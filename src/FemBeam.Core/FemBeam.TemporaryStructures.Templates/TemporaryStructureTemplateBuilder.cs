/*
 * Assembles two-dimensional frame models of a beam propped during construction, driven by a beam
 * description, the temporary-structure settings and one load combination. Build creates the full
 * Stage-2 model, with the upper beam at Z = 0, one or two lower beams below it, vertical props
 * between the levels, supports and factored loads. BuildStage1LowerBeamOnly creates only the lower
 * level(s) with supports and optional loads. Both methods first gather cleaned X stations for
 * nodes, then turn consecutive member stations into beam members. A TemporaryStructureMap records
 * member ids, roles and profiles. The load-copy helpers find members again by name prefix and
 * upper nodes by Z, so names and levels must stay as the node and member stages create them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FemBeam.FrameEngine.Core;
using FemBeam.TemporaryStructures.Input;
using FemBeam.TemporaryStructures.Mapping;

namespace FemBeam.TemporaryStructures.Templates
{
    /// <summary>
    /// Holds no state. Every call starts fresh node and member id counters at 1 and builds a new
    /// FrameModel and map, so separate calls never share ids.
    /// </summary>
    public sealed class TemporaryStructureTemplateBuilder
    {
        /// <summary>
        /// Builds the combination-specific 2D Stage-2 model of the propped structure.
        /// The geometry and props do not depend on the combination, while Stage 2 loads are copied
        /// from the requested combination. Lower-beam loads are added here when the selected
        /// stage mode applies them to Stage 2.
        /// </summary>
        public TemporaryStructureBuildResult Build(
            FemBeamFrameModelDto beam,
            TemporaryStructureInput input,
            FemBeamLoadCombinationDto combination)
        {
            if (beam == null) throw new ArgumentNullException("beam");
            if (input == null) throw new ArgumentNullException("input");
            if (combination == null) throw new ArgumentNullException("combination");

            // Both inputs are normalized before any check or station is read, so the length and
            // prop-count checks below see the normalized values. The input is normalized against
            // the beam length.
            beam.Normalize();
            input.Normalize(beam.Length_m);

            // A length of zero or near zero would collapse all stations onto X = 0, leaving no
            // members to build.
            if (beam.Length_m <= 1e-9)
                throw new InvalidOperationException("Beam length must be positive.");
            // Checked after normalization, so a list that normalization empties still fails here.
            if (input.PropPositions_m.Count == 0)
                throw new InvalidOperationException("At least one temporary prop position is required.");

            FrameModel model = new FrameModel
            {
                Name = "Temporary structure - " + combination.Name
            };

            // Collects the ids, roles and profiles of the members created below, so callers can
            // read results per member group.
            TemporaryStructureMap map = new TemporaryStructureMap();

            // ------------------------------------------------------------
            // Node stage: collect stations and create the upper/lower nodes.
            // ------------------------------------------------------------

            SortedSet<double> xStations = CollectStations(beam, input);
            // Node stations include every load, prop, support and zone position, while member
            // stations are only the beam ends, span boundaries and section-zone ends. Both sets
            // use the same clamp and rounding, so each member station is also a node key.
            SortedSet<double> beamMemberStations = CollectBeamMemberStations(beam);

            // One X-to-node-id lookup per level. Keys are cleaned X values, and later lookups must
            // Clean a position before probing.
            Dictionary<double, int> upperNodeByX = new Dictionary<double, int>();
            Dictionary<double, int> lowerNodeByX = new Dictionary<double, int>();
            Dictionary<double, int> lower2NodeByX = new Dictionary<double, int>();

            // Shared counters passed by ref, so ids keep rising across all levels and member
            // groups. Upper nodes get 1..n, lower nodes n+1..2n, and so on.
            int nextNodeId = 1;
            int nextMemberId = 1;

            // Upper nodes are created first and at Z = 0. AddCombinationLoadsToUpperBeam finds
            // upper nodes by |Z| ≤ 1e-9 and takes the first node per X, so this order keeps the
            // upper node when a lower level also sits at Z = 0.
            AddNodes(model, xStations, upperNodeByX, ref nextNodeId, "U", 0.0);

            if (input.IncludeLowerBeam)
            {
                // The lower level sits Height_m below the upper beam. For example, Height_m = 3
                // places it at Z = -3.
                AddNodes(model, xStations, lowerNodeByX, ref nextNodeId, "L", -input.Height_m);
            }

            if (input.UseTwoStoryPropping)
            {
                // The second lower level sits a further SecondStoryHeight_m down. Height 3 and
                // second-storey height 2.5 give Z = -5.5.
                AddNodes(model, xStations, lower2NodeByX, ref nextNodeId, "L2", -input.Height_m - input.SecondStoryHeight_m);
            }

            // ------------------------------------------------------------
            // Member stage: build upper beam, lower beam(s), props, and
            // supports.
            // ------------------------------------------------------------

            List<double> orderedX = beamMemberStations.ToList();
            // Upper members carry names starting with "Upper". The upper load-copy step selects
            // members by that prefix, so it must run after this call.
            AddUpperBeamMembers(model, map, beam, orderedX, upperNodeByX, ref nextMemberId);

            if (input.IncludeLowerBeam)
            {
                // The trailing true marks the first lower beam. Its members are named "Lower n",
                // and the lower-load helpers select them by the prefix "Lower ".
                AddLowerBeamMembers(model, map, beam, input, orderedX, lowerNodeByX, ref nextMemberId, "Lower", true);
            }

            if (input.UseTwoStoryPropping)
            {
                // False selects the second-lower-beam profile rules and the role text. The
                // "Lower2" prefix keeps these members apart from the "Lower " prefix match.
                AddLowerBeamMembers(model, map, beam, input, orderedX, lower2NodeByX, ref nextMemberId, "Lower2", false);
            }

            // The beam's own profile is resolved first, falling back to the upper-beam section at
            // midspan. That result is passed to the prop catalog as the second argument together
            // with the column profile.
            FemBeamSectionDto propSection = TemporaryPropCatalog.ResolveSection(
                input.ColumnProfile,
                beam.ResolveProfile(input.ColumnProfile, beam.GetUpperBeamSectionAt(0.5 * beam.Length_m)));

            // The first-storey props run from each upper node (start) to the lower node (end) at a
            // prop position. The start release follows the top connection and the end release
            // follows the bottom connection.
            AddPropMembers(
                model,
                map,
                input.PropPositions_m,
                upperNodeByX,
                lowerNodeByX,
                ref nextMemberId,
                propSection,
                namePrefix: "Prop",
                role: "Temporary prop",
                releaseStartRy: input.ColumnTopConnection == ColumnConnectionType.Pinned,
                releaseEndRy: input.ColumnBottomConnection == ColumnConnectionType.Pinned,
                registerAsContactProps: true);

            if (input.UseTwoStoryPropping)
            {
                // The second-storey props run from the first lower level down to the second. They
                // reuse the same section and connection releases, and they are also registered as
                // column members.
                AddPropMembers(
                    model,
                    map,
                    input.PropPositions_m,
                    lowerNodeByX,
                    lower2NodeByX,
                    ref nextMemberId,
                    propSection,
                    namePrefix: "Prop2",
                    role: "Second story prop",
                    releaseStartRy: input.ColumnTopConnection == ColumnConnectionType.Pinned,
                    releaseEndRy: input.ColumnBottomConnection == ColumnConnectionType.Pinned,
                    registerAsContactProps: true);
            }

            // With two-storey propping, both lower levels get the same support layout. The upper
            // beam never gets these supports.
            if (input.UseTwoStoryPropping)
            {
                AddLowerBeamSupports(model, beam, input, lowerNodeByX);
                AddLowerBeamSupports(model, beam, input, lower2NodeByX);
            }
            else
            {
                AddLowerBeamSupports(model, beam, input, lowerNodeByX);
            }

            // Optionally adds the beam's own supports at upper nodes. Supports already on a node
            // are merged rather than duplicated.
            if (input.UseFullSupportsOnUpperBeam)
            {
                AddOriginalUpperBeamSupports(model, beam, upperNodeByX);
            }

            // Runs after all other supports, so an Ux restraint on an existing support node merges
            // into it, for example turning a roller into a pinned support.
            AddUpperBeamHorizontalRestraint(model, input, upperNodeByX);

            // Upper-beam loads are always copied from the combination. Lower-beam loads are added
            // only when the stage rules allow them in Stage 2.
            AddCombinationLoadsToUpperBeam(model, beam, combination);
            if (ShouldApplyLowerLoadsInStage2(input))
            {
                AddLowerBeamLoads(model, beam, input, combination, stageLabel: "Stage 2");
            }

            return new TemporaryStructureBuildResult
            {
                Model = model,
                Map = map
            };
        }

        /// <summary>
        /// Builds the unsupported lower-beam model for Stage 1. Lower-beam point loads are applied
        /// at the lower-beam node at the load position.
        /// </summary>
        public TemporaryStructureBuildResult BuildStage1LowerBeamOnly(
            FemBeamFrameModelDto beam,
            TemporaryStructureInput input,
            FemBeamLoadCombinationDto combination)
        {
            if (beam == null) throw new ArgumentNullException("beam");
            if (input == null) throw new ArgumentNullException("input");
            if (combination == null) throw new ArgumentNullException("combination");

            // Same normalization as Build. This method has no length or prop-count checks, and it
            // creates no upper nodes, props or upper loads.
            beam.Normalize();
            input.Normalize(beam.Length_m);

            FrameModel model = new FrameModel
            {
                Name = "Stage 1 lower beam only - " + combination.Name
            };

            TemporaryStructureMap map = new TemporaryStructureMap();

            SortedSet<double> xStations = CollectStations(beam, input);
            SortedSet<double> beamMemberStations = CollectBeamMemberStations(beam);

            Dictionary<double, int> lowerNodeByX = new Dictionary<double, int>();
            Dictionary<double, int> lower2NodeByX = new Dictionary<double, int>();

            int nextNodeId = 1;
            int nextMemberId = 1;

            // Lower nodes take ids from 1 here because this model has no upper level. Ids
            // therefore do not match the Build model for the same input.
            AddNodes(model, xStations, lowerNodeByX, ref nextNodeId, "L", -input.Height_m);

            if (input.UseTwoStoryPropping)
            {
                AddNodes(model, xStations, lower2NodeByX, ref nextNodeId, "L2", -input.Height_m - input.SecondStoryHeight_m);
            }

            List<double> orderedX = beamMemberStations.ToList();
            // Always builds the first lower beam, whatever IncludeLowerBeam is set to, because
            // this model consists of the lower beam alone.
            AddLowerBeamMembers(model, map, beam, input, orderedX, lowerNodeByX, ref nextMemberId, "Lower", true);

            if (input.UseTwoStoryPropping)
            {
                AddLowerBeamMembers(model, map, beam, input, orderedX, lower2NodeByX, ref nextMemberId, "Lower2", false);
            }

            if (input.UseTwoStoryPropping)
            {
                AddLowerBeamSupports(model, beam, input, lowerNodeByX);
                AddLowerBeamSupports(model, beam, input, lower2NodeByX);
            }
            else
            {
                AddLowerBeamSupports(model, beam, input, lowerNodeByX);
            }

            // The Stage-1 rule ignores UseConstructionStages and looks only at the load mode and
            // the stage mode.
            if (ShouldApplyLowerLoadsInStage1(input))
            {
                AddLowerBeamLoads(model, beam, input, combination, stageLabel: "Stage 1");
            }

            return new TemporaryStructureBuildResult
            {
                Model = model,
                Map = map
            };
        }

        // ------------------------------------------------------------
        // Geometry/model assembly helpers.
        // ------------------------------------------------------------

        private static void AddNodes(
            FrameModel model,
            IEnumerable<double> xStations,
            Dictionary<double, int> nodeByX,
            ref int nextNodeId,
            string prefix,
            double z)
        {
            // Stations arrive in ascending order from a SortedSet, so node ids rise with X within
            // each level. For example, stations {0, 2.5, 6} with prefix "U" give nodes U0, U2.5
            // and U6.
            foreach (double x in xStations)
            {
                int id = nextNodeId++;
                // Overwrites on a repeated key. Set input never repeats a key.
                nodeByX[x] = id;

                model.Nodes.Add(new FrameNode
                {
                    Id = id,
                    Name = prefix + x.ToString("0.###"),
                    X = x,
                    Z = z
                });
            }
        }

        /// <summary>
        /// Creates one member between each pair of consecutive member stations. Its section is
        /// sampled at the segment midpoint, so a section-zone boundary that falls on a station
        /// splits the properties cleanly.
        /// </summary>
        private static void AddUpperBeamMembers(
            FrameModel model,
            TemporaryStructureMap map,
            FemBeamFrameModelDto beam,
            List<double> orderedX,
            Dictionary<double, int> upperNodeByX,
            ref int nextMemberId)
        {
            for (int i = 0; i < orderedX.Count - 1; i++)
            {
                double xStart = orderedX[i];
                double xEnd = orderedX[i + 1];

                // Stations are distinct after rounding, so this only drops segments of about 1e-9
                // m or less. The index i still advances, so member numbers in names can skip a
                // value.
                if (xEnd <= xStart + 1e-9)
                    continue;

                // For example, a segment from 2 to 6 takes the section found at X = 4.
                FemBeamSectionDto section = beam.GetUpperBeamSectionAt(0.5 * (xStart + xEnd));

                int memberId = nextMemberId++;

                model.Members.Add(new FrameMember
                {
                    Id = memberId,
                    Name = "Upper " + (i + 1),
                    StartNodeId = upperNodeByX[xStart],
                    EndNodeId = upperNodeByX[xEnd],
                    E = section.E_kNpm2,
                    A = section.A_m2,
                    I = section.I_m4,
                    ProfileName = section.ProfileName
                });

                // Ids go into the map in ascending X order, matching the order of the members.
                map.UpperBeamMemberIds.Add(memberId);
                map.MemberRoleById[memberId] = "Upper beam";
                map.MemberProfileById[memberId] = section.ProfileName;
            }
        }

        /// <summary>
        /// Shares the segmentation of the upper beam, so lower members line up with upper members
        /// station for station.
        /// </summary>
        private static void AddLowerBeamMembers(
            FrameModel model,
            TemporaryStructureMap map,
            FemBeamFrameModelDto beam,
            TemporaryStructureInput input,
            List<double> orderedX,
            Dictionary<double, int> nodeByX,
            ref int nextMemberId,
            string namePrefix,
            bool firstLowerBeam)
        {
            // Both candidate sections are resolved once before the loop. The second beam's profile
            // falls back to the first lower profile when it cannot be resolved.
            FemBeamSectionDto lowerSection = beam.ResolveProfile(input.LowerBeamProfile, beam.GetUpperBeamSectionAt(0.5 * beam.Length_m));
            // When the second beam reuses the first beam's profile, it also follows the first
            // beam's main-geometry option in the loop below.
            FemBeamSectionDto lower2Section = input.SecondLowerBeamUsesFirstLowerBeamProfile
                ? lowerSection
                : beam.ResolveProfile(input.SecondLowerBeamProfile, lowerSection);

            for (int i = 0; i < orderedX.Count - 1; i++)
            {
                double xStart = orderedX[i];
                double xEnd = orderedX[i + 1];

                if (xEnd <= xStart + 1e-9)
                    continue;

                FemBeamSectionDto section;
                // Section choice. The first beam uses the upper section per segment when it copies
                // the main-beam geometry, and otherwise one lower section. The second beam mirrors
                // that rule when it reuses the first profile, and otherwise uses its own section
                // throughout.
                if (firstLowerBeam && input.LowerBeamUsesMainBeamGeometryProfileAndSupports)
                    section = beam.GetUpperBeamSectionAt(0.5 * (xStart + xEnd));
                else if (firstLowerBeam)
                    section = lowerSection;
                else if (input.SecondLowerBeamUsesFirstLowerBeamProfile)
                    section = input.LowerBeamUsesMainBeamGeometryProfileAndSupports
                        ? beam.GetUpperBeamSectionAt(0.5 * (xStart + xEnd))
                        : lowerSection;
                else
                    section = lower2Section;

                int memberId = nextMemberId++;

                model.Members.Add(new FrameMember
                {
                    Id = memberId,
                    Name = namePrefix + " " + (i + 1),
                    StartNodeId = nodeByX[xStart],
                    EndNodeId = nodeByX[xEnd],
                    E = section.E_kNpm2,
                    A = section.A_m2,
                    I = section.I_m4,
                    ProfileName = section.ProfileName
                });

                // Both lower levels go into the same id list. Only the role text tells the first
                // beam from the second.
                map.LowerBeamMemberIds.Add(memberId);
                map.MemberRoleById[memberId] = firstLowerBeam ? "Lower beam" : "Second lower beam";
                map.MemberProfileById[memberId] = section.ProfileName;
            }
        }

        /// <summary>
        /// Adds one vertical member per prop position between two levels. Positions are matched to
        /// nodes by cleaned X, so a prop needs a node at that X on both levels.
        /// </summary>
        private static void AddPropMembers(
            FrameModel model,
            TemporaryStructureMap map,
            IEnumerable<double> positions,
            Dictionary<double, int> startNodeByX,
            Dictionary<double, int> endNodeByX,
            ref int nextMemberId,
            FemBeamSectionDto section,
            string namePrefix,
            string role,
            bool releaseStartRy,
            bool releaseEndRy,
            bool registerAsContactProps)
        {
            foreach (double raw in positions)
            {
                // Rounds the prop position the same way station keys were rounded. For example,
                // 3.0000000004 becomes the key 3.
                double x = Clean(raw);

                // A position missing on either level is skipped without error, as happens when a
                // level was not created.
                if (!startNodeByX.TryGetValue(x, out int startNodeId))
                    continue;
                if (!endNodeByX.TryGetValue(x, out int endNodeId))
                    continue;

                int memberId = nextMemberId++;

                model.Members.Add(new FrameMember
                {
                    Id = memberId,
                    Name = namePrefix + " " + x.ToString("0.###"),
                    StartNodeId = startNodeId,
                    EndNodeId = endNodeId,
                    E = section.E_kNpm2,
                    A = section.A_m2,
                    I = section.I_m4,
                    ProfileName = section.ProfileName,
                    ReleaseStartRy = releaseStartRy,
                    ReleaseEndRy = releaseEndRy
                });

                // Both callers pass true, so props of both storeys end up in ColumnMemberIds.
                if (registerAsContactProps)
                {
                    map.ColumnMemberIds.Add(memberId);
                }

                map.MemberRoleById[memberId] = role;
                map.MemberProfileById[memberId] = section.ProfileName;
                map.MemberXById[memberId] = x;
                // Only the first prop registered at an X sets the top contact node. First-storey
                // props are added before second-storey props, so the upper node stays the contact
                // at each X.
                if (!map.TopContactNodeIdByX.ContainsKey(x))
                    map.TopContactNodeIdByX[x] = startNodeId;
            }
        }

        // ------------------------------------------------------------
        // Stage / load helpers.
        // The geometry remains combination-independent while loads are
        // copied from the selected combination.
        // ------------------------------------------------------------

        private static bool ShouldApplyLowerLoadsInStage1(TemporaryStructureInput input)
        {
            // None disables lower loads in every stage.
            if (input.LowerBeamLoadMode == TemporaryLowerBeamLoadMode.None)
                return false;

            return input.LowerBeamLoadStageMode == TemporaryLowerBeamLoadStageMode.Stage1Only ||
                   input.LowerBeamLoadStageMode == TemporaryLowerBeamLoadStageMode.BothStages;
        }

        /// <summary>
        /// Decides whether lower-beam loads belong in the Stage-2 model.
        /// </summary>
        private static bool ShouldApplyLowerLoadsInStage2(TemporaryStructureInput input)
        {
            if (input.LowerBeamLoadMode == TemporaryLowerBeamLoadMode.None)
                return false;

            // Without explicit construction stages the copied/manual lower-beam actions are applied
            // on the final supported structure. With stages enabled the selected stage mode decides.
            if (!input.UseConstructionStages)
                return true;

            // With stages enabled, Stage1Only gives false here and BothStages gives true in both
            // stage checks.
            return input.LowerBeamLoadStageMode == TemporaryLowerBeamLoadStageMode.Stage2Only ||
                   input.LowerBeamLoadStageMode == TemporaryLowerBeamLoadStageMode.BothStages;
        }

        /// <summary>
        /// Gathers every X that needs a node, deduplicated and sorted. For L = 10, a prop at 4 and
        /// a point load at 12 give {0, 4, 10}, because 12 is clamped to 10.
        /// </summary>
        private static SortedSet<double> CollectStations(FemBeamFrameModelDto beam, TemporaryStructureInput input)
        {
            SortedSet<double> xStations = new SortedSet<double>();

            void AddStation(double x)
            {
                // Non-finite positions are dropped instead of being clamped, so they create no
                // station.
                if (double.IsNaN(x) || double.IsInfinity(x))
                    return;
                // Clamping comes before rounding, so out-of-range positions land exactly on 0 or
                // Length.
                xStations.Add(Clean(FemBeam.FrameEngine.NetFxCompat.Clamp(x, 0.0, beam.Length_m)));
            }

            AddStation(0.0);
            AddStation(beam.Length_m);

            foreach (double s in beam.SpanBoundaryPositions_m)
                AddStation(s);

            foreach (double p in input.PropPositions_m)
                AddStation(p);

            foreach (double s in input.ExtraLowerBeamSupportPositions_m)
                AddStation(s);

            foreach (FemBeamPointLoadDto p in beam.PointLoads)
                AddStation(p.X_m);

            foreach (FemBeamLineLoadDto q in beam.LineLoads)
            {
                AddStation(q.X1_m);
                AddStation(q.X2_m);
            }

            foreach (FemBeamSupportDto s in beam.Supports)
                AddStation(s.X_m);

            // Manual loads are optional. A null list and null entries are both tolerated.
            if (input.ManualLowerBeamLoads != null)
            {
                foreach (TemporaryLowerBeamLineLoadInput q in input.ManualLowerBeamLoads)
                {
                    if (q == null)
                        continue;
                    AddStation(q.X1_m);
                    AddStation(q.X2_m);
                }
            }

            foreach (FemBeamSectionZoneDto zone in beam.SectionZones)
            {
                AddStation(zone.X1_m);
                AddStation(zone.X2_m);
            }

            return xStations;
        }

        /// <summary>
        /// Only the positions where member properties or spans change. Prop and load positions are
        /// left out of member segmentation.
        /// </summary>
        private static SortedSet<double> CollectBeamMemberStations(FemBeamFrameModelDto beam)
        {
            SortedSet<double> xStations = new SortedSet<double>();

            void AddStation(double x)
            {
                if (double.IsNaN(x) || double.IsInfinity(x))
                    return;
                xStations.Add(Clean(FemBeam.FrameEngine.NetFxCompat.Clamp(x, 0.0, beam.Length_m)));
            }

            AddStation(0.0);
            AddStation(beam.Length_m);

            foreach (double s in beam.SpanBoundaryPositions_m)
                AddStation(s);

            foreach (FemBeamSectionZoneDto zone in beam.SectionZones)
            {
                AddStation(zone.X1_m);
                AddStation(zone.X2_m);
            }

            return xStations;
        }

        // ------------------------------------------------------------
        // Supports and restraints.
        //
        // AddOrMergeSupport combines a new support with an existing one at
        // the same node, keeping the stiffer restraint per direction.
        // ------------------------------------------------------------

        private static void AddLowerBeamSupports(
            FrameModel model,
            FemBeamFrameModelDto beam,
            TemporaryStructureInput input,
            Dictionary<double, int> lowerNodeByX)
        {
            // Returns early when there is no level at all, so Min() and Max() below are never
            // called on an empty key set.
            if (!lowerNodeByX.Any())
                return;

            // When main-beam supports are used, they replace the end presets and the extra rollers
            // completely, because the branch returns early. An empty support list falls through to
            // the presets.
            if (input.UseMainBeamSupportsForLowerBeam && beam.Supports.Count > 0)
            {
                foreach (FemBeamSupportDto support in beam.Supports)
                {
                    double x = Clean(support.X_m);
                    if (!lowerNodeByX.TryGetValue(x, out int nodeId))
                        continue;

                    AddOrMergeSupport(model, new FrameSupport
                    {
                        NodeId = nodeId,
                        Ux = support.FixX ? RestraintKind.Fixed : RestraintKind.Free,
                        Uz = support.ElasticZ ? RestraintKind.Elastic : (support.FixZ ? RestraintKind.Fixed : RestraintKind.Free),
                        Ry = support.ElasticRotation ? RestraintKind.Elastic : (support.FixRotation ? RestraintKind.Fixed : RestraintKind.Free),
                        Kz = support.Kz_kNpm,
                        Kr = support.Kr_kNmPerRad
                    });
                }

                return;
            }

            // Node keys always include 0 and Length, so these are the beam ends.
            double leftX = lowerNodeByX.Keys.Min();
            double rightX = lowerNodeByX.Keys.Max();

            AddSupport(model, lowerNodeByX[leftX], input.LowerBeamLeftSupport, input);
            AddSupport(model, lowerNodeByX[rightX], input.LowerBeamRightSupport, input);

            // Extra positions get vertical-only rollers. A position with no node is skipped.
            foreach (double x in input.ExtraLowerBeamSupportPositions_m)
            {
                double cx = Clean(x);
                if (lowerNodeByX.TryGetValue(cx, out int nodeId))
                {
                    AddSupport(model, nodeId, TemporarySupportPreset.Roller, input);
                }
            }
        }

        /// <summary>
        /// Translates each beam support to the upper node at the same cleaned X. An elastic flag
        /// takes precedence over a fixed flag for Uz and Ry, while Ux is only fixed or free.
        /// </summary>
        private static void AddOriginalUpperBeamSupports(
            FrameModel model,
            FemBeamFrameModelDto beam,
            Dictionary<double, int> upperNodeByX)
        {
            foreach (FemBeamSupportDto support in beam.Supports)
            {
                double x = Clean(support.X_m);
                if (!upperNodeByX.TryGetValue(x, out int nodeId))
                    continue;

                AddOrMergeSupport(model, new FrameSupport
                {
                    NodeId = nodeId,
                    Ux = support.FixX ? RestraintKind.Fixed : RestraintKind.Free,
                    Uz = support.ElasticZ ? RestraintKind.Elastic : (support.FixZ ? RestraintKind.Fixed : RestraintKind.Free),
                    Ry = support.ElasticRotation ? RestraintKind.Elastic : (support.FixRotation ? RestraintKind.Fixed : RestraintKind.Free),
                    Kz = support.Kz_kNpm,
                    Kr = support.Kr_kNmPerRad
                });
            }
        }

        private static void AddUpperBeamHorizontalRestraint(
            FrameModel model,
            TemporaryStructureInput input,
            Dictionary<double, int> upperNodeByX)
        {
            // Any value other than None and End restrains the smallest X, the left end.
            if (input.UpperBeamUxRestraint == UpperBeamHorizontalRestraint.None || upperNodeByX.Count == 0)
            {
                return;
            }

            double x = input.UpperBeamUxRestraint == UpperBeamHorizontalRestraint.End
                ? upperNodeByX.Keys.Max()
                : upperNodeByX.Keys.Min();

            AddOrMergeSupport(model, new FrameSupport
            {
                NodeId = upperNodeByX[x],
                Ux = RestraintKind.Fixed,
                Uz = RestraintKind.Free,
                Ry = RestraintKind.Free
            });
        }

        /// <summary>
        /// Maps a preset to restraint kinds. The elastic presets take their stiffness from the
        /// input.
        /// </summary>
        private static void AddSupport(
            FrameModel model,
            int nodeId,
            TemporarySupportPreset preset,
            TemporaryStructureInput input)
        {
            FrameSupport support = null;

            switch (preset)
            {
                // Free adds no support. A preset not listed in this switch also leaves support
                // null and adds nothing.
                case TemporarySupportPreset.Free:
                    support = null;
                    break;

                case TemporarySupportPreset.Roller:
                    support = new FrameSupport
                    {
                        NodeId = nodeId,
                        Ux = RestraintKind.Free,
                        Uz = RestraintKind.Fixed,
                        Ry = RestraintKind.Free
                    };
                    break;

                case TemporarySupportPreset.Pinned:
                    support = new FrameSupport
                    {
                        NodeId = nodeId,
                        Ux = RestraintKind.Fixed,
                        Uz = RestraintKind.Fixed,
                        Ry = RestraintKind.Free
                    };
                    break;

                case TemporarySupportPreset.Fixed:
                    support = new FrameSupport
                    {
                        NodeId = nodeId,
                        Ux = RestraintKind.Fixed,
                        Uz = RestraintKind.Fixed,
                        Ry = RestraintKind.Fixed
                    };
                    break;

                case TemporarySupportPreset.ElasticVertical:
                    support = new FrameSupport
                    {
                        NodeId = nodeId,
                        Ux = RestraintKind.Fixed,
                        Uz = RestraintKind.Elastic,
                        Ry = RestraintKind.Free,
                        Kz = input.ElasticKz_kNpm
                    };
                    break;

                case TemporarySupportPreset.ElasticFixed:
                    support = new FrameSupport
                    {
                        NodeId = nodeId,
                        Ux = RestraintKind.Fixed,
                        Uz = RestraintKind.Elastic,
                        Ry = RestraintKind.Elastic,
                        Kz = input.ElasticKz_kNpm,
                        Kr = input.ElasticKr_kNmPerRad
                    };
                    break;
            }

            if (support != null)
            {
                AddOrMergeSupport(model, support);
            }
        }

        /// <summary>
        /// Keeps at most one support per node. The first support stays in the list and is updated
        /// in place.
        /// </summary>
        private static void AddOrMergeSupport(FrameModel model, FrameSupport support)
        {
            FrameSupport existing = model.Supports.FirstOrDefault(s => s.NodeId == support.NodeId);

            if (existing == null)
            {
                model.Supports.Add(support);
                return;
            }

            existing.Ux = MergeRestraint(existing.Ux, support.Ux);
            existing.Uz = MergeRestraint(existing.Uz, support.Uz);
            existing.Ry = MergeRestraint(existing.Ry, support.Ry);

            // A stiffness is copied only when positive, so a later rigid support carrying a zero
            // stiffness keeps an earlier spring value.
            if (support.Kx > 0.0) existing.Kx = support.Kx;
            if (support.Kz > 0.0) existing.Kz = support.Kz;
            if (support.Kr > 0.0) existing.Kr = support.Kr;
        }

        /// <summary>
        /// Stiffness order is Fixed &gt; Elastic &gt; Free. For example, Free combined with Elastic
        /// gives Elastic, and Elastic combined with Fixed gives Fixed.
        /// </summary>
        private static RestraintKind MergeRestraint(RestraintKind a, RestraintKind b)
        {
            if (a == RestraintKind.Fixed || b == RestraintKind.Fixed)
                return RestraintKind.Fixed;

            if (a == RestraintKind.Elastic || b == RestraintKind.Elastic)
                return RestraintKind.Elastic;

            return RestraintKind.Free;
        }

        // ------------------------------------------------------------
        // Load copying.
        // Existing main-beam loads are copied by factor. Loads whose
        // position has no matching node or member are skipped.
        // ------------------------------------------------------------

        private static void AddCombinationLoadsToUpperBeam(
            FrameModel model,
            FemBeamFrameModelDto beam,
            FemBeamLoadCombinationDto combination)
        {
            // Finds upper members by a case-insensitive name prefix with no trailing space. This
            // step depends on the naming used in AddUpperBeamMembers.
            List<FrameMember> upperMembers = model.Members
                .Where(m => m.Name.StartsWith("Upper", StringComparison.OrdinalIgnoreCase))
                .ToList();

            Dictionary<int, FrameNode> nodeById = model.Nodes.ToDictionary(n => n.Id, n => n);
            // Upper nodes are recognized by Z ≈ 0, keyed by cleaned X. First() keeps the earliest
            // node, which is the upper node because upper nodes were added first.
            Dictionary<double, int> upperNodeByX = model.Nodes
                .Where(n => Math.Abs(n.Z) <= 1e-9)
                .GroupBy(n => Clean(n.X))
                .ToDictionary(g => g.Key, g => g.First().Id);

            foreach (FemBeamPointLoadDto point in beam.PointLoads)
            {
                // Combination factors of magnitude below 1e-12 count as absent, so such loads are
                // skipped.
                double factor = combination.GetFactor(point.LoadCase);
                if (Math.Abs(factor) < 1e-12)
                    continue;

                // A point load matches only a node at exactly its cleaned X. A load clearly
                // outside 0..Length finds no node, because station keys are clamped.
                double x = Clean(point.X_m);
                if (!upperNodeByX.TryGetValue(x, out int nodeId))
                    continue;

                model.NodalLoads.Add(new FrameNodalLoad
                {
                    NodeId = nodeId,
                    Fx = factor * point.Fx_kN,
                    Fz = factor * point.Fz_kN,
                    My = factor * point.My_kNm,
                    LoadCase = combination.Name
                });
            }

            foreach (FemBeamLineLoadDto line in beam.LineLoads)
            {
                double factor = combination.GetFactor(line.LoadCase);
                if (Math.Abs(factor) < 1e-12)
                    continue;

                // The load range is sorted so the overlap test works when X1 > X2. Intensities are
                // still read against the original ends below.
                double lineX1 = Math.Min(line.X1_m, line.X2_m);
                double lineX2 = Math.Max(line.X1_m, line.X2_m);

                foreach (FrameMember member in upperMembers)
                {
                    FrameNode ni = nodeById[member.StartNodeId];
                    FrameNode nj = nodeById[member.EndNodeId];

                    double memberX1 = Math.Min(ni.X, nj.X);
                    double memberX2 = Math.Max(ni.X, nj.X);

                    double overlapStart = Math.Max(lineX1, memberX1);
                    double overlapEnd = Math.Min(lineX2, memberX2);

                    if (overlapEnd <= overlapStart + 1e-9)
                        continue;

                    double memberLength = memberX2 - memberX1;
                    if (memberLength <= 1e-9)
                        continue;

                    // Converts the overlap to ratios of member length. For a load on 0..4 m and a
                    // member spanning 2..6 m, the overlap is 2..4, giving StartRatio 0 and
                    // EndRatio 0.5.
                    double a = FemBeam.FrameEngine.NetFxCompat.Clamp((overlapStart - memberX1) / memberLength, 0.0, 1.0);
                    double b = FemBeam.FrameEngine.NetFxCompat.Clamp((overlapEnd - memberX1) / memberLength, 0.0, 1.0);

                    // The intensity is interpolated at each overlap end and then scaled by the
                    // factor. With qz going from 10 to 30 over 0..4 and a factor of 1.5, the ends
                    // are 30 at X = 2 and 45 at X = 4.
                    double qx1 = factor * Interpolate(line.X1_m, line.Qx1_kNpm, line.X2_m, line.Qx2_kNpm, overlapStart);
                    double qz1 = factor * Interpolate(line.X1_m, line.Qz1_kNpm, line.X2_m, line.Qz2_kNpm, overlapStart);
                    double qx2 = factor * Interpolate(line.X1_m, line.Qx1_kNpm, line.X2_m, line.Qx2_kNpm, overlapEnd);
                    double qz2 = factor * Interpolate(line.X1_m, line.Qz1_kNpm, line.X2_m, line.Qz2_kNpm, overlapEnd);

                    model.MemberLoads.Add(new FrameMemberLoad
                    {
                        MemberId = member.Id,
                        ReferenceFrame = MemberLoadReferenceFrame.Global,
                        StartRatio = a,
                        EndRatio = b,
                        QxStart = qx1,
                        QzStart = qz1,
                        QxEnd = qx2,
                        QzEnd = qz2,
                        LoadCase = combination.Name
                    });
                }
            }
        }

        /// <summary>
        /// Applies the optional copied/manual load actions to the lower beam(s) for the given stage.
        /// This is kept separate from AddCombinationLoadsToUpperBeam because it depends on the
        /// selected lower-beam load mode.
        /// </summary>
        private static void AddLowerBeamLoads(
            FrameModel model,
            FemBeamFrameModelDto beam,
            TemporaryStructureInput input,
            FemBeamLoadCombinationDto combination,
            string stageLabel)
        {
            // Repeats the mode check so the method stays harmless if called without ShouldApply…
            // first.
            if (input.LowerBeamLoadMode == TemporaryLowerBeamLoadMode.None)
                return;

            // CopyUpperAndManual sets both flags, so copied and manual loads are added together.
            bool copyUpper = input.LowerBeamLoadMode == TemporaryLowerBeamLoadMode.CopyUpperBeamLoads ||
                             input.LowerBeamLoadMode == TemporaryLowerBeamLoadMode.CopyUpperAndManual;
            bool useManual = input.LowerBeamLoadMode == TemporaryLowerBeamLoadMode.ManualLowerBeamLoads ||
                             input.LowerBeamLoadMode == TemporaryLowerBeamLoadMode.CopyUpperAndManual;

            if (copyUpper)
            {
                foreach (FemBeamLineLoadDto line in beam.LineLoads)
                {
                    double factor = combination.GetFactor(line.LoadCase);
                    if (Math.Abs(factor) < 1e-12)
                        continue;

                    // The factor is applied to the end values before splitting, which gives the
                    // same result as scaling after interpolation because the interpolation is
                    // linear.
                    AddLowerLineLoadToRelevantBeams(model, input,
                        line.X1_m, line.X2_m,
                        factor * line.Qx1_kNpm, factor * line.Qz1_kNpm,
                        factor * line.Qx2_kNpm, factor * line.Qz2_kNpm,
                        stageLabel + " / " + combination.Name);
                }

                foreach (FemBeamPointLoadDto point in beam.PointLoads)
                {
                    double factor = combination.GetFactor(point.LoadCase);
                    if (Math.Abs(factor) < 1e-12)
                        continue;

                    AddLowerPointLoadToRelevantBeams(model, input,
                        point.X_m,
                        factor * point.Fx_kN,
                        factor * point.Fz_kN,
                        factor * point.My_kNm,
                        stageLabel + " / " + combination.Name);
                }
            }

            // Manual loads are not scaled by the combination factor. They are only tagged with the
            // stage and combination label.
            if (useManual && input.ManualLowerBeamLoads != null)
            {
                foreach (TemporaryLowerBeamLineLoadInput manual in input.ManualLowerBeamLoads)
                {
                    if (manual == null)
                        continue;

                    AddLowerLineLoadToRelevantBeams(model, input,
                        manual.X1_m, manual.X2_m,
                        manual.Qx1_kNpm, manual.Qz1_kNpm,
                        manual.Qx2_kNpm, manual.Qz2_kNpm,
                        stageLabel + " / " + combination.Name);
                }
            }
        }

        /// <summary>
        /// Every lower line load goes to the first lower beam. With two-storey propping, the same
        /// load is added again to the second lower beam.
        /// </summary>
        private static void AddLowerLineLoadToRelevantBeams(
            FrameModel model,
            TemporaryStructureInput input,
            double x1,
            double x2,
            double qx1,
            double qz1,
            double qx2,
            double qz2,
            string loadCase)
        {
            AddLineLoadToMembers(model, "Lower", x1, x2, qx1, qz1, qx2, qz2, loadCase);
            if (input.UseTwoStoryPropping)
            {
                AddLineLoadToMembers(model, "Lower2", x1, x2, qx1, qz1, qx2, qz2, loadCase);
            }
        }

        /// <summary>
        /// Same duplication rule as line loads, applied to nodal point loads.
        /// </summary>
        private static void AddLowerPointLoadToRelevantBeams(
            FrameModel model,
            TemporaryStructureInput input,
            double x,
            double fx,
            double fz,
            double my,
            string loadCase)
        {
            AddPointLoadToLowerNode(model, "Lower", x, fx, fz, my, loadCase);
            if (input.UseTwoStoryPropping)
            {
                AddPointLoadToLowerNode(model, "Lower2", x, fx, fz, my, loadCase);
            }
        }

        /// <summary>
        /// Finds the Z levels used by the prefixed members, then takes the node at those levels
        /// closest in X. The load is dropped unless that node lies within 1e-6 m of the position.
        /// </summary>
        private static void AddPointLoadToLowerNode(
            FrameModel model,
            string memberNamePrefix,
            double x,
            double fx,
            double fz,
            double my,
            string loadCase)
        {
            // With no matching members the set is empty, so no node qualifies and the load is
            // skipped.
            HashSet<double> lowerLevels = new HashSet<double>(model.Members.Where(m => IsMemberNamedPrefix(m.Name, memberNamePrefix))
                .SelectMany(m => new[] { m.StartNodeId, m.EndNodeId })
                .Select(id => model.Nodes.First(n => n.Id == id).Z));

            FrameNode node = model.Nodes
                .Where(n => lowerLevels.Contains(n.Z))
                .OrderBy(n => Math.Abs(n.X - x))
                .FirstOrDefault();

            // Null means no node was found on that level. The distance test keeps the load from
            // moving to a neighbouring node.
            if (node == null || Math.Abs(node.X - x) > 1e-6)
                return;

            model.NodalLoads.Add(new FrameNodalLoad
            {
                NodeId = node.Id,
                Fx = fx,
                Fz = fz,
                My = my,
                LoadCase = loadCase
            });
        }

        /// <summary>
        /// Splits one linear line load over every member carrying the prefix, one member load per
        /// overlapped member. It uses the same ratio and interpolation steps as the upper-beam
        /// copy.
        /// </summary>
        private static void AddLineLoadToMembers(
            FrameModel model,
            string memberNamePrefix,
            double x1,
            double x2,
            double qx1,
            double qz1,
            double qx2,
            double qz2,
            string loadCase)
        {
            List<FrameMember> members = model.Members
                .Where(m => IsMemberNamedPrefix(m.Name, memberNamePrefix))
                .ToList();

            Dictionary<int, FrameNode> nodeById = model.Nodes.ToDictionary(n => n.Id, n => n);
            // Sorted for the overlap test only. Interpolate receives the unsorted ends, and linear
            // interpolation gives the same values in either order.
            double lineX1 = Math.Min(x1, x2);
            double lineX2 = Math.Max(x1, x2);

            foreach (FrameMember member in members)
            {
                FrameNode ni = nodeById[member.StartNodeId];
                FrameNode nj = nodeById[member.EndNodeId];
                double memberX1 = Math.Min(ni.X, nj.X);
                double memberX2 = Math.Max(ni.X, nj.X);

                double overlapStart = Math.Max(lineX1, memberX1);
                double overlapEnd = Math.Min(lineX2, memberX2);

                if (overlapEnd <= overlapStart + 1e-9)
                    continue;

                double memberLength = memberX2 - memberX1;
                if (memberLength <= 1e-9)
                    continue;

                double a = FemBeam.FrameEngine.NetFxCompat.Clamp((overlapStart - memberX1) / memberLength, 0.0, 1.0);
                double b = FemBeam.FrameEngine.NetFxCompat.Clamp((overlapEnd - memberX1) / memberLength, 0.0, 1.0);

                model.MemberLoads.Add(new FrameMemberLoad
                {
                    MemberId = member.Id,
                    ReferenceFrame = MemberLoadReferenceFrame.Global,
                    StartRatio = a,
                    EndRatio = b,
                    QxStart = Interpolate(x1, qx1, x2, qx2, overlapStart),
                    QzStart = Interpolate(x1, qz1, x2, qz2, overlapStart),
                    QxEnd = Interpolate(x1, qx1, x2, qx2, overlapEnd),
                    QzEnd = Interpolate(x1, qz1, x2, qz2, overlapEnd),
                    LoadCase = loadCase
                });
            }
        }

        private static bool IsMemberNamedPrefix(string name, string prefix)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(prefix))
                return false;
            // The trailing space makes the prefix "Lower" match "Lower 3" but not "Lower2 3",
            // which keeps the two lower beams apart.
            return name.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase);
        }

        // ------------------------------------------------------------
        // Small numeric/member helpers.
        // ------------------------------------------------------------

        private static double Interpolate(double x1, double y1, double x2, double y2, double x)
        {
            // A zero-length range returns the start value, which avoids dividing by zero.
            if (Math.Abs(x2 - x1) < 1e-12)
                return y1;

            // No clamping is applied, so X values outside x1..x2 are extrapolated. For example,
            // (0, 10) to (4, 30) at X = 2 gives t = 0.5 and 20.
            double t = (x - x1) / (x2 - x1);
            return y1 + (y2 - y1) * t;
        }

        /// <summary>
        /// Rounds to 9 decimals so positions computed from different sources give equal dictionary
        /// keys. For example, 1.9999999999 becomes 2.
        /// </summary>
        private static double Clean(double value)
        {
            return Math.Round(value, 9);
        }
    }
}
