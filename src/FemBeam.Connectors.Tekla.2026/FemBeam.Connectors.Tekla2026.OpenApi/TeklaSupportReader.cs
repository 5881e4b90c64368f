/*
 * Builds ImportedSupportDto records for an already read main beam, either from picked Tekla parts
 * or from a picked point. Each entry point checks the connection and requires a beam DTO, and
 * failures come back as issues inside returned DTOs. A support's global point, the part center or
 * the picked point, is projected onto the line through the beam's endpoints. The projection gives
 * a station and an offset, and for parts the offset sets the confidence. For parts, the support
 * kind follows the classifier's source type.
 */
using System;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using FemBeam.Import.Models;
using View3D = System.Windows.Media.Media3D;

namespace FemBeam.Connectors.Tekla2026.OpenApi
{
    internal sealed class TeklaSupportReader
    {
        private readonly ITeklaModelGateway _gateway;
        private readonly TeklaObjectClassifier _classifier;

        public TeklaSupportReader(ITeklaModelGateway gateway)
        {
            if (gateway == null)
                throw new ArgumentNullException(nameof(gateway));

            _gateway = gateway;
            _classifier = new TeklaObjectClassifier();
        }

        /// <summary>
        /// The list can mix real supports with issue-only error DTOs, so callers check Issues per
        /// item. If the user picks nothing, the list comes back empty.
        /// </summary>
        public List<ImportedSupportDto> PickSupports(ImportedBeamDto beam)
        {
            var list = new List<ImportedSupportDto>();

            if (!EnsureConnected(list))
                return list;

            if (beam == null)
            {
                var errorDto = new ImportedSupportDto();
                errorDto.Issues.Add(CreateIssue(ImportIssueSeverity.Error, "SUPPORT_BEAM_MISSING", "Beam must be selected before supports are imported.", null));
                list.Add(errorDto);
                return list;
            }

            try
            {
                // Each picked object goes through ReadSupportFromObject, which checks the
                // connection again for every object. If an exception occurs during enumeration,
                // DTOs read so far stay in the list and one error DTO is appended after them.
                ModelObjectEnumerator objects = new Picker().PickObjects(Picker.PickObjectsEnum.PICK_N_PARTS, "Pick supports (columns, beams, walls)");
                if (objects != null)
                {
                    while (objects.MoveNext())
                    {
                        ModelObject obj = objects.Current;
                        if (obj == null)
                            continue;

                        list.Add(ReadSupportFromObject(obj, beam));
                    }
                }
            }
            catch (Exception ex)
            {
                var dto = new ImportedSupportDto();
                dto.Issues.Add(CreateIssue(ImportIssueSeverity.Error, "SUPPORT_PICK_FAILED", "Failed to pick supports: " + ex.Message, null));
                list.Add(dto);
            }

            return list;
        }

        /// <summary>
        /// A null pick counts as cancellation and is reported only as a warning. A real point is
        /// converted and passed to ReadSupportFromPoint, which checks the connection again.
        /// </summary>
        public ImportedSupportDto PickPointSupport(ImportedBeamDto beam)
        {
            var result = new ImportedSupportDto();

            if (!EnsureConnected(result))
                return result;

            if (beam == null)
            {
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Error, "POINT_SUPPORT_BEAM_MISSING", "Beam must be selected before picking a point support.", null));
                return result;
            }

