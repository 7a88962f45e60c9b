// Stand-in for TELTATRO.CoreKit, the maker's core kit, which can't be had here. It holds only the
// members that the licensing kit and its example call, doing their work through the framework.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TELTATRO.CoreKit
{
  /// <summary>The maker's products. Both are made up for this stand-in.</summary>
  public enum Brand
  {
    ExampleConsole,
    ExampleDesktop
  }

  public class ExecContext
  {
    public Exception LastException { get; set; }

    public void LogOutput(string message)
    {
      Console.Out.WriteLine(message);
    }

    public void LogException(string message)
    {
      Console.Error.WriteLine(message);
    }
  }

  public enum UrlParseOptions
  {
    None
  }

  /// <summary>A file path. A relative path is resolved against the working folder when it is used.</summary>
  public class Url
  {
    string mPath;

    public Url(string url, UrlParseOptions options, UriKind kind)
    {
      mPath = url;
    }

    public Url(Environment.SpecialFolder folder)
    {
      mPath = Environment.GetFolderPath(folder);
    }

    public void AppendFolder(string folder)
    {
      mPath = Path.Combine(mPath, folder);
    }

    public void AppendFile(string file)
    {
      mPath = Path.Combine(mPath, file);
    }

    public bool DoesFileExist()
    {
      return File.Exists(ToFileSystemPath());
    }

    public string ToFileSystemPath()
    {
      return Path.GetFullPath(mPath);
    }
  }

  public static class GlobalVariables
  {
    public static string ProgramTitle { get; set; }
    public static DateTime ApplicationReleaseDate { get; set; }
    public static bool InTrial { get; set; }
    public static string ProgramVersion { get; set; }
    public static string ProgramVersionValue { get; set; }
    public static string ReleaseStatus { get; set; }
  }

  public static class Branding
  {
    static readonly Dictionary<Brand, string> smProductCodes = new Dictionary<Brand, string>
    {
      { Brand.ExampleConsole, "EXCON" },
      { Brand.ExampleDesktop, "EXDSK" }
    };

    public static Brand Name { get; set; }
    public static string Version { get; set; }
    public static Version ApplicationVersion { get; set; }

    public static string GetProductCodeForBrand(Brand brand)
    {
      return smProductCodes[brand];
    }
  }

  public interface IProductConfiguration
  {
    Brand Name { get; }
    string Version { get; }
    string AssemblyVersion { get; }
    string ProgramVersion { get; }
    string ProductKeyVersion { get; }
    string ProductReleaseStatus { get; }
    string ProductTitle { get; }
    string Company { get; }
    DateTime ApplicationReleaseDate { get; }
    int TrialVersion { get; }
    int TrialLength { get; }
  }

  /// <summary>A list of language names.</summary>
  public class StringList : List<string>
  {
  }

  /// <summary>No string tables ship here, so every lookup answers the text that it is given.</summary>
  public abstract class StringManager
  {
    public static string Get(Type owner, int id, string s)
    {
      return s;
    }

    public static string Get(StringList langs, Type owner, int id, string s)
    {
      return s;
    }

    public static string GetSL(Type owner, int id, string s)
    {
      return s;
    }
  }

  /// <summary>A plain stand-in: here a process already writes to the terminal that started it.</summary>
  public static class Win32
  {
    public static bool AttachConsole(int processId)
    {
      return true;
    }

    public static bool FreeConsole()
    {
      return true;
    }
  }

  public static class NetworkHelpers
  {
    public static string GetIPAddress()
    {
      foreach (var address in Dns.GetHostAddresses(Dns.GetHostName()))
      {
        if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
        {
          return address.ToString();
        }
      }
      return string.Empty;
    }

    public static string GetNetworkDomainName()
    {
      return IPGlobalProperties.GetIPGlobalProperties().DomainName;
    }
  }

  /// <summary>Checks an e-mail address's syntax.</summary>
  public class EmailAddressValidator
  {
    public EmailAddressValidator(string fieldName, bool allowEmpty, bool allowList)
    {
    }

    public bool TryValidate(string emailAddress)
    {
      try
      {
        return new System.Net.Mail.MailAddress(emailAddress).Address == emailAddress;
      }
      catch (FormatException)
      {
        return false;
      }
    }
  }
}
