/*
 * Extracts design values for one span [x0, x1] from a finite-element beam result, using only the
 * forces at element ends. MakeSample turns each element end into a Sample. The Sample's position
 * comes from NodeX, and its moment and shear are flipped into one design-side sign convention.
 * GetSpanEndForces picks the samples at the two span ends, and FindCriticalPairs keeps the largest
 * |M| and the largest |V| inside the span. GetAnnexIQuarterMomentsForSpan interpolates a merged
 * whole-beam moment curve at the quarter points and combines the result with the critical moment.
 * Element e is treated as running from NodeX[e] to NodeX[e+1], and positions match within 1e-9.
 */
using System;
using System.Collections.Generic;
using FemBeam.CoreModel;

namespace FemBeam.Design
{
    public static class AdvancedDesignPipeline
    {
        /// <summary>
        /// One element end as seen by the design code: X is the node position, M and V are the end
        /// forces after the sign flip in MakeSample, Elem is the element index and IsLeftEnd tells
        /// which end the sample came from.
        /// </summary>
        private struct Sample
        {
            public double X;
            public double M;
            public double V;
            public int Elem;
            public bool IsLeftEnd;
        }

        /// <summary>
        /// Element elemIndex is taken to run from node elemIndex to node elemIndex+1, so NodeX
        /// needs at least elemIndex+2 entries or the right-end lookup throws. Example: M1 = 12 at a
        /// left end becomes M = -12, while M2 = 12 at a right end stays 12.
        /// </summary>
        private static Sample MakeSample(BeamResult r, int elemIndex, bool leftEnd)
        {
            var fe = r.Elements[elemIndex];

            // Sign convention for "design-side" plotting:
            // Left:  M=-M1, V=+V1
            // Right: M= M2, V=-V2

            var s = new Sample();
            s.Elem = elemIndex;
            s.IsLeftEnd = leftEnd;

            s.X = leftEnd ? r.NodeX[elemIndex] : r.NodeX[elemIndex + 1];

            if (leftEnd)
            {
                s.M = -fe.M1;
                s.V = +fe.V1;
            }
            else
            {
                s.M = +fe.M2;
                s.V = -fe.V2;
            }

            return s;
        }

        /// <summary>
        /// At a span boundary this keeps only samples belonging to the span. At x0 only a left end
        /// passes, which is the element starting there and running into the span. At x1 only a
        /// right end passes, which is the element ending there, and any other position passes. If
        /// x0 and x1 coincide within 1e-9, the x0 test runs first, so only left ends pass.
        /// </summary>
        private static bool AcceptByBoundarySide(Sample s, double x0, double x1)
        {
            bool atX0 = Math.Abs(s.X - x0) <= 1e-9;
            bool atX1 = Math.Abs(s.X - x1) <= 1e-9;

            if (atX0) return s.IsLeftEnd;
            if (atX1) return !s.IsLeftEnd;
            return true; // interior
        }

        /// <summary>
        /// Both branches admit x from within 1e-9 of x0 up to x1 + 1e-9. The second branch tests
        /// the x0 point on its own before requiring x to lie beyond x0 + 1e-9.
        /// </summary>
        private static bool IsInsideSpan(double x, double x0, double x1, bool isFirstSpan)
        {
            if (isFirstSpan)
                return x >= x0 - 1e-9 && x <= x1 + 1e-9;

            if (Math.Abs(x - x0) <= 1e-9)
                return true;

            return x > x0 + 1e-9 && x <= x1 + 1e-9;
        }

        /// <summary>
        /// End forces at the span start (i) and span end (j). End_i and End_j hold "L" or "R" for
        /// the element end used. They stay null when no sample matched, and then the forces and
        /// element index stay 0.
        /// </summary>
        public struct SpanEndForces
        {
            public double Mi_kNm;
            public double Vi_kN;
            public double Mj_kNm;
            public double Vj_kN;

            public int Elem_i;
            public int Elem_j;

            public string End_i;
            public string End_j;
        }

