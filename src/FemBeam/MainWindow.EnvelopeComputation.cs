/*
 * Keeps the window's dirty flags in step with user edits and builds the min/max envelope curves
 * drawn on the plot canvas. Property and collection change events on tracked items and span
 * profile rows mark the project or design dirty. Span profile edits then queue a background design
 * refresh through EnsureDesignUpToDate, which in manual mode may run the calculation first.
 * EnsureEnvelopesComputed builds the envelopes from per-combination curves, using ULS combinations
 * for moment, shear and reactions and a scoped SLS set for deflection, and stores them in
 * _envCache, which InvalidateEnvelopeCache clears. The deflection scope key ties the cached
 * deflection band to the selected SLS situation and its combination names, so a change of scope
 * forces a rebuild.
 */
using FemBeam.CoreModel;
using FemBeam.Design;
using FemBeam.FrameEngine;
using FemBeam.Import;
using FemBeam.Rendering;
using FemBeam.TemporaryStructures;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading; // DispatcherPriority.Background
using System.IO.IsolatedStorage;
using MWPoint = System.Windows.Point;

namespace FemBeam
{
    public partial class MainWindow : Window, IJointsShearProvider, INotifyPropertyChanged
    {

/// <summary>
/// Any property change on a tracked item marks the project dirty. In manual mode it also flags the
/// shown results as stale, so EnsureDesignUpToDate will recalculate before using them.
/// </summary>
private void DirtyItem_PropertyChanged(object sender, PropertyChangedEventArgs e)

{
    if (_uiInitializing) return;
    if (AutoUpdateCheckBox?.IsChecked != true) _analysisResultsCurrentForManualDisplay = false;
    MarkProjectDirty();
}

/// <summary>
/// Removing the handler before adding it means repeated calls leave exactly one subscription on the
/// collection. Items already in the collection are hooked here, because CollectionChanged only
/// reports later additions.
/// </summary>
private void HookDirtyCollection<T>(ObservableCollection<T> col)
{
    if (col == null) return;
    col.CollectionChanged -= DirtyCollection_CollectionChanged;
    col.CollectionChanged += DirtyCollection_CollectionChanged;

    for (int i = 0; i < col.Count; i++)
        if (col[i] is INotifyPropertyChanged np) HookDirtyItem(np);
}

/// <summary>
/// Mirror of HookDirtyCollection: it detaches the collection handler and every current item that
/// raises property changes.
/// </summary>
private void UnhookDirtyCollection<T>(ObservableCollection<T> col)
{
    if (col == null) return;
    col.CollectionChanged -= DirtyCollection_CollectionChanged;

    for (int i = 0; i < col.Count; i++)
        if (col[i] is INotifyPropertyChanged np) UnhookDirtyItem(np);
}

/// <summary>
/// Item hooks are moved even while the UI is initializing, so items added during setup are tracked
/// later; only the dirty marking is skipped during that phase.
/// </summary>
private void DirtyCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
{
    if (e.OldItems != null)
        foreach (var o in e.OldItems)
            if (o is INotifyPropertyChanged np) UnhookDirtyItem(np);

    if (e.NewItems != null)
        foreach (var o in e.NewItems)
            if (o is INotifyPropertyChanged np) HookDirtyItem(np);

    if (_uiInitializing) return;
    if (AutoUpdateCheckBox?.IsChecked != true) _analysisResultsCurrentForManualDisplay = false;
    MarkProjectDirty();
}

/// <summary>
/// Example: MarkDesignDirty(affectsLtb: true, preserveLtbPass: true) sets only _designDirty and
/// leaves the LTB state and manual result currency untouched. MarkDesignDirty(clearSummary: true)
/// also blanks the three governing-source labels.
/// </summary>
public void MarkDesignDirty(bool affectsLtb = true, bool clearSummary = false, bool preserveLtbPass = false)

{
    _designDirty = true;
    if (clearSummary)
    {
        // The shown governing sources no longer describe the model.
        DesignMEd_Source = string.Empty;
        DesignVEd_Source = string.Empty;
        DesignSls_Source = string.Empty;
    }
    if (affectsLtb && !preserveLtbPass)
    {
        _ltbDirty = true;
        if (AutoUpdateCheckBox?.IsChecked != true) _analysisResultsCurrentForManualDisplay = false;
    }
}

/// <summary>
/// Moves the CollectionChanged subscription from the previously tracked collection to the current
/// SpanProfiles instance, so a replaced collection stops raising events here. Each row present now
/// is then hooked individually.
/// </summary>
private void HookSpanProfilesDirtyTracking()

{
    var src = SpanProfiles;
    if (src == null) return;

    if (_spanProfilesNotify != null)
        _spanProfilesNotify.CollectionChanged -= SpanProfiles_CollectionChanged;

    _spanProfilesNotify = src;

    if (_spanProfilesNotify != null)
        _spanProfilesNotify.CollectionChanged += SpanProfiles_CollectionChanged;

    foreach (var r in src)
        HookSpanProfileRow(r);
}

/// <summary>
/// The `as` cast passes null for any item that is not a SpanProfileRow. Adding or removing a row
/// always counts as an LTB-affecting change.
/// </summary>
private void SpanProfiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
{
    if (e.OldItems != null) foreach (var o in e.OldItems) UnhookSpanProfileRow(o as SpanProfileRow);
    if (e.NewItems != null) foreach (var o in e.NewItems) HookSpanProfileRow(o as SpanProfileRow);
    MarkDesignDirty(affectsLtb: true);
}


/// <summary>
/// The update is posted at Background priority, so it runs after the current input and binding work
/// has finished rather than inside the row's change notification.
/// </summary>
private void SpanProfileRow_DesignInputsChanged(bool affectsLtb)
{
    // Do not auto-update while initializing, loading a project, or performing bulk changes.
    if (!IsLoaded) return;
    if (_uiInitializing || _isApplyingProjectSnapshot || _suppressDesignAutoUpdate) return;
    if (_bulkApplyingSpanProfiles) return;

    Dispatcher.BeginInvoke(new Action(() =>
    {
        MarkDesignDirty(affectsLtb);
        EnsureDesignUpToDate();
    }), DispatcherPriority.Background);
}
/// <summary>
/// Nothing happens while a snapshot is being applied, while updates are suppressed, or when neither
/// the design nor the LTB state is dirty.
/// </summary>
public void EnsureDesignUpToDate(bool allowDiagrams = false)
{
    if (_isApplyingProjectSnapshot || _suppressDesignAutoUpdate) return;
    if (!_designDirty && !_ltbDirty) return;

    bool auto = AutoUpdateCheckBox?.IsChecked == true;

    if (!auto)
    {
        // In manual mode the design needs current analysis results, so the calculation is run
        // first; if it still leaves no current results, the design update is abandoned.
        if (_lastResult == null || !_analysisResultsCurrentForManualDisplay)
        {
            CalculateButton_Click(this, new RoutedEventArgs());
            if (_lastResult == null || !_analysisResultsCurrentForManualDisplay) return;
        }
    }

    if (!auto && _ltbDirty)
    {
        // The pending flag is set before queuing and cleared again if queuing throws, so it never
        // stays set for a refresh that was not scheduled.
        _ltbRefreshPending = true;
        try { QueueEnsureAdvancedDesignLtbLive(true); }
        catch { _ltbRefreshPending = false; }
    }

    // Diagrams are always allowed in manual mode; in auto mode only when the caller asks.
    PerformDesignUpdate(allowDiagrams: allowDiagrams || !auto);
}


/// <summary>
/// Each of the three toggles stores its flag and redraws; RedrawPlot decides which envelope, if
/// any, is shown.
/// </summary>
private void ShowEnvDeflCheck_Changed(object sender, RoutedEventArgs e) { _showEnvDefl = (sender as CheckBox)?.IsChecked == true; RedrawPlot(); }
        private void ShowEnvShearCheck_Changed(object sender, RoutedEventArgs e) { _showEnvShear = (sender as CheckBox)?.IsChecked == true; RedrawPlot(); }
        private void ShowEnvMomentCheck_Changed(object sender, RoutedEventArgs e) { _showEnvMoment = (sender as CheckBox)?.IsChecked == true; RedrawPlot(); }

