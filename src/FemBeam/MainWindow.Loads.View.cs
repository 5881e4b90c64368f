/*
 * Keeps the load cases split into one canonical case per pattern and span, and filters the point,
 * distributed and simple UDL grids to the active case. EnsureSpanSplitCases derives patterns from
 * existing span cases, prunes All, aggregate and out-of-range cases, and creates or rewrites the
 * canonical ones. It then rebuilds the span and key lists, picks an active case key and asks for a
 * filter pass. Filtering goes through RequestApplyLoadsFilter, which coalesces requests on the
 * dispatcher and defers while any grid is mid-edit. Helpers convert case keys between base and
 * span forms.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using FemBeam.CoreModel;

namespace FemBeam
{
    public partial class MainWindow
    {
        /// <summary>
        /// The involved spans and corresponding cases will be made, apply or not the case selected before.
        /// </summary>
        private void EnsureSpanSplitCases()
        {
            // Canonical key for a pattern and a 1-based span, as formatted by
            // LoadCase.BuildLegacyKey.
            string ExpectedKey(string patternKey, int sp) => LoadCase.BuildLegacyKey(patternKey, sp);

            if (_cases == null)
                return;

            // A null or empty span list returns before any case is touched.
            var spans = GetSpanLengths();
            int n = spans?.Count ?? 0;
            if (n <= 0)
                return;

            // Patterns must be complete before pattern keys are collected. Otherwise span cases of
            // a pattern that exists only in _cases would be removed below as unknown.
            EnsureBasePatternsExist(forceSnow: false);
            EnsurePatternsFromExistingCases();

            if (_patterns == null)
                return;

            // Read now and used at the end to decide the active case key.
            bool showAll = ShowAllLoadsCheckBox?.IsChecked == true;

            // Holds the real pattern keys, trimmed and compared ignoring case. The synthetic All
            // pattern is excluded, so it never gets span cases.
            var patternKeys = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _patterns.Count; i++)
            {
                var pd = _patterns[i];
                if (pd == null || string.IsNullOrWhiteSpace(pd.Key))
                    continue;

                var k = pd.Key.Trim();
                if (k.Equals("All", StringComparison.OrdinalIgnoreCase))
                    continue;

                patternKeys.Add(k);
            }

            // The removal loops run backwards so that RemoveAt does not shift items not yet
            // visited. This first pass drops null cases, the plain All case, and any key starting
            // with All that parses to pattern All with a positive span.
            for (int i = _cases.Count - 1; i >= 0; --i)
            {
                var c = _cases[i];
                if (c == null)
                {
                    _cases.RemoveAt(i);
                    continue;
                }

                var rawKey = (c.Key ?? string.Empty).Trim();
                if (rawKey.Equals("All", StringComparison.OrdinalIgnoreCase))
                {
                    _cases.RemoveAt(i);
                    continue;
                }

                if (rawKey.StartsWith("All", StringComparison.OrdinalIgnoreCase) &&
                    LoadCase.TryParsePatternAndSpan(rawKey, out var prAll, out var spAll))
                {
                    if (!string.IsNullOrWhiteSpace(prAll) &&
                        prAll.Equals("All", StringComparison.OrdinalIgnoreCase) &&
                        spAll > 0)
                    {
                        _cases.RemoveAt(i);
                        continue;
                    }
                }
            }

            // Remove aggregate cases ("G", "Intereje", ...) only when the Key matches a Pattern key.
            for (int i = _cases.Count - 1; i >= 0; --i)
            {
                var c = _cases[i];
                if (c == null)
                {
                    _cases.RemoveAt(i);
                    continue;
                }

                // Inference runs before the span test, so a case that has only a Key still gets an
                // EffectiveSpanIndex.
                c.EnsurePatternAndSpanInferred();
                if (c.EffectiveSpanIndex > 0)
                    continue;

                var key = (c.Key ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                if (patternKeys.Contains(key))
                    _cases.RemoveAt(i);
            }

            // Remove non-canonical span cases
            for (int i = _cases.Count - 1; i >= 0; --i)
            {
                var c = _cases[i];
                if (c == null)
                {
                    _cases.RemoveAt(i);
                    continue;
                }

                c.EnsurePatternAndSpanInferred();

                if (c.EffectiveSpanIndex <= 0)
                    continue;

                var pr = (c.EffectivePatternKey ?? string.Empty).Trim();

                if (pr.Equals("All", StringComparison.OrdinalIgnoreCase))
                {
                    _cases.RemoveAt(i);
                    continue;
                }

                // With three spans, a case for a known pattern at span 4 is removed here, as is a
                // case whose pattern is no longer in _patterns.
                if (!patternKeys.Contains(pr) || c.EffectiveSpanIndex < 1 || c.EffectiveSpanIndex > n)
                {
                    _cases.RemoveAt(i);
                    continue;
                }
            }

            // Create/normalize canonical cases so each Pattern has one case per Span.
            for (int pi = 0; pi < _patterns.Count; pi++)
            {
                var pd = _patterns[pi];
                if (pd == null || string.IsNullOrWhiteSpace(pd.Key))
                    continue;

                var pr = pd.Key.Trim();
                if (pr.Equals("All", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Spans are 1-based, so two patterns and three spans yield six canonical cases. An
                // existing case whose trimmed key matches is reused; otherwise a new one is
                // appended.
                for (int sp = 1; sp <= n; sp++)
                {
                    var expected = ExpectedKey(pr, sp);

                    LoadCase? target = null;
                    for (int j = 0; j < _cases.Count; j++)
                    {
                        var c = _cases[j];
                        if (c == null)
                            continue;
                        if (string.Equals((c.Key ?? string.Empty).Trim(), expected, StringComparison.OrdinalIgnoreCase))
                        {
                            target = c;
                            break;
                        }
                    }

                    if (target == null)
                    {
                        target = new LoadCase();
                        _cases.Add(target);
                    }

                    // Every canonical case is rewritten from its pattern on each call. Type,
                    // factor or name edits made on the case itself do not survive.
                    target.Key = expected;
                    target.PatternKey = pr;
                    target.SpanIndex = sp;
                    target.Type = pd.Type;
                    target.IsPrimary = true;
                    target.Name = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} span {1}", pd.Name, sp);

                    target.Psi0 = pd.Psi0;
                    target.Psi1 = pd.Psi1;
                    target.Psi2 = pd.Psi2;
                    target.GammaUlsUnfav = pd.GammaUlsUnfav;
                    target.GammaUlsFav = pd.GammaUlsFav;
                    target.GammaSls = pd.GammaSls;
                    target.PsiCategory = pd.PsiCategory;
                }
            }

            // The derived collections are rebuilt only after _cases is final.
            RefreshLoadCasesSpanCollection();
            RebuildLoadCaseKeysWithAll();

            if (showAll)
            {
                _activeCaseKey = "All";
                if (AnalysisCaseCombo != null)
                    AnalysisCaseCombo.SelectedValue = "All";
            }
            else
            {
                // Without Show All, an empty, stale or All key falls back to G1 when present.
                // Otherwise it takes the first case with a non-blank key, and stays null if there
                // is none.
                if (string.IsNullOrWhiteSpace(_activeCaseKey) ||
                    !_cases.Any(c => c != null && string.Equals(c.Key, _activeCaseKey, StringComparison.OrdinalIgnoreCase)) ||
                    string.Equals(_activeCaseKey, "All", StringComparison.OrdinalIgnoreCase))
                {
                    var g1 = _cases.FirstOrDefault(c => c != null && string.Equals(c.Key, "G1", StringComparison.OrdinalIgnoreCase));
                    if (g1 != null)
                        _activeCaseKey = g1.Key;
                    else
                        _activeCaseKey = _cases.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Key)).Select(c => c.Key).FirstOrDefault();
                }
            }

            // The filter is queued rather than run directly, so a grid that is still editing is
            // not refreshed underneath the user.
            RequestApplyLoadsFilter();
        }

        /// <summary>
        /// Create patterns if not existing
        /// </summary>
        private void EnsurePatternsFromExistingCases()
        {
            // Only span cases contribute. Each one whose pattern is missing adds a pattern that
            // uses the key as both Key and Name, with type and factors copied from the case. Later
            // cases of the same pattern find it already present, so the first case in list order
            // decides its values.
            EnsureBasePatternsExist(forceSnow: false);

            if (_cases == null || _patterns == null)
                return;

            for (int i = 0; i < _cases.Count; i++)
            {
                var c = _cases[i];
                if (c == null)
                    continue;

                c.EnsurePatternAndSpanInferred();
                if (c.EffectiveSpanIndex <= 0)
                    continue;

                var pr = (c.EffectivePatternKey ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(pr) || pr.Equals("All", StringComparison.OrdinalIgnoreCase))
                    continue;

                bool exists = _patterns.Any(p => p != null && !string.IsNullOrWhiteSpace(p.Key) &&
                                                string.Equals(p.Key.Trim(), pr, StringComparison.OrdinalIgnoreCase));
                if (exists)
                    continue;

                _patterns.Add(new LoadPattern
                {
                    Key = pr,
                    Name = pr,
                    Type = c.Type,
                    Psi0 = c.Psi0,
                    Psi1 = c.Psi1,
                    Psi2 = c.Psi2,
                    GammaUlsUnfav = c.GammaUlsUnfav,
                    GammaUlsFav = c.GammaUlsFav,
                    GammaSls = c.GammaSls,
                    PsiCategory = c.PsiCategory
                });
            }
        }

        /// <summary>
        /// Rebuilds the case list with a leading "All" entry.
        /// </summary>
        private void RebuildLoadCasesWithAll()
        {
            // The synthetic All case with span 0 comes first, followed by the cases with non-blank
            // keys, sorted by key ignoring case. When _cases is null, only the All entry remains.
            LoadCasesWithAll.Clear();
            LoadCasesWithAll.Add(new LoadCase
            {
                Key = "All",
                Name = "All loads",
                IsPrimary = false,
                Type = LoadType.Other,
                PatternKey = "All",
                SpanIndex = 0
            });

            if (_cases == null)
                return;

            foreach (var c in _cases
                 .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key))
                 .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                LoadCasesWithAll.Add(c);
            }
        }

        private void RefreshLoadCasesSpanCollection()
        {
            LoadCasesSpan.Clear();
            if (_cases == null)
                return;

            foreach (var c in _cases)
            {
                if (c == null)
                    continue;
                // Only cases reporting IsSpanCase are listed, in their _cases order.
                if (!c.IsSpanCase)
                    continue;
                LoadCasesSpan.Add(c);
            }
        }

        private void RebuildLoadCaseKeysWithAll()
        {
            _loadCaseKeysWithAll.Clear();
            _loadCaseKeysWithAll.Add("All");

            if (_cases == null)
                return;

            // Keys are trimmed before de-duplication, so "Q1" and " q1" collapse to one entry. All
            // of them follow the leading All.
            foreach (var key in _cases
                 .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Key))
                 .Select(c => c.Key.Trim())
                 .Distinct(StringComparer.OrdinalIgnoreCase)
                 .OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
            {
                _loadCaseKeysWithAll.Add(key);
            }
        }
        /// <summary>
        /// Check for inline editing before
        /// running a filter.
        /// </summary>
        /// <returns></returns>
        private bool ApplyLoadsFilterNowOrDefer()
        {
            // Returns false after queuing another attempt when any of the three grids is editing.
            // Returns true once the filter has run.
            if (IsLoadsEditInProgress(PointLoadsGrid) ||
                IsLoadsEditInProgress(DistLoadsGrid) ||
                IsLoadsEditInProgress(SimpleUdlGrid))
            {
                RequestApplyLoadsFilter();
                return false;
            }

            ApplyLoadsFilter();
            return true;
        }

        /// <summary>
        /// Check cell editing
        /// </summary>
        /// <param name="dg"></param>
        /// <returns></returns>
        private static bool IsLoadsEditInProgress(DataGrid? dg)
        {
            if (dg == null)
                return false;

            var currentItem = dg.CurrentItem;
            if (currentItem == null)
                return false;

            // A row in edit mode counts as editing. So does keyboard focus inside the grid with a
            // current column set.
            var row = dg.ItemContainerGenerator.ContainerFromItem(currentItem) as DataGridRow;
            if (row != null && row.IsEditing)
                return true;

            if (dg.IsKeyboardFocusWithin && dg.CurrentCell.Column != null)
                return true;

            return false;
        }

        /// <summary>
        /// Apply the filter
        /// </summary>
        private void ApplyLoadsFilter()
        {
            // Run a filter for each grid
            ApplyFilterFor(PointLoadsGrid, _pointLoadInputs);
            ApplyFilterFor(DistLoadsGrid, _distLoadInputs);
            ApplyFilterFor(SimpleUdlGrid, _simpleUdlInputs);
        }

        /// <summary>
        /// Actually applies a filter for a grid
        /// </summary>
        /// <param name="grid"></param>
        /// <param name="sourceCollection"></param>
        private void ApplyFilterFor(DataGrid? grid, object? sourceCollection)
        {
            if (grid == null || sourceCollection == null)
                return;

            // The grid's own view is preferred. Otherwise the source's default view is used and
            // later installed as ItemsSource.
            var view =
                (grid.ItemsSource as ICollectionView)
                ?? CollectionViewSource.GetDefaultView(sourceCollection);

            if (view == null)
                return;

            // A collection view cannot be refreshed while it is adding or editing an item, so the
            // pass is deferred instead.
            if (view is IEditableCollectionView ecv &&
                (ecv.IsAddingNew || ecv.IsEditingItem))
            {
                RequestApplyLoadsFilter();
                return;
            }

            // Show All, or an active key of All, clears any filter so every row is visible.
            if (ShowAllLoadsCheckBox?.IsChecked == true ||
                string.Equals(_activeCaseKey, "All", StringComparison.OrdinalIgnoreCase))
            {
                if (view.Filter != null)
                    view.Filter = null;

                view.Refresh();

                if (!ReferenceEquals(grid.ItemsSource, view))
                    grid.ItemsSource = view;

                return;
            }

            Predicate<object> pred = FilterLoadsPredicate;

            if (!ReferenceEquals(view.Filter, pred))
                view.Filter = pred;

            view.Refresh();

            if (!ReferenceEquals(grid.ItemsSource, view))
                grid.ItemsSource = view;
        }


        private bool FilterLoadsPredicate(object obj)
        {
            // Show All, an All key or a blank active key lets every row through.
            if (ShowAllLoadsCheckBox?.IsChecked == true)
                return true;

            if (string.Equals(_activeCaseKey, "All", StringComparison.OrdinalIgnoreCase))
                return true;

            var key = (_activeCaseKey ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key))
                return true;

            string? caseName = null;

            // Each input type is checked separately. An object of none of these types has no case
            // name and therefore passes.
            if (obj is PointLoadInput p)
            {
                caseName = p.CaseKey;
            }
            if (obj is DistLoadInput d)
            {
                caseName = d.CaseKey;
            }
            if (obj is SimpleUdlInput u)
            {
                caseName = u.CaseKey;

                // A whole-beam UDL matches every span case of its own pattern.
                if (u.WholeBeam &&
                    FemBeam.CoreModel.LoadCase.TryParsePatternAndSpan(key, out var fp, out var fs) &&
                    FemBeam.CoreModel.LoadCase.TryParsePatternAndSpan(caseName ?? "", out var pr, out var sp) &&
                    !string.IsNullOrWhiteSpace(fp))
                {
                    // Only the pattern parts are compared here; the span numbers parsed from both
                    // keys are ignored.
                    if (string.Equals(fp.Trim(), (pr ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            // Loads without a case key appear under every case. Otherwise the trimmed keys must
            // match, ignoring case.
            if (string.IsNullOrWhiteSpace(caseName))
                return true;

            return string.Equals(caseName.Trim(), key, StringComparison.OrdinalIgnoreCase);
        }
        private void RequestApplyLoadsFilter()
        {
            // At most one deferred pass is queued at a time. The flag is cleared before the pass
            // runs, so a pass that defers again can queue a new one. Redraws happen only when the
            // filter was actually applied.
            if (_pendingLoadsFilterApply)
                return;

            _pendingLoadsFilterApply = true;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                _pendingLoadsFilterApply = false;

                if (!ApplyLoadsFilterNowOrDefer())
                    return;

                RedrawBeamSketch();
                Redraw(resetView: false);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void EndLoadsEditing()
        {
            try
            {
                if (PointLoadsGrid != null)
                {
                    // Commits the cell, then the row, then finishes a pending new row and any open
                    // item edit on the view. Each grid has its own try block, so a failure on the
                    // point loads grid does not skip the distributed loads grid.
                    PointLoadsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    PointLoadsGrid.CommitEdit(DataGridEditingUnit.Row, true);

                    var v = CollectionViewSource.GetDefaultView(PointLoadsGrid.ItemsSource) as IEditableCollectionView;
                    if (v != null)
                    {
                        if (v.IsAddingNew)
                            v.CommitNew();
                        if (v.IsEditingItem)
                            v.CommitEdit();
                    }
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                if (DistLoadsGrid != null)
                {
                    DistLoadsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    DistLoadsGrid.CommitEdit(DataGridEditingUnit.Row, true);

                    var v = CollectionViewSource.GetDefaultView(DistLoadsGrid.ItemsSource) as IEditableCollectionView;
                    if (v != null)
                    {
                        if (v.IsAddingNew)
                            v.CommitNew();
                        if (v.IsEditingItem)
                            v.CommitEdit();
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Reads a string property value by name via reflection.
        /// Returns null if obj is null, property doesn't exist, or value is null.
        /// </summary>
        private static string? GetString(object? obj, params string[] propNames)
        {
            // Names are tried in order, and the first public instance property with a non-null
            // value wins. Blank or unknown names are skipped.
            if (obj is null || propNames is null)
                return null;

            foreach (var propName in propNames)
            {
                if (string.IsNullOrWhiteSpace(propName))
                    continue;

                var prop = obj.GetType().GetProperty(propName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (prop is null)
                    continue;

                var v = prop.GetValue(obj, null);
                if (v is null)
                    continue;

                return v.ToString();
            }

            return null;
        }

        /// <summary>
        /// Builds a span-specific load key like "Q1", "g2", etc.
        /// </summary>
        private static string SpanKey(string baseKey, int spanIndex)
        {
            // A blank base falls back to G and a non-positive span to 1, so SpanKey(" ", 0) gives
            // "G1" and SpanKey("Q", 3) gives "Q3".
            if (string.IsNullOrWhiteSpace(baseKey))
                baseKey = "G";

            if (spanIndex <= 0)
                spanIndex = 1;

            return baseKey.Trim() + spanIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Normalizes a load case/pattern key to its base: "Q1" -> "Q", "PP2" -> "PP", "G" -> "G".
        /// </summary>
        private static string BaseKey(string? caseKey)
        {
            if (string.IsNullOrWhiteSpace(caseKey))
                return string.Empty;

            caseKey = caseKey.Trim();

            // Prefer the official parser
            if (FemBeam.CoreModel.LoadCase.TryParsePatternAndSpan(caseKey, out var pr, out var sp) &&
                !string.IsNullOrWhiteSpace(pr))
                return pr.Trim();

            // Fallback: remove trailing digits
            int i = caseKey.Length - 1;
            // The fallback walks back over trailing digits. For "PP2" the loop stops at index 1,
            // and Substring(0, 2) returns "PP".
            while (i >= 0 && char.IsDigit(caseKey[i]))
                i--;

            return caseKey.Substring(0, i + 1);
        }

        private System.Collections.Generic.Dictionary<string, double> ExpandToSpanKeys(System.Collections.Generic.Dictionary<string, double>? src, int spanCount)
        {
            // Keys compare ignoring case. Source keys are trimmed and blank ones dropped, and a
            // later key that trims to an existing one overwrites its value.
            var dst = new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            if (src != null)
            {
                foreach (var kv in src)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                    dst[kv.Key.Trim()] = kv.Value;
                }
            }

            // Expand base keys (KEY without number)
            var baseKeys = dst.Keys
                .Where(k =>
                {
                    // A base key is one whose last character is not a digit.
                    if (string.IsNullOrWhiteSpace(k))
                        return false;
                    k = k.Trim();
                    int i = k.Length - 1;
                    return i >= 0 && !char.IsDigit(k[i]);
                })
                .ToList();


            for (int i = 0; i < baseKeys.Count; i++)
            {
                var b = baseKeys[i].Trim();
                var v = dst[b];

                // Each base value is copied to KEY1..KEYn without replacing explicit span keys.
                // With three spans, {G: 1.35, Q2: 1.5} gains G1, G2 and G3 at 1.35, while Q2 stays
                // alone with no Q1 or Q3. A spanCount of zero adds nothing.
                for (int s = 1; s <= spanCount; s++)
                {
                    var k = b + s.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (!dst.ContainsKey(k))
                        dst[k] = v;
                }
            }

            return dst;
        }
        /// <summary>
        /// Central refresh method. Filters and re-evaluates the three grids.
        /// </summary>
        private void RefreshLoadViews()
        {
            // Pending edits are committed first so the filter refresh does not meet an open edit.
            // The redraws then follow unconditionally.
            EndLoadsEditing();
            ApplyLoadsFilter_Core();
            RedrawBeamSketch();
            Redraw(resetView: false);
        }

        private void ApplyLoadsFilter_Core()
        {
            try
            {
                // If the immediate pass throws, it is retried later through the dispatcher queue
                // instead of propagating.
                ApplyLoadsFilter();
            }
            catch
            {
                RequestApplyLoadsFilter();
            }
        }
    }
}
