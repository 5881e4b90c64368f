/*
 * Converts the export model's nodes, bars and supports into FemDesign beams and point supports,
 * adds them to the FemDesign model, and then creates load cases and loads. Nodes are indexed by id
 * first, and both bars and supports look up their coordinates through that one map. Each bar's
 * line edge is stored by bar id in barEdgeById, and that map is passed to BuildLoads so loads can
 * refer to the bar geometry. Elements are added to the model before any loads are built.
 */
using System;
using System.Collections.Generic;
using IxneLia.Common;

using FdModel = global::FemDesign.Model;
using FdLineEdge = global::FemDesign.Geometry.LineEdge;
using FdStructureElement = global::FemDesign.GenericClasses.IStructureElement;
using FdLoadElement = global::FemDesign.GenericClasses.ILoadElement;
using FdLoadCase = global::FemDesign.Loads.LoadCase;
using FdMaterial = global::FemDesign.Materials.Material;
using FdMaterialDatabase = global::FemDesign.Materials.MaterialDatabase;
using FdSectionDatabase = global::FemDesign.Sections.SectionDatabase;
using FdBeam = global::FemDesign.Bars.Beam;
using FdPoint3d = global::FemDesign.Geometry.Point3d;
using FdSection = global::FemDesign.Sections.Section;

namespace IxneLia.FemDesign
{
    public sealed partial class FemDesignExporter
    {
        #region Model building

