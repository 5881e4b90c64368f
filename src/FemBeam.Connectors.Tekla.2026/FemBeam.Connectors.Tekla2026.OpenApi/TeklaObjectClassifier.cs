/*
 * Sorts Tekla model objects into kinds using type tests and the text in a part's name, profile and
 * class. Support classification tests for wall keywords first, for any part. It then splits beams
 * into columns or beams by geometry and naming, and every other object ends as Unknown. The text
 * helpers return an empty string for non-parts and for null values. They also trim and upper-case
 * the text, so matches ignore case and surrounding spaces.
 */
using System;
using Tekla.Structures.Geometry3d;
using FemBeam.Import.Models;
using Tekla.Structures.Model;

namespace FemBeam.Connectors.Tekla2026.OpenApi
{
    internal sealed class TeklaObjectClassifier
    {
        public bool IsBeam(ModelObject obj)
        {
            return obj is Beam;
        }

        public bool IsContourPlate(ModelObject obj)
        {
            return obj is ContourPlate;
        }

        public bool IsPart(ModelObject obj)
        {
            return obj is Part;
        }

        public bool IsPolyBeam(ModelObject obj)
        {
            return obj is PolyBeam;
        }

        /// <summary>
        /// Beams, contour plates and poly beams count as floor candidates. Null and all other
        /// objects do not.
        /// </summary>
        public bool IsFloorCandidate(ModelObject obj)
        {
            if (obj == null)
                return false;

            if (obj is Beam)
                return true;

            if (obj is ContourPlate)
                return true;

            if (obj is PolyBeam)
                return true;

            return false;
        }

        public SupportSourceType ClassifySupportSource(ModelObject obj)
        {
            if (obj == null)
                return SupportSourceType.Unknown;

            string name = SafeUpper(GetName(obj));
            string profile = SafeUpper(GetProfile(obj));
            string clazz = SafeUpper(GetClassString(obj));

            // The wall test runs before the type checks, so a beam named "Wall beam" becomes Wall
            // rather than Beam or Column.
            if (LooksLikeWall(name, profile, clazz))
                return SupportSourceType.Wall;

            if (obj is Beam)
            {
                if (LooksLikeColumn(obj))
                    return SupportSourceType.Column;

                return SupportSourceType.Beam;
            }

            if (obj is ContourPlate)
            {
                if (LooksLikeWall(name, profile, clazz))
                    return SupportSourceType.Wall;
            }

            // Objects with no wall text that are not Beam instances end here, including contour
            // plates.
            return SupportSourceType.Unknown;
        }

        public bool LooksLikeColumn(ModelObject obj)
        {
            Beam beam = obj as Beam;
            if (beam == null)
                return false;

            try
            {
                Point p1 = beam.StartPoint;
                Point p2 = beam.EndPoint;

                if (p1 == null || p2 == null)
                    return false;

                double dx = Math.Abs(p2.X - p1.X);
                double dy = Math.Abs(p2.Y - p1.Y);
                double dz = Math.Abs(p2.Z - p1.Z);

                // A beam counts as vertical when its Z extent is the largest of the three and
                // exceeds 1.0. For example, start (0,0,0) and end (10,20,3000) gives dz 3000
                // against dx 10 and dy 20.
                if (dz > dx && dz > dy && dz > 1.0)
                    return true;
            }
            catch
            {
                // ignore and fall back to naming/class heuristics
            }

            // A beam that is not vertical, or whose points could not be read, can still be a
            // column when its name or class contains COLUMN. For example, the name " column "
            // becomes COLUMN.
            string name = SafeUpper(GetName(obj));
            string clazz = SafeUpper(GetClassString(obj));

            if (name.Contains("COLUMN"))
                return true;

            if (clazz.Contains("COLUMN"))
                return true;

            return false;
        }

        /// <summary>
        /// These are plain substring matches, so a name such as DRYWALLPANEL also counts as a wall.
        /// </summary>
        private static bool LooksLikeWall(string name, string profile, string clazz)
        {
            if (name.Contains("WALL"))
                return true;

            if (clazz.Contains("WALL"))
                return true;

            if (profile.Contains("WALL"))
                return true;

            return false;
        }

        private static string GetName(ModelObject obj)
        {
            Part part = obj as Part;
            if (part != null)
                return part.Name ?? string.Empty;

            return string.Empty;
        }

        private static string GetProfile(ModelObject obj)
        {
            Part part = obj as Part;
            if (part != null && part.Profile != null)
                return part.Profile.ProfileString ?? string.Empty;

            return string.Empty;
        }

        private static string GetClassString(ModelObject obj)
        {
            Part part = obj as Part;
            if (part != null)
                return part.Class ?? string.Empty;

            return string.Empty;
        }

        private static string SafeUpper(string s)
        {
            // Null becomes an empty string, so the Contains calls in the callers never receive
            // null.
            return (s ?? string.Empty).Trim().ToUpperInvariant();
        }
    }
}
