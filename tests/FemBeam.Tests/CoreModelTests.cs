using System;
using System.Collections.Generic;
using System.Linq;
using FemBeam.BeamGeometry;
using FemBeam.CoreModel;
using Xunit;

namespace FemBeam.Tests
{
    public class CoreModelTests
    {
        // As the load case manager makes them: G1, Q2 … with their pattern key and span.
        private static LoadCase Case(string key, LoadType type) =>
            new LoadCase { Key = key, Type = type, PatternKey = key.Substring(0, 1), SpanIndex = int.Parse(key.Substring(1)) };

        /// <summary>
        /// Puts the five factors into one array in the order ψ0, ψ1, ψ2, unfavourable γ, favourable
        /// γ, so a failure shows every value at once.
        /// </summary>
        private static void AssertFactors(LoadCase lc, double psi0, double psi1, double psi2, double gUnfav, double gFav)
        {
            Assert.Equal(new[] { psi0, psi1, psi2, gUnfav, gFav }, new[] { lc.Psi0, lc.Psi1, lc.Psi2, lc.GammaUlsUnfav, lc.GammaUlsFav });
        }

        [Fact]
        public void LoadCasePresetsGiveTheEn1990FactorsTheyName()
        {
            // Case takes the pattern key from the first character and the span from the digits
            // after it, so "G1" gives pattern "G" and span 1; a key without trailing digits would
            // make int.Parse throw.
            LoadCase g = Case("G1", LoadType.Dead), q = Case("Q1", LoadType.Live), s = Case("S1", LoadType.Snow);
            // One preset is applied to all three cases, yet each ends up with different factors:
            // what a case receives depends on its LoadType, as the three asserts below show.
            LcmwPresetOption storage = LoadCasePresets.FindLcmwPresetOption(LoadCasePresets.PresetKeyEnLikeQ_E);
            foreach (LoadCase lc in new[] { g, q, s })
                LoadCasePresets.ApplyLcmwPreset(lc, storage);

            AssertFactors(g, 1.0, 1.0, 1.0, 1.35, 1.0);
            AssertFactors(q, 1.0, 0.9, 0.8, 1.5, 0.0);           // EN 1990 Table A1.1, category E
            AssertFactors(s, 0.7, 0.5, 0.2, 1.5, 0.0);           // snow, H1
            // GetGamma for ULS returns the unfavourable or favourable factor that the preset set.
            Assert.Equal(1.35, g.GetGamma(LimitState.ULS, SignCase.Unfavourable));
            Assert.Equal(1.0, g.GetGamma(LimitState.ULS, SignCase.Favourable));

            // Applying another preset to the same case overwrites the earlier factors; the default
            // option gives the category A ψ values.
            LoadCasePresets.ApplyLcmwPreset(q, LoadCasePresets.GetDefaultLcmwPresetOption());
            AssertFactors(q, 0.7, 0.5, 0.3, 1.5, 0.0);           // category A
            // The user-values option changes nothing, so the category A values from the step
            // before must still be there.
            LoadCasePresets.ApplyLcmwPreset(q, LoadCasePresets.FindLcmwPresetOption(LoadCasePresets.PresetKeyUserValues));
            AssertFactors(q, 0.7, 0.5, 0.3, 1.5, 0.0);           // user values leave the case alone
            // The custom-minimal option sets all three ψ to 1.0 but keeps the γ values.
            LoadCasePresets.ApplyLcmwPreset(q, LoadCasePresets.FindLcmwPresetOption(LoadCasePresets.PresetKeyCustomMinimal));
            AssertFactors(q, 1.0, 1.0, 1.0, 1.5, 0.0);

            // ApplyPsiPreset takes a category name and replaces only the ψ values; γ stays at 1.5
            // / 0.0.
            q.ApplyPsiPreset("Kategori C – Forsamling");
            AssertFactors(q, 0.7, 0.7, 0.6, 1.5, 0.0);
        }

