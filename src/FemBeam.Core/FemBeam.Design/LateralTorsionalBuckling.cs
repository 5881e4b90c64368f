using System;
using System.Collections.Generic;

namespace FemBeam.Design
{
    // LTB (Lateral Torsional Buckling) code-check module.
    // Implements EN 1993-1-1 sections 6.3.2 and 6.3.4 + Annex I (Mcr) + Table F.11 C-factors.
    public static class LateralTorsionalBuckling
    {
        /// <summary>
        /// Only BoxOrRHS, PipeOrCHS, Circular and Hatt bypass the Mcr calculation in Compute; every
        /// other family, including Other and Unknown, goes through Annex I.
        /// </summary>
        public enum ShapeFamily
        {
            // Rolled/welded I-sections
            RolledI,
            WeldedI,

            // Channels
            Channel,

            // Angles (L)
            Angle,

            // Tee
            Tee,

            // Double Channel (mirrored)
            DoubleChannel,

            // Double Angles
            DoubleAngle,

            // Box/RHS/SHS/Plate tubes (LTB not applicable)
            BoxOrRHS,

            // CHS/Pipes (LTB not applicable)
            PipeOrCHS,

            // Circular solid (LTB not applicable)
            Circular,

            // Hat sections (LTB not applicable)
            Hatt,
            OppsveistI,
            Other,
            Unknown
        }

        /// <summary>
        /// Imperfection factors from AlphaFromCurve: a = 0.21, b = 0.34, c = 0.49, d = 0.76.
        /// </summary>
        public enum BucklingCurve { a, b, c, d }

        // Transverse load type for cantilever C-factors
        public enum CantileverTransverseLoad
        {
            // Point load at the tip
            TipLoadF,

            // Uniformly distributed load
            UniformLoadQ
        }

        /// <summary>
        /// Units are N and mm throughout. A zero section property means not available and triggers
        /// the fallbacks and notes in Compute rather than an exception.
        /// </summary>
        public sealed class Inputs
        {
            // EC3 member inputs (N, mm)

            // Material
            public double E_MPa { get; set; } = 210_000.0;
            public double G_MPa { get; set; } = 81_000.0;

            // Design resistance
            public double Fy_MPa { get; set; } = 355.0; // N/mm² = MPa
            public double GammaM1 { get; set; } = 1.00;

            // Section class (EC3 Table 5.2): Class3 uses Wel_y, Class4 uses Weff; Wpl_y for Class1/2
            public Eurocode3.SectionClass SecClass { get; set; } = Eurocode3.SectionClass.Class3;

            // Section properties
            public double Iz_mm4 { get; set; }       // Iz in code (Iy is for bending about major axis)
            public double Iy_mm4 { get; set; }
            public double It_mm4 { get; set; }       // torsion constant
            public double Iw_mm6 { get; set; }       // warping constant (may be missing for some shapes)

            public double Wpl_y_mm3 { get; set; }     // for class 1/2
            public double Wel_y_mm3 { get; set; }     // for class 3
            public double Weff_y_mm3 { get; set; }    // for class 4

            // Effective lengths (mm)
            public double LLTB_mm { get; set; }       // buckling length for LTB (bracing distance)
            public double K_LTB { get; set; } = 1.0;  // effective length factor for LTB about z
            public double k_w { get; set; } = 1.0;    // warping restraint factor (used ONLY for Iw term)

            // Load-height positions (mm)
            // relative to centroid
            public double z_g_mm { get; set; } = 0.0; // +: toward tension flange (load applied above shear center)
            public double z_j_mm { get; set; } = 0.0; // +: mono-symmetry measure relative to centroid

            // Bending shape
            public double? C1 { get; set; }           // direct coefficient; if null -> computed from moments/table
            public double? C2 { get; set; }           // direct coefficient; if null -> 0.0
            public double? C3 { get; set; }           // direct coefficient; if null -> computed from psi/table

