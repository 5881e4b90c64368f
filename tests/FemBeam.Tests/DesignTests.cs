/*
 * Tests of design checks: section classification and EN 1993 resistances, lateral-torsional
 * buckling, the advanced design engine run on a solved two-span beam, web-to-flange weld checks,
 * and saving and loading design-basis presets and user options. The constructor points HOME,
 * XDG_CONFIG_HOME and LOCALAPPDATA at a fresh temporary folder, and Dispose restores them and
 * deletes it, so files written by the stores land there. The collection attribute keeps these
 * tests from running in parallel with others of the same collection while the process-wide
 * variables are changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FemBeam.AdvancedDesign;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Design;
using FemBeam.Preferences;
using FemBeam.Solver;
using Newtonsoft.Json.Linq;
using Xunit;
using ZennoDor.SectionLibrary;
using static FemBeam.Design.Eurocode3;
using static FemBeam.Design.LateralTorsionalBuckling;

namespace FemBeam.Tests
{
    [Collection("User folders")]
    public sealed class DesignTests : IDisposable
    {
        private static readonly string[] Variables = { "HOME", "XDG_CONFIG_HOME", "LOCALAPPDATA" };
        private readonly string _home = Path.Combine(Path.GetTempPath(), "fembeam-design-" + Guid.NewGuid().ToString("N"));
        private readonly string[] _saved;

        public DesignTests()
        {
            // Values are saved before overwriting so Dispose can put them back; a variable that
            // was unset is saved as null.
            _saved = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
            Directory.CreateDirectory(_home);
            foreach (string v in Variables)
                Environment.SetEnvironmentVariable(v, _home);
        }

        public void Dispose()
        {
            for (int i = 0; i < Variables.Length; i++)
                Environment.SetEnvironmentVariable(Variables[i], _saved[i]);
            // Deletes recursively, taking any preset and option files the tests wrote.
            Directory.Delete(_home, true);
        }

        // The IPE 300 of the shipped catalogue, as the profile list builds it.
        private static SteelProfile Ipe300()
        {
            // Reads the catalogue copied next to the test binaries; Single throws unless exactly
            // one IPE300 is built.
            SectionLibraryRepository repo = SectionLibraryRepository.Load(Path.Combine(AppContext.BaseDirectory, "Profiles_Lib", "ZennoDorSections.json"));
            return ZennoDorSteelProfileFactory.CreateAll(repo).Single(p => p.Profile == "IPE300");
        }

        [Fact]
        public void Ipe300InS355IsClass1_AndResistancesFollowEn1993()
        {
            // Classified with the plate sizes SectionClassificationGeometryResolver puts on a catalogue I.
            SteelProfile ipe = Ipe300();
            // Classification reads the Opp_ plate fields, so the catalogue profile gets them by
            // hand.
            ipe.Opp_Type = "I"; ipe.Opp_H_mm = 300; ipe.Opp_B_mm = 150; ipe.Opp_Tf_mm = 10.7; ipe.Opp_Tw_mm = 7.1; ipe.Opp_R_mm = 15;
            SectionClassificationCalculation cls = SectionClassificationService.Calculate(ipe, 355.0, "S355");
            Assert.Equal(SectionClassValue.Class1, cls.CalculatedMPlus);
            Assert.Equal(SectionClassValue.Class1, cls.CalculatedMMinus);

            // ULS check (class-aware, 6.2.8 shear reduction only above VRd/2) and shear resistance.
            double vRd = ShearResistance_VRd_kN(ipe, 355.0, 1.05, out string av).Value;
            // The expected value has the form area·fy/(√3·γM0) in N, divided by 1000:
            // 2568·355/(1.732·1.05)/1000 ≈ 501.3 kN.
            Assert.Equal(2568.0 * 355.0 / (Math.Sqrt(3.0) * 1.05) / 1000.0, vRd, 6);
            // VEd = 100 kN is below VRd/2 ≈ 250.6 kN, so ρ = 0 and MRd is the full plastic value,
            // about 212.5 kNm.
            double mRd = BendingResistance_WithShearReduction_MRd_kNm(ipe, 355.0, 1.05, SectionClass.Class1, 100.0, out double m0, out _, out double rho, out _);
            Assert.Equal(628.4e3 * 355.0 / 1.05 / 1e6, mRd, 6);
            Assert.Equal(0.0, rho);
            // At VEd = 0.75·VRd, ρ = (2·0.75 − 1)² = 0.25, and the asserted moment is (1 − ρ)
            // times the unreduced one.
            double reduced = BendingResistance_WithShearReduction_MRd_kNm(ipe, 355.0, 1.05, SectionClass.Class1, 0.75 * vRd, out _, out _, out rho, out _);
            Assert.Equal(0.25, rho, 9);
            Assert.Equal(0.75 * m0, reduced, 6);

            // Auto design's overload is the elastic one the file documents: Wel·fy/γM0.
            Assert.Equal(557.1e3 * 355.0 / 1.05 / 1e6, BendingResistance_MRd_kNm(ipe, 355.0, 1.05), 6);
            // With MEd 150 kNm, AutoSelect chooses IPE300 from the two candidates; the elastic MRd
            // of IPE300 asserted above is about 188.4 kNm.
            AutoSteelDesign.Result pick = AutoSteelDesign.AutoSelect(
                new AutoSteelDesign.Inputs { MEd_kNm = 150.0, Fy_MPa = 355.0, GammaM = 1.05, Span_m = 6.0 },
                new[] { Ipe300(), ZennoDorSteelProfileFactory.CreateAll(SectionLibraryRepository.Load(Path.Combine(AppContext.BaseDirectory, "Profiles_Lib", "ZennoDorSections.json"))).Single(p => p.Profile == "IPE200") });
            Assert.Equal("IPE300", pick.Profile.Profile);
        }

        [Fact]
        public void SlenderWeldedSectionIsClass4_AndGetsNoGrossResistance()
        {
            // Web c/t = (1000 − 20)/6 ≈ 163, far beyond 124ε ≈ 101 at fy 355, so the web is Class
            // 4.
            SteelProfile slender = new SteelProfile { Profile = "OPP-I", Opp_Type = "I", Opp_H_mm = 1000, Opp_B_mm = 300, Opp_Tf_mm = 10, Opp_Tw_mm = 6 };
            SectionClassificationCalculation cls = SectionClassificationService.Calculate(slender, 355.0);
            Assert.Equal(SectionClassValue.Class4, cls.CalculatedMPlus);
            Assert.Equal(SectionClassValue.Class4, cls.WebMPlus);

            // Flange outstand (200 − 8)/2 = 96 over 10 mm gives 9.6, between 10ε ≈ 8.14 and 14ε ≈
            // 11.39, so the section is Class 3.
            SteelProfile stocky = new SteelProfile { Profile = "OPP-I", Opp_Type = "I", Opp_H_mm = 400, Opp_B_mm = 200, Opp_Tf_mm = 10, Opp_Tw_mm = 8 };
            Assert.Equal(SectionClassValue.Class3, SectionClassificationService.Calculate(stocky, 355.0).CalculatedMPlus);

            // A Class 4 section gets zero gross bending resistance and a note naming the class.
            Assert.Equal(0.0, BendingResistance_MRd_kNm(Ipe300(), 355.0, 1.0, SectionClass.Class4, out string note));
            Assert.Contains("Class 4", note);

            // Closed HK cell (Bredt): 240 mm flanges of tf = 20 between web centres, 380 mm webs of tw = 10.
            var hk = new SectionDefinition { Topology = SectionTopology.HkWithCantilever, Dimensions = JObject.FromObject(new { h = 400, b = 300, tw = 10, tf = 20, c = 25 }) };
            Assert.True(ParametricSectionMath.TryCalculate(hk, new List<string>(), out SectionProperties hkProps));
            // Bredt formula: 4A²/Σ(s/t) with enclosed area A = 240·380 mm².
            Assert.Equal(4 * Math.Pow(240.0 * 380.0, 2) / (2 * 240.0 / 20 + 2 * 380.0 / 10), hkProps.ItMm4.Value, 3);
        }

        [Fact]
        public void LtbGivesChiFromCurve_AndMcrOfUniformMomentMatchesClosedForm()
        {
            SteelProfile ipe = Ipe300();
            const double L = 6000.0, E = 210000.0, G = 81000.0;
            // ψ = 1 is uniform moment, so Mcr is compared below with the closed form for a simply
            // supported span.
            Result r = LateralTorsionalBuckling.Compute(LtbInputBuilder.ForMajorBendingYy(ipe, 6.0, 355.0, SectionClass.Class1, 1.0, E, G, psi: 1.0));

            double iz = 6038e3, it = 201.2e3, iw = 125.9e9;
            double mcr = Math.PI * Math.PI * E * iz / (L * L) * Math.Sqrt(iw / iz + L * L * G * it / (Math.PI * Math.PI * E * iz));
            // Zero decimal places: the match is to the nearest N·mm.
            Assert.Equal(mcr, r.Mcr_Nmm, 0);

            // The slenderness uses the plastic modulus because the section is Class 1; the χ
            // formula uses α = 0.34 and a plateau of 0.2.
            double lambda = Math.Sqrt(628.4e3 * 355.0 / mcr);
            double phi = 0.5 * (1 + 0.34 * (lambda - 0.2) + lambda * lambda);
            Assert.Equal(lambda, r.LambdaBarLT, 9);
            Assert.Equal(1.0 / (phi + Math.Sqrt(phi * phi - lambda * lambda)), r.ChiLT, 9);

            // A worse curve and load on the top flange both lower χLT; closed sections skip LTB.
            Result d = LateralTorsionalBuckling.Compute(LtbInputBuilder.ForMajorBendingYy(ipe, 6.0, 355.0, SectionClass.Class1, 1.0, E, G, psi: 1.0, curve: BucklingCurve.d));
            Result top = LateralTorsionalBuckling.Compute(LtbInputBuilder.ForMajorBendingYy(ipe, 6.0, 355.0, SectionClass.Class1, 1.0, E, G, psi: 1.0, c2: 0.5, loadPoint: LoadApplicationPoint.TopFlange));
            Assert.True(d.ChiLT < r.ChiLT && top.Mcr_Nmm < r.Mcr_Nmm);
            // Box and RHS shapes skip lateral-torsional buckling, so χLT is 1 even with only Wel
            // given.
            Assert.Equal(1.0, LateralTorsionalBuckling.Compute(new Inputs { Shape = ShapeFamily.BoxOrRHS, Wel_y_mm3 = 1e5 }).ChiLT);
        }

        [Fact]
        public void LtbInputsTellAChannelFromABox_AndReadADecimalCommaDepth()
        {
            var upn = new SteelProfile { Series = "UPN", Profile = "UPN200", Dim = "200x75" };
            // The UPN series is recognised as a channel.
            Assert.Equal(ShapeFamily.Channel, LtbInputBuilder.ForMajorBendingYy(upn, 4.0, 355.0, SectionClass.Class1).Shape);

            var welded = new SteelProfile { Series = "OPPI", Profile = "OPPI 300,5x150", Dim = "300,5x150" };
            // "300,5" is read with a decimal comma as 300.5 mm; load on the top flange puts z_g at
            // half the depth, 150.25 mm.
            Assert.Equal(150.25, LtbInputBuilder.ForMajorBendingYy(welded, 4.0, 355.0, SectionClass.Class1, loadPoint: LoadApplicationPoint.TopFlange).z_g_mm, 9);
        }

        [Fact]
        public void AdvancedDesignEngineChecksEverySpanOfAContinuousBeam()
        {
            // Two 5 m spans, q = 80 kN/m: support moment qL²/8 = 250 kNm, end shear 5qL/8 = 250 kN.
            double[] x = BeamSolver.BuildNodeXMulti(new[] { 5.0, 5.0 }, 0.5, new double[0]);
            var boundary = new BeamBoundary { NodeSupports = new SupportType[x.Length] };
            foreach (double s in new[] { 0.0, 5.0, 10.0 })
                boundary.NodeSupports[BeamSolver.FindNodeIndexAtX(x, s)] = SupportType.Pinned;
            var loads = Enumerable.Range(0, x.Length - 1).Select(e => new DistLoad { ElementIndex = e, XEnd = x[e + 1] - x[e], qStart = 80, qEnd = 80, Type = "G" }).ToList();
            // The beam is solved once; SolveCombination returns this same result for every
            // combination.
            BeamResult solved = BeamSolver.SolveBeam(10.0, 0, 2.1e8, Enumerable.Repeat(8.356e-5, x.Length - 1).ToArray(), 0, 0, 0, x, null, loads, boundary, new List<int>());

            SteelProfile ipe = Ipe300();
            var context = new AdvancedDesignContext
            {
                SpanLengths_m = new[] { 5.0, 5.0 },
                SpanInputs = new List<AdvancedDesignSpanInput>(),
                ProfileOptions = new[] { ipe },
                Combinations = new[] { new LoadCombination { Name = "ULS 1", LimitState = CombinationLimitState.ULS } },
                Fy_MPa = 355.0, E_MPa = 210000.0, G_MPa = 81000.0, GammaM0 = 1.05, GammaM1 = 1.05,
                Settings = new AdvancedDesignSettings(),
                SolveCombination = c => solved,
                GetSpanProfileFunc = i => ipe
            };

            AdvancedDesignComputeResult res = new AdvancedDesignEngine().Compute(context);
            // Two spans times one Mmax row and one Vmax row each.
            Assert.Equal(4, res.DesignRows.Count);
            AdvancedDesignRow m = res.DesignRows.Single(r => r.SpanIndex == 1 && r.Governing == "Mmax");
            // The governing moment is the hogging −250 kNm over the inner support at x = 5 m.
            Assert.Equal(-250.0, m.MEd_kNm, 6);
            Assert.Equal(5.0, m.XGlobal_m.Value, 9);
            // 250 / 212.46 ≈ 1.177.
            Assert.Equal(250.0 / (628.4e3 * 355.0 / 1.05 / 1e6), m.EtaM, 6);
            // Buckling lowers MbRd below MRd, so the LTB utilisation is the larger and becomes
            // EtaMax.
            Assert.True(m.MbRd_kNm < 628.4e3 * 355.0 / 1.05 / 1e6 && m.EtaLT > m.EtaM);
            Assert.Equal(m.EtaLT.Value, m.EtaMax);
            Assert.Equal(250.0, Math.Abs(res.DesignRows.Single(r => r.SpanIndex == 1 && r.Governing == "Vmax").VEd_kN), 6);
            // The beam is symmetric, so span 2 gets the same LTB utilisation as span 1.
            Assert.Equal(m.EtaLT.Value, res.LtbRows.Single(r => r.SpanIndex == 2 && r.Governing == "Mmax").EtaLT.Value, 6);
            // Utilisation above 1 gives NOT OK.
            Assert.Equal("NOT OK", res.ReportRows.First().CheckText);
            Assert.Equal(2, res.SpanComputedStates.Count(s => s.HasHoggingEnd));

            // Station rows for span 2 only, one every 1 m.
            context.Settings = new AdvancedDesignSettings { RowMode = AdvancedDesignRowMode.StationRows, SelectedSpan = "Span 2", StationStep_m = 1.0 };
            List<AdvancedDesignRow> stations = new AdvancedDesignEngine().Compute(context).DesignRows;
            Assert.True(stations.All(r => r.SpanIndex == 2) && stations.Count >= 6);
            Assert.Equal(250.0, stations.Max(r => Math.Abs(r.MEd_kNm)), 6);
            // The end reaction is 3qL/8 = 150 kN; at the 2 m node, 150·2 − 80·2²/2 = 140 kNm.
            Assert.Equal(150.0 * 2 - 80.0 * 2 * 2 / 2, stations.Max(r => r.MEd_kNm), 6);   // node 2 m from the end support
        }

        [Fact]
        public void WeldCheckPassesSufficientThroatAndFailsThinOne()
        {
            SteelProfile welded = new SteelProfile { Profile = "OPP-I 500", Opp_Type = "I", Opp_H_mm = 500, Opp_B_mm = 200, Opp_Tf_mm = 15, Opp_Tw_mm = 8 };
            // The governing station is picked by |VEd|, so 400 kN wins over −150 kN.
            var stations = new[] { new JointsShearStation { X_m = 0.0, VEd_kN = 400.0, SpanIndex = 1, Profile = welded }, new JointsShearStation { X_m = 2.0, VEd_kN = -150.0, SpanIndex = 1, Profile = welded } };
            var state = new WeldedSectionJointState();
            // Throat, fu, βw and γM2 come from the joint-state defaults.
            var input = new HattWebFlangeWeldCheckInput
            {
                Profile = welded, Method = WeldCheckMethod.Simplified, ProvidedThroat_mm = state.ProvidedThroat_mm,
                TopWeldLinesPerWeb = 1, BottomWeldLinesPerWeb = 1, Fu_MPa = state.Fu_MPa, BetaW = state.BetaW, GammaM2 = state.GammaM2
            };

            Assert.True(WeldBetweenPlatesDesign.TryCheckHattWebFlangeWeldsAlongBeam(input, stations, out HattWebFlangeWeldEnvelopeResult env, out string error), error);
            Assert.True(env.IsOk);
            Assert.Equal(400.0, env.GoverningStation.VEd_kN);

            // Simplified method: a = V·S / (2·Iy·fvw,d), S of one flange about the centroid.
            double iy = 200 * Math.Pow(500, 3) / 12 - 192 * Math.Pow(470, 3) / 12;
            // fvw,d = fu/(√3·βw·γM2) = 510/(1.732·1.125) ≈ 261.7 MPa.
            double fvw = 510 / (Math.Sqrt(3) * 0.9 * 1.25);
            // S is one flange, 200·15 mm², at lever 250 − 7.5 = 242.5 mm; the 2 is for one weld
            // line on each side of the web.
            Assert.Equal(400e3 * 200 * 15 * 242.5 / (2 * iy * fvw), env.RequiredThroat_mm, 6);

            // A throat of 90 % of the required value still computes but fails.
            input.ProvidedThroat_mm = 0.9 * env.RequiredThroat_mm;
            Assert.True(WeldBetweenPlatesDesign.TryCheckHattWebFlangeWeldsAlongBeam(input, stations, out env, out _));
            Assert.False(env.IsOk);

            input.Method = WeldCheckMethod.Basic;
            input.ProvidedThroat_mm = 0.0;
            // The Basic method with a zero throat returns false with an error that mentions the
            // throat.
            Assert.False(WeldBetweenPlatesDesign.TryCheckHattWebFlangeWeldsAlongBeam(input, stations, out _, out error));
            Assert.Contains("throat", error);
        }

        [Fact]
        public void CustomDesignBasisPresetRoundTrips_AndBrokenFileFallsBackToFactoryPresets()
        {
            // The preset file lies under the temporary home because of the redirected variables.
            Assert.StartsWith(_home, DesignBasisPresetStore.PresetPath);
            DesignBasisSettings settings = DesignBasisSettings.CreateGeneralEurocodeDefaults();
            settings.Psi0Imposed = 0.6;
            DesignBasisPresetStore.SaveCustomPreset("Office 2024", settings);

            DesignBasisPresetItem custom = DesignBasisPresetStore.LoadPresets().Single(p => !p.IsFactoryPreset);
            Assert.Equal("Office 2024", custom.Name);
            Assert.Equal(0.6, DesignBasisPresetStore.GetSettingsOrDefault(custom.Id).Psi0Imposed);

            // Corrupt JSON makes LoadPresets return only the two factory presets; the IDs are
            // sorted before comparing.
            File.WriteAllText(DesignBasisPresetStore.PresetPath, "[{ broken");
            List<DesignBasisPresetItem> presets = DesignBasisPresetStore.LoadPresets();
            Assert.Equal(new[] { DesignBasisPresetStore.GeneralEurocode610PresetId, DesignBasisPresetStore.NorwayFirstGenPresetId }, presets.Select(p => p.Id).OrderBy(id => id));
            Assert.True(presets.All(p => p.IsFactoryPreset));
        }

        [Fact]
        public void UserOptionsReadDecimalCommaAndFallBackOnBrokenFile()
        {
            string path = UserOptionsSettings.DefaultPath;
            Assert.StartsWith(_home, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Numbers stored as strings with a decimal comma; DefaultSpanCount is a plain JSON
            // number.
            File.WriteAllText(path, "{ \"MaxElementLength_m\": \"0,25\", \"SteelGammaM0\": \"1,1\", \"DefaultSpanCount\": 3 }");

            UserOptionsSettings o = UserOptionsSettings.LoadOrDefault(path);
            Assert.Equal(0.25, o.MaxElementLength_m);
            Assert.Equal(3, o.DefaultSpanCount);

            // Saving and reloading keeps 0.25.
            o.Save(path);
            Assert.Equal(0.25, UserOptionsSettings.LoadOrDefault(path).MaxElementLength_m);

            // An unreadable file gives the factory defaults.
            File.WriteAllText(path, "not json");
            Assert.Equal(UserOptionsSettings.CreateFactoryDefaults().MaxElementLength_m, UserOptionsSettings.LoadOrDefault(path).MaxElementLength_m);
        }
    }
}