        /// <summary>
        /// Drops both cached envelope objects and switches off all four renderer envelopes so no
        /// stale band stays drawn. Renderer exceptions are swallowed, so invalidation itself cannot
        /// fail.
        /// </summary>
        private void InvalidateEnvelopeCache()
        {
            _envCache = null;
            _env = null;
            try
            {
                _renderer?.SetMomentEnvelope(false, null, null, null);
                _renderer?.SetShearEnvelope(false, null, null, null);
                _renderer?.SetDeflEnvelope(false, null, null, null);
                _renderer?.SetReactionEnvelope(false, null, null, null, null, null);
            }
            catch { }
        }

        private void ResetDeflectionEnvelopeSlsScopeForCurrentSituation()
        {
            // Until CalculateButton_Click provides the filtered SLS combinations for the
            // selected situation, avoid mixing envelopes from different SLS situations.
            _deflectionEnvelopeSlsCombinationNames = null;
            // Gives a key of the form "SLS:<situation>" with no names, which differs from any key
            // built from design names and so does not match a cache built for a specific name set.
            _deflectionEnvelopeSlsScopeKey = "SLS:" + SlsSituation.ToString();
        }

        /// <summary>
        /// Called with the SLS combinations the design step selected for the current situation;
        /// blank names and null entries are ignored, and names are trimmed and compared
        /// case-insensitively.
        /// </summary>
        private void SetDeflectionEnvelopeSlsScopeFromDesign(IEnumerable<LoadCombination> filteredSlsCombinations)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (filteredSlsCombinations != null)
            {
                foreach (var c in filteredSlsCombinations)
                {
                    if (c == null) continue;
                    if (string.IsNullOrWhiteSpace(c.Name)) continue;
                    names.Add(c.Name.Trim());
                }
            }

