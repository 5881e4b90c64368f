using System;
using System.Collections.Generic;
using System.Linq;
using IxneLia.Common;
using IxneLia.Shells;

using FdLoadElement = global::FemDesign.GenericClasses.ILoadElement;
using FdLoadCase = global::FemDesign.Loads.LoadCase;
using FdSlab = global::FemDesign.Shells.Slab;
using FdPoint3d = global::FemDesign.Geometry.Point3d;
using FdVector3d = global::FemDesign.Geometry.Vector3d;
using FdLineEdge = global::FemDesign.Geometry.LineEdge;

namespace IxneLia.FemDesign
{
    /// <summary>
    /// The helpers the other FemDesignExporter slices call: bar axes and points along them, and the loads of the shell model.
    /// </summary>
    public sealed partial class FemDesignExporter
    {
        // Nodes and bars of the export model by id, for finding the axis of a bar.
        private struct AxisCache
        {
            public Dictionary<string, ExportBar> barById;
            public Dictionary<string, ExportNode> nodeById;
        }

        // The point at distance x along the axis from its start.
        internal static FdPoint3d Interp(FdPoint3d axisStart, FdVector3d axisDir, double x)
        {
            // x is not clamped here; BuildShellLoads clamps every x to [0, length] before calling.
            return AddScaled(axisStart, axisDir, x);
        }

        // The point at distance x [m] from the start of the edge, held within the edge.
        private static FdPoint3d PointOnEdge(FdLineEdge edge, double x)
        {
            FdVector3d d = edge.EndPoint - edge.StartPoint;
            double length = d.Length();
            // A degenerate edge of length 1e-12 or less returns a copy of its start point, so the
            // division below never runs with a zero length.
            if (length <= 1e-12) return new FdPoint3d(edge.StartPoint.X, edge.StartPoint.Y, edge.StartPoint.Z);
            // Clamping keeps the point on the edge: with length 4 and x 5 this gives the end
            // point, and with x -1 the start point.
            return AddScaled(edge.StartPoint, new FdVector3d(d.X / length, d.Y / length, d.Z / length), Math.Max(0.0, Math.Min(length, x)));
        }