            // If all of Mmax, MA, MB, MC are given, C1 is computed from them.
            public double? Mmax_Nmm { get; set; }     // used together with MA, MB, MC
            public double? MA_Nmm { get; set; }
            public double? MB_Nmm { get; set; }
            public double? MC_Nmm { get; set; }

            // psi for Table F.11 may be needed when C1/C3 are computed automatically
            public double Psi { get; set; } = 1.0;    // ratio of end bending moments (Mi/Mj)

            // Buckling curve selection
            // If AlphaLT provided, curve selection is ignored for PhiLT.
            public BucklingCurve Curve { get; set; } = BucklingCurve.b;
            /// <summary>
            /// Used as given, with no range check, in place of the curve value.
            /// </summary>
            public double? AlphaLT { get; set; }      // optional override of alpha

            // Shape family hint
            public ShapeFamily Shape { get; set; } = ShapeFamily.Other;

            // Optional design moment: if provided, we also compute utilization
            public double? MEd_Nmm { get; set; }

            // Cantilever: allows k_w up to 2.0
            public bool IsCantilever { get; set; } = false;

            // Cantilever loading type (used by TryComputeCantileverC1C2_AnnexI)
            public CantileverTransverseLoad CantileverLoad { get; set; } = CantileverTransverseLoad.UniformLoadQ;

            /// <summary>
            /// When false and no explicit value is set, C1 falls back to 1.0 and C3 to 0.0.
            /// </summary>
            public bool UseTableF11 { get; set; } = true;
        }

        /// <summary>
        /// A NaN Mcr marks a skipped calculation for non-LTB shapes, while 0 marks invalid input.
        /// Utilization stays null unless MEd is given and MbRd is positive.
        /// </summary>
        public sealed class Result
        {
            public double Wy_mm3 { get; internal set; }

            public double Mcr_Nmm { get; internal set; }
            public double MuCr { get; internal set; }

            public double KappaWt { get; internal set; }
            public double ZetaG { get; internal set; }
            public double ZetaJ { get; internal set; }

            public double LambdaBarLT { get; internal set; }
            public double PhiLT { get; internal set; }
            public double ChiLT { get; internal set; }

            public double MbRd_Nmm { get; internal set; }

            public double? Utilization { get; internal set; } // MEd / MbRd

            // Calculation notes
            public List<string> Notes { get; internal set; } = new List<string>();
        }

