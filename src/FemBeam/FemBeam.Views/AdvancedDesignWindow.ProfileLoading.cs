/*
 * Gathers the steel profiles the advanced design window can offer by reading collections from the
 * main window object `_mw` through reflection, and restores per-span lateral-torsional buckling
 * inputs from a cache. Profiles are read first from a fixed list of named properties. A scan of
 * every property and field follows when nothing was found or nothing looks custom. The collected
 * items are then de-duplicated and sorted into ProfileOptions. The reflection helpers turn every
 * failure into null, zero or a default instead of throwing. RestoreFromCache matches cached
 * profile overrides against ProfileOptions by number, so it depends on ProfileOptions being loaded
 * first; with an empty list, every cached override falls back to the main window's current
 * profile.
 */
using FemBeam.BeamGeometry;
using FemBeam.TemporaryStructures;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZennoDor.SectionLibrary;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

namespace FemBeam.Views
{
    public partial class AdvancedDesignWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Items from every source are appended, so the same profile often arrives several times
        /// and is collapsed only at the end.
        /// </summary>
        private void LoadProfileOptionsFromMainWindow()
        {
            ProfileOptions.Clear();

            // A property that is missing, whose getter throws, or that is not enumerable comes
            // back as null and is ignored by AddProfilesFromCandidate.
            AddProfilesFromCandidate(TryGetEnumerableProp(_mw, "SteelProfiles"));
            AddProfilesFromCandidate(TryGetEnumerableProp(_mw, "CustomSteelProfiles"));
            AddProfilesFromCandidate(TryGetEnumerableProp(_mw, "AllSteelProfiles"));
            AddProfilesFromCandidate(TryGetEnumerableProp(_mw, "Profiles"));
            AddProfilesFromCandidate(TryGetEnumerableProp(_mw, "AllProfiles"));
            AddProfilesFromCandidate(TryGetEnumerableProp(_mw, "DesignProfiles"));
            AddProfilesFromCandidate(TryGetEnumerableProp(_mw, "AllDesignProfiles"));

            // These are read as plain objects so that a collection view can be unwrapped to its
            // source collection.
            AddProfilesFromCandidate(TryGetProp(_mw, "DesignProfilesView"));
            AddProfilesFromCandidate(TryGetProp(_mw, "SteelProfilesView"));
            AddProfilesFromCandidate(TryGetProp(_mw, "ProfilesView"));

            // The scan also runs when every profile found has a positive Profilnr and no HATT or
            // CUSTOM name, that is, when only numbered catalogue entries turned up.
            if (ProfileOptions.Count == 0 || !ContainsAnyLikelyCustom(ProfileOptions))
            {
                AddProfilesByReflectionScan(_mw);
            }

            // The fallback is added only when all sources, including the scan, yielded nothing.
            SteelProfile fallback = GetGlobalProfileFallback();
            if (ProfileOptions.Count == 0 && fallback != null)
                ProfileOptions.Add(fallback);

            // The first item for each key wins, with keys compared ignoring case, so source order
            // decides which instance survives. For example, if SteelProfiles and AllProfiles both
            // hold a profile numbered 12, the SteelProfiles instance is kept.
            var distinctList = ProfileOptions
                .Where(p => p != null)
                .GroupBy(p => GetProfileDedupKey(p), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // Profiles with Profilnr of zero or below are ranked as int.MaxValue, so they sort
            // after all numbered ones. With numbers 5, 0 and 3 the order is 3, 5, then the
            // unnumbered one; equal ranks are ordered by display name.
            distinctList = distinctList
                .OrderBy(p => p.Profilnr > 0 ? p.Profilnr : int.MaxValue)
                .ThenBy(p => SafeProfileName(p), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The existing collection is refilled rather than replaced, so anything holding this
            // instance sees the sorted result.
            ProfileOptions.Clear();
            for (int i = 0; i < distinctList.Count; i++)
                ProfileOptions.Add(distinctList[i]);
        }

        /// <summary>
        /// Returns true on the first non-null item that has a non-positive Profilnr, or whose
        /// Profile, or Series when Profile is null, contains HATT or CUSTOM in any case. Because
        /// `??` only skips null, an empty Profile is tested as is and Series is not consulted.
        /// </summary>
        private static bool ContainsAnyLikelyCustom(IEnumerable<SteelProfile> items)
        {
            if (items == null) return false;

            foreach (var p in items)
            {
                if (p == null) continue;
                if (p.Profilnr <= 0) return true;

                var name = (p.Profile ?? p.Series ?? "").ToUpperInvariant();
                if (name.Contains("HATT") || name.Contains("CUSTOM")) return true;
            }
            return false;
        }

        /// <summary>
        /// Numbered profiles are keyed as "ID:" plus the number. Others are keyed as "NM:" plus the
        /// trimmed Profile, or Series when Profile is blank. Two unnumbered profiles with the same
        /// name therefore collapse into one, and so do all unnumbered profiles whose names are both
        /// blank.
        /// </summary>
        private static string GetProfileDedupKey(SteelProfile p)
        {
            if (p == null) return "";
            if (p.Profilnr > 0)
                return "ID:" + p.Profilnr.ToString(System.Globalization.CultureInfo.InvariantCulture);

            var name = SafeProfileName(p);
            var series = (p.Series ?? "").Trim();
            var profile = (p.Profile ?? "").Trim();
            return "NM:" + (string.IsNullOrWhiteSpace(profile) ? series : profile);
        }

        /// <summary>
        /// A collection view contributes its SourceCollection, which is the underlying data without
        /// the view's filtering or sorting. Any other non-string enumerable is read directly, and
        /// anything else is ignored.
        /// </summary>
        private void AddProfilesFromCandidate(object candidate)
        {
            if (candidate == null) return;

            var view = candidate as System.ComponentModel.ICollectionView;
            if (view != null)
            {
                var src = view.SourceCollection as System.Collections.IEnumerable;
                if (src != null) AddProfilesFromEnumerable(src);
                return;
            }

            var en = candidate as System.Collections.IEnumerable;
            // Strings are excluded because a string is an enumerable of characters.
            if (en != null && !(candidate is string))
            {
                AddProfilesFromEnumerable(en);
                return;
            }
        }

        /// <summary>
        /// Only SteelProfile instances are added. Other items are skipped, and no duplicate check
        /// happens here.
        /// </summary>
        private void AddProfilesFromEnumerable(System.Collections.IEnumerable en)
        {
            if (en == null) return;

            foreach (var o in en)
            {
                var sp = o as SteelProfile;
                if (sp != null) ProfileOptions.Add(sp);
            }
        }

        /// <summary>
        /// Reads every public and non-public instance property, then every field. Collection views
        /// are accepted as they are, while other enumerables are accepted only if
        /// EnumerableLooksLikeSteelProfiles finds a profile among their first items. Each member is
        /// read inside its own try, so a throwing getter skips only that member.
        /// </summary>
        private void AddProfilesByReflectionScan(object mw)
        {
            if (mw == null) return;

            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            try
            {
                var type = mw.GetType();

                foreach (var pi in type.GetProperties(flags))
                {
                    if (pi == null) continue;
                    if (!pi.CanRead) continue;
                    // Indexers need arguments to read, so they are skipped.
                    if (pi.GetIndexParameters().Length != 0) continue;

                    object val = null;
                    try { val = pi.GetValue(mw, null); } catch { continue; }
                    if (val == null) continue;

                    // Views are not pre-checked, since AddProfilesFromEnumerable discards
                    // non-profile items anyway.
                    if (val is System.ComponentModel.ICollectionView)
                    {
                        AddProfilesFromCandidate(val);
                        continue;
                    }

                    var en = val as System.Collections.IEnumerable;
                    if (en != null && !(val is string))
                    {
                        if (EnumerableLooksLikeSteelProfiles(en))
                            AddProfilesFromEnumerable(en);
                    }
                }
            }
            catch
            {
            }

            // Fields get a separate try, so a failure in the property pass does not prevent this
            // one. Non-public fields include backing fields that may hold the same collections as
            // the properties above, and the dedup step removes the resulting repeats.
            try
            {
                var type = mw.GetType();

                foreach (var fi in type.GetFields(flags))
                {
                    if (fi == null) continue;

                    object val = null;
                    try { val = fi.GetValue(mw); } catch { continue; }
                    if (val == null) continue;

                    if (val is System.ComponentModel.ICollectionView)
                    {
                        AddProfilesFromCandidate(val);
                        continue;
                    }

                    var en = val as System.Collections.IEnumerable;
                    if (en != null && !(val is string))
                    {
                        if (EnumerableLooksLikeSteelProfiles(en))
                            AddProfilesFromEnumerable(en);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Examines at most six items, because the counter is tested after it is incremented. Five
        /// nulls followed by a SteelProfile brings the count to 5, which does not stop the loop, so
        /// the sixth item is checked and the result is true. An empty collection returns false.
        /// </summary>
        private static bool EnumerableLooksLikeSteelProfiles(System.Collections.IEnumerable en)
        {
            if (en == null) return false;

            int checkedCount = 0;
            foreach (var o in en)
            {
                if (o == null)
                {
                    checkedCount++;
                    if (checkedCount > 5) break;
                    continue;
                }

                if (o is SteelProfile) return true;

                checkedCount++;
                if (checkedCount > 5) break;
            }
            return false;
        }

        /// <summary>
        /// Looks up by number first, and only when one is given. It then looks up by trimmed
        /// display name, ignoring case. The first match in ProfileOptions order is returned, or
        /// null when neither lookup matches.
        /// </summary>
        private SteelProfile FindProfileByIdOrName(int? profilnr, string profileName)
        {
            if (profilnr.HasValue)
            {
                var byId = ProfileOptions.FirstOrDefault(pp => pp != null && pp.Profilnr == profilnr.Value);
                if (byId != null) return byId;
            }

            if (!string.IsNullOrWhiteSpace(profileName))
            {
                var n = profileName.Trim();
                var byName = ProfileOptions.FirstOrDefault(pp =>
                {
                    if (pp == null) return false;
                    var nm = SafeProfileName(pp);
                    return string.Equals(nm?.Trim(), n, StringComparison.OrdinalIgnoreCase);
                });
                if (byName != null) return byName;
            }

            return null;
        }

        /// <summary>
        /// ActiveSpanProfile wins over SelectedProfileDesign. A value of any other type counts as
        /// absent.
        /// </summary>
        private SteelProfile GetGlobalProfileFallback()
        {
            try
            {
                var obj = TryGetProp(_mw, "ActiveSpanProfile") as SteelProfile;
                if (obj != null) return obj;
            }
            catch { }

            try
            {
                var obj = TryGetProp(_mw, "SelectedProfileDesign") as SteelProfile;
                if (obj != null) return obj;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// A null obj makes GetType throw, which is caught, so the result is null. The lookup
        /// includes non-public instance properties.
        /// </summary>
        private static System.Collections.IEnumerable TryGetEnumerableProp(object obj, string propName)
        {
            try
            {
                var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi == null) return null;
                return pi.GetValue(obj, null) as System.Collections.IEnumerable;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same lookup as TryGetEnumerableProp, but the raw value is returned whatever its type.
        /// </summary>
        private static object TryGetProp(object obj, string propName)
        {
            try
            {
                var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi == null) return null;
                return pi.GetValue(obj, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every failure returns 0.0, so callers cannot tell a missing value from a real zero.
        /// double, float and int values are cast directly. Anything else goes through its invariant
        /// string and NumberStyles.Any, so the string "2.1e8" yields 210000000.
        /// </summary>
        private static double TryGetDouble(object obj, string propName)
        {
            try
            {
                var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi == null) return 0.0;

                var v = pi.GetValue(obj, null);
                if (v == null) return 0.0;

                if (v is double) return (double)v;
                if (v is float) return (float)v;
                if (v is int) return (int)v;

                double dv;
                if (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out dv))
                    return dv;

                return 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Tries the names in order, matching them ignoring case. The first one that yields a
        /// non-null, convertible value wins. A name that fails, including an ambiguous
        /// case-insensitive match that throws, moves on to the next name, and the result is null
        /// when none succeeds.
        /// </summary>
        private static double? TryGetNullableDoubleProp(object obj, params string[] propNames)
        {
            if (obj == null || propNames == null) return null;

            foreach (var nm in propNames)
            {
                if (string.IsNullOrWhiteSpace(nm)) continue;

                try
                {
                    var pi = obj.GetType().GetProperty(nm, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (pi == null) continue;

                    var v = pi.GetValue(obj, null);
                    if (v == null) continue;

                    if (v is double) return (double)v;
                    if (v is float) return (float)v;
                    if (v is int) return (int)v;

                    double dv;
                    if (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out dv))
                        return dv;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Supplies the display name used as the sort tiebreak and for name lookups. Profile is
        /// used first, then Series, then a placeholder, so the result is never null.
        /// </summary>
        private static string SafeProfileName(SteelProfile sp)
        {
            if (sp == null) return "(no profile)";
            if (!string.IsNullOrWhiteSpace(sp.Profile)) return sp.Profile;
            if (!string.IsNullOrWhiteSpace(sp.Series)) return sp.Series;
            return "(profile)";
        }

        /// <summary>
        /// For each name, a property is tried before a field, both matched ignoring case. Only
        /// double, float and int are accepted here; strings are not parsed. A property whose value
        /// is null skips the field check for that name, whereas a property of another type falls
        /// through to the field.
        /// </summary>
        private static double? TryGetNullableDoubleFromResult(object res, params string[] names)
        {
            if (res == null || names == null || names.Length == 0) return null;

            Type t = res.GetType();

            for (int i = 0; i < names.Length; i++)
            {
                string nm = names[i];
                if (string.IsNullOrWhiteSpace(nm)) continue;

                try
                {
                    var pi = t.GetProperty(nm,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.NonPublic);

                    if (pi != null)
                    {
                        object v = pi.GetValue(res, null);
                        if (v == null) continue;

                        if (v is double) return (double)v;
                        if (v is float) return (float)v;
                        if (v is int) return (int)v;
                    }

                    var fi = t.GetField(nm,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.NonPublic);

                    if (fi != null)
                    {
                        object v = fi.GetValue(res);
                        if (v == null) continue;

                        if (v is double) return (double)v;
                        if (v is float) return (float)v;
                        if (v is int) return (int)v;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Starts from defaults of 210000 MPa for E, 0.30 for Nu and 81000 MPa for G. Material
        /// values are taken from the first of the three properties that is non-null.
        /// </summary>
        private MaterialEG GetMaterialDefaultsOrFallback()
        {
            MaterialEG outMat = new MaterialEG { E_MPa = 210000, Nu = 0.30, G_MPa = 81000 };

            try
            {
                object materialObj = TryGetProp(_mw, "SelectedMaterial") ??
                                     TryGetProp(_mw, "SelectedSteelMaterial") ??
                                     TryGetProp(_mw, "ActiveMaterial");

                if (materialObj == null) return outMat;

                // E is read in kN/m², and 1 MPa equals 1000 kN/m². For example, 210000000 kN/m²
                // becomes 210000 MPa, and G = 210000 / (2 × 1.3) ≈ 80769 MPa.
                double E_kNpm2 = TryGetDouble(materialObj, "E_kNpm2");
                double nu = TryGetDouble(materialObj, "Nu");
                // A missing Nu reads as 0, so any value of Nu up to 1e-9 falls back to 0.30.
                if (nu <= 1e-9) nu = 0.30;

                double E_MPa = E_kNpm2 * 0.001;
                double G_MPa = E_MPa / (2.0 * (1.0 + nu));

                // E and G replace the defaults only when positive, but Nu is always taken. A
                // material without E therefore keeps the default E and G while using its own Nu.
                if (E_MPa > 1e-6) outMat.E_MPa = E_MPa;
                outMat.Nu = nu;
                if (G_MPa > 1e-6) outMat.G_MPa = G_MPa;

                return outMat;
            }
            catch
            {
                return outMat;
            }
        }

        /// <summary>
        /// spans is used only for its Count, which bounds the valid 1-based SpanIndex values. The
        /// method first restores global settings and then the per-span inputs, with auto-refresh
        /// suspended for the whole run.
        /// </summary>
        private void RestoreFromCache(List<double> spans)
        {
            var cache = GetOrCreateCache();



            // Looks for a field first, then a property, both matched ignoring case. Reading by
            // name means the restore does not require the cache type to declare these members; any
            // error gives null.
            object GetCacheMemberValue(string name)
            {
                if (cache == null || string.IsNullOrWhiteSpace(name))
                    return null;

                try
                {
                    var t = cache.GetType();

                    var fi = t.GetField(
                        name,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);

                    if (fi != null)
                        return fi.GetValue(cache);

                    var pi = t.GetProperty(
                        name,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);

                    if (pi != null)
                        return pi.GetValue(cache, null);
                }
                catch
                {
                }

                return null;
            }

            // Accepts a stored bool or text that bool.TryParse understands, such as "True" or
            // "false". Anything else returns the fallback.
            bool GetCacheBool(string name, bool fallback)
            {
                try
                {
                    var raw = GetCacheMemberValue(name);
                    if (raw == null) return fallback;
                    if (raw is bool) return (bool)raw;

                    bool parsed;
                    if (bool.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out parsed))
                        return parsed;
                }
                catch
                {
                }

                return fallback;
            }

            // Blank text returns the fallback; other text is returned trimmed.
            string GetCacheString(string name, string fallback)
            {
                try
                {
                    var raw = GetCacheMemberValue(name);
                    if (raw == null) return fallback;

                    var s = Convert.ToString(raw, CultureInfo.InvariantCulture);
                    return string.IsNullOrWhiteSpace(s) ? fallback : s.Trim();
                }
                catch
                {
                    return fallback;
                }
            }

            // With no cache, nothing is changed, including the top-flange rule.
            if (cache == null) return;

            // Global settings count as cached only when at least one span snapshot exists. An
            // empty Spans list makes the cached globals be ignored as well.
            bool hadCachedGlobals = (cache.Spans != null && cache.Spans.Count > 0);
            _suspendAutoRefresh = true;

            try
            {
                if (hadCachedGlobals)
                {
                    // Each fallback is the current value, or a hard default when the current value
                    // is blank. With an empty SelectedCombinationSet and no cached name, the
                    // result is "ULS/ALS only".
                    SelectedCombinationSet = GetCacheString("CombinationSetName", string.IsNullOrWhiteSpace(SelectedCombinationSet) ? "ULS/ALS only" : SelectedCombinationSet);
                    SelectedSpan = GetCacheString("SelectedSpan", string.IsNullOrWhiteSpace(SelectedSpan) ? "All" : SelectedSpan);

                    UseStationRows = GetCacheBool("UseStationRows", UseStationRows);
                    StationStepText = GetCacheString("StationStepText", string.IsNullOrWhiteSpace(StationStepText) ? "0.5" : StationStepText);
                    IncludeSolverNodesAsStations = GetCacheBool("IncludeSolverNodesAsStations", IncludeSolverNodesAsStations);
                    IncludeCriticalStations = GetCacheBool("IncludeCriticalStations", IncludeCriticalStations);

                    // Taken from the cache with no fallback.
                    TopFlangeRestrained_SaggingNoLTB = cache.TopFlangeRestrained;
                }
                else
                {
                    TopFlangeRestrained_SaggingNoLTB = GetTopFlangeRuleFromMainWindowOrDefault();
                }

                // These early returns still pass through the finally, so auto-refresh resumes.
                if (spans == null || spans.Count == 0) return;
                if (SpanLtbInputs == null || SpanLtbInputs.Count == 0) return;

                SteelProfile global = GetGlobalProfileFallback();

                // Without snapshots, every span in range takes its section class, directional
                // classes and profile from the main window. Its manual-override flag is cleared
                // and its buckling curve is reset from the profile.
                if (!hadCachedGlobals)
                {
                    for (int i = 0; i < SpanLtbInputs.Count; i++)
                    {
                        var s = SpanLtbInputs[i];
                        if (s == null) continue;
                        if (s.SpanIndex < 1 || s.SpanIndex > spans.Count) continue;

                        // The flag is raised around the assignments and reset in finally, so an
                        // exception does not leave it set.
                        s.SuppressManualFlags = true;
                        try
                        {
                            s.SectionClass = GetSpanSectionClassFromMainWindow(s.SpanIndex);
                            RefreshDirectionalClassesFromMainWindow(s, s.SpanIndex);

                            // The span's own profile is used, falling back to the global one.
                            var sp = GetSpanProfileFromMainWindow(s.SpanIndex, global) ?? global;
                            s.ProfileOverride = sp;
                            s.ProfileManuallyOverridden = false;

                            if (s.ProfileOverride != null)
                                s.BucklingCurve = DefaultCurveFromProfile(s.ProfileOverride, true);
                        }
                        finally
                        {
                            s.SuppressManualFlags = false;
                        }
                    }

                    return;
                }

                // A snapshot is skipped when its index is outside 1..spans.Count or when no input
                // has that index.
                foreach (var snap in cache.Spans)
                {
                    if (snap == null) continue;
                    if (snap.SpanIndex < 1 || snap.SpanIndex > spans.Count) continue;

                    var si = SpanLtbInputs.FirstOrDefault(x => x != null && x.SpanIndex == snap.SpanIndex);
                    if (si == null) continue;

                    si.SuppressManualFlags = true;
                    try
                    {
                        si.Lb_m = snap.Lb_m;
                        si.UseSegments = snap.UseSegments;
                        si.RestraintsRelText = snap.RestraintsRelText ?? string.Empty;

                        // This restored curve is overwritten further down when the profile turns
                        // out not to be a manual override.
                        si.BucklingCurve = snap.BucklingCurve;

                        si.EditMaterialEG = snap.EditMaterialEG;
                        si.E_MPa = snap.E_MPa;
                        si.G_MPa = snap.G_MPa;

                        si.kLTB = snap.kLTB;
                        si.kw = snap.kw;
                        si.PsiOverride = snap.PsiOverride;

                        si.C1Override = snap.C1Override;
                        si.C2Override = snap.C2Override;
                        si.C3Override = snap.C3Override;
                        si.LoadPoint = snap.LoadPoint;
                        si.CustomZg_mm = snap.CustomZg_mm;
                        si.CustomZj_mm = snap.CustomZj_mm;

                        // These settings are stored as text and parsed back into nullable values.
                        si.CFactorMethodOverride = ParseCFactorMethodOrNull(snap.CFactorMethod);
                        si.DefaultC2ModeOverride = ParseDefaultC2ModeOrNull(snap.DefaultC2Mode);

                        si.PsiRaw = snap.PsiRaw;
                        si.ManualC1Raw = snap.ManualC1;
                        si.ManualC2Raw = snap.ManualC2;
                        si.ManualC3Raw = snap.ManualC3;

                        si.AnnexIMomentsManuallyOverridden = snap.AnnexIMomentsManuallyOverridden;
                        si.MmaxSigned_kNm = snap.MmaxSigned_kNm;
                        si.M025_kNm = snap.M025_kNm;
                        si.M05_kNm = snap.M05_kNm;
                        si.M075_kNm = snap.M075_kNm;
                        si.McrUsed_kNm = snap.McrUsed_kNm;
                        si.MuCrUsed = snap.MuCrUsed;
                        si.KappaWtUsed = snap.KappaWtUsed;
                        si.ZetaGUsed = snap.ZetaGUsed;
                        si.ZetaJUsed = snap.ZetaJUsed;

                        // Section classes always come from the main window, never from the cache.
                        si.SectionClass = GetSpanSectionClassFromMainWindow(si.SpanIndex);
                        RefreshDirectionalClassesFromMainWindow(si, si.SpanIndex);

                        var curSp = GetSpanProfileFromMainWindow(si.SpanIndex, global) ?? global;
                        // This is 0 when there is no profile or it has no number.
                        int curId = curSp?.Profilnr ?? 0;

                        // The cached number is looked up by number only. If it is not found, the
                        // current profile is used and no override is set. If it equals the current
                        // non-zero number, it is not treated as an override. Otherwise it becomes
                        // a manual override: cached 12 with current 12 means no override, while
                        // cached 12 with current 15 keeps profile 12 as an override.
                        if (snap.ProfilnrOverride.HasValue)
                        {
                            var ov = FindProfileByIdOrName(snap.ProfilnrOverride.Value, null);
                            if (ov == null)
                            {
                                si.ProfileOverride = curSp;
                                si.ProfileManuallyOverridden = false;
                            }
                            else
                            {
                                int ovId = ov.Profilnr;
                                // When the current profile has number 0, any override that was
                                // found stays manual.
                                if (curId != 0 && ovId == curId)
                                {
                                    si.ProfileOverride = curSp;
                                    si.ProfileManuallyOverridden = false;
                                }
                                else
                                {
                                    si.ProfileOverride = ov;
                                    si.ProfileManuallyOverridden = true;
                                }
                            }
                        }
                        else
                        {
                            si.ProfileOverride = curSp;
                            si.ProfileManuallyOverridden = false;
                        }

                        // Only spans following the main window get a default curve, so manual
                        // overrides keep their cached curve.
                        if (!si.ProfileManuallyOverridden && si.ProfileOverride != null)
                            si.BucklingCurve = DefaultCurveFromProfile(si.ProfileOverride, true);
                    }
                    finally
                    {
                        si.SuppressManualFlags = false;
                    }
                }

                // A final pass covers every span in range, including those without a snapshot.
                // Such spans keep whatever ProfileManuallyOverridden value they already had; those
                // not overridden get the main window profile and default curve again.
                foreach (var si in SpanLtbInputs)
                {
                    if (si == null) continue;
                    if (si.SpanIndex < 1 || si.SpanIndex > spans.Count) continue;

                    si.SuppressManualFlags = true;
                    try
                    {
                        si.SectionClass = GetSpanSectionClassFromMainWindow(si.SpanIndex);
                        RefreshDirectionalClassesFromMainWindow(si, si.SpanIndex);

                        if (!si.ProfileManuallyOverridden)
                        {
                            si.ProfileOverride = GetSpanProfileFromMainWindow(si.SpanIndex, global) ?? global;

                            if (si.ProfileOverride != null)
                                si.BucklingCurve = DefaultCurveFromProfile(si.ProfileOverride, true);
                        }
                    }
                    finally
                    {
                        si.SuppressManualFlags = false;
                    }
                }
            }
            finally
            {
                // Cleared in finally so that early returns and exceptions all resume auto-refresh.
                _suspendAutoRefresh = false;
            }
        }
    }
}
