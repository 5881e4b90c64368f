/*
 * Holds the advanced design window's settings, bound collections and helpers. The constructor
 * loads profiles and span options from MainWindow and rebuilds one SpanLtbInput row per span. It
 * then restores state from this session's cache or, on the first opening, from the project's saved
 * inputs, all with auto-refresh suspended, and finally runs one RefreshNow. Each compute setting
 * setter goes through SetSetting, which raises PropertyChanged and hands over to
 * MarkDirtyAndRefresh, while the design grid filter only refreshes DesignRowsView. The C-factors
 * helpers move raw dialog state between a span row and LtbFactorsWindow.Vm, and
 * FindBestOverloadForArgs with IndexForCall supports reflective calls into MainWindow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using FemBeam.AdvancedDesign;
using FemBeam.BeamGeometry;
using FemBeam.Design;
using static FemBeam.Design.LateralTorsionalBuckling;

namespace FemBeam.Views
{
    /// <summary>
    /// The advanced design window (EN 1993-1-1 bending, shear and lateral-torsional buckling per span and
    /// combination, through FemBeam.AdvancedDesign.AdvancedDesignEngine): its constructor, its bound state
    /// and the members its slices use and none of them holds.
    /// </summary>
    public partial class AdvancedDesignWindow
    {
        /// <summary>
        /// Sentinel option at the head of DesignCombinationFilterOptions; it, like a blank filter,
        /// lets every design row through.
        /// </summary>
        private const string AllCombinationsFilter = "All";

        private readonly MainWindow _mw;
        /// <summary>
        /// True while the constructor restores state and while SetEditableProfileSilently adds a
        /// profile; each of those puts it back in a finally block.
        /// </summary>
        private bool _suspendAutoRefresh;
        private AdvancedDesignComputeResult _lastEngineResult;
        /// <summary>
        /// Cleared after the constructor's first refresh, so opening the window alone does not
        /// count as an edit.
        /// </summary>
        private bool _isDirty;
        private bool _skipClosingPrompt;
        private bool _ltbRefreshQueued;
        private List<AdvancedDesignLtbRow> _pendingLtbPayload = new List<AdvancedDesignLtbRow>();
        private readonly string _cFactorsHelpText;

        /// <summary>
        /// These defaults match the fallbacks BuildComputeSettingsSnapshot and
        /// ApplyComputeSettingsSnapshot use for blank text: "ULS/ALS only", "All" and "0.5".
        /// </summary>
        private string _selectedCombinationSet = "ULS/ALS only";
        private string _selectedSpan = "All";
        private bool _useStationRows;
        private string _stationStepText = "0.5";
        private bool _includeSolverNodesAsStations = true;
        private bool _includeCriticalStations = true;
        private bool _topFlangeRestrained_SaggingNoLTB = true;
        private string _statusText;
        private string _selectedDesignCombinationFilter = AllCombinationsFilter;

        public event PropertyChangedEventHandler PropertyChanged;

        public AdvancedDesignWindow(MainWindow mw)
        {
            if (mw == null) throw new ArgumentNullException(nameof(mw));
            _mw = mw;
            _cFactorsHelpText = BuildCFactorsHelpText();

            // The view and its filter exist before InitializeComponent and DataContext, so the
            // grid binding finds a filtered view from the start; DesignRowsView is get-only and
            // can be set only here.
            DesignRowsView = CollectionViewSource.GetDefaultView(DesignRows);
            DesignRowsView.Filter = IsDesignRowVisible;

            InitializeComponent();
            DataContext = this;

            // The finally clears the flag even if a restore step throws, so the window does not
            // stay in restore mode.
            _suspendAutoRefresh = true;
            try
            {
                LoadProfileOptionsFromMainWindow();
                // Span options must exist before the restore, since ApplyComputeSettingsSnapshot
                // keeps a saved span only if SpanOptions contains it.
                BuildSpanOptions();

                // A null span list from MainWindow is treated as no spans.
                List<double> spans = _mw.GetSpanLengths_ForAdvancedDesign() ?? new List<double>();
                SyncSpanLtbInputs(spans);

                // This session's window state first; on the first opening, the project's saved inputs.
                AdvancedDesignCache cache = GetOrCreateCache();
                // Read before RestoreFromCache, so it tells whether this session already held span
                // state for this MainWindow, not what the restore left behind.
                bool hadSessionCache = cache != null && cache.Spans != null && cache.Spans.Count > 0;
                RestoreFromCache(spans);
                if (!hadSessionCache)
                    RestoreFromMainWindowPersistedCache(spans);

                UpdatePerSpanStaticInfo(GetGlobalProfileFallback());
            }
            finally
            {
                _suspendAutoRefresh = false;
            }

            // One refresh with the restored state; _isDirty is reset afterwards because this
            // refresh reproduces saved state rather than a user edit.
            RefreshNow();
            _isDirty = false;
        }

        // ---------------- bound state ----------------

        public ObservableCollection<SpanLtbInput> SpanLtbInputs { get; } = new ObservableCollection<SpanLtbInput>();
        public ObservableCollection<SteelProfile> ProfileOptions { get; } = new ObservableCollection<SteelProfile>();
        public ObservableCollection<string> SpanOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<AdvancedDesignRow> DesignRows { get; } = new ObservableCollection<AdvancedDesignRow>();
        public ObservableCollection<AdvancedDesignSectionPropsRow> SectionPropsRows { get; } = new ObservableCollection<AdvancedDesignSectionPropsRow>();
        public ObservableCollection<string> DesignCombinationFilterOptions { get; } = new ObservableCollection<string>();

        /// <summary>DesignRows as the design grid shows them, filtered by SelectedDesignCombinationFilter.</summary>
        public ICollectionView DesignRowsView { get; }

        public string[] CombinationSetOptions { get; } = { "ULS/ALS only", "All combinations" };
        public BucklingCurve[] BucklingCurveOptions { get; } = (BucklingCurve[])Enum.GetValues(typeof(BucklingCurve));
        public LoadApplicationPoint[] LoadPointOptions { get; } = (LoadApplicationPoint[])Enum.GetValues(typeof(LoadApplicationPoint));
        public CantileverTransverseLoad[] CantileverLoadOptions { get; } = (CantileverTransverseLoad[])Enum.GetValues(typeof(CantileverTransverseLoad));

        public string SelectedCombinationSet
        {
            get { return _selectedCombinationSet; }
            set { SetSetting(ref _selectedCombinationSet, value); }
        }

        public string SelectedSpan
        {
            get { return _selectedSpan; }
            set { SetSetting(ref _selectedSpan, value); }
        }

        public bool UseStationRows
        {
            get { return _useStationRows; }
            set { SetSetting(ref _useStationRows, value); }
        }

        public string StationStepText
        {
            get { return _stationStepText; }
            set { SetSetting(ref _stationStepText, value); }
        }

        public bool IncludeSolverNodesAsStations
        {
            get { return _includeSolverNodesAsStations; }
            set { SetSetting(ref _includeSolverNodesAsStations, value); }
        }

        public bool IncludeCriticalStations
        {
            get { return _includeCriticalStations; }
            set { SetSetting(ref _includeCriticalStations, value); }
        }

        public bool TopFlangeRestrained_SaggingNoLTB
        {
            get { return _topFlangeRestrained_SaggingNoLTB; }
            set { SetSetting(ref _topFlangeRestrained_SaggingNoLTB, value); }
        }

        public string StatusText
        {
            get { return _statusText; }
            set
            {
                // Status text is display only and bypasses SetSetting, so changing it never marks
                // the window dirty or recomputes.
                if (_statusText == value) return;
                _statusText = value;
                OnPropertyChanged();
            }
        }

        public string SelectedDesignCombinationFilter
        {
            get { return _selectedDesignCombinationFilter; }
            set
            {
                // A filter change only re-filters the existing rows through DesignRowsView; there
                // is no recompute and no dirty flag.
                if (_selectedDesignCombinationFilter == value) return;
                _selectedDesignCombinationFilter = value;
                OnPropertyChanged();
                RefreshDesignRowsView();
            }
        }

        // A compute setting changed: store it and recompute (not while the window restores its state).
        private void SetSetting<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Equal values return early, so a binding that writes back the same value raises no
            // PropertyChanged and triggers no recompute.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(name);
            MarkDirtyAndRefresh();
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>MainWindow calls it by reflection before a report, so the report sees this window's last result.</summary>
        public void PushReportingCachesNow()
        {
            PushReportingCachesToMainWindow_BestEffort();
        }

        // ---------------- design grid filter ----------------

        private bool IsDesignRowVisible(object item)
        {
            // Anything other than an AdvancedDesignRow is hidden. Matching trims the row's
            // combination name and ignores case, so the filter "ULS 1" shows a row named " uls 1
            // ".
            AdvancedDesignRow row = item as AdvancedDesignRow;
            if (row == null) return false;

            string filter = _selectedDesignCombinationFilter;
            if (string.IsNullOrWhiteSpace(filter) || filter == AllCombinationsFilter) return true;
            return string.Equals((row.CombinationName ?? string.Empty).Trim(), filter, StringComparison.OrdinalIgnoreCase);
        }

        private void RebuildDesignGridFilterOptions()
        {
            // Captured before Clear so the previous choice can be selected again when a
            // combination of that name is still listed.
            string keep = _selectedDesignCombinationFilter;

            DesignCombinationFilterOptions.Clear();
            DesignCombinationFilterOptions.Add(AllCombinationsFilter);
            // Names are trimmed and de-duplicated ignoring case, keeping the first spelling met:
            // rows "ULS1", "uls1" and "SLS" give the options All, ULS1, SLS.
            foreach (string name in DesignRows
                         .Where(r => r != null && !string.IsNullOrWhiteSpace(r.CombinationName))
                         .Select(r => r.CombinationName.Trim())
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                DesignCombinationFilterOptions.Add(name);
            }

            // A kept filter whose combination is no longer listed falls back to All; going through
            // the property refreshes the view when the value changes.
            SelectedDesignCombinationFilter = DesignCombinationFilterOptions.Contains(keep) ? keep : AllCombinationsFilter;
        }

        private void RefreshDesignRowsView()
        {
            DesignRowsView?.Refresh();
        }

        // ---------------- caches and settings ----------------

        private AdvancedDesignCache GetOrCreateCache()
        {
            if (_mw == null) return null;
            // One cache per MainWindow instance, created on the first request, so later openings
            // in the session find the same cache.
            return _cacheByMainWindow.GetValue(_mw, key => new AdvancedDesignCache());
        }

        private MainWindow.AdvancedDesignComputeSettingsSnapshot BuildComputeSettingsSnapshot()
        {
            // Blank text settings are stored as their defaults and the rest are trimmed, so a
            // snapshot never carries empty strings.
            return new MainWindow.AdvancedDesignComputeSettingsSnapshot
            {
                UseStationRows = UseStationRows,
                CombinationSetName = string.IsNullOrWhiteSpace(SelectedCombinationSet) ? "ULS/ALS only" : SelectedCombinationSet.Trim(),
                SelectedSpan = string.IsNullOrWhiteSpace(SelectedSpan) ? "All" : SelectedSpan.Trim(),
                StationStepText = string.IsNullOrWhiteSpace(StationStepText) ? "0.5" : StationStepText.Trim(),
                IncludeSolverNodesAsStations = IncludeSolverNodesAsStations,
                IncludeCriticalStations = IncludeCriticalStations,
                TopFlangeRestrainedSaggingNoLtb = TopFlangeRestrained_SaggingNoLTB
            };
        }

        private void ApplyComputeSettingsSnapshot(MainWindow.AdvancedDesignComputeSettingsSnapshot s)
        {
            if (s == null) return;

            // Each assignment goes through its property setter and SetSetting, so changed values
            // raise PropertyChanged and reach MarkDirtyAndRefresh.
            UseStationRows = s.UseStationRows;
            SelectedCombinationSet = string.IsNullOrWhiteSpace(s.CombinationSetName) ? "ULS/ALS only" : s.CombinationSetName.Trim();
            // A saved span that is not among the current SpanOptions, say span 4 after the beam
            // lost a span, is ignored and the current selection is kept.
            if (!string.IsNullOrWhiteSpace(s.SelectedSpan) && SpanOptions.Contains(s.SelectedSpan.Trim()))
                SelectedSpan = s.SelectedSpan.Trim();
            StationStepText = string.IsNullOrWhiteSpace(s.StationStepText) ? "0.5" : s.StationStepText.Trim();
            IncludeSolverNodesAsStations = s.IncludeSolverNodesAsStations;
            IncludeCriticalStations = s.IncludeCriticalStations;
            TopFlangeRestrained_SaggingNoLTB = s.TopFlangeRestrainedSaggingNoLtb;
        }

        private bool GetTopFlangeRuleFromMainWindowOrDefault()
        {
            try
            {
                // With no MainWindow the default rule applies, top flange restrained; any
                // exception from the property also yields true.
                return _mw == null || _mw.AdvancedDesignTopFlangeRestrainedSaggingNoLtb;
            }
            catch
            {
                return true;
            }
        }

        // The station step typed in the window (m); point or comma decimals; 0.5 m when not a positive number.
        private double GetStationStepMetersForCompute()
        {
            // Examples: "0,25" reads as 0.25 m, while "-1", "0" and "abc" all give 0.5 m.
            // InvariantCulture makes the result independent of the system's decimal separator.
            string text = (StationStepText ?? string.Empty).Trim().Replace(',', '.');
            double step;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out step)
                || double.IsNaN(step) || double.IsInfinity(step) || step <= 1e-9)
            {
                step = 0.5;
            }

            return step;
        }

        /// <summary>
        /// The engine's span snapshots with the inputs as the rows hold them now (the engine ran on the
        /// last refresh) and the C-factors dialog's raw state, which only this window knows.
        /// </summary>
        private List<AdvancedDesignSpanLtbInputSnapshot> BuildPersistableSpanSnapshots(List<AdvancedDesignSpanLtbInputSnapshot> computed)
        {
            // Yields one snapshot per non-null row, in row order; rows are matched to computed
            // snapshots by SpanIndex.
            List<AdvancedDesignSpanLtbInputSnapshot> result = new List<AdvancedDesignSpanLtbInputSnapshot>();

            foreach (SpanLtbInput row in SpanLtbInputs)
            {
                if (row == null) continue;

                // When computed is null or lacks this span, the inputs are taken from the row
                // itself.
                AdvancedDesignSpanLtbInputSnapshot s = computed?.FirstOrDefault(x => x != null && x.SpanIndex == row.SpanIndex)
                    ?? new AdvancedDesignSpanLtbInputSnapshot
                    {
                        SpanIndex = row.SpanIndex,
                        Lspan_m = row.Lspan_m,
                        LbEff_m = row.LbEff_m,
                        Segs = row.Segs,
                        PsiLT = row.PsiLT,
                        C1Used = row.C1Used,
                        C2Used = row.C2Used,
                        C3Used = row.C3Used,
                        Profilnr = row.ProfileOverride?.Profilnr,
                        ProfileName = row.ProfileOverride?.Profile,
                        MaterialName = row.MaterialName,
                        MaterialSource = row.MaterialSource,
                        Fy_MPa = row.Fy_MPa,
                        SectionClass = row.SectionClass,
                        BucklingCurve = row.BucklingCurve
                    };

                // User inputs are always copied from the row, whether the snapshot came from the
                // engine or from the row, so the saved state matches what the grid shows.
                s.Lb_m = row.Lb_m;
                s.LbManuallyOverridden = row.LbManuallyOverridden;
                s.UseSegments = row.UseSegments;
                s.RestraintsRelText = row.RestraintsRelText;
                s.BucklingCurve = row.BucklingCurve;
                s.EditMaterialEG = row.EditMaterialEG;
                s.E_MPa = row.E_MPa;
                s.G_MPa = row.G_MPa;
                s.kLTB = row.kLTB;
                s.kw = row.kw;
                s.PsiOverride = row.PsiOverride;
                s.C1Override = row.C1Override;
                s.C2Override = row.C2Override;
                s.C3Override = row.C3Override;
                s.LoadPoint = row.LoadPoint;
                s.Zg_mm = row.CustomZg_mm;
                s.Zj_mm = row.CustomZj_mm;
                s.IsCantilever = row.IsCantilever;
                s.CantileverManuallyOverridden = row.CantileverManuallyOverridden;
                s.CantileverLoad = row.CantileverLoad.ToString();

                // Enum overrides are saved as their names, or as null when unset;
                // ParseCFactorMethodOrNull and ParseDefaultC2ModeOrNull read them back.
                s.CFactorMethod = row.CFactorMethodOverride?.ToString();
                s.DefaultC2Mode = row.DefaultC2ModeOverride?.ToString();
                s.PsiRaw = row.PsiRaw;
                s.ManualC1 = row.ManualC1Raw;
                s.ManualC2 = row.ManualC2Raw;
                s.ManualC3 = row.ManualC3Raw;

                s.AnnexIMomentsManuallyOverridden = row.AnnexIMomentsManuallyOverridden;
                if (row.AnnexIMomentsManuallyOverridden || !s.MmaxSigned_kNm.HasValue)
                {
                    s.MmaxSigned_kNm = row.MmaxSigned_kNm;
                    s.M025_kNm = row.M025_kNm;
                    s.M05_kNm = row.M05_kNm;
                    s.M075_kNm = row.M075_kNm;
                }

                result.Add(s);
            }

            return result;
        }

        // ---------------- C-factors dialog state ----------------

        private static LtbFactorsWindow.CFactorMethod? ParseCFactorMethodOrNull(string text)
        {
            LtbFactorsWindow.CFactorMethod m;
            // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers outside the
            // enum, such as "99". Blank or unknown text gives null, and case is ignored.
            return !string.IsNullOrWhiteSpace(text) && Enum.TryParse(text.Trim(), true, out m) && Enum.IsDefined(typeof(LtbFactorsWindow.CFactorMethod), m)
                ? m
                : (LtbFactorsWindow.CFactorMethod?)null;
        }

        private static LtbFactorsWindow.DefaultC2ModeKind? ParseDefaultC2ModeOrNull(string text)
        {
            LtbFactorsWindow.DefaultC2ModeKind m;
            return !string.IsNullOrWhiteSpace(text) && Enum.TryParse(text.Trim(), true, out m) && Enum.IsDefined(typeof(LtbFactorsWindow.DefaultC2ModeKind), m)
                ? m
                : (LtbFactorsWindow.DefaultC2ModeKind?)null;
        }

        /// <summary>
        /// The dialog as the user left it for this span: method, C2 choice, ψ and manual C-factors. With no
        /// saved method, C-factors typed before open as Manual; otherwise the cantilever or general method.
        /// </summary>
        private static void SeedCfDialogFromRow(SpanLtbInput row, LtbFactorsWindow.Vm vm, bool automaticIsCantilever)
        {
            if (row == null || vm == null) return;

            // Each value falls back from the raw dialog value to the override, then to the value
            // last used. With none of these, ψ and C1 start at 1.0 and C2 and C3 at 0.0.
            vm.Psi = row.PsiRaw ?? row.PsiOverride ?? row.PsiLT ?? 1.0;
            vm.ManualC1 = row.ManualC1Raw ?? row.C1Override ?? row.C1Used ?? 1.0;
            vm.ManualC2 = row.ManualC2Raw ?? row.C2Override ?? row.C2Used ?? 0.0;
            vm.ManualC3 = row.ManualC3Raw ?? row.C3Override ?? row.C3Used ?? 0.0;

            // With no saved C2 choice, a load at the centre selects Mid and any other load point
            // selects Quarter.
            vm.DefaultC2Mode = row.DefaultC2ModeOverride
                ?? (row.LoadPoint == LoadApplicationPoint.Center ? LtbFactorsWindow.DefaultC2ModeKind.Mid : LtbFactorsWindow.DefaultC2ModeKind.Quarter);

            // A saved method wins; C-factors typed without a saved method open as Manual so the
            // dialog shows them.
            if (row.CFactorMethodOverride.HasValue)
                vm.SelectedMethod = row.CFactorMethodOverride.Value;
            else if (row.HasAnyCOverride)
                vm.SelectedMethod = LtbFactorsWindow.CFactorMethod.Manual;
            else
                vm.SelectedMethod = automaticIsCantilever
                    ? LtbFactorsWindow.CFactorMethod.Annex_B_B1_BS_EN_1993_1_1_2005
                    : LtbFactorsWindow.CFactorMethod.Annex_A_BS_EN_1993_1_1_2005;
        }

        private static void StoreRawCfDialogStateToRow(SpanLtbInput row, LtbFactorsWindow.Vm vm)
        {
            if (row == null || vm == null) return;

            // Writes the dialog's values as raw state; SeedCfDialogFromRow reads these first, so
            // the dialog reopens as it was left.
            row.CFactorMethodOverride = vm.SelectedMethod;
            row.DefaultC2ModeOverride = vm.DefaultC2Mode;
            row.PsiRaw = vm.Psi;
            row.ManualC1Raw = vm.ManualC1;
            row.ManualC2Raw = vm.ManualC2;
            row.ManualC3Raw = vm.ManualC3;
        }

        // The dialog shows |Mmax|: keep the analysis sign unless the user typed a negative value.
        private static double PreserveOldMmaxSign(double oldSigned_kNm, double dialog_kNm)
        {
            // Examples: old −120 and dialog 150 give −150; old 80 and dialog 150 give 150; dialog
            // −30 gives −30. An old value of 0 gives a positive result.
            if (dialog_kNm < 0.0) return dialog_kNm;
            return oldSigned_kNm < 0.0 ? -dialog_kNm : dialog_kNm;
        }

        // ---------------- MainWindow calls by reflection ----------------

        /// <summary>The method named so whose parameters take these argument types (exact types first), or null.</summary>
        private static MethodInfo FindBestOverloadForArgs(Type type, string name, Type[] argTypes)
        {
            if (type == null || string.IsNullOrWhiteSpace(name) || argTypes == null) return null;

            MethodInfo best = null;
            int bestScore = -1;
            // Only instance methods are searched, public or not; static methods are never
            // returned.
            foreach (MethodInfo mi in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!string.Equals(mi.Name, name, StringComparison.Ordinal)) continue;

                ParameterInfo[] ps = mi.GetParameters();
                if (ps.Length != argTypes.Length) continue;

                int score = 0;
                bool ok = true;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    Type pt = ps[i].ParameterType;
                    Type at = argTypes[i];
                    // Each parameter scores 2 for the exact type, 1 when assignable or the same
                    // type up to Nullable, and 0 for an enum parameter with an enum argument;
                    // anything else rules the overload out. Arguments (int, double) score 3
                    // against (int, double?) and 4 against (int, double).
                    if (pt == at) score += 2;
                    else if (pt.IsAssignableFrom(at) || (Nullable.GetUnderlyingType(pt) ?? pt) == (Nullable.GetUnderlyingType(at) ?? at)) score += 1;
                    else if (pt.IsEnum && (Nullable.GetUnderlyingType(at) ?? at).IsEnum) score += 0;
                    else ok = false;
                }

                // The test is strictly greater, so among equal scores the first overload met is
                // kept.
                if (ok && score > bestScore)
                {
                    best = mi;
                    bestScore = score;
                }
            }

            return best;
        }

        // MainWindow's span methods take 1-based span numbers; rows numbered from 0 are shifted.
        private int IndexForCall(int spanIndex)
        {
            // With rows numbered 0, 1, 2, span 1 becomes 2; with rows numbered 1, 2, 3, it stays
            // 1.
            bool zeroBased = SpanLtbInputs.Any(x => x != null && x.SpanIndex == 0);
            return zeroBased ? spanIndex + 1 : spanIndex;
        }

        // Puts a chosen profile among the profile options without marking the span edited.
        private void SetEditableProfileSilently(SteelProfile profile)
        {
            if (profile == null) return;

            // The previous flag value is restored rather than false, so a call made during the
            // constructor's restore leaves the restore suspended.
            bool wasSuspended = _suspendAutoRefresh;
            _suspendAutoRefresh = true;
            try
            {
                // A profile matches an option by reference or by the same non-zero Profilnr. A
                // Profilnr of 0 matches only by reference, so distinct objects with Profilnr 0 are
                // each added.
                if (!ProfileOptions.Any(p => ReferenceEquals(p, profile) || (p != null && profile.Profilnr != 0 && p.Profilnr == profile.Profilnr)))
                    ProfileOptions.Add(profile);
            }
            finally
            {
                _suspendAutoRefresh = wasSuspended;
            }
        }

        /// <summary>The global x range [X0, X1] of one span, in m.</summary>
        private sealed class SpanRange
        {
            public double X0 { get; set; }
            public double X1 { get; set; }
        }
    }
}
