namespace FemBeam
{
    /// <summary>MainWindow: lateral-torsional buckling values of the ULS-per-span rows.</summary>
    public partial class MainWindow
    {
        /// <summary>
        /// True when the span's LTB value is known without an Advanced Design pass: the top flange is
        /// restrained and the moment is sagging, so M_b,Rd equals the cross-section M_Rd (EC3 6.3.2 not needed).
        /// </summary>
        private bool HasLtbDataAvailable(double mEd_kNm)
        {
            return IsLtbSkippedForRestrainedSagging(mEd_kNm);
        }

        /// <summary>
        /// M_b,Rd and η_LT of the span from the live Advanced Design LTB cache (span, combination, governing
        /// point); null when that pass has not produced them yet.
        /// </summary>
        private void PopulateAdvancedLtbLiveResultForSpan(int spanIndex, string combinationName, string governing, double mEd_kNm,
            out double? mbRd_kNm, out double? etaLT)
        {
            if (!TryGetAdvancedDesignLtbValues(spanIndex, combinationName, governing, mEd_kNm, out mbRd_kNm, out etaLT))
            {
                mbRd_kNm = null;
                etaLT = null;
            }
        }
    }
}
