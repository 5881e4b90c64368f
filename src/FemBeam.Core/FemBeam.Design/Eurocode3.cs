/*
 * Computes Eurocode 3 steel checks from SteelProfile table data. The checks are bending resistance
 * and utilization, HATT section class from c/t ratios, shear resistance from a shear area, and
 * bending resistance reduced for high shear. Moduli in 10³ mm³, areas in 10² mm² and HATT
 * dimensions in mm are converted to SI first, so with fy in MPa, moments come out in kNm and
 * shears in kN. The combined overloads call bending resistance, then shear resistance, then the
 * reduction, and join their notes into one string. Depending on the method, missing data shows up
 * as 0, positive infinity, null or false.
 */
using System;
using System.Globalization;
using FemBeam.BeamGeometry;

namespace FemBeam.Design
{
    /// <summary>
    /// Bending ULS (EN 1993-1-1 6.2.5 style):
    /// MRd = Wel_y * fyd, with γM0 as input (not hard-coded).
    /// Also returns utilization η = |MEd| / MRd.
    /// </summary>
    public static class Eurocode3
    {
        /// <summary>
        /// True for a null profile and for any profile not matched by IsClosedProfile_NoLTB.
        /// </summary>
        public static bool RequiresLTB(SteelProfile sp)
            => !IsClosedProfile_NoLTB(sp);

        /// <summary>
        /// Matches by text only. The upper-cased series is searched for any of the tags. The
        /// upper-cased profile must start with RHS, SHS or CHS, or contain HUP, RØR, ROR or HATT.
        /// Matching is by substring, so any series containing "TUBE" counts. Anything unmatched,
        /// including empty strings, returns false.
        /// </summary>
        public static bool IsClosedProfile_NoLTB(SteelProfile sp)
        {
            if (sp == null) return false;

            string series = (sp.Series ?? "").Trim();
            string profile = (sp.Profile ?? "").Trim();

            string s = series.ToUpperInvariant();
            string p = profile.ToUpperInvariant();

            // Common tags
            if (s.Contains("HUP")) return true;
            if (s.Contains("RHS")) return true;
            if (s.Contains("SHS")) return true;
            if (s.Contains("CHS")) return true;

            // Text factory names
            if (s.Contains("TUBE")) return true;
            if (s.Contains("PIPE")) return true;

            // "Rør"/"Ror" variants
            if (s.Contains("RØR")) return true;
            if (s.Contains("ROR")) return true;

            if (s.Contains("HATT")) return true;

            // Explicit closed designation prefixes
            if (p.StartsWith("RHS", StringComparison.OrdinalIgnoreCase)) return true;
            if (p.StartsWith("SHS", StringComparison.OrdinalIgnoreCase)) return true;
            if (p.StartsWith("CHS", StringComparison.OrdinalIgnoreCase)) return true;

            if (p.Contains("HUP")) return true;
            if (p.Contains("RØR") || p.Contains("ROR")) return true;
            if (p.Contains("HATT")) return true;

            return false;
        }

        /// <summary>
        /// Table values are in 10³ mm³: ×1000 gives mm³ and ×1e-9 gives m³, so Wy = 100 becomes
        /// 1e-4 m³. When Wy is null or ≤ 0 the z-axis value is used instead. A null profile, or no
        /// data on either axis, gives 0.
        /// </summary>
        public static double GetStrongWel_m3(SteelProfile sp)
        {
            if (sp == null) return 0.0;

            double wel_mm3 = (sp.Wy10_3_mm3 ?? 0.0) * 1000.0;
            double wel = wel_mm3 * 1e-9;
            if (wel <= 0.0)
            {
                double wel_mm3_z = (sp.Wz10_3_mm3 ?? 0.0) * 1000.0;
                wel = wel_mm3_z * 1e-9;
            }
            return wel;
        }