        // Beam loads on the shell plates of their bar. A line force is spread as a uniform pressure over the target
        // plates of the stretch it covers where it is vertical, uniform and covers whole panels; otherwise it becomes a
        // line force along the target plates. A point force acts on the target plates at its place along the bar.
        private static List<FdLoadElement> BuildShellLoads(
            ExportModel model,
            ShellModel shellModel,
            FemDesignExportOptions opt,
            List<FdLoadCase> fdLoadCases,
            Dictionary<string, List<FdSlab>> panelLookup)
        {
            List<FdLoadElement> loads = new List<FdLoadElement>();
            // Missing inputs give an empty list rather than an exception.
            if (model == null || model.Loads == null || shellModel == null || fdLoadCases == null) return loads;

            AxisCache axes = new AxisCache
            {
                barById = new Dictionary<string, ExportBar>(StringComparer.OrdinalIgnoreCase),
                nodeById = new Dictionary<string, ExportNode>(StringComparer.OrdinalIgnoreCase),
            };
            foreach (ExportNode n in model.Nodes)
            {
                // Ids are matched case-insensitively, and a later duplicate id replaces an earlier
                // one.
                if (n != null && !string.IsNullOrWhiteSpace(n.Id)) axes.nodeById[n.Id] = n;
            }

            foreach (ExportBar b in model.Bars)
            {
                if (b != null && !string.IsNullOrWhiteSpace(b.Id)) axes.barById[b.Id] = b;
            }

            ShellLoadTarget target = opt.Shell.LoadTarget;
            int index = 0;
            foreach (ExportLoad ld in model.Loads)
            {
                if (ld == null || string.IsNullOrWhiteSpace(ld.LoadCaseName) || string.IsNullOrWhiteSpace(ld.BarId)) continue;
                string barId = ld.BarId.Trim();
                // The case name is trimmed and matched case-insensitively, and the first matching
                // load case wins.
                FdLoadCase lc = fdLoadCases.FirstOrDefault(c => string.Equals(c.Name, ld.LoadCaseName.Trim(), StringComparison.OrdinalIgnoreCase));
                List<ShellPanel> barPanels;
                if (lc == null || !shellModel.PanelsByBarId.TryGetValue(barId, out barPanels) || barPanels == null) continue;

                FdPoint3d p0, p1;
                FdVector3d dir;
                double length;
                // Loads whose bar axis cannot be resolved are skipped.
                if (!TryResolveBarAxis(barId, out p0, out p1, out dir, out length, ref axes)) continue;

                // The four shell-level targets pick plates by plate kind; any other target (web or
                // bottom flange) goes through the section-plate selection.
                List<ShellPanel> targets = target == ShellLoadTarget.Wall || target == ShellLoadTarget.Slab
                    || target == ShellLoadTarget.SlabAbove || target == ShellLoadTarget.FoundationUnder
                    ? SelectTargetPanelsForShellLoads(barPanels, target)
                    : SelectBeamLoadPanels(barPanels, target);
                if (targets.Count == 0) continue;

                // The counter only advances for loads that reach at least one plate. Ids look like
                // "SL3_G_B12", and each surface pressure adds "_P1", "_P2" and so on.
                index++;
                string id = "SL" + index + "_" + ld.LoadCaseName.Trim() + "_" + barId;
                FdVector3d offset;

                if (ld.Type == ExportLoadType.PointForce)
                {
                    double x = Math.Max(0.0, Math.Min(length, ld.X0));
                    FdPoint3d at = Interp(p0, dir, x);
                    // If no offset can be computed, the point load stays on the bar axis.
                    if (TryComputeXOnlyFallbackOffsetFromSlabs(targets, p0, dir, x, out offset)) at = AddScaled(at, offset, 1.0);
                    loads.Add(global::FemDesign.Loads.PointLoad.Force(at, new FdVector3d(ld.Fx, ld.Fy, ld.Fz), lc, id));
                    continue;
                }

                // The ends are ordered and clamped: X0 5, X1 2 on a 4 m bar give x0 2 and x1 4.
                double x0 = Math.Max(0.0, Math.Min(length, Math.Min(ld.X0, ld.X1)));
                double x1 = Math.Max(0.0, Math.Min(length, Math.Max(ld.X0, ld.X1)));
                // This skips a stretch that lies wholly beyond the bar, because both ends clamp to
                // the same value.
                if (x1 - x0 <= 1e-9) continue;

                bool uniform = ld.Type == ExportLoadType.UniformForce;
                FdVector3d q0 = new FdVector3d(ld.Qx0, ld.Qy0, ld.Qz0);
                FdVector3d q1 = uniform ? q0 : new FdVector3d(ld.Qx1, ld.Qy1, ld.Qz1);
                // The raw ends were given in reverse order, so the intensities are swapped to keep
                // q0 at the smaller x0.
                if (ld.X1 < ld.X0) { FdVector3d tq = q0; q0 = q1; q1 = tq; }

                List<ShellPanel> covered = new List<ShellPanel>();
                bool wholePanels = true;
                foreach (ShellPanel p in targets)
                {
                    double a, b;
                    PanelAlongRange(p, p0, dir, out a, out b);
                    // A plate that only touches the stretch within 1e-6 does not count as covered.
                    if (b <= x0 + 1e-6 || a >= x1 - 1e-6) continue;
                    covered.Add(p);
                    // A covered plate reaching past either end means the load does not cover whole
                    // plates, so it falls back to a line load.
                    if (a < x0 - 1e-6 || b > x1 + 1e-6) wholePanels = false;
                }

                // Each cross-section plate is counted once, so several segments of the same plate
                // along the bar do not multiply the width.
                double width = SumUniquePanelWidths(covered);
                bool vertical = Math.Abs(q0.X) + Math.Abs(q0.Y) + Math.Abs(q1.X) + Math.Abs(q1.Y) <= 1e-12;
                // Pressure is -qz over the total width: qz -10 over width 2.5 gives 4. Unequal end
                // values are refused by the pressure helper and fall through to a line load.
                if (vertical && wholePanels && width > 1e-9
                    && TryAddUniformSurfacePressure(loads, panelLookup, covered, lc, id, -q0.Z / width, -q1.Z / width))
                    continue;

                // One offset, taken at the middle of the stretch, shifts both ends of the line.
                if (!TryComputeXOnlyFallbackOffsetFromSlabs(targets, p0, dir, 0.5 * (x0 + x1), out offset)) offset = new FdVector3d(0, 0, 0);
                FdLineEdge edge = new FdLineEdge(AddScaled(Interp(p0, dir, x0), offset, 1.0), AddScaled(Interp(p0, dir, x1), offset, 1.0));
                loads.Add(global::FemDesign.Loads.LineLoad.VariableForce(edge, q0, q1, lc, id, true));
            }

            return loads;
        }

        // The section plates a beam load goes on: over the web it enters through the top flange;
        // a bottom-flange target takes all bottom flange plates or those of one cantilever side.
        private static List<ShellPanel> SelectBeamLoadPanels(List<ShellPanel> panels, ShellLoadTarget target)
        {
            // A web target puts the load on the top flange plates.
            if (target == ShellLoadTarget.Web) return panels.Where(p => p != null && p.Kind == ShellPlateKind.TopFlange).ToList();

            List<ShellPanel> bottoms = panels.Where(p => p != null && p.Kind == ShellPlateKind.BottomFlange).ToList();
            ShellPlateSubKind side = target == ShellLoadTarget.BottomFlange_C1 ? ShellPlateSubKind.C1
                : target == ShellLoadTarget.BottomFlange_C2 ? ShellPlateSubKind.C2 : ShellPlateSubKind.None;
            List<ShellPanel> sided = bottoms.Where(p => p.SubKind == side).ToList();
            // A cantilever side is used only when it was asked for and has plates; otherwise all
            // bottom flange plates are used.
            return side != ShellPlateSubKind.None && sided.Count > 0 ? sided : bottoms;
        }
    }
}
