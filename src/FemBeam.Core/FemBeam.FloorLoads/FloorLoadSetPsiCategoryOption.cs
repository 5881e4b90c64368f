/*
 * Pairs a key with display text; ToString shows the text, else the key, else empty.
 */
using FemBeam.FloorLoads;

namespace FemBeam.FloorLoads
{
    public sealed class FloorLoadSetPsiCategoryOption
    {
        public string Key { get; set; }
        public string Text { get; set; }

        public override string ToString()
        {
            return Text ?? Key ?? string.Empty;
        }
    }
}
