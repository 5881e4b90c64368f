/*
 * Streams a JSON section catalog token by token and returns only the entries whose IsSteel flag is
 * set. ReadSteelCatalog scans for the first property named "sections" at any nesting depth,
 * requires its value to be an array, and passes each object element to ReadSection. ReadSection
 * matches property names case-insensitively and hands each value to a small reader for strings,
 * nullable integers, topology or dimensions, while the "properties" object is deserialized whole
 * by the shared serializer. Unknown properties and non-object array elements are skipped so the
 * reader stays on the right token, and reading stops once that first array ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ZennoDor.SectionLibrary
{
    public static class SectionCatalogReader
    {
        public static List<SectionCatalogEntry> ReadSteelCatalog(string path)
        {
            // A blank path is rejected before the file system is touched, so callers get an
            // argument error rather than an IO error.
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Section-library path is empty.", "path");
            if (!File.Exists(path)) throw new FileNotFoundException("ZennoDorSections.json was not found.", path);

            var sections = new List<SectionCatalogEntry>(2048);
            var serializer = JsonSerializer.CreateDefault();

            // Both readers use 128 KiB buffers (1 << 17). The UTF8Encoding here throws on invalid
            // bytes instead of silently substituting characters, and a byte order mark, if
            // present, still selects the encoding.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 17, FileOptions.SequentialScan))
            using (var textReader = new StreamReader(stream, new UTF8Encoding(false, true), true, 1 << 17))
            using (var reader = new JsonTextReader(textReader))
            {
                // Date-like strings stay strings, so ReadString returns them as written.
                // Non-integer numbers arrive as double rather than decimal, which is what
                // TryReadDouble converts.
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                // The using blocks dispose the text reader and stream themselves, so the JSON
                // reader does not close them.
                reader.CloseInput = false;

                bool foundSections = false;
                while (reader.Read())
                {
                    // Property names are checked at every depth, so the first "sections" key
                    // anywhere in the document is the one used.
                    if (reader.TokenType != JsonToken.PropertyName) continue;
                    string propertyName = Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
                    if (!string.Equals(propertyName, "sections", StringComparison.OrdinalIgnoreCase)) continue;
                    // The token after the property must open an array; a null, object or scalar
                    // there is treated as a malformed file.
                    if (!reader.Read() || reader.TokenType != JsonToken.StartArray) throw new InvalidDataException("Invalid ZennoDorSections.json: 'sections' is not an array.");

                    foundSections = true;
                    while (reader.Read())
                    {
                        if (reader.TokenType == JsonToken.EndArray) break;
                        // Nested arrays are skipped whole. For a scalar, Skip leaves the reader in
                        // place and the next Read moves past it.
                        if (reader.TokenType != JsonToken.StartObject)
                        {
                            reader.Skip();
                            continue;
                        }

                        SectionCatalogEntry section = ReadSection(reader, serializer);
                        if (section != null && section.IsSteel) sections.Add(section);
                    }
                    // Only the first sections array is read; anything after it in the file is
                    // never parsed.
                    break;
                }

                if (!foundSections) throw new InvalidDataException("Invalid ZennoDorSections.json: no 'sections' array was found.");
            }

            return sections;
        }

        /// <summary>
        /// Called with the reader on the section's StartObject and returns with it on the matching
        /// EndObject. Each case below must leave the reader on the last token of its value, or this
        /// loop would see nested tokens as the section's own properties.
        /// </summary>
        private static SectionCatalogEntry ReadSection(JsonTextReader reader, JsonSerializer serializer)
        {
            var section = new SectionCatalogEntry();
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject) break;
                if (reader.TokenType != JsonToken.PropertyName) continue;

                string property = Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
                // Moves the reader onto the property's value, which is where every handler below
                // expects to start.
                if (!reader.Read()) throw new EndOfStreamException("Unexpected end of ZennoDorSections.json while reading a section.");
                if (property == null) property = string.Empty;

                // Lower-casing gives case-insensitive matching, so "ProfileNumber" and
                // "profilenumber" both set ProfileNumber.
                switch (property.ToLowerInvariant())
                {
                    case "id": section.Id = ReadString(reader); break;
                    case "profilenumber": section.ProfileNumber = ReadNullableInt(reader); break;
                    case "name": section.Name = ReadString(reader); break;
                    case "family": section.Family = ReadString(reader); break;
                    case "size": section.Size = ReadString(reader); break;
                    case "topology": section.Topology = ReadTopology(reader); break;
                    case "dimensions": section.Dimensions = ReadDimensions(reader); break;
                    case "properties": section.Properties = reader.TokenType == JsonToken.Null ? null : serializer.Deserialize<SectionProperties>(reader); break;
                    // Skip consumes a nested object or array whole, keeping the loop aligned on
                    // this section's properties.
                    default: reader.Skip(); break;
                }
            }
            return section;
        }

        /// <summary>
        /// Expects the reader on the value token. A null value, a non-object value and an object
        /// with no usable numbers all give null. Keys compare case-insensitively, and a repeated
        /// key keeps its last value. For example, {"h":200,"b":"100","t":true} gives h=200 and
        /// b=100, and t is dropped.
        /// </summary>
        private static Dictionary<string, double> ReadDimensions(JsonTextReader reader)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            if (reader.TokenType != JsonToken.StartObject)
            {
                reader.Skip();
                return null;
            }

            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject) break;
                if (reader.TokenType != JsonToken.PropertyName) continue;

                string name = Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
                if (!reader.Read()) throw new EndOfStreamException("Unexpected end of JSON while reading section dimensions.");

                double value;
                if (TryReadDouble(reader, out value) && !string.IsNullOrWhiteSpace(name))
                    values[name] = value;
                else
                    reader.Skip();
            }
            // An empty map is returned as null, so callers see one null case for both "missing"
            // and "nothing numeric".
            return values.Count == 0 ? null : values;
        }

        private static string ReadString(JsonTextReader reader)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            return Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Numbers and numeric strings convert directly, with doubles rounded by Convert. Any
        /// conversion error, such as an overflowing integer or non-numeric text, falls back to
        /// integer parsing of the text, and what still fails gives null rather than an exception.
        /// </summary>
        private static int? ReadNullableInt(JsonTextReader reader)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            try
            {
                return Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
            }
            catch
            {
                int parsed;
                return int.TryParse(ReadString(reader), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? (int?)parsed : null;
            }
        }

        /// <summary>
        /// An integer is accepted only if it is a defined enum value. Otherwise the text is parsed
        /// as a member name, ignoring case, and a null or unrecognised name gives Unknown.
        /// </summary>
        private static SectionTopology ReadTopology(JsonTextReader reader)
        {
            if (reader.TokenType == JsonToken.Integer)
            {
                int numericValue = Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
                return Enum.IsDefined(typeof(SectionTopology), numericValue) ? (SectionTopology)numericValue : SectionTopology.Unknown;
            }
            SectionTopology parsed;
            return Enum.TryParse(ReadString(reader), true, out parsed) ? parsed : SectionTopology.Unknown;
        }

        /// <summary>
        /// Numeric tokens that convert to NaN or infinity are rejected. Strings are parsed with the
        /// invariant culture and without thousands separators, so "12.5" succeeds and "12,5" fails.
        /// </summary>
        private static bool TryReadDouble(JsonTextReader reader, out double value)
        {
            value = 0.0;
            if (reader.TokenType == JsonToken.Integer || reader.TokenType == JsonToken.Float)
            {
                try { value = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture); return !(double.IsNaN(value) || double.IsInfinity(value)); }
                catch { return false; }
            }
            return reader.TokenType == JsonToken.String && double.TryParse(ReadString(reader), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