        /// <summary>
        /// Same unit conversion and z-axis fallback as GetStrongWel_m3, applied to the plastic
        /// moduli.
        /// </summary>
        public static double GetStrongWpl_m3(SteelProfile sp)
        {
            if (sp == null) return 0.0;

            double wpl_mm3 = (sp.Wyp10_3_mm3 ?? 0.0) * 1000.0;
            double wpl = wpl_mm3 * 1e-9;
            if (wpl <= 0.0)
            {
                double wpl_mm3_z = (sp.Wzp10_3_mm3 ?? 0.0) * 1000.0;
                wpl = wpl_mm3_z * 1e-9;
            }
            return wpl;
        }

        /// <summary>
        /// The numeric values order the classes, so MaxClass returns the higher number as the
        /// governing class.
        /// </summary>
        public enum SectionClass
        {
            Class1 = 1,
            Class2 = 2,
            Class3 = 3,
            Class4 = 4
        }

        /// <summary>
        /// Class 1 and class 2 use Wpl, falling back to Wel with a note when Wpl is 0. Class 3, and
        /// any value outside the enum, use Wel. Class 4 returns 0, which the resistance methods
        /// turn into MRd = 0. note stays empty unless the fallback or class 4 applies.
        /// </summary>
        public static double GetBendingModulusByClass_m3(SteelProfile sp, SectionClass cls, out string note)
        {
            note = "";

            double wel = GetStrongWel_m3(sp);
            double wpl = GetStrongWpl_m3(sp);

            switch (cls)
            {
                case SectionClass.Class1:
                case SectionClass.Class2:
                    if (wpl > 0) return wpl;
                    note = "Wpl not available -> using Wel.";
                    return wel;

                case SectionClass.Class3:
                    return wel;

                case SectionClass.Class4:
                    note = "Class 4: effective section properties required (EN 1993-1-5). Using gross Wel/Wpl may be unconservative; MRd is set to 0 here.";
                    return 0.0;

                default:
                    return wel;
            }
        }

        /// <summary>
        /// MRd [kNm] = (Wel * fy) / gammaM0
        /// </summary>
        public static double BendingResistance_MRd_kNm(SteelProfile sp, double fy_MPa, double gammaM0)
        {
            // Always uses Wel, whatever the section class. Example: Wel = 1e-4 m³, fy = 355 MPa
            // and γM0 = 1.0 give 1e-4·355·1000 = 35.5 kNm.
            double wel = GetStrongWel_m3(sp);
            if (wel <= 0) return 0.0;

            // γM0 is floored at 1e-12, so zero or negative input cannot divide by zero or flip the
            // sign.
            double gm = Math.Max(1e-12, gammaM0);

            // Wel [m3] * fy [MPa] = [MN*m] ; 1 MN*m = 1000 kN*m
            return (wel * fy_MPa * 1000.0) / gm;
        }

        /// <summary>
        /// Same formula as the Wel-only overload, but the modulus follows the section class and its
        /// note is passed out. Class 4 gives 0.
        /// </summary>
        public static double BendingResistance_MRd_kNm(SteelProfile sp, double fy_MPa, double gammaM0, SectionClass sectionClass, out string note)
        {
            note = "";
            double wUsed = GetBendingModulusByClass_m3(sp, sectionClass, out note);
            if (wUsed <= 0) return 0.0;

            double gm = Math.Max(1e-12, gammaM0);
            return (wUsed * fy_MPa * 1000.0) / gm;
        }

        /// <summary>
        /// The moment sign is dropped, and a resistance of 0 gives positive infinity so the check
        /// cannot pass. Example: MEd = -28.4 kNm with MRd = 35.5 kNm gives 0.8.
        /// </summary>
        public static double BendingUtilizationEta(double MEd_kNm, SteelProfile sp, double fy_MPa, double gammaM0)
        {
            double mrd = BendingResistance_MRd_kNm(sp, fy_MPa, gammaM0);
            if (mrd <= 0) return double.PositiveInfinity;
            return Math.Abs(MEd_kNm) / mrd;
        }

        /// <summary>
        /// Class-aware version of the utilization; note comes from the modulus choice.
        /// </summary>
        public static double BendingUtilizationEta(double MEd_kNm, SteelProfile sp, double fy_MPa, double gammaM0, SectionClass sectionClass, out string note)
        {
            double mrd = BendingResistance_MRd_kNm(sp, fy_MPa, gammaM0, sectionClass, out note);
            if (mrd <= 0) return double.PositiveInfinity;
            return Math.Abs(MEd_kNm) / mrd;
        }

