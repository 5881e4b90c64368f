using FemBeam.Design;
using Xunit;

namespace FemBeam.Tests
{
    public class AdwTests
    {
        // The C-factors dialog's general method: C1 from the quarter-point moments, C2 by the load pattern.
        [Fact]
        public void CFactorsDialogRulesMatchTheTabulatedCases()
        {
            // Uniform moment gives C1 = 1; the parabola of a uniformly loaded span (M/4 points = 0.75 Mmax)
            // gives 12.5/11 = 1.136, the Table F.1.2 value 1.132 within 0.5 %.
            Assert.Equal(1.0, LateralTorsionalBuckling.ComputeC1_QuarterMoments_Public(100, 100, 100, 100, 1.0), 9);
            // 12.5/11 is 12.5·100 over 2.5·100 + 3·75 + 4·100 + 3·75, which is 1250/1100.
            Assert.InRange(LateralTorsionalBuckling.ComputeC1_QuarterMoments_Public(100, 75, 100, 75, 1.0), 1.132 * 0.995, 1.132 * 1.005);

            Assert.Equal(0.553, LtbTransverseLoadC2.PointLoadAtMidSpan(1.0), 9);
            Assert.Equal(0.432, LtbTransverseLoadC2.PointLoadAtMidSpan(0.5), 9);
            Assert.Equal(0.420, LtbTransverseLoadC2.PointLoadsAtQuarterPoints(0.75), 9);
            Assert.Equal(0.430, LtbTransverseLoadC2.PointLoadsAtQuarterPoints(2.0), 9);
        }
    }
}
