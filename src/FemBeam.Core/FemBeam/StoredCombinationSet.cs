/*
 * Holds a named list of load combinations and makes deep copies of it: Clone treats a null list as
 * empty, drops null entries and copies each remaining combination through
 * ProjectUserLibraries.CloneCombination.
 */
using System.Collections.Generic;
using System.Linq;
using FemBeam.CoreModel;

namespace FemBeam
{
    public sealed class StoredCombinationSet
    {
        public string Name { get; set; }
        public List<LoadCombination> Combinations { get; set; } = new List<LoadCombination>();

        public StoredCombinationSet Clone()
        {
            return new StoredCombinationSet
            {
                Name = Name,
                Combinations = (Combinations ?? new List<LoadCombination>())
                    .Where(x => x != null)
                    .Select(ProjectUserLibraries.CloneCombination)
                    .ToList()
            };
        }
    }
}
