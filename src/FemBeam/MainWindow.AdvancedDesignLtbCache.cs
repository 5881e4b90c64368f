/*
 * Connects the main beam window to the Advanced Design window (ADW). It keeps a reference to the
 * open ADW and exposes the span-length and combination-solve paths the ADW calls back into. It
 * also stores the ADW's governing-point LTB results in a cache keyed by span, combination and
 * governing point. UpdateAdvancedDesignLtbCache fills that cache and TryGetAdvancedDesignLtb reads
 * it. ApplyAdvancedDesignLtbToCurrentUlsTable_NoSolve copies cached values into the ULS span table
 * and rebuilds the governing summary without solving. InvalidateAdvancedDesignLtbCache empties the
 * cache, and QueueEnsureAdvancedDesignLtbLive schedules one deferred dispatcher pass that either
 * re-runs the design rows or rebuilds the caches from current state.
 */
using System.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.FrameEngine;
using FemBeam.Rendering;
using FemBeam.Reporting;
using FemBeam.Views;
using FemBeam.Connectors.Tekla;
using ZennoDor.SectionLibrary;
using WpfClipboard = System.Windows.Clipboard;
using WpfDataFormats = System.Windows.DataFormats;
using WpfMatrix = System.Windows.Media.Matrix;
using WpfMessageBox = System.Windows.MessageBox;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfSlider = System.Windows.Controls.Slider;
using WpfTextBox = System.Windows.Controls.TextBox;
using IOPath = System.IO.Path;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColors = System.Windows.Media.Colors;
using MediaFonts = System.Windows.Media.Fonts;
using MediaImage = System.Windows.Controls.Image;
using MediaPoint = System.Windows.Point;
using MediaPen = System.Windows.Media.Pen;
using MediaSize = System.Windows.Size;
using WinCursors = System.Windows.Input.Cursors;
using WinMouseButton = System.Windows.Input.MouseButton;
using WinMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WinMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WinRoutedEventArgs = System.Windows.RoutedEventArgs;

namespace FemBeam
{
    public partial class MainWindow : Window, FemBeam.Design.IJointsShearProvider, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the window passed to RegisterAdvancedDesignWindow. It is typed as object, so
        /// TryPushAdvancedDesignReportingCaches reaches its members by reflection. It is null when
        /// nothing is registered or after the window's Closed handler unregisters it.
        /// </summary>
        private object _activeAdvancedDesignWindow = null;

        /// <summary>
        /// Validity flag for the Advanced Design LTB cache.
        /// Used to gate expensive, re-entrant re-solve computations (notably the governing LTB queue work).
        /// </summary>
        private bool _adwLtbCacheValid = false;

        /// <summary>
        /// Coalescing flag for QueueEnsureAdvancedDesignLtbLive. It is set when a callback is
        /// posted and cleared as soon as that callback starts, so any requests in between post
        /// nothing further.
        /// </summary>
        private bool _liveLtbRefreshQueued = false;

        /// <summary>
        /// True while MainWindow itself is running a silent Advanced Design refresh.
        /// Guards against re-entrant refreshes.
        /// </summary>
        private bool _silentAdwDialogRunningMainWindow = false;

