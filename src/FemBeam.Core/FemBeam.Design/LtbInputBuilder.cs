using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace FemBeam.Design
{
    // Build LTB inputs from a steel profile and member data.
    public static class LtbInputBuilder
    {
        // member-end major-axis bending (Yy / My, Wy, kz=Ky=Kwy).
        public static LateralTorsionalBuckling.Inputs ForMajorBendingYy(
            FemBeam.BeamGeometry.SteelProfile p,
            double unbracedLength_m,            // LLTB = bracing distance
            double fy_MPa,                      // Eurocode3 or other nominal yield strength
            Eurocode3.SectionClass secClass,    // elastic/plastic
            double gammaM1 = 1.0,              // Partial resistance factor
            double E_MPa = 210000.0,            // Young's modulus
            double G_MPa = 81000.0,             // Shear modulus


            double kLTB = 1.0,
            double kw = 1.0,

            double? psi = null,
            LateralTorsionalBuckling.BucklingCurve curve = LateralTorsionalBuckling.BucklingCurve.b,
            double? MEd_kNm = null,
            bool isCantilever = false,

            // explicit C-modifiers:
            double? c1 = null,
            double? c2 = null,
            double? c3 = null,

            // load point (default = center of web => z_g = 0)
            LoadApplicationPoint loadPoint = LoadApplicationPoint.Center,
            double? customZg_mm = null,   // only used if loadPoint = Custom
            double? customZj_mm = null    // optional Custom only; default 0
        , bool useTableF11 = true)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));
            // Length in metres becomes LLTB_mm ×1000 (6 m → 6000 mm); MEd in kN·m becomes N·mm
            // ×1e6 (120 → 1.2e8).
            if (unbracedLength_m <= 0) throw new ArgumentOutOfRangeException(nameof(unbracedLength_m));

            // The family alone decides whether Compute skips LTB (Box, Pipe, Circular, Hatt) and
            // returns χLT = 1.0.
            var shape = GuessShapeFamily(p);

            // Start filling inputs (mm/N/mm2)
            var i = new LateralTorsionalBuckling.Inputs
            {
                E_MPa = E_MPa,
                G_MPa = G_MPa,
                Fy_MPa = fy_MPa,
                GammaM1 = gammaM1,
                SecClass = secClass,

                // Section moduli
                Wel_y_mm3 = p.Wy_mm3 ?? 0.0,
                Wpl_y_mm3 = p.Wyp_mm3 ?? 0.0,
                Weff_y_mm3 = p.Wy_mm3 ?? 0.0, // Class-4 uses Wel as Weff

                // Require Iz + It for many shapes
                Iz_mm4 = p.Iz_mm4 ?? 0.0,
                Iy_mm4 = p.Iy_mm4 ?? 0.0,
                It_mm4 = p.It_mm4 ?? 0.0,
                Iw_mm6 = p.Iw_mm6 ?? 0.0,

                LLTB_mm = unbracedLength_m * 1000.0,
                K_LTB = kLTB,
                k_w = kw,

                // Start with zero z-terms; overridden from the load point below
                z_g_mm = 0.0,
                z_j_mm = 0.0,

                UseTableF11 = useTableF11,
                Psi = psi ?? 1.0,
                Curve = curve,
                Shape = shape,

                IsCantilever = isCantilever,
            };

            // resolve z_g / z_j from load point
            ResolveZgZj_mm(
                p,
                loadPoint,
                customZg_mm,
                customZj_mm,
                out var zg,
                out var zj);
            i.z_g_mm = zg;
            i.z_j_mm = zj;

            // Optional explicit C modifiers
            if (c1.HasValue) i.C1 = c1.Value;
            // Unset factors stay null so ResolveCFactors derives them. The quarter-point moments
            // are never set here, so C1 comes from Table F.11 with Psi (default 1.0, giving C1 =
            // 1.0) unless it is given explicitly.
            if (c2.HasValue) i.C2 = c2.Value;
            if (c3.HasValue) i.C3 = c3.Value;

            // Design moment (N*mm)
            if (MEd_kNm.HasValue) i.MEd_Nmm = MEd_kNm.Value * 1e6;

            // Missing profile properties are passed on as 0.0; for example, Iz = 0 makes Compute
            // fall back to χLT = 1.0.
            return i;
        }

        // resolve z_g and z_j (mm) from the selected load point.
        // Sign convention: z_g is measured from centroid to load application point.
        //   - Positive (+): load applied at the top flange,
        //   - Negative (-): load applied at the bottom flange.
        public static void ResolveZgZj_mm(
            FemBeam.BeamGeometry.SteelProfile p,
            LoadApplicationPoint loadPoint,
            double? customZg_mm,
            double? customZj_mm,
            out double z_g_mm,
            out double z_j_mm)
        {
            // Defaults
            z_g_mm = 0.0;
            z_j_mm = 0.0;

            // Custom returns both values as given; a missing one stays 0.
            if (loadPoint == LoadApplicationPoint.Custom)
            {
                if (customZg_mm.HasValue) z_g_mm = customZg_mm.Value;
                if (customZj_mm.HasValue) z_j_mm = customZj_mm.Value;
                return;
            }

            // Keep z_j_mm = 0.0 (unchanged).
            z_j_mm = 0.0;

            // Every non-Custom point keeps z_j = 0, so mono-symmetry can only be entered through
            // Custom.
            if (loadPoint == LoadApplicationPoint.Center)
            {
                z_g_mm = 0.0;
                return;
            }

            // Need profile depth H to place load at web top/bottom.
            double H_mm = TryInferDepth_mm(p);
            if (H_mm <= 1e-6)
            {
                // If we can't infer depth, keep z_g_mm = 0.0 (same as center).
                z_g_mm = 0.0;
                return;
            }

            // Assume symmetric section (centroid at mid-depth).
            // Top flange -> + (H/2)
            // Bottom flange -> - (H/2)
            double s = loadPoint == LoadApplicationPoint.TopFlange ? +1.0 : -1.0;
            // Example H = 300 mm: top flange gives +150 and bottom gives −150. Every non-top point
            // reaching here is treated as bottom.
            z_g_mm = s * 0.5 * H_mm;
        }

        // try to find a depth H (mm) for the profile.
        // If p has a known property name, reflection will find it; otherwise parse Dim like "20x20".
        private static double TryInferDepth_mm(FemBeam.BeamGeometry.SteelProfile p)
        {
            if (p == null) return 0.0;

            // 1) Direct numeric properties
            string[] propCandidates =
            {
                "H_mm", "h_mm", "Height_mm", "Depth_mm",
                "H", "h", "Height", "Depth"
            };

            // Names match case-insensitively, so "H" and "h" find the same property; non-positive
            // or unreadable values are skipped.
            foreach (var name in propCandidates)
            {
                var v = TryGetDoubleProp(p, name);
                if (v > 1e-6) return v;
            }

            // 2) Parse Dim strings like "20x20" (common for SHS/RHS, and sometimes "20 x 20" formats)
            // If Dim = "20x20" => H = 20 (depth is first number)
            // If your Dim is like "20x20x3" or "20x20x" etc -> still works.
            string dim = (p.Dim ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(dim))
            {
                // Replace spaces; keep it simple
                string d = dim.Replace(" ", "");
                // Example: "200 x 100 x 8" becomes "200x100x8", giving a depth of 200; "12,5x…"
                // parses as 12.5 through the comma replacement.
                var parts = d.Split(new[] { 'x', 'X', '×' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 1)
                {

                    // We only need depth = first dimension numeric
                    // Try invariant + current culture
                    if (double.TryParse(parts[0].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var H))
                        if (H > 1e-6) return H;

                    if (double.TryParse(parts[0], NumberStyles.Any, CultureInfo.CurrentCulture, out H))
                        if (H > 1e-6) return H;
                }
            }

            // 3) As a last resort: if Profile/Series encodes numbers (like "SHS20x20").
            string series = (p.Profile ?? p.Series ?? string.Empty).Trim();
            // Profile is preferred over Series here, the reverse of GuessShapeFamily. Only
            // trailing digits count: "SHS20" gives 20, and a name ending in a letter gives
            // nothing.
            if (!string.IsNullOrWhiteSpace(series))
            {
                // grab last number in the string as a possible "20" if it’s used as depth
                // (Be careful: HEA100 is width-based, not depth. This is a fallback!)
                string lastNum = new string(series.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
                if (!string.IsNullOrWhiteSpace(lastNum) && double.TryParse(lastNum, NumberStyles.Any, CultureInfo.InvariantCulture, out var H2))
                    if (H2 > 1e-6) return H2;
            }

            return 0.0;
        }

        // Small helper to read double-like props via reflection (doesn't require changing SteelProfile model)
        private static double TryGetDoubleProp(object obj, string name)
        {
            try
            {
                // If the type has two properties differing only by case, GetProperty throws
                // AmbiguousMatchException, which the catch turns into 0.0.
                var pi = obj.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (pi == null) return 0.0;

                var val = pi.GetValue(obj, null);
                if (val == null) return 0.0;

                // Decimal, long and other types fall through to string parsing.
                if (val is double d) return d;
                if (val is float f) return f;
                if (val is int i) return i;

                // string parse
                if (double.TryParse(Convert.ToString(val, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var dd))
                    return dd;

                if (double.TryParse(Convert.ToString(val, CultureInfo.CurrentCulture), NumberStyles.Any, CultureInfo.CurrentCulture, out var dd2))
                    return dd2;

                return 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        // Shape family from the profile series/name and dimension string
        public static LateralTorsionalBuckling.ShapeFamily GuessShapeFamily(FemBeam.BeamGeometry.SteelProfile p)
        {
            // Series is preferred over Profile, and upper-casing makes the tests case-insensitive.
            // Tests run in order and the first hit wins, so HE and IPE names stay RolledI even
            // when Dim contains "x".
            string name = (p.Series ?? p.Profile ?? string.Empty).ToUpperInvariant();

            if (name.Contains("HATT"))
                return LateralTorsionalBuckling.ShapeFamily.Hatt;

            if (name.StartsWith("HEA") || name.StartsWith("HEB") || name.StartsWith("HEM") || name.StartsWith("IPE") || name.StartsWith("IPN"))
                return LateralTorsionalBuckling.ShapeFamily.RolledI;

            if (name.Contains("CHS") || name.Contains("PIPE"))
                return LateralTorsionalBuckling.ShapeFamily.PipeOrCHS;

            if (name.Contains("UPN") || name.Contains("UPE") || name.Contains("CHANNEL"))
                return LateralTorsionalBuckling.ShapeFamily.Channel;

            // Any profile not matched above whose Dim contains a lowercase "x" is classed as
            // BoxOrRHS, so LTB is skipped.
            if (name.Contains("RHS") || name.Contains("SHS") || name.Contains("HUP") || name.Contains("BOX") || (p.Dim ?? "").Contains("x"))
                return LateralTorsionalBuckling.ShapeFamily.BoxOrRHS;

            // StartsWith("L") matches any remaining name beginning with L.
            if (name.Contains("L ") || name.StartsWith("L") || name.Contains("ANGLE"))
                return LateralTorsionalBuckling.ShapeFamily.Angle;

            return LateralTorsionalBuckling.ShapeFamily.Other;
        }

        // Convenience: psi from design end moments
        public static double PsiFromEndMoments(double Mi_kNm, double Mj_kNm)
        {
            double Mi = Mi_kNm, Mj = Mj_kNm;
            double a = Math.Abs(Mi), b = Math.Abs(Mj);
            if (a > b) { var t = Mi; Mi = Mj; Mj = t; a = Math.Abs(Mi); b = Math.Abs(Mj); }
            // Same rule as ComputePsiFromEndMoments, but in kN·m with a 1e-12 threshold and no
            // notes.
            if (b < 1e-12) return 1.0;
            double psi = Mi / Mj;
            if (psi < -1) psi = -1;
            if (psi > 1) psi = 1;
            return psi;
        }
    }
}
