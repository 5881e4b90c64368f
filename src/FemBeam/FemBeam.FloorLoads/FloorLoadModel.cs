using System.Collections.Generic;
using System.Windows;
using FemBeam.CoreModel;

namespace FemBeam.FloorLoads
{
    /// <summary>
    /// Base type used in room under floor loads list.
    /// Covers POINT/LINE/AREA global floor loads (kN-based).
    /// </summary>
    public class FloorLoadModel
    {
        /// <summary>Unique identifier referenced by mapping (Floor ID ↔ load Id).</summary>
        public System.Guid Id { get; set; }

        /// <summary>Display name (auto-generated).</summary>
        public string Name { get; set; }

        /// <summary>Optional host slab ID (Level-2 polygon) when the load originates from a slab.</summary>
        public string HostSlabId { get; set; }

        /// <summary>Logical type of this load.</summary>
        public LoadType LoadType { get; set; }

        /// <summary>
        /// Distribution factor applied to the load values. Defaults to 1.0.
        /// </summary>
        public double DistributionFactor { get; set; } = 1.0;
    }

    /// <summary>
    /// POINT floor load (global X/Y, kN).
    /// </summary>
    public class FloorPointLoadModel : FloorLoadModel
    {
        /// <summary>PLUS / MINUS (from Side property of SLab/Column).</summary>
        public FloorSide Side { get; set; }

        /// <summary>Global X of the load [m].</summary>
        public double X { get; set; }

        /// <summary>Global Y of the load [m].</summary>
        public double Y { get; set; }

        /// <summary>
        /// Convenience helper: build a System.Windows.Point from X/Y
        /// without introducing a new serialized field.
        /// </summary>
        public Point Position
        {
            // Point is a struct, so mutating the returned value does not move the load. Assign
            // Position, or set X and Y, instead.
            get => new Point(X, Y);
            set
            {
                // The setter only copies into X and Y, which remain the stored fields.
                X = value.X;
                Y = value.Y;
            }
        }

        /// <summary>Dead load (Gk) [kN].</summary>
        public double Gk_kN { get; set; }

        /// <summary>Live load (Qk) [kN] before factors.</summary>
        public double Qk_kN { get; set; }

        /// <summary>Snow load (Sk) [kN] before factors.</summary>
        public double Sk_kN { get; set; }

        public FloorPointLoadModel()
        {
            // Id is not assigned here. FloorAreaLoadModel is the only model that generates its own
            // Id.
            LoadType = LoadType.Point;
        }
    }

    /// <summary>
    /// LINE floor load (global X/Y, kN/m).
    /// </summary>
    public class FloorLineLoadModel : FloorLoadModel
    {
        /// <summary>PLUS / MINUS (from Side property of SLab/Column).</summary>
        public FloorSide Side { get; set; }

        /// <summary>Global start/end points [m].</summary>
        public Point Start { get; set; }
        public Point End { get; set; }

        /// <summary>Dead per length at start [kN/m]</summary>
        public double GkStart_kN { get; set; }
        /// <summary>Live per length at start [kN/m] before factors</summary>
        public double QkStart_kN { get; set; }
        /// <summary>Snow per length at start [kN/m] before factors</summary>
        public double SkStart_kN { get; set; }
        /// <summary>Dead per length at end [kN/m]</summary>
        public double GkEnd_kN { get; set; }
        /// <summary>Live per length at end [kN/m] before factors</summary>
        public double QkEnd_kN { get; set; }
        /// <summary>Snow per length at end [kN/m] before factors</summary>
        public double SkEnd_kN { get; set; }

        public FloorLineLoadModel()
        {
            // As with point loads, Id is left for the caller to assign.
            LoadType = LoadType.Line;
        }
    }

    /// <summary>
    /// One explicit point of an AREA load, expressed in GLOBAL PLAN coordinates
    /// (x, y in metres, loads in kN/m²).
    ///
    /// Used both for:
    /// 1) 3-point “plane” definition (P1..P3)
    /// 2) arbitrary polygon definition (Polygon collection)
    /// </summary>
    public sealed class AreaLoadPlanePoint
    {
        /// <summary>Global PLAN position [m] (x = X, y = Y).</summary>
        public System.Windows.Point Position { get; set; }

        /// <summary>Gk per area at this point [kN/m²].</summary>
        public double Gk_kNpm2 { get; set; }

        /// <summary>Qk per area at this point [kN/m²].</summary>
        public double Qk_kNpm2 { get; set; }

        /// <summary>Sk per area at this point [kN/m²].</summary>
        public double Sk_kNpm2 { get; set; }
    }

    /// <summary>
    /// Floor load entry of type AREA (2D polygon load in global X/Y).
    ///
    /// Geometry:
    /// 1) Polygon: ordered list of GLOBAL PLAN points (x, y [m]) – arbitrary polygon.
    /// 2) PlaneP1..P3: three points defining the design plane with per-point intensities.
    ///
    /// Per-point Gk/Qk/Sk [kN/m²] live in AreaLoadPlanePoint.
    /// </summary>
    public class FloorAreaLoadModel : FloorLoadModel
    {
        /// <summary>PLUS / MINUS (from Side property of SLab/Column).</summary>
        public FloorSide Side { get; set; }

        /// <summary>
        /// Polygon definition in PLAN (GLOBAL X/Y, metres).
        /// </summary>
        public List<System.Windows.Point> Polygon { get; set; } = new();

        /// <summary>
        /// First point of the design plane, plan + intensity.
        /// </summary>
        public AreaLoadPlanePoint PlaneP1 { get; set; } = new();

        /// <summary>Second point of the design plane.</summary>
        public AreaLoadPlanePoint PlaneP2 { get; set; } = new();

        /// <summary>Third point of the design plane.</summary>
        public AreaLoadPlanePoint PlaneP3 { get; set; } = new();

        public FloorAreaLoadModel()
        {
            // Property initialisers run before this body, so Polygon and PlaneP1..P3 are never
            // null on a fresh instance.
            LoadType = LoadType.Area;
            DistributionFactor = 1.0;
            // A new Guid is drawn on every construction. Any Id set afterwards replaces it, which
            // is how an existing Floor ID mapping is kept.
            Id = System.Guid.NewGuid();
        }

        public bool UseSlabGeometry { get; set; }

        /// <summary>
        /// When true, PlaneP1..P3 are meant to follow Polygon[0..2].
        /// </summary>
        public bool LockPlanePointsToFirstThreeVertices { get; set; }
    }
}
