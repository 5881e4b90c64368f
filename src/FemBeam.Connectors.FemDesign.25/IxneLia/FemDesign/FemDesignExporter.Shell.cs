/*
 * Builds the shell idealization. ShellModelBuilder turns each bar into flat plate panels, using
 * callbacks that resolve FemDesign sections and pull out their region contours. The panels are
 * then snapped, support stiffeners are added, and, if enabled, weld panels are generated, all in a
 * fixed order of passes. Finally each panel becomes a four-point FemDesign slab, and slabs are
 * grouped by panel id so BuildShellLoads can attach loads to them. Helpers choose each bar's
 * topology, decide which topologies get their main plates snapped together first, and decide
 * whether web-to-flange weld panels are needed.
 */
using System;
using System.Collections.Generic;
using IxneLia.Common;
using IxneLia.Shells;

using FdModel = global::FemDesign.Model;
using FdStructureElement = global::FemDesign.GenericClasses.IStructureElement;
using FdLoadElement = global::FemDesign.GenericClasses.ILoadElement;
using FdLoadCase = global::FemDesign.Loads.LoadCase;
using FdMaterial = global::FemDesign.Materials.Material;
using FdSlab = global::FemDesign.Shells.Slab;
using FdPoint3d = global::FemDesign.Geometry.Point3d;
using FdSection = global::FemDesign.Sections.Section;
using FdRegionGroup = global::FemDesign.Geometry.RegionGroup;
using FdRegion = global::FemDesign.Geometry.Region;
using FdMaterialDatabase = global::FemDesign.Materials.MaterialDatabase;
using FdSectionDatabase = global::FemDesign.Sections.SectionDatabase;

