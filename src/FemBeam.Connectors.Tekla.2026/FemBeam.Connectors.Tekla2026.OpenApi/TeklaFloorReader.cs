/*
 * Turns parts picked in Tekla into floor-element records positioned against an already imported
 * main beam. PickFloorElements connects through the gateway, runs an interactive pick and passes
 * each picked object to ReadFloorElement. ReadFloorElement fills identity, sizes, center,
 * direction and contour from TeklaGeometryHelper, then projects the floor into the beam's plan
 * frame and measures how far it reaches from the beam axis. Problems found while reading are
 * recorded as issues on the returned records rather than thrown, and each dimension warning also
 * lowers the record's confidence.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using FemBeam.Import.Models;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;

namespace FemBeam.Connectors.Tekla2026.OpenApi
{
    /// <summary>
    /// Keeps no per-pick state. Every public call checks the gateway connection again, so
    /// ReadFloorElement can also be called on its own.
    /// </summary>
    internal sealed class TeklaFloorReader
    {
        private readonly ITeklaModelGateway _gateway;
        /// <summary>
        /// Decides which picked objects count as floors. It is created here rather than passed in,
        /// so every reader uses the same classification.
        /// </summary>
        private readonly TeklaObjectClassifier _classifier;

        /// <summary>
        /// Rejecting a null gateway here lets the connection checks below use it without their own
        /// null checks.
        /// </summary>
        public TeklaFloorReader(ITeklaModelGateway gateway)
        {
            if (gateway == null)
                throw new ArgumentNullException(nameof(gateway));

            _gateway = gateway;
            _classifier = new TeklaObjectClassifier();
        }

        public List<ImportedFloorElementDto> PickFloorElements(ImportedBeamDto beam)
        {
            var result = new List<ImportedFloorElementDto>();

            // On a failed connection the list holds one DTO carrying only the connection issue, so
            // callers get a non-empty list even though nothing was picked.
            if (!EnsureConnected(result))
                return result;

            // A null beam stops the pick before the picker opens, because every floor element is
            // positioned relative to the beam.
            if (beam == null)
            {
                var dtoMissingBeam = new ImportedFloorElementDto();
                dtoMissingBeam.Issues.Add(CreateIssue(
                    ImportIssueSeverity.Blocking,
                    "FLOOR_BEAM_MISSING",
                    "Beam must be selected before floor elements are imported.",
                    null));
                result.Add(dtoMissingBeam);
                return result;
            }

            try
            {
                // Lets the user select several parts in the model view and shows the prompt text
                // while picking.
                var picker = new Picker();
                var enumerator = picker.PickObjects(
                    Picker.PickObjectsEnum.PICK_N_PARTS,
                    "Pick floor elements");

                // A null enumerator returns the empty list with no issue attached.
                if (enumerator == null)
                    return result;

                while (enumerator.MoveNext())
                {
                    var item = enumerator.Current;
                    if (item == null)
                        continue;

                    // Each element is read on its own, so a problem part only adds warnings to its
                    // own DTO and does not stop the loop.
                    result.Add(ReadFloorElement(item, beam));
                }
            }
            catch (Exception ex)
            {
                // Any exception from picking or reading ends up here. Elements read before the
                // failure stay in the list, and one blocking DTO carrying the exception message is
                // appended after them.
                var dto = new ImportedFloorElementDto();
                dto.Issues.Add(CreateIssue(
                    ImportIssueSeverity.Blocking,
                    "FLOOR_PICK_FAILED",
                    "Failed to pick floor elements: " + ex.Message,
                    null));
                result.Add(dto);
            }

            return result;
        }

        /// <summary>
        /// The checks run in order: connection, beam, null object, then floor classification. Each
        /// early return gives back a DTO holding only what was filled so far plus the issue that
        /// stopped it.
        /// </summary>
        public ImportedFloorElementDto ReadFloorElement(ModelObject obj, ImportedBeamDto beam)
        {
            var dto = new ImportedFloorElementDto();

            if (!EnsureConnected(dto))
                return dto;

            if (beam == null)
            {
                dto.Issues.Add(CreateIssue(
                    ImportIssueSeverity.Blocking,
                    "FLOOR_BEAM_MISSING",
                    "Beam must be selected before reading floor element data.",
                    null));
                return dto;
            }

            if (obj == null)
            {
                dto.Issues.Add(CreateIssue(
                    ImportIssueSeverity.Warning,
                    "FLOOR_NULL",
                    "Null floor object was skipped.",
                    null));
                return dto;
            }

            // Identity and part properties are filled before the classifier check so that a
            // FLOOR_WRONG_TYPE warning still carries the object's ID.
            dto.SourceObjectId = TeklaGeometryHelper.GetIdentifierString(obj);
            dto.Name = TeklaGeometryHelper.GetPartName(obj);
            dto.Profile = TeklaGeometryHelper.GetProfileString(obj);
            dto.Material = TeklaGeometryHelper.GetMaterialString(obj);

            if (!_classifier.IsFloorCandidate(obj))
            {
                dto.Issues.Add(CreateIssue(
                    ImportIssueSeverity.Warning,
                    "FLOOR_WRONG_TYPE",
                    "Selected object is not a supported floor candidate.",
                    dto.SourceObjectId));
                return dto;
            }

            // A value of zero means the size is unknown. The checks at the end of this method turn
            // those zeros into warnings and Low confidence.
            dto.ThicknessMm = TeklaGeometryHelper.EstimateThicknessMm(obj);
            dto.WidthMm = TeklaGeometryHelper.EstimateWidthMm(obj);
            dto.LengthMm = TeklaGeometryHelper.EstimateLengthMm(obj);

            Point3D center;
            // When the center cannot be found, CenterPointGlobal keeps the value the DTO started
            // with. That value is still used below for elevation, projection and depth sampling.
            if (TeklaGeometryHelper.TryGetPartCenter(obj, out center))
            {
                dto.CenterPointGlobal = center;
            }
            else
            {
                dto.Issues.Add(CreateIssue(
                    ImportIssueSeverity.Warning,
                    "FLOOR_CENTER_FAILED",
                    "Failed to determine floor element center.",
                    dto.SourceObjectId));
            }

            dto.DirectionVectorGlobal = TeklaGeometryHelper.EstimateMainDirection(obj);
            // The center is the midpoint of the part's box, so the elevation is the slab's
            // mid-height and not its top surface.
            dto.ElevationMm = dto.CenterPointGlobal.Z;

            var simpleContour = new List<Point>();
            if (TeklaGeometryHelper.TryGetSimpleRectLocalContour(obj, out simpleContour))
            {
                dto.GeometryKind = ImportedFloorGeometryKind.SimpleRect;
                dto.Local2DContourMm.AddRange(simpleContour);
            }
            else
            {
                dto.GeometryKind = ImportedFloorGeometryKind.Unknown;
                dto.Issues.Add(CreateIssue(
                    ImportIssueSeverity.Warning,
                    "FLOOR_CONTOUR_ESTIMATE_FAILED",
                    "Floor contour was approximated from bounding box data.",
                    dto.SourceObjectId));
            }

            // Must run after the center, direction, width and length are set, because it reads all
            // four of them.
            FillBeamRelativeData(dto, beam);

            // FillBeamRelativeData puts a floor on the positive side at Y range [0, width], so
            // BeamYMaxMm > 0 means the floor lies left of the beam's start-to-end direction. A
            // zero width makes this false.
            bool leftSide = dto.BeamYMaxMm > 0d;
            double depthStartMm;
            double depthEndMm;
            // Measures the real reach of the solid from the beam axis near both ends of the
            // floor's station range, sampled at the floor's center height.
            if (TeklaGeometryHelper.TryGetBeamRelativeEndDepthsFromSolid(
                obj,
                beam.StartPointGlobal,
                beam.EndPointGlobal,
                dto.BeamXStartMm,
                dto.BeamXEndMm,
                dto.CenterPointGlobal.Z,
                leftSide,
                out depthStartMm,
                out depthEndMm))
            {
                dto.BeamFarDepthAtStartMm = depthStartMm;
                dto.BeamFarDepthAtEndMm = depthEndMm;
            }
            else
            {
                // Uses the box-based width as a constant depth at both ends. For example, a
                // right-side floor of width 2400 has BeamYMinMm -2400, giving a depth of 2400 at
                // the start and at the end.
                double fallbackDepthMm = leftSide
                    ? Math.Max(0d, dto.BeamYMaxMm)
                    : Math.Max(0d, -dto.BeamYMinMm);

                dto.BeamFarDepthAtStartMm = fallbackDepthMm;
                dto.BeamFarDepthAtEndMm = fallbackDepthMm;
            }

            // Medium is the starting level. Either failed dimension check below lowers it to Low;
            // the earlier center and contour warnings leave it unchanged.
            dto.Confidence = ImportConfidence.Medium;

            if (dto.ThicknessMm <= 0d)
            {
                dto.Issues.Add(CreateIssue(
                    ImportIssueSeverity.Warning,
                    "FLOOR_THICKNESS_UNKNOWN",
                    "Floor thickness could not be determined reliably.",
                    dto.SourceObjectId));

                dto.Confidence = ImportConfidence.Low;
            }

            if (dto.WidthMm <= 0d || dto.LengthMm <= 0d)
            {
                dto.Issues.Add(CreateIssue(
                    ImportIssueSeverity.Warning,
                    "FLOOR_SIZE_UNKNOWN",
                    "Floor width/length could not be determined reliably.",
                    dto.SourceObjectId));

                dto.Confidence = ImportConfidence.Low;
            }

            return dto;
        }

        /// <summary>
        /// Adds a new DTO carrying the connection issue to the list, while the other overload
        /// attaches the issue to an existing DTO. The gateway's own issue is used when it provides
        /// one, and a non-blank message from TryConnect replaces that issue's text.
        /// </summary>
        private bool EnsureConnected(List<ImportedFloorElementDto> list)
        {
            string message;
            if (_gateway.TryConnect(out message))
                return true;

            var dto = new ImportedFloorElementDto();
            var issue = _gateway.CreateNotConnectedIssue();
            if (issue == null)
            {
                issue = CreateIssue(
                    ImportIssueSeverity.Blocking,
                    "TEKLA_NOT_CONNECTED",
                    "Tekla Structures is not connected.",
                    null);
            }

            if (!string.IsNullOrWhiteSpace(message))
                issue.Message = message;

            dto.Issues.Add(issue);
            list.Add(dto);
            return false;
        }

        private bool EnsureConnected(ImportedFloorElementDto dto)
        {
            string message;
            if (_gateway.TryConnect(out message))
                return true;

            var issue = _gateway.CreateNotConnectedIssue();
            if (issue == null)
            {
                issue = CreateIssue(
                    ImportIssueSeverity.Blocking,
                    "TEKLA_NOT_CONNECTED",
                    "Tekla Structures is not connected.",
                    null);
            }

            if (!string.IsNullOrWhiteSpace(message))
                issue.Message = message;

            dto.Issues.Add(issue);
            return false;
        }

        private static ImportIssue CreateIssue(
            ImportIssueSeverity severity,
            string code,
            string message,
            string sourceObjectId)
        {
            return new ImportIssue
            {
                Severity = severity,
                Code = code,
                Message = message,
                SourceObjectId = sourceObjectId
            };
        }

        /// <summary>
        /// Converts the floor's center and size into beam-local ranges. Example: beam from (0,0) to
        /// (10000,0), center (3000,2000), length 6000 along X, width 2400. This gives station 3000
        /// and signedY 2000, so X runs 0..6000 and Y runs 0..2400.
        /// </summary>
        private static void FillBeamRelativeData(ImportedFloorElementDto dto, ImportedBeamDto beam)
        {
            if (dto == null || beam == null)
                return;

            double stationMm;
            double signedYmm;
            // Leaves every beam-relative field untouched when the beam has no length in plan, for
            // example a vertical member.
            if (!TryProjectToBeamLocal(beam, dto.CenterPointGlobal, out stationMm, out signedYmm))
                return;

            var axis = beam.EndPointGlobal - beam.StartPointGlobal;
            var alignedAxis = axis;
            // Normalizing before Z is dropped keeps the plan direction of a sloped beam correct.
            if (alignedAxis.Length <= 1e-9)
                return;

            alignedAxis.Normalize();

            var floorDir = dto.DirectionVectorGlobal;
            if (floorDir.Length <= 1e-9)
                floorDir = new Vector3D(1d, 0d, 0d);
            else
                floorDir.Normalize();

            // Directions are compared in plan only. A direction that vanishes once Z is removed
            // falls back to global X.
            alignedAxis.Z = 0d;
            floorDir.Z = 0d;

            if (alignedAxis.Length <= 1e-9)
                alignedAxis = new Vector3D(1d, 0d, 0d);
            else
                alignedAxis.Normalize();

            if (floorDir.Length <= 1e-9)
                floorDir = new Vector3D(1d, 0d, 0d);
            else
                floorDir.Normalize();

            double spanMm;
            double widthMm;
            // 0.70710678 is cos 45°. If the floor's main direction is within 45° of the beam axis
            // (in either sense), its length runs along the beam. Example: beam along X and floor
            // along Y gives a dot product of 0, so the span is the width.
            if (Math.Abs(Vector3D.DotProduct(alignedAxis, floorDir)) >= 0.70710678d)
            {
                spanMm = dto.LengthMm;
                widthMm = dto.WidthMm;
            }
            else
            {
                spanMm = dto.WidthMm;
                widthMm = dto.LengthMm;
            }

            // If the chosen dimension is unknown, the other estimates fill in. When both are zero
            // the span collapses to zero and XStart equals XEnd equals the station.
            if (spanMm <= 0d)
                spanMm = Math.Min(dto.WidthMm, dto.LengthMm);

            if (widthMm <= 0d)
                widthMm = Math.Max(dto.WidthMm, dto.LengthMm);

            double half = 0.5d * Math.Max(0d, spanMm);
            dto.BeamXStartMm = stationMm - half;
            dto.BeamXEndMm = stationMm + half;

            if (signedYmm >= 0d)
            {
                dto.BeamYMinMm = 0d;
                dto.BeamYMaxMm = widthMm;
            }
            else
            {
                dto.BeamYMinMm = -widthMm;
                dto.BeamYMaxMm = 0d;
            }

            // Only a warning is raised: a center more than 5 m from the beam axis in plan keeps
            // all its computed values.
            const double YTolerance = 5000.0d;

            if (Math.Abs(signedYmm) > YTolerance)
            {
                dto.Issues.Add(CreateIssue(
                    ImportIssueSeverity.Warning,
                    "FLOOR_FAR_FROM_BEAM",
                    "Floor element center is far from main beam axis and should be reviewed.",
                    dto.SourceObjectId));
            }
        }

        /// <summary>
        /// Projects a point onto the beam's plan axis. The left vector is the axis rotated 90°
        /// counterclockwise, so a positive signedY means the point lies left of the start-to-end
        /// direction. Station is measured from the start and can be negative or longer than the
        /// beam.
        /// </summary>
        private static bool TryProjectToBeamLocal(
            ImportedBeamDto beam,
            Point3D point,
            out double stationMm,
            out double signedYmm)
        {
            stationMm = 0d;
            signedYmm = 0d;

            var axis = beam.EndPointGlobal - beam.StartPointGlobal;
            axis.Z = 0d;

            if (axis.Length <= 1e-9)
                return false;

            axis.Normalize();

            var left = new Vector3D(-axis.Y, axis.X, 0d);
            if (left.Length <= 1e-9)
                return false;

            left.Normalize();

            var c = point - beam.StartPointGlobal;
            c.Z = 0d;

            stationMm = Vector3D.DotProduct(c, axis);
            signedYmm = Vector3D.DotProduct(c, left);
            return true;
        }
    }
}
