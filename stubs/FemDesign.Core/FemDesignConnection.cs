// Stand-in for the FEM-Design 25 API (StruSoft FemDesign.Core), which no package registry serves: the connection to a running FEM-Design. It starts no program: RunAnalysis checks the model as
// FEM-Design does on import and writes it, with the analysis asked for, to model.struxml in the output folder. It
// calculates nothing, so GetResults returns no rows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FemDesign.Calculate;
using FemDesign.GenericClasses;
using FemDesign.Loads;
using FemDesign.Results;
using FemDesign.Shells;
using FuzzySharp;

namespace FemDesign
{
    /// <summary>
    /// Each RunAnalysis runs Check first, so a bad model throws InvalidOperationException before
    /// any file is written, then saves elements, loads and the analysis as one struxml file; a
    /// CmdGlobalCfg passed to SetCmdGlobalCfg is appended to every later run.
    /// </summary>
    public sealed class FemDesignConnection : IDisposable
    {
        private readonly bool _tempOutputDir;
        private CmdGlobalCfg _globalCfg;

        public FemDesignConnection(string fdInstallationDir, bool minimized, bool keepOpen, string outputDir, bool tempOutputDir, Verbosity verbosity)
        {
            InstallationDir = fdInstallationDir;
            Minimized = minimized;
            KeepOpen = keepOpen;
            Verbosity = verbosity;
            OutputDir = string.IsNullOrWhiteSpace(outputDir) ? Path.Combine(Path.GetTempPath(), "FEM-Design API") : outputDir;
            _tempOutputDir = tempOutputDir;
            Directory.CreateDirectory(OutputDir);
        }

        public string InstallationDir { get; }
        /// <summary>
        /// InstallationDir, Minimized, KeepOpen and Verbosity are stored but read by nothing here,
        /// since no FEM-Design window is opened, so Dispose only deletes the output folder when
        /// tempOutputDir was set.
        /// </summary>
        public bool Minimized { get; }
        public bool KeepOpen { get; }
        public Verbosity Verbosity { get; }
        public string OutputDir { get; }

        public void SetCmdGlobalCfg(CmdGlobalCfg cfg)
        {
            _globalCfg = cfg;
        }

        public void RunAnalysis(Model model, Analysis analysis)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (analysis == null) throw new ArgumentNullException(nameof(analysis));
            Check(model);

            XElement entities = new XElement("entities", model.Elements.Cast<IStruxml>().Select(e => e.ToStruxml()));
            XElement loads = new XElement("loads",
                model.LoadCases.Select(c => c.ToStruxml()),
                model.LoadCombinations.Select(c => c.ToStruxml()),
                model.Loads.Cast<IStruxml>().Select(l => l.ToStruxml()));
            XElement root = new XElement("struxml", new XAttribute("country", model.Country), entities, loads, analysis.ToStruxml());
            if (_globalCfg != null) root.Add(_globalCfg.ToStruxml());
            new XDocument(root).Save(Path.Combine(OutputDir, "model.struxml"));
        }

        public List<T> GetResults<T>(UnitResults units, List<IStructureElement> elements, List<LoadCase> loadCases)
        {
            return new List<T>();
        }

        public void Dispose()
        {
            if (_tempOutputDir && Directory.Exists(OutputDir)) Directory.Delete(OutputDir, true);
        }

        // FEM-Design refuses a model whose loads or combinations name a load case it does not hold,
        // or whose surface loads lie on a plate it does not hold.
        private static void Check(Model model)
        {
            List<string> names = model.LoadCases.Select(c => c.Name).ToList();
            foreach (ILoadElement load in model.Loads)
            {
                LoadCase lc = load is PointLoad ? ((PointLoad)load).LoadCase : load is LineLoad ? ((LineLoad)load).LoadCase : ((SurfaceLoad)load).LoadCase;
                CheckCase(names, lc.Name, "a load");
                SurfaceLoad surface = load as SurfaceLoad;
                if (surface != null && !model.Elements.Contains(surface.Slab))
                    throw new InvalidOperationException("A surface load lies on plate '" + surface.Slab.Identifier + "', which is not in the model.");
            }

            foreach (LoadCombination comb in model.LoadCombinations)
            {
                foreach (var item in comb.Items) CheckCase(names, item.LoadCase.Name, "load combination '" + comb.Name + "'");
            }
        }

        private static void CheckCase(List<string> names, string name, string user)
        {
            if (names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) return;
            string message = "Load case '" + name + "' of " + user + " is not in the model.";
            if (names.Count > 0) message += " Closest load case: '" + Process.ExtractOne(name, names).Value + "'.";
            throw new InvalidOperationException(message);
        }
    }
}