            // Names are sorted case-insensitively so the key does not depend on input order.
            // Example: Frequent with names "SLS2" and "sls1" gives "SLS:Frequent:sls1|SLS2".
            string newKey = "SLS:" + SlsSituation.ToString() + ":" + string.Join("|", names.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            bool changed = !string.Equals(_deflectionEnvelopeSlsScopeKey, newKey, StringComparison.Ordinal);

            _deflectionEnvelopeSlsScopeKey = newKey;
            // An empty name set is stored as null, which makes ApplyDeflectionEnvelopeSlsScope
            // fall back to classifying combinations by situation.
            _deflectionEnvelopeSlsCombinationNames = names.Count > 0 ? names : null;

            // Important: only invalidate when the SCOPE actually changes.
            // Auto-update calls this method often; invalidating every time makes the envelope random
            // because the app may then fall back to "all SLS combinations".
            if (!changed) return;

            InvalidateEnvelopeCache();

            // The envelope is only redrawn immediately when the envelope view is switched on.
            if (ShowEnvelopeCheck != null && ShowEnvelopeCheck.IsChecked == true)
                RedrawEnvelopeOrNormal();
        }

        /// <summary>
        /// Falls back to the same "SLS:&lt;situation&gt;" form
        /// ResetDeflectionEnvelopeSlsScopeForCurrentSituation writes, so the cache comparison in
        /// EnsureEnvelopesComputed always has a key.
        /// </summary>
        private string CurrentDeflectionEnvelopeSlsScopeKey()
        {
            if (!string.IsNullOrWhiteSpace(_deflectionEnvelopeSlsScopeKey))
                return _deflectionEnvelopeSlsScopeKey;

            return "SLS:" + SlsSituation.ToString();
        }