        // Main entry: returns Mcr and chi_LT, Mb,Rd, utilization.
        public static Result Compute(Inputs i)
        {
            // Every exit sets ChiLT; when LTB cannot be evaluated ChiLT = 1.0, so MbRd reduces to
            // Wy·fy/γM1.
            Result r = new Result();

            // 1) Determine section modulus Wy used in Mb,Rd depending on class
            r.Wy_mm3 = SelectWy(i, r);

            // 2) For box/HSS/pipe or other shapes where LTB doesn't govern: chi_LT=1.0 per code application
            if (i.Shape == ShapeFamily.BoxOrRHS || i.Shape == ShapeFamily.PipeOrCHS || i.Shape == ShapeFamily.Circular || i.Shape == ShapeFamily.Hatt)
            {
                // Returns before the C-factors are resolved, so no C-factor notes appear for these
                // shapes; Mcr is NaN rather than 0 to mark it as not computed.
                r.Notes.Add("Shape family Box/Pipe/Circular/HATT: chi_LT and Mcr ignored in Mb,Rd (chi_LT=1.0).");
                r.Mcr_Nmm = double.NaN;
                r.MuCr = 0.0;
                r.KappaWt = 0.0;
                r.ZetaG = 0.0;
                r.ZetaJ = 0.0;
                r.LambdaBarLT = 0.0;
                r.PhiLT = 0.0;
                r.ChiLT = 1.0;
                r.MbRd_Nmm = r.Wy_mm3 * i.Fy_MPa / SafeGamma(i.GammaM1);
                if (i.MEd_Nmm.HasValue && r.MbRd_Nmm > 0.0) r.Utilization = i.MEd_Nmm.Value / r.MbRd_Nmm;
                return r;
            }

            // 3) Determine C1, C2, C3
            ResolveCFactors(i, r, out double c1, out double c2, out double c3);

            // 4) Compute Mcr (Annex I) for symmetric/mono-symmetric I-sections
            r.Mcr_Nmm = ComputeMcr_AnnexI_Nmm(i, c1, c2, c3, r);

            // The negated comparisons also catch NaN, which a plain "<= 0" test would let through.
            if (!(r.Mcr_Nmm > 0.0) || !(r.Wy_mm3 > 0.0) || !(i.Fy_MPa > 0.0))
            {
                r.Notes.Add("Invalid Mcr/Wy/Fy; returning chi_LT=1.0 fallback.");
                r.LambdaBarLT = 0.0;
                r.PhiLT = 0.0;
                r.ChiLT = 1.0;
                // With Wy = 0 this gives MbRd = 0, and Utilization stays null.
                r.MbRd_Nmm = r.Wy_mm3 * i.Fy_MPa / SafeGamma(i.GammaM1);
                if (i.MEd_Nmm.HasValue && r.MbRd_Nmm > 0.0) r.Utilization = i.MEd_Nmm.Value / r.MbRd_Nmm;
                return r;
            }

            // 5) lambda_bar_LT = sqrt(Wy*fy / Mcr)
            r.LambdaBarLT = Math.Sqrt(r.Wy_mm3 * i.Fy_MPa / r.Mcr_Nmm);

            // 6) alpha from curve (or user override)
            double alpha = i.AlphaLT.HasValue ? i.AlphaLT.Value : AlphaFromCurve(i.Curve);

            // 7) PhiLT and chi_LT
            r.PhiLT = 0.5 * (1.0 + alpha * (r.LambdaBarLT - 0.2) + r.LambdaBarLT * r.LambdaBarLT);
            // Example, curve b, λ̄LT = 1.0: ΦLT = 0.5·(1 + 0.34·0.8 + 1) = 1.136, χLT = 1/(1.136 +
            // √0.2905) ≈ 0.597.
            double denom = r.PhiLT * r.PhiLT - r.LambdaBarLT * r.LambdaBarLT;
            if (denom < 0) denom = 0.0; // numerical safeguard
            r.ChiLT = 1.0 / (r.PhiLT + Math.Sqrt(denom));
            // Below λ̄LT = 0.2 the formula gives χLT above 1 (at exactly 0.2, ΦLT = 0.52 and χLT =
            // 1.0), so the cap keeps MbRd at or below Wy·fy/γM1.
            if (r.ChiLT > 1.0) r.ChiLT = 1.0;
            if (r.ChiLT < 0.0) r.ChiLT = 0.0;

            // 8) Mb,Rd
            r.MbRd_Nmm = (r.ChiLT * r.Wy_mm3 * i.Fy_MPa) / SafeGamma(i.GammaM1);

            if (i.MEd_Nmm.HasValue && r.MbRd_Nmm > 0.0) r.Utilization = i.MEd_Nmm.Value / r.MbRd_Nmm;
            return r;
        }

        // Section modulus by class, with fallbacks when the preferred value is missing
        private static double SelectWy(Inputs i, Result r)
        {
            double wy = 0.0;

            // Any class other than 1, 2 or 3 takes the Weff branch. Each branch falls back only
            // once; when the second modulus is also missing, Wy is 0.
            if (i.SecClass == Eurocode3.SectionClass.Class1 || i.SecClass == Eurocode3.SectionClass.Class2)
            {
                wy = i.Wpl_y_mm3;
                if (!(wy > 0.0))
                {
                    r.Notes.Add("Wpl missing; fallback to Wel.");
                    wy = i.Wel_y_mm3;
                }
            }
            else if (i.SecClass == Eurocode3.SectionClass.Class3)
            {
                wy = i.Wel_y_mm3;
                if (!(wy > 0.0))
                {
                    r.Notes.Add("Wel missing; fallback to Wpl.");
                    wy = i.Wpl_y_mm3;
                }
            }
            else
            {
                wy = i.Weff_y_mm3;
                if (!(wy > 0.0))
                {
                    r.Notes.Add("Weff missing; fallback to Wel.");
                    wy = i.Wel_y_mm3;
                }
            }

            if (!(wy > 0.0)) r.Notes.Add("Wy resolved to 0; Mb,Rd invalid.");
            return wy;
        }

