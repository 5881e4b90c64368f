/*
 * Splits a span at lateral restraints into segments, checks lateral-torsional buckling on each,
 * and reports the segment with the highest utilisation as governing. ParseRestraintsRelative_m
 * turns free text into sorted span-relative positions that include 0 and the span length whenever
 * that length is positive. EvaluateSpan turns those positions back into segments and reads each
 * segment's end moments from AdvancedDesignPipeline.GetSpanEndForces. It then picks C1, C2 and C3
 * factors and calls LateralTorsionalBuckling.Compute through LtbInputBuilder. DedupAndSort is
 * shared by both to clamp, sort and merge points. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;

namespace FemBeam.Design
{
    /// <summary>
    /// Lateral-torsional buckling check of a span split into unbraced <b>segments</b> between lateral restraints.
    /// <para>
    /// <b>Internal units:</b> segment geometry uses metres; section properties use mm; moments are kNm.
    /// </para>
    /// </summary>
    public static class LtbUnbracedSegmentDesign
    {
        /// <summary>
        /// Positions are in the beam's global x (spanX0_m plus the relative restraint position);
        /// setters are internal so only EvaluateSpan fills a segment.
        /// </summary>
        public sealed class Segment
        {
            /// <summary>
            /// One-based, in order along the span.
            /// </summary>
            public int Index { get; internal set; }
            public double X0_m { get; internal set; }
            public double X1_m { get; internal set; }
            public double Lb_m { get; internal set; }
            public double Mi_kNm { get; internal set; }
            public double Mj_kNm { get; internal set; }
            public double Psi { get; internal set; }
            public double MEd_kNm { get; internal set; }
            public double ChiLT { get; internal set; }
            public double MbRd_kNm { get; internal set; }
            public double Mcr_kNm { get; internal set; }
            public double EtaLT { get; internal set; }
            public string Note { get; internal set; }
        }

        /// <summary>
        /// The Governing fields stay null when the inputs are invalid or every segment was skipped.
        /// UsedSegments is true only when the span was split into more than one segment.
        /// </summary>
        public sealed class SpanLtbResult
        {
            public bool UsedSegments { get; internal set; }
            public double? GoverningEtaLT { get; internal set; }
            public double? GoverningMbRd_kNm { get; internal set; }
            public double? GoverningChiLT { get; internal set; }
            public double? GoverningMcr_kNm { get; internal set; }
            public string GoverningNote { get; internal set; }
            public List<Segment> Segments { get; internal set; } = new List<Segment>();
        }

        /// <summary>
        /// Returns an empty list for a non-positive span length. Otherwise 0 and the span length
        /// are always added before any parsed value.
        /// </summary>
        public static List<double> ParseRestraintsRelative_m(string text, double spanLen_m)
        {
            var list = new List<double>();
            if (spanLen_m <= 0) return list;
            list.Add(0.0);
            list.Add(spanLen_m);
            if (string.IsNullOrWhiteSpace(text)) return DedupAndSort(list, spanLen_m);

            // Comma is a separator like semicolon and whitespace, so "2,5" is read as two
            // positions, 2 and 5, not as one decimal number.
            char[] delim = new[] { ';', ',', ' ', '\t', '\r', '\n' };
            var parts = (text ?? "").Split(delim, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                double v;
                // Invariant culture is tried first, then the current culture; a token that parses
                // under neither is skipped silently.
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    && !double.TryParse(parts[i], NumberStyles.Float, CultureInfo.CurrentCulture, out v))
                    continue;
                // Out-of-range values are clamped onto an end, where DedupAndSort then merges them
                // with the end point already in the list.
                if (v < 0) v = 0;
                if (v > spanLen_m) v = spanLen_m;
                list.Add(v);
            }
            // Example with span 6: "1.5; 3 9" gives tokens 1.5, 3 and 9. The 9 is clamped to 6, so
            // the list is 0, 6, 1.5, 3, 6 and sorts and merges to 0, 1.5, 3, 6.
            return DedupAndSort(list, spanLen_m);
        }

        /// <summary>
        /// restraintPositionsRel_m is measured from spanX0_m. pickMEd_kNm receives Mi, Mj and
        /// MmaxWithinSpan_kNm and returns the design moment; when null, the default picker below is
        /// used.
        /// </summary>
        public static SpanLtbResult EvaluateSpan(
            BeamResult res,
            double spanX0_m,
            double spanX1_m,
            bool isFirstSpan,
            bool isCantileverSpan,
            SteelProfile profile,
            Eurocode3.SectionClass secClass,
            LateralTorsionalBuckling.BucklingCurve curve,
            double fy_MPa,
            double gammaM1,
            double E_MPa,
            double G_MPa,
            double kLTB,
            double kw,
            IList<double> restraintPositionsRel_m,
            bool topFlangeRestrained_SaggingNoLTB,
            double? psiOverrideForAllSegments,
            Func<double, double, double, double> pickMEd_kNm,
            double MmaxWithinSpan_kNm,
            LoadApplicationPoint loadPoint = LoadApplicationPoint.Center,
            double? customZg_mm = null,
            double? customZj_mm = null,
            LateralTorsionalBuckling.CantileverTransverseLoad cantileverLoad = LateralTorsionalBuckling.CantileverTransverseLoad.UniformLoadQ)
        {
            var spanRes = new SpanLtbResult();
            // A null result or profile, or a span no longer than 1e-12 m, returns at once with
            // null governing values and only a note.
            if (res == null || profile == null || spanX1_m <= spanX0_m + 1e-12)
            {
                spanRes.UsedSegments = false;
                spanRes.GoverningNote = "LTB: missing result/profile/span.";
                return spanRes;
            }

            double spanLen = spanX1_m - spanX0_m;
            // ToList passes a copy, which matters because DedupAndSort clamps and sorts its
            // argument in place; a null list means one segment over the whole span.
            var rel = restraintPositionsRel_m == null
                ? new List<double> { 0, spanLen }
                : DedupAndSort(restraintPositionsRel_m.ToList(), spanLen);
            // For a span shorter than 1e-6 m, DedupAndSort can merge 0 and the span length into a
            // single point; this restores both ends.
            if (rel.Count < 2) rel = new List<double> { 0, spanLen };

            var segments = new List<Tuple<double, double>>();
            for (int i = 0; i < rel.Count - 1; i++)
            {
                double xr0 = rel[i];
                double xr1 = rel[i + 1];
                // Consecutive points closer than 1e-9 m give no segment; the rest are shifted to
                // global x by adding spanX0_m.
                if (xr1 <= xr0 + 1e-9) continue;
                segments.Add(Tuple.Create(spanX0_m + xr0, spanX0_m + xr1));
            }

            if (segments.Count == 0)
                segments.Add(Tuple.Create(spanX0_m, spanX1_m));

            spanRes.UsedSegments = segments.Count > 1;

            if (pickMEd_kNm == null) pickMEd_kNm = DefaultPickMEd_kNm3;

            // Starting at negative infinity means the first evaluated segment always becomes the
            // worst, even with a utilisation of 0.
            double worstEta = double.NegativeInfinity;
            Segment worstSeg = null;

            for (int si = 0; si < segments.Count; si++)
            {
                double x0 = segments[si].Item1;
                double x1 = segments[si].Item2;
                double lb = x1 - x0;

                var seg = new Segment
                {
                    Index = si + 1,
                    X0_m = x0,
                    X1_m = x1,
                    Lb_m = lb
                };

                // The first-span flag is passed as true only for the first segment of a first
                // span.
                var ends = AdvancedDesignPipeline.GetSpanEndForces(
                    res,
                    x0,
                    x1,
                    isFirstSpan: isFirstSpan && si == 0);

                seg.Mi_kNm = ends.Mi_kNm;
                seg.Mj_kNm = ends.Mj_kNm;

                // Only the two end moments are tested for hogging (below -1e-12 kNm); a moment
                // that changes sign between the ends does not make the segment count as hogging.
                bool segmentHasHogging = (seg.Mi_kNm < -1e-12 || seg.Mj_kNm < -1e-12);

                // An override replaces the end-moment psi for every segment, skipped ones
                // included.
                seg.Psi = psiOverrideForAllSegments ?? LtbInputBuilder.PsiFromEndMoments(seg.Mi_kNm, seg.Mj_kNm);

                // A skipped segment is recorded with ChiLT 1 and zero resistances, but `continue`
                // keeps it out of the worst-segment comparison.
                if (topFlangeRestrained_SaggingNoLTB && !segmentHasHogging)
                {
                    seg.Note = "LTB skipped (segment sagging; top flange restrained).";
                    seg.ChiLT = 1.0;
                    seg.MbRd_kNm = 0.0;
                    seg.Mcr_kNm = 0.0;
                    seg.EtaLT = 0.0;
                    spanRes.Segments.Add(seg);
                    continue;
                }

                double medAbs = pickMEd_kNm(seg.Mi_kNm, seg.Mj_kNm, MmaxWithinSpan_kNm);
                seg.MEd_kNm = medAbs;

                double C1 = 1.0;
                double C2 = 0.0;
                double C3 = 0.0;
                string cantileverAnnexINote = null;
                // A cantilever first tries Annex I C1 and C2 using the load height z_g, with C3
                // set to 0. If that fails, it falls back to the Table F.1.1 C1 and C3 used for
                // other spans, and the note records which path was taken.
                if (isCantileverSpan)
                {
                    LtbInputBuilder.ResolveZgZj_mm(profile, loadPoint, customZg_mm, customZj_mm, out double zgU, out double zjU);
                    // Missing Iz, It or Iw become 0 in this context rather than stopping the
                    // check.
                    var cantCtx = new LateralTorsionalBuckling.Inputs
                    {
                        E_MPa = E_MPa,
                        G_MPa = G_MPa,
                        Iz_mm4 = profile.Iz_mm4 ?? 0.0,
                        It_mm4 = profile.It_mm4 ?? 0.0,
                        Iw_mm6 = profile.Iw_mm6 ?? 0.0,
                        LLTB_mm = seg.Lb_m * 1000.0,
                        z_g_mm = zgU,
                        IsCantilever = true,
                        CantileverLoad = cantileverLoad
                    };
                    double c1a, c2a;
                    string annotation;
                    if (LateralTorsionalBuckling.TryComputeCantileverC1C2_AnnexI(cantCtx, out c1a, out c2a, out annotation))
                    {
                        C1 = c1a;
                        C2 = c2a;
                        C3 = 0.0;
                        cantileverAnnexINote = string.IsNullOrWhiteSpace(annotation)
                            ? "Cantilever Annex I."
                            : annotation;
                    }
                    else
                    {
                        C1 = LateralTorsionalBuckling.ComputeC1_TableF11_Public(seg.Psi, kLTB);
                        C2 = 0.0;
                        C3 = LateralTorsionalBuckling.ComputeC3_TableF11_Public(seg.Psi, kLTB);
                        cantileverAnnexINote =
                            "Cantilever Annex I not applicable; used Table F.1.1 fallback.";
                    }
                }
                else
                {
                    C1 = LateralTorsionalBuckling.ComputeC1_TableF11_Public(seg.Psi, kLTB);
                    C2 = 0.0;
                    C3 = LateralTorsionalBuckling.ComputeC3_TableF11_Public(seg.Psi, kLTB);
                }

                // The chosen C factors are passed explicitly; lengths and moments go in as metres
                // and kNm and come back in N·mm.
                var ltbRes = LateralTorsionalBuckling.Compute(
                    LtbInputBuilder.ForMajorBendingYy(
                        profile,
                        seg.Lb_m,
                        fy_MPa,
                        secClass,
                        gammaM1,
                        E_MPa,
                        G_MPa,
                        kLTB,
                        kw,
                        seg.Psi,
                        curve,
                        seg.MEd_kNm,
                        isCantilever: isCantileverSpan,
                        c1: C1,
                        c2: C2,
                        c3: C3,
                        loadPoint: loadPoint,
                        customZg_mm: customZg_mm,
                        customZj_mm: customZj_mm));

                seg.ChiLT = ltbRes.ChiLT;
                // N·mm is converted to kNm by dividing by 1e6, e.g. 250e6 N·mm gives 250 kNm; NaN
                // or zero is stored as 0.
                seg.MbRd_kNm = (!double.IsNaN(ltbRes.MbRd_Nmm) && Math.Abs(ltbRes.MbRd_Nmm) > 0)
                    ? (ltbRes.MbRd_Nmm / 1e6)
                    : 0.0;
                seg.Mcr_kNm = (!double.IsNaN(ltbRes.Mcr_Nmm) && Math.Abs(ltbRes.Mcr_Nmm) > 0)
                    ? (ltbRes.Mcr_Nmm / 1e6)
                    : 0.0;
                // A missing utilisation becomes 0, so such a segment can only govern when every
                // other evaluated segment also has 0 or less.
                seg.EtaLT = ltbRes.Utilization ?? 0.0;

                // Only the first note from the buckling result is kept.
                string ltbNote = (ltbRes.Notes != null && ltbRes.Notes.Count > 0)
                    ? ltbRes.Notes[0]
                    : "LTB ok";

                // For example: "C1=1.77, C2=0, C3=0.939. LTB ok", with the cantilever note
                // appended after a space when present.
                seg.Note = string.Format(CultureInfo.InvariantCulture,
                    "C1={0:0.###}, C2={1:0.###}, C3={2:0.###}. {3}{4}",
                    C1, C2, C3, ltbNote,
                    string.IsNullOrWhiteSpace(cantileverAnnexINote) ? "" : (" " + cantileverAnnexINote));

                spanRes.Segments.Add(seg);

                // Strict greater-than keeps the earlier segment on a tie.
                if (seg.EtaLT > worstEta)
                {
                    worstEta = seg.EtaLT;
                    worstSeg = seg;
                }
            }

            if (worstSeg != null && worstEta > double.NegativeInfinity)
            {
                spanRes.GoverningEtaLT = worstSeg.EtaLT;
                spanRes.GoverningMbRd_kNm = worstSeg.MbRd_kNm;
                spanRes.GoverningChiLT = worstSeg.ChiLT;
                spanRes.GoverningMcr_kNm = worstSeg.Mcr_kNm;
                spanRes.GoverningNote = string.Format(CultureInfo.InvariantCulture,
                    "Governing seg #{0}: Lb={1:0.###}m, ψ={2:0.###}, Mi/Mj=({3:0.###}/{4:0.###}), ηLT={5:0.###}. {6}",
                    worstSeg.Index, worstSeg.Lb_m, worstSeg.Psi, worstSeg.Mi_kNm, worstSeg.Mj_kNm, worstSeg.EtaLT, worstSeg.Note);
            }
            else
            {
                spanRes.GoverningNote = "LTB: no governing segment (all skipped or invalid).";
            }

            return spanRes;
        }

        /// <summary>
        /// If neither end moment is negative, the design moment is |MmaxWithinSpan_kNm|, a value
        /// for the whole span, not this segment. Otherwise it is the larger hogging end moment.
        /// Example: Mi=-40, Mj=15 gives 40; Mi=10, Mj=5, Mmax=80 gives 80.
        /// </summary>
        private static double DefaultPickMEd_kNm3(double Mi_kNm, double Mj_kNm, double MmaxWithinSpan_kNm)
        {
            double min = Math.Min(Mi_kNm, Mj_kNm);
            if (min >= 0) return Math.Abs(MmaxWithinSpan_kNm);
            return Math.Abs(min);
        }

        /// <summary>
        /// Mutates the list passed in, since values are clamped to [0, spanLen_m] and sorted in
        /// place, then returns a new list. A point within 1e-6 of the last kept point is dropped,
        /// and 0 and spanLen_m are added when missing. Example with span 5: 3, -1, 5.0000001
        /// becomes 0, 3, 5.
        /// </summary>
        private static List<double> DedupAndSort(List<double> pts, double spanLen_m)
        {
            if (pts == null) return new List<double>();
            for (int i = 0; i < pts.Count; i++)
            {
                double v = pts[i];
                if (v < 0) v = 0;
                if (v > spanLen_m) v = spanLen_m;
                pts[i] = v;
            }
            pts.Sort();

            var outPts = new List<double>();
            for (int i = 0; i < pts.Count; i++)
            {
                if (outPts.Count == 0) outPts.Add(pts[i]);
                else if (Math.Abs(pts[i] - outPts[outPts.Count - 1]) > 1e-6) outPts.Add(pts[i]);
            }

            // outPts is empty only when the input list was empty; that case yields 0 followed by
            // the span length.
            if (outPts.Count == 0 || Math.Abs(outPts[0] - 0.0) > 1e-6) outPts.Insert(0, 0.0);
            if (Math.Abs(outPts[outPts.Count - 1] - spanLen_m) > 1e-6) outPts.Add(spanLen_m);
            return outPts;
        }
    }
}
