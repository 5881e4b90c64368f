using System.Collections.Generic;

namespace FemBeam.BeamGeometry
{
    /// <summary>
    /// Ordered overhangs + spans. Zero means the segment is absent.
    /// </summary>
    public class BeamGeometry
    {
        public double LCantLeft { get; set; }
        public double LSpan1 { get; set; }
        public double LSpan2 { get; set; }
        public double LCantRight { get; set; }

        /// <summary>
        /// Node x positions starting at 0, adding one node per present segment; zero or negative
        /// lengths are skipped. Example: 0, 5, 4, 1.5 gives [0, 5, 9, 10.5]; all zero gives [0].
        /// </summary>
        public double[] BuildNodeX()
        {
            var xs = new List<double>();
            double x = 0.0;
            xs.Add(x);

            if (LCantLeft > 0) { x += LCantLeft; xs.Add(x); }
            if (LSpan1 > 0) { x += LSpan1; xs.Add(x); }
            if (LSpan2 > 0) { x += LSpan2; xs.Add(x); }
            if (LCantRight > 0) { x += LCantRight; xs.Add(x); }

            return xs.ToArray();
        }
    }

    /// <summary>
    /// Cross-section props. Prefer m-based fields; fall back to _mm if needed.
    /// NO E here.
    /// </summary>
    public static class ProfileProps
    {
        /// <summary>
        /// Returns 0 for a null profile or missing data; any axis other than Y uses the Z fields.
        /// Example: fallback 8356 [10^4 mm^4] gives 8.356e-5 m^4.
        /// </summary>
        public static double I_m4(SteelProfile sp, BendingAxis axis)
        {
            if (sp == null) return 0.0;

            // Prefer m-based fields when set
            if (axis == BendingAxis.Y && sp.Iy_m4 != null && sp.Iy_m4.Value > 0) return sp.Iy_m4.Value;
            if (axis == BendingAxis.Z && sp.Iz_m4 != null && sp.Iz_m4.Value > 0) return sp.Iz_m4.Value;

            // Fallback fields: Iy10_4_mm4 [10^4 mm^4] → m^4 = value * 1e4[mm4/10^4] * 1e-12
            if (axis == BendingAxis.Y) return (sp.Iy10_4_mm4 ?? 0.0) * 1e4 * 1e-12;
            else return (sp.Iz10_4_mm4 ?? 0.0) * 1e4 * 1e-12;
        }

        /// <summary>
        /// Same rules as I_m4. Example: fallback 557 [10^3 mm^3] gives 5.57e-4 m^3.
        /// </summary>
        public static double W_m3(SteelProfile sp, BendingAxis axis)
        {
            if (sp == null) return 0.0;

            // Prefer m-based if available
            if (axis == BendingAxis.Y && sp.Wy_m3 != null && sp.Wy_m3.Value > 0) return sp.Wy_m3.Value;
            if (axis == BendingAxis.Z && sp.Wz_m3 != null && sp.Wz_m3.Value > 0) return sp.Wz_m3.Value;

            // Fallback fields: W10_3_mm3 [10^3 mm^3] → m^3 = value * 1e3[mm3/10^3] * 1e-9
            if (axis == BendingAxis.Y) return (sp.Wy10_3_mm3 ?? 0.0) * 1e3 * 1e-9;
            else return (sp.Wz10_3_mm3 ?? 0.0) * 1e3 * 1e-9;
        }

        // Convenience overloads
        public static double Iy_m4(SteelProfile sp) { return I_m4(sp, BendingAxis.Y); }
        public static double Iz_m4(SteelProfile sp) { return I_m4(sp, BendingAxis.Z); }
        public static double Wy_m3(SteelProfile sp) { return W_m3(sp, BendingAxis.Y); }
        public static double Wz_m3(SteelProfile sp) { return W_m3(sp, BendingAxis.Z); }
    }
}
