/*
 * Works out a section's material and its design-support record from catalogue data and writes both
 * back onto the section. Apply sets MaterialType first because BuildSupport switches on it, so a
 * stale material would pick the wrong branch. Material comes from the FemDesign mapping name
 * first, then Family, then the Id prefix, and falls back to Generic. Support starts from whether
 * the elastic properties are valid. Steel is then graded by topology and by whether its properties
 * are complete, while timber and concrete get None levels and a note.
 */
using System;
using System.Collections.Generic;

namespace ZennoDor.SectionLibrary
{
    public static class SectionCapabilityClassifier
    {
        /// <summary>
        /// A null collection is ignored; null elements reach the single-section overload, which
        /// skips them.
        /// </summary>
        public static void Apply(IEnumerable<SectionDefinition> sections)
        {
            if (sections == null) return;
            foreach (SectionDefinition section in sections) Apply(section);
        }

        public static void Apply(SectionDefinition section)
        {
            if (section == null) return;

            section.MaterialType = ResolveMaterial(section);
            section.DesignSupport = BuildSupport(section);
        }

        /// <summary>
        /// The first matching rule wins, so the order of the checks decides the result: a FemDesign
        /// name "Steel sections, UAP, 100" returns Steel at the third check even when Id starts
        /// with "concrete.".
        /// </summary>
        public static SectionMaterialType ResolveMaterial(SectionDefinition section)
        {
            if (section == null) return SectionMaterialType.Unknown;

            string family = (section.Family ?? string.Empty).Trim();
            string id = (section.Id ?? string.Empty).Trim();
            string fem = section.Mapping != null ? (section.Mapping.FemDesign ?? string.Empty).Trim() : string.Empty;

            // The high-volume BIM importers expose catalogue rows as
            // FemDesign names such as "Concrete sections, ...", not as a
            // ZennoDor-owned concrete.* id. Enumerate that namespace before
            // the deliberately small native concrete/RC/HEX family list.
            if (StartsWithAny(fem, "Concrete sections", "Hollow Core", "Concrete"))
                return SectionMaterialType.Concrete;

            // Timber is checked after concrete, so a FemDesign name starting with "Concrete" never
            // reaches this check.
            if (StartsWithAny(fem, "Timber sections", "Timber", "Wood"))
                return SectionMaterialType.Timber;

            if (StartsWithAny(fem, "Steel sections", "Steel"))
                return SectionMaterialType.Steel;

            if (StartsWithAny(fem, "Aluminium sections", "Aluminum sections", "Aluminium", "Aluminum"))
                return SectionMaterialType.Aluminium;

            // Family names are compared whole, trimmed and ignoring case, and are read only when
            // no FemDesign prefix matched.
            if (EqualsAny(family, "DLB", "LB", "HD-F", "HD-Zallarex"))
                return SectionMaterialType.Concrete;

            if (EqualsAny(family, "Dressed lumber", "Sawn lumber", "Glulam", "Kerto"))
                return SectionMaterialType.Timber;

            // Id prefixes are the last resort; because each prefix ends in a dot, an id such as
            // "steelwork" does not count as steel.
            if (id.StartsWith("concrete.", StringComparison.OrdinalIgnoreCase))
                return SectionMaterialType.Concrete;

            if (id.StartsWith("timber.", StringComparison.OrdinalIgnoreCase))
                return SectionMaterialType.Timber;

            if (id.StartsWith("steel.", StringComparison.OrdinalIgnoreCase))
                return SectionMaterialType.Steel;

            if (id.StartsWith("aluminium.", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("aluminum.", StringComparison.OrdinalIgnoreCase))
            {
                return SectionMaterialType.Aluminium;
            }

            // A non-null section that matches no rule gets Generic; Unknown is returned only for
            // null input.
            return SectionMaterialType.Generic;
        }

        /// <summary>
        /// Trims the value but not the prefixes; a null prefix becomes empty, and an empty prefix
        /// matches every value.
        /// </summary>
        private static bool StartsWithAny(string value, params string[] prefixes)
        {
            value = (value ?? string.Empty).Trim();
            if (prefixes == null) return false;

            for (int i = 0; i < prefixes.Length; i++)
            {
                string prefix = prefixes[i] ?? string.Empty;
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A null candidate never matches, because the trimmed value is at least an empty string.
        /// </summary>
        private static bool EqualsAny(string value, params string[] candidates)
        {
            value = (value ?? string.Empty).Trim();
            if (candidates == null) return false;

            for (int i = 0; i < candidates.Length; i++)
            {
                if (string.Equals(value, candidates[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Creates a new record on every call, so notes from an earlier classification are
        /// replaced, not added to.
        /// </summary>
        private static SectionDesignSupport BuildSupport(SectionDefinition section)
        {
            SectionDesignSupport support = new SectionDesignSupport();

            // ElasticAnalysis depends only on Properties.IsValid and is set the same way for every
            // material.
            bool hasElasticProperties = section.Properties != null && section.Properties.IsValid;
            support.ElasticAnalysis = hasElasticProperties
                ? DesignSupportLevel.Validated
                : DesignSupportLevel.None;

            // Aluminium, Generic and Unknown reach the default branch and keep the enum's default
            // value for each discipline level.
            switch (section.MaterialType)
            {
                case SectionMaterialType.Steel:
                    ApplySteel(section, support, hasElasticProperties);
                    break;

                case SectionMaterialType.Timber:
                    support.TimberCrossSection = DesignSupportLevel.None;
                    support.TimberMemberDesign = DesignSupportLevel.None;
                    support.Notes.Add("Timber geometry may be available, but FemBeam timber design is not implemented yet.");
                    break;

                case SectionMaterialType.Concrete:
                    support.ConcreteCrossSection = DesignSupportLevel.None;
                    support.ConcreteMemberDesign = DesignSupportLevel.None;
                    support.Notes.Add("Concrete geometry may be available, but FemBeam concrete design is not implemented yet.");
                    break;

                default:
                    support.Notes.Add("Material-specific design is not implemented for this section.");
                    break;
            }

            return support;
        }

        /// <summary>
        /// Grades steel in two passes: the topology switch sets the levels, then incomplete
        /// properties force SteelCrossSection back to None.
        /// </summary>
        private static void ApplySteel(
            SectionDefinition section,
            SectionDesignSupport support,
            bool hasElasticProperties)
        {
            // Returning here leaves every steel level at its default value, with only the note
            // added.
            if (!hasElasticProperties)
            {
                support.Notes.Add("Steel design is unavailable because required section properties are missing.");
                return;
            }

            // Area and both elastic moduli must be strictly positive; zero or negative values
            // count as missing.
            bool hasCompleteSteelProperties =
                section.Properties.AreaMm2 > 0.0 &&
                section.Properties.WyMm3 > 0.0 &&
                section.Properties.WzMm3 > 0.0;

            support.SteelCrossSection = hasCompleteSteelProperties
                ? DesignSupportLevel.Supported
                : DesignSupportLevel.None;

            switch (section.Topology)
            {
                case SectionTopology.HotRolledI:
                    support.SteelCrossSection = DesignSupportLevel.Validated;
                    support.SteelMemberBuckling = DesignSupportLevel.Supported;
                    support.SteelLtb = HasLtbProperties(section)
                        ? DesignSupportLevel.Validated
                        : DesignSupportLevel.None;
                    break;

                case SectionTopology.WeldedI:
                    support.SteelCrossSection = DesignSupportLevel.Supported;
                    support.SteelMemberBuckling = DesignSupportLevel.Supported;
                    support.SteelLtb = HasLtbProperties(section)
                        ? DesignSupportLevel.Supported
                        : DesignSupportLevel.None;
                    break;

                // These topologies get NotApplicable for LTB, which IsSatisfied counts as met,
                // unlike the None given to the open shapes below.
                case SectionTopology.WeldedBox:
                case SectionTopology.HkWithCantilever:
                case SectionTopology.RhsShs:
                case SectionTopology.Hat:
                case SectionTopology.CircularHollow:
                    support.SteelCrossSection = DesignSupportLevel.Supported;
                    support.SteelMemberBuckling = DesignSupportLevel.Supported;
                    support.SteelLtb = DesignSupportLevel.NotApplicable;
                    support.Notes.Add("LTB is not applicable to this closed section topology.");
                    break;

                // Partial still passes the SupportsSteelCrossSection test, which accepts Partial
                // and above, but LTB stays None.
                case SectionTopology.Angle:
                case SectionTopology.Channel:
                case SectionTopology.Tee:
                    support.SteelCrossSection = DesignSupportLevel.Partial;
                    support.SteelMemberBuckling = DesignSupportLevel.Experimental;
                    support.SteelLtb = DesignSupportLevel.None;
                    support.Notes.Add("LTB and member stability for mono-symmetric or asymmetric sections are not supported by the current implementation.");
                    break;

                // Solid and plate shapes get the same levels as angles, channels and tees, but no
                // note.
                case SectionTopology.Rectangle:
                case SectionTopology.Circle:
                case SectionTopology.Plate:
                    support.SteelCrossSection = DesignSupportLevel.Partial;
                    support.SteelMemberBuckling = DesignSupportLevel.Experimental;
                    support.SteelLtb = DesignSupportLevel.None;
                    break;

                // Any other topology gets Experimental for cross-section and None for both
                // stability checks.
                default:
                    support.SteelCrossSection = DesignSupportLevel.Experimental;
                    support.SteelMemberBuckling = DesignSupportLevel.None;
                    support.SteelLtb = DesignSupportLevel.None;
                    support.Notes.Add("Generic section: use for elastic analysis only unless a dedicated design method is implemented.");
                    break;
            }

            // Applies the completeness rule again after the switch: a HotRolledI section with
            // WzMm3 = 0 ends with SteelCrossSection None, while its buckling and LTB levels stay
            // as the case set them.
            if (!hasCompleteSteelProperties)
                support.SteelCrossSection = DesignSupportLevel.None;
        }

        /// <summary>
        /// Requires It and Iw to be present and positive (null fails), plus positive Iz and Wy.
        /// Area and Wz are not read here, so LTB can be set even when the cross-section level ends
        /// as None.
        /// </summary>
        private static bool HasLtbProperties(SectionDefinition section)
        {
            if (section == null || section.Properties == null) return false;

            return section.Properties.ItMm4.HasValue &&
                   section.Properties.ItMm4.Value > 0.0 &&
                   section.Properties.IwMm6.HasValue &&
                   section.Properties.IwMm6.Value > 0.0 &&
                   section.Properties.IzMm4 > 0.0 &&
                   section.Properties.WyMm3 > 0.0;
        }
    }
}
