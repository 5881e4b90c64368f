/*
 * Moves per-span design data between the window's editable span rows, the main window and the
 * design engine, and fills the grids from what comes back. BuildEngineSpanInputs turns each span
 * row, plus the profile and class data the main window holds for that span, into engine inputs.
 * Engine results come back through ApplyComputedSpanState (LTB state per span),
 * LoadDesignRowsFromEngineResult and LoadSectionPropsFromEngineResult. UpdatePerSpanStaticInfo and
 * UpdateSectionPropsPanel refresh display data locally without the engine. Methods that write many
 * span-row properties set _suspendAutoRefresh for the whole loop and clear it in a finally block.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using static FemBeam.Design.Eurocode3;
using static FemBeam.Design.LateralTorsionalBuckling;

namespace FemBeam.Views
{
    public partial class AdvancedDesignWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Matches each computed state to the first span row with the same SpanIndex. Null states
        /// and states with no matching row are skipped. It then copies the engine's LTB outputs
        /// onto that row while keeping the user's manual cantilever choice and Custom load-point
        /// z-values.
        /// </summary>
        private void ApplyComputedSpanState(System.Collections.Generic.IList<FemBeam.AdvancedDesign.AdvancedDesignSpanComputedState> states)
        {
            if (states == null || this.SpanLtbInputs == null)
                return;

            // The flag is cleared in finally even if a setter throws. It is set to false
            // unconditionally rather than restored, so a caller that had already raised it finds
            // it cleared when this returns.
            this._suspendAutoRefresh = true;
            try
            {
                foreach (var st in states)
                {
                    if (st == null)
                        continue;

                    // If two rows share a SpanIndex, only the first one receives the state.
                    var span = this.SpanLtbInputs.FirstOrDefault(x => x != null && x.SpanIndex == st.SpanIndex);
                    if (span == null)
                        continue;

                    span.HasHoggingEnd = st.HasHoggingEnd;

                    if (!span.CantileverManuallyOverridden)
                        span.IsCantilever = st.IsCantilever;

                    // This is the flag that picks the kLTB/kw defaults: the user's value when
                    // overridden, otherwise the computed one.
                    bool isCantilever = span.CantileverManuallyOverridden ? span.IsCantilever : st.IsCantilever;

                    // A factor counts as untouched when it is 1 (within 1e-9) or non-positive. For
                    // example, on a cantilever kLTB = 1.0 becomes 2.0, but a user value of 1.5 is
                    // kept.
                    bool isKLTBDefault = Math.Abs(span.kLTB - 1.0) < 1e-9 || span.kLTB <= 1e-9;
                    bool isKwDefault = Math.Abs(span.kw - 1.0) < 1e-9 || span.kw <= 1e-9;

                    // Going from cantilever back to simply supported does not reset a 2.0 left
                    // from before, because the else branch only replaces non-positive values.
                    if (isCantilever)
                    {
                        // cantilever defaults = 2
                        if (isKLTBDefault) span.kLTB = 2.0;
                        if (isKwDefault)   span.kw = 2.0;
                    }
                    else
                    {
                        // simply supported defaults = 1
                        if (span.kLTB <= 1e-9) span.kLTB = 1.0;
                        if (span.kw   <= 1e-9) span.kw = 1.0;
                    }

                    span.PsiLT = st.PsiLT;
                    // Each moment takes the engine value, falls back to the row's current value
                    // when the engine gives null, and uses 0 when both are null.
                    span.ApplyAnnexIMomentsFromAnalysisIfAllowed(
                        st.MmaxSigned_kNm ?? span.MmaxSigned_kNm ?? 0,
                        st.M025_kNm ?? span.M025_kNm ?? 0,
                        st.M05_kNm ?? span.M05_kNm ?? 0,
                        st.M075_kNm ?? span.M075_kNm ?? 0);
                    span.Segs = st.Segs;

                    // Take the computed z-values unless the user explicitly set Custom.
                    if (span.LoadPoint != FemBeam.Design.LoadApplicationPoint.Custom)
                    {
                        span.CustomZg_mm = st.CustomZg_mm;
                        span.CustomZj_mm = st.CustomZj_mm;
                    }

                    // The C coefficients and the Mcr-related values that follow are copied
                    // unconditionally and overwrite what the row showed.
                    span.C1Used = st.C1Used;
                    span.C2Used = st.C2Used;
                    span.C3Used = st.C3Used;

                    span.McrUsed_kNm = st.McrUsed_kNm;
                    span.MuCrUsed = st.MuCrUsed;
                    span.KappaWtUsed = st.KappaWtUsed;
                    span.ZetaGUsed = st.ZetaGUsed;
                    span.ZetaJUsed = st.ZetaJUsed;
                }
            }
            finally
            {
                this._suspendAutoRefresh = false;
            }
        }

  /// <summary>
  /// For each row, picks the profile in this order: the manual override, then the main window's
  /// per-span profile, then globalProfile. Any exception from the lookup counts as "not found".
  /// Only the display name and the help text are written.
  /// </summary>
  private void UpdatePerSpanStaticInfo(SteelProfile globalProfile)
        {
            if (SpanLtbInputs == null || SpanLtbInputs.Count == 0)
                return;

            // IMPORTANT: don't let this static info refresh overwrite user-entered manual overrides.
            _suspendAutoRefresh = true;
            try
            {
                for (int i = 0; i < SpanLtbInputs.Count; i++)
                {
                    var row = SpanLtbInputs[i];
                    if (row == null)
                        continue;

                    int spanIndex = row.SpanIndex;
                    // Rows without a valid SpanIndex use their 1-based position; for example, the
                    // third row with SpanIndex 0 looks up span 3.
                    if (spanIndex < 1) spanIndex = i + 1;

                    SteelProfile span;
                    if (row.ProfileManuallyOverridden && row.ProfileOverride != null)
                    {
                        span = row.ProfileOverride;
                    }
                    else
                    {
                        try { span = GetSpanProfileFromMainWindow(spanIndex, globalProfile); }
                        catch { span = null; }
                        if (span == null)
                            span = globalProfile;
                    }

                    // The name shown is Profile, falling back to Series and then to the
                    // placeholder when there is no profile.
                    string profileName = "(no profile)";
                    if (span != null)
                    {
                        if (!string.IsNullOrWhiteSpace(span.Profile)) profileName = span.Profile;
                        else if (!string.IsNullOrWhiteSpace(span.Series)) profileName = span.Series;
                    }

                    // While set, the row's writes are not treated as user edits. It is reset in
                    // finally so later edits are flagged again.
                    row.SuppressManualFlags = true;
                    try
                    {
                        row.ProfileName = profileName;
                        row.Info = "Edit: Profile, Lb, Class, Curve, kLT, kw (ψ override optional). LoadPoint and z-values influence C2 defaults. Closed sections + HATT: LTB is skipped (χLT=1).";
                    }
                    finally
                    {
                        row.SuppressManualFlags = false;
                    }
                }
            }
            finally
            {
                _suspendAutoRefresh = false;
            }
        }


/// <summary>
/// Rebuilds SectionPropsRows from scratch, one row per span row, without the engine. Section
/// properties are read by reflection under several alternative property names, and bending and
/// shear resistances are computed from fy and gammaM0.
/// </summary>
private void UpdateSectionPropsPanel(
               SteelProfile globalProfile,
               double fy_MPa, double gammaM0, double gammaM1, double gammaM2,
               string materialName, MaterialEG matEG)
        {
            SectionPropsRows.Clear();

            for (int i = 0; i < SpanLtbInputs.Count; i++)
            {
                var sp = SpanLtbInputs[i];
                // A null row still produces a panel row, using its 1-based position as the span
                // index and showing no classes.
                int spanIndex = sp != null ? sp.SpanIndex : i + 1;

                SteelProfile span = (sp != null && sp.ProfileManuallyOverridden && sp.ProfileOverride != null)
                    ? sp.ProfileOverride
                    : (GetSpanProfileFromMainWindow(spanIndex, globalProfile) ?? globalProfile);

                double? Ax_m2 = TryGetNullableDoubleProp(span, "Ax10_2_mm2");

                // Area fallback: A_mm2, then Amm2, then the Ax10_2_mm2 value scaled by 100. For
                // example, 53.8 becomes 5380. The same pattern gives the shear areas below.
                double? A_mm2   = TryGetNullableDoubleProp(span, "A_mm2")   ?? TryGetNullableDoubleProp(span, "Amm2")   ?? (Ax_m2.HasValue ? Ax_m2.Value * 100.0 : (double?)null);
                double? Ay_m2   = TryGetNullableDoubleProp(span, "Ay10_2_mm2");
                double? Az_m2   = TryGetNullableDoubleProp(span, "Az10_2_mm2");
                double? Avy_mm2 = TryGetNullableDoubleProp(span, "Avy_mm2") ?? TryGetNullableDoubleProp(span, "Ay_mm2") ?? (Ay_m2.HasValue ? Ay_m2.Value * 100.0 : (double?)null);
                double? Avz_mm2 = TryGetNullableDoubleProp(span, "Avz_mm2") ?? TryGetNullableDoubleProp(span, "Az_mm2") ?? (Az_m2.HasValue ? Az_m2.Value * 100.0 : (double?)null);

                double? Iy_mm4 = TryGetNullableDoubleProp(span, "Iy_mm4");
                double? Iz_mm4 = TryGetNullableDoubleProp(span, "Iz_mm4");
                double? It_mm4 = TryGetNullableDoubleProp(span, "It_mm4");
                double? Iw_mm6 = TryGetNullableDoubleProp(span, "Iw_mm6");

                // Each modulus tries a first name, then an alternative name. The result stays null
                // when neither exists.
                double? Wy_mm3 = TryGetNullableDoubleProp(span, "Wy_mm3") ?? TryGetNullableDoubleProp(span, "Wely_mm3");
                double? Wz_mm3 = TryGetNullableDoubleProp(span, "Wz_mm3") ?? TryGetNullableDoubleProp(span, "Welz_mm3");
                double? Wyp_mm3 = TryGetNullableDoubleProp(span, "Wyp_mm3") ?? TryGetNullableDoubleProp(span, "Wply_mm3");
                double? Wzp_mm3 = TryGetNullableDoubleProp(span, "Wzp_mm3") ?? TryGetNullableDoubleProp(span, "Wplz_mm3");

                var shapeFamily = span != null ? LtbInputBuilder.GuessShapeFamily(span) : ShapeFamily.Unknown;

                            // A null profile counts as needing LTB; see RequiresLTB.
                            bool requiresLtb = RequiresLTB(span);

                double? mRd_kNm = null;
                                // Section resistance preview: show BOTH signs (Mplus and Mminus) when relevant.
                                // A sign whose class is missing or Class 4 is left empty.
                                double? mRdPlus_kNm = null;
                                double? mRdMinus_kNm = null;
                                double? vRd_kN = null;
                                string avSource = null;

                                bool hasSagClass = sp != null && sp.HasSectionClassMPlus;
                                bool hasHogClass = sp != null && sp.HasSectionClassMMinus;

                                // A bending sign is used only when its class is known and is not
                                // Class 4. When sp is null, both signs are unusable.
                                bool hasMPlusUsable = hasSagClass && sp.SectionClassMPlus != SectionClass.Class4;
                                bool hasMMinusUsable = hasHogClass && sp.SectionClassMMinus != SectionClass.Class4;


                // Resistances need a profile, positive fy and positive gammaM0. Any exception is
                // swallowed, but values already set are kept; for example, a throw in the shear
                // step leaves the bending results in place.
                if (span != null && fy_MPa > 0.0 && gammaM0 > 0.0)
                {
                    try
                    {
                        string info;
                                    if (hasMPlusUsable)
                                        mRdPlus_kNm = BendingResistance_MRd_kNm(span, fy_MPa, gammaM0, sp.SectionClassMPlus, out info);

                                    if (hasMMinusUsable)
                                        mRdMinus_kNm = BendingResistance_MRd_kNm(span, fy_MPa, gammaM0, sp.SectionClassMMinus, out info);

                                    // With both signs, the governing MRd is the smaller value; for
                                    // example, +250 and −180 give 180. With only one sign, that
                                    // one is used, and with none it stays null.
                                    if (mRdPlus_kNm.HasValue && mRdMinus_kNm.HasValue)
                                        mRd_kNm = Math.Min(mRdPlus_kNm.Value, mRdMinus_kNm.Value);
                                    else
                                        mRd_kNm = mRdPlus_kNm ?? mRdMinus_kNm;

vRd_kN = ShearResistance_VRd_kN(span, fy_MPa, gammaM0, out avSource);
                    }
                    catch { }
                }

                // Missing classes show "—", and non-positive gamma factors show as empty. Fy, E, G
                // and GammaM0 are not filled here, unlike the engine version in
                // LoadSectionPropsFromEngineResult.
                this.SectionPropsRows.Add(new FemBeam.AdvancedDesign.AdvancedDesignSectionPropsRow
                {
                    SpanIndex = spanIndex,
                    ProfileName = SafeProfileName(span),
                    Material = string.IsNullOrWhiteSpace(materialName) ? "N/A" : materialName,
                    ClassMPlus = (hasSagClass ? sp.SectionClassMPlus.ToString() : "—"),
                    ClassMMinus = (hasHogClass ? sp.SectionClassMMinus.ToString() : "—"),

                    GammaM1 = (gammaM1 > 0.0 ? (double?)gammaM1 : (double?)null),
                    GammaM2 = (gammaM2 > 0.0 ? (double?)gammaM2 : (double?)null),
                    A_mm2 = A_mm2,
                    Avy_mm2 = Avy_mm2,
                    Avz_mm2 = Avz_mm2,
                    Iy_mm4 = Iy_mm4,
                    Iz_mm4 = Iz_mm4,
                    It_mm4 = It_mm4,
                    Iw_mm6 = Iw_mm6,
                    Wy_mm3 = Wy_mm3,
                    Wz_mm3 = Wz_mm3,
                    Wyp_mm3 = Wyp_mm3,
                    Wzp_mm3 = Wzp_mm3,
                    ShapeFamily = shapeFamily.ToString(),
                    RequiresLTB = requiresLtb,
                    Class = "",
                    Curve = (sp != null ? sp.BucklingCurve.ToString() : ""),

                    MRd_MPlus_kNm = mRdPlus_kNm,
                    MRd_MMinus_kNm = mRdMinus_kNm,
                    MRd_kNm = mRd_kNm,
                    VRd_kN = vRd_kN,
                    AvSource = avSource
                });
            }
        }

        /// <summary>
        /// If either end moment is negative, returns the larger end magnitude; otherwise it returns
        /// the magnitude of the span extremum. For example, Mi = −40 and Mj = 25 give 40, while Mi
        /// = 10, Mj = 30 and Mmax = 55 give 55.
        /// </summary>
        private static double PickMEdForSegment_kNm(double Mi_kNm, double Mj_kNm, double MmaxWithinSpan_kNm)
        {
            // Mi/Mj are at segment start/end (member bending moments).
            // MmaxWithinSpan_kNm is the extremum over that whole span (may be a neighbour segment).
            double mIJ_min = Math.Min(Mi_kNm, Mj_kNm);

            // Hogging at either end: use max |end| moment.
            if (mIJ_min < 0)
            {
                return Math.Max(Math.Abs(Mi_kNm), Math.Abs(Mj_kNm));
            }

            // Otherwise use the span extremum.
            return Math.Abs(MmaxWithinSpan_kNm);
        }

        /// <summary>
        /// Returns false only for the box/RHS, pipe/CHS, circular and Hatt families; every other
        /// family, including Unknown, returns true.
        /// </summary>
        private static bool RequiresLTB(SteelProfile p)
        {
            if (p == null) return true;
            var fam = LtbInputBuilder.GuessShapeFamily(p);
            return fam != ShapeFamily.BoxOrRHS
                && fam != ShapeFamily.PipeOrCHS
                && fam != ShapeFamily.Circular
                && fam != ShapeFamily.Hatt;
        }

        // Reads the curve letter from the profile's 'Y_Y'/'Z_Z' property; defaults to curve b.
        private static BucklingCurve DefaultCurveFromProfile(SteelProfile p, bool majorAxis)
        {
            var curve = BucklingCurve.b;
            if (p == null) return curve;

            var prop = majorAxis ? "Y_Y" : "Z_Z";
            var s = TryGetStringProperty(p, prop);
            if (string.IsNullOrWhiteSpace(s)) return curve;

            // Only the first character of the trimmed text counts, case-insensitively; for
            // example, "c..." gives curve c. Any other leading letter keeps curve b.
            switch (char.ToUpperInvariant(s.Trim()[0]))
            {
                case 'A': return BucklingCurve.a;
                case 'B': return BucklingCurve.b;
                case 'C': return BucklingCurve.c;
                case 'D': return BucklingCurve.d;
                default:  return curve;
            }
        }

        /// <summary>
        /// Looks up a public instance property by case-insensitive name. It returns null when the
        /// property is missing or not a string, or when reflection throws, which includes a null
        /// obj.
        /// </summary>
        private static string TryGetStringProperty(object obj, string propName)
        {
            try
            {
                var pi = obj.GetType().GetProperty(propName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (pi == null) return null;
                var v = pi.GetValue(obj, null);
                return v as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// "All combinations" (case-insensitive) returns the same list instance. Any other
        /// selection keeps the combinations whose limit state, inferred from the name when it is
        /// Unknown, is Fundamental ULS or Rare SLS. If that filter matches nothing, the full list
        /// is returned.
        /// </summary>
        private List<LoadCombination> PickCombinationSet(List<LoadCombination> all)
        {
            if (string.Equals(SelectedCombinationSet, "All combinations", StringComparison.OrdinalIgnoreCase))
                return all;

            // ULS = Fundamental, SLS = Rare
            // Fall back to all combinations if none match
            var pick = all.Where(c =>
            {
                var ls = c.LimitState;
                if (ls == CombinationLimitState.Unknown) ls = c.InferLimitStateFromName();
                return ls == CombinationLimitState.Fundamental_ULS || ls == CombinationLimitState.Rare_SLS;
            }).ToList();

            return pick.Count > 0 ? pick : all;
        }

        /// <summary>
        /// X0 is the sum of the preceding span lengths, and X1 adds the span's own length. For
        /// example, spans [4, 6, 5] with index 2 give 4 to 10. The index for the length is clamped,
        /// so an index past the end starts at the total length and adds the last span. spans must
        /// be non-empty, or spans[idx] throws.
        /// </summary>
        private static SpanRange GetSpanRange(List<double> spans, int spanIndex1based)
        {
            double x0 = 0.0;
            for (int i = 0; i < spanIndex1based - 1 && i < spans.Count; i++)
                x0 += spans[i];

            int idx = Math.Max(0, Math.Min(spans.Count - 1, spanIndex1based - 1));
            double x1 = x0 + spans[idx];
            return new SpanRange { X0 = x0, X1 = x1 };
        }

        /// <summary>
        /// Prefers the grid's current item over its selected item. It beeps when there is no note
        /// to copy, and shows clipboard errors in a message box.
        /// </summary>
        private void CopyNote_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var row = DesignGrid.CurrentItem as AdvancedDesignRow ?? DesignGrid.SelectedItem as AdvancedDesignRow;
                if (row == null || string.IsNullOrWhiteSpace(row.Note))
                {
                    System.Media.SystemSounds.Beep.Play();
                    return;
                }
                Clipboard.SetText(row.Note);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Copy Note failed: " + ex.Message);
            }
        }

        private void DesignGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The bitmask test only requires Control, so Ctrl+Shift+C also matches. The key is
            // always marked handled, so the grid's own copy never runs, even when there is no
            // note.
            if (e.Key == System.Windows.Input.Key.C && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                CopyNote_Click(null, null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Builds one engine input per non-null span row. The profile identity comes from the main
        /// window's span table, matched by SpanNo, and not from the row's ProfileOverride.
        /// </summary>
        private List<FemBeam.AdvancedDesign.AdvancedDesignSpanInput> BuildEngineSpanInputs()
        {
            var inputs = new List<FemBeam.AdvancedDesign.AdvancedDesignSpanInput>();

            // Ensure required MainWindow state exists for the engine.
            _mw.GetSpanLengths_ForAdvancedDesign();

            for (int i = 0; i < SpanLtbInputs.Count; i++)
            {
                var r = SpanLtbInputs[i];
                if (r == null) continue;

                var mwRow = (_mw.SpanProfiles != null)
                    ? _mw.SpanProfiles.FirstOrDefault(x => x != null && x.SpanNo == r.SpanIndex)
                    : null;

                // Keep directional classes synced from the main window.
                RefreshDirectionalClassesFromMainWindow(r, r.SpanIndex);

                SteelProfile sp = null;
                // The profile is resolved by Profilnr. With no main-window row or number, Profilnr
                // and ProfileName go out as null.
                if (mwRow != null && mwRow.Profilnr.HasValue && _mw.SteelProfiles != null)
                    sp = _mw.SteelProfiles.FirstOrDefault(p => p != null && p.Profilnr == mwRow.Profilnr.Value);

                inputs.Add(new FemBeam.AdvancedDesign.AdvancedDesignSpanInput
                {
                    SpanIndex = r.SpanIndex,

                    // Profile/material identity
                    Profilnr = sp?.Profilnr,
                    ProfileName = sp?.Profile,
                    MaterialName = r.MaterialName,
                    MaterialSource = r.MaterialSource,
                    Fy_MPa = r.Fy_MPa,
                    SectionClass = mwRow?.SectionClass ?? SectionClass.Class2,
                    HasSectionClassMPlus = r.HasSectionClassMPlus,
                    SectionClassMPlus = r.SectionClassMPlus,
                    SectionClassMPlusSource = r.SectionClassMPlusSource,
                    HasSectionClassMMinus = r.HasSectionClassMMinus,
                    SectionClassMMinus = r.SectionClassMMinus,
                    SectionClassMMinusSource = r.SectionClassMMinusSource,
                    BucklingCurve = r.BucklingCurve,

                    // LTB geometry
                    Lspan_m = r.Lspan_m,
                    Lb_m = (r.Lb_m.HasValue && r.Lb_m.Value > 1e-9) ? r.Lb_m : null,
                    LbManuallyOverridden = r.LbManuallyOverridden,
                    LbEff_m = r.LbEff_m,
                    UseSegments = r.UseSegments,
                    Segs = r.Segs,
                    RestraintsRelText = r.RestraintsRelText,

                    // Cantilever context
                    IsCantilever = r.IsCantilever,
                    CantileverManuallyOverridden = r.CantileverManuallyOverridden,
                    CantileverLoad = r.CantileverLoad.ToString(),

                    // Material
                    EditMaterialEG = r.EditMaterialEG,
                    E_MPa = r.E_MPa,
                    G_MPa = r.G_MPa,

                    // LTB modifiers / coefficients
                    kLTB = r.kLTB,
                    kw = r.kw,
                    PsiLT = r.PsiLT,
                    PsiOverride = r.PsiOverride,
                    C1Used = r.C1Used,
                    C2Used = r.C2Used,
                    C3Used = r.C3Used,
                    C1Override = r.C1Override,
                    C2Override = r.C2Override,
                    C3Override = r.C3Override,
                    LoadPoint = r.LoadPoint.ToString(),
                    Zg_mm = r.CustomZg_mm,
                    Zj_mm = r.CustomZj_mm,
                });
            }

            return inputs;
        }

        /// <summary>
        /// Replaces DesignRows with copies of the engine rows; missing other-axis values become 0.
        /// The filter options and view are refreshed on both paths, so a null result shows an empty
        /// grid. Refresh errors are swallowed.
        /// </summary>
        private void LoadDesignRowsFromEngineResult(FemBeam.AdvancedDesign.AdvancedDesignComputeResult res)
        {
            DesignRows.Clear();
            if (res == null || res.DesignRows == null)
            {
                try { RebuildDesignGridFilterOptions(); }
                catch { /* ignore */ }

                try { RefreshDesignRowsView(); }
                catch { /* ignore */ }

                return;
            }

            foreach (var dr in res.DesignRows)
            {
                DesignRows.Add(new AdvancedDesignRow
                {
                    SpanIndex = dr.SpanIndex,
                    Governing = dr.Governing,
                    CombinationName = dr.CombinationName,
                    StationNo = dr.StationNo,
                    XLocal_m = dr.XLocal_m,
                    XGlobal_m = dr.XGlobal_m,
                    MEd_kNm = dr.MEd_kNm,
                    VEd_kN = dr.VEd_kN,
                    EtaM = dr.EtaM,
                    EtaV = dr.EtaV,
                    EtaMax = dr.EtaMax,
                    Lb_m = dr.Lb_m,
                    ChiLT = dr.ChiLT,
                    EtaLT = dr.EtaLT,
                    MbRd_kNm = dr.MbRd_kNm,
                    Mcr_kNm = dr.Mcr_kNm,
                    MomentSideText = dr.MomentSideText,
                    SectionClass = dr.SectionClass,
                    SectionClassSource = dr.SectionClassSource,
                    HasUsableSectionClass = dr.HasUsableSectionClass,
                    M_other_kNm = dr.M_other_kNm ?? 0.0,
                    V_other_kN = dr.V_other_kN ?? 0.0,
                    Note = dr.Note
                });
            }

            try { RebuildDesignGridFilterOptions(); }
            catch { /* ignore */ }

            try { RefreshDesignRowsView(); }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Replaces SectionPropsRows with copies of the engine's rows; a null result leaves the
        /// panel empty.
        /// </summary>
        private void LoadSectionPropsFromEngineResult(FemBeam.AdvancedDesign.AdvancedDesignComputeResult res)
        {
            SectionPropsRows.Clear();
            if (res == null || res.SectionPropsRows == null)
                return;

            foreach (var sp in res.SectionPropsRows)
            {
                SectionPropsRows.Add(new FemBeam.AdvancedDesign.AdvancedDesignSectionPropsRow
                {
                    SpanIndex = sp.SpanIndex,
                    ProfileName = sp.ProfileName,
                    Material = sp.Material,
                    MaterialSource = sp.MaterialSource,
                    Fy_MPa = sp.Fy_MPa,
                    E_MPa = sp.E_MPa,
                    G_MPa = sp.G_MPa,
                    GammaM0 = sp.GammaM0,
                    GammaM1 = sp.GammaM1,
                    GammaM2 = sp.GammaM2,
                    ClassMPlus = sp.ClassMPlus,
                    ClassMMinus = sp.ClassMMinus,
                    A_mm2 = sp.A_mm2,
                    Avy_mm2 = sp.Avy_mm2,
                    Avz_mm2 = sp.Avz_mm2,
                    Iy_mm4 = sp.Iy_mm4,
                    Iz_mm4 = sp.Iz_mm4,
                    It_mm4 = sp.It_mm4,
                    Iw_mm6 = sp.Iw_mm6,
                    Wy_mm3 = sp.Wy_mm3,
                    Wz_mm3 = sp.Wz_mm3,
                    Wyp_mm3 = sp.Wyp_mm3,
                    Wzp_mm3 = sp.Wzp_mm3,
                    ShapeFamily = sp.ShapeFamily,
                    RequiresLTB = sp.RequiresLTB,
                    Class = sp.Class,
                    Curve = sp.Curve,
                    MRd_MPlus_kNm = sp.MRd_MPlus_kNm,
                    MRd_MMinus_kNm = sp.MRd_MMinus_kNm,
                    MRd_kNm = sp.MRd_kNm,
                    VRd_kN = sp.VRd_kN,
                    AvSource = sp.AvSource
                });
            }
        }

        /// <summary>
        /// For example, an Lb entered as 0 becomes null and its manual flag is cleared. Positive
        /// entries and null entries are left unchanged.
        /// </summary>
        private void NormalizeSpanInputOverrides()
        {
            // Treat non-positive Lb entries as "no manual override" so Lb is
            // determined automatically on the next recompute/export.
            if (SpanLtbInputs == null)
                return;

            _suspendAutoRefresh = true;
            try
            {
                foreach (var span in SpanLtbInputs)
                {
                    if (span == null)
                        continue;

                    if (span.Lb_m.HasValue && span.Lb_m.Value <= 1e-9)
                    {
                        span.Lb_m = null;
                        span.LbManuallyOverridden = false;
                    }
                }
            }
            finally
            {
                _suspendAutoRefresh = false;
            }
        }
    }
}