namespace IxneLia.FemDesign
{
    public sealed partial class FemDesignExporter
    {
        /// <summary>
        /// Unlike the beam path, this method creates no load cases of its own. It throws when the
        /// list is null or empty, so a model without load cases cannot be exported as shells.
        /// </summary>
        private void BuildShellModel(
            FdModel fdModel,
            ExportModel model,
            FdMaterialDatabase matDb,
            FdSectionDatabase secDb,
            FemDesignExportOptions opt,
            List<FdLoadCase> fdLoadCases)
        {
            if (fdModel == null) throw new ArgumentNullException("fdModel");
            if (model == null) throw new ArgumentNullException("model");
            if (matDb == null) throw new ArgumentNullException("matDb");
            if (secDb == null) throw new ArgumentNullException("secDb");
            if (opt == null) throw new ArgumentNullException("opt");
            if (fdLoadCases == null || fdLoadCases.Count == 0)
                throw new InvalidOperationException("Shell export requires fdLoadCases created in Export(...) before BuildShellModel is called.");

            var builder = new ShellModelBuilder();

            // The topology tolerance and the minimum plate size are fixed at 1e-3 in model length
            // units, and Z is always treated as up. Everything else comes from the shell options.
            var shellOpts = new ShellModelBuilder.Options
            {
                DivisionsAlongBar = opt.Shell.DivisionsAlongBar,
                MaxSegmentLength = opt.Shell.MaxSegmentLength,
                UsePlateThicknessFromSection = opt.Shell.UsePlateThicknessFromSection,
                FallbackThickness = opt.Shell.FallbackThickness,
                UseGlobalZUp = true,
                SectionTopology = opt.Shell.SectionTopology,
                DecomposeSingleRegionByContours = opt.Shell.DecomposeStandardSectionsToPlates,
                TopologyTolerance = 1e-3,
                MinPlateSize = 1e-3,
                HotRolledIUseZonedModel = opt.Shell.HotRolledIUseZonedModel,
                HotRolledIRootZoneRadiusFactor = opt.Shell.HotRolledIRootZoneRadiusFactor,
                HotRolledIFlangeRootAreaShare = opt.Shell.HotRolledIFlangeRootAreaShare
            };

            // Matches the beam path: the normalized material kind is written onto the bar's
            // section before resolving it. The builder receives the FemDesign section as a plain
            // object.
            Func<ExportBar, object> secResolver = delegate(ExportBar bar)
            {
                if (bar != null && bar.Section != null)
                    bar.Section.MaterialKindText = NormalizeMaterialKindForFemDesign(bar.MaterialKindText, bar.MaterialName);
                return ResolveOrCreateSection(secDb, bar.Section, opt);
            };

            // Anything that is not a FemDesign section, or has no region group, yields an empty
            // list rather than null, so the builder can always iterate.
            Func<object, List<object>> getRegions = delegate(object secObj)
            {
                FdSection fdSec = secObj as FdSection;
                if (fdSec == null) return new List<object>();
                FdRegionGroup rg;
                if (!TryGetRegionGroup(fdSec, out rg) || rg == null || rg.Regions == null) return new List<object>();

                List<object> list = new List<object>(rg.Regions.Count);
                for (int i = 0; i < rg.Regions.Count; i++) list.Add(rg.Regions[i]);
                return list;
            };

            Func<object, List<List<ValueTuple<double, double>>>> extractRegionContoursXY = delegate(object regionObj)
            {
                return ExtractRegionContoursProjectedXY(regionObj as FdRegion);
            };

            // Flattens every contour of a region into one point list in contour order, skipping
            // null contours. For example, [[a,b,c],[d,e]] becomes [a,b,c,d,e].
            Func<object, List<ValueTuple<double, double>>> extractRegionPointsXY = delegate(object regionObj)
            {
                List<ValueTuple<double, double>> result = new List<ValueTuple<double, double>>();
                List<List<ValueTuple<double, double>>> contours = extractRegionContoursXY(regionObj);
                for (int ci = 0; ci < contours.Count; ci++)
                {
                    List<ValueTuple<double, double>> c = contours[ci];
                    if (c == null) continue;
                    for (int i = 0; i < c.Count; i++)
                        result.Add(c[i]);
                }
                return result;
            };

            // Per-bar topology hook.
            // All shell plates use the globally-selected topology from the CLI / options.
            Func<ExportBar, ShellSectionTopology> resolveTopologyForBar = bar =>
            {
                // Every bar gets the globally selected topology, and the bar argument is ignored.
                return opt.Shell.SectionTopology;
            };

            ShellModel shellModel = builder.Build(
                model: model,
                opt: shellOpts,
                resolveSection: secResolver,
                getRegions: getRegions,
                extractRegionPoints: extractRegionPointsXY,
                resolveTopologyForBar: resolveTopologyForBar,
                extractRegionContours: extractRegionContoursXY);

            // Weld-plate path order: a coarse snap that does not weld vertices, a per-bar
            // main-plate snap, stiffeners, then web-flange, stiffener and general weld panels, and
            // last a very tight snap that welds vertices.
            if (opt.Shell.CreateWeldPlates)
            {
                // Pass 0 for weld-plate models: do NOT collapse all vertices to weld clusters here.
                ShellGeometrySnapper.SnapAndClose(
                    shellModel: shellModel,
                    opt: new ShellGeometrySnapper.Options
                    {
                        Tolerance = 0.03,
                        SnapWebsVerticallyToFlanges = false,
                        SnapFlangesHorizontallyToWebs = false,
                        WeldAllVertices = false
                    });

                // Pass 0b: snap only MAIN shell plates for topologies that are generated as integrated geometry,
                // so they connect to each other before stiffeners are added.
                SnapMainPlatesForIntegratedTopologies(shellModel, opt.Shell.MainPlateConnectionTolerance);

                // Add support stiffeners first so the new ShellSupport panels can also be included in weld-plate generation.
                ShellSupportBuilder.AddSupportStiffeners(
                    shellModel: shellModel,
                    model: model,
                    opt: new ShellSupportOptions
                    {
                        StiffenerThickness = 0.02,
                        OffsetStiffenerToPlateInnerFaces = true
                    });

                // Non-positive settings fall back to a vertex tolerance of 1e-3, an edge gap of
                // 0.03 and a weld leg of 0.006. The web-flange gap, when not set, is max(maxGap,
                // 0.2), so a maxGap of 0.03 gives 0.2 and a maxGap of 0.25 gives 0.25.
                double vertexTol = opt.Shell.WeldVertexTolerance > 0.0 ? opt.Shell.WeldVertexTolerance : 1e-3;
                double maxGap = opt.Shell.WeldMaxEdgeGap > 0.0 ? opt.Shell.WeldMaxEdgeGap : 0.03;
                double weldLeg = opt.Shell.WeldLeg > 0.0 ? opt.Shell.WeldLeg : 0.006;

                // Web/flange welds use a dedicated, more generous gap tolerance.
                double webFlangeMaxGap = opt.Shell.WeldWebFlangeMaxEdgeGap > 0.0
                    ? opt.Shell.WeldWebFlangeMaxEdgeGap
                    : Math.Max(maxGap, 0.2);

                // Web-flange welds run only when some bar is welded I, channel, angle or of
                // unknown topology, or when there is no per-bar panel map. Hot-rolled I, RHS/SHS
                // and angle sections are still excluded inside the builder's own options.
                if (ShouldCreateWebFlangeWeldPanels(shellModel))
                {
                    ShellWebFlangeWeldBuilder.AddWebFlangeWelds(
                        shellModel: shellModel,
                        opt: new ShellWebFlangeWeldBuilder.Options
                        {
                            CreateTopWebWelds = true,
                            CreateBottomWebWelds = true,
                            // Top web weld offset only with real weld geometry and the top-plate offset toggle.
                            TopWebWeldWithOffset = opt.Shell.WeldUseRealGeometry && opt.Shell.WeldWebToTopPlateWithOffset,
                            BottomWebWeldWithOffset = true,
                            MaxEdgeGap = webFlangeMaxGap,
                            UseMinThicknessOfConnectedPlates = opt.Shell.WeldThicknessUseMinOfConnectedPlates,
                            WeldThickness = opt.Shell.WeldThickness,
                            WeldLeg = weldLeg,
                            RestrictToSameSegment = true,
                            RespectSectionTopology = true,
                            CreateWeldsForHotRolledI = false,
                            CreateWeldsForRhsShs = false,
                            CreateWeldsForAngle = false
                        });
                }

                // Stiffener welds are optional. Their station and clip tolerances are at least
                // 0.002, so a vertex tolerance of 1e-3 becomes 0.002.
                if (opt.Shell.WeldStiffenersToBeamPlates)
                {
                    ShellStiffenerWeldBuilder.AddStiffenerSurfaceWelds(
                        shellModel: shellModel,
                        opt: new ShellStiffenerWeldBuilder.Options
                        {
                            CreateWebWelds = true,
                            CreateTopFlangeWelds = true,
                            CreateBottomFlangeWelds = true,
                            WeldLeg = weldLeg,
                            UseMinThicknessOfConnectedPlates = opt.Shell.WeldThicknessUseMinOfConnectedPlates,
                            WeldThickness = opt.Shell.WeldThickness,
                            RestrictToSameSegment = true,
                            StationTolerance = Math.Max(vertexTol, 0.002),
                            ClipTolerance = Math.Max(vertexTol, 0.002)
                        });
                }

                // The general weld-plate pass leaves out support stiffeners and web-flange pairs,
                // which the dedicated builders above handle when they run. A parallel-angle
                // tolerance that is not set falls back to 5 degrees.
                ShellWeldPlateBuilder.AddWeldPlates(
                    shellModel: shellModel,
                    opt: new ShellWeldPlateBuilder.Options
                    {
                        MaxEdgeGap = maxGap,
                        ParallelAngleTolDeg = opt.Shell.WeldParallelAngleTolDeg > 0.0 ? opt.Shell.WeldParallelAngleTolDeg : 5.0,
                        UseMinThicknessOfConnectedPlates = opt.Shell.WeldThicknessUseMinOfConnectedPlates,
                        WeldThickness = opt.Shell.WeldThickness,
                        IncludeSupportStiffeners = false,
                        IncludeWebFlangePairs = false,
                        RestrictToSameSegment = true,
                        MinWeldGap = 1e-5
                    });

                // Final pass with a very tight tolerance.
                double weldOnlyTol = Math.Min(vertexTol, 1e-5);
                // The tolerance is at most 1e-5, so a vertex tolerance of 1e-3 gives 1e-5. This
                // pass therefore welds only vertices that already almost coincide after the weld
                // plates were added.
                ShellGeometrySnapper.SnapAndClose(
                    shellModel: shellModel,
                    opt: new ShellGeometrySnapper.Options
                    {
                        Tolerance = weldOnlyTol,
                        SnapWebsVerticallyToFlanges = false,
                        SnapFlangesHorizontallyToWebs = false,
                        WeldAllVertices = true
                    });
            }
            else
            {
                // Standard-shell behavior without weld panels.
                ShellGeometrySnapper.SnapAndClose(
                    shellModel: shellModel,
                    opt: new ShellGeometrySnapper.Options
                    {
                        Tolerance = 0.03,
                        SnapWebsVerticallyToFlanges = true,
                        SnapFlangesHorizontallyToWebs = true,
                        WeldAllVertices = true
                    });

                // Stiffeners are added between two identical snap passes. The second pass joins
                // the new stiffener panels to the plates that were already snapped.
                ShellSupportBuilder.AddSupportStiffeners(
                    shellModel: shellModel,
                    model: model,
                    opt: new ShellSupportOptions
                    {
                        StiffenerThickness = 0.02
                    });

                ShellGeometrySnapper.SnapAndClose(
                    shellModel: shellModel,
                    opt: new ShellGeometrySnapper.Options
                    {
                        Tolerance = 0.03,
                        SnapWebsVerticallyToFlanges = true,
                        SnapFlangesHorizontallyToWebs = true,
                        WeldAllVertices = true
                    });
            }

            if (shellModel == null) throw new InvalidOperationException("ShellModelBuilder returned null.");
            // A shell model with no panels stops the export, because there would be no slabs to
            // add.
            if (shellModel.Panels == null || shellModel.Panels.Count == 0)
                throw new InvalidOperationException("ShellModelBuilder produced no panels.");

            // Keys are panel ids ignoring case. Each key holds a list, so panels that share an id
            // keep all their slabs.
            Dictionary<string, List<FdSlab>> panelLookup = new Dictionary<string, List<FdSlab>>(StringComparer.OrdinalIgnoreCase);
            List<FdStructureElement> structEls = new List<FdStructureElement>();

            for (int i = 0; i < shellModel.Panels.Count; i++)
            {
                IxneLia.Shells.ShellPanel panel = shellModel.Panels[i];
                if (panel == null) continue;
                if (string.IsNullOrWhiteSpace(panel.Id)) continue;

                // This material lookup passes no material kind, unlike the beam path.
                FdMaterial mat = ResolveMaterial(matDb, panel.MaterialName, opt);

                // Slab geometry and thickness come directly from the shell panel.
                double tPanel = panel.Thickness;
                // Corners A to D are passed in order, and each slab gets the panel id as its
                // identifier.
                FdPoint3d p0 = new FdPoint3d(panel.A.X, panel.A.Y, panel.A.Z);
                FdPoint3d p1 = new FdPoint3d(panel.B.X, panel.B.Y, panel.B.Z);
                FdPoint3d p2 = new FdPoint3d(panel.C.X, panel.C.Y, panel.C.Z);
                FdPoint3d p3 = new FdPoint3d(panel.D.X, panel.D.Y, panel.D.Z);

                FdSlab slab = FdSlab.FromFourPoints(
                    p0, p1, p2, p3,
                    tPanel,
                    mat,
                    null,
                    null,
                    null,
                    panel.Id);

                structEls.Add(slab);

                List<FdSlab> list;
                if (!panelLookup.TryGetValue(panel.Id, out list))
                {
                    list = new List<FdSlab>();
                    panelLookup[panel.Id] = list;
                }
                list.Add(slab);
            }

            // This can throw even when Panels is not empty, if every panel is null or has a blank
            // id.
            if (structEls.Count == 0)
                throw new InvalidOperationException("Shell export produced 0 slabs. Check section region extraction and shell discretization.");

            fdModel.AddElements(structEls, true);

            // Supports derived from the stiffener panels go into a separate AddElements call after
            // the slabs. When none are returned, no call is made.
            List<FdStructureElement> shellSupportEls = BuildShellSupportsFromStiffeners(shellModel, opt);
            if (shellSupportEls != null && shellSupportEls.Count > 0)
                fdModel.AddElements(shellSupportEls, true);

            List<FdLoadElement> fdLoads = BuildShellLoads(model, shellModel, opt, fdLoadCases, panelLookup);

            // If the input has loads but none map onto shell panels, the export throws rather than
            // producing an unloaded model.
            if (model.Loads != null && model.Loads.Count > 0)
            {
                if (fdLoads == null || fdLoads.Count == 0)
                    throw new InvalidOperationException("Shell export: model has loads, but no shell loads were created. Most common causes: LoadCase name mismatch or BarId mismatch (PanelsByBarId).");
            }

            if (fdLoads != null && fdLoads.Count > 0)
            {
                // If AddLoads throws any exception, the loads are handed to TryAddLoadsToModel as
                // a fallback.
                try { fdModel.AddLoads(fdLoads, true); }
                catch { TryAddLoadsToModel(fdModel, fdLoads); }
            }
        }

