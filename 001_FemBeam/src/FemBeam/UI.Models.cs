using System;
using System.Collections.Generic;
using System.Windows;
using FemBeam.CoreModel;
using FemBeam.FrameEngine;



namespace FemBeam.FloorLoads
{
    public sealed class FloorSlabModel
    {
        public string Type { get; set; } = "G";
        public FloorSide Side { get; set; }
        public double SurfaceLoad_kNpm2 { get; set; }
        public FloorLoadTransferMode TransferMode { get; set; }
        public double ShareToMain { get; set; } = 0.5;
        public string LoadSetName { get; set; }
        public string SlabPropName { get; set; }
        public List<Point> Poly { get; set; } = new List<Point>();
    }



    public sealed class TransverseBeamModel
    {
        public double XOnMain_m { get; set; }
        public double Length_m { get; set; } = 3.0;
        public FloorSide Side { get; set; }
        public double ReactionShareToMain { get; set; } = 0.5;
    }



    public sealed class GlobalDistSeg
    {
        public double X0_m, X1_m, Q0_kNpm, Q1_kNpm; public string Type; }



    public sealed class GlobalPointLoad { public double X_m, P_kN; public string Type; }
}