        /// <summary>
        /// The method appends load cases to the caller's fdLoadCases list rather than replacing it,
        /// so the list passed to BuildLoads holds any earlier cases as well as the new ones.
        /// barEdgeById is assigned as soon as the argument checks pass.
        /// </summary>
        private void BuildBeamModel(
            FdModel fdModel,
            ExportModel model,
            FdMaterialDatabase matDb,
            FdSectionDatabase secDb,
            FemDesignExportOptions opt,
            List<FdLoadCase> fdLoadCases,
            out Dictionary<string, FdLineEdge> barEdgeById)
        {
            if (fdModel == null) throw new ArgumentNullException("fdModel");
            if (model == null) throw new ArgumentNullException("model");
            if (matDb == null) throw new ArgumentNullException("matDb");
            if (secDb == null) throw new ArgumentNullException("secDb");
            if (opt == null) throw new ArgumentNullException("opt");

            // Bar ids are matched case-insensitively, so "B1" and "b1" share one entry. Because
            // the indexer is used to store edges, a later bar with the same id overwrites the
            // earlier edge, although both beams are still added.
            barEdgeById = new Dictionary<string, FdLineEdge>(StringComparer.OrdinalIgnoreCase);

            // 1) Build node lookup
            Dictionary<string, ExportNode> nodeMap = new Dictionary<string, ExportNode>(StringComparer.OrdinalIgnoreCase);
            if (model.Nodes != null)
            {
                for (int i = 0; i < model.Nodes.Count; i++)
                {
                    ExportNode n = model.Nodes[i];
                    if (n == null) continue;
                    if (string.IsNullOrWhiteSpace(n.Id)) continue;
                    // The first node with a given id (ignoring case) wins, and later duplicates
                    // are dropped without error. Bars therefore always use the first node's
                    // coordinates.
                    if (!nodeMap.ContainsKey(n.Id)) nodeMap.Add(n.Id, n);
                }
            }

            // 2) Build Beam elements from straight 2-node bars
            List<FdStructureElement> structEls = new List<FdStructureElement>();

            if (model.Bars != null)
            {
                for (int i = 0; i < model.Bars.Count; i++)
                {
                    ExportBar bar = model.Bars[i];
                    if (bar == null) continue;
                    if (string.IsNullOrWhiteSpace(bar.Id)) continue;
                    // A bar with no id or no node ids is skipped quietly. A node id that is
                    // present but not found in the map throws, and that aborts the whole export.
                    if (string.IsNullOrWhiteSpace(bar.StartNodeId)) continue;
                    if (string.IsNullOrWhiteSpace(bar.EndNodeId)) continue;

                    ExportNode a;
                    if (!nodeMap.TryGetValue(bar.StartNodeId, out a)) throw new InvalidOperationException("Missing start node: " + bar.StartNodeId);

                    ExportNode b;
                    if (!nodeMap.TryGetValue(bar.EndNodeId, out b)) throw new InvalidOperationException("Missing end node: " + bar.EndNodeId);

                    FdPoint3d p1 = new FdPoint3d(a.X, a.Y, a.Z);
                    FdPoint3d p2 = new FdPoint3d(b.X, b.Y, b.Z);

                    FdLineEdge fdLine = new FdLineEdge(p1, p2, null);

                    // The normalized kind drives the material lookup and is also written back onto
                    // the bar's section, so it must run before ResolveOrCreateSection to be seen
                    // there. This changes the input model in place.
                    string normalizedMaterialKind = NormalizeMaterialKindForFemDesign(bar.MaterialKindText, bar.MaterialName);
                    FdMaterial fdMat = ResolveMaterial(matDb, bar.MaterialName, normalizedMaterialKind, opt);
                    if (bar.Section != null) bar.Section.MaterialKindText = normalizedMaterialKind;
                    FdSection fdSec = ResolveOrCreateSection(secDb, bar.Section, opt);

                    FdBeam fdBeam = CreateBeamWithFamilyFallback(fdLine, fdMat, fdSec, secDb, bar, opt);

                    fdBeam.Identifier = bar.Id;
                    structEls.Add(fdBeam);
                    barEdgeById[bar.Id] = fdLine;
                }
            }

            // 3) Build point supports (hinges/fixed)
            // We create point supports only if the ExportModel has supports.
            if (model.Supports != null && model.Supports.Count > 0)
            {
                // Supports whose node id is missing from the map are skipped, whereas bars in the
                // same situation throw. Each support is named "SUP_" plus the node id, so two
                // supports on one node get the same name.
                for (int i = 0; i < model.Supports.Count; i++)
                {
                    ExportSupport s = model.Supports[i];
                    if (s == null) continue;
                    if (string.IsNullOrWhiteSpace(s.NodeId)) continue;

                    ExportNode n;
                    if (!nodeMap.TryGetValue(s.NodeId, out n)) continue;

                    FdPoint3d p = new FdPoint3d(n.X, n.Y, n.Z);

                    structEls.Add(CreatePointSupport(p, s, "SUP_" + s.NodeId));
                }
            }
            else if (opt.AutoAddEndHingesIfNoSupports)
            {
                // Fallback when no support input is given.
                TryAutoAddEndHinges(structEls, model, nodeMap);
            }

            // 4) Add to model
            fdModel.AddElements(structEls, true);

            // 5) Create loads (after elements, so we can reference bars)
            // Load cases must exist as FemDesign.Loads.LoadCase before converting loads.
            if (model.LoadCases != null)
            {
                for (int i = 0; i < model.LoadCases.Count; i++)
                {
                    ExportLoadCase lc = model.LoadCases[i];
                    if (lc == null) continue;
                    if (string.IsNullOrWhiteSpace(lc.Name)) continue;

                    // Only the case type is mapped from the export case. Every case created here
                    // gets permanent duration, whatever the input says.
                    fdLoadCases.Add(new FdLoadCase(lc.Name, MapLoadCaseType(lc.Type), global::FemDesign.Loads.LoadCaseDuration.Permanent));
                }
            }
            // Loads are resolved against the full fdLoadCases list and the edge map built above.
            // AddLoads is skipped when no loads were produced.
            List<FdLoadElement> fdLoads = BuildLoads(model, fdLoadCases, barEdgeById);
            if (fdLoads.Count > 0) fdModel.AddLoads(fdLoads, true);
        }

        #endregion
    }
}