        public static SpanEndForces GetSpanEndForces(BeamResult r, double x0, double x1, bool isFirstSpan)
        {
            var out0 = new SpanEndForces();
            if (r == null || r.Elements == null || r.Elements.Length == 0 || r.NodeX == null || r.NodeX.Length < 2)
                return out0;

            bool hasI = false;
            bool hasJ = false;

            // Prefer exact, end-specific matches
            bool fallbackSetJ = false;
            SpanEndForces fallback = default;

            {
                int n = r.Elements.Length;
                // One pass over the elements, left end before right end. For i, a left end at x0
                // replaces an earlier right-end match, and a right end at x0 is taken only while
                // nothing is set. For j, every right end at x1 overwrites the previous one, and
                // left ends at x1 are only kept as a fallback. Example: nodes 0, 2, 5, 9 and span
                // 2–5. Element 0's right end sets i as "R", element 1's left end replaces it as
                // "L", and element 1's right end sets j. Element 2's left end at 5 is ignored
                // because j is already set.
                for (int e = 0; e < n; e++)
                {
                    var sL = MakeSample(r, e, leftEnd: true);
                    if ((!hasI || out0.End_i == "R") && Math.Abs(sL.X - x0) <= 1e-9 && AcceptByBoundarySide(sL, x0, x1))
                    {
                        out0.Mi_kNm = sL.M;
                        out0.Vi_kN = sL.V;
                        out0.Elem_i = sL.Elem;
                        out0.End_i = "L";
                        hasI = true;
                    }
                    if (!hasJ && Math.Abs(sL.X - x1) <= 1e-9)
                    {
                        fallback.Mj_kNm = sL.M;
                        fallback.Vj_kN = sL.V;
                        fallback.Elem_j = sL.Elem;
                        fallback.End_j = "L";
                        fallbackSetJ = true;
                    }

                    var sR = MakeSample(r, e, leftEnd: false);
                    if (!hasI && Math.Abs(sR.X - x0) <= 1e-9)
                    {
                        out0.Mi_kNm = sR.M;
                        out0.Vi_kN = sR.V;
                        out0.Elem_i = sR.Elem;
                        out0.End_i = "R";
                        hasI = true;
                    }
                    if (Math.Abs(sR.X - x1) <= 1e-9 && AcceptByBoundarySide(sR, x0, x1))
                    {
                        out0.Mj_kNm = sR.M;
                        out0.Vj_kN = sR.V;
                        out0.Elem_j = sR.Elem;
                        out0.End_j = "R";
                        hasJ = true;
                    }
                }
            }

            // A left end at x1 is used only when no element ends at x1.
            if (!hasJ && fallbackSetJ)
            {
                out0.Mj_kNm = fallback.Mj_kNm;
                out0.Vj_kN = fallback.Vj_kN;
                out0.Elem_j = fallback.Elem_j;
                out0.End_j = fallback.End_j;
            }

            return out0;
        }

        /// <summary>
        /// The largest |M| and the largest |V| in a span are tracked independently. Each is paired
        /// with the other force at the same sample, plus its position, element and end ("L"/"R").
        /// </summary>
        public struct CritPairs
        {
            public double Mmax_kNm;
            public double V_at_Mmax_kN;
            public double X_at_Mmax;
            public int Elem_at_Mmax;
            public string End_at_Mmax;

            public double Vmax_kN;
            public double M_at_Vmax_kNm;
            public double X_at_Vmax;
            public int Elem_at_Vmax;
            public string End_at_Vmax;
        }

        /// <summary>
        /// Only element ends are examined, so extremes between nodes are not seen. A sample must
        /// lie in the span by IsInsideSpan and pass AcceptByBoundarySide. At a support, that keeps
        /// the end of the element inside this span and drops the neighbour's end.
        /// </summary>
        public static CritPairs FindCriticalPairs(BeamResult r, double x0, double x1, bool isFirstSpan)
        {
            var crit = new CritPairs();
            if (r == null || r.Elements == null || r.Elements.Length == 0 || r.NodeX == null || r.NodeX.Length < 2)
                return crit;

            // Negative infinity lets the first accepted sample win even when its force is 0.
            double bestAbsM = double.NegativeInfinity;
            double bestAbsV = double.NegativeInfinity;

            int n = r.Elements.Length;
            for (int e = 0; e < n; e++)
            {
                var sL = MakeSample(r, e, leftEnd: true);
                if (IsInsideSpan(sL.X, x0, x1, isFirstSpan) && AcceptByBoundarySide(sL, x0, x1))
                    UpdateCrit(ref crit, ref bestAbsM, ref bestAbsV, sL);

                var sR = MakeSample(r, e, leftEnd: false);
                if (IsInsideSpan(sR.X, x0, x1, isFirstSpan) && AcceptByBoundarySide(sR, x0, x1))
                    UpdateCrit(ref crit, ref bestAbsM, ref bestAbsV, sR);
            }

            // With no accepted sample the pair stays at zero, with X and Elem at 0 and End null.
            if (double.IsNegativeInfinity(bestAbsM))
            {
                crit.Mmax_kNm = 0;
                crit.V_at_Mmax_kN = 0;
            }
            if (double.IsNegativeInfinity(bestAbsV))
            {
                crit.Vmax_kN = 0;
                crit.M_at_Vmax_kNm = 0;
            }

            return crit;
        }