        // Defensive scope filter for the deflection envelope.
        // If specific combination names were registered, use them.
        // Otherwise classify the remaining SLS combinations by the situation selected in the UI.
        private List<LoadCombination> ApplyDeflectionEnvelopeSlsScope(List<LoadCombination> sls)
        {
            // Null entries are removed first, so every later step can read c.Name and c.Factors
            // without null checks on the combination.
            List<LoadCombination> normalized = (sls ?? new List<LoadCombination>())
                .Where(c => c != null)
                .ToList();

            if (normalized.Count == 0) return normalized;

            // Registered names win, but only if at least one supplied combination matches;
            // otherwise the code continues to classification instead of returning an empty list.
            if (_deflectionEnvelopeSlsCombinationNames != null && _deflectionEnvelopeSlsCombinationNames.Count > 0)
            {
                var byName = normalized
                    .Where(c => !string.IsNullOrWhiteSpace(c.Name) && _deflectionEnvelopeSlsCombinationNames.Contains(c.Name.Trim()))
                    .ToList();
                if (byName.Count > 0) return byName;
            }

            // anyClassified separates "metadata exists but nothing matches the selected situation"
            // (empty result) from "no combination could be classified" (all combinations
            // returned).
            var classified = new List<LoadCombination>();
            bool anyClassified = false;

            foreach (var c in normalized)
            {
                var situation = TryClassifySlsSituation(c);
                if (!situation.HasValue) continue;

                anyClassified = true;
                if (situation.Value == SlsSituation)
                    classified.Add(c);
            }

            if (classified.Count > 0) return classified;
            if (anyClassified) return classified; // Means no combination belongs to the selected SLS situation.

            // Fallback when metadata is unavailable: use all supplied SLS combinations.
            return normalized;
        }

        /// <summary>
        /// Classification runs in three stages: situation-like properties, then the name, then a
        /// factor heuristic that can only yield Characteristic. Null means the combination could
        /// not be classified.
        /// </summary>
        private SlsDeflectionSituation? TryClassifySlsSituation(LoadCombination c)
        {
            if (c == null) return null;

            // Property text is tried before the name so explicit metadata takes precedence over
            // naming conventions.
            var situation = TryClassifySlsSituationText(ReadCombinationSituationText(c, includeName: false));
            if (situation.HasValue) return situation;

            var nameFallback = TryClassifySlsSituationText(ReadCombinationSituationText(c, includeName: true));
            if (nameFallback.HasValue) return nameFallback;

            // Example: factors {G1: 1.35, Q1: 1.0} have a variable factor of at least 0.95, so the
            // combination is treated as Characteristic; {G1: 1.0, Q1: 0.3} falls through to null.
            if (HasFullLeadingVariableFactor(c))
                return SlsDeflectionSituation.Characteristic;

            return null;
        }

