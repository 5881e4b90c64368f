using System;
using FemBeam.CoreModel;
namespace FemBeam.Analysis
{
    /// <summary>
    /// Helperi za pretvorbu momenata iz BeamResult za prikaz (plot) — bez utjecaja na solver.
    /// - GetEndMomentsForPlot(res, femConvention, plotConvention)
    /// - GetEndMomentsForPlot(res, signFactor)   // signFactor: +1 ili -1
    /// - Extension-metode: res.EndMomentsForPlot(...)
    /// </summary>
    public static class PlotMomentHelpers
    {
        /// <summary>
        /// Vraća (Mb_start, Mb_end) za prikaz.
        /// femConvention = konvencija kojom su M1/M2 zapisani u res (npr. AntiClockwisePositive).
        /// plotConvention = konvencija koju želiš prikazati (npr. ClockwisePositive).
        /// </summary>
        public static (double Mb_start, double Mb_end) GetEndMomentsForPlot(
            BeamResult res,
            MomentSignConvention femConvention,
            MomentSignConvention plotConvention)
        {
            // A missing result is an error, but a result with no elements plots as zero end
            // moments rather than throwing.
            if (res == null) throw new ArgumentNullException(nameof(res));
            if (res.Elements == null || res.Elements.Length == 0)
                return (0.0, 0.0);

            // Only the outer ends are used: M1 of the first element and M2 of the last. With a
            // single element, both come from Elements[0].
            double m1 = res.Elements[0].M1;                           // prvi element
            double m2 = res.Elements[res.Elements.Length - 1].M2;     // zadnji element

            // Any two differing conventions are treated as opposite, so a mismatch only flips the
            // sign.
            double factor = (femConvention == plotConvention) ? 1.0 : -1.0;
            return (factor * m1, factor * m2);
        }

        /// <summary>
        /// Vraća (Mb_start, Mb_end) za prikaz, uz faktor u {-1, +1}.
        /// </summary>
        public static (double Mb_start, double Mb_end) GetEndMomentsForPlot(BeamResult res, double signFactor)
        {
            if (res == null) throw new ArgumentNullException(nameof(res));
            if (res.Elements == null || res.Elements.Length == 0) return (0.0, 0.0);

            double m1 = res.Elements[0].M1;
            double m2 = res.Elements[res.Elements.Length - 1].M2;
            // Both moments are scaled by signFactor as given. For example, -1 turns (5, -3) into
            // (-5, 3).
            return (signFactor * m1, signFactor * m2);
        }
    }

    /// <summary>
    /// Extension-metode da možeš pisati res.EndMomentsForPlot(...)
    /// (umjesto PlotMomentHelpers.GetEndMomentsForPlot(res, ...)).
    /// </summary>
    public static class PlotMomentExtensions
    {
        public static (double, double) EndMomentsForPlot(this BeamResult res,
            MomentSignConvention femConvention, MomentSignConvention plotConvention)
            => PlotMomentHelpers.GetEndMomentsForPlot(res, femConvention, plotConvention);

        public static (double, double) EndMomentsForPlot(this BeamResult res, double signFactor)
            => PlotMomentHelpers.GetEndMomentsForPlot(res, signFactor);
    }
}
