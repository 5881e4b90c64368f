/*
 * Holds the computed geometric properties of a cross-section as a JSON-serializable record: area,
 * centroid, second moments and product of inertia, elastic and optional plastic moduli, optional
 * torsion, warping and shear values, bounding extents and descriptive metadata. The
 * Newtonsoft.Json attributes omit zero-valued centroid, product and extent members and null
 * optional members, so a missing key reads back as 0 or null. SectionPropertyCalculator fills an
 * instance and stamps it with method, version, hash, source and warnings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZennoDor.SectionLibrary
{
    public sealed class SectionProperties
    {
        [JsonProperty("areaMm2")] public double AreaMm2 { get; set; }
        /// <summary>
        /// DefaultValueHandling.Ignore skips this member when it equals 0, so a centroid lying on
        /// an axis serializes without the key and deserializes back to 0.
        /// </summary>
        [JsonProperty("centroidXmm", DefaultValueHandling=DefaultValueHandling.Ignore)] public double CentroidXmm { get; set; }
        [JsonProperty("centroidYmm", DefaultValueHandling=DefaultValueHandling.Ignore)] public double CentroidYmm { get; set; }
        [JsonProperty("iyMm4")] public double IyMm4 { get; set; }
        [JsonProperty("izMm4")] public double IzMm4 { get; set; }
        [JsonProperty("iyzMm4", DefaultValueHandling=DefaultValueHandling.Ignore)] public double IyzMm4 { get; set; }
        [JsonProperty("wyMm3")] public double WyMm3 { get; set; }
        [JsonProperty("wzMm3")] public double WzMm3 { get; set; }
        /// <summary>
        /// Nullable so that "not computed" (null, omitted from JSON) stays distinct from a computed
        /// zero; the polygon path leaves the plastic moduli null when they cannot be found.
        /// </summary>
        [JsonProperty("wpyMm3", NullValueHandling=NullValueHandling.Ignore)] public double? WpyMm3 { get; set; }
        [JsonProperty("wpzMm3", NullValueHandling=NullValueHandling.Ignore)] public double? WpzMm3 { get; set; }
        [JsonProperty("itMm4", NullValueHandling=NullValueHandling.Ignore)] public double? ItMm4 { get; set; }
        [JsonProperty("iwMm6", NullValueHandling=NullValueHandling.Ignore)] public double? IwMm6 { get; set; }
        [JsonProperty("ayMm2", NullValueHandling=NullValueHandling.Ignore)] public double? AyMm2 { get; set; }
        [JsonProperty("azMm2", NullValueHandling=NullValueHandling.Ignore)] public double? AzMm2 { get; set; }
        [JsonProperty("minXmm", DefaultValueHandling=DefaultValueHandling.Ignore)] public double MinXmm { get; set; }
        [JsonProperty("maxXmm", DefaultValueHandling=DefaultValueHandling.Ignore)] public double MaxXmm { get; set; }
        [JsonProperty("minYmm", DefaultValueHandling=DefaultValueHandling.Ignore)] public double MinYmm { get; set; }
        [JsonProperty("maxYmm", DefaultValueHandling=DefaultValueHandling.Ignore)] public double MaxYmm { get; set; }
        [JsonProperty("source", NullValueHandling=NullValueHandling.Ignore)] public string Source { get; set; }
        [JsonProperty("sourceProfile", NullValueHandling=NullValueHandling.Ignore)] public string SourceProfile { get; set; }
        [JsonProperty("method", NullValueHandling=NullValueHandling.Ignore)] public string CalculationMethod { get; set; }
        [JsonProperty("calculatorVersion", NullValueHandling=NullValueHandling.Ignore)] public string CalculatorVersion { get; set; }
        [JsonProperty("geometryHash", NullValueHandling=NullValueHandling.Ignore)] public string GeometryHash { get; set; }
        [JsonProperty("classY", NullValueHandling=NullValueHandling.Ignore)] public string ClassY { get; set; }
        [JsonProperty("classZ", NullValueHandling=NullValueHandling.Ignore)] public string ClassZ { get; set; }
        [JsonProperty("warnings", NullValueHandling=NullValueHandling.Ignore)] public List<string> Warnings { get; set; }
        /// <summary>
        /// Requires strictly positive area and both second moments; a NaN area already fails the
        /// comparison, so the extra checks only add rejection of an infinite area. A failure result
        /// from the calculator has area 0 and reports false.
        /// </summary>
        [JsonIgnore] public bool IsValid { get { return AreaMm2 > 0d && IyMm4 > 0d && IzMm4 > 0d && !double.IsNaN(AreaMm2) && !double.IsInfinity(AreaMm2); } }
        /// <summary>
        /// Member-wise copy in which the Warnings list is duplicated, so adding to the clone's
        /// warnings leaves the original's list untouched.
        /// </summary>
        public SectionProperties Clone()
        {
            return new SectionProperties { AreaMm2 = AreaMm2, CentroidXmm = CentroidXmm, CentroidYmm = CentroidYmm, IyMm4 = IyMm4, IzMm4 = IzMm4, IyzMm4 = IyzMm4, WyMm3 = WyMm3, WzMm3 = WzMm3, WpyMm3 = WpyMm3, WpzMm3 = WpzMm3, ItMm4 = ItMm4, IwMm6 = IwMm6, AyMm2 = AyMm2, AzMm2 = AzMm2, MinXmm = MinXmm, MaxXmm = MaxXmm, MinYmm = MinYmm, MaxYmm = MaxYmm, Source = Source, SourceProfile = SourceProfile, CalculationMethod = CalculationMethod, CalculatorVersion = CalculatorVersion, GeometryHash = GeometryHash, ClassY = ClassY, ClassZ = ClassZ, Warnings = Warnings == null ? null : new List<string>(Warnings) };
        }
    }
}