        /// <summary>
        /// For bars with hot-rolled I, RHS or SHS topology, only the main web, flange and single
        /// plates are snapped, in a temporary ShellModel holding just that bar's main panels. Bars
        /// with fewer than two main panels are skipped. A non-positive tolerance becomes 0.03.
        /// </summary>
        private static void SnapMainPlatesForIntegratedTopologies(ShellModel shellModel, double tolerance)
        {
            if (shellModel == null || shellModel.PanelsByBarId == null || shellModel.PanelsByBarId.Count == 0) return;
            if (tolerance <= 0.0) tolerance = 0.03;

            foreach (KeyValuePair<string, List<ShellPanel>> kv in shellModel.PanelsByBarId)
            {
                List<ShellPanel> panelsForBar = kv.Value;
                if (panelsForBar == null || panelsForBar.Count == 0) continue;

                ShellSectionTopology topology = GetShellTopologyForBar(shellModel, kv.Key, panelsForBar);
                if (!TopologyUsesSharedPlateIntersections(topology)) continue;

                List<ShellPanel> mainPanels = new List<ShellPanel>();
                for (int i = 0; i < panelsForBar.Count; i++)
                {
                    ShellPanel p = panelsForBar[i];
                    if (p == null) continue;
                    if (p.Kind == ShellPlateKind.WebMain || p.Kind == ShellPlateKind.FlangeMain || p.Kind == ShellPlateKind.SingleMain)
                        mainPanels.Add(p);
                }

                if (mainPanels.Count < 2) continue;

                ShellModel tiny = new ShellModel();
                for (int i = 0; i < mainPanels.Count; i++) tiny.Panels.Add(mainPanels[i]);
                tiny.PanelsByBarId[kv.Key] = mainPanels;

                ShellGeometrySnapper.SnapAndClose(
                    shellModel: tiny,
                    opt: new ShellGeometrySnapper.Options
                    {
                        Tolerance = tolerance,
                        SnapWebsVerticallyToFlanges = true,
                        SnapFlangesHorizontallyToWebs = true,
                        WeldAllVertices = true,
                        HorizontalSnapUsesXYOnly = true,
                        UseMedianZForFlangeLevels = true
                    });
            }
        }