        // C1: explicit -> from Mmax/MA/MB/MC -> Table F.11 -> 1.0
        // C2: explicit -> 0.0
        // C3: explicit -> Table F.11 -> 0.0
        private static void ResolveCFactors(Inputs i, Result r, out double c1, out double c2, out double c3)
        {
            // C2 has no table path here, so a cantilever C2 must be passed explicitly, for example
            // from TryComputeCantileverC1C2_AnnexI.
            c2 = i.C2.HasValue ? i.C2.Value : 0.0;

            if (i.C1.HasValue)
            {
                c1 = i.C1.Value;
            }
            else if (i.Mmax_Nmm.HasValue && i.MA_Nmm.HasValue && i.MB_Nmm.HasValue && i.MC_Nmm.HasValue)
            {
                // Quarter-point moments take precedence over Table F.11 and Psi whenever all four
                // are present.
                c1 = ComputeC1_AISC(Math.Abs(i.Mmax_Nmm.Value), Math.Abs(i.MA_Nmm.Value), Math.Abs(i.MB_Nmm.Value), Math.Abs(i.MC_Nmm.Value), i.K_LTB, r);
            }
            else if (i.UseTableF11)
            {
                c1 = ComputeC1_TableF11(i.Psi, i.K_LTB, r);
            }
            else
            {
                c1 = 1.0;
                r.Notes.Add("C1 not provided; default 1.0.");
            }

            if (i.C3.HasValue)
            {
                c3 = i.C3.Value;
            }
            else if (i.UseTableF11)
            {
                c3 = ComputeC3_TableF11(i.Psi, i.K_LTB, r);
            }
            else
            {
                c3 = 0.0;
                r.Notes.Add("C3 not provided; default 0.0.");
            }

            // This check runs after every source, so even an explicit C1 that is zero, negative or
            // NaN becomes 1.0; C3 gets no such check.
            if (!(c1 > 0.0))
            {
                r.Notes.Add("C1 <= 0; forcing C1=1.0.");
                c1 = 1.0;
            }
        }

