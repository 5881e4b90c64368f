/*
 * Maps short load pattern keys and span numbers to full load case keys, keeps the case selectors
 * in step when the "show all loads" box is toggled, and tidies the rows of the simple UDL grid.
 * Grid rows are read and written through reflection on their Beam and WholeBeam properties, so the
 * code works with any row type that has them; these helpers swallow exceptions and leave the row
 * as it was. Other members run every combination to refresh results, fill in unknown limit states,
 * cache a per-combination summary of deflection and moment, and give load cases default ψ and γ
 * factors. Shared state includes _activeCaseKey, _cases, _combinations, _activeMode,
 * _activeCombination and _combDeflCache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FemBeam.CoreModel;
using LoadCase = FemBeam.CoreModel.LoadCase;
using LoadPattern = FemBeam.CoreModel.LoadPattern;
using LoadType = FemBeam.CoreModel.LoadType;

using Shapes = System.Windows.Shapes;

namespace FemBeam
{
    public partial class MainWindow : Window, FemBeam.Design.IJointsShearProvider
    {
        /// <summary>
        /// Turns user text into a full case key. Blank input gives the current _activeCaseKey.
        /// Other input is trimmed and uppercased. A bare "G", "Q" or "S" becomes a full key: first
        /// the active case if its BaseKey matches, then the first case in _cases with that BaseKey,
        /// and otherwise the letter plus "1". For example, "q" with no Q cases gives "Q1". Any
        /// other text comes back uppercased as it is, so " q2 " gives "Q2".
        /// </summary>
        private string ResolveFullCaseKey(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return _activeCaseKey;

            raw = raw.Trim().ToUpperInvariant();

            if (raw == "G" || raw == "Q" || raw == "S")
            {
                if (!string.IsNullOrWhiteSpace(_activeCaseKey) &&
                    string.Equals(BaseKey(_activeCaseKey), raw, StringComparison.OrdinalIgnoreCase))
                    return _activeCaseKey;

                var first = _cases.FirstOrDefault(c => string.Equals(BaseKey(c.Key), raw, StringComparison.OrdinalIgnoreCase));
                if (first != null)
                    return first.Key;

                return raw + "1";
            }

            return raw;
        }

        /// <summary>
        /// Uses the same order of preference as ResolveFullCaseKey, but for any pattern key: keep
        /// currentFullKey if its BaseKey matches, otherwise take the first matching case, otherwise
        /// return the pattern key. With no cases, the key is returned before trimming, exactly as
        /// passed in (even null). Later, a null pattern is treated as "G".
        /// </summary>
        private string PickFullCaseKeyForPattern(string patternKey, string currentFullKey)
        {
            if (_cases == null || _cases.Count == 0) return patternKey;

            patternKey = (patternKey ?? "G").Trim();
            if (!string.IsNullOrWhiteSpace(currentFullKey) &&
                string.Equals(BaseKey(currentFullKey), patternKey, StringComparison.OrdinalIgnoreCase))
                return currentFullKey;

            // Null entries in _cases are skipped here.
            var first = _cases.FirstOrDefault(c =>
                c != null &&
                string.Equals(BaseKey(c.Key), patternKey, StringComparison.OrdinalIgnoreCase));

            return first != null ? first.Key : patternKey;
        }

        /// <summary>
        /// When the box is checked, _activeCaseKey becomes "All" and the analysis combo is
        /// disabled. When it is unchecked, the analysis combo is enabled again, the loads-tab combo
        /// jumps to its first item, and that item's trimmed value becomes the active case in both
        /// combos. If that combo is empty or its value is blank, _activeCaseKey keeps its old
        /// value, which may still be "All".
        /// </summary>
        private void ShowAllLoadsCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            bool all = ShowAllLoadsCheckBox?.IsChecked == true;

            try
            {
                // The flag is raised only while the combos are being changed here, and the finally
                // block clears it even if a selection change throws.
                _isSyncingCaseCombSelectors = true;

                if (all)
                {
                    _activeCaseKey = "All";

                    if (AnalysisCaseCombo != null)
                        AnalysisCaseCombo.IsEnabled = false;
                }
                else
                {
                    if (AnalysisCaseCombo != null)
                        AnalysisCaseCombo.IsEnabled = true;

                    if (ActiveCaseCombo_LoadsTab != null)
                    {
                        if (ActiveCaseCombo_LoadsTab.Items.Count > 0)
                            ActiveCaseCombo_LoadsTab.SelectedIndex = 0;

                        var v = ActiveCaseCombo_LoadsTab.SelectedValue as string;
                        if (!string.IsNullOrWhiteSpace(v))
                        {
                            _activeCaseKey = v.Trim();

                            if (AnalysisCaseCombo != null)
                                AnalysisCaseCombo.SelectedValue = _activeCaseKey;
                        }
                    }
                }
            }
            finally
            {
                _isSyncingCaseCombSelectors = false;
            }
            
            // Filtering, redrawing and the optional auto-recalculation run after the flag is
            // cleared.
            ApplyLoadsFilterNowOrDefer();
            RedrawBeamSketch();
            Redraw();

            var ck = AutoUpdateCheckBox;
            bool isOn = (ck != null) && (ck.IsChecked == true);

            if (isOn)
                RequestAutoRecalc();
        }

        /// <summary>
        /// Returns the pattern part when TryParsePatternAndSpan succeeds and gives a non-blank
        /// pattern. Otherwise it returns the trimmed key itself, or an empty string for null.
        /// </summary>
        private static string PatternOf(string caseKey)
        {
            string pat;
            int span;
            if (FemBeam.CoreModel.LoadCase.TryParsePatternAndSpan(caseKey, out pat, out span))
            {
                if (!string.IsNullOrWhiteSpace(pat))
                    return pat;
            }

            return (caseKey ?? string.Empty).Trim();
        }

        /// <summary>
        /// Prefers the combo's SelectedValue text, then the Key of a selected LoadPattern item;
        /// both pass through NormalizeBasePatternKey. "G" is the fallback when there is no usable
        /// selection.
        /// </summary>
        private string GetSelectedLoadTypeKey()
        {
            if (LoadTypeCombo_LoadsTab != null)
            {
                var v = LoadTypeCombo_LoadsTab.SelectedValue as string;
                if (!string.IsNullOrWhiteSpace(v))
                    return NormalizeBasePatternKey(v);

                var lp = LoadTypeCombo_LoadsTab.SelectedItem as LoadPattern;
                if (lp != null && !string.IsNullOrWhiteSpace(lp.Key))
                    return NormalizeBasePatternKey(lp.Key);
            }

            return "G";
        }

        /// <summary>
        /// If the loads-tab case combo is visible and holds a real case (anything other than
        /// "All"), that case key is returned trimmed. In that case the pattern and span arguments
        /// are ignored. Otherwise a legacy key is built from the normalized pattern and the span. A
        /// span of zero or less is treated as 1, and no upper limit is applied here.
        /// </summary>
        private string BuildSpanKeyPreferActiveCase(string basePatternKey, int spanIndex)
        {
            basePatternKey = NormalizeBasePatternKey(basePatternKey);

            string active = null;

            if (ActiveCaseCombo_LoadsTab != null && ActiveCaseCombo_LoadsTab.Visibility == Visibility.Visible)
                active = ActiveCaseCombo_LoadsTab.SelectedValue as string;

            if (!string.IsNullOrWhiteSpace(active))
            {
                active = active.Trim();

                if (!string.Equals(active, "All", StringComparison.OrdinalIgnoreCase))
                    return active;
            }

            if (spanIndex <= 0) spanIndex = 1;
            return FemBeam.CoreModel.LoadCase.BuildLegacyKey(basePatternKey, spanIndex);
        }

        /// <summary>
        /// Gives a span number of 1 or more, or 0 when the key is blank, cannot be parsed, or
        /// parses to a span of zero or less. So 0 always means "no span".
        /// </summary>
        private static int TryGetSpanFromCaseKey(string caseKey)
        {
            if (string.IsNullOrWhiteSpace(caseKey)) return 0;

            string pat;
            int sp;
            if (FemBeam.CoreModel.LoadCase.TryParsePatternAndSpan(caseKey.Trim(), out pat, out sp))
            {
                if (sp <= 0) return 0;
                return sp;
            }

            return 0;
        }

        /// <summary>
        /// Reads the active case combo rather than the load type combo, and cuts the selected case
        /// down to its base pattern with NormalizeBasePatternKey. "G" is the fallback.
        /// </summary>
        private string GetActivePatternKey_LoadsTab()
        {
            if (ActiveCaseCombo_LoadsTab != null)
            {
                var key = ActiveCaseCombo_LoadsTab.SelectedValue as string;
                if (!string.IsNullOrWhiteSpace(key))
                    return NormalizeBasePatternKey(key);

                if (ActiveCaseCombo_LoadsTab.SelectedItem is LoadPattern lp && !string.IsNullOrWhiteSpace(lp.Key))
                    return NormalizeBasePatternKey(lp.Key);
            }

            return "G";
        }

        /// <summary>
        /// Searches LoadCases by EffectivePatternKey, ignoring case. A primary case wins over the
        /// first matching case. With no match, or no cases at all, the pattern key itself is
        /// returned.
        /// </summary>
        private string GetDefaultCaseKeyForPattern(string patternKey)
        {
            if (LoadCases == null || LoadCases.Count == 0)
                return patternKey;

            var exact = LoadCases.FirstOrDefault(c =>
                string.Equals(c.EffectivePatternKey, patternKey, StringComparison.OrdinalIgnoreCase) && c.IsPrimary);

            if (exact != null) return exact.Key;

            var any = LoadCases.FirstOrDefault(c =>
                string.Equals(c.EffectivePatternKey, patternKey, StringComparison.OrdinalIgnoreCase));

            return any?.Key ?? patternKey;
        }

        /// <summary>
        /// Keeps a span number between 1 and GetSpanCountClamped(). For example, with 3 spans, 0
        /// becomes 1 and 5 becomes 3. The lower bound is checked first.
        /// </summary>
        private int ClampSpanIndex(int sp)
        {
            int spanCount = GetSpanCountClamped();

            if (sp < 1) return 1;
            if (sp > spanCount) return spanCount;

            return sp;
        }

        /// <summary>
        /// A null or blank pattern becomes "G". The span goes through ClampSpan before the legacy
        /// key is built.
        /// </summary>
        private string BuildSpanKey(string patternKey, int sp)
        {
            patternKey = (patternKey ?? "G").Trim();
            if (string.IsNullOrWhiteSpace(patternKey)) patternKey = "G";

            sp = ClampSpan(sp);

            return FemBeam.CoreModel.LoadCase.BuildLegacyKey(patternKey, sp);
        }

        /// <summary>
        /// Grid edits are committed first, so that the filter, the sketches, the recalculation and
        /// the design update all read the newly entered values.
        /// </summary>
        private void OnSimpleUdlInputsChanged()
        {
            CommitSimpleUdlGridEdits();
            ApplyLoadsFilterNowOrDefer();
            RedrawBeamSketch();
            Redraw();

            var ck = AutoUpdateCheckBox;
            bool isOn = (ck != null) && (ck.IsChecked == true);

            if (isOn)
                RequestAutoRecalc();

            PerformDesignUpdate(refreshDependentDesigns: false);
        }

        /// <summary>
        /// Walks every grid row and sorts it into one of three cases. If WholeBeam is set, Beam is
        /// forced to "0". If Beam reads "0", WholeBeam is switched on. Otherwise WholeBeam is
        /// switched off and Beam is rewritten as a normalized span list. Writes go through the
        /// *IfDifferent helpers, so rows that are already normalized are left alone. Any exception
        /// ends the whole pass with no report.
        /// </summary>
        private void NormalizeAllSimpleUdls(int spanCount)
        {
            try
            {
                var grid = this.SimpleUdlGrid;
                if (grid == null) return;

                var items = grid.ItemsSource;
                if (items == null) return;

                foreach (var rowObj in items)
                {
                    if (rowObj == null) continue;
                    // The DataGrid's blank new-item row has no data, so it is skipped.
                    if (ReferenceEquals(rowObj, CollectionView.NewItemPlaceholder)) continue;

                    string beamRaw = GetPropAsString(rowObj, "Beam");
                    bool whole = GetPropAsBool(rowObj, "WholeBeam");

                    string beamTrim = (beamRaw ?? "").Trim();

                    if (whole)
                    {
                        SetBeamIfDifferent(rowObj, "0");
                    }
                    else if (string.Equals(beamTrim, "0", StringComparison.OrdinalIgnoreCase))
                    {
                        // Beam="0" er teknisk sett hele bjelken -> sett WholeBeam true
                        SetPropBoolIfDifferent(rowObj, "WholeBeam", true);
                        SetBeamIfDifferent(rowObj, "0");
                    }
                    else
                    {
                        // IKKE hele bjelken: sikre at WholeBeam er false
                        SetPropBoolIfDifferent(rowObj, "WholeBeam", false);

                        // Ikke overskriv Beam unødvendig.
                        string normList = NormalizeSpanListText(beamTrim, spanCount);

                        // A blank Beam gives null from NormalizeSpanListText and is left
                        // untouched.
                        if (!string.IsNullOrWhiteSpace(normList))
                            SetBeamIfDifferent(rowObj, normList);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks the property up by name, ignoring case and including non-public members. An
        /// unreadable or null current value counts as false. The write happens only when the value
        /// differs, and only for bool or bool? properties. For example, a bool? that holds null is
        /// not written when the value asked for is false.
        /// </summary>
        private static void SetPropBoolIfDifferent(object obj, string prop, bool value)
        {
            if (obj == null || string.IsNullOrWhiteSpace(prop)) return;

            try
            {
                var pi = obj.GetType().GetProperty(prop,
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (pi == null || !pi.CanWrite) return;

                object curObj = null;
                try { curObj = pi.GetValue(obj, null); } catch { }

                bool cur = false;
                if (curObj is bool) cur = (bool)curObj;
                else if (curObj is bool?) cur = ((bool?)curObj) ?? false;

                if (cur == value) return;

                if (pi.PropertyType == typeof(bool))
                {
                    pi.SetValue(obj, value, null);
                    return;
                }

                if (pi.PropertyType == typeof(bool?))
                {
                    pi.SetValue(obj, (bool?)value, null);
                    return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compares the current value, as invariant text, with the wanted text after trimming both
        /// and ignoring case, and writes only on a difference. A string property takes the text
        /// directly. An int or int? property is written only if the text parses, so "1,2" leaves it
        /// unchanged. Any other property type is handed the string, and a failure from SetValue is
        /// swallowed.
        /// </summary>
        private static void SetBeamIfDifferent(object obj, string valueText)
        {
            if (obj == null) return;

            try
            {
                var pi = obj.GetType().GetProperty("Beam",
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (pi == null || !pi.CanWrite) return;

                string cur = null;
                try
                {
                    var curObj = pi.GetValue(obj, null);
                    if (curObj != null)
                        cur = Convert.ToString(curObj, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                }

                string want = valueText ?? "";
                if (string.Equals((cur ?? "").Trim(), want.Trim(), StringComparison.OrdinalIgnoreCase))
                    return;

                var t = pi.PropertyType;

                if (t == typeof(string))
                {
                    pi.SetValue(obj, valueText, null);
                    return;
                }

                if (t == typeof(int) || t == typeof(int?))
                {
                    int sp;
                    if (!int.TryParse(want.Trim(),
                                      NumberStyles.Integer,
                                      CultureInfo.InvariantCulture,
                                      out sp))
                        return;

                    if (t == typeof(int)) pi.SetValue(obj, sp, null);
                    else pi.SetValue(obj, (int?)sp, null);

                    return;
                }

                pi.SetValue(obj, valueText, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Treats only the trimmed text "0" as "whole beam". Null, blank or any other text gives
        /// false.
        /// </summary>
        private static bool IsWholeBeamBeamText(string beamRaw)
        {
            if (beamRaw == null) return false;

            string t = beamRaw.Trim();
            if (t.Length == 0) return false;

            // Støtt bare eksplisitt "hele bjelken" = 0
            return string.Equals(t, "0", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits on commas, semicolons and spaces. A single number is clamped to 0..spanCount when
        /// spanCount is positive: "7" with 4 spans gives "4", and "-2" gives "0". A single
        /// non-number, or a list in which no number survives, comes back as the trimmed input. In a
        /// list, zero and out-of-range numbers are dropped, and the rest are de-duplicated, sorted
        /// and joined with commas: "3;1 3 9" with 4 spans gives "1,3".
        /// </summary>
        private static string NormalizeSpanListText(string beamRaw, int spanCount)
        {
            if (string.IsNullOrWhiteSpace(beamRaw))
                return null;

            string s = beamRaw.Trim();

            var parts = s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                         .Select(p => p.Trim())
                         .Where(p => p.Length > 0)
                         .ToList();

            if (parts.Count == 0)
                return null;

            // Enkel span-verdi: "3"
            if (parts.Count == 1)
            {
                int v;
                if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    return s; // bevar eldre format, f.eks. "A-B"

                if (spanCount > 0)
                {
                    // A lone 0 is kept as the whole-beam value, whereas in a list a 0 is dropped.
                    if (v < 0) v = 0; // 0 = hele bjelken
                    if (v > spanCount) v = spanCount;
                }

                return v.ToString(CultureInfo.InvariantCulture);
            }

            // Flere spans: "1,2"
            var ints = new List<int>();
            for (int i = 0; i < parts.Count; i++)
            {
                int v;
                if (int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                {
                    if (v != 0 && (spanCount <= 0 || (v >= 1 && v <= spanCount)))
                        ints.Add(v);
                }
            }

            if (ints.Count == 0)
                return s; // legacy-format

            ints = ints.Distinct().OrderBy(x => x).ToList();

            return string.Join(",", ints.Select(x => x.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Returns null when the property is missing, holds null, or throws. Values that are not
        /// strings are formatted with the invariant culture.
        /// </summary>
        private static string GetPropAsString(object obj, string prop)
        {
            if (obj == null || string.IsNullOrWhiteSpace(prop)) return null;

            try
            {
                var pi = obj.GetType().GetProperty(prop,
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (pi == null) return null;

                var v = pi.GetValue(obj, null);
                if (v == null) return null;

                if (v is string) return (string)v;

                return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false when the property is missing, holds null, or throws. A value that is not a
        /// bool is turned into text and parsed with bool.TryParse, so "True" or "false" strings are
        /// accepted.
        /// </summary>
        private static bool GetPropAsBool(object obj, string prop)
        {
            if (obj == null || string.IsNullOrWhiteSpace(prop)) return false;

            try
            {
                var pi = obj.GetType().GetProperty(prop,
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (pi == null) return false;

                var v = pi.GetValue(obj, null);
                if (v == null) return false;

                if (v is bool) return (bool)v;
                if (v is bool?) return ((bool?)v) ?? false;

                bool b;
                if (bool.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), out b))
                    return b;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes every time, with no comparison first. Only bool and bool? properties are written;
        /// other types are ignored without an error.
        /// </summary>
        private static void SetPropBool(object obj, string prop, bool value)
        {
            if (obj == null || string.IsNullOrWhiteSpace(prop)) return;

            try
            {
                var pi = obj.GetType().GetProperty(prop,
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (pi == null || !pi.CanWrite) return;

                if (pi.PropertyType == typeof(bool))
                {
                    pi.SetValue(obj, value, null);
                }
                else if (pi.PropertyType == typeof(bool?))
                {
                    pi.SetValue(obj, (bool?)value, null);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Handles property types the same way as SetBeamIfDifferent, but writes every time without
        /// comparing with the current value.
        /// </summary>
        private static void SetBeam(object obj, string valueText)
        {
            if (obj == null) return;

            try
            {
                var pi = obj.GetType().GetProperty("Beam",
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (pi == null || !pi.CanWrite) return;

                var t = pi.PropertyType;

                if (t == typeof(string))
                {
                    pi.SetValue(obj, valueText, null);
                    return;
                }

                if (t == typeof(int) || t == typeof(int?))
                {
                    int sp;
                    if (!int.TryParse((valueText ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out sp))
                        return;

                    if (t == typeof(int)) pi.SetValue(obj, sp, null);
                    else pi.SetValue(obj, (int?)sp, null);

                    return;
                }

                pi.SetValue(obj, valueText, null);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Unlike GetActivePatternKey_LoadsTab, this returns the selection untrimmed and not
        /// normalized. When there is no selection it falls back to _activePatternKey, which may be
        /// null, rather than "G".
        /// </summary>
        private string GetActivePatternKey()
        {
            var k = ActiveCaseCombo_LoadsTab?.SelectedValue as string;
            if (!string.IsNullOrWhiteSpace(k)) return k;

            var lp = ActiveCaseCombo_LoadsTab?.SelectedItem as LoadPattern;
            if (lp != null && !string.IsNullOrWhiteSpace(lp.Key)) return lp.Key;

            return _activePatternKey;
        }

        /// <summary>
        /// Switches to combination mode, makes each combination active in turn, and calls
        /// AssembleEffectiveLoadsForAnalysis for it. The out values are thrown away, so only that
        /// method's side effects matter here. The old mode and combination are restored only if
        /// every call returns normally.
        /// </summary>
        private void ForceRecalcCombinationsNow()
        {
            var oldMode = _activeMode;
            var oldComb = _activeCombination;

            _activeMode = AnalysisMode.Combination;

            foreach (var c in _combinations)
            {
                _activeCombination = c;

                double Pn, Pk, Pp;
                List<PointLoadInput> p;
                List<DistLoadInput> u;

                AssembleEffectiveLoadsForAnalysis(out Pn, out Pk, out Pp, out p, out u);
            }

            _activeCombination = oldComb;
            _activeMode = oldMode;
        }

        /// <summary>
        /// Only combinations whose LimitState is Unknown get a state inferred from their name. A
        /// state that was set explicitly is kept, and null entries are skipped.
        /// </summary>
        private void InferUnknownLimitStatesFromName()
        {
            foreach (var c in _combinations)
            {
                if (c == null) continue;

                if (c.LimitState == CombinationLimitState.Unknown)
                    c.LimitState = c.InferLimitStateFromName();
            }
        }

        /// <summary>
        /// Returns without caching if the combination or result is null or there are no node
        /// positions. Otherwise it builds the deflection polyline and the per-span maximum
        /// deflections. The maximum moment is the largest absolute end moment of any element, and
        /// it is 0 when there are no elements. For example, elements with (M1 = -12.4, M2 = 8) and
        /// (M1 = 3, M2 = 15.1) give 15.1.
        /// </summary>
        private void CacheCombinationResult(LoadCombination comb, List<double> spans, double[] nodeX, FemBeam.CoreModel.BeamResult result)
        {
            if (comb == null || result == null || nodeX == null || nodeX.Length == 0)
                return;

            var polyDef = BuildDeflectionPolyline_m(result, nodeX);
            var spanMax = ComputeSpanMaxDeflections_mm(polyDef, spans);

            // Max moment [kNm]
            double maxM = 0.0;
            if (result?.Elements != null)
            {
                for (int e = 0; e < result.Elements.Length; e++)
                {
                    var f = result.Elements[e];
                    double m1 = Math.Abs(f.M1);
                    double m2 = Math.Abs(f.M2);
                    if (m1 > maxM) maxM = m1;
                    if (m2 > maxM) maxM = m2;
                }
            }

            // The entry is keyed by the combination and replaces any earlier entry for it.
            _combDeflCache[comb] = new CachedCombResult
            {
                DeflectionPolyline = polyDef,
                SpanMaxDelta_mm = spanMax,
                MaxMoment_kNm = maxM
            };
        }

        /// <summary>
        /// A case counts as unset only when it has no category and all six factors are exactly
        /// zero. Defaults depend on the load type. Permanent loads get γ 1.35 unfavourable and 1.0
        /// favourable. Imposed loads get 1.5 and 0. Any other type gets the imposed γ values, but
        /// with ψ2 = 0.2. γ for SLS is always 1.0.
        /// </summary>
        private void ApplyDefaultPsiGamma(LoadCase lc)
        {
            if (lc == null) return;

            // Hvis du allerede har valgt en kategori/faktorsett manuelt, ikke overskriv
            if (!string.IsNullOrWhiteSpace(lc.PsiCategory)) return;

            // Hvis verdiene allerede er tallfestet manuelt, ikke overskriv
            if (lc.Psi0 != 0 || lc.Psi1 != 0 || lc.Psi2 != 0 ||
                lc.GammaUlsUnfav != 0 || lc.GammaUlsFav != 0 || lc.GammaSls != 0)
                return;

            // Permanent last: ψ0=ψ1=ψ2=1.0
            if (lc.Type == LoadType.Permanent)
            {
                lc.Psi0 = 1.0;
                lc.Psi1 = 1.0;
                lc.Psi2 = 1.0;
                lc.GammaUlsUnfav = 1.35;
                lc.GammaUlsFav = 1.0;
                lc.GammaSls = 1.0;
                // Setting a category means a later call returns at the first check, so the
                // defaults are applied only once.
                lc.PsiCategory = "Custom / fri";
                return;
            }

            // Nyttelast: ψ0=0.7, ψ1=0.5, ψ2=0.3
            if (lc.Type == LoadType.Imposed)
            {
                lc.Psi0 = 0.7;
                lc.Psi1 = 0.5;
                lc.Psi2 = 0.3;
                lc.GammaUlsUnfav = 1.5;
                lc.GammaUlsFav = 0.0;
                lc.GammaSls = 1.0;
                lc.PsiCategory = "Custom / fri";
                return;
            }

            // Øvrige variable laster: ψ0=0.7, ψ1=0.5, ψ2=0.2
            lc.Psi0 = 0.7;
            lc.Psi1 = 0.5;
            lc.Psi2 = 0.2;
            lc.GammaUlsUnfav = 1.5;
            lc.GammaUlsFav = 0.0;
            lc.GammaSls = 1.0;
            lc.PsiCategory = "Custom / fri";
        }

        /// <summary>
        /// Runs the default logic on every case in _cases. Cases that already have a category or
        /// non-zero factors are left unchanged, and null entries return at once.
        /// </summary>
        private void ApplyDefaultPsiGammaToAllCases()
        {
            foreach (var lc in _cases)
                ApplyDefaultPsiGamma(lc);
        }

    }
}
