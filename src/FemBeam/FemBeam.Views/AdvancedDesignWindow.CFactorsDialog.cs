/*
 * Opens the lateral-torsional-buckling C-factor and Mcr dialog for one span row, writes its
 * results back to that row, and pushes reporting data to the main window when this window closes.
 * OpenCFactors_Click commits pending grid edits and resolves the profile, buckling length and
 * material. Where a load combination can be solved, it recomputes the quarter-point moments. It
 * then seeds and snapshots the dialog view model, shows the dialog, and writes back only when OK
 * follows a real change. Row writes run with _suspendAutoRefresh raised, then the window is marked
 * dirty and one refresh is queued. Reflection helpers read members by name, find profiles by their
 * Profilnr number and copy same-named properties with type conversion.
 */
using FemBeam.AdvancedDesign;
using FemBeam.CoreModel;
using ZennoDor.SectionLibrary;
using FemBeam.BeamGeometry;
using FemBeam.Design;
using static FemBeam.Design.LateralTorsionalBuckling;
using static FemBeam.Design.Eurocode3;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FemBeam.Views
{
    public partial class AdvancedDesignWindow : Window, INotifyPropertyChanged
    {
        // ---------------- Advanced Design cache (per project/session) ----------------
        // Stored in a ConditionalWeakTable keyed by the owning MainWindow instance.
        private static readonly ConditionalWeakTable<MainWindow, AdvancedDesignCache> _cacheByMainWindow =
            new ConditionalWeakTable<MainWindow, AdvancedDesignCache>();

        /// <summary>
        /// Per-window settings with their starting defaults, plus one snapshot list;
        /// ConditionalWeakTable does not keep the MainWindow key alive, so an entry lives only as
        /// long as its window is reachable.
        /// </summary>
        private sealed class AdvancedDesignCache
        {
            /// <summary>
            /// Initial values used before anything has been stored: span-row mode off, top flange
            /// restrained, every span selected, and solver nodes and critical points included as
            /// stations.
            /// </summary>
            public bool UseStationRows = false;
            public bool TopFlangeRestrained = true;
            public string CombinationSetName = "ULS/ALS only";
            public string SelectedSpan = "All";
            public string StationStepText = "0.5";
            public bool IncludeSolverNodesAsStations = true;
            public bool IncludeCriticalStations = true;

            /// <summary>
            /// Created empty rather than null, so callers can add to it or enumerate it without a
            /// null check.
            /// </summary>
            public List<SpanLtbSnapshot> Spans = new List<SpanLtbSnapshot>();
        }

        /// <summary>
        /// Plain data holder for one span's buckling inputs and dialog state; nullable members
        /// distinguish "never set" from a stored zero.
        /// </summary>
        private sealed class SpanLtbSnapshot
        {
            public int SpanIndex;

            /// <summary>
            /// Unbraced length in metres; null means no explicit value was stored.
            /// </summary>
            public double? Lb_m;
            public bool UseSegments;
            public string RestraintsRelText;
            public int? ProfilnrOverride;

            /// <summary>
            /// The M+ and M- section classes each come with a Has flag, because an enum field
            /// cannot express "not set" on its own.
            /// </summary>
            public SectionClass SectionClass;
            public bool HasSectionClassMPlus;
            public SectionClass SectionClassMPlus;
            public string? SectionClassMPlusSource;
            public bool HasSectionClassMMinus;
            public SectionClass SectionClassMMinus;
            public string? SectionClassMMinusSource;
            public BucklingCurve BucklingCurve;

            public bool EditMaterialEG;
            public double E_MPa;
            public double G_MPa;

            /// <summary>
            /// Length factor and warping factor; the dialog path replaces any value of 1e-9 or less
            /// with 1.0.
            /// </summary>
            public double kLTB;
            public double kw;

            /// <summary>
            /// Overrides for ψ and C1 to C3; null means the computed value is used instead.
            /// </summary>
            public double? PsiOverride;
            public double? C1Override;
            public double? C2Override;
            public double? C3Override;

            // persisted C-factor dialog/raw state
            public LoadApplicationPoint LoadPoint;
            /// <summary>
            /// Custom load-application heights in millimetres; the dialog receives 0.0 when these
            /// are null.
            /// </summary>
            public double? CustomZg_mm;
            public double? CustomZj_mm;
            public string? CFactorMethod;
            public string? DefaultC2Mode;
            public double? PsiRaw;
            public double? ManualC1;
            public double? ManualC2;
            public double? ManualC3;
            /// <summary>
            /// Set when the user edits the Annex I.1.3 quarter-point moments in the dialog, so that
            /// later refreshes keep those moments.
            /// </summary>
            public bool AnnexIMomentsManuallyOverridden;
            public double? MmaxSigned_kNm;
            public double? M025_kNm;
            public double? M05_kNm;
            public double? M075_kNm;

            /// <summary>
            /// Results that the dialog computed at the moment OK was pressed: Mcr plus its
            /// intermediate quantities.
            /// </summary>
            public double? McrUsed_kNm;
            public double? MuCrUsed;
            public double? KappaWtUsed;
            public double? ZetaGUsed;
            public double? ZetaJUsed;
        }

        // ================= C-factors dialog (LTB) =================

        private void OpenCFactors_Click(object sender, RoutedEventArgs e)
        {
            // Absolute-tolerance comparison: with tol = 1e-9, 2.0 and 2.0000000005 count as equal,
            // but 2.0 and 2.000001 do not.
            static bool NearlyEq(double fg, double fy, double tol)
            {
                return Math.Abs(fg - fy) <= tol;
            }

            // Ensure the latest DataGrid edits are committed so the selected LtbInput
            // row (and its kw value) match exactly what is shown in the table.
            try
            {
                // The cell is committed before the row so that a half-typed cell value becomes
                // part of the row commit; any failure is swallowed and the current row values are
                // used.
                LtbGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                LtbGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch { /* best-effort */ }
            // This check also fails when LtbGrid is null, so a missing grid reports "no row"
            // instead of throwing.
            if (LtbGrid?.SelectedItem is not SpanLtbInput row)
            {
                MessageBox.Show("No span row selected.");
                return;
            }

            // Fallback profile should be the main window selection (for the span, if possible).
            var globalProfile = GetGlobalProfileFallback();
            // The global profile is passed in as the fallback for when the main window has no
            // profile for this span.
            var spanProfile = GetSpanProfileFromMainWindow(row.SpanIndex, globalProfile);
            // Precedence order: a manual override applies only when its flag is set and the object
            // is non-null; otherwise the span profile is used, then the global one.
            var activeProfile = (row.ProfileManuallyOverridden && row.ProfileOverride != null)
                ? row.ProfileOverride
                : (spanProfile ?? globalProfile);

            if (activeProfile == null)
            {
                MessageBox.Show("No profile available for this span.");
                return;
            }

            // A stored length above 1e-9 m wins; otherwise the span length is used with a 0.1 m
            // floor. Example: Lb_m null and Lspan 6.0 gives 6.0, while Lspan 0.05 gives 0.1.
            var lb = (row.Lb_m.HasValue && row.Lb_m.Value > 1e-9) ? row.Lb_m.Value : Math.Max(0.1, row.Lspan_m);
            var mat = GetMaterialDefaultsOrFallback();
            // Row moduli apply only when material editing is on and the value is positive; a zero
            // E or G falls back to the material defaults.
            double E = (row.EditMaterialEG && row.E_MPa > 1e-6) ? row.E_MPa : mat.E_MPa;
            double G = (row.EditMaterialEG && row.G_MPa > 1e-6) ? row.G_MPa : mat.G_MPa;

            // ------------------------------------------------------------
            // Robust recomputation path (button-only) for C-factor context.
            // Ensures useful inputs for a new span even if grid row values are stale/blank.
            // ------------------------------------------------------------
            bool hasSolvedCombination = false;
            // These two flags record whether the recomputation below succeeded, which decides
            // where the automatic cantilever state comes from.
            bool isCantilever = false;

            // Moments start from the grid row, with 0.0 for missing values; they are replaced only
            // if a combination is solved below.
            double m025 = row.M025_kNm ?? 0.0;
            double m05 = row.M05_kNm ?? 0.0;
            double m075 = row.M075_kNm ?? 0.0;
            double MmaxSignedUi = row.MmaxSigned_kNm ?? 0.0;
            // The dialog works with the magnitude of Mmax; the signed value is kept separately so
            // its sign can be restored on OK.
            double Mmax = Math.Abs(MmaxSignedUi);

            try
            {
                var spans = _mw.GetSpanLengths_ForAdvancedDesign();
                // SpanIndex is 1-based, so it must lie between 1 and the span count; an
                // out-of-range index skips recomputation.
                if (spans != null && row.SpanIndex >= 1 && row.SpanIndex <= spans.Count)
                {
                    // Absolute start and end positions of the span along the beam, used to extract
                    // the moments inside that span only.
                    var spanRange = GetSpanRange(spans, row.SpanIndex);
                    double absoluteStartX = spanRange.X0;
                    double absoluteEndX = spanRange.X1;
                    bool isFirstSpan = row.SpanIndex == 1;

                    // Null and empty combinations are dropped before any selection, so an empty
                    // list leaves targetCombination null.
                    var combinations = (_mw.LoadCombinations ?? new System.Collections.ObjectModel.ObservableCollection<LoadCombination>())
                        .Where(c => c != null && !c.IsEmpty())
                        .ToList();

                    // A Design-grid row for this span with Governing = Mmax takes precedence over
                    // the default ordering.
                    LoadCombination? targetCombination = TryResolveCombinationFromSelectedDesignRow(row.SpanIndex);

                    if (targetCombination == null)
                    {
                        // Otherwise the first combination in PickCombinationSet's order is taken.
                        var orderedCombos = combinations.Count > 0 ? PickCombinationSet(combinations) : null;
                        if (orderedCombos != null && orderedCombos.Count > 0)
                            targetCombination = orderedCombos[0];
                    }

                    // The recomputed moments are used only when the solve reports success and
                    // returns a result; otherwise the grid values stay.
                    if (targetCombination != null && _mw.TrySolveCombination_ForAdvancedDesign(targetCombination, out var comboResult) && comboResult != null)
                    {
                        hasSolvedCombination = true;
                        isCantilever = _mw != null && _mw.IsCantileverSpan(comboResult, absoluteStartX, absoluteEndX);

                        // The quarter points are measured within the span's own range; whether it
                        // is the first span is passed on as well.
                        var annex = AdvancedDesignPipeline.GetAnnexIQuarterMomentsForSpan(
                            comboResult, absoluteStartX, absoluteEndX, isFirstSpan);

                        m025 = annex.M025_kNm;
                        m05 = annex.M05_kNm;
                        m075 = annex.M075_kNm;
                        MmaxSignedUi = annex.Mmax_kNm;
                        Mmax = Math.Abs(MmaxSignedUi);
                    }
                }
            }
            catch
            {
                // Fall back to the grid row values if extraction fails.
            }

            // Cantilever check is manually overridable first; otherwise it follows the recomputed button state when available.
            bool automaticIsCantilever = row.CantileverManuallyOverridden
                ? row.IsCantilever
                : (hasSolvedCombination ? isCantilever : row.IsCantilever);


            // Zero or near-zero kLTB and kw become 1.0, and missing custom heights become 0.0, so
            // the dialog never starts with unusable factors.
            var vm = new LtbFactorsWindow.Vm
            {
                TitleLine = "C-factors / Mcr calculator",
                SubtitleLine = $"Span {row.SpanIndex}: {SafeProfileName(activeProfile)}",

                Profile = activeProfile,

                Lb_m = lb,
                kLTB = (row.kLTB > 1e-9) ? row.kLTB : 1.0,
                kw = (row.kw > 1e-9) ? row.kw : 1.0,

                E_MPa = E,
                G_MPa = G,

                IsCantilever = automaticIsCantilever,
                CantileverLoad = row.CantileverLoad,
                LoadPoint = row.LoadPoint,
                Zg_mm = row.CustomZg_mm ?? 0.0,
                Zj_mm = row.CustomZj_mm ?? 0.0,

                Mmax_kNm = Mmax,
                M025_kNm = m025,
                M05_kNm = m05,
                M075_kNm = m075
            };

            // Restore persisted dialog state from the row before showing the dialog.
            SeedCfDialogFromRow(row, vm, automaticIsCantilever);

            // Snapshot the pre-show dialog state so OK can distinguish a real edit
            // from simply reopening and closing the dialog with Cancel.
            var preLb_m = vm.Lb_m;
            // The snapshot is taken before Recalculate, so only inputs are compared later and
            // computed outputs such as C1Calc or Mcr do not count as edits.
            var preKLtb = vm.kLTB;
            var preKw = vm.kw;
            var preE_MPa = vm.E_MPa;
            var preG_MPa = vm.G_MPa;
            var preIsCantilever = vm.IsCantilever;
            var preCantileverLoad = vm.CantileverLoad;
            var preLoadPoint = vm.LoadPoint;
            var preZg_mm = vm.Zg_mm;
            var preZj_mm = vm.Zj_mm;
            var prePsi = vm.Psi;
            var preSelectedMethod = vm.SelectedMethod;
            var preDefaultC2Mode = vm.DefaultC2Mode;
            var preManualC1 = vm.ManualC1;
            var preManualC2 = vm.ManualC2;
            var preManualC3 = vm.ManualC3;
            var preMmax_kNm = vm.Mmax_kNm;
            var preM025_kNm = vm.M025_kNm;
            var preM05_kNm = vm.M05_kNm;
            var preM075_kNm = vm.M075_kNm;

            // Computed values are refreshed before the window shows, so it opens with results that
            // match the seeded inputs.
            vm.Recalculate();

            var win = new LtbFactorsWindow(vm) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // ShowDialog returns bool?; only an explicit true counts as OK, and a null or false
            // result leaves the row untouched.
            var ok = win.ShowDialog() == true;
            if (!ok) return;

            // Tolerances follow the units: 1e-9 for lengths in m, heights in mm and moments in
            // kNm, 1e-12 for dimensionless factors, and 1e-6 for moduli in MPa.
            bool dialogEdited =
                !NearlyEq(vm.Lb_m, preLb_m, 1e-9) ||
                !NearlyEq(vm.kLTB, preKLtb, 1e-12) ||
                !NearlyEq(vm.kw, preKw, 1e-12) ||
                !NearlyEq(vm.E_MPa, preE_MPa, 1e-6) ||
                !NearlyEq(vm.G_MPa, preG_MPa, 1e-6) ||
                vm.IsCantilever != preIsCantilever ||
                vm.CantileverLoad != preCantileverLoad ||
                vm.LoadPoint != preLoadPoint ||
                !NearlyEq(vm.Zg_mm, preZg_mm, 1e-9) ||
                !NearlyEq(vm.Zj_mm, preZj_mm, 1e-9) ||
                !NearlyEq(vm.Psi, prePsi, 1e-12) ||
                vm.SelectedMethod != preSelectedMethod ||
                vm.DefaultC2Mode != preDefaultC2Mode ||
                !NearlyEq(vm.ManualC1, preManualC1, 1e-12) ||
                !NearlyEq(vm.ManualC2, preManualC2, 1e-12) ||
                !NearlyEq(vm.ManualC3, preManualC3, 1e-12) ||
                !NearlyEq(vm.Mmax_kNm, preMmax_kNm, 1e-9) ||
                !NearlyEq(vm.M025_kNm, preM025_kNm, 1e-9) ||
                !NearlyEq(vm.M05_kNm, preM05_kNm, 1e-9) ||
                !NearlyEq(vm.M075_kNm, preM075_kNm, 1e-9);

            // OK without any change writes nothing and leaves _isDirty alone, as the help text
            // promises.
            if (!dialogEdited)
            {
                return;
            }

            bool annexMomentsUiChanged =
                !NearlyEq(vm.Mmax_kNm, preMmax_kNm, 1e-9) ||
                !NearlyEq(vm.M025_kNm, preM025_kNm, 1e-9) ||
                !NearlyEq(vm.M05_kNm, preM05_kNm, 1e-9) ||
                !NearlyEq(vm.M075_kNm, preM075_kNm, 1e-9);

            // The flag stays raised for the whole batch of row writes, and the finally block
            // lowers it even if a write throws; one refresh is queued afterwards.
            _suspendAutoRefresh = true;
            try
            {
                // The raw dialog state is stored first, before the derived overrides below.
                StoreRawCfDialogStateToRow(row, vm);

                // The flag is only ever set to true here; neither this method nor
                // ClearCOverrides_Click clears it.
                if (annexMomentsUiChanged)
                {
                    // User explicitly edited/recalculated Annex I.1.3 moments in the dialog.
                    // Keep that intentional override during later Advanced Design refreshes as well.
                    row.AnnexIMomentsManuallyOverridden = true;
                }

                // The dialog was given |Mmax|, so the sign is taken from the signed value
                // extracted before the dialog opened.
                row.MmaxSigned_kNm = PreserveOldMmaxSign(MmaxSignedUi, vm.Mmax_kNm);
                row.M025_kNm = vm.M025_kNm;
                row.M05_kNm = vm.M05_kNm;
                row.M075_kNm = vm.M075_kNm;

                // OK is the manual override path for the cantilever switch as well.
                if (row.IsCantilever != vm.IsCantilever)
                {
                    row.IsCantilever = vm.IsCantilever;
                    row.CantileverManuallyOverridden = true;
                }

                row.CantileverLoad = vm.CantileverLoad;
                row.LoadPoint = vm.LoadPoint;
                row.CustomZg_mm = vm.Zg_mm;
                row.CustomZj_mm = vm.Zj_mm;

                row.Lb_m = vm.Lb_m;
                row.kLTB = vm.kLTB;
                row.kw = vm.kw;

                // The dialog's computed C1 to C3 become the row's overrides.
                row.C1Override = vm.C1Calc;
                row.C2Override = vm.C2Calc;
                row.C3Override = vm.C3Calc;

                // Mcr and its intermediate values are stored as they were when OK was pressed.
                row.McrUsed_kNm = vm.Mcr_kNm;
                row.MuCrUsed = vm.MuCr;
                row.KappaWtUsed = vm.KappaWt;
                row.ZetaGUsed = vm.ZetaG;
                row.ZetaJUsed = vm.ZetaJ;
            }
            finally
            {
                _suspendAutoRefresh = false;
            }

            // The window is marked dirty and the refresh is deferred until the UI is idle, after
            // all row writes have finished.
            _isDirty = true;
            QueueRefreshAfterUiIdle();
        }

        private void ClearCOverrides_Click(object sender, RoutedEventArgs e)
        {
            // The row under the context menu is preferred; the LTB grid selection is used when the
            // menu gives no SpanLtbInput.
            var row = GetContextMenuRowData<SpanLtbInput>(sender)
                ?? (LtbGrid?.SelectedItem as SpanLtbInput);

            if (row == null)
            {
                return;
            }

            _suspendAutoRefresh = true;
            try
            {
                row.C1Override = null;
                row.C2Override = null;
                row.C3Override = null;

                row.CFactorMethodOverride = null;
                row.DefaultC2ModeOverride = null;

                row.PsiRaw = null;
                row.ManualC1Raw = null;
                row.ManualC2Raw = null;
                row.ManualC3Raw = null;

                row.McrUsed_kNm = null;
                row.MuCrUsed = null;
                row.KappaWtUsed = null;
                row.ZetaGUsed = null;
                row.ZetaJUsed = null;
            }
            finally
            {
                _suspendAutoRefresh = false;
            }

            _isDirty = true;
            QueueRefreshAfterUiIdle();
        }

        private LoadCombination? TryResolveCombinationFromSelectedDesignRow(int spanIndex)
        {
            try
            {
                // A combination is returned only when the selected Design row belongs to the same
                // span and is governed by Mmax; any other case returns null.
                if (DesignGrid?.SelectedItem is not AdvancedDesignRow row)
                    return null;

                if (row.SpanIndex != spanIndex)
                    return null;

                if (!string.Equals(row.Governing ?? "", "Mmax", StringComparison.OrdinalIgnoreCase))
                    return null;

                // Names are compared trimmed and case-insensitively, and when several combinations
                // match, the first in list order is returned.
                string combName = (row.CombinationName ?? "").Trim();
                if (string.IsNullOrWhiteSpace(combName))
                    return null;

                var combinations = (_mw.LoadCombinations ?? new ObservableCollection<LoadCombination>())
                    .Where(c => c != null && !c.IsEmpty())
                    .ToList();

                return combinations.FirstOrDefault(c =>
                    string.Equals((c.Name ?? "").Trim(), combName, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // best-effort: never block the dialog from opening
            }

            return null;
        }

        /// <summary>
        /// The row is found from the sender: a MenuItem outside a ContextMenu uses its own
        /// DataContext; inside one, the menu's PlacementTarget decides.
        /// </summary>
        private static T? GetContextMenuRowData<T>(object sender) where T : class
        {
            if (sender is not MenuItem mi)
                return null;

            if (mi.Parent is not ContextMenu cm)
                return mi.DataContext as T;

            if (cm.PlacementTarget is FrameworkElement fe)
            {
                // For a grid row, the bound Item is tried before the row's DataContext.
                if (fe is DataGridRow rowFe) return rowFe.Item as T ?? rowFe.DataContext as T;

                if (fe is DataGridCell cell) return cell.DataContext as T;

                // A menu placed on the whole grid uses the grid's current selection rather than
                // the clicked position.
                if (fe is DataGrid grid2) return grid2.SelectedItem as T;

                if (fe.DataContext is T dc) return dc;
            }

            return null;
        }



        /// <summary>
        /// The main window receives the compute settings first, then the report rows and span
        /// snapshots from the last engine result; every exception is swallowed.
        /// </summary>
        private void PushReportingCachesToMainWindow_BestEffort()
        {
            try
            {
                if (_mw == null) return;

                // Ensure the latest UI state is reflected into the engine output.
                // If the user changed grid values and closed the window without the next refresh firing,
                // we still want these caches to be synced.
                if (_lastEngineResult == null)
                {
                    // When no engine result exists yet, a synchronous refresh runs once; if it
                    // still yields nothing, the push is skipped.
                    this.RefreshNow();
                }

                if (_lastEngineResult == null) return;

                var engineSpanInputs = BuildPersistableSpanSnapshots(_lastEngineResult.SpanSnapshots);
                _mw.PushAdvancedDesignComputeSettings(BuildComputeSettingsSnapshot());
                _mw.PushAdvancedDesignReportingCaches(_lastEngineResult.ReportRows, engineSpanInputs);
            }
            catch
            {
                // best-effort: never break UI flow for reporting
            }
        }

        /// <summary>
        /// The caches are pushed before the base close logic runs, while this window's state is
        /// still readable.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try { PushReportingCachesToMainWindow_BestEffort(); } catch { }
            base.OnClosed(e);
        }

        // ================= Simple C-factor / Mcr helper dialog (first version) =================
        // Single source of truth for the in-app + XAML help text.
        public string CFactorsHelpText => _cFactorsHelpText;

        /// <summary>
        /// Returns a fixed text with \n line breaks, shown in the help dialog.
        /// </summary>
        private static string BuildCFactorsHelpText()
        {
            return
"How to edit C1, C2, C3 (C-factors)\n"
+ "\n"
+ "1) Run Advanced Design so the Design grid and LTB grid are populated.\n"
+ "\n"
+ "2) Select the governing row:\n"
+ "   - In the Design grid, select the row for the span and the combination you want.\n"
+ "     Typically choose Governing = Mmax for the relevant span.\n"
+ "\n"
+ "3) Open the C-factors dialog:\n"
+ "   - Right-click the selected Design row (recommended) and choose:\n"
+ "     “Edit C-factors (C1/C2/C3)”.\n"
+ "\n"
+ "4) Choose the method in the dialog:\n"
+ "   - EN 1999-1-1 (Eurocode 9), Annex I.1.3 — general beam [FemBeam default]:\n"
+ "     C1 from quarter-point moments (M0.25/M0.5/M0.75), selected C2 value, C3 = 0.\n"
+ "   - EN 1999-1-1 (Eurocode 9), Annex I.1.4 — cantilever:\n"
+ "     cantilever load-case coefficients when the segment is treated as a cantilever.\n"
+ "   - ENV 1993-1-1:1992, Annex F, Table F.1.1 — end moments [legacy]:\n"
+ "     C1/C3 from ψ and kz, with the selected C2 value.\n"
+ "   - Manual: enter C1/C2/C3 explicitly.\n"
+ "\n"
+ "5) Apply:\n"
+ "   - Click OK to store values as overrides (C1Override/C2Override/C3Override) for that span row.\n"
+ "   - If you click OK without changes, no overrides are written and the project is not marked as edited.\n"
+ "\n"
+ "Notes:\n"
+ "- Opening from the Design grid uses the selected Design row’s combination for extracting EN 1999-1-1 Annex I.1.3 quarter-point moments.\n"
+ "- Opening from the LTB grid should use the governing (worst ηLT) combination unless a Design row is selected.\n"
+ "- EN 1999-1-1 is Eurocode 9 (aluminium) and is used here only as the analytical C-factor/Mcr source; the steel LTB resistance check remains based on EN 1993-1-1.";
        }

        /// <summary>
        /// The read-only TextBox hides its own scrollbar so that only the outer ScrollViewer
        /// scrolls; the window is modal and any failure is swallowed.
        /// </summary>
        private void CFactorsHelp_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var text = CFactorsHelpText;

                var win = new Window
                {
                    Owner = this,
                    Title = "How to edit C1 / C2 / C3",
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Width = 560,
                    Height = 420,
                    ResizeMode = ResizeMode.CanResize,
                    Content = new ScrollViewer
                    {
                        Margin = new Thickness(12),
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = new TextBox
                        {
                            Text = text,
                            IsReadOnly = true,
                            TextWrapping = TextWrapping.Wrap,
                            BorderThickness = new Thickness(0),
                            Background = Brushes.Transparent,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
                        }
                    }
                };

                win.ShowDialog();
            }
            catch
            {
                // Best-effort help dialog: never block core workflow.
            }
        }

        // ================= Reflection helpers =================

        private static object? ReadCacheMember(string name, object? cache)
        {
            // Fields are searched before properties, case-insensitively and including non-public
            // members; the result is null for a missing member, an empty name or any reflection
            // error.
            if (cache == null || string.IsNullOrWhiteSpace(name))
                return null;

            try
            {
                var type = cache.GetType();
                var flags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                var field = type.GetField(name, flags);
                if (field != null)
                    return field.GetValue(cache);

                var prop = type.GetProperty(name, flags);
                if (prop != null)
                    return prop.GetValue(cache, null);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Names are tried in order, and for each name a readable property comes before a field.
        /// The search stops at the first member found, so a member whose value is not an IList
        /// returns null without trying the remaining names.
        /// </summary>
        internal static IList? TryGetListMember(object? obj, params string[] names)
        {
            if (obj == null || names == null)
                return null;

            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                try
                {
                    var prop = obj.GetType().GetProperty(name, flags);
                    if (prop != null && prop.CanRead)
                        return prop.GetValue(obj, null) as IList;
                }
                catch { }

                try
                {
                    var field = obj.GetType().GetField(name, flags);
                    if (field != null)
                        return field.GetValue(obj) as IList;
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Reads a public instance property named Profilnr; 0 is returned for null, a missing
        /// property, a non-int value or an error, so 0 means "no number".
        /// </summary>
        internal static int GetProfilnr(object? profileObj)
        {
            if (profileObj == null)
                return 0;

            try
            {
                var prop = profileObj.GetType().GetProperty("Profilnr", BindingFlags.Instance | BindingFlags.Public);
                if (prop == null)
                    return 0;

                if (prop.GetValue(profileObj, null) is int profilnr)
                    return profilnr;
            }
            catch { }

            return 0;
        }

        internal static object? FindByProfilnr(IList? list, int profilnr)
        {
            // A profilnr of 0 never matches; null items and items without the property are
            // skipped, and the first match in list order is returned.
            if (list == null || profilnr == 0)
                return null;

            try
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var item = list[i];
                    if (item == null)
                        continue;

                    var prop = item.GetType().GetProperty("Profilnr", BindingFlags.Instance | BindingFlags.Public);
                    if (prop == null)
                        continue;

                    if (prop.GetValue(item, null) is int value && value == profilnr)
                        return item;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Copies every readable, non-indexed public property to the writable, non-indexed target
        /// property with the same name, ignoring case. Each property is copied independently, so
        /// one failure skips only that property.
        /// </summary>
        internal static void CopyMatchingProperties(object? src, object? dst)
        {
            if (src == null || dst == null)
                return;

            try
            {
                var srcProps = src.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
                var dstProps = dst.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

                foreach (var sp in srcProps)
                {
                    if (sp == null || !sp.CanRead || sp.GetIndexParameters().Length != 0)
                        continue;

                    // When target names differ only by case, the first property reported by
                    // reflection is used.
                    var dp = dstProps.FirstOrDefault(x =>
                        x != null && x.CanWrite && x.GetIndexParameters().Length == 0 &&
                        string.Equals(x.Name, sp.Name, StringComparison.OrdinalIgnoreCase));
                    if (dp == null)
                        continue;

                    object? value;
                    try
                    {
                        value = sp.GetValue(src, null);
                    }
                    catch
                    {
                        continue;
                    }

                    try
                    {
                        // Conversion order: null is set as is; an assignable value is set
                        // directly; an enum target is parsed from the value's text, ignoring case;
                        // anything else goes through Convert.ChangeType.
                        if (value == null)
                        {
                            dp.SetValue(dst, null, null);
                        }
                        else if (dp.PropertyType.IsInstanceOfType(value))
                        {
                            dp.SetValue(dst, value, null);
                        }
                        else if (dp.PropertyType.IsEnum)
                        {
                            dp.SetValue(dst, Enum.Parse(dp.PropertyType, value.ToString(), true), null);
                        }
                        else
                        {
                            try
                            {
                                // Nullable targets are converted to their underlying type; for
                                // example an int 3 copied into a double? property becomes 3.0.
                                var targetType = Nullable.GetUnderlyingType(dp.PropertyType) ?? dp.PropertyType;
                                var converted = Convert.ChangeType(value, targetType);
                                dp.SetValue(dst, converted, null);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
