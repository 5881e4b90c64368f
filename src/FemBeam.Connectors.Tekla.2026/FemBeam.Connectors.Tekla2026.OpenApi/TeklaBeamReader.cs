/*
 * Turns one Tekla model object, picked or passed in, into an ImportedBeamDto for the main beam.
 * Both public entry points check the gateway connection first, then share ReadMainBeamCore. That
 * method validates the object, copies its identifier, name, profile and material, reads the
 * endpoints and tries to build local axes. Each failure stops at the first problem and returns a
 * DTO carrying a coded issue, so callers inspect Issues. Missing axes are the only soft failure:
 * the DTO is still returned, with Medium confidence and a warning.
 */
using System;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using FemBeam.Import.Models;
using View3D = System.Windows.Media.Media3D;

namespace FemBeam.Connectors.Tekla2026.OpenApi
{
    internal sealed class TeklaBeamReader
    {
        /// <summary>
        /// Connection source shared by every public call, which asks it to connect before reading
        /// anything.
        /// </summary>
        private readonly ITeklaModelGateway _gateway;
        private readonly TeklaObjectClassifier _classifier;

        public TeklaBeamReader(ITeklaModelGateway gateway)
        {
            if (gateway == null)
                throw new ArgumentNullException(nameof(gateway));

            _gateway = gateway;
            _classifier = new TeklaObjectClassifier();
        }

        /// <summary>
        /// The try also covers ReadMainBeamCore, so an exception there is reported as
        /// BEAM_PICK_FAILED instead of reaching the caller.
        /// </summary>
        public ImportedBeamDto PickMainBeam()
        {
            var result = new ImportedBeamDto();

            if (!EnsureConnected(result))
                return result;

            try
            {
                ModelObject obj = new Picker().PickObject(Picker.PickObjectEnum.PICK_ONE_PART, "Pick main beam");
                return ReadMainBeamCore(obj);
            }
            catch (Exception ex)
            {
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Error, "BEAM_PICK_FAILED", "Failed to pick beam: " + ex.Message, null));
                return result;
            }
        }

        /// <summary>
        /// Path for an object the caller already holds; unlike PickMainBeam, exceptions from the
        /// core read are not caught here.
        /// </summary>
        public ImportedBeamDto ReadMainBeam(ModelObject obj)
        {
            var result = new ImportedBeamDto();

            if (!EnsureConnected(result))
                return result;

            return ReadMainBeamCore(obj);
        }

        private ImportedBeamDto ReadMainBeamCore(ModelObject obj)
        {
            var result = new ImportedBeamDto();

            if (obj == null)
            {
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Error, "BEAM_NULL", "No beam object was selected.", null));
                return result;
            }

            // The classifier check runs before the cast, so a non-beam gets the more specific
            // BEAM_WRONG_TYPE code. The cast check then catches objects the classifier accepts
            // that are not Beam instances.
            if (!_classifier.IsBeam(obj))
            {
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Error, "BEAM_WRONG_TYPE", "Selected object is not a Tekla beam.", TeklaGeometryHelper.GetIdentifierString(obj)));
                return result;
            }

            Beam beam = obj as Beam;
            if (beam == null)
            {
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Error, "BEAM_CAST_FAILED", "Failed to read Tekla beam.", TeklaGeometryHelper.GetIdentifierString(obj)));
                return result;
            }

            result.SourceObjectId = TeklaGeometryHelper.GetIdentifierString(beam);
            result.Name = TeklaGeometryHelper.GetPartName(beam);
            result.Profile = TeklaGeometryHelper.GetProfileString(beam);
            result.Material = TeklaGeometryHelper.GetMaterialString(beam);

            View3D.Point3D start;
            View3D.Point3D end;
            // Missing endpoints are fatal because length and axes depend on them. The DTO still
            // carries the identity fields already set above.
            if (!TeklaGeometryHelper.TryGetBeamEndpoints(beam, out start, out end))
            {
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Error, "BEAM_GEOMETRY_FAILED", "Failed to read beam start/end points.", result.SourceObjectId));
                return result;
            }

            result.StartPointGlobal = start;
            result.EndPointGlobal = end;
            // Straight-line distance between the endpoints, e.g. start (0,0,0) and end
            // (3000,4000,0) give 5000.
            result.LengthMm = (end - start).Length;

            View3D.Vector3D localX;
            View3D.Vector3D localY;
            View3D.Vector3D localZ;
            if (TeklaGeometryHelper.TryBuildBeamAxes(beam, out localX, out localY, out localZ))
            {
                result.LocalAxisX = localX;
                result.LocalAxisY = localY;
                result.LocalAxisZ = localZ;
                result.Confidence = ImportConfidence.High;
            }
            else
            {
                // The axis properties keep their DTO defaults on this path.
                result.Confidence = ImportConfidence.Medium;
                result.Issues.Add(CreateIssue(ImportIssueSeverity.Warning, "BEAM_AXES_FALLBACK", "Beam local axes were estimated.", result.SourceObjectId));
            }

            return result;
        }

        /// <summary>
        /// Returns false and appends one not-connected issue when TryConnect fails. The gateway's
        /// own issue is preferred, and the inline one is used only if it returns null. A non-blank
        /// message from TryConnect then overwrites the text of that just-added issue.
        /// </summary>
        private bool EnsureConnected(ImportedBeamDto dto)
        {
            string message;
            if (_gateway.TryConnect(out message))
                return true;

            dto.Issues.Add(_gateway.CreateNotConnectedIssue() ?? new ImportIssue
            {
                Severity = ImportIssueSeverity.Error,
                Code = "TEKLA_NOT_CONNECTED",
                Message = "Tekla Structures is not connected."
            });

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
    }
}
