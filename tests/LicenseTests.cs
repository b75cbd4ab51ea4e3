/*
 * Checks that an unset LicenseType equals Trial, that the license command reports differing types
 * as a DifferentLicenseTypesException raised in the domain named license, and that equal types
 * print a match.
 */
using FenmeBex.CentralAdministration.Activities;
using Xunit;

namespace Tests
{
    public class LicenseTests
    {
        [Fact]
        public void UnsetTypeIsTrialAndDifferenceCrossesDomains()
        {
            Assert.Equal(LicenseType.Trial, default(LicenseType));
            string output = Host.Run("license", "Full", "Trial");
            Assert.Contains("DifferentLicenseTypesException in ", output);
            Assert.Contains("The license types differ: Full and Trial. (Raised in the application domain license)", output);
            Assert.Contains("match: Limited", Host.Run("license", "Limited", "Limited"));
        }
    }
}
