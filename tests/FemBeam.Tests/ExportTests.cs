/*
 * Drives the FEM-Design and ETABS export adapters end to end from one shared two-span beam model,
 * then reads back what each connector wrote: a struxml XML document for FEM-Design and a JSON file
 * saved as an .edb for ETABS. Each test sets environment variables that point a composition root
 * at a connector folder under the solution's bin/Connectors. It then creates an adapter, exports,
 * and asserts on the output file. The constructor redirects the data-folder variables to a
 * per-test temp folder, which Dispose deletes. These variables are process-wide, so the class sits
 * in a named xUnit collection, and tests in one collection do not run in parallel.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using IxneLia.Common;
using IxneLia.Etabs;
using IxneLia.FemDesign;
using Xunit;

namespace FemBeam.Tests
{
    // The FEM-Design and ETABS exports, through the optional-connector loaders and adapters as the program calls them.
    // The build puts the connectors under bin/Connectors at the solution root; the settings point the loaders there.
    [Collection("User folders")]
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// Resolved once per run by a static initializer. If no FemBeam.sln is found above the test
        /// binaries, FindConnectors dereferences null, and every test fails with a
        /// TypeInitializationException.
        /// </summary>
        private static readonly string Connectors = FindConnectors();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder for seeds,
        /// exports and connector logs.
        /// </summary>
        private readonly string _temp = Directory.CreateTempSubdirectory("fembeam-export-").FullName;

        public ExportTests()
        {
            // The loaders log under the user's local application data.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _temp);
            // Both variables are set so the redirect applies whichever one the platform consults.
            // They stay set after the test ends.
            Environment.SetEnvironmentVariable("LOCALAPPDATA", _temp);
        }

        public void Dispose()
        {
            // Only IOException is swallowed, so a file still held open does not fail the test.
            // Other exceptions still propagate.
            try { Directory.Delete(_temp, true); } catch (IOException) { }
        }

        [Fact]
        public void FemDesignBeamExportReachesFemDesignWithBarsSupportsLoadsCasesAndCombinations()
        {
            XElement model = ExportToFemDesign(FemDesignStructuralIdealization.Beam);

            var bars = model.Descendants("bar").ToList();
            Assert.Equal(new[] { "B1", "B2" }, bars.Select(b => (string)b.Attribute("name")));
            Assert.All(bars, b => Assert.Equal("Steel sections, IPE, IPE 300", (string)b.Attribute("section")));
            Assert.All(bars, b => Assert.Equal("S 355", (string)b.Attribute("material")));

            var supports = model.Descendants("point_support").ToList();
            Assert.Equal(3, supports.Count);
            // The third support is the elastic one at N3. The Kz of 20000 from TwoSpanBeam appears
            // as its z_neg motion stiffness, which assumes supports are written in model order.
            Assert.Equal(20000.0, (double)supports[2].Element("motions").Attribute("z_neg"));

            // Each bar gets one uniform G load in TwoSpanBeam, so two G line loads are expected.
            Assert.Equal(2, model.Descendants("line_load").Count(l => (string)l.Attribute("load_case") == "G"));
            XElement point = model.Descendants("point_load").Single();
            // The Q load sits 2.5 m along B1. B1 starts at x 0, so the bar-local and global
            // positions coincide.
            Assert.Equal(2.5, (double)point.Element("position").Attribute("x"));
            Assert.Equal(-20.0, (double)point.Element("force").Attribute("z"));

            Assert.Equal(new[] { "G", "Q" }, model.Element("loads").Elements("load_case").Select(c => (string)c.Attribute("name")));
            XElement uls = model.Descendants("load_combination").Single(c => (string)c.Attribute("name") == "ULS");
            // The Uls combination type maps to UltimateOrdinary, and Als maps to
            // UltimateAccidental.
            Assert.Equal("UltimateOrdinary", (string)uls.Attribute("type"));
            Assert.Equal(1.35, (double)uls.Elements("load_case").Single(c => (string)c.Attribute("name") == "G").Attribute("factor"));
            Assert.Equal("UltimateAccidental", (string)model.Descendants("load_combination").Single(c => (string)c.Attribute("name") == "ALS").Attribute("type"));
            Assert.Equal("true", (string)model.Element("analysis").Attribute("calc_comb"));

            // A plate named with a prefix, its series, a comma and its dimensions is exported as that plate.
            ExportModel plated = TwoSpanBeam();
            // The leading "2 C35" token is dropped and the PLATE series is inserted. The result is
            // "Steel sections, PLATE, Opp_PLATE, 400*15" instead of the IPE form.
            plated.Bars[0].Section = new ExportSection { StandardName = "2 C35, Opp_PLATE, 400*15" };
            XElement platedBar = ExportToFemDesign(FemDesignStructuralIdealization.Beam, plated).Descendants("bar").First();
            Assert.Equal("Steel sections, PLATE, Opp_PLATE, 400*15", (string)platedBar.Attribute("section"));
        }

        [Fact]
        public void ShellIdealisationOfAnISectionBuildsWebAndFlangePlatesWithSupportsAndPressure()
        {
            XElement model = ExportToFemDesign(FemDesignStructuralIdealization.Shell);
            // ToDictionary throws on a repeated name, so this line also checks that slab names are
            // unique.
            var slabs = model.Descendants("slab").ToDictionary(s => (string)s.Attribute("name"));

            // IPE 300: h 300, b 150, tw 7.1, tf 10.7; mid-plane plates, flanges split at the web.
            XElement web = slabs["B1_W1_S000"];
            Assert.Equal(0.0071, (double)web.Attribute("thickness"), 9);
            Assert.All(web.Elements("point"), p => Assert.Equal(0.0, (double)p.Attribute("y"), 9));
            // The web runs between the flange mid-planes. Half of (300 − 10.7) mm is 144.65 mm,
            // which gives z of ±0.14465 m.
            Assert.Equal(new[] { -0.14465, 0.14465 }, web.Elements("point").Select(p => Math.Round((double)p.Attribute("z"), 6)).Distinct().OrderBy(z => z));
            foreach (string flange in new[] { "B1_TF1_S000", "B1_TF2_S000", "B2_BF1_S000", "B2_BF2_S000" })
            {
                Assert.Equal(0.0107, (double)slabs[flange].Attribute("thickness"), 9);
                // Splitting a 150 mm flange at the web leaves each half 75 mm wide in y. The list
                // covers top flanges on B1 and bottom flanges on B2.
                Assert.Equal(0.075, slabs[flange].Elements("point").Max(p => (double)p.Attribute("y")) - slabs[flange].Elements("point").Min(p => (double)p.Attribute("y")), 9);
            }

            // The model has three supports, and three STIFF_ slabs and three line supports are
            // expected.
            Assert.Equal(3, slabs.Keys.Count(k => k.StartsWith("STIFF_")));
            Assert.Equal(3, model.Descendants("line_support").Count());

            // The uniform G load goes on the top flange as a pressure q / b; the point load on the top flange over the web.
            var pressures = model.Descendants("surface_load").Where(l => (string)l.Attribute("load_case") == "G").ToList();
            Assert.Equal(new[] { "B1_TF1_S000", "B1_TF2_S000", "B2_TF1_S000", "B2_TF2_S000" }, pressures.Select(l => (string)l.Attribute("slab")).OrderBy(s => s));
            // A line load of −5 kN/m spread over a flange width of 0.15 m gives −33.33 kN/m² on
            // each top-flange half.
            Assert.All(pressures, l => Assert.Equal(-5.0 / 0.15, (double)l.Element("force").Attribute("z"), 9));
            XElement point = model.Descendants("point_load").Single();
            // The point load is placed at the top-flange mid-plane height (z 0.14465) and directly
            // over the web (y 0).
            Assert.Equal(0.14465, (double)point.Element("position").Attribute("z"), 6);
            Assert.Equal(0.0, (double)point.Element("position").Attribute("y"), 9);
        }

        [Fact]
        public void EtabsExportLeavesPointsFramesRestraintsLoadsAndCombinationsInEtabs()
        {
            string dir = Path.Combine(Connectors, "Etabs", "22");
            // The ETABS 22 root finds its connector folder and API assembly through these two
            // variables.
            Environment.SetEnvironmentVariable("FEMBEAM_ETABS22_CONNECTOR_PATH", dir);
            Environment.SetEnvironmentVariable("FEMBEAM_ETABS22_API_DLL", Path.Combine(dir, "ETABSv1.dll"));
            IEtabsExportAdapter adapter = EtabsAdapterCompositionRoot.Create(EtabsTargetVersion.Etabs22);
            Assert.Equal("zennodor.fembeam.etabs.22", adapter.ConnectorId);

            string seed = Path.Combine(_temp, "seed.edb"), saved = Path.Combine(_temp, "beam.edb");
            File.WriteAllText(seed, "{}");
            EtabsExportOptions options = new EtabsExportOptions
            {
                ModelMode = EtabsModelMode.SeedModel,
                SeedModelPath = seed,
                SeedSaveAsPath = saved,
                ProgramPath = Path.Combine(dir, "ETABS.exe"),
            };
            ExportModel beam = TwoSpanBeam();
            // This adds a linearly varying G load over the full 4 m of B2, from −2 to −4 kN/m, on
            // top of the uniform one.
            beam.Loads.Add(new ExportLoad { LoadCaseName = "G", BarId = "B2", Type = ExportLoadType.LineForceVariable, X0 = 0.0, X1 = 4.0, Qz0 = -2.0, Qz1 = -4.0 });
            EtabsExportResult result = adapter.Export(beam, options, null);
            Assert.True(result.Success, result.Message);
            // The running instance must close successfully before the saved model is parsed.
            Assert.True(adapter.CloseRunningInstance(true, null).Success);

            JsonElement m = JsonDocument.Parse(File.ReadAllText(saved)).RootElement;
            var points = m.GetProperty("Points").EnumerateArray().ToList();
            Assert.Equal(new[] { 0.0, 5.0, 9.0 }, points.Select(p => p.GetProperty("X").GetDouble()));
            // N1 is Pinned, so its three translations are restrained and its three rotations are
            // free.
            Assert.Equal(new[] { true, true, true, false, false, false }, points[0].GetProperty("Restraint").EnumerateArray().Select(r => r.GetBoolean()));
            // The elastic support at N3 releases the vertical restraint and puts the 20000
            // stiffness into the matching spring slot instead.
            Assert.False(points[2].GetProperty("Restraint")[2].GetBoolean());
            Assert.Equal(20000.0, points[2].GetProperty("Spring")[2].GetDouble());

            var frames = m.GetProperty("Frames").EnumerateArray().ToList();
            // Each frame keeps its bar id, joins the points named after its nodes, and uses the
            // standard section name unchanged.
            Assert.Equal(new[] { "B1:N1-N2:IPE 300", "B2:N2-N3:IPE 300" }, frames.Select(f => f.GetProperty("Name").GetString() + ":" + f.GetProperty("PointI").GetString() + "-" + f.GetProperty("PointJ").GetString() + ":" + f.GetProperty("Section").GetString()));

            var loads = m.GetProperty("FrameLoads").EnumerateArray().ToList();
            // The two uniform −5 kN/m loads appear with a value of 5. This means the downward sign
            // is carried by Direction 10 instead of the value.
            Assert.Equal(2, loads.Count(l => l.GetProperty("Pattern").GetString() == "G" && l.GetProperty("Values")[1].GetDouble() == 5.0 && l.GetProperty("Direction").GetInt32() == 10));
            JsonElement variable = loads.Single(l => l.GetProperty("Kind").GetString() == "Distributed" && l.GetProperty("Values")[1].GetDouble() == 4.0);
            // The variable load keeps its end magnitudes, 2.0 at the start and 4.0 at the end,
            // with LoadType 1.
            Assert.Equal((1, 2.0), (variable.GetProperty("LoadType").GetInt32(), variable.GetProperty("Values")[0].GetDouble()));
            JsonElement q = loads.Single(l => l.GetProperty("Pattern").GetString() == "Q");
            // The point load at 2.5 m on the 5 m bar B1 becomes a relative distance of 0.5. The
            // −20 kN becomes 20.
            Assert.Equal(0.5, q.GetProperty("RelativeDistances")[0].GetDouble());
            Assert.Equal(20.0, q.GetProperty("Values")[0].GetDouble());

            JsonElement uls = m.GetProperty("Combinations").EnumerateArray().Single(c => c.GetProperty("Name").GetString() == "ULS");
            // The factors are formatted with the invariant culture so the decimal separator is a
            // dot on any machine.
            Assert.Equal(new[] { "G:1.35", "Q:1.5" }, uls.GetProperty("Cases").EnumerateArray().Select(c => c.GetProperty("Name").GetString() + ":" + c.GetProperty("Factor").GetDouble().ToString(CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void WithNoConnectorWhereTheSettingsPointTheCompositionRootsHandBackUnavailableAdapters()
        {
            // The temp folder holds no connector, so both roots must fall back to their
            // unavailable adapters.
            Environment.SetEnvironmentVariable("FEMBEAM_FEMDESIGN_CONNECTOR_PATH", _temp);
            Environment.SetEnvironmentVariable("FEMBEAM_ETABS22_CONNECTOR_PATH", _temp);

            IFemDesignExportAdapter femDesign = FemDesignAdapterCompositionRoot.Create();
            Assert.Equal("Unavailable", femDesign.ImplementationKind);
            Assert.False(femDesign.GetAvailability().IsAvailable);
            FemDesignExportResult fd = femDesign.Export(TwoSpanBeam(), new FemDesignExportOptions(), null);
            Assert.False(fd.Success);
            // Export on an unavailable adapter returns a failed result with a message instead of
            // throwing.
            Assert.Contains("FEM-Design 25 connector is not installed", fd.Message);

            IEtabsExportAdapter etabs = EtabsAdapterCompositionRoot.Create(EtabsTargetVersion.Etabs22);
            Assert.Equal("Unavailable", etabs.ImplementationKind);
            Assert.False(etabs.GetAvailability().ConnectorAssemblyFound);
            EtabsExportResult et = etabs.Export(TwoSpanBeam(), new EtabsExportOptions(), null);
            Assert.False(et.Success);
            Assert.Contains("ETABS 22 connector is not installed", et.Message);
        }

        /// <summary>
        /// A null model means the default TwoSpanBeam. Any failed export fails the calling test
        /// with the adapter's message.
        /// </summary>
        private XElement ExportToFemDesign(FemDesignStructuralIdealization idealization, ExportModel model = null)
        {
            string dir = Path.Combine(Connectors, "FemDesign", "25");
            Environment.SetEnvironmentVariable("FEMBEAM_FEMDESIGN_CONNECTOR_PATH", dir);
            IFemDesignExportAdapter adapter = FemDesignAdapterCompositionRoot.Create();
            Assert.Equal("zennodor.fembeam.femdesign.25", adapter.ConnectorId);

            FemDesignExportOptions options = new FemDesignExportOptions
            {
                OutputDir = Path.Combine(_temp, "fd"),
                BaseMaterialsStruxmlPath = Path.Combine(dir, "loematerials.struxml"),
                BaseSectionsStruxmlPath = Path.Combine(dir, "loesections.struxml"),
                Idealization = idealization,
            };
            FemDesignExportResult result = adapter.Export(model ?? TwoSpanBeam(), options, null);
            Assert.True(result.Success, result.Message);
            // The connector writes model.struxml into OutputDir, and its root element is what the
            // tests query.
            return XDocument.Load(Path.Combine(options.OutputDir, "model.struxml")).Root;
        }

        // Two spans of 5 m and 4 m in IPE 300, S355: pinned, roller, elastic roller (Kz 20000 kN/m);
        // G 5 kN/m over both spans, Q 20 kN at mid first span; ULS, SLS and ALS combinations.
        private static ExportModel TwoSpanBeam()
        {
            // All lengths below are in metres and forces in kN, matching the units selected here.
            ExportModel m = new ExportModel { Units = ExportUnits.MetersAndKN };
            double[] xs = { 0.0, 5.0, 9.0 };
            // Node ids run N1 to N3 at x 0, 5 and 9. The ETABS test expects these names on its
            // points.
            for (int i = 0; i < 3; i++) m.Nodes.Add(new ExportNode { Id = "N" + (i + 1), X = xs[i] });
            for (int i = 1; i <= 2; i++)
            {
                m.Bars.Add(new ExportBar
                {
                    Id = "B" + i,
                    StartNodeId = "N" + i,
                    EndNodeId = "N" + (i + 1),
                    MaterialName = "S355",
                    MaterialKindText = "Steel",
                    Section = new ExportSection { StandardName = "IPE 300" },
                });
                // X1 is the span length, 5 m for B1 and 4 m for B2. Load positions are measured
                // along the bar from 0.
                m.Loads.Add(new ExportLoad { LoadCaseName = "G", BarId = "B" + i, Type = ExportLoadType.UniformForce, X0 = 0.0, X1 = xs[i] - xs[i - 1], Qz0 = -5.0 });
            }

            m.Supports.Add(new ExportSupport { NodeId = "N1", Kind = ExportSupportKind.Pinned });
            m.Supports.Add(new ExportSupport { NodeId = "N2", Kind = ExportSupportKind.RollerYZ });
            // An elastic pinned support: Kz replaces the vertical fixity, which both exports
            // check.
            m.Supports.Add(new ExportSupport { NodeId = "N3", Kind = ExportSupportKind.Pinned, IsElastic = true, Kz = 20000.0 });
            m.Loads.Add(new ExportLoad { LoadCaseName = "Q", BarId = "B1", Type = ExportLoadType.PointForce, X0 = 2.5, Fz = -20.0 });
            m.LoadCases.Add(new ExportLoadCase { Name = "G", Type = ExportLoadCaseType.Dead });
            m.LoadCases.Add(new ExportLoadCase { Name = "Q", Type = ExportLoadCaseType.Live });
            m.Combinations.Add(Combination("ULS", ExportCombinationType.Uls, 1.35, 1.5));
            m.Combinations.Add(Combination("SLS", ExportCombinationType.SlsCharacteristic, 1.0, 1.0));
            m.Combinations.Add(Combination("ALS", ExportCombinationType.Als, 1.0, 0.3));
            return m;
        }

        /// <summary>
        /// Each combination lists G then Q with the given factors. For example, ULS gives 1.35·G +
        /// 1.5·Q.
        /// </summary>
        private static ExportCombination Combination(string name, ExportCombinationType type, double g, double q)
        {
            ExportCombination c = new ExportCombination { Name = name, Type = type };
            c.Items.Add(new ExportCombItem { LoadCaseName = "G", Factor = g });
            c.Items.Add(new ExportCombItem { LoadCaseName = "Q", Factor = q });
            return c;
        }

        private static string FindConnectors()
        {
            // This walks up from the test binary folder until it reaches the directory holding
            // FemBeam.sln.
            DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "FemBeam.sln"))) d = d.Parent;
            return Path.Combine(d.FullName, "bin", "Connectors");
        }
    }
}
