/*
 * Checks the rules that shape the input tables and report text. It checks which spring stiffnesses
 * a support row offers as its type, end or interior position and elastic flag change. It checks
 * how report combination names are shortened or normalised. It also checks how a span row gives up
 * an old single section class exactly once and resolves the M+ or M− class in use. Each test
 * changes one object step by step, so every assertion depends on the state left by the lines
 * before it.
 */
using FemBeam.CoreModel;
using FemBeam.Reporting;
using Newtonsoft.Json;
using Xunit;

namespace FemBeam.Tests
{
    public class UiRulesTests
    {
        // The supports table allows Kz on any elastic support that is not free, Kr only on an elastic fixed end.
        [Fact]
        public void SupportRowAllowsSpringsAsTheBoundaryBuilderUsesThem()
        {
            // A fixed end that is not yet elastic may be made elastic, but it offers no Kz until
            // IsElastic is set.
            var row = new SupportInput { X = 0.0, Type = SupportType.Fixed, IsInterior = false };
            Assert.True(row.CanUseElastic);
            Assert.False(row.CanUseVerticalSpring);

            row.IsElastic = true;
            Assert.True(row.CanUseVerticalSpring);
            Assert.True(row.CanUseRotationalSpring);

            // The same elastic fixed row, once interior, keeps Kz but loses Kr.
            row.IsInterior = true;
            Assert.True(row.CanUseVerticalSpring);
            Assert.False(row.CanUseRotationalSpring);

            // An elastic pinned end still gets no Kr, because Kr needs a fixed end.
            row.Type = SupportType.Pinned;
            row.IsInterior = false;
            Assert.False(row.CanUseRotationalSpring);

            // Type None removes both the elastic option and Kz, even though IsElastic is still
            // true from the earlier steps.
            row.Type = SupportType.None;
            Assert.False(row.CanUseElastic);
            Assert.False(row.CanUseVerticalSpring);
        }

        [Fact]
        public void ReportShortensCombinationNamesOnlyInShortStyle()
        {
            const string chess = "ULS 6.10b - chess A(1.5Q1: span 1)";
            // In Short style the bracket "(1.5Q1: span 1)" becomes ", 1.5Q1 leading"; Full style
            // in the next assertion only collapses the doubled spaces.
            Assert.Equal("ULS 6.10b - chess A, 1.5Q1 leading", ReportCombinationNameHelper.Format(chess, CombinationNameStyle.Short));
            Assert.Equal(chess, ReportCombinationNameHelper.Format("ULS  6.10b -  chess A(1.5Q1: span 1)", CombinationNameStyle.Full));
            Assert.Equal("SLS - quasi-permanent", ReportCombinationNameHelper.ToShort("SLS - G + ψ2·vars"));
            Assert.Equal("ULS - G only", ReportCombinationNameHelper.ToShort("ULS - 1.0G"));
        }

        // An old project's single span class is handed once to the M+/M− migration; new saves omit it.
        [Fact]
        public void SpanRowMigratesTheLegacySectionClassOnce()
        {
            // The JSON holds the old integer SectionClass 2, which loads as the legacy value.
            SpanProfileRow old = JsonConvert.DeserializeObject<SpanProfileRow>("{\"SpanNo\":1,\"Length_m\":6.0,\"SectionClass\":2}");
            Assert.True(old.TryTakeLegacySectionClassForMigration(out SectionClassValue legacy));
            Assert.Equal(SectionClassValue.Class2, legacy);
            // The second call fails, so the legacy class is handed over once only.
            Assert.False(old.TryTakeLegacySectionClassForMigration(out legacy));
            // After the handover, serialising the row writes no SectionClass key.
            Assert.DoesNotContain("SectionClass\"", JsonConvert.SerializeObject(old));

            // A class set in code on a new row does not count as legacy data to migrate.
            var row = new SpanProfileRow { SectionClass = FemBeam.Design.Eurocode3.SectionClass.Class2 };
            Assert.False(row.TryTakeLegacySectionClassForMigration(out legacy));

            row.SectionClassification.CalculatedMMinus = SectionClassValue.Class1;
            row.SectionClassification.MPlusOverride = new SectionClassOverride { IsEnabled = true, Value = SectionClassValue.Class3 };
            // The enabled M+ override wins over any calculated value, and the source text says so.
            Assert.True(row.TryGetUsedSectionClass(MomentSide.MPlus, out SectionClassValue used, out string source));
            Assert.Equal(SectionClassValue.Class3, used);
            Assert.StartsWith("Span override", source);
            // Hogging resolves to the calculated M− class, Class1.
            Assert.Equal(SectionClassValue.Class1, row.GetUsedSectionClass(MomentSide.Hogging));
            Assert.Equal("3", row.UsedSectionClassMPlusText);
            // A new row with no class shows an en dash.
            Assert.Equal("–", new SpanProfileRow().UsedSectionClassMMinusText);
        }
    }
}