        [Fact]
        public void SavedPresetRestoresEachCaseAndFallsBackByType()
        {
            LoadCase q1 = Case("Q1", LoadType.Q), q2 = Case("Q2", LoadType.Q);
            LoadCasePresets.ApplyLcmwPreset(q1, LoadCasePresets.FindLcmwPresetOption(LoadCasePresets.PresetKeyEnLikeQ_C));
            LoadCasePresets.ApplyLcmwPreset(q2, LoadCasePresets.FindLcmwPresetOption(LoadCasePresets.PresetKeyEnLikeQ_B));
            // A hand edit made after the preset; the saved profile must keep it rather than the
            // preset's value.
            q2.GammaUlsUnfav = 1.6;

            // The saved definition records each case's factors under its key;
            // BuildLcmwPresetOptions turns it into a selectable option marked as a custom user
            // preset.
            LcmwCustomPresetDefinition saved = LoadCasePresets.CreateCustomPresetDefinition("Mine", new[] { q1, q2 });
            LcmwPresetOption option = LoadCasePresets.BuildLcmwPresetOptions(new[] { saved }).Single(o => o.IsCustomUserPreset);
            Assert.Equal("Mine", option.Text);
            // The two cases came from different imposed-load categories, so no single category
            // fits and the option reports the custom category.
            Assert.Equal(LoadCasePresets.PsiCategoryCustom, option.ImposedLoadCategory); // two categories

            // Clearing the definition's profiles here, followed by correct results below, shows
            // the option does not read from this list.
            saved.CaseProfiles.Clear();                          // the option holds its own copy
            LoadCase again1 = Case("Q1", LoadType.Q), again2 = Case("Q2", LoadType.Q), other = Case("Q3", LoadType.Q);
            foreach (LoadCase lc in new[] { again1, again2, other })
                LoadCasePresets.ApplyLcmwPreset(lc, option);

            // Q1 and Q2 each get their own saved factors back, including Q2's hand-set 1.6.
            AssertFactors(again1, 0.7, 0.7, 0.6, 1.5, 0.0);
            AssertFactors(again2, 0.7, 0.5, 0.3, 1.6, 0.0);
            // Q3 has no saved profile, so it falls back to the factors of the first Q case (Q1).
            AssertFactors(other, 0.7, 0.7, 0.6, 1.5, 0.0);       // first Q case stands for the type
        }

