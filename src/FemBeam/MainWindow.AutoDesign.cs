/*
 * Auto-designs steel beam spans by replacing each span's section with a member of the same section
 * family that passes preliminary checks. TryBuildAutoDesignDemand turns the span's ULS and SLS
 * table rows into a demand: absolute moment and shear, reference deflection and stiffness, the L/δ
 * limit and the yield strength. GetAutoDesignCandidatesForDemand lists the family's usable
 * sections in sort-key order, and TrySelectAutoDesignCandidate takes the first one that
 * EvaluateAutoDesignCandidate finds within utilisation 1.0 and the deflection limit. The
 * single-span and all-span entry points apply the result and record the changed spans in
 * _lastAutoDesignedSpanNos. ScheduleAutoDesignRefreshAfterProfileChanges then queues a rerun for
 * those spans at idle priority. Helpers build a text signature for a load combination, read
 * optional labels by reflection, and write debug trace lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using FemBeam.BeamGeometry;

namespace FemBeam
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds a text key from a combination's limit state, its normalized display label, its
        /// normalized raw name and its factors. Factors are sorted by key, ignoring case, so
        /// insertion order does not change the key. Values are written with invariant culture and
        /// up to 15 decimals. For example, a limit state of 0 with factors Q=1.5 and G=1.35 gives
        /// "0|label|name|G=1.35;Q=1.5;". A null combination gives an empty string.
        /// </summary>
        private static string MakeCombinationSignature(FemBeam.CoreModel.LoadCombination comb)

        {

            if (comb == null) return string.Empty;



            var sb = new System.Text.StringBuilder();

            // The label comes from the first non-blank of the EffectiveFullName and FullName
            // properties, read by reflection. If neither exists or both are blank, the label
            // becomes empty and only the raw name tells combinations apart.
            string labelSignature = NormalizeCombinationLabel(

                GetOptionalCombinationLabel(comb, "EffectiveFullName", "FullName"));

            string rawNameSignature = NormalizeCombinationLabel(comb.Name);



            sb.Append((int)comb.LimitState).Append('|');

            sb.Append(labelSignature).Append('|');

            sb.Append(rawNameSignature).Append('|');



            if (comb.Factors != null)

            {

                // The key text is trimmed here, but its case is kept, so keys that differ only in
                // case still give different signatures.
                foreach (var kv in comb.Factors.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))

                    sb.Append(kv.Key.Trim()).Append('=').Append(kv.Value.ToString("0.###############", System.Globalization.CultureInfo.InvariantCulture)).Append(';');

            }



            return sb.ToString();

        }



        /// <summary>
        /// Tries each property name in order and returns the first public instance string property
        /// with a non-blank value, or null. A missing property, a property that is not a string, or
        /// a getter that throws simply moves on to the next name.
        /// </summary>
        private static string? GetOptionalCombinationLabel(FemBeam.CoreModel.LoadCombination combination, params string[] propertyNames)

        {

            if (combination == null || propertyNames == null) return null;



            foreach (var name in propertyNames)

            {

                if (string.IsNullOrWhiteSpace(name)) continue;

                try

                {

                    var prop = typeof(FemBeam.CoreModel.LoadCombination).GetProperty(

                        name,

                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

                    if (prop == null || !prop.CanRead) continue;



                    if (prop.GetValue(combination, null) is string value && !string.IsNullOrWhiteSpace(value))

                        return value;

                }

                catch

                {

                    // Optional metadata only.

                }

            }



            return null;

        }



        /// <summary>
        /// Collapses whitespace, with no-break spaces counted as whitespace, into single spaces and
        /// removes spaces inside brackets and before commas. For example, "  1.35 ( G )  ,Q" splits
        /// and joins to "1.35 ( G ) ,Q" and then becomes "1.35 (G),Q". Blank or null input gives an
        /// empty string.
        /// </summary>
        private static string NormalizeCombinationLabel(string? value)

        {

            if (string.IsNullOrWhiteSpace(value)) return string.Empty;



            var normalized = value

                .Replace('\u00A0', ' ')

                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

            var joined = string.Join(" ", normalized);

            return joined

                .Replace("( ", "(")

                .Replace(" )", ")")

                .Replace(" ,", ",")

                .Trim();

        }



        /// <summary>
        /// Passes the set name on to the project libraries as a selection hint; any exception is
        /// discarded so that setting the hint never interrupts the caller.
        /// </summary>
        private void TrySetCurrentCombinationSetSelectionHint(string name)

        {

            try { ProjectUserLibraries.SetActiveCombinationSetName(name); }

            catch { }

        }



        /// <summary>
        /// Looks for the first writable property on this window, public or not, among the four
        /// listed names that can hold a LoadCombination. It sets that property and stops. Names
        /// that are missing, read-only or of an incompatible type are skipped, and exceptions are
        /// discarded per name.
        /// </summary>
        private void TrySetOwnerActiveCombinationTo(FemBeam.CoreModel.LoadCombination combination)

        {

            if (combination == null) return;



            foreach (var propName in new[] { "ActiveCombination", "SelectedCombination", "CurrentCombination", "SelectedLoadCombination" })

            {

                try

                {

                    var prop = GetType().GetProperty(

                        propName,

                        System.Reflection.BindingFlags.Instance |

                        System.Reflection.BindingFlags.Public |

                        System.Reflection.BindingFlags.NonPublic);



                    if (prop != null &&

                        prop.CanWrite &&

                        prop.PropertyType.IsAssignableFrom(typeof(FemBeam.CoreModel.LoadCombination)))

                    {

                        prop.SetValue(this, combination, null);

                        // Only one property is set, so when several candidate names exist, the
                        // earliest in the list wins.
                        break;

                    }

                }

                catch

                {

                    // Optional UI hint only.

                }

            }

        }

        /// <summary>

        /// Design-trace (DEBUG-bygg): skriver én linje til Debug-output,

        /// slik at ULS-beslutningsløypa kan følges nøyaktig. Loggen viser cycle (kjøring),

        /// where (hvor i løypa), valgt spenn/kombinasjon/punkt og etaMax-inngangene.

        /// Kompileres bort i Release.

        /// </summary>

        [System.Diagnostics.Conditional("DEBUG")]

        private void TraceDesign(string where, string? extra = null)

        {

            // Any failure while formatting the trace line is discarded, so tracing can never break
            // the design flow.
            try

            {

                var sb = new System.Text.StringBuilder();

                sb.Append("[DESIGN] ");

                sb.Append(DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));

                sb.Append(" | cycle=");

                sb.Append(_designTraceCycle.ToString(System.Globalization.CultureInfo.InvariantCulture));

                sb.Append(" | ");

                sb.Append(where);

                sb.Append(" | adwValid=");

                sb.Append(_adwLtbCacheValid ? "1" : "0");

                sb.Append(" | ulsRows=");

                sb.Append((DesignUlsSpanChecks?.Count ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture));



                // The governing row is the ULS span row with the highest EtaMax. Its span,
                // combination, point and utilisation inputs are logged so that the row the design
                // decision rests on can be identified.
                var gov = DesignUlsSpanChecks?

                    .Where(x => x != null)

                    .OrderByDescending(x => x.EtaMax)

                    .FirstOrDefault();

                if (gov != null)

                {

                    sb.Append(" | govSpan=");

                    sb.Append(gov.SpanIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    sb.Append(" | comb=");

                    sb.Append(string.IsNullOrWhiteSpace(gov.CombinationName) ? "(null)" : gov.CombinationName);

                    sb.Append(" | point=");

                    sb.Append(string.IsNullOrWhiteSpace(gov.Governing) ? "(null)" : gov.Governing);

                    sb.Append(" | etaM=");

                    sb.Append(gov.EtaM.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));

                    sb.Append(" | etaV=");

                    sb.Append(gov.EtaV.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));

                    sb.Append(" | etaLT=");

                    // EtaLT and MbRd are nullable and are written as "null" when absent, so that a
                    // missing lateral-torsional check stays visible in the log.
                    sb.Append(gov.EtaLT.HasValue ? gov.EtaLT.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "null");

                    sb.Append(" | etaMax=");

                    sb.Append(gov.EtaMax.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));

                    sb.Append(" | MbRd=");

                    sb.Append(gov.MbRd_kNm.HasValue ? gov.MbRd_kNm.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "null");

                }

                if (!string.IsNullOrWhiteSpace(extra))

                {

                    sb.Append(" | ");

                    sb.Append(extra);

                }

                System.Diagnostics.Debug.WriteLine(sb.ToString());

            }

            catch

            {

            }

        }



        /// <summary>
        /// Marked DEBUG-only like TraceDesign; its body is empty, so calls to it write nothing.
        /// </summary>
        [Conditional("DEBUG")]
        private void TraceDesignRow(string where, DesignUlsSpanRow row, string? extra = null)
        {
        }

        public void AutoDesignSelectedSpan()
        {
            // With no active span the command falls back to span 1.
            int spanNo = ActiveSpanNo ?? 1;
            if (!TryAutoDesignSpanSameFamilyCore(spanNo, out string? message))
                ShowAutoDesignMessage(message, System.Windows.MessageBoxImage.Exclamation);
        }

        public void AutoDesignForSpan(int spanNo1Based)
        {
            if (!TryAutoDesignSpanSameFamilyCore(spanNo1Based, out string? message))
                ShowAutoDesignMessage(message, System.Windows.MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// Auto-designs one span: it refreshes the input tables, builds the span demand, lists
        /// same-family candidates, picks one and applies it. It returns false with a reason at the
        /// first step that fails. On success the message is DesignAutoInfo, and the span becomes
        /// the only entry in _lastAutoDesignedSpanNos for the scheduled rerun.
        /// </summary>
        public bool TryAutoDesignSpanSameFamilyCore(int spanNo1Based, out string? message)
        {
            message = null;

            try
            {
                EnsureAutoDesignInputTablesCurrent();

                if (!TryBuildAutoDesignDemand(spanNo1Based, out var demand, out message))
                    return false;

                // demand is non-null here because TryBuildAutoDesignDemand only returns true after
                // assigning it.
                var candidates = GetAutoDesignCandidatesForDemand(demand!);
                if (candidates.Count == 0)
                {
                    message = "Auto design found no steel sections in the same family as " + GetProfileName(demand!.CurrentProfile) + ".";
                    return false;
                }

                // When no candidate passes, the selection still outputs the closest candidate but
                // returns false, so the profile is left unchanged and the message names that
                // closest section.
                if (!TrySelectAutoDesignCandidate(new[] { demand! }, candidates, out var chosen, out message))
                    return false;

                // Applying the profile happens before the status text and the refresh; the status
                // text still reads demand.CurrentProfile, which was captured before the change.
                ApplyProfileToSpan(spanNo1Based, chosen!.Profile.Profilnr);
                _lastAutoDesignedSpanNos.Clear();
                _lastAutoDesignedSpanNos.Add(spanNo1Based);

                SetAutoDesignStatus(
                    "Auto design span " + spanNo1Based.ToString(CultureInfo.InvariantCulture) + ": " +
                    GetProfileName(demand!.CurrentProfile) + " -> " + GetProfileName(chosen.Profile) +
                    " (same family: " + GetAutoDesignFamilyDisplay(demand.CurrentProfile) + ").");

                ScheduleAutoDesignRefreshAfterProfileChanges();
                message = DesignAutoInfo;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception in the sequence becomes a failure message instead of propagating
                // to the UI caller.
                message = "Auto design failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds a demand for every span from 1 to SpanProfiles.Count and collects the reasons for
        /// spans that are skipped. It chooses profiles either as one common profile or span by
        /// span, then applies all choices in one pass. The status text lists the changes and the
        /// skipped spans.
        /// </summary>
        public void AutoDesignAllSpans()
        {
            try
            {
                EnsureAutoDesignInputTablesCurrent();

                var demands = new List<AutoDesignSpanDemand>();
                var skipped = new List<string>();
                int spanCount = SpanProfiles != null ? SpanProfiles.Count : 0;

                if (spanCount <= 0)
                {
                    ShowAutoDesignMessage("No spans are available for auto design.", System.Windows.MessageBoxImage.Exclamation);
                    return;
                }

                for (int spanNo = 1; spanNo <= spanCount; spanNo++)
                {
                    if (TryBuildAutoDesignDemand(spanNo, out var demand, out var reason))
                        demands.Add(demand!);
                    else
                        skipped.Add("Span " + spanNo.ToString(CultureInfo.InvariantCulture) + ": " + reason);
                }

                if (demands.Count == 0)
                {
                    ShowAutoDesignMessage("No spans could be auto-designed.\n\n" + string.Join("\n", skipped.ToArray()), System.Windows.MessageBoxImage.Exclamation);
                    return;
                }

                var selectedBySpan = new Dictionary<int, SteelProfile>();
                var lines = new List<string>();

                // In common-profile mode all demands are checked together against each candidate.
                // EvaluateAutoDesignCandidate takes the worst utilisation over the spans, so the
                // chosen section must pass for every span at once.
                if (UseSameProfileToAllSpan)
                {
                    string commonFamily = demands[0].FamilyKey;
                    // The common profile is drawn from one family's candidate list, so a mix of
                    // families is rejected before any search is made.
                    if (!demands.All(d => string.Equals(d.FamilyKey, commonFamily, StringComparison.OrdinalIgnoreCase)))
                    {
                        ShowAutoDesignMessage(
                            "Auto design with one common profile requires all auto-designed spans to use the same current section family.\n\n" +
                            "Turn off 'Use same profile for all spans' or align the span section families first.",
                            System.Windows.MessageBoxImage.Exclamation);
                        return;
                    }

                    var candidates = GetAutoDesignCandidatesForDemand(demands[0]);
                    if (!TrySelectAutoDesignCandidate(demands, candidates, out var common, out var commonMessage))
                    {
                        ShowAutoDesignMessage(commonMessage, System.Windows.MessageBoxImage.Exclamation);
                        return;
                    }

                    // Every span that had a valid demand gets the common profile, including spans
                    // whose current section is already that profile.
                    foreach (var demand in demands)
                        selectedBySpan[demand.SpanNo] = common!.Profile;

                    lines.Add("All auto-designed spans: " + GetProfileName(common!.Profile) + " (same family: " + GetAutoDesignFamilyDisplay(demands[0].CurrentProfile) + ").");
                }
                else
                {
                    foreach (var demand in demands)
                    {
                        var candidates = GetAutoDesignCandidatesForDemand(demand);
                        // In per-span mode a failing span is only added to the skipped list; the
                        // closest candidate that TrySelectAutoDesignCandidate returns on failure
                        // is ignored here.
                        if (TrySelectAutoDesignCandidate(new[] { demand }, candidates, out var chosen, out var reason))
                        {
                            selectedBySpan[demand.SpanNo] = chosen!.Profile;
                            lines.Add("Span " + demand.SpanNo.ToString(CultureInfo.InvariantCulture) + ": " + GetProfileName(demand.CurrentProfile) + " -> " + GetProfileName(chosen.Profile) + " (" + GetAutoDesignFamilyDisplay(demand.CurrentProfile) + ")");
                        }
                        else
                        {
                            skipped.Add("Span " + demand.SpanNo.ToString(CultureInfo.InvariantCulture) + ": " + reason);
                        }
                    }
                }

                if (selectedBySpan.Count == 0)
                {
                    ShowAutoDesignMessage("Auto design did not find any passing replacement.\n\n" + string.Join("\n", skipped.ToArray()), System.Windows.MessageBoxImage.Exclamation);
                    return;
                }

                // The flag is true while the span rows are rewritten one after another. The
                // finally block resets it even if a row update throws.
                _bulkApplyingSpanProfiles = true;
                try
                {
                    foreach (var pair in selectedBySpan)
                    {
                        var row = SpanProfiles.FirstOrDefault(r => r != null && r.SpanNo == pair.Key);
                        if (row != null && pair.Value != null)
                        {
                            row.Profilnr = pair.Value.Profilnr;
                            // The label is resolved against SteelProfiles right after the number
                            // changes, so the row shows the new section's name.
                            row.ResolveProfileLabel(SteelProfiles);
                            TrySetSpanProfileOverride(row.SpanNo, pair.Value.Profilnr);
                            try
                            {
                                // Errors in reclassifying one span are discarded so the remaining
                                // spans are still applied.
                                RefreshSpanSectionClassification(row.SpanNo);
                            }
                            catch { }
                        }
                    }
                }
                finally
                {
                    _bulkApplyingSpanProfiles = false;
                }

                _lastAutoDesignedSpanNos.Clear();
                // Spans are stored in ascending order; the scheduled rerun sorts and removes
                // duplicates again anyway.
                foreach (var sn in selectedBySpan.Keys.OrderBy(k => k))
                    _lastAutoDesignedSpanNos.Add(sn);

                // The view refreshes run after all rows are changed, so the grid updates once
                // instead of once per span.
                try { RefreshProfileViewsAndGrid(); } catch { }
                try { UpdateActiveSpanProfile(); } catch { }

                var sb = new StringBuilder();
                sb.Append("Auto design completed using current span section family/families.");
                foreach (var line in lines)
                    sb.AppendLine().Append(line);
                if (skipped.Count > 0)
                {
                    sb.AppendLine().Append("Skipped / not changed:");
                    foreach (var line in skipped)
                        sb.AppendLine().Append(line);
                }

                SetAutoDesignStatus(sb.ToString());
                ScheduleAutoDesignRefreshAfterProfileChanges();
            }
            catch (Exception ex)
            {
                ShowAutoDesignMessage("Auto design failed: " + ex.Message, System.Windows.MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Alternative entry point that runs the same all-span routine.
        /// </summary>
        public void AutoDesignForAllSpans() => AutoDesignAllSpans();

        /// <summary>
        /// Runs the design update, the per-span ULS update and the serviceability checks in that
        /// order, each in its own try block so that one failure does not skip the others. Errors
        /// are discarded; if a span then has no usable ULS row, demand building reports that
        /// instead.
        /// </summary>
        private void EnsureAutoDesignInputTablesCurrent()
        {
            try { PerformDesignUpdate(false); }
            catch { }

            try { UpdateDesignUls_PerSpanProfiles(); }
            catch { }

            try { RecomputeServiceabilityChecks(); }
            catch { }
        }

        /// <summary>
        /// Checks in this order: a positive span number, an assigned section, a steel span
        /// material, a steel section material, a section usable for steel design, a ULS row, a
        /// family key and a positive yield strength. The first failed check sets the message and
        /// returns false. A span with no material object passes the material check and is judged by
        /// the section alone.
        /// </summary>
        private bool TryBuildAutoDesignDemand(int spanNo, out AutoDesignSpanDemand? demand, out string? message)
        {
            demand = null;
            message = null;

            if (spanNo <= 0)
            {
                message = "Invalid span number.";
                return false;
            }

            var profile = GetEffectiveDesignProfileForSpan(spanNo);
            if (profile == null)
            {
                message = "No current section is assigned.";
                return false;
            }

            var material = GetEffectiveMaterialForSpan(spanNo);
            if (material != null && material.Kind != CoreModel.BeamMaterialKind.Steel)
            {
                message = material.Kind.ToString() + " design is not implemented yet; span is analysis only.";
                return false;
            }

            if (profile.MaterialType != ZennoDor.SectionLibrary.SectionMaterialType.MetalSteel)
            {
                message = profile.MaterialTypeText + " section design is not implemented yet; span is analysis only.";
                return false;
            }

            if (!profile.CanUseForSteelCrossSectionDesign)
            {
                message = "Current section " + GetProfileName(profile) + " cannot be used for steel cross-section auto design.";
                return false;
            }

            // Bruker fanens DesignUlsSpanChecks som beslutningsgrunnlag for spennet.
            var uls = DesignUlsSpanChecks?
                .FirstOrDefault(r => r != null && r.SpanIndex == spanNo && r.IsDesignImplemented);
            if (uls == null)
            {
                message = "No current ULS design demand is available for the span. Run analysis/design first.";
                return false;
            }

            // Of the SLS rows for the span, the one with the largest deflection is the reference.
            // If there is no row, or its deflection is not positive, DeltaRef_mm stays null and
            // the candidate deflection check is skipped.
            var sls = DesignSpanChecks?
                .Where(r => r != null && r.SpanIndex == spanNo)
                .OrderByDescending(r => r.Delta_mm)
                .FirstOrDefault();

            // The current section's Iy is the reference stiffness that candidate deflections are
            // scaled from; a non-positive value leaves Iref_m4 null.
            double iyCurrent = ProfileProps.Iy_m4(profile);
            double span_m = 0.0;
            if (uls != null)
            {
                span_m = GetSpanLengthForAutoDesign(spanNo);
            }
            // The demand stores absolute moment and shear so that sagging and hogging, or negative
            // shear, count the same against resistance. If the SLS row has no positive limit,
            // SlsLimit falls back to SlsLimit_L_over_delta.
            demand = new AutoDesignSpanDemand
            {
                SpanNo = spanNo,
                CurrentProfile = profile,
                Material = material,
                FamilyKey = BuildAutoDesignFamilyKey(profile),
                MEdAbs_kNm = Math.Abs(uls.MEd_kNm),
                VEdAbs_kN = Math.Abs(uls.VEd_kN),
                DeltaRef_mm = sls != null && sls.Delta_mm > 0 ? (double?)sls.Delta_mm : null,
                Iref_m4 = iyCurrent > 0 ? (double?)iyCurrent : null,
                SlsLimit = sls != null && sls.Limit > 0 ? sls.Limit : SlsLimit_L_over_delta,
                SpanLength_m = span_m,
                Fy_MPa = GetEffectiveFykForSpan(spanNo, profile, DesignFy_MPa),
            };

            if (string.IsNullOrWhiteSpace(demand.FamilyKey))
            {
                message = "Could not identify the current section family for " + GetProfileName(profile) + ".";
                return false;
            }

            // A yield strength of about zero would make every resistance zero, so such a span is
            // rejected here and never reaches candidate evaluation.
            if (demand.Fy_MPa <= 1e-9)
            {
                message = "No steel yield strength is available for the span material.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the steel sections usable for cross-section design whose family key matches the
        /// demand's key, ignoring case, and whose Iy and Wy are both positive. The list is ordered
        /// by GetAutoDesignSortKey, with SteelProfileNaturalComparer breaking ties. The current
        /// section itself is included if it meets these filters. A null demand or library gives an
        /// empty list.
        /// </summary>
        private List<SteelProfile> GetAutoDesignCandidatesForDemand(AutoDesignSpanDemand demand)
        {
            if (demand == null || SteelProfiles == null)
                return new List<SteelProfile>();

            string familyKey = demand.FamilyKey;
            return SteelProfiles
                .Where(p => p != null)
                .Where(p => p.MaterialType == ZennoDor.SectionLibrary.SectionMaterialType.MetalSteel)
                .Where(p => p.CanUseForSteelCrossSectionDesign)
                .Where(p => string.Equals(BuildAutoDesignFamilyKey(p), familyKey, StringComparison.OrdinalIgnoreCase))
                .Where(p => ProfileProps.Iy_m4(p) > 1e-12)
                .Where(p => ProfileProps.Wy_m3(p) > 1e-12)
                .OrderBy(GetAutoDesignSortKey)
                .ThenBy(p => p, SteelProfileNaturalComparer.Instance)
                .ToList();
        }

        /// <summary>
        /// Walks the candidates in the given order and returns the first whose EtaMax is at most
        /// 1.0, allowing 1e-9 for rounding, and whose deflection check passes. If none passes,
        /// chosen is set to the candidate with the lowest EtaMax and the method still returns
        /// false. Candidates that cannot be evaluated are ignored.
        /// </summary>
        private bool TrySelectAutoDesignCandidate(
            IEnumerable<AutoDesignSpanDemand> demands,
            IList<SteelProfile> candidates,
            out AutoDesignCandidateResult? chosen,
            out string? message)
        {
            chosen = null;
            message = null;

            if (demands == null)
            {
                message = "No design demands are available.";
                return false;
            }

            var demandList = demands.Where(d => d != null).ToList();
            if (demandList.Count == 0)
            {
                message = "No design demands are available.";
                return false;
            }

            if (candidates == null || candidates.Count == 0)
            {
                message = "No candidate sections are available in the current section family.";
                return false;
            }

            var evaluations = new List<AutoDesignCandidateResult>();
            foreach (var candidate in candidates)
            {
                var result = EvaluateAutoDesignCandidate(candidate, demandList);
                if (result == null)
                    continue;

                if (result.EtaMax <= 1.0 + 1e-9 && result.SlsOk)
                {
                    chosen = result;
                    return true;
                }

                evaluations.Add(result);
            }

            // The closest candidate is ranked by utilisation only, with sort key as a tie-break;
            // its SLS result is not considered.
            var closest = evaluations
                .OrderBy(r => r.EtaMax)
                .ThenBy(r => r.SortKey)
                .FirstOrDefault();
            if (closest != null)
            {
                chosen = closest;
                message = "No section in the current family passed all preliminary checks. Closest candidate is " + GetProfileName(closest.Profile) + " with eta=" + closest.EtaMax.ToString("0.###", CultureInfo.InvariantCulture) + ".";
                return false;
            }

            message = "No usable candidate could be evaluated.";
            return false;
        }

        // Auto design bruker den samme formelen som SLS Delta-verifikasjonen:
        // Delta_pred = Delta_ref * Iy_ref / Iy_candidate.
        private AutoDesignCandidateResult? EvaluateAutoDesignCandidate(SteelProfile? profile, IList<AutoDesignSpanDemand> demands)
        {
            if (profile == null || demands == null || demands.Count == 0)
                return null;

            double Ix = ProfileProps.Iy_m4(profile);
            double Wx = ProfileProps.Wy_m3(profile);
            if (Ix <= 1e-12 || Wx <= 1e-12)
                return null;

            double etaM = 0.0;
            double etaV = 0.0;
            double? deltaPredMax = null;
            bool slsOk = true;

            foreach (var d in demands)
            {
                // Bending resistance comes from the Eurocode 3 helper with the demand's yield
                // strength and DesignGammaM0; a zero resistance rejects the candidate outright.
                double MRd = FemBeam.Design.Eurocode3.BendingResistance_MRd_kNm(profile, d.Fy_MPa, DesignGammaM0);
                if (MRd <= 1e-12)
                    return null;

                double currentEtaM = d.MEdAbs_kNm / MRd;
                if (currentEtaM > etaM)
                    etaM = currentEtaM;

                double? VRd = FemBeam.Design.Eurocode3.ShearResistance_VRd_kN(profile, d.Fy_MPa, DesignGammaM0, out _);
                if (VRd.HasValue && VRd.Value > 1e-12)
                {
                    double currentEtaV = d.VEdAbs_kN / VRd.Value;
                    if (currentEtaV > etaV)
                        etaV = currentEtaV;
                }
                else if (d.VEdAbs_kN > 1e-9)
                {
                    return null;
                }

                if (d.DeltaRef_mm.HasValue && d.Iref_m4.HasValue && d.Iref_m4.Value > 1e-12)
                {
                    // Deflection scales inversely with Iy at the same load. For example, 20 mm at
                    // a reference Iy of 8e-5 m4 predicts 16 mm for a candidate with Iy 1e-4 m4.
                    double deltaPred = d.DeltaRef_mm.Value * d.Iref_m4.Value / Ix;
                    if (!deltaPredMax.HasValue || deltaPred > deltaPredMax.Value)
                        deltaPredMax = deltaPred;

                    double limit = d.SlsLimit > 0.0 ? d.SlsLimit : 300.0;
                    if (deltaPred > 1e-12 && d.SpanLength_m > 1e-12)
                    {
                        // This value is the span in millimetres divided by the predicted
                        // deflection, that is the L/δ ratio. With a 6 m span and 16 mm it is 375,
                        // which meets a limit of 300; a ratio below the limit marks SLS as failed.
                        double actualDelta_mm = d.SpanLength_m * 1000.0 / deltaPred;
                        if (actualDelta_mm + 1e-9 < limit)
                            slsOk = false;
                    }
                }
            }

            // Utilisation is the larger of the bending and shear ratios; deflection only affects
            // SlsOk and never raises EtaMax.
            double etaMax = Math.Max(etaM, etaV);
            return new AutoDesignCandidateResult
            {
                Profile = profile,
                EtaM = etaM,
                EtaV = etaV,
                EtaMax = etaMax,
                DeltaPred_mm = deltaPredMax,
                SlsOk = slsOk,
                SortKey = GetAutoDesignSortKey(profile),
            };
        }

        /// <summary>
        /// Reruns analysis and verification for the spans that were just changed, or for the active
        /// span if none were recorded. Posting at ApplicationIdle lets pending UI and binding
        /// updates from the profile change finish first. If posting fails, the rerun happens
        /// immediately on the current call.
        /// </summary>
        private void ScheduleAutoDesignRefreshAfterProfileChanges()
        {
            var spans = _lastAutoDesignedSpanNos
                .Where(s => s > 0)
                .Distinct()
                .OrderBy(s => s)
                .ToList();

            if (spans.Count == 0)
            {
                if (ActiveSpanNo.HasValue)
                    spans.Add(ActiveSpanNo.Value);
            }

            try
            {
                Dispatcher.BeginInvoke(new Action(() => RunAutoDesignFinalRerunAndVerification(spans)), DispatcherPriority.ApplicationIdle);
            }
            catch
            {
                RunAutoDesignFinalRerunAndVerification(spans);
            }
        }
    }
}