        // Mcr per EN 1993-1-1 Annex I (I.1), (I.3), (I.4), (I.5).
        private static double ComputeMcr_AnnexI_Nmm(Inputs i, double c1, double c2, double c3, Result r)
        {
            r.MuCr = 0.0;
            r.KappaWt = 0.0;
            r.ZetaG = 0.0;
            r.ZetaJ = 0.0;

            // The negated 1e-9 tests reject zero, negative and NaN values; each returns 0, which
            // sends Compute to its chi_LT = 1.0 fallback.
            if (!(i.LLTB_mm > 1e-9)) { r.Notes.Add("LLTB_mm <= 0; cannot compute Mcr."); return 0.0; }
            if (!(i.E_MPa > 1e-9) || !(i.G_MPa > 1e-9)) { r.Notes.Add("E/G invalid; cannot compute Mcr."); return 0.0; }
            if (!(i.Iz_mm4 > 1e-9)) { r.Notes.Add("Iz_mm4 <= 0; cannot compute Mcr."); return 0.0; }
            if (!(i.It_mm4 > 1e-9)) { r.Notes.Add("It_mm4 <= 0; cannot compute Mcr (torsion term)."); return 0.0; }

            // --- Inputs / defaults ---
            double L = i.LLTB_mm;
            double kz = i.K_LTB;
            // Non-positive or NaN factors are replaced by 1.0 before clamping, so 0 gives 1.0, not
            // the 0.5 floor.
            if (!(kz > 1e-9)) kz = 1.0;

            double kw = i.k_w;
            if (!(kw > 1e-9)) kw = 1.0;

            // Clamp to practical ranges (and cantilever special rule)
            double kw_max = i.IsCantilever ? 2.0 : 1.0;
            if (kw < 0.5)
            {
                r.Notes.Add("k_w < 0.5; clamped to 0.5.");
                kw = 0.5;
            }
            if (kw > kw_max)
            {
                r.Notes.Add($"k_w > {kw_max:0.###}; clamped.");
                kw = kw_max;
            }

            double kz_max = i.IsCantilever ? 2.0 : 2.0;
            if (kz < 0.5)
            {
                r.Notes.Add("K_LTB (kz) < 0.5; clamped to 0.5.");
                kz = 0.5;
            }
            if (kz > kz_max)
            {
                r.Notes.Add($"K_LTB (kz) > {kz_max:0.###}; clamped.");
                kz = kz_max;
            }

            double pi = Math.PI;

            // --- κwt (Eq. I.1) ---
            if (i.Iw_mm6 > 1e-9)
            {
                r.KappaWt = (pi / (kw * L)) * Math.Sqrt((i.E_MPa * i.Iw_mm6) / (i.G_MPa * i.It_mm4));
            }
            else
            {
                r.Notes.Add("Iw_mm6 missing/<=0 -> κwt taken as 0.0.");
            }

            // --- ζg, ζj (Eq. I.5) ---
            double baseRoot = Math.Sqrt((i.E_MPa * i.Iz_mm4) / (i.G_MPa * i.It_mm4));
            // A positive z_g gives a positive ζg; with C2 > 0 this raises term and lowers μcr.
            r.ZetaG = (pi * i.z_g_mm / (kz * L)) * baseRoot;
            r.ZetaJ = (pi * i.z_j_mm / (kz * L)) * baseRoot;

            // --- μcr (Eq. I.4) ---
            double term = (c2 * r.ZetaG) - (c3 * r.ZetaJ);
            double inside = 1.0 + (r.KappaWt * r.KappaWt) + (term * term);
            if (inside < 0) inside = 0.0;

            // Example: C1 = 1, C2 = C3 = 0, kz = 1 and κwt = 0 give μcr = 1, so Mcr =
            // (π/L)·√(E·Iz·G·It).
            double bracket = Math.Sqrt(inside) - term;
            r.MuCr = (c1 / kz) * bracket;

            // --- Mcr (Eq. I.3) ---
            double McrCore = Math.Sqrt(i.E_MPa * i.Iz_mm4 * (i.G_MPa * i.It_mm4));
            // L here is the unfactored length; kz enters only through μcr and the ζ terms, and kw
            // only through κwt.
            double mcr = r.MuCr * (pi / L) * McrCore;

            if (!(mcr > 0.0))
                r.Notes.Add("Computed Mcr <= 0 (check kz/kw, z-terms, and section properties).");

            return mcr;
        }

        // Table F.11 moment distribution factor forms
        // psi must be Mi/Mj, with magnitude <= 1 and sign convention per code drawing.
        private static double ClampPsi(double psi, Result r)
        {
            // Both Table F.11 helpers pass Psi through this, so an out-of-range Psi can be noted
            // twice, once for C1 and once for C3.
            if (psi < -1.0) { r.Notes.Add("Psi < -1.0; clamped to -1.0."); return -1.0; }
            if (psi > 1.0) { r.Notes.Add("Psi > 1.0; clamped to 1.0."); return 1.0; }
            return psi;
        }

        /// <summary>
        /// This clamp applies only to the C-factor formulas; Mcr itself uses K_LTB clamped to
        /// 0.5..2.0, so kz above 1.0 reaches Mcr but not the tables.
        /// </summary>
        private static double ClampKForCFactors(double k, Result r)
        {
            // Table limits: 0.5 <= k <= 1.0
            if (k < 0.5) { r.Notes.Add("K_LTB < 0.5 for C-factor calc; clamped to 0.5."); return 0.5; }
            if (k > 1.0) { r.Notes.Add("K_LTB > 1.0 for C-factor calc; clamped to 1.0."); return 1.0; }
            return k;
        }

