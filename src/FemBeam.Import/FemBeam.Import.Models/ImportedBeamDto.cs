/*
 * Carries one imported beam as plain data: identifying strings, global start and end points, three
 * local axis vectors, length in millimetres, rotation in degrees, a confidence level and its own
 * issue list. Strings start empty and confidence Unknown, while points and vectors keep their
 * struct defaults until set.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace FemBeam.Import.Models
{
    public sealed class ImportedBeamDto
    {
        public string SourceObjectId { get; set; }
        public string Name { get; set; }
        public string Profile { get; set; }
        public string Material { get; set; }

        public Point3D StartPointGlobal { get; set; }
        public Point3D EndPointGlobal { get; set; }

        public Vector3D LocalAxisX { get; set; }
        public Vector3D LocalAxisY { get; set; }
        public Vector3D LocalAxisZ { get; set; }

        public double LengthMm { get; set; }
        public double RotationDeg { get; set; }

        public ImportConfidence Confidence { get; set; }

        /// <summary>
        /// Created once by the constructor and not replaceable from outside;
        /// TeklaImportSessionBuilder copies these entries into the session's issue list.
        /// </summary>
        public List<ImportIssue> Issues { get; private set; }

        public ImportedBeamDto()
        {
            SourceObjectId = string.Empty;
            Name = string.Empty;
            Profile = string.Empty;
            Material = string.Empty;
            Confidence = ImportConfidence.Unknown;
            Issues = new List<ImportIssue>();
        }
    }
}
