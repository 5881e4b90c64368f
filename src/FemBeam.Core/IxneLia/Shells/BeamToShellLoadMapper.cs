/*
 * Walks the bars of an exported beam model and, for each bar that has an id and a non-empty panel
 * list in the shell model's per-bar index, picks the panels that the option's target selects and
 * sums their widths. SelectTargetPanels sorts one bar's panels by plate kind and sub kind into
 * candidate lists. Mid averages a panel's four corners. Nothing in the shell model is written by
 * MapLoads.
 */
using IxneLia.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxneLia.Shells
{
    /// <summary>
    /// Beam-to-shell load mapping over the generated shell part-panels.
    /// </summary>
    public static class BeamToShellLoadMapper
    {
        /// <summary>
        /// MapLoads reads only Target from these options.
        /// </summary>
        public sealed class Options
        {
            /// <summary>Where to apply distributed loads on the girder: flanges and/or web part-panels.</summary>
            public ShellLoadTarget Target;

            /// <summary>
            /// Load representation switch. Not used by the current mapping.
            /// </summary>
            public ShellLoadRepresentation Representation = ShellLoadRepresentation.AreaLoad;

            /// <summary>
            /// Line-to-pressure conversion switch based on the flange width:
            /// Pressure [kN/m²] = LineLoad [kN/m] / FlangeWidth [m].
            /// </summary>
            public bool ConvertLineToPressureUsingFlangeWidth = true;

            /// <summary>Point-load patch length along the web (local S).</summary>
            public double PointPatchLength = 0.30;

            /// <summary>Point-load patch length across the web (local T).</summary>
            public double PointPatchWidth = 0.30;
        }

        public static void MapLoads(ExportModel beamModel, ShellModel shellModel, Options opt)
        {
            // All three arguments are required and are checked before any bar is visited.
            if (beamModel == null) throw new ArgumentNullException(nameof(beamModel));
            if (shellModel == null) throw new ArgumentNullException(nameof(shellModel));
            if (opt == null) throw new ArgumentNullException(nameof(opt));

            // A missing bar list is not an error: the call returns with nothing done.
            if (beamModel.Bars == null)
                return;

            for (int i = 0; i < beamModel.Bars.Count; i++)
            {
                ExportBar bar = beamModel.Bars[i];
                // Bars without an id are skipped because the panel index is keyed by id;
                // ShellModel builds that dictionary with OrdinalIgnoreCase, so "B1" and "b1" find
                // the same panels.
                if (bar == null || string.IsNullOrWhiteSpace(bar.Id)) continue;

                List<ShellPanel> panels;
                if (!shellModel.PanelsByBarId.TryGetValue(bar.Id, out panels) || panels == null || panels.Count == 0)
                    continue;

                // Select target panels
                List<ShellPanel> targets = SelectTargetPanels(panels, opt.Target);
                // An empty selection, such as a bar with no bottom flanges or a target value not
                // handled by SelectTargetPanels, skips the bar.
                if (targets.Count == 0)
                    continue;

                // Sum of target panel widths (m).
                double flangeWidth = 0.0;
                for (int k = 0; k < targets.Count; k++)
                {
                    // Negative widths are clamped to zero so they cannot reduce the sum: widths
                    // 0.25, 0.25 and -0.01 give 0.50.
                    flangeWidth += Math.Max(0.0, targets[k].Width);
                }

            }
        }

        /// <summary>
        /// Makes one pass over the bar's panels, filling separate lists for top flanges, all bottom
        /// flanges and bottom flanges tagged C1 or C2. It then returns whichever list the target
        /// names, or a new empty list for any other target.
        /// </summary>
        private static List<ShellPanel> SelectTargetPanels(List<ShellPanel> panels, ShellLoadTarget target)
        {
            List<ShellPanel> empty = new List<ShellPanel>();
            List<ShellPanel> topFlanges = new List<ShellPanel>();
            List<ShellPanel> allFlanges = new List<ShellPanel>();
            List<ShellPanel> flangeC1 = new List<ShellPanel>();
            List<ShellPanel> flangeC2 = new List<ShellPanel>();

            for (int i = 0; i < panels.Count; i++)
            {
                ShellPanel p = panels[i];

                if (p.Kind == ShellPlateKind.TopFlange)
                {
                    topFlanges.Add(p);
                    continue;
                }

                if (p.Kind != ShellPlateKind.BottomFlange)
                    continue;

                allFlanges.Add(p);
                // A bottom flange with any other sub kind is kept only in allFlanges.
                if (p.SubKind == ShellPlateSubKind.C1) flangeC1.Add(p);
                if (p.SubKind == ShellPlateSubKind.C2) flangeC2.Add(p);
            }

            if (target == ShellLoadTarget.Web) return topFlanges;

            if (target == ShellLoadTarget.BottomFlange_All) return allFlanges;

            // If no panel is tagged C1, this falls back to all bottom flanges, so untagged
            // sections still yield targets; C2 below works the same way.
            if (target == ShellLoadTarget.BottomFlange_C1)
                return flangeC1.Count > 0 ? flangeC1 : allFlanges;

            if (target == ShellLoadTarget.BottomFlange_C2)
                return flangeC2.Count > 0 ? flangeC2 : allFlanges;

            // fall back
            return empty;
        }

        private static void ComputeRepresentativeBarLine(List<ShellPanel> panels, out ShellPoint3 p0, out ShellPoint3 p1)
        {
            // Use representative identified by min SegmentIndex and max SegmentIndex
            ShellPanel first = null;
            ShellPanel last = null;

            for (int i = 0; i < panels.Count; i++)
            {
                ShellPanel p = panels[i];
                if (first == null || p.SegmentIndex < first.SegmentIndex) first = p;
                if (last == null || p.SegmentIndex > last.SegmentIndex) last = p;
            }

            p0 = Mid(first);
            p1 = Mid(last);
        }

        /// <summary>
        /// Averages the four corners; for a planar parallelogram panel this is its centre, e.g.
        /// corners (0,0), (2,0), (2,1), (0,1) give (1, 0.5).
        /// </summary>
        private static ShellPoint3 Mid(ShellPanel p)
        {
            double x = 0.25 * (p.A.X + p.B.X + p.C.X + p.D.X);
            double y = 0.25 * (p.A.Y + p.B.Y + p.C.Y + p.D.Y);
            double z = 0.25 * (p.A.Z + p.B.Z + p.C.Z + p.D.Z);
            return new ShellPoint3(x, y, z);
        }

    }
}
