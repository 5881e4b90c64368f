/*
 * Helper members of the main window, grouped in one place: reflection-based method calls and
 * property writes that succeed only when a matching member exists, and per-span section overrides
 * that fall back to the design section. They also load and sort the steel section catalogue into a
 * shared collection that feeds two filtered views, keep the design series and section pickers in
 * step with that collection, and fill in default HATT section data. Further helpers map load
 * combination names to limit states, support deflection checks, scroll list boxes, validate typed
 * numbers and filter load rows by case. Most helpers catch their own exceptions and report failure
 * by returning false, null or nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider, INotifyPropertyChanged
    {
        /// <summary>
        /// Calls the one best-matching instance method, public or not, and returns true only if it
        /// ran without throwing; the return value of the method is discarded. A false result can
        /// mean no method matched, two tied for best, or the method itself threw, since the
        /// exception is swallowed.
        /// </summary>
        private static bool TryInvokeMethod(object target, string methodName, object[] args = null)
        {
            if (target == null || string.IsNullOrWhiteSpace(methodName)) return false;
            if (args == null) args = Array.Empty<object>();

            try
            {
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                // Overloads are ranked by GetMethodMatchScore, and those scoring -1 cannot take
                // the arguments. For example, with Foo(object) and Foo(string) and args ["a"],
                // Foo(string) scores 10 and Foo(object) scores 5, so Foo(string) is called.
                var candidates = target.GetType()
                                       .GetMethods(flags)
                                       .Where(m => string.Equals(m.Name, methodName, StringComparison.Ordinal))
                                       .Select(m => new { Method = m, Score = GetMethodMatchScore(m.GetParameters(), args) })
                                       .Where(x => x.Score >= 0)
                                       .OrderByDescending(x => x.Score)
                                       .ToList();
                // No overload with this name can take these arguments.
                if (candidates.Count == 0) return false;

                // If ambiguous (equal scores), refuse to guess.
                if (candidates.Count > 1 && candidates[0].Score == candidates[1].Score)
                    return false;

                candidates[0].Method.Invoke(target, args);
                return true;
            }
            catch
            {
                // Reflection failures and exceptions thrown by the called method both end up here.
                return false;
            }
        }

        /// <summary>
        /// Returns a score if the method can accept the args, otherwise -1.
        /// Higher score = better match.
        /// </summary>
        private static int GetMethodMatchScore(ParameterInfo[] parameters, object[] args)
        {
            if (parameters == null) parameters = Array.Empty<ParameterInfo>();
            if (args == null) args = Array.Empty<object>();

            // Optional and params parameters are not considered, so the argument count must equal
            // the parameter count exactly.
            if (parameters.Length != args.Length) return -1;

            int score = 0;

            for (int i = 0; i < parameters.Length; i++)
            {
                var pType = parameters[i].ParameterType;
                var arg = args[i];

                // A null argument adds only 1 point, so overloads taking specific reference types
                // cannot be told apart by it, and ties are likely.
                if (arg == null)
                {
                    // null only matches reference-types / nullable
                    if (pType.IsValueType && Nullable.GetUnderlyingType(pType) == null)
                        return -1;

                    score += 1;
                    continue;
                }

                var aType = arg.GetType();
                var underlying = Nullable.GetUnderlyingType(pType);

                // Boxed arguments report their underlying type, so for a Nullable parameter this
                // exact check never matches a non-null argument; that case is scored 9 by the next
                // check instead. For example, Bar(string, int?) called with ("x", 3) scores 10 + 9
                // = 19.
                if (pType == aType)
                {
                    score += 10;
                    continue;
                }

                if (underlying != null && underlying == aType)
                {
                    score += 9;
                    continue;
                }

                // Covers base classes and interfaces. For example, a List<int> passed to an
                // IEnumerable<int> parameter scores 5.
                if (pType.IsAssignableFrom(aType))
                {
                    score += 5;
                    continue;
                }

                return -1;
            }

            return score;
        }

        /// <summary>
        /// Commits pending edits in the load and support grids so their bound items hold the typed
        /// values before the items are read. The cell commit pushes the editing cell's value into
        /// the row item, and the row commit then ends the row edit. A grid that is null is skipped.
        /// </summary>
        private void TryCommitCommonEdits_Safe()
        {
            try
            {
                PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);

                DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);

                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Row, true);

                SupportsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                SupportsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch
            {
                // ignore – DataGrid may not be ready yet
            }
        }
        /// <summary>
        /// Copies the design section to the SelectedProfile and SelectedProfileAnalysis properties
        /// through reflection. Each write is skipped silently if the property is missing, read-only
        /// or of an incompatible type.
        /// </summary>
        private void SyncAnalysisSectionFromDesign_Safe()
        {
            try
            {
                var p = this.SelectedProfileDesign;

                // Update window-level fields if they exist (no compile-time dependency)
                SetPropertyIfExists(this, "SelectedProfile", p);
                SetPropertyIfExists(this, "SelectedProfileAnalysis", p);
            }
            catch
            {
                // best-effort only
            }
        }

        /// <summary>
        /// A null value passes the type check. Writing null to a value-type property throws, and
        /// that exception is swallowed along with any others, such as an ambiguous name match.
        /// </summary>
        private static void SetPropertyIfExists(object obj, string propName, object value)
        {
            try
            {
                var pi = obj.GetType().GetProperty(propName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (pi == null) return;
                if (!pi.CanWrite) return;

                // basic type check
                if (value != null && !pi.PropertyType.IsAssignableFrom(value.GetType()))
                    return;

                pi.SetValue(obj, value, null);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Span indexes are 1-based, and indexes of zero or below are ignored. Passing null removes
        /// the override, so the span falls back to the design section. A change notification for
        /// SelectedProfileDesign is raised only when the stored overrides actually change.
        /// </summary>
        public void SetSpanProfileOverride(int spanIndex1Based, SteelProfile profileOrNull)
        {
            if (spanIndex1Based <= 0) return;

            if (profileOrNull == null)
            {
                if (_spanProfileOverrides.Remove(spanIndex1Based))
                    Raise(nameof(SelectedProfileDesign)); // optional: UI refresh if needed
                return;
            }

            _spanProfileOverrides[spanIndex1Based] = profileOrNull;
            Raise(nameof(SelectedProfileDesign));       // optional: UI refresh if needed
        }

        /// <summary>
        /// Returns the override for the span if one is stored and not null, otherwise the
        /// window-wide design section; indexes of zero or below always get the design section.
        /// </summary>
        public SteelProfile GetEffectiveProfileForSpan(int spanIndex1Based)
        {
            if (spanIndex1Based <= 0) return SelectedProfileDesign;

            if (_spanProfileOverrides.TryGetValue(spanIndex1Based, out var p) && p != null)
                return p;

            return SelectedProfileDesign;
        }

        // Optional: call this whenever you create a brand-new model (clears per-span overrides)
        public void ClearSpanProfileOverrides()
        {
            // Skips the change notification when there is nothing to clear.
            if (_spanProfileOverrides.Count == 0) return;
            _spanProfileOverrides.Clear();
            Raise(nameof(SelectedProfileDesign));
        }

        /// <summary>
        /// Filter for the design section view. An empty or blank selected series shows every
        /// section. The section whose Profilnr matches SelectedDesignProfilnr is always shown, even
        /// from another series. All other sections are shown when their trimmed series equals the
        /// selected one, ignoring case.
        /// </summary>
        private bool FilterDesignProfiles(object o)
        {
            var p = o as SteelProfile;
            if (p == null) return false;

            var series = (p.Series ?? string.Empty).Trim();
            var wanted = (SelectedDesignSeries ?? string.Empty).Trim();

            if (wanted.Length == 0) return true;
            if (SelectedDesignProfilnr.HasValue && p.Profilnr == SelectedDesignProfilnr.Value)
                return true;

            return string.Equals(series, wanted, StringComparison.OrdinalIgnoreCase);
        }

        private void SyncDesignPickersFromProfile(SteelProfile p)
        {
            if (p == null) return;

            // IMPORTANT:
            // Do NOT set SelectedDesignSeries/SelectedDesignProfile before the pickers are initialized,
            // otherwise setter-side "fix" logic can overwrite the actual selected profile with the first profile.
            if (!_designPickersInitialized) return;

            // The series is set first because a series change can refilter DesignProfilesView, and
            // the section lookup below must search the updated view.
            if (!string.Equals(SelectedDesignSeries, p.Series, StringComparison.OrdinalIgnoreCase))
                SelectedDesignSeries = p.Series;

            // prefer object from designProfilesView so it is present and properties are refreshed
            var v = DesignProfilesView?.Cast<SteelProfile>()
                     .FirstOrDefault(x => string.Equals(x.Profile, p.Profile, StringComparison.OrdinalIgnoreCase));

            // Looks the section up by its Profile name, ignoring case, and falls back to the given
            // object when the view has no match.
            SelectedDesignProfile = v ?? p;
        }
        /// <summary>
        /// Maps the chosen serviceability deflection situation to its combination limit state; any
        /// other value gives Other.
        /// </summary>
        private CombinationLimitState GetWantedSlsLimitState()
        {
            switch (SlsSituation)
            {
                case SlsDeflectionSituation.Characteristic: return CombinationLimitState.SLS_Characteristic;
                case SlsDeflectionSituation.Frequent: return CombinationLimitState.SLS_Frequent;
                case SlsDeflectionSituation.QuasiPermanent: return CombinationLimitState.SLS_QuasiPermanent;
                default: return CombinationLimitState.Other;
            }
        }

        private static bool IsSlsLimitState(CombinationLimitState s)
        {
            return s == CombinationLimitState.SLS_Characteristic
                || s == CombinationLimitState.SLS_Frequent
                || s == CombinationLimitState.SLS_QuasiPermanent;
        }
        private static bool IsSlsState(CombinationLimitState ls) =>
            ls == CombinationLimitState.SLS_Characteristic ||
            ls == CombinationLimitState.SLS_Frequent ||
            ls == CombinationLimitState.SLS_QuasiPermanent;

        private static bool IsUlsOrAlsState(CombinationLimitState ls) =>
            ls == CombinationLimitState.ULS_Static ||
            ls == CombinationLimitState.ALS_Accidental;

        /// <summary>
        /// Guesses a limit state from substrings of a combination name, ignoring case and in a
        /// fixed priority: ULS, then accidental, then serviceability. A name containing both ULS
        /// and SLS is therefore classed as ULS. A null name gives Other.
        /// </summary>
        private static CombinationLimitState InferLimitStateFromName(string name)
        {
            var n = name ?? string.Empty;

            if (n.IndexOf("ULS", StringComparison.OrdinalIgnoreCase) >= 0) return CombinationLimitState.ULS_Static;

            if (n.IndexOf("ALS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("ACC", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("ACCIDENT", StringComparison.OrdinalIgnoreCase) >= 0)
                return CombinationLimitState.ALS_Accidental;

            // Within serviceability, quasi-permanent markers are checked before frequent ones, and
            // a name with neither is characteristic. For example, "SLS psi1 wind" gives
            // SLS_Frequent and "SLS" alone gives SLS_Characteristic.
            if (n.IndexOf("SLS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("SERVICE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (n.IndexOf("ψ2", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("psi2", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("QP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("QUASI", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("PERM", StringComparison.OrdinalIgnoreCase) >= 0)
                    return CombinationLimitState.SLS_QuasiPermanent;

                if (n.IndexOf("ψ1", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("psi1", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("FREQ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("OFT", StringComparison.OrdinalIgnoreCase) >= 0)
                    return CombinationLimitState.SLS_Frequent;

                return CombinationLimitState.SLS_Characteristic;
            }

            return CombinationLimitState.Other;
        }
        private static bool IsFinite(double v) =>
    !(double.IsNaN(v) || double.IsInfinity(v));

        /// <summary>
        /// Sums the lengths of the spans before the given 0-based span. For example, spans [4, 6,
        /// 5] with index 2 give 4 + 6 = 10, and index 0 gives 0. The index must not exceed the list
        /// count.
        /// </summary>
        private double GetSpanStartX(IList<double> spans, int spanIndex0Based)
        {
            double s = 0;
            for (int i = 0; i < spanIndex0Based; i++) s += spans[i];
            return s;
        }
        /// <summary>
        /// Largest absolute deflection among points whose x lies in [x0, x1], bounds included;
        /// returns 0 when no point falls in range. For example, points (0,0), (2,-3), (4,1) with
        /// range [1,4] give 3.
        /// </summary>
        private static double MaxAbsInRange(
     System.Collections.Generic.IReadOnlyList<(double x, double w)> defl,
     double x0, double x1)
        {
            double m = 0.0;

            for (int k = 0; k < defl.Count; k++)
            {
                var (x, w) = defl[k];
                if (x < x0 || x > x1) continue;

                double aw = Math.Abs(w);
                if (aw > m) m = aw;
            }

            return m;
        }
        private void ScrollSelectedItemToTop(System.Windows.Controls.ListBox listBox)
        {
            if (listBox?.SelectedItem == null)
                return;

            // Layout and ScrollIntoView make sure the selected item's container exists and is at
            // least partly visible before the exact offset is measured.
            listBox.UpdateLayout();
            listBox.ScrollIntoView(listBox.SelectedItem);

            // Deferred at Background priority so the layout caused by ScrollIntoView has finished
            // before positions are read.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var sv = FindDescendant<System.Windows.Controls.ScrollViewer>(listBox);
                if (sv == null)
                    return;

                if (!(listBox.ItemContainerGenerator.ContainerFromItem(listBox.SelectedItem) is FrameworkElement container))
                    return;

                // The container's top relative to the ScrollViewer is how far it sits below the
                // current top of the view, so adding it to the current offset brings the item to
                // the top.
                var topLeft = container.TransformToAncestor(sv).Transform(new Point(0, 0));
                double top = topLeft.Y;

                sv.ScrollToVerticalOffset(sv.VerticalOffset + top);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ScrollSelectedItemToCenter(System.Windows.Controls.ListBox listBox)
        {
            if (listBox?.SelectedItem == null)
                return;

            listBox.UpdateLayout();
            listBox.ScrollIntoView(listBox.SelectedItem);

            // With virtualization, the container may not exist yet even after ScrollIntoView.
            var container = listBox.ItemContainerGenerator.ContainerFromItem(listBox.SelectedItem) as FrameworkElement;
            if (container == null)
            {
                // Waits for container generation to finish, then unsubscribes before retrying so
                // the handler runs once; the retry goes through the whole method again.
                EventHandler handler = null!;
                handler = (s, e) =>
                {
                    if (listBox.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                    {
                        listBox.ItemContainerGenerator.StatusChanged -= handler;
                        ScrollSelectedItemToCenter(listBox);
                    }
                };
                listBox.ItemContainerGenerator.StatusChanged += handler;
                return;
            }

            listBox.Dispatcher.BeginInvoke(new Action(() =>
            {
                var sv = FindDescendant<System.Windows.Controls.ScrollViewer>(listBox);
                if (sv == null)
                    return;

                if (!(listBox.ItemContainerGenerator.ContainerFromItem(listBox.SelectedItem) is FrameworkElement cont))
                    return;

                var topLeft = cont.TransformToAncestor(sv).Transform(new Point(0, 0));
                double top = topLeft.Y;
                double bottom = topLeft.Y + cont.ActualHeight;
                // Centers the item in the viewport. For example, a container at top 300 with
                // height 40, a viewport of 200 and a current offset of 100 gives center 320 and
                // target 100 + (320 - 100) = 320.
                double center = (top + bottom) * 0.5;

                double target = sv.VerticalOffset + (center - sv.ViewportHeight * 0.5);
                // Clamped to the valid range, so items near the ends scroll only as far as the
                // content allows.
                if (target < 0) target = 0;
                if (target > sv.ScrollableHeight) target = sv.ScrollableHeight;

                sv.ScrollToVerticalOffset(target);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// Reads a public instance property by name, ignoring case, and converts it to double. A
        /// missing property, a failed read or a value that cannot be converted gives null.
        /// </summary>
        private double? GetProfileDouble(object obj, string propertyName)
        {
            try
            {
                var pi = obj.GetType().GetProperty(
                    propertyName,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);

                if (pi == null)
                    return null;

                var raw = pi.GetValue(obj, null);
                return ConvertToNullableDouble(raw);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Boxed double? values arrive here as double. Numeric types other than those listed, such
        /// as short or byte, give null.
        /// </summary>
        private double? ConvertToNullableDouble(object raw)
        {
            if (raw == null)
                return null;

            // Your SteelProfile already uses double?; this handles it directly
            if (raw is double d) return d;
            if (raw is float f) return f;
            if (raw is int i) return i;
            if (raw is long l) return l;
            if (raw is decimal m) return (double)m;

            // If stored as string, try robust parse (JSON is invariant, but legacy may not be)
            if (raw is string s)
            {
                // Invariant culture is tried first, then the current culture. For example, "1.5"
                // parses as 1.5 invariantly, while "1,5" fails invariantly because Float does not
                // allow thousands separators, and then parses as 1.5 under a culture with a
                // decimal comma.
                if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double inv))
                    return inv;

                if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double cur))
                    return cur;
            }

            return null;
        }



        /// <summary>
        /// Loads sections from the library reader, drops null entries and sorts them with the
        /// natural comparer. It then swaps them into the single shared collection that both the
        /// catalogue view and the design view wrap. Afterwards it rebuilds the series options,
        /// applies user preferences and refreshes the design view, in that order. Any exception is
        /// shown in a message box, and work not yet reached is not done.
        /// </summary>
        private void LoadProfiles()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var readSw = System.Diagnostics.Stopwatch.StartNew();
                var list = LoadSteelProfilesFromZennoDorLibrary() ?? new List<SteelProfile>();
                readSw.Stop();

                // Stable ordering helps avoid virtualization jitter during initial load.
                var normalizeSw = System.Diagnostics.Stopwatch.StartNew();
                list.RemoveAll(profile => profile == null);
                list.Sort(SteelProfileNaturalComparer.Instance);
                normalizeSw.Stop();

                // The collection is created once and then reused, so views already built on it
                // stay valid across reloads.
                if (_allProfiles == null)
                    _allProfiles = new BulkObservableCollection<SteelProfile>();

                // Refreshes are deferred only for views that already wrap this collection. The
                // replacement, filter rebuild and filter assignment then cause a single refresh
                // per view when the scopes are disposed.
                var needsRefresh = _profilesView != null && ReferenceEquals(_profilesView.SourceCollection, _allProfiles);
                var designRefresh = _designProfilesView != null && ReferenceEquals(_designProfilesView.SourceCollection, _allProfiles);
                var refreshScope = needsRefresh ? _profilesView.DeferRefresh() : null;
                var designRefreshScope = designRefresh ? _designProfilesView.DeferRefresh() : null;
                var replaceSw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    _allProfiles.ReplaceAll(list);
                    RebuildSectionFamilyFilters();
                    if (needsRefresh)
                    {
                        ConfigureSectionCatalogueGrouping(_profilesView);
                        _profilesView.Filter = FilterSectionCatalogue;
                    }
                }
                finally
                {
                    // Disposing the scopes in finally ends the deferral even if the replacement
                    // throws; otherwise the views would stay frozen.
                    replaceSw.Stop();
                    designRefreshScope?.Dispose();
                    refreshScope?.Dispose();
                }

                var uiSw = System.Diagnostics.Stopwatch.StartNew();
                // On the first load there is no view yet, so one is built with grouping and filter
                // and then bound to the list box.
                if (!needsRefresh)
                {
                    var view = new ListCollectionView(_allProfiles);
                    ConfigureSectionCatalogueGrouping(view);
                    view.Filter = FilterSectionCatalogue;
                    _profilesView = view;
                    if (ProfilesListBox != null)
                        ProfilesListBox.ItemsSource = _profilesView;
                }
                else if (ProfilesListBox != null && !ReferenceEquals(ProfilesListBox.ItemsSource, _profilesView))
                {
                    ProfilesListBox.ItemsSource = _profilesView;
                }

                RefreshDesignSeriesOptions();
                TryLoadUserPrefsAndApply();
                RefreshDesignProfilesView();
                uiSw.Stop();
                sw.Stop();


            }
            catch (Exception ex)
            {
                sw.Stop();
                MessageBox.Show("Failed to load ZennoDor sections: " + ex.Message);
            }
        }

        /// <summary>
        /// Sections in a hidden family are excluded first, even the pinned Profilnr section. After
        /// that the pinned section always passes, a blank filter text passes everything, and
        /// otherwise the trimmed text must occur in Profile, Series or Dim, ignoring case.
        /// </summary>
        private bool FilterSectionCatalogue(object value)
        {
            if (!(value is SteelProfile profile))
                return false;

            if (!IsSectionFamilyVisible(profile.Series))
                return false;

            if (SelectedDesignProfilnr.HasValue && profile.Profilnr == SelectedDesignProfilnr.Value)
                return true;

            if (string.IsNullOrWhiteSpace(ProfileFilterText))
                return true;

            var pattern = ProfileFilterText.Trim();
            if (!string.IsNullOrWhiteSpace(profile.Profile) &&
                profile.Profile.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (!string.IsNullOrWhiteSpace(profile.Series) &&
                profile.Series.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return !string.IsNullOrWhiteSpace(profile.Dim) &&
                   profile.Dim.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }





        /// <summary>
        /// Applies HATT defaults to every HATT section in the collection. The two views are
        /// refreshed only if one of the three section properties changed, so a forced
        /// rematerialization that yields the same values triggers no refresh.
        /// </summary>
        private void MaterializeAllHattProfilesWithDefaults(bool forceRematerialize = false)
        {
            if (_allProfiles == null)
                return;

            bool any = false;

            foreach (var p in _allProfiles)
            {
                if (p == null) continue;
                if (!string.Equals(p.Series, "HATT", StringComparison.OrdinalIgnoreCase)) continue;

                // Capture current values (may be null)
                double? iy = p.Iy10_4_mm4;
                double? wy = p.Wy10_3_mm3;
                double? wyp = p.Wyp10_3_mm3;

                // Compared against the values captured before the call; two nulls count as equal.
                EnsureHattDefaultsAndMaterialize(p, forceRematerialize);

                // Detect whether anything changed
                if (iy != p.Iy10_4_mm4 || wy != p.Wy10_3_mm3 || wyp != p.Wyp10_3_mm3)
                    any = true;
            }

            if (any)
            {
                // Make sure bindings refresh so bending form can see new section props immediately
                _profilesView?.Refresh();
                _designProfilesView?.Refresh();
            }
        }

        /// <summary>
        /// Fills HATT sections with default dimensions when needed, derives Bb and computes the
        /// section properties when they are missing or a recomputation is forced. Sections of other
        /// series are left untouched.
        /// </summary>
        private void EnsureHattDefaultsAndMaterialize(SteelProfile p, bool forceRematerialize = false)
        {
            if (p == null) return;
            if (!string.Equals(p.Series, "HATT", StringComparison.OrdinalIgnoreCase))
                return;

            // D, C1 and C2 may be zero, while the other dimensions must be positive; any one
            // missing or out of range flags the section.
            bool needsDims =
                p.Bt_mm is null || p.Bt_mm.Value <= 0 ||
                p.Ttf_mm is null || p.Ttf_mm.Value <= 0 ||
                p.Tbf_mm is null || p.Tbf_mm.Value <= 0 ||
                p.H_mm is null || p.H_mm.Value <= 0 ||
                p.D_mm is null || p.D_mm.Value < 0 ||
                p.Ts1_mm is null || p.Ts1_mm.Value <= 0 ||
                p.Ts2_mm is null || p.Ts2_mm.Value <= 0 ||
                p.C1_mm is null || p.C1_mm.Value < 0 ||
                p.C2_mm is null || p.C2_mm.Value < 0;

            // All nine dimensions are overwritten together, not only the invalid ones, so the
            // section is a consistent default shape. The series is also normalized to upper case.
            if (needsDims)
            {
                if (string.IsNullOrWhiteSpace(p.Profile))
                    p.Profile = "HATT";

                p.Series = "HATT";

                p.Bt_mm = 200;
                p.Ttf_mm = 20;
                p.Tbf_mm = 12;
                p.H_mm = 250;
                p.D_mm = 8;
                p.Ts1_mm = 5;
                p.Ts2_mm = 5;
                p.C1_mm = 135;
                p.C2_mm = 135;
            }

            // Recompute Bb if possible
            if (p.Bt_mm is not null && p.C1_mm is not null && p.C2_mm is not null)
                p.Bb_mm = p.Bt_mm.Value + p.C1_mm.Value + p.C2_mm.Value;

            // Materialize if missing the first 3 section props
            bool needsSectionProps =
                forceRematerialize ||
                p.Iy10_4_mm4 is null ||
                p.Wy10_3_mm3 is null ||
                p.Wyp10_3_mm3 is null;

            if (needsSectionProps)
            {
                // NOTE: do NOT write into p.RAW here (ahY/dermn/etc.)
                p.TryMaterializeHattToJsonFields(out _, true);
            }
        }

        /// <summary>
        /// Rebuilds the series option list from the collection as trimmed, non-blank names,
        /// distinct and sorted ignoring case. The first casing seen for a name is kept. An empty
        /// collection clears the selected series.
        /// </summary>
        private void RefreshDesignSeriesOptions()
        {
            _designSeriesOptions.Clear();

            if (_allProfiles == null || _allProfiles.Count == 0)
            {
                SelectedDesignSeries = null;
                return;
            }

            var seriesList = _allProfiles
                .Select(p => (p?.Series ?? string.Empty).Trim())
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var s in seriesList)
                _designSeriesOptions.Add(s);

            // Keep current selection if valid; otherwise choose a sane default
            var cur = (SelectedDesignSeries ?? string.Empty).Trim();
            // If the current series is no longer offered, the design section's series is
            // preferred, and otherwise the first option in sorted order is chosen.
            if (!seriesList.Any(s => string.Equals(s, cur, StringComparison.OrdinalIgnoreCase)))
            {
                var pref = (SelectedProfileDesign?.Series ?? string.Empty).Trim();
                var hasPref = seriesList.Any(s => string.Equals(s, pref, StringComparison.OrdinalIgnoreCase));
                SelectedDesignSeries = hasPref ? pref : seriesList[0];
            }
        }

        /// <summary>
        /// A new view is created only when none exists or it wraps a different collection, and
        /// DesignProfilesView is announced so bindings pick up the new instance.
        /// </summary>
        private void RefreshDesignProfilesView()
        {
            if (_allProfiles == null)
                return;

            if (_designProfilesView == null || !ReferenceEquals(_designProfilesView.SourceCollection, _allProfiles))
            {
                _designProfilesView = new ListCollectionView(_allProfiles);
                _designProfilesView.Filter = FilterDesignProfiles;
                Raise(nameof(DesignProfilesView));
            }

            _designProfilesView.Refresh();

            // If current selected profile doesn't belong to chosen series anymore, pick first profile in that series
            if (SelectedProfileDesign != null && !string.Equals(SelectedProfileDesign.Series, SelectedDesignSeries, StringComparison.OrdinalIgnoreCase))
            {
                var first = _allProfiles
                    .Where(p => p != null && string.Equals(p.Series, SelectedDesignSeries, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p, SteelProfileNaturalComparer.Instance)
                    .FirstOrDefault();

                if (first != null)
                    SelectedProfileDesign = first;
            }
        }

        private void ApplySelectedProfileToGeometry(SteelProfile p)
        {
            if (p == null) return;

            // Use the section's strong-axis second moment of area
            if (ITextBox != null)
                ITextBox.Text = string.Format(CultureInfo.InvariantCulture, "{0:G6}", p.Iy_m4.GetValueOrDefault());

            // Optional: default E if empty (steel)
            if (ETextBox != null && string.IsNullOrWhiteSpace(ETextBox.Text))
                ETextBox.Text = "2.10E8";

            RequestAutoRecalc();
        }
        /// <summary>
        /// Setting Handled rejects the keystroke when the resulting text would not parse as a whole
        /// number.
        /// </summary>
        private void IntegerOnly_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            var tb = (TextBox)sender;
            e.Handled = !IsNumericInput(tb.Text, e.Text, allowDecimal: false);
        }

        /// <summary>
        /// The incoming text is appended to the end of the existing text, whatever the caret
        /// position or selection. The result is then parsed under the current culture, so group
        /// separators follow that culture.
        /// </summary>
        private static bool IsNumericInput(string existing, string incoming, bool allowDecimal)
        {
            var newText = existing.Insert(existing.Length, incoming);

            // Allow leading "-" and thousand separators
            var styles = NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands;
            if (allowDecimal) styles |= NumberStyles.AllowDecimalPoint;

            // Use current culture so commas work in nb-NO
            return double.TryParse(newText, styles, CultureInfo.CurrentCulture, out _);
        }


        /// <summary>
        /// Shows every row when all loads are requested. Objects that are not point loads are never
        /// hidden, and point loads are matched on their case key.
        /// </summary>
        private bool CaseFilterPoint(object obj)
        {
            if (_showAllLoads) return true;
            if (obj is not PointLoadInput p) return true;

            return MatchesLoadsTabPattern(p.CaseKey); // based on loadsCase only
        }

        private bool CaseFilterDist(object obj)
        {
            if (_showAllLoads) return true;
            if (obj is not DistLoadInput d) return true;

            return MatchesLoadsTabPattern(d.CaseKey); // based on loadsCase only
        }
        /// <summary>
        /// Reduces a case key, or the fallback when the key is blank, to one of G, Q or S. It
        /// upper-cases the key and strips trailing digits. For example, " q2 " gives "Q" and "G12"
        /// gives "G". "W1" becomes "W", which is not in the set, and an all-digit key such as "123"
        /// is kept whole; both therefore give "G", as does a blank key with a blank fallback.
        /// </summary>
        private static string BaseCaseKey(string caseKey, string typeFallback)
        {
            var x = string.IsNullOrWhiteSpace(caseKey) ? typeFallback : caseKey;
            if (string.IsNullOrWhiteSpace(x)) return "G";

            x = x.Trim().ToUpperInvariant();

            // strip trailing digits: G1 -> G, Q2 -> Q, S2 -> S
            int i = x.Length - 1;
            while (i >= 0 && char.IsDigit(x[i])) i--;
            if (i >= 0) x = x.Substring(0, i + 1);

            if (x == "G" || x == "Q" || x == "S") return x;

            // unknown key: default to G rather than drop rows
            return "G";
        }
        /// <summary>
        /// Recalculation requests without arguments skip the background envelope step.
        /// </summary>
        public void RequestAutoRecalc()
        {
            RequestAutoRecalc(skipBackgroundEnvelope: true);
        }
    }
}
