/*
 * Holds the shared drawing state of the beam renderer and the setup of its hover overlay on a WPF
 * canvas. The constructor builds the hover line, the shear span line, the value markers, their
 * labels and the info text block, all hidden, and adds them to the canvas once. The fields hold
 * layout margins, diagram baselines and scales, sampled diagram values, envelope arrays and drag
 * state that the other drawing and mouse handlers read and write. Elements recorded in the
 * analysis layer list are later removed from the canvas together. The top info helpers choose one
 * text block, style it, place it and then show it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FemBeam.CoreModel;

namespace FemBeam.Rendering
{
    public partial class BeamRenderer
    {
        /// <summary>Analüüsi overlay kiht: siia lisatud elemendid eemaldatakse tühjendamisel.</summary>
        private readonly System.Collections.Generic.List<UIElement> _analysisLayer = new System.Collections.Generic.List<UIElement>();
        /// <summary>
        /// Every element is drawn on this canvas. It is set once in the constructor and cannot be
        /// null.
        /// </summary>
        private readonly Canvas _canvas;
        private List<double> _sketchGridXs = new List<double>();
        private bool _isSnapped;
        private double _snappedXPhys;
        private System.Windows.Shapes.Line _shearSpanLine;
        private BeamResult _lastResult;
        private double[] _lastXCanvas;
        private double _marginX;
        private double _marginY;
        private double _usableWidth;
        private double _usableHeight;
        private double _midYBeam;
        private double _defScale;
        private double _shearBaseY;
        private double _shearScale;
        private double _momentBaseY;
        private double _momentScale;
        private const double BP_TOL = 1e-7;
        private double _loadScale;
        private List<double> _snapSectionXs;
        private List<double> _momentSampleXs;
        private List<double> _momentSampleMs;
        private bool _useDesignRatioBand = false;
        private List<DesignRatioSpan> _designRatioSpans;
        private double _momentHalfHeight;
        private List<double> _deflSampleXs;
        private List<double> _deflSampleWs;
        private readonly Line _hoverLine;
        private readonly TextBlock _hoverInfo;
        private const double LoadGapFromBeam = 10.0;
        private const double LoadStackSpacing = 25.0;
        private readonly Ellipse _shearMarker;
        private readonly TextBlock _shearLabel;
        private readonly Ellipse _momentMarker;
        private readonly TextBlock _momentLabel;
        private readonly Ellipse _deflMarker;
        private readonly TextBlock _deflLabel;
        private const double SnapPixelTolerance = 8.0;
        /// <summary>Punktkoormuse sümboli max kõrgus (px) — proportsionaalne skaleerimine koormusväärtuse järgi.</summary>
        private const double MaxLoadVisualHeight = 50.0;
        private const double ElasticVerticalSupportHeightPx = 14d;
        private const double ElasticVerticalSpringTopLeadPx = 1.5d;
        private const double ElasticVerticalSpringBottomLeadPx = 1.5d;
        private const int ElasticVerticalSpringTurns = 4;
        private const double ElasticVerticalSpringAmplitudePx = 4d;
        private const double ElasticRotationalSpringOffsetPx = 0d;
        private const double ElasticRotationalSpringRadiusPx = 16d;
        private const double ElasticRotationalSpringWaveAmplitudePx = 2d;
        private List<double> _shearSampleXs;
        private List<double> _shearSampleVs;

        /// <summary>
        /// Each envelope kind has a flag and a set of arrays. The arrays are filled and read
        /// outside this constructor, which leaves them unset.
        /// </summary>
        private bool _useMomentEnvelope;
        private double[] _envX;
        private double[] _envMmin;
        private double[] _envMmax;
        private bool _useShearEnvelope;
        private double[] _envXv;
        private double[] _envVmin;
        private double[] _envVmax;
        private bool _useDeflEnvelope;
        private double[] _envXw;
        private double[] _envWmin;
        private double[] _envWmax;
        private bool _useReactionEnvelope;
        private int[] _envRNodes;
        private double[] _envRmin;
        private double[] _envRmax;
        private double[] _envMRmin;
        private double[] _envMRmax;
        private const double MaxReactionVisualHeight = 40.0;

        private bool _isDraggingLoadObject;
        private LoadObjectDragInfo _dragLoadObjectInfo;
        private UIElement _dragLoadObjectCaptureElement;
        private Point _dragLoadObjectStartMouseCanvas;
        private double _dragLoadObjectStartOffset;
        private LoadObjectDragScope _dragLoadObjectScope;

        /// <summary>
        /// All scale factors start at 1.0, and nothing in this file changes them.
        /// </summary>
        private double _defScaleFactor = 1.0;
        private double _shearScaleFactor = 1.0;
        private double _momentScaleFactor = 1.0;
        private double _globalScaleFactor = 1.0;
        private double _reactionScaleFactor = 1.0;

        public int ValueDecimals { get; set; }

        /// <summary>
        /// These base values are readonly and fixed for the life of the renderer.
        /// </summary>
        private readonly double _loadScaleBase = 0.0005;
        private readonly double _reactionScaleBase = 0.03;

        public bool DrawLoadsPiled { get; set; } = true;

        public bool ShowSectionLines { get; set; } = true;
        public bool ShowSectionLabels { get; set; } = true;
        public bool UseFixedDecimals { get; set; } = true;

        private double _sectionGridStep = 0.5;
        /// <summary>
        /// The setter falls back to 0.5 for any value at or below 1e-6, including zero, negatives
        /// and NaN, because NaN &gt; x is false. For example, 0.25 is kept and 0 becomes 0.5.
        /// </summary>
        public double SectionGridStepMeters
        {
            get => _sectionGridStep;
            set => _sectionGridStep = value > 0.000001 ? value : 0.5;
        }

        public bool ShowSectionLabelUnits { get; set; } = true;
        public string SectionLabelUnitText { get; set; } = "m";

        public bool UseFixedTopInfoHost { get; set; } = true;
        public TextBlock FixedTopInfoHost { get; set; }
        public bool FixedTopInfoUseExternalPosition { get; set; } = false;
        /// <summary>
        /// NaN means unset. PositionTopInfoHost ignores the external position until both
        /// coordinates are finite.
        /// </summary>
        public double FixedTopInfoLeftPx { get; set; } = double.NaN;
        public double FixedTopInfoTopPx { get; set; } = double.NaN;

        public bool PositiveShearBelow { get; set; } = true;
        public bool FillShearMomentDiagrams { get; set; } = true;
        public double ShearMomentDiagramFillOpacity { get; set; } = 0.08;

        /// <summary>
        /// Alpha ranges from 0 to 255. At 185 the label background is partly transparent, and the
        /// hover value (235) is more opaque.
        /// </summary>
        public byte DiagramLabelFillAlpha { get; set; } = 185;

        public byte HoverDiagramLabelFillAlpha { get; set; } = 235;

        public double ShearSectionLabelRightOffsetPx { get; set; } = -6.0;

        public double ShearSectionLabelVerticalGapPx { get; set; } = 6.0;

        public double ShearSectionJumpLabelStaggerPx { get; set; } = 8.0;

        public double ShearDiagramVerticalFactor { get; set; } = 0.20;

        public double MomentDiagramVerticalFactor { get; set; } = 0.42;

        public double MomentDiagramHeightFactor { get; set; } = 0.10;

        public bool AllowLoadObjectVerticalDrag { get; set; } = true;

        public double LoadObjectDragMinOffsetPx { get; set; } = -1000.0;
        public double LoadObjectDragMaxOffsetPx { get; set; } = 1000.0;

        public double LoadSymbolBaseGapPx { get; set; } = 10.0;

        public double LoadSymbolLabelGapPx { get; set; } = 2.0;

        public double PointLoadStackSpacingPx { get; set; } = 25.0;

        public double FirstLaneOffsetPx { get; set; } = 15.0;
        public double PiledLaneSpacingPx { get; set; } = 1.0;

        /// <summary>
        /// Keys are compared with ordinal comparison, so keys that differ only in letter case are
        /// separate entries.
        /// </summary>
        private readonly Dictionary<string, double> _loadObjectVerticalOffsets = new Dictionary<string, double>(StringComparer.Ordinal);

        private readonly List<LoadObjectDragInfo> _activeLoadObjectDragInfos = new List<LoadObjectDragInfo>();
        private readonly List<LoadObjectDragInfo> _dragLoadObjectInfos = new List<LoadObjectDragInfo>();
        private readonly Dictionary<string, double> _dragLoadObjectStartOffsets = new Dictionary<string, double>(StringComparer.Ordinal);

        public bool AllowMaxLegendDrag { get; set; } = true;
        public bool MaxLegendDragVerticalOnly { get; set; } = true;

        public MaxDiagramLegendVerticalMode ShearMaxLegendVerticalMode { get; set; }
        public MaxDiagramLegendVerticalMode MomentMaxLegendVerticalMode { get; set; }

        private Vector _shearMaxLegendManualOffset;
        private Vector _momentMaxLegendManualOffset;
        private bool _isDraggingMaxLegend;
        private DiagramLegendKind _dragMaxLegendKind;
        private Border _dragMaxLegendBox;
        private CornerLegendPlacement _dragMaxLegendPlacement;
        private Point _dragMaxLegendStartMouseCanvas;
        private Vector _dragMaxLegendStartOffset;

        /// <summary>
        /// Throws on a null canvas. Each overlay element is created hidden and added to the canvas
        /// exactly once, so later code only moves these elements and toggles their visibility.
        /// </summary>
        public BeamRenderer(Canvas canvas)
        {
            _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));

            _hoverLine = new Line
            {
                Stroke = Brushes.DarkGray,
                StrokeThickness = 1.0,
                StrokeDashArray = new DoubleCollection { 3, 3 },
                SnapsToDevicePixels = true,
                Visibility = Visibility.Hidden
            };
            // Aliased edge mode turns off anti-aliasing, which keeps the thin dashed line sharp
            // and stops it from blurring across two pixel rows.
            _hoverLine.SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);

            _shearSpanLine = new Line
            {
                Stroke = Brushes.Green,
                StrokeThickness = 1.0,
                SnapsToDevicePixels = true,
                Visibility = Visibility.Hidden
            };
            _shearSpanLine.SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);

            _hoverInfo = new TextBlock
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Background = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                Padding = new Thickness(4),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Hidden,
                IsHitTestVisible = false
            };

            // Each marker is a 6 by 6 px dot in the color of its diagram. It stays hidden until a
            // hover makes it visible.
            _shearMarker = new Ellipse { Width = 6, Height = 6, Fill = Brushes.Green, Visibility = Visibility.Hidden };
            _shearLabel = CreateHoverDiagramValueLabel(Brushes.Green);
            _momentMarker = new Ellipse { Width = 6, Height = 6, Fill = Brushes.Red, Visibility = Visibility.Hidden };
            _momentLabel = CreateHoverDiagramValueLabel(Brushes.Red);

            _deflMarker = new Ellipse { Width = 6, Height = 6, Fill = Brushes.SteelBlue, Visibility = Visibility.Hidden };
            _deflLabel = new TextBlock { FontSize = 10, Foreground = Brushes.SteelBlue, Visibility = Visibility.Hidden };

            // With equal ZIndex, WPF draws later children on top. Because the info block is added
            // last, it covers the markers and labels that were added before it.
            _canvas.Children.Add(_hoverLine);
            _canvas.Children.Add(_shearSpanLine);
            _canvas.Children.Add(_deflMarker);
            _canvas.Children.Add(_deflLabel);
            _canvas.Children.Add(_shearMarker);
            _canvas.Children.Add(_shearLabel);
            _canvas.Children.Add(_momentMarker);
            _canvas.Children.Add(_momentLabel);
            _canvas.Children.Add(_hoverInfo);
        }

        /// <summary>
        /// Removes each tracked element from the canvas and then empties the list, so a later call
        /// does not try to remove the same elements again.
        /// </summary>
        private void ClearAnalysisLayer()
        {
            for (int i = _analysisLayer.Count - 1; i >= 0; i--)
            {
                _canvas.Children.Remove(_analysisLayer[i]);
            }
            _analysisLayer.Clear();
        }

        /// <summary>
        /// Calls ShowSummary after clearing, which is what this public method adds to the private
        /// clear.
        /// </summary>
        public void ClearAnalysisOverlays()
        {
            ClearAnalysisLayer();
            ShowSummary();
        }

        /// <summary>
        /// The band is turned off first, so a call with useBand false, null spans, or only invalid
        /// spans always leaves it disabled. Null spans and spans whose X2_m is not above X1_m are
        /// dropped, and the rest are sorted by X1_m. For example, (2,1), (3,5), (0,2) becomes
        /// (0,2), (3,5).
        /// </summary>
        public void SetDesignRatioBand(bool useBand, IEnumerable<DesignRatioSpan> spans)
        {
            _useDesignRatioBand = false;
            _designRatioSpans = null;
            if (!useBand || spans == null)
                return;

            var list = spans
                .Where(s => s != null && s.X2_m > s.X1_m)
                .OrderBy(s => s.X1_m)
                .ToList();
            if (list.Count == 0)
                return;

            _designRatioSpans = list;
            _useDesignRatioBand = true;
        }

        /// <summary>
        /// The external fixed host is used only when it is enabled and assigned. Otherwise the
        /// renderer falls back to its own hover text block.
        /// </summary>
        private TextBlock GetTopInfoHost()
        {
            if (UseFixedTopInfoHost && FixedTopInfoHost != null)
                return FixedTopInfoHost;
            return _hoverInfo;
        }

        /// <summary>
        /// Both blocks are hidden whatever the current choice, so neither one is left showing after
        /// a switch.
        /// </summary>
        private void HideTopInfoHost()
        {
            if (FixedTopInfoHost != null)
                FixedTopInfoHost.Visibility = Visibility.Hidden;
            if (_hoverInfo != null)
                _hoverInfo.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// When a different host is used, the internal block is hidden so that only one info block
        /// is visible at a time.
        /// </summary>
        private void PrepareTopInfoHost(TextBlock host)
        {
            if (host == null)
                return;

            if (!ReferenceEquals(host, _hoverInfo))
                _hoverInfo.Visibility = Visibility.Hidden;

            // Font, size and background are set only where the host has no usable value, so
            // styling already applied to an external host is kept.
            if (host.FontFamily == null)
                host.FontFamily = new FontFamily("Consolas");
            if (host.FontSize <= 0)
                host.FontSize = 11;
            if (host.Background == null)
                host.Background = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255));

            // Padding, wrapping, hit testing and ZIndex are always overwritten. With hit testing
            // off, the block does not take mouse events from the canvas, and ZIndex 5000 raises it
            // above children with a lower ZIndex.
            host.Padding = new Thickness(4);
            host.TextWrapping = TextWrapping.Wrap;
            host.IsHitTestVisible = false;
            Panel.SetZIndex(host, 5000);
        }

        /// <summary>
        /// The external position applies only when the fixed host is in use, host is that same
        /// block, the flag is set, and both coordinates are finite.
        /// </summary>
        private void PositionTopInfoHost(TextBlock host)
        {
            if (host == null)
                return;

            bool useExternal = UseFixedTopInfoHost
                && FixedTopInfoHost != null
                && ReferenceEquals(host, FixedTopInfoHost)
                && FixedTopInfoUseExternalPosition
                && !double.IsNaN(FixedTopInfoLeftPx) && !double.IsInfinity(FixedTopInfoLeftPx)
                && !double.IsNaN(FixedTopInfoTopPx) && !double.IsInfinity(FixedTopInfoTopPx);

            if (useExternal)
            {
                Canvas.SetLeft(host, FixedTopInfoLeftPx);
                Canvas.SetTop(host, FixedTopInfoTopPx);
                return;
            }

            // By default the block sits 5 px inside the left margin and 18 px above the top
            // margin, but never higher than 2 px from the top. For example, _marginY of 12 gives
            // Max(2, -6) = 2, and _marginY of 40 gives 22.
            Canvas.SetLeft(host, _marginX + 5.0);
            Canvas.SetTop(host, Math.Max(2.0, _marginY - 18.0));
        }

        /// <summary>
        /// Styling runs before positioning, and the block is made visible only after both steps.
        /// </summary>
        private void ShowTopInfoHost(TextBlock host)
        {
            if (host == null)
                return;

            PrepareTopInfoHost(host);
            PositionTopInfoHost(host);
            host.Visibility = Visibility.Visible;
        }
    }
}
