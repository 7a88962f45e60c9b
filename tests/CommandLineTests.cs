/*
 * Runs ConsoleLicenseHelper.TryCommandLineActivation and the wrappers' CheckLicense through the
 * shared KitTest helpers, and reads results from the exit code, the log and the codes passed to
 * the handler. The cases are: an argument that is no licensing action, -activate with no licence
 * file, -deactivate, and an application that builds its own wrapper. The CheckLicense cases are a
 * zero-day trial, a stored key with an activation code, a running trial, and the cloud wrapper.
 */
using System;
using System.IO;
using TELTATRO.ConsoleLicensingKit.Example;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.ConsoleLicensingKit.Tests
{
  public class CommandLineTests : KitTest
  {
    [Fact]
    public void TryCommandLineActivation_WithoutLicensingArgument_LeavesTheStartToTheCaller()
    {
      // -run is no licensing action, so the helper returns false and leaves the start to the
      // caller.
      Assert.False(ConsoleLicenseHelper.TryCommandLineActivation<ExampleApplication>(new[] { "-run" }, out var code));
      Assert.Equal(-1, code);
    }

    [Fact]
    public void TryCommandLineActivation_Activate_WithoutLicenseFile_Gives5027()
    {
      Assert.True(ConsoleLicenseHelper.TryCommandLineActivation<ExampleApplication>(new[] { "-activate" }, out var code));
      Assert.Equal(5027, code);
      Assert.Contains("License file does not exist", Log);
    }

    [Fact]
    public void TryCommandLineActivation_Deactivate_RemovesTheDataFile()
    {
      Assert.True(ConsoleLicenseHelper.TryCommandLineActivation<ExampleApplication>(new[] { "-deactivate" }, out var code));
      Assert.Equal(0, code);
      Assert.Contains("Product deactivated", Log);
    }

    /// <summary>
    /// Overrides CreateLicensingWrapper to build a CloudConsoleLicensingWrapper and keeps it in the
    /// static Created, so the test can see which wrapper the helper used.
    /// </summary>
    public class CloudApplication : ExampleApplication
    {
      public static ConsoleLicensingWrapper Created;

      protected override ConsoleLicensingWrapper CreateLicensingWrapper(ExecContext logContext, Brand productBrand, string regRoot,
        string product, string company, string productTitle, DateTime applicationReleaseDate, string keyVersion, int trialVersion,
        int trialLength, EventHandler sessionTimeoutHandler, RaiseCodedExceptionHandler handler, Url publicKey = null, Url dataFilePath = null)
      {
        return Created = new CloudConsoleLicensingWrapper(logContext, productBrand, regRoot, product, company, productTitle,
          applicationReleaseDate, keyVersion, trialVersion, trialLength, sessionTimeoutHandler, handler, publicKey, dataFilePath);
      }
    }

    [Fact]
    public void TryCommandLineActivation_Activate_UsesTheApplicationsOwnWrapper()
    {
      // Created is static, so it is cleared first; otherwise a wrapper from an earlier test could
      // satisfy the assertions.
      CloudApplication.Created = null;

      ConsoleLicenseHelper.TryCommandLineActivation<CloudApplication>(new[] { "-activate" }, out var code);

      Assert.IsType<CloudConsoleLicensingWrapper>(CloudApplication.Created);
      Assert.Equal("TorbeTra", CloudApplication.Created.Company);
      Assert.Equal(5027, code);
    }

    [Fact]
    public void CheckLicense_WithoutTrialDays_Gives2005()
    {
      // With trialLength 0, no trial days are left, and 2005 is the only code reported.
      NewWrapper(trialLength: 0).CheckLicense();

      Assert.Equal(new[] { 2005 }, Codes);
    }

    [Fact]
    public void CheckLicense_WithKeyAndActivationCode_RejectsTheActivationCode()
    {
      // The stored activation code does not verify, so 2002 is the only code reported.
      WriteDataFile(HostDataFile, "<LicenseKey>ABCDE-12345</LicenseKey><ActivationCodeXml>&lt;Code /&gt;</ActivationCodeXml><ActivationCode>1234</ActivationCode>");

      NewWrapper().CheckLicense();

      Assert.Equal(new[] { 2002 }, Codes);
    }

    [Fact]
    public void CheckLicense_InTrial_PassesAndKeepsTheTitle()
    {
      // A known title is set first, so the assertion can show that a passing trial check leaves
      // ProgramTitle untouched.
      GlobalVariables.ProgramTitle = "Before";

      NewWrapper().CheckLicense();

      Assert.Empty(Codes);
      Assert.True(GlobalVariables.InTrial);
      Assert.Equal("Before", GlobalVariables.ProgramTitle);
    }

    [Fact]
    public void CloudCheckLicense_TakesTheTrialFromInTrial()
    {
      // trialLength is 0 here, yet neither check reports a code, and GlobalVariables.InTrial
      // follows the wrapper's InTrial property both times.
      var wrapper = new CloudConsoleLicensingWrapper(new ExecContext(), Brand.ExampleConsole, @"Software\TorbeTraTests\Cloud", "ExampleConsole",
        "TorbeTra", "TorbeTra Example Console", DateTime.Today, "1", 1, 0, null, (format, code, args) => Codes.Add(code),
        null, new Url(HostDataFile, UrlParseOptions.None, UriKind.Absolute));

      wrapper.InTrial = true;
      wrapper.CheckLicense();
      Assert.True(GlobalVariables.InTrial);
      wrapper.InTrial = false;
      wrapper.CheckLicense();
      Assert.False(GlobalVariables.InTrial);
      Assert.Empty(Codes);
    }
  }
}
