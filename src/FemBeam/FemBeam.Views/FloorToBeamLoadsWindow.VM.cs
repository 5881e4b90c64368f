/*
 * Holds the floor editor's selection, the input values for new slabs and loads, and the display
 * options as notifying properties. Every setter goes through Set, which stores the value and
 * raises PropertyChanged only when the value differs from the current one. Assigning the same
 * value twice therefore causes no extra notification. Set assigns the field before notifying, so
 * handlers read the new value. A few inputs start with preset values; all other numeric fields
 * begin at zero and the selections begin null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FemBeam.FloorLoads;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>
        /// The floor editor's view model: what is selected, the values the editor panels show and give new slabs
        /// and loads, the display options, and <see cref="ModelChanged"/>, raised when the layout changes.
        /// </summary>
        private sealed partial class VM
        {
            /// <summary>
            /// Bindings subscribe to this; Set passes each changed property's name to
            /// OnPropertyChanged.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>Raised through <see cref="RaiseModelChanged"/> whenever a slab, beam or load is added, moved or changed.</summary>
            public event Action ModelChanged;

            /// <summary>
            /// One current item per kind of object; each starts null until something is selected.
            /// </summary>
            private TransBeamVm _selectedBeam;
            private SlabSetVm _selectedSlab;
            private PointLoadVm _selectedPointLoad;
            private LineLoadVm _selectedLineLoad;
            private AreaLoadVm _selectedAreaLoad;
            private FloorLoadSet _selectedLoadSet;
            private FloorLoadSet _selectedExistingSlabLoadSet;
            private SlabProp _selectedSlabProp;
            private EquivalentLoadRowVm _selectedEquivalentLoadRow;
            private bool _replaceExistingLoads;
            /// <summary>
            /// Initial hint text shown before StatusText is first assigned.
            /// </summary>
            private string _statusText = "Select/drag. Middle mouse = pan. Drag on empty space to rectangle-select slabs. Side edges stay perpendicular to main beam.";
            private bool _newSlabFillSpan;
            /// <summary>
            /// New slabs default to bearing directly on the main beam.
            /// </summary>
            private FloorLoadTransferMode _newSlabTransferMode = FloorLoadTransferMode.DirectToMainBeam;
            /// <summary>
            /// Numeric fields without an initializer start at 0.0.
            /// </summary>
            private double _newSlabGk_kNpm2;
            private double _newSlabSk_kNpm2;
            private double _editorGk_kNpm2;
            private double _editorQk_kNpm2;
            private double _editorSk_kNpm2;
            private double _newPointLoadX_m;
            private double _newPointLoadY_m;
            private double _newPointLoadG_kN;
            /// <summary>
            /// The point-load Q defaults to 10 kN; G and S start at zero.
            /// </summary>
            private double _newPointLoadQ_kN = 10.0;
            private double _newPointLoadS_kN;
            private double _newLineLoadStartX_m;
            private double _newLineLoadStartY_m;
            private double _newLineLoadEndX_m;
            private double _newLineLoadEndY_m;
            private double _newLineLoadGStart_kN;
            /// <summary>
            /// The line-load Q starts at 2.0 at both ends, so a new line load is uniform until one
            /// end is edited.
            /// </summary>
            private double _newLineLoadQStart_kN = 2.0;
            private double _newLineLoadSStart_kN;
            private double _newLineLoadGEnd_kN;
            private double _newLineLoadQEnd_kN = 2.0;
            private double _newLineLoadSEnd_kN;
            /// <summary>
            /// The G and S values at the area load's three points P1 to P3 start at zero.
            /// </summary>
            private double _newAreaP1G_kNpm2;
            private double _newAreaP1S_kNpm2;
            private double _newAreaP2G_kNpm2;
            private double _newAreaP2S_kNpm2;
            private double _newAreaP3G_kNpm2;
            private double _newAreaP3S_kNpm2;
            /// <summary>
            /// Preview strings start null.
            /// </summary>
            private string _selectedPointLoadEquivalentPreview;
            private string _selectedLineLoadEquivalentPreview;

            /// <summary>
            /// Each selection property notifies on its own; selecting one kind of object does not
            /// clear the others here.
            /// </summary>
            public TransBeamVm SelectedBeam
            {
                get { return _selectedBeam; }
                set { Set(ref _selectedBeam, value); }
            }

            /// <summary>
            /// The window's ReplaceSlabSelection assigns the last slab of its multi-selection here.
            /// Set uses the default equality comparer, so reassigning an equal slab raises nothing.
            /// </summary>
            public SlabSetVm SelectedSlab
            {
                get { return _selectedSlab; }
                set { Set(ref _selectedSlab, value); }
            }

            public PointLoadVm SelectedPointLoad
            {
                get { return _selectedPointLoad; }
                set { Set(ref _selectedPointLoad, value); }
            }

            public LineLoadVm SelectedLineLoad
            {
                get { return _selectedLineLoad; }
                set { Set(ref _selectedLineLoad, value); }
            }

            public AreaLoadVm SelectedAreaLoad
            {
                get { return _selectedAreaLoad; }
                set { Set(ref _selectedAreaLoad, value); }
            }

            /// <summary>
            /// The two load-set selections are separate fields; setting one does not change the
            /// other.
            /// </summary>
            public FloorLoadSet SelectedLoadSet
            {
                get { return _selectedLoadSet; }
                set { Set(ref _selectedLoadSet, value); }
            }

            public FloorLoadSet SelectedExistingSlabLoadSet
            {
                get { return _selectedExistingSlabLoadSet; }
                set { Set(ref _selectedExistingSlabLoadSet, value); }
            }

            public SlabProp SelectedSlabProp
            {
                get { return _selectedSlabProp; }
                set { Set(ref _selectedSlabProp, value); }
            }

            public EquivalentLoadRowVm SelectedEquivalentLoadRow
            {
                get { return _selectedEquivalentLoadRow; }
                set { Set(ref _selectedEquivalentLoadRow, value); }
            }

            /// <summary>
            /// A free-form string; Set compares strings by value, so assigning an equal string from
            /// another source raises nothing.
            /// </summary>
            public string SelectedEquivalentLoadGroupingMode
            {
                get { return _selectedEquivalentLoadGroupingMode; }
                set { Set(ref _selectedEquivalentLoadGroupingMode, value); }
            }

            /// <summary>
            /// ResolveSlabFillBrush compares this ordinally with "By LoadSet" and "By SlabProp";
            /// any other value, including null, uses the default fill colours.
            /// </summary>
            public string SelectedSlabColorMode
            {
                get { return _selectedSlabColorMode; }
                set { Set(ref _selectedSlabColorMode, value); }
            }

            /// <summary>
            /// These display flags only store the value and notify; their setters redraw nothing
            /// themselves.
            /// </summary>
            public bool EquivalentLoadsPanelExpanded
            {
                get { return _equivalentLoadsPanelExpanded; }
                set { Set(ref _equivalentLoadsPanelExpanded, value); }
            }

            public bool ShowEquivalentLoads
            {
                get { return _showEquivalentLoads; }
                set { Set(ref _showEquivalentLoads, value); }
            }

            /// <summary>
            /// DrawLoadDirectionSymbolForAllSlabs reads this for each slab and adds the info text
            /// only when it is true; the direction arrows are drawn either way.
            /// </summary>
            public bool ShowSlabInfoText
            {
                get { return _showSlabInfoText; }
                set { Set(ref _showSlabInfoText, value); }
            }

            public bool ReplaceExistingLoads
            {
                get { return _replaceExistingLoads; }
                set { Set(ref _replaceExistingLoads, value); }
            }

            public bool ApplyLoadSetToSlabs
            {
                get { return _applyLoadSetToSlabs; }
                set { Set(ref _applyLoadSetToSlabs, value); }
            }

            public bool ApplySlabPropToSlabs
            {
                get { return _applySlabPropToSlabs; }
                set { Set(ref _applySlabPropToSlabs, value); }
            }

            /// <summary>
            /// Replacing the text triggers PropertyChanged only when it differs from the current
            /// text.
            /// </summary>
            public string StatusText
            {
                get { return _statusText; }
                set { Set(ref _statusText, value); }
            }

            public bool NewSlabIsRectangular
            {
                get { return _newSlabIsRectangular; }
                set { Set(ref _newSlabIsRectangular, value); }
            }

            public bool NewSlabFillSpan
            {
                get { return _newSlabFillSpan; }
                set { Set(ref _newSlabFillSpan, value); }
            }

            public FloorLoadTransferMode NewSlabTransferMode
            {
                get { return _newSlabTransferMode; }
                set { Set(ref _newSlabTransferMode, value); }
            }

            /// <summary>
            /// Dimensions for a new slab; the setters store B, L, L1 and L2 as given, with no range
            /// check.
            /// </summary>
            public double NewSlabB_m
            {
                get { return _newSlabB_m; }
                set { Set(ref _newSlabB_m, value); }
            }

            public double NewSlabL_m
            {
                get { return _newSlabL_m; }
                set { Set(ref _newSlabL_m, value); }
            }

            public double NewSlabL1_m
            {
                get { return _newSlabL1_m; }
                set { Set(ref _newSlabL1_m, value); }
            }

            public double NewSlabL2_m
            {
                get { return _newSlabL2_m; }
                set { Set(ref _newSlabL2_m, value); }
            }

            public double NewSlabShareToMain
            {
                get { return _newSlabShareToMain; }
                set { Set(ref _newSlabShareToMain, value); }
            }

            public double NewSlabGk_kNpm2
            {
                get { return _newSlabGk_kNpm2; }
                set { Set(ref _newSlabGk_kNpm2, value); }
            }

            public double NewSlabQk_kNpm2
            {
                get { return _newSlabQk_kNpm2; }
                set { Set(ref _newSlabQk_kNpm2, value); }
            }

            public double NewSlabSk_kNpm2
            {
                get { return _newSlabSk_kNpm2; }
                set { Set(ref _newSlabSk_kNpm2, value); }
            }

            /// <summary>
            /// The editor's load values are kept apart from the NewSlab values, so editing one set
            /// does not alter the other.
            /// </summary>
            public double EditorGk_kNpm2
            {
                get { return _editorGk_kNpm2; }
                set { Set(ref _editorGk_kNpm2, value); }
            }

            public double EditorQk_kNpm2
            {
                get { return _editorQk_kNpm2; }
                set { Set(ref _editorQk_kNpm2, value); }
            }

            public double EditorSk_kNpm2
            {
                get { return _editorSk_kNpm2; }
                set { Set(ref _editorSk_kNpm2, value); }
            }

            public double NewPointLoadX_m
            {
                get { return _newPointLoadX_m; }
                set { Set(ref _newPointLoadX_m, value); }
            }

            public double NewPointLoadY_m
            {
                get { return _newPointLoadY_m; }
                set { Set(ref _newPointLoadY_m, value); }
            }

            public double NewPointLoadG_kN
            {
                get { return _newPointLoadG_kN; }
                set { Set(ref _newPointLoadG_kN, value); }
            }

            public double NewPointLoadQ_kN
            {
                get { return _newPointLoadQ_kN; }
                set { Set(ref _newPointLoadQ_kN, value); }
            }

            public double NewPointLoadS_kN
            {
                get { return _newPointLoadS_kN; }
                set { Set(ref _newPointLoadS_kN, value); }
            }

            public double NewPointLoadDistributionFactor
            {
                get { return _newPointLoadDistributionFactor; }
                set { Set(ref _newPointLoadDistributionFactor, value); }
            }

            public double NewLineLoadStartX_m
            {
                get { return _newLineLoadStartX_m; }
                set { Set(ref _newLineLoadStartX_m, value); }
            }

            public double NewLineLoadStartY_m
            {
                get { return _newLineLoadStartY_m; }
                set { Set(ref _newLineLoadStartY_m, value); }
            }

            public double NewLineLoadEndX_m
            {
                get { return _newLineLoadEndX_m; }
                set { Set(ref _newLineLoadEndX_m, value); }
            }

            public double NewLineLoadEndY_m
            {
                get { return _newLineLoadEndY_m; }
                set { Set(ref _newLineLoadEndY_m, value); }
            }

            public double NewLineLoadGStart_kN
            {
                get { return _newLineLoadGStart_kN; }
                set { Set(ref _newLineLoadGStart_kN, value); }
            }

            public double NewLineLoadQStart_kN
            {
                get { return _newLineLoadQStart_kN; }
                set { Set(ref _newLineLoadQStart_kN, value); }
            }

            public double NewLineLoadSStart_kN
            {
                get { return _newLineLoadSStart_kN; }
                set { Set(ref _newLineLoadSStart_kN, value); }
            }

            public double NewLineLoadGEnd_kN
            {
                get { return _newLineLoadGEnd_kN; }
                set { Set(ref _newLineLoadGEnd_kN, value); }
            }

            public double NewLineLoadQEnd_kN
            {
                get { return _newLineLoadQEnd_kN; }
                set { Set(ref _newLineLoadQEnd_kN, value); }
            }

            public double NewLineLoadSEnd_kN
            {
                get { return _newLineLoadSEnd_kN; }
                set { Set(ref _newLineLoadSEnd_kN, value); }
            }

            /// <summary>
            /// Each load type keeps its own distribution-factor input.
            /// </summary>
            public double NewLineLoadDistributionFactor
            {
                get { return _newLineLoadDistributionFactor; }
                set { Set(ref _newLineLoadDistributionFactor, value); }
            }

            public bool NewAreaLoadUseSlabGeometry
            {
                get { return _newAreaLoadUseSlabGeometry; }
                set { Set(ref _newAreaLoadUseSlabGeometry, value); }
            }

            public double NewAreaLoadDistributionFactor
            {
                get { return _newAreaLoadDistributionFactor; }
                set { Set(ref _newAreaLoadDistributionFactor, value); }
            }

            public bool NewAreaLoadLockPlanePointsToFirstThreeVertices
            {
                get { return _newAreaLoadLockPlanePointsToFirstThreeVertices; }
                set { Set(ref _newAreaLoadLockPlanePointsToFirstThreeVertices, value); }
            }

            /// <summary>
            /// Plane-point values for a new area load: three points, each with G, Q and S.
            /// </summary>
            public double NewAreaP1G_kNpm2
            {
                get { return _newAreaP1G_kNpm2; }
                set { Set(ref _newAreaP1G_kNpm2, value); }
            }

            public double NewAreaP1Q_kNpm2
            {
                get { return _newAreaP1Q_kNpm2; }
                set { Set(ref _newAreaP1Q_kNpm2, value); }
            }

            public double NewAreaP1S_kNpm2
            {
                get { return _newAreaP1S_kNpm2; }
                set { Set(ref _newAreaP1S_kNpm2, value); }
            }

            public double NewAreaP2G_kNpm2
            {
                get { return _newAreaP2G_kNpm2; }
                set { Set(ref _newAreaP2G_kNpm2, value); }
            }

            public double NewAreaP2Q_kNpm2
            {
                get { return _newAreaP2Q_kNpm2; }
                set { Set(ref _newAreaP2Q_kNpm2, value); }
            }

            public double NewAreaP2S_kNpm2
            {
                get { return _newAreaP2S_kNpm2; }
                set { Set(ref _newAreaP2S_kNpm2, value); }
            }

            public double NewAreaP3G_kNpm2
            {
                get { return _newAreaP3G_kNpm2; }
                set { Set(ref _newAreaP3G_kNpm2, value); }
            }

            public double NewAreaP3Q_kNpm2
            {
                get { return _newAreaP3Q_kNpm2; }
                set { Set(ref _newAreaP3Q_kNpm2, value); }
            }

            public double NewAreaP3S_kNpm2
            {
                get { return _newAreaP3S_kNpm2; }
                set { Set(ref _newAreaP3S_kNpm2, value); }
            }

            /// <summary>
            /// Preview text for the selected point load; Set skips a string equal to the current
            /// one.
            /// </summary>
            public string SelectedPointLoadEquivalentPreview
            {
                get { return _selectedPointLoadEquivalentPreview; }
                set { Set(ref _selectedPointLoadEquivalentPreview, value); }
            }

            public string SelectedLineLoadEquivalentPreview
            {
                get { return _selectedLineLoadEquivalentPreview; }
                set { Set(ref _selectedLineLoadEquivalentPreview, value); }
            }

            /// <summary>
            /// CallerMemberName fills name with the calling property's name, so no setter needs a
            /// string literal and renaming a property keeps the notification in step.
            /// </summary>
            private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
            {
                // The default comparer uses value equality for doubles and strings and Equals for
                // objects; for doubles, NaN counts as equal to NaN, so assigning NaN twice
                // notifies only once.
                if (EqualityComparer<T>.Default.Equals(field, value))
                    return;

                // The field is set before notifying so that handlers reading the property see the
                // new value.
                field = value;
                OnPropertyChanged(name);
            }
        }
    }
}
