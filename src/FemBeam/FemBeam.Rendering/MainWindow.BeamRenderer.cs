/*
 * Handles the context menu and mouse dragging of the max-value diagram legend boxes, and nests the
 * sketch and helper types the renderer uses. Each legend box carries its CornerLegendPlacement in
 * Tag. The menu and the drag handlers change the stored vertical mode or manual offset for that
 * legend kind, then call PlaceCornerLegendBox to re-place the box. Drag state lives in shared
 * fields: mouse-down sets them, and EndMaxLegendDrag clears them on button-up or on lost capture.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FemBeam.CoreModel;
using FemBeam.Analysis;
using System.Windows.Input;

namespace FemBeam.Rendering
{
    public partial class BeamRenderer
    {
        /// <summary>
        /// Each side item sets the kind's vertical mode and clears its manual offset, so choosing a
        /// side discards any earlier drag. The reset item clears only the offset and keeps the
        /// mode.
        /// </summary>
        private ContextMenu BuildMaxLegendContextMenu(Border box, CornerLegendPlacement placement)
        {
            ContextMenu menu = new ContextMenu();

            MenuItem autoItem = new MenuItem { Header = "Auto side" };
            autoItem.Click += (sender, e) =>
            {
                SetMaxLegendVerticalMode(placement.Kind, MaxDiagramLegendVerticalMode.Auto);
                SetMaxLegendManualOffset(placement.Kind, new Vector(0, 0));
                PlaceCornerLegendBox(box, placement);
                e.Handled = true;
            };

            MenuItem aboveItem = new MenuItem { Header = "Place above" };
            aboveItem.Click += (sender, e) =>
            {
                SetMaxLegendVerticalMode(placement.Kind, MaxDiagramLegendVerticalMode.Above);
                SetMaxLegendManualOffset(placement.Kind, new Vector(0, 0));
                PlaceCornerLegendBox(box, placement);
                e.Handled = true;
            };

            MenuItem belowItem = new MenuItem { Header = "Place below" };
            belowItem.Click += (sender, e) =>
            {
                SetMaxLegendVerticalMode(placement.Kind, MaxDiagramLegendVerticalMode.Below);
                SetMaxLegendManualOffset(placement.Kind, new Vector(0, 0));
                PlaceCornerLegendBox(box, placement);
                e.Handled = true;
            };

            MenuItem resetOffsetItem = new MenuItem { Header = "Reset drag offset" };
            resetOffsetItem.Click += (sender, e) =>
            {
                SetMaxLegendManualOffset(placement.Kind, new Vector(0, 0));
                PlaceCornerLegendBox(box, placement);
                e.Handled = true;
            };

            menu.Items.Add(autoItem);
            menu.Items.Add(aboveItem);
            menu.Items.Add(belowItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(resetOffsetItem);

            return menu;
        }

        /// <summary>
        /// A drag starts only when dragging is allowed and Tag holds a placement of a real kind.
        /// The method records the canvas mouse position and the current offset as the baseline that
        /// MaxLegend_MouseMove measures from. It then captures the mouse so moves keep arriving
        /// after the pointer leaves the box.
        /// </summary>
        private void MaxLegend_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!AllowMaxLegendDrag) return;

            Border box = sender as Border;
            if (box == null) return;

            CornerLegendPlacement placement = box.Tag as CornerLegendPlacement;
            if (placement == null || placement.Kind == DiagramLegendKind.None) return;

            _isDraggingMaxLegend = true;
            _dragMaxLegendKind = placement.Kind;
            _dragMaxLegendBox = box;
            _dragMaxLegendPlacement = placement;
            _dragMaxLegendStartMouseCanvas = e.GetPosition(_canvas);
            _dragMaxLegendStartOffset = GetMaxLegendManualOffset(placement.Kind);

            try
            {
                box.CaptureMouse();
            }
            catch
            {
                // Ignore capture issues.
            }

            box.Cursor = Cursors.SizeAll;
            e.Handled = true;
        }

        private void MaxLegend_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingMaxLegend) return;

            Border box = sender as Border;
            // Moves on another box, or after the drag state was cleared, are ignored.
            if (box == null || !object.ReferenceEquals(box, _dragMaxLegendBox) || _dragMaxLegendPlacement == null) return;

            // The offset is the baseline plus the total delta since the press, not a running sum
            // of steps. Example: a start offset of (10, 0) and a pointer move of (5, 20) give (15,
            // 20), or (10, 20) when only vertical dragging is allowed.
            Vector currentMouse = e.GetPosition(_canvas) - _dragMaxLegendStartMouseCanvas;
            if (MaxLegendDragVerticalOnly) currentMouse.X = 0;

            SetMaxLegendManualOffset(_dragMaxLegendKind, _dragMaxLegendStartOffset + currentMouse);
            PlaceCornerLegendBox(box, _dragMaxLegendPlacement);
            e.Handled = true;
        }

        private void MaxLegend_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDraggingMaxLegend) return;

            Border box = sender as Border;
            if (box != null)
            {
                try
                {
                    box.ReleaseMouseCapture();
                }
                catch
                {
                    // Ignore release issues.
                }
            }

            // Releasing capture can also raise LostMouseCapture, which calls EndMaxLegendDrag
            // again. That method only writes fields, so a second call leaves the same state.
            EndMaxLegendDrag();
            e.Handled = true;
        }

        private void MaxLegend_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Ends the drag when anything else takes the capture away.
            EndMaxLegendDrag();
        }

        /// <summary>
        /// The last manual offset stays stored per kind, so the box keeps its dragged position.
        /// </summary>
        private void EndMaxLegendDrag()
        {
            _isDraggingMaxLegend = false;
            _dragMaxLegendKind = DiagramLegendKind.None;
            _dragMaxLegendBox = null;
            _dragMaxLegendPlacement = null;
            _dragMaxLegendStartOffset = new Vector(0, 0);
        }

        public class SketchSupport
        {
            public double X; public SupportType Type; public bool IsInterior;
            public double RkN; public bool HasHingeShear2; public double HingeVmin_kN, HingeVmax_kN;

            public bool IsElastic { get; set; }
            public double Kz { get; set; }               // kN/m  (vertikalna osnova)
            public double Kr { get; set; }               // kN·m/rad (zakretna osnova)
            /// <summary>
            /// The four alias properties read and write only Kz and Kr, so setting any one of them
            /// changes every other alias of the same value.
            /// </summary>
            public double VerticalSpringStiffness { get => Kz; set => Kz = value; }
            public double RotationalSpringStiffness { get => Kr; set => Kr = value; }
            public double Kz_kNpm { get => Kz; set => Kz = value; }
            public double Kr_kNmPerRad { get => Kr; set => Kr = value; }

            public bool HasHinge { get; set; }
            public double HingeVkN { get; set; }

            public bool HasHingeShear { get; set; }
        }
        public class SketchPointLoad
        {
            /// <summary>
            /// Type defaults to "G" here and in SketchDistLoad.
            /// </summary>
            public double X; public double PkN; public string Type = "G";
        }
        public class SketchDistLoad { public double X1, X2, Q1_kNpm, Q2_kNpm; public string Type = "G"; }
        public sealed class SketchSpanAnnotation
        {
            public double X1; // m
            public double X2; // m
            public string LengthText;
            public string ProfileText;
        }
        /// <summary>
        /// EtaUls and EtaSls may each be null independently, while EtaDesign is always a plain
        /// value.
        /// </summary>
        public sealed class DesignRatioSpan
        {
            public double X1_m;
            public double X2_m;
            public double? EtaUls;
            public double? EtaSls;
            public double EtaDesign;
            public string UlsMode;
            public string UlsCombination;
            public string SlsCombination;
        }

        private sealed class LoadObjectCanvasTopElement
        {
            public UIElement Element;
            public double BaseCanvasTop;
        }

        /// <summary>
        /// The two lists are created once and can be filled but never replaced.
        /// </summary>
        private sealed class LoadObjectDragInfo
        {
            public string Key;
            public string TypeGroupKey;
            public readonly List<TranslateTransform> Transforms = new List<TranslateTransform>();
            public readonly List<LoadObjectCanvasTopElement> CanvasTopElements = new List<LoadObjectCanvasTopElement>();
            public double CurrentOffset;
            public TranslateTransform Transform;
        }

        private enum LoadObjectDragScope
        {
            Single,
            SameType,
            All
        }
        /// <summary>
        /// None means no legend. Mouse-down refuses to start a drag for it, and EndMaxLegendDrag
        /// resets the kind to it.
        /// </summary>
        private enum DiagramLegendKind
        {
            None,
            ShearMax,
            MomentMax
        }

        public enum MaxDiagramLegendVerticalMode
        {
            Auto,
            Above,
            Below
        }

        private enum Corner
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }

        /// <summary>
        /// Kind keys the stored vertical mode and manual offset used when the box is re-placed.
        /// </summary>
        private sealed class CornerLegendPlacement
        {
            public DiagramLegendKind Kind;
            public Rect Band;
            public Corner AutoCorner;
        }
    }
}
