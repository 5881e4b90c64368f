using System;
using System.Collections.Generic;
using System.Linq;
using FemBeam.BeamGeometry;

namespace FemBeam.Design
{
    /// <summary>
    /// Auto steel profile selector.
    /// Strength:  M_Rd = Wy,eff * fy/γM0 ; pick the section with min Wy that satisfies M_Ed ≤ M_Rd.
    /// SLS:       (optional) reference Δ and reference I_y: Δ_new = Δ_ref * (I_ref / I_y_i), require L/δ ≥ limit.
    /// </summary>
    public static class AutoSteelDesign
    {
        public sealed class Inputs
        {
            public double MEd_kNm { get; set; }                   // design moment (kN·m)
            public double? Delta_mm_Ref { get; set; }             // reference deflection (may be null)
            public double Span_m { get; set; }                    // span L
            public double E_GPa { get; set; }                     // e.g., 210
            public double Fy_MPa { get; set; }                    // e.g., 355 (MPa)
            public double GammaM { get; set; } = 1.0;
            public double ServiceabilityLimit_L_over_delta { get; set; } = 250;
            public double? Iref_m4 { get; set; }                  // reference inertia (m^4), may be null
        }

        public sealed class Result
        {
            public SteelProfile Profile { get; set; }
            public double Utilization_Strength { get; set; }      // |MEd| / MRd
            public double? PredictedDelta_mm { get; set; }        // using Ref Δ & I ratio
            public bool PassesServiceability { get; set; }        // L/δ ≥ limit
            public string Reason { get; set; }
        }

        public static Result AutoSelect(Inputs inp, IEnumerable<SteelProfile> candidates)
        {
            if (inp == null) return null;
            if (candidates == null) return null;

            var scored = new List<CandidateScore>();

            foreach (var sp in candidates)
            {
                if (sp == null) continue;

                // Compute Iy (strong axis, m^4) and Wy (m^3)
                double I_m4 = ProfileProps.Iy_m4(sp);
                double W_m3 = ProfileProps.Wy_m3(sp);
                if (I_m4 <= 0 || W_m3 <= 0) continue;

                // Strength: returns M_Rd [kN·m] for given fy and γM0.
                double M_Rd_kNm = Eurocode3.BendingResistance_MRd_kNm(sp, inp.Fy_MPa, inp.GammaM);
                double util = (M_Rd_kNm > 1e-12) ? Math.Abs(inp.MEd_kNm) / M_Rd_kNm : double.PositiveInfinity;

                // SLS (uses Ref Δ and Ref I), Δ ∝ 1/I:
                // δ_new = δ_ref * (I_ref / I_new)
                double? deltaPred_mm = null;
                bool svcOk = true;

                if (inp.Delta_mm_Ref.HasValue && inp.Iref_m4.HasValue && inp.Iref_m4.Value > 1e-12)
                {
                    deltaPred_mm = inp.Delta_mm_Ref.Value * (inp.Iref_m4.Value / I_m4);
                    if (inp.ServiceabilityLimit_L_over_delta > 0 && deltaPred_mm.Value > 1e-12 && inp.Span_m > 1e-12)
                        svcOk = (inp.Span_m / (deltaPred_mm.Value / 1000.0) >= inp.ServiceabilityLimit_L_over_delta - 1e-9);
                }

                scored.Add(new CandidateScore
                {
                    Profile = sp,
                    Util = util,
                    PredDelta = deltaPred_mm,
                    SvcOk = svcOk,
                    // secondary key for tie-breaking: only a monotonic compare is needed.
                    Wy = W_m3,
                    Iy = I_m4
                });
            }

            // Best pick: utilization ≤ 1 (strength OK) AND (SLS OK if defined), then min Wy, then min Iy
            var passing = scored
                .Where(r => r.Util <= 1.000000001 && r.SvcOk)
                .OrderBy(r => r.Wy)
                .ThenBy(r => r.Iy)
                .ToList();

            var chosen = passing.Count > 0 ? passing[0] : null;

            if (chosen != null)
            {
                return new Result
                {
                    Profile = chosen.Profile,
                    Utilization_Strength = chosen.Util,
                    PredictedDelta_mm = chosen.PredDelta,
                    PassesServiceability = chosen.SvcOk,
                    Reason = "Min Wy that passes strength & SLS"
                };
            }
            else
            {
                // If none passes both, return the one with smallest utilization (most efficient strength)
                var best = scored.OrderBy(r => r.Util).FirstOrDefault();
                if (best == null) return null;

                return new Result
                {
                    Profile = best.Profile,
                    Utilization_Strength = best.Util,
                    PredictedDelta_mm = best.PredDelta,
                    PassesServiceability = best.SvcOk,
                    Reason = "No section passed; showing lowest strength utilization"
                };
            }
        }

        private sealed class CandidateScore
        {
            public SteelProfile Profile;
            public double Util;               // |MEd|/MRd
            public double? PredDelta;         // mm (reusing Ref Δ & Iref)
            public bool SvcOk;                // L/δ ≥ limit
            public double Wy;                 // m3 (smaller preferred, if has passed checks)
            public double Iy;                 // m4
        }

        public static double GetIy_m4(SteelProfile sp)
        {
            if (sp == null) return 0;
            if (sp.Iy_m4.HasValue && sp.Iy_m4.Value > 0) return sp.Iy_m4.Value;
            return (sp.Iy10_4_mm4 ?? 0) * 10000.0 * 1e-12;
        }

        public static double GetWy_m3(SteelProfile sp)
        {
            if (sp == null) return 0;
            if (sp.Wy_m3.HasValue && sp.Wy_m3.Value > 0) return sp.Wy_m3.Value;
            // Wy10_3 = cm^3: 1e3 mm^3 = 1 cm^3;  cm^3 → m^3 = cm^3 * 1e3 * 1e-9 = cm^3 * 1e-6
            return (sp.Wy10_3_mm3 ?? 0) * 1000.0 * 1e-9;
        }

        // Strong-axis section properties
        public static double GetStrongI_m4(SteelProfile sp) { return ProfileProps.Iy_m4(sp); }   // reuse existing reader
        public static double GetStrongW_m3(SteelProfile sp) { return ProfileProps.Wy_m3(sp); }   // reuse existing reader
    }
}
