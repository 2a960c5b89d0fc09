/*
 * Checks About.CheckVersion against firmware strings: V1.30, with or without a build suffix,
 * passes; V1.20 and V1.40 give the two mismatch results; an unreadable string gives
 * FWVersionAbnormal. The second test runs under fr-FR, whose decimal separator is a comma, and
 * restores the culture in finally so later tests keep theirs.
 */
using System.Globalization;
using Xunit;

namespace SWriter.Tests
{
    public class AboutTests
    {
        [Theory]
        [InlineData("V1.30 (20240501)", true, "Pass")]
        [InlineData("V1.20", false, "FWVersionNotMatch")]
        [InlineData("V1.40", false, "SWVersionNotMatch")]
        [InlineData("?????", false, "FWVersionAbnormal")]
        public void CheckVersionComparesSoftwareAndFirmware(string firmware, bool pass, string result)
        {
            About.FWVersion = firmware;
            About.HWVersion = "V1.0";
            Assert.Equal(pass, About.CheckVersion());
            Assert.Equal(result, About.SWFWVersionCheckResult.ToString());
        }

        [Fact]
        public void CheckVersionReadsVersionsAlikeInACommaDecimalCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                About.FWVersion = "V1.30";
                About.HWVersion = "V1.0";
                Assert.True(About.CheckVersion());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
