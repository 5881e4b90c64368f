/*
 * Prepares and gathers the data for a directional section-class audit report on the main window.
 * PrepareDirectionalClassReportState runs a fixed series of refresh steps, each found by trying a
 * list of candidate method names, and stores a summary of what worked and what failed in a shared
 * field. EnrichDirectionalClassReportData then copies that summary and a timestamp into
 * ReportData, along with per-span class rows. The span rows are also the fallback for the ULS
 * audit rows, which are read from two sources and merged into one row per span, combination,
 * check, station and position.
 */
using FemBeam.BeamGeometry;
using FemBeam.Reporting;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace FemBeam
{
    public partial class MainWindow : Window, FemBeam.Design.IJointsShearProvider, INotifyPropertyChanged
    {
        /// <summary>
        /// Summary text written by PrepareDirectionalClassReportState and read by
        /// EnrichDirectionalClassReportData; it stays null until the preparation has run once.
        /// </summary>
        private string _directionalAuditPreparationNote;

        /// <summary>
        /// Maps a material kind to a report module key, ignoring case. Null or blank gives
        /// "Unknown", the three named kinds get fixed keys, and any other kind is trimmed and given
        /// an ".AnalysisOnly" suffix, so " Aluminium " becomes "Aluminium.AnalysisOnly".
        /// </summary>
        private static string ResolveReportDesignModuleKey(string materialKind)
        {
            if (string.IsNullOrWhiteSpace(materialKind))
            {
                return "Unknown";
            }

            if (string.Equals(materialKind, "Steel", StringComparison.OrdinalIgnoreCase))
            {
                return "Steel.FirstGeneration";
            }

            if (string.Equals(materialKind, "Concrete", StringComparison.OrdinalIgnoreCase))
            {
                return "Concrete.Future";
            }

            if (string.Equals(materialKind, "Timber", StringComparison.OrdinalIgnoreCase))
            {
                return "Timber.Future";
            }

            return materialKind.Trim() + ".AnalysisOnly";
        }

        /// <summary>
        /// Pulls a compact steel grade out of a material name, or returns the trimmed name
        /// unchanged when no grade pattern is found; null or blank gives "Material".
        /// </summary>
        private static string ExtractReportMaterialGrade(string materialName)
        {
            string text = (materialName ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return "Material";
            }

            // The word boundaries require the three digits to end the token. "Steel s 355"
            // matches, but "S355JR" does not, because J follows the digits with no boundary, so
            // the whole text comes back.
            Match m = Regex.Match(
                text,
                @"\bS\s*\d{3}\b",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

            if (m.Success)
            {
                // Upper-cases the match and removes its inner whitespace, so "s 355" becomes
                // "S355".
                return Regex.Replace(m.Value.ToUpperInvariant(), @"\s+", string.Empty);
            }

            return text;
        }

        /// <summary>
        /// True only for finite values above 1e-12. Zero, negatives, NaN and both infinities all
        /// give false.
        /// </summary>
        private static bool IsFinitePositiveReportValue(double value)
        {
            return !double.IsNaN(value)
                && !double.IsInfinity(value)
                && value > 1.0E-12;
        }

        /// <summary>
        /// Runs the pre-report refresh chain in a fixed order. The ULS rows are built, the ADW/LTB
        /// cache is invalidated and refreshed, the ULS rows are rebuilt, and only then are the LTB
        /// values written into those rows. A step that fails adds a warning and does not stop the
        /// chain, so the note can report a partial sync.
        /// </summary>
        private void PrepareDirectionalClassReportState()
        {
            List<string> actions = new List<string>();
            List<string> warnings = new List<string>();

            // Commit any open DataGrid edits before recalculating anything.
            try
            {
                // The call is already meant not to throw; the catch still turns any exception that
                // escapes into a warning so the rest of the chain runs.
                TryCommitAllGridsEdits_NoThrow();
            }
            catch (Exception ex)
            {
                warnings.Add("Grid commit: " + ex.Message);
            }

            // The refresh helper gets the warnings list and can add its own messages; a true
            // result is logged as a completed action.
            if (DirectionalAuditRefreshAllSpanClassifications(warnings))
            {
                actions.Add("span classifications");
            }

            object _ignored;
            string runError;
            // The candidate names are tried as alternatives. Success means one of them ran, and
            // any failure text, including a lookup failure, becomes a warning.
            if (DirectionalAuditInvokeNoArg(
                new[] { "UpdateDesignUls_PerSpanProfiles", "RecomputeUlsPerSpanChecks", "PerformDesignUpdate" },
                out _ignored,
                out runError))
            {
                actions.Add("ULS rows");
            }
            else
            {
                warnings.Add("ULS refresh: " + runError);
            }

            string invalidateError;
            // The result of the invalidation is not used. Only its error text is checked below,
            // and an error containing "not found" is treated as no candidate method being present
            // rather than as a warning.
            DirectionalAuditInvokeNoArg(
                new[] { "InvalidateAdvancedDesignLtbCache", "InvalidateAdvancedDesignCache" },
                out _ignored,
                out invalidateError);
            if (!string.IsNullOrWhiteSpace(invalidateError) &&
                invalidateError.IndexOf("not found", StringComparison.OrdinalIgnoreCase) < 0)
            {
                warnings.Add("ADW cache invalidation: " + invalidateError);
            }

            bool ltbHeadlessOk = false;
            object ltbResult;
            string ltbError;
            if (DirectionalAuditInvokeNoArg(
                new[] { "RefreshAdvancedDesignCachesFromMainWindowState", "EnsureAdvancedDesignLtbLiveNow", "RefreshAdvancedDesignCaches" },
                out ltbResult,
                out ltbError))
            {
                // A result that is not a bool, null included, counts as success. Only an explicit
                // false marks the headless refresh as failed.
                ltbHeadlessOk = !(ltbResult is bool) || (bool)ltbResult;
                if (ltbHeadlessOk)
                {
                    actions.Add("headless ADW/LTB cache");
                }
                else
                {
                    warnings.Add("Headless ADW/LTB refresh returned false.");
                }
            }
            else
            {
                warnings.Add("Headless ADW/LTB refresh: " + ltbError);
            }

            // Recompute the ULS rows after the ADW/LTB refresh.
            string finalUlsError;
            // This rebuild puts the refreshed cache into the ULS rows. As with invalidation, "not
            // found" errors are left out of the warnings.
            DirectionalAuditInvokeNoArg(
                new[] { "UpdateDesignUls_PerSpanProfiles", "RecomputeUlsPerSpanChecks" },
                out _ignored,
                out finalUlsError);
            if (!string.IsNullOrWhiteSpace(finalUlsError) &&
                finalUlsError.IndexOf("not found", StringComparison.OrdinalIgnoreCase) < 0)
            {
                warnings.Add("Final ULS rebuild: " + finalUlsError);
            }

            // Publish the LTB values into the rebuilt ULS rows before report export.
            string ltbApplyError;
            bool ltbApplied = DirectionalAuditInvokeNoArg(
                new[] { "ApplyAdvancedDesignLtbToCurrentUlsTable_NoSolve", "RefreshAfterAdvancedDesignApply" },
                out _ignored,
                out ltbApplyError);
            if (ltbApplied)
            {
                // The publish action is listed only when the headless refresh also succeeded. A
                // successful publish after a failed refresh adds neither an action nor a warning.
                if (ltbHeadlessOk)
                {
                    actions.Add("LTB values published to ULS rows");
                }
            }
            else
            {
                warnings.Add("LTB publication: " + ltbApplyError);
            }

            // Duplicates are removed before joining, giving for example "Synchronized: span
            // classifications, ULS rows. Warnings: ULS refresh: …". With no actions the text
            // starts with the fixed "No pre-report synchronization step completed." sentence.
            _directionalAuditPreparationNote = (actions.Count > 0
                ? "Synchronized: " + string.Join(", ", actions.Distinct().ToArray()) + "."
                : "No pre-report synchronization step completed.") +
                (warnings.Count > 0
                    ? " Warnings: " + string.Join(" | ", warnings.Distinct().ToArray())
                    : string.Empty);
        }

        /// <summary>
        /// Fills the directional audit fields of a report. A null report is ignored. It should run
        /// after PrepareDirectionalClassReportState so that the note reflects this export.
        /// </summary>
        private void EnrichDirectionalClassReportData(ReportData data)
        {
            if (data == null)
            {
                return;
            }

            // The timestamp is in UTC, so it does not depend on the machine's time zone.
            data.DirectionalAuditGeneratedUtc = DateTime.UtcNow;
            // Falls back to a generic sentence when no preparation note has been stored or it is
            // blank.
            data.DirectionalAuditNote = string.IsNullOrWhiteSpace(_directionalAuditPreparationNote)
                ? "Directional audit data was built from the current report/runtime state."
                : _directionalAuditPreparationNote;

            // Only the span-class rows are filled here; the ULS and LTB lists below are assigned
            // as new empty lists.
            var classRows = BuildDirectionalClassSpanAuditRows();
            data.DirectionalClassSpans = classRows;
            data.DirectionalUlsRows = new List<DirectionalUlsAuditRow>();
            data.DirectionalLtbRows = new List<DirectionalLtbAuditRow>();
        }

        /// <summary>
        /// Builds one audit row per usable span item read through member lookups with several
        /// candidate names. For each span it records the calculated, override and used class in
        /// both moment directions, where the class came from, and the section modulus chosen for
        /// each direction. The result is sorted by span number.
        /// </summary>
        private List<DirectionalClassSpanAuditRow> BuildDirectionalClassSpanAuditRows()
        {
            var rows = new List<DirectionalClassSpanAuditRow>();
            // Returns an empty list, not null, when neither collection member can be found.
            var sourceRows = DirectionalAuditGetEnumerableMember(this, "SpanProfiles", "SpanProfileRows");
            if (sourceRows == null)
            {
                return rows;
            }

            foreach (var item in sourceRows)
            {
                if (item == null)
                {
                    continue;
                }

                // Items with no readable span number (the default is 0) or a non-positive one are
                // skipped, so span numbering is taken to start at 1.
                int span = DirectionalAuditGetInt(item, 0, "SpanNo", "SpanIndex", "Span");
                if (span <= 0)
                {
                    continue;
                }

                // The effective profile may be null. Later calls take it as it is, and the Profile
                // column then falls back to strings read from the item.
                var profile = DirectionalAuditGetEffectiveProfile(span);
                object classInfo = DirectionalAuditGetMember(item, "SectionClassification", "DirectionalClassification");
                object moverride = DirectionalAuditGetMember(classInfo, "MPlusOverride", "PlusOverride", "OverrideMPlus");
                object moverride2 = DirectionalAuditGetMember(classInfo, "MMinusOverride", "MinusOverride", "OverrideMMinus");
                bool hasPlusOverride = DirectionalAuditGetBool(moverride, false, "IsEnabled", "Enabled", "UseOverride");
                bool hasMinusOverride = DirectionalAuditGetBool(moverride2, false, "IsEnabled", "Enabled", "UseOverride");
                string calculatedPlus = DirectionalAuditClassText(DirectionalAuditGetMember(classInfo, "CalculatedMPlus", "MPlusCalculated", "CalculatedPlus"));
                string calculatedMinus = DirectionalAuditClassText(DirectionalAuditGetMember(classInfo, "CalculatedMMinus", "MMinusCalculated", "CalculatedMinus"));
                // When an override is disabled its column shows "—" and its value is not read.
                string overridePlus = hasPlusOverride ? DirectionalAuditClassText(DirectionalAuditGetMember(moverride, "Value", "ClassValue", "CustomValue")) : "—";
                string overrideMinus = hasMinusOverride ? DirectionalAuditClassText(DirectionalAuditGetMember(moverride2, "Value", "ClassValue", "CustomValue")) : "—";
                string usedPlus = DirectionalAuditClassText(DirectionalAuditGetMember(classInfo, "UsedMPlus", "MPlusUsed", "UsedPlus"));
                string usedMinus = DirectionalAuditClassText(DirectionalAuditGetMember(classInfo, "UsedMMinus", "MMinusUsed", "UsedMinus"));
                // When the stored used class is unavailable it is rebuilt from the enabled
                // override, or else from the calculated class. For example, with M+ override
                // enabled at class 2 and calculated class 3, M+ uses class 2.
                if (DirectionalAuditIsUnavailableClass(usedPlus))
                {
                    usedPlus = hasPlusOverride ? overridePlus : calculatedPlus;
                }
                if (DirectionalAuditIsUnavailableClass(usedMinus))
                {
                    usedMinus = hasMinusOverride ? overrideMinus : calculatedMinus;
                }

                string materialName = DirectionalAuditGetEffectiveMaterialName(span);
                double? fy = DirectionalAuditGetEffectiveFy(span, profile);
                string materialSource = DirectionalAuditGetMaterialSource(span, item);
                string sourcePlus = DirectionalAuditResolveClassSource(profile, item, classInfo, true, hasPlusOverride, calculatedPlus, usedPlus);
                string sourceMinus = DirectionalAuditResolveClassSource(profile, item, classInfo, false, hasMinusOverride, calculatedMinus, usedMinus);

                // The modulus basis and value follow the used class in each direction, so the M+
                // and M− columns can use different section moduli for the same profile.
                rows.Add(new DirectionalClassSpanAuditRow
                {
                    Span = span,
                    Profile = profile != null ? (profile.Profile ?? profile.Series ?? string.Empty) : DirectionalAuditGetString(item, "Profile", "ProfileName"),
                    Material = materialName,
                    MaterialSource = materialSource,
                    Fy_MPa = fy,
                    TopFlangeClass = DirectionalAuditClassText(DirectionalAuditGetMember(classInfo, "TopFlange", "TopFlangeClass")),
                    BottomFlangeClass = DirectionalAuditClassText(DirectionalAuditGetMember(classInfo, "BottomFlange", "BottomFlangeClass")),
                    WebMPlusClass = DirectionalAuditClassText(DirectionalAuditGetMember(classInfo, "WebMPlus", "WebClassMPlus")),
                    WebMMinusClass = DirectionalAuditClassText(DirectionalAuditGetMember(classInfo, "WebMMinus", "WebClassMMinus")),
                    CalculatedMPlus = calculatedPlus,
                    CalculatedMMinus = calculatedMinus,
                    OverrideMPlus = overridePlus,
                    OverrideMMinus = overrideMinus,
                    UsedMPlus = usedPlus,
                    UsedMMinus = usedMinus,
                    SourceMPlus = sourcePlus,
                    SourceMMinus = sourceMinus,
                    ModulusBasisMPlus = DirectionalAuditModulusBasis(usedPlus),
                    ModulusBasisMMinus = DirectionalAuditModulusBasis(usedMinus),
                    ModulusMPlus_m3 = DirectionalAuditSectionModulus(profile, usedPlus),
                    ModulusMMinus_m3 = DirectionalAuditSectionModulus(profile, usedMinus),
                    Note = DirectionalAuditCombineNotes(
                        DirectionalAuditGetString(classInfo, "Source", "Method"),
                        DirectionalAuditGetString(classInfo, "Note", "Error", "Warning"))
                });
            }

            // OrderBy is a stable sort, so items that share a span number keep their source order
            // instead of being merged.
            return rows.OrderBy(x => x.Span).ToList();
        }

        /// <summary>
        /// Builds the ULS audit rows from two sources in turn: first the governing ULS table, then
        /// the advanced design report cache. The second source only fills gaps in rows that share a
        /// key with the first. Sorting puts rows with no station or position first, since those
        /// fall back to int.MinValue and double.MinValue.
        /// </summary>
        private List<DirectionalUlsAuditRow> BuildDirectionalUlsAuditRows(IList<DirectionalClassSpanAuditRow> spanAuditRows)
        {
            var rows = new List<DirectionalUlsAuditRow>();
            var byKey = new Dictionary<string, DirectionalUlsAuditRow>(StringComparer.OrdinalIgnoreCase);

            // The property lookup is tried first. Only when no property gives a collection are the
            // cache methods tried, and their error text is ignored.
            var sourceUls = DirectionalAuditGetEnumerableMember(this, "DesignUlsSpanChecks", "UlsSpanChecks", "DesignUlsRows");
            if (sourceUls == null)
            {
                object ulsCache;
                string _ignored;
                DirectionalAuditTryInvokeMethod(this, new[] { "GetUlsPerSpanCacheRows_BestEffort", "GetUlsPerSpanCacheRows" }, new object[0], out ulsCache, out _ignored);
                sourceUls = ulsCache as System.Collections.IEnumerable;
            }

            // The first source appended wins conflicts: on a key match, its non-empty fields are
            // kept.
            DirectionalAuditAppendUlsRows(sourceUls, spanAuditRows, rows, byKey, "ULS governing table");

            object advCache;
            string advError;
            // The method result is used when it is enumerable; otherwise the property names are
            // tried.
            DirectionalAuditTryInvokeMethod(this, new[] { "GetAdvancedDesignReportRowsCache", "GetAdvancedDesignReportRows" }, new object[0], out advCache, out advError);
            var advRows = advCache as System.Collections.IEnumerable;
            if (advRows == null)
            {
                advRows = DirectionalAuditGetEnumerableMember(this, "AdvancedDesignRows", "AdvancedDesignReportRows");
            }

            DirectionalAuditAppendUlsRows(advRows, spanAuditRows, rows, byKey, "Advanced Design report cache");

            // Null combination and check names sort as empty strings. The position key prefers
            // global, then local, then XEd, the same order used by DirectionalAuditUlsKey.
            return rows
                .OrderBy(x => x.SpanIndex)
                .ThenBy(x => x.CombinationName ?? string.Empty)
                .ThenBy(x => x.Governing ?? string.Empty)
                .ThenBy(x => x.StationNo ?? int.MinValue)
                .ThenBy(x => x.XGlobal_m ?? x.XLocal_m ?? x.XEd_m ?? double.MinValue)
                .ToList();
        }

        /// <summary>
        /// Turns each source item into an audit row and either adds it or merges it into an earlier
        /// row with the same key. The dictionary's comparer sets how keys match; the caller here
        /// uses a case-insensitive one. A null source, result or dictionary makes this a no-op.
        /// </summary>
        private void DirectionalAuditAppendUlsRows(
            System.Collections.IEnumerable sourceRows,
            IList<DirectionalClassSpanAuditRow> spanAuditRows,
            IList<DirectionalUlsAuditRow> result,
            IDictionary<string, DirectionalUlsAuditRow> byKey,
            string sourceKind)
        {
            if (sourceRows == null || result == null || byKey == null)
            {
                return;
            }

            foreach (var item in sourceRows)
            {
                var row = DirectionalAuditBuildUlsRow(item, spanAuditRows, sourceKind);
                // Rows with no usable span number are dropped before keying, the same rule the
                // span-class builder uses.
                if (row == null || row.SpanIndex <= 0)
                {
                    continue;
                }

                string key = DirectionalAuditUlsKey(row);
                DirectionalUlsAuditRow existing;
                // Only the first row for a key is added to the result list. Later matches change
                // that same object in place, so the list and the dictionary always refer to the
                // same instances.
                if (byKey.TryGetValue(key, out existing))
                {
                    DirectionalAuditMergeUlsRows(existing, row);
                }
                else
                {
                    byKey[key] = row;
                    result.Add(row);
                }
            }
        }

        /// <summary>
        /// Maps one source row to an audit row. Missing class, class source and section modulus are
        /// taken from the span row for that span and moment side, and MRd and λLT are derived when
        /// they are absent. Rows with no usable class, or class 4, have all resistance and bending
        /// utilisation values cleared and their result set to "N/A".
        /// </summary>
        private DirectionalUlsAuditRow DirectionalAuditBuildUlsRow(
            object source,
            IList<DirectionalClassSpanAuditRow> spanAuditRows,
            string sourceKind)
        {
            if (source == null)
            {
                return null;
            }

            int spanNo = DirectionalAuditGetInt(source, 0, "SpanIndex", "SpanNo", "Span");
            double? moment = DirectionalAuditGetNullableDouble(source, "MEd_kNm", "MEd", "MomentEd_kNm", "Moment_kNm");
            // The side is normalised from the stored text and the moment value. The comparisons
            // below use the exact string "M−" with a Unicode minus sign, and any other value
            // counts as the M+ side.
            string side = DirectionalAuditNormalizeMomentSide(
                DirectionalAuditGetMember(source, "MomentSideText", "MomentSide", "Side"),
                moment);

            // Takes the first span row with a matching span number; with no match, every
            // span-based fallback below is skipped.
            var spanInfo = spanAuditRows != null
                ? spanAuditRows.FirstOrDefault(x => x != null && x.Span == spanNo)
                : null;

            string rowClass = DirectionalAuditClassText(DirectionalAuditGetMember(source, "SectionClass", "SectionClassUsed", "UsedSectionClass", "ClassUsed"));
            string rowClassSource = DirectionalAuditGetString(source, "SectionClassSource", "ClassSource", "UsedSectionClassSource");
            if (DirectionalAuditIsUnavailableClass(rowClass) && spanInfo != null)
            {
                rowClass = side == "M−" ? spanInfo.UsedMMinus : spanInfo.UsedMPlus;
            }
            if (string.IsNullOrWhiteSpace(rowClassSource) && spanInfo != null)
            {
                rowClassSource = side == "M−" ? spanInfo.SourceMMinus : spanInfo.SourceMPlus;
            }
            if (!string.IsNullOrWhiteSpace(rowClassSource))
            {
                // The label is normalised first and then decorated with the class, so sources from
                // both input tables end up in the same form.
                rowClassSource = DirectionalAuditDecorateClassSource(DirectionalAuditNormalizeClassSourceLabel(rowClassSource), rowClass);
            }

            // An explicit usability flag on the source row takes priority over the class text.
            // Class 4 is then forced to be unusable in every case, even when the row's flag says
            // true.
            bool usable = DirectionalAuditGetNullableBool(source, "HasUsableSectionClass", "SectionClassAvailable", "HasSectionClass") ?? DirectionalAuditIsUsableClass(rowClass);
            if (DirectionalAuditClassNumber(rowClass) == 4)
            {
                usable = false;
            }

            string modulusBasis = DirectionalAuditGetString(source, "SectionModulusBasis", "WyBasis", "ResistanceBasis");
            if (string.IsNullOrWhiteSpace(modulusBasis))
            {
                modulusBasis = DirectionalAuditModulusBasis(rowClass);
            }

            double? modulusUsed = DirectionalAuditGetNullableDouble(source, "SectionModulusUsed_m3", "WyUsed_m3", "WUsed_m3", "Wy_m3");
            if (!modulusUsed.HasValue && spanInfo != null)
            {
                modulusUsed = side == "M−" ? spanInfo.ModulusMMinus_m3 : spanInfo.ModulusMPlus_m3;
            }
            // For unusable rows any stored or inherited modulus is dropped, and the basis is reset
            // from the class so it matches the missing value.
            if (!usable)
            {
                modulusUsed = null;
                modulusBasis = DirectionalAuditModulusBasis(rowClass);
            }

            double? etaM = DirectionalAuditGetNullableDouble(source, "EtaM", "Eta_M");
            double? etaLt = DirectionalAuditGetNullableDouble(source, "EtaLT", "Eta_LTB");
            double? etaV = DirectionalAuditGetNullableDouble(source, "EtaV", "Eta_V");
            double? etaMax = DirectionalAuditGetNullableDouble(source, "EtaMax", "Eta", "Utilization");
            // When no overall utilisation is stored, it is the largest of the three partial ratios
            // the helper takes in.
            if (!etaMax.HasValue)
            {
                etaMax = DirectionalAuditMaximum(etaM, etaLt, etaV);
            }

            double? mRd = DirectionalAuditGetNullableDouble(source, "MRd_kNm", "MRd", "MomentResistance_kNm");
            string note = DirectionalAuditGetString(source, "Note", "Notes", "Warning");
            // Rebuilds MRd from MEd and ηM only when both are present and ηM is finite and above
            // 1e-12. For example, MEd = −120 kNm and ηM = 0.8 give MRd = 150 kNm, and the note
            // records that the value was derived.
            if (!mRd.HasValue && usable && moment.HasValue && etaM.HasValue && etaM.Value > 1.0E-12 && DirectionalAuditIsFinite(etaM.Value))
            {
                mRd = Math.Abs(moment.Value) / etaM.Value;
                note = DirectionalAuditCombineNotes(note, "MRd was reconstructed from |MEd| / ηM because the source row did not store MRd.");
            }

            double? mbRd = DirectionalAuditGetNullableDouble(source, "MbRd_kNm", "Mb_Rd_kNm", "MbRd");
            double? chiLt = DirectionalAuditGetNullableDouble(source, "ChiLT", "Chi_LT");
            double? mcr = DirectionalAuditGetNullableDouble(source, "Mcr_kNm", "Mcr");
            double? lambdaLt = DirectionalAuditGetNullableDouble(source, "LambdaLT", "LambdaBarLT", "Lambda_LT");
            if (!lambdaLt.HasValue)
            {
                // When no λLT is stored it is derived from the modulus, the span's fy and Mcr;
                // with no span row, fy is passed as null.
                lambdaLt = DirectionalAuditDeriveLambdaLt(modulusUsed, spanInfo != null ? spanInfo.Fy_MPa : null, mcr);
            }

            // Clears the bending and LTB values for unusable rows; ηV and VEd are kept, so the
            // shear data stays in the report.
            if (!usable)
            {
                mRd = null;
                mbRd = null;
                chiLt = null;
                lambdaLt = null;
                etaM = null;
                etaLt = null;
                etaMax = null;
            }

            int? stationNo = DirectionalAuditGetNullableInt(source, "StationNo", "StationIndex", "Station");
            double? xLocal = DirectionalAuditGetNullableDouble(source, "XLocal_m", "XLocal", "LocalX_m");
            double? xGlobal = DirectionalAuditGetNullableDouble(source, "XGlobal_m", "XGlobal", "GlobalX_m");
            double? xEd = DirectionalAuditGetNullableDouble(source, "XEd_m", "X_m", "X");
            // XEd falls back to the global position, then the local one, so it stays null only
            // when all three are missing.
            if (!xEd.HasValue)
            {
                xEd = xGlobal ?? xLocal;
            }

            string result = DirectionalAuditGetString(source, "Result", "CheckResult", "ResultText", "Status", "CheckText");
            // A stored result text is replaced by "N/A" on unusable rows. On usable rows it is
            // kept, and only a blank one is built from ηmax.
            if (!usable)
            {
                result = "N/A";
            }
            else if (string.IsNullOrWhiteSpace(result))
            {
                result = DirectionalAuditResultText(usable, etaMax);
            }

            // The source note is added only when the row has no note of its own.
            if (!string.IsNullOrWhiteSpace(sourceKind) && string.IsNullOrWhiteSpace(note))
            {
                note = "Source: " + sourceKind + ".";
            }

            return new DirectionalUlsAuditRow
            {
                SpanIndex = spanNo,
                Governing = DirectionalAuditGetString(source, "Governing", "GoverningType", "CheckType"),
                CombinationName = DirectionalAuditGetString(source, "CombinationName", "Combination", "CombName"),
                StationNo = stationNo,
                XLocal_m = xLocal,
                XGlobal_m = xGlobal,
                XEd_m = xEd,
                ProfileName = DirectionalAuditGetString(source, "ProfileName", "Profile") ?? (spanInfo != null ? spanInfo.Profile : null),
                MaterialName = DirectionalAuditGetString(source, "MaterialName", "Material") ?? (spanInfo != null ? spanInfo.Material : null),
                Fy_MPa = DirectionalAuditGetNullableDouble(source, "Fy_MPa", "Fyk_MPa", "Fy") ?? (spanInfo != null ? spanInfo.Fy_MPa : null),
                MEd_kNm = moment,
                VEd_kN = DirectionalAuditGetNullableDouble(source, "VEd_kN", "VEd", "ShearEd_kN"),
                MomentSide = side,
                SectionClass = rowClass,
                SectionClassSource = string.IsNullOrWhiteSpace(rowClassSource) ? "Unavailable" : rowClassSource,
                HasUsableSectionClass = usable,
                SectionModulusBasis = modulusBasis,
                SectionModulusUsed_m3 = modulusUsed,
                MRd_kNm = mRd,
                MbRd_kNm = mbRd,
                ChiLT = chiLt,
                LambdaLT = lambdaLt,
                Mcr_kNm = mcr,
                EtaM = etaM,
                EtaLT = etaLt,
                EtaV = etaV,
                EtaMax = etaMax,
                Result = result,
                Note = note
            };
        }

        /// <summary>
        /// Builds the dedup key from span, trimmed combination, trimmed check type, station and
        /// position, joined with "|". For example, span 3, "ULS1", "Bending", station 5 at x = 2.5
        /// m gives "3|ULS1|Bending|5|2.5". A null row gives an empty key.
        /// </summary>
        private static string DirectionalAuditUlsKey(DirectionalUlsAuditRow row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            double? x = row.XGlobal_m ?? row.XLocal_m ?? row.XEd_m;
            // Positions are rounded to six decimals in invariant culture, so 1.23456789 becomes
            // "1.234568", and positions that only differ beyond that share a key.
            string xStr = x.HasValue ? x.Value.ToString("0.######", CultureInfo.InvariantCulture) : string.Empty;
            return string.Join("|", new[]
            {
                row.SpanIndex.ToString(CultureInfo.InvariantCulture),
                (row.CombinationName ?? string.Empty).Trim(),
                (row.Governing ?? string.Empty).Trim(),
                row.StationNo.HasValue ? row.StationNo.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                xStr
            });
        }

        /// <summary>
        /// Fills each empty field of the earlier row from the later one and never overwrites a
        /// value already set; a null on either side does nothing.
        /// </summary>
        private static void DirectionalAuditMergeUlsRows(DirectionalUlsAuditRow target, DirectionalUlsAuditRow source)
        {
            if (target == null || source == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(target.Governing)) target.Governing = source.Governing;
            if (string.IsNullOrWhiteSpace(target.CombinationName)) target.CombinationName = source.CombinationName;
            if (!target.StationNo.HasValue) target.StationNo = source.StationNo;
            if (!target.XLocal_m.HasValue) target.XLocal_m = source.XLocal_m;
            if (!target.XGlobal_m.HasValue) target.XGlobal_m = source.XGlobal_m;
            if (!target.XEd_m.HasValue) target.XEd_m = source.XEd_m;
            if (string.IsNullOrWhiteSpace(target.ProfileName)) target.ProfileName = source.ProfileName;
            if (string.IsNullOrWhiteSpace(target.MaterialName)) target.MaterialName = source.MaterialName;
            if (!target.Fy_MPa.HasValue) target.Fy_MPa = source.Fy_MPa;
            if (!target.MEd_kNm.HasValue) target.MEd_kNm = source.MEd_kNm;
            if (!target.VEd_kN.HasValue) target.VEd_kN = source.VEd_kN;
            if (string.IsNullOrWhiteSpace(target.MomentSide)) target.MomentSide = source.MomentSide;
            // Class, class source and modulus basis also count as empty when they hold their
            // unavailable markers, so a real value from the second source can replace them.
            if (DirectionalAuditIsUnavailableClass(target.SectionClass) && !DirectionalAuditIsUnavailableClass(source.SectionClass)) target.SectionClass = source.SectionClass;
            if (string.IsNullOrWhiteSpace(target.SectionClassSource) || string.Equals(target.SectionClassSource, "Unavailable", StringComparison.OrdinalIgnoreCase)) target.SectionClassSource = source.SectionClassSource;
            // Usability is combined with OR: either source being usable marks the merged row as
            // usable.
            target.HasUsableSectionClass = target.HasUsableSectionClass || source.HasUsableSectionClass;
            if (string.IsNullOrWhiteSpace(target.SectionModulusBasis) || string.Equals(target.SectionModulusBasis, "Unavailable", StringComparison.OrdinalIgnoreCase)) target.SectionModulusBasis = source.SectionModulusBasis;
            if (!target.SectionModulusUsed_m3.HasValue) target.SectionModulusUsed_m3 = source.SectionModulusUsed_m3;
            if (!target.MRd_kNm.HasValue) target.MRd_kNm = source.MRd_kNm;
            if (!target.MbRd_kNm.HasValue) target.MbRd_kNm = source.MbRd_kNm;
            if (!target.ChiLT.HasValue) target.ChiLT = source.ChiLT;
            if (!target.LambdaLT.HasValue) target.LambdaLT = source.LambdaLT;
            if (!target.Mcr_kNm.HasValue) target.Mcr_kNm = source.Mcr_kNm;
            if (!target.EtaM.HasValue) target.EtaM = source.EtaM;
            if (!target.EtaLT.HasValue) target.EtaLT = source.EtaLT;
            if (!target.EtaV.HasValue) target.EtaV = source.EtaV;
            if (!target.EtaMax.HasValue) target.EtaMax = source.EtaMax;
            if (string.IsNullOrWhiteSpace(target.Result)) target.Result = source.Result;
            // Notes are the only field combined from both rows rather than kept from the first.
            target.Note = DirectionalAuditCombineNotes(target.Note, source.Note);
        }
    }
}
