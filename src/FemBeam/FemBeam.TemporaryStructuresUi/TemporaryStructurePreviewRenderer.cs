/*
 * Draws a scaled 2D preview of a frame model onto a WPF Canvas, covering members, hinges, node
 * dots, supports, loads, support reactions, prop force bands, a beam summary panel and a colour
 * legend. Render clears the canvas and fits the model's X/Z extent into the canvas below a
 * reserved top strip. It then adds shapes in a fixed order, so later elements sit on top of
 * earlier ones. Every model point goes through Map with the same minX, minZ, height and scale,
 * which keeps all symbols aligned. Labels made by AddDraggableText can be moved with the mouse;
 * their offsets from the default position are written to LabelOffsets and reapplied on the next
 * Render. Small pixel sizes go through Px so strokes and text keep their on-screen size under
 * ViewportScale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FemBeam.FrameEngine.Analysis;
using FemBeam.FrameEngine.Core;
using FemBeam.TemporaryStructures.Results;
using WpfPath = System.Windows.Shapes.Path;

namespace FemBeam.TemporaryStructuresUi
{
    public sealed class TemporaryStructurePreviewRenderer
    {
        /// <summary>
        /// Every Render removes all children of this canvas, so anything else placed on it is lost
        /// on the next draw. Its ActualWidth and ActualHeight drive the fit.
        /// </summary>
        private readonly Canvas _canvas;
        /// <summary>
        /// Gap in px kept at the left and bottom by Map, and subtracted twice from width and height
        /// when fitting. The same 30 px is reused as the length of horizontal reaction arrows and
        /// as the offset of moment symbols.
        /// </summary>
        private const double Margin = 30.0;

        // Readability offsets in px at zoom=1.00.
        private const double MemberIdHorizontalYOffset = -20.0;
        private const double MemberIdVerticalXOffset = 8.0;
        private const double MemberIdVerticalYOffset = -18.0;
        private const double PropForceLabelVerticalGap = 28.0;
        private const double PropForceDiagramBaseOffset = 12.0;
        private const double PropForceDiagramMaxWidth = 22.0;
        private const double BeamSummaryPanelX = 8.0;
        /// <summary>
        /// A panel top of 34 px puts the beam summaries below the legend, which DrawLegend places
        /// at (8, 8).
        /// </summary>
        private const double BeamSummaryPanelY = 34.0;

        // Member profile labels reuse the same readability offsets as MEMBER ID.
        // Horizontal members: keep the profile just below the member ID on the right side.
        // Vertical members: keep the profile on the right side of the column and at the column mid-height.
        private const double ProfileHorizontalYOffset = MemberIdVerticalXOffset;
        private const double ProfileVerticalXOffset = MemberIdVerticalXOffset;
        private const double ProfileVerticalYOffset = 0.0;
        /// <summary>
        /// Distance in px from a member end to its hinge circle, measured along the member. The
        /// same 14 px also sizes the fixed-support square and half the width of the roller base
        /// line.
        /// </summary>
        private const double ReleaseOffsetPx = 14.0;

        /// <summary>
        /// Drag state shared by the three mouse handlers: set on left button down, read on each
        /// move and cleared on button up. Only one drag runs at a time.
        /// </summary>
        private TextBlock _draggedLabel;
        private DraggablePreviewLabelInfo _draggedLabelInfo;
        /// <summary>
        /// Canvas mouse point and label left/top recorded at button down. Each move applies the
        /// total mouse delta to these start values instead of adding up small steps, so the label
        /// does not drift from the pointer.
        /// </summary>
        private Point _dragStartMouse;
        private Point _dragStartLabel;
        /// <summary>
        /// True while a Ctrl+drag that started on a MEMBER_* label moves every label recorded in
        /// _dragGroupStartPositions.
        /// </summary>
        private bool _dragMemberLabelGroup;

        private const double PreviewLabelFontSize = 11.0;

        /// <summary>
        /// Off by default. When true, each node gets a draggable label keyed NODE:id, worded
        /// according to NodeLabelMode.
        /// </summary>
        public bool ShowNodeLabels { get; set; }

        /// <summary>
        /// A value above zero replaces the default 32 px legend strip; zero or negative values fall
        /// back to it. A beam summary panel can still push the reservation higher.
        /// </summary>
        public double ExternalReservedTopHeight { get; set; }

        /// <summary>
        /// "N1" shows the node id as label and the node name as tooltip.
        /// "U0" shows the node name (falling back to the node id) as label and the node id as tooltip.
        /// </summary>
        public string NodeLabelMode { get; set; } = "N1";

        /// <summary>
        /// These switches are read only during Render, so changing one shows no effect until the
        /// next Render call. ShowLoads covers both member and nodal loads, and ShowPropForces
        /// covers both the contact-force diagrams and their member-result fallback.
        /// </summary>
        public bool ShowMemberIds { get; set; } = true;
        public bool ShowProfiles { get; set; } = true;
        public bool ShowLoads { get; set; } = true;
        public bool ShowReactions { get; set; } = true;
        public bool ShowPropForces { get; set; } = true;
        public bool ShowBeamSummaries { get; set; } = true;
        public bool ShowLegend { get; set; } = true;

        /// <summary>
        /// Reserves space at the top of the canvas for the legend and places the beam summary panel below it.
        /// </summary>
        public bool ReserveLegendSpace { get; set; } = true;
        /// <summary>
        /// Registries rebuilt on every Render from the keyed labels that AddDraggableText creates;
        /// a group drag looks up a member's sibling labels here. When a key repeats, only the last
        /// label is kept.
        /// </summary>
        private readonly Dictionary<string, TextBlock> _draggableLabelByKey = new Dictionary<string, TextBlock>();
        private readonly Dictionary<string, DraggablePreviewLabelInfo> _draggableInfoByKey = new Dictionary<string, DraggablePreviewLabelInfo>();
        /// <summary>
        /// Left/top of each label in a Ctrl+drag group at button down, keyed like LabelOffsets. It
        /// is empty outside a group drag.
        /// </summary>
        private readonly Dictionary<string, Point> _dragGroupStartPositions = new Dictionary<string, Point>();
        /// <summary>
        /// Current preview viewport zoom. Values are ratios, e.g. 1.00 = 100%, 1.25 = 125%.
        /// The renderer divides small explicit preview dimensions by this value after the canvas has already
        /// scaled drawn geometry, so stroke widths and small glyph/text footprints stay readable without
        /// fighting the user's chosen zoom.
        /// </summary>
        public double ViewportScale { get; set; } = 1.00;

        /// <summary>
        /// Drag offsets applied on the next render. Keys are visual label keys, e.g. MEMBER_ID:5.
        /// Offsets are stored relative to each label's original default position before dragging.
        /// </summary>
        public Dictionary<string, Point> LabelOffsets { get; set; } = new Dictionary<string, Point>();

        /// <summary>
        /// The renderer keeps this canvas for its lifetime and draws nothing until Render is
        /// called.
        /// </summary>
        public TemporaryStructurePreviewRenderer(Canvas canvas)
        {
            _canvas = canvas;
        }

        /// <summary>
        /// Draws the structure and result annotations without prop contact forces or beam summaries.
        /// </summary>
        public void Render(FrameModel model, FrameResult result)
        {
            // With both sequences null, prop forces come from the member-result fallback for
            // Prop-named members, and DrawBeamSummaryPanel returns without drawing a panel.
            Render(model, result, null, null);
        }

        /// <summary>
        /// Draws the structure with prop contact forces but without beam summaries.
        /// </summary>
        public void Render(FrameModel model, FrameResult result, IEnumerable<TemporaryContactForceResult> contactForces)
        {
            Render(model, result, contactForces, null);
        }

        /// <summary>
        /// Draws structure, prop forces, support reactions and beam result summary labels.
        /// </summary>
        public void Render(FrameModel model, FrameResult result, IEnumerable<TemporaryContactForceResult> contactForces, IEnumerable<TemporaryMemberForceSummary> memberForces)
        {
            // Shapes and label registries are cleared before the model check, so a null or empty
            // model leaves a blank canvas instead of the previous drawing.
            _canvas.Children.Clear();
            _draggableLabelByKey.Clear();
            _draggableInfoByKey.Clear();
            if (model == null || model.Nodes == null || model.Nodes.Count == 0) return;
            // Before the first layout pass ActualWidth and ActualHeight are 0, so both are floored
            // at 100 px to keep the fitted sizes positive.
            double w = Math.Max(100.0, _canvas.ActualWidth);
            double h = Math.Max(100.0, _canvas.ActualHeight);
            double minX = model.Nodes.Min(n => n.X), maxX = model.Nodes.Max(n => n.X);
            double minZ = model.Nodes.Min(n => n.Z), maxZ = model.Nodes.Max(n => n.Z);
            // The reserved strip only reduces the height used for scaling. Map still anchors the
            // lowest Z at the bottom margin, so the highest node lands at Margin + reservedTop or
            // lower.
            double reservedTop = EstimateReservedTopHeight(model, memberForces);
            double availableHeight = Math.Max(50.0, h - 2 * Margin - reservedTop);
            // Uniform scale, taken as the smaller of the horizontal and vertical fits; spans are
            // floored at 1e-9 so a flat or single-node model does not divide by zero. Example:
            // w=800, h=600, reservedTop=32, X span 10, Z span 3 gives (800-60)/10=74 and
            // (600-60-32)/3≈169.3, so scale=74.
            double scale = Math.Min((w - 2 * Margin) / Math.Max(1e-9, maxX - minX), availableHeight / Math.Max(1e-9, maxZ - minZ));
            var overCapacityPropColumns = BuildOverCapacityPropSet(contactForces);

            // ToDictionary throws ArgumentException if two nodes share an Id.
            var nodeById = model.Nodes.ToDictionary(n => n.Id, n => n);

            foreach (FrameMember m in model.Members)
            {
                // Members with a missing end node are silently skipped, as are their labels and
                // hinges.
                if (!nodeById.TryGetValue(m.StartNodeId, out FrameNode a) || !nodeById.TryGetValue(m.EndNodeId, out FrameNode b)) continue;
                Point p1 = Map(a.X, a.Z, minX, minZ, h, scale), p2 = Map(b.X, b.Z, minX, minZ, h, scale);

                // Verticality is tested on model X with a 1e-9 tolerance. Only vertical members
                // can turn red for exceeded capacity; other members are drawn black.
                bool isVertical = Math.Abs(a.X - b.X) < 1e-9;
                bool isOverCapacityProp = isVertical && overCapacityPropColumns.Contains(m.Id);
                Brush brush = isOverCapacityProp ? Brushes.Red : (isVertical ? Brushes.DarkSlateGray : Brushes.Black);

                var line = new System.Windows.Shapes.Line
                {
                    X1 = p1.X, Y1 = p1.Y, X2 = p2.X, Y2 = p2.Y,
                    Stroke = brush, StrokeThickness = Px(isOverCapacityProp ? 3.0 : (isVertical ? 2.2 : 2.0))
                };
                _canvas.Children.Add(line);

                Point mid = new Point((p1.X + p2.X) * 0.5, (p1.Y + p2.Y) * 0.5);
                // This test is done in screen space, and exactly 45° counts as horizontal. It
                // picks between the above-midpoint label layout and the beside-the-column layout.
                bool isMostlyHorizontal = Math.Abs(p2.X - p1.X) >= Math.Abs(p2.Y - p1.Y);
                // GetVerticalLabelSide returns 1.0 for every id, so vertical-member labels always
                // go to the right.
                double labelSide = GetVerticalLabelSide(m.Id);
                if (ShowMemberIds)
                {
                    double memberLabelX;
                    double memberLabelY;
                    // Mostly horizontal: 3 px right of the midpoint and 20 px above it. Otherwise:
                    // 8 px to the right and 18 px above the column midpoint.
                    if (isMostlyHorizontal)
                    {
                        memberLabelX = mid.X + 3;
                        memberLabelY = mid.Y + MemberIdHorizontalYOffset;
                    }
                    else
                    {
                        memberLabelX = mid.X + labelSide * MemberIdVerticalXOffset;
                        memberLabelY = mid.Y + MemberIdVerticalYOffset;
                    }
                    AddDraggableText(
                        "MEMBER_ID:" + m.Id,
                        "M" + m.Id,
                        m.Name,
                        memberLabelX,
                        memberLabelY,
                        Brushes.DarkSlateGray,
                        PreviewLabelFontSize);
                }

                if (ShowProfiles)
                {
                    DrawMemberProfileLabel(m, mid, isMostlyHorizontal, labelSide);
                }

                // Hinges sit 14 px inward from each released end along the screen direction. A
                // zero-length member on screen has no direction, so no hinges are drawn for it.
                Vector dir = p2 - p1;
                if (dir.Length > 1e-9)
                {
                    dir.Normalize();
                    if (m.ReleaseStartRy) DrawHingeSymbol(p1 + dir * ReleaseOffsetPx);
                    if (m.ReleaseEndRy) DrawHingeSymbol(p2 - dir * ReleaseOffsetPx);
                }
            }

            // Member loads are drawn after all member lines, so their arrows lie on top of the
            // members.
            if (ShowLoads)
                DrawMemberLoads(model, nodeById, minX, minZ, h, scale);

            // Node dots are 6 px circles centred on the mapped point and drawn after the members,
            // so they cover the line ends.
            foreach (var n in model.Nodes)
            {
                Point p = Map(n.X, n.Z, minX, minZ, h, scale);
                var dot = new Ellipse { Width = 6, Height = 6, Fill = Brushes.Black };
                Canvas.SetLeft(dot, p.X - 3); Canvas.SetTop(dot, p.Y - 3);
                _canvas.Children.Add(dot);
                if (ShowNodeLabels)
                {
                    // Comparison ignores case; any mode other than U0, including null, behaves as
                    // N1. In U0 mode a blank name falls back to "N" + id.
                    bool updatedU0TemporaryStructureLabel =
                        string.Equals(NodeLabelMode, "U0", StringComparison.OrdinalIgnoreCase);
                    string visibleNodeLabel = updatedU0TemporaryStructureLabel && !string.IsNullOrWhiteSpace(n.Name)
                        ? n.Name
                        : "N" + n.Id;
                    string nodeLabelToolTip = updatedU0TemporaryStructureLabel
                        ? "Node id: N" + n.Id
                        : n.Name;
                    // Nodes named L... are labelled below the node, all others above it.
                    double nodeLabelX = p.X + 5;
                    // "Above" here means 22 px above the node point, reusing
                    // PropForceDiagramMaxWidth as the gap.
                    double nodeLabelY = !string.IsNullOrEmpty(n.Name) && n.Name.StartsWith("L", StringComparison.OrdinalIgnoreCase)
                        ? p.Y + 6
                        : p.Y - PropForceDiagramMaxWidth;
                    AddDraggableText("NODE:" + n.Id, visibleNodeLabel, nodeLabelToolTip, nodeLabelX, nodeLabelY, Brushes.Black, 10);
                }
            }

            // Supports whose node is missing are skipped. A node with several supports gets one
            // symbol per support.
            foreach (var s in model.Supports)
            {
                if (!nodeById.TryGetValue(s.NodeId, out FrameNode n)) continue;
                Point p = Map(n.X, n.Z, minX, minZ, h, scale);
                DrawSupportSymbol(p, s);
            }

            if (ShowLoads)
            {
                foreach (var l in model.NodalLoads)
                {
                    if (!nodeById.TryGetValue(l.NodeId, out FrameNode n)) continue;
                    Point p = Map(n.X, n.Z, minX, minZ, h, scale);
                    // A positive Fz puts the arrow tail 28 px below the node (screen Y grows
                    // downward), so the arrow points up into the node; a negative Fz draws it from
                    // above. The label sits 6 px right of the tail and 15 px higher.
                    if (Math.Abs(l.Fz) > 1e-9) { DrawArrow(p.X, p.Y + Math.Sign(l.Fz) * PropForceLabelVerticalGap, p.X, p.Y, Brushes.DarkRed); AddText($"Fz={Fmt(l.Fz)} kN", p.X + 6, p.Y + Math.Sign(l.Fz) * PropForceLabelVerticalGap - 15, Brushes.DarkRed); }
                    // A positive Fx puts the tail 28 px to the left, so the arrow points in +X;
                    // the label sits 4 px right of the tail and 20 px above the node.
                    if (Math.Abs(l.Fx) > 1e-9) { DrawArrow(p.X - Math.Sign(l.Fx) * PropForceLabelVerticalGap, p.Y, p.X, p.Y, Brushes.DarkRed); AddText($"Fx={Fmt(l.Fx)} kN", p.X - Math.Sign(l.Fx) * PropForceLabelVerticalGap + 4, p.Y - 20, Brushes.DarkRed); }
                }
            }

            // The summary panel and legend are added last, so they cover any shapes underneath
            // them.
            DrawResultAnnotations(model, result, nodeById, minX, maxX, minZ, h, scale, contactForces);
            if (ShowBeamSummaries)
                DrawBeamSummaryPanel(model, result, nodeById, memberForces);
            if (ShowLegend)
                DrawLegend();
        }

        /// <summary>
        /// Collects the column member ids whose contact force exceeds the capacity; these are drawn red.
        /// </summary>
        private static HashSet<int> BuildOverCapacityPropSet(IEnumerable<TemporaryContactForceResult> contactForces)
        {
            // Null entries are ignored. The set can be empty, in which case no member is drawn
            // red.
            var ids = new HashSet<int>();
            if (contactForces == null) return ids;
            foreach (var contact in contactForces)
            {
                if (contact == null) continue;
                if (contact.IsCapacityExceeded) ids.Add(contact.ColumnMemberId);
            }
            return ids;
        }

        /// <summary>
        /// Worked example: ExternalReservedTopHeight 0 and ReserveLegendSpace true give 32. With 3
        /// summary lines the result is max(32, 34 + 28 + 3×15 + 12) = 119 px.
        /// </summary>
        private double EstimateReservedTopHeight(FrameModel model, IEnumerable<TemporaryMemberForceSummary> memberForces)
        {
            const double CanvasMarginForLegend = 32.0;

            double reserved = Math.Max(0.0, ExternalReservedTopHeight);
            // A positive external height wins over the legend strip; zero or negative values fall
            // back to 32 px, or to 0 when ReserveLegendSpace is off.
            if (reserved <= 0.0)
                reserved = ReserveLegendSpace ? CanvasMarginForLegend : 0.0;

            if (!ShowBeamSummaries) return reserved;

            int lines = CountBeamSummaryLines(model, memberForces);
            if (lines <= 0) return reserved;

            // Must match the Canvas.SetTop value used by DrawBeamSummaryPanel, or the reserved
            // strip and the drawn panel will not line up.
            double panelY = ReserveLegendSpace ? BeamSummaryPanelY : 8.0;

            // Leave a clear band for prop-force/reaction diagrams below the beam-summary text.
            double firstDiagramClearance = PropForceLabelVerticalGap;

            // Reserve the full visible panel height so the structure is scaled below the panel.
            const double BeamSummaryLineHeight = 15.0;
            double beamSummaryVisibleHeight = firstDiagramClearance + lines * BeamSummaryLineHeight;
            return Math.Max(reserved, panelY + beamSummaryVisibleHeight + PropForceDiagramBaseOffset);
        }

        /// <summary>
        /// Counts members whose name starts with Upper or Lower, ignoring case. When summaries are
        /// supplied, only members with a summary entry are counted. The count only sizes the
        /// reserved strip.
        /// </summary>
        private static int CountBeamSummaryLines(FrameModel model, IEnumerable<TemporaryMemberForceSummary> memberForces)
        {
            if (model == null || model.Members == null) return 0;

            var validMemberIds = memberForces == null
                ? null
                : new HashSet<int>(memberForces.Select(m => m.MemberId));

            int count = 0;
            foreach (var m in model.Members)
            {
                if (m == null || m.Name == null) continue;
                if (validMemberIds != null && !validMemberIds.Contains(m.Id)) continue;

                if (m.Name.StartsWith("Upper", StringComparison.OrdinalIgnoreCase) ||
                    m.Name.StartsWith("Lower", StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                }
            }

            return count;
        }

        private void DrawMemberProfileLabel(FrameMember member, Point mid, bool isMostlyHorizontal, double labelSide)
        {
            if (member == null || string.IsNullOrWhiteSpace(member.ProfileName)) return;

            double profileX;
            double profileY;

            // Horizontal: 3 px right of the midpoint and 8 px below it, under the member ID.
            // Vertical: 8 px to the right at mid-height, 18 px below the member ID.
            if (isMostlyHorizontal)
            {
                profileX = mid.X + 3.0;
                profileY = mid.Y + ProfileHorizontalYOffset;
            }
            else
            {
                profileX = mid.X + labelSide * ProfileVerticalXOffset;
                profileY = mid.Y + ProfileVerticalYOffset;
            }

            AddDraggableText(
                "MEMBER_PROFILE:" + member.Id,
                member.ProfileName,
                "M" + member.Id,
                profileX,
                profileY,
                Brushes.DimGray,
                PreviewLabelFontSize);
        }

        /// <summary>
        /// A white-filled 7 px circle centred on the point, so the member line is hidden inside it
        /// and the hinge reads as an open ring.
        /// </summary>
        private void DrawHingeSymbol(Point p)
        {
            var e = new Ellipse { Width = 7, Height = 7, Stroke = Brushes.DarkSlateGray, StrokeThickness = Px(1.4), Fill = Brushes.White };
            Canvas.SetLeft(e, p.X - 3.5); Canvas.SetTop(e, p.Y - 3.5);
            _canvas.Children.Add(e);
        }

        private void DrawMemberLoads(FrameModel model, Dictionary<int, FrameNode> nodeById, double minX, double minZ, double h, double scale)
        {
            if (model == null || model.MemberLoads == null || model.MemberLoads.Count == 0) return;
            // Loads on the same member, span and reference frame are merged into one group. Start
            // and end are sorted and rounded to 6 decimals so reversed or slightly differing
            // ratios still match. Groups are drawn in member and start order.
            foreach (var group in model.MemberLoads
                .GroupBy(l => new { l.MemberId, Start = Math.Round(Math.Min(l.StartRatio, l.EndRatio), 6), End = Math.Round(Math.Max(l.StartRatio, l.EndRatio), 6), l.ReferenceFrame })
                .OrderBy(g => g.Key.MemberId).ThenBy(g => g.Key.Start))
            {
                var member = model.Members.FirstOrDefault(m => m.Id == group.Key.MemberId); if (member == null) continue;
                if (!nodeById.TryGetValue(member.StartNodeId, out FrameNode a) || !nodeById.TryGetValue(member.EndNodeId, out FrameNode b)) continue;
                Point p1 = Map(a.X, a.Z, minX, minZ, h, scale), p2 = Map(b.X, b.Z, minX, minZ, h, scale);
                Vector axis = p2 - p1; if (axis.Length < 1e-9) continue;
                // Ratios are clamped to 0..1, so a load reaching past a member end is drawn only
                // up to that end.
                double r1 = Math.Max(0, Math.Min(1, group.Key.Start)), r2 = Math.Max(0, Math.Min(1, group.Key.End));
                Point q1 = p1 + axis * r1, q2 = p1 + axis * r2;
                // Intensities of every load in the group are summed at each end. The arrows and
                // the label then use the average of start and end, so a linear load shows as
                // uniform.
                double qx = group.Sum(x => x.QxStart), qz = group.Sum(x => x.QzStart), qxEnd = group.Sum(x => x.QxEnd), qzEnd = group.Sum(x => x.QzEnd);
                double avgVertical = 0.5 * (qz + qzEnd);
                double avgHorizontal = 0.5 * (qx + qxEnd);

                // Five arrows spaced evenly over the loaded stretch. Example: ratios 0.2 to 0.6
                // put arrows at 0.2, 0.3, 0.4, 0.5 and 0.6 of the member.
                int arrowCount = 5;
                for (int arrow = 0; arrow < arrowCount; arrow++)
                {
                    double f = arrowCount <= 1 ? 0.5 : arrow / (double)(arrowCount - 1);
                    Point pa = q1 + (q2 - q1) * f;
                    // Each arrow is 22 px long. A positive average starts below (or left of) the
                    // member and points into it, the same convention as nodal loads.
                    if (Math.Abs(avgVertical) > 1e-9)
                        DrawArrow(pa.X, pa.Y + Math.Sign(avgVertical) * PropForceDiagramMaxWidth, pa.X, pa.Y, Brushes.DarkRed);
                    if (Math.Abs(avgHorizontal) > 1e-9)
                        DrawArrow(pa.X - Math.Sign(avgHorizontal) * PropForceDiagramMaxWidth, pa.Y, pa.X, pa.Y, Brushes.DarkRed);
                }

                var parts = new List<string>();
                if (Math.Abs(avgHorizontal) > 1e-9) parts.Add("qx=" + Fmt(avgHorizontal));
                if (Math.Abs(avgVertical) > 1e-9) parts.Add("qz=" + Fmt(avgVertical));
                if (parts.Count > 0)
                {
                    Point mid = q1 + (q2 - q1) * 0.5;
                    // The label sits 4 px right of the loaded stretch's midpoint and 34 px above
                    // it, reusing BeamSummaryPanelY as the gap.
                    AddText(string.Join("  ", parts.ToArray()) + " kN/m", mid.X + 4, mid.Y - BeamSummaryPanelY, Brushes.DarkRed);
                }
            }
        }

        private void DrawResultAnnotations(FrameModel model, FrameResult result, Dictionary<int, FrameNode> nodeById, double minX, double maxX, double minZ, double h, double scale, IEnumerable<TemporaryContactForceResult> contactForces)
        {
            // Without a result there are no reactions or prop forces to show, so nothing is drawn
            // here.
            if (result == null) return;

            if (ShowReactions && result.SupportReactions != null)
            {
                // Only the first support per node is used to decide how a reaction arrow is drawn.
                var supportByNode = model != null && model.Supports != null ? model.Supports.GroupBy(x => x.NodeId).ToDictionary(g=>g.Key,g=>g.First()) : new Dictionary<int,FrameSupport>();
                foreach (var reaction in result.SupportReactions)
                {
                    if (!nodeById.TryGetValue(reaction.NodeId, out FrameNode node)) continue;
                    Point p = Map(node.X, node.Z, minX, minZ, h, scale);
                    FrameSupport support = null; supportByNode.TryGetValue(reaction.NodeId, out support);
                    // Nodes at the model's minimum Z, which Map places at the bottom of the
                    // drawing. End tests use the overall X extent with a 1e-6 tolerance.
                    bool isTopSupport = node.Z <= minZ + 1e-6;
                    bool isLeftEnd = node.X <= minX + 1e-6;
                    bool isRightEnd = node.X >= maxX - 1e-6;

                    // Supports with a vertical restraint are treated as prop supports.
                    bool isPropSupport = support != null && support.Uz != RestraintKind.Free;

                    if (Math.Abs(reaction.Fz) > 1e-6)
                    {
                        // +1 starts the 28 px arrow below the node and points it up. Prop supports
                        // and minimum-Z supports use +1; other supports get the arrow from above.
                        double direction = isPropSupport ? 1.0 : (isTopSupport ? 1.0 : -1.0);
                        DrawArrow(p.X, p.Y + direction * PropForceLabelVerticalGap, p.X, p.Y, Brushes.Indigo);
                        Point label;
                        // Labels at the left end go 68 px left and those at the right end go 12 px
                        // right, so text stays outside the structure; interior labels go 28 px
                        // left. All are 36 px along the arrow direction, minus 7.
                        if (isLeftEnd) label = new Point(p.X - 68, p.Y + direction * 36 - 7);
                        else if (isRightEnd) label = new Point(p.X + PropForceDiagramBaseOffset, p.Y + direction * 36 - 7);
                        else label = new Point(p.X - PropForceLabelVerticalGap, p.Y + direction * 36 - 7);
                        AddLeaderText("Rz=" + Fmt(reaction.Fz) + " kN", p, label, Brushes.Indigo);
                    }

                    if (Math.Abs(reaction.Fx) > 1e-6)
                    {
                        // At the ends the 30 px arrow starts outside the structure. At interior
                        // nodes its direction follows the sign: Fx ≥ 0 starts the tail on the left
                        // so the arrow points in +X.
                        double horizontalOutward = isRightEnd ? 1.0 : -1.0;
                        if (!isLeftEnd && !isRightEnd)
                            horizontalOutward = reaction.Fx >= 0.0 ? -1.0 : 1.0;

                        DrawArrow(p.X + horizontalOutward * Margin, p.Y, p.X, p.Y, Brushes.Indigo);
                        Point label;
                        if (isLeftEnd) label = new Point(p.X - 76, p.Y - 16);
                        else if (isRightEnd) label = new Point(p.X + 16, p.Y - 16);
                        else label = new Point(p.X - Margin, p.Y - 18);
                        AddLeaderText("Rx=" + Fmt(reaction.Fx) + " kN", p, label, Brushes.Indigo);
                    }

                    if (Math.Abs(reaction.My) > 1e-6)
                        DrawReactionMomentSymbol(p, reaction.My, Brushes.Indigo);
                }
            }

            // Becomes true once any contact force is drawn. The member-result fallback below then
            // stays off, so the two sources never draw over each other.
            bool prefersContactForces = false;
            if (ShowPropForces && contactForces != null)
            {
                var contactList = contactForces.Where(c => c != null).ToList();
                // The largest absolute compression sets the band width scale, so the biggest force
                // gets the full 22 px extra width. The 1e-9 floor keeps the division defined when
                // all forces are zero.
                double maxContact = contactList.Count > 0 ? Math.Max(1e-9, contactList.Max(c => Math.Abs(c.AxialCompression_kN))) : 1.0;
                foreach (var contact in contactList)
                {
                    var prop = model.Members.FirstOrDefault(m => m.Id == contact.ColumnMemberId);
                    if (prop == null) continue;
                    if (!nodeById.TryGetValue(prop.StartNodeId, out FrameNode a) || !nodeById.TryGetValue(prop.EndNodeId, out FrameNode b)) continue;
                    Point p1 = Map(a.X, a.Z, minX, minZ, h, scale), p2 = Map(b.X, b.Z, minX, minZ, h, scale);
                    Point mid = new Point((p1.X + p2.X) * 0.5, (p1.Y + p2.Y) * 0.5);
                    // Only compression above 1e-6 kN is drawn; zero or tensile contact entries
                    // leave no band or label.
                    if (contact.AxialCompression_kN <= 1e-6) continue;
                    double side = GetVerticalLabelSide(contact.ColumnMemberId);
                    Point label = new Point(mid.X + side * ProfileVerticalXOffset, mid.Y + PropForceLabelVerticalGap);
                    Brush brush = contact.IsCapacityExceeded ? Brushes.Red : Brushes.DarkGreen;
                    DrawPropVerticalForceDiagram(p1, p2, contact.AxialCompression_kN, maxContact, side, brush);
                    AddDraggableText(
                        "MEMBER_FORCE:" + contact.ColumnMemberId,
                        "N=" + Fmt(contact.AxialCompression_kN) + " kN",
                        "Connection force for M" + contact.ColumnMemberId,
                        label.X,
                        label.Y,
                        brush,
                        PreviewLabelFontSize
                    );
                    prefersContactForces = true;
                }
            }

            if (ShowPropForces && !prefersContactForces && result.MemberResults != null)
            {
                // The fallback uses member results whose model member name starts with Prop,
                // ignoring case.
                var propMembers = result.MemberResults.Where(mr => model.Members.FirstOrDefault(m => m.Id == mr.MemberId) is FrameMember m && m.Name != null && m.Name.StartsWith("Prop", StringComparison.OrdinalIgnoreCase)).ToList();
                double maxForce = 1e-9;
                foreach (var mr in propMembers)
                {
                    double signed = 0.0;
                    // The force is the larger magnitude of LocalEndForces[0] and [3], and needs at
                    // least four entries; otherwise it is 0. The maximum starts at 1e-9 so the
                    // later division stays defined.
                    if (mr.LocalEndForces != null && mr.LocalEndForces.Length >= 4) signed = Math.Max(Math.Abs(mr.LocalEndForces[0]), Math.Abs(mr.LocalEndForces[3]));
                    maxForce = Math.Max(maxForce, signed);
                }
                foreach (var mr in propMembers)
                {
                    var member = model.Members.FirstOrDefault(m => m.Id == mr.MemberId); if (member == null) continue;
                    if (!nodeById.TryGetValue(member.StartNodeId, out FrameNode a) || !nodeById.TryGetValue(member.EndNodeId, out FrameNode b)) continue;
                    Point p1 = Map(a.X, a.Z, minX, minZ, h, scale), p2 = Map(b.X, b.Z, minX, minZ, h, scale);
                    Point mid = new Point((p1.X + p2.X) * 0.5, (p1.Y + p2.Y) * 0.5);
                    double signedFallback = 0.0;
                    if (mr.LocalEndForces != null && mr.LocalEndForces.Length >= 4)
                        signedFallback = Math.Max(Math.Abs(mr.LocalEndForces[0]), Math.Abs(mr.LocalEndForces[3]));
                    // Members whose fallback force is at most 1e-6 are skipped. The label shows
                    // the magnitude, so it is never negative.
                    if (signedFallback <= 1e-6) continue;
                    double side = GetVerticalLabelSide(member.Id);
                    DrawPropVerticalForceDiagram(p1, p2, signedFallback, maxForce, side, Brushes.DarkGreen);
                    AddDraggableText(
                        "MEMBER_FORCE:" + member.Id,
                        "N=" + Fmt(Math.Abs(signedFallback)) + " kN",
                        "Connection force for M" + member.Id,
                        mid.X + side * ProfileVerticalXOffset,
                        mid.Y + PropForceLabelVerticalGap,
                        Brushes.DarkGreen,
                        PreviewLabelFontSize
                    );
                }
            }
        }

        private void DrawBeamSummaryPanel(FrameModel model, FrameResult result, Dictionary<int, FrameNode> nodeById, IEnumerable<TemporaryMemberForceSummary> memberForces)
        {
            if (model == null) return;
            if (memberForces == null) return;

            // If a member id appears more than once in the summaries, only its first entry is
            // used. A repeated NodeId among displacements makes ToDictionary throw
            // ArgumentException.
            var forceByMember = memberForces.GroupBy(m => m.MemberId).ToDictionary(g => g.Key, g => g.First());
            var displacementByNode = result != null && result.NodeDisplacements != null
                ? result.NodeDisplacements.ToDictionary(d => d.NodeId, d => d)
                : new Dictionary<int, NodeDisplacement>();

            var lines = new List<string>();
            // Lines follow member Id order. A member is listed only if it has an Upper/Lower name,
            // a force summary and both end nodes.
            foreach (var m in model.Members.OrderBy(m => m.Id))
            {
                if (m == null || m.Name == null) continue;
                if (!m.Name.StartsWith("Upper", StringComparison.OrdinalIgnoreCase) &&
                    !m.Name.StartsWith("Lower", StringComparison.OrdinalIgnoreCase)) continue;

                if (!forceByMember.TryGetValue(m.Id, out TemporaryMemberForceSummary fs)) continue;
                if (!nodeById.TryGetValue(m.StartNodeId, out FrameNode a) || !nodeById.TryGetValue(m.EndNodeId, out FrameNode b)) continue;

                double maxUzMm = ComputeMaxUzAlongMemberMm(m, a, b, result, displacementByNode);

                // Example line: "M12 Upper1: Vmax=45.3 kN, Mmax=1.23 kNm, Uzmax=4.56 mm", with
                // values formatted by Fmt and FmtMm.
                string line = "M" + m.Id + " " + m.Name +
                              ": Vmax=" + Fmt(fs.MaxAbsV_kN) +
                              " kN, Mmax=" + Fmt(fs.MaxAbsM_kNm) +
                              " kNm";

                line += ", Uzmax=" + FmtMm(maxUzMm) + " mm";

                lines.Add(line);
            }

            // No qualifying member means no panel, not even the heading.
            if (lines.Count == 0) return;

            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4)
            };

            var panel = new StackPanel { Orientation = Orientation.Vertical };
            panel.Children.Add(new TextBlock { Text = "Beam summaries", Foreground = Brushes.SteelBlue, FontWeight = FontWeights.SemiBold, FontSize = Font(PreviewLabelFontSize) });
            foreach (var line in lines)
                panel.Children.Add(new TextBlock { Text = line, Foreground = Brushes.SteelBlue, FontSize = Font(PreviewLabelFontSize) });

            border.Child = panel;
            // Keep summaries near the top of the drawing area, inside the reserved strip.
            Canvas.SetLeft(border, BeamSummaryPanelX);
            // Must stay equal to the panel top used by EstimateReservedTopHeight, so the structure
            // is scaled below this panel.
            Canvas.SetTop(border, ReserveLegendSpace ? BeamSummaryPanelY : 8.0);
            _canvas.Children.Add(border);
        }

        /// <summary>
        /// Maximum |Uz| (mm) along the member chord: all supplied node displacements whose XZ lies on the segment,
        /// plus both end nodes.
        /// </summary>
        private static double ComputeMaxUzAlongMemberMm(FrameMember member, FrameNode a, FrameNode b, FrameResult result, Dictionary<int, NodeDisplacement> dispByNode)
        {
            // Starts at 0, so the result is 0 when no displacement is found. Nodes come from
            // result.Model rather than the drawn model, but displacements are matched by node Id.
            double maxUzMm = 0.0;

            if (result != null && result.Model != null && result.Model.Nodes != null)
            {
                foreach (var node in result.Model.Nodes)
                {
                    // A node counts only if it lies on the member chord within 1e-7 model units.
                    // This picks up intermediate nodes created inside the member.
                    if (!TryPointOnSegment(node.X, node.Z, a.X, a.Z, b.X, b.Z, 1e-7, out double t)) continue;
                    if (!dispByNode.TryGetValue(node.Id, out NodeDisplacement nd)) continue;
                    // |Uz| is multiplied by 1000 to give the millimetre figure shown in the panel.
                    maxUzMm = Math.Max(maxUzMm, Math.Abs(nd.Uz) * 1000.0);
                }
            }

            // End nodes are checked directly, so they count even when result.Model is null.
            if (dispByNode.TryGetValue(a.Id, out NodeDisplacement fa))
                maxUzMm = Math.Max(maxUzMm, Math.Abs(fa.Uz) * 1000.0);
            if (dispByNode.TryGetValue(b.Id, out NodeDisplacement fb))
                maxUzMm = Math.Max(maxUzMm, Math.Abs(fb.Uz) * 1000.0);

            return maxUzMm;
        }

        private static bool TryPointOnSegment(double px, double pz, double x1, double z1, double x2, double z2, double tol, out double t)
        {
            // Projects the point onto the segment with parameter t. It rejects a segment shorter
            // than tol, a t outside [-tol, 1+tol], and a perpendicular distance above tol.
            // Example: segment (0,0)-(4,0) and point (1,0) give t=0.25 and distance 0, so true;
            // point (1,0.001) is 0.001 off the line, so false.
            t = 0.0;
            double dx = x2 - x1;
            double dz = z2 - z1;
            double len2 = dx * dx + dz * dz;
            if (len2 <= tol * tol) return false;

            t = ((px - x1) * dx + (pz - z1) * dz) / len2;
            if (t < -tol || t > 1.0 + tol) return false;
            double qx = x1 + t * dx;
            double qz = z1 + t * dz;
            double ex = px - qx;
            double ez = pz - qz;
            if (Math.Sqrt(ex * ex + ez * ez) > tol) return false;
            // t is clamped to 0..1 after acceptance, because the test above allows it to overshoot
            // by tol.
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            return true;
        }

        /// <summary>
        /// Only the exact Brushes.Red instance gives a translucent red (alpha 45). Every other
        /// brush gives translucent green (alpha 40).
        /// </summary>
        private static Brush GetTransparentBrush(Brush brush)
        {
            // Visual blocks use the same colours as the prop force lines,
            // but with high transparency so the member line remains visible.
            if (brush == Brushes.Red)
                return new SolidColorBrush(Color.FromArgb(45, 255, 0, 0));

            return new SolidColorBrush(Color.FromArgb(40, 0, 128, 0));
        }

        private void DrawPropVerticalForceDiagram(Point p1, Point p2, double force, double maxForce, double side, Brush brush)
        {
            // A non-positive maximum or a zero-length member on screen leaves the diagram out.
            if (maxForce <= 1e-9) return;

            Vector axis = p2 - p1;
            if (axis.Length < 1e-9) return;
            axis.Normalize();

            // Perpendicular: Vector(-dy, dx)
            Vector normal = new Vector(-axis.Y, axis.X);
            if (side < 0) normal = -normal;

            // Band width is 12 px plus up to 22 px in proportion to force/max, capped at 1.
            // Example: 50 kN against a 100 kN maximum gives 12 + 11 = 23 px.
            double ff = Math.Min(1.0, Math.Abs(force) / maxForce);
            double halfLegacyPropHeight = PropForceDiagramBaseOffset + PropForceDiagramMaxWidth * ff;
            Brush transparentBrush = GetTransparentBrush(brush);

            Point end1 = p1 + normal * halfLegacyPropHeight;
            Point end2 = p2 + normal * halfLegacyPropHeight;

            // Points run p1, p2, end2, end1 so the quadrilateral does not cross itself. It fills
            // the band between the member and the offset line.
            var poly = new Polygon
            {
                Fill = transparentBrush,
                Stroke = Brushes.Transparent,
                StrokeThickness = 0,
                Points = new PointCollection { p1, p2, end2, end1 }
            };
            _canvas.Children.Add(poly);

            // Solid 2 px line along the outer edge of the band, then dashed 1 px connectors back
            // to each member end.
            var top = new System.Windows.Shapes.Line
            {
                X1 = end1.X, Y1 = end1.Y,
                X2 = end2.X, Y2 = end2.Y,
                Stroke = brush,
                StrokeThickness = Px(2.0)
            };
            _canvas.Children.Add(top);

            var c1 = new System.Windows.Shapes.Line
            {
                X1 = p1.X, Y1 = p1.Y,
                X2 = end1.X, Y2 = end1.Y,
                Stroke = brush,
                StrokeThickness = Px(1.0),
                StrokeDashArray = new DoubleCollection { 2, 2 }
            };
            _canvas.Children.Add(c1);

            var c2 = new System.Windows.Shapes.Line
            {
                X1 = p2.X, Y1 = p2.Y,
                X2 = end2.X, Y2 = end2.Y,
                Stroke = brush,
                StrokeThickness = Px(1.0),
                StrokeDashArray = new DoubleCollection { 2, 2 }
            };
            _canvas.Children.Add(c2);
        }

        private void DrawSupportSymbol(Point p, FrameSupport support)
        {
            bool rx = support.Ux != RestraintKind.Free;
            bool ry = support.Ry != RestraintKind.Free;
            bool rz = support.Uz != RestraintKind.Free;
            // A support with all three components Free draws nothing.
            if (!rx && !rz && !ry) return;

            bool elasticX = support.Ux == RestraintKind.Elastic;
            bool elasticZ = support.Uz == RestraintKind.Elastic;
            bool elasticRy = support.Ry == RestraintKind.Elastic;

            // Fully fixed: square support.
            if (support.Ux == RestraintKind.Fixed && support.Uz == RestraintKind.Fixed && support.Ry == RestraintKind.Fixed)
            {
                DrawFixedSupport(p);
                return;
            }

            // Vertical-only translational support: spring with roller anchor if elastic, otherwise roller.
            if (!rx && rz && !ry)
            {
                if (elasticZ) DrawVerticalSpringAndAnchor(p, true);
                else DrawRollerSupport(p);
                return;
            }

            // Horizontal plus vertical support. If both are springs, draw the vertical zigzag and anchor,
            // then add a horizontal zigzag so both requested stiffnesses remain explicit.
            if (rx && rz && !ry)
            {
                if (elasticZ) DrawVerticalSpringAndAnchor(p, false);
                else DrawPinnedSupport(p);
                if (elasticX) DrawHorizontalSpringSupport(p);
                return;
            }

            // Horizontal-only support: rigid restraint = rod with anchor line;
            // elastic restraint = horizontal spring with anchor line.
            if (rx && !rz && !ry)
            {
                if (elasticX) DrawHorizontalSpringSupport(p);
                else DrawHorizontalRodSupport(p);
                return;
            }

            // Only combinations that include rotation reach this point, because every
            // translation-only combination has already returned. Example: Ux and Uz Fixed with Ry
            // Elastic draws a pinned triangle and then a thinner, larger rotation arc.
            if (rz)
            {
                if (elasticZ) DrawVerticalSpringAndAnchor(p, !rx);
                else if (rx) DrawPinnedSupport(p);
                else DrawRollerSupport(p);
            }
            if (rx && !rz)
            {
                if (elasticX) DrawHorizontalSpringSupport(p);
                else DrawHorizontalRodSupport(p);
            }

            // Rotation only, or rotation combined with another restraint: draw an arc.
            if (ry) DrawRotationalRestraint(p, elasticRy);
        }

        /// <summary>
        /// Triangle with its apex 4 px below the node and its base 15 px below, 18 px wide, plus a
        /// 26 px ground line at 17 px.
        /// </summary>
        private void DrawPinnedSupport(Point p)
        {
            // Anchor the triangle at the restrained end.
            var tri = new Polygon { Fill = Brushes.Gray, Points = new PointCollection {
                new Point(p.X, p.Y + 4), new Point(p.X - 9, p.Y + 15), new Point(p.X + 9, p.Y + 15) } };
            _canvas.Children.Add(tri);
            _canvas.Children.Add(new System.Windows.Shapes.Line { X1 = p.X - 13, Y1 = p.Y + 17, X2 = p.X + 13, Y2 = p.Y + 17, Stroke = Brushes.Gray, StrokeThickness = Px(1.5) });
        }

        private void DrawRollerSupport(Point p)
        {
            var tri = new Polygon { Fill = Brushes.Gray, Points = new PointCollection {
                new Point(p.X, p.Y + 4), new Point(p.X - 9, p.Y + 15), new Point(p.X + 9, p.Y + 15) } };
            _canvas.Children.Add(tri);
            DrawSmallCircle(p.X - 5, p.Y + 18.5, 2.2, Brushes.Gray);
            DrawSmallCircle(p.X + 5, p.Y + 18.5, 2.2, Brushes.Gray);
            _canvas.Children.Add(new System.Windows.Shapes.Line { X1 = p.X - ReleaseOffsetPx, Y1 = p.Y + PropForceDiagramMaxWidth, X2 = p.X + ReleaseOffsetPx, Y2 = p.Y + PropForceDiagramMaxWidth, Stroke = Brushes.Gray, StrokeThickness = Px(1.4) });
        }

        /// <summary>
        /// 14 px grey square hanging 3 px below the node, with four short diagonal hatch strokes
        /// between 14 and 20 px below it.
        /// </summary>
        private void DrawFixedSupport(Point p)
        {
            var r = new Rectangle { Width = ReleaseOffsetPx, Height = ReleaseOffsetPx, Fill = Brushes.Gray };
            Canvas.SetLeft(r, p.X - 7); Canvas.SetTop(r, p.Y + 3);
            _canvas.Children.Add(r);
            for (int i = 0; i < 4; i++)
                _canvas.Children.Add(new System.Windows.Shapes.Line { X1 = p.X - 10 + i * 6, Y1 = p.Y + 20, X2 = p.X - 4 + i * 6, Y2 = p.Y + ReleaseOffsetPx, Stroke = Brushes.Gray, StrokeThickness = Px(1) });
        }

        /// <summary>
        /// Rod runs 18 px to the left of the node, and the 20 px vertical anchor line stands 20 px
        /// to the left.
        /// </summary>
        private void DrawHorizontalRodSupport(Point p)
        {
            // Rigid horizontal restraint: short rod to an anchor line.
            var link = new System.Windows.Shapes.Line { X1 = p.X - 18, Y1 = p.Y, X2 = p.X, Y2 = p.Y, Stroke = Brushes.Gray, StrokeThickness = Px(2.4) };
            _canvas.Children.Add(link);
            var anchor = new System.Windows.Shapes.Line { X1 = p.X - 20, Y1 = p.Y - 10, X2 = p.X - 20, Y2 = p.Y + 10, Stroke = Brushes.Gray, StrokeThickness = Px(2) };
            _canvas.Children.Add(anchor);
        }

        /// <summary>
        /// Zigzag starting 4 px left of the node and taking six 3 px steps alternating ±4 px in Y,
        /// ending at 24 px left; the anchor line stands at 26 px left.
        /// </summary>
        private void DrawHorizontalSpringSupport(Point p)
        {
            var poly = new Polyline { Stroke = Brushes.Gray, StrokeThickness = Px(2.0) };
            poly.Points.Add(new Point(p.X, p.Y)); poly.Points.Add(new Point(p.X - 4, p.Y));
            double x = p.X - 4;
            for (int i = 0; i < 6; i++) { x -= 3; poly.Points.Add(new Point(x, p.Y + (i % 2 == 0 ? -4 : 4))); }
            poly.Points.Add(new Point(p.X - 24, p.Y));
            _canvas.Children.Add(poly);
            var anchor = new System.Windows.Shapes.Line { X1 = p.X - 26, Y1 = p.Y - 10, X2 = p.X - 26, Y2 = p.Y + 10, Stroke = Brushes.Gray, StrokeThickness = Px(2.0) };
            _canvas.Children.Add(anchor);
        }

        /// <summary>
        /// Vertical zigzag of six 2.8 px steps alternating ±4 px in X, ending 22 px below the node.
        /// The roller or pin anchor is drawn at that lower point, so the whole symbol sits 22 px
        /// lower than a plain roller.
        /// </summary>
        private void DrawVerticalSpringAndAnchor(Point p, bool rollerAnchor)
        {
            var poly = new Polyline { Stroke = Brushes.Gray, StrokeThickness = Px(2.0) };
            double y = p.Y + 3;
            poly.Points.Add(new Point(p.X, p.Y + 2)); poly.Points.Add(new Point(p.X, y));
            for (int i = 0; i < 6; i++) { y += 2.8; poly.Points.Add(new Point(p.X + (i % 2 == 0 ? -4 : 4), y)); }
            poly.Points.Add(new Point(p.X, p.Y + PropForceDiagramMaxWidth));
            _canvas.Children.Add(poly);
            Point anchor = new Point(p.X, p.Y + PropForceDiagramMaxWidth);
            if (rollerAnchor) DrawRollerSupport(anchor);
            else DrawPinnedSupport(anchor);
        }

        /// <summary>
        /// An elastic restraint uses radius 11 and a 1.6 px stroke, a rigid one radius 9 and 2 px.
        /// Both arc ends sit r px right of the node and 4 px apart, and the large-arc flag makes
        /// the arc almost a full circle.
        /// </summary>
        private void DrawRotationalRestraint(Point p, bool elastic)
        {
            double r = elastic ? PreviewLabelFontSize : 9.0;
            var arc = new ArcSegment { Point = new Point(p.X + r, p.Y + 2), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise, IsLargeArc = true };
            var fig = new PathFigure { StartPoint = new Point(p.X + r, p.Y - 2) };
            fig.Segments.Add(arc);
            var geom = new PathGeometry(); geom.Figures.Add(fig);
            var path = new WpfPath { Data = geom, Stroke = Brushes.Gray, StrokeThickness = Px(elastic ? 1.6 : 2.0) };
            _canvas.Children.Add(path);
        }

        private void DrawSmallCircle(double x, double y, double r, Brush fill)
        {
            var e = new Ellipse { Width = 2 * r, Height = 2 * r, Fill = fill };
            Canvas.SetLeft(e, x - r); Canvas.SetTop(e, y - r);
            _canvas.Children.Add(e);
        }

        private void DrawReactionMomentSymbol(Point p, double moment, Brush brush)
        {
            // +1 when the node is in the left half of the canvas, so the symbol is drawn 30 px
            // toward the middle. Width is floored at 1 before halving.
            double side = p.X < Math.Max(1, _canvas.ActualWidth) * 0.5 ? 1.0 : -1.0;
            double radius = 16.0;
            double left = p.X + side * Margin;
            double top = p.Y - 10.0;

            // Match the temporary-structures convention: positive My is counter-clockwise.
            bool counterClockwise = moment > 0.0;
            Point start = counterClockwise ? new Point(left - side * radius, top) : new Point(left, top + radius);
            Point end = counterClockwise ? new Point(left, top + radius) : new Point(left - side * radius, top);

            SweepDirection sweep;
            if (counterClockwise)
                sweep = side > 0.0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise;
            else
                sweep = side > 0.0 ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;

            var fig = new PathFigure { StartPoint = start };
            fig.Segments.Add(new ArcSegment { Point = end, Size = new Size(radius, radius), IsLargeArc = false, SweepDirection = sweep });
            var geom = new PathGeometry(); geom.Figures.Add(fig);
            var path = new WpfPath { Data = geom, Stroke = brush, StrokeThickness = Px(2.0) };
            _canvas.Children.Add(path);
            // The arrowhead follows the chord from start to end rather than the arc tangent at the
            // end.
            Vector arrowDir = end - start;
            if (arrowDir.Length > 1e-9)
            {
                arrowDir.Normalize();
                DrawArrowHead(end, arrowDir, brush);
            }
            // This label uses the fixed "0.###" format instead of Fmt and sits 28 px above the
            // arc's top.
            AddText("M=" + moment.ToString("0.###") + " kNm", left + side * 5.0, top - PropForceLabelVerticalGap, brush);
        }

        /// <summary>
        /// Same head as DrawArrow: the tip plus two corners 8 px back and 4 px to each side. The
        /// direction parameter is a struct copy, so normalising it leaves the caller's vector
        /// untouched.
        /// </summary>
        private void DrawArrowHead(Point tip, Vector direction, Brush brush)
        {
            if (direction.Length < 1e-9) return;
            direction.Normalize();
            Vector normal = new Vector(-direction.Y, direction.X);
            Point baseCentre = tip - direction * 8.0;
            var head = new Polygon { Fill = brush, Points = new PointCollection { tip, baseCentre + normal * 4.0, baseCentre - normal * 4.0 } };
            _canvas.Children.Add(head);
        }

        /// <summary>
        /// Screen Y is flipped so larger Z appears higher. Example: h=400, minZ=0, z=2, scale=50
        /// gives py = 400 - 30 - 100 = 270.
        /// </summary>
        private static Point Map(double x, double z, double minX, double minZ, double canvasHeight, double scale)
        {
            double px = Margin + (x - minX) * scale;
            double py = canvasHeight - Margin - (z - minZ) * scale;
            return new Point(px, py);
        }

        /// <summary>
        /// Draws the shaft from (x1,y1) to the tip (x2,y2), then a filled head at the tip. A
        /// zero-length arrow is drawn as a bare line.
        /// </summary>
        private void DrawArrow(double x1, double y1, double x2, double y2, Brush brush)
        {
            var line = new System.Windows.Shapes.Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = Px(2.0) };
            _canvas.Children.Add(line);
            Vector d = new Point(x2, y2) - new Point(x1, y1);
            if (d.Length < 1e-9) return;
            d.Normalize();
            Vector n = new Vector(-d.Y, d.X);
            Point tip = new Point(x2, y2);
            Point baseCentre = tip - d * 8.0;
            var head = new Polygon { Fill = brush, Points = new PointCollection { tip, baseCentre + n * 4.0, baseCentre - n * 4.0 } };
            _canvas.Children.Add(head);
        }

        /// <summary>
        /// The id does not affect the result. Callers multiply x offsets by this value, so all such
        /// offsets point right of the member.
        /// </summary>
        private static double GetVerticalLabelSide(int memberId)
        {
            // Keep all member/force labels on one side only.
            return 1.0;
        }

        /// <summary>
        /// A dashed 0.8 px leader runs from the anchor to 6 px below the label's top-left corner,
        /// so the line meets the first text line.
        /// </summary>
        private void AddLeaderText(string text, Point anchor, Point labelPoint, Brush brush)
        {
            var line = new System.Windows.Shapes.Line
            {
                X1 = anchor.X, Y1 = anchor.Y,
                X2 = labelPoint.X, Y2 = labelPoint.Y + 6,
                Stroke = brush, StrokeThickness = Px(0.8),
                StrokeDashArray = new DoubleCollection { 2, 2 }
            };
            _canvas.Children.Add(line);
            AddText(text, labelPoint.X, labelPoint.Y, brush);
        }

        /// <summary>
        /// The legend is fixed at (8, 8), inside the 32 px strip that ReserveLegendSpace keeps free
        /// above the structure.
        /// </summary>
        private void DrawLegend()
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 3, 6, 3)
            };

            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            panel.Children.Add(new TextBlock
            {
                Text = "red=loads",
                Foreground = Brushes.DarkRed,
                FontSize = Font(PreviewLabelFontSize)
            });

            panel.Children.Add(new TextBlock
            {
                Text = "   purple=reactions",
                Foreground = Brushes.Indigo,
                FontSize = Font(PreviewLabelFontSize)
            });

            panel.Children.Add(new TextBlock
            {
                Text = "   green=prop forces",
                Foreground = Brushes.DarkGreen,
                FontSize = Font(PreviewLabelFontSize)
            });

            panel.Children.Add(new TextBlock
            {
                Text = "   blue=beam summary",
                Foreground = Brushes.SteelBlue,
                FontSize = Font(PreviewLabelFontSize)
            });

            border.Child = panel;
            Canvas.SetLeft(border, 8);
            Canvas.SetTop(border, 8);
            _canvas.Children.Add(border);
        }

        /// <summary>
        /// Larger values get fewer decimals. Example: 1234.6 gives "1235", 45.27 gives "45.3", and
        /// 1.234 gives "1.23". Formatting follows the current culture's decimal separator.
        /// </summary>
        private static string Fmt(double v)
        {
            double a = Math.Abs(v);
            if (a >= 1000) return v.ToString("0");
            if (a >= 100) return v.ToString("0.0");
            if (a >= 10) return v.ToString("0.0");
            return v.ToString("0.##");
        }

        /// <summary>
        /// Example: 12.34 mm gives "12.3" and 4.567 gives "4.57".
        /// </summary>
        private static string FmtMm(double v)
        {
            if (Math.Abs(v) >= 10) return v.ToString("0.0");
            return v.ToString("0.##");
        }

        /// <summary>
        /// Converts a preview-only pixel value into layout units before the parent zoom is applied,
        /// so line widths stay visually consistent at every supported viewport zoom.
        /// </summary>
        private double Px(double value)
        {
            // NaN, infinite or near-zero zoom falls back to 1 to avoid dividing by zero. Example:
            // a 2.0 px stroke at ViewportScale 1.25 becomes 1.6 layout units.
            double scale = ViewportScale;
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale < 1e-6) scale = 1.0;
            return value / scale;
        }

        /// <summary>
        /// Converts small preview-only text sizes in the same way as lines and arrows.
        /// </summary>
        private double Font(double value) { return Px(value); }

        /// <summary>
        /// The label is placed at its default position plus any stored offset for its key. The
        /// default position is kept in the Tag, so a later drag can store a new offset relative to
        /// that same default.
        /// </summary>
        private void AddDraggableText(
            string key,
            string text,
            string toolTip,
            double defaultLeft,
            double defaultTop,
            Brush brush,
            double fontSize)
        {
            // TryGetValue sets offset to (0,0) when the key has no stored entry, so undragged
            // labels sit at their default position.
            Point offset = new Point(0, 0);
            if (LabelOffsets != null && !string.IsNullOrWhiteSpace(key))
                LabelOffsets.TryGetValue(key, out offset);

            var tb = new TextBlock
            {
                Text = text,
                ToolTip = string.IsNullOrWhiteSpace(toolTip) ? null : toolTip,
                FontSize = Font(fontSize),
                Foreground = brush,
                Background = Brushes.White,
                Tag = new DraggablePreviewLabelInfo
                {
                    Key = key,
                    DefaultLeft = defaultLeft,
                    DefaultTop = defaultTop
                }
            };

            Canvas.SetLeft(tb, defaultLeft + offset.X);
            Canvas.SetTop(tb, defaultTop + offset.Y);

            // Handlers are attached to each new TextBlock. Because Render removes the old blocks,
            // no handlers are left behind on labels that are no longer shown.
            tb.MouseLeftButtonDown += DraggableLabel_MouseLeftButtonDown;
            tb.MouseMove += DraggableLabel_MouseMove;
            tb.MouseLeftButtonUp += DraggableLabel_MouseLeftButtonUp;

            // Labels with a blank key are still drawn, but they are not registered and the
            // button-down handler ignores them, so they cannot be dragged.
            if (!string.IsNullOrWhiteSpace(key))
            {
                _draggableLabelByKey[key] = tb;
                _draggableInfoByKey[key] = (DraggablePreviewLabelInfo)tb.Tag;
            }

            _canvas.Children.Add(tb);
        }

        /// <summary>
        /// Starts a drag: records the label and the start positions, optionally builds a member
        /// group, then captures the mouse. Marking the event handled keeps the press from reaching
        /// the canvas underneath.
        /// </summary>
        private void DraggableLabel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TextBlock tb = sender as TextBlock;
            if (tb == null) return;

            DraggablePreviewLabelInfo info = tb.Tag as DraggablePreviewLabelInfo;
            if (info == null || string.IsNullOrWhiteSpace(info.Key)) return;

            _draggedLabel = tb;
            _draggedLabelInfo = info;
            _dragStartMouse = e.GetPosition(_canvas);
            _dragStartLabel = new Point(Canvas.GetLeft(tb), Canvas.GetTop(tb));

            // CTRL+drag of a member label also drags the related member ID, profile
            // and member force labels. This is scoped to MEMBER_* keys; node labels
            // remain ordinary single-label drags.
            _dragMemberLabelGroup = false;
            _dragGroupStartPositions.Clear();
            int memberId;
            // Ctrl is checked only at button down. Releasing or pressing it during the move does
            // not switch between single and group drag.
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control &&
                TryGetMemberLabelId(info.Key, out memberId))
            {
                _dragMemberLabelGroup = true;
                CaptureMemberLabelGroupStartPositions(memberId);
            }

            // Capture keeps MouseMove events coming to this label even when the pointer moves
            // faster than the label and leaves it.
            tb.CaptureMouse();
            e.Handled = true;
        }

        private void DraggableLabel_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_draggedLabel == null || _draggedLabelInfo == null) return;
            // Moves are ignored once capture has been lost, for example to another window, so a
            // stale drag does not move the label.
            if (!_draggedLabel.IsMouseCaptured) return;

            Point p = e.GetPosition(_canvas);
            double dx = p.X - _dragStartMouse.X;
            double dy = p.Y - _dragStartMouse.Y;

            if (_dragMemberLabelGroup)
            {
                MoveCapturedMemberLabelGroup(dx, dy);
            }
            else
            {
                // Example: a label starting at (100, 50) with the mouse moved by (+12, -5) goes to
                // (112, 45).
                double left = _dragStartLabel.X + dx;
                double top = _dragStartLabel.Y + dy;

                Canvas.SetLeft(_draggedLabel, left);
                Canvas.SetTop(_draggedLabel, top);
                // The offset is written on every move, so LabelOffsets is current even if button
                // up never arrives.
                StoreLabelOffset(_draggedLabelInfo, left, top);
            }


            e.Handled = true;
        }

        /// <summary>
        /// Ends any drag; the state is cleared even when no drag was active.
        /// </summary>
        private void DraggableLabel_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_draggedLabel != null)
                _draggedLabel.ReleaseMouseCapture();

            _draggedLabel = null;
            _draggedLabelInfo = null;
            _dragMemberLabelGroup = false;
            _dragGroupStartPositions.Clear();
            e.Handled = true;
        }

        /// <summary>
        /// Example: default left 100 and new left 130 store an X offset of 30. A null LabelOffsets
        /// or a blank key stores nothing.
        /// </summary>
        private void StoreLabelOffset(DraggablePreviewLabelInfo info, double left, double top)
        {
            if (LabelOffsets == null || info == null || string.IsNullOrWhiteSpace(info.Key))
                return;

            LabelOffsets[info.Key] = new Point(left - info.DefaultLeft, top - info.DefaultTop);
        }

        /// <summary>
        /// Collects the ID, profile and force labels of one member. Labels not drawn in the current
        /// Render, such as hidden profiles, are simply not part of the group.
        /// </summary>
        private void CaptureMemberLabelGroupStartPositions(int memberId)
        {
            _dragGroupStartPositions.Clear();
            AddGroupStartPosition("MEMBER_ID:" + memberId);
            AddGroupStartPosition("MEMBER_PROFILE:" + memberId);
            AddGroupStartPosition("MEMBER_FORCE:" + memberId);
        }

        private void AddGroupStartPosition(string key)
        {
            TextBlock tb;
            if (!_draggableLabelByKey.TryGetValue(key, out tb)) return;
            _dragGroupStartPositions[key] = new Point(Canvas.GetLeft(tb), Canvas.GetTop(tb));
        }

        /// <summary>
        /// Each label in the group moves by the same mouse delta from its own start position, and
        /// each one's offset is stored under its own key.
        /// </summary>
        private void MoveCapturedMemberLabelGroup(double dx, double dy)
        {
            foreach (var pair in _dragGroupStartPositions.ToList())
            {
                TextBlock tb;
                DraggablePreviewLabelInfo info;
                if (!_draggableLabelByKey.TryGetValue(pair.Key, out tb)) continue;
                if (!_draggableInfoByKey.TryGetValue(pair.Key, out info)) continue;

                double left = pair.Value.X + dx;
                double top = pair.Value.Y + dy;
                Canvas.SetLeft(tb, left);
                Canvas.SetTop(tb, top);
                StoreLabelOffset(info, left, top);
            }
        }

        /// <summary>
        /// Key prefixes are matched ignoring case. Example: "MEMBER_FORCE:7" gives 7, while
        /// "NODE:3" or "MEMBER_ID:x" gives false.
        /// </summary>
        private static bool TryGetMemberLabelId(string key, out int memberId)
        {
            memberId = 0;
            if (string.IsNullOrWhiteSpace(key)) return false;

            const string memberIdPrefix = "MEMBER_ID:";
            const string profilePrefix = "MEMBER_PROFILE:";
            const string forcePrefix = "MEMBER_FORCE:";

            string idText = null;
            if (key.StartsWith(memberIdPrefix, StringComparison.OrdinalIgnoreCase))
                idText = key.Substring(memberIdPrefix.Length);
            else if (key.StartsWith(profilePrefix, StringComparison.OrdinalIgnoreCase))
                idText = key.Substring(profilePrefix.Length);
            else if (key.StartsWith(forcePrefix, StringComparison.OrdinalIgnoreCase))
                idText = key.Substring(forcePrefix.Length);
            else
                return false;

            return int.TryParse(idText, out memberId);
        }

        /// <summary>
        /// A plain, non-draggable label with a white background so it stays readable over lines.
        /// Its position is not kept in LabelOffsets.
        /// </summary>
        private void AddText(string text, double x, double y, Brush brush)
        {
            var tb = new TextBlock { Text = text, FontSize = Font(PreviewLabelFontSize), Foreground = brush, Background = Brushes.White };
            Canvas.SetLeft(tb, x); Canvas.SetTop(tb, y);
            _canvas.Children.Add(tb);
        }

        // Store drag information on each visual label so the mouse handlers
        // can update LabelOffsets without guessing which logical label was dragged.
        private sealed class DraggablePreviewLabelInfo
        {
            public string Key { get; set; }
            public double DefaultLeft { get; set; }
            public double DefaultTop { get; set; }
        }
    }
}
