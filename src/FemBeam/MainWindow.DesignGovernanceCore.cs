/*
 * Runs the one-click auto design verification loop and its helpers, and also resets design state,
 * offers per-span design entry points and provides small profile utilities for the main window.
 * The loop refreshes analysis and design, reads span utilization from the ULS table rows, and
 * moves each failing span to the next larger designable profile with the same family key, either
 * span by span or as one common profile. The _autoDesignRefreshFailed flag is cleared at the start
 * of each refresh and read right after it. Candidates are ranked by cross-section area, with
 * section modulus as the fallback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media.Media3D;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Import;
using FemBeam.Design;

namespace FemBeam
{
    public partial class MainWindow
    {
        // Auto-design family preference:
        // When a span fails verification, auto design may switch to a larger section,
        // but only inside the same product family.
        // Example: HE 200 A can become HE 300 A, but not IPE or a totally unrelated family.

        // -------------------------------------------------------------------------
        // One-click auto design
        // -------------------------------------------------------------------------

        private bool _autoDesignRefreshFailed;

        private void RunAutoDesignFinalRerunAndVerification(IList<int> spanNos)
        {
            // Span numbers at or below zero are dropped, and the rest are de-duplicated and
            // sorted. For example, {3, 0, 1, 3} becomes [1, 3]. A null list is treated the same as
            // an empty one.
            List<int> targetSpans = spanNos != null
                ? spanNos.Where(s => s > 0).Distinct().OrderBy(s => s).ToList()
                : new List<int>();

            // If the caller passed an empty list, infer spans from Span Profiles so
            // the final verification pass still has useful span-level information.
            if (targetSpans.Count == 0 && SpanProfiles != null)
            {
                // The list stays empty when SpanProfiles is null or has no rows. An empty target
                // list later means every steel design span in the ULS table is checked.
                targetSpans = SpanProfiles
                    .Where(r => r != null)
                    .Select(r => r.SpanNo)
                    .Distinct()
                    .OrderBy(s => s)
                    .ToList();
            }

            // This is only read after the loop has run all five passes. Every earlier exit returns
            // from inside the loop with its own status text.
            int passesDone = 0;

            // Each pass refreshes analysis/design, checks ULS utilization and, for failing spans,
            // upgrades to the next larger section in the same family before the next pass.
            const int maxPasses = 5;
            // Each pass ends in one of four ways: it stops on a refresh failure, it finishes when
            // nothing fails, it gives up when no upgrade is possible, or it upgrades and loops. So
            // five passes allow at most five upgrade steps.
            for (int pass = 1; pass <= maxPasses; pass++)
            {
                passesDone = pass;

                // The refresh must come before the utilization check, because the check reads
                // DesignUlsSpanChecks. Without the refresh it would see rows from the previous
                // profiles.
                RunAutoDesignAnalysisDesignRefreshOnce();
                // Only an exception from PerformDesignUpdate or UpdateDesignUls_PerSpanProfiles
                // sets this flag. When it is set, the ULS rows may be stale, so no verdict is
                // drawn from them.
                if (_autoDesignRefreshFailed)
                {
                    SetAutoDesignStatus("Auto design stopped: analysis/design refresh failed, ULS results were not verified.");
                    return;
                }

                // The spans are re-evaluated on every pass, so a span fixed by an upgrade drops
                // out. A span that still fails is upgraded again on the next pass.
                List<int> failingSpans = GetAutoDesignedOverUtilizedSpans(targetSpans);
                if (failingSpans.Count == 0)
                {
                    SetAutoDesignStatus("Auto design finished. Analysis/design rerun OK" +
                                        (pass > 1 ? " after " + pass.ToString(CultureInfo.InvariantCulture) + " passes." : "."));
                    return;
                }

                string upgradeMessage;
                // This returns false when no span could be upgraded. In per-span mode it returns
                // true as soon as at least one span changed, even if other spans had no larger
                // section.
                if (!TryUpgradeAutoDesignedSpansWithinSameFamily(failingSpans, out upgradeMessage))
                {
                    SetAutoDesignStatus("Auto design finished, but some spans are still above utilization 1.0. " +
                                        (upgradeMessage ?? "No larger section was available in the same family."));
                    return;
                }

                // This is an intermediate status. The next pass verifies the upgraded sections and
                // normally overwrites it.
                SetAutoDesignStatus(upgradeMessage);
            }

            // It is reached only after five passes that each upgraded something. The extra refresh
            // makes the tables reflect the fifth upgrade, which was never analysed inside the
            // loop, but utilization is not re-checked here.
            RunAutoDesignAnalysisDesignRefreshOnce();

            SetAutoDesignStatus("Auto design finished after " + passesDone.ToString(CultureInfo.InvariantCulture) +
                                " verification passes. Check ULS table for remaining governing ratios.");
        }

        private void RunAutoDesignAnalysisDesignRefreshOnce()
        {
            // Refresh the cached/derived design data without touching the designed steel profiles.
            _autoDesignRefreshFailed = false;
            // Each step is isolated in its own try block, so one failing notifier cannot stop the
            // rest of the refresh. Only the two design steps below report failure through the
            // flag.
            try { MarkProjectDirty(); } catch { }
            try { MarkDesignDirty(preserveLtbPass: true); } catch { }
            // Self-weight loads are regenerated before the solve, so that a new, heavier profile
            // adds its own weight to the load cases.
            try { RefreshSelfWeightGeneratedLoads(silent: false); } catch { }

            if (AutoUpdateCheckBox != null && AutoUpdateCheckBox.IsChecked == true)
            {
                // With auto-update enabled, a forced recalculation is requested first.
                // PerformDesignUpdate is the fallback only when the request throws, and the flag
                // is set only if that fallback throws too.
                try { RequestAutoRecalc(force: true); }
                catch { try { PerformDesignUpdate(updateControlsFromProfiles: false); } catch { _autoDesignRefreshFailed = true; } }
            }
            else
            {
                try { PerformDesignUpdate(updateControlsFromProfiles: false); } catch { _autoDesignRefreshFailed = true; }
            }

            // Then rebuild the UI caches from the current per-span steel profiles:
            // ULS table, LTB rows, SLS rows, numeric summaries and graphics.
            try { UpdateDesignUls_PerSpanProfiles(); } catch { _autoDesignRefreshFailed = true; }
            // The serviceability and advanced design steps that follow swallow their exceptions
            // without setting the flag. Their failures therefore never stop the verification loop.
            try { RecomputeServiceabilityChecks(); } catch { }
            try { RefreshAdvancedDesignCachesFromMainWindowState(); } catch { }
            // The method is looked up by name through TryInvokeMethod, so if no method with that
            // name is found, this step has no effect.
            try { TryInvokeMethod(this, "EnsureAdvancedDesignLtbLiveNow", null); } catch { }
            try { TryPushAdvancedDesignReportingCaches(); } catch { }
            // The advanced lateral-torsional buckling results are applied onto the ULS table
            // already built above, without a new solve. That is why it must run after
            // UpdateDesignUls_PerSpanProfiles.
            try { ApplyAdvancedDesignLtbToCurrentUlsTable_NoSolve(); } catch { }
            try { RefreshAfterAdvancedDesignApply(); } catch { }

            // Refresh every visible/numeric artifact that depends on ULS/SLS rows.
            try { UpdateDesignSummaryBox(); } catch { }
            // The visual redraws come last, so the graphics are drawn from the finished ULS and
            // SLS tables.
            try { RefreshDesignPreviewOverlayFromTables(); } catch { }
            try { RedrawBeamSketch(); } catch { }
            try { Redraw(force: true); } catch { }
        }

        /// <summary>
        /// Returns the sorted span numbers whose highest EtaMax over all their combination rows
        /// exceeds 1.0. It returns an empty list when no ULS rows exist.
        /// </summary>
        private List<int> GetAutoDesignedOverUtilizedSpans(IList<int> spanNos)
        {
            List<int> failingSpans = new List<int>();

            // Use the ULS table rows, which contain the per-span/per-combination ULS records.
            if (DesignUlsSpanChecks == null || DesignUlsSpanChecks.Count == 0)
                return failingSpans;

            // An empty set means no span filter. This happens both for a null input and for a list
            // holding only non-positive numbers.
            HashSet<int> targetSet = spanNos != null
                ? new HashSet<int>(spanNos.Where(s => s > 0))
                : new HashSet<int>();

            // Rows that are not steel design spans, or whose design is not implemented, never
            // count as failing.
            IEnumerable<DesignUlsSpanRow> rows = DesignUlsSpanChecks
                .Where(r => r != null && r.IsDesignImplemented && r.IsSteelDesignSpan);
            if (targetSet.Count > 0)
                rows = rows.Where(r => targetSet.Contains(r.SpanIndex));

            foreach (IGrouping<int, DesignUlsSpanRow> grp in rows.GroupBy(r => r.SpanIndex))
            {
                // NaN and infinite ratios are skipped. For example, rows with 0.80, NaN and 1.02
                // give etaMax 1.02, while a span with only NaN rows falls back to 0.0 and passes.
                double etaMax = grp
                    .Where(r => !double.IsNaN(r.EtaMax) && !double.IsInfinity(r.EtaMax))
                    .Select(r => r.EtaMax)
                    .DefaultIfEmpty(0.0)
                    .Max();

                const double tol = 1e-6;
                // The tolerance keeps a ratio of exactly 1.0 from counting as a failure because of
                // rounding. For example, 1.0000005 passes and 1.00001 fails.
                if (etaMax > 1.0 + tol)
                    failingSpans.Add(grp.Key);
            }

            // GroupBy already yields one entry per span, so this line mainly adds the ascending
            // sort.
            return failingSpans.Distinct().OrderBy(s => s).ToList();
        }

        /// <summary>
        /// Dispatches the upgrade either to the shared common profile or to each span separately.
        /// It collects a status message along the way.
        /// </summary>
        private bool TryUpgradeAutoDesignedSpansWithinSameFamily(IList<int> spanNos, out string message)
        {
            message = null;
            if (spanNos == null || spanNos.Count == 0)
                return false;

            // If "Use same profile to all spans" is checked, the common profile is upgraded
            // as one global steel design, staying in the same family.
            if (UseSameProfileToAllSpan)
                return TryUpgradeCommonAutoDesignProfileWithinSameFamily(spanNos, out message);

            // When any span changed, the result is true. The joined notes then also carry the
            // messages for spans that could not be upgraded.
            bool changed = false;
            List<string> notes = new List<string>();

            // Otherwise verification works span-by-span: each failing span may move
            // to the next larger section independently while staying inside
            // the same family as that span's current profile.
            foreach (int spanNo in spanNos.Distinct().OrderBy(s => s))
            {
                string spanMessage;
                bool upgraded = TryUpgradeSingleSpanWithinSameFamily(spanNo, out spanMessage);
                if (upgraded)
                {
                    changed = true;
                    notes.Add(spanMessage);
                }
                else if (!string.IsNullOrWhiteSpace(spanMessage))
                {
                    notes.Add(spanMessage);
                }
            }

            message = string.Join("; ", notes.ToArray());
            return changed;
        }


        private bool TryUpgradeCommonAutoDesignProfileWithinSameFamily(IList<int> spanNos, out string message)
        {
            message = null;

            // The common profile is applied to the failing spans and to the previously
            // auto-designed spans together. This keeps every span that shares the profile on the
            // same section after the upgrade.
            List<SpanProfileRow> rows = spanNos.Concat(_lastAutoDesignedSpanNos).Distinct()
                .Select(spanNo => SpanProfiles == null ? null : SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == spanNo))
                .Where(r => r != null)
                .ToList();

            if (rows.Count == 0)
            {
                message = "No auto-designed span rows were found.";
                return false;
            }

            // The family key comes from the first row's profile only. All rows are then moved into
            // that family.
            SteelProfile currentProfile = TryGetProfileByProfilnr(rows[0].Profilnr);
            if (currentProfile == null)
            {
                message = "Could not resolve current common profile.";
                return false;
            }

            string family = BuildAutoDesignFamilyKey(currentProfile);
            List<SteelProfile> ordered = SteelProfiles
                .Where(p => IsAutoDesignCandidateCompatibleWithFamily(p, family))
                .OrderBy(p => GetAutoDesignSortKey(p))
                .ThenBy(p => GetProfileName(p))
                .ToList();

            // The base for the step is the largest sort key among all the rows' current profiles.
            // This makes the upgrade strictly larger than every span's current section, not just
            // the first one's.
            double currentSort = rows
                .Select(r => TryGetProfileByProfilnr(r.Profilnr))
                .Where(p => p != null)
                .Select(p => GetAutoDesignSortKey(p))
                .DefaultIfEmpty(GetAutoDesignSortKey(currentProfile))
                .Max();

            // The 1e-12 margin keeps a profile with an equal area from being taken as an upgrade.
            // The list is sorted, so the first match is the smallest larger section.
            SteelProfile upgrade = ordered.FirstOrDefault(p => GetAutoDesignSortKey(p) > currentSort + 1e-12);
            if (upgrade == null)
            {
                message = "No larger section is available in the same family as " + GetProfileName(currentProfile) + ".";
                return false;
            }

            // While this flag is set, the rows are edited in bulk. It is cleared in the finally
            // block even if an override or classification step throws.
            _bulkApplyingSpanProfiles = true;
            try
            {
                foreach (SpanProfileRow row in rows)
                {
                    // Each row gets the new profile number, a label resolved from the library, a
                    // stored span override, and a refreshed section classification. The grid and
                    // the active span view are refreshed once after the loop.
                    row.Profilnr = upgrade.Profilnr;
                    row.ResolveProfileLabel(SteelProfiles);
                    TrySetSpanProfileOverride(row.SpanNo, upgrade.Profilnr);
                    try { RefreshSpanSectionClassification(row.SpanNo); } catch { }
                }
            }
            finally
            {
                _bulkApplyingSpanProfiles = false;
            }

            try { RefreshProfileViewsAndGrid(); } catch { }
            try { UpdateActiveSpanProfile(); } catch { }

            message = "Auto design verification upgraded common profile to " + GetProfileName(upgrade) + ".";
            return true;
        }

        /// <summary>
        /// Moves one span to the smallest larger profile in its own family. The change is applied
        /// through ApplyProfileToSpan.
        /// </summary>
        private bool TryUpgradeSingleSpanWithinSameFamily(int spanNo, out string message)
        {
            message = null;

            SpanProfileRow row = SpanProfiles == null
                ? null
                : SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == spanNo);

            if (row == null)
            {
                message = "Span " + spanNo.ToString(CultureInfo.InvariantCulture) + ": row not found.";
                return false;
            }

            SteelProfile currentProfile = TryGetProfileByProfilnr(row.Profilnr);
            if (currentProfile == null)
            {
                message = "Span " + spanNo.ToString(CultureInfo.InvariantCulture) + ": current profile could not be resolved.";
                return false;
            }

            // The replacement candidate must stay in the same product family.
            // Each failed span may move independently:
            // HE 180 AA can become HE 200 AA even if another span is HE 220 AA.
            string family = BuildAutoDesignFamilyKey(currentProfile);

            // Ties on the sort key are broken by profile name, so the same candidate is always
            // chosen. If the current profile's key is infinite, no candidate can exceed it and the
            // upgrade fails.
            SteelProfile upgrade = SteelProfiles
                .Where(p => IsAutoDesignCandidateCompatibleWithFamily(p, family))
                .OrderBy(p => GetAutoDesignSortKey(p))
                .ThenBy(p => GetProfileName(p))
                .FirstOrDefault(p => GetAutoDesignSortKey(p) > GetAutoDesignSortKey(currentProfile) + 1e-12);

            if (upgrade == null)
            {
                message = "Span " + spanNo.ToString(CultureInfo.InvariantCulture) +
                          ": no larger section is available in the same family as " +
                          GetProfileName(currentProfile) + ".";
                return false;
            }

            ApplyProfileToSpan(spanNo, upgrade.Profilnr);
            message = "Span " + spanNo.ToString(CultureInfo.InvariantCulture) +
                      ": auto design verification upgraded " +
                      GetProfileName(currentProfile) + " -> " + GetProfileName(upgrade) + ".";
            return true;
        }

        /// <summary>
        /// Returns null for a missing number or library. Otherwise it returns the first library
        /// entry with that number.
        /// </summary>
        private SteelProfile TryGetProfileByProfilnr(int? profilnr)
        {
            if (!profilnr.HasValue || SteelProfiles == null)
                return null;

            return SteelProfiles.FirstOrDefault(p => p != null && p.Profilnr == profilnr.Value);
        }

        // Auto-design must only pick real steel profiles that can be used by ULS design.
        // This protects against zero-section profiles where the section properties
        // are not available.
        private bool IsSteelDesignableForAutoDesign(SteelProfile profile)
        {
            if (profile == null)
                return false;

            try
            {
                // Any exception while reading a property counts as not designable, the same as a
                // failed check.
                if (profile.MaterialType != ZennoDor.SectionLibrary.SectionMaterialType.Steel)
                    return false;
            }
            catch
            {
                return false;
            }

            try
            {
                if (!profile.CanUseForSteelCrossSectionDesign)
                    return false;
            }
            catch
            {
                return false;
            }

            // Reject profiles where the geometric properties are missing/zero.
            // Example: HE 300 A is valid because Iy_m4 > 0 and Wy_m3 > 0.
            try
            {
                double Iy = ProfileProps.Iy_m4(profile);
                double Wy = ProfileProps.Wy_m3(profile);
                if (Iy <= 1e-12 || Wy <= 1e-12)
                    return false;
            }
            catch
            {
                return false;
            }

            // The sort key must be finite, because upgrades compare keys numerically. An infinite
            // key would never be exceeded and could never be ordered.
            double sortKey = GetAutoDesignSortKey(profile);
            if (double.IsNaN(sortKey) || double.IsInfinity(sortKey))
                return false;

            return true;
        }

        // Central family gate used by every automatic upgrade path.
        // A candidate must be valid steel, have valid section properties, and match
        // the current family key so HE is not mixed with IPE.
        private bool IsAutoDesignCandidateCompatibleWithFamily(SteelProfile profile, string familyKey)
        {
            if (profile == null)
                return false;

            if (!IsSteelDesignableForAutoDesign(profile))
                return false;

            // Strict family lock: only profiles from the same product family are allowed.
            return string.Equals(BuildAutoDesignFamilyKey(profile), familyKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The text is always stored in DesignAutoInfo. It is also copied by reflection into an
        /// AutoDesignStatusInfo property when a writable one with that name exists, and change
        /// notifications are raised for both names.
        /// </summary>
        private void SetAutoDesignStatus(string text)
        {
            // Optional status property for UI binding/logging (safe reflection).
            DesignAutoInfo = text;

            try
            {
                PropertyInfo pi = GetType().GetProperty("AutoDesignStatusInfo",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                if (pi != null && pi.CanWrite)
                    pi.SetValue(this, text, null);
            }
            catch { }

            // Keep common bindings in sync without caller-side reflection changes.
            try { Raise("AutoDesignStatusInfo"); } catch { }
            try { Raise("DesignAutoInfo"); } catch { }
        }

        private string BuildAutoDesignFamilyKey(SteelProfile profile)
        {
            // Family key = material type + normalized series, falling back to
            // section topology and then to the profile name prefix.
            // Example: HE 200 A with series "HE" -> "Steel:HE".
            if (profile == null)
                return string.Empty;

            // The material type is part of the key, so two families with the same series text but
            // different materials never match.
            string materialType = profile.MaterialType.ToString();
            string family = NormalizeAutoDesignFamilyText(profile.Series);

            // If the series is blank, the section topology name is used instead. The profile-name
            // prefix is used only when that text also normalizes to empty.
            if (string.IsNullOrWhiteSpace(family))
                family = NormalizeAutoDesignFamilyText(profile.SectionTopology.ToString());
            if (string.IsNullOrWhiteSpace(family))
                family = NormalizeAutoDesignFamilyText(GetProfileFamilyFromName(profile.Profile));

            return materialType + ":" + family;
        }

        private string GetAutoDesignFamilyDisplay(SteelProfile profile)
        {
            if (profile == null)
                return "(unknown)";

            if (!string.IsNullOrWhiteSpace(profile.Series))
                return profile.Series.Trim();

            return profile.SectionTopology.ToString();
        }

        /// <summary>
        /// Spaces, hyphens and underscores are removed and the text is upper-cased. For example, "
        /// he-a " and "HEA" both become "HEA", so spelling variants compare equal.
        /// </summary>
        private static string NormalizeAutoDesignFamilyText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value
                .Trim()
                .ToUpperInvariant()
                .Replace(" ", string.Empty)
                .Replace("-", string.Empty)
                .Replace("_", string.Empty);
        }

        private static string GetProfileFamilyFromName(string profileName)
        {
            if (string.IsNullOrWhiteSpace(profileName))
                return string.Empty;

            string name = profileName.Trim();

            // Returns the leading text before the first digit:
            //   HE 200 A   -> "HE "
            //   IPE 240    -> "IPE "
            int digitStart = 0;
            while (digitStart < name.Length && !char.IsDigit(name[digitStart]))
                digitStart++;

            // A name that starts with a digit, or one that has no digit at all, is returned whole.
            // For example, "200x10" stays "200x10" and "HEB" stays "HEB".
            if (digitStart <= 0)
                return name;

            return name.Substring(0, digitStart);
        }

        private double GetAutoDesignSortKey(SteelProfile profile)
        {
            // Main ordering key for upgrades:
            // 1) prefer axial area Ax when available;
            // 2) otherwise fall back to Wy section modulus.
            if (profile == null)
                return double.PositiveInfinity;

            // The first Ax source gives the area in m², and the second is scaled by 1e-4. For
            // example, 53.8 becomes 0.00538 m².
            double ax_m2 = 0.0;
            try
            {
                if (profile.Ax_m2.HasValue && profile.Ax_m2.Value > 0.0)
                    ax_m2 = profile.Ax_m2.Value;
                else if (profile.Ax10_2_mm2.HasValue && profile.Ax10_2_mm2.Value > 0.0)
                    ax_m2 = profile.Ax10_2_mm2.Value * 100.0 * 1.0e-6; // cm^2 -> m^2
            }
            catch { }

            if (ax_m2 > 1e-12)
                return ax_m2;

            // Keys for profiles without an area are section moduli in m³, and they are compared in
            // the same ordering as areas.
            double wy = ProfileProps.Wy_m3(profile);
            if (wy > 1e-12)
                return wy;

            // An infinite key marks the profile as unusable. IsSteelDesignableForAutoDesign
            // rejects it, so it never becomes a candidate.
            return double.PositiveInfinity;
        }

        /// <summary>
        /// Takes the length from the advanced design length list by 1-based position. If that fails
        /// or the index is out of range, it uses the span's row length, and returns 0.0 when
        /// neither is found.
        /// </summary>
        private double GetSpanLengthForAutoDesign(int spanNo)
        {
            try
            {
                var lengths = GetSpanLengths_ForAdvancedDesign();
                if (lengths != null && spanNo >= 1 && spanNo <= lengths.Count)
                    return lengths[spanNo - 1];
            }
            catch { }

            SpanProfileRow row = SpanProfiles != null
                ? SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == spanNo)
                : null;

            return row == null ? 0.0 : row.Length_m;
        }

        /// <summary>
        /// Builds a display name: the profile text if present, otherwise the series with its
        /// dimensions, otherwise "#" and the profile number.
        /// </summary>
        private static string GetProfileName(SteelProfile profile)
        {
            if (profile == null)
                return "(none)";

            if (!string.IsNullOrWhiteSpace(profile.Profile))
                return profile.Profile;

            if (!string.IsNullOrWhiteSpace(profile.Series))
                return profile.Series + " " + profile.Dim;

            return "#" + profile.Profilnr.ToString(CultureInfo.InvariantCulture);
        }

        private void ShowAutoDesignMessage(string message, MessageBoxImage image = MessageBoxImage.Exclamation)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            try
            {
                // The call with this window as owner is tried first. If it throws, the message is
                // shown again without an owner, and any failure there is ignored.
                MessageBox.Show(this, message, "Auto design", MessageBoxButton.OK, image);
            }
            catch
            {
                try { MessageBox.Show(message, "Auto design", MessageBoxButton.OK, image); }
                catch { }
            }
        }

        // ---- Full design-state reset ----
        // Clears result/design tables and summary values, while model geometry
        // and section profiles remain unchanged.
        public void ClearDesign()
        {
            try
            {
                // -------------------- Per-span design selection reset --------------------
                try
                {
                    // Each override is set to null rather than removed, so the set of span keys
                    // stays the same. Lookups for any span then find no chosen profile.
                    if (_spanProfileOverrides != null)
                    {
                        foreach (int spanNo in _spanProfileOverrides.Keys.ToList())
                            _spanProfileOverrides[spanNo] = null;

                        Raise(nameof(_spanProfileOverrides));
                    }
                }
                catch { }

                // clear per-span design tables
                try { DesignUlsSpanChecks?.Clear(); Raise(nameof(DesignUlsSpanChecks)); } catch { }
                try { DesignSpanChecks?.Clear(); Raise(nameof(DesignSpanChecks)); } catch { }

                // clear governing/status strings
                try { DesignUlsGoverningInfo = ""; } catch { }
                // These properties are set by name through reflection. Names that are missing,
                // read-only or of another type are skipped without error.
                TrySetDesignDouble("DesignMEd_kNm", 0.0);
                TrySetDesignDouble("DesignVEd_kN", 0.0);
                TrySetDesignDouble("DesignMRd_kNm", 0.0);
                TrySetDesignDouble("DesignVRd_kN", 0.0);
                TrySetDesignDouble("DesignEta_M", 0.0);
                TrySetDesignDouble("DesignEta_V", 0.0);
                TrySetDesignBool("DesignPass_ULS", false);
                TrySetDesignBool("DesignPass_Shear", false);

                // reset any selected combo markers
                try { DesignSelectedCombination = null; Raise(nameof(DesignSelectedCombination)); } catch { }
                // Going back to the envelope goes together with clearing the selected combination.
                // The design then reads all combinations again, not just a single chosen one.
                try { DesignUseEnvelope = true; Raise(nameof(DesignUseEnvelope)); } catch { }

                // make sure UI no longer points to an old per-span steel shape/profile
                try { UpdateActiveSpanProfile(); } catch { }
                try { UpdateDesignSummaryBox(); } catch { }
            }
            catch { }
        }

        // Helpers for ClearDesign (kept local so we can set fields without Raise boilerplates)
        private void TrySetDesignDouble(string propName, double value)
        {
            try
            {
                PropertyInfo pi = GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi == null || !pi.CanWrite) return;
                // Both plain and nullable properties are handled. DesignMEd_kNm is nullable, so
                // 0.0 is stored as a double? value.
                if (pi.PropertyType == typeof(double)) pi.SetValue(this, value, null);
                else if (pi.PropertyType == typeof(double?)) pi.SetValue(this, (double?)value, null);
                // A change is raised even when the property type matched neither case and nothing
                // was written.
                Raise(propName);
            }
            catch { }
        }

        private void TrySetDesignBool(string propName, bool value)
        {
            try
            {
                PropertyInfo pi = GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi == null || !pi.CanWrite) return;
                if (pi.PropertyType == typeof(bool)) pi.SetValue(this, value, null);
                else if (pi.PropertyType == typeof(bool?)) pi.SetValue(this, (bool?)value, null);
                Raise(propName);
            }
            catch { }
        }


        // Individual design API for exactly one selected span.
        public bool TryAutoDesignSpan(int spanNo1Based, out string reason)
        {
            return TryAutoDesignSpanSameFamilyCore(spanNo1Based, out reason);
        }

        /// <summary>
        /// Span numbers are taken as the positions 1 to Count, not from the rows' SpanNo values.
        /// </summary>
        public bool TryAutoDesignAllSpans(out string reason)
        {
            reason = null;
            if (SpanProfiles == null || SpanProfiles.Count == 0)
            {
                reason = "No spans defined.";
                return false;
            }

            bool any = false;
            StringBuilder sb = new StringBuilder();
            for (int i = 1; i <= SpanProfiles.Count; i++)
            {
                string localReason;
                bool ok = TryAutoDesignSpan(i, out localReason);
                any = any || ok;
                if (!ok)
                    sb.Append("Span ").Append(i).Append(": ").Append(localReason ?? "Failed.").AppendLine();
            }
            // If any span succeeds, the result reason is "Auto-design completed." and the
            // collected per-span failure lines are dropped. They are returned only when every span
            // failed.
            reason = any ? "Auto-design completed." : sb.ToString();
            return any;
        }

        private UlsSpanDriver GetUlsDriverForSpan(int spanNo1Based)
        {
            if (spanNo1Based < 1)
                return null;

            double L_m = 0.0;
            if (SpanProfiles != null)
            {
                SpanProfileRow sr = SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == spanNo1Based);
                if (sr != null) L_m = sr.Length_m;
            }
            // A row length at or below 1e-9 falls back to the position-based GetSpanLengths list.
            // The method returns null when neither source gives a usable length.
            if (L_m <= 1e-9)
            {
                var lens = GetSpanLengths();
                if (lens == null || spanNo1Based > lens.Count) return null;
                L_m = lens[spanNo1Based - 1];
            }
            if (L_m <= 1e-9) return null;

            if (DesignUlsSpanChecks != null && DesignUlsSpanChecks.Count > 0)
            {
                // The row with the highest EtaMax supplies the design moment. In a descending sort
                // with the default double comparer, NaN ratios sort last.
                DesignUlsSpanRow worst = DesignUlsSpanChecks
                    .Where(r => r != null && r.SpanIndex == spanNo1Based)
                    .OrderByDescending(r => r.EtaMax)
                    .FirstOrDefault();

                if (worst != null)
                    return new UlsSpanDriver { L_m = L_m, MEd_kNm = worst.MEd_kNm };
            }

            // When there are no ULS rows for the span, the global DesignMEd_kNm value is used, or
            // 0.0 when it has none.
            double fallbackM = 0.0;
            try { fallbackM = DesignMEd_kNm.HasValue ? DesignMEd_kNm.Value : 0.0; }
            catch { fallbackM = 0.0; }

            return new UlsSpanDriver { L_m = L_m, MEd_kNm = fallbackM };
        }

        private double GetMaterialFyk_MPa_Safe(SteelProfile prof)
        {
            // The yield strength is looked up for the estimated plate thickness. 355 MPa is
            // returned when no material is selected or when the lookup fails or gives a
            // non-positive value.
            SteelMaterial mat = SelectedMaterial;
            if (mat == null)
                return 355.0;

            double thickness_mm = EstimateThickness_mm(prof);
            double fyk = 0.0;
            try { fyk = mat.GetFyk_MPa(thickness_mm); }
            catch { fyk = 0.0; }

            if (fyk > 1e-9)
                return fyk;

            return 355.0;
        }

        private static double EstimateThickness_mm(SteelProfile prof)
        {
            if (prof == null)
                return 16.0;

            try
            {
                if (prof.T_mm.HasValue && prof.T_mm.Value > 1e-9)
                    return prof.T_mm.Value;
            }
            catch { }

            // Fall back to the last number in the dimension text (e.g. "200x100x8").
            string dim = null;
            try { dim = prof.Dim; } catch { dim = null; }

            if (!string.IsNullOrWhiteSpace(dim))
            {
                // For example, "200x100x8" splits into ["200", "100", "8"] and gives 8. A single
                // number such as "16" has only one part, so it falls back to the 16 mm default.
                string[] parts = dim.Split(new char[] { 'x', 'X', '*', ' ', '/', '\\', '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts != null && parts.Length >= 2)
                {
                    string last = parts[parts.Length - 1].Trim();
                    double t;
                    // The current culture is tried before the invariant culture. For example,
                    // "8,5" parses as 8.5 under a culture that uses a decimal comma.
                    if (double.TryParse(last, NumberStyles.Float, CultureInfo.CurrentCulture, out t) && t > 0.0)
                        return t;
                    if (double.TryParse(last, NumberStyles.Float, CultureInfo.InvariantCulture, out t) && t > 0.0)
                        return t;
                }
            }

            return 16.0;
        }

        private void HookDirtyItem(INotifyPropertyChanged npc)
        {
            if (npc == null) return;
            // Removing the handler before adding it means repeated hooking leaves one
            // subscription. Removing a handler that was never added does nothing.
            npc.PropertyChanged -= DirtyItem_PropertyChanged;
            npc.PropertyChanged += DirtyItem_PropertyChanged;
        }

        private void UnhookDirtyItem(INotifyPropertyChanged npc)
        {
            if (npc == null) return;
            npc.PropertyChanged -= DirtyItem_PropertyChanged;
        }
    }
}
