/*
 * Acts as the exporter's entry point: it normalizes options, reads the material and section
 * databases from struxml files, creates an empty FemDesign model with load cases and combinations,
 * and fills it with beam or shell elements according to the chosen idealization. It then opens a
 * FemDesign connection and runs the load-case and combination analysis first, asking for nodal
 * displacements in millimetres. Frequency and stability analyses run afterwards on the same
 * connection as separate runs. Their on/off flags and settings are read from the options by name
 * and default to off or null when absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using IxneLia.Common;

using FdModel = global::FemDesign.Model;
using FdLineEdge = global::FemDesign.Geometry.LineEdge;
using FdStructureElement = global::FemDesign.GenericClasses.IStructureElement;
using FdLoadElement = global::FemDesign.GenericClasses.ILoadElement;
using FdLoadCase = global::FemDesign.Loads.LoadCase;
using FdLoadCombination = global::FemDesign.Loads.LoadCombination;
using FdMaterial = global::FemDesign.Materials.Material;
using FdFreq = global::FemDesign.Calculate.Freq;
using FdStabilitySettings = global::FemDesign.Calculate.Stability;
using FdAnalysis = global::FemDesign.Calculate.Analysis;
using FdComb = global::FemDesign.Calculate.Comb;
using FdCombItem = global::FemDesign.Calculate.CombItem;
using FdFemDesignConnection = global::FemDesign.FemDesignConnection;
using FdNodalDisplacement = global::FemDesign.Results.NodalDisplacement;
using FdUnitResults = global::FemDesign.Results.UnitResults;
using FdDisplacement = global::FemDesign.Results.Displacement;
using FdMaterialDatabase = global::FemDesign.Materials.MaterialDatabase;
using FdSectionDatabase = global::FemDesign.Sections.SectionDatabase;
using FdBeam = global::FemDesign.Bars.Beam;
using FdPoint3d = global::FemDesign.Geometry.Point3d;
using FdSlab = global::FemDesign.Shells.Slab;
using FdSection = global::FemDesign.Sections.Section;
using FdRegionGroup = global::FemDesign.Geometry.RegionGroup;
using FdRegion = global::FemDesign.Geometry.Region;
using FdCmdGlobalCfg = global::FemDesign.Calculate.CmdGlobalCfg;
using FdCountry = global::FemDesign.Country;
using FdVerbosity = global::FemDesign.Verbosity;

namespace IxneLia.FemDesign
{
    public sealed partial class FemDesignExporter : IExporter
    {
        public string Target { get { return "FemDesign"; } }

        public void Export(ExportModel model, ExportOptions options)
        {
            if (model == null) throw new ArgumentNullException("model");

            // CliExporter may pass only the base ExportOptions type.
            // Preserve FemDesign-specific options, including Idealization, when the CLI already assigned them.
            FemDesignExportOptions opt = options as FemDesignExportOptions;
            // When only the base options type arrives, just OutputDir is copied over. Every
            // FemDesign-specific setting then takes the default of a new FemDesignExportOptions,
            // and null options get defaults too.
            if (opt == null)
            {
                opt = new FemDesignExportOptions();
                if (options != null)
                {
                    opt.OutputDir = options.OutputDir;
                }
            }

            // An empty or whitespace output directory falls back to a relative folder, which
            // resolves against the process's current directory. CreateDirectory does nothing when
            // the folder already exists.
            if (string.IsNullOrWhiteSpace(opt.OutputDir))
                opt.OutputDir = "FemBeam Export";

            Directory.CreateDirectory(opt.OutputDir);

            // Hard checks.
            EnsureFileExists(opt.BaseMaterialsStruxmlPath, "BaseMaterialsStruxmlPath");
            // Both base database paths are checked here, so a missing file fails before any
            // database or model work starts.
            EnsureFileExists(opt.BaseSectionsStruxmlPath, "BaseSectionsStruxmlPath");

            bool calcFrequency = false;
            bool calcStability = false;
            FdFreq freqSettings = null;
            FdStabilitySettings stabilitySettings = null;
            // Optional per-analysis settings carried by refreshed FemDesignExportOptions.
            // Uses reflection so this file remains compatible with the repo version where those properties are not defined yet.
            try
            {
                // Each property is used only if it exists, and the two flags only if they are
                // bool. If reading throws partway through, the empty catch keeps the values read
                // so far and leaves the rest at false or null.
                PropertyInfo prop;

                prop = opt.GetType().GetProperty("CalcFrequency");
                if (prop != null && prop.PropertyType == typeof(bool)) calcFrequency = (bool)prop.GetValue(opt, null);

                prop = opt.GetType().GetProperty("CalcStability");
                if (prop != null && prop.PropertyType == typeof(bool)) calcStability = (bool)prop.GetValue(opt, null);

                prop = opt.GetType().GetProperty("FrequencySettings");
                if (prop != null) freqSettings = prop.GetValue(opt, null) as FdFreq;

                prop = opt.GetType().GetProperty("StabilitySettings");
                if (prop != null) stabilitySettings = prop.GetValue(opt, null) as FdStabilitySettings;
            }
            catch { }

            FdMaterialDatabase matDb = FdMaterialDatabase.DeserializeStruxml(opt.BaseMaterialsStruxmlPath);

            // Create a WORKING sections database first.
            string wrkSecPath = PrepareWorkingSectionsDatabase(opt.BaseSectionsStruxmlPath, opt.OutputDir);
            // Sections are deserialized from the working path returned by
            // PrepareWorkingSectionsDatabase, not from the base path.
            FdSectionDatabase secDb = FdSectionDatabase.DeserializeStruxml(wrkSecPath);

            // Create an empty FemDesign model.
            FdModel fdModel = new FdModel(
                FdCountry.N,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                false);

            // Pre-create FD load cases from ExportModel (so loads can reference real FemDesign.Loads.LoadCase).
            List<FdLoadCase> fdLoadCases = EnsureFdLoadCases(model);
            // Load cases and combinations go into the model before any elements. The same
            // fdLoadCases list is then passed to the builders, which match loads against it.
            TryAddLoadCasesToModel(fdModel, fdLoadCases);

            // Pre-create FD load combinations from the already exported load cases.
            var fdLoadCombinations = EnsureFdLoadCombinations(model, fdLoadCases);
            // Combinations are built from the load cases created just above, so they can only
            // refer to cases that came from the export model.
            TryAddLoadCombinationsToModel(fdModel, fdLoadCombinations);

            Dictionary<string, FdLineEdge> barEdgeById;

            // The shell path creates no bar edges, so it gets an empty map. Shell loads are linked
            // to slabs through the shell builder's panel lookup instead.
            if (opt.Idealization == FemDesignStructuralIdealization.Shell)
            {
                BuildShellModel(fdModel, model, matDb, secDb, opt, fdLoadCases);
                barEdgeById = new Dictionary<string, FdLineEdge>();
            }
            else
            {
                BuildBeamModel(fdModel, model, matDb, secDb, opt, fdLoadCases, out barEdgeById);
            }

            bool doLoadCases = opt.CalcLoadCases;
            // Combination analysis needs the option to be on and at least one combination in the
            // model. It is also switched off further down if no combination has a non-blank name.
            bool doCombinations = opt.CalcLoadCombinations && model.Combinations != null && model.Combinations.Count > 0;

            FdComb comb = FdComb.Default();
            if (doCombinations)
            {
                List<FdCombItem> combItems = new List<FdCombItem>();
                for (int i = 0; i < model.Combinations.Count; i++)
                {
                    ExportCombination ec = model.Combinations[i];
                    if (ec == null) continue;
                    string combName = (ec.Name ?? "").Trim();
                    if (combName.Length == 0) continue;

                    // Every named combination becomes one calc item with Calc, NLE and PL on and
                    // the other flags and numbers off or zero. The initializer values replace
                    // those given to the constructor.
                    combItems.Add(new FdCombItem(0, 0, true, true, false, false, false, 0, 0.0, 0)
                    {
                        CombName = combName,
                        Calc = true,
                        NLE = true,
                        PL = true,
                        NLS = false,
                        Cr = false,
                        f2nd = false,
                        ImpfRqd = 0,
                        StabRqd = 0,
                        Im = 0,
                        Waterlevel = 0
                    });
                }

                if (combItems.Count == 0) doCombinations = false;
                else comb.CombItem = combItems;
            }

            // If user enabled frequency analysis but did not provide settings, use a safe default.
            if (calcFrequency && freqSettings == null)
            {
                // The default asks for 3 shapes with X, Y and Z all enabled and AutoIter set to 0.
                freqSettings = new FdFreq { NumShapes = 3, AutoIter = 0, X = true, Y = true, Z = true };
            }

            if (calcStability && stabilitySettings == null)
            {
                // Stability analysis is combination-driven in FemDesign, so try to reuse the first exported combination
                // when the user did not provide explicit stability settings.
                List<string> stabilityCombNames = new List<string>();
                if (model.Combinations != null)
                {
                    // Only the first combination with a non-blank trimmed name is used, because of
                    // the break. For example, [null, " ", "ULS1", "SLS1"] yields ["ULS1"], and
                    // stability is then requested with 3 shapes for that combination.
                    for (int i = 0; i < model.Combinations.Count; i++)
                    {
                        ExportCombination ec = model.Combinations[i];
                        if (ec == null) continue;
                        string combName = (ec.Name ?? "").Trim();
                        if (combName.Length == 0) continue;
                        stabilityCombNames.Add(combName);
                        break;
                    }
                }

                if (stabilityCombNames.Count == 0)
                {
                    calcStability = false;
                }
                else
                {
                    stabilitySettings = new FdStabilitySettings
                    {
                        CombNames = stabilityCombNames,
                        NumShapes = new List<int> { 3 }
                    };
                }
            }

            FdUnitResults results = FdUnitResults.Default();
            // Displacement results are requested in millimetres. The other units keep the library
            // defaults.
            results.Displacement = FdDisplacement.mm;

            FdCmdGlobalCfg cmdCfg = FdCmdGlobalCfg.Default();
            // The bar division count from the options becomes the mesh element size divisor.
            cmdCfg.MeshElements.ElemSizeDiv = opt.BarDivisions;

            string femDesignExePath = @"C:\Program Files\StruSoft\FEM-Design 25\";
            bool cppDebug = false;

            // KeepFemDesignOpen and OutputDir are passed to the connection, and the using block
            // disposes it after all runs.
            using (FdFemDesignConnection conn = new FdFemDesignConnection(femDesignExePath, cppDebug, opt.KeepFemDesignOpen, opt.OutputDir, false, (FdVerbosity)8))
            {
                // Apply the command-global configuration.
                TryApplyGlobalCfg(conn, cmdCfg);

                // The main run uses only the combination settings and the load-case and
                // combination flags, with frequency and stability off. It still runs when both
                // flags are false.
                FdAnalysis analysis = CreateAnalysisAnyVersion(comb, doLoadCases, doCombinations, false, null, false, null);

                conn.RunAnalysis(fdModel, analysis);
                // Nodal displacements are fetched right after the main run, in the units set on
                // results.
                conn.GetResults<FdNodalDisplacement>(results, null, null);

                // Separate analysis runs
                if (calcFrequency && freqSettings != null)
                {
                    // A separate run with only the frequency flag on, using the frequency settings
                    // given or the default set above.
                    FdAnalysis analysisFreq = CreateAnalysisAnyVersion(null, false, false, true, freqSettings, false, null);
                    conn.RunAnalysis(fdModel, analysisFreq);
                }

                if (calcStability && stabilitySettings != null)
                {
                    FdAnalysis analysisStab = CreateAnalysisAnyVersion(null, false, false, false, null, true, stabilitySettings);
                    try
                    {
                        // Only a NullReferenceException from the stability run is swallowed. Any
                        // other exception still propagates out of Export.
                        conn.RunAnalysis(fdModel, analysisStab);
                    }
                    catch (NullReferenceException)
                    {
                        // Do not fail the whole exporter if the stability run fails this way.
                    }
                }
            }
        }
    }
}