        private bool _recalcAndDesignRefreshQueued;
        private bool _startupFullRefreshQueued;
        private string _lastHingeClampWarnMsg;
        private const double HingeMinClearance_m = 0.01;
        private const double DefaultSlsCamber_mm = 20d;
        private bool _pendingLoadsFilterApply;
        private readonly Predicate<object> _loadsFilterPredicate;
        private int _designTraceCycle;
        private bool _analysisResultsCurrentForManualDisplay;
        private System.Collections.Specialized.INotifyCollectionChanged _spanProfilesNotify;
        private bool _showEnvDefl;
        private bool _showEnvShear;
        private bool _showEnvMoment;
        private EnvelopeCache _envCache;
        private EnvelopeCache _env;
        private HashSet<string> _deflectionEnvelopeSlsCombinationNames;
        private bool _showEnvelope;
        private const int RecentFilesMax = 12;
        private string _currentFbdPath;
        private bool _fbdDirty;
        private bool _floorEditorLiveUpdate;
        private bool _isApplyingFloorEditorLiveUpdate;
        private BitmapSource _floorLayoutReportSnapshot;
        private bool _suppressIntermediateOverlayRedraw;
        private bool _deferDesignBandPublishUntilAdwFinal;
        /// <summary>
        /// Cleared by QueueEnsureAdvancedDesignLtbLive whenever it falls back to a plain design
        /// update or its work throws.
        /// </summary>
        private bool _ltbRefreshPending;
        private FemBeam.Views.SectionFamilyFilterWindow _sectionFamilyFilterWindow;
        private bool _updatingSectionFamilyFilters;
        private ZennoDor.SectionLibrary.SectionLibraryRepository _sectionLibraryRepository;
        private const string SelfWeightOriginMarker = "Material self-weight";
        private bool _includeSelfWeightFromMaterialSections;
        private const double LargeSlabGapTol_m = 0.3;
        private const double LargeSlabDepthEqualTol_m = 0.05;
        private const double LargeSlabStepJumpTol_m = 0.6;
        private const double LargeSlabLineFitTol_m = 0.15;
        private const double ImportedBeamLengthRoundStep_m = 0.05;
        private const double ImportedSlabSnapTol_m = 0.25;
        private const double CantTol_mm = 200d;
        private FemBeam.Connectors.Tekla.TeklaConnectionTarget _lastTeklaConnectionTarget;
        private FemBeam.Views.TeklaImportWindow _teklaImportWindow;
        private bool _teklaImportWindowCloseHookAttached;
        private const double JointsFallbackStationStep_m = 0.5;
        private bool _suspendCaseChangeRegen;
        private bool _isNormalizingSimpleUdls;
        private FemBeam.Views.AdvancedDesignWindow _advancedDesignWindow;
        /// <summary>
        /// While set, InvalidateAdvancedDesignLtbCache returns at once, leaving both the cache and
        /// the ULS table untouched.
        /// </summary>
        private bool _applyingFromAdvancedDesign;
        private AnalysisSnapshot _pendingSpanEditSnapshot;
        private bool _spanEditInProgress;
        private bool _pendingSpanRefreshAffectsLtb;
        private bool _pendingSpanRefreshShowClampMessage;
        private int? _activeSpanNo;
        private bool _syncingFromGrid;
        private int? _selectedDesignProfilnr;
        private bool _useSameProfileToAllSpan;
        private bool _useSlsCamber;
        private FemBeam.BeamGeometry.SteelProfile _activeSpanProfile;
        private bool _hingeClampMessagePending;
        private bool _spanRowUpdatePending;
        private bool _clampingHingeUi;
        private int _designPreviewRefreshSuspendCount;
        private bool _bulkApplyingSpanProfiles;
        private string _designUlsGoverningInfo;
        private bool _refreshingSpanSectionClassification;
        private bool _refreshingAllSpanSectionClassifications;
        private bool _classificationChangedInBatch;
        private bool _normalizingSpanMaterialAssignment;
        private bool _isPlotPanning;
        private MediaPoint _plotPanLastHostPoint;
        private bool _isDraggingSketchOverlay;
        private MediaPoint _overlayDragStartPoint;
        private double _overlayDragStartLeft;
        private double _overlayDragStartTop;
        private System.Windows.Controls.TextBlock _fixedTopInfoHost;
        private System.Windows.Controls.TextBlock _analysisViewCaptionHost;
        private System.Windows.Controls.Button _displayOptionsCollapseButton;
        private bool _suspendDesignPreviewRefresh;
        private FemBeam.Reporting.AdvancedDesignSnapshot _advancedDesignReportSnapshot;
        private BitmapSource _reportLogoImage;
        private bool _isCapturingForReport;
        private DispatcherTimer _reportPreviewRefreshTimer;
        private bool _reportPreviewRefreshQueued;
        private const double DefaultTimoshenkoPoissonRatio = 0.3;
        private bool _startupInitialized;
        private bool _loadsRefreshQueued;
        private bool _pendingLoadsRefresh;
        private bool _pendingLoadsRefreshAffectsLtb;
        private bool _isUpdatingDiagramScaleControls;
        private const double DefaultElasticSupportStiffness_kNpm = 10000d;
        private const double DefaultElasticRotationalStiffness_kNmPerRad = 10000d;
        private bool _suppressSupportTypeSelectionChanged;
        private bool _supportTypeReverting;
        private bool _hingeReverting;
        private bool _suppressSpanHingeAutoUpdate;
        private bool _isPanning;
        private MediaPoint _lastPanPoint;
        private const double MinScale = 0.1;
        private const double MaxScale = 20d;
        private const int MaxSpans = 5;
        private bool _showAllLoads;
        private AnalysisMode _activeMode;
        private FemBeam.CoreModel.LoadCombination _activeCombination;
        private bool _syncingActiveCaseCombos;
        private MediaPoint _dragStart;
        private bool _dragging;
        private double _startLeft;
        private double _startTop;
        private bool _overlayDragging;
        private MediaPoint _overlayDragStart;
        private double _overlayStartLeft;
        private double _overlayStartTop;
        private const double SnapGridPx = 5d;
        private const double SnapTolPx = 5d;
        private FemBeam.CoreModel.PsiKind _psiUse;
        private ICollectionView _profilesView;
        private string _profileFilterText;
        private bool _isSectionFilterActive;
        private ObservableCollection<FemBeam.CoreModel.SteelMaterial> _materialOptions;
        private FemBeam.CoreModel.SteelMaterial _selectedMaterial;
        private FemBeam.BeamGeometry.SteelProfile _selectedProfileDesign;
        private double _designSpan_m;
        private double? _designMEd_kNm;
        private double? _designVEd_kN;
        private double? _designDelta_mm;
        private double? _designMRd_kNm;
        private double? _designEta_M;
        private double? _designVRd_kN;
        private double? _designEta_V;
        private bool? _designPass_ULS;
        private bool? _designPass_Shear;
        private string _designAvSourceInfo;
        private string _designGovProfileName;
        private int? _activeSpanIndexForEdit;
        private double _designSlsDeltaMax_mm;
        private string _selectedDesignSeries;
        private System.Windows.Data.ListCollectionView _designProfilesView;
        private bool _syncingDesignProfile;
        private bool _syncingSelectedProfileDesignFromActiveSpan;
        private FemBeam.BeamGeometry.SteelProfile _selectedDesignProfile;
        private string _designAutoInfo;
        private bool _designPreviewActive;
        private FemBeam.CoreModel.LoadCombination _designSelectedCombination;
        private bool _designPickersInitialized;
        private bool _prefsAppliedOnce;
        private bool _casesHooked;
        private bool _startupFilePending;
        private string _startupFilePath;
        private bool _startupDefaultProjectSnapshotApplied;
        private bool _pendingRecalcAndDesignRefresh;
        private bool _runningRecalcAndDesignRefresh;
        private SlsDeflectionSituation _slsSituation;
        private bool _isSyncingCaseCombSelectors;
        private bool _pendingAutoCalcAfterGeometry;
        private FemBeam.Rendering.BeamRenderer _beamRenderer;