        /// <summary>
        /// An explicit per-bar topology entry takes priority. Otherwise the first panel whose
        /// topology is not None decides, and if there is none the result is None.
        /// </summary>
        private static ShellSectionTopology GetShellTopologyForBar(ShellModel shellModel, string barId, List<ShellPanel> panelsForBar)
        {
            ShellSectionTopology topology;
            if (shellModel != null && shellModel.TopologyByBarId != null && !string.IsNullOrWhiteSpace(barId) && shellModel.TopologyByBarId.TryGetValue(barId, out topology))
                return topology;

            if (panelsForBar != null)
            {
                for (int i = 0; i < panelsForBar.Count; i++)
                {
                    ShellPanel p = panelsForBar[i];
                    if (p != null && p.SectionTopology != ShellSectionTopology.None)
                        return p.SectionTopology;
                }
            }

            return ShellSectionTopology.None;
        }

        /// <summary>
        /// Only these three topologies get the main-plate snap before stiffeners are added.
        /// </summary>
        private static bool TopologyUsesSharedPlateIntersections(ShellSectionTopology topology)
        {
            return topology == ShellSectionTopology.HotRolledI
                || topology == ShellSectionTopology.RhsSquare
                || topology == ShellSectionTopology.ShsRectangular;
        }

        /// <summary>
        /// Returns true when there is no per-bar map, or when any bar is welded I, channel, angle
        /// or unresolved. It returns false only when every bar has another topology, for example
        /// when all bars are hot-rolled I.
        /// </summary>
        private static bool ShouldCreateWebFlangeWeldPanels(ShellModel shellModel)
        {
            if (shellModel == null || shellModel.PanelsByBarId == null || shellModel.PanelsByBarId.Count == 0)
                return true;

            foreach (KeyValuePair<string, List<ShellPanel>> kv in shellModel.PanelsByBarId)
            {
                ShellSectionTopology topology = GetShellTopologyForBar(shellModel, kv.Key, kv.Value);
                if (topology == ShellSectionTopology.WeldedI
                    || topology == ShellSectionTopology.CHannel
                    || topology == ShellSectionTopology.Angle
                    || topology == ShellSectionTopology.None)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