        [Fact]
        public void WeldedAndHattSectionsGiveTheirSectionValuesInAllUnits()
        {
            // The clear web height is 400 − 2·20 = 360 mm, and the space beside the web is 200 −
            // 10 = 190 mm wide.
            var i = new SteelProfile { Series = "Oppsveist", Opp_Type = "I", Opp_H_mm = 400, Opp_B_mm = 200, Opp_Tf_mm = 20, Opp_Tw_mm = 10 };
            Assert.True(i.TryCalcOppsveist_Props(out SteelProfile.OppProps props, out _));
            // Outer rectangle minus the two voids beside the web: (12.8e9 − 8.86464e9)/12 ≈
            // 3.2795e8 mm⁴.
            double iy = (200 * Math.Pow(400, 3) - 190 * Math.Pow(360, 3)) / 12;   // mm⁴
            Assert.Equal(iy * 1e-12, props.Iy_m4, 12);
            // The section is symmetric, so the centroid lies at half of 400 mm.
            Assert.Equal(0.2, props.Zbar_m, 12);

            // Materialising writes the computed properties into the stored fields; the asserts
            // check the same Iy in 10⁴ mm⁴, m⁴ and mm⁴, and Wy as Iy/(h/2) = Iy/200.
            Assert.True(i.TryMaterializeOppsveistToJsonFields(out _, true));
            Assert.Equal(iy / 1e4, i.Iy10_4_mm4.Value, 6);
            Assert.Equal(iy * 1e-12, i.Iy_m4.Value, 12);
            Assert.Equal(iy, i.Iy_mm4.Value, 3);
            Assert.Equal(iy / 200 * 1e-9, i.Wy_m3.Value, 12);
            // Plastic modulus: two 200×20 flanges with a lever arm of 190 mm, plus two 180 mm web
            // halves with a lever arm of 90 mm.
            Assert.Equal((2 * 200 * 20 * 190 + 2 * 10 * 180 * 90) * 1e-9, i.Wyp_mm3.Value * 1e-9, 12);
            // Shear area: clear web height times web thickness, 360·10 = 3600 mm².
            Assert.Equal(360 * 10 * 1e-6, i.Az_m2.Value, 12);
            Assert.Equal(200.0, i.Opp_BTop_mm);

            // An Iy override in m⁴ replaces the computed value that Iy_m4 returns.
            i.PropertyOverrides = new Dictionary<SectionPropertyKey, double> { [SectionPropertyKey.Iy] = 1e-4 };
            Assert.True(i.HasActivePropertyOverrides);
            Assert.Equal(1e-4, i.Iy_m4);

            // HATT: bottom plate 470×12, webs 5 thick 242 high, top plate 190×20 between them.
            var hatt = new SteelProfile { Series = "HATT", Bt_mm = 200, Ttf_mm = 20, Tbf_mm = 12, H_mm = 250, D_mm = 8, Ts1_mm = 5, Ts2_mm = 5, Bb_mm = 470 };
            // Before materialisation C1/C2 are unset, so the HATT calculation returns false;
            // materialising fills C1 as (470 − 200)/2 = 135.
            Assert.False(hatt.TryCalcHatt_Iy_We_Wp_Yy(out _, out _, false));      // C1/C2 not given
            Assert.True(hatt.TryMaterializeHattToJsonFields(out _, true));
            Assert.Equal(135.0, hatt.C1_mm);
            double a = 470 * 12 + 2 * 5 * 242 + 190 * 20;
            // Centroid heights of the parts: bottom plate 6, webs 12 + 121 = 133, top plate 252;
            // this gives a = 11860 mm² and z ≈ 110.7 mm.
            double z = (470 * 12 * 6 + 2 * 5 * 242 * (12 + 121) + 190 * 20 * 252) / a;
            Assert.True(hatt.TryCalcHatt_Iy_We_Wp_Yy(out SteelProfile.HattYProps h, out _, false));
            Assert.Equal(a * 1e-6, h.A_m2, 12);
            Assert.Equal(z * 1e-3, h.Zbar_m, 9);
            // Shear area: both webs, 2·5·242 = 2420 mm².
            Assert.Equal(2 * 5 * 242 * 1e-6, hatt.Az_m2.Value, 12);

            Assert.True(hatt.TryCalcHattSectionClass(355, out _, out var bottom, out _, out var plus, out var minus, out _));
            // With fy 355, ε = √(235/355) ≈ 0.814, so 10ε ≈ 8.14 and 14ε ≈ 11.39; the bottom-plate
            // ratio 135/12 = 11.25 falls between them.
            Assert.Equal(SteelProfile.Ec3SectionClass.Class3, bottom);             // 10ε < 135/12 <= 14ε
            Assert.Equal(SteelProfile.Ec3SectionClass.Class3, minus);
            Assert.Equal(SteelProfile.Ec3SectionClass.Class1, plus);
            // At fy 460, ε ≈ 0.715 shrinks the limits enough that the hogging case drops to Class
            // 4.
            Assert.True(hatt.TryCalcHattSectionClass(460, out _, out _, out _, out _, out minus, out _));
            Assert.Equal(SteelProfile.Ec3SectionClass.Class4, minus);
        }

