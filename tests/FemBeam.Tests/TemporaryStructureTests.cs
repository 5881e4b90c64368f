/*
 * These tests run TemporaryStructureRunner on a propped single-span beam and check staged results,
 * the envelope, prop capacity, mechanism reporting, JSON export and refusal messages. A test gives
 * the runner the upper beam as a DTO, the prop settings as TemporaryStructureInput, and load
 * combinations that factor load case G. The runner returns one result per combination and stage,
 * each holding a FrameResult plus contact forces, reactions and displacements, and an envelope
 * over all of them. TemporaryStructureTemplateBuilder builds the frame model for a single
 * combination, and TemporaryStructureSamFrameExporter writes that model to JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FemBeam.TemporaryStructures.Input;
using FemBeam.TemporaryStructures.Mapping;
using FemBeam.TemporaryStructures.Results;
using FemBeam.TemporaryStructures.Solving;
using FemBeam.TemporaryStructures.Templates;
using FemBeam.TemporaryStructuresUi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FemBeam.Tests
{
    public class TemporaryStructureTests
    {
        private static readonly FemBeamSectionDto Ipe300 =
            new FemBeamSectionDto { ProfileName = "IPE300", E_kNpm2 = 2.1e8, A_m2 = 53.8e-4, I_m4 = 8356e-8 };

        // A 6 m beam on supports at both ends under G = 10 kN/m, propped at midspan by a 3 m prop
        // standing on a lower beam of the same section.
        private static FemBeamFrameModelDto Beam()
        {
            // The beam is restrained horizontally only at x = 0, and vertically at both ends.
            var beam = new FemBeamFrameModelDto { Length_m = 6.0 };
            beam.SpanBoundaryPositions_m.AddRange(new[] { 0.0, 6.0 });
            beam.SectionZones.Add(new FemBeamSectionZoneDto { X1_m = 0, X2_m = 6, Section = Ipe300 });
            beam.Supports.Add(new FemBeamSupportDto { X_m = 0, FixX = true, FixZ = true });
            beam.Supports.Add(new FemBeamSupportDto { X_m = 6, FixZ = true });
            beam.LineLoads.Add(new FemBeamLineLoadDto { X1_m = 0, X2_m = 6, Qz1_kNpm = -10, Qz2_kNpm = -10, LoadCase = "G" });
            return beam;
        }

        /// <summary>
        /// One 3 m prop stands at midspan. The lower beam carries its own −2 kN/m load in stage 1
        /// only, so that load does not reach the prop.
        /// </summary>
        private static TemporaryStructureInput Input() => new TemporaryStructureInput
        {
            PropPositions_m = new List<double> { 3.0 },
            Height_m = 3.0,
            ColumnProfile = "EN 1065 D35",
            UseFullSupportsOnUpperBeam = true,
            UseConstructionStages = true,
            LowerBeamLoadMode = TemporaryLowerBeamLoadMode.ManualLowerBeamLoads,
            LowerBeamLoadStageMode = TemporaryLowerBeamLoadStageMode.Stage1Only,
            ManualLowerBeamLoads = new List<TemporaryLowerBeamLineLoadInput>
            {
                new TemporaryLowerBeamLineLoadInput { X1_m = 0, X2_m = 6, Qz1_kNpm = -2, Qz2_kNpm = -2 }
            }
        };

        private static FemBeamLoadCombinationDto Combination(string name, double factor)
        {
            var c = new FemBeamLoadCombinationDto { Name = name };
            c.FactorsByLoadCase["G"] = factor;
            return c;
        }

        [Fact]
        public void TemplateRunsThroughStagesAndTheEnvelopeKeepsTheGoverningValues()
        {
            // Two combinations with three stages each give six results. The first three belong to
            // "ULS" and come in stage order.
            TemporaryStructureRunResult run = new TemporaryStructureRunner().Run(
                Beam(), Input(), new[] { Combination("ULS", 1.35), Combination("SLS", 1.0) });

            Assert.Equal(
                new[] { TemporaryResultStageKind.Stage1LowerBeamOnly, TemporaryResultStageKind.Stage2FullStructure, TemporaryResultStageKind.FinalSuperimposed },
                run.CombinationResults.Take(3).Select(r => r.StageKind));
            Assert.Equal(6, run.CombinationResults.Count);
            Assert.All(run.CombinationResults, r => Assert.True(r.FrameResult.Solved, r.FrameResult.Summary));

            // Prop force from compatibility at midspan: upper beam = lower beam + prop shortening.
            double q = 13.5, L = 6.0, h = 3.0;
            // q = 1.35·10 = 13.5. Midspan compatibility gives 5qL⁴/384 = F(2L³/48 + hI/A), which
            // is 227.81 = F(9 + 0.0466), so F ≈ 25.18 kN.
            double prop = 5 * q * Math.Pow(L, 4) / 384 / (2 * Math.Pow(L, 3) / 48 + h * Ipe300.I_m4 / Ipe300.A_m2);

            TemporaryCombinationResult stage1 = run.CombinationResults[0], final = run.CombinationResults[2];
            TemporaryContactForceResult contact = final.ContactForces.Single();
            Assert.Equal(3.0, contact.X_m);
            Assert.Equal(prop, contact.AxialCompression_kN, 6);
            // The expected utilisation is the compression over 34/1.1 ≈ 30.91 kN, about 0.815.
            Assert.Equal(prop / (34.0 / 1.1), contact.Utilization, 9);
            Assert.StartsWith("OK", contact.CapacityStatus);
            // Stage 1 carries only the lower beam load, 6 m · 2 kN/m = 12 kN. The final stage adds
            // the upper beam's 81 kN, for 93 kN.
            Assert.Equal(6.0 * 2.0, stage1.BaseReactions.Sum(r => r.Rz_kN), 6);
            Assert.Equal(q * L + 12.0, final.BaseReactions.Sum(r => r.Rz_kN), 6);
            // The stage 1 displacement is found by X alone, so its result has a single node at x =
            // 3. The final displacement at the lower beam's midspan (z = −3) must equal the sum of
            // the two stage displacements.
            Assert.Equal(
                stage1.Displacements.Single(d => d.X_m == 3.0).Uz_mm + run.CombinationResults[1].Displacements.Single(d => d.X_m == 3.0 && d.Z_m == -3.0).Uz_mm,
                final.Displacements.Single(d => d.X_m == 3.0 && d.Z_m == -3.0).Uz_mm, 9);

            Assert.Equal(prop, run.Envelope.ContactForces.Single().AxialCompression_kN, 6);
            // The prop member's envelope entry is governed by ULS because 1.35 > 1.0.
            Assert.Equal("ULS", run.Envelope.MemberForces.Single(m => m.Role == "Temporary prop").CombinationName);
            Assert.Equal(q * L + 12.0, run.Envelope.BaseReactions.Sum(r => r.Rz_kN), 6);

            // Copied to the lower beam, a point load inside one of its members is carried in stage 1 too.
            FemBeamFrameModelDto pointLoaded = Beam();
            pointLoaded.PointLoads.Add(new FemBeamPointLoadDto { X_m = 2.0, Fz_kN = -20, LoadCase = "G" });
            TemporaryStructureInput copied = Input();
            copied.LowerBeamLoadMode = TemporaryLowerBeamLoadMode.CopyUpperBeamLoads;
            TemporaryCombinationResult copiedStage1 = new TemporaryStructureRunner()
                .Run(pointLoaded, copied, new[] { Combination("ULS", 1.35) }).CombinationResults[0];
            Assert.Equal(1.35 * (6.0 * 10.0 + 20.0), copiedStage1.BaseReactions.Sum(r => r.Rz_kN), 6);
        }

        [Fact]
        public void PropLongerThanItsExtensionHasNoCapacityAndSaysSo()
        {
            TemporaryStructureInput input = Input();
            // A 4 m prop lies outside the 3.5 m range named in the status text, so its design
            // capacity is NaN. Without construction stages and with null combinations, the single
            // result is named after load case G.
            input.Height_m = 4.0;
            input.UseConstructionStages = false;
            TemporaryCombinationResult single = new TemporaryStructureRunner()
                .Run(Beam(), input, null).CombinationResults.Single();

            Assert.Equal("G", single.CombinationName);
            Assert.Equal(TemporaryResultStageKind.SingleStage, single.StageKind);
            Assert.True(double.IsNaN(single.ContactForces.Single().DesignCapacity_kN));
            Assert.Contains("range L <= 3.5 m", single.ContactForces.Single().CapacityStatus);
        }

        [Fact]
        public void UpperBeamOnItsPropAloneIsAMechanismAndTheRunSaysWhy()
        {
            TemporaryStructureInput input = Input();
            // Without full supports, the upper beam stands only on its end supports and the prop,
            // and the solver reports a mechanism. The summary must also appear among the result's
            // warnings.
            input.UseFullSupportsOnUpperBeam = false;
            input.UseConstructionStages = false;
            input.PropPositions_m = new List<double> { 2.0 };
            TemporaryCombinationResult single = new TemporaryStructureRunner().Run(Beam(), input, null).CombinationResults.Single();

            Assert.False(single.FrameResult.Solved);
            Assert.Contains(single.FrameResult.Summary, single.Warnings);
            Assert.StartsWith("Frame not solved: it is a mechanism", single.FrameResult.Summary);
        }

        [Fact]
        public void SamFrameExporterWritesTheNodesMembersAndLoadsItWasGiven()
        {
            TemporaryStructureBuildResult build = new TemporaryStructureTemplateBuilder().Build(Beam(), Input(), Combination("ULS", 1.35));
            string folder = Path.Combine(Path.GetTempPath(), "fembeam-samframe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string file = Path.Combine(folder, "temporary-structure.samframe.json");
                // The exporter writes the model built for one combination. The JSON must list
                // nodes and members in the model's order.
                TemporaryStructureSamFrameExporter.WriteFrameModel(file, build.Model);
                JObject json = JObject.Parse(File.ReadAllText(file));

                Assert.Equal("Temporary structure - ULS", (string)json["Name"]);
                Assert.Equal(build.Model.Nodes.Select(n => n.Z), json["Nodes"].Select(n => (double)n["Z"]));
                Assert.Equal(build.Model.Members.Select(m => m.Name), json["Members"].Select(m => (string)m["Name"]));
                JToken prop = json["Members"].Single(m => ((string)m["Name"]).StartsWith("Prop"));
                Assert.Equal("EN 1065 D35", (string)prop["ProfileName"]);
                Assert.True((bool)prop["ReleaseStartRy"]);
                Assert.Equal(build.Model.Supports.Count, json["Supports"].Count());
                JToken load = json["MemberLoads"].First;
                // −13.5 is 1.35 · −10, so the exported member loads are already factored and
                // labelled with the combination name.
                Assert.Equal(-13.5, (double)load["QzStart"], 9);
                Assert.Equal("ULS", (string)load["LoadCase"]);
                // Beam() defines no point loads, so no nodal loads are exported.
                Assert.Empty(json["NodalLoads"]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RefusedTemplateInputSaysWhy()
        {
            var builder = new TemporaryStructureTemplateBuilder();
            // This DTO has a profile but no length and no spans.
            var noSpans = new FemBeamFrameModelDto();
            noSpans.ProfilesByName["IPE300"] = Ipe300;

            Assert.Equal("Beam length must be positive.",
                Assert.Throws<InvalidOperationException>(() => builder.Build(noSpans, Input(), Combination("ULS", 1))).Message);
            // A prop list holding only NaN is refused as if it had no positions.
            Assert.Equal("At least one temporary prop position is required.",
                Assert.Throws<InvalidOperationException>(() => new TemporaryStructureRunner()
                    .Run(Beam(), new TemporaryStructureInput { PropPositions_m = new List<double> { double.NaN } }, null)).Message);
            // This beam has a length but neither a section zone nor a profile.
            Assert.Equal("The beam has no section: give it a section zone or a profile.",
                Assert.Throws<InvalidOperationException>(() => builder.Build(
                    new FemBeamFrameModelDto { Length_m = 4 }, Input(), Combination("ULS", 1))).Message);
        }
    }
}
