using FemBeam.Reporting;
using Xunit;

namespace FemBeam.Tests
{
    public class ReportTests
    {
        // The short report style shortens only names that carry a combination number (ULS3, SLS12, A1).
        [Fact]
        public void StrictComboNumberIsLettersThenDigitsBeforeTheText()
        {
            // Letters and digits must touch, and extra spaces after the number are allowed. "ULS
            // -" and "Combination 1" have no such number, and null gives false without throwing.
            Assert.True(ReportCombinationNameHelper.IsStrictComboNo("ULS3 -  chess A(1.5Q1: span 1)"));
            Assert.True(ReportCombinationNameHelper.IsStrictComboNo("A1"));
            Assert.False(ReportCombinationNameHelper.IsStrictComboNo("ULS - Q1 leading"));
            Assert.False(ReportCombinationNameHelper.IsStrictComboNo("Combination 1"));
            Assert.False(ReportCombinationNameHelper.IsStrictComboNo(null));
        }
    }
}
