/*
 * Covers the connector and all-product commands: finding a connector by brand, product code or
 * product name, rejecting unknown names with 5030, deactivating with and without a data file,
 * following the licence file's Products section in ActivateAll, and releasing connectors before
 * the host in DeactivateAll.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace TELTATRO.ConsoleLicensingKit.Tests
{
  public class ConnectorTests : KitTest
  {
    [Fact]
    public async Task UnknownConnector_Gives5030()
    {
      Assert.Equal(5030, await NewWrapper().ActivateConnector("jira"));
      Assert.Equal(5030, await NewWrapper().DeactivateConnector("jira"));
      Assert.Contains("Unknown connector \"jira\". Use servicenow, salesforce or zendesk", Log);
    }

    [Theory]
    [InlineData("zendesk")]
    [InlineData(" ZDCON ")]
    [InlineData("zendeskconnect")]
    public async Task ActivateConnector_ByBrandCodeOrProduct_StopsAtTheKeyCheck(string name)
    {
      WriteLicenseFile("{\"LicenseKey\": \"ABCDE-12345\", \"EmailAddress\": \"user@example.com\"}");

      // Each name gets as far as key verification, which fails with 5000, so the name itself was
      // accepted.
      Assert.Equal(5000, await NewWrapper().ActivateConnector(name));
      Assert.Contains("Invalid license key entry", Log);
    }

    [Fact]
    public async Task DeactivateConnector_WithoutDataFile_SaysItIsNotActivated()
    {
      Assert.Equal(0, await NewWrapper().DeactivateConnector("zendesk"));
      Assert.Contains("TorbeTra Zendesk Connect is not activated on this machine", Log);
    }

    [Fact]
    public async Task DeactivateConnector_RefusedByTheServer_RemovesTheDataFile()
    {
      WriteDataFile(ZendeskDataFile, "<LicenseKey>ABCDE-12345</LicenseKey>");

      // The refusing server gives 5031, yet the local data file is still removed.
      Assert.Equal(5031, await NewWrapper().DeactivateConnector("Zendesk"));
      Assert.False(File.Exists(ZendeskDataFile));
      Assert.Contains("deactivated on this machine, but the activation server did not release an activation", Log);
    }

    /// <summary>
    /// A desktop product is skipped with 5034, an unknown product gives 5035 and lists the accepted
    /// names, and a listed product with a bad key gives 5000. A key set twice, under names that
    /// differ only in case and a leading space, is reported, and the first value is used.
    /// </summary>
    [Theory]
    [InlineData("{\"Products\": {\"TorbeTra_ExampleDesktop\": {}}}", 5034, "  TorbeTra_ExampleDesktop: skipped, activate it with ExampleDesktop")]
    [InlineData("{\"Products\": {\"TorbeTra_Unknown\": {}}}", 5035, "Unknown product \"TorbeTra_Unknown\" in the license file. Use TorbeTra_ExampleConsole, TorbeTra_ServiceNow, TorbeTra_Salesforce, TorbeTra_Zendesk")]
    [InlineData("{\"Products\": {\"TorbeTra_ExampleConsole\": {\"LicenseKey\": \"ABCDE-12345\"}}}", 5000, "Unable to activate TorbeTra_ExampleConsole: Invalid license key entry")]
    [InlineData("{\"LicenseKey\": \"ABCDE-12345\", \" licensekey\": \"OTHER\", \"Products\": {\"TorbeTra_Zendesk\": {}}}", 5000, "The license file sets licensekey more than once. Using the first value")]
    public async Task ActivateAll_FollowsTheProductsSection(string licenseFile, int expectedCode, string expectedLog)
    {
      WriteLicenseFile(licenseFile);

      Assert.Equal(expectedCode, await NewWrapper().ActivateAll());
      Assert.Contains(expectedLog, Log);
    }

    [Fact]
    public async Task DeactivateAll_ReleasesConnectorsBeforeTheHost()
    {
      WriteDataFile(ZendeskDataFile, "<LicenseKey>ABCDE-12345</LicenseKey>");
      WriteDataFile(HostDataFile, "<LicenseKey>FGHIJ-67890</LicenseKey>");

      Assert.Equal(5031, await NewWrapper().DeactivateAll());
      const string refused = "removed from this machine, but the activation server did not release an activation";
      // The summary lists Zendesk before ExampleConsole, so connectors are released before the
      // host. Carriage returns are stripped so that the check holds for either line ending.
      Assert.EndsWith(string.Join("\n", "Summary:", "  ServiceNow: not activated", "  Salesforce: not activated",
        "  Zendesk: " + refused, "  ExampleConsole: " + refused, ""), Log.Replace("\r", ""));
      Assert.False(File.Exists(HostDataFile));
    }
  }
}