        // -------------------------------
        // HATT geometry + class determination (EN 1993-1-1 Table 5.2 via c/t)
        // -------------------------------

        public enum BendingSign
        {
            Sagging = 0, // positive M
            Hogging = 1  // negative M
        }

        /// <summary>
        /// A case-insensitive substring test on Series alone; the Profile field is not consulted.
        /// </summary>
        private static bool IsHatt(SteelProfile sp)
        {
            if (sp == null) return false;

            string series = (sp.Series ?? "").Trim();
            return series.Equals("HATT", StringComparison.OrdinalIgnoreCase) || series.ToUpperInvariant().Contains("HATT");
        }

        /// <summary>
        /// Classifies a HATT section for one bending sign from the c/t ratios of its parts. Every
        /// out value starts at Class4, text at "-" and error at null, so on any false return the
        /// caller sees class 4 and the reason in error. Missing dimensions read as 0 and fail
        /// validation. Here d is only range-checked and does not enter any ratio.
        /// </summary>
        public static bool TryGetHattSectionClass(
            SteelProfile sp,
            double fy_MPa,
            BendingSign sign,
            out SectionClass overallClass,
            out SectionClass topFlangeClass,
            out SectionClass bottomFlangeClass,
            out SectionClass webClass,
            out string text,
            out string error)
        {
            overallClass = SectionClass.Class4;
            topFlangeClass = SectionClass.Class4;
            bottomFlangeClass = SectionClass.Class4;
            webClass = SectionClass.Class4;
            text = "-";
            error = null;

            if (sp == null) { error = "Profile is null."; return false; }
            if (!IsHatt(sp)) { error = "TryGetHattSectionClass called for non-HATT profile."; return false; }
            if (fy_MPa <= 0) { error = "fy must be > 0."; return false; }

            // Geometry
            double Bt  = sp.Bt_mm  ?? 0.0;
            double H   = sp.H_mm   ?? 0.0;
            double d   = sp.D_mm   ?? 0.0;   // depth parameter measured from top
            double ts1 = sp.Ts1_mm ?? 0.0;   // left web thickness
            double ts2 = sp.Ts2_mm ?? 0.0;   // right web thickness
            double C1  = sp.C1_mm  ?? 0.0;   // left bottom flange overhang
            double C2  = sp.C2_mm  ?? 0.0;   // right bottom flange overhang
            double Ttf = sp.Ttf_mm ?? 0.0;   // top flange thickness
            double Tbf = sp.Tbf_mm ?? 0.0;   // bottom flange thickness

            if (Bt <= 0 || H <= 0 || ts1 <= 0 || ts2 <= 0 || Ttf <= 0 || Tbf <= 0)
            { error = "Missing/invalid HATT geometry (Bt,H,Ts1,Ts2,Ttf,Tbf must be > 0)."; return false; }

            if (C1 < 0 || C2 < 0)
            { error = "Invalid overhangs: C1/C2 must be >= 0."; return false; }

            if (d < 0 || d >= H)
            { error = "Invalid d: must satisfy 0 <= d < H (measured from top)."; return false; }

            // epsilon = sqrt(235/fy)
            double eps = Math.Sqrt(235.0 / fy_MPa);

            // Internal width between webs (clear width between faces of webs)
            double Beff = Bt - (ts1 + ts2);
            // Example: Bt = 200 with Ts1 = Ts2 = 8 gives a clear width of 184 mm. With Ttf = 10
            // the top c/t is 18.4. For fy = 355, ε ≈ 0.814 and 33ε ≈ 26.85, so the top flange is
            // class 1.
            if (Beff <= 0) { error = "Invalid geometry: BtEff = Bt - (Ts1+Ts2) must be > 0."; return false; }

            // Top flange (EN 1993-1-1 Table 5.2, internal part under bending)
            double ct_top = Beff / Ttf;
            // limits: 33ε, 38ε, 42ε
            topFlangeClass = ClassFromCt(ct_top, eps, 33.0, 38.0, 42.0);

            // Bottom flange overhang part (EN 1993-1-1 Table 5.2, outstand flange)
            // If overhang is 0, treat as Class1 (no outstand)
            SectionClass bottomLeft = (C1 <= 1e-9) ? SectionClass.Class1 : ClassFromCt(C1 / Tbf, eps, 9.0, 10.0, 14.0);
            SectionClass bottomRight = (C2 <= 1e-9) ? SectionClass.Class1 : ClassFromCt(C2 / Tbf, eps, 9.0, 10.0, 14.0);
            // The worse of the two overhangs governs the bottom flange.
            bottomFlangeClass = MaxClass(bottomLeft, bottomRight);

            // Webs (EN 1993-1-1 Table 5.2 web under bending)
            // Web clear depth:
            double hw = H - Ttf;
            // Web depth here is H - Ttf, not H - d as in the shear area. Each web is checked
            // against 72ε/83ε/124ε, and the thinner web gives the larger ratio and so the
            // governing class.
            if (hw <= 0) { error = "Invalid geometry: (H - Ttf) must be > 0 for web classification."; return false; }

            SectionClass webLeft = ClassFromCt(hw / ts1, eps, 72.0, 83.0, 124.0);
            SectionClass webRight = ClassFromCt(hw / ts2, eps, 72.0, 83.0, 124.0);
            webClass = MaxClass(webLeft, webRight);

            // Choose the flange in compression depending on sign of M
            SectionClass flangeInCompression = (sign == BendingSign.Sagging) ? topFlangeClass : bottomFlangeClass;

            // Only the compressed flange enters the overall class, together with the webs. The
            // text reports both signs whatever sign was asked for. Example: top 1, bottom 3 and
            // web 2 give class 2 when sagging and class 3 when hogging.
            overallClass = MaxClass(flangeInCompression, webClass);

            // Nice “both cases” text
            // (sagging uses top flange in compression; hogging uses bottom flange in compression)
            text =
                $"Sagging: Class {(int)MaxClass(topFlangeClass, webClass)} (Top {(int)topFlangeClass}, Web {(int)webClass}), " +
                $"Hogging: Class {(int)MaxClass(bottomFlangeClass, webClass)} (Bottom {(int)bottomFlangeClass}, Web {(int)webClass})";

            return true;
        }

