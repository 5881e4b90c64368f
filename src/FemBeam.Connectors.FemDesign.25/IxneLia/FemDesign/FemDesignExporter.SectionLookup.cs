/*
 * Turns section names from the source model into FEM-Design sections. Parsers read welded-I,
 * plate, HK/HSQ and box/RHS names into parameter objects in metres. A resolver matches standard
 * names against a loaded section database in a fixed order: the full name first, then spelling
 * candidates built from the short name and the material's library prefix, then optional substring
 * matching, and finally a library fallback with a warning. Beam creation repeats that fallback
 * when the Beam constructor throws. The vector helpers at the end turn a bar's node pair into a
 * start point, a unit direction and a length for placing points along the bar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using FemDesign.Bars;
using FemDesign.Geometry;
using FemDesign.Materials;
using FemDesign.Sections;

using IxneLia.Common;

namespace IxneLia.FemDesign
{
    public sealed partial class FemDesignExporter : IExporter
    {
        private static bool TryParseWeldedIStandardName(string raw, out WeldedIParams p)
        {
            p = null;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string src = raw.Trim();

            // Walks left past every comma that is followed by a digit. In "..., Welded, WELDEDI
            // 500x200x12,5x10" the comma inside "12,5" is skipped, and the cut happens after
            // "Welded,".
            int lastComma = src.LastIndexOf(',');
            while (lastComma > 0 && lastComma + 1 < src.Length && char.IsDigit(src.Substring(lastComma + 1).TrimStart()[0]))
                lastComma = src.LastIndexOf(',', lastComma - 1); // a comma before a number is a decimal comma or ends the series name
            if (lastComma >= 0 && lastComma + 1 < src.Length)
                src = src.Substring(lastComma + 1).Trim();

            // The prefix test runs on the normalized token (uppercase, separators dropped, × and *
            // read as X), so "Welded-I 500" and "WELDEDI500" both match, while the numbers are
            // still read from the uncut segment text.
            string tok = NormalizeParametricSectionNameToken(src);
            if (tok.Length == 0)
                return false;

            bool isOpp = tok.StartsWith("OPPI", StringComparison.OrdinalIgnoreCase);
            bool isWelded =
                tok.StartsWith("WELDEDI", StringComparison.OrdinalIgnoreCase) ||
                tok.StartsWith("OPPSVEISTI", StringComparison.OrdinalIgnoreCase) ||
                tok.StartsWith("BUILTI", StringComparison.OrdinalIgnoreCase) ||
                tok.StartsWith("PLATEI", StringComparison.OrdinalIgnoreCase);

            if (!isOpp && !isWelded)
                return false;

            // Every digit run in the segment counts, in order of appearance; fewer than four
            // numbers rejects the name.
            List<double> nums = ExtractProfileNumbers(src);
            if (nums.Count < 4)
                return false;

            // I-profile naming mostly follows: H B Tf Tw
            double H_mm = nums[0];
            double B_mm = nums[1];
            double Tf_mm = nums[2];
            double Tw_mm = nums[3];

            // Names give millimetres; the parameter object holds metres.
            double H_m = H_mm / 1000.0;
            double B_m = B_mm / 1000.0;
            double Tf_m = Tf_mm / 1000.0;
            double Tw_m = Tw_mm / 1000.0;

            if (H_m <= 0 || B_m <= 0 || Tf_m <= 0 || Tw_m <= 0)
                return false;

            // Both flanges must fit inside the height with web left over; H 500 with Tf 250 fails
            // because 2×250 is not less than 500.
            if (2.0 * Tf_m >= H_m)
                return false;

            // The web thickness must be smaller than the flange width.
            if (Tw_m >= B_m)
                return false;

            // The section is symmetric, so top and bottom flange widths both take B, and no root
            // radius is set.
            p = new WeldedIParams
            {
                Name = src,
                H = H_m,
                B = B_m,
                BTop = B_m,
                BBottom = B_m,
                Tf = Tf_m,
                Tw = Tw_m,
                R = 0.0
            };

            return true;
        }

        /// <summary>
        /// Uses the same segment cut and number reading as the welded-I parser, but for plate
        /// prefixes; "PLATE 300x12" gives H 0.3 m and T 0.012 m. Only positivity is checked, not T
        /// &lt; H.
        /// </summary>
        private static bool TryParsePlateStandardName(string raw, out PlateParams p)
        {
            p = null;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string src = raw.Trim();

            int lastComma = src.LastIndexOf(',');
            while (lastComma > 0 && lastComma + 1 < src.Length && char.IsDigit(src.Substring(lastComma + 1).TrimStart()[0]))
                lastComma = src.LastIndexOf(',', lastComma - 1); // a comma before a number is a decimal comma or ends the series name
            if (lastComma >= 0 && lastComma + 1 < src.Length)
                src = src.Substring(lastComma + 1).Trim();

            string tok = NormalizeParametricSectionNameToken(src);
            if (tok.Length == 0)
                return false;

            bool isPlate =
                tok.StartsWith("PLATE", StringComparison.OrdinalIgnoreCase) ||
                tok.StartsWith("PLT", StringComparison.OrdinalIgnoreCase) ||
                tok.StartsWith("OPPPLATE", StringComparison.OrdinalIgnoreCase);

            if (!isPlate)
                return false;

            List<double> nums = ExtractProfileNumbers(src);
            if (nums.Count < 2)
                return false;

            // First is height, second is thickness.
            double H_mm = nums[0];
            double T_mm = nums[1];

            double H_m = H_mm / 1000.0;
            double T_m = T_mm / 1000.0;

            if (H_m <= 0 || T_m <= 0)
                return false;

            p = new PlateParams
            {
                Name = src,
                H = H_m,
                T = T_m
            };

            return true;
        }

        /// <summary>
        /// Re-applies the last-segment cut on the uppercased text, maps × and * to X, and keeps
        /// only letters, digits, dots and commas; "Plate-300 × 12" becomes "PLATE300X12". Blank
        /// input gives an empty string, which callers treat as no match.
        /// </summary>
        private static string NormalizeParametricSectionNameToken(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";

            string s = raw.Trim().ToUpperInvariant();

            int last = s.LastIndexOf(',');
            while (last > 0 && last + 1 < s.Length && char.IsDigit(s.Substring(last + 1).TrimStart()[0]))
                last = s.LastIndexOf(',', last - 1); // a comma before a number is a decimal comma or ends the series name
            if (last >= 0 && last + 1 < s.Length)
                s = s.Substring(last + 1).Trim();

            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];

                if (ch == '×' || ch == '*')
                    ch = 'X';

                if (char.IsLetterOrDigit(ch) || ch == '.' || ch == ',')
                    sb.Append(char.ToUpperInvariant(ch));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Box, RHS, SHS and HUP names become a closed box with one wall thickness. HK and HSQ
        /// names need five numbers, read as H, S, Tt, Bt and a fifth value: the cantilever C for HK
        /// or the bottom flange thickness Tb for HSQ. Bb always equals Bt.
        /// </summary>
        private static bool TryParseHkHsqStandardName(string raw, out HsqParams p)
        {
            p = null;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string src = raw.Trim();

            int lastComma = src.LastIndexOf(',');
            while (lastComma > 0 && lastComma + 1 < src.Length && char.IsDigit(src.Substring(lastComma + 1).TrimStart()[0]))
                lastComma = src.LastIndexOf(',', lastComma - 1); // a comma before a number is a decimal comma or ends the series name
            if (lastComma >= 0 && lastComma + 1 < src.Length)
                src = src.Substring(lastComma + 1).Trim();

            // Unlike the shared normalizer, this removes only spaces, underscores and hyphens, so
            // a dot or other punctuation inside a prefix stops it from matching.
            string tok = src
                .ToUpperInvariant()
                .Replace(" ", "")
                .Replace("_", "")
                .Replace("-", "")
                .Replace("×", "X")
                .Replace("*", "X");

            bool isHk = tok.StartsWith("HK", StringComparison.OrdinalIgnoreCase) ||
                        tok.StartsWith("OPPSVEISTHK", StringComparison.OrdinalIgnoreCase);
            bool isHsq = tok.StartsWith("HSQ", StringComparison.OrdinalIgnoreCase) ||
                         tok.StartsWith("OPPSVEISTHSQ", StringComparison.OrdinalIgnoreCase);
            // Tokens beginning with BOXWELDED are kept out of the plain box branch.
            bool isBox =
                (
                    (tok.StartsWith("BOX", StringComparison.OrdinalIgnoreCase) ||
                     tok.StartsWith("OPPBOX", StringComparison.OrdinalIgnoreCase)) &&
                    !(tok.StartsWith("WELDEDBOX", StringComparison.OrdinalIgnoreCase) ||
                      tok.StartsWith("BOXWELDED", StringComparison.OrdinalIgnoreCase))
                );

            bool isRhs = tok.StartsWith("RHS", StringComparison.OrdinalIgnoreCase) ||
                         tok.StartsWith("SHS", StringComparison.OrdinalIgnoreCase) ||
                         tok.StartsWith("HUP", StringComparison.OrdinalIgnoreCase);

            // Numbers are extracted once, before the branch, from the cut segment.
            List<double> nums = ExtractProfileNumbers(src);

            // The box test comes before the HK/HSQ test and returns from inside its branch, so a
            // box name never reaches the five-number rule.
            if (isBox || isRhs)
            {
                if (nums.Count < 2)
                    return false;

                // Support both square/rect naming:
                //   BOX 140 5
                //   BOX 150 140 5
                double aW;
                double bW;
                double tW;

                // Three numbers mean height, width and wall; two mean a square. "BOX 140 5" gives
                // H = Bt = 0.14 m and a 0.005 m wall. Numbers beyond the third are ignored.
                if (nums.Count >= 3)
                {
                    aW = nums[0];
                    bW = nums[1];
                    tW = nums[2];
                }
                else
                {
                    aW = nums[0];
                    bW = nums[0];
                    tW = nums[1];
                }

                double H_m0 = aW / 1000.0;
                double Bt_m0 = bW / 1000.0;
                double Tt_m0 = tW / 1000.0;

                if (H_m0 <= 0.0 || Bt_m0 <= 0.0 || Tt_m0 <= 0.0)
                    return false;
                // The two walls must leave a hollow in both directions; "BOX 140 70" fails because
                // 2×70 is not less than 140.
                if (2.0 * Tt_m0 >= H_m0 || 2.0 * Tt_m0 >= Bt_m0)
                    return false;

                p = new HsqParams
                {
                    Name = src,
                    H = H_m0,
                    Bt = Bt_m0,
                    Tt = Tt_m0,
                    S = Tt_m0,   // box: use uniform wall thickness on both compression-flange webs
                    Bb = Bt_m0,  // box: keep a real positive bottom flange
                    Tb = Tt_m0,  // box: keep a real positive bottom flange
                    C = 0.0,
                    HasPhysicalCantilever = false
                };

                return true;
            }

            if (!isHk && !isHsq)
                return false;

            if (nums.Count < 5)
                return false;

            double H_m = nums[0] / 1000.0;
            double S_m = nums[1] / 1000.0;
            double Tt_m = nums[2] / 1000.0;
            double Bt_m = nums[3] / 1000.0;

            double Tb_m;
            double C_m;

            // For HK, top and bottom flanges share thickness Tt and the fifth number is the
            // cantilever. For HSQ, the fifth number is the bottom flange thickness and there is no
            // cantilever.
            if (isHk)
            {
                Tb_m = Tt_m;
                C_m = nums[4] / 1000.0;
            }
            else // isHsq
            {
                Tb_m = nums[4] / 1000.0;
                C_m = 0.0;
            }
            // This is the width left after removing both cantilevers and S; "HK 400 10 20 300 50"
            // gives 0.3 − 2×0.05 − 0.01 = 0.19 m. It is computed for both families but enforced
            // only for HK, where it must exceed 1e-9.
            double dimChecker = Bt_m - (2 * C_m) - S_m;

            if (H_m <= 0.0 || Bt_m <= 0.0 || S_m <= 0.0 || Tt_m <= 0.0 || Tb_m <= 0.0 || C_m < 0.0)
                return false;

           if (isHk && dimChecker <= 1e-9)
               return false;

            p = new HsqParams
            {
                Name = src,
                H = H_m,
                Bt = Bt_m,
                Tt = Tt_m,

                S = S_m,

                Bb = Bt_m,
                Tb = Tb_m,

                C = C_m,

                // HK has physical cantilevers on top and bottom flanges.
                // HSQ must not be converted into an artificial HK-like split.
                HasPhysicalCantilever = isHk
            };

            return true;
        }

        /// <summary>
        /// Scans for maximal runs of digits, dots and commas, turns commas into dots and parses
        /// each run with the invariant culture; "HEA 12,5x300" yields 12.5 and 300. A run such as
        /// "400,20,12" ends up with several dots, fails to parse and is skipped, as is a run with
        /// no digit. Blank text gives an empty list.
        /// </summary>
        private static List<double> ExtractProfileNumbers(string text)
        {
            var res = new List<double>();
            if (string.IsNullOrWhiteSpace(text))
                return res;

            int i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && !(char.IsDigit(text[i]) || text[i] == '.' || text[i] == ','))
                    i++;

                if (i >= text.Length)
                    break;

                int start = i;
                bool hasDigit = false;
                while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.' || text[i] == ','))
                {
                    if (char.IsDigit(text[i])) hasDigit = true;
                    i++;
                }

                double v;
                if (hasDigit &&
                    double.TryParse(text.Substring(start, i - start).Replace(',', '.'),
                                    NumberStyles.Float,
                                    CultureInfo.InvariantCulture,
                                    out v))
                {
                    res.Add(v);
                }
            }

            return res;
        }

        /// <summary>
        /// Returns the first hit in this order: the full name when it lies in the material's
        /// library; an exact match on each candidate, in candidate order; then, only with loose
        /// matching on, substring and normalized-key matches; a library fallback with a warning;
        /// and finally the database's first section. Each search takes the first match in database
        /// order.
        /// </summary>
        private static Section ResolveStandardSection(SectionDatabase secDb, ExportSection s, FemDesignExportOptions opt)
        {
            // A full name carrying another library's prefix is skipped here, so a concrete bar
            // cannot pick up a steel entry through its full name.
            if (!string.IsNullOrWhiteSpace(s.StandardFullName) &&
                IsSectionNameInExpectedFamily(s.StandardFullName, s.MaterialKindText))
            {
                var exact = secDb.Sections.Section
                    .FirstOrDefault(x => string.Equals(x.Name, s.StandardFullName, StringComparison.OrdinalIgnoreCase));
                if (exact != null)
                    return exact;
            }

            // This throw happens only when the full name did not resolve and no short name exists.
            string sec = (s.StandardName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(sec))
                throw new InvalidOperationException("Could not resolve standard section: <empty StandardName/StandardFullName>");

            var candidates = BuildStandardSectionNameCandidates(sec, s.MaterialKindText);

            for (int i = 0; i < candidates.Count; i++)
            {
                var cand = candidates[i];
                var hit = secDb.Sections.Section
                    .FirstOrDefault(x => string.Equals(x.Name, cand, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit;
            }

            // Substring matching takes the first database name that contains a candidate, so "HEA
            // 180" would also be found inside a longer name such as "HEA 1800".
            if (opt.AllowLooseSectionMatching)
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    var cand = candidates[i];

                    var hit = secDb.Sections.Section
                        .FirstOrDefault(x =>
                            x.Name != null &&
                            x.Name.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);

                    if (hit != null) return hit;
                }

                // This last loose attempt compares keys with spaces, hyphens, underscores and
                // commas removed on both sides, so "HEA 180" and "hea-180" reduce to the same
                // "HEA180".
                string normCand = NormalizeSectionKey(sec);

                var hit2 = secDb.Sections.Section
                    .FirstOrDefault(x =>
                        x.Name != null &&
                        NormalizeSectionKey(x.Name).IndexOf(normCand, StringComparison.OrdinalIgnoreCase) >= 0);

                if (hit2 != null) return hit2;
            }

            // Reached when nothing matched. The warning names both the requested section and the
            // substitute.
            var familyFallback = FindFamilyFallbackSection(secDb, s.MaterialKindText);
            if (familyFallback != null)
            {
                if (opt != null)
                    opt.AddWarning(
                        "FEM-Design section '" + (sec ?? string.Empty) + "' was not found in the " +
                        GetFemDesignSectionLibraryName(s.MaterialKindText) +
                        " library. Fallback section '" + familyFallback.Name + "' was used.");

                return familyFallback;
            }

            // Used only when the material's library has no entries; it takes the first section of
            // any library, and no warning is added.
            var first = secDb.Sections.Section.FirstOrDefault();
            if (first != null) return first;

            throw new InvalidOperationException("Section database is empty.");
        }

        /// <summary>
        /// Candidates run from the literal input to the most rewritten form, and the resolver's
        /// first-hit loops make this order the priority. For "HEA180" in steel the list is
        /// "HEA180", "HEA 180", "Steel sections, HEA, HEA 180" and "Steel sections, HEA, HEA180";
        /// the space-free form equals the input and is dropped as a duplicate.
        /// </summary>
        private static List<string> BuildStandardSectionNameCandidates(string input, string materialKindText)
        {
            var res = new List<string>();

            // 0) exactly as provided
            string s0 = input.Trim();
            AddUnique(res, s0);

            // 1) HEA180 -> HEA 180
            //    IPE200 -> IPE 200
            //    SHS150x3 -> SHS 150x3
            string s1 = InsertSpaceBetweenLettersAndDigits(s0);
            AddUnique(res, s1);

            // 2) remove all spaces
            string s2 = RemoveSpaces(s0);
            AddUnique(res, s2);

            // Try the material's native FEM-Design library.
            var libraries = BuildFemDesignSectionLibraryOrder(materialKindText);
            for (int li = 0; li < libraries.Count; li++)
                AddMaterialLibrarySectionCandidates(res, libraries[li], s1, s2);

            return res;
        }

        /// <summary>
        /// Returns a one-entry list holding the material's library name; the caller loops over it,
        /// and list order sets the order of the library-prefixed candidates.
        /// </summary>
        private static List<string> BuildFemDesignSectionLibraryOrder(string materialKindText)
        {
            var libs = new List<string>();
            AddUnique(libs, GetFemDesignSectionLibraryName(materialKindText));
            return libs;
        }

        /// <summary>
        /// Adds "Library, Category, Size" forms for the circle, rectangle and series-size readings
        /// of the name. Each parser is tried on the spaced spelling first and the compact one
        /// second, and the first that succeeds supplies the numbers.
        /// </summary>
        private static void AddMaterialLibrarySectionCandidates(List<string> res, string libraryName, string spaced, string compact)
        {
            if (string.IsNullOrWhiteSpace(libraryName))
                return;

            // Circle sections are entered in FEM-Design as D + diameter.
            // This catches parametric section names returned by the database, e.g.
            // "CIR42, Circle sections, CIR42", and older Timber/Concrete labels.
            double diameterMm;
            if (TryParseCircleSectionName(spaced, out diameterMm) ||
                TryParseCircleSectionName(compact, out diameterMm))
            {
                string ds = FormatMm(diameterMm);
                AddUnique(res, string.Format("{0}, Circle, D {1}", libraryName, ds));
                AddUnique(res, string.Format("{0}, Circle, {1}", libraryName, ds));
                AddUnique(res, string.Format("{0}, Circle, Circle {1}", libraryName, ds));
            }

            // Rectangle sections are entered in FEM-Design as b x h.
            double bMmTmp;
            double hMmTmp;
            // Any x in the name counts as a rectangle hint, so "SHS150x3" also adds "Steel
            // sections, Rectangle, 150x3" and its swapped form "3x150".
            if (TryParseRectangleSectionName(spaced, out bMmTmp, out hMmTmp) ||
                TryParseRectangleSectionName(compact, out bMmTmp, out hMmTmp))
            {
                string bs = FormatMm(bMmTmp);
                string hs = FormatMm(hMmTmp);
                AddUnique(res, string.Format("{0}, Rectangle, {1}x{2}", libraryName, bs, hs));
                AddUnique(res, string.Format("{0}, Rectangle, {2}x{1}", libraryName, bs, hs));
            }

            string series;
            string name;

            // From "HEA 180" this adds "Steel sections, HEA, HEA 180" and the unspaced "Steel
            // sections, HEA, HEA180".
            if (TrySplitSeriesAndSize(spaced, out series, out name))
            {
                AddUnique(res, string.Format("{0}, {1}, {2}", libraryName, series, name));

                string none = RemoveSpaces(name);
                AddUnique(res, string.Format("{0}, {1}, {2}", libraryName, series, none));
            }

            // From the compact spelling the size is re-spaced, covering input whose internal
            // spaces were removed.
            if (TrySplitSeriesAndSize(compact, out series, out name))
            {
                string spacedName = InsertSpaceBetweenLettersAndDigits(name);
                AddUnique(res, string.Format("{0}, {1}, {2}", libraryName, series, spacedName));
                AddUnique(res, string.Format("{0}, {1}, {2}", libraryName, series, name));
            }
        }

        /// <summary>
        /// A name qualifies if its key contains CIRCLE or starts with D. The first number is the
        /// diameter in millimetres, so "D 42" gives 42; a zero diameter fails.
        /// </summary>
        private static bool TryParseCircleSectionName(string raw, out double diameterMm)
        {
            diameterMm = 0.0;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string key = NormalizeSectionKey(raw);
            if (key.IndexOf("CIRCLE", StringComparison.OrdinalIgnoreCase) < 0 &&
                !key.StartsWith("D", StringComparison.OrdinalIgnoreCase))
                return false;

            var nums = ExtractProfileNumbers(raw);
            if (nums.Count < 1)
                return false;

            diameterMm = nums[0];
            return diameterMm > 0.0;
        }

        /// <summary>
        /// A name qualifies by RECTANGLE or RECT in its key, or by any x, X or × character. The
        /// first two numbers are width and height in millimetres and must both be positive; later
        /// numbers are ignored.
        /// </summary>
        private static bool TryParseRectangleSectionName(string raw, out double bMm, out double hMm)
        {
            bMm = 0.0;
            hMm = 0.0;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string key = NormalizeSectionKey(raw);
            if (key.IndexOf("RECTANGLE", StringComparison.OrdinalIgnoreCase) < 0 &&
                key.IndexOf("RECT", StringComparison.OrdinalIgnoreCase) < 0 &&
                raw.IndexOf('x') < 0 && raw.IndexOf('X') < 0 && raw.IndexOf('×') < 0)
                return false;

            var nums = ExtractProfileNumbers(raw);
            if (nums.Count < 2)
                return false;

            bMm = nums[0];
            hMm = nums[1];
            return bMm > 0.0 && hMm > 0.0;
        }

        /// <summary>
        /// Values within 1e-6 of a whole number print without decimals; others print with up to
        /// three decimals. So 42.0000001 gives "42", 12.5 gives "12.5" and 12.34567 gives "12.346".
        /// </summary>
        private static string FormatMm(double value)
        {
            double r = Math.Round(value, 6);
            if (Math.Abs(r - Math.Round(r)) < 1e-6)
                return Math.Round(r).ToString("0", CultureInfo.InvariantCulture);
            return r.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The series is the leading run of letters, underscores and hyphens, with trailing hyphens
        /// and underscores trimmed. The name is the series, a space and the rest, so "HEA-180"
        /// gives series "HEA" and name "HEA 180". Input starting with a digit fails; input with no
        /// rest returns the series as both outputs.
        /// </summary>
        private static bool TrySplitSeriesAndSize(string s, out string series, out string name)
        {
            series = null;
            name = null;
            if (string.IsNullOrWhiteSpace(s))
                return false;

            int i = 0;
            while (i < s.Length && (char.IsLetter(s[i]) || s[i] == '_' || s[i] == '-'))
                i++;

            if (i <= 0)
                return false;

            series = s.Substring(0, i).Trim().TrimEnd('-', '_');
            string rest = s.Substring(i).Trim();

            if (string.IsNullOrWhiteSpace(rest))
            {
                name = series;
                return true;
            }

            name = (series + " " + rest).Trim();
            return true;
        }

        /// <summary>
        /// Puts a space before every digit that directly follows a letter, but never between a
        /// digit and a following letter. Because x is a letter, "SHS150x3" becomes "SHS 150x 3". A
        /// space is not added where one already precedes the digit.
        /// </summary>
        private static string InsertSpaceBetweenLettersAndDigits(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return s;

            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];

                if (i > 0)
                {
                    char prev = s[i - 1];
                    if (char.IsDigit(ch) && char.IsLetter(prev))
                    {
                        if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                            sb.Append(' ');
                    }
                }

                sb.Append(ch);
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Strips only spaces, tabs, CR and LF characters; blank input, including null, comes back
        /// unchanged.
        /// </summary>
        private static string RemoveSpaces(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return s;

            return new string(s.Where(ch =>
                ch != ' ' &&
                ch != '\t' &&
                ch != '\r' &&
                ch != '\n').ToArray());
        }

        /// <summary>
        /// Builds the key used for loose and diagnostic matching: uppercase, with whitespace,
        /// hyphens, underscores and commas removed. "Steel sections, HEA, HEA 180" becomes
        /// "STEELSECTIONSHEAHEA180".
        /// </summary>
        private static string NormalizeSectionKey(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return "";

            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n' || ch == '-' || ch == '_' || ch == ',')
                    continue;
                sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs a case-insensitive linear check that keeps first-insertion order and silently drops
        /// blank values.
        /// </summary>
        private static void AddUnique(List<string> list, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase))
                    return;

            list.Add(value);
        }

        /// <summary>
        /// Maps the material to one of three library prefixes. Any kind not recognised as concrete
        /// or timber, including an unknown custom kind, lands in the steel library.
        /// </summary>
        private static string GetFemDesignSectionLibraryName(string materialKindText)
        {
            string kind = NormalizeMaterialKindForFemDesign(materialKindText, null);

            if (kind.Equals("Concrete", StringComparison.OrdinalIgnoreCase))
                return "Concrete sections";

            if (kind.Equals("Timber", StringComparison.OrdinalIgnoreCase) ||
                kind.Equals("Wood", StringComparison.OrdinalIgnoreCase))
                return "Timber sections";

            return "Steel sections";
        }

        /// <summary>
        /// Runs substring tests over kind and name together, in the order concrete, timber, steel,
        /// so text matching several families takes the first. Short tokens such as "GL" and "Tre"
        /// match anywhere in the text. An unmatched non-empty kind is returned trimmed as given;
        /// empty input gives Steel.
        /// </summary>
        private static string NormalizeMaterialKindForFemDesign(string materialKindText, string materialName)
        {
            string kind = (materialKindText ?? string.Empty).Trim();
            string name = (materialName ?? string.Empty).Trim();
            string combined = (kind + " " + name).Trim();

            if (combined.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Betong", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Concrete";

            if (combined.IndexOf("Timber", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Wood", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Tre", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("GL", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Timber";

            if (combined.IndexOf("Steel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Stål", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("S355", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("S420", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Steel";

            if (!string.IsNullOrWhiteSpace(kind))
                return kind;

            return "Steel";
        }

        /// <summary>
        /// Names without the " sections," marker are accepted as they are. Names with it must begin
        /// with the expected library followed by a comma.
        /// </summary>
        private static bool IsSectionNameInExpectedFamily(string sectionName, string materialKindText)
        {
            if (string.IsNullOrWhiteSpace(sectionName))
                return false;

            string library = GetFemDesignSectionLibraryName(materialKindText);
            if (sectionName.IndexOf(" sections,", StringComparison.OrdinalIgnoreCase) < 0)
                return true; // unknown naming convention; do not reject

            return sectionName.StartsWith(library + ",", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Searches only sections whose names begin with the library prefix, preferring the first
        /// one whose name contains a token, with tokens tried in listed order (for steel, any HEA
        /// before any IPE before any HEB). Otherwise it takes the library's first section. It
        /// returns null when the database or its list is null or the library has no entries.
        /// </summary>
        private static Section FindFamilyFallbackSection(SectionDatabase secDb, string materialKindText)
        {
            if (secDb == null || secDb.Sections == null || secDb.Sections.Section == null)
                return null;

            string library = GetFemDesignSectionLibraryName(materialKindText);
            var all = secDb.Sections.Section;
            string[] tokens;

            if (library.Equals("Concrete sections", StringComparison.OrdinalIgnoreCase))
                tokens = new[] { "Rectangle", "Circle" };
            else if (library.Equals("Timber sections", StringComparison.OrdinalIgnoreCase))
                tokens = new[] { "Rectangle", "Rectangular" };
            else
                tokens = new[] { "HEA", "IPE", "HEB" };

            for (int ti = 0; ti < tokens.Length; ti++)
            {
                string token = tokens[ti];
                var hit = all.FirstOrDefault(x =>
                    x != null &&
                    x.Name != null &&
                    x.Name.StartsWith(library + ",", StringComparison.OrdinalIgnoreCase) &&
                    x.Name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
                if (hit != null)
                    return hit;
            }

            return all.FirstOrDefault(x =>
                x != null &&
                x.Name != null &&
                x.Name.StartsWith(library + ",", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Any exception from the first constructor call starts the fallback, whatever its cause.
        /// </summary>
        private static Beam CreateBeamWithFamilyFallback(LineEdge edge, Material material, Section section, SectionDatabase secDb, ExportBar bar, FemDesignExportOptions opt)
        {
            try
            {
                // Use the constructor with explicit default support conditions.
                // FEM-Design may reject certain derived section names
                // (e.g. some HEA/steel variants) while accepting other valid sections from
                // the same library. In that case keep the geometry but fall back to a safe
                // family section instead of aborting the whole export.
                return new Beam(
                    edge,
                    material,
                    section,
                    null,
                    null,
                    null,
                    null,
                    "B");
            }
            catch (Exception ex)
            {
                // The fallback library is derived from the bar's material kind and name, not from
                // the rejected section; with no bar the steel library is used.
                Section fallback = FindFamilyFallbackSection(secDb, bar == null ? null : NormalizeMaterialKindForFemDesign(bar.MaterialKindText, bar.MaterialName));
                // With no fallback, or when the fallback is the same object as the rejected
                // section, the original exception is rethrown with its stack. An exception from
                // the retry propagates unchanged.
                if (fallback != null && !ReferenceEquals(fallback, section))
                {
                    if (opt != null)
                        opt.AddWarning(
                            "FEM-Design rejected section '" + (section == null ? string.Empty : section.Name) +
                            "' for material '" + (bar == null ? string.Empty : bar.MaterialName) +
                            "'. Fallback section '" + fallback.Name + "' was used. Details: " + ex.Message);

                    return new Beam(
                        edge,
                        material,
                        fallback,
                        null,
                        null,
                        null,
                        null,
                        "B");
                }

                throw;
            }
        }

        /// <summary>
        /// Builds a multi-line error text. It lists the full name and the resolver's candidates
        /// under "Tried:", then at most 12 database names whose normalized key contains the
        /// normalized short name. With a blank short name the close-match scan is skipped.
        /// </summary>
        private static string BuildSectionNotFoundDiagnostic(SectionDatabase secDb, ExportSection s)
        {
            string sec = (s.StandardName ?? "").Trim();
            string full = (s.StandardFullName ?? "").Trim();

            var cands = new List<string>();
            if (!string.IsNullOrWhiteSpace(full))
                cands.Add(full);

            if (!string.IsNullOrWhiteSpace(sec))
                cands.AddRange(BuildStandardSectionNameCandidates(sec, s.MaterialKindText));

            var close = new List<string>();
            string normTarget = NormalizeSectionKey(sec);

            if (!string.IsNullOrWhiteSpace(normTarget))
            {
                foreach (var x in secDb.Sections.Section)
                {
                    if (x == null || string.IsNullOrWhiteSpace(x.Name))
                        continue;

                    string normName = NormalizeSectionKey(x.Name);
                    if (normName.IndexOf(normTarget, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        close.Add(x.Name);
                        if (close.Count >= 12)
                            break;
                    }
                }
            }

            string msg = "Could not resolve standard section: " + (string.IsNullOrWhiteSpace(sec) ? "<empty>" : sec);
            msg += Environment.NewLine + "Tried:";
            for (int i = 0; i < cands.Count; i++)
                msg += Environment.NewLine + "  - " + cands[i];

            if (close.Count > 0)
            {
                msg += Environment.NewLine + "Close matches in DB:";
                for (int i = 0; i < close.Count; i++)
                    msg += Environment.NewLine + "  * " + close[i];
            }
            else
            {
                msg += Environment.NewLine + "No close matches found. Verify the section DB contains this family/size.";
            }

            return msg;
        }

        /// <summary>
        /// Files every custom section under the steel library. HATT shares the HSQ category, and a
        /// type whose parameter object is null becomes "Steel sections, HSQ, CustomSection".
        /// </summary>
        private static string BuildCustomFullName(ExportSection s)
        {
            string family = "Steel sections";

            string cat;
            string name;

            if (s.CustomType == CustomSectionType.HSQ && s.Hsq != null)
            {
                cat = "HSQ";
                name = s.Hsq.Name;
            }
            else if (s.CustomType == CustomSectionType.HATT && s.Hatt != null)
            {
                cat = "HSQ";
                name = s.Hatt.Name;
            }
            else if (s.CustomType == CustomSectionType.WELDED_I && s.WeldedI != null)
            {
                cat = "Welded";
                name = s.WeldedI.Name;
            }
            else if (s.CustomType == CustomSectionType.PLATE && s.Plate != null)
            {
                cat = "PLATE";
                name = s.Plate.Name;
            }
            else
            {
                cat = "HSQ";
                name = "CustomSection";
            }

            return string.Format("{0}, {1}, {2}", family, cat, name);
        }

        /// <summary>
        /// Copies the base database into the output folder under its own file name, overwriting any
        /// earlier copy, so later writes go to the copy rather than the base file.
        /// </summary>
        private static string PrepareWorkingSectionsDatabase(string baseDbPath, string outputDir)
        {
            string workingPath = Path.Combine(outputDir, Path.GetFileName(baseDbPath));
            File.Copy(baseDbPath, workingPath, true);
            return workingPath;
        }

        /// <summary>
        /// A blank path and a missing file raise different exceptions, each naming the option in
        /// its message.
        /// </summary>
        private static void EnsureFileExists(string path, string optionName)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException(optionName + " is empty.");
            if (!File.Exists(path))
                throw new FileNotFoundException(optionName + " not found: " + path, path);
        }

        /// <summary>
        /// Looks up the bar and both end nodes in the cache maps; any blank id or missing entry
        /// returns false. Nodes (0,0,0) and (3,4,0) give L = 5 and dir (0.6, 0.8, 0).
        /// </summary>
        private static bool TryResolveBarAxis(
    string barId,
    out global::FemDesign.Geometry.Point3d p0,
    out global::FemDesign.Geometry.Point3d p1,
    out global::FemDesign.Geometry.Vector3d dir,
    out double L,
    ref AxisCache a)
        {
            p0 = p1 = null;
            dir = null;
            L = 0.0;

            if (string.IsNullOrWhiteSpace(barId))
                return false;

            ExportBar bar;
            if (!a.barById.TryGetValue(barId, out bar) || bar == null)
                return false;

            if (string.IsNullOrWhiteSpace(bar.StartNodeId) || string.IsNullOrWhiteSpace(bar.EndNodeId))
                return false;

            ExportNode n0;
            if (!a.nodeById.TryGetValue(bar.StartNodeId, out n0) || n0 == null)
                return false;

            ExportNode n1;
            if (!a.nodeById.TryGetValue(bar.EndNodeId, out n1) || n1 == null)
                return false;

            p0 = new global::FemDesign.Geometry.Point3d(n0.X, n0.Y, n0.Z);
            p1 = new global::FemDesign.Geometry.Point3d(n1.X, n1.Y, n1.Z);

            var d = p1 - p0;
            L = d.Length();
            // A bar shorter than 1e-9 returns false with p0 and p1 already set but dir still null;
            // this check also keeps the division below away from zero.
            if (L <= 1e-9)
                return false;

            dir = new global::FemDesign.Geometry.Vector3d(d.X / L, d.Y / L, d.Z / L);
            return true;
        }

        /// <summary>
        /// With a unit direction, xAlong is a distance in model units; start (1,0,0), dir (0,1,0)
        /// and xAlong 2 give (1,2,0).
        /// </summary>
        internal static global::FemDesign.Geometry.Point3d AddScaled(global::FemDesign.Geometry.Point3d start, global::FemDesign.Geometry.Vector3d dir, double xAlong)
        {
            return new global::FemDesign.Geometry.Point3d(
                start.X + dir.X * xAlong,
                start.Y + dir.Y * xAlong,
                start.Z + dir.Z * xAlong);
        }

        internal static double Dot(global::FemDesign.Geometry.Vector3d a, global::FemDesign.Geometry.Vector3d b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        /// <summary>
        /// Computes the right-handed cross product: x cross y gives z. The result is perpendicular
        /// to both inputs and zero for parallel ones.
        /// </summary>
        internal static global::FemDesign.Geometry.Vector3d Cross(global::FemDesign.Geometry.Vector3d a, global::FemDesign.Geometry.Vector3d b)
        {
            return new global::FemDesign.Geometry.Vector3d(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// A vector with length at most 1e-12 comes back as the zero vector instead of being
        /// divided by a near-zero length, so callers must check for that case.
        /// </summary>
        internal static global::FemDesign.Geometry.Vector3d Normalize(global::FemDesign.Geometry.Vector3d v)
        {
            var len = Math.Sqrt(Dot(v, v));
            if (len <= 1e-12)
                return new global::FemDesign.Geometry.Vector3d(0,0,0);
            return new global::FemDesign.Geometry.Vector3d(v.X / len, v.Y / len, v.Z / len);
        }
    }
}
