using System;
using FemBeam.CoreModel;

namespace FemBeam.Core
{
    /// <summary>
    /// FEM-only: critical quantities per span segment with ownership rule.
    /// Works for ANY uniform member.
    /// No correction formulas applied.
    /// </summary>
    public static class BeamSpanAnalyzer
    {
        /// <summary>
        /// Each governing value is stored with the companion force taken from the same sample, so
        /// Mmax and V_at_Mmax always belong to one element end.
        /// </summary>
        public struct CritPairs
        {
            public double Mmax_kNm;
            public double V_at_Mmax_kN;
            public double X_at_Mmax;
            public int Elem_at_Mmax;
            public string End_at_Mmax;   // "L" or "R"

            public double Vmax_kN;
            public double M_at_Vmax_kNm;
            public double X_at_Vmax;
            public int Elem_at_Vmax;
            public string End_at_Vmax;   // "L" or "R"
        }

        public struct Sample
        {
            public double X;      // global x at the sampled end
            public double M;      // moment value (already oriented)
            public double V;      // shear value (already oriented)
            public int Elem;      // element index (0-based)
            public bool IsLeftEnd; // true -> L end of element, false -> R end
        }

        /// <summary>
        /// Ownership rule:
        /// - First span:  sample at x==x0  (overleg start; support-1 off) -> INCLUDE
        /// - Middle/Last: do NOT sample x==x0 (shared with previous span end) -> EXCLUDE
        /// - Samples exactly at x==x1: allow ONLY the right endpoint (R end) of the element ending there,
        ///   exclude the left endpoint (L end) of the next element to avoid double counting.
        /// </summary>
        public static CritPairs FindCriticalPairs(
            BeamResult r,
            double x0,
            double x1,
            bool isFirstSpan,
            bool isLastSpan, // kept for API compatibility; not used in filtering now
            bool useOwnershipRule = true)
        {
            // If the input is missing or has too few nodes, the result is an all-default struct
            // with null End strings.
            if (r == null || r.Elements == null || r.Elements.Length == 0 || r.NodeX == null || r.NodeX.Length < 2)
                return default(CritPairs);

            if (!useOwnershipRule)
                return FindInRange(r, x0, x1, isFirstSpan, isLastSpan);

            return FindWithOwnership(r, x0, x1, isFirstSpan, isLastSpan);
        }

        // ----------------- helpers -----------------

        private static CritPairs FindWithOwnership(
            BeamResult r,
            double x0,
            double x1,
            bool isFirstSpan,
            bool isLastSpan)
        {
            var crit = default(CritPairs);
            // Starting at negative infinity makes the first accepted sample win even when its
            // value is zero, and it lets the code afterwards tell "nothing accepted" apart from
            // "all zero".
            double bestAbsM = double.NegativeInfinity;
            double bestAbsV = double.NegativeInfinity;

            int n = r.Elements.Length;
            for (int i = 0; i < n; i++)
            {
                // Left end sample (L end of element i)
                Sample sL = MakeSample(r, i, true);
                // For a middle or last span, IsInsideSpan already removes x0. AcceptByBoundarySide
                // then decides which element end owns x1.
                if (IsInsideSpan(sL.X, x0, x1, isFirstSpan) &&
                    AcceptByBoundarySide(sL, x0, x1, isFirstSpan))
                {
                    UpdateCrit(ref crit, ref bestAbsM, ref bestAbsV, sL);
                }

                // Right end sample (R end of element i)
                Sample sR = MakeSample(r, i, false);
                if (IsInsideSpan(sR.X, x0, x1, isFirstSpan) &&
                    AcceptByBoundarySide(sR, x0, x1, isFirstSpan))
                {
                    UpdateCrit(ref crit, ref bestAbsM, ref bestAbsV, sR);
                }
            }

            // If nothing found (e.g., span shorter than mesh), zero out
            if (double.IsNegativeInfinity(bestAbsM))
            {
                crit.Mmax_kNm = 0.0;
                crit.V_at_Mmax_kN = 0.0;
            }

            if (double.IsNegativeInfinity(bestAbsV))
            {
                crit.Vmax_kN = 0.0;
                crit.M_at_Vmax_kNm = 0.0;
            }

            return crit;
        }

