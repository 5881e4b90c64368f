using System.Collections.Generic;
using System.Linq;
using FemBeam.FloorLoads;
using Xunit;

namespace FemBeam.Tests
{
    public class FloorLoadsTests
    {
        /// <summary>
        /// Vertices are the parallel arrays X and Y, which must be of equal length. VertexCount
        /// follows X.
        /// </summary>
        private sealed class Slab : IFloorSlab
        {
            public string Type { get; set; }
            public FloorSide Side { get; set; }
            public double SurfaceLoad_kNpm2 { get; set; }
            public FloorLoadTransferMode TransferMode { get; set; }
            public double ShareToMain { get; set; }
            public double[] X { get; set; }
            public double[] Y { get; set; }
            public int VertexCount => X.Length;
            public double VertexX(int index) => X[index];
            public double VertexY(int index) => Y[index];
        }

        // A slab spanning 4 m across the main beam to a parallel beam, simply supported on both (share 0.5),
        // Q = 3 kN/m²: the main beam takes 3·4·0.5 = 6 kN/m over the slab's 6 m. A trapezoidal slab on the
        // other side (far edge 4 m → 2 m from the beam, G = 2 kN/m²) gives 4 → 2 kN/m.
        [Fact]
        public void SlabSpanningBetweenTwoBeamsGivesHalfItsLoadAsALineLoad()
        {
            // x runs along the main beam and y away from it: the Left slab has positive y, the
            // Right slab negative y.
            var slabs = new List<IFloorSlab>
            {
                new Slab { Type = "Q", Side = FloorSide.Left, SurfaceLoad_kNpm2 = 3.0, ShareToMain = 0.5,
                    TransferMode = FloorLoadTransferMode.DirectToMainBeam, X = new[] { 0.0, 6.0, 6.0, 0.0 }, Y = new[] { 0.0, 0.0, 4.0, 4.0 } },
                new Slab { Type = "G", Side = FloorSide.Right, SurfaceLoad_kNpm2 = 2.0, ShareToMain = 0.5,
                    TransferMode = FloorLoadTransferMode.DirectToMainBeam, X = new[] { 2.0, 8.0, 8.0, 2.0 }, Y = new[] { 0.0, 0.0, -2.0, -4.0 } }
            };

            FloorToBeamLoadCalculator.Generate(slabs, null, 10.0, out List<GlobalDistSeg> dist, out List<GlobalPointLoad> pts);

            Assert.Empty(pts);
            Assert.Equal(2, dist.Count);
            GlobalDistSeg q = dist.Single(d => d.Type == "Q");
            // Rounding to 9 places lets floating-point results compare exactly. The Q slab gives 3
            // · 4 · 0.5 = 6 kN/m from x = 0 to 6.
            Assert.Equal(new[] { 0.0, 6.0, 6.0, 6.0 }, new[] { q.X0_m, q.X1_m, q.Q0_kNpm, q.Q1_kNpm }.Select(v => System.Math.Round(v, 9)));
            GlobalDistSeg g = dist.Single(d => d.Type == "G");
            // At x = 2 the slab reaches 4 m from the beam: 2 · 4 · 0.5 = 4. At x = 8 it reaches 2
            // m: 2 · 2 · 0.5 = 2.
            Assert.Equal(new[] { 2.0, 8.0, 4.0, 2.0 }, new[] { g.X0_m, g.X1_m, g.Q0_kNpm, g.Q1_kNpm }.Select(v => System.Math.Round(v, 9)));
        }

        // A 6 m × 5 m slab (x 2…8), G = 2 kN/m², spanning between transverse beams at x = 2, 5, 8:
        // the middle beam carries 3 m × 5 m × 2 = 30 kN, the end beams 1.5 m × 5 m × 2 = 15 kN each; each passes
        // half to the main beam. A beam on the other side and one beyond the slab carry nothing; a slab
        // overhanging the last beam puts its overhang on it; a strip of a slab loads the beams either side of it.
        [Fact]
        public void SlabThroughTransverseBeamsGivesTheirReactionsAsPointLoads()
        {
            // The beam at x = 9 lies beyond the slab, and the one at x = 5 on the Right is on the
            // other side. Neither is loaded.
            var beams = new List<TransverseBeamModel>
            {
                new TransverseBeamModel { XOnMain_m = 2.0, Side = FloorSide.Left, Length_m = 5.0, ReactionShareToMain = 0.5 },
                new TransverseBeamModel { XOnMain_m = 5.0, Side = FloorSide.Left, Length_m = 5.0, ReactionShareToMain = 0.5 },
                new TransverseBeamModel { XOnMain_m = 8.0, Side = FloorSide.Left, Length_m = 5.0, ReactionShareToMain = 0.5 },
                new TransverseBeamModel { XOnMain_m = 9.0, Side = FloorSide.Left, Length_m = 5.0, ReactionShareToMain = 0.5 },
                new TransverseBeamModel { XOnMain_m = 5.0, Side = FloorSide.Right, Length_m = 5.0, ReactionShareToMain = 0.5 }
            };
            var slab = new Slab { Type = "G", Side = FloorSide.Left, SurfaceLoad_kNpm2 = 2.0, ShareToMain = 0.5,
                TransferMode = FloorLoadTransferMode.ViaTransverseBeams, X = new[] { 2.0, 8.0, 8.0, 2.0 }, Y = new[] { 0.0, 0.0, 5.0, 5.0 } };

            FloorToBeamLoadCalculator.Generate(new List<IFloorSlab> { slab }, beams, 10.0, out List<GlobalDistSeg> dist, out List<GlobalPointLoad> pts);

            Assert.Empty(dist);
            // The middle beam takes 30 kN and passes half, 15, to the main beam. The end beams
            // take 15 and pass 7.5.
            Assert.Equal(new[] { (2.0, 7.5), (5.0, 15.0), (8.0, 7.5) }, pts.Select(p => (p.X_m, System.Math.Round(p.P_kN, 9))));

            // The same slab from x = 2 to 9.5 with only the beams at 2 and 5: the 4.5 m beyond x = 5 hang on it.
            slab.X = new[] { 2.0, 9.5, 9.5, 2.0 };
            // Only the beams at 2 and 5 remain. 2…5 gives 30 kN, split 15 and 15. The overhang
            // 5…9.5 adds 4.5 · 5 · 2 = 45 at x = 5. Halved, this gives 7.5 and (15 + 45) / 2 = 30.
            FloorToBeamLoadCalculator.Generate(new List<IFloorSlab> { slab }, beams.Take(2), 10.0, out dist, out pts);
            Assert.Equal(new[] { (2.0, 7.5), (5.0, 30.0) }, pts.Select(p => (p.X_m, System.Math.Round(p.P_kN, 9))));

            // A 1 m strip (x 3…4) of the slab between the beams at 2 and 5: 10 kN, 1/2 and 1/2 of it at 3.5 m.
            slab.X = new[] { 3.0, 4.0, 4.0, 3.0 };
            FloorToBeamLoadCalculator.Generate(new List<IFloorSlab> { slab }, beams, 10.0, out dist, out pts);
            // Centroid 3.5 m between beams at 2 and 5: the lever rule gives 5 kN to each, halved
            // to 2.5.
            Assert.Equal(new[] { (2.0, 2.5), (5.0, 2.5) }, pts.Select(p => (p.X_m, System.Math.Round(p.P_kN, 9))));
        }
    }
}