        private static double ComputeC1_TableF11(double psiIn, double kIn, Result r)
        {
            double psi = ClampPsi(psiIn, r);
            double k = ClampKForCFactors(kIn, r);

            // Example k = 1: A = 3.012. ψ = 1 gives 1.0 for any k, ψ = 0 gives 0.625·A ≈ 1.883,
            // and ψ < −0.5 gives 0.9·A ≈ 2.711. The branches meet at ψ = −0.5 (0.8995·A) and at ψ
            // = 0.75 (0.378·A).
            double A = (-1.338 * k * k + 1.14 * k + 3.21);

            if (psi >= -1.0 && psi < -0.5) return 0.9 * A;
            if (psi >= -0.5 && psi <= 0.75) return (0.176 * psi * psi - 0.461 * psi + 0.625) * A;

            // (0.75 < psi <= 1.0)
            return 0.378 * A - (0.378 * A - 1.0) * (psi - 0.75) / 0.25;
        }

        private static double ComputeC3_TableF11(double psiIn, double kIn, Result r)
        {
            double psi = ClampPsi(psiIn, r);
            double k = ClampKForCFactors(kIn, r);

            // Example k = 1: B = 0.122 and the denominator is 0.25, so C = 1.004 and ψ = 1 gives
            // C3 = 1.0.
            double B = (0.412 * k * k - 0.929 * k + 0.639);

            if (psi >= -1.0 && psi <= 0.75)
                return (2.01 * psi * psi * psi - 3.647 * psi * psi - 2.2 * psi + 7.783) * B;

            // 0.75 < psi <= 1.0
            double C = 8.23 * B;
            double denom = (-0.443 * k * k + 0.377 * k + 1.066 - 0.75);
            if (Math.Abs(denom) < 1e-9)
            {
                r.Notes.Add("B-0.75 ~ 0 in C3 calc; using C3=C.");
                return C;
            }
            return C - (C - 1.0) * (psi - 0.75) / denom;
        }

        private static double ComputeC1_AISC(double Mmax, double MA, double MB, double MC, double kIn, Result r)
        {
            // C1 = 12.5*Mmax / (2.5*Mmax + 3*MA + 4*MB + 3*MC)
            double denom = 2.5 * Mmax + 3.0 * MA + 4.0 * MB + 3.0 * MC;
            // Compute passes absolute values, so there this fallback happens only when all four
            // moments are zero.
            if (denom <= 0)
            {
                r.Notes.Add("AISC C1 denom <= 0; fallback C1=1.0.");
                return 1.0;
            }

            // A uniform moment (Mmax = MA = MB = MC) gives 12.5/12.5 = 1.0.
            double c1 = 12.5 * Mmax / denom;

            // Cap at the Table F.11 value for psi < -0.5; non-positive results fall back to 1.0
            double k = ClampKForCFactors(kIn, r);
            // Same expression as 0.9·A in the Table F.11 C1, so with k = 1 the result never
            // exceeds about 2.711.
            double maxAllowed = 0.9 * (-1.338 * k * k + 1.14 * k + 3.21);
            if (c1 > maxAllowed) c1 = maxAllowed;
            if (c1 <= 0) c1 = 1.0;

            return c1;
        }

        // Convenience psi computation from end moments.
        // Returns psi within [-1..1] with correct sign convention.
        public static double ComputePsiFromEndMoments(double Mi_Nmm, double Mj_Nmm, Result r = null)
        {
            // Standard practice: psi = M1/M2 where |M1| <= |M2|
            double a = Math.Abs(Mi_Nmm);
            double b = Math.Abs(Mj_Nmm);

            double M1 = Mi_Nmm, M2 = Mj_Nmm;
            // The smaller magnitude is always the numerator, so argument order does not matter:
            // (−50, 100) and (100, −50) both give −0.5.
            if (a > b) { M1 = Mj_Nmm; M2 = Mi_Nmm; a = Math.Abs(M1); b = Math.Abs(M2); }

            // After the swap b is the larger magnitude, so 1.0 is returned only when both moments
            // are near zero.
            if (b < 1e-9)
            {
                if (r != null) r.Notes.Add("End moment Mj ~ 0; psi=1.0.");
                return 1.0;
            }

            double psi = M1 / M2;
            if (psi < -1.0) psi = -1.0;
            if (psi > 1.0) psi = 1.0;
            return psi;
        }