            try
            {
                Point point = new Picker().PickPoint("Pick support point");
                if (point == null)
                {
                    result.Issues.Add(CreateIssue(ImportIssueSeverity.Warning, "POINT_SUPPORT_CANCELLED", "Point support picking was cancelled.", null));
                    return result;
                }

                return ReadSupportFromPoint(TeklaGeometryHelper.ToPoint3D(point), beam);
            }
            catch (Exception ex)
            {
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Error, "POINT_SUPPORT_FAILED", "Failed to pick point support: " + ex.Message, null));
                return result;
            }
        }

        /// <summary>
        /// Point supports are always Fixed with High confidence, however far the point lies from
        /// the beam axis. Station and offset are still stored.
        /// </summary>
        public ImportedSupportDto ReadSupportFromPoint(View3D.Point3D point, ImportedBeamDto beam)
        {
            var result = new ImportedSupportDto();

            if (!EnsureConnected(result))
                return result;

            if (beam == null)
            {
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Error, "POINT_SUPPORT_BEAM_MISSING", "Beam must be selected before reading a point support.", null));
                return result;
            }

            result.SourceType = SupportSourceType.PointPicked;
            result.SourceName = "Picked Point";
            result.GlobalPoint = point;
            result.IsEnabled = true;
            result.SuggestedSupportKind = SupportKind.Fixed;
            result.FinalSupportKind = SupportKind.Fixed;
            FillProjectionData(result, beam);
            result.Confidence = ImportConfidence.High;

            return result;
        }

        public ImportedSupportDto ReadSupportFromObject(ModelObject obj, ImportedBeamDto beam)
        {
            var result = new ImportedSupportDto();

            if (!EnsureConnected(result))
                return result;

            if (beam == null)
            {
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Error, "SUPPORT_BEAM_MISSING", "Beam must be selected before reading support data.", null));
                return result;
            }

            if (obj == null)
            {
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Warning, "SUPPORT_NULL", "Null support object was skipped.", null));
                return result;
            }

            result.SourceObjectId = TeklaGeometryHelper.GetIdentifierString(obj);
            result.SourceName = TeklaGeometryHelper.GetPartName(obj);
            result.SourceType = _classifier.ClassifySupportSource(obj);
            result.IsEnabled = true;

            View3D.Point3D center;
            // Without a center there is nothing to project. The DTO comes back disabled, with
            // identity and source type set but with no kind, station or offset.
            if (!TeklaGeometryHelper.TryGetPartCenter(obj, out center))
            {
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Warning, "SUPPORT_CENTER_FAILED", "Failed to determine support center; support was skipped.", result.SourceObjectId));
                result.IsEnabled = false;
                return result;
            }

            result.GlobalPoint = center;

            // Columns and walls map to Fixed, beams to Roller and any other source type to
            // PointSupport. Suggested and final kinds start out equal.
            switch (result.SourceType)
            {
                case SupportSourceType.Column:
                    result.SuggestedSupportKind = SupportKind.Fixed;
                    result.FinalSupportKind = SupportKind.Fixed;
                    break;

                case SupportSourceType.Beam:
                    result.SuggestedSupportKind = SupportKind.Roller;
                    result.FinalSupportKind = SupportKind.Roller;
                    break;

                case SupportSourceType.Wall:
                    result.SuggestedSupportKind = SupportKind.Fixed;
                    result.FinalSupportKind = SupportKind.Fixed;
                    break;

                default:
                    result.SuggestedSupportKind = SupportKind.PointSupport;
                    result.FinalSupportKind = SupportKind.PointSupport;
                    break;
            }

            FillProjectionData(result, beam);

            // Thresholds are inclusive: an offset of 200 gives High and 1000 gives Medium. An
            // offset of 750 gives Medium, and 1500 gives Low plus the far-from-beam warning below.
            result.Confidence = result.OffsetToBeamMm <= 200.0
                ? ImportConfidence.High
                : result.OffsetToBeamMm <= 1000.0
                    ? ImportConfidence.Medium
                    : ImportConfidence.Low;

            if (result.OffsetToBeamMm > 1000.0)
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Warning, "SUPPORT_FAR_FROM_BEAM", "Support is far from beam axis and should be reviewed.", result.SourceObjectId));

            return result;
        }

        /// <summary>
        /// List overload: on failure it appends one DTO carrying the not-connected issue, with the
        /// same message override as the single-DTO overload.
        /// </summary>
        private bool EnsureConnected(List<ImportedSupportDto> list)
        {
            string message;
            if (_gateway.TryConnect(out message))
                return true;

            var dto = new ImportedSupportDto();
            dto.Issues.Add(_gateway.CreateNotConnectedIssue() ?? CreateIssue(ImportIssueSeverity.Error, "TEKLA_NOT_CONNECTED", "Tekla Structures is not connected.", null));
            if (!string.IsNullOrWhiteSpace(message))
                dto.Issues[dto.Issues.Count - 1].Message = message;
            list.Add(dto);
            return false;
        }

        private bool EnsureConnected(ImportedSupportDto dto)
        {
            string message;
            if (_gateway.TryConnect(out message))
                return true;

            dto.Issues.Add(_gateway.CreateNotConnectedIssue() ?? CreateIssue(ImportIssueSeverity.Error, "TEKLA_NOT_CONNECTED", "Tekla Structures is not connected.", null));
            if (!string.IsNullOrWhiteSpace(message))
                dto.Issues[dto.Issues.Count - 1].Message = message;

            return false;
        }

        private static ImportIssue CreateIssue(ImportIssueSeverity severity, string code, string message, string sourceObjectId)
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
        /// The offset is the return value of DistancePointToBeamAxisMm, and the station comes
        /// through its out parameter. Nothing is written when either argument is null.
        /// </summary>
        private static void FillProjectionData(ImportedSupportDto dto, ImportedBeamDto beam)
        {
            if (dto == null || beam == null)
                return;

            double station;
            double offset = TeklaGeometryHelper.DistancePointToBeamAxisMm(
                beam.StartPointGlobal,
                beam.EndPointGlobal,
                dto.GlobalPoint,
                out station);

            dto.StationMm = station;
            dto.OffsetToBeamMm = offset;
        }
    }
}