        private static CritPairs FindInRange(
            BeamResult r,
            double x0,
            double x1,
            bool isFirstSpan,
            bool isLastSpan)
        {
            var crit = default(CritPairs);
            double bestAbsM = double.NegativeInfinity;
            double bestAbsV = double.NegativeInfinity;

            int n = r.Elements.Length;
            for (int i = 0; i < n; i++)
            {
                Sample sL = MakeSample(r, i, true);
                // This range test is 1e-12 wide, but AcceptByBoundarySide matches x0 and x1 within
                // 1e-9. Nodes in that band are therefore still filtered by the boundary rule, and
                // a middle span drops x0 here too.
                if (sL.X >= x0 - 1e-12 && sL.X <= x1 + 1e-12 &&
                    AcceptByBoundarySide(sL, x0, x1, isFirstSpan))
                {
                    UpdateCrit(ref crit, ref bestAbsM, ref bestAbsV, sL);
                }

                Sample sR = MakeSample(r, i, false);
                if (sR.X >= x0 - 1e-12 && sR.X <= x1 + 1e-12 &&
                    AcceptByBoundarySide(sR, x0, x1, isFirstSpan))
                {
                    UpdateCrit(ref crit, ref bestAbsM, ref bestAbsV, sR);
                }
            }

            if (double.IsNegativeInfinity(bestAbsM))
            {
                crit.Mmax_kNm = 0.0;
                crit.V_at_Mmax_kN = 0.0;
            }

            if (double.IsNegativeInfinity(bestAbsV))
            {
                crit.Vmax_kN = 0.0;
                crit.M_at_Vmax_kNm = 0.0;
            }

            return crit;
        }

        private static Sample MakeSample(BeamResult r, int elemIndex, bool leftEnd)
        {
            // NodeX must hold one entry more than Elements, because the R end of element i reads
            // NodeX[i + 1].
            var e = r.Elements[elemIndex];

            double x = leftEnd
                ? r.NodeX[elemIndex]
                : r.NodeX[elemIndex + 1];

            // Element-end forces from FEM:
            //  L end: M1, V1
            //  R end: M2, V2
            // Sign convention: right end uses -M2, -V2
            double m = leftEnd ? e.M1 : -e.M2;
            // Negating the right end puts both ends of an element in one convention, so an element
            // whose M2 is 12 samples as -12 at its R end.
            double v = leftEnd ? e.V1 : -e.V2;

            return new Sample
            {
                Elem = elemIndex,
                IsLeftEnd = leftEnd,
                X = x,
                M = m,
                V = v
            };
        }

        private static bool IsInsideSpan(double x, double x0, double x1, bool isFirstSpan)
        {
            if (isFirstSpan)
            {
                // First span: include overleg start (x0) and end (x1)
                return x >= x0 - 1e-9 && x <= x1 + 1e-9;
            }
            else
            {
                // Middle/Last: exclude shared start node (x0), includes end (x1)
                return x > x0 + 1e-9 && x <= x1 + 1e-9;
            }
        }

        /// <summary>
        /// Sampling ownership:
        /// - Exactly at x0:
        ///     * first span: allow ONLY L endpoint
        ///     * others   : reject (belongs to previous span end)
        /// - Exactly at x1:
        ///     * allow ONLY R endpoint (the ending element's right node)
        ///     * reject L endpoint
        /// - Other internal nodes:
        ///     * accept both ends (no inclusion issue).
        /// </summary>
        private static bool AcceptByBoundarySide(Sample s, double x0, double x1, bool isFirstSpan)
        {
            const double EPS = 1e-9;

            // A node counts as a boundary within 1e-9. Past that tolerance both element ends are
            // accepted as internal samples.
            bool atX0 = Math.Abs(s.X - x0) <= EPS;
            bool atX1 = Math.Abs(s.X - x1) <= EPS;

            if (atX0)
            {
                // Span start:
                //  - First span: can use overleg start (L end)
                //  - Middle/Last: do not duplicate, even left end
                return isFirstSpan && s.IsLeftEnd;
            }

            if (atX1)
            {
                // Span end: allow only the R endpoint (i.e., the ending element's right node)
                return !s.IsLeftEnd;
            }

            // Regular internal nodes: accept both Left/Right ends
            return true;
        }

        private static void UpdateCrit(
            ref CritPairs crit,
            ref double bestAbsM,
            ref double bestAbsV,
            Sample s)
        {
            double am = Math.Abs(s.M);
            // The test is strict, so on equal magnitudes the first sample in element order wins,
            // which is the L end before the R end. The signed value is kept: samples of -30 and 25
            // give Mmax_kNm = -30.
            if (am > bestAbsM)
            {
                bestAbsM = am;
                crit.Mmax_kNm = s.M;
                crit.V_at_Mmax_kN = s.V;
                crit.X_at_Mmax = s.X;
                crit.Elem_at_Mmax = s.Elem;
                crit.End_at_Mmax = s.IsLeftEnd ? "L" : "R";
            }

            double av = Math.Abs(s.V);
            if (av > bestAbsV)
            {
                bestAbsV = av;
                crit.Vmax_kN = s.V;
                crit.M_at_Vmax_kNm = s.M;
                crit.X_at_Vmax = s.X;
                crit.Elem_at_Vmax = s.Elem;
                crit.End_at_Vmax = s.IsLeftEnd ? "L" : "R";
            }
        }
    }
}
