// The example product: a console program that activates and deactivates its licence from the
// command line (-activate, -deactivate) and checks its licence at start.
using System;
using TELTATRO.CoreKit;

namespace TELTATRO.ConsoleLicensingKit.Example
{
  /// <summary>
  /// ExampleProductConfiguration supplies the product's fixed brand, versions, title, release date
  /// and a 30-day trial of trial version 1, and ExampleApplication passes it to
  /// LicensedAsyncConsoleApplication and names its own registry root and product. Main first offers
  /// the arguments to ConsoleLicenseHelper; when they name no licensing action, it builds a
  /// ConsoleLicensingWrapper from that same configuration and application, checks the licence,
  /// reports whether GlobalVariables.InTrial was set, and shuts the licence controller down before
  /// exiting with 0.
  /// </summary>
  public class ExampleProductConfiguration : IProductConfiguration
  {
    public Brand Name => Brand.ExampleConsole;
    public string Version => "1.0";
    public string AssemblyVersion => "1.0.0.0";
    public string ProgramVersion => "1.0";
    public string ProductKeyVersion => "1";
    public string ProductReleaseStatus => "Release";
    public string ProductTitle => "TorbeTra Example Console";
    public string Company => "TorbeTra";
    public DateTime ApplicationReleaseDate => new DateTime(2026, 8, 1);
    public int TrialVersion => 1;
    public int TrialLength => 30;
  }

  public class ExampleApplication : LicensedAsyncConsoleApplication
  {
    public ExampleApplication() : base(new ExampleProductConfiguration())
    {
    }

    public override string RegistryRoot => @"Software\TorbeTra\ExampleConsole";

    public override string Product => "ExampleConsole";
  }

  public static class Program
  {
    public static int Main(string[] args)
    {
      // A true result means a licensing action ran and returnCode is its exit code. With no such
      // argument the tests show false and -1, and normal start continues below.
      if (ConsoleLicenseHelper.TryCommandLineActivation<ExampleApplication>(args, out var returnCode))
      {
        return returnCode;
      }

      var application = new ExampleApplication();
      var configuration = application.ProductConfiguration;
      var license = new ConsoleLicensingWrapper(new ExecContext(), configuration.Name, application.RegistryRoot, application.Product,
        configuration.Company, configuration.ProductTitle, configuration.ApplicationReleaseDate, configuration.ProductKeyVersion,
        configuration.TrialVersion, configuration.TrialLength);
      license.CheckLicense();
      Console.WriteLine(GlobalVariables.InTrial ? "The license check passed, in trial" : "The license check passed");
      license.ShutdownLicenseController();
      return 0;
    }
  }
}
