/*
 * Describes one imported floor element: names, thickness, width, length and elevation in
 * millimetres, a global centre and direction, a geometry kind, a local 2D contour and beam-related
 * extents. SlabMappingService reads Name and ThicknessMm to produce MappingResult.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace FemBeam.Import.Models
{
    public sealed class ImportedFloorElementDto
    {
        public string SourceObjectId { get; set; }
        public string Name { get; set; }
        public string Profile { get; set; }
        public string Material { get; set; }

        public double ThicknessMm { get; set; }
        public double WidthMm { get; set; }
        public double LengthMm { get; set; }
        public double ElevationMm { get; set; }

        public Point3D CenterPointGlobal { get; set; }
        public Vector3D DirectionVectorGlobal { get; set; }

        public ImportedFloorGeometryKind GeometryKind { get; set; }

        /// <summary>
        /// Contour points in millimetres in a local 2D frame; the list starts empty and cannot be
        /// replaced from outside the class.
        /// </summary>
        public List<Point> Local2DContourMm { get; private set; }

        public double BeamXStartMm { get; set; }
        public double BeamXEndMm { get; set; }
        public double BeamYMinMm { get; set; }
        public double BeamYMaxMm { get; set; }

        /// <summary>
        /// Null until a mapping is applied; ImportValidationService and
        /// RemoveUnresolvedFloorElements both treat null exactly like an Unresolved result.
        /// </summary>
        public SlabMappingResult MappingResult { get; set; }

        public ImportConfidence Confidence { get; set; }

        public List<ImportIssue> Issues { get; private set; }

        public ImportedFloorElementDto()
        {
            SourceObjectId = string.Empty;
            Name = string.Empty;
            Profile = string.Empty;
            Material = string.Empty;
            GeometryKind = ImportedFloorGeometryKind.Unknown;
            MappingResult = null;
            Confidence = ImportConfidence.Unknown;
            Local2DContourMm = new List<Point>();
            Issues = new List<ImportIssue>();
        }
        public double BeamFarDepthAtStartMm { get; set; }
        public double BeamFarDepthAtEndMm { get; set; }
    }
}
