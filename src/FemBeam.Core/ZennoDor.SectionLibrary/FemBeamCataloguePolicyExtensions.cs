using System;

namespace ZennoDor.SectionLibrary
{
    /// <summary>
    /// FemBeam profile catalogue conventions, kept separate from the section
    /// records.
    /// </summary>
    public static class FemBeamCataloguePolicyExtensions
    {
        /// <summary>
        /// Normalises a UAP channel section.
        ///
        /// A section matches when its SourceFamily is "UAP" or its
        /// Mapping.FemDesign name carries the UAP steel prefix. On a match
        /// Family, Name, Size and Topology are rewritten: Family "UAP",
        /// Name "UAP"+depth, Size = the depth only (the size up to the first
        /// 'x'), Topology Channel.
        /// </summary>
        public static void NormalizeUapChannel(SectionDefinition section)
        {
            if (section == null) return;

            // A null SourceFamily, Mapping or FemDesign becomes an empty string, so such a section
            // fails the match and is left unchanged.
            string src = (section.SourceFamily ?? string.Empty).Trim();
            string fem = section.Mapping != null ? (section.Mapping.FemDesign ?? string.Empty).Trim() : string.Empty;

            bool looksUap =
                string.Equals(src, "UAP", StringComparison.OrdinalIgnoreCase) ||
                fem.StartsWith("Steel sections, UAP,", StringComparison.OrdinalIgnoreCase);

            if (!looksUap) return;

            string depth = (section.Size ?? string.Empty).Trim();
            // Only a lowercase 'x' after the first character splits the size. "200x75" gives Size
            // "200" and Name "UAP200", while "x75" and "200X75" stay whole.
            int x = depth.IndexOf('x');
            if (x > 0) depth = depth.Substring(0, x);

            section.Family = "UAP";
            section.Name = "UAP" + depth;
            section.Size = depth;
            section.Topology = SectionTopology.Channel;
        }
    }
}