        private static double AlphaFromCurve(BucklingCurve c)
        {
            switch (c)
            {
                case BucklingCurve.a: return 0.21;
                case BucklingCurve.b: return 0.34;
                case BucklingCurve.c: return 0.49;
                case BucklingCurve.d: return 0.76;
                default: return 0.34;
            }
        }

        private static double SafeGamma(double g)
        {
            // Zero, negative and NaN γM1 all become 1.0.
            return g > 0 ? g : 1.0;
        }

        // Table F.11 C1 without notes
        public static double ComputeC1_TableF11_Public(double psiIn, double kIn)
        {
            // Must stay in step with ComputeC1_TableF11: same clamps and branches, without notes.
            double psi = psiIn; if (psi < -1.0) psi = -1.0; if (psi > 1.0) psi = 1.0;
            double k = kIn; if (k < 0.5) k = 0.5; if (k > 1.0) k = 1.0;
            double A = (-1.338 * k * k + 1.14 * k + 3.21);
            if (psi >= -1.0 && psi < -0.5) return 0.9 * A;
            if (psi >= -0.5 && psi <= 0.75) return (0.176 * psi * psi - 0.461 * psi + 0.625) * A;
            return 0.378 * A - (0.378 * A - 1.0) * (psi - 0.75) / 0.25;
        }

        // Table F.11 C3 without notes
        public static double ComputeC3_TableF11_Public(double psiIn, double kIn)
        {
            // Must stay in step with ComputeC3_TableF11: same clamps and branches, without notes.
            double psi = psiIn; if (psi < -1.0) psi = -1.0; if (psi > 1.0) psi = 1.0;
            double k = kIn; if (k < 0.5) k = 0.5; if (k > 1.0) k = 1.0;
            double B = (0.412 * k * k - 0.929 * k + 0.639);
            if (psi >= -1.0 && psi <= 0.75) return (2.01 * psi * psi * psi - 3.647 * psi * psi - 2.2 * psi + 7.783) * B;
            double C = 8.23 * B;
            double denom = (-0.443 * k * k + 0.377 * k + 1.066 - 0.75);
            if (Math.Abs(denom) < 1e-9) return C;
            return C - (C - 1.0) * (psi - 0.75) / denom;
        }

        // C1 from |Mmax| and the quarter-point moments |MA|, |MB|, |MC| (the form Compute uses), without notes
        public static double ComputeC1_QuarterMoments_Public(double Mmax, double MA, double MB, double MC, double kIn)
        {
            // Notes go to a throwaway Result. Unlike Compute, this takes no absolute values, so
            // callers should pass magnitudes to match it.
            return ComputeC1_AISC(Mmax, MA, MB, MC, kIn, new Result());
        }

