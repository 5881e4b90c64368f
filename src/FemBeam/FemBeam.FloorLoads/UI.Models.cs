/*
 * Holds one floor slab's editable data and exposes its outline to code working through IFloorSlab,
 * reading vertex coordinates from Poly via explicit interface members.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using FemBeam.CoreModel;
using FemBeam.FrameEngine;



namespace FemBeam.FloorLoads
{
    public sealed class FloorSlabModel : IFloorSlab
    {
        public string Type { get; set; } = "G";
        public FloorSide Side { get; set; }
        public double SurfaceLoad_kNpm2 { get; set; }
        public FloorLoadTransferMode TransferMode { get; set; }
        public double ShareToMain { get; set; } = 0.5;
        public string LoadSetName { get; set; }
        public string SlabPropName { get; set; }
        public List<Point> Poly { get; set; } = new List<Point>();

        /// <summary>
        /// A null Poly counts as zero vertices, but VertexX and VertexY index Poly directly and
        /// expect an index below VertexCount.
        /// </summary>
        int IFloorSlab.VertexCount => Poly == null ? 0 : Poly.Count;
        double IFloorSlab.VertexX(int index) => Poly[index].X;
        double IFloorSlab.VertexY(int index) => Poly[index].Y;
    }
}
