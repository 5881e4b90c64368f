using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FemBeam.CoreModel;

namespace FemBeam.Infrastructure
{
    /// <summary>
    /// Jedno miejsce do kontroli jednostek i milimetryczek.
    /// Wszędzie używamy SI: m, N, N·m, Pa, m^4.
    /// Przelicz tylko tutaj (np. unikając x1000).
    /// </summary>
    public static class UnitGuard
    {
        /// <summary>
        /// Factor of 1000 applied once to every kN or kN/m value in BuildInternalLoadsOnce.
        /// </summary>
        private const double KN_TO_N = 1000.0;

        /// <summary>
        /// Both output lists are always created, so null inputs give empty lists. Each load is
        /// mapped and scaled on its own, e.g. PkN 2.5 becomes P 2500 N.
        /// </summary>
        public static void BuildInternalLoadsOnce(
            IReadOnlyList<PointLoadInput> uiPointLoads,
            IReadOnlyList<DistLoadInput>  uiDistLoads,
            Func<int,double,(int elemIdx,double xLocal)> mapToElement,
            out List<FemBeam.CoreModel.PointLoad> pointLoadsN,
            out List<FemBeam.CoreModel.DistLoad>  distLoadsNm)
        {
            pointLoadsN = new List<FemBeam.CoreModel.PointLoad>();
            distLoadsNm = new List<FemBeam.CoreModel.DistLoad>();

            if (uiPointLoads != null)
            {
                foreach (var p in uiPointLoads)
                {
                    var (idx, xloc) = mapToElement(p.Beam, p.X);
                    pointLoadsN.Add(new FemBeam.CoreModel.PointLoad
                    {
                        ElementIndex = idx,
                        XLocal = xloc,
                        P = p.PkN * KN_TO_N,
                        Type = p.Type
                    });
                }
            }

            if (uiDistLoads != null)
            {
                foreach (var q in uiDistLoads)
                {
                    var (b1, x1) = mapToElement(q.Beam, q.XStart);
                    var (b2, x2) = mapToElement(q.Beam, q.XEnd);
                    // Both ends are mapped separately and must land on the same element; the
                    // method throws rather than splitting, so loads must already be split per
                    // element.
                    if (b1 != b2)
                        throw new NotSupportedException("UI distributed load spans multiple elements; use splitter before calling UnitGuard.");

                    distLoadsNm.Add(new FemBeam.CoreModel.DistLoad
                    {
                        ElementIndex = b1,
                        XStart = x1,
                        XEnd = x2,
                        qStart = q.QStart * KN_TO_N,
                        qEnd = q.QEnd * KN_TO_N,
                        Type = q.Type
                    });
                }
            }
        }

        public static string AuditLoadsAndParams(
            IEnumerable<FemBeam.CoreModel.PointLoad> pointsN,
            IEnumerable<FemBeam.CoreModel.DistLoad>  distsNm,
            double E_Pa, double I_m4)
        {
            var sb = new StringBuilder();

            double maxP = pointsN?.Select(p => Math.Abs(p.P)).DefaultIfEmpty(0).Max() ?? 0.0;
            // Each distributed load contributes its larger absolute end intensity, so a load from
            // -3000 to 1000 N/m counts as 3000.
            double maxQ = distsNm?.Select(q => Math.Max(Math.Abs(q.qStart), Math.Abs(q.qEnd))).DefaultIfEmpty(0).Max() ?? 0.0;

            sb.AppendLine($"[Unit audit]");
            sb.AppendLine($"E = {E_Pa:E3} Pa  |  I = {I_m4:E3} m^4");
            sb.AppendLine($"Max point load P = {maxP:E3} N");
            sb.AppendLine($"Max UDL q = {maxQ:E3} N/m");

            // Fires when the maximum divided by 1000 is within 1e-9 of an integer: 5000 gives 5.0
            // and triggers it, 2500 gives 2.5 and does not; zero is excluded.
            if (Math.Abs(maxQ / 1000.0 - Math.Round(maxQ / 1000.0)) < 1e-9 && maxQ > 0)
                sb.AppendLine("! Hint: q looks like a multiple of 1000. Ensure conversion kN/m -> N/m is applied exactly once.");
            if (Math.Abs(maxP / 1000.0 - Math.Round(maxP / 1000.0)) < 1e-9 && maxP > 0)
                sb.AppendLine("! Hint: P looks like a multiple of 1000. Ensure conversion kN -> N is applied exactly once.");

            return sb.ToString();
        }

        /// <summary>
        /// Konwersja wyłącznie do GUI (mm). Nie używać w FrameEngine!
        /// </summary>
        public static double ToMillimetres(double v_m) => v_m * KN_TO_N;
    }
}
