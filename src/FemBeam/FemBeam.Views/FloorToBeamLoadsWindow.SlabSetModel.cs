using System.Collections.Generic;
using System.Windows;
using FemBeam.FloorLoads;

namespace FemBeam.Views
{
    public partial class FloorToBeamLoadsWindow
    {
        /// <summary>
        /// A slab of the floor editor: its outline in plan [m], the side of the main beam it lies on, how it
        /// passes its load on and the share that goes to the main beam, its surface loads G/Q/S [kN/m²], and
        /// the load set and slab type it was given. <see cref="SlabSetVm"/> shows it in the editor.
        /// </summary>
        private sealed class SlabSetModel
        {
            public FloorSide Side { get; set; }
            public double ShareToMain { get; set; }
            public FloorLoadTransferMode TransferMode { get; set; }
            public double Gk_kNpm2 { get; set; }
            public double Qk_kNpm2 { get; set; }
            public double Sk_kNpm2 { get; set; }
            public string LoadSetName { get; set; }
            public string SlabPropName { get; set; }
            public List<Point> Poly { get; set; } = new List<Point>();
        }
    }
}
