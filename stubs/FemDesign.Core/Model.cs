// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: a model: its structural elements, loads, load cases and load combinations.
using System;
using System.Collections.Generic;
using System.Linq;
using FemDesign.GenericClasses;
using FemDesign.Loads;

namespace FemDesign
{
    public sealed class Model
    {
        public Model(
            Country country,
            List<IStructureElement> elements,
            List<ILoadElement> loads,
            List<LoadCase> loadCases,
            List<LoadCombination> loadCombinations,
            string description,
            string projectName,
            string designer,
            bool overwrite)
        {
            Country = country;
            Description = description;
            ProjectName = projectName;
            Designer = designer;
            if (elements != null) AddElements(elements, overwrite);
            if (loads != null) AddLoads(loads, overwrite);
            if (loadCases != null) AddLoadCases(loadCases, overwrite);
            if (loadCombinations != null) AddLoadCombinations(loadCombinations, overwrite);
        }

        public Country Country { get; }
        public string Description { get; }
        public string ProjectName { get; }
        public string Designer { get; }

        internal List<IStructureElement> Elements { get; } = new List<IStructureElement>();
        internal List<ILoadElement> Loads { get; } = new List<ILoadElement>();
        internal List<LoadCase> LoadCases { get; } = new List<LoadCase>();
        internal List<LoadCombination> LoadCombinations { get; } = new List<LoadCombination>();

        /// <summary>Adds elements; one already in the model is kept once when overwrite is set, refused otherwise.</summary>
        public void AddElements(IEnumerable<IStructureElement> elements, bool overwrite)
        {
            Add(Elements, elements, (a, b) => ReferenceEquals(a, b), overwrite, "element");
        }

        public void AddLoads(IEnumerable<ILoadElement> loads, bool overwrite)
        {
            Add(Loads, loads, (a, b) => ReferenceEquals(a, b), overwrite, "load");
        }

        /// <summary>Adds load cases; a load case of the same name is replaced when overwrite is set, refused otherwise.</summary>
        public void AddLoadCases(IEnumerable<LoadCase> loadCases, bool overwrite)
        {
            Add(LoadCases, loadCases, (a, b) => string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase), overwrite, "load case");
        }

        public void AddLoadCombinations(IEnumerable<LoadCombination> loadCombinations, bool overwrite)
        {
            Add(LoadCombinations, loadCombinations, (a, b) => string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase), overwrite, "load combination");
        }

        private static void Add<T>(List<T> list, IEnumerable<T> items, Func<T, T, bool> same, bool overwrite, string what) where T : class
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            foreach (T item in items.ToList())
            {
                if (item == null) throw new ArgumentException("A null " + what + " cannot be added to the model.");
                int at = list.FindIndex(x => same(x, item));
                if (at < 0) list.Add(item);
                else if (overwrite) list[at] = item;
                else throw new ArgumentException("The model already holds this " + what + ".");
            }
        }
    }
}
