/*
 * Checks the section editor and material library rules behind two windows. The editor model is
 * driven the way a window would drive it: pick a kind, fill Fields by index or key, call
 * Recalculate, then call BuildResult. Recalculate reports impossible input by returning false and
 * setting Error. The validator returns null for a valid library and otherwise a message naming the
 * first rule broken.
 */
using System.Collections.Generic;
using System.Linq;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using FemBeam.Views;
using Xunit;

namespace FemBeam.Tests
{
    public class WindowRulesTests
    {
        // A new welded I 400 × 200, tf 10, tw 6 in S355: Iy = (200·400³ − 194·380³)/12 = 17 956.93 cm⁴;
        // flange outstand c/tf = 9.7 > 10ε = 8.14 → class 3, web c/tw = 63.3 ≤ 83ε = 67.5 → class 2, M+ class 3.
        [Fact]
        public void CustomSectionEditorComputesValuesAndClassAndKeepsTheOverride()
        {
            // With no profile given, the model starts with an Error set.
            var model = new SectionEditorModel(null, "S355", 355.0, null, null);
            Assert.False(model.Error == null);

            model.ChangeKind(SectionEditorKind.WeldedI);
            // The values fill Fields in order, and the built profile name repeats that same order,
            // 400x200x200x10x6.
            double[] dims = { 400.0, 200.0, 200.0, 10.0, 6.0 };
            for (int i = 0; i < dims.Length; i++)
                model.Fields[i].Value = dims[i];
            // Error is passed as the assertion message, so a failed recalculation shows its
            // reason.
            Assert.True(model.Recalculate(), model.Error);
            Assert.Equal(SectionClassValue.Class3, model.Classification.Assignment.CalculatedMPlus);
            Assert.Equal(SectionClassValue.Class2, model.Classification.Assignment.WebMPlus);

            // The override on the first classification row is stored as the M+ class override of
            // the result.
            model.Classification.Rows[0].OverrideEnabled = true;
            model.Classification.Rows[0].OverrideValue = SectionClassValue.Class4;
            SteelProfile result = model.BuildResult(false);
            Assert.Equal("I", result.Opp_Type);
            Assert.Equal("Welded", result.Series);
            Assert.Equal("Welded I 400x200x200x10x6", result.Profile);
            // Iy10_4_mm4 is in units of 10⁴ mm⁴, that is cm⁴, and is checked to 2 decimals against
            // 17 956.93.
            Assert.Equal(17956.93, result.Iy10_4_mm4.Value, 2);
            Assert.Equal(SectionClassValue.Class4, result.SectionClassOverrides.MPlus.Value);

            // Dimensions that make no section are refused.
            model.Fields[3].Value = 250.0;
            Assert.False(model.Recalculate());
            Assert.Contains("Welded I", model.Error);
        }

        // A catalogue section comes back only when a value is overridden; the override is stored in m-units.
        [Fact]
        public void CatalogueSectionEditorReturnsASectionOnlyForOverrides()
        {
            var ipe = new SteelProfile { Profile = "IPE 300", Series = "IPE", Profilnr = 7, Iy10_4_mm4 = 8356.0 };
            var model = new SectionEditorModel(ipe, "S355", 355.0, new SectionClassificationAssignment(), null);
            Assert.Equal(SectionEditorKind.Catalogue, model.Kind);
            // A catalogue section with nothing overridden builds nothing unless BuildResult is
            // called with true.
            Assert.Null(model.BuildResult(false));
            Assert.NotNull(model.BuildResult(true));

            model.Fields.Single(f => f.Key == "Iy").Value = 9000.0;
            Assert.True(model.Recalculate());
            SteelProfile result = model.BuildResult(false);
            Assert.True(result.HasActivePropertyOverrides);
            // 9000 × 10⁴ mm⁴ = 9000 cm⁴ = 9000 × 10⁻⁸ m⁴ = 9e-5 m⁴.
            Assert.Equal(9e-5, result.Iy_m4.Value, 12);
            // The source IPE keeps its Iy and has no overrides, because the override is held only
            // on the returned section.
            Assert.Equal(8356.0, ipe.Iy10_4_mm4);
            Assert.Null(ipe.PropertyOverrides);
        }

        [Fact]
        public void MaterialLibraryNeedsNamedDistinctMaterialsAReadableGradeAndPositiveGammas()
        {
            var s355 = new SteelMaterial { Name = "S355" };
            var library = new List<SteelMaterial> { s355, new SteelMaterial { Name = "C30/37", Kind = BeamMaterialKind.Concrete } };
            // The three factors are checked as γM0, then the other two, so 0.0 in the first place
            // is reported as γM0. The concrete entry passes without a steel grade.
            Assert.Null(MaterialLibraryRules.Validate(library, 1.0, 1.0, 1.25));
            Assert.Contains("γM0", MaterialLibraryRules.Validate(library, 0.0, 1.0, 1.25));

            library.Add(new SteelMaterial { Name = "s355" });
            // "s355" clashes with "S355", because names are compared ignoring case.
            Assert.Contains("used twice", MaterialLibraryRules.Validate(library, 1.0, 1.0, 1.25));
            library[2].Name = "Steel X";
            // "Steel X" is rejected because a steel entry's name must read as a steel grade.
            Assert.Contains("steel grade", MaterialLibraryRules.Validate(library, 1.0, 1.0, 1.25));
        }
    }
}
