/*
 * Checks that ActivateProduct stops at the first rule the licence file breaks: no file gives 5027,
 * unreadable or mistyped JSON gives 5032, no entry for this product and no top-level key gives
 * 5033, and a rejected key gives 5000, each with a log that starts with the matching message.
 */
using System.Threading.Tasks;
using Xunit;

namespace TELTATRO.ConsoleLicensingKit.Tests
{
  public class ActivateProductTests : KitTest
  {
    [Theory]
    [InlineData(null, 5027, "Unable to activate: License file does not exist")]
    [InlineData("not json", 5032, "Unable to activate: The license file is not valid JSON.")]
    [InlineData("{\"UseIpAddress\": \"sometimes\"}", 5032, "Unable to activate: The license file has a value of the wrong type.")]
    [InlineData("{\"EmailAddress\": \"user@example.com\", \"Products\": {\"TorbeTra_ExampleDesktop\": {}}}", 5033,
      "Unable to activate: The license file has no TorbeTra_ExampleConsole entry in its Products section, and no top-level license key")]
    [InlineData("{\"LicenseKey\": \"ABCDE-12345\", \"EmailAddress\": \"user@example.com\"}", 5000, "Unable to activate: Invalid license key entry")]
    public async Task ActivateProduct_StopsAtTheFirstBrokenRule(string licenseFile, int expectedCode, string expectedLog)
    {
      // A null case writes no file, so only the missing-file rule can be reached.
      if (licenseFile != null)
      {
        WriteLicenseFile(licenseFile);
      }

      var code = await NewWrapper().ActivateProduct();

      Assert.Equal(expectedCode, code);
      Assert.StartsWith(expectedLog, Log);
    }
  }
}