        /// <summary>
        /// Registers the currently open Advanced Design window.
        /// </summary>
        public void RegisterAdvancedDesignWindow(object win)
        {
            // A null argument is ignored, so it never clears an existing registration. A second
            // non-null window simply replaces the first.
            if (win == null) return;
            _activeAdvancedDesignWindow = win;
        }

        /// <summary>
        /// Unregisters the Advanced Design window if it is the registered one.
        /// </summary>
        public void UnregisterAdvancedDesignWindow(object win)
        {
            if (win == null) return;
            // The reference check means a Closed handler from an older window cannot drop a newer
            // window's registration.
            if (ReferenceEquals(_activeAdvancedDesignWindow, win))
                _activeAdvancedDesignWindow = null;
        }

        /// <summary>
        /// Invokes PushReportingCachesNow on the registered Advanced Design window via reflection.
        /// </summary>
        public bool TryPushAdvancedDesignReportingCaches()
        {
            // Every failure path ends in false rather than propagating. This covers no registered
            // window, a missing method, reflection errors and exceptions thrown by the target
            // method.
            try
            {
                var win = _activeAdvancedDesignWindow;
                if (win == null) return false;

                // The method is looked up by name on the runtime type, public or non-public. It is
                // invoked with no arguments, so it must be parameterless. If the name is
                // overloaded, the lookup throws and the outer catch returns false.
                var mi = win.GetType().GetMethod("PushReportingCachesNow",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (mi == null) return false;

                // If the ADW window has a dispatcher, hop to it to be thread-safe.
                var dpProp = win.GetType().GetProperty("Dispatcher",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                // The Dispatcher is also read through reflection. If the property is absent or is
                // not a Dispatcher, dp is null and the else branch calls the method directly on
                // the current thread.
                var dp = dpProp?.GetValue(win, null) as System.Windows.Threading.Dispatcher;

                var ok = false;

                // Fall back to a direct call when the dispatcher can no longer accept work.
                if (dp != null && !dp.HasShutdownStarted)
                {
                    // The caller is already on the window's thread, so the method runs inline.
                    if (dp.CheckAccess())
                    {
                        mi.Invoke(win, null);
                        ok = true;
                    }
                    else
                    {
                        // Dispatcher.Invoke is synchronous, so ok is assigned before it is
                        // returned. Background priority makes the call wait behind higher-priority
                        // work on that thread. An exception inside is caught here and reported as
                        // false.
                        dp.Invoke((Action)(() =>
                        {
                            try
                            {
                                mi.Invoke(win, null);
                                ok = true;
                            }
                            catch
                            {
                                ok = false;
                            }
                        }), DispatcherPriority.Background);
                    }
                }
                else
                {
                    mi.Invoke(win, null);
                    ok = true;
                }

                return ok;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// ADW → MainWindow accessor for span lengths.
        /// </summary>
        public List<double> GetSpanLengths_ForAdvancedDesign()
        {
            // Forwards to GetSpanLengths unchanged. The ADW receives whatever that returns,
            // including an empty list.
            return GetSpanLengths();
        }

        /// <summary>
        /// ADW → MainWindow solver adapter.
        /// This lets Advanced Design run the same combination solve path as the main UI.
        /// </summary>
        public bool TrySolveCombination_ForAdvancedDesign(LoadCombination comb, out BeamResult res)
        {
            // Uses the same commit, multiplier-build and solve sequence as the main UI, so both
            // windows solve from identical input.
            return TrySolveCombination(comb, out res);
        }

        /// <summary>
        /// Exposes the validity flag. After UpdateAdvancedDesignLtbCache it equals whether any row
        /// was stored; after InvalidateAdvancedDesignLtbCache it is false.
        /// </summary>
        public bool AdwLtbCacheValid => _adwLtbCacheValid;


        /// <summary>
        /// Invalidate the Advanced Design LTB cache.
        /// Optionally patch DesignUlsSpanChecks immediately with governing-point MbRd/η_LT so the main UI table
        /// can display ULS/LTB right away after input edits, before the next solve.
        /// </summary>
        public void InvalidateAdvancedDesignLtbCache(bool patchCurrentUlsTable = false)
        {
            try
            {
                // Invalidation requested while _applyingFromAdvancedDesign is set is ignored
                // entirely, including the optional table patch.
                if (_applyingFromAdvancedDesign)
                    return;
            }
            catch { }

            // The flag and contents are cleared together, so TryGetAdvancedDesignLtb returns false
            // until the next UpdateAdvancedDesignLtbCache.
            _adwLtbCacheValid = false;
            _adwLtbCache.Clear();

            if (patchCurrentUlsTable)
            {
                // With the cache now empty, the patch leaves Mb,Rd and ηLT null on every row
                // except those covered by the top-flange-restrained sagging rule. It then
                // recomputes ηmax from ηM and ηV alone.
                try { ApplyAdvancedDesignLtbToCurrentUlsTable_NoSolve(); } catch { }
            }
        }

        /// <summary>
        /// Solves a combination by building its case multipliers and running the multiplier solve.
        /// </summary>
        public bool TrySolveCombination(LoadCombination comb, out BeamResult res)
        {
            // res is set to null first, so callers see null on each early false return.
            res = null;
            if (comb == null) return false;

            // Ensure grids have committed edits before building multipliers and solving.
            TryCommitAllGridsEdits_NoThrow();

            // Build combination multipliers.
            var caseMult = BuildCaseMultFromCombination(comb);
            // Without multipliers nothing can be solved, so the method reports false without
            // calling the solver.
            if (caseMult == null) return false;

            // Returns true only when the solve reports success and also produced a result object.
            return SolveWithCaseMultipliers(caseMult, out res) && res != null;
        }


        /// <summary>Refresh plots/cards from an externally supplied combination result (e.g., Advanced Design profile iteration).</summary>
        public void ShowCombinationInDiagrams(LoadCombination comb)
        {
            try
            {
                // A failed solve leaves _lastResult and all diagrams as they were.
                if (!TrySolveCombination(comb, out var res) || res == null)
                    return;

                // The new result becomes _lastResult before display. The envelope cache is
                // invalidated before the two redraws, and only the second redraw forces an
                // envelope build.
                _lastResult = res;
                ShowResults(res);
                InvalidateEnvelopeCache();
                Redraw(forceEnvelopeBuild: false);
                Redraw(forceEnvelopeBuild: true);
            }
            catch
            {
                // Never crash host dialogs due to preview refresh problems.
            }
        }

        public void Design_AdvancedDesign_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Pending grid edits are committed first, so the span and combination checks below
                // and the new window see committed values.
                TryCommitAllGridsEdits_NoThrow();

                var spans = GetSpanLengths();
                // Three preconditions are checked in order: spans, combinations, then a selected
                // profile. The first one that fails shows its message and no window is opened.
                if (spans == null || spans.Count == 0)
                {
                    WpfMessageBox.Show("Define at least one span.");
                    return;
                }

                var combs = _combinations;
                if (combs == null || combs.Count == 0)
                {
                    WpfMessageBox.Show("No combinations available.");
                    return;
                }

                if (SelectedProfileDesign == null)
                {
                    WpfMessageBox.Show("Select a profile first.");
                    return;
                }

                // The window receives this MainWindow as its host and is owned by it, so it stays
                // above it.
                var win = new FemBeam.Views.AdvancedDesignWindow(this);
                win.Owner = this;

                try
                {
                    // The window is registered before ShowDialog, so MainWindow can reach it
                    // through TryPushAdvancedDesignReportingCaches while the modal dialog runs.
                    // ShowDialog blocks until the window closes, and the Closed handler then
                    // unregisters it.
                    RegisterAdvancedDesignWindow(win);
                    win.Closed += (s, args) =>
                    {
                        try { UnregisterAdvancedDesignWindow(win); } catch { }
                    };
                }
                catch { }

                win.ShowDialog();
            }
            catch (Exception ex)
            {
                // Exceptions from constructing or running the dialog are shown as a message
                // instead of propagating out of the click handler.
                WpfMessageBox.Show("Advanced design error: " + ex.Message);
            }
        }

        /// <summary>
        /// Commits pending edits in the point-load, distributed-load, simple UDL and support grids.
        /// Each grid commit swallows its own exceptions, so a failure in one grid does not stop the
        /// others.
        /// </summary>
        private void TryCommitAllGridsEdits_NoThrow()
        {
            try
            {
                TryCommitGrid(PointLoadsGrid);
                TryCommitGrid(DistLoadsGrid);
                TryCommitGrid(SimpleUdlGrid);
                TryCommitGrid(SupportsGrid);
            }
            catch { }
        }

        private static void TryCommitGrid(DataGrid g)
        {
            if (g == null) return;
            try
            {
                // The cell is committed before the row, so the value being edited reaches its row
                // before the row edit is committed to the bound item. Passing true also exits
                // editing mode.
                g.CommitEdit(DataGridEditingUnit.Cell, true);
                g.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch { }
        }


        // ------------------------------
        // Output: LTB cache for Advanced Design
        // ------------------------------

        private static string NormalizeCombKey(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            return s.Trim();
        }

        /// <summary>
        /// Tests only whether entries exist and ignores _adwLtbCacheValid. TryGetAdvancedDesignLtb
        /// gates on the flag instead.
        /// </summary>
        public bool HasAdvancedDesignLtbCache => _adwLtbCache.Count > 0;

        /// <summary>
        /// False for null, NaN and both infinities, so only finite values count as results.
        /// </summary>
        private static bool IsValidNumber(double? x)
            => x.HasValue && !double.IsNaN(x.Value) && !double.IsInfinity(x.Value);

        /// <summary>
        /// A near-zero resistance counts as absent. An Mb,Rd of 0 or 1e-13 is not meaningful, so a
        /// row carrying only such a value counts as having no Mb,Rd.
        /// </summary>
        private static bool IsMeaningfulMb(double? mb)
            => IsValidNumber(mb) && Math.Abs(mb.Value) > 1e-12;

        /// <summary>Called by ADW to push its governing-point LTB results into MainWindow for output tables.</summary>
        public void UpdateAdvancedDesignLtbCache(IEnumerable<AdvancedDesignLtbRow> rows)
        {
            // Governing labels are trimmed and matched case-insensitively. " mmax " becomes
            // "Mmax"; any other label, such as "Mmid", becomes empty and its row is skipped.
            string NormalizeGov(string gov)
            {
                if (string.IsNullOrWhiteSpace(gov)) return string.Empty;
                gov = gov.Trim();
                if (string.Equals(gov, "Mmax", StringComparison.OrdinalIgnoreCase)) return "Mmax";
                if (string.Equals(gov, "Vmax", StringComparison.OrdinalIgnoreCase)) return "Vmax";
                return string.Empty;
            }

            // The cache is rebuilt from scratch on each call. Passing null rows leaves it empty
            // and invalid.
            _adwLtbCache.Clear();
            _adwLtbCacheValid = false;
            if (rows == null) return;

            foreach (var r in rows)
            {
                if (r == null) continue;
                // Span indices here start at 1, so rows with 0 or a negative index are dropped.
                if (r.SpanIndex <= 0) continue;

                var govNorm = NormalizeGov(r.Governing);
                if (string.IsNullOrWhiteSpace(govNorm)) continue;

                // The combination name is stored exactly as given, without trimming. The governing
                // part is always the canonical "Mmax" or "Vmax".
                var key = new AdwKey(r.SpanIndex, r.CombinationName, govNorm);

                // Do not allow a later partial LTB row to overwrite a previously computed meaningful LTB result.
                var hasMb = IsMeaningfulMb(r.MbRd_kNm);
                var hasEta = IsValidNumber(r.EtaLT);
                // A row with neither a meaningful Mb,Rd nor a finite ηLT adds nothing and cannot
                // create an empty entry.
                if (!hasMb && !hasEta) continue;

                // Merging only fills gaps and never replaces a value already held. Example: a
                // first row gives Mb,Rd=120 with ηLT null; a later row with the same key gives
                // Mb,Rd=0 and ηLT=0.7. The entry ends with Mb,Rd=120 and ηLT=0.7. A later
                // Mb,Rd=150 would be ignored.
                if (_adwLtbCache.TryGetValue(key, out var existing) && existing != null)
                {
                    if (!IsMeaningfulMb(existing.MbRd_kNm) && hasMb) existing.MbRd_kNm = r.MbRd_kNm;
                    if (!IsValidNumber(existing.EtaLT) && hasEta) existing.EtaLT = r.EtaLT;
                    _adwLtbCache[key] = existing;
                }
                else
                {
                    _adwLtbCache[key] = new AdwLtbCache
                    {
                        MbRd_kNm = hasMb ? r.MbRd_kNm : null,
                        EtaLT = hasEta ? r.EtaLT : null
                    };
                }
            }

            // The cache is valid only when at least one row survived the filters above.
            _adwLtbCacheValid = _adwLtbCache.Count > 0;
        }

        /// <summary>Looks up the cached Advanced Design LTB result for a span, combination and governing point.</summary>
        public bool TryGetAdvancedDesignLtb(int spanIndex, string combinationName, string governing, out double? mbRd_kNm, out double? etaLT)
        {
            mbRd_kNm = null;
            etaLT = null;
            // While the flag is false every lookup fails, even if entries remain.
            if (!_adwLtbCacheValid) return false;

            // A null combination or governing value becomes an empty string. Stored keys always
            // carry "Mmax" or "Vmax", so a null governing value never matches.
            var key = new AdwKey(spanIndex, combinationName ?? string.Empty, governing ?? string.Empty);
            if (_adwLtbCache.TryGetValue(key, out var cached) && cached != null)
            {
                // Either output can still be null, because an entry may hold only one of the two
                // values.
                mbRd_kNm = cached.MbRd_kNm;
                etaLT = cached.EtaLT;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Patches the current ULS span table with cached LTB values and refreshes the governing summary without solving.
        /// </summary>
        private void ApplyAdvancedDesignLtbToCurrentUlsTable_NoSolve()
        {
            // Hogging means MEd below −0.001 kNm. A small negative moment such as −0.0005 kNm is
            // treated as sagging.
            bool IsHoggingMoment(double mEd_kNm) => mEd_kNm < -1e-3;
            // When the top flange is restrained and the moment is sagging, the row takes its
            // in-plane values as its LTB values, with no reduction.
            bool UseIdentityLtbForMoment(double mEd_kNm)
                => AdvancedDesignTopFlangeRestrainedSaggingNoLtb && !IsHoggingMoment(mEd_kNm);

            if (DesignUlsSpanChecks == null || DesignUlsSpanChecks.Count == 0)
                return;

            for (int i = 0; i < DesignUlsSpanChecks.Count; i++)
            {
                var row = DesignUlsSpanChecks[i];
                if (row == null) continue;

                double? mbRd = null;
                double? etaLt = null;

                // For rows covered by this rule, cached values are never consulted, even when the
                // cache is valid.
                if (UseIdentityLtbForMoment(row.MEd_kNm))
                {
                    // Top flange restrained in sagging: no LTB reduction.
                    mbRd = row.MRd_kNm;
                    etaLt = row.EtaM;
                }
                else if (_adwLtbCacheValid)
                {
                    // A cache miss leaves both values null, so that row shows no LTB result.
                    TryGetAdvancedDesignLtb(row.SpanIndex, row.CombinationName, row.Governing, out mbRd, out etaLt);
                }

                // ηmax is the largest finite utilisation. Example: ηM=0.8, ηV=0.3, ηLT=0.95 gives
                // 0.95; with ηLT null or NaN it gives 0.8.
                double etaMax = Math.Max(row.EtaM, row.EtaV);
                if (IsValidNumber(etaLt))
                    etaMax = Math.Max(etaMax, etaLt.Value);

                // Each row is replaced by a new object copying every other field. Only MbRd_kNm,
                // EtaLT and EtaMax can differ from the old row.
                DesignUlsSpanChecks[i] = new DesignUlsSpanRow
                {
                    SpanIndex = row.SpanIndex,
                    Governing = row.Governing,
                    XEd_m = row.XEd_m,
                    CombinationName = row.CombinationName,
                    ProfileName = row.ProfileName,
                    MEd_kNm = row.MEd_kNm,
                    MRd_kNm = row.MRd_kNm,
                    MbRd_kNm = mbRd,
                    EtaM = row.EtaM,
                    EtaLT = etaLt,
                    VEd_kN = row.VEd_kN,
                    VRd_kN = row.VRd_kN,
                    EtaV = row.EtaV,
                    EtaMax = etaMax
                };
            }

            try
            {
                // Picks the row with the highest ηmax. OrderByDescending is stable, so on a tie
                // the row earliest in the table wins.
                var gov = DesignUlsSpanChecks
                    .Where(x => x != null)
                    .OrderByDescending(x => x.EtaMax)
                    .FirstOrDefault();

                if (gov != null)
                {
                    double gM0 = DesignGammaM0;
                    double gM1 = DesignGammaM1;
                    string etaLtText = gov.EtaLT.HasValue
                        ? gov.EtaLT.Value.ToString("0.###", CultureInfo.InvariantCulture)
                        : "N/A";
                    string ltbNote = gov.HasLtbResult ? "" : "  LTB: not performed (Mb,Rd/ηLT = N/A).";
                    // A governing value of "Vmax" in any case marks the row as shear-governed.
                    // This switches the point label and both source texts below.
                    bool isShearGoverning = string.Equals(gov.Governing ?? "", "Vmax", StringComparison.OrdinalIgnoreCase);
                    string pointText = isShearGoverning ? "|V|max" : "|M|max";

                    // Invariant culture keeps "." as the decimal separator in the summary whatever
                    // the system locale.
                    DesignUlsGoverningInfo = string.Format(CultureInfo.InvariantCulture,
                        "Governing: Span {0}, Profile {1}, Comb {2}, Point {3} (x={4:0.###}), ηmax={5:0.###} (ηM={6:0.###}, ηV={7:0.###}, ηLT={8}). γM0={9:0.###}, γM1={10:0.###}.{11}",
                        gov.SpanIndex, gov.ProfileName, gov.CombinationName, pointText, gov.XEd_m,
                        gov.EtaMax, gov.EtaM, gov.EtaV, etaLtText, gM0, gM1, ltbNote);

                    DesignMEd_kNm = gov.MEd_kNm;
                    DesignVEd_kN = gov.VEd_kN;
                    DesignMRd_kNm = gov.MRd_kNm;
                    DesignVRd_kN = gov.VRd_kN;
                    DesignEta_M = gov.EtaM;
                    DesignEta_V = gov.EtaV;
                    // The small tolerance lets a ratio that exceeds 1 only by rounding still pass.
                    // For example, 1.0000000005 passes and 1.001 fails.
                    DesignPass_ULS = gov.EtaMax <= 1.000000001;
                    DesignPass_Shear = gov.EtaV <= 1.000000001;

                    DesignMEd_Source = isShearGoverning
                        ? "Moment coupled to the governing shear location (|V|max)."
                        : "Moment from |M|max location.";
                    DesignVEd_Source = isShearGoverning
                        ? "Shear from |V|max location."
                        : "Shear at the same x as |M|max (coupled V).";
                    // The wording depends only on DesignUseEnvelope, not on how the governing row
                    // was found.
                    DesignMomentSourceInfo = DesignUseEnvelope
                        ? "Envelope: governing span utilization across all combinations at " + pointText + "."
                        : "Single combination: governing span utilization at " + pointText + ".";
                }
            }
            catch (Exception) { }

            // The summary box and both property notifications run even when no governing row was
            // found, so bindings still re-read the patched table.
            try { UpdateDesignSummaryBox(); } catch { }

            NotifyPropChanged("DesignUlsSpanChecks");
            NotifyPropChanged("DesignUlsGoverningInfo");
        }

        /// <summary>
        /// Debug helper: dump current ADW LTB cache keys and basic validity.
        /// </summary>
        public string DumpAdwLtbCacheKeys()
        {
            try
            {
                // A null or empty cache yields "(empty)", and the validity flag is not reported in
                // that case.
                if (_adwLtbCache == null || _adwLtbCache.Count == 0)
                    return "(empty)";

                var sb = new System.Text.StringBuilder();
                // The first line reports the validity flag and entry count; each key then follows
                // on its own line in its ToString form.
                sb.AppendLine($"Valid={(_adwLtbCacheValid ? "true" : "false")}, Count={_adwLtbCache.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                foreach (var k in _adwLtbCache.Keys)
                {
                    sb.AppendLine(k.ToString());
                }
                return sb.ToString();
            }
            catch
            {
                return "(error dumping keys)";
            }
        }


        /// <summary>
        /// Queue a live ADW LTB sync from current MainWindow state after a grid/loads refresh.
        /// Runs at application-idle priority so pending input and grid edits are handled first.
        /// </summary>
        public void QueueEnsureAdvancedDesignLtbLive(bool affectsLtb = true, bool forceRecalc = false, bool forceDiagrams = false, bool waitForCanvasRedraw = false)
        {
            // A forced recalculation always re-runs the LTB pass, even when the cache is still valid.
            if (forceRecalc)
                affectsLtb = true;

            // Requests made while the UI initialises, a project snapshot is applied or automatic
            // design updates are suppressed are dropped, not deferred.
            if (_uiInitializing || _isApplyingProjectSnapshot || _suppressDesignAutoUpdate)
                return;

            // Only one callback is pending at a time. Requests merged into it lose their own
            // arguments: the callback captured the first request's affectsLtb, forceDiagrams and
            // waitForCanvasRedraw.
            if (_liveLtbRefreshQueued)
                return;

            _liveLtbRefreshQueued = true;
            // The method returns at once. The async callback runs later on the UI dispatcher and
            // continues after each await without the caller waiting for it.
            var _ = Dispatcher.BeginInvoke(new Action(async () =>
            {
                // The flag is cleared before the awaits, so a request arriving during them queues
                // a fresh callback.
                _liveLtbRefreshQueued = false;

                try
                {
                    // Let same-dispatcher input/refresh side effects finish first.
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

                    // Let the plot canvas finish its pending redraw before the LTB pass reads it.
                    if (waitForCanvasRedraw)
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

                    // Grids are committed after the yields, so edits finished during them are
                    // included.
                    TryCommitAllGridsEdits_NoThrow();

                    // If the LTB cache is still valid and the change does not affect LTB,
                    // just refresh the Design rows.
                    if (!affectsLtb && _adwLtbCacheValid)
                    {
                        // The cache is still valid and the change does not touch LTB, so only the
                        // design rows are rebuilt from the existing cache.
                        _ltbRefreshPending = false;
                        try { PerformDesignUpdate(false); } catch { }
                        return;
                    }

                    // Guard against re-entrant silent refreshes.
                    if (_silentAdwDialogRunningMainWindow)
                        return;

                    // The flag is cleared in the finally block even if the rebuild throws. An
                    // early return at the guard above leaves the flag to the run that set it, and
                    // that path skips the diagram redraw too.
                    _silentAdwDialogRunningMainWindow = true;
                    try
                    {
                        // When the rebuild reports false, a plain design update runs as a
                        // fallback. When it reports true, no design update is run here.
                        if (!RefreshAdvancedDesignCachesFromMainWindowState())
                        {
                            _ltbRefreshPending = false;
                            try { PerformDesignUpdate(false); } catch { }
                        }
                    }
                    finally
                    {
                        _silentAdwDialogRunningMainWindow = false;
                    }

                    if (forceDiagrams)
                    {
                        // Each redraw is guarded separately, so a failure in the beam sketch does
                        // not skip the plot redraw.
                        try { RedrawBeamSketch(); } catch { }
                        try { Redraw(true); } catch { }
                    }
                }
                catch
                {
                    // Any exception from the awaits, commits or rebuild ends here. The queued flag
                    // was already cleared, so later requests can still queue a callback.
                    _ltbRefreshPending = false;
                }
            }), DispatcherPriority.ApplicationIdle);
        }
    }
}
