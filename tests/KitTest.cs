using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using TELTATRO.ConsoleLicensingKit.Example;
using TELTATRO.CoreKit;
using Xunit;

// The tests change the working folder, the console and machine-wide data files.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATRO.ConsoleLicensingKit.Tests
{
  /// <summary>
  /// Runs each test in a new working folder, with the console captured, the product's and the
  /// connectors' machine-wide data files set aside, and a registry key of its own.
  /// </summary>
  public abstract class KitTest : IDisposable
  {
    static readonly string DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    protected static readonly string ZendeskDataFile = Path.Combine(DataFolder, "TorbeTra", "ZendeskConnect", "TorbeTra Zendesk Connect.mcdat");
    static readonly string[] MachineDataFiles =
    {
      Path.Combine(DataFolder, "TorbeTra", "ExampleConsole", "TorbeTra Example Console.mcdat"),
      Path.Combine(DataFolder, "TorbeTra", "ServiceNowConnect", "TorbeTra ServiceNow Connect.mcdat"),
      Path.Combine(DataFolder, "TorbeTra", "SalesforceConnect", "TorbeTra Salesforce Connect.mcdat"),
      ZendeskDataFile
    };

    readonly Dictionary<string, byte[]> mSetAside = new Dictionary<string, byte[]>();
    readonly string mOldDirectory = Directory.GetCurrentDirectory();
    readonly TextWriter mOldOut = Console.Out;
    readonly TextWriter mOldError = Console.Error;
    readonly StringWriter mLog = new StringWriter();
    readonly string mRegistryRoot = @"Software\TorbeTraTests\" + Guid.NewGuid().ToString("N");

    protected KitTest()
    {
      foreach (var path in MachineDataFiles)
      {
        if (File.Exists(path))
        {
          mSetAside[path] = File.ReadAllBytes(path);
          File.Delete(path);
        }
      }
      Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Folder);
      Directory.SetCurrentDirectory(Folder);
      Console.SetOut(mLog);
      Console.SetError(mLog);
      // The product sets the shared product details up, as its start does.
      new ExampleApplication();
    }

    protected string Folder { get; }
    protected string HostDataFile => Path.Combine(Folder, "host.mcdat");
    protected string Log => mLog.ToString();
    protected List<int> Codes { get; } = new List<int>();

    /// <summary>A wrapper for the example product, its data file in the working folder.</summary>
    protected ConsoleLicensingWrapper NewWrapper(int trialLength = 30)
    {
      return new ConsoleLicensingWrapper(new ExecContext(), Brand.ExampleConsole, mRegistryRoot, "ExampleConsole", "TorbeTra",
        "TorbeTra Example Console", DateTime.Today, "1", 1, trialLength, null, (format, code, args) => Codes.Add(code), null,
        new Url(HostDataFile, UrlParseOptions.None, UriKind.Absolute));
    }

    protected void WriteLicenseFile(string json)
    {
      File.WriteAllText(Path.Combine(Folder, "license.json"), json);
    }

    protected static void WriteDataFile(string path, string values)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, "<LicenseData>" + values + "</LicenseData>");
    }

    public void Dispose()
    {
      Console.SetOut(mOldOut);
      Console.SetError(mOldError);
      Directory.SetCurrentDirectory(mOldDirectory);
      Directory.Delete(Folder, true);
      Registry.CurrentUser.DeleteSubKeyTree(mRegistryRoot, false);
      foreach (var path in MachineDataFiles)
      {
        File.Delete(path);
      }
      foreach (var file in mSetAside)
      {
        File.WriteAllBytes(file.Key, file.Value);
      }
    }
  }
}