        /// <summary>
        /// Each limit is multiplied by ε and compared with ≤ plus 1e-12, so a ratio lying on a
        /// limit takes the lower class. Example: ε = 1 with limits 9/10/14 gives class 2 for c/t =
        /// 9.5 and class 4 for 15.
        /// </summary>
        private static SectionClass ClassFromCt(double ct, double eps, double lim1, double lim2, double lim3)
        {
            double a = lim1 * eps;
            double b = lim2 * eps;
            double c = lim3 * eps;

            if (ct <= a + 1e-12) return SectionClass.Class1;
            if (ct <= b + 1e-12) return SectionClass.Class2;
            if (ct <= c + 1e-12) return SectionClass.Class3;
            return SectionClass.Class4;
        }

        private static SectionClass MaxClass(SectionClass a, SectionClass b)
            => a >= b ? a : b;

        // -------------------------------
        // SHEAR (EN 1993-1-1 6.2.6)
        // Av must come from profile fields (no 0.9*hw*t style approximations).
        // -------------------------------

        /// <summary>
        /// Tries to get Av (shear area) in m² from SteelProfile.
        /// If Av is not available, static utilization becomes invalid (0 or negative).
        /// </summary>
        public static bool TryGetShearArea_m2(SteelProfile sp, out double Av_m2, out string source)
        {
            // Sources are tried in a fixed order: Az from the table, then the HATT web area, then
            // Ay. Table areas are in 10² mm², so Az = 25 means 2500 mm², or 2.5e-3 m². On a false
            // return, Av stays 0 and source stays null.
            Av_m2 = 0.0;
            source = null;
            if (sp == null) return false;

            // Standard area axis is Area10_2_mm2, strong shear area is Az10_2_mm2 (or Ay10_2_mm2)
            // We assume Az* corresponds to shear in the same strong bending direction as Wy*.
            if (sp.Az10_2_mm2 != null && sp.Az10_2_mm2.Value > 0)
            {
                // 10² mm² -> m²
                Av_m2 = sp.Az10_2_mm2.Value * 1e-4;
                source = "Az10_2_mm2";
                return true;
            }

            // HATT special: exact-ish shear area from webs only (no flanges):
            // Av = (Ts1 + Ts2) * (H - d_mm)
            if (IsHatt(sp))
            {
                double H = sp.H_mm ?? 0.0;
                double d = sp.D_mm ?? 0.0;
                double ts1 = sp.Ts1_mm ?? 0.0;
                double ts2 = sp.Ts2_mm ?? 0.0;

                // The web height runs from d down to H, with d measured from the top. Example: Ts1
                // = Ts2 = 8, H = 300 and d = 20 give 16·280 = 4480 mm², or 4.48e-3 m². Any zero or
                // negative dimension skips to the Ay fallback.
                double hw = H - d;
                if (hw > 0 && ts1 > 0 && ts2 > 0)
                {
                    double Avmm2 = (ts1 + ts2) * hw;
                    Av_m2 = Avmm2 * 1e-6;
                    source = "HATT webs: (Ts1+Ts2)*(H-d)";
                    return true;
                }
            }

            // Another possible mapping: Ay10_2_mm2 (minor shear). Only if no Az exists.
            if (sp.Ay10_2_mm2 != null && sp.Ay10_2_mm2.Value > 0)
            {
                // Reached only when Az is missing and the HATT web area did not apply.
                Av_m2 = sp.Ay10_2_mm2.Value * 1e-4;
                source = "Ay10_2_mm2 (fallback)";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null rather than 0 when no shear area is found, and avSource then stays null.
        /// Example: Av = 2.5e-3 m², fy = 355 MPa and γM0 = 1.0 give 887.5 / √3 ≈ 512.4 kN.
        /// </summary>
        public static double? ShearResistance_VRd_kN(SteelProfile sp, double fy_MPa, double gammaM0, out string avSource)
        {
            avSource = null;

            double Av_m2;
            string src;
            if (!TryGetShearArea_m2(sp, out Av_m2, out src) || Av_m2 <= 0)
                return null;

            avSource = src;

            double gm = Math.Max(1e-12, gammaM0);

            // VRd = Av*fy/(sqrt(3)*γM0)
            // Av[m2]*fy[MPa] gives [MN] (since 1 MPa = 1 MN/m²); 1 MN = 1000 kN
            return (Av_m2 * fy_MPa * 1000.0) / (Math.Sqrt(3.0) * gm);
        }

        /// <summary>
        /// Null when no resistance is found, whereas missing bending resistance gives infinity. The
        /// shear sign is dropped.
        /// </summary>
        public static double? ShearUtilizationEta(double VEd_kN, SteelProfile sp, double fy_MPa, double gammaM0, out string avSource)
        {
            var vrd = ShearResistance_VRd_kN(sp, fy_MPa, gammaM0, out avSource);
            if (vrd == null) return null;
            if (vrd.Value <= 0) return null;
            return Math.Abs(VEd_kN) / vrd.Value;
        }

        // Shear→Moment reduction (EN 1993-1-1 6.2.8): ρ = (2VEd/VRd - 1)^2
        public static double ApplyShearReductionToMomentResistance_kNm(
            double Mc_Rd_kNm,
            double VEd_kN,
            double Vpl_Rd_kN,
            out double rho,
            out bool reduced)
        {
            // A zero or negative Mc gives 0. Shear up to half of Vpl leaves Mc unchanged, with rho
            // 0 and reduced false. Above that, rho grows from 0 at VEd = 0.5·Vpl to 1 at VEd = Vpl
            // and is clamped to 1 beyond, where the result is 0. Example: VEd = 384.3 and Vpl =
            // 512.4 give ratio 0.75, t = 0.5 and rho = 0.25, so the result is 0.75·Mc.
            rho = 0.0;
            reduced = false;

            if (Mc_Rd_kNm <= 0) return 0.0;
            if (Vpl_Rd_kN <= 1e-12)
                return Mc_Rd_kNm; // shear area not available -> cannot reduce (but still returns Mc)

            double ved = Math.Abs(VEd_kN);

            if (ved <= 0.5 * Vpl_Rd_kN + 1e-9)
                return Mc_Rd_kNm;

            double t = 2.0 * (ved / Vpl_Rd_kN) - 1.0;
            rho = t * t;
            if (rho < 0) rho = 0;
            if (rho > 1) rho = 1;

            reduced = true;
            return (1.0 - rho) * Mc_Rd_kNm;
        }

        // Bending moment resistance with optional shear reduction.
        // Returns reduced MRd; also outputs unreduced MRd, VRd and rho via out params.
        [Obsolete("Use overload with SectionClass so MRd matches Class 1-4 rules.")]
        public static double BendingResistance_WithShearReduction_MRd_kNm(
            SteelProfile sp,
            double fy_MPa,
            double gammaM0,
            double VEd_kN,
            out double MRd_noRed_kNm,
            out double VRd_kN,
            out double rho,
            out string note)
        {
            // The Wel-only resistance is reduced by the shear check. A missing shear area returns
            // the unreduced value with VRd_kN = 0 and rho = 0. The note tells which case applied,
            // and rho is printed in invariant culture.
            note = "";
            rho = 0.0;

            MRd_noRed_kNm = BendingResistance_MRd_kNm(sp, fy_MPa, gammaM0);

            string avSrc;
            var vrd = ShearResistance_VRd_kN(sp, fy_MPa, gammaM0, out avSrc);
            VRd_kN = vrd ?? 0.0;

            if (vrd == null || vrd.Value <= 1e-12)
            {
                note = "Shear: Av not available";
                return MRd_noRed_kNm; // cannot reduce
            }

            bool reduced;
            double reducedM = ApplyShearReductionToMomentResistance_kNm(MRd_noRed_kNm, VEd_kN, vrd.Value, out rho, out reduced);

            note = reduced
                ? $"Shear→Moment reduction: ρ={rho.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} (Av: {avSrc ?? "n/a"})"
                : $"No shear reduction (Av: {avSrc ?? "n/a"})";

            return reducedM;
        }

        // Bending moment resistance with optional shear reduction using EN 1993-1-1 Class 1–4 MRd.
        public static double BendingResistance_WithShearReduction_MRd_kNm(
            SteelProfile sp,
            double fy_MPa,
            double gammaM0,
            SectionClass sectionClass,
            double VEd_kN,
            out double MRd_noRed_kNm,
            out double VRd_kN,
            out double rho,
            out string note)
        {
            // Same steps as the Wel-only version, but MRd follows the section class, so class 4
            // yields 0 before and after reduction. The bending note is appended to the shear note
            // after "; ".
            note = "";
            rho = 0.0;

            string bendingNote;
            MRd_noRed_kNm = BendingResistance_MRd_kNm(sp, fy_MPa, gammaM0, sectionClass, out bendingNote);

            string avSrc;
            var vrd = ShearResistance_VRd_kN(sp, fy_MPa, gammaM0, out avSrc);
            VRd_kN = vrd ?? 0.0;

            if (vrd == null || vrd.Value <= 1e-12)
            {
                note = "Shear: Av not available" + (string.IsNullOrEmpty(bendingNote) ? "" : "; " + bendingNote);
                return MRd_noRed_kNm;
            }

            bool reduced;
            double reducedM = ApplyShearReductionToMomentResistance_kNm(MRd_noRed_kNm, VEd_kN, vrd.Value, out rho, out reduced);

            note = (reduced
                    ? $"Shear→Moment reduction: ρ={rho.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}"
                    : "No shear reduction") +
                $" (Av: {avSrc ?? "n/a"})" +
                (string.IsNullOrEmpty(bendingNote) ? "" : "; " + bendingNote);

            return reducedM;
        }
    }
}