        /// <summary>
        /// Strict &gt; keeps the first of equal magnitudes in scan order, which is element order
        /// with left before right. Signs are kept, so a sample with M = -40 beats one with M = 35
        /// and is stored as -40.
        /// </summary>
        private static void UpdateCrit(ref CritPairs crit, ref double bestAbsM, ref double bestAbsV, Sample s)
        {
            double aM = Math.Abs(s.M);
            if (aM > bestAbsM)
            {
                bestAbsM = aM;
                crit.Mmax_kNm = s.M;
                crit.V_at_Mmax_kN = s.V;
                crit.X_at_Mmax = s.X;
                crit.Elem_at_Mmax = s.Elem;
                crit.End_at_Mmax = s.IsLeftEnd ? "L" : "R";
            }

            double aV = Math.Abs(s.V);
            if (aV > bestAbsV)
            {
                bestAbsV = aV;
                crit.Vmax_kN = s.V;
                crit.M_at_Vmax_kNm = s.M;
                crit.X_at_Vmax = s.X;
                crit.Elem_at_Vmax = s.Elem;
                crit.End_at_Vmax = s.IsLeftEnd ? "L" : "R";
            }
        }

        /// <summary>
        /// One point of the piecewise-linear moment curve, holding a position and a design-side
        /// moment.
        /// </summary>
        public struct MomentPoint
        {
            public double X;
            public double M_kNm;
        }

        /// <summary>
        /// Each element adds its two MakeSample ends, the points are sorted by X, and points within
        /// 1e-9 of the last kept X collapse into one. A null input gives an empty list.
        /// </summary>
        public static List<MomentPoint> BuildGlobalEndMomentCurve(BeamResult r)
        {
            // Build points at each element’s direct sample positions:
            // x(i) = leftEnd? NodeX[i] : NodeX[j], M sign as in MakeSample (design-side)
            var pts = new List<MomentPoint>();

            if (r == null || r.Elements == null || r.NodeX == null)
                return pts;

            int n = r.Elements.Length;
            for (int e = 0; e < n; e++)
            {
                var sL = MakeSample(r, e, leftEnd: true);
                pts.Add(new MomentPoint { X = sL.X, M_kNm = sL.M });

                var sR = MakeSample(r, e, leftEnd: false);
                pts.Add(new MomentPoint { X = sR.X, M_kNm = sR.M });
            }

            // sort by X
            pts.Sort((a, b) => a.X.CompareTo(b.X));

            // Deduplicate near-equal X by taking max |M| within same X (typical for support points)
            var merged = new List<MomentPoint>();
            // A merge keeps the point with the larger |M|, so at a support where one side reports
            // -30 and the other -28, only -30 stays. On equal magnitudes the point sorted first
            // stays, and List.Sort is not stable, so for +30 and -30 either one may remain.
            for (int i = 0; i < pts.Count; i++)
            {
                if (merged.Count == 0 || Math.Abs(pts[i].X - merged[merged.Count - 1].X) > 1e-9)
                {
                    merged.Add(pts[i]);
                }
                else
                {
                    // same X: keep larger |M|
                    var last = merged[merged.Count - 1];
                    if (Math.Abs(pts[i].M_kNm) > Math.Abs(last.M_kNm))
                        merged[merged.Count - 1] = pts[i];
                }
            }

            return merged;
        }

