/*
 * Holds helpers for the main window's design features. The property readers use reflection on
 * objects whose types are not fixed here, and they return a default instead of throwing when a
 * read fails. The deferred refresh handlers copy and clear their pending flags, commit grid edits,
 * then rebuild and redraw, with every step guarded on its own; each handler queues itself again
 * from its finally block when a new request arrived during the run. Startup calls optional window
 * methods by name, either opening a startup path or applying a default project. It then aligns the
 * analysis selectors and recalculates only when some span has a length. The nested types hold
 * keys, caches, settings and per-span data for the advanced and automatic design paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;

namespace FemBeam
{
    public partial class MainWindow
    {
        // ---------------------------------------------------------------------
        // Reflection-based lookups on loosely typed objects.
        // ---------------------------------------------------------------------

        internal static string GetCombinationLimitState(LoadCombination c)
        {
            if (c == null)
                return null;

            // Any reflection or getter failure falls through to the null return, so callers only
            // ever see a string or null.
            try
            {
                Type type = c.GetType();
                // The plain GetProperty overload is case-sensitive and finds public instance or
                // static properties only. "LimitState" is tried first, and "LimitStateKind" only
                // when no "LimitState" property exists.
                PropertyInfo property = type.GetProperty("LimitState") ?? type.GetProperty("LimitStateKind");
                if (property != null)
                {
                    object value = property.GetValue(c, null);
                    if (value == null)
                        return null;

                    // A value that is not a string, such as an enum, becomes its ToString() text,
                    // so an enum member comes back as its member name.
                    return value is string ? (string)value : value.ToString();
                }
            }
            catch { }

            return null;
        }

        private void RefreshLoadsAndRedraw()
        {
            // The loads filter is applied before the two redraws, so the sketch and the plot are
            // drawn after it. An automatic recalculation is requested only when the auto-update
            // box is explicitly checked; null or unchecked skips it.
            ApplyLoadsFilterNowOrDefer();
            RedrawBeamSketch();
            Redraw(false);

            if (AutoUpdateCheckBox?.IsChecked == true)
                RequestAutoRecalc();
        }

        private void ProcessPendingSpanRefresh()
        {
            try
            {
                // Both flags are copied into locals and cleared before any work starts. A request
                // that arrives while this runs sets them again, and the finally block sees that
                // and queues another pass.
                bool affectsLtb = _pendingSpanRefreshAffectsLtb;
                bool showClampMessage = _pendingSpanRefreshShowClampMessage;
                _pendingSpanRefreshAffectsLtb = false;
                _pendingSpanRefreshShowClampMessage = false;

                // Pending grid and binding edits are committed before the span data is read, so
                // the rebuild below works on the values the user typed.
                CommitAllMainGridsEditsSafe();
                CommitSupportStiffnessBindingsNow();

                try
                {
                    // _clampingHingeUi stays true only while offsets are clamped, and the finally
                    // block resets it even if ClampHingeOffsetsInUi throws.
                    _clampingHingeUi = true;
                    ClampHingeOffsetsInUi(showClampMessage);
                }
                finally
                {
                    _clampingHingeUi = false;
                }

                // Each rebuild step has its own try block, so a failure in one step does not skip
                // the later ones. Spans are synced before supports are rebuilt, and supports
                // before elastic rows are normalized and load cases rebuilt; the redraws and the
                // dirty mark come last.
                try { SyncSpansFromSpanProfiles(); } catch { }
                try { RebuildSupportsFromSpans(true, false); } catch { }
                try { NormalizeElasticSupportRowsAfterSpanRebuild(); } catch { }
                try { EnsureSpanSplitCases(); } catch { }
                try { RebuildLoadCasesWithAll(); } catch { }
                try { UpdateActiveSpanProfile(); } catch { }
                try { RedrawBeamSketch(); } catch { }
                try { Redraw(false); } catch { }
                try { MarkDesignDirty(affectsLtb); } catch { }

                if (AutoUpdateCheckBox?.IsChecked == true)
                {
                    try { RequestAutoRecalc(true); } catch { }
                }
            }
            finally
            {
                // The pending-row flag is cleared even when the body throws. Only a request that
                // set a flag again during this run queues another refresh.
                _spanRowUpdatePending = false;
                if (_pendingSpanRefreshAffectsLtb || _pendingSpanRefreshShowClampMessage)
                    TryQueueSpanSystemRefresh(false, false);
            }
        }

        internal static bool IsFiniteValue(double? value)
        {
            // Null, NaN, positive infinity and negative infinity all count as not finite.
            return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value);
        }

        internal static bool IsHoggingMoment(double moment_kNm)
        {
            // The -0.001 tolerance means zero and tiny negatives, such as -0.0005, are not treated
            // as hogging; -0.002 is.
            return moment_kNm < -0.001;
        }

        private bool IsLtbSkippedForRestrainedSagging(double moment_kNm)
        {
            // Skips only when the window option is on and the moment is not hogging. With the
            // option on, a moment of 12.0 or -0.0005 is skipped and -5.0 is not.
            return AdvancedDesignTopFlangeRestrainedSaggingNoLtb && !IsHoggingMoment(moment_kNm);
        }

        private bool TryGetAdvancedDesignLtbValues(int spanIndex, string combinationName, string governing1, double moment_kNm, out double? mbRd_kNm, out double? etaLt)
        {
            mbRd_kNm = null;
            etaLt = null;

            // On a skipped moment the outputs stay null and false is returned, without any lookup.
            if (IsLtbSkippedForRestrainedSagging(moment_kNm))
                return false;

            try
            {
                // Null names become empty strings before the lookup. When the lookup fails, both
                // outputs are reset to null, whatever it wrote into them.
                if (!TryGetAdvancedDesignLtb(spanIndex, combinationName ?? string.Empty, governing1 ?? string.Empty, out mbRd_kNm, out etaLt))
                {
                    mbRd_kNm = null;
                    etaLt = null;
                    return false;
                }

                // Non-finite outputs are nulled one at a time. For example, mbRd NaN with eta 0.8
                // gives mbRd null and eta 0.8, and the method returns true because one value is
                // usable.
                if (!IsFiniteValue(mbRd_kNm))
                    mbRd_kNm = null;
                if (!IsFiniteValue(etaLt))
                    etaLt = null;

                return IsFiniteValue(mbRd_kNm) || IsFiniteValue(etaLt);
            }
            catch
            {
                mbRd_kNm = null;
                etaLt = null;
                return false;
            }
        }

        internal static T GetComboTag<T>(ComboBox combo, T fallback)
        {
            // Only a selected ComboBoxItem whose Tag is already a T counts. A null Tag, a plain
            // selected object, or a boxed int Tag with T = double all return the fallback.
            if (combo == null)
                return fallback;

            ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
            if (item != null && item.Tag is T)
                return (T)item.Tag;

            return fallback;
        }

        internal static object GetPropertyValue(object obj, params string[] names)
        {
            // Names are tried in order, and the first name that resolves to a property wins, even
            // when that property's value is null; later names are then not tried.
            if (obj == null || names == null)
                return null;

            Type type = obj.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                object value;
                try
                {
                    // The search ignores case and includes non-public instance properties. If
                    // ignoring case matches two properties, GetProperty throws an ambiguity error,
                    // which the catch turns into a skip to the next name.
                    PropertyInfo property = type.GetProperty(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (property == null)
                        continue;

                    value = property.GetValue(obj, null);
                }
                catch
                {
                    continue;
                }

                return value;
            }

            return null;
        }

        internal static string GetStringProperty(object obj, params string[] names)
        {
            object value = GetPropertyValue(obj, names);
            if (value == null)
                return null;

            try
            {
                // Non-string values are formatted with the invariant culture, so a double 2.5
                // becomes "2.5" whatever the UI culture is.
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        internal static bool GetBoolProperty(object obj, params string[] names)
        {
            object value = GetPropertyValue(obj, names);
            if (value == null)
                return false;

            try
            {
                // A bool is returned as is. Anything else must format to text that bool.TryParse
                // accepts, such as "True" or "false" in any case; a numeric 1 formats to "1",
                // fails, and yields false.
                if (value is bool)
                    return (bool)value;

                bool parsed;
                return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) && parsed;
            }
            catch
            {
                return false;
            }
        }

        internal static int GetIntProperty(object obj, params string[] names)
        {
            object value = GetPropertyValue(obj, names);
            if (value == null)
                return 0;

            try
            {
                // Missing, null or unparsable values all give 0, so a caller cannot tell a stored
                // 0 from a missing one. A string "42" parses to 42 under the invariant culture.
                if (value is int)
                    return (int)value;

                if (value is int?)
                {
                    int? nullable = (int?)value;
                    return nullable.HasValue ? nullable.Value : 0;
                }

                int parsed;
                return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
            }
            catch
            {
                return 0;
            }
        }

        internal static double GetDoubleProperty(object obj, params string[] names)
        {
            object value = GetPropertyValue(obj, names);
            if (value == null)
                return 0d;

            try
            {
                // Double, float and int are converted directly. Other types, such as decimal, go
                // through invariant text and NumberStyles.Any, and a failed parse gives 0.
                if (value is double)
                    return (double)value;
                if (value is float)
                    return (float)value;
                if (value is int)
                    return (int)value;

                double parsed;
                return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : 0d;
            }
            catch
            {
                return 0d;
            }
        }

        internal static double? GetNullableDoubleProperty(object obj, params string[] names)
        {
            // Works like GetDoubleProperty but returns null instead of 0 when the property is
            // missing, null or unparsable, so callers can tell an absent value from zero.
            object value = GetPropertyValue(obj, names);
            if (value == null)
                return null;

            try
            {
                if (value is double)
                    return (double)value;
                if (value is float)
                    return (double)(float)value;
                if (value is int)
                    return (double)(int)value;
                if (value is double?)
                    return (double?)value;

                double parsed;
                if (double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
                    return parsed;
            }
            catch { }

            return null;
        }

        private string GetReportMetaValue(string key)
        {
            // Keys match ignoring case, and the first matching field wins. A missing list, a
            // missing key or a null value all give an empty string, never null.
            if (ReportMetaFields == null)
                return "";

            for (int i = 0; i < ReportMetaFields.Count; i++)
            {
                ReportMetaField field = ReportMetaFields[i];
                if (field != null && string.Equals(field.Key, key, StringComparison.OrdinalIgnoreCase))
                    return field.Value ?? "";
            }

            return "";
        }

        // ---------------------------------------------------------------------
        // Startup wiring: optional methods are invoked by name when present.
        // ---------------------------------------------------------------------

        private bool TryInvokeMethod(string methodName)
        {
            // Looks up only parameterless instance methods, public or non-public, on the runtime
            // type. It returns false only when no such method exists.
            try
            {
                MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method == null)
                    return false;

                // Invoke wraps an exception thrown by the target in TargetInvocationException. The
                // handler shows the inner exception and still returns true, so callers treat the
                // method as having run.
                method.Invoke(this, null);
                return true;
            }
            catch (TargetInvocationException ex)
            {
                MessageBox.Show((ex.InnerException ?? ex).ToString(), "Startup error", MessageBoxButton.OK, MessageBoxImage.Error);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Startup error", MessageBoxButton.OK, MessageBoxImage.Error);
                return true;
            }
        }

        private bool TryInvokeMethodWithPath(string methodName, string path)
        {
            try
            {
                // Matches only an instance method whose single parameter is a string; overloads
                // with other signatures are ignored.
                MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                if (method == null)
                    return false;

                method.Invoke(this, new object[] { path });
                return true;
            }
            catch (TargetInvocationException ex)
            {
                // As in TryInvokeMethod, an open method that throws reports its inner exception
                // and returns true. An || chain of these calls therefore stops at the first method
                // that exists, even if it failed.
                MessageBox.Show((ex.InnerException ?? ex).ToString(), "Open error", MessageBoxButton.OK, MessageBoxImage.Error);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Open error", MessageBoxButton.OK, MessageBoxImage.Error);
                return true;
            }
        }

        private bool HasAnySpanLength()
        {
            try
            {
                // Checks the span items first and falls back to GetSpanLengths. A length above
                // 1e-09 in either source is enough, so spans that are all zero or missing give
                // false.
                if (_spans != null)
                {
                    for (int i = 0; i < _spans.Count; i++)
                    {
                        SpanItem span = _spans[i];
                        if (span != null && span.Length > 1e-09)
                            return true;
                    }
                }
            }
            catch { }

            try
            {
                List<double> lengths = GetSpanLengths();
                if (lengths != null)
                {
                    for (int i = 0; i < lengths.Count; i++)
                    {
                        if (lengths[i] > 1e-09)
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        private void RefreshViewsAndBindings()
        {
            // Each view refresh and Raise call has its own try block, so one failing name does not
            // stop the rest.
            try { _profilesView?.Refresh(); } catch { }
            try { PointLoadsView?.Refresh(); } catch { }
            try { DistLoadsView?.Refresh(); } catch { }
            try { SimpleUdlView?.Refresh(); } catch { }
            try { Raise("SteelProfiles"); } catch { }
            try { Raise("SpanProfiles"); } catch { }
            try { Raise("LoadCases"); } catch { }
            try { Raise("LoadCombinations"); } catch { }
            try { Raise("LoadCaseKeysWithAll"); } catch { }
            try { Raise("MaterialOptions"); } catch { }
            try { Raise("SelectedMaterial"); } catch { }
        }

        private void InitializeStartupUi()
        {
            bool openedStartupFile = false;
            // The path is taken only while a startup file is pending; otherwise it is null and the
            // default-project branch runs.
            string startupPath = _startupFilePending ? _startupFilePath : null;
            // _uiInitializing stays true for the whole start-up and is cleared in the finally
            // block, even on the early return when no open method is found.
            _uiInitializing = true;
            try
            {
                // Profiles are loaded and the views refreshed before either branch, so both
                // branches work with the loaded profile data.
                TryInvokeMethod("LoadProfiles");
                RefreshViewsAndBindings();

                if (string.IsNullOrWhiteSpace(startupPath))
                {
                    bool defaultProjectApplied = false;
                    // A snapshot already applied earlier takes priority. Because TryInvokeMethod
                    // returns true whenever the method exists, EnsureDefaultSpansIfEmpty runs only
                    // when no snapshot was applied and ApplyUserOptionsDefaultProjectOnStartup is
                    // not defined.
                    try { defaultProjectApplied = _startupDefaultProjectSnapshotApplied; } catch { }

                    if (!defaultProjectApplied)
                        defaultProjectApplied = TryInvokeMethod("ApplyUserOptionsDefaultProjectOnStartup");
                    if (!defaultProjectApplied)
                        TryInvokeMethod("EnsureDefaultSpansIfEmpty");

                    TryInvokeMethod("SyncSpanUiFromCurrentSpans");
                    TryInvokeMethod("EnsureStartupSpanProfilesHaveValidSection");
                    _materialOptions = _materialOptions ?? new ObservableCollection<SteelMaterial>();
                    try { Raise("MaterialOptions"); } catch { }
                    RefreshViewsAndBindings();
                    TryInvokeMethod("RefreshDesignProfilesView");
                    TryInvokeMethod("RehookDirtyTracking");
                }
                else
                {
                    // The pending fields and the application property are cleared before the open
                    // attempt, so the same path is not opened again even if opening fails.
                    _startupFilePending = false;
                    _startupFilePath = null;

                    try
                    {
                        Application app = Application.Current;
                        if (app != null && app.Properties != null && app.Properties.Contains("StartupFilePath"))
                            app.Properties.Remove("StartupFilePath");
                    }
                    catch { }

                    // Names are tried in this order, and the first one defined on the window ends
                    // the chain. opened is false only when none of the names exists.
                    bool opened =
                        TryInvokeMethodWithPath("OpenProject", startupPath) ||
                        TryInvokeMethodWithPath("OpenProjectFile", startupPath) ||
                        TryInvokeMethodWithPath("OpenFile", startupPath) ||
                        TryInvokeMethodWithPath("OpenFromFile", startupPath) ||
                        TryInvokeMethodWithPath("LoadProjectFromFile", startupPath) ||
                        TryInvokeMethodWithPath("LoadFromFile", startupPath) ||
                        TryInvokeMethodWithPath("OpenJson", startupPath) ||
                        TryInvokeMethodWithPath("LoadJson", startupPath) ||
                        TryInvokeMethodWithPath("LoadSnapshotFromFile", startupPath) ||
                        TryInvokeMethodWithPath("OpenSnapshot", startupPath);

                    if (!opened)
                    {
                        MessageBox.Show(
                            "Startup file was detected, but no recognized open-by-path method was found in MainWindow.\n\nDetected path:\n" + startupPath,
                            "Open startup file",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        // This early return still runs the finally block, which clears the flag
                        // and may start a recalculation for the spans already present.
                        return;
                    }

                    openedStartupFile = true;
                    TryInvokeMethod("SyncSpanUiFromCurrentSpans");
                    TryInvokeMethod("EnsureStartupSpanProfilesHaveValidSection");
                    _materialOptions = _materialOptions ?? new ObservableCollection<SteelMaterial>();
                    try { Raise("MaterialOptions"); } catch { }
                    RefreshViewsAndBindings();
                    TryInvokeMethod("RefreshDesignProfilesView");
                    TryInvokeMethod("RehookDirtyTracking");
                }

                try
                {
                    // The design tab shows the window's combinations and design values through its DataContext;
                    // after the start-up it refreshes its hooks, profile options and class columns from the window.
                    this.Design.NotifyProjectLoadedFromMainWindow();
                }
                catch { }

                try
                {
                    if (CaseRadio != null)
                        CaseRadio.IsChecked = _activeMode == AnalysisMode.Case;
                }
                catch { }

                try { RefreshAnalysisCaseComboItems(); } catch { }

                if (AnalysisCaseCombo != null)
                {
                    // A blank or "All" key in any letter case is normalized to exactly "All";
                    // other keys are selected as they are.
                    if (string.IsNullOrWhiteSpace(_activeCaseKey) || string.Equals(_activeCaseKey, "All", StringComparison.OrdinalIgnoreCase))
                    {
                        _activeCaseKey = "All";
                        AnalysisCaseCombo.SelectedValue = "All";
                    }
                    else
                    {
                        AnalysisCaseCombo.SelectedValue = _activeCaseKey;
                    }
                    AnalysisCaseCombo.IsEnabled = _activeMode == AnalysisMode.Case;
                }

                if (AnalysisCombCombo != null)
                {
                    // Falls back to the first combination when none is active. Each selector is
                    // enabled only in its own analysis mode.
                    AnalysisCombCombo.SelectedItem = _activeCombination ?? _combinations.FirstOrDefault();
                    AnalysisCombCombo.IsEnabled = _activeMode == AnalysisMode.Combination;
                }

                if (ActiveCaseCombo_LoadsTab != null)
                    ActiveCaseCombo_LoadsTab.SelectedValue = _activeCaseKey;

                // Only an undetermined (null) check state is forced to false; an explicit true or
                // false stays as it is.
                if (ShowAllLoadsCheckBox != null && !ShowAllLoadsCheckBox.IsChecked.HasValue)
                    ShowAllLoadsCheckBox.IsChecked = false;

                try
                {
                    // If applying the filter now throws, a deferred apply is requested instead.
                    ApplyLoadsFilterNowOrDefer();
                }
                catch
                {
                    RequestApplyLoadsFilter();
                }

                if (AutoUpdateCheckBox?.IsChecked == true)
                    _activeMode = AnalysisMode.Case;

                if (openedStartupFile)
                {
                    // The title update and the cleared dirty state apply only to a project opened
                    // from a file.
                    try { UpdateWindowTitle(); } catch { }
                    try { SetFbdDirty(false); } catch { }
                }
            }
            finally
            {
                _uiInitializing = false;
                // EnsureStartupSpanProfilesHaveValidSection runs once more after _uiInitializing
                // is cleared. The combined recalculation and design refresh is requested only when
                // some span has a length.
                try { TryInvokeMethod("EnsureStartupSpanProfilesHaveValidSection"); } catch { }
                try
                {
                    if (HasAnySpanLength())
                        RequestRecalcAndDesignRefresh();
                }
                catch { }
            }
        }

        private void ProcessPendingLoadsRefresh()
        {
            try
            {
                // Returning here still runs the finally block, which resets the queued flag.
                if (!_pendingLoadsRefresh)
                    return;

                // The LTB flag is copied and both flags are cleared before the work, so a request
                // made during this run is seen in the finally block.
                bool affectsLtb = _pendingLoadsRefreshAffectsLtb;
                _pendingLoadsRefresh = false;
                _pendingLoadsRefreshAffectsLtb = false;

                try
                {
                    // For each grid the cell edit is committed before the row edit, so a value
                    // still in an open cell reaches the row before the filter reads it.
                    PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    PointLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                    DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    DistLoadsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                    SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    SimpleUdlGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch { }

                try
                {
                    ApplyLoadsFilterNowOrDefer();
                }
                catch
                {
                    try { RequestApplyLoadsFilter(); } catch { }
                }

                try { MarkProjectDirty(); } catch { }
                try { MarkDesignDirty(affectsLtb); } catch { }

                // With auto-update on, the recalculation request replaces the direct redraws
                // below. The return still passes through the finally block.
                if (AutoUpdateCheckBox?.IsChecked == true)
                {
                    try { RequestAutoRecalc(affectsLtb); } catch { }
                    return;
                }

                try { RedrawBeamSketch(); } catch { }
                try { Redraw(false); } catch { }
            }
            finally
            {
                // The queued flag is cleared first, so a request that set _pendingLoadsRefresh
                // during this run queues a new refresh pass.
                _loadsRefreshQueued = false;
                if (_pendingLoadsRefresh && !_loadsRefreshQueued)
                    TryQueueLoadsSystemRefresh(false);
            }
        }

        // ---------------------------------------------------------------------
        // Advanced design data types.
        // ---------------------------------------------------------------------

        private readonly struct AdwKey : IEquatable<AdwKey>
        {
            /// <summary>
            /// Dictionary key made of a span index, a combination name passed through
            /// NormalizeCombKey, and a governing text. The names compare ignoring case, and the
            /// governing text is trimmed, with null or whitespace stored as empty. For example, (2,
            /// c, " Mx ") equals (2, c, "mx").
            /// </summary>
            public readonly int Span;
            public readonly string Comb;
            public readonly string Gov;

            public AdwKey(int span, string comb, string gov)
            {
                Span = span;
                Comb = NormalizeCombKey(comb);
                Gov = string.IsNullOrWhiteSpace(gov) ? string.Empty : gov.Trim();
            }

            public bool Equals(AdwKey other)
            {
                return Span == other.Span
                    && string.Equals(Comb, other.Comb, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Gov, other.Gov, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Equals(object obj)
            {
                if (obj is AdwKey)
                    return Equals((AdwKey)obj);
                return false;
            }

            public override int GetHashCode()
            {
                // The hash uses the same case-insensitive comparer as Equals, so keys that are
                // equal always hash alike. unchecked lets the multiply-add wrap on overflow
                // instead of throwing.
                unchecked
                {
                    int hash = 17;
                    hash = hash * 31 + Span.GetHashCode();
                    hash = hash * 31 + StringComparer.OrdinalIgnoreCase.GetHashCode(Comb ?? string.Empty);
                    hash = hash * 31 + StringComparer.OrdinalIgnoreCase.GetHashCode(Gov ?? string.Empty);
                    return hash;
                }
            }

            public override string ToString()
            {
                return "Span=" + Span.ToString(CultureInfo.InvariantCulture) + ", Comb='" + (Comb ?? string.Empty) + "', Gov='" + (Gov ?? string.Empty) + "'";
            }
        }

        /// <summary>
        /// Holds the two cached results of one lookup; either may be null when no finite value was
        /// available.
        /// </summary>
        private sealed class AdwLtbCache
        {
            public double? MbRd_kNm;
            public double? EtaLT;
        }

        public sealed class AdvancedDesignComputeSettingsSnapshot
        {
            /// <summary>
            /// The defaults give a new instance a complete set of values. The station step is kept
            /// as text and is not parsed here.
            /// </summary>
            public bool UseStationRows { get; set; }
            public string CombinationSetName { get; set; } = "ULS/ALS only";
            public string SelectedSpan { get; set; } = "All";
            public string StationStepText { get; set; } = "0.5";
            public bool IncludeSolverNodesAsStations { get; set; } = true;
            public bool IncludeCriticalStations { get; set; } = true;
            public bool TopFlangeRestrainedSaggingNoLtb { get; set; } = true;
        }

        /// <summary>
        /// The attribute marks the type for serializers that require it. global:: makes
        /// SupportInput resolve to the type in the global namespace rather than to a FemBeam type
        /// of that name.
        /// </summary>
        [Serializable]
        private sealed class AnalysisSnapshot
        {
            public List<SpanItem> Spans;
            public List<global::SupportInput> Supports;
        }

        private sealed class Envelope
        {
            /// <summary>
            /// Accumulate keeps two results: the one with the largest absolute end moment over all
            /// elements, and the one with the smallest signed end moment. The first call stores its
            /// argument in both, then the comparisons run against it.
            /// </summary>
            public BeamResult BestMax;
            public BeamResult BestMin;

            public BeamResult Accumulate(BeamResult cur)
            {
                if (BestMax == null)
                    BestMax = cur;
                if (BestMin == null)
                    BestMin = cur;

                // Example: end moments M1 = -40 and M2 = 25 give a largest absolute value of 40
                // and a smallest signed value of -40. A later result replaces BestMax only if its
                // value is strictly above 40, and replaces BestMin only if its value is strictly
                // below -40.
                double curMax = MaxAbsMoment(cur);
                double bestMax = MaxAbsMoment(BestMax);
                if (curMax > bestMax)
                    BestMax = cur;

                double curMin = MinAbsMoment(cur);
                double bestMin = MinAbsMoment(BestMin);
                if (curMin < bestMin)
                    BestMin = cur;

                // The argument is returned unchanged, so the call can be used inline.
                return cur;
            }

            private static double MaxAbsMoment(BeamResult r)
            {
                if (r == null)
                    return 0d;

                // Starts at 0 and takes the absolute value of both end moments of each element. A
                // result with null elements therefore scores 0.
                double max = 0d;
                if (r.Elements != null)
                {
                    for (int i = 0; i < r.Elements.Length; i++)
                    {
                        max = Math.Max(max, Math.Abs(r.Elements[i].M1));
                        max = Math.Max(max, Math.Abs(r.Elements[i].M2));
                    }
                }
                return max;
            }

            private static double MinAbsMoment(BeamResult r)
            {
                if (r == null)
                    return 0d;

                // Signed values are compared, not absolute ones. The double.MaxValue sentinel left
                // by an empty or null element list becomes 0, so such a result scores 0 here too.
                double min = double.MaxValue;
                if (r.Elements != null)
                {
                    for (int i = 0; i < r.Elements.Length; i++)
                    {
                        min = Math.Min(min, r.Elements[i].M1);
                        min = Math.Min(min, r.Elements[i].M2);
                    }
                }

                if (min == double.MaxValue)
                    min = 0d;

                return min;
            }
        }

        public sealed class LoadTypeItem
        {
            /// <summary>
            /// Pairs a key with its display name.
            /// </summary>
            public string Key { get; set; }
            public string Name { get; set; }
        }

        private sealed class AutoDesignSpanDemand
        {
            /// <summary>
            /// Collects one span's demand for the automatic design: the current profile and
            /// material, absolute moment and shear, span length, yield strength, and an SLS limit.
            /// DeltaRef_mm and Iref_m4 are nullable, so either can be absent.
            /// </summary>
            public int SpanNo;
            public SteelProfile CurrentProfile;
            public SteelMaterial Material;
            public string FamilyKey;
            public double MEdAbs_kNm;
            public double VEdAbs_kN;
            public double SpanLength_m;
            public double? DeltaRef_mm;
            public double? Iref_m4;
            public double SlsLimit;
            public double Fy_MPa;
        }

        private sealed class AutoDesignCandidateResult
        {
            /// <summary>
            /// One candidate profile's outcome: moment and shear ratios, their maximum, an optional
            /// predicted deflection, the SLS pass flag, and the value used for sorting.
            /// </summary>
            public SteelProfile Profile;
            public double EtaM;
            public double EtaV;
            public double EtaMax;
            public double? DeltaPred_mm;
            public bool SlsOk;
            public double SortKey;
        }

        private sealed class UlsSpanDriver
        {
            /// <summary>
            /// Pairs a span length in metres with a moment in kNm.
            /// </summary>
            public double L_m;
            public double MEd_kNm;
        }
    }
}
