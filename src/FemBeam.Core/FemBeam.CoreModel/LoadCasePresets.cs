/*
 * Supplies the load-combination presets that set a load case's or load pattern's psi factors,
 * partial factors and psi category. The built-in options are kept in a private list and handed out
 * only as copies. Saved user presets are captured from existing cases by
 * CreateCustomPresetDefinition and turned into options by CreateCustomPresetOption.
 * ApplyLcmwPreset writes an option onto a case or pattern: user values leave it alone, a saved
 * preset supplies a stored factor profile, the minimal option sets fixed values, and otherwise the
 * type defaults are applied and the option's psi category is swapped in. Psi triples are looked up
 * in BuildingCategoryPsiPresets first and PsiPresets second.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FemBeam.CoreModel
{
    public static class LoadCasePresets
    {
        /// <summary>
        /// Also a key in PsiPresets, so ApplyPsiCategory resolves it there to psi values of 1.0
        /// when BuildingCategoryPsiPresets has no entry for it.
        /// </summary>
        public const string PsiCategoryCustom = "Custom / fri";
        public const string DefaultImposedLoadCategory = "Kategori A – Boliger";
        public const string DefaultSnowCategory = "Kategori H1 – Tak Snølast";

        /// <summary>
        /// FindBuiltInLcmwPresetOption matches these keys after trimming and ignoring case.
        /// </summary>
        public const string PresetKeyUserValues = "USER_VALUES";
        public const string PresetKeyEnLikeQ_A = "EN_Q_A";
        public const string PresetKeyEnLikeQ_B = "EN_Q_B";
        public const string PresetKeyEnLikeQ_C = "EN_Q_C";
        public const string PresetKeyEnLikeQ_D = "EN_Q_D";
        public const string PresetKeyEnLikeQ_E = "EN_Q_E";
        public const string PresetKeyEnLikeQ_F = "EN_Q_F";
        public const string PresetKeyEnLikeQ_G = "EN_Q_G";
        public const string PresetKeyCustomMinimal = "CUSTOM_MINIMAL";

        /// <summary>
        /// This order sets the display order. BuildLcmwPresetOptions moves the user-values entry to
        /// the front and appends the rest in this sequence after any saved presets.
        /// FindBuiltInLcmwPresetOption returns these entries directly; every other accessor returns
        /// clones.
        /// </summary>
        private static readonly List<LcmwPresetOption> _builtInLcmwPresetOptions = new List<LcmwPresetOption>
        {
            new LcmwPresetOption
            {
                // BuildLcmwPresetOptions finds this entry by its IsUserValues flag, not by this
                // key.
                Key = PresetKeyUserValues,
                Text = "User values",
                IsUserValues = true,
                ImposedLoadCategory = "Kategori A – Boliger",
                SnowCategory = DefaultSnowCategory
            },
            CreateEnLikePreset(PresetKeyEnLikeQ_A, "NS-EN-like – Q A (Boliger), S H1 (Tak snølast)", "Kategori A – Boliger"),
            CreateEnLikePreset(PresetKeyEnLikeQ_B, "NS-EN-like – Q B (Kontorer), S H1 (Tak snølast)", "Kategori B – Kontorer"),
            CreateEnLikePreset(PresetKeyEnLikeQ_C, "NS-EN-like – Q C (Forsamling), S H1 (Tak snølast)", "Kategori C – Forsamling"),
            CreateEnLikePreset(PresetKeyEnLikeQ_D, "NS-EN-like – Q D (Butikker), S H1 (Tak snølast)", "Kategori D – Butikker"),
            CreateEnLikePreset(PresetKeyEnLikeQ_E, "NS-EN-like – Q E (Lager), S H1 (Tak snølast)", "Kategori E – Lager"),
            CreateEnLikePreset(PresetKeyEnLikeQ_F, "NS-EN-like – Q F (Parkering ≤30kN), S H1 (Tak snølast)", "Kategori F – Parkering (≤30kN)"),
            CreateEnLikePreset(PresetKeyEnLikeQ_G, "NS-EN-like – Q G (Parkering ≤160kN), S H1 (Tak snølast)", "Kategori G – Parkering (≤160kN)"),
            new LcmwPresetOption
            {
                Key = PresetKeyCustomMinimal,
                Text = "Custom minimal (all ψ=1, γ(G)=1.35, γ(Q/S)=1.5)",
                IsCustomMinimal = true,
                ImposedLoadCategory = PsiCategoryCustom,
                SnowCategory = PsiCategoryCustom
            }
        };

        /// <summary>
        /// Builds an option with no flag set. ApplyLcmwPreset therefore takes its type-defaults
        /// path, then applies the given imposed category to Q and the default snow category to S.
        /// </summary>
        private static LcmwPresetOption CreateEnLikePreset(string key, string text, string imposedCategory)
        {
            return new LcmwPresetOption
            {
                Key = key,
                Text = text,
                ImposedLoadCategory = imposedCategory,
                SnowCategory = DefaultSnowCategory
            };
        }

        /// <summary>
        /// Null becomes an empty string, so key comparisons never see null and surrounding spaces
        /// do not affect matches.
        /// </summary>
        private static string NormalizeStoredKey(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Two profiles are equal when every factor differs by at most 1e-9 and the psi categories
        /// match after trimming and ignoring case. A null category compares equal to an empty one.
        /// Two null profiles are equal; one null profile is not.
        /// </summary>
        private static bool ProfilesEqual(LoadCaseFactorProfile a, LoadCaseFactorProfile b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;

            return Math.Abs(a.Psi0 - b.Psi0) <= 1e-9 &&
                   Math.Abs(a.Psi1 - b.Psi1) <= 1e-9 &&
                   Math.Abs(a.Psi2 - b.Psi2) <= 1e-9 &&
                   Math.Abs(a.GammaUlsUnfav - b.GammaUlsUnfav) <= 1e-9 &&
                   Math.Abs(a.GammaUlsFav - b.GammaUlsFav) <= 1e-9 &&
                   Math.Abs(a.GammaSls - b.GammaSls) <= 1e-9 &&
                   string.Equals(NormalizeStoredKey(a.PsiCategory), NormalizeStoredKey(b.PsiCategory), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any type other than G, Q or S falls to OtherFactors. CreateCustomPresetDefinition leaves
        /// that null, so such types get no profile from definitions built there.
        /// </summary>
        private static LoadCaseFactorProfile GetProfileForType(LcmwCustomPresetDefinition definition, LoadType type)
        {
            if (definition == null) return null;
            if (type == LoadType.G) return definition.GFactors;
            if (type == LoadType.Q) return definition.QFactors;
            if (type == LoadType.S) return definition.SFactors;
            return definition.OtherFactors;
        }

        /// <summary>
        /// Tries three lookups in turn: an exact case-key match, then a match on pattern key plus
        /// span index, then the per-type profile. A stored profile whose Factors is null is never
        /// chosen.
        /// </summary>
        private static LoadCaseFactorProfile GetProfileForCase(LcmwCustomPresetDefinition definition, LoadCase lc)
        {
            if (definition == null || lc == null) return null;

            string key = NormalizeStoredKey(lc.Key);
            if (!string.IsNullOrWhiteSpace(key) && definition.CaseProfiles != null)
            {
                var exact = definition.CaseProfiles.FirstOrDefault(x =>
                    x != null &&
                    !string.IsNullOrWhiteSpace(x.CaseKey) &&
                    string.Equals(NormalizeStoredKey(x.CaseKey), key, StringComparison.OrdinalIgnoreCase) &&
                    x.Factors != null);

                if (exact != null)
                    return exact.Factors;
            }

            // Pattern and span inference runs on the clone rather than on lc. If Clone returns
            // null, lc's own PatternKey and SpanIndex are used.
            var clone = lc.Clone();
            clone?.EnsurePatternAndSpanInferred();

            string patternKey = NormalizeStoredKey(clone?.PatternKey ?? lc.PatternKey);
            int spanIndex = clone?.SpanIndex ?? lc.SpanIndex;

            // A span index of zero or less skips the pattern lookup, so the case falls through to
            // its type profile.
            if (!string.IsNullOrWhiteSpace(patternKey) && spanIndex > 0 && definition.CaseProfiles != null)
            {
                var byPattern = definition.CaseProfiles.FirstOrDefault(x =>
                    x != null &&
                    !string.IsNullOrWhiteSpace(x.PatternKey) &&
                    x.SpanIndex == spanIndex &&
                    string.Equals(NormalizeStoredKey(x.PatternKey), patternKey, StringComparison.OrdinalIgnoreCase) &&
                    x.Factors != null);

                if (byPattern != null)
                    return byPattern.Factors;
            }

            return GetProfileForType(definition, lc.Type);
        }

        /// <summary>
        /// Gathers every stored profile for the pattern key across all spans and uses it only when
        /// they all agree. For example, span 1 with Psi0 0.7 and span 2 with Psi0 0.5 disagree, so
        /// the type profile is returned instead.
        /// </summary>
        private static LoadCaseFactorProfile GetProfileForPattern(
            LcmwCustomPresetDefinition definition,
            LoadPattern pattern)
        {
            if (definition == null || pattern == null) return null;

            string patternKey = NormalizeStoredKey(pattern.Key);
            if (!string.IsNullOrWhiteSpace(patternKey) && definition.CaseProfiles != null)
            {
                var matches = definition.CaseProfiles
                    .Where(x =>
                        x != null &&
                        !string.IsNullOrWhiteSpace(x.PatternKey) &&
                        string.Equals(NormalizeStoredKey(x.PatternKey), patternKey, StringComparison.OrdinalIgnoreCase) &&
                        x.Factors != null)
                    .Select(x => x.Factors)
                    .ToList();

                if (matches.Count > 0)
                {
                    var first = matches[0];
                    bool allEqual = matches.All(x => ProfilesEqual(x, first));
                    if (allEqual) return first;
                }
            }

            return GetProfileForType(definition, pattern.Type);
        }

        /// <summary>
        /// Makes one stored profile per non-null case, keyed by trimmed case key, inferred pattern
        /// key and span index, and sorted by case key ignoring case. Duplicate case keys are kept.
        /// Because OrderBy is stable, GetProfileForCase picks the first of them in input order.
        /// </summary>
        private static List<LcmwCustomCaseFactorProfile> BuildCaseProfiles(IEnumerable<LoadCase> cases)
        {
            return (cases ?? Enumerable.Empty<LoadCase>())
                .Where(x => x != null)
                .Select(x =>
                {
                    var clone = x.Clone();
                    clone?.EnsurePatternAndSpanInferred();
                    return new LcmwCustomCaseFactorProfile
                    {
                        CaseKey = NormalizeStoredKey(clone?.Key ?? x.Key),
                        PatternKey = NormalizeStoredKey(clone?.PatternKey ?? x.PatternKey),
                        SpanIndex = clone?.SpanIndex ?? x.SpanIndex,
                        Type = x.Type,
                        Factors = LoadCaseFactorProfile.FromLoadCase(x)
                    };
                })
                .Where(x => x != null && x.Factors != null)
                .OrderBy(x => x.CaseKey, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Takes the case of that type whose trimmed key sorts first ignoring case; for example,
        /// keys "Q2" and "q1" give "q1". With no case of that type, the profile comes from a blank
        /// case filled by ApplyTypeDefaultsForType.
        /// </summary>
        private static LoadCaseFactorProfile BuildProfileForType(IEnumerable<LoadCase> cases, LoadType type)
        {
            var match = (cases ?? Enumerable.Empty<LoadCase>())
                .Where(x => x != null && x.Type == type)
                .OrderBy(x => NormalizeStoredKey(x.Key), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            if (match != null)
                return LoadCaseFactorProfile.FromLoadCase(match);

            var defaults = new LoadCase { Type = type };
            ApplyTypeDefaultsForType(defaults);
            return LoadCaseFactorProfile.FromLoadCase(defaults);
        }

        /// <summary>
        /// Returns the single distinct psi category among stored profiles of that type, or
        /// PsiCategoryCustom when they disagree. Otherwise it returns the per-type profile's
        /// category, which may be null.
        /// </summary>
        private static string GetRepresentativePsiCategory(LcmwCustomPresetDefinition definition, LoadType type)
        {
            if (definition == null) return null;

            var categories = (definition.CaseProfiles ?? new List<LcmwCustomCaseFactorProfile>())
                .Where(x => x != null && x.Type == type && x.Factors != null && !string.IsNullOrWhiteSpace(x.Factors.PsiCategory))
                .Select(x => NormalizeStoredKey(x.Factors.PsiCategory))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (categories.Count == 1) return categories[0];
            if (categories.Count > 1) return PsiCategoryCustom;

            var factor = GetProfileForType(definition, type);
            return factor?.PsiCategory;
        }

        /// <summary>
        /// A blank name becomes "Saved preset", and a blank key becomes "LCPRESET_" plus a 32-digit
        /// hex GUID; a given key is only trimmed. The per-type profiles capture one representative
        /// case each, while CaseProfiles keeps every case for the finer lookups.
        /// </summary>
        public static LcmwCustomPresetDefinition CreateCustomPresetDefinition(
            string name,
            IEnumerable<LoadCase> cases,
            string key = null)
        {
            string clean = (name ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(clean)) clean = "Saved preset";

            var caseList = (cases ?? Enumerable.Empty<LoadCase>()).Where(x => x != null).ToList();

            return new LcmwCustomPresetDefinition
            {
                Key = string.IsNullOrWhiteSpace(key) ? ("LCPRESET_" + Guid.NewGuid().ToString("N")) : key.Trim(),
                Name = clean,
                CaseProfiles = BuildCaseProfiles(caseList),
                GFactors = BuildProfileForType(caseList, LoadType.G),
                QFactors = BuildProfileForType(caseList, LoadType.Q),
                SFactors = BuildProfileForType(caseList, LoadType.S),
                OtherFactors = null
            };
        }

        /// <summary>
        /// The option holds definition.Clone() rather than the passed definition. Its Q and S
        /// categories come from the stored profiles via GetRepresentativePsiCategory.
        /// ApplyLcmwPreset falls back to these categories when no saved profile matches.
        /// </summary>
        public static LcmwPresetOption CreateCustomPresetOption(LcmwCustomPresetDefinition definition)
        {
            if (definition == null) return null;

            return new LcmwPresetOption
            {
                Key = definition.Key,
                Text = definition.Name,
                IsCustomUserPreset = true,
                CustomDefinition = definition.Clone(),
                ImposedLoadCategory = GetRepresentativePsiCategory(definition, LoadType.Q),
                SnowCategory = GetRepresentativePsiCategory(definition, LoadType.S)
            };
        }

        /// <summary>
        /// Returns every built-in, including user values, cloned and in declared order, with no
        /// saved presets.
        /// </summary>
        public static IReadOnlyList<LcmwPresetOption> GetBuiltInLcmwPresetOptions()
        {
            return _builtInLcmwPresetOptions
                .Select(ClonePresetOption)
                .ToList();
        }

        /// <summary>
        /// Same as BuildLcmwPresetOptions with no saved presets: user values first, then the other
        /// built-ins.
        /// </summary>
        public static IReadOnlyList<LcmwPresetOption> GetLcmwPresetOptions()
        {
            return BuildLcmwPresetOptions(null);
        }

        /// <summary>
        /// Output order is user values, then saved presets sorted by name under the current culture
        /// ignoring case, then the remaining built-ins in declared order. Saved presets with a
        /// blank name are dropped.
        /// </summary>
        public static IReadOnlyList<LcmwPresetOption> BuildLcmwPresetOptions(
            IEnumerable<LcmwCustomPresetDefinition> customPresets)
        {
            var result = new List<LcmwPresetOption>();

            var userValues = _builtInLcmwPresetOptions.FirstOrDefault(x => x != null && x.IsUserValues);
            if (userValues != null)
                result.Add(ClonePresetOption(userValues));

            foreach (var preset in (customPresets ?? Enumerable.Empty<LcmwCustomPresetDefinition>())
                         .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name))
                         .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var option = CreateCustomPresetOption(preset);
                if (option != null)
                    result.Add(option);
            }

            foreach (var option in _builtInLcmwPresetOptions.Where(x => x != null && !x.IsUserValues))
                result.Add(ClonePresetOption(option));

            return result;
        }

        /// <summary>
        /// Returns the stored list entry itself, not a copy, so changes made to it show up in every
        /// later clone the other accessors hand out. FindLcmwPresetOption wraps this lookup in a
        /// clone.
        /// </summary>
        public static LcmwPresetOption FindBuiltInLcmwPresetOption(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;

            var preset = _builtInLcmwPresetOptions.FirstOrDefault(x =>
                x != null &&
                string.Equals(x.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));

            return preset;
        }

        public static LcmwPresetOption FindLcmwPresetOption(string key)
        {
            return ClonePresetOption(FindBuiltInLcmwPresetOption(key));
        }

        /// <summary>
        /// Falls back to the first built-in, the user-values entry, if EN_Q_A cannot be found.
        /// </summary>
        public static LcmwPresetOption GetDefaultLcmwPresetOption()
        {
            return ClonePresetOption(FindBuiltInLcmwPresetOption(PresetKeyEnLikeQ_A) ?? _builtInLcmwPresetOptions.FirstOrDefault());
        }

        /// <summary>
        /// Gives each case the default EN-like preset; ApplyLcmwPreset skips null entries.
        /// </summary>
        public static void ApplyEnLikeGqDefault(IEnumerable<LoadCase> cases)
        {
            if (cases == null) return;

            var defaultPreset = GetDefaultLcmwPresetOption();
            foreach (var lc in cases)
            {
                ApplyLcmwPreset(lc, defaultPreset);
            }
        }

        /// <summary>
        /// G gets psi 1.0 throughout with gammas 1.35, 1.0 and 1.0. Every other type gets gammas
        /// 1.5, 0.0 and 1.0. Q and S then take the default category's psi through ApplyPsiCategory,
        /// and the literal triples below are written only when that category is not found.
        /// Remaining types get psi 1.0 under PsiCategoryCustom.
        /// </summary>
        public static void ApplyTypeDefaultsForType(LoadCase lc)
        {
            if (lc == null) return;

            if (lc.Type == LoadType.G)
            {
                lc.Psi0 = 1.0;
                lc.Psi1 = 1.0;
                lc.Psi2 = 1.0;
                lc.GammaUlsUnfav = 1.35;
                lc.GammaUlsFav = 1.0;
                lc.GammaSls = 1.0;
                lc.PsiCategory = PsiCategoryCustom;
                return;
            }

            lc.GammaUlsUnfav = 1.5;
            lc.GammaUlsFav = 0.0;
            lc.GammaSls = 1.0;

            if (lc.Type == LoadType.Q)
            {
                if (!ApplyPsiCategory(lc, DefaultImposedLoadCategory))
                {
                    lc.Psi0 = 0.7;
                    lc.Psi1 = 0.5;
                    lc.Psi2 = 0.3;
                    lc.PsiCategory = DefaultImposedLoadCategory;
                }
                return;
            }

            if (lc.Type == LoadType.S)
            {
                if (!ApplyPsiCategory(lc, DefaultSnowCategory))
                {
                    lc.Psi0 = 0.7;
                    lc.Psi1 = 0.5;
                    lc.Psi2 = 0.2;
                    lc.PsiCategory = DefaultSnowCategory;
                }
                return;
            }

            lc.Psi0 = 1.0;
            lc.Psi1 = 1.0;
            lc.Psi2 = 1.0;
            lc.PsiCategory = PsiCategoryCustom;
        }

        /// <summary>
        /// Same rules as the LoadCase overload, applied to a pattern.
        /// </summary>
        public static void ApplyTypeDefaultsForType(LoadPattern pattern)
        {
            if (pattern == null) return;

            if (pattern.Type == LoadType.G)
            {
                pattern.Psi0 = 1.0;
                pattern.Psi1 = 1.0;
                pattern.Psi2 = 1.0;
                pattern.GammaUlsUnfav = 1.35;
                pattern.GammaUlsFav = 1.0;
                pattern.GammaSls = 1.0;
                pattern.PsiCategory = PsiCategoryCustom;
                return;
            }

            pattern.GammaUlsUnfav = 1.5;
            pattern.GammaUlsFav = 0.0;
            pattern.GammaSls = 1.0;

            if (pattern.Type == LoadType.Q)
            {
                if (!ApplyPsiCategory(pattern, DefaultImposedLoadCategory))
                {
                    pattern.Psi0 = 0.7;
                    pattern.Psi1 = 0.5;
                    pattern.Psi2 = 0.3;
                    pattern.PsiCategory = DefaultImposedLoadCategory;
                }
                return;
            }

            if (pattern.Type == LoadType.S)
            {
                if (!ApplyPsiCategory(pattern, DefaultSnowCategory))
                {
                    pattern.Psi0 = 0.7;
                    pattern.Psi1 = 0.5;
                    pattern.Psi2 = 0.2;
                    pattern.PsiCategory = DefaultSnowCategory;
                }
                return;
            }

            pattern.Psi0 = 1.0;
            pattern.Psi1 = 1.0;
            pattern.Psi2 = 1.0;
            pattern.PsiCategory = PsiCategoryCustom;
        }

        /// <summary>
        /// Looks the name up in BuildingCategoryPsiPresets first and PsiPresets second. It stores
        /// the given string, not the preset's Name, as PsiCategory. Only psi values change; gammas
        /// stay as they were. On a blank or unknown name nothing is written and false is returned.
        /// </summary>
        public static bool ApplyPsiCategory(LoadPattern pattern, string psiCategory)
        {
            if (pattern == null || string.IsNullOrWhiteSpace(psiCategory)) return false;

            if (BuildingCategoryPsiPresets.TryGet(psiCategory, out var ps2) && ps2 != null)
            {
                pattern.Psi0 = ps2.Psi0;
                pattern.Psi1 = ps2.Psi1;
                pattern.Psi2 = ps2.Psi2;
                pattern.PsiCategory = psiCategory;
                return true;
            }

            if (PsiPresets.TryGet(psiCategory, out var preset) && preset != null)
            {
                pattern.Psi0 = preset.Psi0;
                pattern.Psi1 = preset.Psi1;
                pattern.Psi2 = preset.Psi2;
                pattern.PsiCategory = psiCategory;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same decision order as the LoadCase overload, except that a saved preset is matched by
        /// GetProfileForPattern instead of by case key and span.
        /// </summary>
        public static void ApplyLcmwPreset(LoadPattern pattern, LcmwPresetOption option)
        {
            if (pattern == null || option == null) return;
            if (option.IsUserValues) return;

            if (option.IsCustomUserPreset && option.CustomDefinition != null)
            {
                var saved = GetProfileForPattern(option.CustomDefinition, pattern);
                if (saved != null)
                {
                    saved.ApplyTo(pattern);
                    return;
                }
            }

            if (option.IsCustomMinimal)
            {
                pattern.Psi0 = 1.0;
                pattern.Psi1 = 1.0;
                pattern.Psi2 = 1.0;
                pattern.GammaUlsUnfav = pattern.Type == LoadType.G ? 1.35 : 1.5;
                pattern.GammaUlsFav = pattern.Type == LoadType.G ? 1.0 : 0.0;
                pattern.GammaSls = 1.0;
                pattern.PsiCategory = PsiCategoryCustom;
                return;
            }

            // Type defaults come first so the gammas are set. ApplyPsiCategory below only replaces
            // psi values, and if the option's category is unknown the default psi stays.
            ApplyTypeDefaultsForType(pattern);

            if (pattern.Type == LoadType.Q)
            {
                ApplyPsiCategory(pattern, string.IsNullOrWhiteSpace(option.ImposedLoadCategory) ? DefaultImposedLoadCategory : option.ImposedLoadCategory);
                return;
            }

            if (pattern.Type == LoadType.S)
            {
                ApplyPsiCategory(pattern, string.IsNullOrWhiteSpace(option.SnowCategory) ? DefaultSnowCategory : option.SnowCategory);
            }
        }

        public static bool ApplyPsiCategory(LoadCase lc, string psiCategory)
        {
            if (lc == null || string.IsNullOrWhiteSpace(psiCategory)) return false;

            if (BuildingCategoryPsiPresets.TryGet(psiCategory, out var ps2) && ps2 != null)
            {
                lc.Psi0 = ps2.Psi0;
                lc.Psi1 = ps2.Psi1;
                lc.Psi2 = ps2.Psi2;
                lc.PsiCategory = psiCategory;
                return true;
            }

            if (PsiPresets.TryGet(psiCategory, out var preset) && preset != null)
            {
                lc.Psi0 = preset.Psi0;
                lc.Psi1 = preset.Psi1;
                lc.Psi2 = preset.Psi2;
                lc.PsiCategory = psiCategory;
                return true;
            }

            return false;
        }

        /// <summary>
        /// User values change nothing, and a saved preset writes its matching profile. The minimal
        /// option writes psi 1.0 with gammas chosen by type. Anything else, including a saved
        /// preset with no matching profile, gets type defaults and then the option's Q or S
        /// category; G and other types keep the type defaults.
        /// </summary>
        public static void ApplyLcmwPreset(LoadCase lc, LcmwPresetOption option)
        {
            if (lc == null || option == null) return;

            if (option.IsUserValues) return;

            if (option.IsCustomUserPreset && option.CustomDefinition != null)
            {
                var saved = GetProfileForCase(option.CustomDefinition, lc);
                if (saved != null)
                {
                    saved.ApplyTo(lc);
                    return;
                }
            }

            // Uses the same gamma choice as the type defaults, but forces every psi to 1.0, even
            // for Q and S.
            if (option.IsCustomMinimal)
            {
                lc.Psi0 = 1.0;
                lc.Psi1 = 1.0;
                lc.Psi2 = 1.0;
                lc.GammaUlsUnfav = lc.Type == LoadType.G ? 1.35 : 1.5;
                lc.GammaUlsFav = lc.Type == LoadType.G ? 1.0 : 0.0;
                lc.GammaSls = 1.0;
                lc.PsiCategory = PsiCategoryCustom;
                return;
            }

            ApplyTypeDefaultsForType(lc);

            if (lc.Type == LoadType.Q)
            {
                ApplyPsiCategory(lc, string.IsNullOrWhiteSpace(option.ImposedLoadCategory) ? DefaultImposedLoadCategory : option.ImposedLoadCategory);
                return;
            }

            if (lc.Type == LoadType.S)
            {
                ApplyPsiCategory(lc, string.IsNullOrWhiteSpace(option.SnowCategory) ? DefaultSnowCategory : option.SnowCategory);
            }
        }

        /// <summary>
        /// Copies every field and clones the definition; null input yields null.
        /// </summary>
        private static LcmwPresetOption ClonePresetOption(LcmwPresetOption option)
        {
            if (option == null) return null;

            return new LcmwPresetOption
            {
                Key = option.Key,
                Text = option.Text,
                IsUserValues = option.IsUserValues,
                IsCustomMinimal = option.IsCustomMinimal,
                IsCustomUserPreset = option.IsCustomUserPreset,
                ImposedLoadCategory = option.ImposedLoadCategory,
                SnowCategory = option.SnowCategory,
                CustomDefinition = option.CustomDefinition?.Clone()
            };
        }
    }
}
