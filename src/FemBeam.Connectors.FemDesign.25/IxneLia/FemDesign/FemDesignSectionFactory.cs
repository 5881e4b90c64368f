/*
 * Builds FemDesign custom welded steel sections from parametric export section data by describing
 * each profile as a group of axis-aligned rectangles in the section plane.
 * CreateCustomWeldedSteelSection dispatches on the section's custom type to one region builder.
 * Each builder validates its dimensions, throws InvalidOperationException on bad geometry and lays
 * out its rectangles through RectRegionXY. HK-style box sections with no stored cantilever can
 * take one parsed from the section name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Geometry = FemDesign.Geometry;
using Materials = FemDesign.Materials;
using Sections = FemDesign.Sections;
using IxneLia.Common;

namespace IxneLia.FemDesign
{
    internal static class FemDesignSectionFactory
    {
        /// <summary>
        /// Lays out the section with y measured from the underside of the bottom flange. It has a
        /// bottom flange widened by C1 on the left and C2 on the right, and two webs of thickness
        /// Ts1 and Ts2 at the outer edges of Bt. A top plate of thickness Ttf spans only the clear
        /// width between the webs.
        /// </summary>
        private static Geometry.RegionGroup CreateHattRegionGroupFromFemBeam(HattParams p)
        {
            double H = p.H, Bt = p.Bt, D = p.D;
            double Ttf = p.Ttf, Ts1 = p.Ts1, Ts2 = p.Ts2, C1 = p.C1, C2 = p.C2, Bb = p.Bb, Tbf = p.Tbf;

            // Clear width between the webs: for Bt 0.4 and Ts1 = Ts2 = 0.01 it is 0.38, and the
            // top plate then runs from x -0.19 to 0.19.
            double bt = Bt - (Ts1 + Ts2);
            if (bt <= 0) throw new InvalidOperationException("HATT: BtEff = Bt - (Ts1+Ts2) must be > 0.");

            // Hc is the overall height including the bottom flange, and the top plate's underside
            // sits at Hs = Hc - Ttf.
            double Hc = Tbf + H;
            double Hs = Hc - Ttf;

            // The webs rise from the top of the bottom flange and stop D below the overall top.
            double hw = Hc - D - Tbf;
            if (hw <= 0) throw new InvalidOperationException("HATT: web height must be > 0. Check D/H/Tbf.");

            double x0 = -Bt / 2.0;
            double x1 = Bt / 2.0;
            double bottomLeftX = x0 - C1;
            double bottomRightX = x1 + C2;

            // Bottom flange and the two webs as plain rectangles through RectRegionXY().
            List<Geometry.Region> regs = new List<Geometry.Region>
            {
                RectRegionXY(bottomLeftX, 0.0, bottomRightX - bottomLeftX, Tbf),
                RectRegionXY(x0,          Tbf,  Ts1, hw),
                RectRegionXY(x1 - Ts2,    Tbf,  Ts2, hw)
            };

            // middle element (effective width Bt - (Ts1+Ts2))
            double topX0 = x0 + Ts1;
            regs.Add(RectRegionXY(topX0, Hs, bt, Ttf));

            return new Geometry.RegionGroup(regs);
        }

        public static Sections.Section CreateCustomWeldedSteelSection(ExportSection s)
        {
            if (s is null) throw new ArgumentNullException("s");
            if (!s.IsCustom) throw new ArgumentException("Section is not custom.", "s");

            Geometry.RegionGroup rg;
            string fdUserType;
            string fdSectionName;

            // Each branch needs both the matching type and its parameter object, so a type with
            // null parameters falls through to the exception. Hatt sections get the same user type
            // label as HSQ.
            if (s.CustomType == CustomSectionType.Hsq && s.Hsq != null)
            {
                rg = CreateHSQRegionGroup(s.Hsq);
                fdUserType = "HSQ";
                fdSectionName = s.Hsq.Name;
            }
            else if (s.CustomType == CustomSectionType.Hatt && s.Hatt != null)
            {
                rg = CreateHattRegionGroupFromFemBeam(s.Hatt);
                fdUserType = "HSQ";
                fdSectionName = s.Hatt.Name;
            }
            else if (s.CustomType == CustomSectionType.WeldedI && s.WeldedI != null)
            {
                rg = CreateWeldedIRegionGroup(s.WeldedI);
                fdUserType = "Welded";
                fdSectionName = s.WeldedI.Name;
            }
            else if (s.CustomType == CustomSectionType.Plate && s.Plate != null)
            {
                rg = CreatePlateRegionGroup(s.Plate);
                fdUserType = "PLATE";
                fdSectionName = s.Plate.Name;
            }
            else
            {
                throw new InvalidOperationException("Unknown custom section type or missing parameters.");
            }

            if (rg is null) throw new InvalidOperationException("RegionGroup creation failed (null).");

            // Extra safety: don't allow empty sectionName
            if (string.IsNullOrWhiteSpace(fdSectionName)) fdSectionName = "CUSTOM";

            // All custom types share the steel-welded material type and the same library and group
            // strings; only the user type label and the section name differ.
            return new Sections.Section(
                rg,
                "custom",
                Materials.MaterialTypeEnum.SteelWelded,
                "Steel sections",
                fdUserType,
                fdSectionName);
        }

        private static Geometry.RegionGroup CreateWeldedIRegionGroup(WeldedIParams p)
        {
            if (p is null) throw new ArgumentNullException("p");
            double BTop = p.BTop > 0 ? p.BTop : p.B;
            double BBottom = p.BBottom > 0 ? p.BBottom : p.B;
            double H = p.H;
            double Tf = p.Tf;
            double Tw = p.Tw;
            if (H <= 0 || BTop <= 0 || BBottom <= 0 || Tf <= 0 || Tw <= 0) throw new InvalidOperationException("Welded I dimensions invalid.");

            double hw = H - 2.0 * Tf;
            if (hw <= 1e-9) throw new InvalidOperationException("Welded I web height invalid. Check H/tf.");
            if (Tw >= Math.Min(BTop, BBottom)) throw new InvalidOperationException("Welded I web thickness must be smaller than both flange widths.");

            // Local section coordinates:
            //   X = local width axis
            //   Y = local height/depth axis, centred on the section
            double yBot0 = -0.5 * H;
            // For H 0.5 and Tf 0.02, the bottom flange spans y -0.25 to -0.23, the web -0.23 to
            // 0.23 (hw 0.46), and the top flange 0.23 to 0.25.
            double yBot1 = yBot0 + Tf;
            double yTop1 = 0.5 * H;
            double yTop0 = yTop1 - Tf;
            double xBot0 = -0.5 * BBottom, xBot1 = 0.5 * BBottom;
            double xTop0 = -0.5 * BTop, xTop1 = 0.5 * BTop;
            double xWeb0 = -0.5 * Tw, xWeb1 = 0.5 * Tw;
            return new Geometry.RegionGroup(new List<Geometry.Region>
            {
                RectRegionXY(xBot0, yBot0, xBot1 - xBot0, Tf),
                RectRegionXY(xWeb0, yBot1, Tw, hw),
                RectRegionXY(xTop0, yTop0, xTop1 - xTop0, Tf)
            });
        }

        private static Geometry.RegionGroup CreatePlateRegionGroup(PlateParams p)
        {
            if (p is null) throw new ArgumentNullException("p");
            // The plate width comes from the H parameter and its thickness from T.
            double W = p.H, T = p.T;
            if (W <= 0 || T <= 0) throw new InvalidOperationException("PLATE dimensions invalid.");

            // X = plate thickness, Y = plate width, centred on the origin.
            double x0 = -0.5 * T;
            double y0 = -0.5 * W;
            return new Geometry.RegionGroup(new List<Geometry.Region>
            {
                RectRegionXY(x0, y0, T, W)
            });
        }

        private static Geometry.RegionGroup CreateHSQRegionGroup(HsqParams p)
        {
            if (p is null) throw new ArgumentNullException("p");

            // Only H, the two flange widths and S are checked for being positive here; Tt and Tb
            // enter the web height check below.
            double H = p.H, Bt = p.Bt, Tt = p.Tt, S = p.S, Bb = p.Bb, Tb = p.Tb;
            if (H <= 0 || Bb <= 0 || Bt <= 0 || S <= 0) throw new InvalidOperationException("HSQ/HK dimensions invalid.");

            var regs = new List<Geometry.Region>();

            // Local frame:
            //   X = local section width direction
            //   Y = local section height, measured from the underside of the bottom flange
            double hWeb = H - Tt - Tb;
            if (hWeb <= 1e-9) throw new InvalidOperationException("HSQ/HK web height invalid.");

            double xc = 0.0;

            // Optional cantilever.
            //
            // HSQ profiles normally have Bt == Bb, i.e. no actual cantilever.
            // HK profiles, however, may have Bt > Bb. In that case the top flange
            // is exported as one rectangle covering the full width Bt.
            if (p.HasPhysicalCantilever || p.C > 1e-12 || LooksLikeHkForFactory(p.Name))
            {
                // This branch runs when the parameters flag a cantilever, C is positive, or the
                // name looks like HK. A zero C is then replaced by the value parsed from the name,
                // when one is found.
                double C = Math.Max(0.0, p.C);
                double fallbackHkCantilever;
                if (C <= 1e-12 && TryParseHkCantileverForFactory(p.Name, out fallbackHkCantilever) && fallbackHkCantilever > 0.0)
                    C = fallbackHkCantilever;

                double leftMin = xc - 0.5 * Bt;
                double rightMax = xc + 0.5 * Bt;
                double leftWebMin = xc - 0.5 * Bb;
                double rightWebMax = xc + 0.5 * Bb;
                // The webs must fit inside both flanges, so their outer limits are the overlap of
                // the top and bottom extents, and maxC caps C so both webs of thickness S still
                // fit. For Bt 0.5, Bb 0.4 and S 0.02, the overlap is -0.2 to 0.2 and maxC is 0.18.
                // With C 0.05, the webs then occupy x -0.15 to -0.13 and 0.13 to 0.15.
                double webLeft = Math.Max(leftMin, leftWebMin);
                double webRight = Math.Min(rightMax, rightWebMax);
                double maxC = 0.5 * Math.Max(0.0, webRight - webLeft - 2.0 * S);
                if (maxC > 0 && C > maxC) C = maxC;

                double x1 = webLeft + C;
                double x2 = webRight - C;

                regs.Add(RectRegionXY(-0.5 * Bb, 0.0, Bb, Tb));
                regs.Add(RectRegionXY(x1, Tb, S, hWeb));
                regs.Add(RectRegionXY(x2 - S, Tb, S, hWeb));
                // The top flange covers the full width Bt wherever the webs sit.
                regs.Add(RectRegionXY(leftMin, Tb + hWeb, Bt, Tt));
                return new Geometry.RegionGroup(regs);
            }

            // Bottom flange
            regs.Add(RectRegionXY(-0.5 * Bb, 0.0, Bb, Tb));

            // Webs (two rectangles). Net region = bottom + 2 webs + top
            if (hWeb > 1e-9 && S > 1e-9)
            {
                // Without a cantilever, the webs sit flush with the outer edges of the top flange
                // width Bt.
                regs.Add(RectRegionXY(-0.5 * Bt, Tb, S, hWeb));
                regs.Add(RectRegionXY((0.5 * Bt) - S, Tb, S, hWeb));
            }

            // Top flange
            if (Tt > 1e-9) regs.Add(RectRegionXY(-0.5 * Bt, Tb + hWeb, Bt, Tt));

            // A top flange no thicker than 1e-9 is left out, and the group then holds three
            // rectangles.
            return new Geometry.RegionGroup(regs);
        }

        /// <summary>
        /// The match ignores case, spaces and underscores. A name starting with HK, or containing
        /// the second marker string, counts.
        /// </summary>
        private static bool LooksLikeHkForFactory(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string n = name.Trim().ToUpperInvariant().Replace(" ", "").Replace("_", "");
            return n.StartsWith("HK", StringComparison.OrdinalIgnoreCase) || n.IndexOf("OPPSVEISTHK", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Reads the numbers that follow "HK" in the section name; the fifth number
        // is taken as the cantilever C.
        private static bool TryParseHkCantileverForFactory(string raw, out double c)
        {
            c = 0.0;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            string n = raw.Trim().ToUpperInvariant();
            // Text up to a comma before the HK position is dropped, so a prefixed name keeps only
            // its HK part. ×, * and X then all become the same separator.
            int lastComma = n.LastIndexOf(',', Math.Max(0, n.IndexOf("HK", StringComparison.Ordinal)));
            if (lastComma >= 0 && lastComma + 1 < n.Length) n = n.Substring(lastComma + 1).Trim();
            n = n.Replace(" ", "").Replace("_", "").Replace("×", "X").Replace("*", "X");
            if (!n.StartsWith("HK", StringComparison.OrdinalIgnoreCase)) return false;

            var nums = new List<double>();
            int i = 2;
            // Scans runs of digits, dots and commas as numbers, treating a comma as a decimal
            // point, and skips everything else. For HK 400X20X300X15X50 the numbers are 400, 20,
            // 300, 15 and 50, giving c = 0.05. A run such as 1,2,3 fails to parse and is dropped.
            while (i < n.Length)
            {
                while (i < n.Length && !char.IsDigit(n[i]) && n[i] != '.' && n[i] != ',') i++;
                if (i >= n.Length) break;
                int start = i;
                bool hasDigit = false;
                while (i < n.Length && (char.IsDigit(n[i]) || n[i] == '.' || n[i] == ','))
                {
                    if (char.IsDigit(n[i])) hasDigit = true;
                    i++;
                }
                double v;
                if (hasDigit && double.TryParse(n.Substring(start, i - start).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) nums.Add(v);
            }
            // With fewer than five numbers no cantilever can be read, and c stays 0.
            if (nums.Count < 5) return false;

            // values[4] is in millimetres; C is stored in metres.
            c = nums[4] / 1000.0;
            return c >= 0.0;
        }

        private static Geometry.Region RectRegionXY(double x0, double y0, double lx, double ly)
        {
            // Build an oriented rectangle contour explicitly.
            var p1 = new Geometry.Point3d(x0,      y0,      0.0);
            // The corners run counter-clockwise for positive lx and ly at z = 0, and the fourth
            // edge closes the loop back to the first corner.
            var p2 = new Geometry.Point3d(x0 + lx, y0,      0.0);
            var p3 = new Geometry.Point3d(x0 + lx, y0 + ly, 0.0);
            var p4 = new Geometry.Point3d(x0,      y0 + ly, 0.0);

            var e1 = new Geometry.LineEdge(p1, p2, null);
            var e2 = new Geometry.LineEdge(p2, p3, null);
            var e3 = new Geometry.LineEdge(p3, p4, null);
            var e4 = new Geometry.LineEdge(p4, p1, null);

            var contour = new Geometry.Contour(new List<Geometry.Edge> { e1, e2, e3, e4 });
            return new Geometry.Region(new List<Geometry.Contour> { contour }, Geometry.Plane.XY);
        }
    }
}
