using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using ZennoDor.SectionLibrary;

namespace FemBeam.Tests
{
    public class SectionLibraryTests
    {
        /// <summary>
        /// The path is relative to AppContext.BaseDirectory, so these tests fail if the catalogue
        /// is not copied to the build output.
        /// </summary>
        private static readonly string CataloguePath =
            Path.Combine(AppContext.BaseDirectory, "Profiles_Lib", "ZennoDorSections.json");

        [Fact]
        public void ShippedCatalogueLoadsAndResolvesSectionsByNameAliasAndId()
        {
            SectionLibraryRepository repository = SectionLibraryRepository.Load(CataloguePath);
            List<SectionCatalogEntry> steel = SectionCatalogReader.ReadSteelCatalog(CataloguePath);

            Assert.Equal(repository.GetSteelSections().Count(), steel.Count);
            Assert.True(steel.Count >= 5);
            // Assert.Same requires the very same definition instance, not just an equal one.
            Assert.Same(repository.Resolve("IPE300"), repository.Resolve("ipe 300"));
            Assert.Same(repository.Resolve("IPE300"), repository.Resolve("steel.ipe.300"));
            Assert.False(repository.TryResolve("IPE 999", out SectionDefinition _));

            SectionCatalogEntry ipe300 = steel.Single(x => x.Name == "IPE300");
            Assert.Equal(SectionTopology.HotRolledI, ipe300.Topology);
            Assert.Equal(7.1, ipe300.Dimensions["tw"]);
            // 8356e4 mm⁴ is 8356 cm⁴, the value FrameEngineTests uses as 8356e-8 m⁴.
            Assert.Equal(8356e4, ipe300.Properties.IyMm4);
        }

        [Fact]
        public void CalculatorMatchesHandCalculationForPlainIContour()
        {
            // h = 300, b = 150, tw = 10, tf = 20, centred on the origin.
            SectionDefinition section = new SectionDefinition
            {
                Id = "steel.test.i",
                Name = "TEST-I",
                Contours = new List<CompactContour> { Polygon(-75, -150, 75, -150, 75, -130, 5, -130, 5, 130, 75, 130, 75, 150, -75, 150, -75, 130, -5, 130, -5, -130, -75, -130) }
            };

            SectionProperties p = new SectionPropertyCalculator().Calculate(section);

            // Area = 6000 + 2600 = 8600 mm². Iy = 337.5e6 − 205.05e6 ≈ 132.45e6 mm⁴ and Iz ≈
            // 11.25e6 + 0.217e6 ≈ 11.47e6 mm⁴.
            double area = 2 * 150 * 20 + 260 * 10;
            double iy = 150 * Math.Pow(300, 3) / 12 - 140 * Math.Pow(260, 3) / 12;
            double iz = 2 * 20 * Math.Pow(150, 3) / 12 + 260 * Math.Pow(10, 3) / 12;
            // The flanges add 6000 mm² at lever arm 140 mm twice, and the web halves add 1300 mm²
            // at lever arm 65 mm twice, giving 1,009,000 mm³. Wy is Iy over the 150 mm extreme
            // fibre distance, about 883,000 mm³.
            double wply = 2 * 150 * 20 * 140 + 2 * (130 * 10 * 65);
            Assert.Equal(area, p.AreaMm2, 6);
            Assert.Equal(iy, p.IyMm4, 1);
            Assert.Equal(iz, p.IzMm4, 1);
            Assert.Equal(iy / 150, p.WyMm3, 3);
            Assert.Equal(wply, p.WpyMm3.Value, 0);
            Assert.Equal(0.0, p.CentroidYmm, 9);
        }

        [Fact]
        public void CalculatorOnShippedFilletedContourAgreesWithPublishedValues()
        {
            SectionDefinition ipe300 = SectionLibraryRepository.Load(CataloguePath).Resolve("IPE300");

            SectionProperties p = new SectionPropertyCalculator().Calculate(ipe300);

            Assert.Equal("Exact contours (arc tessellation)", p.CalculationMethod);
            // A tolerance of 1% is allowed because the arcs are tessellated into straight
            // segments.
            Assert.InRange(p.AreaMm2 / ipe300.Properties.AreaMm2, 0.99, 1.01);
            Assert.InRange(p.IyMm4 / ipe300.Properties.IyMm4, 0.99, 1.01);
            Assert.InRange(p.WpyMm3.Value / ipe300.Properties.WpyMm3.Value, 0.99, 1.01);
        }

        [Fact]
        public void FamilyAndNameCanonicalisation()
        {
            Assert.Equal("HEA", SectionFamilyCanonicalizer.ToCanonicalEnglish("HE-A"));
            Assert.Equal("SHS", SectionFamilyCanonicalizer.ToCanonicalEnglish("VKR", "100x100x5"));
            Assert.Equal("RHS", SectionFamilyCanonicalizer.ToCanonicalEnglish("KKR", "120x80x5"));
            Assert.Equal("WeldedI", SectionFamilyCanonicalizer.ToCanonicalEnglish("Oppsveist I"));
            Assert.Equal("Generic", SectionFamilyCanonicalizer.ToCanonicalEnglish("  "));

            SectionDefinition rhs = new SectionDefinition { Family = "RHS", Size = "120 X 80 x 5", Dimensions = JObject.Parse("{\"h\":120,\"b\":80,\"t\":5}") };
            SectionDefinition first = new SectionDefinition { Family = "IPE", Size = "300", SourceFamily = "IPE" };
            SectionDefinition second = new SectionDefinition { Family = "IPE", Size = "300", SourceFamily = "IPE-A" };
            // Apply rewrites Name and Aliases on the given objects in place. The raw size text is
            // normalised to "120x80x5" and kept as an alias. The two IPE300 entries clash, so each
            // name gets a suffix from its SourceFamily with the hyphen dropped.
            SectionNameCanonicalizer.Apply(new List<SectionDefinition> { rhs, first, second });

            Assert.Equal("RHS120x80x5", rhs.Name);
            Assert.Contains("120 X 80 x 5", rhs.Aliases);
            Assert.Equal(new[] { "IPE300-IPE", "IPE300-IPEA" }, new[] { first.Name, second.Name });
        }

        [Fact]
        public void CatalogueWithoutSectionsArrayIsRefused()
        {
            // A unique temporary file is used, and the finally block deletes it even when an
            // assertion fails.
            string path = Path.Combine(Path.GetTempPath(), "fembeam-nosections-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                File.WriteAllText(path, "{\"schema\":\"ZennoDor.SectionLibrary\",\"version\":6}");
                Assert.Throws<InvalidDataException>(() => SectionCatalogReader.ReadSteelCatalog(path));

                File.WriteAllText(path, "{\"sections\":{}}");
                Assert.Throws<InvalidDataException>(() => SectionCatalogReader.ReadSteelCatalog(path));

                // A null sections value is also refused when the file is loaded through the
                // repository.
                File.WriteAllText(path, "{\"sections\":null}");
                Assert.Throws<InvalidDataException>(() => SectionLibraryRepository.Load(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static CompactContour Polygon(params double[] xy)
        {
            CompactContour contour = new CompactContour();
            // The values are read as x, y pairs. An odd trailing value is ignored, and the last
            // point is joined back to the first to close the contour.
            int n = xy.Length / 2;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Each edge is stored as a straight segment "L" with its start and end
                // coordinates.
                contour.Edges.Add(new JArray("L", xy[2 * i], xy[2 * i + 1], xy[2 * j], xy[2 * j + 1]));
            }
            return contour;
        }
    }
}
