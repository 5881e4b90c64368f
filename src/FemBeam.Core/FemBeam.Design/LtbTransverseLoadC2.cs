using System;

namespace FemBeam.Design
{
    /// <summary>
    /// C2 of a simply supported span under transverse point loads, for the C-factors dialog's C2 choice
    /// (ENV 1993-1-1:1992 Annex F, Table F.1.2, beside the Table F.1.1 C1/C3 of LateralTorsionalBuckling):
    /// one load at mid-span, or two equal loads at the quarter points. The table gives k = 1.0 and k = 0.5;
    /// k between them is interpolated linearly and k outside is clamped to 0.5..1.0, as for Table F.1.1.
    /// </summary>
    public static class LtbTransverseLoadC2
    {
        public static double PointLoadAtMidSpan(double k)
        {
            return Interpolate(k, 0.432, 0.553);
        }

        public static double PointLoadsAtQuarterPoints(double k)
        {
            return Interpolate(k, 0.410, 0.430);
        }

        private static double Interpolate(double k, double atHalf, double atOne)
        {
            double kc = Math.Max(0.5, Math.Min(1.0, k));
            return atHalf + (atOne - atHalf) * (kc - 0.5) / 0.5;
        }
    }
}