        [Fact]
        public void SteelStrengthFollowsGradeAndThicknessAndClassOverridesWin()
        {
            var s355 = new SteelMaterial { Name = "S355J2" };
            // The grade is read from Name; going from 16 mm to 50 mm thickness lowers fy from 355
            // to 335 and fu from 510 to 470.
            Assert.Equal(new[] { 355.0, 510.0, 335.0, 470.0 }, new[] { s355.GetFyk_MPa(16), s355.GetFuk_MPa(16), s355.GetFyk_MPa(50), s355.GetFuk_MPa(50) });
            Assert.Equal(420.0, new SteelMaterial { StrengthClass = "S420M" }.GetFyk_MPa(10));
            // Timber material kind gives no steel yield strength.
            Assert.Equal(0.0, new SteelMaterial { Name = "GL30c", Kind = BeamMaterialKind.Timber }.GetFyk_MPa(10));

            var span = new SectionClassificationAssignment();
            span.ApplyCalculation(new SectionClassificationCalculation { CalculatedMPlus = SectionClassValue.Class1, CalculatedMMinus = SectionClassValue.Class3 });
            // The clone stands for an edited copy; only the clone gets an override.
            var edited = span.Clone();
            edited.MMinusOverride = new SectionClassOverride { IsEnabled = true, Value = SectionClassValue.Class2 };
            var profile = new SteelProfile();
            // The profile captures the overrides from the edited copy and applies them to the
            // original, so the original uses Class 2 for M− while M+ keeps its calculated Class 1.
            profile.CaptureSectionClassOverrides(edited);
            profile.ApplySectionClassOverrides(span);

            Assert.Equal(SectionClassValue.Class1, span.UsedMPlus);
            Assert.Equal(SectionClassValue.Class2, span.UsedMMinus);
            span.MMinusOverride.IsEnabled = false;
            // Once the override is disabled, the used class goes back to the calculated Class 3.
            Assert.Equal(SectionClassValue.Class3, span.UsedMMinus);
            // The profile still holds an enabled override, so applying the overrides did not share
            // the profile's override object with the span.
            Assert.True(profile.SectionClassOverrides.MMinus.IsEnabled);
        }

        // The load-case manager's "for all spans" cases take the span their key names, so LIVE2 stays LIVE2.
        [Fact]
        public void NewSpanCaseKeepsTheSpanItsKeyNames()
        {
            // The return value is ignored; the span 2 parsed from "LIVE2" is what feeds SpanIndex.
            LoadCase.TryParsePatternAndSpan("LIVE2", out _, out int span);
            var lc = new LoadCase { Key = "LIVE2", SpanIndex = span, Type = LoadType.Live };
            Assert.Equal(("LIVE", 2, "LIVE2"), (lc.EffectivePatternKey, lc.EffectiveSpanIndex, lc.Key));

            // The main window's added case gives the key alone.
            var added = new LoadCase { Key = "Q2", Type = LoadType.Live };
            // With no SpanIndex set, the effective pattern and span are still derived from the
            // key.
            Assert.Equal(("Q", 2, "Q2"), (added.EffectivePatternKey, added.EffectiveSpanIndex, added.Key));
        }

        [Fact]
        public void LoadInputCaseKeyFollowsBeamAndTypeUntilSetByHand()
        {
            // CaseKey is built from the upper-cased first letter of Type and the beam number: "q"
            // on beam 2 gives "Q2".
            var p = new PointLoadInput { Beam = 2, Type = "q", PkN = 5 };
            Assert.Equal("Q2", p.CaseKey);
            p.CaseKey = "Q2-extra";
            // After a manual set, changing Beam no longer changes the key.
            p.Beam = 3;
            Assert.Equal("Q2-extra", p.CaseKey);

            var d = new DistLoadInput { Beam = 3, Type = "Snow", QStart = 2, QEnd = 4 };
            Assert.Equal("S3", d.CaseKey);
            // The mapper turns beam 3 into element 2; the asserts show kN becoming N (5 → 5000, 4
            // → 4000) and Type shortened to its first letter.
            Infrastructure.UnitGuard.BuildInternalLoadsOnce(new[] { p }, new[] { d }, (beam, x) => (beam - 1, x), out var points, out var dists);
            Assert.Equal((2, 5000.0, "Q"), (points[0].ElementIndex, points[0].P, points[0].Type));
            Assert.Equal((4000.0, "S"), (dists[0].qEnd, dists[0].Type));
        }
    }
}
