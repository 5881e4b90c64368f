/*
 * Picks a slab mapping for one floor element by running the enabled rules through five passes of
 * falling specificity and building the result from the first rule matched in the earliest
 * successful pass. Within a pass, list order breaks ties. Names compare trimmed and
 * case-insensitively, thickness within 0.5 mm. If nothing matches, even with an empty rule list,
 * an Unresolved result carrying a warning is returned, never null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FemBeam.Import.Models;

namespace FemBeam.Import.Services
{
    public sealed class SlabMappingService
    {
        public SlabMappingResult MapFloorElement(ImportedFloorElementDto floor, IList<SlabMappingRule> rules)
        {
            if (floor == null) throw new ArgumentNullException(nameof(floor));
            if (rules == null) throw new ArgumentNullException(nameof(rules));

            // Null and disabled rules are filtered once, keeping the caller's order for every
            // pass.
            var enabledRules = rules.Where(x => x != null && x.IsEnabled).ToList();

            // 1. exact name + thickness
            var exactMatch = enabledRules.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.TeklaNameExact) &&
                StringEquals(x.TeklaNameExact, floor.Name) &&
                ThicknessMatches(x.ThicknessMm, floor.ThicknessMm) &&
                !x.IsDefaultRule);

            // Default rules are excluded from this and the next three passes, so they can only win
            // in the last one.
            if (exactMatch != null)
            {
                return CreateResolvedResult(
                    exactMatch,
                    SlabMappingStatus.ResolvedByExactNameAndThickness,
                    floor);
            }

            // 2. contains + thickness
            var containsMatch = enabledRules.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.TeklaNameContains) &&
                ContainsIgnoreCase(floor.Name, x.TeklaNameContains) &&
                ThicknessMatches(x.ThicknessMm, floor.ThicknessMm) &&
                !x.IsDefaultRule);

            // Example: fragment "hollow" with thickness 200 matches a floor named "HOLLOW CORE" of
            // 200.4 mm.
            if (containsMatch != null)
            {
                return CreateResolvedResult(
                    containsMatch,
                    SlabMappingStatus.ResolvedByNamePatternAndThickness,
                    floor);
            }

            // 3. exact name
            var exactNameOnly = enabledRules.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.TeklaNameExact) &&
                StringEquals(x.TeklaNameExact, floor.Name) &&
                (!x.ThicknessMm.HasValue) &&
                !x.IsDefaultRule);

            // Only rules with no thickness qualify, so a rule whose exact name matches but whose
            // thickness differs by more than 0.5 mm fails all four non-default passes.
            if (exactNameOnly != null)
            {
                return CreateResolvedResult(
                    exactNameOnly,
                    SlabMappingStatus.ResolvedByExactName,
                    floor);
            }

            // 4. thickness only
            var thicknessOnly = enabledRules.FirstOrDefault(x =>
                string.IsNullOrWhiteSpace(x.TeklaNameExact) &&
                string.IsNullOrWhiteSpace(x.TeklaNameContains) &&
                ThicknessMatches(x.ThicknessMm, floor.ThicknessMm) &&
                !x.IsDefaultRule);

            // Rules carrying either name criterion never take part here.
            if (thicknessOnly != null)
            {
                return CreateResolvedResult(
                    thicknessOnly,
                    SlabMappingStatus.ResolvedByThickness,
                    floor);
            }

            // 5. default rule
            var defaultRule = enabledRules.FirstOrDefault(x => x.IsDefaultRule);

            // The first enabled default wins whatever its criteria; later defaults are never used.
            if (defaultRule != null)
            {
                return CreateResolvedResult(
                    defaultRule,
                    SlabMappingStatus.ResolvedByDefault,
                    floor);
            }

            var unresolved = new SlabMappingResult
            {
                Status = SlabMappingStatus.Unresolved,
                ThicknessMm = floor.ThicknessMm
            };

            // Thickness prints with at most two decimals in the current culture, e.g. 200.456 as
            // 200.46.
            unresolved.Issues.Add(new ImportIssue
            {
                Severity = ImportIssueSeverity.Warning,
                Code = "SLAB_MAP_UNRESOLVED",
                Message = "No slab mapping rule matched floor element '" + floor.Name + "' with thickness " + floor.ThicknessMm.ToString("0.##") + " mm.",
                SourceObjectId = floor.SourceObjectId
            });

            return unresolved;
        }

        private static SlabMappingResult CreateResolvedResult(SlabMappingRule rule, SlabMappingStatus status, ImportedFloorElementDto floor)
        {
            // Null rule strings become empty, and a missing TargetThicknessMm falls back to the
            // floor's thickness, e.g. 180 for a 180 mm floor.
            SlabMappingResult result = new SlabMappingResult
            {
                Status = status,
                FemBeamSlabName = rule.FemBeamSlabName ?? string.Empty,
                FemBeamLoadSetName = rule.FemBeamLoadSetName ?? string.Empty,
                ThicknessMm = rule.TargetThicknessMm ?? floor.ThicknessMm,
                TransferDirection = rule.TransferDirection ?? string.Empty,
                MatchedRuleName = rule.RuleName ?? string.Empty
            };

            // The result stays resolved despite a blank slab name; this is only reported as a
            // warning.
            if (string.IsNullOrWhiteSpace(result.FemBeamSlabName))
            {
                result.Issues.Add(new ImportIssue
                {
                    Severity = ImportIssueSeverity.Warning,
                    Code = "SLAB_MAP_EMPTY_NAME",
                    Message = "Matched slab rule has empty FemBeam slab name.",
                    SourceObjectId = floor.SourceObjectId
                });
            }

            return result;
        }

        private static bool ThicknessMatches(double? ruleThickness, double floorThickness)
        {
            if (!ruleThickness.HasValue)
                return false;

            const double toleranceMm = 0.5;
            // Inclusive bound: a rule at 200 accepts floors from 199.5 to 200.5 mm, but not 200.6.
            return Math.Abs(ruleThickness.Value - floorThickness) <= toleranceMm;
        }

        private static bool StringEquals(string a, string b)
        {
            // Null counts as empty and both sides are trimmed, so " Slab A " equals "slab a".
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool ContainsIgnoreCase(string source, string part)
        {
            source = source ?? string.Empty;
            part = part ?? string.Empty;
            // No trimming here, and an empty part matches any source because IndexOf returns 0 for
            // it; the contains pass excludes blank fragments before calling.
            return source.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