        /// <summary>
        /// Reads properties by name through reflection, so any combination type exposing one of
        /// these properties contributes text. Missing properties, null values and getter exceptions
        /// are skipped, and values are joined with spaces.
        /// </summary>
        private static string ReadCombinationSituationText(LoadCombination c, bool includeName)
        {
            if (c == null) return string.Empty;

            var parts = new List<string>();
            var type = c.GetType();
            var propertyNames = includeName
                ? new[] { "Name" }
                : new[] {
                    "DesignSituation", "SlsSituation", "ServiceabilitySituation",
                    "CombinationSituation", "Situation", "SituationKind",
                    "CombinationKind", "CombinationType", "Kind", "Type",
                    "Category"
                };

            foreach (var propName in propertyNames)
            {
                try
                {
                    var prop = type.GetProperty(propName);
                    if (prop == null) continue;

                    var value = prop.GetValue(c, null);
                    if (value == null) continue;

                    parts.Add(value.ToString());
                }
                catch
                {
                }
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// The order of the tests matters: quasi-permanent markers are checked first, then
        /// frequent, then characteristic, and the first match wins.
        /// </summary>
        private static SlsDeflectionSituation? TryClassifySlsSituationText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Lowercasing and removing spaces, hyphens and underscores lets variants match one
            // pattern. Example: "SLS Quasi-permanent" becomes "slsquasipermanent", which contains
            // "quasi" and gives QuasiPermanent.
            string s = text.ToLowerInvariant()
                .Replace(" ", "")
                .Replace("-", "")
                .Replace("_", "");

            if (s.Contains("quasipermanent") || s.Contains("quasiperm") || s.Contains("quasi")
                || s.Contains("slsquasi") || s.Contains("psi2") || s.Contains("ψ2"))
                return SlsDeflectionSituation.QuasiPermanent;

            if (s.Contains("frequent") || s.Contains("freq") || s.Contains("slsfrequent")
                || s.Contains("psi1") || s.Contains("ψ1"))
                return SlsDeflectionSituation.Frequent;

            if (s.Contains("characteristic") || s.Contains("char") || s.Contains("rare")
                || s.Contains("slsrare") || s.Contains("psi0") || s.Contains("ψ0"))
                return SlsDeflectionSituation.Characteristic;

            return null;
        }

        /// <summary>
        /// Returns true as soon as any non-permanent factor reaches magnitude 0.95; permanent keys
        /// and an empty factor map never qualify.
        /// </summary>
        private static bool HasFullLeadingVariableFactor(LoadCombination c)
        {
            if (c == null || c.Factors == null || c.Factors.Count == 0) return false;

            foreach (var kv in c.Factors)
            {
                string key = kv.Key ?? string.Empty;
                if (IsPermanentLoadCaseKey(key)) continue;
                if (Math.Abs(kv.Value) >= 0.95)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A key counts as permanent if it starts with G or D, or contains "dead" or "permanent",
        /// ignoring case. Example: "G1" and "DeadLoad" are permanent, "Q1" is not.
        /// </summary>
        private static bool IsPermanentLoadCaseKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            string k = key.Trim();
            return k.StartsWith("G", StringComparison.OrdinalIgnoreCase)
                || k.StartsWith("D", StringComparison.OrdinalIgnoreCase)
                || k.IndexOf("dead", StringComparison.OrdinalIgnoreCase) >= 0
                || k.IndexOf("permanent", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Redibuja el caso normal (Analysis) o el envolvente según el estado de los checkboxes.</summary>
        private void RedrawPlot()
        {
            // Envelopes are only considered when at least one envelope toggle is on; otherwise the
            // normal analysis plot is drawn.
            if (_showEnvDefl || _showEnvShear || _showEnvMoment)
            {
                if (EnsureEnvelopesComputed())
                {
                    PlotCanvas.Children.Clear();
                    // Priority is deflection, then shear, then moment. A selected band with no
                    // data lets the next selected band draw instead.
                    if (_showEnvDefl && _envCache?.Xw != null) { DrawEnvelopeOnCanvas(PlotCanvas, _envCache.Xw, _envCache.Wmin, _envCache.Wmax, "Envelope – Deflection w(x)", "m"); return; }
                    else if (_showEnvShear && _envCache?.Xv != null) { DrawEnvelopeOnCanvas(PlotCanvas, _envCache.Xv, _envCache.Vmin, _envCache.Vmax, "Envelope – Shear V(x)", "kN"); return; }
                    else if (_showEnvMoment && _envCache?.Xm != null) { DrawEnvelopeOnCanvas(PlotCanvas, _envCache.Xm, _envCache.Mmin, _envCache.Mmax, "Envelope – Moment M(x)", "kN·m"); return; }
                }
            }
            // Reached when no toggle is on, when the envelopes could not be computed, or when no
            // selected band has data.
            Redraw(false);
        }

        /// <summary>
        /// Garantiza que en la caché están presentes las curvas envolventes
        /// (Momento, Cortante, Flecha, Reacciones) usando las combinaciones ULS y SLS.
        /// </summary>
        private bool EnsureEnvelopesComputed()
        {
            // ----- helpers locales para identificar LS -----
            string GetLS(LoadCombination c)
            {
                // Returns the text of a LimitState or LimitStateKind property found by reflection,
                // with an enum value reduced to its name. Null means the type has no such
                // property, the value is null, or reading it threw.
                if (c == null) return null;
                try
                {
                    var t = c.GetType();

                    // Nombre de propiedad compatible con versiones existentes
                    // 1) 'LimitState' como string o como enum
                    var pLS = t.GetProperty("LimitState") ?? t.GetProperty("LimitStateKind");
                    if (pLS != null)
                    {
                        var val = pLS.GetValue(c, null);
                        if (val == null) return null;
                        if (val is string s) return s;            // si ya es texto
                        return val.ToString();                    // si es enum → nombre
                    }
                }
                catch { }
                return null;
            }
            bool HasULS(LoadCombination c)
            {
                var ls = GetLS(c);
                // When limit-state text exists it alone decides; the name is only consulted when
                // that text is null or empty.
                if (!string.IsNullOrEmpty(ls))
                    return ls.IndexOf("ULS", StringComparison.OrdinalIgnoreCase) >= 0;

                // Fallback por nombre si no hay LS
                var name = c?.Name ?? "";
                return name.IndexOf("ULS", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // Same rule as HasULS, matching "SLS" instead.
            bool HasSLS(LoadCombination c)
            {
                var ls = GetLS(c);
                if (!string.IsNullOrEmpty(ls))
                    return ls.IndexOf("SLS", StringComparison.OrdinalIgnoreCase) >= 0;

                var name = c?.Name ?? "";
                return name.IndexOf("SLS", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // Asegura que todas las curvas comparten exactamente el mismo X;
            // si no, se interpolan al X global (de la primera curva).
            List<CombinationCurve> NormalizeXGrid(List<CombinationCurve> curves)
            {
                // The first curve's X is the reference grid. Curves are left unchanged when the
                // list is empty or the reference has fewer than two points.
                if (curves == null || curves.Count == 0) return curves;
                var gp = curves[0].X;
                if (gp == null || gp.Length < 2) return curves;

                // Grids count as the same only if every curve has the same length and each
                // coordinate is within 1e-6 of the reference.
                bool same = true;
                for (int i = 1; i < curves.Count; i++)
                {
                    var xi = curves[i].X;
                    if (xi == null || xi.Length != gp.Length) { same = false; break; }
                    for (int j = 0; j < gp.Length; j++)
                        if (Math.Abs(xi[j] - gp[j]) > 1e-6) { same = false; break; }
                    if (!same) break;
                }
                if (same) return curves;

                // interpolar M (o V/δ) de cada curva al X global
                for (int i = 0; i < curves.Count; i++)
                {
                    // Only X and M are rewritten, and curves with null X or M keep their own grid;
                    // the method is applied separately to moment, shear and deflection lists.
                    var ci = curves[i];
                    if (ci == null || ci.X == null || ci.M == null) continue;

                    var mOut = new double[gp.Length];
                    for (int j = 0; j < gp.Length; j++)
                        mOut[j] = InterpLinear(ci.X, ci.M, gp[j]);

                    ci.X = gp;
                    ci.M = mOut;
                }
                return curves;
            }

            // interpolación lineal simple
            double InterpLinear(double[] x, double[] y, double xv)
            {
                // Returns 0 for missing or mismatched arrays or fewer than two points, and clamps
                // to the end values outside the range.
                if (x == null || y == null || x.Length < 2 || y.Length != x.Length) return 0;

                if (xv <= x[0]) return y[0];
                int n = x.Length;
                if (xv >= x[n - 1]) return y[n - 1];

                // Example: x = [0, 2, 4], y = [0, 10, 30], xv = 3 falls in segment 1 with t = 0.5,
                // giving 10 + 0.5 × 20 = 20.
                for (int i = 0; i < n - 1; i++)
                {
                    double x0 = x[i], x1 = x[i + 1];
                    if (xv >= x0 && xv <= x1)
                    {
                        // A zero-length segment gives t = 0 so the division cannot produce
                        // infinity or NaN.
                        double t = (Math.Abs(x1 - x0) < 1e-12) ? 0 : (xv - x0) / (x1 - x0);
                        return y[i] + t * (y[i + 1] - y[i]);
                    }
                }

                return y[n - 1];
            }

            try
            {
                // The key is read once and stored in the new cache, so a later call can tell
                // whether the cached deflection band belongs to the same SLS scope.
                var requiredDeflScopeKey = CurrentDeflectionEnvelopeSlsScopeKey();

                // Si la caché ya trae algo para el mismo alcance SLS, se reutiliza
                if (_envCache != null)
                {
                    // A cache with a matching key is reused if any one of the four bands holds
                    // data; one with at least two X points for a curve band, or one node for
                    // reactions.
                    bool sameDeflScope = string.Equals(_envCache.DeflectionSlsScopeKey, requiredDeflScopeKey, StringComparison.Ordinal);
                    bool hasM = _envCache.Xm != null && _envCache.Mmin != null && _envCache.Mmax != null && _envCache.Xm.Length > 1;
                    bool hasV = _envCache.Xv != null && _envCache.Vmin != null && _envCache.Vmax != null && _envCache.Xv.Length > 1;
                    bool hasW = _envCache.Xw != null && _envCache.Wmin != null && _envCache.Wmax != null && _envCache.Xw.Length > 1;
                    bool hasR = _envCache.RnodeIdx != null && _envCache.Rmin != null && _envCache.Rmax != null && _envCache.RnodeIdx.Length > 0;

                    // IMPORTANT: deflection envelopes depend on the selected SLS situation.
                    // Moment/shear/reaction caches can be reused, but deflection must be rebuilt
                    // when the situation/scope changes. Otherwise switching Charac/Frequent/Quasi
                    // can leave the previous deflection envelope in the shared cache and the plot
                    // may repeat the same diagram.
                    if (sameDeflScope && (hasM || hasV || hasW || hasR)) return true;

                    _envCache = null; // no hay datos o cambió el alcance SLS; recalculamos todo
                }

                // ULS para M y V; SLS para δ
                var combs = (_combinations ?? Enumerable.Empty<LoadCombination>())
                            .Where(c => !IsEnvelope(c)).ToList();
                // Envelope combinations are excluded, so an envelope is never built from another
                // envelope; with nothing left no cache is stored.
                if (combs.Count == 0)
                {
                    _envCache = null;
                    return false;
                }

                var ulsCombs = combs.Where(HasULS).ToList();
                var slsCombs = combs.Where(HasSLS).ToList();
                // Without identifiable ULS combinations, every combination feeds moment, shear and
                // reactions.
                if (ulsCombs.Count == 0) ulsCombs = combs; // último recurso

                // M por combinación (ULS)
                List<CombinationCurve> curvesM = new List<CombinationCurve>();
                // A failed or null moment result becomes an empty list, so the band is simply
                // absent rather than failing the whole build.
                if (!TryGetNodeMomentsPerCombination(ulsCombs, out curvesM) || curvesM == null)
                    curvesM = new List<CombinationCurve>();

                // V por combinación (ULS)
                List<CombinationCurve> curvesV = new List<CombinationCurve>();
                if (ulsCombs.Count > 0) TryGetNodeShearsPerCombination(ulsCombs, out curvesV);

                // δ por combinación (SLS) — define QUÉ combinaciones alimentan la envolvente de flecha
                List<CombinationCurve> curvesW = new List<CombinationCurve>();
                // The deflection set can be empty even with SLS combinations present, when
                // classified combinations exist but none matches the selected situation; no
                // deflection band is built then.
                var deflCombs = ApplyDeflectionEnvelopeSlsScope(slsCombs);
                // Only when there are no SLS combinations at all does deflection fall back to the
                // ULS set, or to all combinations.
                if (deflCombs.Count == 0 && slsCombs.Count == 0)
                    deflCombs = ulsCombs.Count > 0 ? ulsCombs : combs;
                if (deflCombs.Count > 0)
                    TryGetNodeDeflectionsPerCombination(deflCombs, out curvesW);

                // Normaliza X en cada tipo por separado
                curvesM = NormalizeXGrid(curvesM);
                // Shear and deflection curves are normalized on their own grids, independent of
                // the moment grid.
                curvesV = NormalizeXGrid(curvesV);
                curvesW = NormalizeXGrid(curvesW);

                // ---------- Volcado al caché (cada banda guarda su propio X) ----------
                var env = new EnvelopeCache();
                // Each band is stored only when it has curves and BuildEnvelopeFromCurves
                // succeeds, so a band's X array is null exactly when that band is missing.
                env.DeflectionSlsScopeKey = requiredDeflScopeKey;

                if (curvesM.Count > 0 && BuildEnvelopeFromCurves(curvesM, out var xm, out var mmin, out var mmax, out var mminComb, out var mmaxComb))
                {
                    env.Xm = xm; env.Mmin = mmin; env.Mmax = mmax; env.MminComb = mminComb; env.MmaxComb = mmaxComb;
                }

                if (curvesV.Count > 0 && BuildEnvelopeFromCurves(curvesV, out var xv, out var vmin, out var vmax, out var vminComb, out var vmaxComb))
                {
                    env.Xv = xv; env.Vmin = vmin; env.Vmax = vmax; env.VminComb = vminComb; env.VmaxComb = vmaxComb;
                }

                if (curvesW.Count > 0 && BuildEnvelopeFromCurves(curvesW, out var xw, out var wmin, out var wmax, out var wminComb, out var wmaxComb))
                {
                    env.Xw = xw; env.Wmin = wmin; env.Wmax = wmax; env.WminComb = wminComb; env.WmaxComb = wmaxComb;
                }

                // ---------- Reacciones envolventes por nodo (solo ULS) ----------

                try
                {
                    // Reaction failures are caught here so moment, shear and deflection bands are
                    // still cached when the reaction envelope cannot be built.
                    var reactionEnvSource = (ulsCombs != null && ulsCombs.Count > 0) ? ulsCombs : combs;
                    if (BuildReactionEnvelopeFromCombinations(reactionEnvSource, out var rIdx, out var rMin, out var rMax, out var rMSP, out var rMSN))
                    {
                        env.RnodeIdx = rIdx;
                        env.Rmin = rMin;
                        env.Rmax = rMax;
                        env.MRmin = rMSP;
                        env.MRmax = rMSN;
                    }
                }
                catch { }
                _envCache = env;

                // The result is true if at least one band or any reaction node was stored; the
                // cache is assigned even when it is empty.
                bool hasAny =
                    (_envCache.Xm != null) ||
                    (_envCache.Xv != null) ||
                    (_envCache.Xw != null) ||
                    (_envCache.RnodeIdx != null && _envCache.RnodeIdx.Length > 0);

                return hasAny;
            }
            catch
            {
                // Any exception in the build leaves no cache, so the next call starts from
                // scratch.
                _envCache = null;
                return false;
            }
        }

        /// <summary>
        /// Calcula una curva de deflexión por combinación. No rellena nada: si una combinación falla, se omite.
        /// </summary>
        private void TryGetNodeDeflectionsPerCombination(IEnumerable<LoadCombination> combs, out List<CombinationCurve> curves)
        {
            // The output list is created before any early return, so callers always receive a
            // non-null list.
            curves = new List<CombinationCurve>();

            // Without span lengths no model can be solved, so no curves are produced.
            var spans = GetSpanLengths();
            if (spans == null || spans.Count == 0 || combs == null) return;

            foreach (var c in combs)
            {
                // Multiplicadores de casos de la combinación
                var mult = BuildCaseMultFromCombination(c);
                // Combinations without a multiplier map or whose solve fails are skipped, so the
                // list can hold fewer curves than combinations.
                if (mult == null) continue;

                BeamResult r;
                if (!SolveWithCaseMultipliers(mult, out r)) continue;

                // Each curve's X is the node positions of that solve, so curves from different
                // combinations may sit on different grids until NormalizeXGrid aligns them.
                if (r?.NodeX != null && r.D != null)
                {
                    // r.NodeX = nodos; r.D = desplazamientos nodales en DOFs: [v0, θ0, v1, θ1, ...]
                    int n = r.NodeX.Length;
                    var xs = new double[n];
                    var ys = new double[n];

                    for (int i = 0; i < n; i++)
                    {
                        xs[i] = r.NodeX[i];
                        // With two DOFs per node, the vertical displacement of node i sits at
                        // index 2i. Example: node 3 reads D[6].
                        ys[i] = r.D[i * 2]; // desplazamiento vertical en el nodo i
                    }

                    curves.Add(new CombinationCurve(c.Name, xs, ys));
                }
            }
        }
    }
}
