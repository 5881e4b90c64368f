/*
 * Loads the section-library JSON into a SectionLibraryDocument and builds a lookup index over
 * every name a section can be found by, ignoring case. Load reads and deserialises the file,
 * rejects a null document or a null section list, and passes the full path to the private
 * constructor, which registers each section. Lookup keys are reduced to upper-case letters and
 * digits, so differences in spacing and punctuation resolve to the same section. When two sections
 * share a key, the one registered first keeps it. The query methods filter Document.Sections by
 * material, by steel identity and by steel design level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZennoDor.SectionLibrary
{
    public sealed class SectionLibraryDocument
    {
        [JsonProperty("schema")]
        public string Schema { get; set; } = "ZennoDor.SectionLibrary";

        // Version 6: adds family naming metadata while section names remain
        // immutable tool/command keys.
        [JsonProperty("version")]
        public int Version { get; set; } = 6;

        [JsonProperty("familyNaming", NullValueHandling = NullValueHandling.Ignore)]
        public string FamilyNaming { get; set; }

        /// <summary>
        /// Policy blocks are kept as raw JObject values and left out of the output when null.
        /// </summary>
        [JsonProperty("namePolicy", NullValueHandling = NullValueHandling.Ignore)]
        public JObject NamePolicy { get; set; }

        [JsonProperty("propertyPolicy", NullValueHandling = NullValueHandling.Ignore)]
        public JObject PropertyPolicy { get; set; }

        [JsonProperty("units")]
        public string Units { get; set; } = "mm";

        [JsonProperty("source")]
        public SourceInfo Source { get; set; } = new SourceInfo();

        [JsonProperty("sections")]
        public List<SectionDefinition> Sections { get; set; } = new List<SectionDefinition>();
    }

    public sealed class SourceInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Defaults to the time the object is created, so a document read without generatedUtc
        /// carries the load time instead.
        /// </summary>
        [JsonProperty("generatedUtc")]
        public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;

        [JsonProperty("propertyImport", NullValueHandling = NullValueHandling.Ignore)]
        public string PropertyImport { get; set; }
    }

    /// <summary>
    /// Id, LegacyId, Name, Aliases and the mapping names all feed the repository index;
    /// MaterialType and DesignSupport are written by SectionCapabilityClassifier.
    /// </summary>
    public sealed class SectionDefinition
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("legacyId", NullValueHandling = NullValueHandling.Ignore)]
        public string LegacyId { get; set; }

        [JsonProperty("profileNumber", NullValueHandling = NullValueHandling.Ignore)]
        public int? ProfileNumber { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("family")]
        public string Family { get; set; }

        [JsonProperty("sourceFamily", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceFamily { get; set; }

        [JsonProperty("variant", NullValueHandling = NullValueHandling.Ignore)]
        public string Variant { get; set; }

        [JsonProperty("manufacturing", NullValueHandling = NullValueHandling.Ignore)]
        public string Manufacturing { get; set; }

        [JsonProperty("standard", NullValueHandling = NullValueHandling.Ignore)]
        public string Standard { get; set; }

        [JsonProperty("size")]
        public string Size { get; set; }

        [JsonProperty("topology")]
        public SectionTopology Topology { get; set; }

        [JsonProperty("materialType")]
        public SectionMaterialType MaterialType { get; set; }

        [JsonProperty("designSupport", NullValueHandling = NullValueHandling.Ignore)]
        public SectionDesignSupport DesignSupport { get; set; }

        [JsonProperty("aliases")]
        public List<string> Aliases { get; set; } = new List<string>();

        /// <summary>
        /// Dimensions stay as raw JSON here, unlike the typed dictionary in SectionCatalogEntry.
        /// </summary>
        [JsonProperty("dimensions", NullValueHandling = NullValueHandling.Ignore)]
        public JObject Dimensions { get; set; }

        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        public SectionProperties Properties { get; set; }

        [JsonProperty("referenceProperties", NullValueHandling = NullValueHandling.Ignore)]
        public SectionProperties ReferenceProperties { get; set; }

        [JsonProperty("propertyStatus", NullValueHandling = NullValueHandling.Ignore)]
        public string PropertyStatus { get; set; }

        [JsonProperty("propertyWarnings", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> PropertyWarnings { get; set; }

        [JsonProperty("contours", NullValueHandling = NullValueHandling.Ignore)]
        public List<CompactContour> Contours { get; set; }

        [JsonProperty("shell", NullValueHandling = NullValueHandling.Ignore)]
        public ShellIdealization Shell { get; set; }

        [JsonProperty("mapping", NullValueHandling = NullValueHandling.Ignore)]
        public MappingInfo Mapping { get; set; }

        /// <summary>
        /// True only when at least one contour exists; it is not serialised.
        /// </summary>
        [JsonIgnore] public bool HasExactContours => Contours != null && Contours.Count > 0;
    }

    public sealed class MappingInfo
    {
        /// <summary>
        /// Each of these external names is registered as another lookup key for the section.
        /// </summary>
        [JsonProperty("femDesign", NullValueHandling = NullValueHandling.Ignore)] public string FemDesign { get; set; }
        [JsonProperty("tekla", NullValueHandling = NullValueHandling.Ignore)] public string Tekla { get; set; }
        [JsonProperty("etabs", NullValueHandling = NullValueHandling.Ignore)] public string Etabs { get; set; }
    }

    public sealed class CompactContour
    {
        [JsonProperty("hole", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Hole { get; set; }

        [JsonProperty("edges")]
        public List<JArray> Edges { get; set; } = new List<JArray>();
    }

    public sealed class ShellIdealization
    {
        [JsonProperty("plates")]
        public List<ShellPlate> Plates { get; set; } = new List<ShellPlate>();
    }

    public sealed class ShellPlate
    {
        [JsonProperty("role")]
        public PlateRole Role { get; set; }

        [JsonProperty("x0")]
        public double X0 { get; set; }

        [JsonProperty("y0")]
        public double Y0 { get; set; }

        [JsonProperty("x1")]
        public double X1 { get; set; }

        [JsonProperty("y1")]
        public double Y1 { get; set; }

        [JsonProperty("t")]
        public double Thickness { get; set; }

        [JsonProperty("physicalCantilever", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool PhysicalCantilever { get; set; }
    }

    public sealed class SectionLibraryRepository
    {
        public SectionLibraryDocument Document { get; private set; }
        public string SourcePath { get; private set; }

        /// <summary>
        /// Maps each normalised key to the first section registered under it.
        /// </summary>
        private readonly Dictionary<string, SectionDefinition> _index =
            new Dictionary<string, SectionDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sections are registered in document order, and that order decides which section keeps a
        /// shared key.
        /// </summary>
        private SectionLibraryRepository(SectionLibraryDocument document, string sourcePath)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            SourcePath = sourcePath;

            foreach (SectionDefinition section in Document.Sections)
            {
                Register(section);
            }
        }

        /// <summary>
        /// Throws ArgumentException for a blank path, FileNotFoundException when the file is
        /// absent, and InvalidDataException when the JSON is literally null or "sections" is null;
        /// malformed JSON raises Newtonsoft's own exception.
        /// </summary>
        public static SectionLibraryRepository Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("ZennoDor section-library path is empty.", nameof(path));

            if (!File.Exists(path))
                throw new FileNotFoundException("ZennoDorSections.json was not found.", path);

            string json = File.ReadAllText(path);
            SectionLibraryDocument doc = JsonConvert.DeserializeObject<SectionLibraryDocument>(json);

            if (doc == null || doc.Sections == null)
                throw new InvalidDataException("Invalid ZennoDor section-library JSON.");

            // The absolute path is stored, so SourcePath does not depend on a later change of the
            // working directory.
            return new SectionLibraryRepository(doc, Path.GetFullPath(path));
        }

        /// <summary>
        /// Normalises the query the same way as the index keys, so "HEA 200" and "hea-200" both
        /// look up HEA200; input with no letters or digits returns false without a lookup.
        /// </summary>
        public bool TryResolve(string name, out SectionDefinition section)
        {
            section = null;
            string key = Normalize(name);
            if (key.Length == 0) return false;

            return _index.TryGetValue(key, out section);
        }

        /// <summary>
        /// Tries the names in order and returns the first hit; section is left null when none
        /// match.
        /// </summary>
        public bool TryResolve(out SectionDefinition section, params string[] names)
        {
            section = null;
            if (names == null) return false;

            for (int i = 0; i < names.Length; i++)
            {
                if (TryResolve(names[i], out section)) return true;
            }

            return false;
        }

        public SectionDefinition Resolve(string name)
        {
            SectionDefinition section;
            if (TryResolve(name, out section)) return section;
            throw new KeyNotFoundException("Section not found in ZennoDor section library: " + name);
        }

        /// <summary>
        /// Returns sections classified as Steel and also those that only look like steel by Id or
        /// FemDesign name, so sections that were never classified are still included.
        /// </summary>
        public IEnumerable<SectionDefinition> GetSteelSections()
        {
            return Document.Sections.Where(x => x != null && (x.MaterialType == SectionMaterialType.Steel || IsSteelSection(x)));
        }

        /// <summary>
        /// Uses only the stored MaterialType, with no fallback to the Id or the mapping name.
        /// </summary>
        public IEnumerable<SectionDefinition> GetSections(SectionMaterialType materialType)
        {
            return Document.Sections.Where(x => x != null && x.MaterialType == materialType);
        }

        /// <summary>
        /// Sections without a DesignSupport record are excluded; the comparison follows the enum's
        /// declared order, as SupportsSteelCrossSection does.
        /// </summary>
        public IEnumerable<SectionDefinition> GetSteelDesignSections(DesignSupportLevel minimumSupport)
        {
            return GetSteelSections()
                .Where(x => x.DesignSupport != null && x.DesignSupport.SteelCrossSection >= minimumSupport);
        }

        /// <summary>
        /// Id is trimmed before the prefix test but the FemDesign name is not, and the prefix here
        /// is "Steel sections", narrower than the "Steel" prefix the classifier accepts.
        /// </summary>
        public static bool IsSteelSection(SectionDefinition section)
        {
            if (section == null) return false;

            if ((section.Id ?? string.Empty).Trim()
                    .StartsWith("steel.", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string fem = section.Mapping != null ? section.Mapping.FemDesign : null;
            return !string.IsNullOrWhiteSpace(fem) &&
                   fem.StartsWith("Steel sections", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Within one section the keys are added in this order: Id, LegacyId, Name, the mapping
        /// names, then the aliases. A key already taken by an earlier section is not overwritten.
        /// </summary>
        private void Register(SectionDefinition section)
        {
            if (section == null) return;

            Add(section.Id, section);
            Add(section.LegacyId, section);
            Add(section.Name, section);
            Add(section.Mapping != null ? section.Mapping.FemDesign : null, section);
            Add(section.Mapping != null ? section.Mapping.Tekla : null, section);
            Add(section.Mapping != null ? section.Mapping.Etabs : null, section);

            if (section.Aliases != null)
            {
                for (int i = 0; i < section.Aliases.Count; i++)
                    Add(section.Aliases[i], section);
            }
        }

        /// <summary>
        /// A duplicate key is skipped instead of throwing, so the section registered first keeps
        /// it.
        /// </summary>
        private void Add(string value, SectionDefinition section)
        {
            string key = Normalize(value);
            if (key.Length == 0) return;

            if (!_index.ContainsKey(key))
                _index.Add(key, section);
        }

        /// <summary>
        /// Upper-cases with the invariant culture, then keeps only letters and digits, so "IPE 200
        /// (S355)" becomes "IPE200S355". Null or whitespace gives an empty string, which callers
        /// treat as no key.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            StringBuilder sb = new StringBuilder(value.Length);
            string s = value.ToUpperInvariant();

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsLetterOrDigit(c))
                    sb.Append(c);
            }

            return sb.ToString();
        }

    }
}
