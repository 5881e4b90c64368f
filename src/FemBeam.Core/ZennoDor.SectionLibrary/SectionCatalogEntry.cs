/*
 * A flat catalogue record for one section, with dimensions held as a name-to-value map. IsSteel is
 * true only when Id starts with "steel." ignoring case, so a null, blank or "steelX" id is not
 * steel.
 */
using System;
using System.Collections.Generic;

namespace ZennoDor.SectionLibrary
{
    public sealed class SectionCatalogEntry
    {
        public string Id { get; set; }
        public int? ProfileNumber { get; set; }
        public string Name { get; set; }
        public string Family { get; set; }
        public string Size { get; set; }
        public SectionTopology Topology { get; set; }
        public Dictionary<string, double> Dimensions { get; set; }
        public SectionProperties Properties { get; set; }

        public bool IsSteel => !string.IsNullOrWhiteSpace(Id) &&
                               Id.StartsWith("steel.", StringComparison.OrdinalIgnoreCase);
    }
}
