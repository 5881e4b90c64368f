/*
 * Computes a lowercase hex SHA-256 fingerprint of a section's id, topology, dimensions, contour
 * edges and shell plates. Each field is written through Append as a length-prefixed item, so
 * neighbouring values cannot merge into the same text. Doubles use round-trip formatting under the
 * invariant culture, so the same values produce the same text whatever the machine's culture is.
 * Dimension properties, contours, edges and plates are hashed in their stored order, so reordering
 * any of them changes the result.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ZennoDor.SectionLibrary
{
    internal static class SectionGeometryHash
    {
        public static string Compute(SectionDefinition section)
        {
            // A null section gives an empty string rather than a 64-character hash.
            if (section == null) return string.Empty;
            var text = new StringBuilder(4096);
            Append(text, section.Id);
            // Topology is hashed by its numeric value, so renaming an enum member keeps the hash,
            // but renumbering it does not.
            Append(text, ((int)section.Topology).ToString(CultureInfo.InvariantCulture));

            if (section.Dimensions != null)
            {
                // JObject properties are enumerated in stored order, so the same keys and values
                // written in a different order hash differently.
                foreach (JProperty property in section.Dimensions.Properties())
                {
                    Append(text, property.Name);
                    AppendToken(text, property.Value);
                }
            }

            if (section.Contours != null)
            {
                for (int i = 0; i < section.Contours.Count; i++)
                {
                    CompactContour contour = section.Contours[i];
                    // A null contour adds nothing at all, so a list with null entries hashes the
                    // same as one without them.
                    if (contour == null) continue;
                    Append(text, contour.Hole ? "H" : "O");
                    if (contour.Edges != null)
                    {
                        for (int edgeIndex = 0; edgeIndex < contour.Edges.Count; edgeIndex++)
                        {
                            JArray edge = contour.Edges[edgeIndex];
                            if (edge == null) continue;
                            for (int token = 0; token < edge.Count; token++) AppendToken(text, edge[token]);
                        }
                    }
                }
            }

            if (section.Shell != null && section.Shell.Plates != null)
            {
                for (int i = 0; i < section.Shell.Plates.Count; i++)
                {
                    ShellPlate plate = section.Shell.Plates[i];
                    if (plate == null) continue;
                    // Plate role, end coordinates, thickness and the cantilever flag are hashed.
                    // Any other plate fields do not affect the result.
                    Append(text, ((int)plate.Role).ToString(CultureInfo.InvariantCulture));
                    Append(text, R(plate.X0));
                    Append(text, R(plate.Y0));
                    Append(text, R(plate.X1));
                    Append(text, R(plate.Y1));
                    Append(text, R(plate.Thickness));
                    Append(text, plate.PhysicalCantilever ? "1" : "0");
                }
            }

            using (SHA256 sha = SHA256.Create())
            {
                byte[] input = Encoding.UTF8.GetBytes(text.ToString());
                byte[] hash = sha.ComputeHash(input);
                var hex = new StringBuilder(hash.Length * 2);
                // Each byte becomes two lowercase hex digits, so a SHA-256 result is always 64
                // characters.
                for (int i = 0; i < hash.Length; i++) hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        /// <summary>
        /// A C# null writes "null", and so does a JValue holding null, because its compact JSON
        /// text is also "null". Arrays and objects are written as compact JSON, and other scalars
        /// use invariant formatting.
        /// </summary>
        private static void AppendToken(StringBuilder text, JToken token)
        {
            if (token == null) { Append(text, "null"); return; }
            var value = token as JValue;
            if (value != null && value.Value != null)
            {
                object actual = value.Value;
                if (actual is double) Append(text, ((double)actual).ToString("R", CultureInfo.InvariantCulture));
                else if (actual is float) Append(text, ((float)actual).ToString("R", CultureInfo.InvariantCulture));
                else if (actual is decimal) Append(text, ((decimal)actual).ToString(CultureInfo.InvariantCulture));
                else Append(text, Convert.ToString(actual, CultureInfo.InvariantCulture));
            }
            else Append(text, token.ToString(Newtonsoft.Json.Formatting.None));
        }

        private static string R(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Writes the value as its length, a colon, the text and a bar, so "ab" becomes "2:ab|".
        /// Null and empty both become "0:|".
        /// </summary>
        private static void Append(StringBuilder text, string value)
        {
            if (value == null) value = string.Empty;
            text.Append(value.Length.ToString(CultureInfo.InvariantCulture));
            text.Append(':');
            text.Append(value);
            text.Append('|');
        }
    }
}