        // Cantilever C1/C2 (k = kw = 2.0) from κwt and ζg, by load type.
        public static bool TryComputeCantileverC1C2_AnnexI(Inputs i, out double c1, out double c2, out string note)
        {
            // On failure c1 = 1.0 and c2 = 0.0 are left, with a note; on success the note stays
            // null unless the range warning applies.
            c1 = 1.0; c2 = 0.0; note = null;
            if (i == null) { note = "Cantilever C1/C2: Inputs null."; return false; }
            if (!(i.LLTB_mm > 1e-9)) { note = "Cantilever C1/C2: LLTB_mm invalid."; return false; }
            if (!(i.E_MPa > 1e-9) || !(i.G_MPa > 1e-9)) { note = "Cantilever C1/C2: E/G invalid."; return false; }
            if (!(i.It_mm4 > 1e-9)) { note = "Cantilever C1/C2: It missing/invalid."; return false; }
            if (!(i.Iz_mm4 > 1e-9)) { note = "Cantilever C1/C2: Iz missing/invalid."; return false; }
            if (!(i.Iw_mm6 > 1e-9)) { note = "Cantilever C1/C2: Iw missing/invalid."; return false; }
            // k and kw are fixed at 2.0, so the K_LTB and k_w set on the inputs play no part here.
            // The results are not written back into i; the caller must pass them as C1 and C2.
            double L = i.LLTB_mm, k = 2.0, kw = 2.0;
            double pi = Math.PI;
            double kappa_wt = (pi / (kw * L)) * Math.Sqrt((i.E_MPa * i.Iw_mm6) / (i.G_MPa * i.It_mm4));
            double zeta_g = (pi * i.z_g_mm / (k * L)) * Math.Sqrt((i.E_MPa * i.Iz_mm4) / (i.G_MPa * i.It_mm4));
            // A warning only: out-of-range values still return true.
            if (Math.Abs(zeta_g) > 4.0 || kappa_wt > 4.0)
                note = "Cantilever C1/C2: Outside recommended range (|ζg|<=4, κwt<=4). Using formula anyway.";
            if (i.CantileverLoad == CantileverTransverseLoad.TipLoadF)
            {
                c1 = ComputeC1_Cantilever_TipLoad(kappa_wt);
                c2 = ComputeC2_Cantilever_TipLoad(kappa_wt, zeta_g);
            }
            else
            {
                c1 = ComputeC1_Cantilever_UniformLoad(kappa_wt);
                c2 = ComputeC2_Cantilever_UniformLoad(kappa_wt, zeta_g);
            }
            return true;
        }

        public static double ComputeC1_Cantilever_TipLoad(double kappa_wt)
        {
            if (kappa_wt <= 2.0)
            {
                // Example: κwt = 0 gives 2.56, and κwt = 2 gives 5.43.
                return 2.56 + 4.675 * kappa_wt - 2.62 * kappa_wt * kappa_wt + 0.5 * kappa_wt * kappa_wt * kappa_wt;
            }
            else
            {
                return 5.55;  // C1 taken = 5.55 for kappa-wt > 2
            }
        }

        public static double ComputeC2_Cantilever_TipLoad(double kappa_wt, double zeta_g)
        {
            // For ζg >= 0, C2 depends only on κwt; for ζg < 0 it is f1 + f2·|ζg|.
            if (zeta_g >= 0)
            {
                double x = kappa_wt;
                return 1.255 + 1.566 * x - 0.931 * x * x + 0.245 * x * x * x - 0.024 * x * x * x * x;
            }
            else
            {
                double x = kappa_wt;
                double f1 = 0.192 + 0.585 * x - 0.054 * x * x;
                double f2 = 0.032 + 0.102 * x - 0.013 * x * x;
                return f1 - f2 * zeta_g;
            }
        }

        public static double ComputeC1_Cantilever_UniformLoad(double kappa_wt)
        {
            if (kappa_wt <= 2.0)
            {
                // Example: κwt = 0 gives 4.11, and κwt = 2 gives 11.71.
                return 4.11 + 11.2 * kappa_wt - 5.65 * kappa_wt * kappa_wt + 0.975 * kappa_wt * kappa_wt * kappa_wt;
            }
            else
            {
                return 12.0;
            }
        }

        public static double ComputeC2_Cantilever_UniformLoad(double kappa_wt, double zeta_g)
        {
            if (zeta_g >= 0)
            {
                double x = kappa_wt;
                return 1.661 + 1.068 * x - 0.609 * x * x + 0.153 * x * x * x - 0.014 * x * x * x * x;
            }
            else
            {
                double x = kappa_wt;
                double f1 = 0.535 + 0.426 * x - 0.029 * x * x;
                double f2 = 0.061 + 0.074 * x - 0.0085 * x * x;
                return f1 - f2 * zeta_g;
            }
        }
    }
}
