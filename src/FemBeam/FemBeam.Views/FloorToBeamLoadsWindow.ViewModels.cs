/*
 * Holds the editable state behind the floor-to-beam loads window: the root VM collects slabs,
 * transverse beams, and point, line and area loads, and each item gets its own notifying wrapper.
 * The VM constructor turns the incoming model lists into these wrappers. It merges slab records
 * that share side, transfer mode, share and rounded outline into one slab, summing their G, Q and
 * S surface loads by type, and it fills the load-set and slab-property lists from their libraries.
 * Wrapper setters ignore changes below 1e-12 and raise PropertyChanged for the edited property,
 * and also for DisplayName where the value appears in it, so bound lists refresh their labels.
 * SlabSetVm writes through to the model it wraps, while TransBeamVm works on its own copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FemBeam.FloorLoads;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        private sealed partial class VM : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Slab wrappers shown in the window. The constructor always leaves at least one entry,
            /// adding a default slab when no usable input slab survives.
            /// </summary>
            public ObservableCollection<SlabSetVm> Slabs { get; } = new ObservableCollection<SlabSetVm>();
            /// <summary>
            /// Transverse beam wrappers built from initBeams; the list stays empty when none are
            /// given.
            /// </summary>
            public ObservableCollection<TransBeamVm> TransverseBeams { get; } = new ObservableCollection<TransBeamVm>();

            /// <summary>
            /// Starts empty; the constructor does not fill it.
            /// </summary>
            public ObservableCollection<EquivalentLoadRowVm> EquivalentLoadRows { get; } = new ObservableCollection<EquivalentLoadRowVm>();

            /// <summary>
            /// Grouping choices for the equivalent-load rows. The selected-mode field below starts
            /// on the same text as the first entry, "By load type".
            /// </summary>
            public IList<string> EquivalentLoadGroupingModes { get; } = new[]
            {
                "By load type",
                "By load object"
            };
            private string _selectedEquivalentLoadGroupingMode = "By load type";

            /// <summary>
            /// The equivalent-loads panel starts expanded.
            /// </summary>
            private bool _equivalentLoadsPanelExpanded = true;

            /// <summary>
            /// Filled by the constructor from FloorLoadSetLibrary after EnsureDefaults is called.
            /// Its first item becomes the selected load set.
            /// </summary>
            public ObservableCollection<FloorLoadSet> AvailableLoadSets { get; private set; } = new ObservableCollection<FloorLoadSet>();
            public ObservableCollection<SlabProp> AvailableSlabProps { get; private set; } = new ObservableCollection<SlabProp>();
            /// <summary>
            /// Fixed option lists for the side and transfer-mode pickers. These two arrays hold
            /// every choice offered.
            /// </summary>
            public IList<FloorSide> SideOptions { get; } = new[] { FloorSide.Left, FloorSide.Right };
            public IList<FloorLoadTransferMode> TransferOptions { get; } = new[] { FloorLoadTransferMode.DirectToMainBeam, FloorLoadTransferMode.ViaTransverseBeams };

            /// <summary>
            /// Both display toggles start on.
            /// </summary>
            private bool _showEquivalentLoads = true;
            private bool _showSlabInfoText = true;

            /// <summary>
            /// Starting values for the new-slab inputs: width 2.0, length 8.0, the two lengths 8.0
            /// and 4.0, Q 7.5 and share 0.5, with rectangular mode on.
            /// </summary>
            private double _newSlabB_m = 2.0;
            private bool _newSlabIsRectangular = true;
            private double _newSlabL_m = 8.0;
            private double _newSlabL1_m = 8.0;
            private double _newSlabL2_m = 4.0;
            private double _newSlabQk_kNpm2 = 7.5;
            private double _newSlabShareToMain = 0.5;

            /// <summary>
            /// Both apply-to-slabs options start on.
            /// </summary>
            private bool _applyLoadSetToSlabs = true;
            private bool _applySlabPropToSlabs = true;

            /// <summary>
            /// Slab colour mode options; the selected mode starts at "Default".
            /// </summary>
            public IList<string> SlabColorModes { get; } = new[] { "Default", "By LoadSet", "By SlabProp" };
            private string _selectedSlabColorMode = "Default";

            public ObservableCollection<PointLoadVm> PointLoads { get; } = new ObservableCollection<PointLoadVm>();

            /// <summary>
            /// Distribution factors for new point and line loads start at 1.0.
            /// </summary>
            private double _newPointLoadDistributionFactor = 1.0;
            private double _newLineLoadDistributionFactor = 1.0;
            public ObservableCollection<LineLoadVm> LineLoads { get; } = new ObservableCollection<LineLoadVm>();
            public ObservableCollection<AreaLoadVm> AreaLoads { get; } = new ObservableCollection<AreaLoadVm>();

            /// <summary>
            /// Starting values for new area loads: slab geometry on, factor 1.0, each of the three
            /// plane-point Q values 2.0, and locking to the first three vertices on.
            /// </summary>
            private bool _newAreaLoadUseSlabGeometry = true;
            private double _newAreaLoadDistributionFactor = 1.0;
            private double _newAreaP1Q_kNpm2 = 2.0;
            private double _newAreaP2Q_kNpm2 = 2.0;
            private double _newAreaP3Q_kNpm2 = 2.0;
            private bool _newAreaLoadLockPlanePointsToFirstThreeVertices = true;

            /// <summary>
            /// Builds every collection from the given models. Any input sequence may be null, and
            /// null items are skipped. Ltot sets the x extent of the default slab made when no
            /// input slab is usable. The order of steps matters: slabs are merged first, then the
            /// library lists and selections are set, then the default slab is made (it reads those
            /// selections), then beams and loads are added.
            /// </summary>
            public VM(double Ltot,
                      System.Collections.Generic.IEnumerable<FloorSlabModel> initSlabs,
                      System.Collections.Generic.IEnumerable<TransverseBeamModel> initBeams,
                      System.Collections.Generic.IEnumerable<FloorPointLoadModel> initialPointLoads,
                      System.Collections.Generic.IEnumerable<FloorLineLoadModel> initLineLoads,
                      System.Collections.Generic.IEnumerable<FloorAreaLoadModel> initialAreaLoads)
            {
                // Groups incoming slab records by the key from MakePolyKey. Ordinal comparison
                // matches keys exactly, character by character.
                var map = new System.Collections.Generic.Dictionary<string, FloorToBeamLoadsWindow.SlabSetModel>(System.StringComparer.Ordinal);
                double ltot = Ltot;

                if (initSlabs != null)
                {
                    foreach (var s in initSlabs)
                    {
                        // A polygon needs at least three vertices to enclose an area, so shorter
                        // or missing outlines are dropped without error.
                        if (s == null || s.Poly == null || s.Poly.Count < 3) continue;

                        string key = MakePolyKey(s.Side, s.ShareToMain, s.TransferMode, s.Poly);
                        FloorToBeamLoadsWindow.SlabSetModel m;
                        // The first record for a key creates the merged slab, copies its points,
                        // and supplies LoadSetName and SlabPropName. Later records with the same
                        // key only add to the loads, so their names are ignored.
                        if (!map.TryGetValue(key, out m))
                        {
                            m = new FloorToBeamLoadsWindow.SlabSetModel
                            {
                                Side = s.Side,
                                ShareToMain = s.ShareToMain,
                                TransferMode = s.TransferMode,
                                LoadSetName = s.LoadSetName,
                                SlabPropName = s.SlabPropName,
                                Poly = new System.Collections.Generic.List<System.Windows.Point>(
                                    s.Poly.Select(p => new System.Windows.Point(p.X, p.Y))
                                )
                            };
                            map[key] = m;
                        }

                        // Type picks which total receives the record. A null type counts as "G".
                        // After trimming and upper-casing, " q1 " becomes "Q1" and goes to Qk, "s"
                        // goes to Sk, and anything else, such as "W", goes to Gk. Loads
                        // accumulate, so Q records of 1.5 and 2.0 on one outline give Qk 3.5.
                        string ty = (s.Type ?? "G").Trim().ToUpperInvariant();
                        if (ty.StartsWith("Q")) m.Qk_kNpm2 += s.SurfaceLoad_kNpm2;
                        else if (ty.StartsWith("S")) m.Sk_kNpm2 += s.SurfaceLoad_kNpm2;
                        else m.Gk_kNpm2 += s.SurfaceLoad_kNpm2;
                    }
                }

                foreach (var kv in map)
                    Slabs.Add(new FloorToBeamLoadsWindow.SlabSetVm(kv.Value));

                // The library is read by index after EnsureDefaults. The selected load set and the
                // existing-slab load set both start on its first item, or on null if it has none.
                AvailableLoadSets.Clear();
                FloorLoadSetLibrary.EnsureDefaults();
                for (int n = 0; n < FloorLoadSetLibrary.Items.Count; n++)
                    AvailableLoadSets.Add(FloorLoadSetLibrary.Items[n]);

                SelectedLoadSet = AvailableLoadSets.FirstOrDefault();
                SelectedExistingSlabLoadSet = SelectedLoadSet;

                // Same pattern for slab properties; SelectedSlabProp is null when the library has
                // no items.
                AvailableSlabProps.Clear();
                SlabPropLibrary.EnsureDefaults();
                for (int n = 0; n < SlabPropLibrary.Items.Count; n++)
                    AvailableSlabProps.Add(SlabPropLibrary.Items[n]);

                SelectedSlabProp = AvailableSlabProps.FirstOrDefault();

                // With no usable input slab, a default rectangle from (0,0) to (Ltot,10) is made
                // with G=0, Q=2, S=0, share 0.5 and direct transfer. For Ltot 6, its corners are
                // (0,0), (6,0), (6,10) and (0,10).
                if (Slabs.Count == 0)
                {
                    var m = new FloorToBeamLoadsWindow.SlabSetModel
                    {
                        Side = FloorSide.Left,
                        ShareToMain = 0.5,
                        TransferMode = FloorLoadTransferMode.DirectToMainBeam,
                        Gk_kNpm2 = 0.0,
                        Qk_kNpm2 = 2.0,
                        Sk_kNpm2 = 0.0,
                        LoadSetName = SelectedLoadSet != null ? SelectedLoadSet.Name : null,
                        SlabPropName = SelectedSlabProp != null ? SelectedSlabProp.Name : null,
                        Poly = new System.Collections.Generic.List<System.Windows.Point>
                        {
                            new System.Windows.Point(0.0, 0.0),
                            new System.Windows.Point(ltot, 0.0),
                            new System.Windows.Point(ltot, 10.0),
                            new System.Windows.Point(0.0, 10.0)
                        }
                    };

                    // A selected load set replaces all three default loads, including Q=2, with
                    // its Gp, Qk and Sk values.
                    if (SelectedLoadSet != null)
                    {
                        m.Gk_kNpm2 = SelectedLoadSet.Gp_kNpm2;
                        m.Qk_kNpm2 = SelectedLoadSet.Qk_kNpm2;
                        m.Sk_kNpm2 = SelectedLoadSet.Sk_kNpm2;
                    }

                    Slabs.Add(new FloorToBeamLoadsWindow.SlabSetVm(m));
                }

                // Each beam wrapper clones its model, so later edits do not reach the caller's
                // beam objects.
                if (initBeams != null)
                {
                    foreach (var b in initBeams)
                    {
                        if (b == null) continue;
                        TransverseBeams.Add(new FloorToBeamLoadsWindow.TransBeamVm(b));
                    }
                }

                // Point loads are copied field by field into new wrappers.
                if (initialPointLoads != null)
                {
                    foreach (var p in initialPointLoads)
                    {
                        if (p == null) continue;
                        PointLoads.Add(new FloorToBeamLoadsWindow.PointLoadVm
                        {
                            Name = p.Name,
                            Position = p.Position,
                            Side = p.Side,
                            Gk_kN = p.Gk_kN,
                            Qk_kN = p.Qk_kN,
                            Sk_kN = p.Sk_kN,
                            DistributionFactor = p.DistributionFactor
                        });
                    }
                }

                // Line load wrappers take both endpoints and the start and end intensities of each
                // load type.
                if (initLineLoads != null)
                {
                    foreach (var l in initLineLoads)
                    {
                        if (l == null) continue;
                        LineLoads.Add(new FloorToBeamLoadsWindow.LineLoadVm
                        {
                            Name = l.Name,
                            Start = l.Start,
                            End = l.End,
                            Side = l.Side,
                            GkStart_kN = l.GkStart_kN,
                            QkStart_kN = l.QkStart_kN,
                            SkStart_kN = l.SkStart_kN,
                            GkEnd_kN = l.GkEnd_kN,
                            QkEnd_kN = l.QkEnd_kN,
                            SkEnd_kN = l.SkEnd_kN,
                            DistributionFactor = l.DistributionFactor
                        });
                    }
                }

                if (initialAreaLoads != null)
                {
                    foreach (var a in initialAreaLoads)
                    {
                        // Area loads need a polygon of three or more vertices. The polygon is
                        // copied vertex by vertex into the wrapper's own list, not shared.
                        if (a == null || a.Polygon == null || a.Polygon.Count < 3) continue;

                        var vm = new FloorToBeamLoadsWindow.AreaLoadVm
                        {
                            Id = a.Id,
                            Name = a.Name,
                            Side = a.Side,
                            UseSlabGeometry = a.UseSlabGeometry,
                            DistributionFactor = a.DistributionFactor,
                            LockPlanePointsToFirstThreeVertices = a.LockPlanePointsToFirstThreeVertices
                        };

                        for (int i = 0; i < a.Polygon.Count; i++)
                            vm.Polygon.Add(a.Polygon[i]);

                        // Each plane point is copied only when present. A missing one leaves the
                        // wrapper's P1, P2 or P3 as it was.
                        if (a.PlaneP1 != null)
                        {
                            vm.P1.Position = a.PlaneP1.Position;
                            vm.P1.Gk_kNpm2 = a.PlaneP1.Gk_kNpm2;
                            vm.P1.Qk_kNpm2 = a.PlaneP1.Qk_kNpm2;
                            vm.P1.Sk_kNpm2 = a.PlaneP1.Sk_kNpm2;
                        }

                        if (a.PlaneP2 != null)
                        {
                            vm.P2.Position = a.PlaneP2.Position;
                            vm.P2.Gk_kNpm2 = a.PlaneP2.Gk_kNpm2;
                            vm.P2.Qk_kNpm2 = a.PlaneP2.Qk_kNpm2;
                            vm.P2.Sk_kNpm2 = a.PlaneP2.Sk_kNpm2;
                        }

                        if (a.PlaneP3 != null)
                        {
                            vm.P3.Position = a.PlaneP3.Position;
                            vm.P3.Gk_kNpm2 = a.PlaneP3.Gk_kNpm2;
                            vm.P3.Qk_kNpm2 = a.PlaneP3.Qk_kNpm2;
                            vm.P3.Sk_kNpm2 = a.PlaneP3.Sk_kNpm2;
                        }

                        AreaLoads.Add(vm);
                    }
                }
            }

            /// <summary>
            /// Raises ModelChanged when a handler is attached. The handler is read into a local
            /// first, so a removal between the check and the call cannot lead to a null call.
            /// </summary>
            public void RaiseModelChanged()
            {
                var h = ModelChanged;
                if (h != null) h();
            }
            /// <summary>
            /// Builds the grouping key from side, transfer mode, share rounded to 6 decimals, and
            /// each vertex rounded to 4, all formatted with the invariant culture so the key does
            /// not depend on the user's decimal separator. For example, Left, DirectToMainBeam,
            /// share 0.5 and points (0,0), (8,0), (8,2) give
            /// "Left|DirectToMainBeam|0.5|0,0;8,0;8,2;".
            /// </summary>
            private static string MakePolyKey(FloorSide side, double share, FloorLoadTransferMode mode, System.Collections.Generic.List<System.Windows.Point> poly)
            {
                string k = side.ToString() + "|" + mode.ToString() + "|" + System.Math.Round(share, 6).ToString(System.Globalization.CultureInfo.InvariantCulture) + "|";
                // Rounding makes (1.00001,0) and (1.00004,0) both print as "1,0", so they match.
                // Vertex order counts, though, so the same outline listed from a different
                // starting corner forms a separate slab.
                for (int i = 0; i < poly.Count; i++)
                {
                    double x = System.Math.Round(poly[i].X, 4);
                    double y = System.Math.Round(poly[i].Y, 4);
                    k += x.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";";
                }
                return k;
            }

            /// <summary>
            /// CallerMemberName fills n with the calling member's name when no name is passed.
            /// </summary>
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            {
                if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n));
            }
        }

        /// <summary>
        /// Wraps a SlabSetModel without copying it, so every setter changes the shared model
        /// directly.
        /// </summary>
        private sealed class SlabSetVm : System.ComponentModel.INotifyPropertyChanged
        {
            private readonly FloorToBeamLoadsWindow.SlabSetModel _m;

            /// <summary>
            /// Returns the model's own point list, so changes made through it alter the model.
            /// </summary>
            public System.Collections.Generic.IList<System.Windows.Point> Poly { get { return _m.Poly; } }

            public SlabSetVm(FloorToBeamLoadsWindow.SlabSetModel m) { _m = m; }

            /// <summary>
            /// The label shows side, optional LS= and SP= parts, and loads to at most two decimals.
            /// For example, Left with set "A", no property, G=1.234, Q=2 and S=0 gives "Left  LS=A
            /// G=1.23 Q=2 S=0".
            /// </summary>
            public string DisplayName
            {
                get
                {
                    string ls = string.IsNullOrWhiteSpace(LoadSetName) ? "" : "  LS=" + LoadSetName;
                    string sp = string.IsNullOrWhiteSpace(SlabPropName) ? "" : "  SP=" + SlabPropName;
                    return string.Format(CultureInfo.InvariantCulture, "{0}{4}{5}  G={1:0.##} Q={2:0.##} S={3:0.##}", Side, Gk_kNpm2, Qk_kNpm2, Sk_kNpm2, ls, sp);
                }
            }

            public FloorSide Side
            {
                get { return _m.Side; }
                // Side appears in DisplayName, so the label is raised as well.
                set { if (_m.Side != value) { _m.Side = value; OnPropertyChanged("Side"); OnPropertyChanged("DisplayName"); } }
            }

            public double ShareToMain
            {
                get { return _m.ShareToMain; }
                // Changes of 1e-12 or less count as no change and raise nothing. Share is not in
                // DisplayName, so only its own name is raised.
                set { if (System.Math.Abs(_m.ShareToMain - value) > 1e-12) { _m.ShareToMain = value; OnPropertyChanged("ShareToMain"); } }
            }

            public FloorLoadTransferMode TransferMode
            {
                get { return _m.TransferMode; }
                set { if (_m.TransferMode != value) { _m.TransferMode = value; OnPropertyChanged("TransferMode"); } }
            }

            public double Gk_kNpm2
            {
                get { return _m.Gk_kNpm2; }
                set { if (System.Math.Abs(_m.Gk_kNpm2 - value) > 1e-12) { _m.Gk_kNpm2 = value; OnPropertyChanged("Gk_kNpm2"); OnPropertyChanged("DisplayName"); } }
            }

            public double Qk_kNpm2
            {
                get { return _m.Qk_kNpm2; }
                set { if (System.Math.Abs(_m.Qk_kNpm2 - value) > 1e-12) { _m.Qk_kNpm2 = value; OnPropertyChanged("Qk_kNpm2"); OnPropertyChanged("DisplayName"); } }
            }

            public double Sk_kNpm2
            {
                get { return _m.Sk_kNpm2; }
                set { if (System.Math.Abs(_m.Sk_kNpm2 - value) > 1e-12) { _m.Sk_kNpm2 = value; OnPropertyChanged("Sk_kNpm2"); OnPropertyChanged("DisplayName"); } }
            }

            public string LoadSetName
            {
                get { return _m.LoadSetName; }
                // Uses plain string equality, so null and empty count as different values, even
                // though DisplayName shows neither.
                set { if (_m.LoadSetName != value) { _m.LoadSetName = value; OnPropertyChanged("LoadSetName"); OnPropertyChanged("DisplayName"); } }
            }

            public string SlabPropName
            {
                get { return _m.SlabPropName; }
                set { if (_m.SlabPropName != value) { _m.SlabPropName = value; OnPropertyChanged("SlabPropName"); OnPropertyChanged("DisplayName"); } }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            {
                if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n));
            }
        }

        /// <summary>
        /// Beam wrapper that keeps a cloned model of its own. CloneModel() hands out a further
        /// copy, so callers cannot change the wrapper's state through the returned object.
        /// </summary>
        private sealed class TransBeamVm : System.ComponentModel.INotifyPropertyChanged
        {
            private readonly TransverseBeamModel _m;

            public TransBeamVm(TransverseBeamModel m) { _m = CloneModel(m); }

            public string DisplayName
            {
                // For example, Right with x 2.5 and length 3 gives "Right  x=2.5  L=3".
                get { return string.Format(CultureInfo.InvariantCulture, "{0}  x={1:0.##}  L={2:0.##}", Side, XOnMain_m, Length_m); }
            }

            public FloorSide Side
            {
                get { return _m.Side; }
                set { if (_m.Side != value) { _m.Side = value; OnPropertyChanged("Side"); OnPropertyChanged("DisplayName"); } }
            }

            public double XOnMain_m
            {
                get { return _m.XOnMain_m; }
                set { if (System.Math.Abs(_m.XOnMain_m - value) > 1e-12) { _m.XOnMain_m = value; OnPropertyChanged("XOnMain_m"); OnPropertyChanged("DisplayName"); } }
            }

            public double Length_m
            {
                get { return _m.Length_m; }
                // The stored length is never below GridStep_m; a smaller value is raised to
                // GridStep_m before notifying.
                set { if (System.Math.Abs(_m.Length_m - value) > 1e-12) { _m.Length_m = System.Math.Max(GridStep_m, value); OnPropertyChanged("Length_m"); OnPropertyChanged("DisplayName"); } }
            }

            public double ReactionShareToMain
            {
                get { return _m.ReactionShareToMain; }
                set { if (System.Math.Abs(_m.ReactionShareToMain - value) > 1e-12) { _m.ReactionShareToMain = value; OnPropertyChanged("ReactionShareToMain"); } }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            {
                if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n));
            }

            public TransverseBeamModel CloneModel() { return CloneModel(_m); }

            /// <summary>
            /// A null source gives a default beam. A length not above LineLoadSymbolZeroTolerance
            /// becomes 3.0, and a share of zero or less becomes 0.5, so -0.2 becomes 0.5 while 0.3
            /// is kept.
            /// </summary>
            private static TransverseBeamModel CloneModel(TransverseBeamModel b)
            {
                if (b == null) return new TransverseBeamModel();
                return new TransverseBeamModel
                {
                    XOnMain_m = b.XOnMain_m,
                    Side = b.Side,
                    Length_m = b.Length_m > LineLoadSymbolZeroTolerance ? b.Length_m : 3.0,
                    ReactionShareToMain = b.ReactionShareToMain > 0 ? b.ReactionShareToMain : 0.5
                };
            }
        }

        /// <summary>
        /// Point load wrapper backed by its own fields. The distribution factor starts at 1.0 and
        /// is not part of DisplayName.
        /// </summary>
        private sealed class PointLoadVm : System.ComponentModel.INotifyPropertyChanged
        {
            private string _name;
            private Point _position;
            private FloorSide _side;
            private double _gk_kN;
            private double _qk_kN;
            private double _sk_kN;
            private double _distributionFactor = 1.0;

            public string DisplayName
            {
                get
                {
                    // A blank name falls back to "Point load". For example, name " P1 ", Left,
                    // (2,0), G=5 gives "P1  (Left)  x=2 y=0  G=5 Q=0 S=0".
                    string n = string.IsNullOrWhiteSpace(Name) ? "Point load" : Name.Trim();
                    return string.Format(CultureInfo.InvariantCulture,
                        "{0}  ({1})  x={2:0.###} y={3:0.###}  G={4:0.##} Q={5:0.##} S={6:0.##}",
                        n, Side, Position.X, Position.Y, Gk_kN, Qk_kN, Sk_kN);
                }
            }

            public string Name
            {
                get { return _name; }
                set { if (!string.Equals(_name, value, StringComparison.Ordinal)) { _name = value; OnPropertyChanged("Name"); OnPropertyChanged("DisplayName"); } }
            }

            public Point Position
            {
                get { return _position; }
                // Point equality compares X and Y exactly, with no tolerance.
                set { if (_position != value) { _position = value; OnPropertyChanged("Position"); OnPropertyChanged("DisplayName"); } }
            }

            public FloorSide Side
            {
                get { return _side; }
                set { if (_side != value) { _side = value; OnPropertyChanged("Side"); OnPropertyChanged("DisplayName"); } }
            }

            public double Gk_kN
            {
                get { return _gk_kN; }
                set { if (Math.Abs(_gk_kN - value) > 1e-12) { _gk_kN = value; OnPropertyChanged("Gk_kN"); OnPropertyChanged("DisplayName"); } }
            }

            public double Qk_kN
            {
                get { return _qk_kN; }
                set { if (Math.Abs(_qk_kN - value) > 1e-12) { _qk_kN = value; OnPropertyChanged("Qk_kN"); OnPropertyChanged("DisplayName"); } }
            }

            public double Sk_kN
            {
                get { return _sk_kN; }
                set { if (Math.Abs(_sk_kN - value) > 1e-12) { _sk_kN = value; OnPropertyChanged("Sk_kN"); OnPropertyChanged("DisplayName"); } }
            }

            public double DistributionFactor
            {
                get { return _distributionFactor; }
                set { if (Math.Abs(_distributionFactor - value) > 1e-12) { _distributionFactor = value; OnPropertyChanged("DistributionFactor"); } }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            {
                if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n));
            }
        }

        /// <summary>
        /// Line load wrapper in which name, endpoints and side raise change events. The six end
        /// intensities and the distribution factor are plain properties and raise none.
        /// </summary>
        private sealed class LineLoadVm : System.ComponentModel.INotifyPropertyChanged
        {
            private string _name;
            private Point _start;
            private Point _end;
            private FloorSide _side;

            public string DisplayName
            {
                get
                {
                    // Only the endpoint x values appear, shown as start→end. For example, Start
                    // (1,0) and End (4,0) give "x=1→4".
                    string n = string.IsNullOrWhiteSpace(Name) ? "Line load" : Name.Trim();
                    return string.Format(CultureInfo.InvariantCulture,
                        "{0}  ({1})  x={2:0.###}→{3:0.###}  G={4:0.##}→{5:0.##} Q={6:0.##}→{7:0.##} S={8:0.##}→{9:0.##}",
                        n, Side, Start.X, End.X,
                        GkStart_kN, GkEnd_kN,
                        QkStart_kN, QkEnd_kN,
                        SkStart_kN, SkEnd_kN);
                }
            }

            public string Name
            {
                get { return _name; }
                set { if (!string.Equals(_name, value, StringComparison.Ordinal)) { _name = value; OnPropertyChanged("Name"); OnPropertyChanged("DisplayName"); } }
            }

            public Point Start
            {
                get { return _start; }
                set { if (_start != value) { _start = value; OnPropertyChanged("Start"); OnPropertyChanged("DisplayName"); } }
            }

            public Point End
            {
                get { return _end; }
                set { if (_end != value) { _end = value; OnPropertyChanged("End"); OnPropertyChanged("DisplayName"); } }
            }

            public FloorSide Side
            {
                get { return _side; }
                set { if (_side != value) { _side = value; OnPropertyChanged("Side"); OnPropertyChanged("DisplayName"); } }
            }

            public double GkStart_kN { get; set; }
            public double QkStart_kN { get; set; }
            public double SkStart_kN { get; set; }
            public double GkEnd_kN { get; set; }
            public double QkEnd_kN { get; set; }
            public double SkEnd_kN { get; set; }
            public double DistributionFactor { get; set; } = 1.0;

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            {
                if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n));
            }
        }

        /// <summary>
        /// One plane point of an area load: a position plus G, Q and S intensities. Position, X and
        /// Y edit the same stored point, so each of their setters raises every name that changes.
        /// </summary>
        private sealed class AreaLoadPlanePointVm : System.ComponentModel.INotifyPropertyChanged
        {
            private System.Windows.Point _position;
            private double _gk_kNpm2;
            private double _qk_kNpm2;
            private double _sk_kNpm2;

            public System.Windows.Point Position
            {
                get { return _position; }
                set
                {
                    // Whole-point edits compare exactly and also raise X and Y, since both may
                    // have moved.
                    if (_position == value) return;
                    _position = value;
                    OnPropertyChanged("Position");
                    OnPropertyChanged("X");
                    OnPropertyChanged("Y");
                }
            }

            public double X
            {
                get { return _position.X; }
                set
                {
                    // Coordinate edits ignore changes under 1e-12. Point is a value type, so a new
                    // point is built that keeps the other coordinate.
                    if (Math.Abs(_position.X - value) < 1e-12) return;
                    _position = new System.Windows.Point(value, _position.Y);
                    OnPropertyChanged("X");
                    OnPropertyChanged("Position");
                }
            }

            public double Y
            {
                get { return _position.Y; }
                set
                {
                    if (Math.Abs(_position.Y - value) < 1e-12) return;
                    _position = new System.Windows.Point(_position.X, value);
                    OnPropertyChanged("Y");
                    OnPropertyChanged("Position");
                }
            }

            public double Gk_kNpm2
            {
                get { return _gk_kNpm2; }
                set { if (Math.Abs(_gk_kNpm2 - value) > 1e-12) { _gk_kNpm2 = value; OnPropertyChanged("Gk_kNpm2"); } }
            }

            public double Qk_kNpm2
            {
                get { return _qk_kNpm2; }
                set { if (Math.Abs(_qk_kNpm2 - value) > 1e-12) { _qk_kNpm2 = value; OnPropertyChanged("Qk_kNpm2"); } }
            }

            public double Sk_kNpm2
            {
                get { return _sk_kNpm2; }
                set { if (Math.Abs(_sk_kNpm2 - value) > 1e-12) { _sk_kNpm2 = value; OnPropertyChanged("Sk_kNpm2"); } }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            {
                // Reads the handler into a local before the null check, unlike the other wrappers
                // here.
                var h = PropertyChanged;
                if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(n));
            }
        }

        private sealed partial class AreaLoadVm : System.ComponentModel.INotifyPropertyChanged
        {
            private string _name;
            private FloorSide _side;
            private bool _useSlabGeometry;

            public string Name
            {
                get { return _name; }
                set { if (!string.Equals(_name, value, StringComparison.Ordinal)) { _name = value; OnPropertyChanged("Name"); OnPropertyChanged("DisplayName"); } }
            }

            /// <summary>
            /// The label uses the name or "Area load", the side, and a "[slab]" tag when slab
            /// geometry is used. For example, an empty name, Right and slab on give "Area load
            /// (Right)  [slab]".
            /// </summary>
            public string DisplayName
            {
                get
                {
                    string n = string.IsNullOrWhiteSpace(Name) ? "Area load" : Name.Trim();
                    string mode = UseSlabGeometry ? "  [slab]" : string.Empty;
                    return string.Format(CultureInfo.InvariantCulture, "{0}  ({1}){2}", n, Side, mode);
                }
            }

            public FloorSide Side
            {
                get { return _side; }
                set { if (_side != value) { _side = value; OnPropertyChanged("Side"); OnPropertyChanged("DisplayName"); } }
            }

            public bool UseSlabGeometry
            {
                get { return _useSlabGeometry; }
                // UseSlabGeometry shows in DisplayName, so both names are raised.
                set { if (_useSlabGeometry != value) { _useSlabGeometry = value; OnPropertyChanged("UseSlabGeometry"); OnPropertyChanged("DisplayName"); } }
            }

            /// <summary>
            /// DistributionFactor is not in DisplayName, so only its own name is raised.
            /// </summary>
            public double DistributionFactor
            {
                get { return _distributionFactor; }
                set { if (Math.Abs(_distributionFactor - value) > 1e-12) { _distributionFactor = value; OnPropertyChanged("DistributionFactor"); } }
            }

        }
    }
}
