/*
 * Turns loosely shaped profile data into section parameter objects in metres, and reads load cases
 * and load combinations from a snapshot object. Profile data arrives in two forms. One is objects
 * or table rows carrying millimetre properties, looked up under several alternative property
 * names. The other is free-text names such as "2 C35, OPPI 300*300*15*10", which are cut to the
 * part after the last comma not followed by a digit, normalised, matched on a prefix and split
 * into numbers by ExtractProfileNumbers. Each reader divides by 1000, fills defaults for optional
 * dimensions and signals a missing value or a failed shape check with null or false. The HSQ
 * readers fall back to name parsing when core dimensions are missing, and NormalizeProfileName and
 * FindReferencedProfileByName join a series column with a profile column and look up the matching
 * referenced profile.
 */
using IxneLia.Common;
using FemBeam.TemporaryStructures;
using FemBeam.CoreModel;
using FemBeam.Design;
using Newtonsoft.Json;
using ZennoDor.SectionLibrary;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Data;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider, INotifyPropertyChanged
    {
        // =====================================================================
        // TEKLA-LIGNENDE PROFIL/NAVN-NORMALISERING
        // =====================================================================
        // Tekla Excel-ark inneholder gjerne Profile=IPE og ProfileName_1=300 eller
        // Profile=HEB og ProfileName_1=240. Programmet skal derfor kunne
        // lese bÍde komplett profilnavn og serieprofil + separat profil-kode.

        private IxneLia.Common.WeldedIParams ReadWeldedIParamsFromProfileObject(object source, string preferredName)
        {
            if (source == null)
                return null;

            // Opp_* er millimeter; resultatet lagres i meter.
            double? hMm = GetDouble(source, "Opp_H_mm", "OppH_mm");
            double? bMm = GetDouble(source, "Opp_B_mm", "OppB_mm");
            // Top and bottom flange widths fall back to the common Opp_B_mm width, so a symmetric
            // profile needs only one width; if neither a specific nor the common width exists, the
            // section is rejected below.
            double? btMm = GetDouble(source, "Opp_BTop_mm", "Opp_Bt_mm", "OppTopFlangeWidth_mm") ?? bMm;
            double? bbMm = GetDouble(source, "Opp_BBottom_mm", "Opp_Bb_mm", "OppBottomFlangeWidth_mm") ?? bMm;
            double? tfMm = GetDouble(source, "Opp_Tf_mm", "OppTf_mm");
            double? twMm = GetDouble(source, "Opp_Tw_mm", "OppTw_mm");
            // The root radius is optional; a missing or negative value ends up as 0 through the
            // Math.Max clamp in the result.
            double? rMm = GetDouble(source, "Opp_R_mm", "OppR_mm", "RootRadius_mm");

            if (hMm == null || btMm == null || bbMm == null || tfMm == null || twMm == null)
                return null;

            if (hMm.Value <= 0 || btMm.Value <= 0 || bbMm.Value <= 0 || tfMm.Value <= 0 || twMm.Value <= 0)
                return null;

            // Two flanges must leave room for a web: with H = 300 and Tf = 150 the flanges would
            // fill the whole height, so 2·Tf ≥ H is rejected.
            if (2 * tfMm.Value >= hMm.Value)
                return null;

            // The web must be narrower than the narrower flange: with BTop = 300, BBottom = 200
            // and Tw = 200 the section is rejected.
            if (twMm.Value >= Math.Min(btMm.Value, bbMm.Value))
                return null;

            // An explicit name wins; only a blank or null preferredName falls back to the object's
            // own profile text, and to "WeldedI" when that is also missing.
            string useName = (preferredName ?? string.Empty).Trim();
            if (useName.Length == 0)
                useName = (GetString(source, "Profile", "Profil", "Name", "SectionName") ?? "WeldedI").Trim();

            // All dimensions are converted from mm to m, and B is the larger flange width. For
            // example, BTop 300 and BBottom 400 mm give B = 0.4 m, BTop = 0.3 m and BBottom = 0.4
            // m.
            return new IxneLia.Common.WeldedIParams
            {
                Name = useName,
                H = hMm.Value / 1000.0,
                B = Math.Max(btMm.Value, bbMm.Value) / 1000.0,
                BTop = btMm.Value / 1000.0,
                BBottom = bbMm.Value / 1000.0,
                Tf = tfMm.Value / 1000.0,
                Tw = twMm.Value / 1000.0,
                R = Math.Max(0.0, rMm ?? 0.0) / 1000.0
            };
        }

        private IxneLia.Common.PlateParams ReadPlateParamsFromProfileObject(object source, string preferredName)
        {
            if (source == null)
                return null;

            // Opp_PLATE / PLATE-profiler: Opp_H_mm er platehÝyde/hÝyde og Opp_B_mm er tykkelse.
            // I FemBeam lagres T som platetykkelse, og H som platehÝyde.
            double? hMm = GetDouble(source, "Opp_H_mm", "OppH_mm");
            double? bMm = GetDouble(source, "Opp_B_mm", "OppB_mm");

            if (hMm == null || bMm == null || hMm.Value <= 0.0 || bMm.Value <= 0.0)
                return null;

            string useName = (preferredName ?? string.Empty).Trim();
            if (useName.Length == 0)
                useName = "Plate";

            // Example: Opp_H_mm = 400 and Opp_B_mm = 15 give H = 0.4 m and T = 0.015 m, named
            // "Plate" when no preferred name is given.
            return new IxneLia.Common.PlateParams
            {
                Name = useName,
                H = hMm.Value / 1000.0,
                T = bMm.Value / 1000.0
            };
        }

        /// <summary>
        /// Reads a welded closed box or, when isHk is true, an HK section with its own web
        /// thickness and cantilever length from the Opp_* keys; top and bottom flanges always get
        /// the same width and thickness.
        /// </summary>
        private IxneLia.Common.HsqParams ReadBoxOrHkParamsFromProfileObject(object source, string preferredName, bool isHk)
        {
            if (source == null)
                return null;

            // Opp_* er millimeter.
            //  Opp_B_mm = bredde, Opp_H_mm = hÝyde,
            //  Opp_T_mm = toppflens = bunnflens,
            //  Opp_Tw_mm = steg (kun HK), Opp_C_mm = kraglengde (kun HK).
            // For lukket boks brukes Opp_T_mm ogsÍ som steg-tykkelse.
            double? hMm = GetDouble(source, "Opp_H_mm", "OppH_mm");
            double? btMm = GetDouble(source, "Opp_B_mm", "OppB_mm");
            double? btfMm = GetDouble(source, "Opp_T_mm", "OppT_mm");
            // For a box, the web thickness is the flange thickness T; only HK reads a separate
            // Opp_Tw_mm, which is then required.
            double? stMm = isHk
                ? GetDouble(source, "Opp_Tw_mm", "OppTw_mm")
                : btfMm;
            // The cantilever is optional even for HK: a missing Opp_C_mm passes the null check
            // below and becomes C = 0 through the ?? in the result.
            double? cMm = isHk
                ? GetDouble(source, "Opp_C_mm", "OppC_mm")
                : 0.0;

            if (hMm == null || btMm == null || btfMm == null || stMm == null)
                return null;

            if (hMm.Value <= 0 || btMm.Value <= 0 || btfMm.Value <= 0 || stMm.Value <= 0)
                return null;

            string useName = (preferredName ?? string.Empty).Trim();
            if (useName.Length == 0)
                useName = isHk ? "WeldedHK" : "WeldedBox";

            // Example HK with H 600, B 400, T 20, Tw 12 and C 50 mm gives H 0.6, Bt = Bb 0.4, Tt =
            // Tb 0.02, S 0.012 and C 0.05 m, with HasPhysicalCantilever true. A box gets S = Tt
            // and C = 0.
            return new IxneLia.Common.HsqParams
            {
                Name = useName,
                H = hMm.Value / 1000.0,
                Bt = btMm.Value / 1000.0,
                Tt = btfMm.Value / 1000.0,
                S = stMm.Value / 1000.0,
                Bb = btMm.Value / 1000.0,
                Tb = btfMm.Value / 1000.0,
                C = Math.Max(0.0, cMm ?? 0.0) / 1000.0,
                HasPhysicalCantilever = isHk
            };
        }

        private static bool TryParseOppIOrPlateSection(string raw, out IxneLia.Common.ExportSection section)
        {
            section = null;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            IxneLia.Common.WeldedIParams weldedI;
            if (TryParseWeldedIParamsFromName(raw, out weldedI))
            {
                section = new IxneLia.Common.ExportSection
                {
                    IsCustom = true,
                    CustomType = IxneLia.Common.CustomSectionType.WeldedI,
                    StandardName = null,
                    StandardFullName = null,
                    WeldedI = weldedI
                };
                return true;
            }

            IxneLia.Common.PlateParams plate;
            if (TryParsePlateParamsFromName(raw, out plate))
            {
                section = new IxneLia.Common.ExportSection
                {
                    IsCustom = true,
                    CustomType = IxneLia.Common.CustomSectionType.Plate,
                    StandardName = null,
                    StandardFullName = null,
                    Plate = plate
                };
                return true;
            }

            return false;
        }

        private static bool TryParseWeldedIParamsFromName(string raw, out IxneLia.Common.WeldedIParams p)
        {
            p = null;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string t = raw.Trim();

            // MAX kan sende CrossSectionMaterialName i formen "2 C35, OPPI 300*300*15*10".
            // Da skal kun profil-delen etter siste komma parses videre.
            int lastComma = t.LastIndexOf(',');
            // Trace: in "2 C35, OPPI 12,5*10" the last comma is followed by 5, so the search moves
            // to the comma after C35, whose tail starts with a letter, leaving "OPPI 12,5*10".
            // Without an earlier comma, lastComma becomes -1 and the whole text is kept.
            while (lastComma > 0 && lastComma + 1 < t.Length && char.IsDigit(t.Substring(lastComma + 1).TrimStart()[0]))
                lastComma = t.LastIndexOf(',', lastComma - 1); // a comma before a number is a decimal comma or ends the series name
            if (lastComma >= 0 && lastComma + 1 < t.Length)
                t = t.Substring(lastComma + 1).Trim();

            // The prefix test runs on the normalised token, so "Opp_I 300*..." and "opp i 300*..."
            // both start with "OPPI".
            string norm = NormalizeSectionTokenForParametricName(t);
            if (norm.Length == 0)
                return false;

            bool isOppI =
                norm.StartsWith("OPPI", StringComparison.OrdinalIgnoreCase);

            bool isWeldedI =
                norm.StartsWith("WELDEDI", StringComparison.OrdinalIgnoreCase) ||
                norm.StartsWith("OPPSVEISTI", StringComparison.OrdinalIgnoreCase) ||
                norm.StartsWith("BUILTI", StringComparison.OrdinalIgnoreCase) ||
                norm.StartsWith("PLATEI", StringComparison.OrdinalIgnoreCase);

            if (!isOppI && !isWeldedI)
                return false;

            // Numbers come from the trimmed text t rather than from norm; fewer than four numbers
            // rejects the name, and numbers after the fourth are ignored.
            List<double> nums = ExtractProfileNumbers(t);
            if (nums.Count < 4)
                return false;

            // Symmetrisk OPPI/WeldedI: H*B*Tf*Tw i mm, BTop=BBottom=B.
            double hMm = nums[0];
            double bMm = nums[1];
            double tfMm = nums[2];
            double twMm = nums[3];

            if (hMm <= 0 || bMm <= 0 || tfMm <= 0 || twMm <= 0)
                return false;

            // These are the same shape checks as in the object reader, but against the single
            // width B because the name form is symmetric.
            if (2.0 * tfMm >= hMm)
                return false;

            if (twMm >= bMm)
                return false;

            // Example: "OPPI 300*300*15*10" gives H 0.3, B = BTop = BBottom 0.3, Tf 0.015 and Tw
            // 0.01 m. R is 0 because the name carries no radius, and Name keeps the profile part
            // of the text.
            p = new IxneLia.Common.WeldedIParams
            {
                Name = t,
                H = hMm / 1000.0,
                B = bMm / 1000.0,
                BTop = bMm / 1000.0,
                BBottom = bMm / 1000.0,
                Tf = tfMm / 1000.0,
                Tw = twMm / 1000.0,
                R = 0.0
            };

            return true;
        }

        /// <summary>
        /// Parses a plate name such as "Opp_PLATE 400*15" as height*thickness in mm; the first two
        /// numbers are used and any later ones are ignored.
        /// </summary>
        private static bool TryParsePlateParamsFromName(string raw, out IxneLia.Common.PlateParams p)
        {
            p = null;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string t = raw.Trim();

            // MAX kan sende CrossSectionMaterialName i formen "2 C35, Opp_PLATE ...".
            // Da skal kun profil-delen etter siste komma parses videre.
            int lastComma = t.LastIndexOf(',');
            while (lastComma > 0 && lastComma + 1 < t.Length && char.IsDigit(t.Substring(lastComma + 1).TrimStart()[0]))
                lastComma = t.LastIndexOf(',', lastComma - 1); // a comma before a number is a decimal comma or ends the series name
            if (lastComma >= 0 && lastComma + 1 < t.Length)
                t = t.Substring(lastComma + 1).Trim();

            // "Opp_PLATE" normalises to "OPPPLATE"; only the PLATE, PLT and OPPPLATE prefixes are
            // accepted.
            string norm = NormalizeSectionTokenForParametricName(t);
            if (norm.Length == 0)
                return false;

            bool isPlate =
                norm.StartsWith("PLATE", StringComparison.OrdinalIgnoreCase) ||
                norm.StartsWith("PLT", StringComparison.OrdinalIgnoreCase) ||
                norm.StartsWith("OPPPLATE", StringComparison.OrdinalIgnoreCase);

            if (!isPlate)
                return false;

            List<double> nums = ExtractProfileNumbers(t);
            if (nums.Count < 2)
                return false;

            // Plateprofil: Opp_PLATE, 400*15 => H/hÝyde=400, T=15 mm.
            double hMm = nums[0];
            double tMm = nums[1];

            if (hMm <= 0 || tMm <= 0)
                return false;

            // Example: "Opp_PLATE 400*15" gives H 0.4 m and T 0.015 m.
            p = new IxneLia.Common.PlateParams
            {
                Name = t,
                H = hMm / 1000.0,
                T = tMm / 1000.0
            };

            return true;
        }

        /// <summary>
        /// Produces a comparison key: upper case, the part after the last comma not followed by a
        /// digit, × and * turned into X, and every character other than letters, digits, '.' and
        /// ',' dropped. So "2 C35, Opp_I 300*300*15*10" becomes "OPPI300X300X15X10".
        /// </summary>
        private static string NormalizeSectionTokenForParametricName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";

            string t = raw.Trim().ToUpperInvariant();

            // MAX kan sende "2 C35, Opp_I 300*300*15*10".
            // Da skal bare delen etter siste komma tolkes som profilnavn.
            int comma = t.LastIndexOf(',');
            while (comma > 0 && comma + 1 < t.Length && char.IsDigit(t.Substring(comma + 1).TrimStart()[0]))
                comma = t.LastIndexOf(',', comma - 1); // a comma before a number is a decimal comma or ends the series name
            if (comma >= 0 && comma + 1 < t.Length)
                t = t.Substring(comma + 1).Trim();

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char ch in t)
            {
                char c = ch;
                if (c == '×' || c == '*')
                    c = 'X';

                // Underscores, spaces and hyphens disappear here, which is why "Opp_PLATE" and
                // "OPP PLATE" both start with "OPPPLATE".
                if (char.IsLetterOrDigit(c) || c == '.' || c == ',')
                    sb.Append(char.ToUpperInvariant(c));
            }

            return sb.ToString();
        }

        /// <summary>
        /// True only when the trimmed text starts with "HATT", in any letter case.
        /// </summary>
        private static bool LooksLikeHatt(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            return text.Trim().StartsWith("HATT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for a name that starts with or contains "HSQ" or "HK" anywhere, ignoring case, or
        /// that LooksLikeClosedBoxName accepts. So "OPPSVEIST HK 500" and "RHS 200*100*8" both
        /// qualify.
        /// </summary>
        private static bool LooksLikeHsqOrHk(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string t = text.Trim();

            return
                t.StartsWith("HSQ", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("HK", StringComparison.OrdinalIgnoreCase) ||
                t.IndexOf("HSQ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.IndexOf("HK", StringComparison.OrdinalIgnoreCase) >= 0 ||
                LooksLikeClosedBoxName(t);
        }

        /// <summary>
        /// Gjenkjenner parametriske lukkede bokser (OPPBOX, BOX, RHS, SHS, HUP).
        /// WeldedBox og BoxWelded regnes ikke som lukket boks her.
        /// </summary>
        private static bool LooksLikeClosedBoxName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Separators are removed before the prefix test, so "Opp_Box", "OPP-BOX" and "opp box"
            // all become "OPPBOX...".
            string clean = text.Trim().ToUpperInvariant()
                .Replace(" ", "")
                .Replace("_", "")
                .Replace("-", "")
                .Replace("×", "X")
                .Replace("*", "X");

            // Welded boxes are tested first and excluded, since "BOXWELDED" would otherwise pass
            // the "BOX" prefix below.
            if (clean.StartsWith("WELDEDBOX", StringComparison.OrdinalIgnoreCase) ||
                clean.StartsWith("BOXWELDED", StringComparison.OrdinalIgnoreCase))
                return false;

            return
                clean.StartsWith("OPPBOX", StringComparison.OrdinalIgnoreCase) ||
                clean.StartsWith("BOX", StringComparison.OrdinalIgnoreCase) ||
                clean.StartsWith("RHS", StringComparison.OrdinalIgnoreCase) ||
                clean.StartsWith("SHS", StringComparison.OrdinalIgnoreCase) ||
                clean.StartsWith("HUP", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recognises HK by prefix after removing spaces, underscores and hyphens: "Oppsveist HK
        /// 500" becomes "OPPSVEISTHK500" and matches, while a name that merely contains HK further
        /// in does not.
        /// </summary>
        private static bool LooksLikeHk(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string upper = text.Trim().ToUpperInvariant()
                .Replace(" ", "")
                .Replace("_", "")
                .Replace("-", "");

            return upper.StartsWith("HK", StringComparison.OrdinalIgnoreCase) ||
                   upper.StartsWith("OPPSVEISTHK", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads an HSQ/HK section from an object with millimetre properties and falls back to name
        /// parsing when height, top width, top flange or web is missing; bottom width and thickness
        /// default to the top values.
        /// </summary>
        private IxneLia.Common.HsqParams ReadHsqParamsFromProfileObject(object sp)
        {
            if (sp == null)
                return null;

            double? hMm = GetDouble(sp, "H_mm", "Height_mm");
            double? btMm = GetDouble(sp, "Bt_mm", "B_mm", "Width_mm", "TopWidth_mm");
            double? ttMm = GetDouble(sp, "Tt_mm", "Ttf_mm", "Tf_mm", "TopThickness_mm");
            double? stMm = GetDouble(sp, "S_mm", "Tw_mm", "Ts_mm", "WebThickness_mm");
            // B_mm and Tf_mm appear in both the top and the bottom lists, so an object carrying
            // only B_mm and Tf_mm ends up with equal top and bottom flanges.
            double? bbMm = GetDouble(sp, "Bb_mm", "BottomWidth_mm", "B_mm", "Width_mm");
            double? tbMm = GetDouble(sp, "Tb_mm", "Tbf_mm", "BottomThickness_mm", "Tf_mm");
            double? cMm = GetDouble(sp, "C_mm", "Cantilever_mm", "FlangeCantilever_mm");
            string profileText = GetString(sp, "Profile", "Name", "SectionName", "Profil");

            // The name is parsed even when the dimensions are complete, only to supply a
            // cantilever: if C_mm is missing or ≤ 0 and the name gives C = 0.05 m, cMm becomes 50
            // mm.
            HsqParams parsed = TryParseHsqParamsFromName(profileText);
            if ((cMm == null || cMm.Value <= 0) && parsed != null && parsed.C > 0)
                cMm = parsed.C * 1000.0;

            // The section counts as having a cantilever when the name reads as HK or when either
            // source gave a positive cantilever.
            bool isHkCross = LooksLikeHk(profileText) || (cMm != null && cMm.Value > 0);

            if (hMm == null || btMm == null || ttMm == null || stMm == null)
            {
                // This fallback returns whatever the name parser makes, including its own
                // HasPhysicalCantilever or null; isHkCross and the looked-up C are not applied to
                // it.
                return TryParseHsqParamsFromName(profileText);
            }

            double bb = bbMm ?? btMm.Value;
            double tb = tbMm ?? ttMm.Value;

            // Unlike ReadHsqParamsFromRow, a non-positive dimension here yields null without
            // trying the name.
            if (hMm.Value <= 0 || btMm.Value <= 0 || ttMm.Value <= 0 || stMm.Value <= 0 || bb <= 0 || tb <= 0)
                return null;

            return new IxneLia.Common.HsqParams
            {
                Name = string.IsNullOrWhiteSpace(profileText) ? "HSQ" : profileText.Trim(),
                H = hMm.Value / 1000.0,
                Bt = btMm.Value / 1000.0,
                Tt = ttMm.Value / 1000.0,
                S = stMm.Value / 1000.0,
                Bb = bb / 1000.0,
                Tb = tb / 1000.0,
                C = Math.Max(0.0, (cMm ?? 0.0) / 1000.0),
                HasPhysicalCantilever = isHkCross
            };
        }

        /// <summary>
        /// Works like the object reader, except that the name comes from nameText. A null row goes
        /// straight to name parsing, and non-positive dimensions also fall back to the name instead
        /// of returning null.
        /// </summary>
        private IxneLia.Common.HsqParams ReadHsqParamsFromRow(object row, string nameText)
        {
            if (row == null)
                return TryParseHsqParamsFromName(nameText);

            double? hMm = GetDouble(row, "H_mm", "Height_mm");
            double? btMm = GetDouble(row, "Bt_mm", "B_mm", "Width_mm", "TopWidth_mm");
            double? ttMm = GetDouble(row, "Tt_mm", "Ttf_mm", "Tf_mm", "TopThickness_mm");
            double? stMm = GetDouble(row, "S_mm", "Tw_mm", "Ts_mm", "WebThickness_mm");
            double? bbMm = GetDouble(row, "Bb_mm", "BottomWidth_mm", "B_mm", "Width_mm");
            double? tbMm = GetDouble(row, "Tb_mm", "Tbf_mm", "BottomThickness_mm", "Tf_mm");
            double? cMm = GetDouble(row, "C_mm", "Cantilever_mm", "FlangeCantilever_mm");

            HsqParams parsed = TryParseHsqParamsFromName(nameText);
            if ((cMm == null || cMm.Value <= 0) && parsed != null && parsed.C > 0)
                cMm = parsed.C * 1000.0;

            bool isHkCross = LooksLikeHk(nameText) || (cMm != null && cMm.Value > 0);

            if (hMm == null || btMm == null || ttMm == null || stMm == null)
                return TryParseHsqParamsFromName(nameText);

            double bb = bbMm ?? btMm.Value;
            double tb = tbMm ?? ttMm.Value;

            if (hMm.Value <= 0 || btMm.Value <= 0 || ttMm.Value <= 0 || stMm.Value <= 0 || bb <= 0 || tb <= 0)
                return TryParseHsqParamsFromName(nameText);

            return new IxneLia.Common.HsqParams
            {
                Name = string.IsNullOrWhiteSpace(nameText) ? "HSQ" : nameText.Trim(),
                H = hMm.Value / 1000.0,
                Bt = btMm.Value / 1000.0,
                Tt = ttMm.Value / 1000.0,
                S = stMm.Value / 1000.0,
                Bb = bb / 1000.0,
                Tb = tb / 1000.0,
                C = Math.Max(0.0, (cMm ?? 0.0) / 1000.0),
                HasPhysicalCantilever = isHkCross
            };
        }

        /// <summary>
        /// Parses closed boxes and HSQ/HK sections from a name; it returns null for blank text, an
        /// unknown prefix, too few numbers or a failed shape check.
        /// </summary>
        private static IxneLia.Common.HsqParams TryParseHsqParamsFromName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            string t = raw.Trim();

            // MAX kan sende CrossSectionMaterialName i formen "2 C35, HSQ 700*320*25*40*65".
            // Da skal kun profil-delen etter siste komma parses videre.
            int lastComma = t.LastIndexOf(',');
            while (lastComma > 0 && lastComma + 1 < t.Length && char.IsDigit(t.Substring(lastComma + 1).TrimStart()[0]))
                lastComma = t.LastIndexOf(',', lastComma - 1); // a comma before a number is a decimal comma or ends the series name
            if (lastComma >= 0 && lastComma + 1 < t.Length)
                t = t.Substring(lastComma + 1).Trim();

            // Unlike NormalizeSectionTokenForParametricName, this only strips spaces, underscores
            // and hyphens and maps × and * to X; other characters stay, and the prefix tests below
            // are unaffected by them.
            string norm = t.ToUpperInvariant()
                .Replace(" ", "")
                .Replace("_", "")
                .Replace("-", "")
                .Replace("×", "X")
                .Replace("*", "X");

            bool isHk = norm.StartsWith("HK", StringComparison.OrdinalIgnoreCase) || norm.StartsWith("OPPSVEISTHK", StringComparison.OrdinalIgnoreCase);
            bool isHsq = norm.StartsWith("HSQ", StringComparison.OrdinalIgnoreCase) || norm.StartsWith("OPPSVEISTHSQ", StringComparison.OrdinalIgnoreCase);
            bool isBox = (norm.StartsWith("OPPBOX", StringComparison.OrdinalIgnoreCase) || norm.StartsWith("BOX", StringComparison.OrdinalIgnoreCase)) &&
                         !(norm.StartsWith("WELDEDBOX", StringComparison.OrdinalIgnoreCase) || norm.StartsWith("BOXWELDED", StringComparison.OrdinalIgnoreCase));
            bool isRhsShsHup =
                norm.StartsWith("RHS", StringComparison.OrdinalIgnoreCase) ||
                norm.StartsWith("SHS", StringComparison.OrdinalIgnoreCase) ||
                norm.StartsWith("HUP", StringComparison.OrdinalIgnoreCase);

            List<double> nums = ExtractProfileNumbers(t);

            // RHS/SHS/HUP i standard Tekla/MAX-format er H*B*T (eller H*T for kvadratisk).
            // Her brukes H*B*T som eksplisitt lukket boks: Tt=Tb=S=T, Bt=Bb=B og C=0.
            if (isBox || isRhsShsHup)
            {
                // Three numbers are read as H*B*T and two as a square H*T, so "SHS 100*5" gives H
                // = B = 0.1 m and T = 0.005 m. The wall thickness is used for both flanges and the
                // web.
                if (nums.Count < 2)
                    return null;

                double hMm;
                double bMm;
                double tMm;

                if (nums.Count >= 3)
                {
                    hMm = nums[0];
                    bMm = nums[1];
                    tMm = nums[2];
                }
                else
                {
                    hMm = nums[0];
                    bMm = nums[0];
                    tMm = nums[1];
                }

                double h = hMm / 1000.0;
                double b = bMm / 1000.0;
                double tt = tMm / 1000.0;

                if (h <= 0 || b <= 0 || tt <= 0)
                    return null;
                // Two walls must fit in both height and width: "RHS 200*100*50" fails because 2 ×
                // 0.05 ≥ 0.1.
                if (2.0 * tt >= h || 2.0 * tt >= b)
                    return null;

                return new IxneLia.Common.HsqParams
                {
                    Name = t,
                    H = h,
                    Bt = b,
                    Tt = tt,
                    S = tt,
                    Bb = b,
                    Tb = tt,
                    C = 0.0,
                    HasPhysicalCantilever = false
                };
            }

            // Box-like names have already returned above, so only HK and HSQ names get past this
            // point.
            if (!isHk && !isHsq)
                return null;

            if (nums.Count < 5)
                return null;

            // HSQ/HK-sekvens: H*S*Tt*B*(C for HK | Tb for HSQ).
            double hm = nums[0] / 1000.0;
            double sm = nums[1] / 1000.0;
            double ttm = nums[2] / 1000.0;
            double btm = nums[3] / 1000.0;
            double tbm;
            double cm;

            if (isHk)
            {
                // HK: bunnflens lik toppflens, femte tall er kraglengde.
                tbm = ttm;
                cm = nums[4] / 1000.0;
            }
            else
            {
                // HSQ: femte tall er bunnflens, ingen kragarm.
                tbm = nums[4] / 1000.0;
                cm = 0.0;
            }

            if (hm <= 0 || btm <= 0 || sm <= 0 || ttm <= 0 || tbm <= 0 || cm < 0)
                return null;

            // HK needs room between the cantilevers: Bt − 2C − S must exceed 1e-9 m. In the
            // example 0.4 − 0.1 − 0.01 = 0.29 passes, while C = 0.2 with the same widths gives
            // −0.01 and returns null.
            if (isHk && btm - 2.0 * cm - sm <= 1e-9)
                return null;

            // Name-parsed sections always get a bottom width equal to the top width; only the
            // bottom thickness can differ, and only for HSQ.
            return new IxneLia.Common.HsqParams
            {
                Name = t,
                H = hm,
                Bt = btm,
                Tt = ttm,
                S = sm,
                Bb = btm,
                Tb = tbm,
                C = cm,
                HasPhysicalCantilever = isHk
            };
        }

        /// <summary>
        /// Collects every run of digits, '.' and ',' as a number, in order of appearance, parsing
        /// with invariant culture after turning commas into points. "OPPI 300*300*12,5*10" gives
        /// 300, 300, 12.5 and 10, because letters, '*' and 'X' only separate runs.
        /// </summary>
        private static System.Collections.Generic.List<double> ExtractProfileNumbers(string text)
        {
            var result = new System.Collections.Generic.List<double>();
            if (string.IsNullOrWhiteSpace(text))
                return result;

            int i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && !char.IsDigit(text[i]) && text[i] != '.' && text[i] != ',')
                    i++;
                if (i >= text.Length)
                    break;

                int start = i;
                bool hasDigit = false;
                while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.' || text[i] == ','))
                {
                    if (char.IsDigit(text[i]))
                        hasDigit = true;
                    i++;
                }

                // A run without digits, such as a lone ".", is skipped. A run that still fails to
                // parse, like "1.000,5" turned into "1.000.5", is dropped, so later numbers move
                // to lower indexes.
                if (hasDigit)
                {
                    string token = text.Substring(start, i - start).Replace(',', '.');
                    double value;
                    if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        result.Add(value);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads a hat section from millimetre properties; H, Bt, Ttf, Tbf, Ts1 and Ts2 are
        /// required, while Bb, D, C1 and C2 are optional.
        /// </summary>
        private IxneLia.Common.HattParams ReadHattParamsFromProfileObject(object sp)
        {
            if (sp == null)
                return null;

            double? btMm = GetDouble(sp, "Bt_mm");
            double? bbMm = GetDouble(sp, "Bb_mm");
            double? hMm = GetDouble(sp, "H_mm");
            double? dMm = GetDouble(sp, "D_mm");
            double? ttfMm = GetDouble(sp, "Ttf_mm");
            double? tbfMm = GetDouble(sp, "Tbf_mm");
            double? ts1Mm = GetDouble(sp, "Ts1_mm");
            double? ts2Mm = GetDouble(sp, "Ts2_mm");
            double? c1Mm = GetDouble(sp, "C1_mm");
            double? c2Mm = GetDouble(sp, "C2_mm");
            string profileText = GetString(sp, "Profile", "Name", "SectionName");

            if (hMm == null || btMm == null || ttfMm == null || ts1Mm == null || ts2Mm == null || tbfMm == null)
                return null;

            // A missing bottom width is built from the top width and both cantilevers: Bt 300, C1
            // 50 and C2 50 mm give Bb 400 mm = 0.4 m. A missing D, C1 or C2 becomes 0.
            double bb = bbMm ?? (btMm.Value + (c1Mm ?? 0.0) + (c2Mm ?? 0.0));
            return new IxneLia.Common.HattParams
            {
                Name = string.IsNullOrWhiteSpace(profileText) ? "HATT" : profileText.Trim(),
                Bt = btMm.Value / 1000.0,
                Bb = bb / 1000.0,
                H = hMm.Value / 1000.0,
                D = (dMm ?? 0.0) / 1000.0,
                Ttf = ttfMm.Value / 1000.0,
                Tbf = tbfMm.Value / 1000.0,
                Ts1 = ts1Mm.Value / 1000.0,
                Ts2 = ts2Mm.Value / 1000.0,
                C1 = (c1Mm ?? 0.0) / 1000.0,
                C2 = (c2Mm ?? 0.0) / 1000.0
            };
        }

        /// <summary>
        /// Row counterpart of ReadHattParamsFromProfileObject with the same required fields and
        /// defaults; the name comes from nameText, and a null row gives null without any name
        /// parsing.
        /// </summary>
        private IxneLia.Common.HattParams ReadHattParamsFromRow(object row, string nameText)
        {
            if (row == null)
                return null;

            double? btMm = GetDouble(row, "Bt_mm");
            double? bbMm = GetDouble(row, "Bb_mm");
            double? hMm = GetDouble(row, "H_mm");
            double? dMm = GetDouble(row, "D_mm");
            double? ttfMm = GetDouble(row, "Ttf_mm");
            double? tbfMm = GetDouble(row, "Tbf_mm");
            double? ts1Mm = GetDouble(row, "Ts1_mm");
            double? ts2Mm = GetDouble(row, "Ts2_mm");
            double? c1Mm = GetDouble(row, "C1_mm");
            double? c2Mm = GetDouble(row, "C2_mm");

            if (hMm == null || btMm == null || ttfMm == null || ts1Mm == null || ts2Mm == null || tbfMm == null)
                return null;

            double bb = bbMm ?? (btMm.Value + (c1Mm ?? 0.0) + (c2Mm ?? 0.0));
            return new IxneLia.Common.HattParams
            {
                Name = string.IsNullOrWhiteSpace(nameText) ? "HATT" : nameText.Trim(),
                Bt = btMm.Value / 1000.0,
                Bb = bb / 1000.0,
                H = hMm.Value / 1000.0,
                D = (dMm ?? 0.0) / 1000.0,
                Ttf = ttfMm.Value / 1000.0,
                Tbf = tbfMm.Value / 1000.0,
                Ts1 = ts1Mm.Value / 1000.0,
                Ts2 = ts2Mm.Value / 1000.0,
                C1 = (c1Mm ?? 0.0) / 1000.0,
                C2 = (c2Mm ?? 0.0) / 1000.0
            };
        }

        /// <summary>
        /// Returns the first ReferencedProfiles entry whose profile name equals name after
        /// trimming, ignoring case. Null or unnamed entries are skipped, and null is returned when
        /// the list is absent or nothing matches.
        /// </summary>
        private object FindReferencedProfileByName(object dto, string name)
        {
            if (dto == null || string.IsNullOrWhiteSpace(name))
                return null;

            string want = name.Trim();
            var listObj = GetProp(dto, "ReferencedProfiles") as System.Collections.IEnumerable;
            if (listObj == null)
                return null;

            foreach (var item in listObj)
            {
                if (item == null)
                    continue;

                string schemaName = GetString(item, "Profile", "Name", "SectionName", "Profil");
                if (string.IsNullOrWhiteSpace(schemaName))
                    continue;

                if (string.Equals(schemaName.Trim(), want, StringComparison.OrdinalIgnoreCase))
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Bygger Tekla-lignende profilnavn:
        /// IPE + 300   -> IPE 300
        /// HEB + 240   -> HEB 240
        /// HSQ + kode  -> HSQ-kode
        /// </summary>
        private static string NormalizeProfileName(string series, string profile)
        {
            // Cases beyond those listed above: ("IPE", "ipe300") returns "ipe300" unchanged
            // because the cleaned profile already starts with the series, ("", "300") returns
            // "300", and a blank profile returns null whatever the series.
            string s = (series ?? "").Trim();
            string p = (profile ?? "").Trim();
            if (p.Length == 0)
                return null;

            string pUpper = p.ToUpperInvariant();
            string sUpper = s.ToUpperInvariant();

            // Only letters and digits take part in the comparisons, so the series "Opp_I" is
            // matched as "OPPI".
            string sClean = new string(sUpper.Where(char.IsLetterOrDigit).ToArray());
            string pClean = new string(pUpper.Where(char.IsLetterOrDigit).ToArray());

            // Hvis Profile allerede inneholder serien, skal vi bruke Profile alene.
            if (sClean.Length > 0 && pClean.StartsWith(sClean, StringComparison.OrdinalIgnoreCase))
                return p;

            // Spesialprofiler: bind serie og kode sammen med bindestrek.
            if (sClean == "HK" || sClean == "OPPSVEISTHK" ||
                sClean == "HSQ" ||
                sClean == "OPPI" || sClean == "WELDEDI" || sClean == "OPPSVEISTI" ||
                sClean == "OPPBOX" || sClean == "BOX" || sClean == "RHS" || sClean == "SHS" || sClean == "HUP" ||
                sClean == "PLATE" || sClean == "PLT" || sClean == "OPPPLATE")
            {
                // The output keeps the series as written, not its cleaned form: series "Opp_I"
                // with profile "300*300*15*10" gives "Opp_I-300*300*15*10".
                return s + "-" + p;
            }

            // Vanlige serieprofiler: IPE, HEB, HEA osv.
            if (sUpper.Length > 0 && IsAllDigits(p))
                return s + " " + p;

            // Anything else, such as profile "240A" with series "HEB", is returned without the
            // series.
            return p;
        }

        /// <summary>
        /// True only for a non-blank string made entirely of ASCII 0–9; signs, points, spaces and
        /// other digits give false.
        /// </summary>
        private static bool IsAllDigits(string t)
        {
            if (string.IsNullOrWhiteSpace(t))
                return false;
            for (int i = 0; i < t.Length; i++)
            {
                if (t[i] < '0' || t[i] > '9')
                    return false;
            }
            return true;
        }

        // ---------------------------------------------------------------------
        // Lastsaker/lastkombinasjoner fra MAX eller FemBeam-snapshot.
        // ---------------------------------------------------------------------

        private List<IxneLia.Common.ExportLoadCase> ReadLoadCasesFromSnapshot(object dto)
        {
            // Collects load cases from the snapshot's LoadCases sequence. Entries without a Key or
            // Name are skipped, names are trimmed, and duplicate names stay as separate entries;
            // when LoadCases is absent or not enumerable, the list is empty.
            var result = new List<IxneLia.Common.ExportLoadCase>();

            var lcObj = GetProp(dto, "LoadCases") as System.Collections.IEnumerable;
            if (lcObj == null)
                return result;

            foreach (var lc in lcObj)
            {
                if (lc == null) continue;

                string name = GetString(lc, "Key", "Name");
                if (string.IsNullOrWhiteSpace(name)) continue;

                string typeText = GetString(lc, "Type", "CaseType");
                // The type text goes through MapCaseTypeFromString even when it is null or blank.
                IxneLia.Common.ExportLoadCaseType type = MapCaseTypeFromString(typeText);

                result.Add(new IxneLia.Common.ExportLoadCase
                {
                    Name = name.Trim(),
                    Type = type
                });
            }

            return result;
        }

        /// <summary>
        /// MAX/FemBeam-snapshot kan bruke LoadCombinations/Combinations med enten Factors eller
        /// Items/CombinationItems. Her bygges et felles lokalt dto-format.
        /// </summary>
        private List<IxneLia.Common.ExportCombination> ReadCombinationsFromSnapshot(object dto)
        {
            var result = new List<IxneLia.Common.ExportCombination>();
            if (dto == null) return result;

            var raw = GetProp(dto, "LoadCombinations", "Combinations") as System.Collections.IEnumerable;
            if (raw == null) return result;

            foreach (var cObj in raw)
            {
                if (cObj == null) continue;

                // A missing or blank name becomes "Comb", so several unnamed combinations end up
                // sharing that name.
                string name = (GetString(cObj, "Name", "Key", "Id", "Title") ?? "Comb").Trim();
                if (name.Length == 0) name = "Comb";

                var combType = ResolveCombTypeFromSnapshot(cObj, name);

                var ec = new IxneLia.Common.ExportCombination
                {
                    Name = name,
                    Type = combType
                };

                // A Factors/LoadCaseFactors dictionary, when present, is used alone even if it is
                // empty; Items/CombinationItems is then not read.
                var factors = GetProp(cObj, "Factors", "LoadCaseFactors") as System.Collections.IDictionary;
                if (factors != null)
                {
                    foreach (System.Collections.DictionaryEntry de in factors)
                    {
                        if (!(de.Key is string)) continue;
                        string lcName = (string)de.Key;
                        if (string.IsNullOrWhiteSpace(lcName)) continue;

                        double val;
                        try { val = Convert.ToDouble(de.Value, CultureInfo.InvariantCulture); }
                        catch { continue; }

                        ec.Items.Add(new IxneLia.Common.ExportCombItem
                        {
                            LoadCaseName = lcName.Trim(),
                            Factor = val
                        });
                    }
                }
                else
                {
                    var itemsObj = GetProp(cObj, "Items", "CombinationItems") as System.Collections.IEnumerable;
                    if (itemsObj != null)
                    {
                        foreach (var item in itemsObj)
                        {
                            if (item == null) continue;

                            string lcName = (GetString(item, "LoadCaseName", "LoadCase", "Name", "Key") ?? "").Trim();
                            if (lcName.Length == 0) continue;

                            // An item without a readable factor is skipped rather than given a
                            // default.
                            double? factor = GetDouble(item, "Factor", "Value", "Coef");
                            if (factor == null) continue;

                            ec.Items.Add(new IxneLia.Common.ExportCombItem
                            {
                                LoadCaseName = lcName,
                                Factor = factor.Value
                            });
                        }
                    }
                }

                // Combinations that end up with no items are dropped, so a combination with only a
                // name, or with only invalid entries, does not appear in the result.
                if (ec.Items != null && ec.Items.Count > 0)
                    result.Add(ec);
            }

            return result;
        }
    }
}
