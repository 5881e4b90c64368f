/*
 * Fills in cross-section classification geometry for a steel profile that lacks it, taking
 * dimensions either from a supplied library definition or from a JSON section library on disk.
 * Resolve returns the input unchanged when it already carries classification geometry; otherwise
 * it picks a GeometryRecord, and BuildClassificationProfile copies the identity fields into a new
 * profile and sets the Opp_ dimensions by topology. The disk library is streamed into records plus
 * four lookup dictionaries (id, profile number, normalized name, family|size), cached in static
 * fields under SyncRoot and reloaded when the path or the file's write time changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using FemBeam.BeamGeometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZennoDor.SectionLibrary;

namespace FemBeam
{
    /// <summary>
    /// Resolves the exact cross-section topology and dimensions from the backend library for
    /// sections imported with profile number/name only.
    /// </summary>
    internal static class SectionClassificationGeometryResolver
    {
        /// <summary>
        /// One section entry, built either from a SectionDefinition or from an object in the JSON
        /// "sections" array; dimension keys are the raw library names, matched case-insensitively.
        /// </summary>
        private sealed class GeometryRecord
        {
            public string Id;
            public int? ProfileNumber;
            public string Name;
            public string Family;
            public string Size;
            public SectionTopology Topology = SectionTopology.Unknown;
            public Dictionary<string, double> Dimensions;
        }

        /// <summary>
        /// Guards every cached field below, so lookups and reloads never see a half-replaced set of
        /// dictionaries.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Path and write time identify which file version the cached records and dictionaries were
        /// built from.
        /// </summary>
        private static string _loadedPath;
        private static DateTime _loadedWriteTimeUtc;
        private static List<GeometryRecord> _records;
        private static Dictionary<string, GeometryRecord> _byId;
        private static Dictionary<int, GeometryRecord> _byNumber;
        private static Dictionary<string, GeometryRecord> _byName;
        private static Dictionary<string, GeometryRecord> _byFamilySize;

        public static SteelProfile Resolve(SteelProfile source)
        {
            // With no definition, lookup falls through to the on-disk library.
            return Resolve(source, null);
        }

        /// <summary>
        /// Resolves classification geometry for an already materialized section.  Imported
        /// grid rows do not always carry library IDs or complete EC3 dimensions; therefore we
        /// also accept the selected backend library definition.  The definition's Topology is the
        /// authority.
        /// </summary>
        public static SteelProfile Resolve(SteelProfile source, SectionDefinition definition)
        {
            if (source == null)
                return null;

            // Profiles that already carry geometry come back as the same instance, not a copy.
            if (HasDirectClassificationGeometry(source))
                return source;

            // A supplied definition replaces the disk lookup entirely; there is no fallback to the
            // library file when it is given.
            var record = definition != null ? FromDefinition(definition) : ResolveRecord(source);
            if (record == null)
                return source;

            return BuildClassificationProfile(source, record);
        }

        /// <summary>
        /// True when Opp_Type is set, or when the trimmed series is HATT, HAT or HSQ in any case
        /// and all five of H, Ttf, Tbf, Ts1 and Ts2 have values; missing any one of them sends the
        /// profile to record lookup.
        /// </summary>
        private static bool HasDirectClassificationGeometry(SteelProfile profile)
        {
            if (profile == null)
                return false;
            if (!string.IsNullOrWhiteSpace(profile.Opp_Type))
                return true;

            var family = (profile.Series ?? string.Empty).Trim();
            return (family.Equals("HATT", StringComparison.OrdinalIgnoreCase)
                    || family.Equals("HAT", StringComparison.OrdinalIgnoreCase)
                    || family.Equals("HSQ", StringComparison.OrdinalIgnoreCase))
                && profile.H_mm.HasValue
                && profile.Ttf_mm.HasValue
                && profile.Tbf_mm.HasValue
                && profile.Ts1_mm.HasValue
                && profile.Ts2_mm.HasValue;
        }

        /// <summary>
        /// Keeps only dimension values that convert to finite numbers. Topology is taken as given;
        /// if it is Unknown, BuildClassificationProfile infers it from the source series.
        /// </summary>
        private static GeometryRecord FromDefinition(SectionDefinition definition)
        {
            if (definition == null)
                return null;

            var dimensions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var raw = definition.Dimensions;
            if (raw != null)
            {
                foreach (var property in raw.Properties())
                {
                    double value;
                    if (TryTokenDouble(property.Value, out value))
                        dimensions[property.Name] = value;
                }
            }

            return new GeometryRecord
            {
                Id = definition.Id,
                ProfileNumber = definition.ProfileNumber,
                Name = definition.Name,
                Family = definition.Family,
                Size = definition.Size,
                Topology = definition.Topology,
                Dimensions = dimensions
            };
        }

        /// <summary>
        /// Tries the keys in order id, profile number, normalized name and family|size, and returns
        /// the first hit; null when there is no library file or no key matches.
        /// </summary>
        private static GeometryRecord ResolveRecord(SteelProfile profile)
        {
            string path = ResolveSectionLibraryPath();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            // Loading happens before the lock is taken here; the lookups themselves run under the
            // lock so they read one consistent set of dictionaries.
            EnsureLoaded(path);

            lock (SyncRoot)
            {
                GeometryRecord record;
                string id = profile.LibrarySectionId;
                if (!string.IsNullOrWhiteSpace(id) && _byId != null && _byId.TryGetValue(id.Trim(), out record))
                    return record;
                // A Profilnr of 0 is treated as no number, matching the index, which never stores
                // 0.
                if (profile.Profilnr != 0 && _byNumber != null && _byNumber.TryGetValue(profile.Profilnr, out record))
                    return record;

                // Example: "IPE 200" and "ipe-200" both normalize to "IPE200".
                string normalizedName = NormalizeKey(profile.Profile);
                if (normalizedName.Length > 0 && _byName != null && _byName.TryGetValue(normalizedName, out record))
                    return record;

                // Example: series "HEA" with dim "200" gives the key "HEA|200".
                string familySizeKey = BuildFamilySizeKey(profile.Series, profile.Dim);
                if (familySizeKey.Length > 0 && _byFamilySize != null && _byFamilySize.TryGetValue(familySizeKey, out record))
                    return record;
            }

            return null;
        }

        /// <summary>
        /// The cache check runs under the lock, but parsing runs outside it so a long file read
        /// does not block lookups; the last thread to finish stores its result.
        /// </summary>
        private static void EnsureLoaded(string path)
        {
            string fullPath = Path.GetFullPath(path);
            // Comparing the write time makes an edited library file trigger a reload on the next
            // call.
            DateTime writeTimeUtc = File.GetLastWriteTimeUtc(fullPath);

            lock (SyncRoot)
            {
                if (_records != null
                    && string.Equals(_loadedPath, fullPath, StringComparison.OrdinalIgnoreCase)
                    && _loadedWriteTimeUtc == writeTimeUtc)
                {
                    return;
                }
            }

            List<GeometryRecord> records = ReadRecords(fullPath);
            var byId = new Dictionary<string, GeometryRecord>(StringComparer.OrdinalIgnoreCase);
            var byNumber = new Dictionary<int, GeometryRecord>();
            var byName = new Dictionary<string, GeometryRecord>(StringComparer.OrdinalIgnoreCase);
            var byFamilySize = new Dictionary<string, GeometryRecord>(StringComparer.OrdinalIgnoreCase);

            // For each key the first record in file order wins, and later duplicates are ignored;
            // ids are trimmed, and names and family|size keys go through NormalizeKey.
            for (int index = 0; index < records.Count; index++)
            {
                var record = records[index];
                if (record == null)
                    continue;

                if (!string.IsNullOrWhiteSpace(record.Id) && !byId.ContainsKey(record.Id.Trim()))
                    byId.Add(record.Id.Trim(), record);

                if (record.ProfileNumber.HasValue && record.ProfileNumber.Value != 0 && !byNumber.ContainsKey(record.ProfileNumber.Value))
                    byNumber.Add(record.ProfileNumber.Value, record);

                var normalizedName = NormalizeKey(record.Name);
                if (normalizedName.Length > 0 && !byName.ContainsKey(normalizedName))
                    byName.Add(normalizedName, record);

                var familySizeKey = BuildFamilySizeKey(record.Family, record.Size);
                if (familySizeKey.Length > 0 && !byFamilySize.ContainsKey(familySizeKey))
                    byFamilySize.Add(familySizeKey, record);
            }

            // All fields are swapped together, so readers see either the old set or the new set.
            lock (SyncRoot)
            {
                _loadedPath = fullPath;
                _loadedWriteTimeUtc = writeTimeUtc;
                _records = records;
                _byId = byId;
                _byNumber = byNumber;
                _byName = byName;
                _byFamilySize = byFamilySize;
            }
        }

        /// <summary>
        /// Streams the file and reads the first "sections" property found at any depth, turning
        /// each object in its array into a record. The result is an empty list if there is no such
        /// property or its value is not an array. The decoder throws on invalid UTF-8 and still
        /// detects a byte order mark.
        /// </summary>
        private static List<GeometryRecord> ReadRecords(string path)
        {
            var records = new List<GeometryRecord>(2048);

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan))
            using (var text = new StreamReader(stream, new UTF8Encoding(false, true), true, 128 * 1024))
            using (var reader = new JsonTextReader(text))
            {
                // Keeps date-like strings as plain strings and reads every float as double.
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;

                bool foundSections = false;
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.PropertyName &&
                        string.Equals(Convert.ToString(reader.Value, CultureInfo.InvariantCulture), "sections", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!reader.Read() || reader.TokenType != JsonToken.StartArray)
                            return records;

                        foundSections = true;
                        while (reader.Read())
                        {
                            if (reader.TokenType == JsonToken.EndArray)
                                break;
                            // Skip passes over nested arrays or objects whole; scalars are simply
                            // stepped past.
                            if (reader.TokenType != JsonToken.StartObject)
                            {
                                reader.Skip();
                                continue;
                            }

                            GeometryRecord record = ReadRecord(reader);
                            if (record != null)
                                records.Add(record);
                        }
                        // Only the first "sections" array is read; the rest of the file is not
                        // parsed.
                        break;
                    }
                }

                if (!foundSections)
                    return new List<GeometryRecord>();
            }

            return records;
        }

        /// <summary>
        /// Reads properties up to the object's own EndObject; names match in any case. Unknown
        /// properties are skipped whole so their nested objects cannot end the loop early. A
        /// missing or unparsable topology is inferred from the family.
        /// </summary>
        private static GeometryRecord ReadRecord(JsonTextReader reader)
        {
            var record = new GeometryRecord
            {
                Topology = SectionTopology.Unknown,
                Dimensions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            };

            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject)
                    break;
                if (reader.TokenType != JsonToken.PropertyName)
                    continue;

                string property = Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
                // Moves the reader onto the value, which is where every helper below expects to
                // start.
                if (!reader.Read())
                    break;

                switch ((property ?? string.Empty).ToLowerInvariant())
                {
                    case "id": record.Id = ReadString(reader); break;
                    case "profilenumber": record.ProfileNumber = ReadNullableInt(reader); break;
                    case "name": record.Name = ReadString(reader); break;
                    case "family": record.Family = ReadString(reader); break;
                    case "size": record.Size = ReadString(reader); break;
                    case "topology": record.Topology = ReadTopology(reader); break;
                    case "dimensions": record.Dimensions = ReadDimensions(reader); break;
                    default: reader.Skip(); break;
                }
            }

            if (record.Topology == SectionTopology.Unknown)
                record.Topology = InferTopology(record.Family);

            return record;
        }

        /// <summary>
        /// A null or non-object value gives an empty dictionary. Keys are trimmed, non-numeric
        /// entries are skipped, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, double> ReadDimensions(JsonTextReader reader)
        {
            var dimensions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (reader.TokenType == JsonToken.Null)
                return dimensions;
            if (reader.TokenType != JsonToken.StartObject)
            {
                reader.Skip();
                return dimensions;
            }

            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject)
                    break;
                if (reader.TokenType != JsonToken.PropertyName)
                    continue;

                string key = Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
                if (!reader.Read())
                    break;

                double value;
                if (!string.IsNullOrWhiteSpace(key) && TryReaderDouble(reader, out value))
                    dimensions[key.Trim()] = value;
                else
                    reader.Skip();
            }

            return dimensions;
        }

        /// <summary>
        /// Builds a new profile so the source is never modified. Topology comes from the record, or
        /// failing that from the source series. Only the topologies in the switch receive Opp_
        /// values.
        /// </summary>
        private static SteelProfile BuildClassificationProfile(SteelProfile source, GeometryRecord record)
        {
            var topology = record.Topology != SectionTopology.Unknown ? record.Topology : InferTopology(source.Series);

            var output = new SteelProfile
            {
                Profilnr = source.Profilnr,
                Profile = source.Profile,
                Series = source.Series,
                Dim = source.Dim,
                B_mm = source.B_mm,
                T_mm = source.T_mm,
                LibrarySectionId = source.LibrarySectionId,
                MaterialType = source.MaterialType,
                SectionTopology = topology
            };

            var dims = record.Dimensions ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // First returns the first alias holding a positive finite value, else 0; e.g. with
            // only b = 150 present, diameter, btop and bbottom all become 150.
            double h = First(dims, "h", "height");
            double b = First(dims, "b", "width");
            double diameter = First(dims, "d", "diameter", "b", "h");
            double btop = First(dims, "bt", "btop", "topwidth", "b");
            double bbottom = First(dims, "bb", "bbottom", "bottomwidth", "b");
            double tf = First(dims, "tf", "tflange", "ttf", "tbf");
            double tw = First(dims, "tw", "s", "webthickness");
            double wallT = First(dims, "t", "wallthickness");
            double r = First(dims, "r", "r1", "rootradius");
            double c = First(dims, "c", "cantilever");

            // B_mm and T_mm are overwritten only when the record has a positive b or t; otherwise
            // the source values stay.
            if (b > 0) output.B_mm = b;
            if (wallT > 0) output.T_mm = wallT;

            // Topologies not listed (hat, solid or Unknown) leave every Opp_ field unset, and only
            // identity, B_mm and T_mm are filled.
            switch (topology)
            {
                case SectionTopology.DoublySymmetricI:
                case SectionTopology.NonPrismatic:
                    output.Opp_Type = "I";
                    output.Opp_H_mm = h;
                    // Example: btop 200, bbottom 180 and no b give Opp_B 200, Opp_BTop 200 and
                    // Opp_BBottom 180.
                    output.Opp_B_mm = Math.Max(b, Math.Max(btop, bbottom));
                    output.Opp_BTop_mm = btop > 0 ? btop : b;
                    output.Opp_BBottom_mm = bbottom > 0 ? bbottom : b;
                    output.Opp_Tf_mm = tf;
                    output.Opp_Tw_mm = tw;
                    output.Opp_R_mm = r;
                    break;

                case SectionTopology.BoxHssOrRhs:
                case SectionTopology.RectangularHss:
                    output.Opp_Type = "BOX";
                    output.Opp_H_mm = h;
                    output.Opp_B_mm = b;
                    output.Opp_T_mm = wallT;
                    break;

                // This case sets no Opp_Type and overwrites B_mm and T_mm with diameter and wall
                // thickness, even when they are 0.
                case SectionTopology.CircularHss:
                    output.B_mm = diameter;
                    output.T_mm = wallT;
                    output.Opp_H_mm = diameter;
                    output.Opp_B_mm = diameter;
                    output.Opp_T_mm = wallT;
                    break;

                case SectionTopology.AngleGeneral:
                    output.Opp_Type = "HK";
                    output.Opp_H_mm = h;
                    output.Opp_B_mm = b;
                    // Uses the flange thickness when no wall thickness t is given.
                    output.Opp_T_mm = wallT > 0 ? wallT : tf;
                    output.Opp_Tw_mm = tw;
                    output.Opp_C_mm = c;
                    break;

                case SectionTopology.Plate:
                    output.Opp_Type = "PLATE";
                    output.Opp_H_mm = h;
                    output.Opp_B_mm = b;
                    output.Opp_T_mm = wallT;
                    break;
            }

            return output;
        }

        /// <summary>
        /// Works on the trimmed, upper-cased family. I-section families match by prefix (e.g.
        /// "HEA200"), while all others must match exactly; anything else is Unknown.
        /// </summary>
        private static SectionTopology InferTopology(string family)
        {
            string value = (family ?? string.Empty).Trim().ToUpperInvariant();

            if (value.StartsWith("IPE") || value.StartsWith("HEA") || value.StartsWith("HEB") || value.StartsWith("HEM"))
                return SectionTopology.DoublySymmetricI;
            if (value == "RHS" || value == "SHS")
                return SectionTopology.RectangularHss;
            if (value == "CHS")
                return SectionTopology.CircularHss;
            if (value == "HATT" || value == "HAT" || value == "HSQ")
                return SectionTopology.HatSection;
            if (value == "RECTANGLE" || value == "RECT")
                return SectionTopology.RectangularSolid;
            if (value == "CIRCLE" || value == "ROUNDBAR")
                return SectionTopology.CircularSolid;

            return SectionTopology.Unknown;
        }

        /// <summary>
        /// An existing file named by the application property "SectionLibraryPath" is used first,
        /// and any exception reading it is ignored. After that comes
        /// Profiles_Lib/ZennoDorSections.json under the base directory, and null if that file is
        /// missing too.
        /// </summary>
        private static string ResolveSectionLibraryPath()
        {
            try
            {
                var configured = System.Windows.Application.Current
                    ?.Properties["SectionLibraryPath"] as string;
                if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
                    return configured;
            }
            catch
            {
                // Fall back to the installed application folder.
            }

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "Profiles_Lib", "ZennoDorSections.json");
            return File.Exists(path) ? path : null;
        }

        private static double First(IDictionary<string, double> values, params string[] names)
        {
            // Zero, negative, NaN and infinite values count as absent, so callers can test the
            // result with > 0.
            if (values == null || names == null) return 0;
            for (int i = 0; i < names.Length; i++)
            {
                double value;
                if (values.TryGetValue(names[i], out value)
                    && value > 0 && !double.IsNaN(value) && !double.IsInfinity(value))
                {
                    return value;
                }
            }
            return 0;
        }

        private static string BuildFamilySizeKey(string family, string size)
        {
            var f = NormalizeKey(family);
            var s = NormalizeKey(size);
            // Empty when either part normalizes to empty, so a record with only a family is never
            // indexed by family and size.
            if (f.Length == 0 || s.Length == 0)
                return string.Empty;
            return f + "|" + s;
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased; spaces and punctuation are dropped.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsLetterOrDigit(c))
                    builder.Append(char.ToUpperInvariant(c));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Tries a direct numeric conversion first; if that throws, it parses the token's text with
        /// the invariant culture.
        /// </summary>
        private static bool TryTokenDouble(JToken token, out double value)
        {
            value = 0;
            if (token == null || token.Type == JTokenType.Null)
                return false;

            try
            {
                value = token.Value<double>();
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            catch
            {
                double parsed;
                if (double.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                {
                    value = parsed;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Numeric tokens are converted and must be finite; string tokens are parsed with the
        /// invariant culture. Any other token type returns false, and the caller then skips the
        /// value.
        /// </summary>
        private static bool TryReaderDouble(JsonTextReader reader, out double value)
        {
            value = 0;
            if (reader.TokenType == JsonToken.Integer || reader.TokenType == JsonToken.Float)
            {
                try
                {
                    value = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
                    return !double.IsNaN(value) && !double.IsInfinity(value);
                }
                catch
                {
                    return false;
                }
            }
            return reader.TokenType == JsonToken.String &&
                   double.TryParse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture),
                       NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static string ReadString(JsonTextReader reader)
        {
            // A null token gives null; numbers and booleans become their invariant text.
            return reader.TokenType == JsonToken.Null ? null : Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
        }

        private static int? ReadNullableInt(JsonTextReader reader)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            int value;
            // Accepts integer tokens and numeric strings; text that is not an integer, such as
            // "12.5", gives null.
            return int.TryParse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? (int?)value : null;
        }

        private static SectionTopology ReadTopology(JsonTextReader reader)
        {
            if (reader.TokenType == JsonToken.Integer || reader.TokenType == JsonToken.Float)
            {
                try { return (SectionTopology)Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture); }
                catch { return SectionTopology.Unknown; }
            }

            SectionTopology topology;
            // Enum names match in any case; text that does not parse gives Unknown, which
            // ReadRecord then replaces with a topology inferred from the family.
            return Enum.TryParse(ReadString(reader), true, out topology) ? topology : SectionTopology.Unknown;
        }
    }
}
