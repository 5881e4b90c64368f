/*
 * Builds the read-only row objects a report needs from the main window's state. Most values are
 * reached through reflection by one or more candidate property or method names, so a member that
 * is absent or throws only blanks or defaults its field. Span-based builders resolve each span's
 * profile through a reflected per-span method, falling back to the window's selected design
 * profile. They then classify the span as steel design or analysis-only, and only steel spans get
 * section class, buckling curve and resistances. Combination expressions are rebuilt from term
 * objects, or parsed from the combination's text. Zero factors are dropped unless requested, and
 * terms are ordered G, Q, S, then others. A bare family placeholder such as "G" is removed when a
 * numbered case of that family exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

using FemBeam.CoreModel;
using FemBeam.BeamGeometry;
using FemBeam.Preferences;
using static FemBeam.Design.LateralTorsionalBuckling;

namespace FemBeam.Reporting
{
    /// <summary>
    /// Central read-only builder for Report Studio inputs.
    /// Keeps report-specific reflection/data adaptation out of MainWindow.
    /// </summary>
    public static class ReportDataBuilder
    {
        // ============================================================
        // Public entry points
        // ============================================================

        public static MaterialRow BuildMaterialRow(MainWindow mw)
        {
            // A null window yields null here, unlike the list builders, which return empty lists,
            // so callers must null-check before reading fields.
            if (mw == null) return null;

            // The three names are tried in order and the first non-null value wins. When none
            // exists, mat stays null and every later read from it returns null or 0.0, so the row
            // ends up with default values.
            object mat = null;
            try
            {
                mat = TryGetProp(mw, "SelectedMaterial")
                      ?? TryGetProp(mw, "SelectedSteelMaterial")
                      ?? TryGetProp(mw, "ActiveMaterial");
            }
            catch { }

            var row = new MaterialRow();

            try
            {
                // Name and Grade each fall back to the other when blank, so a material that sets
                // only one still shows a label in both columns. Both stay null when neither is
                // set.
                row.Name = TryGetString(mat, "Name");
                row.Grade = TryGetString(mat, "Grade");

                if (string.IsNullOrWhiteSpace(row.Name)) row.Name = row.Grade;
                if (string.IsNullOrWhiteSpace(row.Grade)) row.Grade = row.Name;
            }
            catch { }

            try
            {
                // E is read in kN/m² and converted to MPa by multiplying by 1e-3. For example,
                // 210,000,000 kN/m² becomes 210,000 MPa. A missing property reads as 0.0, which
                // leaves E unset here.
                double e_kn_per_m2 = TryGetDouble(mat, "E_kNpm2");
                double nu = TryGetDouble(mat, "Nu");
                // A missing Poisson ratio reads as 0.0 and is replaced by 0.30. That happens
                // before G is derived, so G always has a usable ν.
                if (nu <= 1e-9) nu = 0.30;

                double eMpa = e_kn_per_m2 * 1e-3;
                // G comes from the isotropic relation G = E / (2(1 + ν)). For example, E = 210000
                // MPa with ν = 0.30 gives 210000 / 2.6 ≈ 80769 MPa. With no E, G is 0.0 and is not
                // stored.
                double g = (eMpa > 1e-9) ? eMpa / (2.0 * (1.0 + nu)) : 0.0;

                // Only positive results are stored, so that the constant defaults applied at the
                // end can still fill the gaps.
                if (eMpa > 1e-6) row.E_MPa = eMpa;
                if (g > 1e-6) row.G_MPa = g;
                row.Nu = nu;
            }
            catch { }

            try
            {
                // Each design value that is zero or negative becomes null, so the report shows it
                // as not set instead of printing 0.
                row.Fy_MPa = mw.DesignFy_MPa > 0 ? (double?)mw.DesignFy_MPa : null;
                row.GammaM0 = mw.DesignGammaM0 > 0 ? (double?)mw.DesignGammaM0 : null;
                row.GammaM1 = mw.DesignGammaM1 > 0 ? (double?)mw.DesignGammaM1 : null;
                row.GammaM2 = mw.DesignGammaM2 > 0 ? (double?)mw.DesignGammaM2 : null;
            }
            catch { }

            // These are independent constants, not derived from Nu. When E could not be read, the
            // row carries 210000 and 81000 together with whatever ν was read earlier.
            if (!row.E_MPa.HasValue) row.E_MPa = 210000.0;
            if (!row.G_MPa.HasValue) row.G_MPa = 81000.0;
            if (!row.Nu.HasValue) row.Nu = 0.30;

            return row;
        }

        /// <summary>
        /// The default overload leaves terms with a zero factor out of the expression text.
        /// </summary>
        public static IEnumerable<CombinationRow> BuildCombinationRows(MainWindow mw)
        {
            return BuildCombinationRows(mw, false);
        }

        public static IEnumerable<DesignBasisReportRow> BuildDesignBasisRows(MainWindow mw)
        {
            // The list is filled in a fixed order, so the report table always shows the same rows
            // in the same sequence, plus one optional row at the end.
            var rows = new List<DesignBasisReportRow>();

            DesignBasisSettings settings = null;
            try
            {
                // The settings getter may be non-public, so it is found by reflection. A missing
                // method, a thrown exception or a result of another type all leave settings null.
                var mi = mw != null
                    ? mw.GetType().GetMethod("GetCurrentProjectDesignBasisForPersistence", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    : null;
                if (mi != null)
                    settings = mi.Invoke(mw, null) as DesignBasisSettings;
            }
            catch { }

            // Without a usable result from the window, the report describes the Norway default
            // settings rather than showing nothing.
            if (settings == null)
                settings = DesignBasisSettings.CreateNorwayDefaults();

            // Normalize runs on the retrieved and the default settings alike, before any value is
            // formatted, so every row reads the normalized state.
            settings.Normalize();

            // Null text fields fall back to fixed labels. Factors are formatted "0.###" with the
            // invariant culture: 1.35 prints "1.35", 1.50 prints "1.5" and 1.23456 prints "1.235",
            // always with a dot as decimal separator.
            rows.Add(new DesignBasisReportRow { Item = "Design code", Value = settings.DesignCodeFamily ?? "Eurocode" });
            rows.Add(new DesignBasisReportRow { Item = "Eurocode generation", Value = settings.EurocodeGeneration ?? "FirstGeneration" });
            rows.Add(new DesignBasisReportRow { Item = "National Annex", Value = settings.NationalAnnex ?? "Norway" });
            rows.Add(new DesignBasisReportRow { Item = "ULS combination method", Value = settings.GetCombinationMethodDisplayText() });
            rows.Add(new DesignBasisReportRow { Item = "SLS situation", Value = FormatSlsSituationForReport(settings.SlsSituation) });
            rows.Add(new DesignBasisReportRow { Item = "γG unfav / fav", Value = settings.GammaGUnfavorable.ToString("0.###", CultureInfo.InvariantCulture) + " / " + settings.GammaGFavorable.ToString("0.###", CultureInfo.InvariantCulture) });
            rows.Add(new DesignBasisReportRow { Item = "γQ unfav / fav", Value = settings.GammaQUnfavorable.ToString("0.###", CultureInfo.InvariantCulture) + " / " + settings.GammaQFav.ToString("0.###", CultureInfo.InvariantCulture) });
            rows.Add(new DesignBasisReportRow { Item = "ξ for 6.10a", Value = settings.Xi.ToString("0.###", CultureInfo.InvariantCulture) });
            rows.Add(new DesignBasisReportRow { Item = "ψ imposed (0/1/2)", Value = settings.Psi0Imposed.ToString("0.###", CultureInfo.InvariantCulture) + " / " + settings.Psi1Imposed.ToString("0.###", CultureInfo.InvariantCulture) + " / " + settings.Psi2Imposed.ToString("0.###", CultureInfo.InvariantCulture) });
            rows.Add(new DesignBasisReportRow { Item = "ψ snow (0/1/2)", Value = settings.Psi0Snow.ToString("0.###", CultureInfo.InvariantCulture) + " / " + settings.Psi1Snow.ToString("0.###", CultureInfo.InvariantCulture) + " / " + settings.Psi2Snow.ToString("0.###", CultureInfo.InvariantCulture) });
            rows.Add(new DesignBasisReportRow { Item = "Steel standard", Value = string.IsNullOrWhiteSpace(settings.SteelStandard) ? "EN 1993-1-1" : settings.SteelStandard });
            rows.Add(new DesignBasisReportRow { Item = "Steel γM0 / γM1 / γM2", Value = settings.SteelGammaM0.ToString("0.###", CultureInfo.InvariantCulture) + " / " + settings.SteelGammaM1.ToString("0.###", CultureInfo.InvariantCulture) + " / " + settings.SteelGammaM2.ToString("0.###", CultureInfo.InvariantCulture) });

            // The override row appears only when either custom flag is set. Otherwise it is left
            // out entirely rather than shown as "No".
            if (settings.CombinationFactorsAreCustom || settings.SteelFactorsAreCustom)
                rows.Add(new DesignBasisReportRow { Item = "Manual override", Value = "Yes" });

            return rows;
        }


        /// <summary>
        /// Spelling variants are matched case-insensitively: "quasi permanent", "QuasiPermanent"
        /// and "Quasi-permanent" all print "Quasi-permanent". Any other value, including null or an
        /// empty string, prints "Characteristic".
        /// </summary>
        private static string FormatSlsSituationForReport(string value)
        {
            if (string.Equals(value, "Frequent", StringComparison.OrdinalIgnoreCase))
                return "Frequent";

            if (string.Equals(value, "QuasiPermanent", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "Quasi-permanent", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "Quasi permanent", StringComparison.OrdinalIgnoreCase))
                return "Quasi-permanent";

            return "Characteristic";
        }

        public static IEnumerable<CombinationRow> BuildCombinationRows(
            MainWindow mw,
            bool includeZeroFactorTermsInExpression)
        {
            // A null window yields an empty list, which callers can enumerate without a null
            // check.
            var outRows = new List<CombinationRow>();
            if (mw == null) return outRows;

            // The model's actual LoadCase keys decide whether family placeholders like "G"
            // are dropped from the report expression in favour of specific keys ("G1","G2",...).
            var actualLoadCaseKeys = GetActualLoadCaseKeys(mw);
            // A null collection is treated as empty. Null and empty combinations are skipped, so
            // the report can list fewer rows than the collection holds.
            var combos = (mw.LoadCombinations ?? new ObservableCollection<LoadCombination>())
                .Where(c => c != null && !c.IsEmpty())
                .ToList();

            foreach (var c in combos)
            {
                // An Unknown limit state is re-inferred from the combination name. If either step
                // throws, the text stays "Unknown" and the row is still added.
                string limitState = "Unknown";
                try
                {
                    var ls = c.LimitState;
                    if (ls == CombinationLimitState.Unknown)
                        ls = c.InferLimitStateFromName();
                    limitState = ls.ToString();
                }
                catch { }

                // Notes is always null here. The expression is built against the model's load case
                // keys so that family placeholders can be dropped.
                outRows.Add(new CombinationRow
                {
                    Name = c.Name,
                    LimitState = limitState,
                    Expression = BuildCombinationFactorsTextBestEffort(c, actualLoadCaseKeys, includeZeroFactorTermsInExpression),
                    Notes = null
                });
            }
            return outRows;
        }


        public static IEnumerable<SpanSectionRow> BuildSpanSectionRows(MainWindow mw)
        {
            // With no spans, the report gets no rows and no material or profile lookups happen.
            var rows = new List<SpanSectionRow>();
            if (mw == null) return rows;

            var spans = mw.GetSpanLengths();
            if (spans == null || spans.Count == 0)
                return rows;

            // The window-wide material name is used only when neither the per-span name nor the
            // per-span material object provides one.
            MaterialRow fallbackMaterial = null;
            try { fallbackMaterial = BuildMaterialRow(mw); } catch { }
            string fallbackMaterialName = (fallbackMaterial != null && !string.IsNullOrWhiteSpace(fallbackMaterial.Name))
                ? fallbackMaterial.Name
                : null;

            // Span numbers are 1-based and passed as-is to the window's per-span methods. Span i
            // therefore corresponds to spans[i - 1].
            for (int i = 1; i <= spans.Count; i++)
            {
                SteelProfile sp = null;

                try
                {
                    // The per-span profile getter may be non-public, so it is found by reflection.
                    // If it is missing, throws or returns null, the window-wide design profile is
                    // used, which may itself be null.
                    var mi = mw.GetType().GetMethod("GetEffectiveDesignProfileForSpan", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (mi != null)
                        sp = mi.Invoke(mw, new object[] { i }) as SteelProfile;
                }
                catch { }

                if (sp == null)
                    sp = mw.SelectedProfileDesign;

                SteelMaterial mat = null;
                try { mat = mw.GetEffectiveMaterialForSpan(i); } catch { }

                string matName = null;
                try { matName = mw.GetEffectiveMaterialNameForSpan(i); } catch { }
                // The material name is resolved in this order: the per-span name, then the
                // material object's Name, then the window-level fallback. It can still end up
                // null.
                if (string.IsNullOrWhiteSpace(matName) && mat != null)
                    matName = mat.Name;
                if (string.IsNullOrWhiteSpace(matName))
                    matName = fallbackMaterialName;

                // Kind text and the steel flag come from the same material and profile. A span
                // where both are null counts as steel with kind "Steel".
                string materialKindText = ResolveMaterialKindText(mat, sp);
                bool isSteelDesignSpan = IsSteelDesignSpan(mat, sp);

                string clsText = "";
                // Class is filled only for steel spans. Enum text such as "Class2" is stripped to
                // "2", and other text is kept as returned. The capacity step later checks for "1"
                // or "2".
                if (isSteelDesignSpan)
                {
                    try
                    {
                        var cls = mw.GetEffectiveSectionClassForSpan(i);
                        clsText = cls.ToString() ?? "";
                        if (clsText.StartsWith("Class", StringComparison.OrdinalIgnoreCase))
                            clsText = clsText.Substring(5); // "Class2" -> "2"
                    }
                    catch { }
                }

                string curveText = "";
                if (isSteelDesignSpan)
                {
                    try
                    {
                        // The curve is read from the profile's major-axis text. A null profile or
                        // unreadable text gives curve b.
                        var curve = DefaultCurveFromProfile(sp, majorAxis: true);
                        curveText = curve.ToString();
                    }
                    catch { }
                }

                string shapeFamilyText = "";
                bool requiresLtb = false;
                try
                {
                    // Shape family text is filled for every span, and is "Unknown" without a
                    // profile. The LTB flag can only be true on steel spans.
                    shapeFamilyText = (sp != null
                        ? FemBeam.Design.LtbInputBuilder.GuessShapeFamily(sp)
                        : FemBeam.Design.LateralTorsionalBuckling.ShapeFamily.Unknown).ToString();

                    requiresLtb = isSteelDesignSpan && RequiresLTB(sp);
                }
                catch { }

                var row = new SpanSectionRow
                {
                    Span = i,
                    Profile = SafeProfileName(sp),
                    Material = matName,
                    MaterialKindText = materialKindText,
                    DesignModuleKey = ResolveDesignModuleKey(materialKindText),
                    IsSteelDesignSpan = isSteelDesignSpan,
                    ShapeFamily = shapeFamilyText,
                    RequiresLTB = requiresLtb,
                    Class = clsText,
                    Curve = curveText
                };

                // Section properties must be filled before capacities, because the capacity step
                // reads this row's moduli, shear areas and Class rather than the profile.
                FillSectionPropsFromProfile(row, sp);

                // best-effort resistances from EN1993 model
                if (isSteelDesignSpan)
                    FillBestEffortCapacitiesFromProfile(row, mw, i, sp);

                rows.Add(row);
            }

            return rows;
        }

        public static AdvancedDesignSnapshot BuildAdvancedDesignSnapshotFromCache(MainWindow mw)
        {
            // A null window yields null rather than an empty snapshot.
            if (mw == null) return null;

            var snap = new AdvancedDesignSnapshot
            {
                GeneratedUtc = DateTime.UtcNow
            };

            // A failing cache read is treated like a missing cache, so the reflected property
            // fallbacks below take over.
            MainWindow.AdvancedDesignComputeSettingsSnapshot settings = null;
            try { settings = mw.GetAdvancedDesignComputeSettingsCache(); }
            catch { settings = null; }

            // A non-blank cached name is used trimmed. Otherwise the three property names are
            // tried in order, and their value is not trimmed. A property holding "" stops that
            // chain, because only null moves on.
            snap.CombinationSet = (settings != null && !string.IsNullOrWhiteSpace(settings.CombinationSetName))
                ? settings.CombinationSetName.Trim()
                : (TryGetString(mw, "AdvancedDesignCombinationSet")
                   ?? TryGetString(mw, "SelectedCombinationSet")
                   ?? TryGetString(mw, "CombinationSet"));

            // The cached flag wins whenever the cache exists. Without it, the flag is true if
            // either property spelling reads true.
            snap.TopFlangeRestrained_SaggingNoLTB = settings != null
                ? settings.TopFlangeRestrainedSaggingNoLtb
                : TryGetBool(mw, "TopFlangeRestrained_SaggingNoLTB") || TryGetBool(mw, "TopFlangeRestrainedSaggingNoLTB");

            // Prefer the same authoritative per-span section data shown in Advanced design.
            try { snap.SpanSections = BuildSpanSectionRows(mw).ToList(); } catch { }

            // Each cached LTB input becomes one row, but only for steel spans. The whole loop
            // shares one try, so an exception stops further rows while keeping the rows already
            // added.
            try
            {
                var inputs = mw.GetAdvancedDesignSpanLtbInputsCache();
                if (inputs != null)
                {
                    foreach (var x in inputs)
                    {
                                if (x == null) continue;
                                // Steel classification re-resolves the profile and material for
                                // every input rather than using BuildSpanSectionRows results.
                                if (!IsSteelDesignSpan(mw, x.SpanIndex)) continue;

                                SteelMaterial spanMaterial = null;
                                try { spanMaterial = mw.GetEffectiveMaterialForSpan(x.SpanIndex); } catch { }

                                string spanMaterialName = null;
                                try { spanMaterialName = mw.GetEffectiveMaterialNameForSpan(x.SpanIndex); } catch { }

                                // Kind here comes from the material alone, because no profile is
                                // passed. A span with no resolvable material therefore reports
                                // "Steel".
                                string spanMaterialKind = ResolveMaterialKindText(spanMaterial, null);

                        // Cached inputs are copied as they are. Null strings become "", and null
                        // Zg or Zj become 0.0. Section class, hogging end and the Mcr and moment
                        // fields are left null or false.
                        snap.SpanInputs.Add(new AdvancedDesignSpanInputRow
                        {
                            SpanIndex = x.SpanIndex,
                            ProfileName = x.ProfileName ?? "",
                                    Material = spanMaterialName,
                                    MaterialKindText = spanMaterialKind,
                                    DesignModuleKey = ResolveDesignModuleKey(spanMaterialKind),
                                    IsSteelDesignSpan = true,
                                    Lspan_m = x.Lspan_m,
                            LbEff_m = x.LbEff_m,
                            UseSegments = x.UseSegments,
                            Segments = x.Segs,

                            RestraintsRelText = x.RestraintsRelText ?? "",

                            IsCantilever = x.IsCantilever,
                            CantileverLoad = x.CantileverLoad ?? "",
                            HasHoggingEnd = false,

                            PsiComputed = x.PsiLT,
                            PsiOverride = x.PsiOverride,

                            SectionClass = null,
                            BucklingCurve = x.BucklingCurve.ToString(),

                            EditMaterialEG = x.EditMaterialEG,
                            E_MPa = x.E_MPa,
                            G_MPa = x.G_MPa,

                            kLTB = x.kLTB,
                            kw = x.kw,
                            LoadPoint = x.LoadPoint.ToString(),

                            Zg_mm = x.Zg_mm ?? 0.0,
                            Zj_mm = x.Zj_mm ?? 0.0,

                            C1Used = x.C1Used,
                            C2Used = x.C2Used,
                            C3Used = x.C3Used,
                            C1Override = x.C1Override,
                            C2Override = x.C2Override,
                            C3Override = x.C3Override,

                            McrUsed_kNm = null,
                            MuCrUsed = null,
                            KappaWtUsed = null,
                            ZetaGUsed = null,
                            ZetaJUsed = null,
                            MmaxSigned_kNm = null,
                            M025_kNm = null,
                            M05_kNm = null,
                            M075_kNm = null
                        });
                    }
                }
            }
            catch { }

            // Cached detail rows go through the same steel filter and material lookups as the
            // inputs. A failure here does not undo the LTB input rows already added.
            try
            {
                var rows = mw.GetAdvancedDesignReportRowsCache();
                if (rows != null)
                {
                    foreach (var r in rows)
                    {
                        if (r == null) continue;
                        if (!IsSteelDesignSpan(mw, r.SpanIndex)) continue;

                        SteelMaterial spanMaterial = null;
                        try { spanMaterial = mw.GetEffectiveMaterialForSpan(r.SpanIndex); } catch { }

                        string spanMaterialName = null;
                        try { spanMaterialName = mw.GetEffectiveMaterialNameForSpan(r.SpanIndex); } catch { }

                        string spanMaterialKind = ResolveMaterialKindText(spanMaterial, null);

                        // Note merges the check text with the row's note, so the exported row
                        // shows both when both are present.
                        snap.Rows.Add(new AdvancedDesignDetailRow
                        {
                            SpanIndex = r.SpanIndex,
                            Governing = r.Governing,
                            CombinationName = r.CombinationName,
                            Material = spanMaterialName,
                            MaterialKindText = spanMaterialKind,
                            DesignModuleKey = ResolveDesignModuleKey(spanMaterialKind),
                            IsSteelDesignSpan = true,
                            StationNo = r.StationNo,
                            XLocal_m = r.XLocal_m,
                            XGlobal_m = r.XGlobal_m,
                            MEd_kNm = r.MEd_kNm,
                            VEd_kN = r.VEd_kN,
                            EtaM = r.EtaM,
                            EtaV = r.EtaV,
                            EtaMax = r.EtaMax,
                            Lb_m = r.Lb_m,
                            ChiLT = r.ChiLT,
                            EtaLT = r.EtaLT,
                            MbRd_kNm = r.MbRd_kNm,
                            Mcr_kNm = r.Mcr_kNm,
                            CheckText = r.CheckText,
                            Note = CombineNotes(r.CheckText, r.Note)
                        });
                    }
                }
            }
            catch { }

            return snap;
        }

        public static List<SpanGeometryRow> BuildSpanGeometryRows(MainWindow mw)
        {
            // A null window or an empty span list gives an empty list rather than null.
            var list = new List<SpanGeometryRow>();
            if (mw == null) return list;

            var spans = mw.GetSpanLengths();
            if (spans == null || spans.Count == 0) return list;

            // The maximum element length is read once from the first matching property and copied
            // onto every row. It stays null when no name yields a number.
            double? maxElem = TryGetNullableDouble(mw, new[]
            {
                "MaxElementLength_m", "MaxElementLength", "MaxElem_m"
            });

            // The loop index i reads the span length spans[i], and spanIndex = i + 1 is the
            // 1-based number used for the profile lookup.
            for (int i = 0; i < spans.Count; i++)
            {
                int spanIndex = i + 1;

                SteelProfile sp = null;
                try
                {
                    var mi = mw.GetType().GetMethod("GetEffectiveDesignProfileForSpan", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (mi != null)
                        sp = mi.Invoke(mw, new object[] { spanIndex }) as SteelProfile;
                }
                catch { }

                if (sp == null)
                    sp = mw.SelectedProfileDesign;

                // Profile is "" when unresolved here, whereas BuildSpanSectionRows leaves it null.
                list.Add(new SpanGeometryRow
                {
                    Span = spanIndex,
                    L_m = spans[i],
                    Profile = SafeProfileName(sp) ?? "",
                    MaxElem_m = maxElem
                });
            }

            return list;
        }

        public static List<SupportRow> BuildSupportRows(MainWindow mw)
        {
            var list = new List<SupportRow>();
            if (mw == null) return list;

            // The sources are tried in order and the first non-null one wins: two property names,
            // then the ItemsSource of a DataGrid field or property. A property whose value is not
            // enumerable counts as missing.
            var src = TryGetEnumerableProp(mw, "Supports")
                   ?? TryGetEnumerableProp(mw, "SupportRows")
                   ?? TryGetEnumerableFromGrid(mw, "SupportsGrid");

            if (src == null) return list;

            foreach (var x in src)
            {
                if (x == null) continue;

                // Each item is read under alternative names. A missing X reads as 0.0, a missing
                // type as "" and a missing interior flag as false, so every non-null item yields a
                // row.
                double xm = GetDoubleAny(x, "X_m", "X", "Xm");
                string type = GetStringAny(x, "Type", "SupportType", "Kind");
                bool interior = GetBoolAny(x, "Interior", "IsInterior");

                list.Add(new SupportRow
                {
                    X_m = xm,
                    Type = type ?? "",
                    Interior = interior
                });
            }

            // Rows are sorted by position ascending. OrderBy is stable, so supports at equal X
            // keep their source order.
            return list.OrderBy(r => r.X_m).ToList();
        }

        public static List<SimpleUdlRow> BuildSimpleUdlRows(MainWindow mw)
        {
            var list = new List<SimpleUdlRow>();
            if (mw == null) return list;

            // The source lookup follows the same order as for supports: two property names, then a
            // grid's items.
            var src = TryGetEnumerableProp(mw, "SimpleUdls")
                   ?? TryGetEnumerableProp(mw, "SimpleUdlLoads")
                   ?? TryGetEnumerableFromGrid(mw, "SimpleUdlGrid");

            if (src == null) return list;

            foreach (var x in src)
            {
                if (x == null) continue;

                // Beam may come from a numeric property and is converted to invariant text, so an
                // index of 2 becomes "2".
                string beam = GetStringAny(x, "Beam", "Span", "SpanIndex", "Member");
                double q = GetDoubleAny(x, "QkNpm", "Q_kNpm", "q", "Value");
                string typ = GetStringAny(x, "Type", "LoadType");
                string lc = GetStringAny(x, "LoadCase", "CaseKey", "Case", "CaseName");

                // Only items with a blank beam and |q| below 1e-12 are dropped. A blank beam with
                // q = 5 is kept, and so is a named beam with q = 0.
                if (string.IsNullOrWhiteSpace(beam) && Math.Abs(q) < 1e-12) continue;

                list.Add(new SimpleUdlRow
                {
                    Beam = beam ?? "",
                    Q_kNpm = q,
                    LoadType = typ ?? "",
                    LoadCase = lc ?? ""
                });
            }

            return list;
        }

        public static List<UlsPerSpanRow> BuildUlsPerSpanRows(MainWindow mw)
        {
            var list = new List<UlsPerSpanRow>();
            if (mw == null) return list;

            // Only one property name is tried. A missing or non-enumerable value gives an empty
            // list.
            var src = TryGetEnumerableProp(mw, "DesignUlsSpanChecks");
            if (src == null) return list;

            foreach (var x in src)
            {
                if (x == null) continue;

                // Missing numeric values read as 0.0, except MbRd and EtaLT, which stay null so
                // the report can tell that no LTB check was made.
                list.Add(new UlsPerSpanRow
                {
                    SpanIndex = GetIntAny(x, "SpanIndex", "Span", "SpanNo"),
                    ProfileName = GetStringAny(x, "ProfileName", "Profile"),
                    CombinationName = GetStringAny(x, "CombinationName", "Comb", "Combination"),
                    MEd_kNm = GetDoubleAny(x, "MEd_kNm", "MEd"),
                    MRd_kNm = GetDoubleAny(x, "MRd_kNm", "MRd"),
                    MbRd_kNm = GetNullableDoubleAny(x, "MbRd_kNm", "MbRd"),
                    EtaM = GetDoubleAny(x, "EtaM", "nM"),
                    EtaLT = GetNullableDoubleAny(x, "EtaLT", "nLT"),
                    VEd_kN = GetDoubleAny(x, "VEd_kN", "VEd"),
                    VRd_kN = GetDoubleAny(x, "VRd_kN", "VRd"),
                    EtaV = GetDoubleAny(x, "EtaV", "nV"),
                    EtaMax = GetDoubleAny(x, "EtaMax", "nmax"),
                    Result = GetStringAny(x, "Result", "Status", "Check")
                });
            }

            // A second pass marks analysis-only spans and blanks their resistances, since the
            // source rows carry no material information.
            NormalizeUlsRowsForNonSteelDesign(mw, list);

            return list;
        }

        private static void NormalizeUlsRowsForNonSteelDesign(MainWindow mw, List<UlsPerSpanRow> rows)
        {
            // Null inputs leave nothing to adjust.
            if (mw == null || rows == null) return;

            foreach (var row in rows)
            {
                if (row == null) continue;

                // When classification throws, the span is treated as steel and its values are kept
                // as read.
                bool steelDesignSpan = true;
                try { steelDesignSpan = IsSteelDesignSpan(mw, row.SpanIndex); }
                catch { steelDesignSpan = true; }

                row.IsSteelDesignSpan = steelDesignSpan;

                // The material kind is looked up only when the row has none, using the same
                // profile fallback as the other span builders.
                if (string.IsNullOrWhiteSpace(row.MaterialKindText))
                {
                    try
                    {
                        SteelMaterial mat = null;
                        try { mat = mw.GetEffectiveMaterialForSpan(row.SpanIndex); } catch { }

                        SteelProfile sp = null;
                        try
                        {
                            var mi = mw.GetType().GetMethod("GetEffectiveDesignProfileForSpan", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (mi != null)
                                sp = mi.Invoke(mw, new object[] { row.SpanIndex }) as SteelProfile;
                        }
                        catch { }

                        row.MaterialKindText = ResolveMaterialKindText(mat, sp);
                    }
                    catch { }
                }

                // The module key is derived from the kind only when blank, so a key already set on
                // the row is kept.
                if (string.IsNullOrWhiteSpace(row.DesignModuleKey))
                    row.DesignModuleKey = ResolveDesignModuleKey(row.MaterialKindText);

                // For non-steel spans, resistances and utilisations are zeroed, the LTB fields are
                // nulled and the result reads "Not designed". The status reads, for example,
                // "Concrete analysis only", and MEd and VEd are kept.
                if (!steelDesignSpan)
                {
                    string matKind = string.IsNullOrWhiteSpace(row.MaterialKindText) ? "Material" : row.MaterialKindText.Trim();

                    row.DesignStatusText = matKind + " analysis only";
                    row.Result = "Not designed";
                    row.MRd_kNm = 0.0;
                    row.MbRd_kNm = null;
                    row.EtaM = 0.0;
                    row.EtaLT = null;
                    row.VRd_kN = 0.0;
                    row.EtaV = 0.0;
                    row.EtaMax = 0.0;
                }
            }
        }

        /// <summary>
        /// A null window or a missing property gives "", never null.
        /// </summary>
        public static string BuildUlsGoverningInfo(MainWindow mw)
        {
            if (mw == null) return "";
            return TryGetString(mw, "DesignUlsGoverningInfo") ?? "";
        }

        /// <summary>
        /// With a null window, both lookups throw and are caught, so sp and mat stay null and the
        /// span counts as steel.
        /// </summary>
        private static bool IsSteelDesignSpan(MainWindow mw, int spanNo1Based)
        {
            SteelProfile sp = null;
            try
            {
                var mi = mw.GetType().GetMethod("GetEffectiveDesignProfileForSpan", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi != null)
                    sp = mi.Invoke(mw, new object[] { spanNo1Based }) as SteelProfile;
            }
            catch { }

            if (sp == null && mw != null)
                sp = mw.SelectedProfileDesign;

            SteelMaterial mat = null;
            try { mat = mw.GetEffectiveMaterialForSpan(spanNo1Based); } catch { }

            return IsSteelDesignSpan(mat, sp);
        }

        /// <summary>
        /// Both the material and the profile can veto steel, and a null veto counts as no
        /// objection. Material Steel with profile type "Timber" returns false, while two nulls
        /// return true.
        /// </summary>
        private static bool IsSteelDesignSpan(SteelMaterial material, SteelProfile profile)
        {
            if (material != null && material.Kind != BeamMaterialKind.Steel)
                return false;

            if (profile != null)
            {
                try
                {
                    string mt = profile.MaterialType.ToString();
                    if (!string.IsNullOrWhiteSpace(mt) &&
                        !string.Equals(mt, "Steel", StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// The material's Kind takes priority over the profile's MaterialType text. With neither
        /// available, the text is "Steel".
        /// </summary>
        private static string ResolveMaterialKindText(SteelMaterial material, SteelProfile profile)
        {
            if (material != null)
                return material.Kind.ToString();

            if (profile != null)
            {
                try
                {
                    string mt = profile.MaterialType.ToString();
                    if (!string.IsNullOrWhiteSpace(mt))
                        return mt;
                }
                catch { }
            }

            return "Steel";
        }

        /// <summary>
        /// Steel, Concrete and Timber match case-insensitively but without trimming. " Steel"
        /// therefore falls through to "Steel.AnalysisOnly", while "Masonry" gives
        /// "Masonry.AnalysisOnly".
        /// </summary>
        private static string ResolveDesignModuleKey(string materialKindText)
        {
            if (string.IsNullOrWhiteSpace(materialKindText))
                return "Unknown";

            if (string.Equals(materialKindText, "Steel", StringComparison.OrdinalIgnoreCase))
                return "Steel.FirstGeneration";

            if (string.Equals(materialKindText, "Concrete", StringComparison.OrdinalIgnoreCase))
                return "Concrete.Future";

            if (string.Equals(materialKindText, "Timber", StringComparison.OrdinalIgnoreCase))
                return "Timber.Future";

            return materialKindText.Trim() + ".AnalysisOnly";
        }

        private static void FillSectionPropsFromProfile(SpanSectionRow row, SteelProfile sp)
        {
            // Without a profile, the row's section fields keep their defaults, and the later
            // capacity step finds no moduli or areas.
            if (row == null || sp == null) return;

            // Area and shear areas: prefer mm², otherwise convert the values stored in units of 10² mm².
            double? A10 = TryGetNullableDouble(sp, "Ax10_2_mm2");
            double? Ay10 = TryGetNullableDouble(sp, "Ay10_2_mm2");
            double? Az10 = TryGetNullableDouble(sp, "Az10_2_mm2");

            // Direct mm² names are tried first. Otherwise a value stored in units of 10² mm² is
            // scaled by 100, so 53.8 becomes 5380 mm². The shear areas follow the same pattern.
            row.A_mm2 = TryGetNullableDouble(sp, "A_mm2", "Amm2") ?? (A10.HasValue ? (double?)(A10.Value * 100.0) : null);
            row.Avy_mm2 = TryGetNullableDouble(sp, "Avy_mm2", "Ay_mm2") ?? (Ay10.HasValue ? (double?)(Ay10.Value * 100.0) : null);
            row.Avz_mm2 = TryGetNullableDouble(sp, "Avz_mm2", "Az_mm2") ?? (Az10.HasValue ? (double?)(Az10.Value * 100.0) : null);

            // Moments of inertia: FemBeam stores these in mm^4.
            row.Iy_mm4 = TryGetNullableDouble(sp, "Iy_mm4");
            row.Iz_mm4 = TryGetNullableDouble(sp, "Iz_mm4");
            row.It_mm4 = TryGetNullableDouble(sp, "It_mm4");
            row.Iw_mm6 = TryGetNullableDouble(sp, "Iw_mm6");

            // Moduli are read in mm^3 as stored, so do not multiply here.
            row.Wy_mm3 = TryGetNullableDouble(sp, "Wy_mm3", "Wely_mm3");
            row.Wz_mm3 = TryGetNullableDouble(sp, "Wz_mm3", "Welz_mm3");
            row.Wyp_mm3 = TryGetNullableDouble(sp, "Wyp_mm3", "Wply_mm3");
            row.Wzp_mm3 = TryGetNullableDouble(sp, "Wzp_mm3", "Wplz_mm3");
        }

        private static void FillBestEffortCapacitiesFromProfile(SpanSectionRow row, MainWindow mw, int spanNo1Based, SteelProfile profile)
        {
            // Resistances are left unset when fy cannot be resolved or is not positive. The
            // window's design fy is passed along with the span and profile.
            if (row == null || mw == null) return;

            double fyk = 0.0;
            try { fyk = mw.GetEffectiveFykForSpan(spanNo1Based, profile, mw.DesignFy_MPa); } catch { }

            // γM0 defaults to 1.0 when the window value is missing, not positive, or throws, so
            // the division below never uses zero.
            double gamma0 = 1.0;
            try
            {
                if (mw.DesignGammaM0 > 0) gamma0 = mw.DesignGammaM0;
            }
            catch { }

            if (gamma0 <= 1e-9) gamma0 = 1.0;
            if (fyk <= 1e-9) return;

            // Class "1" or "2" prefers the plastic modulus. Any other text, including blank,
            // prefers the elastic one. Each choice falls back to the other kind when absent.
            bool cls12 = false;
            if (!string.IsNullOrWhiteSpace(row.Class))
            {
                var s = row.Class.Trim();
                cls12 = (s == "1" || s == "2");
            }

            // Each modulus is the larger of the y and z values, whichever is present.
            double? WyPositive = MaxNullable(row.Wy_mm3, row.Wz_mm3);
            double? WyPlastic = MaxNullable(row.Wyp_mm3, row.Wzp_mm3);

            double? Wuse = null;
            if (cls12)
                Wuse = WyPlastic ?? WyPositive;
            else
                Wuse = WyPositive ?? WyPlastic;

            // For example, W = 500,000 mm³, fy = 355 MPa and γM0 = 1.0 give 177,500,000 N·mm,
            // which is 177.5 kNm.
            if (Wuse.HasValue && Wuse.Value > 1e-9)
            {
                // Wuse is in mm^3, fyk in MPa => N_mm; divide gamma0; convert N_mm -> kN_m
                // kN_m = N_mm / 1e6
                row.MRd_kNm = (Wuse.Value * fyk) / gamma0 / 1e6;
            }

            // For shear: use the larger of the two shear areas.
            double? Avmax = MaxNullable(row.Avy_mm2, row.Avz_mm2);
            // Avy wins ties, and a missing area counts as -1, so the present one is named. For
            // example, Av = 2000 mm², fy = 355 and γ = 1.0 give 710,000 / 1.732 ≈ 409,918 N, which
            // is about 409.9 kN.
            if (Avmax.HasValue && Avmax.Value > 1e-9)
            {
                row.AvSource = (row.Avy_mm2 ?? -1) >= (row.Avz_mm2 ?? -1) ? "Avy" : "Avz";

                // VRd = fyk * Avmax / (sqrt(3)*gamma0) => N; /1000 => kN
                row.VRd_kN = (Avmax.Value * fyk) / (Math.Sqrt(3.0) * gamma0) / 1000.0;
            }
        }

        /// <summary>
        /// This is a null-aware maximum. Both null gives null, one null gives the other, and equal
        /// values return a.
        /// </summary>
        private static double? MaxNullable(double? a, double? b)
        {
            if (!a.HasValue) return b;
            if (!b.HasValue) return a;
            return (a.Value >= b.Value) ? a : b;
        }

        /// <summary>
        /// Both inputs are trimmed. "OK" with "" gives "OK", "" with "" gives null, and "OK" with
        /// "note" gives "OK | note".
        /// </summary>
        private static string CombineNotes(string checkText, string note)
        {
            checkText = (checkText ?? "").Trim();
            note = (note ?? "").Trim();

            if (checkText.Length == 0)
                return note.Length == 0 ? null : note;

            if (note.Length == 0)
                return checkText;

            // Keep both visible in the exported report, so user can see actual result text AND limiter note.
            return checkText + " | " + note;
        }

        /// <summary>
        /// Term objects are tried first. Then the combination's ToString is used, unless it equals
        /// the type's full name, which is what an un-overridden ToString returns. When both give
        /// nothing, the result is "".
        /// </summary>
        private static string BuildCombinationFactorsTextBestEffort(
            LoadCombination c,
            ISet<string> actualLoadCaseKeys,
            bool includeZeroFactorTermsInExpression)
        {
            if (c == null) return "";

            try
            {
                var exprFromTerms = BuildCombinationExpressionFromTerms(c, actualLoadCaseKeys, includeZeroFactorTermsInExpression);
                if (!string.IsNullOrWhiteSpace(exprFromTerms))
                    return exprFromTerms;
            }
            catch { }

            try
            {
                var txt = c.ToString();
                if (!string.IsNullOrWhiteSpace(txt) &&
                    !string.Equals(txt, c.GetType().FullName, StringComparison.OrdinalIgnoreCase))
                {
                    return SanitizeCombinationExpressionText(txt, actualLoadCaseKeys, includeZeroFactorTermsInExpression);
                }
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Terms are read by reflection under four collection names. Each item needs a key under
        /// one of four names and a factor under one of three. Items lacking either are skipped, as
        /// are zero factors unless the flag includes them.
        /// </summary>
        private static string BuildCombinationExpressionFromTerms(
            object comb,
            ISet<string> actualLoadCaseKeys,
            bool includeZeroFactorTermsInExpression)
        {
            if (comb == null) return "";

            var itemsEnum = TryGetEnumerableProp(comb, "Items")
                           ?? TryGetEnumerableProp(comb, "Terms")
                           ?? TryGetEnumerableProp(comb, "Components")
                           ?? TryGetEnumerableProp(comb, "Factors");

            if (itemsEnum == null) return "";

            // Each entry holds the trimmed original key, its normalized form and the factor. The
            // original key keeps the user's casing in the output, and the normalized key drives
            // sorting and filtering.
            var parts = new List<Tuple<string, string, double>>();

            foreach (var it in itemsEnum)
            {
                if (it == null) continue;

                var key = TryGetString(it, "CaseKey")
                       ?? TryGetString(it, "LoadCaseKey")
                       ?? TryGetString(it, "Key")
                       ?? TryGetString(it, "Name");

                var factorNullable = TryGetNullableDouble(it, "Factor", "Gamma", "Value");

                key = (key ?? "").Trim();
                if (string.IsNullOrWhiteSpace(key)) continue;

                if (!factorNullable.HasValue) continue;

                var factor = factorNullable.Value;
                if (!ShouldIncludeCombinationFactor(factor, includeZeroFactorTermsInExpression)) continue;

                parts.Add(Tuple.Create(key, NormalizeCaseKey(key), factor));
            }

            if (parts.Count == 0) return "";

            // Sorting goes by family (G, Q, S, other), then numeric sequence, then suffix, then
            // the full key. For example, "q1", "G10", "W", "G2", "S" order as G2, G10, Q1, S, W,
            // with G10 after G2 because sequences compare as numbers.
            var ordered = parts
                .OrderBy(t => GetCombinationFamilyOrder(t != null ? t.Item2 : null))
                .ThenBy(t => GetCombinationCaseSequence(t != null ? t.Item2 : null))
                .ThenBy(t => GetCombinationCaseSuffix(t != null ? t.Item2 : null), StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => t != null ? t.Item2 ?? "" : "", StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The normalized key list is passed to the placeholder test, so a bare "G" can see
            // that "G1" is present in the same expression.
            var orderedNormalized = ordered.Select(t => t != null ? t.Item2 : null).ToList();
            var exprParts = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var t in ordered)
            {
                if (t == null) continue;

                string key = t.Item1 ?? "";
                string normalizedKey = t.Item2 ?? "";
                double factor = t.Item3;

                // A bare family key is dropped when a numbered case of that family exists in this
                // expression or in the model's load cases.
                if (ShouldSkipFamilyPlaceholder(normalizedKey, orderedNormalized, actualLoadCaseKeys))
                    continue;

                // For example, factor 1.35 with key "g1" prints "1.35*g1". Identical texts are
                // emitted once, ignoring case, while the same key with different factors yields
                // two terms.
                var part = factor.ToString("0.###", CultureInfo.InvariantCulture) + "*" + key;
                if (seen.Add(part))
                    exprParts.Add(part);
            }

            return string.Join(" + ", exprParts);
        }

        /// <summary>
        /// This parses free text when no term objects are available, applying the same zero-factor,
        /// ordering, placeholder and duplicate rules as the term-based path.
        /// </summary>
        private static string SanitizeCombinationExpressionText(
            string text,
            ISet<string> actualLoadCaseKeys,
            bool includeZeroFactorTermsInExpression)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";

            var cleanText = text.Trim();

            // Drop a leading "Name:" label when the remainder looks like an expression.
            int semi = cleanText.IndexOf(':');
            // A leading label is dropped only when the rest contains *, + or =. "ULS1: 1.35*G +
            // 1.5*Q" becomes "1.35*G + 1.5*Q", while "Name: text" is kept whole.
            if (semi >= 0 && semi < cleanText.Length - 1)
            {
                var rhs = cleanText.Substring(semi + 1).Trim();
                if (rhs.IndexOf('*') >= 0 || rhs.IndexOf('+') >= 0 || rhs.IndexOf('=') >= 0)
                    cleanText = rhs;
            }

            // Tokens split on '+' or ';' and are trimmed, and empty pieces are discarded. For
            // example, "1.35*G1; 1.5*Q1" gives two tokens.
            var tokens = cleanText
                .Split('+', ';')
                .Select(p => (p ?? "").Trim())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();

            // When nothing survives the split, the cleaned text is returned unchanged.
            if (tokens.Count == 0) return cleanText;

            var parsed = new List<Tuple<string, string>>();

            foreach (var token in tokens)
            {
                var factorNullable = ExtractFactorFromExpressionToken(token);
                // Only a factor that parses and is zero removes a token. A token without a
                // readable factor, such as "G1", is kept.
                if (factorNullable.HasValue && !ShouldIncludeCombinationFactor(factorNullable.Value, includeZeroFactorTermsInExpression))
                    continue;

                var key = ExtractCaseKeyFromExpressionToken(token);
                parsed.Add(Tuple.Create(token, NormalizeCaseKey(key)));
            }

            // An empty result here means every token had a zero factor.
            if (parsed.Count == 0) return "";

            var ordered = parsed
                .OrderBy(p => GetCombinationFamilyOrder(p != null ? p.Item2 : null))
                .ThenBy(p => GetCombinationCaseSequence(p != null ? p.Item2 : null))
                .ThenBy(p => GetCombinationCaseSuffix(p != null ? p.Item2 : null), StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p != null ? p.Item2 ?? "" : "", StringComparer.OrdinalIgnoreCase)
                .ToList();

            var orderedNormalized = ordered.Select(p => p != null ? p.Item2 : null).ToList();
            var filtered = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var p in ordered)
            {
                if (p == null) continue;

                string token = p.Item1 ?? "";
                string normalizedKey = p.Item2 ?? "";

                if (ShouldSkipFamilyPlaceholder(normalizedKey, orderedNormalized, actualLoadCaseKeys))
                    continue;

                if (seen.Add(token))
                    filtered.Add(token);
            }

            // When placeholder and duplicate removal leave nothing, the cleaned but unfiltered
            // text is returned rather than an empty expression.
            return filtered.Count > 0
                ? string.Join(" + ", filtered)
                : cleanText;
        }

        /// <summary>
        /// The key is taken after the last '*', before the first '=' or before the first ':'.
        /// "1.35*0.7*Q" gives "Q", "G1=1.35" gives "G1" and a plain "G1" stays "G1".
        /// </summary>
        private static string ExtractCaseKeyFromExpressionToken(string token)
        {
            token = (token ?? "").Trim();
            if (token.Length == 0) return "";

            int star = token.LastIndexOf('*');
            if (star >= 0 && star < token.Length - 1)
                return token.Substring(star + 1).Trim();

            int eqv = token.IndexOf('=');
            if (eqv > 0)
                return token.Substring(0, eqv).Trim();

            int colon = token.IndexOf(':');
            if (colon > 0)
                return token.Substring(0, colon).Trim();

            return token;
        }

        /// <summary>
        /// The factor is taken before the first '*', or after '=' or ':'. "1.35*G1" gives 1.35,
        /// "G1=0" gives 0, and "1.35*0.7*Q" gives 1.35. A text with no parsable number returns
        /// null.
        /// </summary>
        private static double? ExtractFactorFromExpressionToken(string token)
        {
            token = (token ?? "").Trim();
            if (token.Length == 0) return null;

            int star = token.IndexOf('*');
            if (star > 0)
            {
                var left = token.Substring(0, star).Trim();
                if (double.TryParse(left, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                    return v;
            }

            int eqv = token.IndexOf('=');
            if (eqv > 0 && eqv < token.Length - 1)
            {
                var right = token.Substring(eqv + 1).Trim();
                if (double.TryParse(right, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                    return v;
            }

            int colon = token.IndexOf(':');
            if (colon > 0 && colon < token.Length - 1)
            {
                var right = token.Substring(colon + 1).Trim();
                if (double.TryParse(right, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                    return v;
            }

            return null;
        }

        /// <summary>
        /// Factors within 1e-12 of zero count as zero, and the flag overrides the test so that all
        /// terms are included.
        /// </summary>
        private static bool ShouldIncludeCombinationFactor(double factor, bool includeZeroFactorTermsInExpression)
        {
            return includeZeroFactorTermsInExpression || Math.Abs(factor) > 1e-12;
        }

        /// <summary>
        /// Only a key equal to its family letter alone ("G", "Q", "S") can be a placeholder. "G1"
        /// returns false at once, and a bare "G" is skipped only if some "G&lt;n&gt;" with n &gt; 0
        /// exists.
        /// </summary>
        private static bool ShouldSkipFamilyPlaceholder(
            string normalizedKey,
            IEnumerable<string> normalizedKeys,
            ISet<string> actualLoadCaseKeys)
        {
            string family = GetCaseFamily(normalizedKey);
            if (family.Length == 0) return false;

            if (!string.Equals(normalizedKey, family, StringComparison.OrdinalIgnoreCase))
                return false;

            if (normalizedKeys != null)
            {
                foreach (var k in normalizedKeys)
                {
                    if (IsSpecificFamilyCase(k, family))
                        return true;
                }
            }

            if (actualLoadCaseKeys != null)
            {
                foreach (var k in actualLoadCaseKeys)
                {
                    if (IsSpecificFamilyCase(k, family))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The key is normalized again so that raw keys also compare correctly. "G0" and "GK" are
        /// not specific cases: the first has sequence 0, and the second does not parse.
        /// </summary>
        private static bool IsSpecificFamilyCase(string normalizedKey, string family)
        {
            if (string.IsNullOrWhiteSpace(normalizedKey) || string.IsNullOrWhiteSpace(family))
                return false;

            var k = NormalizeCaseKey(normalizedKey);
            if (!k.StartsWith(family, StringComparison.OrdinalIgnoreCase))
                return false;

            int sequence;
            string parsedFamily, suffix;
            if (!TryParseCombinationCaseDescriptor(k, out parsedFamily, out sequence, out suffix))
                return false;

            return string.Equals(parsedFamily, family, StringComparison.OrdinalIgnoreCase) && sequence > 0;
        }

        private static ISet<string> GetActualLoadCaseKeys(MainWindow mw)
        {
            // Collect keys in the same normalized form used everywhere else (uppercase, no whitespace).
            // This is used only for the report expression cleanup.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null window yields an empty set, so no placeholder is removed because of model
            // keys.
            if (mw == null) return set;

            try
            {
                // 1) Prefer explicit LoadCase objects if any property exists.
                var enumerable = TryGetEnumerableProp(mw, "LoadCases")
                               ?? TryGetEnumerableProp(mw, "LoadCaseDefinitions")
                               ?? TryGetEnumerableProp(mw, "AllLoadCases");

                // Every item is normalized, and blank keys are ignored. The set ignores case, so
                // "g1" and "G1" collapse into one key.
                if (enumerable != null)
                {
                    foreach (var it in enumerable)
                    {
                        if (it == null) continue;
                        var k = TryGetString(it, "Key")
                              ?? TryGetString(it, "CaseKey")
                              ?? TryGetString(it, "LoadCaseKey")
                              ?? TryGetString(it, "Name");
                        k = NormalizeCaseKey(k);
                        if (!string.IsNullOrWhiteSpace(k)) set.Add(k);
                    }
                }
            }
            catch { }

            try
            {
                // 2) Fallback to the GUI rows used by FemBeam itself, reached through reflection.
                var mi = mw.GetType().GetMethod("BuildLoadCaseRows", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The method must take no arguments. An overload clash or a parameter mismatch
                // throws inside the try, which only skips this source and keeps the keys already
                // collected.
                if (mi != null)
                {
                    var rowsObj = mi.Invoke(mw, null);
                    var rows = rowsObj as System.Collections.IEnumerable;
                    if (rows != null)
                    {
                        foreach (var r in rows)
                        {
                            if (r == null) continue;
                            var k = TryGetString(r, "Key")
                                  ?? TryGetString(r, "CaseKey")
                                  ?? TryGetString(r, "LoadCaseKey")
                                  ?? TryGetString(r, "Name");
                            k = NormalizeCaseKey(k);
                            if (!string.IsNullOrWhiteSpace(k)) set.Add(k);
                        }
                    }
                }
            }
            catch { }

            return set;
        }

        /// <summary>
        /// Whitespace is removed anywhere in the key and letters are uppercased invariantly. " g 1
        /// a " becomes "G1A", and null or blank input gives "".
        /// </summary>
        private static string NormalizeCaseKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return "";

            var chars = new List<char>();
            var s = key.Replace('\u00A0', ' ').Trim();
            foreach (var ch in s)
            {
                if (!char.IsWhiteSpace(ch))
                    chars.Add(char.ToUpperInvariant(ch));
            }

            return new string(chars.ToArray());
        }

        /// <summary>
        /// Unparsable keys have family "", which sorts them into the "other" group and keeps them
        /// from ever being placeholders.
        /// </summary>
        private static string GetCaseFamily(string normalizedKey)
        {
            string family;
            int sequence;
            string suffix;
            return TryParseCombinationCaseDescriptor(normalizedKey, out family, out sequence, out suffix)
                ? family
                : "";
        }

        /// <summary>
        /// Unrecognized families share order 9, so they follow all G, Q and S terms and are then
        /// sorted by their full key.
        /// </summary>
        private static int GetCombinationFamilyOrder(string normalizedKey)
        {
            switch (GetCaseFamily(normalizedKey))
            {
                case "G":
                    return 0;
                case "Q":
                    return 1;
                case "S":
                    return 2;
                default:
                    return 9;
            }
        }

        /// <summary>
        /// Unparsable keys get int.MaxValue, so within the same family order they sort after any
        /// parsed sequence.
        /// </summary>
        private static int GetCombinationCaseSequence(string normalizedKey)
        {
            string family;
            int sequence;
            string suffix;
            return TryParseCombinationCaseDescriptor(normalizedKey, out family, out sequence, out suffix)
                ? sequence
                : int.MaxValue;
        }

        private static string GetCombinationCaseSuffix(string normalizedKey)
        {
            string family;
            int sequence;
            string suffix;
            return TryParseCombinationCaseDescriptor(normalizedKey, out family, out sequence, out suffix)
                ? suffix ?? ""
                : "";
        }

        /// <summary>
        /// The accepted pattern is G, Q or S, then optional digits, then any suffix. "G" gives (G,
        /// 0, ""), "Q12B" gives (Q, 12, "B"), and "GK", "X1" and digits beyond int range give
        /// false. The outputs are meaningful only when the method returns true.
        /// </summary>
        private static bool TryParseCombinationCaseDescriptor(
            string normalizedKey,
            out string family,
            out int sequence,
            out string suffix)
        {
            family = "";
            sequence = int.MaxValue;
            suffix = "";

            var key = NormalizeCaseKey(normalizedKey);
            if (key.Length == 0) return false;

            char first = key[0];
            if (first != 'G' && first != 'Q' && first != 'S') return false;

            family = first.ToString();
            if (key.Length == 1)
            {
                sequence = 0;
                return true;
            }

            if (!char.IsDigit(key[1]))
                return false;

            int i = 1;
            while (i < key.Length && char.IsDigit(key[i])) i++;

            int parsedSequence;
            var digits = key.Substring(1, i - 1);
            if (!int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedSequence))
                return false;

            sequence = parsedSequence;
            suffix = i < key.Length ? key.Substring(i) : "";
            return true;
        }

        // -------------------------
        // Reflection helpers
        // -------------------------

        private static bool RequiresLTB(SteelProfile p)
        {
            // Without a profile, an LTB check is assumed to be required.
            if (p == null) return true; // conservative
            // Only BoxOrRHS, PipeOrCHS, Circular and Hatt are exempt. Every other family,
            // including Unknown, requires LTB.
            var fam = FemBeam.Design.LtbInputBuilder.GuessShapeFamily(p);

            // closed sections typically need no LTB check in EN1993-1-1
            return !(fam == FemBeam.Design.LateralTorsionalBuckling.ShapeFamily.BoxOrRHS ||
                     fam == FemBeam.Design.LateralTorsionalBuckling.ShapeFamily.PipeOrCHS ||
                     fam == FemBeam.Design.LateralTorsionalBuckling.ShapeFamily.Circular ||
                     fam == FemBeam.Design.LateralTorsionalBuckling.ShapeFamily.Hatt);
        }

        /// <summary>
        /// The curve comes from the first letter of the axis text: "a0" gives a, "c" gives c, and
        /// blank, missing or other text gives b. Here it is called only for the major axis.
        /// </summary>
        private static BucklingCurve DefaultCurveFromProfile(SteelProfile p, bool majorAxis)
        {
            var def = BucklingCurve.b;
            if (p == null) return def;

            string curveProp = majorAxis ? "Y_Y" : "Z_Z";
            string ax = TryGetString(p, curveProp);

            if (string.IsNullOrWhiteSpace(ax))
                return def;

            var s = ax.Trim().ToUpperInvariant();
            if (s.Length > 0)
            {
                switch (s[0])
                {
                    case 'A': return BucklingCurve.a;
                    case 'B': return BucklingCurve.b;
                    case 'C': return BucklingCurve.c;
                    case 'D': return BucklingCurve.d;
                }
            }

            return def;
        }

        /// <summary>
        /// The profile name is preferred, then the series, and null is returned when both are
        /// blank.
        /// </summary>
        private static string SafeProfileName(SteelProfile sp)
        {
            if (sp == null) return null;
            if (!string.IsNullOrWhiteSpace(sp.Profile)) return sp.Profile;
            if (!string.IsNullOrWhiteSpace(sp.Series)) return sp.Series;
            return null;
        }


        /// <summary>
        /// All reflection readers match property names case-insensitively and include non-public
        /// properties. A string value "true" parses as true, and every other value or failure gives
        /// false.
        /// </summary>
        private static bool TryGetBool(object obj, string propName)
        {
            try
            {
                if (obj == null) return false;
                var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                if (pi == null) return false;
                var v = pi.GetValue(obj, null);
                if (v == null) return false;
                if (v is bool bv) return bv;
                bool b;
                return bool.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out b) && b;
            }
            catch { return false; }
        }

        /// <summary>
        /// A missing property, a null object and a throwing getter all give null, which lets
        /// callers chain alternatives with ??.
        /// </summary>
        private static object TryGetProp(object obj, string propName)
        {
            try
            {
                if (obj == null) return null;
                var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                return pi == null ? null : pi.GetValue(obj, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// A value that is not enumerable is returned as null, the same as a missing property.
        /// </summary>
        private static IEnumerable TryGetEnumerableProp(object obj, string propName)
        {
            try
            {
                if (obj == null) return null;
                var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                return pi == null ? null : pi.GetValue(obj, null) as IEnumerable;
            }
            catch { return null; }
        }

        /// <summary>
        /// Any value is converted with the invariant culture, so 1.5 reads as "1.5". An existing
        /// empty string is returned as "" rather than null.
        /// </summary>
        private static string TryGetString(object obj, string propName)
        {
            try
            {
                if (obj == null) return null;
                var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                var v = pi?.GetValue(obj, null);
                return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        /// <summary>
        /// Missing, null, unparsable and failing reads all give 0.0, which callers cannot tell
        /// apart from a real zero. BuildMaterialRow therefore treats near-zero values as missing.
        /// </summary>
        private static double TryGetDouble(object obj, string propName)
        {
            try
            {
                if (obj == null) return 0.0;
                var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                if (pi == null) return 0.0;

                var v = pi.GetValue(obj, null);
                if (v == null) return 0.0;

                if (v is double d) return d;
                if (v is float f) return f;
                if (v is int i) return i;

                if (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double dd))
                    return dd;

                return 0.0;
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// The first name that yields a number wins. Names that are null, unparsable or that throw
        /// are skipped, so a null "A_mm2" falls through to a numeric "Amm2".
        /// </summary>
        private static double? TryGetNullableDouble(object obj, params string[] propNames)
        {
            if (obj == null || propNames == null) return null;
            var t = obj.GetType();
            foreach (var pn in propNames)
            {
                if (string.IsNullOrWhiteSpace(pn)) continue;

                try
                {
                    var pi = t.GetProperty(pn, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                    if (pi == null) continue;

                    var v = pi.GetValue(obj, null);
                    if (v == null) continue;

                    if (v is double d) return d;
                    if (v is float f) return (double)f;
                    if (v is int i) return (double)i;

                    if (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double dd))
                        return dd;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// A field is tried before a property, and only a DataGrid value counts. The grid's
        /// ItemsSource is returned, which can itself be null.
        /// </summary>
        private static IEnumerable TryGetEnumerableFromGrid(MainWindow mw, string gridName)
        {
            try
            {
                if (mw == null || string.IsNullOrWhiteSpace(gridName)) return null;

                var fi = mw.GetType().GetField(gridName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null)
                {
                    var dg = fi.GetValue(mw) as System.Windows.Controls.DataGrid;
                    if (dg != null) return dg.ItemsSource;
                }

                var pi = mw.GetType().GetProperty(gridName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi != null)
                {
                    var dg = pi.GetValue(mw, null) as System.Windows.Controls.DataGrid;
                    if (dg != null) return dg.ItemsSource;
                }
            }
            catch { }
            return null;
        }

        // Generic reflection readers
        private static string GetStringAny(object obj, params string[] names)
        {
            // Unlike TryGetString, this returns "" instead of null when nothing is found, so
            // callers get a non-null string.
            if (obj == null) return "";
            var t = obj.GetType();
            foreach (var n in names ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(n)) continue;
                try
                {
                    var pi = t.GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                    if (pi == null) continue;
                    var v = pi.GetValue(obj, null);
                    if (v == null) continue;
                    return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
                }
                catch { }
            }
            return "";
        }

        private static int GetIntAny(object obj, params string[] names)
        {
            // A double such as 2.0 converts to "2" and parses, but 2.5 fails and moves on to the
            // next name. When no name yields an integer, the result is 0.
            if (obj == null) return 0;
            var t = obj.GetType();
            foreach (var n in names ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(n)) continue;
                try
                {
                    var pi = t.GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                    if (pi == null) continue;
                    var v = pi.GetValue(obj, null);
                    if (v == null) continue;
                    if (v is int i) return i;
                    if (v is int?) { var ni = (int?)v; if (ni.HasValue) return ni.Value; }
                    if (int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int ii))
                        return ii;
                }
                catch { }
            }
            return 0;
        }

        private static bool GetBoolAny(object obj, params string[] names)
        {
            // A string value parses as a bool. Text that does not parse moves on to the next name,
            // and the default is false.
            if (obj == null) return false;
            var t = obj.GetType();
            foreach (var n in names ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(n)) continue;
                try
                {
                    var pi = t.GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                    if (pi == null) continue;
                    var v = pi.GetValue(obj, null);
                    if (v == null) continue;
                    if (v is bool b) return b;
                    if (bool.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out bool bb))
                        return bb;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// This returns 0.0 when no name yields a number, so absent values print as zero.
        /// </summary>
        private static double GetDoubleAny(object obj, params string[] names)
        {
            var v = GetNullableDoubleAny(obj, names);
            return v.HasValue ? v.Value : 0.0;
        }

        /// <summary>
        /// The first name that yields a double, float, int or parsable text wins. The result is
        /// null when none does.
        /// </summary>
        private static double? GetNullableDoubleAny(object obj, params string[] names)
        {
            if (obj == null) return null;
            var t = obj.GetType();
            foreach (var n in names ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(n)) continue;
                try
                {
                    var pi = t.GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.NonPublic);
                    if (pi == null) continue;
                    var v = pi.GetValue(obj, null);
                    if (v == null) continue;
                    if (v is double d) return d;
                    if (v is float f) return (double)f;
                    if (v is int i) return (double)i;
                    if (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double dd))
                        return dd;
                }
                catch { }
            }
            return null;
        }
    }
}