        /// <summary>
        /// Piecewise-linear lookup: an x outside the curve takes the nearest end value, otherwise
        /// the first segment containing x is interpolated. Example: points (2, 10) and (4, -20) at
        /// x = 3 give t = 0.5 and 10 + 0.5·(-30) = -5. A null or empty curve gives 0, and a segment
        /// narrower than 1e-12 returns its first point.
        /// </summary>
        public static double EvaluateMomentLinear_kNm(List<MomentPoint> curve, double x)
        {
            if (curve == null || curve.Count == 0) return 0.0;

            // Clamp
            if (x <= curve[0].X) return curve[0].M_kNm;
            if (x >= curve[curve.Count - 1].X) return curve[curve.Count - 1].M_kNm;

            for (int i = 0; i < curve.Count - 1; i++)
            {
                var p0 = curve[i];
                var p1 = curve[i + 1];

                if (x >= p0.X - 1e-12 && x <= p1.X + 1e-12)
                {
                    double dx = p1.X - p0.X;
                    if (dx < 1e-12) return p0.M_kNm;

                    double t = (x - p0.X) / dx;
                    return p0.M_kNm + t * (p1.M_kNm - p0.M_kNm);
                }
            }

            return curve[curve.Count - 1].M_kNm;
        }

        /// <summary>
        /// Moments at the quarter, mid and three-quarter points of a span, plus the governing
        /// moment Mmax.
        /// </summary>
        public struct AnnexIQuarterMoments
        {
            public double Mmax_kNm;
            public double M025_kNm;
            public double M05_kNm;
            public double M075_kNm;
        }

        /// <summary>
        /// Example: x0 = 0 and x1 = 8 give evaluation points 2, 4 and 6 on the whole-beam curve.
        /// Mmax starts as the signed extreme from FindCriticalPairs and is replaced by any
        /// quarter-point moment of larger magnitude, so -50 against M05 = 60 gives 60. A span of
        /// length ≤ 1e-9 returns all zeros, and the curve is rebuilt on every call.
        /// </summary>
        public static AnnexIQuarterMoments GetAnnexIQuarterMomentsForSpan(
            BeamResult r,
            double x0,
            double x1,
            bool isFirstSpan)
        {
            var outp = new AnnexIQuarterMoments();

            if (r == null || r.Elements == null || r.Elements.Length == 0 || r.NodeX == null || r.NodeX.Length < 2)
                return outp;

            double L = x1 - x0;
            if (L <= 1e-9)
                return outp;

            // IMPORTANT:
            // Do not require exact x-position containment of nodes.
            // Use the actual result field along the full beam, then evaluate only at span quarter points.
            var curve = BuildGlobalEndMomentCurve(r);

            double x025 = x0 + 0.25 * L;
            double x05  = x0 + 0.50 * L;
            double x075 = x0 + 0.75 * L;

            outp.M025_kNm = EvaluateMomentLinear_kNm(curve, x025);
            outp.M05_kNm  = EvaluateMomentLinear_kNm(curve, x05);
            outp.M075_kNm = EvaluateMomentLinear_kNm(curve, x075);

            // Optional but useful: still expose the governing local extreme on the span
            var crit = FindCriticalPairs(r, x0, x1, isFirstSpan);
            outp.Mmax_kNm = crit.Mmax_kNm;

            // Safety fallback if a quarter-point moment is larger in magnitude
            double absBest = Math.Abs(outp.Mmax_kNm);
            ConsiderCandidate(ref outp.Mmax_kNm, ref absBest, outp.M025_kNm);
            ConsiderCandidate(ref outp.Mmax_kNm, ref absBest, outp.M05_kNm);
            ConsiderCandidate(ref outp.Mmax_kNm, ref absBest, outp.M075_kNm);

            return outp;
        }

        /// <summary>
        /// Strict &gt;, so a candidate of equal magnitude keeps the existing value and its sign.
        /// </summary>
        private static void ConsiderCandidate(ref double bestM, ref double bestAbs, double candidateM)
        {
            double a = Math.Abs(candidateM);
            if (a > bestAbs)
            {
                bestAbs = a;
                bestM = candidateM;
            }
        }
    }
}
