/*
 * Nested view model for one area load in the floor-to-beam loads window. It holds the load's
 * polygon, three plane points carrying Gk, Qk and Sk values, and a flag tying those points to the
 * polygon. CloneModel turns its state into a new FloorAreaLoadModel. Enums for copy direction,
 * grid display, slab fill colouring and the active tool sit alongside it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using FemBeam.CoreModel;
using FemBeam.FloorLoads;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow : Window
    {
        private sealed partial class AreaLoadVm : INotifyPropertyChanged
        {
            /// <summary>
            /// Each new instance gets a fresh Guid, and CloneModel passes it to the model so that
            /// both carry the same identity.
            /// </summary>
            public Guid Id { get; set; } = Guid.NewGuid();

            /// <summary>
            /// New loads start with a distribution factor of 1.0.
            /// </summary>
            private double _distributionFactor = 1.0;

            /// <summary>
            /// The collection is observable, so views bound to it see vertices as they are added or
            /// removed.
            /// </summary>
            public ObservableCollection<Point> Polygon { get; } = new ObservableCollection<Point>();

            /// <summary>
            /// Each of the three points has its own position and Gk, Qk and Sk values.
            /// </summary>
            public AreaLoadPlanePointVm P1 { get; } = new AreaLoadPlanePointVm();
            public AreaLoadPlanePointVm P2 { get; } = new AreaLoadPlanePointVm();
            public AreaLoadPlanePointVm P3 { get; } = new AreaLoadPlanePointVm();

            private bool _lockPlanePointsToFirstThreeVertices = true;
            /// <summary>
            /// Gdy <see langword="true"/>, P1, P2, P3 są pola P0, P1, P2 zamkniętego wielokąta (auto).
            /// Gdy <see langword="false"/>, punkty płaszczyzny można ustawić dowolnie.
            /// </summary>
            public bool LockPlanePointsToFirstThreeVertices
            {
                get => _lockPlanePointsToFirstThreeVertices;
                set
                {
                    // Setting the same value returns early, so PropertyChanged is raised only on a
                    // real change.
                    if (_lockPlanePointsToFirstThreeVertices == value) return;
                    _lockPlanePointsToFirstThreeVertices = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// The returned model is a snapshot. The plane points are rebuilt as new
            /// AreaLoadPlanePoint objects, so later edits to P1, P2 and P3 do not reach it.
            /// </summary>
            public FloorAreaLoadModel CloneModel()
            {
                var model = new FloorAreaLoadModel
                {
                    Id = Id,
                    Name = Name,
                    Side = Side,
                    UseSlabGeometry = UseSlabGeometry,
                    DistributionFactor = DistributionFactor
                };
                // Vertices are appended in order. Point is a struct, so the model gets copies, and
                // an empty polygon gives an empty model polygon.
                for (int i = 0; i < Polygon.Count; i++)
                {
                    model.Polygon.Add(Polygon[i]);
                }

                model.PlaneP1 = new AreaLoadPlanePoint
                {
                    Position = P1.Position,
                    Gk_kNpm2 = P1.Gk_kNpm2,
                    Qk_kNpm2 = P1.Qk_kNpm2,
                    Sk_kNpm2 = P1.Sk_kNpm2
                };
                model.PlaneP2 = new AreaLoadPlanePoint
                {
                    Position = P2.Position,
                    Gk_kNpm2 = P2.Gk_kNpm2,
                    Qk_kNpm2 = P2.Qk_kNpm2,
                    Sk_kNpm2 = P2.Sk_kNpm2
                };
                model.PlaneP3 = new AreaLoadPlanePoint
                {
                    Position = P3.Position,
                    Gk_kNpm2 = P3.Gk_kNpm2,
                    Qk_kNpm2 = P3.Qk_kNpm2,
                    Sk_kNpm2 = P3.Sk_kNpm2
                };

                model.LockPlanePointsToFirstThreeVertices = LockPlanePointsToFirstThreeVertices;
                return model;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// CallerMemberName fills in the calling property's name when no argument is given.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string n = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
            }
        }

        private enum AreaLoadCopyDirection
        {
            Right,
            Left,
            Up,
            Down
        }

        private enum GridDisplayMode
        {
            Hidden,
            SupportsOnly,
            Full
        }

        private enum SlabFillColorMode
        {
            /// <summary>Kolory paneli jak dotychczas (po rodzaju H0 / H1 / …).</summary>
            Default,
            /// <summary>Kolory obciążeń liniowych, dopóki nie ma wypełnień płyt.</summary>
            ByLoadSet,
            /// <summary>Wypełnienie wg właściwości <see cref="FloorPanelModel.PropId"/>.</summary>
            BySlabProp
        }

        private enum ToolMode
        {
            Select,
            PlaceRect,
            AddTransBeam,
            AddPointLoad,
            AddLineLoad,
            AddAreaLoad
        }
    }
}
